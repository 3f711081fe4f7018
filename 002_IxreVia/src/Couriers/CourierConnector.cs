/*
 * Abstract base for courier connectors: each subclass is built around one courier record and
 * supplies start, stop, configure and version members. Its display name comes from a class
 * attribute.
 */
using System;
using System.Windows.Forms;

namespace IxreVia.Couriers
{
    public abstract class CourierConnector
    {
        protected IxreVia.Database.Models.Couriers.Courier Courier;

        public abstract void StartWorking();
        public abstract void StopWorking();
        public abstract DialogResult Configure();
        public abstract String GetVersion();

        public CourierConnector(IxreVia.Database.Models.Couriers.Courier courier)
        {
            this.Courier = courier;
        }

        public virtual String GetName()
        {
            object[] attributes = this.GetType().GetCustomAttributes(typeof(CourierConnectorMetadata), false);
            // Returns the Name of the first matching attribute, since the loop returns on its
            // first pass. It returns null when the class carries no such attribute.
            for (int i = 0; i < attributes.Length; i++)
            {
                return ((CourierConnectorMetadata)attributes[i]).Name;
            }
            return null;
        }
    }
}
