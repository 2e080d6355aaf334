using common.spapi;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    // Each public call of clsSellingPartner and the offer and image helpers, against the stand-in server
    [Collection("stub")]
    public class SellingPartnerTests
    {
        private readonly StubServer stub;

        public SellingPartnerTests(StubServer _stub)
        {
            stub = _stub;
        }

        [Fact]
        public async Task Check_PassesWithTheRightCredentialsAndGivesTheStatusOfAWrongOne()
        {
            // Check returns success and the HTTP status. A wrong refresh token fails with 400. A
            // wrong secret key, which changes the request signature, fails with 403.
            Assert.Equal((true, 200), await stub.Create().Check());
            Assert.Equal((false, 400), await stub.Create(refreshToken: "Atzr|wrong").Check());
            Assert.Equal((false, 403), await stub.Create(secretKey: "wrong").Check());
        }

        [Fact]
        public async Task SearchFromKeyword_ReadsEveryPage()
        {
            (bool, int, List<AmazonCatalogItem>) result = await stub.Create().SearchFromKeyword("timer", 1);

            Assert.True(result.Item1);
            // Both items are expected in this order. The second one's name checks that fields were
            // parsed, not just ASINs.
            Assert.Equal(new[] { "B0TEST0001", "B0TEST0002" }, result.Item3.Select(i => i.ASIN));
            Assert.Equal("Sand Timer 3 Minutes", result.Item3[1].item_name);
        }

        [Fact]
        public async Task GetCatalogItemFromASIN_ParsesEachRequestedItem()
        {
            (bool, int, List<AmazonCatalogItem>) result = await stub.Catalog;

            Assert.Equal((true, 200), (result.Item1, result.Item2));
            // Results come back in the order of the four ASINs the fixture asked for. Index 3 is
            // B0TEST0005, whose relationships name one parent ASIN and two attribute names.
            Assert.Equal(new[] { "B0TEST0001", "B0TEST0002", "B0TEST0003", "B0TEST0005" }, result.Item3.Select(i => i.ASIN));
            AmazonCatalogItem child = result.Item3[3];
            Assert.Equal(new[] { "B0TEST0004" }, child.relationships.parentAsins);
            Assert.Equal(new[] { "color", "size" }, child.relationships.attributes);
            Assert.Equal(new DateTime(2021, 3, 1), result.Item3[0].releaseDate);
        }

        [Fact]
        public async Task GetCatalogItemFromJAN_FindsTheItemOfEachCode()
        {
            (bool, int, List<AmazonCatalogItem>) result = await stub.Create().GetCatalogItemFromJAN(new List<string> { "4512345678901", "4900000000005" });

            Assert.True(result.Item1);
            // One item is expected per code, in the order the codes were given.
            Assert.Equal(new[] { "B0TEST0002", "B0TEST0005" }, result.Item3.Select(i => i.ASIN));
        }

        [Fact]
        public async Task GetItemOfferFromASIN_CountsOnlyTheConditionAndLeavesOutAsinsWithoutOffers()
        {
            (bool, int, List<AmazonItemOffers>) result = await stub.Offers;

            Assert.Equal((true, 200), (result.Item1, result.Item2));
            // The fixture asked for three ASINs, and B0TEST0004 is absent from the result. The
            // condition, offer count and list price belong to the New condition that was
            // requested.
            Assert.Equal(new[] { "B0TEST0001", "B0TEST0003" }, result.Item3.Select(o => o.ASIN));
            AmazonItemOffers timer = result.Item3[0];
            Assert.Equal("New", timer.ItemCondition);
            Assert.Equal(3, timer.OfferCount);
            Assert.Equal(1980, timer.ListPrice);
            Assert.Equal(new[] { "A3MERCHANT02", "AN1VRQENFRJN5", "A2MERCHANT01" }, timer.Offers.Select(o => o.SellerId));
            // Index 1 is the offer fulfilled by Amazon, with points and Prime set. Index 2 carries
            // the seller feedback figures.
            AmazonItemOffer fba = timer.Offers[1];
            Assert.Equal((1980m, 20m, true, true), (fba.ListingPrice, fba.PointsNumber, fba.IsPrime, fba.IsFulfilledByAmazon));
            Assert.Equal((842, 97m), (timer.Offers[2].FeedbackCount, timer.Offers[2].SellerPositiveFeedbackRating));
        }

        [Fact]
        public async Task RawCalls_ReturnJsonAndHeadersAndWaitAsTheServerAsks()
        {
            clsSellingPartner sp = stub.Create();
            // The stopwatch is restarted between the two calls, so each duration covers one call.
            // The search must take at least 750 ms, which is 1.5 s divided by the 2.0 in its
            // rate-limit header. The offers call must end within 1500 ms.
            Stopwatch watch = Stopwatch.StartNew();
            (bool, int, string, List<Parameter>) search = await sp.searchCatalogItems(new NameValueCollection
            {
                { "identifiers", "B0TEST0002" },
                { "identifiersType", "ASIN" },
            });
            long searchMilliseconds = watch.ElapsedMilliseconds;
            watch.Restart();
            (bool, int, string, List<Parameter>) offers = await sp.getItemOffersBatch(new NameValueCollection
            {
                { "json", "{\"requests\":[{\"uri\":\"/products/pricing/v0/items/B0TEST0002/offers\",\"method\":\"GET\",\"MarketplaceId\":\"A1VC38T7YXB528\",\"ItemCondition\":\"New\"}]}" },
            });
            long offersMilliseconds = watch.ElapsedMilliseconds;

            Assert.Equal((true, 200), (search.Item1, search.Item2));
            Assert.Contains("\"asin\":\"B0TEST0002\"", search.Item3);
            // Item4 holds the response headers. Single also fails if this header is missing or
            // repeated.
            Assert.Equal("2.0", search.Item4.Single(h => h.Name == "x-amzn-RateLimit-Limit").Value);
            Assert.True(searchMilliseconds >= 750, $"waited {searchMilliseconds} ms, not the 1.5 / 2.0 s the header asks");
            Assert.Equal((true, 200), (offers.Item1, offers.Item2));
            Assert.Contains("\"SellerId\":\"A2MERCHANT01\"", offers.Item3);
            Assert.Equal("0.1", offers.Item4.Single(h => h.Name == "x-amzn-RateLimit-Limit").Value);
            Assert.True(offersMilliseconds < 1500, $"took {offersMilliseconds} ms: 1.5 / 0.1 = 15 s is the interval it starts with, so no extra wait");
        }

        [Fact]
        public async Task GetDownloadUrl_GivesSquareRectangleAndOriginalUrls()
        {
            AmazonImage main = (await stub.Catalog).Item3[0].images.Single(i => i.variant == "MAIN");

            // Equal sizes give an _SL and _AA segment. Unequal sizes put the first argument into
            // _SY and the second into _SX. With no sizes, the file name has no size segment.
            Assert.Equal("https://m.media-amazon.com/images/I/61kTimerL._SL500_AA500_.jpg", main.GetDownloadUrl(500, 500));
            Assert.Equal("https://m.media-amazon.com/images/I/61kTimerL._SY500_SX300_.jpg", main.GetDownloadUrl(500, 300));
            Assert.Equal("https://m.media-amazon.com/images/I/61kTimerL.jpg", main.GetDownloadUrl());
        }

        [Fact]
        public async Task OfferHelpers_AddShippingCountDaysAndCopy()
        {
            AmazonItemOffer merchant = (await stub.Offers).Item3[0].Offers.Single(o => o.SellerId == "A2MERCHANT01");
            AmazonItemOffer copy = merchant.Clone();
            copy.ListingPrice = 1;

            // The expected price of 2030 is 350 more than the listing price of 1680 asserted
            // below.
            Assert.Equal(2030, merchant.GetPrice());
            Assert.Equal(4, merchant.GetShippingTime());
            // The copy keeps the seller id. Setting the copy's listing price to 1 leaves the
            // original at 1680, so the two do not share that field.
            Assert.Equal(("A2MERCHANT01", 1680m), (copy.SellerId, merchant.ListingPrice));
        }
    }
}
