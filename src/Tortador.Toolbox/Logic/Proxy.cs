/*
 * Maps named fields of a purchase worksheet onto fixed Excel cells: header values in rows 3 to 7,
 * totals in row 1, and one item per row across columns 1 to 42. Each getter reads Value2, turns an
 * empty cell into null or 0, and otherwise trims the text form and parses it, passing money fields
 * through Util.RoundCurrency. Each setter funnels through SetCellValue, which raises the
 * IgnoreChange flag for the length of the write. The status cell has its own small protocol:
 * SetStatus with keep set to true makes later non-forced ResetStatus calls do nothing until a
 * forced reset or another SetStatus.
 */
using Microsoft.Office.Interop.Excel;
using System;

namespace Tortador.Toolbox.Logic
{
    /// <summary>
    /// A single instance carries the flags below for every worksheet passed to it, so they are not
    /// kept per sheet; a kept status set on one sheet also blocks non-forced resets on another.
    /// </summary>
    public class Proxy
    {
        /// <summary>
        /// The Excel application handed in at construction; the methods below work only on the
        /// worksheets passed to them.
        /// </summary>
        private Application application;
        /// <summary>
        /// True after SetStatus(..., true); ResetStatus without force checks it and returns early,
        /// and every other SetStatus call, including the one ResetStatus makes, sets it back to
        /// false.
        /// </summary>
        private bool keepStatus = false;
        /// <summary>
        /// True only while SetCellValue is assigning a cell, and exposed through IgnoreChange so
        /// code that runs during that write can see it.
        /// </summary>
        private bool ignoreChange = false;
        /// <summary>
        /// Only stored and exposed through IgnoreSelectionChange; nothing in this class reads or
        /// sets it.
        /// </summary>
        private bool ignoreSelectionChange = false;

        public Proxy(Application application)
        {
            this.application = application;
        }

        /// <summary>
        /// Header getters share one pattern: an empty cell gives null, anything else gives its
        /// trimmed text; a numeric cell comes back as the text of a double, so 1234 reads as
        /// "1234".
        /// </summary>
        public string GetSupplierId(Worksheet worksheet)
        {
            object supplierId = ((Range)worksheet.Cells[3, 2]).Value2;
            return supplierId == null ? null : supplierId.ToString().Trim();
        }

        /// <summary>
        /// Header setters write the raw string with no trimming, so a value with spaces is stored
        /// as given and only trimmed again on the next read.
        /// </summary>
        public void SetSupplierId(Worksheet worksheet, string supplierId)
        {
            SetCellValue(worksheet, 3, 2, supplierId);
        }

        public void SetSupplierName(Worksheet worksheet, string supplierName)
        {
            SetCellValue(worksheet, 3, 3, supplierName);
        }

        public void SetSupplierTaxNumber(Worksheet worksheet, string supplierTaxNumber)
        {
            SetCellValue(worksheet, 3, 4, supplierTaxNumber);
        }

        /// <summary>
        /// The purchase identifier is split over two adjacent cells in row 4 and each part is read
        /// on its own; leading zeros survive only if the cell holds text, because a numeric 0012 is
        /// already the double 12 and reads as "12".
        /// </summary>
        public string GetPurchaseIdFirstPart(Worksheet worksheet)
        {
            object purchaseIdFirstPart = ((Range)worksheet.Cells[4, 2]).Value2;
            return purchaseIdFirstPart == null ? null : purchaseIdFirstPart.ToString().Trim();
        }

        public string GetPurchaseIdSecondPart(Worksheet worksheet)
        {
            object purchaseIdSecondPart = ((Range)worksheet.Cells[4, 3]).Value2;
            return purchaseIdSecondPart == null ? null : purchaseIdSecondPart.ToString().Trim();
        }

        public string GetPaymentTypeId(Worksheet worksheet)
        {
            object paymentTypeId = ((Range)worksheet.Cells[5, 2]).Value2;
            return paymentTypeId == null ? null : paymentTypeId.ToString().Trim();
        }

        public void SetPaymentTypeId(Worksheet worksheet, string paymentTypeId)
        {
            SetCellValue(worksheet, 5, 2, paymentTypeId);
        }

        public void SetPaymentTypeName(Worksheet worksheet, string paymentTypeName)
        {
            SetCellValue(worksheet, 5, 3, paymentTypeName);
        }

