/*
 * Maps courier_parameter onto CourierParameter fields, keyed by courier connector plus parameter
 * name.
 */
using System.Collections.Generic;
using IxreVia.Database;

namespace IxreVia.Database.Models.Couriers
{
    public class CourierParameterTable : Table
    {
        public CourierParameterTable(IxreVia.Database.Database database) : base(database, "courier_parameter", typeof(CourierParameter))
        {
            this.Columns = new List<Column>
            {
                new ColumnText {ColumnName = "courier_connector", FieldInfo = this.ModelType.GetField("CourierConnector"), PrimaryKey = true },
                new ColumnText {ColumnName = "name", FieldInfo = this.ModelType.GetField("Name"), PrimaryKey = true },
                new ColumnText {ColumnName = "value", FieldInfo = this.ModelType.GetField("Value")},
                new ColumnDateTime {ColumnName = "created_at", FieldInfo = this.ModelType.GetField("CreatedAt")},
                new ColumnDateTime {ColumnName = "updated_at", FieldInfo = this.ModelType.GetField("UpdatedAt")}
            };
            // The composite key gives each courier at most one row per name, which
            // Courier.LoadRelations relies on when it adds rows to its map by name. Both key parts
            // are NOT NULL.
            this.Migrations = new string[] {
                "CREATE TABLE IF NOT EXISTS courier_parameter (courier_connector TEXT NOT NULL, name TEXT NOT NULL, value TEXT, created_at INTEGER, updated_at INTEGER, " +
                "CONSTRAINT courier_parameter_pkey PRIMARY KEY (courier_connector, name)" +
                ")"
            };
        }
    }
}
