/*
 * Wires the add-in to the host: Startup keeps the configuration sheet in a static field, creates
 * the Controller and subscribes to the application's change and selection events. Both handlers
 * pass the event to the controller only for the three document sheets, matched by exact,
 * case-sensitive name, and ignore every other sheet. Startup must run before ConfigurationSheet or
 * Controller is read, since both stay null until then.
 */
using System;
using System.Net;
using Microsoft.Office.Interop.Excel;
using Tortador.Toolbox.Logic;

namespace Tortador.Toolbox
{
    // The add-in class that Excel starts
    public class TortadorToolbox
    {
        private static string[] DOCUMENT_SHEETS = new string[] {
            "Facturas (pt.hive)",
            "Vendas a Dinheiro (pt.hive)",
            "Consignações (pt.hive)"
        };
        private static Worksheet configurationSheet;
        private Controller controller;

        public void Startup(Application application)
        {
            ServicePointManager.CertificatePolicy = new DummyCertificatePolicy();
            // Looked up by name; a workbook without this sheet makes the lookup throw, so Startup
            // stops before any controller exists.
            configurationSheet = (Worksheet)application.Sheets["Configurações (pt.hive)"];
            this.controller = new Controller(application);
            // Subscribing only after the controller is created means no change event can reach a
            // null controller.
            application.SheetChange += new AppEvents_SheetChangeEventHandler(this.Application_SheetChange);
            application.SheetSelectionChange += new AppEvents_SheetSelectionChangeEventHandler(this.Application_SheetSelectionChange);
        }

        private void Application_SheetChange(object sheet, Range target)
        {
            Worksheet worksheet = (Worksheet)sheet;
            if (Array.IndexOf(DOCUMENT_SHEETS, worksheet.Name) != -1)
            {
                this.controller.SelectCellOnSheetChange(worksheet, target);
            }
        }

        private void Application_SheetSelectionChange(object sheet, Range target)
        {
            Worksheet worksheet = (Worksheet)sheet;
            if (Array.IndexOf(DOCUMENT_SHEETS, worksheet.Name) != -1)
            {
                this.controller.SelectCellAfterSelectionChange(worksheet, target);
            }
        }

        public static Worksheet ConfigurationSheet
        {
            get { return configurationSheet; }
        }

        // The ribbon's commands call the controller
        public Controller Controller
        {
            get { return this.controller; }
        }
    }
}
