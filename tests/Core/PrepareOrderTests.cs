/*
 * Checks Form.PrepareOrder, which turns a stored form into an invoice-system order. Each missing
 * piece makes it throw with an explaining message and stores the form as incomplete. The missing
 * pieces are the account, the payment method, the downloaded offer, the offer's product link, the
 * shipment and the shipment's product. In the first test, each block adds exactly the piece the
 * previous block reported as missing, so the blocks must stay in this order. The second test shows
 * how a complete form becomes lines, contractors and a document type, and how the invoice data
 * changes them.
 */
using IxreVia.Database.Models.Allegro;
using System;
using System.Collections.Generic;
using Xunit;

namespace Tests.Core
{
    [Collection("App")]
    public class PrepareOrderTests
    {
        public PrepareOrderTests(AppFixture app)
        {
        }

        /// <summary>
        /// Reads a fresh instance from the table, so each assert sees the stored status and message
        /// rather than an object kept in memory.
        /// </summary>
        private static Form Reload(string id)
        {
            return (Form)Data.Db.GetTable("form").Find(id);
        }

        [Fact]
        public void IncompleteOrdersAreMarkedAndExplained()
        {
            Data.Form("PO-NOACC", "brak-konta", "po-przelew", "po-kurier", 10f, 0f, (8201, 1, 10f));
            // No account row exists for brak-konta.
            var error = Assert.Throws<Exception>(() => Reload("PO-NOACC").PrepareOrder());
            Assert.Contains("Nie znaleziono konta allegro", error.Message);
            Assert.Equal(Form.STATUS_INCOMPLETE, Reload("PO-NOACC").Status);

            Data.Account("po-konto");
            Data.Form("PO-PAY", "po-konto", "po-nowa-forma", "po-kurier", 10f, 0f, (8201, 1, 10f));
            error = Assert.Throws<Exception>(() => Reload("PO-PAY").PrepareOrder());
            Assert.Contains("nie została powiązana z formą płatności", error.Message);
            // An unknown pay type is saved as a new payment_method row even though preparation
            // fails.
            Assert.NotNull(Data.Db.GetTable("payment_method").Find("po-nowa-forma"));

            // With po-przelew stored, payment no longer fails, and the next missing piece is the
            // offer itself.
            Data.Save<PaymentMethod>("payment_method", new Dictionary<string, object> { { "id", "po-przelew" }, { "name", "Przelew" }, { "code", "przelew" }, { "usage", 2L } });
            Data.Form("PO-ITEM", "po-konto", "po-przelew", "po-kurier", 10f, 0f, (8201, 1, 10f));
            error = Assert.Throws<Exception>(() => Reload("PO-ITEM").PrepareOrder());
            Assert.Contains("która nie została pobrana do programu", error.Message);

            // The offer now exists but has no products linked.
            Data.Item(8201, "po-konto");
            error = Assert.Throws<Exception>(() => Reload("PO-ITEM").PrepareOrder());
            Assert.Contains("nie została powiązana z żadnym produktem", error.Message);

            Data.Item(8202, "po-konto", ("PROD1", 1f));
            // Postage of 15 brings the shipment into play while the offer is fully linked.
            Data.Form("PO-SHIP", "po-konto", "po-przelew", "po-kurier", 25f, 15f, (8202, 1, 10f));
            error = Assert.Throws<Exception>(() => Reload("PO-SHIP").PrepareOrder());
            Assert.Contains("nie został znaleziony", error.Message);

            // The shipment is now stored, but without a code it has no product for the postage
            // line.
            var shipment = Data.Save<Shipment>("shipment", new Dictionary<string, object> { { "id", "po-kurier" }, { "name", "Kurier" } });
            error = Assert.Throws<Exception>(() => Reload("PO-SHIP").PrepareOrder());
            Assert.Contains("nie został powiązany z produktem", error.Message);

            Assert.Equal(Form.STATUS_INCOMPLETE, Reload("PO-SHIP").Status);
            Assert.StartsWith("Sposób dostawy \"Kurier\"", Reload("PO-SHIP").Message);

            var finished = Reload("PO-SHIP");
            // A finished form is not prepared again, and its status is left unchanged by the
            // failed call.
            finished.Status = Form.STATUS_FINISHED;
            finished.Update(false);
            Assert.Throws<Exception>(() => Reload("PO-SHIP").PrepareOrder());
            Assert.Equal(Form.STATUS_FINISHED, Reload("PO-SHIP").Status);
        }

