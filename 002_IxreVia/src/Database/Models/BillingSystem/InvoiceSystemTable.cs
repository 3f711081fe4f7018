/*
 * Maps invoice_system onto InvoiceSystem fields, keyed by the connector string that also links
 * parameter rows. It also counts configured systems.
 */
using System.Collections.Generic;
using IxreVia.Database;

namespace IxreVia.Database.Models.BillingSystem
{
    public class InvoiceSystemTable : Table
    {
        public InvoiceSystemTable(IxreVia.Database.Database database) : base(database, "invoice_system", typeof(InvoiceSystem))
        {
            this.Columns = new List<Column>
            {
                new ColumnText {ColumnName = "connector", FieldInfo = this.ModelType.GetField("Connector"), PrimaryKey = true },
                new ColumnText {ColumnName = "name", FieldInfo = this.ModelType.GetField("Name")},
                new ColumnText {ColumnName = "version", FieldInfo = this.ModelType.GetField("Version")},
                new ColumnText {ColumnName = "company_name", FieldInfo = this.ModelType.GetField("CompanyName")},
                new ColumnText {ColumnName = "company_vat_id", FieldInfo = this.ModelType.GetField("CompanyVatId")},
                new ColumnDateTime {ColumnName = "created_at", FieldInfo = this.ModelType.GetField("CreatedAt")},
                new ColumnDateTime {ColumnName = "updated_at", FieldInfo = this.ModelType.GetField("UpdatedAt")}
            };
            // connector is the primary key, so at most one row can exist per connector name.
            this.Migrations = new string[] {
                "CREATE TABLE IF NOT EXISTS invoice_system (connector TEXT PRIMARY KEY, name TEXT, version TEXT, company_name TEXT, company_vat_id TEXT, created_at INTEGER, updated_at INTEGER)"
            };
        }

        public long GetInvoiceSystemCount()
        {
            // COUNT gives one row even for an empty table, with the value 0; the fallback covers a
            // result list with no row.
            List<long> item = this.Database.ExecuteScalarQuery<long>("SELECT COUNT(1) as cnt FROM invoice_system", new ColumnInteger() { ColumnName = "cnt"});
            if (item.Count > 0)
            {
                return (long)item[0];
            }
            return 0;
        }
    }
}
