/*
 * Wraps a JSON-over-HTTP server API for an Excel add-in, reading the server address, credentials
 * and session id from a configuration worksheet in the workbook. The public lookup and create
 * methods only choose an endpoint path and parameters. They pass these to GetItem, GetFirst,
 * GetSequence or PostItem, which call FetchRemoteData to send the request and then deserialize its
 * text. When the server answers with an error status, HandleWebException reads the JSON error
 * body. On a refused session it logs in once, stores the new session id and lets FetchRemoteData
 * repeat the request. Any other server error is recorded into LastErrorDataMap and thrown as a
 * readable exception.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Microsoft.Office.Interop.Excel;

using Excel = Microsoft.Office.Interop.Excel;

using System.Net;

using System.IO;

using Newtonsoft.Json;

using Tortador.Toolbox.Resources;

namespace Tortador.Toolbox.Logic
{
    /// <summary>
    /// Holds per-workbook state: the Excel application gives access to the configuration sheet on
    /// every call, and the callbacks and error map are supplied by the caller through the
    /// write-only properties.
    /// </summary>
    public class Service
    {

        private Excel.Application application;

        private RemoteChange remoteStart;

        private RemoteChange remoteFinish;

        /// <summary>
        /// Filled by HandleWebException with the server's exception text and traceback; it must be
        /// assigned through LastErrorDataMap before any server error is handled, since that method
        /// indexes into it directly.
        /// </summary>
        private Dictionary<string, object> lastErrorDataMap;

        /// <summary>
        /// Set while a re-login and its single retry are in progress, so that a second session
        /// refusal during that window is thrown instead of triggering another login.
        /// </summary>
        private bool relogging = false;

        public Service(Excel.Application application)
        {

            this.application = application;

        }

        /// <summary>
        /// Reads the stored username and password from the configuration sheet; HandleWebException
        /// calls this to obtain a fresh session id.
        /// </summary>
        public Dictionary<string, object> Login()
        {

            Excel.Worksheet configurationSheet = (Excel.Worksheet)application.Sheets["Configurações (pt.hive)"];

            string username = Configuration.GetUsername(configurationSheet);

            string password = Configuration.GetPassword(configurationSheet);

            Dictionary<string, object> result = this.Login(username, password);

            return result;

        }

        public Dictionary<string, object> Login(
            string username,
            string password
            )
        {

            Dictionary<string, object> urlParams = new Dictionary<string, object>
            {
                { "username", username },
                { "password", password }
            };

            // The response is expected to be a single JSON object; HandleWebException reads its
            // "session_id" entry.
            Dictionary<string, object> result = this.GetItem(
                "tortador/login.json",
                urlParams);

            return result;
            
        }

        public List<Dictionary<string, object>> GetStores()
        {

            Dictionary<string, object> urlParams = new Dictionary<string, object>
            {
                { "number_records", -1 }
            };

            List<Dictionary<string, object>> result = this.GetSequence(
                "tortador/stores.json",
                urlParams);

            return result;

        }

        /// <summary>
        /// Returns the first match of an equality filter on the supplier code, or null when the
        /// server returns no rows.
        /// </summary>
        public Dictionary<string, object> GetSupplier(
            string supplierCode)
        {

            Dictionary<string, object> urlParams = new Dictionary<string, object>
            {
                { "filters[]", "supplier_code:equals:"+supplierCode }
            };

            Dictionary<string, object> supplier = this.GetFirst(
                "tortador/supplier_companies.json",
                urlParams
                );

            return supplier;

        }

        public Dictionary<string, object> GetVatClass(
            string identifier)
        {

            Dictionary<string, object> urlParams = new Dictionary<string, object>
            {
                { "filters[]", "identifier:equals:" + identifier }
            };

            Dictionary<string, object> vat = this.GetFirst(
                "tortador/vats.json",
                urlParams
                );

            return vat;
        }

        public Dictionary<string, object> GetProduct(
            string productCode)
        {

            Dictionary<string, object> urlParams = new Dictionary<string, object>
            {
                { "filters[]", "company_product_code:equals:" + productCode }
            };

            Dictionary<string, object> product = this.GetFirst(
                "tortador/products.json",
                urlParams
                );

            return product;

        }

        public Dictionary<string, object> GetSubproduct(
            string productCode)
        {

            Dictionary<string, object> urlParams = new Dictionary<string, object>
            {
                { "filters[]", "company_product_code:equals:" + productCode }
            };

            Dictionary<string, object> subproduct = this.GetFirst(
                "tortador/sub_products.json",
                urlParams
                );

            return subproduct;

        }

        /// <summary>
        /// Both filters share the "filters[]" key as a list, so the store and product conditions
        /// are sent together; how the list becomes query text is left to Util.EncodeQueryString.
        /// </summary>
        public Dictionary<string, object> GetInventoryLine(
            string productId,
            string storeId
            )
        {

            Dictionary<string, object> urlParams = new Dictionary<string, object>
            {
                { "filters[]", new List<object>{
                    "merchandise:equals:"+productId,
                    "functional_unit:equals:"+storeId,
                }}
            };

            Dictionary<string, object> inventoryLine = this.GetFirst(
                "tortador/inventory_lines.json",
                urlParams
                );

            return inventoryLine;

        }

        /// <summary>
        /// The create methods send the payload as the JSON body of a POST and return the server's
        /// reply as a dictionary, or null when the reply is empty.
        /// </summary>
        public Dictionary<string, object> CreatePurchase(
            Dictionary<string, object> purchasePayload
            )
        {

            return this.PostItem(
                "tortador/purchases.json",
                purchasePayload
                );

        }

        public Dictionary<string, object> CreateConsignment(
            Dictionary<string, object> consignmentPayload
            )
        {

            return this.PostItem(
                "tortador/consignments.json",
                consignmentPayload
                );

        }

        public Dictionary<string, object> CreateProduct(
            Dictionary<string, object> productPayload
            )
        {

            return this.PostItem(
                "tortador/products.json",
                productPayload
                );

        }

        public Dictionary<string, object> CreateSubproduct(
            Dictionary<string, object> subproductPayload
            )
        {

            return this.PostItem(
                "tortador/sub_products.json",
                subproductPayload
                );

        }

        /// <summary>
        /// The record id is placed in the path, so the payload only needs the fields being changed.
        /// </summary>
        public Dictionary<string, object> UpdateProduct(
            string productId,
            Dictionary<string, object> productPayload
            )
        {

            string url = string.Format(
                "tortador/products/{0}/update.json",
                productId
                );


            return this.PostItem(
                url,
                productPayload
                );

        }

        public Dictionary<string, object> UpdateInventoryLine(
            string inventoryLineId,
            Dictionary<string, object> inventoryLinePayload
            )
        {

            string url = string.Format(
                "tortador/inventory_lines/{0}/update.json",
                inventoryLineId
                );


            return this.PostItem(
                url,
                inventoryLinePayload
                );
        }

        /// <summary>
        /// Returns the raw response text without JSON parsing, unlike the other lookups.
        /// </summary>
        public string PrintProductLabel(
            string productId,
            string storeId
            )
        {

            Dictionary<string, object> urlParams = new Dictionary<string, object>
            {
                { "store_id", storeId },
                { "base_64", "1" }
            };

            string url = string.Format(
                "tortador/products/{0}/print_label.binie",
                productId
                );

            return this.GetRemoteData(
                url,
                urlParams
                );

        }

        public string PrintSubproductLabel(
            string subproductId,
            string storeId
            )
        {

            Dictionary<string, object> urlParams = new Dictionary<string, object>
            {
                { "store_id", storeId },
                { "base_64", "1" }
            };

            string url = string.Format(
                "tortador/sub_products/{0}/print_label.binie",
                subproductId
            );

            return this.GetRemoteData(
                url,
                urlParams
                );

        }

        /// <summary>
        /// Returns an empty dictionary rather than null when the body is null or empty, so callers
        /// such as Login can index it without a null check; a missing key still throws.
        /// </summary>
        public Dictionary<string, object> GetItem(
            string url,
            Dictionary<string, object> parameters
            )
        {

            string json = this.GetRemoteData(
                url,
                parameters
                );

            if (json == null || json == "")
            {
                return new Dictionary<string, object>();
            }

            Dictionary<string, object> item = JsonConvert.DeserializeObject<Dictionary<string, object>>(
                json
                );

            return item;

        }

        /// <summary>
        /// Null, not an empty dictionary, signals "no match", so the lookup methods built on this
        /// return null for unknown codes.
        /// </summary>
        public Dictionary<string, object> GetFirst(
            string url,
            Dictionary<string, object> parameters
            )
        {

            List<Dictionary<string, object>> list =
                this.GetSequence(
                    url,
                    parameters
                    );

            if (list.Count > 0)
            {
                return list[0];
            }

            return null;

        }

        /// <summary>
        /// An empty body gives an empty list; otherwise the body must be a JSON array of objects,
        /// or deserialization throws.
        /// </summary>
        public List<Dictionary<string, object>> GetSequence(
            string url,
            Dictionary<string, object> parameters
            )
        {

            string json = this.GetRemoteData(
                url,
                parameters
                );

            if (json == null || json == "")
            {
                return new List<Dictionary<string, object>>();
            }

            List<Dictionary<string, object>> list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(
                json
                );

            return list;

        }

        /// <summary>
        /// Unlike GetItem, an empty reply yields null here.
        /// </summary>
        public Dictionary<string, object> PostItem(
            string url,
            Dictionary<string, object> item
            )
        {

            string json = this.PostRemoteData(
                url,
                item
                );

            if (json == null || json == "")
            {
                return null;
            }

            Dictionary<string, object> result = JsonConvert.DeserializeObject<Dictionary<string, object>>(
                json
                );

            return result;

        }

        /// <summary>
        /// A fresh dictionary is needed because the GET branch of FetchRemoteData writes the
        /// session id into the parameters it receives.
        /// </summary>
        public string GetRemoteData(
            string url
            )
        {

            return this.GetRemoteData(
                url,
                new Dictionary<string, object>()
                );

        }

        public string GetRemoteData(
            string url,
            Dictionary<string, object> parameters
            )
        {

            string json = this.FetchRemoteData(
                url,
                parameters,
                "GET"
                );

            return json;

        }

        public string PostRemoteData(
            string url
            )
        {

            return this.PostRemoteData(
                url,
                new Dictionary<string, object>()
                );

        }

        public string PostRemoteData(
            string url,
            Dictionary<string, object> parameters
            )
        {

            string json = this.FetchRemoteData(
                url,
                parameters,
                "POST"
                );

            return json;

        }

        public string FetchRemoteData(
            string url,
            Dictionary<string, object> parameters,
            string method
            )
        {

            string result = this.FetchRemoteData(
                url,
                parameters,
                method,
                null,
                null
                );

            return result;
        }

        /// <summary>
        /// message and identifier are not sent to the server; they are only handed to the
        /// RemoteStart and RemoteFinish callbacks.
        /// </summary>
        public string FetchRemoteData(
            string url,
            Dictionary<string, object> parameters,
            string method,
            string message,
            string identifier
            )
        {

            // The session id is read from the sheet on every call, so a retry after re-login picks
            // up the id that HandleWebException has just stored.
            Excel.Worksheet configurationSheet = (Excel.Worksheet)this.application.Sheets["Configurações (pt.hive)"];

            string requestUrl = this.GetBusinessLogicUrl();
            
            string sessionId = Configuration.GetSessionId(configurationSheet);
            
            HttpWebRequest request = null;
            string urlWithParams = null;

            switch (method)
            {
                case "GET":

                    // This writes into the caller's dictionary. Using the indexer rather than Add
                    // means a retry with the same dictionary replaces the old session id instead
                    // of failing on a duplicate key.
                    parameters["session_id"] = sessionId;

                    string query = Util.EncodeQueryString(parameters);
                    urlWithParams = requestUrl + url + "?" + query;
                    request = (HttpWebRequest)WebRequest.Create(urlWithParams);
                    request.Method = method;

                    break;

                case "POST":

                    // For POST only the session id goes in the query string; the parameters become
                    // the JSON body below.
                    urlWithParams = requestUrl + url + "?session_id=" + sessionId;
                    request = (HttpWebRequest)WebRequest.Create(urlWithParams);
                    request.Method = method;
                    request.ContentType = "application/json;charset=utf-8";

                    string requestPayload = JsonConvert.SerializeObject(parameters);

                    UTF8Encoding encoding = new UTF8Encoding();
                    byte[] bytes = encoding.GetBytes(requestPayload);

                    // ContentLength is the UTF-8 byte count, not the string length, so non-ASCII
                    // characters in the payload are counted correctly.
                    request.ContentLength = bytes.Length;
                    Stream requestStream = request.GetRequestStream();
                    requestStream.Write(bytes, 0, bytes.Length);
                    requestStream.Close();

                    break;

                default:
                    // Only "GET" and "POST" (case-sensitive) are accepted; anything else throws
                    // before any callback runs.
                    throw new Exception(strings.InvalidMethod);

            }

            // A value of -1 means no timeout, so a slow server blocks the calling thread until it
            // answers.
            request.Timeout = -1;

            if (this.remoteStart != null)
            {
            	// On a retried call this fires again from the nested calls (the login and the
            	// repeated request), so the callbacks see nested start/finish pairs.
            	this.remoteStart(message, identifier);
            }

            try
            {
                
                //Get the response
                WebResponse response = request.GetResponse();
                Stream stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                string responseMessage = reader.ReadToEnd();
                reader.Close();
                stream.Close();
                response.Close();
                return responseMessage;

            }
            catch (WebException exception)
            {

                // Only errors carrying an HTTP response (such as 4xx or 5xx) are handled;
                // connection failures, name resolution errors and similar failures propagate
                // unchanged, and the outer finally still runs.
                if (exception.Status != WebExceptionStatus.ProtocolError)
                {
                    throw;
                }

                try
                {

                    //Treat first exceptions, for example, relog before try again in case of token expiration
                    this.HandleWebException(
                        exception
                        );

                    //Call for data again after exception be treated
                    return this.FetchRemoteData(url, parameters, method, message, identifier);

                }
                finally
                {
                    // Clearing the flag here, after the retry has returned or thrown, keeps it set
                    // for the whole retried request, so the next independent request may re-login
                    // again.
                    this.relogging = false;
                }

            }
            finally
            {

                //Call remote end in case of any exception
                if (this.remoteFinish != null)
                {
                	this.remoteFinish(message, identifier);
                }

                // Force garbage collection to avoid Excel hanging due to forgotten connections
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();

            }


        }

        /// <summary>
        /// Reads the error body, which must be a JSON object with an "exception" object holding
        /// "message", "exception_name" and a "traceback" array. It returns normally only when it
        /// has re-logged in; otherwise it throws.
        /// </summary>
        private void HandleWebException(
            WebException exception
            )
        {

            Excel.Worksheet configurationSheet = (Excel.Worksheet)application.Sheets["Configurações (pt.hive)"];

            //Get live response
            Stream stream = exception.Response.GetResponseStream();
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            string message = reader.ReadToEnd();
            reader.Close();
            stream.Close();
            exception.Response.Close();
            Dictionary<string, object> bodyMessage = JsonConvert.DeserializeObject<Dictionary<string, object>>(
                message
                );

            Newtonsoft.Json.Linq.JObject exceptionMessage = (Newtonsoft.Json.Linq.JObject)bodyMessage["exception"];
            string errorMessage = (string)exceptionMessage["message"];
            string exceptionName = (string)exceptionMessage["exception_name"];
            Newtonsoft.Json.Linq.JArray traceback = (Newtonsoft.Json.Linq.JArray)exceptionMessage["traceback"];

            // A session refusal during an earlier re-login falls through to the else branch, which
            // turns it into a thrown error instead of recursing.
            if (exceptionName == "ControllerValidationReasonFailed" && !this.relogging)
            {

                //Need relog
                //Once only: a login, or the call tried again, that is refused as well throws below
                this.relogging = true;

                Dictionary<string, object> loginMessage = this.Login();

                string sessionId = (string)loginMessage["session_id"];

                // Writing the id back to the sheet is what makes the retry in FetchRemoteData use
                // the new session.
                Configuration.SetSessionId(configurationSheet, sessionId);

            }
            else
            {

                string errorDetail;

                errorDetail = "Server threw " + exceptionName + ".\n" + errorMessage;

                // For example, a map of {"name": ["is required", "too short"]} adds the line
                // "name: is required,too short".
                if (exceptionName == "ModelValidationError")
                {
                    errorDetail += "\n";

                    Newtonsoft.Json.Linq.JObject validationErrors = (Newtonsoft.Json.Linq.JObject)bodyMessage["validation_errors_map"];

                    foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> item in validationErrors)
                    {
                        string field = item.Key;
                        Newtonsoft.Json.Linq.JArray messages = (Newtonsoft.Json.Linq.JArray)item.Value;

                        string[] messagesString = new string[messages.Count];
                        for (var i = 0; i < messages.Count; i++)
                        {
                            messagesString[i] = (string)messages[i];
                        }

                        errorDetail += field + ": " + string.Join(",", messagesString) + "\n";

                    }

                }

                var messageTraceback = new string[traceback.Count];
                for (var i = 0; i < traceback.Count; i++)
                {
                    messageTraceback[i] = (string)traceback[i];
                }

                // Traceback entries are concatenated with no separator between them.
                errorDetail += "\n\nTraceback:\n" + string.Join("", messageTraceback);
                
                this.lastErrorDataMap["exception"] = errorMessage;
                this.lastErrorDataMap["traceback"] = messageTraceback;

                throw new Exception(
                    errorDetail
                    );

            }

        }

        /// <summary>
        /// Null stays null; any other value becomes its ToString text with surrounding whitespace
        /// removed.
        /// </summary>
        private string ConvertToString(
            object value
            )
        {

            if (value == null)
            {
                return null;
            }

            return value.ToString().Trim();

        }

        private string GetBusinessLogicUrl()
        {

            Excel.Worksheet configurationSheet = (Excel.Worksheet)this.application.Sheets["Configurações (pt.hive)"];

            string prefix, host, port, path;

            prefix = Configuration.GetPrefix(configurationSheet);
            host = Configuration.GetHost(configurationSheet);
            port = Configuration.GetPort(configurationSheet);
            path = Configuration.GetPath(configurationSheet);

            string url;

            url = prefix + "://" + host + ":" + port + path;

            return url;

        }
        
        /// <summary>
        /// Invoked before each request is sent, with the message and identifier given to
        /// FetchRemoteData.
        /// </summary>
        public RemoteChange RemoteStart
        {
        	set
        	{
        		this.remoteStart = value;
        	}
        }
        
        /// <summary>
        /// Invoked in a finally block after each request, whether it succeeded, failed or was
        /// retried.
        /// </summary>
        public RemoteChange RemoteFinish
        {
        	set
        	{
        		this.remoteFinish = value;
        	}
        }
        
        public Dictionary<string, object> LastErrorDataMap
        {
        	set
        	{
        		this.lastErrorDataMap = value;
        	}
        }
	}

}
