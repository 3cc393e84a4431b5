// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): Excel is the host program and
// is not on these machines. Only the members the add-in calls, behaving as Excel does: every value
// write fires SheetChange, Select() fires SheetSelectionChange, numbers are stored as double.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);

    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);

    public class Application
    {
        private Dictionary<string, Worksheet> sheets = new Dictionary<string, Worksheet>();

        public event AppEvents_SheetChangeEventHandler SheetChange;

        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;

        public Application(params string[] sheetNames)
        {
            foreach (string sheetName in sheetNames)
            {
                this.sheets[sheetName] = new Worksheet(this, sheetName);
            }
            this.ActiveSheet = this.sheets[sheetNames[0]];
        }

        public Dictionary<string, Worksheet> Sheets
        {
            get { return this.sheets; }
        }

        public object ActiveSheet { get; set; }

        internal void OnSheetChange(Range target)
        {
            if (this.SheetChange != null)
            {
                this.SheetChange(target.Worksheet, target);
            }
        }

        internal void OnSheetSelectionChange(Range target)
        {
            if (this.SheetSelectionChange != null)
            {
                this.SheetSelectionChange(target.Worksheet, target);
            }
        }
    }
}
