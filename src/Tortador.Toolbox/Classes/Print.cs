/*
 * Decodes Base64 text into bytes and hands them, with their length, to the native PrintDocument;
 * any non-zero return becomes an exception, and showDialog is passed straight through.
 */
using System;
using System.Runtime.InteropServices;

namespace Tortador.Toolbox.Classes
{
    public class Print
    {
        // The printing library, that hands a document to the printer
        [DllImport("printing")]
        private static extern int PrintDocument(bool showDialog, byte[] data, int size);

        public static void PrintBase64(bool showDialog, string data)
        {
            byte[] document = Convert.FromBase64String(data);
            if (PrintDocument(showDialog, document, document.Length) != 0)
            {
                throw new Exception("Erro ao imprimir");
            }
        }
    }
}
