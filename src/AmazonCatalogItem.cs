/*
 * Holds one catalog item as flat properties beside its raw JSON, with nested lists for
 * identifiers, rankings, images and relationships. Every string, number and list starts empty or
 * zero, so callers such as PrintItems can format and enumerate an item without null checks. As a
 * result, a zero measure cannot be told apart from one that was never filled.
 */
using System;
using System.Collections.Generic;

namespace common.spapi
{
    public class AmazonCatalogItem
    {
        public string JSON { get; set; } = "";
        public string ASIN { get; set; } = "";

        public decimal item_weight { get; set; } = 0;
        public decimal item_length { get; set; } = 0;
        public decimal item_width { get; set; } = 0;
        public decimal item_height { get; set; } = 0;
        public decimal package_weight { get; set; } = 0;
        public decimal package_length { get; set; } = 0;
        public decimal package_width { get; set; } = 0;
        public decimal package_height { get; set; } = 0;
        public decimal list_price { get; set; } = 0;
        public int item_package_quantity { get; set; } = 0;

        public string item_name { get; set; } = "";
        public string brand { get; set; } = "";
        public string manufacturer { get; set; } = "";
        public string model_name { get; set; } = "";
        public string model_number { get; set; } = "";
        public string part_number { get; set; } = "";
        public string color { get; set; } = "";
        public string size { get; set; } = "";
        public string style { get; set; } = "";
        public string product_description { get; set; } = "";
        public List<string> bullet_point { get; set; } = new List<string>();
        public List<string> included_components { get; set; } = new List<string>();

        public List<AmazonIdentifier> Identifiers { get; set; } = new List<AmazonIdentifier>();
        public List<AmazonBrowseClassification> browseClassification { get; set; } = new List<AmazonBrowseClassification>();
        public List<AmazonImage> images { get; set; } = new List<AmazonImage>();
        public AmazonRelationships relationships { get; set; } = new AmazonRelationships();

        public bool adultProduct { get; set; } = false;
        /// <summary>
        /// This property has no initializer, so an unfilled date holds DateTime.MinValue.
        /// </summary>
        public DateTime releaseDate { get; set; }
    }

    /// <summary>
    /// Parent and child ASINs start as empty lists, so joining them for output gives empty text
    /// when an item has no relationships.
    /// </summary>
    public class AmazonRelationships
    {
        public List<string> parentAsins { get; set; } = new List<string>();
        public List<string> childAsins { get; set; } = new List<string>();
        public List<string> attributes { get; set; } = new List<string>();
    }
}
