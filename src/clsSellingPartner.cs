/*
 * Wraps the Selling Partner API for catalog searches and batch offer lookups, and turns the JSON
 * replies into AmazonCatalogItem and AmazonItemOffers lists. Each public lookup builds a
 * NameValueCollection of parameters and passes it to searchCatalogItems or getItemOffersBatch.
 * Those two wait on their own TimeLimiter and then call Request. Request exchanges the refresh
 * token for a fresh access token, stores it in access_token, then signs and sends the call,
 * retrying on HTTP 429. After every call, the rate-limit response header can replace that
 * operation's limiter and interval field, and these are shared by all later calls on the instance.
 */
using ComposableAsync;
using RateLimiter;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using common.spapi.signature;

namespace common.spapi
{
    /// <summary>
    /// Holds one seller's credentials and endpoints plus the two per-operation limiters. Throttling
    /// lives in instance fields, so two instances keep separate limiters and do not slow each other
    /// down; only calls made through the same instance are spaced against one another.
    /// </summary>
    internal class clsSellingPartner
    {
        /// <summary>
        /// Marketplace sent as marketplaceIds on catalog searches when the caller's collection has
        /// none, and written as MarketplaceId into every request inside a batch offer body.
        /// </summary>
        public string MarketplaceId { get; set; } = "A1VC38T7YXB528";
        /// <summary>
        /// Region handed to the signer in Request. SigV4 signatures are scoped to a region, so this
        /// value has to agree with the region served by SPAPIEndpoint, or the service rejects the
        /// signature.
        /// </summary>
        public string AWSRegion { get; set; } = "us-west-2";
        /// <summary>
        /// Base address used only by getAccessToken, which appends /auth/o2/token to it for the
        /// refresh-token exchange.
        /// </summary>
        public string LWAEndpoint { get; set; } = "https://api.amazon.com";
        /// <summary>
        /// Base address for every signed call built in Request; its host name is also passed to the
        /// signer, so host and signature stay tied to this value.
        /// </summary>
        public string SPAPIEndpoint { get; set; } = "https://sellingpartnerapi-fe.amazon.com";
        /// <summary>
        /// client_id and client_secret travel with the refresh token in each token exchange;
        /// outside this class they can only be set through the constructor.
        /// </summary>
        public string client_id { get; protected set; } = "";
        public string client_secret { get; protected set; } = "";
        /// <summary>
        /// Key pair copied into AWSAuthenticationCredentials each time Request signs a call.
        /// </summary>
        public string AccessKey { get; protected set; } = "";
        public string SecretKey { get; protected set; } = "";
        /// <summary>
        /// Long-lived token that getAccessToken trades for a short-lived access token; it is sent
        /// again on every Request, since no access token is reused between calls.
        /// </summary>
        public string refresh_token { get; protected set; } = "";
        /// <summary>
        /// Most recent access token. A successful getAccessToken overwrites it and Request sends it
        /// in the x-amz-access-token header; a failed exchange leaves the previous value in place,
        /// but Request does not send anything in that case.
        /// </summary>
        public string access_token { get; protected set; } = "";

        /// <summary>
        /// Permits one catalog search per interval. It is awaited before each search and rebuilt
        /// whenever the rate-limit header gives a different interval, so the object itself changes
        /// over the instance's life.
        /// </summary>
        private TimeLimiter rlSearchCatalogItems;
        /// <summary>
        /// Same role as rlSearchCatalogItems, for the batch offers call; it is rebuilt by
        /// getItemOffersBatch when the header changes.
        /// </summary>
        private TimeLimiter rlItemOfferBatch;
        /// <summary>
        /// Interval in seconds behind rlSearchCatalogItems. Each header-derived value is compared
        /// with it, and the limiter is rebuilt only when the two differ.
        /// </summary>
        private double tsSearchCatalogItemsValue = 1;
        /// <summary>
        /// Interval in seconds behind rlItemOfferBatch. It starts at 15, so until a response header
        /// says otherwise, batch calls are at least 15 seconds apart.
        /// </summary>
        private double tsItemOfferBatchValue = 15;

        /// <summary>
        /// Stores the five credentials and builds both limiters from their starting intervals. The
        /// first call through each limiter passes at once; later calls wait for the interval.
        /// </summary>
        public clsSellingPartner(string _clientid, string _clientsecret, string _accesskey, string _secretkey, string _refreshtoken)
        {
            client_id = _clientid;
            client_secret = _clientsecret;
            AccessKey = _accesskey;
            SecretKey = _secretkey;
            refresh_token = _refreshtoken;
            // One permit per 1-second window for searches, and one per 15 seconds for batches,
            // until headers retune them.
            rlSearchCatalogItems = TimeLimiter.GetFromMaxCountByInterval(1, TimeSpan.FromSeconds(tsSearchCatalogItemsValue));
            rlItemOfferBatch = TimeLimiter.GetFromMaxCountByInterval(1, TimeSpan.FromSeconds(tsItemOfferBatchValue));
        }

        /// <summary>
        /// Trades refresh_token for an access token with a form-encoded POST to the token endpoint.
        /// It returns a tuple of success, HTTP status, raw body and response headers. Success needs
        /// both a successful response and a JSON body whose access_token is a string; that string
        /// is then stored in the access_token field. Request calls this before every signed call
        /// and copies the status and body of a failed exchange into its own result.
        /// </summary>
        public async Task<(bool, int, string, List<Parameter>)> getAccessToken()
        {
            bool bSuccess = false;
            int iStatusCode = 0;
            string sResponse = "";
            List<Parameter> lstHeaders = new List<Parameter> { };

            var options = new RestClientOptions(LWAEndpoint);
            var client = new RestClient(options);

            var request = new RestRequest("/auth/o2/token", Method.Post);
            // GetOrPost parameters on a POST are sent by RestSharp as form fields in the body,
            // which is how the four grant values reach the endpoint.
            request.AddParameter("grant_type", "refresh_token", ParameterType.GetOrPost);
            request.AddParameter("refresh_token", refresh_token, ParameterType.GetOrPost);
            request.AddParameter("client_id", client_id, ParameterType.GetOrPost);
            request.AddParameter("client_secret", client_secret, ParameterType.GetOrPost);
            var response = await client.ExecuteAsync(request);

			// The content check runs before parsing because JsonDocument.Parse rejects empty text.
			// A body that is not valid JSON is swallowed by the empty catch, leaves document null
			// and keeps bSuccess false.
			if (response.IsSuccessful && !String.IsNullOrWhiteSpace(response.Content))
			{
				JsonDocument? document = null;
				try { document = JsonDocument.Parse(response.Content); }
				catch { }
				if (document != null)
				{
					JsonElement root = document.RootElement;
					// The out variable named access_token hides the field of the same name, which
					// is why the assignment below needs this.access_token to reach the field.
					if (root.TryGetProperty("access_token", out JsonElement access_token))
					{
						// A missing, null or non-string access_token counts as failure even on
						// HTTP 200, and the stored token is left unchanged.
						if (access_token.ValueKind == JsonValueKind.String)
						{
							this.access_token = access_token.GetString();
							bSuccess = true;
						}
					}
				}
			}

            // Status, body and headers are filled whether or not a token was found, so a failed
            // exchange still reports the endpoint's own status and error body. Any exception while
            // copying them is caught, and the defaults set above (status 0, empty body, empty
            // header list) are returned.
            try
            {
                iStatusCode = (int)response.StatusCode;
                sResponse = response.Content;
                lstHeaders = new List<Parameter>(response.Headers);
            }
            catch { }

            return (bSuccess, iStatusCode, sResponse, lstHeaders);
        }

