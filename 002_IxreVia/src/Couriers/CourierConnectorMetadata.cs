/*
 * Class attribute carrying a connector's display name, read by GetName; the version is fixed by
 * the constructor.
 */
using System;

namespace IxreVia.Couriers
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CourierConnectorMetadata : Attribute
    {
        public string Name;
        public string Version;

        public CourierConnectorMetadata(String name)
        {
            this.Name = name;
            this.Version = "2.22.112";
        }
    }
}
