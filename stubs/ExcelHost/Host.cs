// The example that plays Excel (the host program, not on these machines) for the add-in: it opens
// the workbook (the commands of the workbook file fill its sheets), starts the add-in and passes on
// what the user types and clicks, one command a line on standard input:
//   sheet NAME | select CELL | set CELL TEXT | show CELL[:CELL]
//   click create-purchase | print-labels | reset-sheet | bug-report NAME|EMAIL|DESCRIPTION
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Office.Interop.Excel;
using Tortador.Toolbox;

namespace ExcelHost
{
    public class Host
    {
        private static string[] SHEETS = new string[] {
            "Facturas (pt.hive)",
            "Vendas a Dinheiro (pt.hive)",
            "Consignações (pt.hive)",
            "Configurações (pt.hive)",
            "Variáveis (pt.hive)"
        };
        private Application application = new Application(SHEETS);
        private TortadorToolbox toolbox = new TortadorToolbox();

        [STAThread]
        public static void Main(string[] args)
        {
            Host host = new Host(args[0]);
            string command;
            while ((command = Console.ReadLine()) != null)
            {
                Console.Write(host.Run(command));
            }
        }

        public Host(string workbookPath)
        {
            foreach (string command in File.ReadAllLines(workbookPath, Encoding.UTF8))
            {
                this.Run(command);
            }
            this.toolbox.Startup(this.application);
        }

        public Application Application
        {
            get { return this.application; }
        }

        // Runs one command, answers what it prints
        public string Run(string command)
        {
            string[] words = command.Trim().Split(new char[] { ' ' }, 2);
            string argument = words.Length > 1 ? words[1] : "";
            Worksheet worksheet = (Worksheet)this.application.ActiveSheet;
            try
            {
                switch (words[0])
                {
                    case "sheet":
                        // Switching sheets raises no event in this stub, whereas activating a
                        // sheet in Excel fires SheetActivate.
                        this.application.ActiveSheet = this.application.Sheets[argument];
                        return "";
                    case "select":
                        worksheet.get_Range(argument).Select();
                        return "";
                    case "set":
                        string[] cellText = argument.Split(new char[] { ' ' }, 2);
                        string text = cellText.Length > 1 ? cellText[1] : "";
                        double number;
                        // Typed text becomes a number only in invariant format, so "12,5" stays
                        // text; Excel parses typed input in the user's locale and also turns
                        // dates, percentages and formulas into values.
                        bool isNumber = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
                        worksheet.get_Range(cellText[0]).Value2 = isNumber ? (object)number : text;
                        return "";
                    case "show":
                        return Show(worksheet, argument.Split(':'));
                    case "click":
                        return this.Click(argument);
                    case "":
                        return "";
                }
                return "unknown command: " + command + "\n";
            }
            catch (Exception exception)
            {
                return "error: " + exception.Message + "\n";
            }
        }

        // The ribbon's commands
        private string Click(string argument)
        {
            string[] words = argument.Split(new char[] { ' ' }, 2);
            switch (words[0])
            {
                case "create-purchase":
                    this.toolbox.Controller.CreatePurchase();
                    return "";
                case "print-labels":
                    this.toolbox.Controller.PrintLabels();
                    return "";
                case "reset-sheet":
                    this.toolbox.Controller.ResetSheet();
                    return "";
                case "bug-report":
                    string[] report = words[1].Split('|');
                    string screenshotFilePath = this.toolbox.Controller.GetScreenshot();
                    this.toolbox.Controller.SendBugReport(screenshotFilePath, report[0], report[1], report[2]);
                    return "";
            }
            return "unknown button: " + argument + "\n";
        }

        // Each non-empty cell as "A9 = value", with its colour where filled
        private static string Show(Worksheet worksheet, string[] addresses)
        {
            Range first = worksheet.get_Range(addresses[0]);
            Range last = worksheet.get_Range(addresses[addresses.Length - 1]);
            StringBuilder output = new StringBuilder();
            for (int row = first.Row; row <= last.Row; row++)
            {
                for (int column = first.Column; column <= last.Column; column++)
                {
                    Range cell = (Range)worksheet.Cells[row, column];
                    int colorIndex = Convert.ToInt32(cell.Interior.ColorIndex);
                    bool filled = colorIndex != -4142 && colorIndex != 0;
                    if (cell.Value2 == null && !filled)
                    {
                        continue;
                    }
                    output.Append(ColumnName(column) + row + " = " + Convert.ToString(cell.Value2, CultureInfo.InvariantCulture));
                    output.Append(filled ? " [colour " + colorIndex + "]\n" : "\n");
                }
            }
            return output.ToString();
        }

        private static string ColumnName(int column)
        {
            string name = "";
            for (; column > 0; column = (column - 1) / 26)
            {
                name = (char)('A' + (column - 1) % 26) + name;
            }
            return name;
        }
    }
}