        /// <summary>
        /// Reads the header date cell, which holds an Excel serial number rather than a DateTime.
        /// </summary>
        public DateTime GetDate(Worksheet worksheet)
        {
            object dateValue = ((Range)worksheet.Cells[4, 9]).Value2;
            if (dateValue == null)
            {
                // an empty date cell is the date that "=NOW()" gives
                return DateTime.Now;
            }
            // The text form of the double is parsed back with the same current culture that
            // produced it, so a numeric cell round-trips; a cell holding date text instead of a
            // serial number makes double.Parse throw FormatException.
            double serialDate = double.Parse(dateValue.ToString().Trim());
            // The serial number to calendar conversion is left entirely to Util.ConvertToDateTime.
            DateTime date = Util.ConvertToDateTime(serialDate);
            return date;
        }

        /// <summary>
        /// Item getters take an Excel row index, which is 1-based like the column numbers here, so
        /// rowIndex must be at least 1 to address a cell.
        /// </summary>
        public string GetProductCode(Worksheet worksheet, int rowIndex)
        {
            object productCode = ((Range)worksheet.Cells[rowIndex, 1]).Value2;
            return productCode == null ? null : productCode.ToString().Trim();
        }

        public string GetDescription(Worksheet worksheet, int rowIndex)
        {
            object description = ((Range)worksheet.Cells[rowIndex, 2]).Value2;
            return description == null ? null : description.ToString().Trim();
        }

        public void SetDescription(Worksheet worksheet, int rowIndex, string description)
        {
            SetCellValue(worksheet, rowIndex, 2, description);
        }

        public string GetPricingType(Worksheet worksheet, int rowIndex)
        {
            object pricingType = ((Range)worksheet.Cells[rowIndex, 3]).Value2;
            return pricingType == null ? null : pricingType.ToString().Trim();
        }

        public void SetPricingType(Worksheet worksheet, int rowIndex, string pricingType)
        {
            SetCellValue(worksheet, rowIndex, 3, pricingType);
        }

        public string GetStoreId(Worksheet worksheet, int rowIndex)
        {
            object storeIdValue = ((Range)worksheet.Cells[rowIndex, 4]).Value2;
            string storeId = storeIdValue == null ? null : storeIdValue.ToString().Trim();
            // A store id shorter than two characters gets a single leading zero: a numeric 7 reads
            // as "7" and comes back as "07", while "12" or "123" pass through unchanged and a null
            // stays null.
            storeId = storeId == null || storeId.Length >= 2 ? storeId : "0" + storeId;
            return storeId;
        }

        public void SetStoreId(Worksheet worksheet, int rowIndex, string storeId)
        {
            SetCellValue(worksheet, rowIndex, 4, storeId);
        }

        public void SetStoreName(Worksheet worksheet, int rowIndex, string storeName)
        {
            SetCellValue(worksheet, rowIndex, 5, storeName);
        }

        /// <summary>
        /// Quantity goes through int.Parse on the text of the cell value; a numeric 3 is the double
        /// 3.0, whose text "3" parses, but 2.5 gives "2.5" and throws FormatException instead of
        /// truncating.
        /// </summary>
        public int GetQuantity(Worksheet worksheet, int rowIndex)
        {
            object quantity = ((Range)worksheet.Cells[rowIndex, 6]).Value2;
            return quantity==null ? 0 : int.Parse(quantity.ToString().Trim());
        }

        /// <summary>
        /// The int is boxed and written as a number, not as text.
        /// </summary>
        public void SetQuantity(Worksheet worksheet, int rowIndex, int quantity)
        {
            SetCellValue(worksheet, rowIndex, 6, quantity);
        }

        /// <summary>
        /// Weights are parsed as plain doubles with no currency rounding, so all decimals in the
        /// cell are kept.
        /// </summary>
        public double GetTotalWeight(Worksheet worksheet, int rowIndex)
        {
            object totalWeight = ((Range)worksheet.Cells[rowIndex, 8]).Value2;
            return totalWeight==null ? 0 : double.Parse(totalWeight.ToString().Trim());
        }

        public void SetTotalWeight(Worksheet worksheet, int rowIndex, double totalWeight)
        {
            SetCellValue(worksheet, rowIndex, 8, totalWeight);
        }

