/*
 * Data holders for an item's offer listing. AmazonItemOffers carries item-level counts, the list
 * price, the raw JSON and a list of per-seller AmazonItemOffer entries. Each entry works out its
 * own total price and shipping days from its fields and its nested AmazonShippingTime.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace common.spapi
{
    public class AmazonItemOffers
    {
        public int OfferCount { get; set; }
        public decimal ListPrice { get; set; }
        public string JSON { get; set; } = "";
        public string ASIN { get; set; } = "";
        public string ItemCondition { get; set; } = "";
        public List<AmazonItemOffer> Offers { get; set; } = new List<AmazonItemOffer>();
    }

    public class AmazonItemOffer
    {
        /// <summary>
        /// Set only through the constructor or a subclass, so an offer keeps the seller it was
        /// created for.
        /// </summary>
        public string SellerId { get; protected set; } = "";
        public decimal ListingPrice { get; set; } = 0;
        public decimal Shipping { get; set; } = 0;
        public decimal PointsNumber { get; set; } = 0;

        public bool IsPrime { get; set; } = false;
        public AmazonShippingTime ShippingTime { get; set; } = new AmazonShippingTime();
        public bool IsFulfilledByAmazon { get; set; } = false;
        public string ShipsFrom { get; set; } = "";

        public int FeedbackCount { get; set; } = 0;
        public decimal SellerPositiveFeedbackRating { get; set; } = 0;

        public string SubCondition { get; set; } = "";
        public string ConditionNotes { get; set; } = "";

        public AmazonItemOffer(string _sellerid)
        {
            SellerId = _sellerid;
        }

        /// <summary>
        /// MemberwiseClone is shallow, so the clone and the original share one AmazonShippingTime
        /// instance; changing its hours through one shows in the other.
        /// </summary>
        public AmazonItemOffer Clone()
        {
            return (AmazonItemOffer)this.MemberwiseClone();
        }

        public decimal GetPrice()
        {
            // The total is listing plus shipping, and PointsNumber is not deducted; for example
            // 1000 + 350 gives 1350.
            return ListingPrice + Shipping;
        }

        public int GetShippingTime()
        {
            int ret = 0;

            // A zero or negative maximumHours yields 0 days. Integer division truncates, so 47
            // hours gives 1 day and 72 hours gives 3.
            if (ShippingTime.maximumHours > 0)
            {
                ret = ShippingTime.maximumHours / 24;
            }
            return ret;
        }
    }

    public class AmazonShippingTime
    {
        public string availabilityType { get; set; } = "";
        public int minimumHours { get; set; }
        public int maximumHours { get; set; }
        public DateTime availableDate { get; set; }
    }
}
