/*
 * Payment method record whose local code column is kept when the record is refreshed, and whose
 * usage number maps to a display label.
 */
namespace IxreVia.Database.Models.Allegro
{
    public class PaymentMethod : IxreVia.Database.Models.Model
    {
        public string Id;
        public string Name;
        public string Image;
        public long Usage;
        public string Code;

        public PaymentMethod(IxreVia.Database.Models.Table table) : base(table)
        {
        }

        public override void Override(Model model, bool preserveColumns = false)
        {
            // Names code as the column to keep, in the same way Shipment keeps its own local
            // columns.
            base.Override(model, preserveColumns, "code");
        }

        public string GetUsageName()
        {
            // Only usage values 1, 2 and 4 have labels. Any other value, 0 or 3 included, returns
            // the unknown label.
            switch (this.Usage)
            {
                case 1:
                    return "Allegro Finanse";
                case 2:
                    return "Zwykły przelew";
                case 4:
                    return "Przy odbiorze";
                default:
                    return "(nieznany)";
            }
        }
    }
}
