/*
 * Maps invoice_system_parameter onto InvoiceSystemParameter fields, with connector and parameter
 * name together as the key.
 */
using System.Collections.Generic;
using IxreVia.Database;

namespace IxreVia.Database.Models.BillingSystem
{
    public class InvoiceSystemParameterTable : Table
    {
        public InvoiceSystemParameterTable(IxreVia.Database.Database database) : base(database, "invoice_system_parameter", typeof(InvoiceSystemParameter))
        {
            this.Columns = new List<Column>
            {
                new ColumnText {ColumnName = "invoice_system_connector", FieldInfo = this.ModelType.GetField("InvoiceSystemConnector"), PrimaryKey = true },
                new ColumnText {ColumnName = "name", FieldInfo = this.ModelType.GetField("Name"), PrimaryKey = true },
                new ColumnText {ColumnName = "value", FieldInfo = this.ModelType.GetField("Value")},
                new ColumnDateTime {ColumnName = "created_at", FieldInfo = this.ModelType.GetField("CreatedAt")},
                new ColumnDateTime {ColumnName = "updated_at", FieldInfo = this.ModelType.GetField("UpdatedAt")}
            };
            // Both key parts are NOT NULL, so a parameter needs a connector and a name before it
            // is stored. The composite key allows one value per name per connector, which
            // InvoiceSystem.LoadRelations relies on when it fills its map by name.
            this.Migrations = new string[] {
                "CREATE TABLE IF NOT EXISTS invoice_system_parameter (invoice_system_connector TEXT NOT NULL, name TEXT NOT NULL, value TEXT, created_at INTEGER, updated_at INTEGER, " +
                "CONSTRAINT invoice_system_parameter_pkey PRIMARY KEY (invoice_system_connector, name)" +
                ")"
            };
        }
    }
}
