/*
 * Hands out one AllegroConnector per Database, creating it on first request and returning that
 * same cached instance on later calls.
 */
using IxreVia.Database;

namespace SolnoRex
{
    public class AllegroConnectorFactory
    {
        private static System.Collections.Generic.Dictionary<Database, AllegroConnector> Connectors = new System.Collections.Generic.Dictionary<Database, AllegroConnector>();

        public static AllegroConnector GetConnector(Database database)
        {
            if (Connectors.ContainsKey(database))
            {
                return Connectors[database];
            }
            // The assignment stores the new connector and yields it, so it is both cached and
            // returned.
            return Connectors[database] = new AllegroConnector(database);
        }
    }
}
