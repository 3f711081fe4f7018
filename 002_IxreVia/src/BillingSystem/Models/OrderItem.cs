/*
 * One order line: name, float quantity and price, and a Product.
 */
namespace IxreVia.BillingSystem.Models
{
    public class OrderItem
    {
        public string Name;
        public float Quantity;
        public float Price;
        public Product Product;
        public string ItemId;
    }
}
