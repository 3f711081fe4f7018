/*
 * Command-line front end of the program. Start prepares the app, optionally overrides the API
 * address, registers two accounting connectors and binds each background task id to its work. It
 * must run before Run, since synchronization only queues tasks by id. With no argument, Run queues
 * five tasks per enabled account and one update per form that needs it, waits until the task
 * manager has archived each one and prints every status. Other commands open a dialog or change
 * one database row and print the outcome. Exit codes are 0 for success, 1 for failure or cancel,
 * and 2 otherwise.
 */
using IxreVia.BillingSystem;
using IxreVia.BillingSystem.Forms;
using IxreVia.Database;
using IxreVia.Database.Models;
using IxreVia.Database.Models.Allegro;
using IxreVia.Database.Models.BillingSystem;
using IxreVia.Forms;
using IxreVia.TaskManager;
using IxreVia.Utilities;
using JalreVia;
using RenneNix;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Form = IxreVia.Database.Models.Allegro.Form;

namespace SolnoRex
{
    /// <summary>
    /// The program's start: the core, the accounting plug-ins and the background tasks. With no
    /// argument it makes one synchronization pass; the commands stand in for the main window.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed with exit code 2 whenever no case in Run matches, including a known command
        /// given too few arguments.
        /// </summary>
        public const string USAGE = "Użycie: SolnoRex.exe [licence | configure <łącznik> | account <login> | export <id zamówienia> | file <id zamówienia> | payment <id formy płatności> | link <id aukcji> <kod produktu> [ilość] | set <tabela> <id> <kolumna>=<wartość> …]";

        [STAThread]
        public static int Main(string[] args)
        {
            Start();
            return Run(args);
        }

        public static void Start()
        {
            App.InitializeAllegro(App.VERSION);

            // An empty or missing ApiUrl setting leaves API.URL at its own default.
            string apiUrl = ConfigurationManager.AppSettings["ApiUrl"];
            if (!string.IsNullOrEmpty(apiUrl))
            {
                API.URL = apiUrl;
            }

            InvoiceSystemConnectorFactory.RegisterConnector(typeof(InvoiceSystemOptimaConnector));
            InvoiceSystemConnectorFactory.RegisterConnector(typeof(InvoiceSystemTestConnector));

            TaskManagerImpl tasks = App.TaskManager;
            // Each executor looks up the account named by its "account" parameter; Synchronize
            // sets that parameter to the login.
            tasks.RegisterExecutor(TaskExecution.ID_ALLEGRO_FETCH_ITEMS, "Pobieranie aukcji", (execution, manager) =>
                Connector().FetchItems(Account(execution), (partNo, partCount, pageNumber, pageSize, totalCount) =>
                    Logger.Info("Program", "Pobrano stronę " + pageNumber + " aukcji (" + totalCount + " w sumie)")));
            tasks.RegisterExecutor(TaskExecution.ID_ALLEGRO_FETCH_PAYMENT_METHODS, "Pobieranie form płatności", (execution, manager) =>
                Connector().FetchPaymentMethods(Account(execution)));
            tasks.RegisterExecutor(TaskExecution.ID_ALLEGRO_FETCH_SHIPMENTS, "Pobieranie sposobów dostawy", (execution, manager) =>
                Connector().FetchShipments(Account(execution)));
            // The page callback always returns true and only logs each page.
            tasks.RegisterExecutor(TaskExecution.ID_ALLEGRO_FETCH_ORDERS, "Pobieranie zamówień", (execution, manager) =>
                Connector().FetchPostBuyForms(Account(execution), (pageNumber, pageSize, totalCount, orderIds) =>
                {
                    Logger.Info("Program", "Pobrano stronę " + pageNumber + " zamówień (" + totalCount + " w sumie)");
                    return true;
                }));
            tasks.RegisterExecutor(TaskExecution.ID_INVOICESYSTEM_GET_STOCKS, "Synchronizacja stanów magazynowych", (execution, manager) =>
                SynchronizeStocks(Account(execution)));
            // The update task takes its form from the "form" parameter, which Synchronize sets to
            // the form's id.
            tasks.RegisterExecutor(TaskExecution.ID_INVOICESYSTEM_UPDATE_ORDER, "Aktualizacja zamówienia", (execution, manager) =>
                AllegroConnector.UpdateForm(InvoiceSystemConnectorFactory.GetConnector(DatabaseFactory.GetInstance()), (Form)DatabaseFactory.GetInstance().GetTable("form").Find(execution.Parameters["form"])));
        }

