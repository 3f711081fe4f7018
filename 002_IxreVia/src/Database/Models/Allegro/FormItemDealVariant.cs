/*
 * Holds one name/value variant choice tied to a deal through DealId; FormItemDeal loads and saves
 * these rows.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreVia.Database.Models.Allegro
{
    public class FormItemDealVariant : Model
    {
        public long DealId;
        public string Name;
        public string Value;

        public FormItemDealVariant(Table table) : base(table)
        {
        }
    }
}
