using IxreVia.Database.Models.Allegro;
using System.Collections.Generic;
using Xunit;

namespace Tests.Core
{
    [Collection("App")]
    public class DatabaseTests
    {
        public DatabaseTests(AppFixture app)
        {
        }

        [Fact]
        public void FormWithItemsAndAddressesRoundTripsAndIsDeletedWithItsRelations()
        {
            Data.Form("RT-1", "konto-rt", "p24", "s1", 120.5f, 15f, (9001, 2, 50f), (9002, 1, 5.5f));

            var form = (Form)Data.Db.GetTable("form").Find("RT-1");
            Assert.Empty(form.Items);
            form.LoadRelations();
            Assert.Equal(2, form.Items.Count);
            Assert.Equal("Długa 12a/3", form.ShipmentAddress.Street);
            Assert.Null(form.InvoiceData);
            Assert.Equal(120.5f, form.Amount);

            form.Items.RemoveAt(1);
            form.Status = Form.STATUS_PACKED;
            form.RelationsLoaded = true;
            form.Update(false);
            form = (Form)Data.Db.GetTable("form").Find("RT-1");
            form.LoadRelations();
            Assert.Single(form.Items);
            Assert.Equal(Form.STATUS_PACKED, form.Status);

            form.Delete();
            Assert.Null(Data.Db.GetTable("form").Find("RT-1"));
            Assert.Empty(Data.Db.GetTable("form_item").FindBy("form_id", "RT-1"));
            Assert.Null(Data.Db.GetTable("form_shipment_address").Find("RT-1"));
        }

        [Fact]
        public void TextColumnsMatchByLikeAndOthersByEquality()
        {
            Data.Account("sklep-like-1");
            Data.Account("sklep-like-2");
            Data.Item(8101, "sklep-like-1");
            Data.Item(81010, "sklep-like-1");

            var accounts = Data.Db.GetTable("account");
            Assert.Equal(2, accounts.Count(new Dictionary<string, object> { { "login", "SKLEP-LIKE-%" } }));
            Assert.Single(accounts.FindBy("login", "sklep-like-2"));

            var items = Data.Db.GetTable("item");
            Assert.Single(items.Find(new Dictionary<string, object> { { "id", 8101L } }));
            Assert.Equal(2, items.FindBy("account_login", "sklep-like-1").Count);
        }
    }
}