        /// <summary>
        /// Probes credentials and connectivity with a fixed keyword search limited to one result,
        /// and reports only the success flag and HTTP status; the body and headers are dropped. The
        /// probe goes through searchCatalogItems, so it waits on the catalog limiter and can retune
        /// it like any other search.
        /// </summary>
        public async Task<(bool, int)> Check()
        {
            NameValueCollection _params = new NameValueCollection
            {
                {"keywords","amazon"},
                {"includedData","summaries"},
                {"pageSize","1"}
            };
            (bool, int, string, List<Parameter>) result = await searchCatalogItems(_params);

            return (result.Item1, result.Item2);
        }

        /// <summary>
        /// Searches by keyword and returns every result page, parsed, through
        /// CallSearchCatalogItems. _pagesize sets the page size of each request, not a cap on the
        /// total, because the paging loop follows each nextToken until none is returned.
        /// _includeddata is passed unchanged and decides which sections the parser can fill; for
        /// example, without salesRanks the classifications can only come from the summary fallback.
        /// </summary>
        public async Task<(bool, int, List<AmazonCatalogItem>)> SearchFromKeyword(string _keywords, int _pagesize = 20, string _includeddata = "attributes,dimensions,identifiers,images,productTypes,relationships,salesRanks,summaries")
        {
            NameValueCollection _params = new NameValueCollection
            {
                {"keywords",_keywords},
                {"includedData",_includeddata},
                {"pageSize",_pagesize.ToString()}
            };
            return await CallSearchCatalogItems(_params);
        }

		/// <summary>
		/// Single-ASIN form that wraps the ASIN in a one-element list and delegates to the list
		/// overload.
		/// </summary>
		public async Task<(bool, int, List<AmazonCatalogItem>)> GetCatalogItemFromASIN(string _asin, int _pagesize = 20, string _includeddata = "attributes,dimensions,identifiers,images,productTypes,relationships,salesRanks,summaries")
            => await GetCatalogItemFromASIN(new List<string> { _asin }, _pagesize, _includeddata);

		/// <summary>
		/// Looks up several ASINs in one search by joining them with commas into one identifiers
		/// value, so ["B01", "B02"] becomes "B01,B02". An empty list gives an empty identifiers
		/// value, and the request is still sent. Paging and parsing are the same as in the keyword
		/// search.
		/// </summary>
		public async Task<(bool, int, List<AmazonCatalogItem>)> GetCatalogItemFromASIN(List<string> _asins, int _pagesize = 20, string _includeddata = "attributes,dimensions,identifiers,images,productTypes,relationships,salesRanks,summaries")
        {
            string sIdentifiers = String.Join(",", _asins);
            NameValueCollection _params = new NameValueCollection
            {
                {"identifiers",sIdentifiers },
                {"identifiersType","ASIN" },
                {"includedData",_includeddata},
                {"pageSize",_pagesize.ToString()}
            };
            return await CallSearchCatalogItems(_params);
        }

		/// <summary>
		/// Single-code form that wraps the JAN code in a one-element list and delegates to the list
		/// overload.
		/// </summary>
		public async Task<(bool, int, List<AmazonCatalogItem>)> GetCatalogItemFromJAN(string _janCode, int _pagesize = 20, string _includeddata = "attributes,dimensions,identifiers,images,productTypes,relationships,salesRanks,summaries")
			=> await GetCatalogItemFromJAN(new List<string> { _janCode }, _pagesize, _includeddata);

		/// <summary>
		/// Same as the ASIN list overload but with identifiersType JAN; all codes are joined with
		/// commas and sent together in one paged search.
		/// </summary>
		public async Task<(bool, int, List<AmazonCatalogItem>)> GetCatalogItemFromJAN(List<string> _janCodes, int _pagesize = 20, string _includeddata = "attributes,dimensions,identifiers,images,productTypes,relationships,salesRanks,summaries")
        {
            string sIdentifiers = String.Join(",", _janCodes);
            NameValueCollection _params = new NameValueCollection
            {
                {"identifiers",sIdentifiers},
                {"identifiersType","JAN"},
                {"includedData",_includeddata},
                {"pageSize",_pagesize.ToString()}
            };
            return await CallSearchCatalogItems(_params);
        }

