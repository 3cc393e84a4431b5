// Stand-in for Excel's Worksheet (see Application.cs): a sheet's cells, kept only where written.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    public class Worksheet
    {
        private Application application;
        private string name;
        private Dictionary<long, Dictionary<string, object>> cells = new Dictionary<long, Dictionary<string, object>>();

        public Worksheet(Application application, string name)
        {
            this.application = application;
            this.name = name;
        }

        public string Name
        {
            get { return this.name; }
        }

        public Application Application
        {
            get { return this.application; }
        }

        public Range Cells
        {
            get { return new Range(this, 1, 1, 1048576, 16384); }
        }

        public Range get_Range(object Cell1, object Cell2 = null)
        {
            // Takes only single A1-style addresses: "A1:B5" as Cell1 throws here, while Excel
            // accepts a whole range address or a defined name.
            int[] first = ParseAddress((string)Cell1);
            int[] last = Cell2 == null ? first : ParseAddress((string)Cell2);
            return new Range(this, first[0], first[1], last[0], last[1]);
        }

        // The properties of one cell (its value and formats); created on the first write
        internal Dictionary<string, object> GetCell(int row, int column, bool create)
        {
            long key = (long)row * 16384 + column;
            Dictionary<string, object> cell;
            if (!this.cells.TryGetValue(key, out cell) && create)
            {
                cell = new Dictionary<string, object>();
                this.cells[key] = cell;
            }
            return cell;
        }

        // "AP1000" -> { 1000, 42 }
        private static int[] ParseAddress(string address)
        {
            int column = 0;
            int index = 0;
            address = address.Replace("$", "").ToUpperInvariant();
            while (index < address.Length && Char.IsLetter(address[index]))
            {
                column = column * 26 + (address[index] - 'A' + 1);
                index++;
            }
            if (column == 0 || index == address.Length)
            {
                throw new ArgumentException("Invalid cell address " + address);
            }
            return new int[] { int.Parse(address.Substring(index)), column };
        }
    }
}
