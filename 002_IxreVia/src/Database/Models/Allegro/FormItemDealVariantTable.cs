/*
 * Maps FormItemDealVariant onto the form_item_deal_variant table, whose rows are identified by the
 * pair (deal_id, name), and holds the migration that creates it.
 */
using System.Collections.Generic;
using IxreVia.Utilities;

namespace IxreVia.Database.Models.Allegro
{
    public class FormItemDealVariantTable : Table
    {
        /// <summary>
        /// Each column is bound by reflection to a FormItemDealVariant field; created_at and
        /// updated_at are bound to fields that must come from the base model.
        /// </summary>
        public FormItemDealVariantTable(Database database) : base(database, "form_item_deal_variant", typeof(FormItemDealVariant))
        {
            // Because deal_id and name form the key, a deal can hold each variant name once; two
            // list entries with the same name would collide when FormItemDeal rewrites the rows.
            Columns = new List<Column>
            {
                new ColumnInteger
                {
                    // deal_id equals FormItemDeal.Id and is the value used for both lookups and
                    // bulk deletes.
                    ColumnName = "deal_id",
                    FieldInfo = ModelType.GetField("DealId"),
                    PrimaryKey = true
                },
                new ColumnText
                {
                    ColumnName = "name",
                    FieldInfo = ModelType.GetField("Name"),
                    PrimaryKey = true
                },
                new ColumnText
                {
                    ColumnName = "value",
                    FieldInfo = ModelType.GetField("Value"),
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

            // Creates the table with the composite primary key matching the two key columns above.
            Migrations = new string[]
            {
                "CREATE TABLE IF NOT EXISTS form_item_deal_variant (" +
                    "deal_id INTEGER, " +
                    "name TEXT, " +
                    "value TEXT, " +
                    "created_at INTEGER, " +
                    "updated_at INTEGER, " +
                    "PRIMARY KEY (deal_id, name)" +
                ")"
            };
        }
    }
}