        public double GetUnitWeight(Worksheet worksheet, int rowIndex)
        {
            object unitWeight = ((Range)worksheet.Cells[rowIndex, 7]).Value2;
            return unitWeight == null ? 0 : double.Parse(unitWeight.ToString().Trim());
        }

        public void SetUnitWeight(Worksheet worksheet, int rowIndex, double unitWeight)
        {
            SetCellValue(worksheet, rowIndex, 7, unitWeight);
        }

        /// <summary>
        /// Price and cost getters round the parsed value through Util.RoundCurrency, so a value
        /// read back can differ from the double that was written by the matching setter, which
        /// writes the unrounded figure.
        /// </summary>
        public double GetUnitPrice(Worksheet worksheet, int rowIndex)
        {
            object unitPrice = ((Range)worksheet.Cells[rowIndex, 9]).Value2;
            return unitPrice == null ? 0 : Util.RoundCurrency(double.Parse(unitPrice.ToString().Trim()));
        }

        /// <summary>
        /// No rounding is applied on the way in; the cell holds whatever precision the caller
        /// passes.
        /// </summary>
        public void SetUnitPrice(Worksheet worksheet, int rowIndex, double unitPrice)
        {
            SetCellValue(worksheet, rowIndex, 9, unitPrice);
        }

        public double GetTotalPrice(Worksheet worksheet, int rowIndex)
        {
            object totalPrice = ((Range)worksheet.Cells[rowIndex, 10]).Value2;
            return totalPrice == null ? 0 : Util.RoundCurrency(double.Parse(totalPrice.ToString().Trim()));
        }

        public void SetTotalPrice(Worksheet worksheet, int rowIndex, double totalPrice)
        {
            SetCellValue(worksheet, rowIndex, 10, totalPrice);
        }

        /// <summary>
        /// The classification columns 11 to 18 come in id and name pairs, each read and written
        /// independently, so keeping an id and its name consistent is up to the caller.
        /// </summary>
        public string GetProductTypeId(Worksheet worksheet, int rowIndex)
        {
            object productTypeId = ((Range)worksheet.Cells[rowIndex, 11]).Value2;
            return productTypeId == null ? null : productTypeId.ToString().Trim();
        }

        public void SetProductTypeId(Worksheet worksheet, int rowIndex, string productTypeId)
        {
            SetCellValue(worksheet, rowIndex, 11, productTypeId);
        }

        public string GetProductTypeName(Worksheet worksheet, int rowIndex)
        {
            object productTypeName = ((Range)worksheet.Cells[rowIndex, 12]).Value2;
            return productTypeName == null ? null : productTypeName.ToString().Trim();
        }

        public void SetProductTypeName(Worksheet worksheet, int rowIndex, string productTypeName)
        {
            SetCellValue(worksheet, rowIndex, 12, productTypeName);
        }

        public string GetProductBrandId(Worksheet worksheet, int rowIndex)
        {
            object productBrandId = ((Range)worksheet.Cells[rowIndex, 13]).Value2;
            return productBrandId == null ? null : productBrandId.ToString().Trim();
        }

        public void SetProductBrandId(Worksheet worksheet, int rowIndex, string productBrandId)
        {
            SetCellValue(worksheet, rowIndex, 13, productBrandId);
        }

        public string GetProductBrandName(Worksheet worksheet, int rowIndex)
        {
            object productBrandName = ((Range)worksheet.Cells[rowIndex, 14]).Value2;
            return productBrandName == null ? null : productBrandName.ToString().Trim();
        }

        public void SetProductBrandName(Worksheet worksheet, int rowIndex, string productBrandName)
        {
            SetCellValue(worksheet, rowIndex, 14, productBrandName);
        }

        public string GetProductStyleId(Worksheet worksheet, int rowIndex)
        {
            object productStyleId = ((Range)worksheet.Cells[rowIndex, 15]).Value2;
            return productStyleId == null ? null : productStyleId.ToString().Trim();
        }

        public void SetProductStyleId(Worksheet worksheet, int rowIndex, string productStyleId)
        {
            SetCellValue(worksheet, rowIndex, 15, productStyleId);
        }

        public string GetProductStyleName(Worksheet worksheet, int rowIndex)
        {
            object productStyleName = ((Range)worksheet.Cells[rowIndex, 16]).Value2;
            return productStyleName == null ? null : productStyleName.ToString().Trim();
        }

        public void SetProductStyleName(Worksheet worksheet, int rowIndex, string productStyleName)
        {
            SetCellValue(worksheet, rowIndex, 16, productStyleName);
        }