        private static AllegroConnector Connector()
        {
            return AllegroConnectorFactory.GetConnector(DatabaseFactory.GetInstance());
        }

        /// <summary>
        /// Throws, so a task for a login no longer in the database fails with a message instead of
        /// passing null on.
        /// </summary>
        private static Account Account(TaskExecution execution)
        {
            return (Account)DatabaseFactory.GetInstance().GetTable("account").Find(execution.Parameters["account"]) ?? throw new Exception("Brak konta " + execution.Parameters["account"]);
        }

        /// <summary>
        /// The accounting system's stock of the account's items kept in step: each item gets the
        /// whole bundles that its products' stock allows, and its offer is updated on Allegro.
        /// </summary>
        private static void SynchronizeStocks(Account account)
        {
            Database database = DatabaseFactory.GetInstance();
            // Only items with StockSynch above 0 take part.
            List<Item> items = database.GetTable("item").FindBy("account_login", account.Login).Cast<Item>().Where(item => item.StockSynch > 0).ToList();
            // Returns before any request to the accounting system when there is nothing to update.
            if (items.Count == 0)
            {
                return;
            }

            // LoadRelations fills item.Products, which both the stock request and the loop below
            // read.
            items.ForEach(item => item.LoadRelations());
            // One request covers the distinct product codes of all items.
            Dictionary<string, double> stocks = InvoiceSystemConnectorFactory.GetConnector(database).GetStocks(items.SelectMany(item => item.Products).Select(product => product.ProductCode).Distinct().ToList());

            var toPublish = new List<Offer>();
            var toUnpublish = new List<Offer>();
            // Items without linked products are skipped, so their stock and offer stay as they
            // are.
            foreach (Item item in items.Where(item => item.Products.Count > 0))
            {
                foreach (ItemProduct product in item.Products)
                {
                    // A code the accounting system did not return counts as stock 0.
                    product.Stock = stocks.ContainsKey(product.ProductCode) ? (float)stocks[product.ProductCode] : 0;
                }
                // Whole bundles: each product gives floor(stock / quantity per bundle), and the
                // smallest result wins. Example: stock 7 at 2 per bundle gives 3 and stock 10 at 1
                // gives 10, so the item's stock is 3. A product with quantity 0 makes the item's
                // stock 0.
                item.Stock = item.Products.Min(product => product.Quantity > 0 ? (long)Math.Floor(product.Stock / product.Quantity) : 0);
                item.StockAt = Utils.Now();
                // Saved before Allegro is told, so a failed offer update still leaves the new
                // stock stored locally.
                item.Update(false);
                item.Products.ForEach(product => product.Update(false));

                // On success the offer is collected into toPublish or toUnpublish. A failure is
                // logged and the loop goes on.
                if (!AllegroConnector.UpdateOfferStock(account, item, toPublish, toUnpublish))
                {
                    Logger.Error("Program", "Nie udało się przekazać stanu aukcji " + item.Id + " do Allegro.pl");
                }
            }

            // After every stock update, a single publish call and a single unpublish call cover
            // all the collected offers.
            AllegroConnector.PublishOffers(account, toPublish);
            AllegroConnector.UnpublishOffers(account, toUnpublish);
        }

