/*
 * Invoice system record holding its parameters as a name-keyed map of invoice_system_parameter
 * rows, linked by the connector string. LoadRelations fills the map from the database.
 * GetParameterValue and SetParameterValue work only on the map, and SaveParameters writes each
 * entry back.
 */
using System.Collections.Generic;

namespace IxreVia.Database.Models.BillingSystem
{
    public class InvoiceSystem : IxreVia.Database.Models.Model
    {
        public string Connector;
        public string Name;
        public string Version;
        public string CompanyName;
        public string CompanyVatId;
        public Dictionary<string, InvoiceSystemParameter> Parameters = new Dictionary<string, InvoiceSystemParameter>();

        public InvoiceSystem(IxreVia.Database.Models.Table table) : base(table)
        {
        }

        public string GetParameterValue(string name, string defaultValue = "")
        {
            if (!this.Parameters.ContainsKey(name))
            {
                return defaultValue;
            }

            return this.Parameters[name].Value;
        }

        public void SetParameterValue(string name, string value)
        {
            if (!this.Parameters.ContainsKey(name))
            {
                // A name not yet in the map gets a new row created through the parameter table,
                // tagged with its name and this connector.
                this.Parameters[name] = (InvoiceSystemParameter)this.Table.Database.GetTable("invoice_system_parameter").Create();
                this.Parameters[name].Name = name;
                this.Parameters[name].InvoiceSystemConnector = this.Connector;
            }

            this.Parameters[name].Value = value;
        }

        public void SaveParameters()
        {
            foreach (InvoiceSystemParameter param in this.Parameters.Values)
            {
                // The connector is reassigned before each Update, so parameter rows follow the
                // current Connector value.
                param.InvoiceSystemConnector = this.Connector;
                param.Update(false);
            }
        }

        public override void LoadRelations()
        {
            base.LoadRelations();

            IxreVia.Database.Database database = this.Table.Database;
            // Clearing first drops unsaved map entries. Add cannot meet a duplicate name, because
            // the parameter table's key on connector plus name allows one row per name.
            this.Parameters.Clear();
            foreach (InvoiceSystemParameter param in database.GetTable("invoice_system_parameter").FindBy("invoice_system_connector", this.Connector))
            {
                this.Parameters.Add(param.Name, param);
            }
        }

        public override void DeleteRelations()
        {
            base.DeleteRelations();
            // After the base cleanup, removes every parameter row whose connector equals this
            // system's connector.
            this.Table.Database.GetTable("invoice_system_parameter").Delete(new Dictionary<string, object>() {
                { "invoice_system_connector", this.Connector }
            });
        }
    }
}
