/*
 * Maps the courier table onto Courier fields, keyed by the connector name that the factory matches
 * against registered connector classes.
 */
using System.Collections.Generic;
using IxreVia.Database;

namespace IxreVia.Database.Models.Couriers
{
    public class CourierTable : Table
    {
        public CourierTable(IxreVia.Database.Database database) : base(database, "courier", typeof(Courier))
        {
            this.Columns = new List<Column>
            {
                new ColumnText {ColumnName = "connector", FieldInfo = this.ModelType.GetField("Connector"), PrimaryKey = true },
                new ColumnText {ColumnName = "name", FieldInfo = this.ModelType.GetField("Name")},
                new ColumnDateTime {ColumnName = "created_at", FieldInfo = this.ModelType.GetField("CreatedAt")},
                new ColumnDateTime {ColumnName = "updated_at", FieldInfo = this.ModelType.GetField("UpdatedAt")}
            };
            this.Migrations = new string[] {
                "CREATE TABLE IF NOT EXISTS courier (connector TEXT PRIMARY KEY, name TEXT, created_at INTEGER, updated_at INTEGER)"
            };
        }

        public long GetCourierCount()
        {
            // COUNT gives one row even when the table is empty, with the value 0. A result of 0
            // matches the case where the factory's database lookup throws for lack of couriers.
            List<long> item = this.Database.ExecuteScalarQuery<long>("SELECT COUNT(1) as cnt FROM courier", new ColumnInteger() { ColumnName = "cnt"});
            if (item.Count > 0)
            {
                return (long)item[0];
            }
            return 0;
        }
    }
}
