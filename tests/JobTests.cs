/*
 * Drives the add-in's jobs end to end on the invoice sheet through the AddInTest base, using
 * select, set, sheet and click steps. Each test then checks what the add-in produced: cells, fill
 * colours, recorded dialogs, the output that Run returns, and records on the server. Product 1001
 * recurs as a by-weight item of 3.5 g costing 210; 5001 is a code the server does not know. Totals
 * and label prices add 23% VAT to pre-VAT amounts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tortador.Toolbox.Tests
{
    // One test a job of the add-in, as a user drives it in the example host
    public class JobTests : AddInTest
    {
        [Fact]
        public void FirstSelectionLogsInAndLoadsStoresProductsAndVat()
        {
            // The sheet opens with row 9 already filled, so the first selection must log in and
            // price it: 2 items × 3.5 g × (quotation 50 + feitio 10 per gram) = 420.
            this.Open("set A9 1001", "set C9 Peso", "set F9 2", "set G9 3.5", "set T9 10", "set Z9 50");
            this.Run("select B3");
            // Configuration cell B6 receives the session from the login; RuleTests overwrites it
            // to force a new login.
            Assert.NotNull(((Range)TortadorToolbox.ConfigurationSheet.Cells[6, 2]).Value2);
            Assert.Equal(420.0, this.Cell("J9"));
            Assert.Equal(420.0, this.Cell("B1"));
            // With the totals discount at 0, VAT is 420 × 0.23 = 96.6; store code 2 fills E9 with
            // the two-digit code and the store's name.
            this.Run("set E1 0", "set D9 2");
            Assert.Equal(96.6, this.Cell("L1"));
            Assert.Equal("02 Porto", this.Cell("E9"));
        }

        [Fact]
        public void SupplierCodeFillsNameAndTaxNumber()
        {
            this.Run("select B3", "set B3 100");
            Assert.Equal("Ourivesaria Central", this.Cell("C3"));
            Assert.Equal("501234567", this.Cell("D3"));
        }

        [Fact]
        public void PaymentTypeCodeFillsItsName()
        {
            this.Run("select B5", "set B5 2");
            Assert.Equal("02", this.Cell("B5"));
            Assert.Equal("Multibanco", this.Cell("C5"));
        }

        [Fact]
        public void ProductCodeFillsAKnownProductAndDefaultsANewOne()
        {
            // The server knows 1001, so row 9 fills from its record, while the unknown 5001 gives
            // row 10 defaults.
            this.Run("select A9", "set A9 1001", "select A10", "set A10 5001");
            Assert.Equal("Anel ouro amarelo", this.Cell("B9"));
            Assert.Equal("Peso", this.Cell("C9"));
            Assert.Equal("01 Lisboa", this.Cell("E9"));
            // 210 is 70% of a 300 pre-VAT sale price, and 300 × 1.23 gives the 369 in AI9.
            Assert.Equal(210.0, this.Cell("AB9"));
            Assert.Equal(369.0, this.Cell("AI9"));
            // The type code cell gets colour 15 when filled from a known product and stays at 0 on
            // the new row.
            Assert.Equal(15, this.Colour("K9"));
            // A new product defaults to pricing by quantity with a quantity of 1.
            Assert.Equal("Quantidade", this.Cell("C10"));
            Assert.Equal(1.0, this.Cell("F10"));
            Assert.Equal(0, this.Colour("K10"));
        }

        [Fact]
        public void QuantityEditRecalculatesTheRowAndTotals()
        {
            // Total weight and total price scale with quantity: 2 × 3.5 = 7 and 2 × 210 = 420; the
            // totals row repeats 420 in B1.
            this.Run("select A9", "set A9 1001", "set F9 2");
            Assert.Equal(7.0, this.Cell("H9"));
            Assert.Equal(420.0, this.Cell("J9"));
            Assert.Equal(420.0, this.Cell("B1"));
        }

        [Fact]
        public void TotalsEditsRecalculateTheTotals()
        {
            // A 10% totals discount on 210 takes off 21 and leaves 189; VAT is 189 × 0.23 = 43.47
            // and the gross total 232.47.
            this.Run("select A9", "set A9 1001", "set E1 0.1");
            Assert.Equal(21.0, this.Cell("F1"));
            Assert.Equal(189.0, this.Cell("I1"));
            Assert.Equal(43.47, this.Cell("L1"));
            Assert.Equal(232.47, this.Cell("O1"));
            // Editing the gross total works backwards: 258.3 is 210 × 1.23, so the computed
            // discount returns to zero, compared to nine decimals.
            this.Run("set O1 258.3");
            Assert.Equal(0.0, (double)this.Cell("E1"), 9);
            Assert.Equal(210.0, this.Cell("I1"));
        }

        [Fact]
        public void DetailCodesFillTheirNames()
        {
            // The detail codes resolve from a number or from a few letters; 5 is also rewritten as
            // 05.
            this.Run("select A9", "set A9 5001", "set K9 5", "set M9 sei", "set O9 1", "set Q9 pri");
            Assert.Equal("05", this.Cell("K9"));
            Assert.Equal("PRATA", this.Cell("L9"));
            Assert.Equal("SEIKO", this.Cell("N9"));
            Assert.Equal("SENHORA", this.Cell("P9"));
            Assert.Equal("PRIMAVERA", this.Cell("R9"));
            Assert.Equal(15, this.Colour("R9"));
            // An unmatched collection code empties the name cell and returns its colour to 0.
            this.Run("set Q9 xyz");
            Assert.Null(this.Cell("R9"));
            Assert.Equal(0, this.Colour("R9"));
        }

        [Fact]
        public void SubproductFillsAndItsStockIsCutBackToTheParentsQuantity()
        {
            // Subproduct row 10 belongs to 1001 bought twice, and its cost uses the parent's gram
            // price: 3.2 g × 60 = 192.
            this.Run("select A9", "set A9 1001", "set F9 2", "select AJ10", "set AJ10 1");
            Assert.Equal(1.0, this.Cell("AK10"));
            Assert.Equal(3.2, this.Cell("AL10"));
            Assert.Equal(192.0, this.Cell("AM10"));
            // Raising the item weight to 4 g reprices it at 4 × 60 = 240.
            this.Run("set AL10 4");
            Assert.Equal(240.0, this.Cell("AM10"));
            // A stock of 5 exceeds the parent's quantity of 2, so it is cut to 2 and exactly one
            // warning is recorded.
            this.Run("set AK10 5");
            Assert.Equal(2.0, this.Cell("AK10"));
            Assert.Equal(new[] { "Aviso|O stock dos subprodutos não pode exceder a quantidade do produto." }, this.dialogs);
            // 1001-2, that the server holds with no weight, gets the default weight
            Assert.Equal("", this.Run("select AJ11", "set AJ11 2"));
            Assert.Equal(1.0, this.Cell("AL11"));
        }

        [Fact]
        public void SelectionJumpsBoundCellsSkipsDisabledOnesNamesTheRowOnTheRulerAndFormatsIt()
        {
            // Collecting selection events catches the jumps the add-in makes itself, not only the
            // steps' own selections.
            List<Range> selected = new List<Range>();
            this.host.Application.SheetSelectionChange += (sheet, target) => selected.Add(target);
            this.Run("select C3", "select A9", "set A9 1001", "select D9", "select E9");
            // Selecting C3 lands on B4, and selecting the store name E9 lands on F9.
            Assert.Contains(selected, range => range.Row == 4 && range.Column == 2);
            Assert.Contains(selected, range => range.Row == 9 && range.Column == 6);
            // Ruler cell F6 shows the selected row's code and pricing type; E6 stays empty.
            Assert.Equal("1001 (Peso)", this.Cell("F6"));
            Assert.Null(this.Cell("E6"));
            // I9 is the unit price, a currency column in Settings.COLUMN_FORMATS, so it gets the
            // euro format.
            Assert.Equal("0.00 €", ((Worksheet)this.host.Application.ActiveSheet).get_Range("I9").NumberFormat);
        }

        [Fact]
        public void InsertingAnInvoiceCreatesItsProductsPostsItAndUpdatesPrices()
        {
            // Row 9 creates 5001 with quantity 3 and an item feitio of 15, row 10 buys 1001 at
            // store 2, and row 11 adds subproduct 1001-9. I4 is set with no value, yet the
            // purchase must still be dated now.
            this.Run("select B3", "set B3 100", "set B4 FT-1", "set I4", "select A9", "set A9 5001", "set B9 Pulseira prata", "set F9 3", "set Y9 15",
                "select A10", "set A10 1001", "set D10 2", "select AJ11", "set AJ11 9", "click create-purchase");
            Assert.Equal("Confirmação|Documento inserido com sucesso. Deseja limpar a folha?", this.dialogs[0]);
            // 5001 and 1001-9 exist only after the insert, so their ids are read back to match the
            // purchase lines.
            long productId = (long)this.Records("products", "company_product_code:equals:5001")[0]["object_id"];
            long subproductId = (long)this.Records("sub_products", "company_product_code:equals:1001-9")[0]["object_id"];
            Dictionary<string, object> purchase = this.Records("purchases")[0];
            Assert.Equal("Invoice", ((JObject)purchase["document"])["_class"]);
            // The purchase date is in Unix seconds and must fall within the last minute.
            double now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            Assert.InRange((double)((JObject)purchase["purchase_transaction"])["date"], now - 60, now);
            JArray lines = (JArray)((JObject)purchase["purchase_transaction"])["purchase_lines"];
            Assert.Equal(new[] { productId, subproductId }, new[] { (long)lines[0]["merchandise"]["object_id"], (long)lines[1]["merchandise"]["object_id"] });
            Dictionary<string, object> inventoryLine = this.Records("inventory_lines", "merchandise:equals:" + productId, "functional_unit:equals:1")[0];
            // Functional unit 1 holds the 3 bought, and the retail price is 15 × 1.23 = 18.45.
            Assert.Equal(3L, inventoryLine["stock_on_hand"]);
            Assert.Equal(18.45, (double)((JObject)inventoryLine["retail_price"])["value"]);
            Assert.Equal(210.0, (double)((JObject)this.Records("products", "company_product_code:equals:1001")[0]["metadata"])["unit_price"]);
            // After the confirmation, the sheet has been cleared.
            Assert.Null(this.Cell("A9"));
        }

        [Fact]
        public void InsertingAConsignmentPostsItAndAddsToTheStock()
        {
            // Same flow on the consignment sheet, with supplier 200 and 1002 in a quantity of 2.
            this.Run("sheet Consignações (pt.hive)", "select B3", "set B3 200", "set B4 CS-1", "select A9", "set A9 1002", "set F9 2", "click create-purchase");
            Dictionary<string, object> consignment = this.Records("consignments")[0];
            Assert.Equal("ConsignmentSlip", ((JObject)consignment["document"])["_class"]);
            Assert.Equal(2L, ((JObject)consignment["consignment"])["consignment_lines"][0]["consigned_quantity"]);
            // After the 2 consigned items are added, the inventory line for merchandise 32 must
            // read 4.
            Assert.Equal(4L, this.Records("inventory_lines", "merchandise:equals:32", "functional_unit:equals:1")[0]["stock_on_hand"]);
        }

        [Fact]
        public void PrintLabelsPrintsQuantityLabelsOrOneASubproductStock()
        {
            // Row 9 takes 1002 twice; row 10 takes 1001, whose subproduct 1001-1 with stock 1 sits
            // in row 11.
            this.Run("select A9", "set A9 1002", "set F9 2", "select A10", "set A10 1001", "select AJ11", "set AJ11 1");
            // Quantity 2 prints two labels for 1002, and the subproduct prints one label in place
            // of 1001. Prices include VAT: 200 × 1.23 = 246 and 280 × 1.23 = 344.40.
            Assert.Equal("", this.Run("click print-labels"));
            Assert.Equal(new[] {
                "LABEL 1002 | Relógio de pulso | 246.00 EUR",
                "LABEL 1002 | Relógio de pulso | 246.00 EUR",
                "LABEL 1001-1 | Anel ouro amarelo | 344.40 EUR"
            }, File.ReadAllLines(this.spoolPath));
        }

        [Fact]
        public void ResetSheetClearsTheDocument()
        {
            this.Run("select B3", "set B3 100", "select A9", "set A9 1001", "click reset-sheet");
            Assert.Null(this.Cell("B3"));
            Assert.Null(this.Cell("A9"));
            Assert.Equal(0, this.Colour("A9"));
            Assert.Equal(0.0, this.Cell("B1"));
            // The reset dates the document today, compared as an OLE Automation date to two
            // decimals.
            Assert.Equal(DateTime.Now.ToOADate(), (double)this.Cell("I4"), 2);
            // a reset that fails leaves the selection moves working
            List<Range> selected = new List<Range>();
            this.host.Application.SheetSelectionChange += (sheet, target) => selected.Add(target);
            // A VAT class name the server lacks makes the reset fail with an error dialog. The
            // class is restored before the jump check.
            this.Run("sheet Configurações (pt.hive)", "set B11 Isenta", "sheet Facturas (pt.hive)", "click reset-sheet",
                "sheet Configurações (pt.hive)", "set B11 Normal", "sheet Facturas (pt.hive)", "select C3");
            Assert.Equal(new[] { "Erro|Classe de IVA não encontrada." }, this.dialogs);
            Assert.Contains(selected, range => range.Row == 4 && range.Column == 2);
        }

        [Fact]
        public void BugReportMailsTheDescriptionAndAScreenshot()
        {
            // Suffixing the port keeps the maildir apart from other runs.
            string maildir = Path.Combine(Path.GetTempPath(), "maildir" + this.port);
            int smtpPort = FreePort();
            // The Maildir must exist before the SMTP server's Mailbox handler delivers into it.
            Process.Start("python3", "-c \"import mailbox; mailbox.Maildir('" + maildir + "')\"").WaitForExit();
            // aiosmtpd listens on a free local port, and its Mailbox handler stores each message
            // it receives in the maildir.
            Process smtp = Process.Start("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + smtpPort + " -c aiosmtpd.handlers.Mailbox " + maildir);
            try
            {
                // Mail is only sent once the SMTP port accepts connections.
                WaitForPort(smtpPort);
                // These are the steps of AModelValidationError, done here so the report has a last
                // exception to include.
                this.Run("select B3", "set B3 100", "set B4 FT-2", "select A9", "set A9 5001", "click create-purchase");
                // B24 sets the SMTP port. The bug-report click takes three pipe-separated fields,
                // the last being the description.
                this.Run("sheet Configurações (pt.hive)", "set B24 " + smtpPort, "sheet Facturas (pt.hive)", "click bug-report Ana|ana@tortador.example|Totals do not update");
                string file = Directory.GetFiles(Path.Combine(maildir, "new"))[0];
                string mail = File.ReadAllText(file);
                // Python parses the stored message and decodes the payload of its first MIME part,
                // the body text.
                Process decode = Process.Start(new ProcessStartInfo("python3", "-c \"import email, sys; print(email.message_from_file(open(sys.argv[1])).get_payload(0).get_payload(decode=True).decode())\" " + file) { UseShellExecute = false, RedirectStandardOutput = true });
                string text = decode.StandardOutput.ReadToEnd();
                Assert.Contains("Totals do not update", text);
                Assert.Contains("Last exception caught:\nThe model is not valid\nstand-in server: /tortador/products.json", text);
                // The attachment name is checked in the raw message.
                Assert.Contains("filename=excel_addin_business_data_bug_report", mail);
            }
            finally
            {
                // Killing the SMTP server in finally stops it from outliving a failed assertion.
                smtp.Kill();
            }
        }
    }
}
