/*
 * Plain data holder with no methods: header fields, Buyer and Receiver as Contractor records, a
 * PaymentMethod, and OrderItem lines that each reference a Product. Amounts such as WorthGross are
 * strings and dates are DateTime, so any parsing or format rule lives with the code that fills or
 * reads them.
 */
using System;
using System.Collections.Generic;

namespace IxreVia.BillingSystem.Models
{
    /// <summary>
    /// Order as handed to an accounting system connector, and as read back from it.
    /// </summary>
    public class Order
    {
        public long Id;
        public string Code;
        public string CodeFull;
        public string Number;
        public string InvoiceNumber;
        public string WaybillNumber;
        public string WaybillOperator;
        public bool Canceled;
        public bool InFile;
        public string Path;
        public DateTime IssuedAt;
        public DateTime SoldAt;
        public DateTime PaymentAt;
        public bool Prepaid;
        public PaymentMethod PaymentMethod;
        public Contractor Buyer;
        public Contractor Receiver;
        /// <summary>
        /// Starts as an empty list, so lines can be added without a null check unless the field is
        /// replaced.
        /// </summary>
        public List<OrderItem> Items = new List<OrderItem>();
        public string CollectionPoint;
        public string CollectionPointId;
        public string ShipmentMethod;
        public string ShipmentMethodCode;
        public string ShipmentMethodDesc;
        public string PaymentMethodDesc;
        public string DeliveryAddressDesc;
        public string BuyerLogin;
        public string BuyerMessage;
        public string AccountLogin;
        public string WorthGross;
        public string WorthGrossWithoutShipment;
        public string DocumentType;
    }
}
