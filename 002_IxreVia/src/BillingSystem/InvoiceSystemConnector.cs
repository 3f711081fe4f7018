using IxreVia.BillingSystem.Models;
using IxreVia.Database.Models.BillingSystem;
using System.Collections.Generic;
using System.Windows.Forms;

namespace IxreVia.BillingSystem
{
    public abstract class InvoiceSystemConnector
    {
        protected InvoiceSystem InvoiceSystem;
        /// <summary>
        /// Counts open requests per breakpoint name. The connection stays open while any count is
        /// positive.
        /// </summary>
        public Dictionary<string, long> Breakpoints = new Dictionary<string, long>();

        public InvoiceSystemConnector(InvoiceSystem invoiceSystem)
        {
            InvoiceSystem = invoiceSystem;
        }

        public virtual string GetName()
        {
            object[] customAttributes = GetType().GetCustomAttributes(typeof(InvoiceSystemConnectorMetadata), false);
            foreach (InvoiceSystemConnectorMetadata attribute in customAttributes)
            {
                return attribute.Name;
            }
            return null;
        }

        /// <summary>
        /// Each Open for a breakpoint must be paired with a Close for the same name. Open on the
        /// underlying connection is called only when it is not already open.
        /// </summary>
        public void Open(string breakpoint)
        {
            if (!Breakpoints.ContainsKey(breakpoint))
            {
                Breakpoints[breakpoint] = 1;
            }
            else
            {
                Breakpoints[breakpoint]++;
            }
            if (!IsOpen())
            {
                Utilities.Logger.Debug(GetType().Name, "Open @ " + breakpoint);
                Open();
            }
        }

        /// <summary>
        /// A Close for a breakpoint never opened shuts the connection at once when no other
        /// breakpoint holds it, and does nothing otherwise.
        /// </summary>
        public void Close(string breakpoint)
        {
            if (!Breakpoints.ContainsKey(breakpoint) && Breakpoints.Count == 0 && IsOpen())
            {
                Utilities.Logger.Debug(GetType().Name, "Close @ " + breakpoint);
                Close();
            }
            else if (Breakpoints.ContainsKey(breakpoint))
            {
                Breakpoints[breakpoint]--;
                // The connection closes only when this breakpoint's count reaches zero and no
                // other breakpoint name holds it.
                if (Breakpoints[breakpoint] <= 0)
                {
                    Breakpoints.Remove(breakpoint);
                    if (Breakpoints.Count == 0 && IsOpen())
                    {
                        Utilities.Logger.Debug(GetType().Name, "Close @ " + breakpoint);
                        Close();
                    }
                }
            }
        }

        public abstract void Open();
        public abstract bool IsOpen();
        public abstract void Close();
        public abstract List<Product> SearchForProducts(string phrase, int page = 1, int maxPerPage = 25);
        public abstract List<PaymentMethod> GetPaymentMethods();
        public abstract List<Contractor> SearchForContractors(string code, int page = 1, int maxPerPage = 25);
        public abstract void AddContractor(Contractor contractor);
        public abstract List<Order> SearchForOrders(string number, int page = 1, int maxPerPage = 25);
        public abstract void AddOrder(Order order);
        public abstract string GetVersion();
        public abstract string GetCompanyName();
        public abstract string GetCompanyVatId();
        public abstract DialogResult Configure();

        /// <summary>
        /// Przesyła powiązania ID towaru asortymentu syatemu sklepowego z towarami systemu księgowego.
        /// </summary>
        /// <param name="items">kolekcja powiazań towarów</param>
        public abstract void UploadItemsLinking(IEnumerable<ProductLinked> items);

        /// <summary>
        /// Zwraca powiązania towarów synchronizowanych przez interface usługi działającego na danej platformie
        /// </summary>
        /// <param name="timestamp">cala liczba od 1970</param>
        /// <returns>powiazania</returns>
        public abstract IEnumerable<ProductLinked> DownloadItemsLinking(long timestamp = 0);

        /// <summary>
        /// Aktualizuje informację o powiązaniu
        /// </summary>
        public abstract void UpdateItemLinking(ProductLinked item);

        /// <summary>
        /// Usuwa informację o powiązaniu
        /// </summary>
        public abstract void DeleteItemLinking(ProductLinked item);

        /// <summary>
        /// Zwraca listę produktów powiązanych z localSearch produktami w systemie księgowym
        /// </summary>
        public abstract List<ProductLinked> GetLinkedProducts_1_0(string eanPrefix, int page = 1, int maxPerPage = 25);

        /// <summary>
        /// Pobiera ilości dostępne dla wymienionych kodów magazynowych.
        /// </summary>
        /// <param name="codes">kody magazynowe</param>
        /// <returns>kod asortymentu => ilość</returns>
        public abstract Dictionary<string, double> GetStocks(List<string> codes);
    }
}
