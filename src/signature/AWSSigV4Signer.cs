/*
 * Signs RestSharp requests with AWS Signature Version 4 for the execute-api service, using one
 * access key, secret and region. Sign builds a canonical request from the method, the encoded
 * path, the sorted query parameters, every header parameter and a hash of the body. It hashes that
 * into a string to sign and signs it with a key derived by chaining HMACs over date, region,
 * service and aws4_request. Only parameters present when Sign runs are covered, so signing must be
 * the last change made to a request.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace common.spapi.signature
{
    public class AWSAuthenticationCredentials
    {
        public string AccessKeyId { get; set; } = "";
        public string SecretKey { get; set; } = "";
        public string Region { get; set; } = "";
    }

    public class AWSSigV4Signer
    {
        private const string Algorithm = "AWS4-HMAC-SHA256";
        private const string Service = "execute-api";

        private readonly AWSAuthenticationCredentials credentials;

        public AWSSigV4Signer(AWSAuthenticationCredentials _credentials)
        {
            credentials = _credentials;
        }

        // AWS Signature Version 4: adds x-amz-date, host and Authorization to the request
        public RestRequest Sign(RestRequest request, string host)
        {
            // One timestamp feeds both x-amz-date and the scope date, so the two cannot disagree
            // when a call runs across midnight UTC.
            DateTime now = DateTime.UtcNow;
            string amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            string dateStamp = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string scope = $"{dateStamp}/{credentials.Region}/{Service}/aws4_request";

            // These headers are added before the header parameters are gathered, so both are among
            // the signed headers.
            request.AddOrUpdateHeader("x-amz-date", amzDate);
            request.AddOrUpdateHeader("host", host);

            // Slashes at both ends are trimmed and each segment is percent-encoded, so a resource
            // of catalog/items/ becomes /catalog/items.
            string path = "/" + String.Join("/", request.Resource.Trim('/').Split('/').Select(Uri.EscapeDataString));
            // Names and values are encoded first and then sorted in ordinal order, so b=2 and a=1
            // sign as a=1&b=2, and a repeated name is ordered by its value.
            string query = String.Join("&", request.Parameters
                .Where(p => p.Type == ParameterType.QueryString)
                .Select(p => (name: Uri.EscapeDataString(p.Name ?? ""), value: Uri.EscapeDataString(p.Value?.ToString() ?? "")))
                .OrderBy(p => p.name, StringComparer.Ordinal).ThenBy(p => p.value, StringComparer.Ordinal)
                .Select(p => $"{p.name}={p.value}"));
            SortedDictionary<string, string> headers = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (Parameter header in request.Parameters.Where(p => p.Type == ParameterType.HttpHeader))
            {
                // Names are trimmed and lowercased, so two header parameters that differ only in
                // case collapse into one, and the later value wins.
                headers[(header.Name ?? "").Trim().ToLowerInvariant()] = (header.Value?.ToString() ?? "").Trim();
            }
            string signedHeaders = String.Join(";", headers.Keys);
            Parameter? body = request.Parameters.FirstOrDefault(p => p.Type == ParameterType.RequestBody);

            string canonicalRequest = String.Join("\n",
                request.Method.ToString().ToUpperInvariant(),
                path,
                query,
                String.Concat(headers.Select(h => $"{h.Key}:{h.Value}\n")),
                signedHeaders,
                Hex(SHA256.HashData(Encoding.UTF8.GetBytes(body?.Value?.ToString() ?? ""))));
            string stringToSign = String.Join("\n",
                Algorithm,
                amzDate,
                scope,
                Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest))));

            byte[] key = Encoding.UTF8.GetBytes("AWS4" + credentials.SecretKey);
            foreach (string part in new[] { dateStamp, credentials.Region, Service, "aws4_request" })
            {
                key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
            }
            string signature = Hex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(stringToSign)));

            request.AddOrUpdateHeader("Authorization", $"{Algorithm} Credential={credentials.AccessKeyId}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");
            return request;
        }

        private static string Hex(byte[] _bytes)
        {
            return Convert.ToHexString(_bytes).ToLowerInvariant();
        }
    }
}