        [Fact]
        public void CompleteOrderGetsLinesContractorsAndDocumentType()
        {
            // The prefix D- gives the order code D-PO-DOC.
            Data.Account("po-dok", "D-");
            Data.Save<PaymentMethod>("payment_method", new Dictionary<string, object> { { "id", "po-dok-online" }, { "name", "Online" }, { "code", "płatność on-line" }, { "usage", 1L } });
            Data.Save<Shipment>("shipment", new Dictionary<string, object> { { "id", "po-dok-kurier" }, { "name", "Kurier" }, { "code", "TRANSPORT" }, { "own_name", "Przesyłka kurierska" } });
            // Offer 8301 stands for two units of PROD1 and one of PROD2.
            Data.Item(8301, "po-dok", ("PROD1", 2f), ("PROD2", 1f));

            // Two units of offer 8301 at 50 each, plus postage of 15, make the amount 115.
            Data.Form("PO-DOC", "po-dok", "po-dok-online", "po-dok-kurier", 115f, 15f, (8301, 2, 50f));
            var order = Reload("PO-DOC").PrepareOrder();
            Assert.Equal("D-PO-DOC", order.Code);
            // The online method, stored with usage 1, makes the order prepaid.
            Assert.True(order.Prepaid);
            Assert.Equal("płatność on-line", order.PaymentMethod.Code);
            // Without invoice data the order is a receipt with no buyer, and the receiver is built
            // from the shipment address with code AW plus the form id.
            Assert.Equal("Paragon", order.DocumentType);
            Assert.Null(order.Buyer);
            Assert.Equal("AWPO-DOC", order.Receiver.Code);
            // Lines are the offer's products, then the shipment's code; PROD1 has 2 offer units ×
            // 2 per offer = 4. The shipment line takes the shipment's own_name.
            Assert.Equal(new[] { "PROD1", "PROD2", "TRANSPORT" }, order.Items.ConvertAll(i => i.Product.Code).ToArray());
            Assert.Equal(4f, order.Items[0].Quantity);
            Assert.Equal(25f, order.Items[0].Price);
            Assert.Equal("Przesyłka kurierska", order.Items[2].Name);
            // The comma is replaced so the check works under any number format; 115 minus the
            // postage of 15 leaves 100 without shipment.
            Assert.Equal("115.00", order.WorthGross.Replace(',', '.'));
            Assert.Equal("100.00", order.WorthGrossWithoutShipment.Replace(',', '.'));

            var form = Reload("PO-DOC");
            form.LoadRelations();
            // InvoiceOption 1 with invoice data holding a NIP makes the document an invoice with a
            // buyer coded AF plus the form id.
            form.InvoiceOption = 1;
            form.InvoiceData = (FormInvoiceData)Data.Db.GetTable("form_invoice_data").Create(new Dictionary<string, object> { { "form_id", "PO-DOC" }, { "company", "Firma sp. z o.o." }, { "nip", "525-000-00-00" }, { "street", "Krótka 1" } });
            form.RelationsLoaded = true;
            form.Update(false);
            order = Reload("PO-DOC").PrepareOrder(false);
            Assert.Equal("Faktura", order.DocumentType);
            Assert.Equal("AFPO-DOC", order.Buyer.Code);
            // The buyer's phone comes from the shipment address, since the invoice data has none.
            Assert.Equal("600100200", order.Buyer.PhoneNumber);
            Assert.NotEqual(0, order.Buyer.CompareTo(order.Receiver));
            // With false only two lines are produced, so the shipment line is left out.
            Assert.Equal(2, order.Items.Count);

            form = Reload("PO-DOC");
            form.LoadRelations();
            // An empty NIP turns the invoice into the private-person variant.
            form.InvoiceData.Nip = "";
            form.RelationsLoaded = true;
            form.Update(false);
            Assert.Equal("Faktura (os. fiz.)", Reload("PO-DOC").PrepareOrder().DocumentType);

            // Without a shipment address there is no receiver or delivery description, but the
            // buyer is still built from the invoice data.
            Data.Db.GetTable("form_shipment_address").Find("PO-DOC").Delete();
            order = Reload("PO-DOC").PrepareOrder(false);
            Assert.Null(order.Receiver);
            Assert.Null(order.DeliveryAddressDesc);
            Assert.Equal("AFPO-DOC", order.Buyer.Code);
        }
    }
}
