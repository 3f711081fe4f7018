/*
 * Courier record whose parameters live in courier_parameter, keyed by the courier's connector
 * string and loaded into a name-keyed map. The factory calls LoadRelations before handing the
 * courier to a connector, which can then read settings with GetParameterValue. Edits stay in the
 * map until SaveParameters writes them.
 */
using System.Collections.Generic;

namespace IxreVia.Database.Models.Couriers
{
    public class Courier : IxreVia.Database.Models.Model
    {
        public string Connector;
        public string Name;
        public Dictionary<string, CourierParameter> Parameters = new Dictionary<string, CourierParameter>();

        public Courier(IxreVia.Database.Models.Table table) : base(table)
        {
        }

        public string GetParameterValue(string name, string defaultValue = "")
        {
            // An unknown name returns defaultValue, which is an empty string unless one is given.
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
                // A name not yet in the map gets a new row created through courier_parameter,
                // tagged with its name and this courier's connector.
                this.Parameters[name] = (CourierParameter)this.Table.Database.GetTable("courier_parameter").Create();
                this.Parameters[name].Name = name;
                this.Parameters[name].CourierConnector = this.Connector;
            }

            this.Parameters[name].Value = value;
        }

        public void SaveParameters()
        {
            foreach (CourierParameter param in this.Parameters.Values)
            {
                // Reassigning the connector before each Update keeps every row pointing at the
                // current courier.
                param.CourierConnector = this.Connector;
                param.Update(false);
            }
        }

        public override void LoadRelations()
        {
            base.LoadRelations();

            IxreVia.Database.Database database = this.Table.Database;
            // Clearing first means a reload discards edits not yet saved.
            this.Parameters.Clear();
            foreach (CourierParameter param in database.GetTable("courier_parameter").FindBy("courier_connector", this.Connector))
            {
                this.Parameters.Add(param.Name, param);
            }
        }

        public override void DeleteRelations()
        {
            base.DeleteRelations();
            // After the base cleanup, removes every parameter row whose courier_connector equals
            // this courier's connector.
            this.Table.Database.GetTable("courier_parameter").Delete(new Dictionary<string, object>() {
                { "courier_connector", this.Connector }
            });
        }
    }
}
