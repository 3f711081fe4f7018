/*
 * Holds one product line tied to an item through ItemId; Item uses Quantity, Price and ProductCode
 * to build its code summary and total worth.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreVia.Database.Models.Allegro
{
    public class ItemProduct : Model
    {
        public long ItemId;
        public string ProductCode;
        public string ProductName;
        public float Quantity;
        public string Unit;
        public float Price;
        public float VatRate;
        public long Ts;
        public float Stock;

        public ItemProduct(Table table) : base(table)
        {
        }
    }
}