        public string GetProductCollectionId(Worksheet worksheet, int rowIndex)
        {
            object productCollectionId = ((Range)worksheet.Cells[rowIndex, 17]).Value2;
            return productCollectionId == null ? null : productCollectionId.ToString().Trim();
        }

        public void SetProductCollectionId(Worksheet worksheet, int rowIndex, string productCollectionId)
        {
            SetCellValue(worksheet, rowIndex, 17, productCollectionId);
        }

        public string GetProductCollectionName(Worksheet worksheet, int rowIndex)
        {
            object productCollectionName = ((Range)worksheet.Cells[rowIndex, 18]).Value2;
            return productCollectionName == null ? null : productCollectionName.ToString().Trim();
        }

        public void SetProductCollectionName(Worksheet worksheet, int rowIndex, string productCollectionName)
        {
            SetCellValue(worksheet, rowIndex, 18, productCollectionName);
        }

        /// <summary>
        /// The supplier reference is read as trimmed text like the other identifiers; an empty cell
        /// gives null, never an empty string.
        /// </summary>
        public string GetProductSupplierReference(Worksheet worksheet, int rowIndex)
        {
            object productSupplierReference = ((Range)worksheet.Cells[rowIndex, 19]).Value2;
            return productSupplierReference == null ? null : productSupplierReference.ToString().Trim();
        }

        public void SetProductSupplierReference(Worksheet worksheet, int rowIndex, string productSupplierReference)
        {
            SetCellValue(worksheet, rowIndex, 19, productSupplierReference);
        }
        
        /// <summary>
        /// The Feitio money columns 20, 22, 23, 24 and 25 are rounded on read like the other
        /// prices; the percentage in column 21 is not.
        /// </summary>
        public double GetPriceFeitioGram(Worksheet worksheet, int rowIndex)
        {
            object priceFeitioGram = ((Range)worksheet.Cells[rowIndex, 20]).Value2;
            return priceFeitioGram == null ? 0 : Util.RoundCurrency(double.Parse(priceFeitioGram.ToString().Trim()));
        }

        public void SetPriceFeitioGram(Worksheet worksheet, int rowIndex, double priceFeitioGram)
        {
            SetCellValue(worksheet, rowIndex, 20, priceFeitioGram);
        }

        /// <summary>
        /// Percentages are returned exactly as parsed, without Util.RoundCurrency.
        /// </summary>
        public double GetPriceFeitioDiscountPercentage(Worksheet worksheet, int rowIndex)
        {
            object priceFeitioDiscountPercentage = ((Range)worksheet.Cells[rowIndex, 21]).Value2;
            return priceFeitioDiscountPercentage == null ? 0 : double.Parse(priceFeitioDiscountPercentage.ToString().Trim());
        }

        public void SetPriceFeitioDiscountPercentage(Worksheet worksheet, int rowIndex, double priceFeitioDiscountPercentage)
        {
            // A NaN, such as the result of 0.0 / 0.0 when a percentage is derived from a zero
            // base, is written as 0 instead of reaching the cell.
            priceFeitioDiscountPercentage = Double.IsNaN(priceFeitioDiscountPercentage) ? 0 : priceFeitioDiscountPercentage;
            SetCellValue(worksheet, rowIndex, 21, priceFeitioDiscountPercentage);
        }

        public double GetPriceFeitioDiscount(Worksheet worksheet, int rowIndex)
        {
            object priceFeitioDiscount = ((Range)worksheet.Cells[rowIndex, 22]).Value2;
            return priceFeitioDiscount == null ? 0 : Util.RoundCurrency(double.Parse(priceFeitioDiscount.ToString().Trim()));
        }

        public void SetPriceFeitioDiscount(Worksheet worksheet, int rowIndex, double priceFeitioDiscount)
        {
            SetCellValue(worksheet, rowIndex, 22, priceFeitioDiscount);
        }

        public double GetPriceFeitioWithDiscount(Worksheet worksheet, int rowIndex)
        {
            object priceFeitioWithDiscount = ((Range)worksheet.Cells[rowIndex, 23]).Value2;
            return priceFeitioWithDiscount == null ? 0 : Util.RoundCurrency(double.Parse(priceFeitioWithDiscount.ToString().Trim()));
        }

