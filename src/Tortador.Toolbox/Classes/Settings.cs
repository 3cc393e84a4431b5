namespace Tortador.Toolbox.Classes
{
    public class Settings
    {
        // The table's columns, A (product code) to AP (subproduct item price)
        public static string[] COLUMN_IDS = new string[] {
            "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N",
            "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z", "AA", "AB",
            "AC", "AD", "AE", "AF", "AG", "AH", "AI", "AJ", "AK", "AL", "AM", "AN", "AO", "AP"
        };

        // The number format of each column, following its meaning in Proxy
        public static string[] COLUMN_FORMATS = new string[] {
            // code, description, pricing type, store id, store name
            "text", "text", "text", "text", "text",
            // quantity, unit weight, total weight, unit price, total price
            "integer", "weight", "weight", "currency", "currency",
            // type, brand, style and collection (id and name), supplier reference
            "text", "text", "text", "text", "text", "text", "text", "text", "text",
            // feitio gram, discount percentage, discount, with discount, total, item
            "currency", "percentage", "currency", "currency", "currency", "currency",
            // quotation, metal value, purchase cost, sale purchase cost
            "quotation", "currency", "currency", "currency",
            // margin percentage, margin, sale price, vat percentage, vat, sale price with vat
            "percentage", "currency", "currency", "percentage", "currency", "currency",
            // subproduct code, stock, item weight, cost, margin percentage, margin, item price
            "text", "integer", "weight", "currency", "percentage", "currency", "currency"
        };

        public static string[] COLUMN_FONT_STYLES = new string[] {
            "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal",
            "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal",
            "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal", "normal"
        };

        // Black
        public static int[] COLUMN_FONT_COLOR_INDEXES = new int[] {
            1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1,
            1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1,
            1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1
        };

        public static string[] DEFAULT_BUG_REPORT_RECEIVER = new string[] { "problems@support.example" };

        // The transaction type of purchases and consignments between companies
        public static string API_BUSINESS_TO_BUSINESS = "b2b";
    }
}
