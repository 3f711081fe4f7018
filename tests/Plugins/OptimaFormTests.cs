/*
 * Checks how the Optima connector splits contractor names into lines, and checks its settings
 * form. The form is filled from an invoice system's stored parameters and edited through the
 * Dialogs helper. On OK it writes the values back as parameters that the connector reads later.
 */
using IxreVia.Database.Models.BillingSystem;
using RenneNix;
using System.Windows.Forms;
using Xunit;

namespace Tests.Plugins
{
    [Collection("App")]
    public class OptimaFormTests
    {
        /// <summary>
        /// Takes the App collection's fixture but does not use it; the shared setup comes from the
        /// collection.
        /// </summary>
        public OptimaFormTests(AppFixture app)
        {
        }

        [Fact]
        public void SplitContractorNameKeepsLinesOrWrapsLongNamesByWords()
        {
            // An explicit newline is kept as a line break, and the spaces around each part are
            // trimmed, so " \n " yields two clean lines.
            Assert.Equal(new[] { "Firma", "Jan Kowalski" }, InvoiceSystemOptimaConnector.SplitContractorName("Firma \n Jan Kowalski"));
            string longName = "Przedsiębiorstwo Handlowo Usługowe Przykładowa Nazwa Spółka z ograniczoną odpowiedzialnością";
            // The long name has no newline, so it must be wrapped at a word. The first line stays
            // within 50 characters, and joining both lines with one space gives back the original
            // text, so no word is cut or lost.
            var lines = InvoiceSystemOptimaConnector.SplitContractorName(longName);
            Assert.Equal(2, lines.Length);
            Assert.True(lines[0].Length <= 50);
            Assert.Equal(longName, lines[0] + " " + lines[1]);
        }

        [Fact]
        public void FormShowsDefaultsAndOkSetsWhatTheConnectorReads()
        {
            var invoiceSystem = TestConnectorTests.NewInvoiceSystem("OptimaFormTest");
            // The storehouse is stored before Initialize so the test can see a saved value carried
            // into its text box. The other values asserted below are what the form shows on its
            // own.
            invoiceSystem.SetParameterValue(InvoiceSystemOptimaConnector.PARAM_STOREHOUSE, "MAG");
            var form = new InvoiceSystemOptimaForm();
            form.Initialize(invoiceSystem);
            form.Show();

            Assert.Equal("(local)", Dialogs.Find(form, "DataSourceTextBox").Text);
            Assert.Equal("MAG", Dialogs.Find(form, "StorehouseTextBox").Text);
            Assert.True(((CheckBox)Dialogs.Find(form, "IntegratedSecurityCheckBox")).Checked);
            Assert.True(((CheckBox)Dialogs.Find(form, "SaveOrdersIntoXmlCheckBox")).Checked);
            Assert.False(((CheckBox)Dialogs.Find(form, "SaveOrdersIntoDbCheckBox")).Checked);

            // Changes three fields and gives the accounts list as a JSON array. The XML checkbox
            // is left checked.
            Dialogs.Set(form, "DataSourceTextBox", "127.0.0.1,1433");
            Dialogs.Set(form, "IntegratedSecurityCheckBox", false);
            Dialogs.Set(form, "SaveOrdersIntoDbCheckBox", true);
            Dialogs.Set(form, "AccountsTextBox", "[{\"AccountLogin\":\"sklep\",\"DocTypeSymbol\":\"RO\"}]");
            Dialogs.Press(form, "OkButton");
            form.Close();

            // After OK, each setting is stored as a string parameter, and checkboxes are written
            // as Yes or No.
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal("127.0.0.1,1433", invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_DATA_SOURCE));
            Assert.Equal("No", invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_INTEGRATED_SECURITY));
            Assert.Equal("Yes", invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_SAVE_ORDERS_INTO_DB));
            Assert.Equal("Yes", invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_SAVE_ORDERS_INTO_XML));
            Assert.Equal("MAG", invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_STOREHOUSE));
            // The default contractor code was never edited, yet it is stored too, so OK also
            // writes fields the user left alone.
            Assert.Equal("!NIEOKREŚLONY!", invoiceSystem.GetParameterValue(InvoiceSystemOptimaConnector.PARAM_DEFAULT_CONTRACTOR_CODE));
        }
    }
}