        public void SetPriceFeitioWithDiscount(Worksheet worksheet, int rowIndex, double priceFeitioWithDiscount)
        {
            SetCellValue(worksheet, rowIndex, 23, priceFeitioWithDiscount);
        }

        public double GetPriceTotalFeitio(Worksheet worksheet, int rowIndex)
        {
            object priceTotalFeitio = ((Range)worksheet.Cells[rowIndex, 24]).Value2;
            return priceTotalFeitio == null ? 0 : Util.RoundCurrency(double.Parse(priceTotalFeitio.ToString().Trim()));
        }

        public void SetPriceTotalFeitio(Worksheet worksheet, int rowIndex, double priceTotalFeitio)
        {
            SetCellValue(worksheet, rowIndex, 24, priceTotalFeitio);
        }

        public double GetPriceFeitioItem(Worksheet worksheet, int rowIndex)
        {
            object priceFeitioItem = ((Range)worksheet.Cells[rowIndex, 25]).Value2;
            return priceFeitioItem == null ? 0 : Util.RoundCurrency(double.Parse(priceFeitioItem.ToString().Trim()));
        }

        public void SetPriceFeitioItem(Worksheet worksheet, int rowIndex, double priceFeitioItem)
        {
            SetCellValue(worksheet, rowIndex, 25, priceFeitioItem);
        }

        /// <summary>
        /// The quotation is returned unrounded, unlike the metal value and cost columns that follow
        /// it.
        /// </summary>
        public double GetQuotation(Worksheet worksheet, int rowIndex)
        {
            object quotation = ((Range)worksheet.Cells[rowIndex, 26]).Value2;
            return quotation == null ? 0 : double.Parse(quotation.ToString().Trim());
        }

        public void SetQuotation(Worksheet worksheet, int rowIndex, double quotation)
        {
            SetCellValue(worksheet, rowIndex, 26, quotation);
        }

        public double GetMetalValue(Worksheet worksheet, int rowIndex)
        {
            object metalValue = ((Range)worksheet.Cells[rowIndex, 27]).Value2;
            return metalValue == null ? 0 : Util.RoundCurrency(double.Parse(metalValue.ToString().Trim()));
        }

        public void SetMetalValue(Worksheet worksheet, int rowIndex, double metalValue)
        {
            SetCellValue(worksheet, rowIndex, 27, metalValue);
        }

        public double GetPurchaseCost(Worksheet worksheet, int rowIndex)
        {
            object purchaseCost = ((Range)worksheet.Cells[rowIndex, 28]).Value2;
            return purchaseCost == null ? 0 : Util.RoundCurrency(double.Parse(purchaseCost.ToString().Trim()));
        }

        public void SetPurchaseCost(Worksheet worksheet, int rowIndex, double purchaseCost)
        {
            SetCellValue(worksheet, rowIndex, 28, purchaseCost);
        }

        public double GetSalePurchaseCost(Worksheet worksheet, int rowIndex)
        {
            object salePurchaseCost = ((Range)worksheet.Cells[rowIndex, 29]).Value2;
            return salePurchaseCost == null ? 0 : Util.RoundCurrency(double.Parse(salePurchaseCost.ToString().Trim()));
        }

        public void SetSalePurchaseCost(Worksheet worksheet, int rowIndex, double salePurchaseCost)
        {
            SetCellValue(worksheet, rowIndex, 29, salePurchaseCost);
        }

        /// <summary>
        /// Margin percentage is read unrounded, matching the other percentage getters.
        /// </summary>
        public double GetMarginPercentage(Worksheet worksheet, int rowIndex)
        {
            object marginPercentage = ((Range)worksheet.Cells[rowIndex, 30]).Value2;
            return marginPercentage == null ? 0 : double.Parse(marginPercentage.ToString().Trim());
        }

        public void SetMarginPercentage(Worksheet worksheet, int rowIndex, double marginPercentage)
        {
            // NaN is replaced by 0 before writing, as in the discount percentage setter; the other
            // numeric setters pass NaN through.
            marginPercentage = Double.IsNaN(marginPercentage) ? 0 : marginPercentage;
            SetCellValue(worksheet, rowIndex, 30, marginPercentage);
        }

        public double GetMargin(Worksheet worksheet, int rowIndex)
        {
            object margin = ((Range)worksheet.Cells[rowIndex, 31]).Value2;
            return margin == null ? 0 : Util.RoundCurrency(double.Parse(margin.ToString().Trim()));
        }

