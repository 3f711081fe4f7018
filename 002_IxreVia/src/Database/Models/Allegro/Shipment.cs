/*
 * Shipping method record: besides the columns kept on refresh, it formats its delivery time range
 * and its Type flag as display text.
 */
using System;

namespace IxreVia.Database.Models.Allegro
{
    public class Shipment : IxreVia.Database.Models.Model
    {
        public string Id;
        public string Name;
        public long Type;
        public long TimeFrom;
        public long TimeTo;
        public string Code;
        public string Unit;
        public string OwnName;

        public Shipment(IxreVia.Database.Models.Table table) : base(table)
        {
        }

        /// <summary>
        /// Keeps the local code, unit and own name columns when the record is refreshed from
        /// marketplace data.
        /// </summary>
        public override void Override(Model model, bool preserveColumns = false)
        {
            base.Override(model, preserveColumns, "code,unit,own_name");
        }

        public string GetTimesDesc()
        {
            // Concatenates the raw numbers, so TimeFrom 1 and TimeTo 3 give "od 1 do 3 godz."
            return "od " + this.TimeFrom + " do " + this.TimeTo + " godz.";
        }

        public string GetCODDesc()
        {
            // Only Type 2 gives Tak; every other value, including 0, gives Nie.
            switch (this.Type)
            {
                case 2:
                    return "Tak";
                default:
                    return "Nie";
            }
        }
    }
}
