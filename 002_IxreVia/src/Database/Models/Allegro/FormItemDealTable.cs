/*
 * Maps FormItemDeal onto the form_item_deal table: the column list ties each column name to a
 * model field, with id as the single key, and the migration creates the table with those columns.
 * Related variant and service rows are not columns here; FormItemDeal loads and saves them itself.
 */
using System.Collections.Generic;
using IxreVia.Utilities;

namespace IxreVia.Database.Models.Allegro
{
    public class FormItemDealTable : Table
    {
        /// <summary>
        /// The column list below must name fields that exist on FormItemDeal or on its base class,
        /// since each lookup uses reflection on ModelType.
        /// </summary>
        public FormItemDealTable(Database database) : base(database, "form_item_deal", typeof(FormItemDeal))
        {
            // Dates go through ColumnDateTime and are stored in INTEGER columns, as the migration
            // shows for date, created_at and updated_at.
            Columns = new List<Column>
            {
                new ColumnInteger
                {
                    // The numeric id is the only key column and matches deal_id in the variant and
                    // additional-service tables.
                    ColumnName = "id",
                    FieldInfo = ModelType.GetField("Id"),
                    PrimaryKey = true
                },
                new ColumnInteger
                {
                    ColumnName = "form_id",
                    FieldInfo = ModelType.GetField("FormId"),
                },
                new ColumnInteger
                {
                    ColumnName = "item_id",
                    FieldInfo = ModelType.GetField("ItemId"),
                },
                new ColumnReal
                {
                    ColumnName = "final_price",
                    FieldInfo = ModelType.GetField("FinalPrice"),
                },
                new ColumnInteger
                {
                    ColumnName = "quantity",
                    FieldInfo = ModelType.GetField("Quantity"),
                },
                new ColumnDateTime
                {
                    ColumnName = "date",
                    FieldInfo = ModelType.GetField("Date")
                },
                new ColumnInteger
                {
                    ColumnName = "was_discounted",
                    FieldInfo = ModelType.GetField("WasDiscounted"),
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

            // A single statement creates the table; id is declared INTEGER PRIMARY KEY, so each
            // deal id can be stored only once.
            Migrations = new string[]
            {
                "CREATE TABLE IF NOT EXISTS form_item_deal (" +
                    "id INTEGER PRIMARY KEY, " +
                    "form_id INTEGER, " +
                    "item_id INTEGER, " +
                    "final_price REAL, " +
                    "quantity INTEGER, " +
                    "date INTEGER, " +
                    "was_discounted INTEGER, " +
                    "created_at INTEGER, updated_at INTEGER" +
                ")"
            };
        }
    }
}