        public void SetMargin(Worksheet worksheet, int rowIndex, double margin)
        {
            SetCellValue(worksheet, rowIndex, 31, margin);
        }

        public double GetSalePrice(Worksheet worksheet, int rowIndex)
        {
            object salePrice = ((Range)worksheet.Cells[rowIndex, 32]).Value2;
            return salePrice == null ? 0 : Util.RoundCurrency(double.Parse(salePrice.ToString().Trim()));
        }

        public void SetSalePrice(Worksheet worksheet, int rowIndex, double salePrice)
        {
            SetCellValue(worksheet, rowIndex, 32, salePrice);
        }

        /// <summary>
        /// Unlike the other percentage getters, the VAT percentage is passed through
        /// Util.RoundCurrency on read.
        /// </summary>
        public double GetVatPercentage(Worksheet worksheet, int rowIndex)
        {
            object vatPercentage = ((Range)worksheet.Cells[rowIndex, 33]).Value2;
            return vatPercentage == null ? 0 : Util.RoundCurrency(double.Parse(vatPercentage.ToString().Trim()));
        }

        /// <summary>
        /// Written as given, with no NaN check.
        /// </summary>
        public void SetVatPercentage(Worksheet worksheet, int rowIndex, double vatPercentage)
        {
            SetCellValue(worksheet, rowIndex, 33, vatPercentage);
        }

        public double GetVat(Worksheet worksheet, int rowIndex)
        {
            object vat = ((Range)worksheet.Cells[rowIndex, 34]).Value2;
            return vat == null ? 0 : Util.RoundCurrency(double.Parse(vat.ToString().Trim()));
        }

        public void SetVat(Worksheet worksheet, int rowIndex, double vat)
        {
            SetCellValue(worksheet, rowIndex, 34, vat);
        }

        public double GetSalePriceVat(Worksheet worksheet, int rowIndex)
        {
            object salePriceVat = ((Range)worksheet.Cells[rowIndex, 35]).Value2;
            return salePriceVat == null ? 0 : Util.RoundCurrency(double.Parse(salePriceVat.ToString().Trim()));
        }

        public void SetSalePriceVat(Worksheet worksheet, int rowIndex, double salePriceVat)
        {
            SetCellValue(worksheet, rowIndex, 35, salePriceVat);
        }

        /// <summary>
        /// Columns 36 to 42 hold the subproduct fields of the same row, read and written with the
        /// same empty-cell and parsing rules as the item columns.
        /// </summary>
        public string GetSubproductCode(Worksheet worksheet, int rowIndex)
        {
            object subproductCode = ((Range)worksheet.Cells[rowIndex, 36]).Value2;
            return subproductCode == null ? null : subproductCode.ToString().Trim();
        }

        public void SetSubproductCode(Worksheet worksheet, int rowIndex, string subproductCode)
        {
            SetCellValue(worksheet, rowIndex, 36, subproductCode);
        }

        /// <summary>
        /// Stock uses int.Parse like quantity, so a fractional stock value in the cell throws
        /// instead of being rounded or truncated.
        /// </summary>
        public int GetSubproductStock(Worksheet worksheet, int rowIndex)
        {
            object subproductStock = ((Range)worksheet.Cells[rowIndex, 37]).Value2;
            return subproductStock == null ? 0 : int.Parse(subproductStock.ToString().Trim());
        }

        public void SetSubproductStock(Worksheet worksheet, int rowIndex, int subproductStock)
        {
            SetCellValue(worksheet, rowIndex, 37, subproductStock);
        }

        /// <summary>
        /// Item weight is read unrounded, while subproduct cost, margin and item price are rounded
        /// on read.
        /// </summary>
        public double GetSubproductItemWeight(Worksheet worksheet, int rowIndex)
        {
            object subproductItemWeight = ((Range)worksheet.Cells[rowIndex, 38]).Value2;
            return subproductItemWeight == null ? 0 : double.Parse(subproductItemWeight.ToString().Trim());
        }

        public void SetSubproductItemWeight(Worksheet worksheet, int rowIndex, double subproductItemWeight)
        {
            SetCellValue(worksheet, rowIndex, 38, subproductItemWeight);
        }

