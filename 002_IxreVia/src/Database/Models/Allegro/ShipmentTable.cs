/*
 * Maps the shipment table onto Shipment fields with a text id, and counts shipping methods without
 * a local code. Its migrations first create a table with an integer id, then rebuild it with a
 * text id.
 */
using System;
using System.Collections.Generic;

namespace IxreVia.Database.Models.Allegro
{
    public class ShipmentTable : IxreVia.Database.Models.Table
    {
        public ShipmentTable(IxreVia.Database.Database database) : base(database, "shipment", typeof(Shipment))
        {
            this.Columns = new List<IxreVia.Database.Models.Column>
            {
                new ColumnText { ColumnName = "id", FieldInfo = ModelType.GetField("Id"), PrimaryKey = true },
                new ColumnText { ColumnName = "name", FieldInfo = ModelType.GetField("Name") },
                new ColumnInteger { ColumnName = "type", FieldInfo = ModelType.GetField("Type") },
                new ColumnInteger { ColumnName = "time_from", FieldInfo = ModelType.GetField("TimeFrom") },
                new ColumnInteger { ColumnName = "time_to", FieldInfo = ModelType.GetField("TimeTo") },
                new ColumnText { ColumnName = "code", FieldInfo = ModelType.GetField("Code") },
                new ColumnText { ColumnName = "unit", FieldInfo = ModelType.GetField("Unit") },
                new ColumnText { ColumnName = "own_name", FieldInfo = ModelType.GetField("OwnName") },
                new ColumnDateTime { ColumnName = "created_at", FieldInfo = ModelType.GetField("CreatedAt") },
                new ColumnDateTime { ColumnName = "updated_at", FieldInfo = ModelType.GetField("UpdatedAt") }
            };
            // The rebuild creates shipment_new and copies every row into it. It then renames
            // shipment to shipment_old and shipment_new to shipment; this order must hold, or the
            // rename would collide with an existing name. None of these statements drops
            // shipment_old. The integer id in the first CREATE only takes effect when no shipment
            // table exists yet.
            this.Migrations = new string[]
            {
                "CREATE TABLE IF NOT EXISTS shipment (id INTEGER PRIMARY KEY, name TEXT, type INTEGER, time_from INTEGER, time_to INTEGER, " +
                "code TEXT, unit TEXT, created_at INTEGER, updated_at INTEGER)",
                "ALTER TABLE shipment ADD COLUMN own_name TEXT",
                "CREATE TABLE IF NOT EXISTS shipment_new (" +
                "id TEXT PRIMARY KEY, name TEXT, type INTEGER, time_from INTEGER, time_to INTEGER, code TEXT, unit TEXT, own_name TEXT, created_at INTEGER, updated_at INTEGER " +
                ")",
                "INSERT INTO shipment_new (" +
                "id, name, type, time_from, time_to, code, unit, own_name, created_at, updated_at" +
                ") SELECT " +
                "id, name, type, time_from, time_to, code, unit, own_name, created_at, updated_at " +
                "FROM shipment",
                "ALTER TABLE shipment RENAME TO shipment_old",
                "ALTER TABLE shipment_new RENAME TO shipment"
            };
        }

        public long GetCountNew()
        {
            // A shipping method counts as new when code is NULL or empty. The Count check returns
            // 0 if the query gives back no row.
            List<long> cnt = this.Database.ExecuteScalarQuery<long>("SELECT COUNT(1) as cnt FROM shipment WHERE code IS NULL OR code = ''", new ColumnInteger() { ColumnName = "cnt" });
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
