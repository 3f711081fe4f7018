/*
 * One named text setting of a courier, linked to it by the courier's connector string.
 */
namespace IxreVia.Database.Models.Couriers
{
    public class CourierParameter : IxreVia.Database.Models.Model
    {
        public string CourierConnector;
        public string Name;
        public string Value;

        public CourierParameter(IxreVia.Database.Models.Table table) : base(table)
        {
        }
    }
}