        public double GetSubproductCost(Worksheet worksheet, int rowIndex)
        {
            object subproductCost = ((Range)worksheet.Cells[rowIndex, 39]).Value2;
            return subproductCost == null ? 0 : Util.RoundCurrency(double.Parse(subproductCost.ToString().Trim()));
        }

        public void SetSubproductCost(Worksheet worksheet, int rowIndex, double subproductCost)
        {
            SetCellValue(worksheet, rowIndex, 39, subproductCost);
        }

        public double GetSubproductMarginPercentage(Worksheet worksheet, int rowIndex)
        {
            object subproductMarginPercentage = ((Range)worksheet.Cells[rowIndex, 40]).Value2;
            return subproductMarginPercentage == null ? 0 : double.Parse(subproductMarginPercentage.ToString().Trim());
        }

        public void SetSubproductMarginPercentage(Worksheet worksheet, int rowIndex, double subproductMarginPercentage)
        {
            // NaN becomes 0 here too, the third setter that guards against it; the other
            // subproduct setters do not.
            subproductMarginPercentage = Double.IsNaN(subproductMarginPercentage) ? 0 : subproductMarginPercentage;
            SetCellValue(worksheet, rowIndex, 40, subproductMarginPercentage);
        }

        public double GetSubproductMargin(Worksheet worksheet, int rowIndex)
        {
            object subproductMargin = ((Range)worksheet.Cells[rowIndex, 41]).Value2;
            return subproductMargin == null ? 0 : Util.RoundCurrency(double.Parse(subproductMargin.ToString().Trim()));
        }

        public void SetSubproductMargin(Worksheet worksheet, int rowIndex, double subproductMargin)
        {
            SetCellValue(worksheet, rowIndex, 41, subproductMargin);
        }

        public double GetSubproductItemPrice(Worksheet worksheet, int rowIndex)
        {
            object subproductItemPrice = ((Range)worksheet.Cells[rowIndex, 42]).Value2;
            return subproductItemPrice == null ? 0 : Util.RoundCurrency(double.Parse(subproductItemPrice.ToString().Trim()));
        }

        public void SetSubproductItemPrice(Worksheet worksheet, int rowIndex, double subproductItemPrice)
        {
            SetCellValue(worksheet, rowIndex, 42, subproductItemPrice);
        }

        /// <summary>
        /// Document totals live in row 1 at columns 2, 5, 6, 9, 12 and 15, and these methods take
        /// no row index.
        /// </summary>
        public double GetTotalsSalePrice(Worksheet worksheet)
        {
            object totalsSalePrice = ((Range)worksheet.Cells[1, 2]).Value2;
            return totalsSalePrice == null ? 0 : Util.RoundCurrency(double.Parse(totalsSalePrice.ToString().Trim()));
        }

        public void SetTotalsSalePrice(Worksheet worksheet, double totalsSalePrice)
        {
            SetCellValue(worksheet, 1, 2, totalsSalePrice);
        }

        /// <summary>
        /// The totals discount percentage is read unrounded and, unlike the item percentage
        /// setters, is written without a NaN check.
        /// </summary>
        public double GetTotalsDiscountPercentage(Worksheet worksheet)
        {
            object totalsDiscountPercentage = ((Range)worksheet.Cells[1, 5]).Value2;
            return totalsDiscountPercentage == null ? 0 : double.Parse(totalsDiscountPercentage.ToString().Trim());
        }

        public void SetTotalsDiscountPercentage(Worksheet worksheet, double totalsDiscountPercentage)
        {
            SetCellValue(worksheet, 1, 5, totalsDiscountPercentage);
        }

        public double GetTotalsDiscount(Worksheet worksheet)
        {
            object totalsDiscount = ((Range)worksheet.Cells[1, 6]).Value2;
            return totalsDiscount == null ? 0 : Util.RoundCurrency(double.Parse(totalsDiscount.ToString().Trim()));
        }

        public void SetTotalsDiscount(Worksheet worksheet, double totalsDiscount)
        {
            SetCellValue(worksheet, 1, 6, totalsDiscount);
        }

        public double GetTotalsSalePriceWithDiscount(Worksheet worksheet)
        {
            object totalsSalePriceWithDiscount = ((Range)worksheet.Cells[1, 9]).Value2;
            return totalsSalePriceWithDiscount == null ? 0 : Util.RoundCurrency(double.Parse(totalsSalePriceWithDiscount.ToString().Trim()));
        }