        /// <summary>
        /// Calls searchCatalogItems repeatedly, passing each nextToken back as pageToken, and keeps
        /// the raw JSON of every successful page. Only after paging ends does it parse those pages
        /// into AmazonCatalogItem objects. The flag and status describe the last request made. So
        /// if page 1 succeeds and page 2 fails, the result is false with page 2's status, yet still
        /// carries page 1's items. _param is changed in place: marketplaceIds and pageToken end up
        /// in the caller's collection.
        /// </summary>
        private async Task<(bool, int, List<AmazonCatalogItem>)> CallSearchCatalogItems(NameValueCollection _param)
        {
            List<AmazonCatalogItem> lstCatalogItem = new List<AmazonCatalogItem> { };
            List<string> jsons = new List<string> { };
            string sNextToken = "";
            bool bSuccess = false;
            int iStatusCode = 0;
            do
            {
                // Reset at the top of each pass, so both a failed call and a page without
                // nextToken leave it empty and end the loop.
                sNextToken = "";
                (bool, int, string, List<Parameter>) result = await searchCatalogItems(_param);
                if (result.Item1)
                {
                    // Pages are buffered as text and parsed twice: here, only to find the token,
                    // and again after the loop, to read items.
                    jsons.Add(result.Item3);
                    JsonDocument? document = null;
                    try { document = JsonDocument.Parse(result.Item3); }
                    catch { }
                    if (document != null)
                    {
                        JsonElement root = document.RootElement;
                        if (root.TryGetProperty("pagination", out JsonElement pagination) &&
                            pagination.TryGetProperty("nextToken", out JsonElement nextToken))
                        {
                            if (nextToken.ValueKind == JsonValueKind.String)
                            {
                                sNextToken = nextToken.GetString();
                            }
                        }
                    }
                    // pageToken is removed before it is added again because
                    // NameValueCollection.Add on an existing key keeps both values, and the
                    // indexer would then return them joined with a comma.
                    if (!String.IsNullOrWhiteSpace(sNextToken))
                    {
                        if (_param.AllKeys.Contains("pageToken")) { _param.Remove("pageToken"); }
                        _param.Add("pageToken", sNextToken);
                    }

                    bSuccess = true;
                    iStatusCode = result.Item2;
                }
                else
                {
                    // A failed page leaves sNextToken empty, so paging stops at the first failure
                    // instead of retrying it.
                    bSuccess = false;
                    iStatusCode = result.Item2;
                }
            } while (!String.IsNullOrWhiteSpace(sNextToken));
            // Parsing runs even when the last request failed, so items from pages fetched before
            // the failure are still returned.
            if (jsons.Count > 0)
            {
                foreach (string json in jsons)
                {
                    JsonDocument? document = null;
                    try { document = JsonDocument.Parse(json); }
                    catch { }
                    if (document != null)
                    {
                        JsonElement root = document.RootElement;
                        // A page whose items is missing, not an array or empty adds nothing, and
                        // parsing moves on to the next buffered page.
                        if (root.TryGetProperty("items", out JsonElement items) &&
                            items.ValueKind == JsonValueKind.Array && items.GetArrayLength() > 0)
                        {
                            foreach (JsonElement item in items.EnumerateArray())
                            {
                                // Items without an asin are skipped entirely. The whole item
                                // element is kept as JSON, and the ASIN is upper-cased, so
                                // "b01abc" is stored as "B01ABC".
                                if (item.TryGetProperty("asin", out JsonElement asin))
                                {
                                    AmazonCatalogItem catalogItem = new AmazonCatalogItem
                                    {
                                        JSON = item.ToString(),
                                        ASIN = asin.GetString().ToUpper()
                                    };
                                    // Attribute values arrive as arrays of objects. Single-valued
                                    // fields read only element 0, while bullet_point,
                                    // included_components and
                                    // externally_assigned_product_identifier read every element.
                                    if (item.TryGetProperty("attributes", out JsonElement attributes))
                                    {
                                        // Weight is converted to kilograms: 500 grams becomes 500
                                        // / 1000 = 0.5, and 2 pounds becomes 2 × 0.45 = 0.90. A
                                        // missing unit or value skips the field, and a unit
                                        // outside these three leaves item_weight as it was.
                                        if (attributes.TryGetProperty("item_weight", out JsonElement item_weight) &&
                                        item_weight.ValueKind == JsonValueKind.Array && item_weight.GetArrayLength() > 0)
                                        {
                                            JsonElement weight = item_weight[0];
                                            if (weight.TryGetProperty("unit", out JsonElement weightUnit))
                                            {
                                                if (weight.TryGetProperty("value", out JsonElement weightValue))
                                                {
                                                    // The unit is lower-cased before the switch, so
                                                    // "Kilograms" and "kilograms" both take the first
                                                    // case.
                                                    switch (weightUnit.GetString().ToLower())
                                                    {
                                                        case "kilograms":
                                                            catalogItem.item_weight = weightValue.GetDecimal();
                                                            break;
                                                        case "grams":
                                                            catalogItem.item_weight = weightValue.GetDecimal() / 1000;
                                                            break;
                                                        case "pounds":
                                                            catalogItem.item_weight = weightValue.GetDecimal() * 0.45M;
                                                            break;
                                                    }
                                                }
                                            }
                                        }

                                        // Package weight uses the same kilogram conversion as
                                        // item_weight, and the result goes to package_weight.
                                        if (attributes.TryGetProperty("item_package_weight", out JsonElement item_package_weight) &&
                                        item_package_weight.ValueKind == JsonValueKind.Array && item_package_weight.GetArrayLength() > 0)
                                        {
                                            JsonElement weight = item_package_weight[0];
                                            if (weight.TryGetProperty("unit", out JsonElement weightUnit))
                                            {
                                                if (weight.TryGetProperty("value", out JsonElement weightValue))
                                                {
                                                    switch (weightUnit.GetString().ToLower())
                                                    {
                                                        case "kilograms":
                                                            catalogItem.package_weight = weightValue.GetDecimal();
                                                            break;
                                                        case "grams":
                                                            catalogItem.package_weight = weightValue.GetDecimal() / 1000;
                                                            break;
                                                        case "pounds":
                                                            catalogItem.package_weight = weightValue.GetDecimal() * 0.45M;
                                                            break;
                                                    }
                                                }
                                            }
                                        }

                                        // Item dimensions are converted to centimetres: 85
                                        // millimeters becomes 85 / 10 = 8.5, and 12 inches becomes
                                        // 12 × 2.54 = 30.48. Length, width and height are each
                                        // checked on their own, so a missing axis does not block
                                        // the other two.
                                        if (attributes.TryGetProperty("item_dimensions", out JsonElement item_dimensions) &&
                                        item_dimensions.ValueKind == JsonValueKind.Array && item_dimensions.GetArrayLength() > 0)
                                        {
                                            JsonElement dimensions = item_dimensions[0];
                                            if (dimensions.TryGetProperty("length", out JsonElement dimensionsLength) &&
                                            dimensionsLength.TryGetProperty("unit", out JsonElement dimensionsLengthUnit) &&
                                            dimensionsLength.TryGetProperty("value", out JsonElement dimensionsLengthValue))
                                            {
                                                // As with weights, an unrecognised unit falls
                                                // through the switch and leaves item_length
                                                // unchanged.
                                                switch (dimensionsLengthUnit.GetString().ToLower())
                                                {
                                                    case "centimeters":
                                                        catalogItem.item_length = dimensionsLengthValue.GetDecimal();
                                                        break;
                                                    case "millimeters":
                                                        catalogItem.item_length = dimensionsLengthValue.GetDecimal() / 10;
                                                        break;
                                                    case "inches":
                                                        catalogItem.item_length = dimensionsLengthValue.GetDecimal() * 2.54M;
                                                        break;
                                                }
                                            }

                                            if (dimensions.TryGetProperty("width", out JsonElement dimensionsWidth) &&
                                            dimensionsWidth.TryGetProperty("unit", out JsonElement dimensionsWidthUnit) &&
                                            dimensionsWidth.TryGetProperty("value", out JsonElement dimensionsWidthValue))
                                            {
                                                switch (dimensionsWidthUnit.GetString().ToLower())
                                                {
                                                    case "centimeters":
                                                        catalogItem.item_width = dimensionsWidthValue.GetDecimal();
                                                        break;
                                                    case "millimeters":
                                                        catalogItem.item_width = dimensionsWidthValue.GetDecimal() / 10;
                                                        break;
                                                    case "inches":
                                                        catalogItem.item_width = dimensionsWidthValue.GetDecimal() * 2.54M;
                                                        break;
                                                }
                                            }

                                            if (dimensions.TryGetProperty("height", out JsonElement dimensionsHeight) &&
                                            dimensionsHeight.TryGetProperty("unit", out JsonElement dimensionsHeightUnit) &&
                                            dimensionsHeight.TryGetProperty("value", out JsonElement dimensionsHeightValue))
                                            {
                                                switch (dimensionsHeightUnit.GetString().ToLower())
                                                {
                                                    case "centimeters":
                                                        catalogItem.item_height = dimensionsHeightValue.GetDecimal();
                                                        break;
                                                    case "millimeters":
                                                        catalogItem.item_height = dimensionsHeightValue.GetDecimal() / 10;
                                                        break;
                                                    case "inches":
                                                        catalogItem.item_height = dimensionsHeightValue.GetDecimal() * 2.54M;
                                                        break;
                                                }
                                            }
                                        }

                                        // Package dimensions go through the same centimetre
                                        // conversion into package_length, package_width and
                                        // package_height.
                                        if (attributes.TryGetProperty("item_package_dimensions", out JsonElement item_package_dimensions) &&
                                        item_package_dimensions.ValueKind == JsonValueKind.Array && item_package_dimensions.GetArrayLength() > 0)
                                        {
                                            JsonElement dimensions = item_package_dimensions[0];
                                            if (dimensions.TryGetProperty("length", out JsonElement dimensionsLength) &&
                                            dimensionsLength.TryGetProperty("unit", out JsonElement dimensionsLengthUnit) &&
                                            dimensionsLength.TryGetProperty("value", out JsonElement dimensionsLengthValue))
                                            {
                                                switch (dimensionsLengthUnit.GetString().ToLower())
                                                {
                                                    case "centimeters":
                                                        catalogItem.package_length = dimensionsLengthValue.GetDecimal();
                                                        break;
                                                    case "millimeters":
                                                        catalogItem.package_length = dimensionsLengthValue.GetDecimal() / 10;
                                                        break;
                                                    case "inches":
                                                        catalogItem.package_length = dimensionsLengthValue.GetDecimal() * 2.54M;
                                                        break;
                                                }
                                            }

                                            if (dimensions.TryGetProperty("width", out JsonElement dimensionsWidth) &&
                                            dimensionsWidth.TryGetProperty("unit", out JsonElement dimensionsWidthUnit) &&
                                            dimensionsWidth.TryGetProperty("value", out JsonElement dimensionsWidthValue))
                                            {
                                                switch (dimensionsWidthUnit.GetString().ToLower())
                                                {
                                                    case "centimeters":
                                                        catalogItem.package_width = dimensionsWidthValue.GetDecimal();
                                                        break;
                                                    case "millimeters":
                                                        catalogItem.package_width = dimensionsWidthValue.GetDecimal() / 10;
                                                        break;
                                                    case "inches":
                                                        catalogItem.package_width = dimensionsWidthValue.GetDecimal() * 2.54M;
                                                        break;
                                                }
                                            }

                                            if (dimensions.TryGetProperty("height", out JsonElement dimensionsHeight) &&
                                            dimensionsHeight.TryGetProperty("unit", out JsonElement dimensionsHeightUnit) &&
                                            dimensionsHeight.TryGetProperty("value", out JsonElement dimensionsHeightValue))
                                            {
                                                switch (dimensionsHeightUnit.GetString().ToLower())
                                                {
                                                    case "centimeters":
                                                        catalogItem.package_height = dimensionsHeightValue.GetDecimal();
                                                        break;
                                                    case "millimeters":
                                                        catalogItem.package_height = dimensionsHeightValue.GetDecimal() / 10;
                                                        break;
                                                    case "inches":
                                                        catalogItem.package_height = dimensionsHeightValue.GetDecimal() * 2.54M;
                                                        break;
                                                }
                                            }
                                        }

                                        // Only the first product_description entry is read; any
                                        // later entries in the array are not used.
                                        if (attributes.TryGetProperty("product_description", out JsonElement product_description) &&
                                        product_description.ValueKind == JsonValueKind.Array && product_description.GetArrayLength() > 0)
                                        {
                                            JsonElement description = product_description[0];
                                            if (description.TryGetProperty("value", out JsonElement descriptionValue))
                                            {
                                                catalogItem.product_description = descriptionValue.GetString();
                                            }
                                        }

                                        // Every bullet_point entry that has a value is appended in
                                        // array order; entries without a value are skipped without
                                        // breaking the loop.
                                        if (attributes.TryGetProperty("bullet_point", out JsonElement bullet_point) &&
                                        bullet_point.ValueKind == JsonValueKind.Array && bullet_point.GetArrayLength() > 0)
                                        {
                                            foreach (JsonElement bullet in bullet_point.EnumerateArray())
                                            {
                                                if (bullet.TryGetProperty("value", out JsonElement bulletValue))
                                                {
                                                    catalogItem.bullet_point.Add(bulletValue.GetString());
                                                }
                                            }
                                        }

                                        // Identifiers from the attributes are stored with their
                                        // type upper-cased. The identifiers section further down
                                        // appends to the same list, so both sources end up merged.
                                        if (attributes.TryGetProperty("externally_assigned_product_identifier", out JsonElement externally_assigned_product_identifier))
                                        {
                                            if (externally_assigned_product_identifier.ValueKind == JsonValueKind.Array && externally_assigned_product_identifier.GetArrayLength() > 0)
                                            {
                                                foreach (JsonElement identifier in externally_assigned_product_identifier.EnumerateArray())
                                                {
                                                    if (identifier.TryGetProperty("type", out JsonElement identifierType) &&
                                                    identifier.TryGetProperty("value", out JsonElement identifierValue))
                                                    {
                                                        catalogItem.Identifiers.Add(new AmazonIdentifier(identifierType.GetString().ToUpper(), identifierValue.GetString()));
                                                    }
                                                }
                                            }
                                            // Duplicates are removed with the key type + value,
                                            // keeping the first of each group. For example, two
                                            // "EAN" entries with code 4901234567894 collapse to
                                            // one. GroupBy yields groups in order of first
                                            // appearance, so the surviving order matches the
                                            // input.
                                            if (catalogItem.Identifiers.Count > 1)
                                            {
                                                catalogItem.Identifiers = new List<AmazonIdentifier>(catalogItem.Identifiers.GroupBy(i => i.type + i.value).Select(i => i.First()));
                                            }
                                        }

                                        // Every included_components entry with a value is
                                        // appended, in array order.
                                        if (attributes.TryGetProperty("included_components", out JsonElement included_components) &&
                                        included_components.ValueKind == JsonValueKind.Array && included_components.GetArrayLength() > 0)
                                        {
                                            foreach (JsonElement component in included_components.EnumerateArray())
                                            {
                                                if (component.TryGetProperty("value", out JsonElement componentValue))
                                                {
                                                    catalogItem.included_components.Add(componentValue.GetString());
                                                }
                                            }
                                        }

                                        // Only the numeric value of the first list_price entry is
                                        // stored; no other property of that entry is read.
                                        if (attributes.TryGetProperty("list_price", out JsonElement list_price) &&
                                        list_price.ValueKind == JsonValueKind.Array && list_price.GetArrayLength() > 0)
                                        {
                                            JsonElement price = list_price[0];
                                            if (price.TryGetProperty("value", out JsonElement listPriceValue))
                                            {
                                                catalogItem.list_price = listPriceValue.GetDecimal();
                                            }
                                        }

                                        if (attributes.TryGetProperty("model_name", out JsonElement model_name) &&
                                        model_name.ValueKind == JsonValueKind.Array && model_name.GetArrayLength() > 0)
                                        {
                                            JsonElement model = model_name[0];
                                            if (model.TryGetProperty("value", out JsonElement modelNameValue))
                                            {
                                                catalogItem.model_name = modelNameValue.GetString();
                                            }
                                        }

                                        // Read as Int32. The summary's packageQuantity fills this
                                        // later only while it is still 0.
                                        if (attributes.TryGetProperty("item_package_quantity", out JsonElement item_package_quantity) &&
                                        item_package_quantity.ValueKind == JsonValueKind.Array && item_package_quantity.GetArrayLength() > 0)
                                        {
                                            JsonElement quantity = item_package_quantity[0];
                                            if (quantity.TryGetProperty("value", out JsonElement quantityValue))
                                            {
                                                catalogItem.item_package_quantity = quantityValue.GetInt32();
                                            }
                                        }

                                        // brand, part_number, color, manufacturer, model_number,
                                        // item_name, size and style each take the value of their
                                        // first entry. Any left blank here can be filled from the
                                        // summary further down.
                                        if (attributes.TryGetProperty("brand", out JsonElement brand) &&
                                        brand.ValueKind == JsonValueKind.Array && brand.GetArrayLength() > 0)
                                        {
                                            JsonElement b = brand[0];
                                            if (b.TryGetProperty("value", out JsonElement brandValue))
                                            {
                                                catalogItem.brand = brandValue.GetString();
                                            }
                                        }

                                        if (attributes.TryGetProperty("part_number", out JsonElement part_number) &&
                                        part_number.ValueKind == JsonValueKind.Array && part_number.GetArrayLength() > 0)
                                        {
                                            JsonElement p = part_number[0];
                                            if (p.TryGetProperty("value", out JsonElement partNumberValue))
                                            {
                                                catalogItem.part_number = partNumberValue.GetString();
                                            }
                                        }

                                        if (attributes.TryGetProperty("color", out JsonElement color) &&
                                        color.ValueKind == JsonValueKind.Array && color.GetArrayLength() > 0)
                                        {
                                            JsonElement c = color[0];
                                            if (c.TryGetProperty("value", out JsonElement colorValue))
                                            {
                                                catalogItem.color = colorValue.GetString();
                                            }
                                        }

                                        if (attributes.TryGetProperty("manufacturer", out JsonElement manufacturer) &&
                                        manufacturer.ValueKind == JsonValueKind.Array && manufacturer.GetArrayLength() > 0)
                                        {
                                            JsonElement m = manufacturer[0];
                                            if (m.TryGetProperty("value", out JsonElement manufacturerValue))
                                            {
                                                catalogItem.manufacturer = manufacturerValue.GetString();
                                            }
                                        }

                                        if (attributes.TryGetProperty("model_number", out JsonElement model_number) &&
                                        model_number.ValueKind == JsonValueKind.Array && model_number.GetArrayLength() > 0)
                                        {
                                            JsonElement m = model_number[0];
                                            if (m.TryGetProperty("value", out JsonElement modelNumberValue))
                                            {
                                                catalogItem.model_number = modelNumberValue.GetString();
                                            }
                                        }

                                        if (attributes.TryGetProperty("item_name", out JsonElement item_name) &&
                                        item_name.ValueKind == JsonValueKind.Array && item_name.GetArrayLength() > 0)
                                        {
                                            JsonElement i = item_name[0];
                                            if (i.TryGetProperty("value", out JsonElement itemNameValue))
                                            {
                                                catalogItem.item_name = itemNameValue.GetString();
                                            }
                                        }

                                        if (attributes.TryGetProperty("size", out JsonElement size) &&
                                        size.ValueKind == JsonValueKind.Array && size.GetArrayLength() > 0)
                                        {
                                            JsonElement s = size[0];
                                            if (s.TryGetProperty("value", out JsonElement sizeValue))
                                            {
                                                catalogItem.size = sizeValue.GetString();
                                            }
                                        }

                                        if (attributes.TryGetProperty("style", out JsonElement style) &&
                                        style.ValueKind == JsonValueKind.Array && style.GetArrayLength() > 0)
                                        {
                                            JsonElement s = style[0];
                                            if (s.TryGetProperty("value", out JsonElement styleValue))
                                            {
                                                catalogItem.style = styleValue.GetString();
                                            }
                                        }
                                    }
                                    // Builds browseClassification from the sales ranks.
                                    // Display-group ranks are inserted at the front and
                                    // classification ranks are appended. A title without a rank is
                                    // stored with rank 0, and an entry without a title is skipped.
                                    if (item.TryGetProperty("salesRanks", out JsonElement salesRanks) &&
                                    salesRanks.ValueKind == JsonValueKind.Array && salesRanks.GetArrayLength() > 0)
                                    {
                                        foreach (JsonElement salesRank in salesRanks.EnumerateArray())
                                        {
                                            if (salesRank.TryGetProperty("displayGroupRanks", out JsonElement displayGroupRanks) &&
                                            displayGroupRanks.ValueKind == JsonValueKind.Array && displayGroupRanks.GetArrayLength() > 0)
                                            {
                                                foreach (JsonElement displayGroupRank in displayGroupRanks.EnumerateArray())
                                                {
                                                    if (displayGroupRank.TryGetProperty("title", out JsonElement title))
                                                    {
                                                        if (displayGroupRank.TryGetProperty("rank", out JsonElement rank))
                                                        {
                                                            // Inserting at index 0 reverses the display-group
                                                            // order and puts those ranks ahead of classification
                                                            // ranks. With two salesRanks entries, the first
                                                            // holding display A and classification C and the
                                                            // second holding display B and classification D, the
                                                            // list ends as B, A, C, D.
                                                            catalogItem.browseClassification.Insert(0, new AmazonBrowseClassification
                                                            {
                                                                title = title.GetString(),
                                                                rank = rank.GetInt32()
                                                            });
                                                        }
                                                        else
                                                        {
                                                            catalogItem.browseClassification.Insert(0, new AmazonBrowseClassification
                                                            {
                                                                title = title.GetString(),
                                                                rank = 0
                                                            });
                                                        }
                                                    }
                                                }
                                            }
                                            // Classification ranks keep their order and go after
                                            // the display-group ranks added so far, as in the
                                            // trace above.
                                            if (salesRank.TryGetProperty("classificationRanks", out JsonElement classificationRanks) &&
                                            classificationRanks.ValueKind == JsonValueKind.Array && classificationRanks.GetArrayLength() > 0)
                                            {
                                                foreach (JsonElement classificationRank in classificationRanks.EnumerateArray())
                                                {
                                                    if (classificationRank.TryGetProperty("title", out JsonElement title))
                                                    {
                                                        if (classificationRank.TryGetProperty("rank", out JsonElement rank))
                                                        {
                                                            catalogItem.browseClassification.Add(new AmazonBrowseClassification
                                                            {
                                                                title = title.GetString(),
                                                                rank = rank.GetInt32()
                                                            });
                                                        }
                                                        else
                                                        {
                                                            catalogItem.browseClassification.Add(new AmazonBrowseClassification
                                                            {
                                                                title = title.GetString(),
                                                                rank = 0
                                                            });
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Walks every group in identifiers and its inner identifiers
                                    // array, adding identifierType (upper-cased) and identifier to
                                    // the list the attributes step may already have filled.
                                    if (item.TryGetProperty("identifiers", out JsonElement identifiers))
                                    {
                                        if (identifiers.ValueKind == JsonValueKind.Array && identifiers.GetArrayLength() > 0)
                                        {
                                            foreach (JsonElement identifier in identifiers.EnumerateArray())
                                            {
                                                if (identifier.TryGetProperty("identifiers", out JsonElement Identifiers) &&
                                                Identifiers.ValueKind == JsonValueKind.Array && Identifiers.GetArrayLength() > 0)
                                                {
                                                    foreach (JsonElement id in Identifiers.EnumerateArray())
                                                    {
                                                        if (id.TryGetProperty("identifierType", out JsonElement type) &&
                                                        id.TryGetProperty("identifier", out JsonElement _identifier))
                                                        {
                                                            catalogItem.Identifiers.Add(new AmazonIdentifier(type.GetString().ToUpper(), _identifier.GetString()));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Deduplication runs again because this section can repeat
                                        // values already taken from the attributes. It runs only
                                        // when an identifiers property is present; otherwise the
                                        // earlier pass stands.
                                        if (catalogItem.Identifiers.Count > 1)
                                        {
                                            catalogItem.Identifiers = new List<AmazonIdentifier>(catalogItem.Identifiers.GroupBy(i => i.type + i.value).Select(i => i.First()));
                                        }
                                    }
                                    // Collects every image of every group, then reduces them to
                                    // one per variant.
                                    if (item.TryGetProperty("images", out JsonElement images))
                                    {
                                        if (images.ValueKind == JsonValueKind.Array && images.GetArrayLength() > 0)
                                        {
                                            foreach (JsonElement image in images.EnumerateArray())
                                            {
                                                if (image.TryGetProperty("images", out JsonElement Images) &&
                                                Images.ValueKind == JsonValueKind.Array && Images.GetArrayLength() > 0)
                                                {
                                                    foreach (JsonElement img in Images.EnumerateArray())
                                                    {
                                                        // An image needs both variant and link to be kept.
                                                        // height and width are optional and stay at their
                                                        // defaults when absent, which ranks such an image
                                                        // lower in the size sort.
                                                        AmazonImage? _img = null;
                                                        if (img.TryGetProperty("variant", out JsonElement variant) &&
                                                        img.TryGetProperty("link", out JsonElement link))
                                                        {
                                                            _img = new AmazonImage(variant.GetString(), link.GetString());
                                                        }
                                                        if (_img != null)
                                                        {
                                                            if (img.TryGetProperty("height", out JsonElement height))
                                                            {
                                                                _img.height = height.GetInt32();
                                                            }
                                                            if (img.TryGetProperty("width", out JsonElement width))
                                                            {
                                                                _img.width = width.GetInt32();
                                                            }
                                                            catalogItem.images.Add(_img);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Images are ordered by height + width, largest first,
                                        // then grouped by variant with the first of each group
                                        // kept, so each variant keeps its largest image. A MAIN at
                                        // 1000×1000 and a MAIN at 75×75 leave only the 1000×1000
                                        // one. The final list follows the order of each variant's
                                        // largest size.
                                        if (catalogItem.images.Count > 1)
                                        {
                                            catalogItem.images = new List<AmazonImage>(catalogItem.images.OrderByDescending(i => i.height + i.width));
                                            catalogItem.images = new List<AmazonImage>(catalogItem.images.GroupBy(i => i.variant).Select(i => i.First()));
                                        }
                                    }
                                    // Only the first relationships entry and its first inner
                                    // relationship are read, so parents, children and theme
                                    // attributes come from that one relationship.
                                    if (item.TryGetProperty("relationships", out JsonElement relationships) &&
                                    relationships.ValueKind == JsonValueKind.Array && relationships.GetArrayLength() > 0)
                                    {
                                        JsonElement relationship = relationships[0];
                                        if (relationship.TryGetProperty("relationships", out JsonElement rels) &&
                                        rels.ValueKind == JsonValueKind.Array && rels.GetArrayLength() > 0)
                                        {
                                            JsonElement rel = rels[0];
                                            if (rel.TryGetProperty("parentAsins", out JsonElement parentAsins) &&
                                            parentAsins.ValueKind == JsonValueKind.Array && parentAsins.GetArrayLength() > 0)
                                            {
                                                foreach (JsonElement parentAsin in parentAsins.EnumerateArray())
                                                {
                                                    catalogItem.relationships.parentAsins.Add(parentAsin.GetString());
                                                }
                                            }
                                            if (rel.TryGetProperty("childAsins", out JsonElement childAsins) &&
                                            childAsins.ValueKind == JsonValueKind.Array && childAsins.GetArrayLength() > 0)
                                            {
                                                foreach (JsonElement childAsin in childAsins.EnumerateArray())
                                                {
                                                    catalogItem.relationships.childAsins.Add(childAsin.GetString());
                                                }
                                            }
                                            // Theme attribute names are copied as strings, in
                                            // order, when variationTheme has a non-empty
                                            // attributes array.
                                            if (rel.TryGetProperty("variationTheme", out JsonElement variationTheme) &&
                                            variationTheme.TryGetProperty("attributes", out JsonElement themeAttributes) &&
                                            themeAttributes.ValueKind == JsonValueKind.Array && themeAttributes.GetArrayLength() > 0)
                                            {
                                                foreach (JsonElement attribute in themeAttributes.EnumerateArray())
                                                {
                                                    catalogItem.relationships.attributes.Add(attribute.GetString());
                                                }
                                            }
                                        }
                                    }
                                    // Reads the first summary. adultProduct and releaseDate are
                                    // always taken from it when present. The other fields only
                                    // fill values the attributes left blank, so attribute data
                                    // takes precedence over summary data.
                                    if (item.TryGetProperty("summaries", out JsonElement summaries) &&
                                    summaries.ValueKind == JsonValueKind.Array && summaries.GetArrayLength() > 0)
                                    {
                                        JsonElement summary = summaries[0];
                                        if (summary.TryGetProperty("adultProduct", out JsonElement adultProduct))
                                        {
                                            catalogItem.adultProduct = adultProduct.GetBoolean();
                                        }

                                        if (summary.TryGetProperty("releaseDate", out JsonElement releaseDate))
                                        {
                                            // GetDateTime reads the value as ISO 8601 text into a
                                            // DateTime.
                                            catalogItem.releaseDate = releaseDate.GetDateTime();
                                        }

                                        // IsNullOrWhiteSpace treats a value of only spaces as
                                        // blank, so such a value is also replaced from the
                                        // summary.
                                        if (String.IsNullOrWhiteSpace(catalogItem.item_name))
                                        {
                                            if (summary.TryGetProperty("itemName", out JsonElement itemName))
                                            {
                                                catalogItem.item_name = itemName.GetString();
                                            }
                                        }
                                        if (String.IsNullOrWhiteSpace(catalogItem.brand))
                                        {
                                            if (summary.TryGetProperty("brand", out JsonElement brand))
                                            {
                                                catalogItem.brand = brand.GetString();
                                            }
                                        }
                                        if (String.IsNullOrWhiteSpace(catalogItem.part_number))
                                        {
                                            if (summary.TryGetProperty("partNumber", out JsonElement partNumber))
                                            {
                                                catalogItem.part_number = partNumber.GetString();
                                            }
                                        }
                                        if (String.IsNullOrWhiteSpace(catalogItem.model_number))
                                        {
                                            if (summary.TryGetProperty("modelNumber", out JsonElement modelNumber))
                                            {
                                                catalogItem.model_number = modelNumber.GetString();
                                            }
                                        }
                                        if (String.IsNullOrWhiteSpace(catalogItem.manufacturer))
                                        {
                                            if (summary.TryGetProperty("manufacturer", out JsonElement manufacturer))
                                            {
                                                catalogItem.manufacturer = manufacturer.GetString();
                                            }
                                        }
                                        if (String.IsNullOrWhiteSpace(catalogItem.color))
                                        {
                                            if (summary.TryGetProperty("color", out JsonElement color))
                                            {
                                                catalogItem.color = color.GetString();
                                            }
                                        }
                                        if (String.IsNullOrWhiteSpace(catalogItem.size))
                                        {
                                            if (summary.TryGetProperty("size", out JsonElement size))
                                            {
                                                catalogItem.size = size.GetString();
                                            }
                                        }
                                        if (String.IsNullOrWhiteSpace(catalogItem.style))
                                        {
                                            if (summary.TryGetProperty("style", out JsonElement style))
                                            {
                                                catalogItem.style = style.GetString();
                                            }
                                        }
                                        // A quantity of 0 counts as unset, so the summary's
                                        // packageQuantity is used whenever the attributes gave 0
                                        // or nothing.
                                        if (catalogItem.item_package_quantity == 0)
                                        {
                                            if (summary.TryGetProperty("packageQuantity", out JsonElement packageQuantity))
                                            {
                                                catalogItem.item_package_quantity = packageQuantity.GetInt32();
                                            }
                                        }

                                        // The summary's browseClassification is used only when the
                                        // sales ranks produced nothing; its displayName is stored
                                        // with rank 0.
                                        if (catalogItem.browseClassification.Count == 0)
                                        {
                                            if (summary.TryGetProperty("browseClassification", out JsonElement browseClassification) &&
                                            browseClassification.TryGetProperty("displayName", out JsonElement displayName))
                                            {
                                                catalogItem.browseClassification.Add(new AmazonBrowseClassification
                                                {
                                                    title = displayName.GetString(),
                                                    rank = 0
                                                });
                                            }
                                        }
                                    }

                                    // Items are added once per appearance, so an ASIN returned on
                                    // two pages appears twice in the list.
                                    lstCatalogItem.Add(catalogItem);
                                }
                            }
                        }
                    }
                }
            }

            // The flag and status come from the last page request, and the list may hold items
            // even when the flag is false.
            return (bSuccess, iStatusCode, lstCatalogItem);
        }

        /// <summary>
        /// Single-ASIN form that wraps the ASIN in a one-element list and delegates to the batch
        /// overload.
        /// </summary>
        public async Task<(bool, int, List<AmazonItemOffers>)> GetItemOfferFromASIN(string _asin, string _itemcondition = "New")
            => await GetItemOfferFromASIN(new List<string> { _asin }, _itemcondition);

		/// <summary>
		/// Builds one batch body with a GET request for each ASIN's offers, using MarketplaceId and
		/// _itemcondition. The body is serialised and sent under the key json, which Request
		/// recognises and sends as a raw JSON POST body. For two ASINs the body is
		/// {"requests":[{...},{...}]}, each element holding uri, method, MarketplaceId and
		/// ItemCondition. All ASINs go out in one call; nothing here splits a long list.
		/// </summary>
		public async Task<(bool, int, List<AmazonItemOffers>)> GetItemOfferFromASIN(List<string> _asins, string _itemcondition = "New")
        {
            JsonArray requests = new JsonArray { };
            foreach(string _asin in _asins)
            {
                requests.Add(new JsonObject{
                    {"uri",$"/products/pricing/v0/items/{_asin}/offers"},
                    {"method","GET"},
                    {"MarketplaceId",MarketplaceId},
                    {"ItemCondition",_itemcondition },
                });
            }
            string json = JsonSerializer.Serialize(new JsonObject
            {
                {"requests",requests},
            });
            // The key name json is what makes Request send the text as the request body instead of
            // as a form field.
            NameValueCollection _param = new NameValueCollection
            {
                {"json",json}
            };
            return await CallGetItemOffersBatch(_param);
        }

        /// <summary>
        /// Sends one batch call, with no paging, and turns each response whose body.payload has an
        /// ASIN into an AmazonItemOffers. Responses without that path are skipped without changing
        /// the flag, which reflects only the outer HTTP result.
        /// </summary>
        private async Task<(bool, int, List<AmazonItemOffers>)> CallGetItemOffersBatch(NameValueCollection _param)
        {
            List<AmazonItemOffers> lstItemOfferGroup = new List<AmazonItemOffers> { };
            bool bSuccess = false;
            int iStatusCode = 0;
            (bool, int, string, List<Parameter>) result = await getItemOffersBatch(_param);
            if (result.Item1)
            {
                JsonDocument? document = null;
                // A body that fails to parse is swallowed here. The method then returns true with
                // an empty list, because bSuccess follows the HTTP result and not the parse.
                try { document = JsonDocument.Parse(result.Item3); }
                catch { }
                if (document != null)
                {
                    JsonElement root = document.RootElement;
                    if (root.TryGetProperty("responses", out JsonElement responses) &&
                    responses.ValueKind == JsonValueKind.Array && responses.GetArrayLength() > 0)
                    {
                        foreach (JsonElement response in responses.EnumerateArray())
                        {
                            if (response.TryGetProperty("body", out JsonElement body) &&
                                body.TryGetProperty("payload", out JsonElement payload) &&
                                payload.TryGetProperty("ASIN", out JsonElement _asin))
                            {
                                AmazonItemOffers itemOffer = new AmazonItemOffers
                                {
                                    JSON = payload.ToString(),
                                    ASIN = _asin.GetString().ToUpper()
                                };
                                if (payload.TryGetProperty("ItemCondition", out JsonElement ItemCondition))
                                {
                                    itemOffer.ItemCondition = ItemCondition.GetString();
                                }
                                if (payload.TryGetProperty("Summary", out JsonElement Summary))
                                {
                                    // Adds up OfferCount over the NumberOfOffers entries whose
                                    // condition matches ItemCondition, ignoring case. With
                                    // ItemCondition "New" and entries new 2, new 3 and used 4, the
                                    // sum is 5. When the payload has no ItemCondition, nothing is
                                    // counted.
                                    if (!String.IsNullOrWhiteSpace(itemOffer.ItemCondition) && 
                                    Summary.TryGetProperty("NumberOfOffers", out JsonElement NumberOfOffers) &&
                                    NumberOfOffers.ValueKind == JsonValueKind.Array && NumberOfOffers.GetArrayLength() > 0)
                                    {
                                        foreach (JsonElement noo in NumberOfOffers.EnumerateArray())
                                        {
                                            if (noo.TryGetProperty("condition", out JsonElement condition) &&
                                            noo.TryGetProperty("OfferCount", out JsonElement OfferCount))
                                            {
                                                if (itemOffer.ItemCondition.ToUpper() == condition.GetString().ToUpper())
                                                {
                                                    itemOffer.OfferCount += OfferCount.GetInt32();
                                                }
                                            }
                                        }
                                    }
                                    // Only Summary.ListPrice.Amount is kept; other fields of
                                    // ListPrice are not read.
                                    if (Summary.TryGetProperty("ListPrice", out JsonElement ListPrice) &&
                                    ListPrice.TryGetProperty("Amount", out JsonElement Amount))
                                    {
                                        itemOffer.ListPrice = Amount.GetDecimal();
                                    }
                                }
                                if (payload.TryGetProperty("Offers", out JsonElement Offers) &&
                                Offers.ValueKind == JsonValueKind.Array && Offers.GetArrayLength() > 0)
                                {
                                    foreach (JsonElement offer in Offers.EnumerateArray())
                                    {
                                        // An offer without a SellerId is skipped. Every other
                                        // field below is optional and is set only when present.
                                        if (offer.TryGetProperty("SellerId", out JsonElement SellerId))
                                        {
                                            AmazonItemOffer _offer = new AmazonItemOffer(SellerId.GetString());
                                            // For both ListingPrice and Shipping, only Amount is
                                            // read into the offer.
                                            if (offer.TryGetProperty("ListingPrice", out JsonElement ListingPrice) &&
                                            ListingPrice.TryGetProperty("Amount", out JsonElement listingAmount))
                                            {
                                                _offer.ListingPrice = listingAmount.GetDecimal();
                                            }
                                            if (offer.TryGetProperty("Shipping", out JsonElement Shipping) &&
                                            Shipping.TryGetProperty("Amount", out JsonElement shippingAmount))
                                            {
                                                _offer.Shipping = shippingAmount.GetDecimal();
                                            }
                                            if (offer.TryGetProperty("Points", out JsonElement Points) &&
                                            Points.TryGetProperty("PointsNumber", out JsonElement PointsNumber))
                                            {
                                                _offer.PointsNumber = PointsNumber.GetDecimal();
                                            }
                                            // Each ShippingTime field is read on its own, so a
                                            // partial ShippingTime still fills whatever it holds.
                                            if (offer.TryGetProperty("ShippingTime", out JsonElement ShippingTime))
                                            {
                                                if (ShippingTime.TryGetProperty("maximumHours", out JsonElement maximumHours))
                                                {
                                                    _offer.ShippingTime.maximumHours = maximumHours.GetInt32();
                                                }
                                                if (ShippingTime.TryGetProperty("minimumHours", out JsonElement minimumHours))
                                                {
                                                    _offer.ShippingTime.minimumHours = minimumHours.GetInt32();
                                                }
                                                if (ShippingTime.TryGetProperty("availableDate", out JsonElement availableDate))
                                                {
                                                    _offer.ShippingTime.availableDate = availableDate.GetDateTime();
                                                }
                                                if (ShippingTime.TryGetProperty("availabilityType", out JsonElement availabilityType))
                                                {
                                                    _offer.ShippingTime.availabilityType = availabilityType.GetString();
                                                }
                                            }
                                            if (offer.TryGetProperty("ShipsFrom", out JsonElement ShipsFrom) &&
                                            ShipsFrom.TryGetProperty("Country", out JsonElement Country))
                                            {
                                                _offer.ShipsFrom = Country.GetString();
                                            }
                                            if (offer.TryGetProperty("SubCondition", out JsonElement SubCondition))
                                            {
                                                _offer.SubCondition = SubCondition.GetString();
                                            }
                                            if (offer.TryGetProperty("ConditionNotes", out JsonElement ConditionNotes))
                                            {
                                                _offer.ConditionNotes = ConditionNotes.GetString();
                                            }
                                            if (offer.TryGetProperty("PrimeInformation", out JsonElement PrimeInformation) &&
                                            PrimeInformation.TryGetProperty("IsPrime", out JsonElement IsPrime))
                                            {
                                                _offer.IsPrime = IsPrime.GetBoolean();
                                            }
                                            if (offer.TryGetProperty("IsFulfilledByAmazon", out JsonElement IsFulfilledByAmazon))
                                            {
                                                _offer.IsFulfilledByAmazon = IsFulfilledByAmazon.GetBoolean();
                                            }
                                            // FeedbackCount and SellerPositiveFeedbackRating are
                                            // read separately from SellerFeedbackRating; either
                                            // may be absent.
                                            if (offer.TryGetProperty("SellerFeedbackRating", out JsonElement SellerFeedbackRating))
                                            {
                                                if (SellerFeedbackRating.TryGetProperty("FeedbackCount", out JsonElement FeedbackCount))
                                                {
                                                    _offer.FeedbackCount = FeedbackCount.GetInt32();
                                                }
                                                if (SellerFeedbackRating.TryGetProperty("SellerPositiveFeedbackRating", out JsonElement SellerPositiveFeedbackRating))
                                                {
                                                    _offer.SellerPositiveFeedbackRating = SellerPositiveFeedbackRating.GetDecimal();
                                                }
                                            }

                                            itemOffer.Offers.Add(_offer);
                                        }
                                    }
                                }

                                lstItemOfferGroup.Add(itemOffer);
                            }
                        }
                    }
                }
                // Success and status are set from the batch call itself, whatever the parse found.
                bSuccess = true;
                iStatusCode = result.Item2;
            }
            else
            {
                bSuccess = false;
                iStatusCode = result.Item2;
            }

            return (bSuccess, iStatusCode, lstItemOfferGroup);
        }

        /// <summary>
        /// Waits for a permit from rlItemOfferBatch, posts the body to the batch offers path
        /// through Request, then retunes the limiter from the x-amzn-RateLimit-Limit header. It
        /// returns Request's tuple unchanged.
        /// </summary>
        public async Task<(bool, int, string, List<Parameter>)> getItemOffersBatch(NameValueCollection _params)
        {
            // Awaiting the TimeLimiter through ComposableAsync holds this call until the limiter's
            // one-per-interval slot is free.
            await rlItemOfferBatch;
            (bool, int, string, List<Parameter>) result = await Request("/batches/products/pricing/v0/itemOffers", _params, Method.Post);
            if (result.Item4 != null && result.Item4.Count > 0)
            {
                // The header name is compared exactly, including case, and only the first match is
                // used.
                Parameter? param = result.Item4.Where(h => h.Name == "x-amzn-RateLimit-Limit").FirstOrDefault();
                if (param != null)
                {
                    // The new interval is 1.5 divided by the header's value, which is 1.5 times
                    // the spacing the header's per-second rate implies. A limit of 0.5 gives 3
                    // seconds, and a limit of 10 gives 0.15 seconds. The header text is converted
                    // by clsCommon.StringToDouble, with 1 as its second argument.
                    double newvalue = 1.5 / clsCommon.StringToDouble(param.Value.ToString(), 1);
                    // The limiter is rebuilt only when the interval changes. A new TimeLimiter has
                    // no record of the call just made, so this method waits one full new interval
                    // before returning, which keeps the gap between this call and the next.
                    if (newvalue != tsItemOfferBatchValue)
                    {
                        rlItemOfferBatch = TimeLimiter.GetFromMaxCountByInterval(1, TimeSpan.FromSeconds(newvalue));
                        await Task.Delay((int)(newvalue * 1000));
                    }
                    // Stored even when unchanged, so the field always holds the last interval
                    // derived from a header.
                    tsItemOfferBatchValue = newvalue;
                }
            }
            return result;
        }

        /// <summary>
        /// Gets a fresh access token, builds the request, signs it with SigV4 and sends it,
        /// retrying on HTTP 429. It returns success, status, body and headers. When the token
        /// exchange fails, nothing is sent, and the token endpoint's status and body are returned
        /// instead.
        /// </summary>
        protected async Task<(bool, int, string, List<Parameter>)> Request(string _path, NameValueCollection _params, Method _method = Method.Post)
        {
            bool bSuccess = false;
            int iStatusCode = 0;
            string sResponse = "";
            List<Parameter> lstHeaders = new List<Parameter> { };

            (bool, int, string, List<Parameter>) access = await getAccessToken();
            // Every call goes through getAccessToken first, so each signed request carries a token
            // issued just before it.
            if (access.Item1)
            {
                var options = new RestClientOptions(SPAPIEndpoint);
                var client = new RestClient(options);

                var request = new RestRequest(_path, _method);
                // access_token was just set by getAccessToken above, which is why this header
                // always carries the newly fetched token.
                request.AddHeader("x-amz-access-token", access_token);

                // On GET, every parameter goes into the query string. On other methods, a json key
                // becomes the raw body and the remaining keys are added as ordinary parameters.
                foreach (string key in _params.AllKeys)
                {
                    if(_method == Method.Get)
                    {
                        request.AddParameter(key, _params[key], ParameterType.QueryString);
                    }
                    else
                    {
                        // The json key is matched case-insensitively, so "JSON" and "json" both
                        // select the raw body path.
                        if (key.ToUpper() == "JSON")
                        {
                            request.RequestFormat = DataFormat.Json;
                            request.AddParameter("application/json", _params[key], ParameterType.RequestBody);
                        }
                        else
                        {
                            // These use RestSharp's default parameter type, which on a POST is
                            // sent as form data.
                            request.AddParameter(key, _params[key]);
                        }
                    }
                }
                // Credentials are rebuilt from the instance fields on each call, so changes to
                // AccessKey, SecretKey or AWSRegion apply to the next request.
                AWSAuthenticationCredentials credentials = new AWSAuthenticationCredentials
                {
                    AccessKeyId = AccessKey,
                    SecretKey = SecretKey,
                    Region = AWSRegion,
                };

                AWSSigV4Signer signer = new AWSSigV4Signer(credentials);
                // Signing comes after every parameter and header is attached, because a SigV4
                // signature covers the query string, headers and payload. Anything added after
                // this line would no longer match the signature.
                request = signer.Sign(request, client.Options.BaseUrl.Host);

                RestResponse response = null;
                // At most three attempts. Only HTTP 429 triggers a retry, with a one-second pause
                // after it, and the same signed request is sent again. The last response, whether
                // 429 or not, is the one reported.
                for (int iRetry = 0; iRetry < 3; iRetry++)
                {
                    response = await client.ExecuteAsync(request);
                    if (response.StatusCode != HttpStatusCode.TooManyRequests) { break; }
                    await Task.Delay(1000);
                }

                if (response != null)
                {
                    // bSuccess follows RestSharp's IsSuccessful, so a non-2xx status or a
                    // transport failure gives false.
                    bSuccess = response.IsSuccessful;
                    iStatusCode = (int)response.StatusCode;
                    sResponse = response.Content;
                    try { lstHeaders = new List<Parameter>(response.Headers); }
                    catch { }
                }
            }
            else
            {
                // A failed token exchange passes its own status and body through, with an empty
                // header list, so no rate-limit retuning happens after it.
                bSuccess = false;
                iStatusCode = access.Item2;
                sResponse = access.Item3;
                lstHeaders = new List<Parameter> { };
            }

            return (bSuccess, iStatusCode, sResponse, lstHeaders);
        }

        /// <summary>
        /// Adds MarketplaceId as marketplaceIds unless the key is already there, which changes the
        /// caller's collection. It then waits on rlSearchCatalogItems, sends a signed GET and
        /// retunes the limiter from the rate-limit header, the same way getItemOffersBatch does.
        /// </summary>
        public async Task<(bool, int, string, List<Parameter>)> searchCatalogItems(NameValueCollection _params)
		{
			// Because the key is checked before it is added, later pages of the same search reuse
			// the marketplaceIds added on the first page instead of adding a second one.
			if (!_params.AllKeys.Contains("marketplaceIds")) { _params.Add("marketplaceIds", MarketplaceId); }

			await rlSearchCatalogItems;
			var result = await Request("/catalog/2022-04-01/items", _params, Method.Get);
			if (result.Item4 != null && result.Item4.Count > 0)
            {
                Parameter? param = result.Item4.Where(h => h.Name == "x-amzn-RateLimit-Limit").FirstOrDefault();
                if (param != null)
                {
                    // Example: the starting interval is 1 second; a header value of 2 gives 1.5 /
                    // 2 = 0.75 seconds, which differs from 1, so the limiter is rebuilt and this
                    // call waits 750 milliseconds before returning.
                    double newvalue = 1.5 / clsCommon.StringToDouble(param.Value.ToString(), 1);
                    if (newvalue != tsSearchCatalogItemsValue)
                    {
                        rlSearchCatalogItems = TimeLimiter.GetFromMaxCountByInterval(1, TimeSpan.FromSeconds(newvalue));
                        await Task.Delay((int)(newvalue * 1000));
                    }
                    tsSearchCatalogItemsValue = newvalue;
                }
            }

            return result;
        }
    }
}
