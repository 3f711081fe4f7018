/*
 * Payment method of an order, held as a code and a name.
 */
namespace IxreVia.BillingSystem.Models
{
    public class PaymentMethod
    {
        public string Code;
        public string Name;
    }
}
