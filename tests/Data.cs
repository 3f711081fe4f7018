/*
 * Each row goes through the program's own table objects, so defaults and relations follow the
 * program's rules. Save creates a model from column values and stores it, and Account and Item
 * build on it. Form attaches a shipment address and one item row per line before storing
 * everything with a single Update.
 */
using IxreVia.Database;
using IxreVia.Database.Models;
using IxreVia.Database.Models.Allegro;
using System.Collections.Generic;

namespace Tests
{
    /// <summary>
    /// Rows the tests put into the program's database, made through the program's own tables.
    /// </summary>
    public static class Data
    {
        /// <summary>
        /// The database instance the app fixture started, shared by every test.
        /// </summary>
        public static Database Db => DatabaseFactory.GetInstance();

        public static T Save<T>(string table, Dictionary<string, object> values) where T : Model
        {
            var model = (T)Db.GetTable(table).Create(values);
            model.Update(false);
            return model;
        }

        public static Account Account(string login, string prefix = "A-")
        {
            return Save<Account>("account", new Dictionary<string, object> { { "login", login }, { "prefix", prefix }, { "enabled", 1L } });
        }

        /// <summary>
        /// Each (code, quantity) pair becomes an item_product row whose product name equals its
        /// code.
        /// </summary>
        public static Item Item(long id, string login, params (string code, float quantity)[] products)
        {
            var item = Save<Item>("item", new Dictionary<string, object> { { "id", id }, { "title", "Oferta " + id }, { "account_login", login } });
            foreach (var product in products)
            {
                Save<ItemProduct>("item_product", new Dictionary<string, object> { { "item_id", id }, { "product_code", product.code }, { "product_name", product.code }, { "quantity", product.quantity } });
            }
            return item;
        }

        /// <summary>
        /// Buyer and address are fixed for every form. Each line becomes an item row with id "form
        /// id-item id" and amount price × quantity, so (8301, 2, 50f) stores 100.
        /// </summary>
        public static Form Form(string id, string login, string payType, string shipmentId, float amount, float postage, params (long itemId, long quantity, float price)[] items)
        {
            var form = (Form)Db.GetTable("form").Create(new Dictionary<string, object>
            {
                { "id", id }, { "buyer_id", "77" }, { "buyer_login", "kupujacy" }, { "buyer_email", "kupujacy@example.com" },
                { "account_login", login }, { "surcharges_list", "" }, { "pay_type", payType }, { "shipment_id", shipmentId }, { "amount", amount }, { "postage_amount", postage }
            });
            form.ShipmentAddress = (FormShipmentAddress)Db.GetTable("form_shipment_address").Create(new Dictionary<string, object>
            {
                { "form_id", id }, { "full_name", "Jan Kowalski" }, { "street", "Długa 12a/3" }, { "post_code", "00-001" }, { "city", "Warszawa" }, { "country", "PL" }, { "phone", "600100200" }
            });
            foreach (var line in items)
            {
                form.Items.Add((FormItem)Db.GetTable("form_item").Create(new Dictionary<string, object>
                {
                    { "id", id + "-" + line.itemId }, { "form_id", id }, { "item_id", line.itemId.ToString() }, { "item_title", "Oferta " + line.itemId }, { "quantity", line.quantity }, { "item_price", line.price }, { "amount", line.price * line.quantity }
                }));
            }
            // One Update stores the form with its address and items; no invoice data is created,
            // so InvoiceData stays null.
            form.Update(false);
            return form;
        }
    }
}
