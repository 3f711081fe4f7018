/*
 * xUnit tests that drive AllegroConnector against a local service and then read the results back
 * through Data.Db tables. The constructor calls Authorized, which signs the fixed seller account
 * in once per run and uses the static message as the flag for that. Every test shares one
 * database, so each test first deletes or saves the rows it depends on. It then calls a fetch,
 * stock, waybill or export method and checks the stored fields. The "App" collection runs all of
 * them on the program that AppFixture starts.
 */
using IxreVia.Database.Models.Allegro;
using IxreVia.Database.Models.BillingSystem;
using JalreVia;
using SolnoRex;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests.Allegro
{
    /// <summary>
    /// AllegroConnector's jobs through the REST client against the Allegro stand-in (stubs/allegro),
    /// which the test command starts; tests/App.config points the client at it.
    /// </summary>
    [Collection("App")]
    public class AllegroConnectorTests
    {
        /// <summary>
        /// Seller login used by every test; fetched offers must carry it as AccountLogin.
        /// </summary>
        public const string LOGIN = "sklep_testowy";
        /// <summary>
        /// Ids of the four orders the service returns, in the order FetchPostBuyForms reports them:
        /// one with invoice data, one to a pickup point, one cash on delivery, and one cancelled.
        /// </summary>
        public const string FORM_INVOICE = "29aa1c40-cb6e-11ef-9b5e-0d58d9a1a001";
        public const string FORM_PICKUP = "29aa1c40-cb6e-11ef-9b5e-0d58d9a1a002";
        public const string FORM_COD = "29aa1c40-cb6e-11ef-9b5e-0d58d9a1a003";
        public const string FORM_CANCELED = "29aa1c40-cb6e-11ef-9b5e-0d58d9a1a004";
        /// <summary>
        /// Text of the message answered during sign-in. While it is null, Authorized has not yet
        /// checked the account in this run. Because it is static, every instance and every caller
        /// of Authorized shares it.
        /// </summary>
        private static string message;

        private readonly AllegroConnector connector = AllegroConnectorFactory.GetConnector(Data.Db);
        private readonly Account account;

        public AllegroConnectorTests(AppFixture app)
        {
            // xUnit builds a new instance for each test, so this runs before every test, but the
            // sign-in inside happens only on the first call.
            account = Authorized(connector);
        }

        /// <summary>
        /// The seller's account, checked (signed in) once for the run as a user does it.
        /// </summary>
        public static Account Authorized(AllegroConnector connector)
        {
            // Reuses the stored account row if there is one; otherwise it creates the row with the
            // "AL-" argument. The export test expects an order code that begins with that same
            // prefix.
            var account = (Account)Data.Db.GetTable("account").Find(LOGIN) ?? Data.Account(LOGIN, "AL-");
            if (message == null)
            {
                // CheckAccount shows a message during sign-in. This records the text instead of
                // waiting for a user, and setting message also marks the check as done for later
                // calls.
                Dialogs.AnswerMessages(text => message = text);
                Assert.Equal("OK", connector.CheckAccount(account));
                // The recorded message must carry the local callback address with a code
                // parameter.
                Assert.Contains("http://127.0.0.1/skojarz?code=", message);
            }
            return account;
        }

        [Fact]
        public void AnAccountNeverAuthorizedIsRefused()
        {
            // A fresh account that was never signed in. Login(false) and FetchShipments must both
            // refuse it with the same "not authorized" text, while the signed-in account still
            // resolves its login.
            var stranger = Data.Account("nigdy_nie_logowany");
            Assert.Contains("nie zostało autoryzowane", AllegroConnector.CreateClient(stranger).Login(false));
            var error = Assert.Throws<System.Exception>(() => connector.FetchShipments(stranger));
            Assert.Contains("nie zostało autoryzowane", error.Message);
            Assert.Equal("sklep_testowy", AllegroConnector.CreateClient(account).GetUserLogin());
        }

        [Fact]
        public void FetchShipmentsKeepsTheLocalCodeOfAMethodUnderANewId()
        {
            // Removes the row under the service's id and saves the same method under an old id
            // with a local code and own name. The fetch must then carry those local values over to
            // the row under the new id.
            Data.Db.GetTable("shipment").Delete(new Dictionary<string, object> { { "id", "7203cb90-864c-4cda-bf08-dc883f0c78ad" } });
            Data.Save<Shipment>("shipment", new Dictionary<string, object> { { "id", "stary-id-dpd" }, { "name", "Allegro Kurier DPD" }, { "code", "TRANSPORT" }, { "own_name", "Kurier DPD" } });
            connector.FetchShipments(account);

            var dpd = (Shipment)Data.Db.GetTable("shipment").Find("7203cb90-864c-4cda-bf08-dc883f0c78ad");
            Assert.Equal("TRANSPORT", dpd.Code);
            Assert.Equal("Kurier DPD", dpd.OwnName);
            Assert.Equal(2, ((Shipment)Data.Db.GetTable("shipment").Find("9081532b-5ad3-467d-80bc-9252982e9dd8")).Type);

            // A second fetch, with the row now under the new id, must not overwrite the local code
            // and name.
            connector.FetchShipments(account);
            dpd = (Shipment)Data.Db.GetTable("shipment").Find("7203cb90-864c-4cda-bf08-dc883f0c78ad");
            Assert.Equal("TRANSPORT", dpd.Code);
            Assert.Equal("Kurier DPD", dpd.OwnName);
        }

        [Fact]
        public void FetchPaymentMethodsStoresEachPayTypeOnceWithItsUsage()
        {
            // With the cash-on-delivery row deleted first, its absence after this call shows that
            // passing only 7003 limits which pay types are fetched.
            Data.Db.GetTable("payment_method").Delete(new Dictionary<string, object> { { "id", "collect_on_delivery" } });
            connector.FetchPaymentMethods(account, new long[] { 7003 });
            Assert.NotNull(Data.Db.GetTable("payment_method").Find("online"));
            Assert.Null(Data.Db.GetTable("payment_method").Find("collect_on_delivery"));

            // Without ids, every pay type is fetched, and GetUsageName reports each one's usage.
            connector.FetchPaymentMethods(account);
            var cod = (PaymentMethod)Data.Db.GetTable("payment_method").Find("collect_on_delivery");
            Assert.Equal("Przy odbiorze", cod.GetUsageName());
            Assert.Equal("Allegro Finanse", ((PaymentMethod)Data.Db.GetTable("payment_method").Find("online")).GetUsageName());
        }

        [Fact]
        public void FetchItemsStoresTheOffers()
        {
            var pages = new List<int>();
            // The callback adds the total on each call, so a result of { 3 } means it ran once,
            // with a total of 3.
            connector.FetchItems(account, (part, parts, page, size, total) => pages.Add(total));
            Assert.Equal(new[] { 3 }, pages.ToArray());

            var item = (Item)Data.Db.GetTable("item").Find(7001L);
            Assert.Equal("Kubek ceramiczny 300 ml", item.Title);
            Assert.Equal(24.6f, item.PriceBuyNow);
            Assert.Equal(120, item.ViewsCounter);
            Assert.Equal(LOGIN, item.AccountLogin);
        }

        [Fact]
        public void FetchPostBuyFormsStoresOrdersWithAddressesItemsAndTracking()
        {
            var fetched = new List<string>();
            // Collects every id the callback receives; all four orders must arrive, in this order.
            connector.FetchPostBuyForms(account, (page, size, total, ids) => { fetched.AddRange(ids); return true; });
            Assert.Equal(new[] { FORM_INVOICE, FORM_PICKUP, FORM_COD, FORM_CANCELED }, fetched.ToArray());

            var invoiced = (Form)Data.Db.GetTable("form").Find(FORM_INVOICE);
            invoiced.LoadRelations();
            Assert.Equal("Kowalczyk Handel Sp. z o.o.", invoiced.InvoiceData.Company);
            Assert.Equal("8971234567", invoiced.InvoiceData.Nip);
            Assert.Equal("Anna Kowalczyk", invoiced.ShipmentAddress.FullName);
            Assert.Equal("7001", invoiced.Items.Single().ItemId);
            Assert.Equal(2, invoiced.Items.Single().Quantity);
            Assert.Equal("Zakończona", invoiced.PayStatus);
            Assert.Equal(14.99f, invoiced.PostageAmount);

            var pickup = (Form)Data.Db.GetTable("form").Find(FORM_PICKUP);
            pickup.LoadRelations();
            Assert.Equal("Paczkomat GDA01M", pickup.GdAddress.FullName);
            Assert.Equal("INPOST", pickup.ShipmentTracking.Single().OperatorId);
            // An order without invoice data keeps InvoiceData null after LoadRelations.
            Assert.Null(pickup.InvoiceData);

            var cod = (Form)Data.Db.GetTable("form").Find(FORM_COD);
            Assert.Equal("collect_on_delivery", cod.PayType);
            Assert.Equal("!g_90003", cod.BuyerLogin);
            Assert.Equal(Form.STATUS_CANCELED, ((Form)Data.Db.GetTable("form").Find(FORM_CANCELED)).Status);

            var again = new List<string>();
            // Given an id list, only that order reaches the callback, and it still arrives
            // although the callback returns false.
            connector.FetchPostBuyForms(account, new[] { FORM_CANCELED }, (page, size, total, ids) => { again.AddRange(ids); return false; });
            Assert.Equal(new[] { FORM_CANCELED }, again.ToArray());
        }

        [Fact]
        public void StockIsSentAndOffersArePublishedOrEnded()
        {
            // One item object is reused under three ids. Stock 0 puts 7002 into toUnpublish, stock
            // 5 puts 7003 into toPublish, and the unknown id 999999 returns false and adds
            // nothing, as the Single checks below confirm.
            var item = (Item)Data.Db.GetTable("item").Create(new Dictionary<string, object> { { "id", 7002L }, { "stock", 0L } });
            var toPublish = new List<Offer>();
            var toUnpublish = new List<Offer>();
            Assert.True(AllegroConnector.UpdateOfferStock(account, item, toPublish, toUnpublish));
            item.Id = 7003;
            item.Stock = 5;
            Assert.True(AllegroConnector.UpdateOfferStock(account, item, toPublish, toUnpublish));
            item.Id = 999999;
            Assert.False(AllegroConnector.UpdateOfferStock(account, item, toPublish, toUnpublish));

            Assert.Equal("7003", toPublish.Single().id);
            Assert.Equal("7002", toUnpublish.Single().id);
            AllegroConnector.PublishOffers(account, toPublish);
            AllegroConnector.UnpublishOffers(account, toUnpublish);
            // Publishing an empty list must also complete without throwing.
            AllegroConnector.PublishOffers(account, new List<Offer>());

            // Fetching the offers again reads back each offer's stock as QuantityStart: 5 for the
            // published offer and 0 for the ended one.
            connector.FetchItems(account, (part, parts, page, size, total) => { });
            Assert.Equal(5, ((Item)Data.Db.GetTable("item").Find(7003L)).QuantityStart);
            Assert.Equal(0, ((Item)Data.Db.GetTable("item").Find(7002L)).QuantityStart);
        }

        [Fact]
        public void WaybillIsAddedToTheOrder()
        {
            var form = (Form)Data.Db.GetTable("form").Create(new Dictionary<string, object> { { "id", FORM_INVOICE } });
            // A waybill that names a line item of this order is accepted, and one with another
            // line-item id returns false.
            Assert.True(AllegroConnector.AddPackageInfoToPostBuyForm(account, form, "DPD", "0000123", new[] { "b1c2a3d4-0001-4000-8000-000000000001" }, "DPD"));
            Assert.False(AllegroConnector.AddPackageInfoToPostBuyForm(account, form, "DPD", "0000124", new[] { "obca-pozycja" }, "DPD"));

            // Re-fetching only this order shows that just the accepted waybill number is stored as
            // tracking.
            connector.FetchPostBuyForms(account, new[] { FORM_INVOICE }, (page, size, total, ids) => true);
            form = (Form)Data.Db.GetTable("form").Find(FORM_INVOICE);
            form.LoadRelations();
            Assert.Equal("0000123", form.ShipmentTracking.Single().PackageId);
        }

        [Fact]
        public void ExportUpdateAndFileGoThroughTheTestConnector()
        {
            // Fresh temporary folder that the test connector writes order files into.
            string folder = AppFixture.NewFolder("allegro-export");
            // Saves the pay type, the shipping method and an item row for offer 7001, then fetches
            // the invoiced order so its row is current before the export.
            Data.Save<PaymentMethod>("payment_method", new Dictionary<string, object> { { "id", "online" }, { "name", "Płatność online" }, { "code", "płatność on-line" }, { "usage", 1L } });
            Data.Save<Shipment>("shipment", new Dictionary<string, object> { { "id", "7203cb90-864c-4cda-bf08-dc883f0c78ad" }, { "name", "Allegro Kurier DPD" }, { "code", "TRANSPORT" } });
            Data.Item(7001, LOGIN, ("PROD1", 1f));
            connector.FetchPostBuyForms(account, new[] { FORM_INVOICE }, (page, size, total, ids) => true);

            var invoiceSystem = Plugins.TestConnectorTests.NewInvoiceSystem(nameof(InvoiceSystemTestConnector));
            invoiceSystem.SetParameterValue("path", folder);
            var testConnector = new InvoiceSystemTestConnector(invoiceSystem);

            var form = (Form)Data.Db.GetTable("form").Find(FORM_INVOICE);
            // Exporting moves the order to STATUS_INVOICING, gives it the code AL-29aa1c40-90001
            // and writes a file named after that code into the folder.
            AllegroConnector.ExportForm(testConnector, form);
            form = (Form)Data.Db.GetTable("form").Find(FORM_INVOICE);
            Assert.Equal(Form.STATUS_INVOICING, form.Status);
            Assert.Equal("AL-29aa1c40-90001", form.OrderCode);
            Assert.True(File.Exists(Path.Combine(folder, "AL-29aa1c40-90001.xml")));

            // FileForm returns null for this order through the test connector. UpdateForm then
            // sets the order back to STATUS_INCOMPLETE with a message asking for it to be exported
            // again.
            Assert.Null(AllegroConnector.FileForm(testConnector, form));
            AllegroConnector.UpdateForm(testConnector, form);
            form = (Form)Data.Db.GetTable("form").Find(FORM_INVOICE);
            Assert.Equal(Form.STATUS_INCOMPLETE, form.Status);
            Assert.Equal("Brak zamówienia w systemie księgowym. Wyeksportuj je jeszcze raz.", form.Message);
        }
    }
}
