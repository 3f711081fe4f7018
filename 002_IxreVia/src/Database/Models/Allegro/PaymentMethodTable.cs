/*
 * Maps the payment_method table onto PaymentMethod fields, keyed by a text id. It also counts
 * methods that still lack a local code.
 */
using System.Collections.Generic;

namespace IxreVia.Database.Models.Allegro
{
    public class PaymentMethodTable : IxreVia.Database.Models.Table
    {
        public PaymentMethodTable(IxreVia.Database.Database database) : base(database, "payment_method", typeof(PaymentMethod))
        {
            this.Columns = new List<IxreVia.Database.Models.Column>
            {
                new ColumnText { ColumnName = "id", FieldInfo = ModelType.GetField("Id"), PrimaryKey = true },
                new ColumnText { ColumnName = "name", FieldInfo = ModelType.GetField("Name") },
                new ColumnText { ColumnName = "image", FieldInfo = ModelType.GetField("Image") },
                new ColumnInteger { ColumnName = "usage", FieldInfo = ModelType.GetField("Usage") },
                new ColumnText { ColumnName = "code", FieldInfo = ModelType.GetField("Code") },
                new ColumnDateTime { ColumnName = "created_at", FieldInfo = ModelType.GetField("CreatedAt") },
                new ColumnDateTime { ColumnName = "updated_at", FieldInfo = ModelType.GetField("UpdatedAt") }
            };
            // There is a single migration. id is TEXT NOT NULL, so a method must have an id before
            // it can be stored.
            this.Migrations = new string[]
            {
                "CREATE TABLE IF NOT EXISTS payment_method (id TEXT NOT NULL PRIMARY KEY, name TEXT, image TEXT, usage INTEGER, code TEXT, " +
                "created_at INTEGER, updated_at INTEGER)",
            };
        }

        public long GetCountNew()
        {
            // A method counts as new when code is NULL or an empty string, so clearing the code
            // puts it back into the count. The Count check returns 0 if the query gives back no
            // row.
            List<long> cnt = this.Database.ExecuteScalarQuery<long>("SELECT COUNT(1) as cnt FROM payment_method WHERE code IS NULL OR code = ''", new ColumnInteger() { ColumnName = "cnt" });
            if (cnt.Count > 0)
            {
                return (long)cnt[0];
            }
            else
            {
                return 0;
            }
        }
    }
}
