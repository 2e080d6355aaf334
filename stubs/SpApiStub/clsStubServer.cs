// Stand-in server logic for Login with Amazon and the Selling Partner API (see Program.cs).
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SpApiStub
{
    public class clsStubServer
    {
        private const string Region = "us-west-2";
        private const string Service = "execute-api";

        private readonly string clientId = Environment.GetEnvironmentVariable("SPAPI_CLIENT_ID") ?? "";
        private readonly string clientSecret = Environment.GetEnvironmentVariable("SPAPI_CLIENT_SECRET") ?? "";
        private readonly string accessKey = Environment.GetEnvironmentVariable("SPAPI_ACCESS_KEY") ?? "";
        private readonly string secretKey = Environment.GetEnvironmentVariable("SPAPI_SECRET_KEY") ?? "";
        private readonly string refreshToken = Environment.GetEnvironmentVariable("SPAPI_REFRESH_TOKEN") ?? "";

        /// <summary>
        /// Issued tokens are kept for the life of the process and never expire in this stub, even
        /// though the token reply reports expires_in 3600; Login with Amazon access tokens stop
        /// working after the period they report.
        /// </summary>
        private readonly HashSet<string> issuedTokens = new HashSet<string>();
        private readonly List<JsonObject> catalog;
        private readonly JsonObject offers;

        public clsStubServer()
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "data");
            catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "catalog.json")))!.AsArray().Select(i => i!.AsObject()).ToList();
            offers = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "offers.json")))!.AsObject();
        }

        // Login with Amazon: trades the refresh token for a new access token
        public async Task<IResult> Token(HttpContext context)
        {
            IFormCollection form = await context.Request.ReadFormAsync();
            if (form["client_id"] != clientId || form["client_secret"] != clientSecret || String.IsNullOrWhiteSpace(clientId))
            {
                return Results.Json(new JsonObject { { "error", "invalid_client" }, { "error_description", "Client authentication failed" } }, statusCode: 400);
            }
            if (form["grant_type"] != "refresh_token" || form["refresh_token"] != refreshToken || String.IsNullOrWhiteSpace(refreshToken))
            {
                return Results.Json(new JsonObject { { "error", "invalid_grant" }, { "error_description", "The request has an invalid grant parameter : refresh_token" } }, statusCode: 400);
            }
            string token = "Atza|" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            lock (issuedTokens)
            {
                issuedTokens.Add(token);
            }
            return Results.Json(new JsonObject { { "access_token", token }, { "token_type", "bearer" }, { "expires_in", 3600 } });
        }

        // searchCatalogItems: by keywords or by identifiers, one page at a time
        public async Task<IResult> SearchCatalogItems(HttpContext context)
        {
            // The rate limit header is only reported. This stub never throttles, unlike the
            // Selling Partner API, which answers 429 once a caller exceeds its rate.
            context.Response.Headers["x-amzn-RateLimit-Limit"] = "2.0";
            (IResult? denied, byte[] _) = await Authorize(context.Request);
            if (denied != null)
            {
                return denied;
            }

            IQueryCollection query = context.Request.Query;
            string keywords = query["keywords"].ToString();
            string identifiers = query["identifiers"].ToString();
            string identifiersType = query["identifiersType"].ToString();
            List<JsonObject> matched;
            if (String.IsNullOrWhiteSpace(query["marketplaceIds"]))
            {
                return Error(400, "InvalidInput", "Missing required parameter: marketplaceIds");
            }
            if (!String.IsNullOrWhiteSpace(keywords))
            {
                string[] words = keywords.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                matched = catalog.Where(i => words.All(w =>
                    Text(i, "item_name", "itemName").Contains(w, StringComparison.OrdinalIgnoreCase) ||
                    Text(i, "brand", "brand").Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
            }
            else if (!String.IsNullOrWhiteSpace(identifiers) && !String.IsNullOrWhiteSpace(identifiersType))
            {
                HashSet<string> wanted = new HashSet<string>(identifiers.Split(',').Select(i => i.Trim()), StringComparer.OrdinalIgnoreCase);
                matched = catalog.Where(i => identifiersType.Equals("ASIN", StringComparison.OrdinalIgnoreCase)
                    ? wanted.Contains(i["asin"]!.GetValue<string>())
                    : (i["identifiers"]?.AsArray() ?? new JsonArray())
                        .SelectMany(m => m!["identifiers"]!.AsArray())
                        .Any(id => identifiersType.Equals(id!["identifierType"]!.GetValue<string>(), StringComparison.OrdinalIgnoreCase) &&
                            wanted.Contains(id["identifier"]!.GetValue<string>()))).ToList();
            }
            else
            {
                return Error(400, "InvalidInput", "Either keywords or identifiers with identifiersType is required");
            }

            string includedData = String.IsNullOrWhiteSpace(query["includedData"]) ? "summaries" : query["includedData"].ToString();
            int pageSize = Int32.TryParse(query["pageSize"], out int size) ? Math.Clamp(size, 1, 20) : 10;
            int offset = 0;
            if (!String.IsNullOrWhiteSpace(query["pageToken"]) && !Int32.TryParse(query["pageToken"], out offset))
            {
                return Error(400, "InvalidInput", "Invalid pageToken");
            }

            JsonArray items = new JsonArray();
            foreach (JsonObject item in matched.Skip(offset).Take(pageSize))
            {
                JsonObject answer = new JsonObject { { "asin", item["asin"]!.DeepClone() } };
                foreach (string section in includedData.Split(',').Select(s => s.Trim()).Where(s => item.ContainsKey(s)))
                {
                    answer[section] = item[section]!.DeepClone();
                }
                items.Add(answer);
            }
            JsonObject result = new JsonObject { { "numberOfResults", matched.Count } };
            if (offset + pageSize < matched.Count)
            {
                result["pagination"] = new JsonObject { { "nextToken", (offset + pageSize).ToString() } };
            }
            result["items"] = items;
            return Results.Json(result);
        }

        // getItemOffersBatch: one response for each requested ASIN and condition
        public async Task<IResult> GetItemOffersBatch(HttpContext context)
        {
            context.Response.Headers["x-amzn-RateLimit-Limit"] = "0.1";
            (IResult? denied, byte[] body) = await Authorize(context.Request);
            if (denied != null)
            {
                return denied;
            }

            JsonArray? requests = null;
            try { requests = JsonNode.Parse(body)?["requests"]?.AsArray(); }
            catch (Exception) { }
            if (requests == null)
            {
                return Error(400, "InvalidInput", "The body must hold a requests array");
            }

            JsonArray responses = new JsonArray();
            foreach (JsonNode? request in requests)
            {
                Match uri = Regex.Match(request?["uri"]?.ToString() ?? "", "^/products/pricing/v0/items/([^/]+)/offers$");
                string condition = request?["ItemCondition"]?.ToString() ?? "";
                string asin = uri.Groups[1].Value;
                if (!uri.Success || String.IsNullOrWhiteSpace(condition))
                {
                    responses.Add(Status(400, Errors("InvalidInput", "uri and ItemCondition are required")));
                    continue;
                }
                JsonObject? asinOffers = offers[asin]?.AsObject();
                if (asinOffers == null)
                {
                    responses.Add(Status(404, Errors("NotFound", $"No offers found for ASIN {asin}")));
                    continue;
                }

                List<(string condition, JsonNode offer)> all = asinOffers.SelectMany(c => c.Value!.AsArray().Select(o => (c.Key, o!))).ToList();
                JsonArray numberOfOffers = new JsonArray(all
                    .GroupBy(o => (o.condition, channel: o.offer["IsFulfilledByAmazon"]!.GetValue<bool>() ? "Amazon" : "Merchant"))
                    .Select(g => (JsonNode)new JsonObject { { "condition", g.Key.condition }, { "fulfillmentChannel", g.Key.channel }, { "OfferCount", g.Count() } })
                    .ToArray());
                JsonObject summary = new JsonObject { { "TotalOfferCount", all.Count }, { "NumberOfOffers", numberOfOffers } };
                JsonNode? listPrice = catalog.FirstOrDefault(i => i["asin"]!.ToString() == asin)?["attributes"]?["list_price"]?[0]?["value"];
                if (listPrice != null)
                {
                    // The currency is always JPY in this stub, whatever MarketplaceId the request
                    // names, whereas the Selling Partner API reports prices in the currency of the
                    // requested marketplace.
                    summary["ListPrice"] = new JsonObject { { "CurrencyCode", "JPY" }, { "Amount", listPrice.DeepClone() } };
                }
                JsonArray conditionOffers = new JsonArray(all
                    .Where(o => o.condition.Equals(condition, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(o => Amount(o.offer, "ListingPrice") + Amount(o.offer, "Shipping"))
                    .Select(o => o.offer.DeepClone()).ToArray());
                responses.Add(Status(200, new JsonObject
                {
                    { "payload", new JsonObject
                        {
                            { "ASIN", asin },
                            { "status", "Success" },
                            { "ItemCondition", condition },
                            { "marketplaceId", request?["MarketplaceId"]?.DeepClone() },
                            { "Summary", summary },
                            { "Offers", conditionOffers },
                        }
                    }
                }));
            }
            return Results.Json(new JsonObject { { "responses", responses } });
        }

        // checks the access token and recomputes the AWS Signature Version 4 from the request as received
        private async Task<(IResult?, byte[])> Authorize(HttpRequest request)
        {
            MemoryStream stream = new MemoryStream();
            await request.Body.CopyToAsync(stream);
            byte[] body = stream.ToArray();

            bool bIssued;
            lock (issuedTokens)
            {
                bIssued = issuedTokens.Contains(request.Headers["x-amz-access-token"].ToString());
            }
            if (!bIssued)
            {
                return (Error(403, "Unauthorized", "Access to requested resource is denied: the access token is missing or unknown"), body);
            }

            Match auth = Regex.Match(request.Headers.Authorization.ToString(),
                "^AWS4-HMAC-SHA256 Credential=([^/]+)/([0-9]{8})/([^/]+)/([^/]+)/aws4_request, SignedHeaders=([^,]+), Signature=([0-9a-f]+)$");
            if (!auth.Success)
            {
                return (Error(403, "InvalidSignature", "The Authorization header is not an AWS4-HMAC-SHA256 signature"), body);
            }
            if (auth.Groups[1].Value != accessKey || auth.Groups[3].Value != Region || auth.Groups[4].Value != Service)
            {
                return (Error(403, "Unauthorized", "The credential names another access key, region or service"), body);
            }

            string signedHeaders = auth.Groups[5].Value;
            string path = "/" + String.Join("/", request.Path.ToString().Trim('/').Split('/').Select(Uri.EscapeDataString));
            string query = String.Join("&", request.Query
                .SelectMany(q => q.Value.Select(v => (name: Uri.EscapeDataString(q.Key), value: Uri.EscapeDataString(v ?? ""))))
                .OrderBy(q => q.name, StringComparer.Ordinal).ThenBy(q => q.value, StringComparer.Ordinal)
                .Select(q => q.name + "=" + q.value));
            string headers = String.Concat(signedHeaders.Split(';').Select(h => h + ":" + request.Headers[h].ToString().Trim() + "\n"));
            string canonical = $"{request.Method}\n{path}\n{query}\n{headers}\n{signedHeaders}\n{Sha256Hex(body)}";
            string scope = $"{auth.Groups[2].Value}/{Region}/{Service}/aws4_request";
            // In this stub x-amz-date only feeds the string to sign and its age is never checked,
            // unlike AWS Signature Version 4 services, which reject a request whose time is too
            // far from the server clock.
            string toSign = $"AWS4-HMAC-SHA256\n{request.Headers["x-amz-date"]}\n{scope}\n{Sha256Hex(Encoding.UTF8.GetBytes(canonical))}";

            byte[] key = Encoding.UTF8.GetBytes("AWS4" + secretKey);
            foreach (string part in scope.Split('/'))
            {
                key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
            }
            string expected = Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(toSign))).ToLowerInvariant();
            if (expected != auth.Groups[6].Value)
            {
                return (Error(403, "InvalidSignature", "The request signature we calculated does not match the signature you provided"), body);
            }
            return (null, body);
        }

        // the item's attribute value, else the value its summary gives
        private static string Text(JsonObject item, string attribute, string summary)
        {
            return item["attributes"]?[attribute]?[0]?["value"]?.ToString() ?? item["summaries"]?[0]?[summary]?.ToString() ?? "";
        }

        private static decimal Amount(JsonNode offer, string name)
        {
            return offer[name]?["Amount"]?.GetValue<decimal>() ?? 0;
        }

        private static string Sha256Hex(byte[] data)
        {
            return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        }

        private static JsonObject Errors(string code, string message)
        {
            return new JsonObject { { "errors", new JsonArray(new JsonObject { { "code", code }, { "message", message } }) } };
        }

        private static JsonObject Status(int statusCode, JsonObject body)
        {
            return new JsonObject { { "status", new JsonObject { { "statusCode", statusCode } } }, { "body", body } };
        }

        private static IResult Error(int statusCode, string code, string message)
        {
            return Results.Json(Errors(code, message), statusCode: statusCode);
        }
    }
}
