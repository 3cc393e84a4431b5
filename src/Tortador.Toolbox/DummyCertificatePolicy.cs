/*
 * Certificate policy for web requests that accepts a server certificate only when its reported
 * problem code is zero.
 */
using System.Security.Cryptography.X509Certificates;
using System.Net;

namespace Tortador.Toolbox
{
    public class DummyCertificatePolicy : ICertificatePolicy
    {
        public bool CheckValidationResult(ServicePoint servicePoint, X509Certificate certificate, WebRequest request, int certificateProblem)
        {
            return certificateProblem == 0;
        }
    }
}
