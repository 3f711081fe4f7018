/*
 * Drives the program's command-line entry point in-process and checks what it prints and stores.
 * It covers a full synchronization pass with no arguments; the configure, payment, set, link,
 * export, file and account commands; the licence dialog; and calls to the licence server. Run
 * captures the output of a command, and OnlyInvoiceSystem leaves exactly one invoice system
 * configured, or none. The tests rely on the Allegro account authorized in the constructor. Any
 * form or message box a command opens must be answered through Dialogs before the command runs.
 */
using IxreVia.Database.Models.Allegro;
using IxreVia.Database.Models.BillingSystem;
using IxreVia.Forms;
using IxreVia.BillingSystem.Forms;
using IxreVia.Utilities;
using JalreVia;
using SolnoRex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Tests.Allegro;
using Tests.Plugins;
using Xunit;
using Form = IxreVia.Database.Models.Allegro.Form;

namespace Tests.Program
{
    /// <summary>
    /// The program's start and its commands, over the stand-ins that the test command starts.
    /// </summary>
    [Collection("App")]
    public class ProgramTests
    {
        private readonly Account account;

        public ProgramTests(AppFixture app)
        {
            // Authorizing here gives every test an account for FetchItems, FetchShipments and
            // FetchPostBuyForms.
            account = AllegroConnectorTests.Authorized(AllegroConnectorFactory.GetConnector(Data.Db));
        }