        public static int Run(string[] args)
        {
            Database database = DatabaseFactory.GetInstance();
            // No argument gives "", which starts synchronization.
            string command = args.Length > 0 ? args[0] : "";
            string argument = args.Length > 1 ? args[1] : null;

            try
            {
                switch (command)
                {
                    case "":
                        return Synchronize(database);
                    case "licence":
                        new LicenceLoadForm().ShowDialog();
                        Console.WriteLine("Licencja: " + Licence.Type.ToUpper() + " " + Licence.Id);
                        return 0;
                    // When a guard fails, control drops through to the usage text rather than
                    // throwing.
                    case "configure" when argument != null:
                        return Configure(database, argument);
                    case "account" when argument != null:
                        // A login not yet in the database is created and saved first. Only a
                        // CheckAccount result of "OK" gives exit code 0.
                        Account account = (Account)database.GetTable("account").Find(argument);
                        if (account == null)
                        {
                            account = (Account)database.GetTable("account").Create(new Dictionary<string, object> { { "login", argument } });
                            account.Update(false);
                        }
                        string result = Connector().CheckAccount(account);
                        Console.WriteLine(result);
                        return result == "OK" ? 0 : 1;
                    case "export" when argument != null:
                        Form form = FindForm(database, argument);
                        // The error is kept rather than rethrown, so the form's status and message
                        // are printed either way.
                        Exception error = null;
                        try
                        {
                            AllegroConnector.ExportForm(InvoiceSystemConnectorFactory.GetConnector(database), form);
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Program", e);
                            error = e;
                        }
                        Console.WriteLine(form.Status + ": " + form.Message);
                        // The exception text is printed only when it differs from the form's
                        // message.
                        if (error != null && error.Message != form.Message)
                        {
                            Console.WriteLine(error.Message);
                        }
                        // An incomplete form counts as a failure even when the export threw
                        // nothing.
                        return error != null || form.Status == Form.STATUS_INCOMPLETE ? 1 : 0;
                    case "file" when argument != null:
                        // "(brak pliku)" is printed when FileForm returns null.
                        Console.WriteLine(AllegroConnector.FileForm(InvoiceSystemConnectorFactory.GetConnector(database), FindForm(database, argument)) ?? "(brak pliku)");
                        return 0;
                    case "payment" when argument != null:
                        return MapPaymentMethod(database, argument);
                    case "link" when args.Length > 2:
                        // The bundle quantity defaults to 1 when the fourth argument is absent.
                        return Link(database, argument, args[2], args.Length > 3 ? Utils.StringToFloat(args[3]) : 1);
                    case "set" when args.Length > 3:
                        // Every argument after the row id is a column=value assignment.
                        return Set(database.GetTable(argument), args[2], args.Skip(3));
                }
            }
            catch (Exception e)
            {
                Logger.Error("Program", e);
                Console.WriteLine(e.Message);
                return 1;
            }

            Console.WriteLine(USAGE);
            return 2;
        }

        private static Form FindForm(Database database, string id)
        {
            return (Form)database.GetTable("form").Find(id) ?? throw new Exception("Brak zamówienia " + id);
        }

        private static int Synchronize(Database database)
        {
            var queued = new List<TaskExecution>();
            // Accounts with Enabled at 0 or below get no tasks.
            foreach (Account account in database.GetTable("account").FindAll().Cast<Account>().Where(account => account.Enabled > 0))
            {
                foreach (int id in new[] { TaskExecution.ID_ALLEGRO_FETCH_SHIPMENTS, TaskExecution.ID_ALLEGRO_FETCH_PAYMENT_METHODS, TaskExecution.ID_ALLEGRO_FETCH_ITEMS, TaskExecution.ID_ALLEGRO_FETCH_ORDERS, TaskExecution.ID_INVOICESYSTEM_GET_STOCKS })
                {
                    // Each TaskExecution is kept so its completion and status can be checked
                    // below.
                    queued.Add(App.TaskManager.Run(id, new Dictionary<string, string> { { "account", account.Login } }));
                }
            }
            foreach (Form form in ((FormTable)database.GetTable("form")).GetFormsToUpdate())
            {
                queued.Add(App.TaskManager.Run(TaskExecution.ID_INVOICESYSTEM_UPDATE_ORDER, new Dictionary<string, string> { { "form", form.Id } }));
            }

            // Polls every 200 ms until each queued execution appears in the manager's archive,
            // then stops the manager.
            App.TaskManager.Start();
            while (queued.Any(task => !App.TaskManager.Archive.Contains(task)))
            {
                Thread.Sleep(200);
            }
            App.TaskManager.Stop();

            foreach (TaskExecution task in queued)
            {
                // Prints one line per task: its name, parameter values and status, plus the
                // message in parentheses when there is one.
                Console.WriteLine(App.TaskManager.GetTaskName(task.Id) + " " + string.Join(" ", task.Parameters.Values) + ": " + task.Status + (string.IsNullOrEmpty(task.Message) ? "" : " (" + task.Message + ")"));
            }

            // Exit code 0 only if every task succeeded. With no enabled account and no form to
            // update, the empty list also gives 0.
            return queued.All(task => task.Status == TaskExecution.StatusEnum.SUCCESS) ? 0 : 1;
        }

        private static int Configure(Database database, string connectorName)
        {
            // The row is keyed by connector name. A missing row is created, but it is stored only
            // after the dialog is confirmed.
            InvoiceSystem invoiceSystem = (InvoiceSystem)database.GetTable("invoice_system").Find(connectorName);
            if (invoiceSystem == null)
            {
                invoiceSystem = (InvoiceSystem)database.GetTable("invoice_system").Create(new Dictionary<string, object> { { "connector", connectorName } });
            }
            invoiceSystem.LoadRelations();

            // A name that no registered connector handles throws, which ends in exit code 1.
            InvoiceSystemConnector connector = InvoiceSystemConnectorFactory.GetConnector(invoiceSystem) ?? throw new Exception("Nieznany łącznik " + connectorName);
            // Cancelling the dialog saves nothing and returns 1.
            if (connector.Configure() != DialogResult.OK)
            {
                Console.WriteLine("Anulowano");
                return 1;
            }

            invoiceSystem.Update(false);
            Console.WriteLine("Zapisano konfigurację: " + invoiceSystem.Name + " (" + invoiceSystem.CompanyName + ")");
            return 0;
        }

