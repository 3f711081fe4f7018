namespace IxreVia.BillingSystem.Models
{
    /// <summary>
    /// Link between a marketplace offer and a product of the accounting system.
    /// </summary>
    public class ProductLinked
    {
        public long ItemId;
        public long Ts;
        public long Unlinked;
        public string ProductCode;
        public string ProductName;
        public float Quantity;
        public string Unit;
        public float Price;
        public float VatRate;
    }
}