        public void SetTotalsSalePriceWithDiscount(Worksheet worksheet, double totalsSalePriceWithDiscount)
        {
            SetCellValue(worksheet, 1, 9, totalsSalePriceWithDiscount);
        }

        public double GetTotalsVat(Worksheet worksheet)
        {
            object totalsVat = ((Range)worksheet.Cells[1, 12]).Value2;
            return totalsVat == null ? 0 : Util.RoundCurrency(double.Parse(totalsVat.ToString().Trim()));
        }

        public void SetTotalsVat(Worksheet worksheet, double totalsVat)
        {
            SetCellValue(worksheet, 1, 12, totalsVat);
        }

        public double GetTotalsDocument(Worksheet worksheet)
        {
            object totalsDocument = ((Range)worksheet.Cells[1, 15]).Value2;
            return totalsDocument == null ? 0 : Util.RoundCurrency(double.Parse(totalsDocument.ToString().Trim()));
        }

        public void SetTotalsDocument(Worksheet worksheet, double totalsDocument)
        {
            SetCellValue(worksheet, 1, 15, totalsDocument);
        }

        /// <summary>
        /// Writes the status with keep set to false, so any status set earlier with keep is no
        /// longer protected from ResetStatus.
        /// </summary>
        public void SetStatus(Worksheet worksheet, string status)
        {
            SetStatus(worksheet, status, false);
        }

        /// <summary>
        /// The cell is written first and keepStatus updated after; if the write throws, the keep
        /// flag keeps its previous value.
        /// </summary>
        public void SetStatus(Worksheet worksheet, string status, bool keep)
        {
            SetCellValue(worksheet, 7, 2, status);
            this.keepStatus = keep;
        }

        public void ResetStatus(Worksheet worksheet)
        {
            ResetStatus(worksheet, false);
        }

        /// <summary>
        /// With force false and a kept status, nothing happens; in every other case the status is
        /// cleared through SetStatus, which also drops keepStatus. Example: SetStatus(ws, "x",
        /// true) then ResetStatus(ws) leaves "x"; ResetStatus(ws, true) clears it, and a following
        /// ResetStatus(ws) would clear any later non-kept status.
        /// </summary>
        public void ResetStatus(Worksheet worksheet, bool force)
        {
            if (!force && this.keepStatus)
            {
                return;
            }

            // Clearing goes through the two-argument SetStatus, so keepStatus ends up false after
            // a forced reset.
            this.SetStatus(worksheet, null);
        }

        /// <summary>
        /// Every setter in this class writes through here, so the ignoreChange flag is raised for
        /// each single cell write, not for a batch of writes.
        /// </summary>
        public void SetCellValue(Worksheet worksheet, int rowIndex, int columnIndex, Object value)
        {
            // Raised before the assignment so that code running while Excel applies the value can
            // read IgnoreChange as true.
            this.ignoreChange = true;
            try
            {
                // The value is boxed by the callers: strings, ints and doubles land as they are,
                // and a null is written for a cleared status.
                worksheet.Cells[rowIndex, columnIndex] = value;
            }
            finally
            {
                // Reset in finally so a failing write cannot leave the flag set; it goes to false,
                // not to its earlier value, so a caller that set IgnoreChange to true before
                // calling a setter finds it false afterwards.
                this.ignoreChange = false;
            }
        }

        /// <summary>
        /// Changes only the interior color of the cell, never its value, and does so without
        /// touching ignoreChange.
        /// </summary>
        public void SetCellError(Worksheet worksheet, int rowIndex, int columnIndex, bool error)
        {
            Range cell = (Range)worksheet.Cells[rowIndex, columnIndex];

            // Red
            if (error)
            {
                cell.Interior.ColorIndex = 3;
            }
            //Tranparent
            else
            {
                cell.Interior.ColorIndex = 0;
            }
        }

        /// <summary>
        /// Read and write access to the same flag SetCellValue toggles; setting it here holds only
        /// until the next SetCellValue, which ends by setting it to false.
        /// </summary>
        public bool IgnoreChange
        {
            get { return this.ignoreChange; }
            set { this.ignoreChange = value; }
        }

        /// <summary>
        /// A plain flag for callers; no method in this class consults it or changes it.
        /// </summary>
        public bool IgnoreSelectionChange
        {
            get { return this.ignoreSelectionChange; }
            set { this.ignoreSelectionChange = value; }
        }
    }
}
