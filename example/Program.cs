/*
 * Builds a clsSellingPartner from SPAPI_* environment variables, optionally overrides its login
 * and API endpoints, then runs the one call named by the first command-line argument, using the
 * remaining arguments as its input. Each call returns a tuple of a success flag, a status code
 * and, except for check, a list, which PrintItems or PrintOffers writes to standard output. A
 * known command with enough values returns exit code 0 whatever the call reports. Anything else
 * prints usage to standard error and returns 2.
 */
using common.spapi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Example
{
    internal class Program
    {
        private static async Task<int> Main(string[] args)
        {
            clsSellingPartner sp = new clsSellingPartner(
                Setting("SPAPI_CLIENT_ID"), Setting("SPAPI_CLIENT_SECRET"),
                Setting("SPAPI_ACCESS_KEY"), Setting("SPAPI_SECRET_KEY"), Setting("SPAPI_REFRESH_TOKEN"));
            // A blank or unset variable leaves the endpoint that clsSellingPartner already holds;
            // Setting turns an unset variable into an empty string, so this one check covers both
            // cases.
            if (!String.IsNullOrWhiteSpace(Setting("SPAPI_LWA_ENDPOINT")))
            {
                sp.LWAEndpoint = Setting("SPAPI_LWA_ENDPOINT");
            }
            if (!String.IsNullOrWhiteSpace(Setting("SPAPI_ENDPOINT")))
            {
                sp.SPAPIEndpoint = Setting("SPAPI_ENDPOINT");
            }

            // With no arguments the command is empty, which reaches the default branch and the
            // usage message.
            string command = args.Length > 0 ? args[0] : "";
            List<string> values = args.Skip(1).ToList();
            bool bSuccess;
            int iStatusCode;
            switch (command)
            {
                case "check":
                    (bSuccess, iStatusCode) = await sp.Check();
                    Console.WriteLine($"success: {bSuccess}, status: {iStatusCode}");
                    break;
                // The when guards send a command with too few values to the default branch, so a
                // bare keyword prints usage and exits with 2. The words are rejoined with spaces,
                // so "keyword red mug" searches for "red mug".
                case "keyword" when values.Count > 0:
                    PrintItems(await sp.SearchFromKeyword(String.Join(" ", values)));
                    break;
                case "asin" when values.Count > 0:
                    PrintItems(await sp.GetCatalogItemFromASIN(values));
                    break;
                case "jan" when values.Count > 0:
                    PrintItems(await sp.GetCatalogItemFromJAN(values));
                    break;
                // The first value is the item condition and the rest are ASINs, so "offers New A1
                // A2" asks for A1 and A2 in condition New; at least one ASIN is required.
                case "offers" when values.Count > 1:
                    PrintOffers(await sp.GetItemOfferFromASIN(values.Skip(1).ToList(), values[0]));
                    break;
                default:
                    Console.Error.WriteLine("usage: check | keyword WORDS... | asin ASIN... | jan JAN... | offers CONDITION ASIN...");
                    return 2;
            }
            return 0;
        }

        private static string Setting(string _name)
        {
            return Environment.GetEnvironmentVariable(_name) ?? "";
        }

        private static void PrintItems((bool, int, List<AmazonCatalogItem>) _result)
        {
            Console.WriteLine($"success: {_result.Item1}, status: {_result.Item2}, items: {_result.Item3.Count}");
            foreach (AmazonCatalogItem item in _result.Item3)
            {
                Console.WriteLine($"{item.ASIN}  {item.item_name}  [{item.brand}]");
                Console.WriteLine($"  weight: item {item.item_weight} kg, package {item.package_weight} kg");
                Console.WriteLine($"  size: item {item.item_length} x {item.item_width} x {item.item_height} cm, package {item.package_length} x {item.package_width} x {item.package_height} cm");
                Console.WriteLine($"  identifiers: {String.Join(", ", item.Identifiers.Select(i => $"{i.type} {i.value}"))}");
                Console.WriteLine($"  ranks: {String.Join(", ", item.browseClassification.Select(b => $"{b.title} #{b.rank}"))}");
                Console.WriteLine($"  parents: {String.Join(", ", item.relationships.parentAsins)}; children: {String.Join(", ", item.relationships.childAsins)}");
                // Only the first image whose variant is MAIN is printed; when no image has that
                // variant, the image line is skipped.
                AmazonImage? main = item.images.FirstOrDefault(i => i.variant == "MAIN");
                if (main != null)
                {
                    Console.WriteLine($"  MAIN image: {main.GetDownloadUrl(500, 500)}  {main.GetDownloadUrl(500, 300)}");
                }
            }
        }

        private static void PrintOffers((bool, int, List<AmazonItemOffers>) _result)
        {
            Console.WriteLine($"success: {_result.Item1}, status: {_result.Item2}, ASINs with offers: {_result.Item3.Count}");
            foreach (AmazonItemOffers offers in _result.Item3)
            {
                Console.WriteLine($"{offers.ASIN}  {offers.ItemCondition}: {offers.OfferCount} offers, list price {offers.ListPrice}");
                foreach (AmazonItemOffer offer in offers.Offers)
                {
                    Console.WriteLine($"  {offer.SellerId}: price {offer.GetPrice()}, points {offer.PointsNumber}, ships in {offer.GetShippingTime()} days, Prime {offer.IsPrime}, FBA {offer.IsFulfilledByAmazon}");
                }
            }
        }
    }
}