        /// <summary>
        /// Replaces Console.Out with a StringWriter and restores it in finally, so an exception
        /// from the program does not leave later tests writing into the buffer. The exit code comes
        /// back through result: the tests below expect 0 on success, 1 when a command fails and 2
        /// for a usage error.
        /// </summary>
        private static string Run(out int result, params string[] args)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                result = SolnoRex.Program.Run(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// The empty filter deletes every invoice_system row. The given system is then saved with
        /// its parameters, so it is the only one configured; null leaves the table empty.
        /// </summary>
        private static void OnlyInvoiceSystem(InvoiceSystem invoiceSystem)
        {
            Data.Db.GetTable("invoice_system").Delete(new Dictionary<string, object>());
            if (invoiceSystem != null)
            {
                invoiceSystem.Update(false);
                invoiceSystem.SaveParameters();
            }
        }

        [Fact]
        public void SynchronizationPassRunsEveryTaskAndStoresTheResults()
        {
            // Disables every other account so the pass works only with the test login.
            foreach (Account other in Data.Db.GetTable("account").FindAll().Cast<Account>().Where(a => a.Login != AllegroConnectorTests.LOGIN))
            {
                other.Enabled = 0;
                other.Update(false);
            }
            // Turns on send_package_info for the test account through the set command before the
            // pass runs.
            Run(out int result, "set", "account", AllegroConnectorTests.LOGIN, "send_package_info=1");
            OnlyInvoiceSystem(OptimaConnectorTests.Configured("InvoiceSystemOptimaConnector"));

            // A form already exported as order A-1000 and waiting in invoicing status, so the pass
            // has an order to update.
            var exported = (Form)Data.Db.GetTable("form").Create(new Dictionary<string, object>
            {
                { "id", AllegroConnectorTests.FORM_COD }, { "account_login", AllegroConnectorTests.LOGIN }, { "surcharges_list", "" },
                { "order_code", "A-1000" }, { "status", Form.STATUS_INVOICING }, { "exported_at", Utils.DateTimeToUnixTime(Utils.Now()) }
            });
            exported.Update(false);
            // Creates item 7001 for the login. The link command ties it to 2 units of PROD1,
            // echoed as "2x PROD1", and stock_synch=1 adds it to stock synchronization.
            Data.Item(7001, AllegroConnectorTests.LOGIN);
            Assert.Contains(": 2x PROD1", Run(out result, "link", "7001", "PROD1", "2"));
            Run(out result, "set", "item", "7001", "stock_synch=1");

            // Running with no arguments performs the synchronization pass.
            string output = Run(out result);

            Assert.Equal(0, result);
            Assert.Contains("Aktualizacja zamówienia " + AllegroConnectorTests.FORM_COD + ": SUCCESS", output);
            Assert.Contains("Synchronizacja stanów magazynowych " + AllegroConnectorTests.LOGIN + ": SUCCESS", output);

            // Reloads the form from the table so the asserts see the stored state: finished, with
            // invoice number, waybill, items and tracking filled in.
            exported = (Form)Data.Db.GetTable("form").Find(AllegroConnectorTests.FORM_COD);
            exported.LoadRelations();
            Assert.Equal(Form.STATUS_FINISHED, exported.Status);
            Assert.Equal("FS/1/2026", exported.InvoiceNumber);
            Assert.Equal("00123456789", exported.WaybillNumber);
            Assert.Equal(2, exported.Items.Count);
            Assert.Contains(exported.ShipmentTracking, tracking => tracking.PackageId == "00123456789");

            var item = (Item)Data.Db.GetTable("item").Find(7001L);
            Assert.Equal(1, item.StockSynch);
            Assert.Equal(6, item.Stock);
            // Fetching the items again returns QuantityStart 6, the same as the local stock after
            // synchronization.
            AllegroConnectorFactory.GetConnector(Data.Db).FetchItems(account, (part, parts, page, size, total) => { });
            Assert.Equal(6, ((Item)Data.Db.GetTable("item").Find(7001L)).QuantityStart);
        }

        [Fact]
        public void CommandsConfigureExportFileMapAndCheck()
        {
            string folder = AppFixture.NewFolder("program-commands");
            // Clears all invoice systems so configure stores only the test connector.
            OnlyInvoiceSystem(null);
            Dialogs.Answer<InvoiceSystemTestForm>(form =>
            {
                Dialogs.Set(form, "PathTextBox", folder);
                Dialogs.Press(form, "OkButton");
            });
            Assert.Contains("Zapisano konfigurację: Simple XML Connector", Run(out int result, "configure", nameof(InvoiceSystemTestConnector)));
            Assert.Equal(0, result);

            // The "online" method starts with an empty code. The payment command opens the search
            // form, and the second column of the selected row becomes the stored code.
            Data.Save<PaymentMethod>("payment_method", new Dictionary<string, object> { { "id", "online" }, { "name", "Płatność online" }, { "code", "" }, { "usage", 1L } });
            Dialogs.Answer<PaymentMethodSearchForm>(form =>
            {
                var list = (ListView)Dialogs.Find(form, "PaymentMethodListView");
                list.Items.Cast<ListViewItem>().Single(row => row.SubItems[1].Text == "płatność on-line").Selected = true;
                Dialogs.Press(form, "OkButton");
            });
            Assert.Contains("Płatność online = płatność on-line", Run(out result, "payment", "online"));
            Assert.Equal("płatność on-line", ((PaymentMethod)Data.Db.GetTable("payment_method").Find("online")).Code);

            AllegroConnector connector = AllegroConnectorFactory.GetConnector(Data.Db);
            connector.FetchShipments(account);
            connector.FetchItems(account, (part, parts, page, size, total) => { });
            // Removing item 7002's product links lets the link command show both the
            // missing-product error and a new link. Without a quantity the link uses 1, printed as
            // "1x PROD2".
            Data.Db.GetTable("item_product").Delete(new Dictionary<string, object> { { "item_id", 7002L } });
            // An unknown column makes the whole set command fail with exit code 1. The valid
            // code=TRANSPORT in the same call is not saved either, as the empty Code shows; the
            // next call then sets it alone.
            Assert.Contains("Nieznana kolumna kod w tabeli shipment", Run(out result, "set", "shipment", "2488f7b7-5d1c-4d65-b85c-4cbcf253fd93", "code=TRANSPORT", "kod=X"));
            Assert.Equal(1, result);
            Assert.Equal("", ((Shipment)Data.Db.GetTable("shipment").Find("2488f7b7-5d1c-4d65-b85c-4cbcf253fd93")).Code);
            Run(out result, "set", "shipment", "2488f7b7-5d1c-4d65-b85c-4cbcf253fd93", "code=TRANSPORT");
            Assert.Contains("Brak produktu PROD99", Run(out result, "link", "7002", "PROD99"));
            Assert.Equal(1, result);
            Assert.Contains(": 1x PROD2", Run(out result, "link", "7002", "PROD2"));
            // Fetches a pickup form and a canceled form; the callback returns true for every page.
            connector.FetchPostBuyForms(account, new[] { AllegroConnectorTests.FORM_PICKUP, AllegroConnectorTests.FORM_CANCELED }, (page, size, total, ids) => true);
            // Exporting the pickup form prints only its new status, and the order file appears in
            // the folder set by configure. The canceled form is refused with exit code 1.
            Assert.Equal("invoicing:", Run(out result, "export", AllegroConnectorTests.FORM_PICKUP).Trim());
            Assert.Contains("jest oznaczone jako zakończone lub anulowane", Run(out result, "export", AllegroConnectorTests.FORM_CANCELED));
            Assert.Equal(1, result);
            Assert.True(File.Exists(Path.Combine(folder, "AL-29aa1c40-90002.xml")));
            // For the exported order the file command prints "(brak pliku)". An unknown order code
            // fails with exit code 1.
            Assert.Equal("(brak pliku)", Run(out result, "file", AllegroConnectorTests.FORM_PICKUP).Trim());
            Assert.Contains("Brak zamówienia brak", Run(out result, "file", "brak"));
            Assert.Equal(1, result);

            // Accepts any message box the account command shows, so adding a new login needs no
            // user.
            Dialogs.AnswerMessages(text => { });
            Assert.Equal("OK", Run(out result, "account", "nowe_konto").Trim());
            Assert.NotNull(Data.Db.GetTable("account").Find("nowe_konto"));

            // export without a form id prints the usage text and exits with 2.
            Assert.StartsWith("Użycie:", Run(out result, "export"));
            Assert.Equal(2, result);
        }

        [Fact]
        public void LicenceDialogRefusesEmptyFieldsMissingTermsAndRefusedKeys()
        {
            var messages = new List<string>();
            // Collects four message texts in order. Each press of button1 while something is
            // missing or refused adds one: no key or e-mail, no accepted terms, DEMO refused, key
            // refused. button2 then closes the dialog.
            Dialogs.AnswerMessages(messages.Add, messages.Add, messages.Add, messages.Add);
            Dialogs.Answer<LicenceLoadForm>(form =>
            {
                Dialogs.Press(form, "button1");
                Dialogs.Set(form, "textBox2", "jan@example.com");
                Dialogs.Press(form, "button1");
                Dialogs.Set(form, "checkBox1", true);
                Dialogs.Press(form, "button1");
                Dialogs.Set(form, "textBox1", "ABCDEFGH-ABCD-ABCD-ABCD-ABCDEFGHIJKL");
                Dialogs.Press(form, "button1");
                Dialogs.Press(form, "button2");
            });

            // Since every attempt was refused, the program stays on DEMO with 200 Allegro items
            // and no licence file recorded.
            Assert.Contains("Licencja: DEMO", Run(out int result, "licence"));
            Assert.Equal(new[]
            {
                "Proszę wprowadzić prawidłowy klucz licencji lub adres e-mail w celu utworzenia nowej licencji DEMO.",
                "Akceptacja regulamin sklepu internetowego programu jest wymagana w celu wygenerowania nowej licencji.",
                "Serwer licencji odmówił utworzenia licencji DEMO.",
                "Serwer licencji nie wydał licencji dla tego klucza."
            }, messages.ToArray());
            Assert.Equal(200, Licence.AllegroItemsNumber);
            Assert.Equal("", Config.ReadValue(Config.KEY_LICENCE_FILE));
        }

        [Fact]
        public void VendorServerCallsAreRefused()
        {
            // With no licence id set, each call stops at licence-not-found.
            Assert.Equal(APIResult.STATUS_LICENCE_NOT_FOUND, API.RegisterInstance().Status);
            Assert.Equal(APIResult.STATUS_LICENCE_NOT_FOUND, API.GetApplicationLatestVersion().Status);
            Assert.Equal(APIResult.STATUS_LICENCE_NOT_FOUND, API.ReportIssue("Zamówienia", DateTime.Now, "opis").Status);

            // With an id set, the calls go further and each refusal comes back with its own
            // status. The finally block clears the id so later tests run without a licence.
            Licence.Id = "abcdefgh-abcd-abcd-abcd-abcdefghijkl";
            try
            {
                var registered = API.RegisterInstance();
                Assert.True(registered.Status == APIResult.STATUS_INSTANCE_NOT_REGISTERED, registered.Message + " " + registered.Result);
                Assert.Equal(APIResult.STATUS_INSTANCE_NOT_REGISTERED, API.UnregisterInstance().Status);
                Assert.Equal(APIResult.STATUS_LICENCE_NOT_FOUND, API.RenewLicence().Status);
                Assert.Equal(APIResult.STATUS_LICENCE_NOT_FOUND, API.GetLicenceFile().Status);
                var latest = API.GetApplicationLatestVersion();
                Assert.Equal(APIResult.STATUS_ERROR, latest.Status);
                Assert.Equal("Serwer licencji odmówił podania wersji programu.", latest.Message);
                Assert.Equal(APIResult.STATUS_ERROR, API.ReportIssue("Zamówienia", DateTime.Now, "opis", Logger.Path).Status);
            }
            finally
            {
                Licence.Id = "";
            }
        }
    }
}
