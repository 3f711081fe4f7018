/*
 * Stores a purchase-form deal together with two kinds of child rows, its variants and its
 * additional services, each linked back through a deal_id column equal to the deal's Id.
 * LoadRelations fills the Variants and Services lists from their tables, UpdateRelations replaces
 * every stored child row with the current list contents, and DeleteRelations removes the child
 * rows. The additional-service model and its table mapping also live here; its table keys rows on
 * the pair (deal_id, id).
 */
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

namespace IxreVia.Database.Models.Allegro
{
    public class FormItemDeal : Model
    {
        /// <summary>
        /// Key of the deal row; child tables find their rows by comparing deal_id against this
        /// value.
        /// </summary>
        public long Id;
        public long FormId;
        public long ItemId;
        /// <summary>
        /// Stored in the REAL column final_price.
        /// </summary>
        public float FinalPrice;
        /// <summary>
        /// Filled only by LoadRelations and written back only by UpdateRelations; the list starts
        /// empty, not null, so both loops work before any load.
        /// </summary>
        public List<FormItemDealVariant> Variants = new List<FormItemDealVariant>();
        public long Quantity;
        public List<FormItemDealAdditionalService> Services = new List<FormItemDealAdditionalService>();
        public System.DateTime Date;
        /// <summary>
        /// Kept as a long because the table maps was_discounted with ColumnInteger.
        /// </summary>
        public long WasDiscounted;

        public FormItemDeal(Table table) : base(table)
        {
        }

        /// <summary>
        /// Rebuilds both child lists from the database by querying each child table for rows whose
        /// deal_id equals Id, after the base class has loaded its own relations.
        /// </summary>
        public override void LoadRelations()
        {
            base.LoadRelations();
            Database database = Table.Database;

            // Clearing first keeps a repeated call from appending the same rows twice.
            Variants.Clear();
            foreach (Model model in database.GetTable("form_item_deal_variant").FindBy("deal_id", Id))
            {
                // The cast assumes the form_item_deal_variant table yields FormItemDealVariant
                // instances; any other model type would throw InvalidCastException here.
                Variants.Add((FormItemDealVariant)model);
            }

            Services.Clear();
            foreach (Model model in database.GetTable("form_item_deal_additional_service").FindBy("deal_id", Id))
            {
                Services.Add((FormItemDealAdditionalService)model);
            }
        }

        /// <summary>
        /// Makes the stored child rows match the in-memory lists: all rows for this deal are
        /// deleted, then each list entry is written again, so an entry removed from a list is gone
        /// from the database afterwards.
        /// </summary>
        public override void UpdateRelations()
        {
            base.UpdateRelations();

            // The delete must run before the save loop; reversed, it would wipe out the rows just
            // written.
            Table.Database.GetTable("form_item_deal_variant").Delete(new Dictionary<string, object>
            {
                ["deal_id"] = Id
            });
            foreach (FormItemDealVariant variant in Variants)
            {
                // Each variant is saved on its own; with an empty list the deal ends up with no
                // variant rows at all.
                variant.Update(false);
            }

            // Same delete-then-rewrite pattern as for variants, applied to the additional-service
            // table.
            Table.Database.GetTable("form_item_deal_additional_service").Delete(new Dictionary<string, object>
            {
                ["deal_id"] = Id
            });
            foreach (FormItemDealAdditionalService service in Services)
            {
                service.Update(false);
            }
        }

        /// <summary>
        /// Removes every variant and additional-service row whose deal_id equals Id, after the base
        /// class handles its own relations; the in-memory lists are left as they are.
        /// </summary>
        public override void DeleteRelations()
        {
            base.DeleteRelations();

            Table.Database.GetTable("form_item_deal_variant").Delete(new Dictionary<string, object>
            {
                ["deal_id"] = Id
            });
            Table.Database.GetTable("form_item_deal_additional_service").Delete(new Dictionary<string, object>
            {
                ["deal_id"] = Id
            });
        }
    }

    /// <summary>
    /// One additional service bought with a deal, such as a paid extra; identified by its text Id
    /// within its deal.
    /// </summary>
    public class FormItemDealAdditionalService : Model
    {
        /// <summary>
        /// Links the service to FormItemDeal.Id and forms half of the composite key.
        /// </summary>
        public long DealId;
        /// <summary>
        /// A string, unlike the deal's numeric Id, and stored in a TEXT column.
        /// </summary>
        public string Id;
        public string Name;
        public long Quantity;
        public float Price;

        public FormItemDealAdditionalService(Table table) : base(table)
        {
        }
    }

    public class FormItemDealAdditionalServiceTable : Table
    {
        /// <summary>
        /// Binds each column name to a field of FormItemDealAdditionalService by reflection; a
        /// field name that does not exist makes Type.GetField return null for that column.
        /// </summary>
        public FormItemDealAdditionalServiceTable(Database database) : base(database, "form_item_deal_additional_service", typeof(FormItemDealAdditionalService))
        {
            Columns = new List<Column>
            {
                new ColumnInteger
                {
                    // deal_id and id are both marked as key columns, so a service id can repeat
                    // across deals but only once within one deal.
                    ColumnName = "deal_id",
                    FieldInfo = ModelType.GetField("DealId"),
                    PrimaryKey = true
                },
                new ColumnText
                {
                    ColumnName = "id",
                    FieldInfo = ModelType.GetField("Id"),
                    PrimaryKey = true
                },
                new ColumnText
                {
                    ColumnName = "name",
                    FieldInfo = ModelType.GetField("Name"),
                },
                new ColumnInteger
                {
                    ColumnName = "quantity",
                    FieldInfo = ModelType.GetField("Quantity"),
                },
                new ColumnReal
                {
                    ColumnName = "price",
                    FieldInfo = ModelType.GetField("Price"),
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

            // Creates the table with the composite primary key (deal_id, id); IF NOT EXISTS lets
            // this statement run again on an existing database without error.
            Migrations = new string[]
            {
                "CREATE TABLE IF NOT EXISTS form_item_deal_additional_service (" +
                    "deal_id INTEGER, " +
                    "id TEXT, " +
                    "name TEXT, " +
                    "quantity INTEGER, " +
                    "price FLOAT, " +
                    "created_at INTEGER, " +
                    "updated_at INTEGER, " +
                    "PRIMARY KEY (deal_id, id)" +
                ")"
            };
        }
    }
}
