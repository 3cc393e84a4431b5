/*
 * Drives an Excel purchase sheet and keeps it in step with a remote back end. Rows from 9 down
 * hold products, and each product may be followed by subproduct rows. Service talks to the back
 * end and Proxy reads and writes the sheet's cells. Excel events enter through
 * SelectCellAfterSelectionChange, which loads stores, products and the default VAT rate on first
 * need and moves the cursor past derived cells, and through SelectCellOnSheetChange, which works
 * the edited cell back into its inputs and reruns the chain CalculateMain, CalculatePurchase,
 * CalculateSale, CalculateTotals. Per-row lock maps, keyed by sheet name followed by row number,
 * decide which of two linked cells drives the other. CreatePurchase then creates missing products,
 * posts a purchase or consignment document and pushes prices back, while PrintLabels, the report
 * mail and ResetSheet cover the remaining user actions.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;
using Tortador.Toolbox.Classes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tortador.Toolbox.Resources;

namespace Tortador.Toolbox.Logic {
    /// <summary>
    /// One instance serves the whole Excel application, so the store, product and supplier caches
    /// are shared by every worksheet. The lock maps and formattedRowsMap tell sheets apart only
    /// through the sheet name placed in front of the row number in their keys.
    /// </summary>
    public class Controller {
        private Excel.Application application;
        /// <summary>
        /// Keyed by the first two characters of each store's name, as built by LoadStores.
        /// GetStoreObjectId and PopulateStore index it with the code read from column 4 of a row,
        /// so that code must match one of these prefixes.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> storeMap = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Holds both products, keyed by product code, and subproducts, keyed by the full
        /// "parent-sub" code from GetSubproductCodeFull. A null value records a code the back end
        /// did not return; the object-id lookups treat such an entry as absent.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> productMap = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Keyed by the supplier_code that the back end returns, which may differ from the text
        /// typed in the supplier cell.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> supplierMap = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// True means the per-item feitio value in column 25 is the input and the per-gram value in
        /// column 20 is derived from it. CalculatePurchase and CalculatePurchaseQuantity use the
        /// indexer directly, so a product row needs an entry here before its first calculation, or
        /// a KeyNotFoundException is raised.
        /// </summary>
        private Dictionary<string, bool> lockPriceFeitioItemMap = new Dictionary<string, bool>();
        /// <summary>
        /// Counterpart of lockPriceFeitioItemMap for column 20. Every writer sets the two maps to
        /// opposite values for the same row, except that CalculatePurchase only reads them to
        /// colour the two cells.
        /// </summary>
        private Dictionary<string, bool> lockPriceFeitioGramMap = new Dictionary<string, bool>();
        /// <summary>
        /// True keeps a subproduct's item price in column 42 as typed. CalculateSubproduct then
        /// stops after cost and margin, and it indexes this map directly, so each subproduct row
        /// needs an entry first.
        /// </summary>
        private Dictionary<string, bool> lockSubproductItemPriceMap = new Dictionary<string, bool>();
        /// <summary>
        /// True keeps the gross sale price in column 35 instead of recomputing it from net price
        /// plus VAT. CalculatePurchase resets it to false before every CalculateSale, so any
        /// upstream change discards a typed or loaded gross price.
        /// </summary>
        private Dictionary<string, bool> lockSalePriceVatMap = new Dictionary<string, bool>();
        /// <summary>
        /// Only PopulateProduct sets this, and only around its own CalculateMain call, so that
        /// CalculateSale keeps the margin amount already in the sheet. A missing key is read as
        /// false.
        /// </summary>
        private Dictionary<string, bool> lockMarginMap = new Dictionary<string, bool>();
        /// <summary>
        /// Records which sheet rows FormatRow has already styled, so that each row is formatted at
        /// most once until ResetSheet clears the map.
        /// </summary>
        private Dictionary<string, bool> formattedRowsMap = new Dictionary<string, bool>();
        private Service service;
        private Proxy proxy;
        /// <summary>
        /// Last quotation typed in column 26. New rows get it, and PopulateProduct prefers it over
        /// the product's stored quotation whenever it is above zero.
        /// </summary>
        private double lastQuotation = 0.0;
        /// <summary>
        /// Store code given to new rows. LoadStores sets it to the first store loaded, and
        /// PopulateStore replaces it with whatever store a row was last given.
        /// </summary>
        private string lastStoreId = null;
        /// <summary>
        /// Previous selection, used only by OnDisabledCellSelectionChange to tell whether the
        /// cursor is moving left or right.
        /// </summary>
        private Excel.Range lastSelectedRange = null;
        private Dictionary<string, object> defaultVatClass = null;
        /// <summary>
        /// A value of 0.0 means "not loaded" to SelectCellAfterSelectionChange, which calls
        /// LoadDefaultVatClass again while it stays zero.
        /// </summary>
        private double defaultVatPercentage = 0.0;
        /// <summary>
        /// The same dictionary instance is handed to the service in the constructor, so whatever
        /// the service stores there is what GetLastExceptionDetails later reads.
        /// </summary>
        private Dictionary<string, object> lastErrorDataMap = new Dictionary<string, object>();

        public Controller(Excel.Application application) {
            this.application = application;
            // Service and Proxy wrap the same Excel application. The RemoteFinish hook clears the
            // status display when the service reports that a remote call has finished.
            this.service = new Service(application);
            this.service.RemoteFinish = new RemoteChange(this.Service_RemoteFinish);
            // Shares the dictionary by reference rather than copying it, which is what lets
            // GetLastExceptionDetails see errors recorded by the service.
            this.service.LastErrorDataMap = this.lastErrorDataMap;
            this.proxy = new Proxy(application);
        }

        /*
         * -----------------------------------------------------------------------------------
         * LOADER METHODS -- do shared initialization
         * -----------------------------------------------------------------------------------
         */

        public void LoadStores(Excel.Worksheet worksheet) {
            // Fetches every store and indexes it by the first two characters of its name. A later
            // store with the same two-character prefix replaces an earlier one, and a name shorter
            // than two characters makes Substring throw ArgumentOutOfRangeException, which ends
            // the load.
            this.proxy.SetStatus(worksheet, strings.LoadingStores);
            List<Dictionary<string, object>> stores = this.service.GetStores();
            foreach (Dictionary<string, object> store in stores) {
                // For example, a store named "XY Centre" is stored under "XY", which is the code a
                // user types in column 4.
                string storeCode = ((string)store["name"]).Substring(0, 2);
                this.storeMap[storeCode] = store;
                // Only the first store seen becomes the default, and an existing lastStoreId is
                // never replaced here.
                this.lastStoreId = this.lastStoreId == null ? storeCode : this.lastStoreId;
            }
        }

        public void LoadProducts(Excel.Worksheet worksheet) {
            // Walks the table from row 9 and stops at the first row that has neither a product
            // code nor a subproduct code that can be resolved, so rows below a blank row are never
            // loaded. Each product row gets its remote data cached, its lock entries seeded and
            // its values recomputed; each subproduct row gets the same from its own subproduct
            // data.
            for (int rowIndex = 9; ; rowIndex++) {
                string productCode = this.proxy.GetProductCode(worksheet, rowIndex);
                // Uses the full "parent-sub" code rather than the bare subproduct cell, so a
                // subproduct row with no product above it yields null and ends the walk.
                string subproductCode = this.GetSubproductCodeFull(worksheet, rowIndex);
                if (productCode != null) {
                    this.GetProduct(worksheet, productCode);
                    string pricingTypeName = this.proxy.GetPricingType(worksheet, rowIndex);
                    // Rows priced as "Peso" are driven by the per-gram value and all other rows by
                    // the per-item value. These entries must exist before CalculateMain reaches
                    // CalculatePurchase.
                    this.lockPriceFeitioGramMap[worksheet.Name + rowIndex] = pricingTypeName == "Peso";
                    this.lockPriceFeitioItemMap[worksheet.Name + rowIndex] = pricingTypeName != "Peso";
                    this.CalculateMain(worksheet, rowIndex);
                } else if (subproductCode != null) {
                    this.GetSubproduct(worksheet, subproductCode);
                    // False means the subproduct item price is recomputed rather than kept as
                    // typed.
                    this.lockSubproductItemPriceMap[worksheet.Name + rowIndex] = false;
                    this.CalculateSubproduct(worksheet, rowIndex);
                } else {
                    break;
                }
            }
        }

        public void LoadDefaultVatClass(Excel.Worksheet worksheet) {
            // Reads the VAT class name from the configuration sheet and resolves it remotely. If
            // the back end does not know the class, an exception is thrown and neither default
            // field is set, so defaultVatPercentage stays 0.0 and the next selection tries again.
            this.proxy.SetStatus(worksheet, strings.LoadingVat);
            string vatClassName = Configuration.GetVatClass(TortadorToolbox.ConfigurationSheet);
            Dictionary<string, object> vatClass = this.service.GetVatClass(vatClassName);
            if (vatClass == null) {
                throw new Exception(strings.NoVatClass);
            }

            this.defaultVatClass = vatClass;
            // The value is used as a fraction: sale prices are divided by 1 + rate, and purchase
            // lines send rate * 100 as vat_rate. For example, 0.23 becomes 23.
            this.defaultVatPercentage = (double)vatClass["rate_decimal"];
        }

        public Dictionary<string, object> GetProduct(Excel.Worksheet worksheet, string productCode) {
            // Fetches the product and reshapes it into the flat dictionary that PopulateProduct
            // reads, then caches the result in productMap under the typed code. A code the back
            // end does not know is cached as null and null is returned.
            this.proxy.SetStatus(worksheet, strings.LoadingProduct + " " + productCode);
            Dictionary<string, object> remoteProduct = this.service.GetProduct(productCode);
            if (remoteProduct == null) {
                // Storing null records that the code was tried. GetProductObjectId still treats
                // such an entry as absent, so with load set it fetches the product again.
                this.productMap[productCode] = null;
                return null;
            }

            long objectId = (long) remoteProduct["object_id"];
            string description = (string) remoteProduct["name"];
            string supplierReference = (string) remoteProduct["upc"];
            // A missing weight defaults to 1.0, as do unit_price and both feitio prices below, so
            // an unconfigured product still gives non-zero values in every calculation.
            double unitWeight = remoteProduct["weight"] == null ? 1.0 : (double) remoteProduct["weight"];
            JObject metadata = (JObject) remoteProduct["metadata"];
            metadata = metadata == null ? new JObject() : metadata;
            // A missing pricing_type defaults to "weight", which PricingTypeIdToName turns into
            // "Peso". Any other unknown id maps to null, and PopulateProduct then throws.
            string pricingType = metadata["pricing_type"] == null ? "weight" : (string) metadata["pricing_type"];
            double unitPrice = metadata["unit_price"] == null ? 1.0 : (double) metadata["unit_price"];
            double priceFeitioGram = metadata["price_feitio_gram"] == null ? 1.0 : (double) metadata["price_feitio_gram"];
            double priceFeitioItem = metadata["price_feitio_item"] == null ? 1.0 : (double) metadata["price_feitio_item"];
            // Quotation defaults to 0.0. PopulateProduct uses this stored value only when
            // lastQuotation is not above zero.
            double quotation = metadata["quotation"] == null ? 0.0 : (double) metadata["quotation"];
            
            // The type, brand, style and collection entries are fixed values and are not read from
            // the remote product. vat_percentage copies defaultVatPercentage, so if
            // LoadDefaultVatClass has not run yet, 0.0 ends up here and later in the sheet.
            Dictionary<string, object> remoteProductTypeData = new Dictionary<string, object>() {
                { "object_id", objectId },
                { "description", description },
                { "supplier_reference", supplierReference },
                { "quantity", 1 },
                { "unit_weight", unitWeight },
                { "price_feitio_discount_percentage", 0.0 },
                { "pricing_type", pricingType },
                { "quotation", quotation },
                { "type_id", "02" },
                { "type_name", "OURO AMARELO" },
                { "brand_id", "ALI" },
                { "brand_name", "ALIANÇA" },
                { "style_id", "03" },
                { "style_name", "UNISEXO" },
                { "collection_id", "" },
                { "collection_name", "" },
                { "margin_percentage", 0.0 },
                { "margin", 0.0 },
                { "vat_percentage", this.defaultVatPercentage },
                { "price_feitio_gram", priceFeitioGram },
                { "price_feitio_item", priceFeitioItem }
            };

            this.productMap[productCode] = remoteProductTypeData;
            return remoteProductTypeData;
        }

        public Dictionary<string, object> GetSubproduct(Excel.Worksheet worksheet, string productCode) {
            // Same fetch-and-cache pattern as GetProduct, applied to the full "parent-sub" code.
            // The result lands in the same productMap, so product codes and full subproduct codes
            // share one key space.
            this.proxy.SetStatus(worksheet, strings.LoadingProduct + " " + productCode);
            Dictionary<string, object> remoteProduct = this.service.GetSubproduct(productCode);
            if (remoteProduct == null) {
                this.productMap[productCode] = null;
                return null;
            }

            long objectId = (long) remoteProduct["object_id"];
            string description = (string) remoteProduct["name"];
            string supplierReference = (string) remoteProduct["upc"];
            double unitWeight = remoteProduct["weight"] == null ? 1.0 : (double) remoteProduct["weight"];

            // PopulateSubproduct reads only unit_weight and GetSubproductObjectId reads only
            // object_id; the other entries are carried along unused by this class.
            Dictionary<string, object> remoteSubProductData = new Dictionary<string, object> {
                { "object_id", objectId },
                { "description", description },
                { "supplier_reference", supplierReference },
                { "quantity", 1 },
                { "unit_weight", unitWeight },
                { "margin_percentage", 0.0 },
                { "margin", 0.0 }
            };

            this.productMap[productCode] = remoteSubProductData;
            return remoteSubProductData;
        }

        /*
         * -----------------------------------------------------------------------------------
         * PERSISTANCE METHODS -- create / update operations
         * -----------------------------------------------------------------------------------
         */

        public void CreatePurchase() {
            // Runs the whole submission for the active sheet: create missing products, post the
            // document, update product metadata, update inventory prices, then offer to clear the
            // sheet. The first exception stops every later step and is shown to the user; nothing
            // here undoes steps already sent to the back end.
            Excel.Worksheet worksheet = (Excel.Worksheet) this.application.ActiveSheet;
            this.proxy.SetStatus(worksheet, strings.InsertingDocument, true);
            try {
                // Products are created first because the payload builders resolve each row's
                // object id through productMap. Rows created here are already cached there by the
                // time the lines are built.
                this.CreateProducts(worksheet);
                // The sheet name picks the document type. Any other sheet name posts no document,
                // but the product and inventory updates below still run.
                switch (worksheet.Name) {
                    case "Facturas (pt.hive)":
                    case "Vendas a Dinheiro (pt.hive)":
                        Dictionary<string, object> purchasePayload = this.GetPurchasePayload(worksheet);
                        this.service.CreatePurchase(purchasePayload);
                        break;
                    case "Consignações (pt.hive)":
                        Dictionary<string, object> consignmentPayload = this.GetConsignmentPayload(worksheet);
                        this.service.CreateConsignment(consignmentPayload);
                        break;
                }
                // Runs after the document is posted, so the document is built from the values the
                // sheet held before any of these updates.
                this.UpdateProducts(worksheet);
                this.UpdateInventory(worksheet);
                // Answering Yes clears the sheet through ResetSheet. Answering No leaves every
                // row, together with its cached ids, in place.
                DialogResult dialogResult = System.Windows.Forms.MessageBox.Show(strings.DocumentInsertedSuccessfully, strings.Confirmation, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (dialogResult == DialogResult.Yes) {
                    this.ResetSheet();
                }
            } catch (Exception e) {
                System.Windows.Forms.MessageBox.Show(e.Message, strings.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                // Runs on success and on failure alike, so the status display set at the start is
                // always cleared.
                this.proxy.ResetStatus(worksheet, true);
            }
        }

        public void CreateProducts(Excel.Worksheet worksheet) {
            // Requires LoadDefaultVatClass to have run: with defaultVatClass still null this
            // indexer throws NullReferenceException before any row is touched. Every product and
            // subproduct created below is given this one VAT class.
            long defaultVatClassId = (long) this.defaultVatClass["object_id"];
            Dictionary<string, object> remoteVatClassData = new Dictionary<string, object> {
                { "object_id", defaultVatClassId }
            };
            
            // Walks rows top-down until a row has neither code. A parent product row is therefore
            // always handled before the subproduct rows below it.
            for (int rowIndex = 9; ; rowIndex++) {
                string productCode = this.proxy.GetProductCode(worksheet, rowIndex);
                string subproductCode = this.proxy.GetSubproductCode(worksheet, rowIndex);
                if (productCode != null) {
                    // With load false, only rows whose code is not cached, or is cached as null,
                    // return -1, and only those rows are created. Rows already known to the back
                    // end are left untouched here.
                    long productObjectId = this.GetProductObjectId(worksheet, rowIndex, false);
                    if (productObjectId == -1) {
                        string description = this.proxy.GetDescription(worksheet, rowIndex);
                        double unitPrice = this.proxy.GetUnitPrice(worksheet, rowIndex);
                        double unitWeight = this.proxy.GetUnitWeight(worksheet, rowIndex);
                        double priceFeitioGram = this.proxy.GetPriceFeitioGram(worksheet, rowIndex);
                        double priceFeitioItem = this.proxy.GetPriceFeitioItem(worksheet, rowIndex);
                        double quotation = this.proxy.GetQuotation(worksheet, rowIndex);
                        string supplierReference = this.proxy.GetProductSupplierReference(worksheet, rowIndex);
                        string pricingTypeName = this.proxy.GetPricingType(worksheet, rowIndex);
                        // A pricing type other than "Quantidade" or "Peso" maps to null, and null
                        // is what gets sent as pricing_type.
                        string pricingTypeId = PricingTypeNameToId(pricingTypeName);
                        
                        Dictionary<string, object> remoteMetadata = new Dictionary<string, object> {
                            { "pricing_type", pricingTypeId },
                            { "unit_price", unitPrice },
                            { "price_feitio_gram", priceFeitioGram },
                            { "price_feitio_item", priceFeitioItem },
                            { "quotation", quotation }
                        };

                        Dictionary<string, object> remoteProductTypeData = new Dictionary<string, object> {
                            { "company_product_code", productCode },
                            { "name", description },
                            { "weight", unitWeight },
                            { "upc", supplierReference },
                            { "vat_class", remoteVatClassData },
                            { "metadata", remoteMetadata }
                        };

                        Dictionary<string, object> remoteProductData = new Dictionary<string, object> {
                            { "product", remoteProductTypeData }
                        };

                        // Caches whatever the service returns. Later object-id lookups read
                        // object_id from this cached value, so the response must carry that field.
                        this.productMap[productCode] = this.service.CreateProduct(remoteProductData);
                        // Once a product exists, its code and description cells and its details
                        // section are disabled so the row's identity can no longer be edited.
                        this.SetRangeEnabled((Excel.Range) worksheet.Cells[rowIndex, 1], false);
                        this.SetRangeEnabled((Excel.Range) worksheet.Cells[rowIndex, 2], false);
                        this.SetProductDetailsSectionEnabled(worksheet, rowIndex, false);
                    }
                } else if (subproductCode != null) {
                    // Subproduct rows are created only when their full "parent-sub" code is not
                    // cached yet.
                    long subproductObjectId = this.GetSubproductObjectId(worksheet, rowIndex, false);
                    if (subproductObjectId == -1) {
                        string subproductCodeFull = this.GetSubproductCodeFull(worksheet, rowIndex);
                        int productRowIndex = this.GetParentProductRowIndex(worksheet, rowIndex);
                        // Uses load true, so if the parent was neither created above nor cached it
                        // is fetched. A parent the back end does not know leaves null here and the
                        // object_id read throws.
                        long objectId = this.GetProductObjectId(worksheet, productRowIndex);
                        string parentDescription = this.proxy.GetDescription(worksheet, productRowIndex);
                        string parentSupplierReference = this.proxy.GetProductSupplierReference(worksheet, productRowIndex);
                        double unitWeight = this.proxy.GetSubproductItemWeight(worksheet, rowIndex);

                        Dictionary<string, object> remoteParentIdentifier = new Dictionary<string, object> {
                            { "object_id", objectId }
                        };
                        
                        // The name and upc are copied from the parent row. Only the weight in
                        // column 38 and the full code are the subproduct's own values.
                        Dictionary<string, object> remoteSubproductTypeData = new Dictionary<string, object> {
                            { "company_product_code", subproductCodeFull },
                            { "name", parentDescription },
                            { "upc", parentSupplierReference },
                            { "vat_class", remoteVatClassData },
                            { "weight", unitWeight },
                            { "product", remoteParentIdentifier }
                        };

                        Dictionary<string, object> remoteProductData = new Dictionary<string, object> {
                            { "sub_product", remoteSubproductTypeData }
                        };

                        this.productMap[subproductCodeFull] = this.service.CreateSubproduct(remoteProductData);
                        // Locks the subproduct code cell in column 36 once the subproduct exists.
                        this.SetRangeEnabled((Excel.Range) worksheet.Cells[rowIndex, 36], false);
                    }
                } else {
                    break;
                }
            }
        }

        /// <summary>
        /// Pushes each product row's pricing inputs into the product's remote metadata. Subproduct
        /// rows are skipped without ending the walk, and products the back end cannot find are
        /// skipped silently.
        /// </summary>
        public void UpdateProducts(Excel.Worksheet worksheet) {
            for (int rowIndex = 9; ; rowIndex++) {
                string productCode = this.proxy.GetProductCode(worksheet, rowIndex);
                string subproductCode = this.proxy.GetSubproductCode(worksheet, rowIndex);
                if (productCode != null) {
                    double unitPrice = this.proxy.GetUnitPrice(worksheet, rowIndex);
                    double unitWeight = this.proxy.GetUnitWeight(worksheet, rowIndex);
                    double priceFeitioGram = this.proxy.GetPriceFeitioGram(worksheet, rowIndex);
                    double priceFeitioItem = this.proxy.GetPriceFeitioItem(worksheet, rowIndex);
                    double quotation = this.proxy.GetQuotation(worksheet, rowIndex);
                    string pricingTypeName = this.proxy.GetPricingType(worksheet, rowIndex);
                    string pricingTypeId = PricingTypeNameToId(pricingTypeName);

                    // Refetches the product so that metadata keys this sheet does not manage are
                    // kept. Only the five keys set below are overwritten.
                    Dictionary<string, object> remoteProductData = this.service.GetProduct(productCode);
                    if (remoteProductData != null) {
                        JObject metadata = (JObject) remoteProductData["metadata"];
                        metadata = metadata == null ? new JObject() : metadata;
                        metadata["pricing_type"] = pricingTypeId;
                        metadata["unit_price"] = unitPrice;
                        metadata["price_feitio_gram"] = priceFeitioGram;
                        metadata["price_feitio_item"] = priceFeitioItem;
                        metadata["quotation"] = quotation;
                        long objectId = (long) remoteProductData["object_id"];
                        string objectIdStr = objectId.ToString();

                        // The payload carries only object_id, weight and metadata, so the name,
                        // upc and VAT class already stored remotely are left as they are.
                        Dictionary<string, object> remoteProductTypeData = new Dictionary<string, object> {
                            { "object_id", objectId },
                            { "weight", unitWeight },
                            { "metadata", metadata }
                        };

                        Dictionary<string, object> remotePayload = new Dictionary<string, object> {
                            { "product", remoteProductTypeData }
                        };

                        this.service.UpdateProduct(objectIdStr, remotePayload);
                    }
                } else if (subproductCode == null) {
                    break;
                }
            }
        }

        /// <summary>
        /// Writes the sale prices from the sheet into each row's inventory line for its store. Rows
        /// without a cached object id, without a store code, or without an existing inventory line
        /// are skipped.
        /// </summary>
        public void UpdateInventory(Excel.Worksheet worksheet) {
            for (int rowIndex = 9; ; rowIndex++) {
                string productCode = this.proxy.GetProductCode(worksheet, rowIndex);
                string subproductCode = this.proxy.GetSubproductCode(worksheet, rowIndex);
                if (productCode != null) {
                    long productObjectId = this.GetProductObjectId(worksheet, rowIndex, false);
                    if (productObjectId != -1) {
                        // The store comes from the same row's column 4; an empty cell gives -1 and
                        // the row is skipped. An unknown code throws inside GetStoreObjectId.
                        long storeObjectId = this.GetStoreObjectId(worksheet, rowIndex);
                        if (storeObjectId != -1) {
                            double salePrice = this.proxy.GetSalePrice(worksheet, rowIndex);
                            double salePriceVat = this.proxy.GetSalePriceVat(worksheet, rowIndex);
                            Dictionary<string, object> remoteInventoryLine = this.service.GetInventoryLine(productObjectId.ToString(), storeObjectId.ToString());
                            if (remoteInventoryLine != null) {
                                JObject price = (JObject) remoteInventoryLine["price"];
                                JObject retailPrice = (JObject) remoteInventoryLine["retail_price"];
                                // price takes the net sale price and retail_price takes the gross
                                // price including VAT, both updated in the JObjects fetched just
                                // before.
                                price["value"] = salePrice;
                                retailPrice["value"] = salePriceVat;
                                long objectId = (long) remoteInventoryLine["object_id"];
                                string objectIdStr = objectId.ToString();

                                Dictionary<string, object> remoteInventoryLineData = new Dictionary<string, object> {
                                    { "object_id", objectId },
                                    { "price", price },
                                    { "retail_price", retailPrice }
                                };

                                Dictionary<string, object> remotePayload = new Dictionary<string, object> {
                                    { "inventory_line", remoteInventoryLineData }
                                };

                                this.service.UpdateInventoryLine(objectIdStr, remotePayload);
                            }
                        }
                    }
                } else if (subproductCode != null) {
                    // Subproduct rows have no store cell of their own, so the parent product row's
                    // store is used.
                    int rowIndexParent = this.GetParentProductRowIndex(worksheet, rowIndex);
                    long subproductObjectId = this.GetSubproductObjectId(worksheet, rowIndex, false);
                    if (subproductObjectId != -1) {
                        long storeObjectId = this.GetStoreObjectId(worksheet, rowIndexParent);
                        if (storeObjectId != -1) {
                            double itemPrice = this.proxy.GetSubproductItemPrice(worksheet, rowIndex);
                            Dictionary<string, object> remoteInventoryLine = this.service.GetInventoryLine(subproductObjectId.ToString(), storeObjectId.ToString());
                            if (remoteInventoryLine != null) {
                                JObject retailPrice = (JObject) remoteInventoryLine["retail_price"];
                                // Only retail_price is set, using the item price from column 42,
                                // which CalculateSubproduct builds as price plus VAT. The line's
                                // net price is left unchanged.
                                retailPrice["value"] = itemPrice;
                                long objectId = (long) remoteInventoryLine["object_id"];
                                string objectIdStr = objectId.ToString();

                                Dictionary<string, object> remoteInventoryLineData = new Dictionary<string, object> {
                                    { "object_id", objectId },
                                    { "retail_price", retailPrice }
                                };

                                Dictionary<string, object> remotePayload = new Dictionary<string, object> {
                                    { "inventory_line", remoteInventoryLineData }
                                };

                                this.service.UpdateInventoryLine(objectIdStr, remotePayload);
                            }
                        }
                    }
                } else {
                    break;
                }
            }
        }

        public void PrintLabels() {
            // Prints labels row by row: one per unit of quantity for a product, or one per unit of
            // stock for a subproduct. Rows lacking a cached id or a store code print nothing.
            Excel.Worksheet worksheet = (Excel.Worksheet) this.application.ActiveSheet;
            for (int rowIndex = 9; ; rowIndex++) {
                string productCode = this.proxy.GetProductCode(worksheet, rowIndex);
                string subproductCode = this.proxy.GetSubproductCode(worksheet, rowIndex);
                if (productCode != null) {
                    // A product row directly followed by a subproduct row gets no label of its
                    // own; its subproducts are labelled instead. Because this branch has already
                    // been taken, reassigning subproductCode does not affect the else-if below.
                    subproductCode = this.proxy.GetSubproductCode(worksheet, rowIndex + 1);
                    if (subproductCode == null) {
                        long productObjectId = this.GetProductObjectId(worksheet, rowIndex, false);
                        if (productObjectId != -1) {
                            long storeObjectId = this.GetStoreObjectId(worksheet, rowIndex);
                            if (storeObjectId != -1) {
                                int quantity = this.proxy.GetQuantity(worksheet, rowIndex);
                                string b64Bytes = this.service.PrintProductLabel(productObjectId.ToString(), storeObjectId.ToString());
                                // The label is fetched once and printed quantity times, so a
                                // quantity of zero or less prints nothing but still costs one
                                // remote call.
                                for (int i = 0; i < quantity; i++) {
                                    Print.PrintBase64(false, b64Bytes);
                                }
                            }
                        }
                    }
                } else if (subproductCode != null) {
                    int rowIndexParent = this.GetParentProductRowIndex(worksheet, rowIndex);
                    if (rowIndexParent == -1) {
                        // A subproduct row with no product above it aborts the run, so rows below
                        // it are not printed.
                        throw new Exception(strings.NoParentProduct);
                    }
                    long subproductObjectId = this.GetSubproductObjectId(worksheet, rowIndex, false);
                    if (subproductObjectId != -1) {
                        long storeObjectId = this.GetStoreObjectId(worksheet, rowIndexParent);
                        if (storeObjectId != -1) {
                            int subproductStock = this.proxy.GetSubproductStock(worksheet, rowIndex);
                            string b64Bytes = this.service.PrintSubproductLabel(subproductObjectId.ToString(), storeObjectId.ToString());
                            for (int i = 0; i < subproductStock; i++) {
                                Print.PrintBase64(false, b64Bytes);
                            }
                        }
                    }
                } else {
                    break;
                }
            }
        }

        /*
         * -----------------------------------------------------------------------------------
         * UTIL METHODS
         * -----------------------------------------------------------------------------------
         */

        private int GetProductTotalQuantity(Excel.Worksheet worksheet, int rowIndex) {
            // Despite the name, sums the stock of the subproduct rows directly below rowIndex, not
            // including rowIndex itself, and stops at the first row without a subproduct code. For
            // example, subproduct rows 10 to 12 with stocks 1, 2 and 1 under a product on row 9
            // give 4.
            int subproductsStockSum = 0;
            int currentRowIndex = rowIndex;
            while (true) {
                currentRowIndex++;
                string subproductCode = this.proxy.GetSubproductCode(worksheet, currentRowIndex);
                if (subproductCode == null) {
                    break;
                }
                int subproductCodeStock = this.proxy.GetSubproductStock(worksheet, currentRowIndex);
                subproductsStockSum += subproductCodeStock;
            }
            return subproductsStockSum;
        }

        /// <summary>
        /// Builds the purchase document posted for the two invoice-style sheets from the header,
        /// totals and table rows. A missing supplier or purchase id throws before any line is
        /// built.
        /// </summary>
        private Dictionary<string, object> GetPurchasePayload(Excel.Worksheet worksheet) {
            // fetches initial values
            double totalsDiscount = this.proxy.GetTotalsDiscount(worksheet);
            double totalsSalePrice = this.proxy.GetTotalsSalePrice(worksheet);
            double totalsDiscountPercentage = this.proxy.GetTotalsDiscountPercentage(worksheet);
            double totalsSalePriceWithDiscount = this.proxy.GetTotalsSalePriceWithDiscount(worksheet);
            string supplierId = this.proxy.GetSupplierId(worksheet);
            if (supplierId == null) {
                throw new Exception(strings.NoSupplier);
            }
            string purchaseIdFirstPart = this.proxy.GetPurchaseIdFirstPart(worksheet);
            if (purchaseIdFirstPart == null) {
                throw new Exception(strings.NoPurchaseId);
            }
            DateTime dateTime = this.proxy.GetDate(worksheet);

            // unix timestamps are in seconds
            double unixTimestamp = Util.GetUnixTimestamp(dateTime);

            // performs final calculations
            double vatPurchaseValue = ((totalsSalePrice + (totalsSalePrice * this.defaultVatPercentage)) * totalsDiscountPercentage);
            vatPurchaseValue = Util.RoundCurrency(vatPurchaseValue);

            // prepares the purchase slip data
            Dictionary<string, object> purchaseSlipTransactionGeneralData = new Dictionary<string, object> {
                { "value", totalsSalePriceWithDiscount }
            };

            // prepare the purchase slip transaction lines
            Dictionary<string, object> remoteSupplierData = new Dictionary<string, object> {
                { "object_id", this.GetSupplierObjectId(worksheet) }
            };
            // The store of row 9 alone is used as both the delivery and billing site, so stores
            // typed on other rows do not affect the document.
            Dictionary<string, object> remoteShopData = new Dictionary<string, object> {
                { "object_id", this.GetStoreObjectId(worksheet, 9) }
            };

            // iterates all the rows to add all the lines into the purchase
            List<Dictionary<string, object>> purchaseSlipTransactionLinesData = new List<Dictionary<string, object>>();
            Dictionary<string, object> productPurchaseLineData = null;
            // Collects one line per product row. If the product is followed by subproduct rows,
            // the subproduct lines replace its own line.
            for (int rowIndex = 9; ; rowIndex++) {
                string productCode = this.proxy.GetProductCode(worksheet, rowIndex);
                string subproductCode = this.proxy.GetSubproductCode(worksheet, rowIndex);
                if (productCode != null) {
                    productPurchaseLineData = this.GetProductPurchaseLine(worksheet, rowIndex);
                    purchaseSlipTransactionLinesData.Add(productPurchaseLineData);
                } else if (subproductCode != null) {
                    // For product row 9 with subproduct rows 10 and 11, the line for row 9 is
                    // added, removed when row 10 is reached, and the result is lines for rows 10
                    // and 11 only. Resetting to null makes row 11 skip the removal.
                    if (productPurchaseLineData != null) {
                        // removes the product line to not duplicate the quantities
                        purchaseSlipTransactionLinesData.Remove(productPurchaseLineData);
                        productPurchaseLineData = null;
                    }
                    Dictionary<string, object> subproductPurchaseLineData = this.GetSubproductPurchaseLine(worksheet, rowIndex);
                    purchaseSlipTransactionLinesData.Add(subproductPurchaseLineData);
                } else {
                    break;
                }
            }

            // prepares the general purchase slip data
            Dictionary<string, object> purchaseSlipDocumentData = new Dictionary<string, object>();
            // Any other sheet name leaves _class unset. CreatePurchase only calls this method for
            // the two names listed here.
            switch (worksheet.Name) {
                case "Facturas (pt.hive)":
                    purchaseSlipDocumentData["_class"] = "Invoice";
                    break;
                case "Vendas a Dinheiro (pt.hive)":
                    purchaseSlipDocumentData["_class"] = "MoneySaleSlip";
                    break;
            }
            purchaseSlipDocumentData["identifier"] = purchaseIdFirstPart;
            purchaseSlipDocumentData["issue_date"] = unixTimestamp;
            // The discount sent is the header-level amount from the totals row; each line carries
            // its own unit_discount on top.
            Dictionary<string, object> purchaseSlipTransactionData = new Dictionary<string, object> {
                { "date", unixTimestamp },
                { "type", Settings.API_BUSINESS_TO_BUSINESS },
                { "discount", totalsDiscount },
                { "supplier", remoteSupplierData },
                { "delivery_site", remoteShopData },
                { "billing_site", remoteShopData },
                { "purchase_lines", purchaseSlipTransactionLinesData }
            };

            Dictionary<string, object> purchaseSlipData = new Dictionary<string, object> {
                { "purchase_transaction", purchaseSlipTransactionData },
                { "document", purchaseSlipDocumentData }
            };

            return purchaseSlipData;
        }

        /// <summary>
        /// Mirrors GetPurchasePayload for the consignment sheet. The differences are that every
        /// quantity key is renamed, a start_date is added, there is no billing site, and the lines
        /// go under consignment_lines.
        /// </summary>
        private Dictionary<string, object> GetConsignmentPayload(Excel.Worksheet worksheet) {
            // fetches initial values
            double totalsDiscount = this.proxy.GetTotalsDiscount(worksheet);
            double totalsSalePrice = this.proxy.GetTotalsSalePrice(worksheet);
            double totalsDiscountPercentage = this.proxy.GetTotalsDiscountPercentage(worksheet);
            double totalsSalePriceWithDiscount = this.proxy.GetTotalsSalePriceWithDiscount(worksheet);
            string supplierId = this.proxy.GetSupplierId(worksheet);
            if (supplierId == null) {
                throw new Exception(strings.NoSupplier);
            }
            string purchaseIdFirstPart = this.proxy.GetPurchaseIdFirstPart(worksheet);
            if (purchaseIdFirstPart == null) {
                throw new Exception(strings.NoPurchaseId);
            }
            DateTime dateTime = this.proxy.GetDate(worksheet);

            // unix timestamps are in seconds
            double unixTimestamp = Util.GetUnixTimestamp(dateTime);

            // performs final calculations
            double vatPurchaseValue = ((totalsSalePrice + (totalsSalePrice * this.defaultVatPercentage)) * totalsDiscountPercentage);
            vatPurchaseValue = Util.RoundCurrency(vatPurchaseValue);

            // prepares the purchase slip data
            Dictionary<string, object> purchaseSlipTransactionGeneralData = new Dictionary<string, object> {
                { "value", totalsSalePriceWithDiscount }
            };

            // prepare the purchase slip transaction lines
            Dictionary<string, object> remoteSupplierData = new Dictionary<string, object> {
                { "object_id", this.GetSupplierObjectId(worksheet) }
            };
            Dictionary<string, object> remoteShopData = new Dictionary<string, object> {
                { "object_id", this.GetStoreObjectId(worksheet, 9) }
            };

            // iterates all the rows to add all the lines into the purchase
            Dictionary<string, object> productPurchaseLineData = null;
            List<Dictionary<string, object>> purchaseSlipTransactionLinesData = new List<Dictionary<string, object>>();
            for (int rowIndex = 9; ; rowIndex++) {
                string productCode = this.proxy.GetProductCode(worksheet, rowIndex);
                string subproductCode = this.proxy.GetSubproductCode(worksheet, rowIndex);
                if (productCode != null) {
                    productPurchaseLineData = this.GetProductPurchaseLine(worksheet, rowIndex);
                    // The line builders return "quantity", and the consignment payload expects the
                    // same value under "consigned_quantity", so the key is moved rather than
                    // duplicated.
                    productPurchaseLineData["consigned_quantity"] = productPurchaseLineData["quantity"];
                    productPurchaseLineData.Remove("quantity");
                    purchaseSlipTransactionLinesData.Add(productPurchaseLineData);
                } else if (subproductCode != null) {
                    if (productPurchaseLineData != null) {
                        // removes the product line to not duplicate the quantities
                        purchaseSlipTransactionLinesData.Remove(productPurchaseLineData);
                        productPurchaseLineData = null;
                    }
                    Dictionary<string, object> subproductPurchaseLineData = this.GetSubproductPurchaseLine(worksheet, rowIndex);
                    // Renamed after GetSubproductPurchaseLine has already overwritten quantity
                    // with the subproduct stock, so the consigned quantity is the stock, not the
                    // parent's quantity.
                    subproductPurchaseLineData["consigned_quantity"] = subproductPurchaseLineData["quantity"];
                    subproductPurchaseLineData.Remove("quantity");
                    purchaseSlipTransactionLinesData.Add(subproductPurchaseLineData);
                } else {
                    break;
                }
            }

            // The document class is fixed here, unlike the purchase payload, where the sheet name
            // chooses it.
            Dictionary<string, object> purchaseSlipDocumentData = new Dictionary<string, object> {
                { "_class", "ConsignmentSlip" },
                { "identifier", purchaseIdFirstPart },
                { "issue_date", unixTimestamp }
            };
            // start_date is the same timestamp as date, so the consignment starts on the document
            // date.
            Dictionary<string, object> purchaseSlipTransactionData = new Dictionary<string, object> {
                { "date", unixTimestamp },
                { "start_date", unixTimestamp },
                { "type", Settings.API_BUSINESS_TO_BUSINESS },
                { "discount", totalsDiscount },
                { "supplier", remoteSupplierData },
                { "delivery_site", remoteShopData },
                { "consignment_lines", purchaseSlipTransactionLinesData }
            };

            Dictionary<string, object> purchaseSlipData = new Dictionary<string, object> {
                { "consignment", purchaseSlipTransactionData },
                { "document", purchaseSlipDocumentData }
            };

            return purchaseSlipData;
        }

        /// <summary>
        /// Builds one purchase line for a product row from its quantity, unit price and feitio
        /// discount. The unit price is the purchase cost that CalculatePurchase wrote into column
        /// 9.
        /// </summary>
        private Dictionary<string, object> GetProductPurchaseLine(Excel.Worksheet worksheet, int rowIndex) {
            Dictionary<string, object> purchaseLineData = new Dictionary<string, object>();
            int productQuantity = this.proxy.GetQuantity(worksheet, rowIndex);
            double productUnitWeight = this.proxy.GetUnitWeight(worksheet, rowIndex);
            double productUnitPrice = this.proxy.GetUnitPrice(worksheet, rowIndex);
            double priceFeitioDiscount = this.proxy.GetPriceFeitioDiscount(worksheet, rowIndex);
            string pricingTypeName = this.proxy.GetPricingType(worksheet, rowIndex);
            string pricingTypeId = PricingTypeNameToId(pricingTypeName);

            // calculates the unit_discount according to the pricing type of the parent product
            double lineUnitDiscount;
            // A "quantity" product takes the discount cell as is. A weight product multiplies it
            // by the unit weight, so a discount of 1.00 on a 2.5 unit weight gives 2.50.
            if (pricingTypeId == "quantity") {
                lineUnitDiscount = priceFeitioDiscount;
            } else {
                lineUnitDiscount = productUnitWeight * priceFeitioDiscount;
                lineUnitDiscount = Util.RoundCurrency(lineUnitDiscount);
            }

            Dictionary<string, object> remoteProductData = new Dictionary<string, object>();
            // Uses load true, so an uncached product is fetched, and a product the back end does
            // not know makes the object_id read throw.
            long productObjectId = this.GetProductObjectId(worksheet, rowIndex);
            remoteProductData["object_id"] = productObjectId;

            Dictionary<string, object> remoteUnitPriceData = new Dictionary<string, object> {
                { "value", productUnitPrice }
            };

            purchaseLineData["quantity"] = productQuantity;
            // defaultVatPercentage is a fraction, so it is sent as a percentage: 0.23 becomes 23.
            purchaseLineData["vat_rate"] = this.defaultVatPercentage * 100;
            purchaseLineData["unit_discount"] = lineUnitDiscount;
            purchaseLineData["unit_price"] = remoteUnitPriceData;
            purchaseLineData["merchandise"] = remoteProductData;
            return purchaseLineData;
        }

        private Dictionary<string, object> GetSubproductPurchaseLine(Excel.Worksheet worksheet, int rowIndex) {
            // Builds a subproduct line by starting from its parent's line, which keeps the
            // parent's vat_rate, then overwriting quantity, unit_discount, unit_price and
            // merchandise with the subproduct's own values.
            int productRowIndex = this.GetParentProductRowIndex(worksheet, rowIndex);
            if (productRowIndex == -1) {
                throw new Exception(strings.NoParentProduct);
            }

            // uses the parent product values to account for pricing_type and unit_price
            Dictionary<string, object> purchaseLineData = this.GetProductPurchaseLine(worksheet, productRowIndex);
            string pricingTypeName = this.proxy.GetPricingType(worksheet, productRowIndex);
            double priceFeitioDiscount = this.proxy.GetPriceFeitioDiscount(worksheet, productRowIndex);
            string pricingTypeId = PricingTypeNameToId(pricingTypeName);

            double subproductsStock = this.proxy.GetSubproductStock(worksheet, rowIndex);
            double subproductUnitWeight = this.proxy.GetSubproductItemWeight(worksheet, rowIndex);
            double subproductCost = this.proxy.GetSubproductCost(worksheet, rowIndex);
            double subproductUnitPrice = subproductCost;

            // calculates the unit_discount according to the pricing type of the parent product
            double lineUnitDiscount;
            // The pricing type of the parent decides the discount. A weight parent scales the
            // parent's per-gram discount by the subproduct's own weight from column 38.
            if (pricingTypeId == "quantity") {
                lineUnitDiscount = priceFeitioDiscount;
            } else {
                lineUnitDiscount = subproductUnitWeight * priceFeitioDiscount;
                lineUnitDiscount = Util.RoundCurrency(lineUnitDiscount);
            }
            // The unit price is the subproduct cost minus the line discount. For a weight parent
            // with a discount of 1.00, a subproduct weighing 2 and a cost of 118, the discount is
            // 2 and the unit price is 116.
            subproductUnitPrice = subproductUnitPrice - lineUnitDiscount;

            Dictionary<string, object> remoteSubproductData = new Dictionary<string, object>();
            long subproductObjectId = this.GetSubproductObjectId(worksheet, rowIndex);
            remoteSubproductData["object_id"] = subproductObjectId;

            Dictionary<string, object> remoteUnitPriceData = new Dictionary<string, object> {
                { "value", subproductUnitPrice }
            };

            // The subproduct stock is stored as a double here, while product lines store an int
            // quantity.
            purchaseLineData["quantity"] = subproductsStock;
            purchaseLineData["unit_discount"] = lineUnitDiscount;
            purchaseLineData["unit_price"] = remoteUnitPriceData;
            purchaseLineData["merchandise"] = remoteSubproductData;
            return purchaseLineData;
        }

        /// <summary>
        /// Scans upward from the row above rowIndex and returns the first row with a product code,
        /// or -1 if none is found down to row 9. rowIndex itself is never checked, and row 9 never
        /// has a parent. For example, with a product on row 9 and subproducts on rows 10 and 11,
        /// row 11 resolves to 9.
        /// </summary>
        private int GetParentProductRowIndex(Excel.Worksheet worksheet, int rowIndex) {
            while (rowIndex > 9) {
                rowIndex--;
                string productCode = this.proxy.GetProductCode(worksheet, rowIndex);
                if (productCode != null) {
                    return rowIndex;
                }
            }
            return -1;
        }

        /// <summary>
        /// Fetches a supplier and caches it under the supplier_code it returns, not under the text
        /// passed in. A cache hit in GetSupplierObjectId therefore needs the cell to hold that
        /// canonical code, which OnSupplierIdChange writes back.
        /// </summary>
        private Dictionary<string, object> GetSupplier(Excel.Worksheet worksheet, string supplierId) {
            this.proxy.SetStatus(worksheet, strings.LoadingSupplier + " " + supplierId);
            Dictionary<string, object> remoteSupplierTypeData = this.service.GetSupplier(supplierId);
            if (remoteSupplierTypeData == null) {
                return null;
            }

            string supplierCode = (string) remoteSupplierTypeData["supplier_code"];
            this.supplierMap[supplierCode] = remoteSupplierTypeData;

            return remoteSupplierTypeData;
        }

        private Dictionary<string, object> GetProductType(Excel.Worksheet worksheet, string productTypeId) {
            // Asks the back end through its generic remote call for the named method with the id
            // as payload, and returns the first element of the JSON array it answers with.
            // GetProductCollection, GetProductStyle, GetProductBrand and GetPaymentType repeat
            // this pattern with other method names.
            this.proxy.SetStatus(worksheet, "Carregando tipo de produto " + productTypeId);
            Dictionary<string, object> data = new Dictionary<string, object>() {
                { "method", "get_product_type"},
                { "payload", productTypeId }
            };
            string remoteData = this.service.GetRemoteData("tortador/remote_call.json", data);
            this.proxy.SetStatus(worksheet, null);
            // The back end may answer with the literal text "null", which is treated the same as
            // no answer.
            if (remoteData == null || remoteData == "null") {
                return null;
            }

            // An empty array also yields null, and only the first element is used when there are
            // several.
            List<Dictionary<string, object>> remoteDataList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(remoteData);
            if (remoteDataList.Count == 0) {
                return null;
            }

            Dictionary<string, object> productType = remoteDataList[0];
            return productType;
        }

        private Dictionary<string, object> GetProductCollection(Excel.Worksheet worksheet, string productCollectionId) {
            // Same remote-call pattern as GetProductType, for collections.
            this.proxy.SetStatus(worksheet, strings.LoadingCollection + " " + productCollectionId);
            Dictionary<string, object> data = new Dictionary<string, object>() {
                { "method", "get_collection"},
                { "payload", productCollectionId }
            };
            string remoteData = this.service.GetRemoteData("tortador/remote_call.json", data);
            this.proxy.SetStatus(worksheet, null);
            if (remoteData == null || remoteData == "null") {
                return null;
            }

            List<Dictionary<string, object>> remoteDataList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(remoteData);
            if (remoteDataList.Count == 0) {
                return null;
            }

            Dictionary<string, object> productCollection = remoteDataList[0];

            return productCollection;
        }

        private Dictionary<string, object> GetProductStyle(Excel.Worksheet worksheet, string productStyleId) {
            // Same remote-call pattern as GetProductType, for styles.
            this.proxy.SetStatus(worksheet, strings.LoadingStyle + " " + productStyleId);
            Dictionary<string, object> data = new Dictionary<string, object>() {
                { "method", "get_style"},
                { "payload", productStyleId }
            };
            string remoteData = this.service.GetRemoteData("tortador/remote_call.json", data);
            this.proxy.SetStatus(worksheet, null);
            if (remoteData == null || remoteData == "null") {
                return null;
            }

            List<Dictionary<string, object>> remoteDataList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(remoteData);
            if (remoteDataList.Count == 0) {
                return null;
            }

            Dictionary<string, object> productStyle = remoteDataList[0];
            return productStyle;
        }

        private long GetProductObjectId(Excel.Worksheet worksheet, int rowIndex) {
            // The two-argument forms load on demand, so callers that must have an id use these,
            // and callers that only act on already-known rows pass load false.
            return this.GetProductObjectId(worksheet, rowIndex, true);
        }

        private long GetSubproductObjectId(Excel.Worksheet worksheet, int rowIndex) {
            return this.GetSubproductObjectId(worksheet, rowIndex, true);
        }

        /// <summary>
        /// Returns the product's object id from productMap. When it is not cached, it returns -1 if
        /// load is false, or fetches it through GetProduct if load is true. An empty code cell with
        /// load true passes null to GetProduct.
        /// </summary>
        private long GetProductObjectId(Excel.Worksheet worksheet, int rowIndex, bool load) {
            string productCode = this.proxy.GetProductCode(worksheet, rowIndex);
            // An entry cached as null counts as not cached, so a product the back end once did not
            // know is looked up again when load is true.
            bool inMap = productCode != null && this.productMap.ContainsKey(productCode) && this.productMap[productCode] != null;
            if (!inMap && !load) {
                return -1;
            }
            Dictionary<string, object> productData = inMap ? this.productMap[productCode] : this.GetProduct(worksheet, productCode);
            return (long) productData["object_id"];
        }

        /// <summary>
        /// Same lookup as GetProductObjectId, keyed by the full "parent-sub" code. That code is
        /// null when the row has no parent, which gives -1 with load false.
        /// </summary>
        private long GetSubproductObjectId(Excel.Worksheet worksheet, int rowIndex, bool load) {
            string productCodeFull = this.GetSubproductCodeFull(worksheet, rowIndex);
            bool inMap = productCodeFull != null && this.productMap.ContainsKey(productCodeFull) && this.productMap[productCodeFull] != null;
            if (!inMap && !load) {
                return -1;
            }
            Dictionary<string, object> productData = inMap ? this.productMap[productCodeFull] : this.GetSubproduct(worksheet, productCodeFull);
            return (long) productData["object_id"];
        }

        private Dictionary<string, object> GetProductBrand(Excel.Worksheet worksheet, string productBrandId) {
            // Same remote-call pattern as GetProductType, for brands.
            this.proxy.SetStatus(worksheet, "Carregando marca " + productBrandId);
            Dictionary<string, object> data = new Dictionary<string, object>() {
                { "method", "get_brand"},
                { "payload", productBrandId }
            };
            string remoteData = this.service.GetRemoteData("tortador/remote_call.json", data);
            this.proxy.SetStatus(worksheet, null);
            if (remoteData == null || remoteData == "null") {
                return null;
            }

            List<Dictionary<string, object>> remoteDataList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(remoteData);
            if (remoteDataList.Count == 0) {
                return null;
            }

            Dictionary<string, object> productBrand = remoteDataList[0];
            return productBrand;
        }

        /// <summary>
        /// Builds the key that subproducts are cached under: parent code, a hyphen, then the
        /// subproduct code. Parent "P1" and subproduct "S2" give "P1-S2". It is null when there is
        /// no parent row or either code is missing.
        /// </summary>
        private string GetSubproductCodeFull(Excel.Worksheet worksheet, int rowIndex) {
            int rowIndexParent = this.GetParentProductRowIndex(worksheet, rowIndex);
            if (rowIndexParent == -1) {
                return null;
            }
            string productCode = this.proxy.GetProductCode(worksheet, rowIndexParent);
            string subproductCode = this.proxy.GetSubproductCode(worksheet, rowIndex);
            string subproductCodeFull = productCode != null && subproductCode != null ? productCode + "-" + subproductCode : null;
            return subproductCodeFull;
        }

        private Dictionary<string, object> GetPaymentType(Excel.Worksheet worksheet, string paymentTypeId) {
            // Same remote-call pattern as GetProductType, for payment types.
            this.proxy.SetStatus(worksheet, strings.LoadingPaymentType + paymentTypeId);
            Dictionary<string, object> data = new Dictionary<string, object>() {
                { "method", "get_payment_type"},
                { "payload", paymentTypeId }
            };
            string remoteData = this.service.GetRemoteData("tortador/remote_call.json", data);
            this.proxy.SetStatus(worksheet, null);
            if (remoteData == null || remoteData == "null") {
                return null;
            }

            List<Dictionary<string, object>> remoteDataList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(remoteData);
            if (remoteDataList.Count == 0) {
                return null;
            }

            Dictionary<string, object> paymentType = remoteDataList[0];
            return paymentType;
        }

        /// <summary>
        /// Maps a row's store code to the store's remote object id. It throws when no stores have
        /// been loaded and returns -1 when the row's store cell is empty.
        /// </summary>
        private long GetStoreObjectId(Excel.Worksheet worksheet, int rowIndex) {
            if (this.storeMap.Count == 0) {
                throw new Exception(strings.StoreMapNotLoaded);
            }
            string storeId = this.proxy.GetStoreId(worksheet, rowIndex);
            if (storeId == null) {
                return -1;
            }

            // The Dictionary indexer throws KeyNotFoundException for a code that was never loaded.
            // OnStoreIdChange flags such codes instead of populating the row.
            Dictionary<string, object> remoteStore = this.storeMap[storeId];
            long remoteStoreId = (long) remoteStore["object_id"];
            return remoteStoreId;
        }

        /// <summary>
        /// Resolves the header supplier code to a remote object id through the cache or a remote
        /// fetch. It returns -1 when the cell is empty or the supplier is not found, and the
        /// payload builders send that value as is.
        /// </summary>
        private long GetSupplierObjectId(Excel.Worksheet worksheet) {
            if (this.storeMap.Count == 0) {
                throw new Exception(strings.SupplierMapNotLoaded);
            }
            string supplierId = this.proxy.GetSupplierId(worksheet);
            if (supplierId == null) {
                return -1;
            }
            bool inMap = this.supplierMap.ContainsKey(supplierId);
            Dictionary<string, object> remoteSupplier = inMap ? this.supplierMap[supplierId] : this.GetSupplier(worksheet, supplierId);
            if (remoteSupplier == null) {
                return -1;
            }
            long remoteSupplierId = (long) remoteSupplier["object_id"];
            return remoteSupplierId;
        }

        /*
         * -----------------------------------------------------------------------------------
         * COLUMN SELECTION CHANGE METHODS -- for when the selection changes while the cell
         * does not contain an input event
         * -----------------------------------------------------------------------------------
         */

        private Excel.Range OnTotalsDiscountBoundSelectionChange(Excel.Worksheet worksheet, Excel.Range range) {
            // These header handlers form a chain: landing on (1,7) jumps to (1,9), (1,10) to
            // (1,15), (1,16) to (3,2), (3,3) to (4,2), (4,3) to (4,9), (4,10) to (5,2) and (5,3)
            // to the first table cell (9,1). Stepping right past one input cell therefore lands on
            // the next input cell.
            return (Excel.Range) worksheet.Cells[1, 9];
        }

        private Excel.Range OnTotalsSalePriceWithDiscountBoundSelectionChange(Excel.Worksheet worksheet, Excel.Range range) {
            return (Excel.Range) worksheet.Cells[1, 15];
        }

        private Excel.Range OnTotalsDocumentBoundSelectionChange(Excel.Worksheet worksheet, Excel.Range range) {
            return (Excel.Range) worksheet.Cells[3, 2];
        }

        private Excel.Range OnSupplierIdBoundSelectionChange(Excel.Worksheet worksheet, Excel.Range range) {
            return (Excel.Range) worksheet.Cells[4, 2];
        }

        private Excel.Range OnPurchaseIdFirstPartBoundSelectionChange(Excel.Worksheet worksheet, Excel.Range range) {
            return (Excel.Range) worksheet.Cells[4, 9];
        }

        private Excel.Range OnPaymentIdBoundSelectionChange(Excel.Worksheet worksheet, Excel.Range range) {
            return (Excel.Range) worksheet.Cells[9, 1];
        }

        private Excel.Range OnDateBoundSelectionChange(Excel.Worksheet worksheet, Excel.Range range) {
            return (Excel.Range) worksheet.Cells[5, 2];
        }

        /// <summary>
        /// In a row without a product code whose row above holds a product or a subproduct, the
        /// description column is skipped and the cursor jumps to column 36 to start a new
        /// subproduct. Otherwise the selection stays put.
        /// </summary>
        private Excel.Range OnDescriptionSelectionChange(Excel.Worksheet worksheet, Excel.Range range) {
            string productCode = this.proxy.GetProductCode(worksheet, range.Row);
            string parentProductCode = this.proxy.GetProductCode(worksheet, range.Row - 1);
            string parentSubproductCode = this.proxy.GetSubproductCode(worksheet, range.Row - 1);
            if (productCode == null && (parentProductCode != null || parentSubproductCode != null)) {
                return (Excel.Range) worksheet.Cells[range.Row, 36];
            }
            return null;
        }

        /// <summary>
        /// Decides whether the subproduct code cell may be used. It stays for rows with no parent
        /// or a code already filled in, moves to column 1 of the next row when the row is itself a
        /// product, and moves to column 1 of this row when the subproducts already cover the
        /// parent's quantity.
        /// </summary>
        private Excel.Range OnSubproductCodeSelectionChange(Excel.Worksheet worksheet, Excel.Range range) {
            int parentRowIndex = this.GetParentProductRowIndex(worksheet, range.Row);
            if (parentRowIndex == -1) {
                return null;
            }
            string subproductCode = this.proxy.GetSubproductCode(worksheet, range.Row);
            if (subproductCode != null) {
                return null;
            }
            string productCode = this.proxy.GetProductCode(worksheet, range.Row);
            if (productCode != null) {
                return (Excel.Range) worksheet.Cells[range.Row + 1, 1];
            }

            // Calculates the sum of the subproducts
            // and focuses the description, if
            // the sum is inferior to the quantity
            // of the parent
            int productSubproductsStockSum = this.GetProductTotalQuantity(worksheet, parentRowIndex);
            int productQuantity = this.proxy.GetQuantity(worksheet, parentRowIndex);
            // The subproducts sum their stock below the parent. With a quantity of 3 and stocks
            // summing to 3, 3 < 4 holds, so no further subproduct fits and the cursor goes to the
            // product code column instead.
            if (productQuantity < productSubproductsStockSum + 1) {
                return (Excel.Range) worksheet.Cells[range.Row, 1];
            }
            return null;
        }

        /// <summary>
        /// A stock cell in a row without a subproduct code sends the cursor back to column 1 of
        /// that row.
        /// </summary>
        private Excel.Range OnSubproductStockSelectionChange(Excel.Worksheet worksheet, Excel.Range range) {
            string subproductCode = this.proxy.GetSubproductCode(worksheet, range.Row);
            if (subproductCode == null) {
                return (Excel.Range) worksheet.Cells[range.Row, 1];
            }
            return null;
        }

        /// <summary>
        /// Moves along the row in the direction of travel, leftward when the previous selection was
        /// further right, until it finds a cell not coloured 15 or leaves columns 1 to 42. The
        /// first pass re-reads the selected cell itself. If columns 27 to 29 are disabled and the
        /// cursor moves right onto 27, the loop steps through 28 and 29 and returns 30; running off
        /// the edge returns the last cell read, which may still be disabled.
        /// </summary>
        private Excel.Range OnDisabledCellSelectionChange(Excel.Worksheet worksheet, Excel.Range range) {
            int columnIndex = range.Column;
            int rowIndex = range.Row;
            int step = 1;
            if (this.lastSelectedRange != null && this.lastSelectedRange.Column > range.Column) {
                step = -1;
            }
            while ((int) range.Interior.ColorIndex == 15 && columnIndex >= 1 && columnIndex <= 42) {
                range = (Excel.Range) worksheet.Cells[rowIndex, columnIndex];
                columnIndex += step;
            }
            return range;
        }

        /// <summary>
        /// Selecting past column 42 wraps to the next row: to column 36 when this row is a
        /// subproduct row, so entry continues with another subproduct, and to column 1 otherwise.
        /// </summary>
        private Excel.Range OnTableBoundSelectionChange(Excel.Worksheet worksheet, Excel.Range range) {
            string subproductCode = this.proxy.GetSubproductCode(worksheet, range.Row);
            if (subproductCode != null) {
                return (Excel.Range) worksheet.Cells[range.Row + 1, 36];
            }
            return (Excel.Range) worksheet.Cells[range.Row + 1, 1];
        }

        /*
         * -----------------------------------------------------------------------------------
         * COLUMN CHANGE METHODS -- for when the user writes super fast
         * -----------------------------------------------------------------------------------
         */

        public void SelectCellOnSheetChange(Excel.Worksheet worksheet, Excel.Range range) {
            // in case the application updated
            // the values programatically
            if (this.proxy.IgnoreChange) {
                return;
            }

            // Header totals and party cells are matched by exact position first. Table cells from
            // row 9 and in columns up to 42 are then dispatched by column; the empty cases are
            // columns with no change handling.
            if (range.Column == 5 && range.Row == 1) {
                this.OnTotalsDiscountPercentageChange(worksheet, range);
            } else if (range.Column == 6 && range.Row == 1) {
                this.OnTotalsDiscountChange(worksheet, range);
            } else if (range.Column == 9 && range.Row == 1) {
                this.OnTotalsSalePriceWithDiscountChange(worksheet, range);
            } else if (range.Column == 15 && range.Row == 1) {
                this.OnTotalsDocumentChange(worksheet, range);
            } else if (range.Column == 2 && range.Row == 3) {
                this.OnSupplierIdChange(worksheet, range);
            } else if (range.Column == 2 && range.Row == 5) {
                this.OnPaymentTypeIdChange(worksheet, range);
            } else if (range.Column <= 42 && range.Row >= 9) {
                switch (range.Column) {
                    case 1:
                        this.OnProductChange(worksheet, range);
                        break;
                    case 2:
                        break;
                    case 3:
                        this.OnPricingTypeChange(worksheet, range);
                        break;
                    case 4:
                        this.OnStoreIdChange(worksheet, range);
                        break;
                    case 5:
                        break;
                    case 6:
                        this.OnQuantityChange(worksheet, range);
                        break;
                    case 7:
                        this.OnUnitWeightChange(worksheet, range);
                        break;
                    case 8:
                        this.OnTotalWeightChange(worksheet, range);
                        break;
                    case 9:
                        this.OnUnitPriceChange(worksheet, range);
                        break;
                    case 10:
                        this.OnTotalPriceChange(worksheet, range);
                        break;
                    case 11:
                        this.OnProductTypeIdChange(worksheet, range);
                        break;
                    case 12:
                        break;
                    case 13:
                        this.OnProductBrandIdChange(worksheet, range);
                        break;
                    case 14:
                        break;
                    case 15:
                        this.OnProductStyleIdChange(worksheet, range);
                        break;
                    case 16:
                        break;
                    case 17:
                        this.OnProductCollectionIdChange(worksheet, range);
                        break;
                    case 18:
                        break;
                    case 19:
                        break;
                    case 20:
                        this.OnPriceFeitioGramChange(worksheet, range);
                        break;
                    case 21:
                        this.OnPriceFeitioDiscountPercentageChange(worksheet, range);
                        break;
                    case 22:
                        this.OnPriceFeitioDiscountChange(worksheet, range);
                        break;
                    case 23:
                        this.OnPriceFeitioWithDiscountChange(worksheet, range);
                        break;
                    case 24:
                        this.OnPriceTotalFeitioChange(worksheet, range);
                        break;
                    case 25:
                        this.OnPriceFeitioItemChange(worksheet, range);
                        break;
                    case 26:
                        this.OnQuotationChange(worksheet, range);
                        break;
                    case 27:
                        break;
                    case 28:
                        break;
                    case 29:
                        break;
                    case 30:
                        this.OnMarginPercentageChange(worksheet, range);
                        break;
                    case 31:
                        this.OnMarginChange(worksheet, range);
                        break;
                    case 32:
                        this.OnSalePriceChange(worksheet, range);
                        break;
                    case 33:
                        break;
                    case 34:
                        break;
                    case 35:
                        this.OnSalePriceVatChange(worksheet, range);
                        break;
                    case 36:
                        // Row 9 cannot have a parent product, so a subproduct code typed there is
                        // ignored.
                        if (range.Row > 9) {
                            this.OnSubproductCodeChange(worksheet, range);
                        }
                        break;
                    case 37:
                        this.OnSubproductStockChange(worksheet, range);
                        break;
                    case 38:
                        this.OnSubproductItemWeightChange(worksheet, range);
                        break;
                    case 39:
                        break;
                    case 40:
                        this.OnSubproductMarginPercentageChange(worksheet, range);
                        break;
                    case 41:
                        this.OnSubproductMarginChange(worksheet, range);
                        break;
                    case 42:
                        this.OnSubproductItemPriceChange(worksheet, range);
                        break;
                }
            }
        }

        private void OnTotalsDiscountPercentageChange(Excel.Worksheet worksheet, Excel.Range range) {
            // Only the percentage changed, so CalculateTotals recomputes the discount amount and
            // everything after it.
            this.CalculateTotals(worksheet);
        }

        private void OnTotalsDiscountChange(Excel.Worksheet worksheet, Excel.Range range) {
            double totalsSalePrice = this.proxy.GetTotalsSalePrice(worksheet);
            double totalsDiscount = this.proxy.GetTotalsDiscount(worksheet);
            // Turns a typed discount amount into a percentage of the totals sale price: 50 on 1000
            // gives 0.05. When the sale price is zero, the amount itself is stored as the
            // percentage.
            double totalsDiscountPercentage = totalsSalePrice > 0 ? totalsDiscount / totalsSalePrice : totalsDiscount;
            this.proxy.SetTotalsDiscountPercentage(worksheet, totalsDiscountPercentage);
            this.CalculateTotals(worksheet);
        }

        private void OnTotalsSalePriceWithDiscountChange(Excel.Worksheet worksheet, Excel.Range range) {
            double totalsSalePrice = this.proxy.GetTotalsSalePrice(worksheet);
            double totalsSalePriceWithDiscount = this.proxy.GetTotalsSalePriceWithDiscount(worksheet);
            // Works a typed discounted total back into the percentage: 950 against 1000 gives 1 -
            // 0.95 = 0.05. A zero sale price stores 1, meaning a full discount.
            double totalsDiscountPercentage = totalsSalePrice > 0 ? 1 - totalsSalePriceWithDiscount / totalsSalePrice : 1;
            this.proxy.SetTotalsDiscountPercentage(worksheet, totalsDiscountPercentage);
            this.CalculateTotals(worksheet);
        }

        private void OnTotalsDocumentChange(Excel.Worksheet worksheet, Excel.Range range) {
            double totalsDocument = this.proxy.GetTotalsDocument(worksheet);
            double totalsSalePrice = this.proxy.GetTotalsSalePrice(worksheet);
            double totalSalePriceWithVat = (1 + this.defaultVatPercentage) * totalsSalePrice;
            // Works back from the gross document total: with a sale price of 1000 and a rate of
            // 0.2 the gross is 1200, and a typed 1140 gives 1 - 1140/1200 = 0.05. CalculateTotals
            // then recomputes the document total from that percentage.
            double totalsDiscountPercentage = totalSalePriceWithVat > 0 ? 1 - totalsDocument / totalSalePriceWithVat : 1;
            this.proxy.SetTotalsDiscountPercentage(worksheet, totalsDiscountPercentage);
            this.CalculateTotals(worksheet);
        }

        private void OnSupplierIdChange(Excel.Worksheet worksheet, Excel.Range range) {
            string supplierCode = this.proxy.GetSupplierId(worksheet);
            // An emptied supplier cell clears the supplier name and tax number without any remote
            // call.
            if (supplierCode == null || supplierCode == "") {
                this.proxy.SetSupplierName(worksheet, "");
                this.proxy.SetSupplierTaxNumber(worksheet, "");
                return;
            }

            Dictionary<string, object> supplier = this.GetSupplier(worksheet, supplierCode);
            if (supplier == null) {
                // An unknown supplier marks cell (3,2) as an error and clears the name and tax
                // number. The error mark is removed on the next successful lookup.
                this.proxy.SetCellError(worksheet, 3, 2, true);
                this.proxy.SetSupplierName(worksheet, "");
                this.proxy.SetSupplierTaxNumber(worksheet, "");
                return;
            }
            this.proxy.SetCellError(worksheet, 3, 2, false);

            string effectiveSupplierCode = supplier["supplier_code"].ToString();
            string supplierName = (string) supplier["name"];
            string supplierTaxNumber = (string) supplier["tax_number"];
            // Writes the supplier's canonical code back into the cell, so that later
            // GetSupplierObjectId calls find it in supplierMap under the same key.
            this.proxy.SetSupplierId(worksheet, effectiveSupplierCode);
            this.proxy.SetSupplierName(worksheet, supplierName);
            this.proxy.SetSupplierTaxNumber(worksheet, supplierTaxNumber);
        }

        private void OnPaymentTypeIdChange(Excel.Worksheet worksheet, Excel.Range range) {
            string paymentTypeId = this.proxy.GetPaymentTypeId(worksheet);
            // Same flow as OnSupplierIdChange, for the payment type cell at (5,2), except that
            // only a name is shown.
            if (paymentTypeId == null || paymentTypeId == "") {
                this.proxy.SetPaymentTypeName(worksheet, "");
                return;
            }

            Dictionary<string, object> paymentType = this.GetPaymentType(worksheet, paymentTypeId);
            if (paymentType == null) {
                this.proxy.SetCellError(worksheet, 5, 2, true);
                this.proxy.SetPaymentTypeName(worksheet, "");
                return;
            }
            this.proxy.SetCellError(worksheet, 5, 2, false);

            // The code and name are trimmed before they are written back.
            string effectivePaymentTypeId = paymentType["code"].ToString().Trim();
            string paymentTypeName = paymentType["name"].ToString().Trim();
            this.proxy.SetPaymentTypeId(worksheet, effectivePaymentTypeId);
            this.proxy.SetPaymentTypeName(worksheet, paymentTypeName);
        }

        private void OnProductChange(Excel.Worksheet worksheet, Excel.Range range) {
            string productCode = this.proxy.GetProductCode(worksheet, range.Row);
            if (productCode == null) {
                return;
            }
            // Only a non-empty product code triggers a lookup; clearing the cell leaves the row's
            // other cells as they are.
            this.PopulateProduct(worksheet, range.Row, productCode);
        }

        private void OnPricingTypeChange(Excel.Worksheet worksheet, Excel.Range range) {
            string pricingTypeName = this.proxy.GetPricingType(worksheet, range.Row);
            // Switching to "Peso" makes the per-gram feitio value drive the row; any other type
            // makes the per-item value drive it.
            this.lockPriceFeitioGramMap[worksheet.Name + range.Row] = pricingTypeName == "Peso";
            this.lockPriceFeitioItemMap[worksheet.Name + range.Row] = pricingTypeName != "Peso";
            this.CalculateMain(worksheet, range.Row);
        }

        private void OnQuantityChange(Excel.Worksheet worksheet, Excel.Range range) {
            this.CalculateMain(worksheet, range.Row);
        }

        private void OnUnitWeightChange(Excel.Worksheet worksheet, Excel.Range range) {
            this.CalculateMain(worksheet, range.Row);
        }

        private void OnTotalWeightChange(Excel.Worksheet worksheet, Excel.Range range) {
            double totalWeight = this.proxy.GetTotalWeight(worksheet, range.Row);
            int quantity = this.proxy.GetQuantity(worksheet, range.Row);
            // Works the total weight back into a unit weight: 7.5 over a quantity of 3 gives 2.5.
            // A quantity of zero gives a unit weight of zero.
            double unitWeight = quantity > 0 ? totalWeight / quantity : 0;
            this.proxy.SetUnitWeight(worksheet, range.Row, unitWeight);
            this.CalculateMain(worksheet, range.Row);
        }

        private void OnUnitPriceChange(Excel.Worksheet worksheet, Excel.Range range) {
            this.CalculateMain(worksheet, range.Row);
        }

        private void OnTotalPriceChange(Excel.Worksheet worksheet, Excel.Range range) {
            double totalPrice = this.proxy.GetTotalPrice(worksheet, range.Row);
            string pricingTypeName = this.proxy.GetPricingType(worksheet, range.Row);
            double unitPrice = 0;
            // A "Quantidade" row divides the total by the quantity; any other row divides it by
            // the total weight, so 30 over 7.5 gives 4. CalculatePurchase then overwrites the unit
            // and total price cells with the computed purchase cost.
            if (pricingTypeName == "Quantidade") {
                int quantity = this.proxy.GetQuantity(worksheet, range.Row);
                unitPrice = quantity > 0 ? totalPrice / quantity : 0;
            } else {
                double totalWeight = this.proxy.GetTotalWeight(worksheet, range.Row);
                unitPrice = totalWeight > 0 ? totalPrice / totalWeight : 0;
            }
            unitPrice = Util.RoundCurrency(unitPrice); // rounds because we allow for change in the unit price
            this.proxy.SetUnitPrice(worksheet, range.Row, unitPrice);
            this.CalculateMain(worksheet, range.Row);
        }

        private void OnPriceFeitioGramChange(Excel.Worksheet worksheet, Excel.Range range) {
            // Typing a per-gram value makes it the driver, so CalculatePurchaseQuantity derives
            // the per-item value from it instead of the reverse.
            this.lockPriceFeitioGramMap[worksheet.Name + range.Row] = true;
            this.lockPriceFeitioItemMap[worksheet.Name + range.Row] = false;
            this.CalculatePurchase(worksheet, range.Row);
        }

        private void OnPriceFeitioDiscountPercentageChange(Excel.Worksheet worksheet, Excel.Range range) {
            this.CalculatePurchase(worksheet, range.Row);
        }

        private void OnPriceFeitioDiscountChange(Excel.Worksheet worksheet, Excel.Range range) {
            double priceFeitioDiscount = this.proxy.GetPriceFeitioDiscount(worksheet, range.Row);
            string pricingTypeName = this.proxy.GetPricingType(worksheet, range.Row);
            double priceFeitioDiscountPercentage = 0;
            // The typed discount becomes a share of whichever base the pricing type uses: 1 on a
            // per-gram price of 10 gives 0.1. A zero base gives 0.
            if (pricingTypeName == "Peso") {
                double priceFeitioGram = this.proxy.GetPriceFeitioGram(worksheet, range.Row);
                priceFeitioDiscountPercentage = priceFeitioGram > 0 ? priceFeitioDiscount / priceFeitioGram : 0;
            } else {
                double priceFeitioItem = this.proxy.GetPriceFeitioItem(worksheet, range.Row);
                priceFeitioDiscountPercentage = priceFeitioItem > 0 ? priceFeitioDiscount / priceFeitioItem : 0;
            }
            this.proxy.SetPriceFeitioDiscountPercentage(worksheet, range.Row, priceFeitioDiscountPercentage);
            this.CalculatePurchase(worksheet, range.Row);
        }

        private void OnPriceFeitioWithDiscountChange(Excel.Worksheet worksheet, Excel.Range range) {
            double priceFeitioWithDiscount = this.proxy.GetPriceFeitioWithDiscount(worksheet, range.Row);
            double priceFeitioGram = this.proxy.GetPriceFeitioGram(worksheet, range.Row);
            string pricingTypeName = this.proxy.GetPricingType(worksheet, range.Row);
            double priceFeitioDiscountPercentage = 0;
            // The typed price after discount becomes a discount percentage: 9 against 10 gives 1 -
            // 0.9 = 0.1. A zero base stores 1.
            if (pricingTypeName == "Peso") {
                priceFeitioDiscountPercentage = priceFeitioGram > 0 ? 1 - (priceFeitioWithDiscount / priceFeitioGram) : 1;
            } else {
                double priceFeitioItem = this.proxy.GetPriceFeitioItem(worksheet, range.Row);
                priceFeitioDiscountPercentage = priceFeitioItem > 0 ? 1 - (priceFeitioWithDiscount / priceFeitioItem) : 1;
            }
            this.proxy.SetPriceFeitioDiscountPercentage(worksheet, range.Row, priceFeitioDiscountPercentage);
            this.CalculatePurchase(worksheet, range.Row);
        }

        private void OnPriceTotalFeitioChange(Excel.Worksheet worksheet, Excel.Range range) {
            double priceTotalFeitio = this.proxy.GetPriceTotalFeitio(worksheet, range.Row);
            double priceFeitioDiscountPercentage = 0;
            string pricingTypeName = this.proxy.GetPricingType(worksheet, range.Row);
            // A "Peso" row compares the typed total against per-gram price times total weight: 54
            // against 10 * 6 gives 0.1. Other rows compare it against per-item price times
            // quantity, and a zero base stores 1.
            if (pricingTypeName == "Peso") {
                double priceFeitioGram = this.proxy.GetPriceFeitioGram(worksheet, range.Row);
                double totalWeight = this.proxy.GetTotalWeight(worksheet, range.Row);
                priceFeitioDiscountPercentage = priceFeitioGram * totalWeight > 0 ? 1 - priceTotalFeitio / (priceFeitioGram * totalWeight) : 1;
            } else {
                int quantity = this.proxy.GetQuantity(worksheet, range.Row);
                double priceFeitioItem = this.proxy.GetPriceFeitioItem(worksheet, range.Row);
                priceFeitioDiscountPercentage = priceFeitioItem * quantity > 0 ? 1 - priceTotalFeitio / (priceFeitioItem * quantity) : 1;
            }
            this.proxy.SetPriceFeitioDiscountPercentage(worksheet, range.Row, priceFeitioDiscountPercentage);
            this.CalculatePurchase(worksheet, range.Row);
        }

        private void OnPriceFeitioItemChange(Excel.Worksheet worksheet, Excel.Range range) {
            double priceFeitioItem = this.proxy.GetPriceFeitioItem(worksheet, range.Row);
            double unitWeight = this.proxy.GetUnitWeight(worksheet, range.Row);
            string pricingTypeName = this.proxy.GetPricingType(worksheet, range.Row);
            // On a "Peso" row the typed per-item value is absorbed into the discount: 18 against a
            // unit weight of 2 times 10 per gram gives 0.1. On other rows it is divided back into
            // a per-gram value.
            if (pricingTypeName == "Peso") {
                double priceFeitioGram = this.proxy.GetPriceFeitioGram(worksheet, range.Row);
                double priceFeitioItemWithoutDiscount = unitWeight * priceFeitioGram;
                double priceFeitioDiscountPercentage = priceFeitioItemWithoutDiscount > 0 ? 1 - priceFeitioItem / priceFeitioItemWithoutDiscount : 1;
                this.proxy.SetPriceFeitioDiscountPercentage(worksheet, range.Row, priceFeitioDiscountPercentage);
            } else {
                double priceFeitioGram = unitWeight > 0 ? priceFeitioItem / unitWeight : 0;
                priceFeitioGram = Util.RoundCurrency(priceFeitioGram); // rounds because we allow for change in the price feitio'
                this.proxy.SetPriceFeitioGram(worksheet, range.Row, priceFeitioGram);
            }
            // Either way the per-item value becomes the driver.
            this.lockPriceFeitioGramMap[worksheet.Name + range.Row] = false;
            this.lockPriceFeitioItemMap[worksheet.Name + range.Row] = true;
            this.CalculatePurchase(worksheet, range.Row);
        }

        private void OnQuotationChange(Excel.Worksheet worksheet, Excel.Range range) {
            double quotation = this.proxy.GetQuotation(worksheet, range.Row);
            // Remembered so that rows filled in later start with this quotation.
            this.lastQuotation = quotation;
            this.CalculatePurchase(worksheet, range.Row);
        }

        private void OnMarginPercentageChange(Excel.Worksheet worksheet, Excel.Range range) {
            // A margin edit lets the gross sale price be recomputed rather than kept.
            this.lockSalePriceVatMap[worksheet.Name + range.Row] = false;
            this.CalculateSale(worksheet, range.Row);
        }

        private void OnMarginChange(Excel.Worksheet worksheet, Excel.Range range) {
            double salePurchaseCost = this.proxy.GetSalePurchaseCost(worksheet, range.Row);
            double margin = this.proxy.GetMargin(worksheet, range.Row);
            // Works the margin amount back into a percentage of cost: 29.5 on 118 gives 0.25. A
            // zero cost gives 0.
            double marginPercentage = salePurchaseCost > 0 ? margin / salePurchaseCost : 0;
            this.proxy.SetMarginPercentage(worksheet, range.Row, marginPercentage);
            this.lockSalePriceVatMap[worksheet.Name + range.Row] = false;
            this.CalculateSale(worksheet, range.Row);
        }

        private void OnSalePriceChange(Excel.Worksheet worksheet, Excel.Range range) {
            double salePurchaseCost = this.proxy.GetSalePurchaseCost(worksheet, range.Row);
            double salePrice = this.proxy.GetSalePrice(worksheet, range.Row);
            // Works the net sale price back into a margin percentage: 147.5 on a cost of 118 gives
            // 147.5/118 - 1 = 0.25.
            double marginPercentage = salePurchaseCost > 0 ? salePrice / salePurchaseCost - 1 : 0;
            this.proxy.SetMarginPercentage(worksheet, range.Row, marginPercentage);
            this.lockSalePriceVatMap[worksheet.Name + range.Row] = false;
            this.CalculateSale(worksheet, range.Row);
        }

        private void OnSalePriceVatChange(Excel.Worksheet worksheet, Excel.Range range) {
            double salePriceVat = this.proxy.GetSalePriceVat(worksheet, range.Row);
            double salePurchaseCost = this.proxy.GetSalePurchaseCost(worksheet, range.Row);
            double vatPercentage = this.proxy.GetVatPercentage(worksheet, range.Row);
            // Strips VAT from the typed gross price: 177 at 0.2 gives 147.5, and with a cost of
            // 118 the margin percentage is 0.25. Only the percentage is written here;
            // CalculateSale recomputes the net price from it.
            double salePrice = (1 + vatPercentage) > 0 ? salePriceVat / (1 + vatPercentage) : 0;
            salePrice = Util.RoundCurrency(salePrice); // rounds because we allow for change in the sales price without VAT
            double marginPercentage = salePurchaseCost > 0 ? (salePrice - salePurchaseCost) / salePurchaseCost : 0;
            this.proxy.SetMarginPercentage(worksheet, range.Row, marginPercentage);
            // Locks the gross price so that CalculateSale keeps the typed 177 instead of
            // rebuilding it from net price plus VAT.
            this.lockSalePriceVatMap[worksheet.Name + range.Row] = true;
            this.CalculateSale(worksheet, range.Row);
        }

        private void OnStoreIdChange(Excel.Worksheet worksheet, Excel.Range range) {
            string storeId = this.proxy.GetStoreId(worksheet, range.Row);
            // Only store codes already in storeMap are accepted. Any other code marks column 4 as
            // an error and leaves the row's store name and prices untouched.
            bool inMap = storeId != null && this.storeMap.ContainsKey(storeId);
            if (!inMap) {
                this.proxy.SetCellError(worksheet, range.Row, 4, true);
                return;
            }
            this.proxy.SetCellError(worksheet, range.Row, 4, false);
            this.PopulateStore(worksheet, range.Row, storeId);
        }

        private void OnProductTypeIdChange(Excel.Worksheet worksheet, Excel.Range range) {
            // An empty id or a lookup with no match clears the type name and enables the name cell
            // for free text. A match writes the trimmed canonical code and name and disables the
            // name cell. The brand, style and collection handlers below follow the same rules for
            // their own columns.
            string productTypeId = this.proxy.GetProductTypeId(worksheet, range.Row);
            Excel.Range productTypeNameRange = (Excel.Range) worksheet.Cells[range.Row, 12];
            if (productTypeId == null || productTypeId == "") {
                this.proxy.SetProductTypeName(worksheet, range.Row, "");
                this.SetRangeEnabled(productTypeNameRange, true);
                return;
            }

            Dictionary<string, object> productType = this.GetProductType(worksheet, productTypeId);
            if (productType == null) {
                this.proxy.SetProductTypeName(worksheet, range.Row, "");
                this.SetRangeEnabled(productTypeNameRange, true);
                return;
            }

            string effectiveProductTypeId = productType["code"].ToString().Trim();
            this.proxy.SetProductTypeId(worksheet, range.Row, effectiveProductTypeId);

            string productTypeName = productType["name"].ToString().Trim();
            this.proxy.SetProductTypeName(worksheet, range.Row, productTypeName);

            this.SetRangeEnabled(productTypeNameRange, false);
        }

        private void OnProductBrandIdChange(Excel.Worksheet worksheet, Excel.Range range) {
            string productBrandId = this.proxy.GetProductBrandId(worksheet, range.Row);
            Excel.Range productBrandNameRange = (Excel.Range) worksheet.Cells[range.Row, 14];
            if (productBrandId == null || productBrandId == "") {
                this.proxy.SetProductBrandName(worksheet, range.Row, "");
                this.SetRangeEnabled(productBrandNameRange, true);
                return;
            }

            Dictionary<string, object> productBrand = this.GetProductBrand(worksheet, productBrandId);
            if (productBrand == null) {
                this.proxy.SetProductBrandName(worksheet, range.Row, "");
                this.SetRangeEnabled(productBrandNameRange, true);
                return;
            }
            
            string effectiveProductBrandId = productBrand["code"].ToString().Trim();
            this.proxy.SetProductBrandId(worksheet, range.Row, effectiveProductBrandId);

            string productBrandName = productBrand["name"].ToString().Trim();
            this.proxy.SetProductBrandName(worksheet, range.Row, productBrandName);

            this.SetRangeEnabled(productBrandNameRange, false);
        }

        private void OnProductStyleIdChange(Excel.Worksheet worksheet, Excel.Range range) {
            string productStyleId = this.proxy.GetProductStyleId(worksheet, range.Row);
            Excel.Range productStyleNameRange = (Excel.Range) worksheet.Cells[range.Row, 16];
            if (productStyleId == null || productStyleId == "") {
                this.proxy.SetProductStyleName(worksheet, range.Row, "");
                this.SetRangeEnabled(productStyleNameRange, true);
                return;
            }

            Dictionary<string, object> productStyle = this.GetProductStyle(worksheet, productStyleId);
            if (productStyle == null) {
                this.proxy.SetProductStyleName(worksheet, range.Row, "");
                this.SetRangeEnabled(productStyleNameRange, true);
                return;
            }
            string effectiveProductStyleId = productStyle["code"].ToString().Trim();
            this.proxy.SetProductStyleId(worksheet, range.Row, effectiveProductStyleId);

            string productStyleName = productStyle["name"].ToString().Trim();
            this.proxy.SetProductStyleName(worksheet, range.Row, productStyleName);

            this.SetRangeEnabled(productStyleNameRange, false);
        }

        private void OnProductCollectionIdChange(Excel.Worksheet worksheet, Excel.Range range) {
            string productCollectionId = this.proxy.GetProductCollectionId(worksheet, range.Row);
            Excel.Range productCollectionNameRange = (Excel.Range) worksheet.Cells[range.Row, 18];
            if (productCollectionId == null || productCollectionId == "") {
                this.proxy.SetProductCollectionName(worksheet, range.Row, "");
                this.SetRangeEnabled(productCollectionNameRange, true);
                return;
            }

            Dictionary<string, object> productCollection = this.GetProductCollection(worksheet, productCollectionId);
            if (productCollection == null) {
                this.proxy.SetProductCollectionName(worksheet, range.Row, "");
                this.SetRangeEnabled(productCollectionNameRange, true);
                return;
            }
            string effectiveProductCollectionId = productCollection["code"].ToString().Trim();
            this.proxy.SetProductCollectionId(worksheet, range.Row, effectiveProductCollectionId);

            string productCollectionName = productCollection["name"].ToString().Trim();
            this.proxy.SetProductCollectionName(worksheet, range.Row, productCollectionName);

            this.SetRangeEnabled(productCollectionNameRange, false);
        }

        private void OnSubproductCodeChange(Excel.Worksheet worksheet, Excel.Range range) {
            // Clearing the subproduct code does nothing; only a filled code fills the row.
            string subproductCode = this.proxy.GetSubproductCode(worksheet, range.Row);
            if (subproductCode == null) {
                return;
            }
            this.PopulateSubproduct(worksheet, range);
        }

        private void OnSubproductStockChange(Excel.Worksheet worksheet, Excel.Range range) {
            // Caps the typed stock so that the subproducts never exceed the parent's quantity,
            // warning the user when the cap applies. A stock within the limit is left as typed.
            int parentRowIndex = this.GetParentProductRowIndex(worksheet, range.Row);
            if (parentRowIndex == -1) {
                return;
            }
            // Calculates the sum of the subproducts and checks it with the quantity of the parent
            int productSubproductsStockSum = this.GetProductTotalQuantity(worksheet, parentRowIndex);
            int productQuantity = this.proxy.GetQuantity(worksheet, parentRowIndex);
            int subproductStock = this.proxy.GetSubproductStock(worksheet, range.Row);
            if (productSubproductsStockSum > productQuantity) {
                // With a parent quantity of 5, subproduct stocks summing to 7 and 4 typed here,
                // this row is cut to 5 - (7 - 4) = 2.
                subproductStock = productQuantity - (productSubproductsStockSum - subproductStock);
                this.proxy.SetSubproductStock(worksheet, range.Row, subproductStock);
                System.Windows.Forms.MessageBox.Show(strings.MaximumSubproductStockReached, strings.Warning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        private void OnSubproductItemWeightChange(Excel.Worksheet worksheet, Excel.Range range) {
            // Changing weight or margin releases the item price lock, so the price is recomputed
            // from cost and margin.
            this.lockSubproductItemPriceMap[worksheet.Name + range.Row] = false;
            this.CalculateSubproduct(worksheet, range.Row);
        }

        private void OnSubproductMarginPercentageChange(Excel.Worksheet worksheet, Excel.Range range) {
            this.lockSubproductItemPriceMap[worksheet.Name + range.Row] = false;
            this.CalculateSubproduct(worksheet, range.Row);
        }

        private void OnSubproductMarginChange(Excel.Worksheet worksheet, Excel.Range range) {
            double subproductCost = this.proxy.GetSubproductCost(worksheet, range.Row);
            double subproductMargin = this.proxy.GetSubproductMargin(worksheet, range.Row);
            // Works the margin amount back into a percentage: 29.5 on a cost of 118 gives 0.25.
            double subproductMarginPercentage = subproductCost > 0 ? subproductMargin / subproductCost : 0;
            this.proxy.SetSubproductMarginPercentage(worksheet, range.Row, subproductMarginPercentage);
            this.lockSubproductItemPriceMap[worksheet.Name + range.Row] = false;
            this.CalculateSubproduct(worksheet, range.Row);
        }

        private void OnSubproductItemPriceChange(Excel.Worksheet worksheet, Excel.Range range) {
            int parentRowIndex = this.GetParentProductRowIndex(worksheet, range.Row);
            if (parentRowIndex == -1) {
                return;
            }

            double subproductItemPrice = this.proxy.GetSubproductItemPrice(worksheet, range.Row);
            double subproductCost = this.proxy.GetSubproductCost(worksheet, range.Row);
            double parentVatPercentage = this.proxy.GetVatPercentage(worksheet, parentRowIndex);
            string pricingTypeName = this.proxy.GetPricingType(worksheet, parentRowIndex);

            double subproductMarginPercentage = 0.0;
            // Strips VAT at the parent's rate: 177 at 0.2 gives 147.5, and with a cost of 118 the
            // margin percentage is 0.25. Both branches of the if below use the same formula.
            double subproductSubTotalPrice = (1 + parentVatPercentage) > 0 ? subproductItemPrice / (1 + parentVatPercentage) : 0;
            subproductSubTotalPrice = Util.RoundCurrency(subproductSubTotalPrice); // rounds because we allow for change in the sales price without VAT
            if (pricingTypeName == "Quantidade") {
                subproductMarginPercentage = subproductCost > 0 ? (subproductSubTotalPrice - subproductCost) / subproductCost : 0;
            } else {
                subproductMarginPercentage = subproductCost > 0 ? (subproductSubTotalPrice - subproductCost) / subproductCost : 0;
            }
            this.proxy.SetSubproductMarginPercentage(worksheet, range.Row, subproductMarginPercentage);
            // Locks the typed item price, so CalculateSubproduct updates only cost and margin and
            // leaves 177 in place.
            this.lockSubproductItemPriceMap[worksheet.Name + range.Row] = true;
            this.CalculateSubproduct(worksheet, range.Row);
        }

        /*
         * -----------------------------------------------------------------------------------
         * COLUMN AFTER SELECTION CHANGE METHODS -- to detect selection breakdowns
         * -----------------------------------------------------------------------------------
         */

        public void SelectCellAfterSelectionChange(Excel.Worksheet worksheet, Excel.Range range) {
            // Runs on every selection. It formats each table row the first time it is visited,
            // fills any still-empty cache, and only then checks whether the selection came from
            // the code itself. Loading therefore also happens on selections the code makes
            // programmatically.
            if (range.Row >= 9 && !this.formattedRowsMap.ContainsKey(worksheet.Name + range.Row)) {
                this.FormatRow(worksheet, range.Row);
                this.formattedRowsMap[worksheet.Name + range.Row] = true;
            }

            // Stores load only while storeMap is empty.
            if (this.storeMap.Count == 0) {
                this.LoadStores(worksheet);
            }

            // productMap stays empty for as long as the sheet has no product rows, so LoadProducts
            // runs again on each selection until one is loaded.
            if (this.productMap.Count == 0) {
                this.LoadProducts(worksheet);
            }
            
            // A default VAT rate of exactly zero cannot be told apart from "not loaded", so the
            // VAT class is fetched again on every selection.
            if (this.defaultVatPercentage == 0.0) {
                this.LoadDefaultVatClass(worksheet);
            }

            if (this.proxy.IgnoreSelectionChange) {
                return;
            }

            this.UpdateRuler(worksheet, range.Row, range.Column);

            Excel.Range boundSelectionRange = null;
            if (range.Column == 7 && range.Row == 1) {
                boundSelectionRange = this.OnTotalsDiscountBoundSelectionChange(worksheet, range);
            } else if (range.Column == 10 && range.Row == 1) {
                boundSelectionRange = this.OnTotalsSalePriceWithDiscountBoundSelectionChange(worksheet, range);
            } else if (range.Column == 16 && range.Row == 1) {
                boundSelectionRange = this.OnTotalsDocumentBoundSelectionChange(worksheet, range);
            } else if (range.Column == 3 && range.Row == 3) {
                boundSelectionRange = this.OnSupplierIdBoundSelectionChange(worksheet, range);
            } else if (range.Column == 3 && range.Row == 4) {
                boundSelectionRange = this.OnPurchaseIdFirstPartBoundSelectionChange(worksheet, range);
            } else if (range.Column == 3 && range.Row == 5) {
                boundSelectionRange = this.OnPaymentIdBoundSelectionChange(worksheet, range);
            } else if (range.Column == 10 && range.Row == 4) {
                boundSelectionRange = this.OnDateBoundSelectionChange(worksheet, range);
            } else if (range.Row >= 9) {
                if (range.Column == 2) {
                    boundSelectionRange = this.OnDescriptionSelectionChange(worksheet, range);
                } else if (range.Column == 36) {
                    boundSelectionRange = this.OnSubproductCodeSelectionChange(worksheet, range);
                } else if (range.Column == 37) {
                    boundSelectionRange = this.OnSubproductStockSelectionChange(worksheet, range);
                } else if (range.Column <= 42) {
                    // Reading ColorIndex can fail or return a non-integer for some ranges. Any
                    // such failure is swallowed and the selection is left where it is.
                    try {
                        int colorIndex = (int) range.Interior.ColorIndex;
                        if (colorIndex == 15) {
                            boundSelectionRange = this.OnDisabledCellSelectionChange(worksheet, range);
                        }
                    } catch (Exception) { }
                } else if (range.Column > 42) {
                    boundSelectionRange = this.OnTableBoundSelectionChange(worksheet, range);
                }
            }

            // Recorded before moving, so that OnDisabledCellSelectionChange compares the next
            // selection with this one and not with the redirect target.
            this.lastSelectedRange = range;
            if (boundSelectionRange == null) {
                return;
            }
            boundSelectionRange.Select();
        }

        /*
         * -----------------------------------------------------------------------------------
         * CELL POPULATION METHODS -- for when pressing enter on certain cells that require
         * special treatment
         * -----------------------------------------------------------------------------------
         */

        private void PopulateProduct(Excel.Worksheet worksheet, int rowIndex, string productCode) {
            // lets the user set the pricing type
            Excel.Range productPricingTypeRange = (Excel.Range) worksheet.Cells[rowIndex, 3];
            // Resets the pricing type cell to a drop-down list whose entries are taken from a
            // range on another sheet, replacing any validation the cell already had.
            productPricingTypeRange.Validation.Delete();
            productPricingTypeRange.Validation.Add(
                Excel.XlDVType.xlValidateList,
                Excel.XlDVAlertStyle.xlValidAlertStop,
                Excel.XlFormatConditionOperator.xlBetween,
                "='Variáveis (pt.hive)'!$A$2:$A$4",
                "='Variáveis (pt.hive)'!$A$2:$A$4");

            // disables the cells between the product and subproducts
            this.SetRangeEnabled((Excel.Range) worksheet.Cells[rowIndex, 5], false);
            this.SetRangeEnabled((Excel.Range) worksheet.Cells[rowIndex, 10], false);
            this.SetRangeEnabled((Excel.Range) worksheet.Cells[rowIndex, 27], false);
            this.SetRangeEnabled((Excel.Range) worksheet.Cells[rowIndex, 28], false);
            this.SetRangeEnabled((Excel.Range) worksheet.Cells[rowIndex, 29], false);
            this.SetRangeEnabled((Excel.Range) worksheet.Cells[rowIndex, 33], false);
            this.SetRangeEnabled((Excel.Range) worksheet.Cells[rowIndex, 34], false);
            this.SetSubproductSectionEnabled(worksheet, rowIndex, false);

            // fetches the product
            var productTypeData = this.GetProduct(worksheet, productCode);
            this.productMap[productCode] = productTypeData;
            // An unknown code starts a new product: the code, description and details cells are
            // editable, and the row is filled with starter values and a "Quantidade" pricing type
            // driven by the per-item value. CreatePurchase later creates it remotely.
            if (productTypeData == null) {
                this.SetRangeEnabled((Excel.Range) worksheet.Cells[rowIndex, 1], true);
                this.SetRangeEnabled((Excel.Range) worksheet.Cells[rowIndex, 2], true);
                this.SetProductDetailsSectionEnabled(worksheet, rowIndex, true);

                this.proxy.SetPricingType(worksheet, rowIndex, "Quantidade");
                this.proxy.SetQuantity(worksheet, rowIndex, 1);
                this.proxy.SetUnitWeight(worksheet, rowIndex, 1);
                this.proxy.SetTotalWeight(worksheet, rowIndex, 1);
                this.proxy.SetUnitPrice(worksheet, rowIndex, 1);
                this.proxy.SetMarginPercentage(worksheet, rowIndex, 0);
                this.proxy.SetPriceFeitioGram(worksheet, rowIndex, 1);
                this.proxy.SetPriceFeitioItem(worksheet, rowIndex, 1);
                this.proxy.SetPriceFeitioDiscountPercentage(worksheet, rowIndex, 0);
                // New rows reuse the last quotation typed anywhere, or 0.0 if none has been typed.
                this.proxy.SetQuotation(worksheet, rowIndex, this.lastQuotation);
                this.proxy.SetMarginPercentage(worksheet, rowIndex, 0);
                this.proxy.SetVatPercentage(worksheet, rowIndex, this.defaultVatPercentage);
                this.proxy.SetDescription(worksheet, rowIndex, "");
                this.proxy.SetProductTypeId(worksheet, rowIndex, "");
                this.proxy.SetProductTypeName(worksheet, rowIndex, "");
                this.proxy.SetProductBrandId(worksheet, rowIndex, "");
                this.proxy.SetProductBrandName(worksheet, rowIndex, "");
                this.proxy.SetProductStyleId(worksheet, rowIndex, "");
                this.proxy.SetProductStyleName(worksheet, rowIndex, "");
                this.proxy.SetProductCollectionId(worksheet, rowIndex, "");
                this.proxy.SetProductCollectionName(worksheet, rowIndex, "");
                this.proxy.SetProductSupplierReference(worksheet, rowIndex, "");
                this.lockPriceFeitioGramMap[worksheet.Name + rowIndex] = false;
                this.lockPriceFeitioItemMap[worksheet.Name + rowIndex] = true;
                this.CalculateMain(worksheet, rowIndex);
                // New rows default to the store of the last row given one, which also loads that
                // store's inventory prices when the product is known.
                if (this.lastStoreId != null) {
                    this.PopulateStore(worksheet, rowIndex, this.lastStoreId);
                }
                return;
            }
            ((Excel.Range) worksheet.Cells[rowIndex, 3]).Select();

            // disables the editing of the product code (first two cells)
            this.SetRangeEnabled((Excel.Range) worksheet.Cells[rowIndex, 1], false);
            this.SetRangeEnabled((Excel.Range) worksheet.Cells[rowIndex, 2], false);
            this.SetProductDetailsSectionEnabled(worksheet, rowIndex, false);

            string description = (string) productTypeData["description"];
            string pricingType = (string) productTypeData["pricing_type"];
            // The cast to int matches the boxed int 1 that GetProduct stores under quantity.
            int quantity = (int) productTypeData["quantity"];
            double unitWeight = (double) productTypeData["unit_weight"];
            string productTypeId = productTypeData.ContainsKey("type_id") ? (string) productTypeData["type_id"] : "";
            string productTypeName = productTypeData.ContainsKey("type_name") ? (string) productTypeData["type_name"] : "";
            string productBrandId = productTypeData.ContainsKey("brand_id") ? (string) productTypeData["brand_id"] : "";
            string productBrandName = productTypeData.ContainsKey("brand_name") ? (string) productTypeData["brand_name"] : "";
            string productStyleId = productTypeData.ContainsKey("style_id") ? (string) productTypeData["style_id"] : "";
            string productStyleName = productTypeData.ContainsKey("style_name") ? (string) productTypeData["style_name"] : "";
            string productCollectionId = productTypeData.ContainsKey("collection_id") ? (string) productTypeData["collection_id"] : "";
            string productCollectionName = productTypeData.ContainsKey("collection_name") ? (string) productTypeData["collection_name"] : "";
            string supplierReference = productTypeData.ContainsKey("supplier_reference") ? (string) productTypeData["supplier_reference"] : "";
            double priceFeitioDiscountPercentage = productTypeData.ContainsKey("price_feitio_discount_percentage") ? (double) productTypeData["price_feitio_discount_percentage"] : 0;
            double marginPercentage = productTypeData.ContainsKey("margin_percentage") ? (double) productTypeData["margin_percentage"] : 0;
            double margin = productTypeData.ContainsKey("margin") ? (double) productTypeData["margin"] : 0;
            double vatPercentage = productTypeData.ContainsKey("vat_percentage") ? (double) productTypeData["vat_percentage"] : this.defaultVatPercentage;

            string pricingTypeName = PricingTypeIdToName(pricingType);
            // A quotation typed earlier in the session, when above zero, takes precedence over the
            // quotation stored with the product.
            double quotation = this.lastQuotation > 0 ? this.lastQuotation : (double) productTypeData["quotation"];

            this.proxy.SetDescription(worksheet, rowIndex, description);
            this.proxy.SetPricingType(worksheet, rowIndex, pricingTypeName);
            this.proxy.SetQuantity(worksheet, rowIndex, quantity);
            this.proxy.SetUnitWeight(worksheet, rowIndex, unitWeight);
            this.proxy.SetProductTypeId(worksheet, rowIndex, productTypeId);
            this.proxy.SetProductTypeName(worksheet, rowIndex, productTypeName);
            this.proxy.SetProductBrandId(worksheet, rowIndex, productBrandId);
            this.proxy.SetProductBrandName(worksheet, rowIndex, productBrandName);
            this.proxy.SetProductStyleId(worksheet, rowIndex, productStyleId);
            this.proxy.SetProductStyleName(worksheet, rowIndex, productStyleName);
            this.proxy.SetProductCollectionId(worksheet, rowIndex, productCollectionId);
            this.proxy.SetProductCollectionName(worksheet, rowIndex, productCollectionName);
            this.proxy.SetProductSupplierReference(worksheet, rowIndex, supplierReference);
            this.proxy.SetPriceFeitioDiscountPercentage(worksheet, rowIndex, priceFeitioDiscountPercentage);
            this.proxy.SetQuotation(worksheet, rowIndex, quotation);
            this.proxy.SetMarginPercentage(worksheet, rowIndex, marginPercentage);
            this.proxy.SetMargin(worksheet, rowIndex, margin);
            this.proxy.SetVatPercentage(worksheet, rowIndex, vatPercentage);
            // Only the driving feitio value for the row's pricing type is written;
            // CalculatePurchase derives the other. A pricing type that maps to neither name throws
            // here, after the other cells have already been filled.
            if (pricingTypeName == "Peso") {
                double priceFeitioGram = (double) productTypeData["price_feitio_gram"];
                this.proxy.SetPriceFeitioGram(worksheet, rowIndex, priceFeitioGram);
                this.lockPriceFeitioItemMap[worksheet.Name + rowIndex] = false;
                this.lockPriceFeitioGramMap[worksheet.Name + rowIndex] = true;
            } else if (pricingTypeName == "Quantidade") {
                double priceFeitioItem = (double) productTypeData["price_feitio_item"];
                this.proxy.SetPriceFeitioItem(worksheet, rowIndex, priceFeitioItem);
                this.lockPriceFeitioItemMap[worksheet.Name + rowIndex] = true;
                this.lockPriceFeitioGramMap[worksheet.Name + rowIndex] = false;
            } else {
                throw new Exception(strings.NoWholeSaleLabour);
            }

            // applies the sales calculation base on the margin
            // percentage from the product data (avoids the regular
            // performance of budget calculations)
            this.lockMarginMap[worksheet.Name + rowIndex] = true;
            this.CalculateMain(worksheet, rowIndex);
            this.lockMarginMap[worksheet.Name + rowIndex] = false;

            // loads the store inventory line
            if (this.lastStoreId != null) {
                this.PopulateStore(worksheet, rowIndex, this.lastStoreId);
            }
        }

        private void PopulateSubproduct(Excel.Worksheet worksheet, Excel.Range range) {
            // Fills a subproduct row from its parent. If the row has no parent, it returns without
            // touching anything.
            int parentRowIndex = this.GetParentProductRowIndex(worksheet, range.Row);
            if (parentRowIndex == -1) {
                return;
            }

            string productCodeFull = this.GetSubproductCodeFull(worksheet, range.Row);
            var productTypeData = this.GetSubproduct(worksheet, productCodeFull);
            this.productMap[productCodeFull] = productTypeData;

            // A subproduct the back end does not know keeps its code cell editable, so it can
            // still be corrected before CreateProducts creates it.
            if (productTypeData == null) {
                this.SetRangeEnabled((Excel.Range) worksheet.Cells[range.Row, 36], true);
            } else {
                this.SetRangeEnabled((Excel.Range) worksheet.Cells[range.Row, 36], false);
            }

            // A subproduct row uses only columns 36 to 42, except column 39, so every product
            // section of the row is disabled.
            this.SetMainSectionEnabled(worksheet, range.Row, false);
            this.SetProductDetailsSectionEnabled(worksheet, range.Row, false);
            this.SetPurchaseSectionEnabled(worksheet, range.Row, false);
            this.SetSaleSectionEnabled(worksheet, range.Row, false);
            this.SetRangeEnabled((Excel.Range) worksheet.Cells[range.Row, 39], false);

            double productUnitWeight = this.proxy.GetUnitWeight(worksheet, parentRowIndex);
            double productSalePurchaseCost = this.proxy.GetSalePurchaseCost(worksheet, parentRowIndex);
            double productMarginPercentage = this.proxy.GetMarginPercentage(worksheet, parentRowIndex);

            // A new subproduct inherits the parent's unit weight; a known subproduct uses its own
            // stored weight.
            double subproductUnitWeight = productTypeData == null ? productUnitWeight : (double) productTypeData["unit_weight"];

            this.proxy.SetSubproductStock(worksheet, range.Row, 1);
            this.proxy.SetSubproductItemWeight(worksheet, range.Row, subproductUnitWeight);
            // The starting cost and margin percentage are copied from the parent.
            // CalculateSubproduct then replaces the cost with one computed from the subproduct's
            // weight and pricing type.
            this.proxy.SetSubproductCost(worksheet, range.Row, productSalePurchaseCost);
            this.proxy.SetSubproductMarginPercentage(worksheet, range.Row, productMarginPercentage);
            this.lockSubproductItemPriceMap[worksheet.Name + range.Row] = false;
            this.CalculateSubproduct(worksheet, range.Row);
        }

        private void PopulateStore(Excel.Worksheet worksheet, int rowIndex, string storeId) {
            // The indexer throws KeyNotFoundException for a code not in storeMap, so callers pass
            // only codes that LoadStores has loaded.
            Dictionary<string, object> store = this.storeMap[storeId];
            string storeName = (string) store["name"];
            this.proxy.SetStoreId(worksheet, rowIndex, storeId);
            this.proxy.SetStoreName(worksheet, rowIndex, storeName);
            // Remembered so that the next new row defaults to this store.
            this.lastStoreId = storeId;

            // Uses load false: inventory prices are loaded only for products already cached, so
            // new products skip this until they exist remotely.
            long productObjectId = this.GetProductObjectId(worksheet, rowIndex, false);
            if (productObjectId == -1) {
                return;
            }

            long storeObjectId = this.GetStoreObjectId(worksheet, rowIndex);
            if (storeObjectId == -1) {
                return;
            }
            this.PopulateInventoryLine(worksheet, rowIndex, productObjectId.ToString(), storeObjectId.ToString());
        }

        private void PopulateInventoryLine(Excel.Worksheet worksheet, int rowIndex, string productObjectId, string storeObjectId) {
            // Copies the store's inventory prices into the row. It then works the margin
            // percentage back from the loaded net price, so CalculateSale reproduces the same
            // prices.
            Dictionary<string, object> inventoryLine = this.service.GetInventoryLine(productObjectId, storeObjectId);
            if (inventoryLine == null) {
                return;
            }
            double salePurchaseCost = this.proxy.GetSalePurchaseCost(worksheet, rowIndex);

            JObject price = (JObject) inventoryLine["price"];
            JObject retailPrice = (JObject) inventoryLine["retail_price"];
            double salePrice = (double) price["value"];
            double salePriceVat = (double) retailPrice["value"];
            // The VAT shown is the difference between the stored gross and net prices: 177 - 147.5
            // gives 29.5, and with a cost of 118 the margin percentage is 0.25.
            double vat = salePriceVat - salePrice;
            double marginPercentage = salePurchaseCost > 0 ? (salePrice - salePurchaseCost) / salePurchaseCost : 0;
            this.proxy.SetSalePrice(worksheet, rowIndex, salePrice);
            this.proxy.SetSalePriceVat(worksheet, rowIndex, salePriceVat);
            this.proxy.SetVat(worksheet, rowIndex, vat);
            this.proxy.SetMarginPercentage(worksheet, rowIndex, marginPercentage);

            // Locks the gross price, so CalculateSale keeps the stored retail price even if the
            // current VAT rate would round it differently.
            this.lockSalePriceVatMap[worksheet.Name + rowIndex] = true;
            this.CalculateSale(worksheet, rowIndex);
        }

        /*
         * -----------------------------------------------------------------------------------
         * ROW AND CELL METHODS
         * -----------------------------------------------------------------------------------
         */

        private void SetMainSectionEnabled(Excel.Worksheet worksheet, int rowIndex, bool enabled) {
            // Taking COLUMN_IDS entry i as column i + 1, as FormatRow's indexing does, the
            // sections are columns 1 to 10 (main), 11 to 19 (product details), 20 to 28
            // (purchase), 29 to 35 (sale) and 36 to 42 (subproduct).
            string mainSectionRangeFirstIndex = Settings.COLUMN_IDS[0] + rowIndex;
            string mainSectionRangeLastIndex = Settings.COLUMN_IDS[9] + rowIndex;
            Excel.Range mainSectionRange = worksheet.get_Range(mainSectionRangeFirstIndex, mainSectionRangeLastIndex);
            this.SetRangeEnabled(mainSectionRange, enabled);
        }

        private void SetProductDetailsSectionEnabled(Excel.Worksheet worksheet, int rowIndex, bool enabled) {
            string productDetailsSectionRangeFirstIndex = Settings.COLUMN_IDS[10] + rowIndex;
            string productDetailsSectionRangeLastIndex = Settings.COLUMN_IDS[18] + rowIndex;
            Excel.Range productDetailsSectionRange = worksheet.get_Range(productDetailsSectionRangeFirstIndex, productDetailsSectionRangeLastIndex);
            this.SetRangeEnabled(productDetailsSectionRange, enabled);
        }

        private void SetSubproductSectionEnabled(Excel.Worksheet worksheet, int rowIndex, bool enabled) {
            string subproductSectionRangeFirstIndex = Settings.COLUMN_IDS[35] + rowIndex;
            string subproductSectionRangeLastIndex = Settings.COLUMN_IDS[41] + rowIndex;
            Excel.Range subproductSectionRange = worksheet.get_Range(subproductSectionRangeFirstIndex, subproductSectionRangeLastIndex);
            this.SetRangeEnabled(subproductSectionRange, enabled);
        }

        private void SetPurchaseSectionEnabled(Excel.Worksheet worksheet, int rowIndex, bool enabled) {
            string purchaseSectionRangeFirstIndex = Settings.COLUMN_IDS[19] + rowIndex;
            string purchaseSectionRangeLastIndex = Settings.COLUMN_IDS[27] + rowIndex;
            Excel.Range purchaseSectionRange = worksheet.get_Range(purchaseSectionRangeFirstIndex, purchaseSectionRangeLastIndex);
            this.SetRangeEnabled(purchaseSectionRange, enabled);
        }

        private void SetSaleSectionEnabled(Excel.Worksheet worksheet, int rowIndex, bool enabled) {
            string saleSectionRangeFirstIndex = Settings.COLUMN_IDS[28] + rowIndex;
            string saleSectionRangeLastIndex = Settings.COLUMN_IDS[34] + rowIndex;
            Excel.Range saleSectionRange = worksheet.get_Range(saleSectionRangeFirstIndex, saleSectionRangeLastIndex);
            this.SetRangeEnabled(saleSectionRange, enabled);
        }

        private void SetRangeEnabled(Excel.Range range, bool enabled) {
            // Fill colour index 15 is the only mark of a disabled cell.
            // OnDisabledCellSelectionChange and SelectCellAfterSelectionChange test for exactly
            // this value to skip such cells.
            int colorIndex = 15;
            if (enabled) {
                colorIndex = 0;
            }
            range.Interior.ColorIndex = colorIndex;
        }

        private void SetRangeLocked(Excel.Range range, bool locked) {
            // 0 to unlock, 24 to lock
            int colorIndex = 0;
            if (locked) {
                colorIndex = 24;
            }
            range.Interior.ColorIndex = colorIndex;
        }

        /*
         * -----------------------------------------------------------------------------------
         * CALCULATION METHODS
         * -----------------------------------------------------------------------------------
         */

        private void CalculateMain(Excel.Worksheet worksheet, int rowIndex) {
            // calculates the base values
            double unitPrice = this.proxy.GetUnitPrice(worksheet, rowIndex);
            // First step of the chain. It derives total weight and a provisional total price from
            // quantity, unit weight and unit price, then hands over to CalculatePurchase. A
            // quantity of 3 at a unit weight of 2.5 and a unit price of 10 gives a total weight of
            // 7.5 and a total price of 30, before CalculatePurchase replaces the price cells.
            int quantity = this.proxy.GetQuantity(worksheet, rowIndex);
            double unitWeight = this.proxy.GetUnitWeight(worksheet, rowIndex);
            double totalWeight = quantity * unitWeight;
            this.proxy.SetTotalWeight(worksheet, rowIndex, totalWeight);

            double totalPrice = unitPrice * quantity;
            totalPrice = Util.RoundCurrency(totalPrice);
            this.proxy.SetTotalPrice(worksheet, rowIndex, totalPrice);

            this.CalculatePurchase(worksheet, rowIndex);
        }

        private void CalculatePurchase(Excel.Worksheet worksheet, int rowIndex) {
            // Colours the two feitio cells by their lock state, so the user sees which one drives
            // the row. Both entries must already exist for the row.
            this.SetRangeLocked((Excel.Range) worksheet.Cells[rowIndex, 20], this.lockPriceFeitioGramMap[worksheet.Name + rowIndex]);
            this.SetRangeLocked((Excel.Range) worksheet.Cells[rowIndex, 25], this.lockPriceFeitioItemMap[worksheet.Name + rowIndex]);
            string pricingType = this.proxy.GetPricingType(worksheet, rowIndex);
            // A pricing type that is neither "Quantidade" nor "Peso" skips the purchase step, but
            // the sale and totals are still recomputed from whatever the cells hold.
            switch (pricingType) {
                case "Quantidade":
                    this.CalculatePurchaseQuantity(worksheet, rowIndex);
                    break;
                case "Peso":
                    this.CalculatePurchaseWeight(worksheet, rowIndex);
                    break;
            }
            // Every purchase recalculation releases the gross price lock, so the gross sale price
            // follows the new cost.
            this.lockSalePriceVatMap[worksheet.Name + rowIndex] = false;
            this.CalculateSale(worksheet, rowIndex);
        }

        private void CalculatePurchaseQuantity(Excel.Worksheet worksheet, int rowIndex) {
            // fetches inputted data
            int quantity = this.proxy.GetQuantity(worksheet, rowIndex);
            double totalWeight = this.proxy.GetTotalWeight(worksheet, rowIndex);
            double unitWeight = this.proxy.GetUnitWeight(worksheet, rowIndex);
            double quotation = this.proxy.GetQuotation(worksheet, rowIndex);
            double discountDecimal = this.proxy.GetPriceFeitioDiscountPercentage(worksheet, rowIndex);

            double priceFeitioGram = 0.0;
            double priceFeitioDiscount = 0.0;
            double priceFeitioWithDiscount = 0.0;
            double priceFeitioItem = 0.0;
            // When the per-item value drives, the per-gram value is derived from it and the
            // discount is taken per gram: 20 over a weight of 4 gives 5, and 10% of that gives 0.5
            // and 4.5 after discount. Otherwise the per-item value is derived from the per-gram
            // value and the discount is taken on the item.
            if (this.lockPriceFeitioItemMap[worksheet.Name + rowIndex]) {
                priceFeitioItem = this.proxy.GetPriceFeitioItem(worksheet, rowIndex);
                priceFeitioGram = unitWeight > 0 ? priceFeitioItem / unitWeight : 0;
                priceFeitioGram = Util.RoundCurrency(priceFeitioGram);
                priceFeitioDiscount = priceFeitioGram * discountDecimal;
                priceFeitioDiscount = Util.RoundCurrency(priceFeitioDiscount);
                priceFeitioWithDiscount = priceFeitioGram - priceFeitioDiscount;
            } else {
                priceFeitioGram = this.proxy.GetPriceFeitioGram(worksheet, rowIndex);
                priceFeitioItem = priceFeitioGram * unitWeight;
                priceFeitioItem = Util.RoundCurrency(priceFeitioItem);
                priceFeitioDiscount = priceFeitioItem * discountDecimal;
                priceFeitioDiscount = Util.RoundCurrency(priceFeitioDiscount);
                priceFeitioWithDiscount = priceFeitioItem - priceFeitioDiscount;
            }
            // The total feitio multiplies the discounted value by the total weight: 4.5 * 8 gives
            // 36.
            double priceTotalFeitioDiscount = priceFeitioWithDiscount * totalWeight;
            priceTotalFeitioDiscount = Util.RoundCurrency(priceTotalFeitioDiscount);

            double metalValue = quotation * unitWeight;
            metalValue = Util.RoundCurrency(metalValue);

            // For this pricing type the purchase cost is the per-item feitio value before
            // discount; the metal value is computed and shown but not added to it.
            double purchaseCost = priceFeitioItem;
            purchaseCost = Util.RoundCurrency(purchaseCost);

            double quantityPurchaseCost = purchaseCost * quantity;
            quantityPurchaseCost = Util.RoundCurrency(quantityPurchaseCost);

            this.proxy.SetPriceFeitioItem(worksheet, rowIndex, priceFeitioItem);
            this.proxy.SetPriceFeitioGram(worksheet, rowIndex, priceFeitioGram);
            this.proxy.SetPriceFeitioDiscount(worksheet, rowIndex, priceFeitioDiscount);
            this.proxy.SetPriceFeitioWithDiscount(worksheet, rowIndex, priceFeitioWithDiscount);
            this.proxy.SetPriceTotalFeitio(worksheet, rowIndex, priceTotalFeitioDiscount);
            this.proxy.SetMetalValue(worksheet, rowIndex, metalValue);
            this.proxy.SetPurchaseCost(worksheet, rowIndex, purchaseCost);
            // Overwrites the unit and total price from CalculateMain with the cost: a cost of 20
            // at a quantity of 2 gives 40.
            this.proxy.SetUnitPrice(worksheet, rowIndex, purchaseCost);
            this.proxy.SetTotalPrice(worksheet, rowIndex, quantityPurchaseCost);
        }

        private void CalculatePurchaseWeight(Excel.Worksheet worksheet, int rowIndex) {
            // fetches inputted data
            double quantity = this.proxy.GetQuantity(worksheet, rowIndex);
            double unitWeight = this.proxy.GetUnitWeight(worksheet, rowIndex);
            double totalWeight = this.proxy.GetTotalWeight(worksheet, rowIndex);
            double priceFeitioGram = this.proxy.GetPriceFeitioGram(worksheet, rowIndex);
            double discountDecimal = this.proxy.GetPriceFeitioDiscountPercentage(worksheet, rowIndex);
            double quotation = this.proxy.GetQuotation(worksheet, rowIndex);

            // base calculations
            double priceFeitioGramDiscount = priceFeitioGram * discountDecimal;
            priceFeitioGramDiscount = Util.RoundCurrency(priceFeitioGramDiscount);

            double priceFeitioGramWithDiscount = priceFeitioGram - priceFeitioGramDiscount;

            double priceFeitioItem = priceFeitioGramWithDiscount * unitWeight;
            priceFeitioItem = Util.RoundCurrency(priceFeitioItem);

            double metalValue = quotation * unitWeight;
            metalValue = Util.RoundCurrency(metalValue);

            double priceTotalFeitio = priceFeitioGramWithDiscount * totalWeight;
            priceTotalFeitio = Util.RoundCurrency(priceTotalFeitio);

            double quantityPurchaseCost = metalValue + priceFeitioItem;
            quantityPurchaseCost = Util.RoundCurrency(quantityPurchaseCost);

            double quantityFinalPrice = quantityPurchaseCost * quantity;
            quantityFinalPrice = Util.RoundCurrency(quantityFinalPrice);

            this.proxy.SetPriceFeitioDiscount(worksheet, rowIndex, priceFeitioGramDiscount);
            this.proxy.SetPriceFeitioWithDiscount(worksheet, rowIndex, priceFeitioGramWithDiscount);
            this.proxy.SetPriceTotalFeitio(worksheet, rowIndex, priceTotalFeitio);
            this.proxy.SetTotalPrice(worksheet, rowIndex, quantityFinalPrice);
            this.proxy.SetPurchaseCost(worksheet, rowIndex, quantityPurchaseCost);
            this.proxy.SetUnitPrice(worksheet, rowIndex, quantityPurchaseCost);
            this.proxy.SetPriceFeitioItem(worksheet, rowIndex, priceFeitioItem);
            this.proxy.SetMetalValue(worksheet, rowIndex, metalValue);
        }

        private void CalculateSale(Excel.Worksheet worksheet, int rowIndex) {
            // Builds the unit cost without VAT again from the purchase cells. With 9 per gram
            // after discount, a quotation of 50 and a unit weight of 2, a "Peso" row gets (9 + 50)
            // * 2 = 118. A "Quantidade" row adds the per-item feitio value to the metal value
            // instead.
            string pricingTypeName = this.proxy.GetPricingType(worksheet, rowIndex);
            double pricingTypeUnitCostWithoutVat = 0.0;
            if (pricingTypeName == "Quantidade") {
                double priceFeitioItem = this.proxy.GetPriceFeitioItem(worksheet, rowIndex);
                double metalValue = this.proxy.GetMetalValue(worksheet, rowIndex);
                pricingTypeUnitCostWithoutVat = priceFeitioItem + metalValue;
            } else {
                double priceFeitioWithDiscount = this.proxy.GetPriceFeitioWithDiscount(worksheet, rowIndex);
                double quotation = this.proxy.GetQuotation(worksheet, rowIndex);
                double unitWeight = this.proxy.GetUnitWeight(worksheet, rowIndex);
                pricingTypeUnitCostWithoutVat = (priceFeitioWithDiscount + quotation) * unitWeight;
            }
            pricingTypeUnitCostWithoutVat = Util.RoundCurrency(pricingTypeUnitCostWithoutVat);
            this.proxy.SetSalePurchaseCost(worksheet, rowIndex, pricingTypeUnitCostWithoutVat);

            double margin = this.proxy.GetMargin(worksheet, rowIndex);
            double marginPercentage = 0.0;
            // Unless the margin is locked, the margin is recomputed from the percentage: 118 *
            // 0.25 = 29.5. When locked, the amount already in column 31 is used as it is.
            if (!this.lockMarginMap.ContainsKey(worksheet.Name + rowIndex) || !this.lockMarginMap[worksheet.Name + rowIndex]) {
                marginPercentage = this.proxy.GetMarginPercentage(worksheet, rowIndex);
                margin = pricingTypeUnitCostWithoutVat * marginPercentage;
                margin = Util.RoundCurrency(margin);
                this.proxy.SetMargin(worksheet, rowIndex, margin);
            }

            // The net sale price is cost plus margin, 147.5 in the example. At a VAT rate of 0.2,
            // the VAT is 29.5 and the gross price is 177 unless the gross price is locked.
            double saleTotalPrice = pricingTypeUnitCostWithoutVat + margin;
            this.proxy.SetSalePrice(worksheet, rowIndex, saleTotalPrice);

            double vatPercentage = this.proxy.GetVatPercentage(worksheet, rowIndex);
            double vat = saleTotalPrice * vatPercentage;
            vat = Util.RoundCurrency(vat);
            this.proxy.SetVat(worksheet, rowIndex, vat);

            if (!this.lockSalePriceVatMap[worksheet.Name + rowIndex]) {
                double saleTotalPriceVat = saleTotalPrice + vat;
                this.proxy.SetSalePriceVat(worksheet, rowIndex, saleTotalPriceVat);
            }

            // Each row recalculation ends by refreshing the sheet totals, so a full LoadProducts
            // walk recomputes the totals once per row.
            this.CalculateTotals(worksheet);
        }

        private void CalculateSubproduct(Excel.Worksheet worksheet, int rowIndex) {
            // Prices a subproduct from its parent's purchase values. A "Quantidade" parent passes
            // on its per-item feitio value as the cost. Any other parent gives (discounted price
            // per gram + quotation) * subproduct weight, for example (9 + 50) * 2 = 118.
            int parentRowIndex = this.GetParentProductRowIndex(worksheet, rowIndex);
            if (parentRowIndex == -1) {
                return;
            }
            string pricingTypeName = this.proxy.GetPricingType(worksheet, parentRowIndex);
            double priceFeitioWithDiscount = this.proxy.GetPriceFeitioWithDiscount(worksheet, parentRowIndex);
            double quotation = this.proxy.GetQuotation(worksheet, parentRowIndex);
            double priceFeitioItem = this.proxy.GetPriceFeitioItem(worksheet, parentRowIndex);
            double subproductItemWeight = this.proxy.GetSubproductItemWeight(worksheet, rowIndex);
            double subproductMarginPercentage = this.proxy.GetSubproductMarginPercentage(worksheet, rowIndex);
            double subproductCost = pricingTypeName == "Quantidade" ? priceFeitioItem : (priceFeitioWithDiscount + quotation) * subproductItemWeight;
            subproductCost = Util.RoundCurrency(subproductCost);
            double subproductMargin = subproductCost * subproductMarginPercentage;
            subproductMargin = Util.RoundCurrency(subproductMargin);
            this.proxy.SetSubproductCost(worksheet, rowIndex, subproductCost);
            this.proxy.SetSubproductMargin(worksheet, rowIndex, subproductMargin);
            // With the item price locked, only the cost and margin cells are refreshed, and the
            // typed price stays.
            if (this.lockSubproductItemPriceMap[worksheet.Name + rowIndex]) {
                return;
            }

            double parentVatPercentage = this.proxy.GetVatPercentage(worksheet, parentRowIndex);
            // Cost plus margin, then VAT at the parent's rate: 118 + 29.5 = 147.5, plus 29.5 at a
            // rate of 0.2, gives an item price of 177.
            double subproductPrice = subproductCost + subproductMargin;
            subproductPrice = Util.RoundCurrency(subproductPrice);
            double subproductVat = subproductPrice * parentVatPercentage;
            subproductVat = Util.RoundCurrency(subproductVat);
            double totalPrice = subproductPrice + subproductVat;
            this.proxy.SetSubproductItemPrice(worksheet, rowIndex, totalPrice);
        }

        private void CalculateTotals(Excel.Worksheet worksheet) {
            // Sums the total price column of product rows only. Subproduct rows are stepped over
            // without ending the walk, and the first row with neither code ends it.
            int rowIndex = 9;
            double totalPriceSum = 0.0;
            string productCode, subproductCode;
            while (true) {
                productCode = this.proxy.GetProductCode(worksheet, rowIndex);
                subproductCode = this.proxy.GetSubproductCode(worksheet, rowIndex);
                if (productCode != null) {
                    double totalPrice = this.proxy.GetTotalPrice(worksheet, rowIndex);
                    totalPriceSum += totalPrice;
                } else if (subproductCode == null) {
                    break;
                }
                rowIndex++;
            }
            this.proxy.SetTotalsSalePrice(worksheet, totalPriceSum);
            double totalsDiscountPercentage = this.proxy.GetTotalsDiscountPercentage(worksheet);
            // A sum of 1000 at 0.05 gives a discount of 50 and 950 after discount. At the default
            // rate of 0.2 the VAT is 190, so the document total is 1140.
            double totalsDiscount = totalPriceSum * totalsDiscountPercentage;
            totalsDiscount = Util.RoundCurrency(totalsDiscount); // avoids errors on the API

            this.proxy.SetTotalsDiscount(worksheet, totalsDiscount);
            double totalsSalePriceWithDiscount = totalPriceSum - totalsDiscount;
            this.proxy.SetTotalsSalePriceWithDiscount(worksheet, totalsSalePriceWithDiscount);
            double vat = totalsSalePriceWithDiscount * this.defaultVatPercentage;
            vat = Util.RoundCurrency(vat);
            this.proxy.SetTotalsVat(worksheet, vat);
            double totalsDocument = totalsSalePriceWithDiscount + vat;
            this.proxy.SetTotalsDocument(worksheet, totalsDocument);
        }

        /*
         * -----------------------------------------------------------------------------------
         * BUG REPORT METHODS
         * -----------------------------------------------------------------------------------
         */

        public string GetScreenshot() {
            // Captures the primary screen into a 32-bit bitmap and saves it as a PNG in the temp
            // folder under a name made unique by Util.GetUniqueFilePath. The returned path is the
            // only handle the caller gets to the file.
            Rectangle screenBounds = Screen.PrimaryScreen.Bounds;
            Bitmap printscreen = new Bitmap(screenBounds.Width, Screen.PrimaryScreen.Bounds.Height, PixelFormat.Format32bppArgb);

            Graphics graphics = Graphics.FromImage(printscreen);
            graphics.CopyFromScreen(Screen.PrimaryScreen.Bounds.X, Screen.PrimaryScreen.Bounds.Y, 0, 0, Screen.PrimaryScreen.Bounds.Size, CopyPixelOperation.SourceCopy);
            graphics.Dispose();

            string tempPath = Path.GetTempPath();
            string fileName = "excel_addin_business_data_bug_report.png";
            string filePath = tempPath + fileName;
            string uniqueFilePath = Util.GetUniqueFilePath(filePath);

            printscreen.Save(uniqueFilePath, ImageFormat.Png);
            printscreen.Dispose();

            return uniqueFilePath;
        }

        public void SendBugReport(string screenshotFilePath, string bugReporterSenderName, string bugReportSenderEmail, string bugDescription) {
            try {
                // Takes the sender and receivers from the configuration sheet and falls back to
                // built-in values when they are missing. Any failure, including in SendEmail, is
                // shown in a message box rather than thrown.
                string bugReportSender = Configuration.GetBugReportSender(TortadorToolbox.ConfigurationSheet);
                if (bugReportSender == null) {
                    bugReportSender = "Support Problems <problems@support.example>";
                }
                string[] bugReportReceivers = Configuration.GetBugReportReceivers(TortadorToolbox.ConfigurationSheet);
                if (bugReportReceivers.Length == 0) {
                    bugReportReceivers = Settings.DEFAULT_BUG_REPORT_RECEIVER;
                }

                // Adds the last error recorded by the service, so the report carries the exception
                // message and traceback alongside the user's description.
                string exceptionDetails = this.GetLastExceptionDetails();
                string messageBody = String.Format(
                    "Bad News... {0} ({1}) found a bug for us.\n\nDescription:\n{2}\n\nLast exception caught:\n{3}",
                    bugReporterSenderName,
                    bugReportSenderEmail,
                    bugDescription,
                    exceptionDetails);
                this.SendEmail(bugReportSender, bugReportReceivers, "Business Data Excel Addin Bug Report", messageBody, screenshotFilePath);
            } catch (Exception e) {
                System.Windows.Forms.MessageBox.Show(e.Message, strings.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void SendEmail(string sender, string[] receivers, string subject, string messageBody, string attachmentFilePath) {
            // Sends one message to every receiver with the file attached as a generic binary
            // stream.
            MailMessage mail = new MailMessage();

            mail.From = new MailAddress(sender);
            mail.Subject = subject;
            mail.Body = messageBody;
            foreach (string receiver in receivers) {
                mail.To.Add(receiver);
            }
            Attachment attachment = new System.Net.Mail.Attachment(attachmentFilePath, System.Net.Mime.MediaTypeNames.Application.Octet);
            mail.Attachments.Add(attachment);

            // Each SMTP setting comes from the configuration sheet, with a built-in value used
            // when it is absent: null for the text settings, -1 for the port.
            string smtpType = Configuration.GetSmtpType(TortadorToolbox.ConfigurationSheet);
            if (smtpType == null) {
                smtpType = "tls";
            }

            string smtpHost = Configuration.GetSmtpHost(TortadorToolbox.ConfigurationSheet);
            if (smtpHost == null) {
                smtpHost = "smtp.gmail.com";
            }

            int smtpPort = Configuration.GetSmtpPort(TortadorToolbox.ConfigurationSheet);
            if (smtpPort == -1) {
                smtpPort = 587;
            }

            SmtpClient smtpClient = new SmtpClient(smtpHost, smtpPort);
            // Both "tls" and "ssl" simply turn on EnableSsl; any other type leaves it off.
            if (smtpType == "tls" || smtpType == "ssl") {
                smtpClient.EnableSsl = true;
            }

            string smtpUsername = Configuration.GetSmtpUsername(TortadorToolbox.ConfigurationSheet);
            if (smtpUsername == null) {
                smtpUsername = "problems@support.example";
            }

            string smtpPassword = Configuration.GetSmtpPassword(TortadorToolbox.ConfigurationSheet);
            if (smtpPassword == null) {
                smtpPassword = "<SMTP_PASSWORD>";
            }

            smtpClient.Credentials = new System.Net.NetworkCredential(smtpUsername, smtpPassword);
            // The finally block disposes the attachment, message and client even when Send throws,
            // and the exception still reaches SendBugReport.
            try {
                smtpClient.Send(mail);
            } finally {
                attachment.Dispose();
                mail.Dispose();
                smtpClient.Dispose();
            }
        }

        /// <summary>
        /// Returns the active sheet to an empty state and reloads the shared data. Selection
        /// handling is suspended meanwhile so the cells the reset touches do not trigger redirects.
        /// On an error, the status is cleared and selection handling is restored.
        /// </summary>
        public void ResetSheet() {
            Excel.Worksheet worksheet = (Excel.Worksheet) this.application.ActiveSheet;
            try {
                ((Excel.Range) worksheet.Cells[3, 2]).Select();
                // Set after the first Select, so that selection is still handled normally before
                // the reset starts.
                this.proxy.IgnoreSelectionChange = true;
                this.lastStoreId = null;
                this.lastQuotation = 0.0;
                // Zeroing the rate marks it as not loaded, so it is fetched again below even if
                // that reload comes late.
                this.defaultVatPercentage = 0.0;
                // lockMarginMap, productMap, storeMap and supplierMap are not cleared. LoadStores
                // below overwrites stores that keep the same code.
                this.formattedRowsMap.Clear();
                this.lockSubproductItemPriceMap.Clear();
                this.lockPriceFeitioGramMap.Clear();
                this.lockPriceFeitioItemMap.Clear();
                this.lockSalePriceVatMap.Clear();
                this.ResetSheetTotals(worksheet);
                this.ResetSheetHeader(worksheet);
                // The table is cleared before LoadProducts runs, so that walk stops at the
                // now-empty row 9 and loads nothing.
                this.ResetSheetTable(worksheet);
                this.FormatSheet(worksheet);
                this.LoadStores(worksheet);
                this.LoadProducts(worksheet);
                this.LoadDefaultVatClass(worksheet);
                this.proxy.IgnoreSelectionChange = false;
            } catch (Exception e) {
                System.Windows.Forms.MessageBox.Show(e.Message, strings.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.proxy.SetStatus(worksheet, null);
                this.proxy.IgnoreSelectionChange = false;
            }
        }

        private void ResetSheetTotals(Excel.Worksheet worksheet) {
            // Zeroes the six row-1 total cells, including the discount percentage at (1,5).
            this.proxy.SetCellValue(worksheet, 1, 2, 0);
            this.proxy.SetCellValue(worksheet, 1, 5, 0);
            this.proxy.SetCellValue(worksheet, 1, 6, 0);
            this.proxy.SetCellValue(worksheet, 1, 9, 0);
            this.proxy.SetCellValue(worksheet, 1, 12, 0);
            this.proxy.SetCellValue(worksheet, 1, 15, 0);
        }

        private void ResetSheetHeader(Excel.Worksheet worksheet) {
            this.proxy.SetCellValue(worksheet, 3, 2, null);
            this.proxy.SetCellValue(worksheet, 3, 3, null);
            this.proxy.SetCellValue(worksheet, 3, 4, null);
            this.proxy.SetCellValue(worksheet, 4, 2, null);
            this.proxy.SetCellValue(worksheet, 4, 3, null);
            this.proxy.SetCellValue(worksheet, 5, 2, null);
            this.proxy.SetCellValue(worksheet, 5, 3, null);
            // Puts a formula into (4,9) so the date starts as the current time.
            this.proxy.SetCellValue(worksheet, 4, 9, "=NOW()");
        }

        private void ResetSheetTable(Excel.Worksheet worksheet) {
            // Clears values and fill in columns 1 to 42 from row 9 to row 1000. Fill 0 is the
            // value SetRangeEnabled uses for enabled cells, so every cell is editable again.
            string clearRangeFirstIndex = Settings.COLUMN_IDS[0] + 9;
            string clearRangeLastIndex = Settings.COLUMN_IDS[41] + 1000;
            Excel.Range clearRange = worksheet.get_Range(clearRangeFirstIndex, clearRangeLastIndex);
            clearRange.Cells.Value2 = null;
            clearRange.Cells.Interior.ColorIndex = 0;
        }

        private void FormatSheet(Excel.Worksheet worksheet) {
            (worksheet.Cells[3, 2] as Excel.Range).Interior.ColorIndex = 0;
            (worksheet.Cells[5, 2] as Excel.Range).Interior.ColorIndex = 0;
        }

        private void FormatRow(Excel.Worksheet worksheet, int rowIndex) {
            // Styles the 42 table columns of one row from the per-column Settings arrays, which
            // are indexed by column - 1.
            for (int columnIndex = 1; columnIndex <= 42; columnIndex++) {
                Excel.Range range = (Excel.Range) worksheet.Cells[rowIndex, columnIndex];

                // font color
                int fontColorIndex = Settings.COLUMN_FONT_COLOR_INDEXES[columnIndex - 1];
                range.Font.ColorIndex = fontColorIndex;

                // font style
                string fontStyle = Settings.COLUMN_FONT_STYLES[columnIndex - 1];
                // The style keyword "underline" is applied as a normal font with a single
                // underline. Any other keyword is used directly as the font style.
                if (fontStyle == "underline") {
                    range.Font.FontStyle = "normal";
                    range.Font.Underline = Excel.XlUnderlineStyle.xlUnderlineStyleSingle;
                } else {
                    range.Font.FontStyle = fontStyle;
                    range.Font.Underline = Excel.XlUnderlineStyle.xlUnderlineStyleNone;
                }

                // font format
                string numberFormat = Settings.COLUMN_FORMATS[columnIndex - 1];
                // Format keywords the switch does not list leave the cell's number format
                // unchanged.
                switch (numberFormat) {
                    case "currency":
                        range.NumberFormat = "0.00 €";
                        break;
                    case "percentage":
                        range.NumberFormat = "0.00 %";
                        break;
                    case "integer":
                        range.NumberFormat = "0";
                        break;
                    case "decimal":
                        range.NumberFormat = "0.00";
                        break;
                    case "text":
                        range.NumberFormat = "@";
                        break;
                    case "weight":
                        range.NumberFormat = "0.000";
                        break;
                    case "quotation":
                        range.NumberFormat = "0.0000 €";
                        break;
                }
            }
        }

        private void UpdateRuler(Excel.Worksheet worksheet, int rowIndex, int columnIndex) {
            // Clears ruler row 6 across the table, then, for a table cell, bolds the ruler cell
            // above the selected column and writes the row's code there. Outside the table rows or
            // columns the ruler is left empty.
            string rulerRangeFirstIndex = Settings.COLUMN_IDS[0] + 6;
            string rulerRangeLastIndex = Settings.COLUMN_IDS[41] + 6;
            Excel.Range rulerRange = worksheet.get_Range(rulerRangeFirstIndex, rulerRangeLastIndex);
            rulerRange.Value2 = null;
            if (rowIndex < 9 || columnIndex > 42) {
                return;
            }
            Excel.Range targetRange = (Excel.Range) worksheet.Cells[6, columnIndex];
            targetRange.Font.Bold = true;
            string subproductCode = this.proxy.GetSubproductCode(worksheet, rowIndex);
            string productCode = null;
            // A subproduct row shows the full "parent-sub" code, and on columns other than 1 the
            // parent's pricing type too, for example "P1-S2 (Peso)". A subproduct with no parent
            // shows nothing.
            if (subproductCode != null) {
                int parentRowIndex = this.GetParentProductRowIndex(worksheet, rowIndex);
                if (parentRowIndex == -1) {
                    return;
                }
                productCode = this.proxy.GetProductCode(worksheet, parentRowIndex);
                string subproductCodeFull = productCode + "-" + subproductCode;
                if (targetRange.Column != 1) {
                    // concactenates the pricing type when the cell is not the first column
                    string pricingTypeName = this.proxy.GetPricingType(worksheet, parentRowIndex);
                    subproductCodeFull += " (" + pricingTypeName + ")";
                }
                targetRange.Value2 = subproductCodeFull;
                return;
            }

            productCode = this.proxy.GetProductCode(worksheet, rowIndex);
            if (productCode != null) {
                string productCodeFull = productCode;
                if (targetRange.Column != 1) {
                    // concactenates the pricing type when the cell is not the first column
                    string pricingTypeName = this.proxy.GetPricingType(worksheet, rowIndex);
                    productCodeFull += " (" + pricingTypeName + ")";
                }
                targetRange.Value2 = productCodeFull;
                return;
            }
        }

        private string GetLastExceptionDetails() {
            // Formats whatever the service last recorded. A missing message or traceback is
            // replaced by a fixed placeholder, and the traceback parts are joined with no
            // separator.
            string exceptionMessage = this.lastErrorDataMap.ContainsKey("exception") ? (string) this.lastErrorDataMap["exception"] : "No error message available";
            string tracebackString = null;
            if (this.lastErrorDataMap.ContainsKey("traceback")) {
                string[] tracebackStringList = (string[]) this.lastErrorDataMap["traceback"];
                tracebackString = String.Join("", tracebackStringList);
            } else {
                tracebackString = "No traceback available";
            }
            string exceptionDetails = String.Format("{0}\n{1}", exceptionMessage, tracebackString);
            return exceptionDetails;
        }

        /// <summary>
        /// Maps the back end's pricing type ids to the names shown in the sheet. Any other id gives
        /// null.
        /// </summary>
        private static string PricingTypeIdToName(string pricingTypeId) {
            switch (pricingTypeId) {
                case "quantity":
                    return "Quantidade";
                case "weight":
                    return "Peso";
            }
            return null;
        }

        /// <summary>
        /// Inverse of PricingTypeIdToName. Any other name, including an empty cell, gives null.
        /// </summary>
        private static string PricingTypeNameToId(string pricingTypeName) {
            switch (pricingTypeName) {
                case "Quantidade":
                    return "quantity";
                case "Peso":
                    return "weight";
            }
            return null;
        }

        public void Service_RemoteFinish(string message, string identifier) {
            // Hooked up in the constructor as the service's RemoteFinish callback. It clears the
            // status on whichever sheet is active when the call ends, which may not be the sheet
            // the call started from.
            Excel.Worksheet worksheet = (Excel.Worksheet) this.application.ActiveSheet;
            this.proxy.ResetStatus(worksheet);
        }
    }
}
