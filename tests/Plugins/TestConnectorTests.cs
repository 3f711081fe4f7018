/*
 * Tests the simple XML test connector: setting it up through its form, the folder where it writes
 * order files, and the fixed data it returns. NewInvoiceSystem is also used by other test classes.
 * It fetches or creates the invoice_system row for a connector name and loads its relations.
 */
using IxreVia.BillingSystem.Models;
using IxreVia.Database.Models.BillingSystem;
using JalreVia;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Tests.Plugins
{
    [Collection("App")]
    public class TestConnectorTests
    {
        public TestConnectorTests(AppFixture app)
        {
        }

        /// <summary>
        /// Looks the row up by connector name and creates it only when it is missing, so repeated
        /// calls return the same stored system. Reading through it again after Configure shows what
        /// was really saved, not what an object in memory holds.
        /// </summary>
        public static InvoiceSystem NewInvoiceSystem(string connector)
        {
            var invoiceSystem = (InvoiceSystem)Data.Db.GetTable("invoice_system").Find(connector);
            if (invoiceSystem == null)
            {
                invoiceSystem = (InvoiceSystem)Data.Db.GetTable("invoice_system").Create(new Dictionary<string, object> { { "connector", connector } });
            }
            invoiceSystem.LoadRelations();
            return invoiceSystem;
        }

        [Fact]
        public void ConfigureSavesTheFolderWhereAddOrderWritesTheOrderFile()
        {
            string folder = AppFixture.NewFolder("test-connector");
            var invoiceSystem = NewInvoiceSystem(nameof(InvoiceSystemTestConnector));
            var connector = new InvoiceSystemTestConnector(invoiceSystem);

            // Dialogs.Answer registers how the next InvoiceSystemTestForm will be answered, so it
            // must come before the Configure call that opens the form.
            Dialogs.Answer<InvoiceSystemTestForm>(form =>
            {
                Dialogs.Set(form, "PathTextBox", folder);
                Dialogs.Press(form, "OkButton");
            });
            Assert.Equal(DialogResult.OK, connector.Configure());
            // Configure also sets the system's display name.
            Assert.Equal("Simple XML Connector", invoiceSystem.Name);

            // A fresh read proves the path was saved, not just kept in memory.
            var stored = NewInvoiceSystem(nameof(InvoiceSystemTestConnector));
            Assert.Equal(folder, stored.GetParameterValue("path"));

            new InvoiceSystemTestConnector(stored).AddOrder(new Order { Code = "A-123" });
            Assert.True(File.Exists(Path.Combine(folder, "A-123.xml")));

            // The reopened form shows the saved folder. Pressing Cancel after an edit must leave
            // the stored path unchanged, as the last assert checks.
            Dialogs.Answer<InvoiceSystemTestForm>(form =>
            {
                Assert.Equal(folder, Dialogs.Find(form, "PathTextBox").Text);
                Dialogs.Set(form, "PathTextBox", "/inny");
                Dialogs.Press(form, "CancelBtn");
            });
            Assert.Equal(DialogResult.Cancel, new InvoiceSystemTestConnector(stored).Configure());
            Assert.Equal(folder, NewInvoiceSystem(nameof(InvoiceSystemTestConnector)).GetParameterValue("path"));
        }

        [Fact]
        public void ListsItsPaymentMethodsAndProducts()
        {
            var connector = new InvoiceSystemTestConnector(NewInvoiceSystem(nameof(InvoiceSystemTestConnector)));
            Assert.Contains(connector.GetPaymentMethods(), method => method.Code == "przelew" && method.Name == "Przelew bankowy");
            var products = connector.SearchForProducts("cokolwiek");
            // Ten products come back for this search text, the tenth with code PROD10. The order
            // search finds nothing, even for the code whose file was written in the other test.
            Assert.Equal(10, products.Count);
            Assert.Equal("PROD10", products[9].Code);
            Assert.Empty(connector.SearchForOrders("A-123"));
            Assert.Equal("123-459-78-90", connector.GetCompanyVatId());
        }
    }
}
