/*
 * Maps the item table of marketplace listings onto Item fields, and adds cleanup and linkage
 * counts. A listing counts as linked when its id appears in item_product as item_id.
 * RemoveOldItems passes a list of SQL conditions to the base Find, then deletes each matching
 * listing through its own model.
 */
using System;
using System.Collections.Generic;
using IxreVia.Utilities;

namespace IxreVia.Database.Models.Allegro
{
    public class ItemTable : Table
    {
        public ItemTable(IxreVia.Database.Database database) : base(database, "item", typeof(Item))
        {
            this.Columns = new List<IxreVia.Database.Models.Column>
            {
                new ColumnInteger { ColumnName = "id", FieldInfo = ModelType.GetField("Id"), PrimaryKey = true },
                new ColumnText { ColumnName = "title", FieldInfo = ModelType.GetField("Title") },
                new ColumnReal { ColumnName = "price_buy_now", FieldInfo = ModelType.GetField("PriceBuyNow") },
                new ColumnReal { ColumnName = "price_current", FieldInfo = ModelType.GetField("PriceCurrent") },
                new ColumnReal { ColumnName = "price_min", FieldInfo = ModelType.GetField("PriceMin") },
                new ColumnReal { ColumnName = "price_start", FieldInfo = ModelType.GetField("PriceStart") },
                new ColumnInteger { ColumnName = "quantity_start", FieldInfo = ModelType.GetField("QuantityStart") },
                new ColumnInteger { ColumnName = "quantity_sold", FieldInfo = ModelType.GetField("QuantitySold") },
                new ColumnInteger { ColumnName = "quantity_type", FieldInfo = ModelType.GetField("QuantityType") },
                new ColumnDateTime { ColumnName = "time_start", FieldInfo = ModelType.GetField("TimeStart") },
                new ColumnDateTime { ColumnName = "time_end", FieldInfo = ModelType.GetField("TimeEnd") },
                new ColumnInteger { ColumnName = "bidders_counter", FieldInfo = ModelType.GetField("BiddersCounter") },
                new ColumnInteger { ColumnName = "watchers_counter", FieldInfo = ModelType.GetField("WatchersCounter") },
                new ColumnInteger { ColumnName = "views_counter", FieldInfo = ModelType.GetField("ViewsCounter") },
                new ColumnInteger { ColumnName = "category_id", FieldInfo = ModelType.GetField("CategoryId") },
                new ColumnText { ColumnName = "note", FieldInfo = ModelType.GetField("Note") },
                new ColumnInteger { ColumnName = "shop_info", FieldInfo = ModelType.GetField("ShopInfo") },
                new ColumnInteger { ColumnName = "payu_info", FieldInfo = ModelType.GetField("PayuInfo") },
                new ColumnText { ColumnName = "account_login", FieldInfo = ModelType.GetField("AccountLogin") },
                new ColumnInteger { ColumnName = "stock_synch", FieldInfo = ModelType.GetField("StockSynch")},
                new ColumnInteger { ColumnName = "stock", FieldInfo = ModelType.GetField("Stock") },
                new ColumnDateTime { ColumnName = "stock_at", FieldInfo = ModelType.GetField("StockAt") },
                new ColumnDateTime { ColumnName = "created_at", FieldInfo = ModelType.GetField("CreatedAt") },
                new ColumnDateTime { ColumnName = "updated_at", FieldInfo = ModelType.GetField("UpdatedAt") }
            };
            // stock, stock_at and stock_synch come from later ALTER statements. stock_synch has
            // DEFAULT 0, so rows created before it existed hold 0 rather than null.
            this.Migrations = new string[]
            {
                "CREATE TABLE IF NOT EXISTS item (id INTEGER PRIMARY KEY, title TEXT, price_buy_now REAL, price_current REAL, price_min REAL, price_start REAL, " +
                "quantity_start INTEGER, quantity_sold INTEGER, quantity_type INTEGER, time_start INTEGER, time_end INTEGER, bidders_counter INTEGER, " +
                "watchers_counter INTEGER, views_counter INTEGER, category_id INTEGER, note TEXT, shop_info INTEGER, payu_info INTEGER, account_login TEXT, " +
                "created_at INTEGER, updated_at INTEGER)",
                "ALTER TABLE item ADD COLUMN stock INTEGER",
                "ALTER TABLE item ADD COLUMN stock_at INTEGER",
                "ALTER TABLE item ADD COLUMN stock_synch INTEGER DEFAULT 0"
            };
        }

        public void RemoveOldItems(IxreVia.Database.Models.Allegro.Account account, int nbDays)
        {
            // The cutoff is now minus nbDays. With nbDays 30, a listing whose time_end was 31 days
            // ago matches, while one ending 29 days ago does not.
            DateTime dtTom = DateTime.Now.AddDays(-1 * nbDays);
            // The login is embedded as a quoted literal with single quotes doubled, and a null
            // login becomes an empty string. time_end > 0 skips listings whose end time is stored
            // as 0. Listings referenced from form_item are never selected.
            List<string> where = new List<string>();
            where.Add("(account_login = '" + (account.Login ?? "").Replace("'", "''") + "')");
            where.Add("(time_end > 0)");
            where.Add("(time_end <= " + IxreVia.Utilities.Utils.DateTimeToUnixTime(dtTom).ToString() + ")");
            where.Add("(id NOT IN (SELECT item_id FROM form_item))");
            // Each row is removed with the model's own Delete rather than one SQL DELETE, so
            // per-model delete handling runs for every listing. Each deletion is also logged.
            foreach (IxreVia.Database.Models.Allegro.Item item in this.Find(where, 0L, 0L, "id"))
            {
                Logger.Info("ItemTable", "Usuwanie starej aukcji " + item.Id.ToString() + "(" + item.Title + ") data zakończenia = " + item.TimeEnd.ToString());
                item.Delete();
            }
        }

        public long GetLinkedCount()
        {
            // Counts listings whose id appears in item_product. A listing with several products
            // still counts once, since each item row is counted at most once.
            List<long> item = this.Database.ExecuteScalarQuery<long>("SELECT COUNT(1) as cnt FROM item WHERE id IN (SELECT item_id FROM item_product)", new ColumnInteger() { ColumnName = "cnt" });
            if (item.Count > 0)
            {
                return (long)item[0];
            }
            else
            {
                return 0;
            }
        }

        public long GetUnlinkedCount()
        {
            // Counts listings that have no row in item_product, using the same subquery as
            // GetLinkedCount negated.
            List<long> item = this.Database.ExecuteScalarQuery<long>("SELECT COUNT(1) as cnt FROM item WHERE id NOT IN (SELECT item_id FROM item_product)", new ColumnInteger() { ColumnName = "cnt" });
            if (item.Count > 0)
            {
                return (long)item[0];
            }
            else
            {
                return 0;
            }
        }
    }
}
