// Stand-in for Excel's Range (see Application.cs): a rectangle of cells on a worksheet.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlDVType
    {
        xlValidateList = 3
    }

    public enum XlDVAlertStyle
    {
        xlValidAlertStop = 1
    }

    public enum XlFormatConditionOperator
    {
        xlBetween = 1
    }

    public enum XlUnderlineStyle
    {
        xlUnderlineStyleNone = -4142,
        xlUnderlineStyleSingle = 2
    }

    public class Range
    {
        private Worksheet worksheet;
        private int row;
        private int column;
        private int lastRow;
        private int lastColumn;

        public Range(Worksheet worksheet, int row, int column, int lastRow, int lastColumn)
        {
            this.worksheet = worksheet;
            this.row = row;
            this.column = column;
            this.lastRow = lastRow;
            this.lastColumn = lastColumn;
        }

        public Worksheet Worksheet
        {
            get { return this.worksheet; }
        }

        public int Row
        {
            get { return this.row; }
        }

        public int Column
        {
            get { return this.column; }
        }

        public Range Cells
        {
            get { return this; }
        }

        // Cells[row, column], counted from the range's first cell
        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int cellRow = this.row + Convert.ToInt32(RowIndex) - 1;
                int cellColumn = this.column + Convert.ToInt32(ColumnIndex) - 1;
                return new Range(this.worksheet, cellRow, cellColumn, cellRow, cellColumn);
            }
            set
            {
                ((Range)this[RowIndex, ColumnIndex]).Value2 = value;
            }
        }

        public object Value2
        {
            get
            {
                object value = this.GetProperty("Value2", null);
                // Only the exact text "=NOW()" is evaluated, as the current time's serial number;
                // any other formula comes back as its text, while Excel returns every formula's
                // computed value.
                if ("=NOW()".Equals(value))
                {
                    return DateTime.Now.ToOADate();
                }
                return value;
            }
            set
            {
                object cellValue = value;
                if ("".Equals(value))
                {
                    cellValue = null;
                }
                else if (value is int || value is long || value is short || value is float || value is decimal || value is byte)
                {
                    cellValue = Convert.ToDouble(value);
                }
                this.SetProperty("Value2", cellValue);
                this.worksheet.Application.OnSheetChange(this);
            }
        }

        public Interior Interior
        {
            get { return new Interior(this); }
        }

        public Font Font
        {
            get { return new Font(this); }
        }

        public Validation Validation
        {
            get { return new Validation(this); }
        }

        public object NumberFormat
        {
            get { return this.GetProperty("NumberFormat", "General"); }
            set { this.SetProperty("NumberFormat", value); }
        }

        public object Select()
        {
            // Fires even when the sheet isn't active, whereas Excel's Select fails on a range of
            // an inactive sheet.
            this.worksheet.Application.OnSheetSelectionChange(this);
            return true;
        }

        // Reads a property of the first cell, the given value where it was never set
        internal object GetProperty(string name, object unset)
        {
            // Multi-cell ranges read just their first cell here, where Excel's Value2 gives a
            // two-dimensional array.
            Dictionary<string, object> cell = this.worksheet.GetCell(this.row, this.column, false);
            return cell == null || !cell.ContainsKey(name) ? unset : cell[name];
        }

        // Sets a property of every cell of the range
        internal void SetProperty(string name, object value)
        {
            for (int cellRow = this.row; cellRow <= this.lastRow; cellRow++)
            {
                for (int cellColumn = this.column; cellColumn <= this.lastColumn; cellColumn++)
                {
                    this.worksheet.GetCell(cellRow, cellColumn, true)[name] = value;
                }
            }
        }
    }

    public class Interior
    {
        private Range range;

        public Interior(Range range)
        {
            this.range = range;
        }

        // -4142 (xlColorIndexNone) where the cell was never filled
        public object ColorIndex
        {
            get { return this.range.GetProperty("Interior.ColorIndex", -4142); }
            set { this.range.SetProperty("Interior.ColorIndex", value); }
        }
    }

    public class Font
    {
        private Range range;

        public Font(Range range)
        {
            this.range = range;
        }

        public object ColorIndex
        {
            set { this.range.SetProperty("Font.ColorIndex", value); }
        }

        public object FontStyle
        {
            set { this.range.SetProperty("Font.FontStyle", value); }
        }

        public object Underline
        {
            set { this.range.SetProperty("Font.Underline", value); }
        }

        public object Bold
        {
            set { this.range.SetProperty("Font.Bold", value); }
        }
    }

    public class Validation
    {
        private Range range;

        public Validation(Range range)
        {
            this.range = range;
        }

        public void Delete()
        {
            this.range.SetProperty("Validation", null);
        }

        public void Add(XlDVType Type, object AlertStyle, object Operator, object Formula1, object Formula2)
        {
            // Keeps only Formula1 and ignores the type, alert style, operator and Formula2; Excel
            // also refuses Add where a validation already exists.
            this.range.SetProperty("Validation", Formula1);
        }
    }
}
