/*
 * Checks the pricing rules and error paths that the jobs depend on. Pricing is tested by weight
 * and by quantity with worked amounts. The session rules cover a lost session, a failed login, and
 * a server that keeps refusing. Further checks cover validation errors, red-marked unknown codes,
 * and inserts or prints that are refused. Each test drives the sheet through the AddInTest base
 * and reads back cells, colours, dialogs or Run's output.
 */
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace Tortador.Toolbox.Tests
{
    // The rules and error paths that the jobs rest on
    public class RuleTests : AddInTest
    {
        [Fact]
        public void PurchaseAndSaleAreCalculatedByWeightOrByQuantity()
        {
            // by weight: the feitio discount is per gram, the cost is metal plus feitio
            this.Run("select A9", "set A9 1001", "set U9 0.1");
            Assert.Equal(1.0, this.Cell("V9"));
            Assert.Equal(31.5, this.Cell("Y9"));
            Assert.Equal(206.5, this.Cell("AB9"));
            Assert.Equal(88.5, this.Cell("AE9"));
            Assert.Equal(362.85, this.Cell("AI9"));
            // by quantity: the feitio per item is the cost, the discount comes off the gram price
            this.Run("select A10", "set A10 1002", "set U10 0.1", "set AD10 0.5");
            Assert.Equal(3.0, this.Cell("T10"));
            Assert.Equal(2.7, this.Cell("W10"));
            Assert.Equal(120.0, this.Cell("AB10"));
            Assert.Equal(180.0, this.Cell("AF10"));
            Assert.Equal(221.4, this.Cell("AI10"));
            // the metal value on the sale is that of one item
            this.Run("set F10 2", "set Z10 1");
            Assert.Equal(40.0, this.Cell("AA10"));
            Assert.Equal(240.0, this.Cell("AF10"));
        }

        [Fact]
        public void ALostSessionLogsInAgainAndAFailedLoginIsReported()
        {
            // The dead session in B6 makes the next lookup log in again, so C3 still fills and B6
            // gets a new value.
            this.Run("sheet Configurações (pt.hive)", "set B6 expired", "sheet Facturas (pt.hive)", "select B3", "set B3 100");
            Assert.Equal("Ourivesaria Central", this.Cell("C3"));
            Assert.NotEqual("expired", ((Range)TortadorToolbox.ConfigurationSheet.Cells[6, 2]).Value2);
            // With a wrong value in B8 the login fails, and the error goes to Run's output.
            string output = this.Run("sheet Configurações (pt.hive)", "set B6 expired", "set B8 wrong", "sheet Facturas (pt.hive)", "set B3 200");
            Assert.StartsWith("error: Server threw AuthenticationError.", output);
            // a server that refuses the session again after the login: the error, not another login
            HttpListener refusing = new HttpListener();
            int refusingPort = FreePort();
            refusing.Prefixes.Add("http://127.0.0.1:" + refusingPort + "/");
            refusing.Start();
            new Thread(() =>
            {
                byte[] body = Encoding.UTF8.GetBytes("{\"exception\": {\"message\": \"expired\", \"exception_name\": \"ControllerValidationReasonFailed\", \"traceback\": []}}");
                for (int refusal = 0; refusal < 2; refusal++)
                {
                    HttpListenerResponse response = refusing.GetContext().Response;
                    response.StatusCode = 403;
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                    response.Close();
                }
                refusing.Close();
            }).Start();
            output = this.Run("sheet Configurações (pt.hive)", "set B4 " + refusingPort, "sheet Facturas (pt.hive)", "set B3 100");
            Assert.StartsWith("error: Server threw ControllerValidationReasonFailed.", output);
        }

        [Fact]
        public void AModelValidationErrorIsShownToTheUser()
        {
            // 5001 has no name, so the insert must show the server's validation error naming the
            // field and create no product.
            this.Run("select B3", "set B3 100", "set B4 FT-2", "select A9", "set A9 5001", "click create-purchase");
            Assert.StartsWith("Erro|Server threw ModelValidationError.", this.dialogs[0]);
            Assert.Contains("name: is required", this.dialogs[0]);
            Assert.Empty(this.Records("products", "company_product_code:equals:5001"));
        }

        [Fact]
        public void UnknownSupplierAndStoreCodesAreMarkedRed()
        {
            // Unknown supplier 999 and unknown store 7 are coloured 3, and C3 stays empty; a known
            // supplier resets B3 to 0.
            this.Run("select B3", "set B3 999", "select A9", "set A9 1001", "set D9 7");
            Assert.Equal(3, this.Colour("B3"));
            Assert.Null(this.Cell("C3"));
            Assert.Equal(3, this.Colour("D9"));
            this.Run("set B3 100");
            Assert.Equal(0, this.Colour("B3"));
        }

        [Fact]
        public void InsertingWithoutSupplierOrDocumentNumberIsRefused()
        {
            // The first click lacks a supplier and the second a document number; each gives its
            // own error, and nothing is posted.
            this.Run("select A9", "set A9 1001", "click create-purchase", "set B3 100", "click create-purchase");
            Assert.Equal(new[] { "Erro|Falta o fornecedor.", "Erro|Falta o número do documento." }, this.dialogs);
            Assert.Empty(this.Records("purchases"));
        }

        [Fact]
        public void PrintingASubproductWithoutParentProductIsRefused()
        {
            // Row 9 has a subproduct code but no product code, so printing fails with an error on
            // the output.
            this.Run("select A9", "set AJ9 1");
            Assert.Equal("error: O subproduto não tem produto pai.\n", this.Run("click print-labels"));
        }
    }
}
