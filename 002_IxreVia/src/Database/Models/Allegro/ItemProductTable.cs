/*
 * Maps the item_product table onto ItemProduct fields. This table links a listing id to product
 * codes. The composite key of item_id plus product_code lets one listing carry several products,
 * but each code only once. It also offers two lookups over the table.
 */
using System.Collections.Generic;

namespace IxreVia.Database.Models.Allegro
{
    public class ItemProductTable : IxreVia.Database.Models.Table
    {
        public ItemProductTable(IxreVia.Database.Database database) : base(database, "item_product", typeof(ItemProduct))
        {
            this.Columns = new List<IxreVia.Database.Models.Column>
            {
                new ColumnInteger { ColumnName = "item_id", FieldInfo = ModelType.GetField("ItemId"), PrimaryKey = true },
                new ColumnText { ColumnName = "product_code", FieldInfo = ModelType.GetField("ProductCode"), PrimaryKey = true },
                new ColumnText { ColumnName = "product_name", FieldInfo = ModelType.GetField("ProductName") },
                new ColumnReal { ColumnName = "quantity", FieldInfo = ModelType.GetField("Quantity") },
                new ColumnText { ColumnName = "unit", FieldInfo = ModelType.GetField("Unit") },
                new ColumnReal { ColumnName = "price", FieldInfo = ModelType.GetField("Price") },
                new ColumnReal { ColumnName = "vat_rate", FieldInfo = ModelType.GetField("VatRate") },
                new ColumnInteger { ColumnName = "ts", FieldInfo = ModelType.GetField("Ts") },
                new ColumnReal { ColumnName = "stock", FieldInfo = ModelType.GetField("Stock") },
                new ColumnDateTime { ColumnName = "created_at", FieldInfo = ModelType.GetField("CreatedAt") },
                new ColumnDateTime { ColumnName = "updated_at", FieldInfo = ModelType.GetField("UpdatedAt") }
            };
            // The create statement has no ts or stock columns; the two ALTER statements after it
            // add them. The column list above therefore matches the table only once all three
            // statements have run.
            this.Migrations = new string[]
            {
                "CREATE TABLE IF NOT EXISTS item_product (" +
                "item_id INTEGER, product_code TEXT, product_name TEXT, quantity REAL, unit TEXT, price REAL, vat_rate REAL, created_at INTEGER, updated_at INTEGER, " +
                "CONSTRAINT item_product_pkey PRIMARY KEY (item_id, product_code)" +
                ")",
                "ALTER TABLE item_product ADD COLUMN ts INTEGER",
                "ALTER TABLE item_product ADD COLUMN stock REAL"
            };
        }

        public long GetMaxTs()
        {
            // COALESCE turns the MAX of an empty table into 0, so a fresh table yields 0 rather
            // than null. The Count check only covers a result with no row at all.
            List<long> cnt = this.Database.ExecuteScalarQuery<long>("SELECT COALESCE(MAX(ts),0) as cts FROM item_product", new ColumnInteger() { ColumnName = "cts" });
            if (cnt.Count > 0)
            {
                return (long)cnt[0];
            }
            else
            {
                return 0;
            }
        }

        public List<string> GetProductCodes()
        {
            // DISTINCT collapses a code linked to several listings, so each code appears once in
            // the list.
            return this.Database.ExecuteScalarQuery<string>("SELECT DISTINCT product_code FROM item_product", new ColumnText() { ColumnName = "product_code" });
        }
    }
}