        private static int MapPaymentMethod(Database database, string id)
        {
            PaymentMethod paymentMethod = (PaymentMethod)database.GetTable("payment_method").Find(id) ?? throw new Exception("Brak formy płatności " + id);
            var form = new PaymentMethodSearchForm();
            // The current code is handed to the dialog as its selection before the dialog opens.
            form.SelectedPaymentMethod = new IxreVia.BillingSystem.Models.PaymentMethod { Code = paymentMethod.Code };
            form.Initialize(InvoiceSystemConnectorFactory.GetConnector(database));

            if (form.ShowDialog() != DialogResult.OK)
            {
                Console.WriteLine("Anulowano");
                return 1;
            }

            // Only the chosen code is stored; the method's name is printed unchanged next to it.
            paymentMethod.Code = form.SelectedPaymentMethod.Code;
            paymentMethod.Update(false);
            Console.WriteLine(paymentMethod.Name + " = " + paymentMethod.Code);
            return 0;
        }

        /// <summary>
        /// Links an offer to a product of the accounting system (the "Aukcje" tab): the link is made
        /// with price 0, so that an order line's price is spread over the bundle.
        /// </summary>
        private static int Link(Database database, string itemId, string code, float quantity)
        {
            // The id is parsed as a long, so a non-numeric id throws and gives exit code 1.
            Item item = (Item)database.GetTable("item").Find(long.Parse(itemId)) ?? throw new Exception("Brak aukcji " + itemId + ". Pobierz aukcje synchronizacją.");
            // Search results must match the code exactly; a merely similar product is not
            // accepted.
            var product = InvoiceSystemConnectorFactory.GetConnector(database).SearchForProducts(code).FirstOrDefault(found => found.Code == code) ?? throw new Exception("Brak produktu " + code + " w systemie księgowym");

            Table table = database.GetTable("item_product");
            // An existing link for this item and code is updated, not duplicated.
            ItemProduct itemProduct = (ItemProduct)table.Find(item.Id, code) ?? (ItemProduct)table.Create(new Dictionary<string, object> { { "item_id", item.Id }, { "product_code", code } });
            itemProduct.ProductName = product.Name;
            itemProduct.Unit = product.Unit;
            itemProduct.VatRate = product.VatRate;
            itemProduct.Quantity = quantity;
            itemProduct.Price = 0;
            itemProduct.Update(false);

            // Reloaded so the printed product codes include the link just saved.
            item.LoadRelations();
            Console.WriteLine(item.Id + " " + item.Title + ": " + item.GetProductCodes());
            return 0;
        }

        /// <summary>
        /// Sets stored settings of one row (the tabs "Konta Allegro.pl", "Sposoby dostawy" and
        /// "Aukcje"); nothing is saved when a column is unknown.
        /// </summary>
        private static int Set(Table table, string id, IEnumerable<string> assignments)
        {
            // The row id text is converted to the primary key's field type, e.g. "123" becomes a
            // long for a long key.
            Column key = table.Columns.First(column => column.PrimaryKey);
            Model model = table.Find(Convert.ChangeType(id, key.FieldInfo.FieldType, CultureInfo.InvariantCulture)) ?? throw new Exception("Brak wiersza " + id + " w tabeli " + table.TableName);

            foreach (string assignment in assignments)
            {
                // Matched on the name followed by "=", so "price_net=5" can never select a column
                // named price.
                Column column = table.Columns.FirstOrDefault(found => assignment.StartsWith(found.ColumnName + "=")) ?? throw new Exception("Nieznana kolumna " + assignment.Split('=')[0] + " w tabeli " + table.TableName);
                // The text after "name=" is converted with the invariant culture, e.g. "12.5" into
                // a float field. A value that cannot be converted throws before anything is saved.
                column.FieldInfo.SetValue(model, Convert.ChangeType(assignment.Substring(column.ColumnName.Length + 1), column.FieldInfo.FieldType, CultureInfo.InvariantCulture));
            }

            // All assignments are written in one save, after every one of them has been applied.
            model.Update(false);
            Console.WriteLine("Zapisano " + table.TableName + " " + id);
            return 0;
        }
    }
}
