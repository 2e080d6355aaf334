using common.spapi;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    // The catalog parser's rules, read off the one shared catalog look-up by ASIN
    [Collection("stub")]
    public class CatalogRuleTests
    {
        private readonly StubServer stub;

        public CatalogRuleTests(StubServer _stub)
        {
            stub = _stub;
        }

        /// <summary>
        /// Awaiting the shared task again is allowed and yields the same list. Single throws when
        /// the ASIN is missing or appears twice, so a dropped or duplicated item fails the test
        /// here.
        /// </summary>
        private async Task<AmazonCatalogItem> Item(string _asin)
        {
            return (await stub.Catalog).Item3.Single(i => i.ASIN == _asin);
        }

        [Fact]
        public async Task Units_AreTurnedIntoKilogramsAndCentimeters()
        {
            AmazonCatalogItem kilograms = await Item("B0TEST0001");
            AmazonCatalogItem grams = await Item("B0TEST0002");
            AmazonCatalogItem pounds = await Item("B0TEST0003");

            // Each tuple holds item weight and package weight, then item length, width and height,
            // then package length, width and height. All eight are compared at once, so one wrong
            // field fails the whole line and both tuples are shown.
            Assert.Equal((0.12m, 0.2m, 6.5m, 2m, 7m, 12m, 4m, 10m), (kilograms.item_weight, kilograms.package_weight,
                kilograms.item_length, kilograms.item_width, kilograms.item_height, kilograms.package_length, kilograms.package_width, kilograms.package_height));
            Assert.Equal((0.085m, 0.12m, 15m, 6m, 6m, 17m, 7m, 7m), (grams.item_weight, grams.package_weight,
                grams.item_length, grams.item_width, grams.item_height, grams.package_length, grams.package_width, grams.package_height));
            Assert.Equal((0.225m, 0.45m, 10.16m, 5.08m, 2.54m, 20.32m, 12.7m, 3.81m), (pounds.item_weight, pounds.package_weight,
                pounds.item_length, pounds.item_width, pounds.item_height, pounds.package_length, pounds.package_width, pounds.package_height));
        }

        [Fact]
        public async Task Identifiers_AreMergedFromAttributesAndIdentifiersWithoutRepeats()
        {
            AmazonCatalogItem item = await Item("B0TEST0001");

            // Order matters here. The JAN entry must come before the EAN entry with the same code,
            // and no type and value pair may appear twice.
            Assert.Equal(new[] { "JAN 4901234567894", "EAN 4901234567894" }, item.Identifiers.Select(i => $"{i.type} {i.value}"));
        }

        [Fact]
        public async Task Images_KeepTheLargestOfEachVariant()
        {
            AmazonCatalogItem item = await Item("B0TEST0001");

            // Only one image per variant is expected, and the heights show which size was kept.
            Assert.Equal(new[] { "MAIN 1500", "PT01 1000" }, item.images.Select(i => $"{i.variant} {i.height}"));
        }

        [Fact]
        public async Task Ranks_PutDisplayGroupRanksBeforeClassificationRanks()
        {
            AmazonCatalogItem item = await Item("B0TEST0001");

            // The display group rank must come first, followed by the classification rank.
            Assert.Equal(new[] { "Home & Kitchen 3456", "Kitchen Timers 12" }, item.browseClassification.Select(b => $"{b.title} {b.rank}"));
        }

        [Fact]
        public async Task Summaries_FillOnlyWhatAttributesLeftEmpty()
        {
            AmazonCatalogItem attributes = await Item("B0TEST0001");
            AmazonCatalogItem summaries = await Item("B0TEST0003");

            // These are the expected values for the item whose fields come from attributes and for
            // the item whose fields come from summaries.
            Assert.Equal(("Digital Kitchen Timer with Magnet", "Sakura Works", "White"), (attributes.item_name, attributes.brand, attributes.color));
            Assert.Equal(("Amazon Basics USB-C Cable 1m", "Amazon Basics", 2, "L6LUC001-CS-R"), (summaries.item_name, summaries.brand, summaries.item_package_quantity, summaries.part_number));
            Assert.Equal(new[] { "USB Cables 0" }, summaries.browseClassification.Select(b => $"{b.title} {b.rank}"));
        }
    }
}
