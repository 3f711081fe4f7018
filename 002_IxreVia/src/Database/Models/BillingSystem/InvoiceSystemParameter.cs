/*
 * One named text value of an invoice system, linked to it by the connector string.
 */
namespace IxreVia.Database.Models.BillingSystem
{
    public class InvoiceSystemParameter : IxreVia.Database.Models.Model
    {
        public string InvoiceSystemConnector;
        public string Name;
        public string Value;

        public InvoiceSystemParameter(IxreVia.Database.Models.Table table) : base(table)
        {
        }
    }
}
