/*
 * Item referenced by an OrderItem: code, name, unit, and float quantity, price and VAT rate.
 */
namespace IxreVia.BillingSystem.Models
{
    public class Product
    {
        public string Code;
        public string Name;
        public string Unit;
        public float Quantity;
        public float Price;
        public float VatRate;
        public string OptimaCode;
    }
}
