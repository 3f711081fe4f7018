/*
 * Holds a marketplace listing with its prices, quantities, counters and local stock, plus the list
 * of products it contains. GetPrice picks the first positive price in a fixed order, and the
 * product helpers build a code summary and a total worth from the loaded Products. LoadRelations
 * fills Products from the item_product table by item_id, DeleteRelations removes those rows, and
 * Override keeps the local stock_synch value when the item is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace IxreVia.Database.Models.Allegro
{
    public class Item : Model
    {
        /// <summary>
        /// Matches item_id in item_product and the id that FormItemTable.GetMissingItemIds checks
        /// for.
        /// </summary>
        public long Id;
        public string Title;
        public float PriceBuyNow;
        public float PriceCurrent;
        public float PriceMin;
        public float PriceStart;
        public long QuantityStart;
        public long QuantitySold;
        public long QuantityType;
        public DateTime TimeStart;
        public DateTime TimeEnd;
        public long BiddersCounter;
        public long WatchersCounter;
        public long ViewsCounter;
        public long CategoryId;
        public string Note;
        public long ShopInfo;
        public long PayuInfo;
        public string AccountLogin;
        public long StockSynch;
        public long Stock;
        public DateTime StockAt;
        /// <summary>
        /// Empty until LoadRelations runs, so GetProductCodes and GetProductWorth see no products
        /// before that.
        /// </summary>
        public List<ItemProduct> Products = new List<ItemProduct>();

        public Item(Table table) : base(table)
        {
        }

        /// <summary>
        /// Keeps the local stock_synch setting (and, by Override's substring rule, the local stock)
        /// when the record is refreshed from marketplace data.
        /// </summary>
        public override void Override(Model model, bool preserveColumns = false)
        {
            base.Override(model, preserveColumns, "stock_synch");
        }

        /// <summary>
        /// Returns the first positive value among PriceBuyNow, PriceCurrent and PriceStart, e.g. 0,
        /// 0 and 15 give 15; if none is positive it returns PriceMin, whatever its value, including
        /// 0.
        /// </summary>
        public float GetPrice()
        {
            if (PriceBuyNow > 0)
            {
                return PriceBuyNow;
            }

            if (PriceCurrent > 0)
            {
                return PriceCurrent;
            }

            if (PriceStart > 0)
            {
                return PriceStart;
            }

            return PriceMin;
        }

        /// <summary>
        /// Joins products as quantity, "x " and code, separated by ", ", e.g. "2x A1, 1x B2"; with
        /// no products the result is "".
        /// </summary>
        public string GetProductCodes()
        {
            string result = "";

            foreach (ItemProduct product in Products)
            {
                // The separator is skipped while result is still empty, so the first entry has
                // none.
                result += string.IsNullOrEmpty(result) ? "" : ", ";
                // Quantity is a float, so a fractional amount prints with its decimals, e.g. "1.5x
                // A1".
                result += product.Quantity.ToString() + "x " + product.ProductCode;
            }

            return result;
        }

        /// <summary>
        /// Sums quantity times price for each product, rounding each line to two decimals before
        /// adding, e.g. 3 × 0.333 = 0.999 counts as 1.00.
        /// </summary>
        public float GetProductWorth()
        {
            float result = 0;

            foreach (ItemProduct product in Products)
            {
                // Math.Round with no mode uses round-half-to-even, and the float product goes
                // through double before being cast back to float.
                result += (float)Math.Round(product.Quantity * product.Price, 2);
            }

            return result;
        }

        /// <summary>
        /// Replaces Products with the item_product rows whose item_id equals Id, after the base
        /// class loads its own relations.
        /// </summary>
        public override void LoadRelations()
        {
            base.LoadRelations();
            Database database = Table.Database;

            // Clearing first stops repeated loads from duplicating products.
            Products.Clear();
            foreach (Model model in database.GetTable("item_product").FindBy("item_id", Id))
            {
                Products.Add((ItemProduct)model);
            }
        }

        /// <summary>
        /// Deletes every item_product row for this item after the base deletion of relations; the
        /// in-memory Products list is left unchanged.
        /// </summary>
        public override void DeleteRelations()
        {
            base.DeleteRelations();

            Table.Database.GetTable("item_product").Delete(new Dictionary<string, object>
            {
                ["item_id"] = Id
            });
        }
    }
}
