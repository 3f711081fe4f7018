/*
 * Maps FormItem rows onto the form_item table and provides a query for item ids referenced by an
 * account's forms that have no row in the item table. The migration list first creates an older
 * layout keyed on (form_id, item_id), then rebuilds it with a single text id made from those two
 * values and copies the data across. The column mapping matches the rebuilt layout, where id,
 * form_id and item_id are all text.
 */
using System;
using System.Collections.Generic;
using IxreVia.Utilities;

namespace IxreVia.Database.Models.Allegro
{
    public class FormItemTable : Table
    {
        /// <summary>
        /// Column order follows the rebuilt table; id is the only column marked as key.
        /// </summary>
        public FormItemTable(Database database) : base(database, "form_item", typeof(FormItem))
        {
            Columns = new List<Column>
            {
                new ColumnText
                {
                    // A text key; after migration it holds values shaped "form_id:item_id".
                    ColumnName = "id",
                    FieldInfo = ModelType.GetField("Id"),
                    PrimaryKey = true
                },
                new ColumnText
                {
                    ColumnName = "form_id",
                    FieldInfo = ModelType.GetField("FormId"),
                },
                new ColumnInteger
                {
                    ColumnName = "quantity",
                    FieldInfo = ModelType.GetField("Quantity"),
                },
                new ColumnReal
                {
                    ColumnName = "amount",
                    FieldInfo = ModelType.GetField("Amount"),
                },
                new ColumnText
                {
                    ColumnName = "item_id",
                    FieldInfo = ModelType.GetField("ItemId"),
                },
                new ColumnText
                {
                    ColumnName = "item_title",
                    FieldInfo = ModelType.GetField("ItemTitle")
                },
                new ColumnInteger
                {
                    ColumnName = "item_country",
                    FieldInfo = ModelType.GetField("ItemCountry")
                },
                new ColumnReal
                {
                    ColumnName = "item_price",
                    FieldInfo = ModelType.GetField("ItemPrice")
                },
                new ColumnDateTime
                {
                    ColumnName = "created_at",
                    FieldInfo = ModelType.GetField("CreatedAt")
                },
                new ColumnDateTime
                {
                    ColumnName = "updated_at",
                    FieldInfo = ModelType.GetField("UpdatedAt")
                }
            };

            // The statements must run in this order: create the old table, create form_item_new,
            // copy rows while building id as form_id || ':' || item_id (form 12 with item 345
            // gives "12:345"), move the old table aside as form_item_old, then rename the new
            // table to form_item. Renaming before the copy would leave nothing to copy.
            Migrations = new string[]
            {
                "CREATE TABLE IF NOT EXISTS form_item (" +
                    "form_id INTEGER, " +
                    "quantity INTEGER, " +
                    "amount REAL, " +
                    "item_id INTEGER, " +
                    "item_title TEXT, " +
                    "item_country INTEGER, " +
                    "item_price REAL, " +
                    "created_at INTEGER, updated_at INTEGER, " +
                    "PRIMARY KEY (form_id, item_id)" +
                ")",
                "CREATE TABLE IF NOT EXISTS form_item_new (" +
                    "id TEXT, " +
                    "form_id TEXT, " +
                    "quantity INTEGER, " +
                    "amount REAL, " +
                    "item_id TEXT, " +
                    "item_title TEXT, " +
                    "item_country INTEGER, " +
                    "item_price REAL, " +
                    "created_at INTEGER, " +
                    "updated_at INTEGER " +
                ")",
                "INSERT INTO form_item_new (id, form_id, quantity, amount, item_id, item_title, item_country, item_price, created_at, updated_at) SELECT form_id||':'||item_id, form_id, quantity, amount, item_id, item_title, item_country, item_price, created_at, updated_at FROM form_item",
                "ALTER TABLE form_item RENAME TO form_item_old",
                "ALTER TABLE form_item_new RENAME TO form_item"
            };
        }

        /// <summary>
        /// Returns the distinct item ids that appear in form_item rows belonging to forms of the
        /// given account but have no matching id in the item table; an empty list means every
        /// referenced item is present.
        /// </summary>
        public List<long> GetMissingItemIds(string accountLogin)
        {
            // A null login becomes an empty string, and each single quote is doubled so the value
            // stays inside the SQL string literal, e.g. O'Brien becomes O''Brien.
            string escapedLogin = (accountLogin ?? "").Replace("'", "''");

            // The login is spliced into the query text rather than bound as a parameter; each
            // result row is read through a ColumnInteger named item_id, giving a list of long
            // values.
            return Database.ExecuteScalarQuery<long>(@"
                SELECT DISTINCT fi.item_id
                FROM form_item fi
                INNER JOIN form f ON f.id = fi.form_id
                WHERE f.account_login = '" + escapedLogin + @"'
                    AND fi.item_id NOT IN (SELECT id FROM item)", new ColumnInteger
            {
                ColumnName = "item_id"
            });
        }
    }
}
