/*
 * Lazily creates one shared Database at DATABASE_PATH, first creating the folder and an empty file
 * if they are missing. It then registers the application's tables after the version table the
 * constructor adds. DATABASE_PATH must be set before the first GetInstance call, because later
 * changes are ignored once the instance exists. The returned Database is neither opened nor
 * migrated here.
 */
using IxreVia.Database.Models.Allegro;
using IxreVia.Database.Models.BillingSystem;
using IxreVia.Database.Models.Couriers;
using IxreVia.Database.Models.Linker;
using System.IO;

namespace IxreVia.Database
{
    public class DatabaseFactory
    {
        public static string DATABASE_PATH = "";
        private static Database Instance = null;

        public static Database GetInstance()
        {
            if (Instance == null)
            {
                string dir = Path.GetDirectoryName(DATABASE_PATH);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                if (!File.Exists(DATABASE_PATH))
                {
                    // File.Create returns an open stream. Closing it at once leaves an empty file,
                    // which SQLite treats as a new database.
                    File.Create(DATABASE_PATH).Close();
                }

                Instance = new Database(DATABASE_PATH);

                // Each table receives the same Instance it is registered with. Registration order
                // is the order in which the tables are added to Tables.
                Instance.RegisterTable(new AccountTable(Instance));
                Instance.RegisterTable(new FormTable(Instance));
                Instance.RegisterTable(new FormItemTable(Instance));
                Instance.RegisterTable(new FormItemDealTable(Instance));
                Instance.RegisterTable(new FormItemDealAdditionalServiceTable(Instance));
                Instance.RegisterTable(new FormItemDealVariantTable(Instance));
                Instance.RegisterTable(new FormInvoiceDataTable(Instance));
                Instance.RegisterTable(new FormShipmentAddressTable(Instance));
                Instance.RegisterTable(new FormGdAddressTable(Instance));
                Instance.RegisterTable(new FormShipmentTrackingTable(Instance));
                Instance.RegisterTable(new ItemTable(Instance));
                Instance.RegisterTable(new ItemProductTable(Instance));
                Instance.RegisterTable(new ShipmentTable(Instance));
                Instance.RegisterTable(new PaymentMethodTable(Instance));

                Instance.RegisterTable(new InvoiceSystemTable(Instance));
                Instance.RegisterTable(new InvoiceSystemParameterTable(Instance));

                Instance.RegisterTable(new CourierTable(Instance));
                Instance.RegisterTable(new CourierParameterTable(Instance));

                Instance.RegisterTable(new QueueTable(Instance));
            }

            return Instance;
        }
    }
}
