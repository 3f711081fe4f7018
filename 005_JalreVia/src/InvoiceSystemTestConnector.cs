/*
 * An invoice-system connector that serves fixed, in-memory data instead of talking to an external
 * system. Payment methods and products come from hard-coded lists. Contractor and order searches
 * return lists that nothing in this class adds to, and every search ignores its query and paging
 * arguments. Adding an order writes a file into a folder read from the "path" parameter, while
 * adding a contractor does nothing. Configure shows a form and, on OK, copies the connector's
 * fixed company details, version and name into the InvoiceSystem before saving its parameters.
 */
using IxreVia.BillingSystem;
using IxreVia.BillingSystem.Models;
using IxreVia.Database.Models.BillingSystem;
using IxreVia.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace JalreVia
{
    [InvoiceSystemConnectorMetadata("Simple XML Connector")]
    public class InvoiceSystemTestConnector : InvoiceSystemConnector
    {
        /// <summary>
        /// GetPaymentMethods returns this same list instance on every call, so any change a caller
        /// makes to it is seen by later callers.
        /// </summary>
        List<PaymentMethod> PaymentMethods = new List<PaymentMethod>()
        {
            new PaymentMethod() { Code = "płatność on-line", Name = "Płatność on-line" },
            new PaymentMethod() { Code = "przelew", Name = "Przelew bankowy" },
            new PaymentMethod() { Code = "gotówka", Name = "Gotówka" },
            new PaymentMethod() { Code = "przy odbiorze", Name = "Płatność przy odbiorze" },
        };

        List<Contractor> Contractors = new List<Contractor>()
        {
        };

        List<Order> Orders = new List<Order>() { };

        /// <summary>
        /// There are ten products, PROD1 to PROD10, each with quantity 1. SearchForProducts returns
        /// all of them whatever phrase, page or page size it is given.
        /// </summary>
        List<Product> Products = new List<Product>()
        {
            new Product() { Code = "PROD1", Name = "Produkt 1", Unit = "szt.", Quantity = 1 },
            new Product() { Code = "PROD2", Name = "Produkt 2", Unit = "szt.", Quantity = 1 },
            new Product() { Code = "PROD3", Name = "Produkt 3", Unit = "szt.", Quantity = 1 },
            new Product() { Code = "PROD4", Name = "Produkt 4", Unit = "szt.", Quantity = 1 },
            new Product() { Code = "PROD5", Name = "Produkt 5", Unit = "szt.", Quantity = 1 },
            new Product() { Code = "PROD6", Name = "Produkt 6", Unit = "szt.", Quantity = 1 },
            new Product() { Code = "PROD7", Name = "Produkt 7", Unit = "szt.", Quantity = 1 },
            new Product() { Code = "PROD8", Name = "Produkt 8", Unit = "szt.", Quantity = 1 },
            new Product() { Code = "PROD9", Name = "Produkt 9", Unit = "szt.", Quantity = 1 },
            new Product() { Code = "PROD10", Name = "Produkt 10", Unit = "szt.", Quantity = 1 },
        };

        public InvoiceSystemTestConnector(InvoiceSystem invoiceSystem) : base(invoiceSystem) {}

        public override void AddContractor(Contractor contractor)
        { }

        public override void AddOrder(Order order)
        {
            // For example, with path "C:\out" and order code "A1", the file written is
            // C:\out\A1.xml.
            string path = InvoiceSystem.GetParameterValue("path", ".");

            // The content written is an empty string, so each added order produces an empty .xml
            // file.
            var data = "";

            // The file name is the order code joined to the folder with a backslash; a code
            // containing path separators or characters invalid in file names makes WriteAllText
            // throw, and an existing file of the same name is overwritten.
            File.WriteAllText($"{path}\\{ order.Code }.xml", data);
        }

        /// <summary>
        /// Open and Close do nothing, and IsOpen returns false no matter which of them has been
        /// called.
        /// </summary>
        public override void Close() { }

        public override List<PaymentMethod> GetPaymentMethods()
        {
            return PaymentMethods;
        }

        public override void Open()
        {}

        /// <summary>
        /// The code and paging arguments are ignored. The shared Contractors instance is returned,
        /// and it stays empty unless a caller adds to it.
        /// </summary>
        public override List<Contractor> SearchForContractors(string code, int page = 1, int maxPerPage = 25)
        {
            return Contractors;
        }

        /// <summary>
        /// Like SearchForContractors, this ignores its arguments and returns the shared Orders
        /// list. AddOrder does not add to that list.
        /// </summary>
        public override List<Order> SearchForOrders(string number, int page = 1, int maxPerPage = 25)
        {
            return Orders;
        }

        public override List<Product> SearchForProducts(string phrase, int page = 1, int maxPerPage = 25)
        {
            return Products;
        }

        public override string GetVersion()
        {
            return App.VERSION;
        }

        public override string GetCompanyName()
        {
            return "Firma Demonstracyjna S.A.";
        }

        public override string GetCompanyVatId()
        {
            return "123-459-78-90";
        }

        public override DialogResult Configure()
        {
            // The using declaration disposes the form when Configure returns, on both the OK and
            // the cancel path.
            using var configure = new InvoiceSystemTestForm();

            configure.Initialize(InvoiceSystem);

            if (configure.ShowDialog() == DialogResult.OK)
            {
                // These assignments and SaveParameters run only when the dialog ends with OK. Any
                // other result returns Cancel without touching these properties here.
                InvoiceSystem.CompanyName = this.GetCompanyName();
                InvoiceSystem.CompanyVatId = this.GetCompanyVatId();
                InvoiceSystem.Version = this.GetVersion();
                InvoiceSystem.Name = this.GetName();

                InvoiceSystem.SaveParameters();

                return DialogResult.OK;
            }

            return DialogResult.Cancel;
        }

        public override bool IsOpen()
        {
            return false;
        }

        /// <summary>
        /// Unlike the other search methods, this returns a new empty list on each call.
        /// </summary>
        public override List<ProductLinked> GetLinkedProducts_1_0(string eanPrefix, int page = 1, int maxPerPage = 25)
        {
            return new List<ProductLinked>();
        }

        /// <summary>
        /// The item-linking and stock methods all throw NotImplementedException, so callers cannot
        /// use them with this connector.
        /// </summary>
        public override void UploadItemsLinking(IEnumerable<ProductLinked> items)
        {
            throw new NotImplementedException();
        }

        public override IEnumerable<ProductLinked> DownloadItemsLinking(long timestamp = 0)
        {
            throw new NotImplementedException();
        }

        public override void UpdateItemLinking(ProductLinked item)
        {
            throw new NotImplementedException();
        }

        public override void DeleteItemLinking(ProductLinked item)
        {
            throw new NotImplementedException();
        }

        public override Dictionary<string, double> GetStocks(List<string> codes)
        {
            throw new NotImplementedException();
        }
    }
}
