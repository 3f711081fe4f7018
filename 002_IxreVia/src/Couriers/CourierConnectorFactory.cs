/*
 * Keeps a static list of registered connector types and a static map of built connectors keyed by
 * courier connector name. Types must be registered before any lookup. GetConnector matches a
 * courier's Connector string against each registered type's simple class name and builds an
 * instance by reflection, passing the courier to its constructor. The database overload returns
 * the connector for the first stored courier that matches, and throws when there are no couriers
 * or none match.
 */
using System;
using System.Collections.Generic;
using IxreVia.Utilities;

namespace IxreVia.Couriers
{
    public class CourierConnectorFactory
    {
        public static List<Type> AvailableConnectorTypes = new List<Type>();
        private static Dictionary<string, CourierConnector> Connectors = new Dictionary<string, CourierConnector>();

        public static void RegisterConnector(Type connectorType)
        {
            Logger.Debug("CourierConnectorFactory", "Rejestracja łącznika " + connectorType.Name);
            AvailableConnectorTypes.Add(connectorType);
        }

        public static CourierConnector GetConnector(IxreVia.Database.Database database)
        {
            List<IxreVia.Database.Models.Model> couriers = database.GetTable("courier").FindAll();
            if (couriers.Count == 0)
            {
                throw new Exception("Skonfiguruj kuriera");
            }

            // Clearing here means that after a successful call, GetConnectors holds only the
            // connector this call returned.
            CourierConnectorFactory.Connectors.Clear();
            foreach (IxreVia.Database.Models.Couriers.Courier courier in couriers)
            {
                // Parameters are loaded before the connector is built, because the connector
                // receives this same courier instance.
                courier.LoadRelations();
                CourierConnector c = GetConnector(courier);
                if (c != null) {
                    return CourierConnectorFactory.Connectors[courier.Connector] = c;
                }
            }

            throw new Exception("Brak łącznika do kuriera.");
        }

        public static CourierConnector GetConnector(IxreVia.Database.Models.Couriers.Courier courier)
        {
            foreach (Type connectorClass in CourierConnectorFactory.AvailableConnectorTypes)
            {
                if (connectorClass.Name == courier.Connector)
                {
                    // Matching is by class name only. The type needs a public constructor taking a
                    // Courier, or CreateInstance throws.
                    return CourierConnectorFactory.Connectors[courier.Connector] = (CourierConnector)Activator.CreateInstance(connectorClass, new object[] { courier });
                }
            }
            return null;
        }

        public static Dictionary<string, CourierConnector> GetConnectors()
        {
            return CourierConnectorFactory.Connectors;
        }
    }
}
