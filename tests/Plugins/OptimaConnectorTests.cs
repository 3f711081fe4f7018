/*
 * Exercises InvoiceSystemOptimaConnector against the SQL Server database at OPTIMA_DATASOURCE,
 * whose seeded rows the assertions count on. Configured builds an invoice-system record with the
 * connection parameters plus any overrides, and Connector wraps it. NewOrder builds a two-line
 * order, and Scalar reads single values straight from the database to check what the connector
 * wrote. Inside a test, later asserts depend on rows written earlier, such as contractor ids,
 * document numbers and link timestamps.
 */
using IxreVia.BillingSystem.Models;
using IxreVia.Database.Models.BillingSystem;
using RenneNix;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests.Plugins
{
    /// <summary>
    /// The Optima connector against the SQL Server stand-in (stubs/optima), which the test command
    /// starts on a fresh copy of its seed at OPTIMA_DATASOURCE.
    /// </summary>
    [Collection("App")]
    public class OptimaConnectorTests
    {
        /// <summary>
        /// Falls back to port 14330 on the loopback address when the variable is missing.
        /// </summary>
        public static readonly string DataSource = Environment.GetEnvironmentVariable("OPTIMA_DATASOURCE") ?? "127.0.0.1,14330";

        public OptimaConnectorTests(AppFixture app)
        {
        }

        /// <summary>
        /// The overrides are set after the defaults, so an override of the same parameter replaces
        /// the default.
        /// </summary>
        public static InvoiceSystem Configured(string connector, params (string name, string value)[] parameters)
        {
            var invoiceSystem = TestConnectorTests.NewInvoiceSystem(connector);
            invoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_DATA_SOURCE, DataSource);
            invoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_INTEGRATED_SECURITY, "No");
            invoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_USER_ID, "sa");
            invoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_PASSWORD, "haslo");
            invoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_INITIAL_CATALOG, "CDN_FIRMA");
            foreach (var parameter in parameters)
            {
                invoiceSystem.SetParameterValue(parameter.name, parameter.value);
            }
            return invoiceSystem;
        }

        private static InvoiceSystemOptimaConnector Connector(params (string name, string value)[] parameters)
        {
            return new InvoiceSystemOptimaConnector(Configured("InvoiceSystemOptimaConnector", parameters));
        }

        /// <summary>
        /// Totals 2 × 12.3 + 10.5 = 35.1 gross; the receiver's code is AW plus the order code.
        /// </summary>
        private static Order NewOrder(string code, string login)
        {
            return new Order
            {
                Code = code, CodeFull = code, AccountLogin = "sklep", BuyerLogin = login, IssuedAt = DateTime.Now, SoldAt = DateTime.Now, PaymentAt = DateTime.Now,
                PaymentMethod = new PaymentMethod { Code = "przelew" }, ShipmentMethod = "Kurier", CollectionPoint = "POZ01",
                Receiver = new Contractor { Code = "AW" + code, Name = "Ewa Zielińska", Street = "Wiosenna", HouseNumber = "8", PostCode = "61-001", City = "Poznań", Post = "Poznań", Country = "PL", PhoneNumber = "501502503", Email = "ewa@example.com", BuyerLogin = login, Source = "sklep" },
                Items = new List<OrderItem>
                {
                    new OrderItem { Name = "Kubek z aukcji", Quantity = 2, Price = 12.3f, Product = new Product { Code = "PROD1" }, ItemId = "5001" },
                    new OrderItem { Name = "Herbata", Quantity = 1, Price = 10.5f, Product = new Product { Code = "PROD2" }, ItemId = "5002" },
                }
            };
        }

        private static string Scalar(string query)
        {
            // Uses the same credentials and catalog as Configured.
            using (var connection = new SqlConnection("Data Source=" + DataSource + ";User ID=sa;Password=haslo;Initial Catalog=CDN_FIRMA"))
            {
                connection.Open();
                // Returns null when the query yields no row.
                return new SqlCommand(query, connection).ExecuteScalar()?.ToString();
            }
        }

        [Fact]
        public void ConfigureChecksTheConnectionAndReadsTheCompany()
        {
            // Port 1 can't be reached, so the first OK in the dialog fails and shows a message.
            // The second answer sets the working data source and confirms.
            var invoiceSystem = Configured("OptimaConfigureTest");
            invoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_DATA_SOURCE, "127.0.0.1,1");
            string message = null;
            Dialogs.Answer<InvoiceSystemOptimaForm>(
                form => Dialogs.Press(form, "OkButton"),
                form =>
                {
                    message = Dialogs.Find(form, "MessageLabel").Text;
                    Dialogs.Set(form, "DataSourceTextBox", DataSource);
                    Dialogs.Press(form, "OkButton");
                });

            Assert.Equal(DialogResult.OK, new InvoiceSystemOptimaConnector(invoiceSystem).Configure());
            Assert.False(string.IsNullOrEmpty(message));
            // A successful Configure replaces the connector name and stores the company, VAT id,
            // version and system name read from the database.
            Assert.Equal("InvoiceSystemOptimaConnector", invoiceSystem.Connector);
            Assert.Equal("Hurtownia Przykładowa Sp. z o.o.", invoiceSystem.CompanyName);
            Assert.Equal("525-100-20-30", invoiceSystem.CompanyVatId);
            Assert.Equal("2023.1.1", invoiceSystem.Version);
            Assert.Equal("Comarch ERP Optima", invoiceSystem.Name);
        }

        [Fact]
        public void ReadsPaymentMethodsProductsStocksAndOrders()
        {
            var connector = Connector();
            // Payment methods are listed by code.
            Assert.Contains("płatność on-line", connector.GetPaymentMethods().Select(p => p.Code));

            var product = connector.SearchForProducts("PROD1").Single();
            Assert.Equal("Kubek ceramiczny", product.Name);
            Assert.Equal(0.23f, product.VatRate, 3);
            Assert.Equal(24.6f, product.Price, 3);
            // With the PLU option, search works by PLU, and the PLU is returned as the product
            // code.
            Assert.Equal("1002", Connector((InvoiceSystemOptimaConnector.PARAM_USE_PLU_FOR_CODE, "Yes")).SearchForProducts("1002").Single().Code);
            // % matches all four seeded products.
            Assert.Equal(4, connector.SearchForProducts("%").Count);

            var stocks = connector.GetStocks(new List<string> { "PROD1", "PROD2", "PROD3", "BRAK" });
            Assert.Equal(12.5, stocks["PROD1"]);
            Assert.Equal(40, stocks["PROD2"]);
            // PROD3 and the unknown BRAK get no entry in the stock result.
            Assert.False(stocks.ContainsKey("PROD3"));

            // A seeded order, found by its code, comes back with document numbers and waybill
            // details.
            var order = connector.SearchForOrders("A-1000").Single();
            Assert.Equal("RO/1/2026", order.Number);
            Assert.Equal("FS/1/2026", order.InvoiceNumber);
            Assert.Equal("00123456789", order.WaybillNumber);
            Assert.Equal("DPD", order.WaybillOperator);
            Assert.False(order.InFile);
        }

        [Fact]
        public void AddContractorReusesAMatchOrInsertsANewOne()
        {
            var connector = Connector((InvoiceSystemOptimaConnector.PARAM_NEW_CONTR_ATTR, "ZRODLO"), (InvoiceSystemOptimaConnector.PARAM_NEW_CONTR_ATTR_VALUE, "{{zrodlo}}/{{login}}"));
            var byNip = new Contractor { Code = "AFX", Name = "Inna nazwa", Nip = "7770001122", BuyerLogin = "abc" };
            // Matched by NIP to existing contractor 2, whose code replaces the one passed in.
            connector.AddContractor(byNip);
            Assert.Equal(2, byNip.Id);
            Assert.Equal("FIRMA-ABC", byNip.Code);

            var fresh = new Contractor { Code = "AF-NEW", Name = "Piotr Wiśniewski", Street = "Jasna", HouseNumber = "1", City = "Gdańsk", PostCode = "80-001", BuyerLogin = "piotr_w", Source = "sklep" };
            connector.AddContractor(fresh);
            // No match, so a new contractor is inserted after the seeded ids.
            Assert.True(fresh.Id > 3);
            Assert.Equal("Piotr Wiśniewski", connector.SearchForContractors("AF-NEW").Single().Name);

            var again = new Contractor { Code = "AF-AGAIN", Name = "Piotr Wiśniewski", Street = "Jasna", HouseNumber = "1", City = "Gdańsk", PostCode = "80-001", BuyerLogin = "piotr_w" };
            connector.AddContractor(again);
            // The same name and address match the contractor inserted just before, so no new row
            // is written.
            Assert.Equal(fresh.Id, again.Id);

            var byLogin = Connector((InvoiceSystemOptimaConnector.PARAM_USE_LOGIN_AS_CONTRACTOR_CODE, "Yes"));
            var withLogin = new Contractor { Code = "AF-L", Name = "Marek Lis", BuyerLogin = "marek_lis" };
            byLogin.AddContractor(withLogin);
            // The login becomes the code in upper case.
            Assert.Equal("MAREK_LIS", withLogin.Code);
            var sameLogin = new Contractor { Code = "AF-L2", Name = "Marek Lis z innym adresem", City = "Łódź", BuyerLogin = "marek_lis" };
            byLogin.AddContractor(sameLogin);
            // The same login matches even though the name and city differ.
            Assert.Equal(withLogin.Id, sameLogin.Id);

            var byName = Connector((InvoiceSystemOptimaConnector.PARAM_USE_CONTRACTOR_CODE, "Yes"));
            var company = new Contractor { Code = "AF-C", Name = "Przedsiębiorstwo Handlowe Lis\nOddział Kraków", City = "Kraków" };
            byName.AddContractor(company);
            // The code is the first 20 characters of the name's first line in upper case, and the
            // second line goes to Knt_Nazwa2.
            Assert.Equal("PRZEDSIĘBIORSTWO HAN", Scalar("SELECT Knt_Kod FROM cdn.Kontrahenci WHERE Knt_KntId = " + company.Id));
            Assert.Equal("Oddział Kraków", Scalar("SELECT Knt_Nazwa2 FROM cdn.Kontrahenci WHERE Knt_KntId = " + company.Id));
        }

        [Fact]
        public void AddOrderWritesTheXmlFileOnce()
        {
            string folder = AppFixture.NewFolder("optima-xml");
            // XML mode with its own empty output folder; the notice template copies the buyer
            // message.
            var connector = Connector((InvoiceSystemOptimaConnector.PARAM_XML_PATH, folder), (InvoiceSystemOptimaConnector.PARAM_STOREHOUSE, "MAGAZYN"), (InvoiceSystemOptimaConnector.PARAM_DOC_ATTR_COLLECTION_POINT, "PUNKT_ODBIORU"),
                (InvoiceSystemOptimaConnector.PARAM_NOTICE_TEMPLATE, "{{wiadomosc}}"));
            var order = NewOrder("X-2001", "ewa_z");
            order.BuyerMessage = "Kubek & herbata <razem>";
            connector.AddOrder(order);

            string path = Path.Combine(folder, "X-2001.xml");
            Assert.True(order.InFile);
            string xml = File.ReadAllText(path);
            Assert.Contains("<KOD>PROD1</KOD>", xml);
            // 2 × 12.3 + 10.5 gives the gross total 35.10.
            Assert.Contains("<RAZEM_BRUTTO>35.10</RAZEM_BRUTTO>", xml);
            Assert.Contains("<FORMA>przelew</FORMA>", xml);
            // The buyer message is escaped for XML.
            Assert.Contains("<OPIS>Kubek &amp; herbata &lt;razem&gt;</OPIS>", xml);
            Assert.Contains("<WARTOSC>POZ01</WARTOSC>", xml);
            // The XML uses the connector's constant contractor code.
            Assert.Contains("<KOD>" + InvoiceSystemOptimaConnector.CONTRACTOR_CODE + "</KOD>", xml);

            var found = connector.SearchForOrders("X-2001").Single();
            Assert.True(found.InFile);
            Assert.Equal(path, found.Path);

            // Once the file exists, a second AddOrder for the same code marks the order as filed
            // but leaves the file's contents as they are.
            File.WriteAllText(path, "bez zmian");
            var second = NewOrder("X-2001", "ewa_z");
            connector.AddOrder(second);
            Assert.True(second.InFile);
            Assert.Equal("bez zmian", File.ReadAllText(path));

            var empty = NewOrder("X-2002", "ewa_z");
            empty.Items.Clear();
            // An order without items is rejected.
            Assert.Throws<Exception>(() => connector.AddOrder(empty));
        }

        [Fact]
        public void AddOrderIntoDatabaseWritesTheDocumentOnce()
        {
            // Database mode only. The account login sklep maps to the RO document symbol, and the
            // notice template fills in the order code and login.
            var connector = Connector(
                (InvoiceSystemOptimaConnector.PARAM_SAVE_ORDERS_INTO_XML, "No"), (InvoiceSystemOptimaConnector.PARAM_SAVE_ORDERS_INTO_DB, "Yes"),
                (InvoiceSystemOptimaConnector.PARAM_STOREHOUSE, "MAGAZYN"), (InvoiceSystemOptimaConnector.PARAM_OPERATOR, "ADMIN"),
                (InvoiceSystemOptimaConnector.PARAM_STATION, "KASA1"), (InvoiceSystemOptimaConnector.PARAM_DOC_TYPE, "FS"),
                (InvoiceSystemOptimaConnector.PARAM_ACCOUNTS, "[{\"AccountLogin\":\"sklep\",\"DocTypeSymbol\":\"RO\"}]"),
                (InvoiceSystemOptimaConnector.PARAM_DOC_ATTR_SHIPMENT_METHOD, "DOSTAWA"),
                (InvoiceSystemOptimaConnector.PARAM_NOTICE_TEMPLATE, "Zamówienie {{nr_zamowienia}} od {{login}}"));
            var order = NewOrder("D-3001", "ewa_db");
            order.Buyer = new Contractor { Code = "AFD-3001", Name = "Ewa Zielińska", Street = "Wiosenna", HouseNumber = "8", PostCode = "61-001", City = "Poznań", Post = "Poznań", Country = "PL", PhoneNumber = "501502503", Email = "ewa@example.com", BuyerLogin = "ewa_db" };

            // AddOrder is called between Open and Close.
            connector.Open();
            connector.AddOrder(order);
            connector.Close();

            Assert.False(order.InFile);
            // The seed already holds RO/1, so the first order written gets number 2 of the current
            // year.
            Assert.Equal("RO/2/" + DateTime.Now.Year, order.Number);
            // Buyer and receiver carry the same data, so they resolve to one contractor, and only
            // one contractor is found under the buyer's code.
            Assert.Equal(order.Buyer.Id, order.Receiver.Id);
            var contractors = connector.SearchForContractors("AFD-3001");
            Assert.Single(contractors);
            // Two order lines give two element rows and two VAT rows for the document.
            Assert.Equal("2", Scalar("SELECT COUNT(1) FROM cdn.TraElem WHERE TrE_TrNId = " + order.Id));
            Assert.Equal("2", Scalar("SELECT COUNT(1) FROM cdn.TraVat WHERE TrV_TrNID = " + order.Id));
            // The shipment method is stored as the DOSTAWA document attribute.
            Assert.Equal("Kurier", Scalar("SELECT DAt_WartoscTxt FROM cdn.DokAtrybuty WHERE DAt_TrNId = " + order.Id));
            Assert.Equal("Zamówienie D-3001 od ewa_db", Scalar("SELECT TrN_Opis FROM cdn.TraNag WHERE TrN_TrNId = " + order.Id));
            Assert.Equal("35.1", Scalar("SELECT TrN_RazemBrutto FROM cdn.TraNag WHERE TrN_TrNId = " + order.Id));

            connector.Open();
            var again = NewOrder("D-3001", "ewa_db");
            connector.AddOrder(again);
            connector.Close();
            // The same order code returns the stored document instead of writing a second one.
            Assert.Equal(order.Id, again.Id);
            Assert.Equal(order.Number, again.Number);
            Assert.Single(connector.SearchForOrders("D-3001"));

            var noReceiver = NewOrder("D-3003", "ewa_db");
            // A buyer with no phone and no receiver is still written, as the next number, 3.
            noReceiver.Buyer = noReceiver.Receiver;
            noReceiver.Buyer.PhoneNumber = null;
            noReceiver.Receiver = null;
            connector.Open();
            connector.AddOrder(noReceiver);
            connector.Close();
            Assert.Equal("RO/3/" + DateTime.Now.Year, noReceiver.Number);

            // With an unknown warehouse, AddOrder fails, and the receiver contractor is not left
            // behind.
            var noWarehouse = Connector((InvoiceSystemOptimaConnector.PARAM_SAVE_ORDERS_INTO_XML, "No"), (InvoiceSystemOptimaConnector.PARAM_SAVE_ORDERS_INTO_DB, "Yes"), (InvoiceSystemOptimaConnector.PARAM_STOREHOUSE, "BRAK"));
            var failing = NewOrder("D-3002", "ewa_db");
            failing.Receiver.Name = "Ktoś Inny";
            noWarehouse.Open();
            var error = Assert.Throws<Exception>(() => noWarehouse.AddOrder(failing));
            noWarehouse.Close();
            Assert.Contains("Nie znaleziono magazynu", error.Message);
            Assert.Empty(noWarehouse.SearchForContractors("AWD-3002"));
        }

        [Fact]
        public void ItemsLinkingIsUploadedUpdatedDeletedAndDownloadedByTimestamp()
        {
            var connector = Connector();
            connector.UploadItemsLinking(new[]
            {
                new ProductLinked { ItemId = 5001, ProductCode = "PROD1", ProductName = "Kubek", Quantity = 2, Unit = "szt.", Price = 12.3f, VatRate = 0.23f },
                new ProductLinked { ItemId = 5002, ProductCode = "PROD2", ProductName = "Herbata", Quantity = 1, Unit = "szt.", Price = 10.5f, VatRate = 0.05f },
            });
            var all = connector.DownloadItemsLinking().ToList();
            Assert.Equal(2, all.Count);
            Assert.Equal(2f, all[0].Quantity);
            // The newest timestamp so far; downloading from it should return only the later
            // changes.
            long last = all.Max(l => l.Ts);

            connector.UpdateItemLinking(new ProductLinked { ItemId = 5001, ProductCode = "PROD1", ProductName = "Kubek duży", Quantity = 3, Unit = "szt.", Price = 15f, VatRate = 0.23f });
            connector.UpdateItemLinking(new ProductLinked { ItemId = 5003, ProductCode = "PROD3", ProductName = "Zestaw", Quantity = 1, Unit = "kpl.", Price = 99f, VatRate = 0.23f });
            connector.DeleteItemLinking(new ProductLinked { ItemId = 5002, ProductCode = "PROD2" });

            var changes = connector.DownloadItemsLinking(last).ToList();
            // The changes come back in change order: 5001 updated, 5003 added, 5002 deleted, with
            // 5002 flagged as unlinked.
            Assert.Equal(new long[] { 5001, 5003, 5002 }, changes.Select(l => l.ItemId).ToArray());
            Assert.Equal("Kubek duży", changes[0].ProductName);
            Assert.Equal(1, changes[2].Unlinked);
        }
    }
}
