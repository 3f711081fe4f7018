/*
 * Registers connector classes by type and builds a connector for the first configured invoice
 * system whose Connector value matches a registered type's simple name. The metadata attribute
 * holds the display name that InvoiceSystemConnector.GetName reads back from the class. Types must
 * be registered before GetConnector runs, or no match is found and it throws.
 */
using IxreVia.Database;
using IxreVia.Database.Models.BillingSystem;
using System;
using System.Collections.Generic;

namespace IxreVia.BillingSystem
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InvoiceSystemConnectorMetadata : Attribute
    {
        public string Name;
        public string Version;
        public InvoiceSystemConnectorMetadata(string name)
        {
            Name = name;
            Version = "2.22.112";
        }
    }

    public class InvoiceSystemConnectorFactory
    {
        public static List<Type> AvailableConnectorTypes = new List<Type>();
        private static Dictionary<string, InvoiceSystemConnector> Connectors = new Dictionary<string, InvoiceSystemConnector>();

        public static void RegisterConnector(Type connectorType)
        {
            Utilities.Logger.Debug("InvoiceSystemConnectorFactory", "Rejestracja łącznika " + connectorType.Name);
            AvailableConnectorTypes.Add(connectorType);
        }

        public static InvoiceSystemConnector GetConnector(Database.Database database)
        {
            var invoiceSystems = database.GetTable("invoice_system").FindAll(0, 0);
            if (invoiceSystems.Count == 0)
            {
                throw new Exception("Skonfiguruj system księgowy");
            }
            Connectors.Clear();
            // Rows are tried in the order returned, and the first one whose connector resolves
            // wins; later rows are not loaded.
            foreach (InvoiceSystem invoiceSystem in invoiceSystems)
            {
                invoiceSystem.LoadRelations();
                var connector = GetConnector(invoiceSystem);
                if (connector != null)
                {
                    Connectors[invoiceSystem.Connector] = connector;
                    return connector;
                }
            }
            throw new Exception("Brak łącznika do systemu księgowego.");
        }

        /// <summary>
        /// Matching uses Type.Name, without namespace, and the type needs a public constructor
        /// taking an InvoiceSystem; returns null when nothing matches.
        /// </summary>
        public static InvoiceSystemConnector GetConnector(InvoiceSystem invoiceSystem)
        {
            foreach (Type type in AvailableConnectorTypes)
            {
                if (type.Name == invoiceSystem.Connector)
                {
                    InvoiceSystemConnector result = (InvoiceSystemConnector)Activator.CreateInstance(type, invoiceSystem);
                    Connectors[invoiceSystem.Connector] = result;
                    return result;
                }
            }
            return null;
        }
    }
}
