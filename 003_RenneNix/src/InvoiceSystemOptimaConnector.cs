/*
 * Exports orders into an accounting database on SQL Server and reads data back from it, with its
 * behaviour driven by named parameters stored on the InvoiceSystem object. AddOrder is the export
 * entry point: the XML route writes one import file per order into a folder, and the database
 * route inserts header, item, VAT and attribute rows itself inside one transaction. Both routes
 * first call SearchForOrders to skip codes already exported, and later call AddContractor to
 * resolve or create the buyer and receiver. Every SQL statement goes through Query or Execute,
 * which reuse the held Connection and Transaction, or open and close a connection of their own
 * when none is held, and report errors in a SqlResult instead of throwing. A separate table
 * linking items to products is created on demand and versioned by a rising ts counter, so clients
 * can fetch only what changed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.IO;
using IxreVia.Utilities;
using IxreVia.Database.Models.BillingSystem;
using IxreVia.BillingSystem;
using IxreVia.BillingSystem.Models;
using Newtonsoft.Json;

namespace RenneNix
{
    [InvoiceSystemConnectorMetadata("Comarch ERP Optima")]
    public class InvoiceSystemOptimaConnector : InvoiceSystemConnector
    {
        /// <summary>
        /// Keys of settings read through InvoiceSystem.GetParameterValue. Switch settings are
        /// compared with the exact strings "Yes" or "No", so any other value counts as the opposite
        /// of whichever string a given check tests for. Every read passes its own default, so one
        /// key can default differently in different places: PARAM_STOREHOUSE defaults to an empty
        /// string in the export code but to "MAGAZYN" in GetStocks.
        /// </summary>
        public const String PARAM_XML_PATH = "XmlPath";
        public const String PARAM_DATA_SOURCE = "DataSource";
        public const String PARAM_USER_ID = "UserID";
        public const String PARAM_PASSWORD = "Password";
        public const String PARAM_INTEGRATED_SECURITY = "IntegratedSecurity";
        public const String PARAM_INITIAL_CATALOG = "InitialCatalog";
        public const String PARAM_SAVE_ORDERS_INTO_XML = "SaveOrdersIntoXml";
        public const String PARAM_SAVE_ORDERS_INTO_DB = "SaveOrdersIntoDb";
        public const String PARAM_CONFIG_CATALOG = "ConfigCatalog";
        public const String PARAM_STOREHOUSE = "Storehouse";
        public const String PARAM_OPERATOR = "Operator";
        public const String PARAM_DOC_TYPE = "DocumentType";
        public const String PARAM_STATION = "Station";
        public const String PARAM_UNEXPORT_AUCTION_TITLE_AS_DESCRIPTION = "UnexportAuctionTitleAsDescription";
        public const String PARAM_EXPORT_RECEIVER_AS_BUYER = "ExportReceiverAsBuyer";
        public const String PARAM_DOC_ATTR_COLLECTION_POINT = "DocAttrCollectionPoint";
        public const String PARAM_DOC_ATTR_SHIPMENT_METHOD = "DocAttrShipmentMethod";
        public const String PARAM_DOC_ATTR_SHIPMENT_METHOD_CODE = "DocAttrShipmentMethodCode";
        public const String PARAM_NEW_CONTR_ATTR = "NewContrAttr";
        public const String PARAM_NEW_CONTR_ATTR_VALUE = "NewContrAttrValue";
        public const String PARAM_DEFAULT_CONTRACTOR_CODE = "DefaultContractorCode";
        public const String PARAM_NEW_CONTRACTOR_GROUP = "NewContractorGroup";
        public const String PARAM_USE_CONTRACTOR_CODE = "UseContractorCode";
        public const String PARAM_USE_LOGIN_AS_CONTRACTOR_CODE = "UseLoginAsContractorCode";
        public const String PARAM_NOTICE_TEMPLATE = "NoticeTemplate";
        public const String PARAM_USE_PLU_FOR_CODE = "UsePluForCode";
        public const String PARAM_SERIA = "Seria";
        public const String PARAM_ACCOUNTS = "Accounts";
        public const String PARAM_RECEIVER_RO_DETAL = "ReceiverRODetal";

        /// <summary>
        /// Null means no connection is held. IsOpen reports exactly that, and Query and Execute, on
        /// seeing null, open a connection for one statement and close it again afterwards. Open
        /// sets this field, and Close disposes and clears it.
        /// </summary>
        private SqlConnection Connection;
        /// <summary>
        /// Set only by AddOrderIntoDb, between BeginTransaction and Commit or Rollback. While it is
        /// set, Query and Execute attach it to every command, so the contractor inserts, lookups
        /// and document inserts of one export all see each other's uncommitted rows and are undone
        /// together.
        /// </summary>
        private SqlTransaction Transaction;


        /// <summary>
        /// Default code of the placeholder contractor, used when PARAM_DEFAULT_CONTRACTOR_CODE is
        /// not set. That contractor's row is the template for every new contractor. It is also the
        /// payer and receiver of database documents that have no buyer or receiver, and its code is
        /// written into the XML when a party is missing.
        /// </summary>
        public const string CONTRACTOR_CODE = "!NIEOKREŚLONY!";

        /// <summary>
        /// Starts true and is turned off for the rest of this object's life the first time the
        /// query that selects TrN_NrListuPrzewozowegoTypKuriera fails for any reason. From then on,
        /// LoadChildDocs selects an empty string in that column's place, which becomes carrier type
        /// 0.
        /// </summary>
        private bool KolumnaTypKuriera = true;

        public InvoiceSystemOptimaConnector(InvoiceSystem invoiceSystem) : base(invoiceSystem)
        {

        }

        /// <summary>
        /// Resolves a contractor to a row in cdn.Kontrahenci, inserting a row when nothing matches,
        /// and writes the resulting Id and Code back into the passed object, which callers then
        /// reuse. Lookups run in this order: every name, address, phone, NIP and e-mail field; then
        /// NIP alone; then, with login codes on, the upper-cased buyer login as the code. A new row
        /// starts as a copy of the default contractor's row, so every column not set below keeps
        /// that template's value.
        /// </summary>
        public override void AddContractor(Contractor contractor)
        {

            Logger.Debug(this.GetType().Name, "Dodawanie kontrahenta " + contractor.Code);

            bool contractorExists = false;

            // Exact match on all fields comes first, and only the first row of any result is used.
            // A Query error gives an empty list here, which is treated the same as no match.
            List<Contractor> contractors = this.SearchForContractors(contractor);
            if(contractors.Count == 0)
            {
                // Returns an empty list without querying when the contractor has no NIP, so such
                // contractors go straight on to the login check.
                contractors = this.SearchForContractorsByNIP(contractor);
                if(contractors.Count == 0 && this.InvoiceSystem.GetParameterValue(PARAM_USE_LOGIN_AS_CONTRACTOR_CODE, "No") == "Yes")
                {
                    // próbujemy wyszukać numer użytkownika Allegro
                    String allegroContrCode = contractor.BuyerLogin.ToUpper();
                    // The code lookup cuts its argument to 20 characters, so a longer login is
                    // compared on its first 20. BuyerLogin must be non-null here, because ToUpper
                    // is called on it.
                    contractors = this.SearchForContractors(allegroContrCode);
                }
            }
            if(contractors.Count > 0)
            {

                Logger.Debug(this.GetType().Name, "Kontrahent " + contractor.Code + " jest już w systemie księgowym");
                // A found contractor lends its Id and Code to the caller's object. The values
                // dictionary below is still built, and the group check still runs and can throw,
                // but no row is inserted or changed.
                contractor.Id = contractors[0].Id;
                contractor.Code = contractors[0].Code;
                contractorExists = true;
            } 
            else if (this.InvoiceSystem.GetParameterValue(PARAM_USE_LOGIN_AS_CONTRACTOR_CODE, "No") == "Yes")
            {
                // With no match and login codes on, the upper-cased login becomes the code. The
                // name-based code block below replaces it when PARAM_USE_CONTRACTOR_CODE is also
                // Yes.
                contractor.Code = contractor.BuyerLogin.ToUpper();
            }

            // Only the first three pieces of the split name are stored. SplitContractorName can
            // return more lines, and the extra ones are dropped.
            string[] name = SplitContractorName(contractor.Name);

            // Throws when the default contractor is missing, so creating any contractor, and even
            // resolving one that turns out to exist, needs that row to be present. Each call
            // returns a newly built row dictionary, so the changes made below stay local to this
            // call.
            Dictionary<string, string> values = GetUndefinedContractor();

            // Each column is cut to the same width the exact search in SearchForContractors cuts
            // to, so a row inserted here is found again by that search next time. The widths are
            // 50/50/250 for the name lines, 10 for post code and numbers, 40 for city, post and
            // street, 20 for phone, 13 for NIP and 127 for e-mail. Null and empty values become
            // empty strings.
            values["Knt_Kod"] = Utils.CutString(String.IsNullOrEmpty(contractor.Code) ? "" : contractor.Code, 0, 20);
            values["Knt_Nazwa1"] = Utils.CutString(name.Length > 0 ? name[0] : "", 0, 50);
            values["Knt_Nazwa2"] = Utils.CutString((name.Length > 1 ? name[1] : ""), 0, 50);
            values["Knt_Nazwa3"] = Utils.CutString((name.Length > 2 ? name[2] : ""), 0, 250);
            values["Knt_KodPocztowy"] = Utils.CutString(String.IsNullOrEmpty(contractor.PostCode) ? "" : contractor.PostCode, 0, 10);
            values["Knt_Miasto"] = Utils.CutString(String.IsNullOrEmpty(contractor.City) ? "" : contractor.City, 0, 40);
            values["Knt_Poczta"] = Utils.CutString(String.IsNullOrEmpty(contractor.Post) ? "" : contractor.Post, 0, 40);
            values["Knt_Ulica"] = Utils.CutString(String.IsNullOrEmpty(contractor.Street) ? "" : contractor.Street, 0, 40);
            values["Knt_NrDomu"] = Utils.CutString(String.IsNullOrEmpty(contractor.HouseNumber) ? "" : contractor.HouseNumber, 0, 10);
            values["Knt_NrLokalu"] = Utils.CutString(String.IsNullOrEmpty(contractor.PremisesNumber) ? "" : contractor.PremisesNumber, 0, 10);
            values["Knt_Telefon1"] = Utils.CutString(String.IsNullOrEmpty(contractor.PhoneNumber) ? "" : contractor.PhoneNumber, 0, 20);
            values["Knt_Email"] = Utils.CutString(String.IsNullOrEmpty(contractor.Email) ? "" : contractor.Email, 0, 127);
            values["Knt_Nip"] = Utils.CutString(String.IsNullOrEmpty(contractor.Nip) ? "" : contractor.Nip, 0, 13);
            values["Knt_NipE"] = Utils.CutString(String.IsNullOrEmpty(contractor.Nip) ? "" : contractor.Nip, 0, 13);
            values["Knt_Kraj"] = Utils.CutString(String.IsNullOrEmpty(contractor.Country) ? "" : contractor.Country, 0, 40);
            values["Knt_Opis"] = String.IsNullOrEmpty(contractor.Description) ? "" : contractor.Description;
            // Knt_Finalny is "1" for a contractor without a NIP and "0" for one with a NIP.
            // AddOrderIntoDb sets TrN_Finalny by the same rule from the stored Knt_Nip.
            values["Knt_Finalny"] = String.IsNullOrEmpty(contractor.Nip) ? "1" : "0";
            values["Knt_NieRozliczac"] = "0";
            // Set only if the template row has this column, so the INSERT never names a column
            // that the template row lacked.
            if (values.ContainsKey("Knt_TS_Export"))
            {
                values["Knt_TS_Export"] = Utils.DateTimeToStringWithTime(Utils.Now());
            }
            values["Knt_TS_Zal"] = Utils.DateTimeToStringWithTime(Utils.Now());
            values["Knt_TS_Mod"] = Utils.DateTimeToStringWithTime(Utils.Now());

            // When name-based codes are on and no existing contractor was found, the upper-cased
            // first name line, cut to the 20 characters of Knt_Kod, becomes the code. If that code
            // is taken, "/2" to "/19" are tried. If all are taken, Knt_Kod keeps the value set above.
            if (contractors.Count == 0 && this.InvoiceSystem.GetParameterValue(PARAM_USE_CONTRACTOR_CODE, "No") == "Yes")
            {
                string code = Utils.CutString(values["Knt_Nazwa1"].ToUpper(), 0, 20);

                if (this.SearchForContractors(code).Count == 0)
                {
                    values["Knt_Kod"] = code;
                }
                else
                {
                    // Cutting to 17 leaves room for "/" and two digits, e.g. "/19", within 20
                    // characters.
                    if (code.Length > 17)
                    {
                        // Example: the name line "Green Valley Farm Shop" gives the code "GREEN
                        // VALLEY FARM SH" (20 characters). If that code is taken, it is cut to
                        // "GREEN VALLEY FARM" (17 characters), and "GREEN VALLEY FARM/2", "GREEN
                        // VALLEY FARM/3" and so on are tried, one query each, until a free one is
                        // found.
                        code = code.Substring(0, 17);
                    }

                    for (int i = 2; i < 20; i++)
                    {
                        if (this.SearchForContractors(code + "/" + i).Count == 0)
                        {
                            values["Knt_Kod"] = code + "/" + i;
                            break;
                        }
                    }
                }
            }

            // Applied only when the parameter is set and the template row has Knt_Grupa.
            // ContractorGroupExists compares the value with gru_nazwa in cdn.grupy, and an unknown
            // group throws before any insert happens.
            string newContractorGroupCode = this.InvoiceSystem.GetParameterValue(PARAM_NEW_CONTRACTOR_GROUP, "");
            if (!string.IsNullOrEmpty(newContractorGroupCode) && values.ContainsKey("Knt_Grupa"))
            {
                if(!this.ContractorGroupExists(newContractorGroupCode))
                {
                    throw new Exception("Nie istnieje grupa kontrahentów o kodzie '" + newContractorGroupCode + "'");
                }

                values["Knt_Grupa"] = newContractorGroupCode;
            }

            if (!contractorExists)
            {
                // Template values are strings, widened to object for BuildQuery, which quotes each
                // one or writes NULL. The database converts the strings to the column types.
                String query = this.BuildQuery("cdn.Kontrahenci", values.ToDictionary(x => x.Key, x => (object)x.Value));
                // The new id is read in the same batch as the INSERT.
                contractor.Id = this.GetScopeIdentity(query);
                
                // atrybut dla nowego kontrahenta
                String attrCode = this.InvoiceSystem.GetParameterValue(PARAM_NEW_CONTR_ATTR, "");
                if (!String.IsNullOrEmpty(attrCode))
                {
                    // The value is a pattern filled by PrepareContrAttr, e.g.
                    // "{{zrodlo}}:{{login}}". AddContrAttr runs after the contractor row is
                    // inserted and throws if no contractor attribute with this code is defined.
                    // Only inside AddOrderIntoDb's transaction is that insert then undone as well.
                    String attrValue = this.InvoiceSystem.GetParameterValue(PARAM_NEW_CONTR_ATTR_VALUE, "");
                    this.AddContrAttr(contractor.Id, attrCode, this.PrepareContrAttr(attrValue, contractor));
                }
            }
        }

        /// <summary>
        /// Plain replacement of every occurrence: "{{zrodlo}}:{{login}}" with Source "shop" and
        /// BuyerLogin "abc" gives "shop:abc". A null field removes its placeholder, because
        /// String.Replace treats a null new value as empty.
        /// </summary>
        private String PrepareContrAttr(String pattern, Contractor contractor)
        {
            pattern = pattern.Replace("{{login}}", contractor.BuyerLogin);
            pattern = pattern.Replace("{{zrodlo}}", contractor.Source);
            return pattern;
        }

        /// <summary>
        /// Counts the cdn.grupy rows whose gru_nazwa equals the code, with quotes doubled inside
        /// the literal. A query error is rethrown rather than read as "no such group", since an
        /// errored result has no rows to index.
        /// </summary>
        private bool ContractorGroupExists(string code)
        {
            SqlResult result = Query("SELECT COUNT(1) as cnt FROM cdn.grupy WHERE gru_nazwa = '" + code.Replace("'", "''") + "'");
            if (result.Exception != null)
            {
                throw result.Exception;
            }

            return long.Parse(result.Rows[0]["cnt"]) > 0;
        }

        /// <summary>
        /// Runs the XML route (on by default) and then the database route (off by default). With
        /// both on, the file written first is deleted again by the SearchForOrders call that ends
        /// the database route, because that search removes files whose name matches a database
        /// document. The order then ends with InFile false.
        /// </summary>
        public override void AddOrder(Order order)
        {
            if (this.InvoiceSystem.GetParameterValue(PARAM_SAVE_ORDERS_INTO_XML, "Yes") == "Yes")
            {
                this.AddOrderIntoXml(order);
            }

            if (this.InvoiceSystem.GetParameterValue(PARAM_SAVE_ORDERS_INTO_DB, "No") == "Yes")
            {
                this.AddOrderIntoDb(order);
            }
        }

        /// <summary>
        /// Writes the order as an import XML document to &lt;XmlPath&gt;/&lt;order.Code&gt;.xml,
        /// built by string concatenation. If SearchForOrders already reports the code, in the
        /// database or as a file, the found data is copied into the order and nothing is written.
        /// Products must exist, and the buyer and receiver are created in the database on the way,
        /// so this route needs database access too. Without a usable folder, the document is built
        /// but not saved.
        /// </summary>
        private void AddOrderIntoXml(Order order)
        {
            Logger.Debug(this.GetType().Name, "Tworzenie pliku XML z zamówieniem " + order.Code);

            List<Order> orders = this.SearchForOrders(order.Code);

            if (orders.Count > 0)
            {
                // A database hit copies its id and numbers into the order, while a file hit only
                // sets InFile. With several database hits, the last one in the list wins.
                foreach (Order o in orders)
                {
                    if (!o.InFile)
                    {
                        order.Id = o.Id;
                        order.Code = o.Code;
                        order.Number = o.Number;
                        order.InvoiceNumber = o.InvoiceNumber;
                        order.Canceled = o.Canceled;
                        order.WaybillNumber = o.WaybillNumber;
                    }
                    else
                    {
                        order.InFile = true;
                    }
                }

                Logger.Info(this.GetType().Name, "Plik XML z zamówieniem " + order.Code + " już istnieje");
                return;
            }

            String positions = "";

            int i = 1;
            double orderAmount = 0;
            double orderNetAmount = 0;
            double orderVatAmount = 0;
            foreach (OrderItem item in order.Items)
            {
                // The product code is matched with LIKE, so % and _ in it act as wildcards. No
                // match and more than one match both throw, before any contractor is created or
                // any file is written.
                List<Product> products = this.SearchForProductsByCode(item.Product.Code, 1, 1);

                if (products.Count == 0)
                {
                    throw new Exception("Brak produktu o kodzie \"" + item.Product.Code + "\" w systemie księgowym");
                }
                if (products.Count != 1)
                {
                    throw new Exception("Wieloznaczny kod produktu \"" + item.Product.Code + "\" w systemie księgowym");
                }

                Product product = products[0];

                // Gross is price × quantity rounded to 2 places. Net is gross divided by 1 +
                // VatRate, rounded again; VatRate is a fraction here because the product search
                // divides Twr_Stawka by 100. VAT is the difference. Example: price 12.30, quantity
                // 2, rate 0.23 gives gross 24.60, net 24.60 / 1.23 = 20.00 and VAT 4.60.
                double amount = Math.Round((double)(item.Price * item.Quantity), 2);
                double netAmount = Math.Round(amount / (1 + product.VatRate), 2);

                // Totals add the already rounded line values. The header's net plus VAT therefore
                // matches its gross and the sum of the lines, up to floating-point error, which
                // two-decimal formatting removes.
                orderAmount += amount;
                orderNetAmount += netAmount;
                orderVatAmount += (amount - netAmount);
                
                positions += "\t\t\t<POZYCJA>" + Environment.NewLine;
                positions += "\t\t\t\t<LP>" + (i++) + "</LP>" + Environment.NewLine;
                positions += "\t\t\t\t<TOWAR>" + Environment.NewLine;
                positions += "\t\t\t\t\t<KOD>" + this.XmlEscape(product.OptimaCode) + "</KOD>" + Environment.NewLine;
                positions += "\t\t\t\t\t<NAZWA>" + this.XmlEscape(product.Name) + "</NAZWA>" + Environment.NewLine;
                // With the parameter set to "No", the description is the item name, or the product
                // name when the item has none. Any other value writes an empty OPIS.
                if (this.InvoiceSystem.GetParameterValue(PARAM_UNEXPORT_AUCTION_TITLE_AS_DESCRIPTION, "No") == "No")
                {
                    positions += "\t\t\t\t\t<OPIS>" + this.XmlEscape(String.IsNullOrEmpty(item.Name) ? product.Name : item.Name) + "</OPIS>" + Environment.NewLine;
                }
                else
                {
                    positions += "\t\t\t\t\t<OPIS></OPIS>" + Environment.NewLine;
                }
                positions += "\t\t\t\t\t<SWW/>" + Environment.NewLine;
                positions += "\t\t\t\t\t<NUMER_KATALOGOWY/>" + Environment.NewLine;
                positions += "\t\t\t\t</TOWAR>" + Environment.NewLine;
                positions += "\t\t\t\t<STAWKA_VAT>" + Environment.NewLine;
                // VatRate is a fraction and is written back as a percentage with two decimals,
                // e.g. 0.23 → "23.00".
                positions += "\t\t\t\t\t<STAWKA>" + this.XmlEscape(FormatCurrency(Math.Round((double)(product.VatRate * 100), 2))) + "</STAWKA>" + Environment.NewLine;
                positions += "\t\t\t\t\t<FLAGA>2</FLAGA>" + Environment.NewLine;
                positions += "\t\t\t\t\t<ZRODLOWA>0.00</ZRODLOWA>" + Environment.NewLine;
                positions += "\t\t\t\t</STAWKA_VAT>" + Environment.NewLine;
                positions += "\t\t\t\t<CENY>" + Environment.NewLine;
                // The four-decimal price field uses FormatQuantity, e.g. 12.3 → "12.3000". The
                // other price fields carry the same price with two decimals and no discount.
                positions += "\t\t\t\t\t<CENAZCZTEREMAMIEJSCAMI>" + this.XmlEscape(this.FormatQuantity(item.Price)) + "</CENAZCZTEREMAMIEJSCAMI>" + Environment.NewLine;
                positions += "\t\t\t\t\t<POCZATKOWA_WAL_CENNIKA>" + this.XmlEscape(this.FormatCurrency(item.Price)) + "</POCZATKOWA_WAL_CENNIKA>" + Environment.NewLine;
                positions += "\t\t\t\t\t<POCZATKOWA_WAL_DOKUMENTU>" + this.XmlEscape(this.FormatCurrency(item.Price)) + "</POCZATKOWA_WAL_DOKUMENTU>" + Environment.NewLine;
                positions += "\t\t\t\t\t<PO_RABACIE_WAL_CENNIKA>" + this.XmlEscape(this.FormatCurrency(item.Price)) + "</PO_RABACIE_WAL_CENNIKA>" + Environment.NewLine;
                positions += "\t\t\t\t\t<PO_RABACIE_PLN>" + this.XmlEscape(this.FormatCurrency(item.Price)) + "</PO_RABACIE_PLN>" + Environment.NewLine;
                positions += "\t\t\t\t\t<PO_RABACIE_WAL_DOKUMENTU>" + this.XmlEscape(this.FormatCurrency(item.Price)) + "</PO_RABACIE_WAL_DOKUMENTU>" + Environment.NewLine;
                positions += "\t\t\t\t</CENY>" + Environment.NewLine;
                positions += "\t\t\t\t<WALUTA>" + Environment.NewLine;
                positions += "\t\t\t\t\t<SYMBOL>PLN</SYMBOL>" + Environment.NewLine;
                positions += "\t\t\t\t\t<KURS_L>1.00</KURS_L>" + Environment.NewLine;
                positions += "\t\t\t\t\t<KURS_M>1</KURS_M>" + Environment.NewLine;
                positions += "\t\t\t\t</WALUTA>" + Environment.NewLine;
                positions += "\t\t\t\t<RABAT>0.00</RABAT>" + Environment.NewLine;
                positions += "\t\t\t\t<WARTOSC_NETTO>" + this.XmlEscape(this.FormatCurrency(netAmount)) + "</WARTOSC_NETTO>" + Environment.NewLine;
                positions += "\t\t\t\t<WARTOSC_BRUTTO>" + this.XmlEscape(this.FormatCurrency(amount)) + "</WARTOSC_BRUTTO>" + Environment.NewLine;
                positions += "\t\t\t\t<WARTOSC_NETTO_WAL>" + this.XmlEscape(this.FormatCurrency(netAmount)) + "</WARTOSC_NETTO_WAL>" + Environment.NewLine;
                positions += "\t\t\t\t<WARTOSC_BRUTTO_WAL>" + this.XmlEscape(this.FormatCurrency(amount)) + "</WARTOSC_BRUTTO_WAL>" + Environment.NewLine;
                positions += "\t\t\t\t<ILOSC>" + this.XmlEscape(this.FormatQuantity(item.Quantity)) + "</ILOSC>" + Environment.NewLine;
                positions += "\t\t\t\t<JM>" + this.XmlEscape(product.Unit) + "</JM>" + Environment.NewLine;
                positions += "\t\t\t</POZYCJA>" + Environment.NewLine;
            }

            // positions stays empty only when the order has no items. This check comes before any
            // contractor is created.
            if (String.IsNullOrEmpty(positions))
            {
                throw new Exception("Brak pozycji w pliku XML");
            }

            String xml = "";

            xml += "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine;
            xml += "<ROOT xmlns=\"http://www.cdn.com.pl/optima/dokument\">" + Environment.NewLine;
            xml += "\t<DOKUMENT>" + Environment.NewLine;
            xml += "\t\t<NAGLOWEK>" + Environment.NewLine;
            xml += "\t\t\t<GENERATOR>Bravolio Allegro Linker</GENERATOR>" + Environment.NewLine;
            xml += "\t\t\t<TYP_DOKUMENTU>308</TYP_DOKUMENTU>" + Environment.NewLine;
            xml += "\t\t\t<RODZAJ_DOKUMENTU>308000</RODZAJ_DOKUMENTU>" + Environment.NewLine;
            xml += "\t\t\t<FV_MARZA>0</FV_MARZA>" + Environment.NewLine;
            xml += "\t\t\t<FV_MARZA_RODZAJ>0</FV_MARZA_RODZAJ>" + Environment.NewLine;
            xml += "\t\t\t<NUMER_PELNY>" + order.Code + "</NUMER_PELNY>" + Environment.NewLine;
            // The issue dates come from IssuedAt and the operation date from SoldAt, via
            // Utils.DateTimeToString. The database route uses today's date for all of them
            // instead.
            xml += "\t\t\t<DATA_DOKUMENTU>" + this.XmlEscape(Utils.DateTimeToString(order.IssuedAt)) + "</DATA_DOKUMENTU>" + Environment.NewLine;
            xml += "\t\t\t<DATA_WYSTAWIENIA>" + this.XmlEscape(Utils.DateTimeToString(order.IssuedAt)) + "</DATA_WYSTAWIENIA>" + Environment.NewLine;
            xml += "\t\t\t<DATA_OPERACJI>" + this.XmlEscape(Utils.DateTimeToString(order.SoldAt)) + "</DATA_OPERACJI>" + Environment.NewLine;
            xml += "\t\t\t<KOREKTA>0</KOREKTA>" + Environment.NewLine;
            xml += "\t\t\t<DETAL>0</DETAL>" + Environment.NewLine;
            xml += "\t\t\t<TYP_NETTO_BRUTTO>2</TYP_NETTO_BRUTTO>" + Environment.NewLine;
            xml += "\t\t\t<RABAT>0.00</RABAT>" + Environment.NewLine;
            xml += "\t\t\t<OPIS>" + this.XmlEscape(this.PrepareNotice(order)) + "</OPIS>" + Environment.NewLine;

            // True when both parties are null, or when CompareTo reports equality in either
            // direction. It is worked out once, before AddContractor rewrites Code and Id. It
            // decides whether the party resolved first hands its Code and Id to the other.
            bool receiverSameAsBuyer = order.Buyer == null && order.Receiver == null || order.Buyer != null && order.Buyer.CompareTo(order.Receiver) == 0 || order.Receiver != null && order.Receiver.CompareTo(order.Buyer) == 0;

            // A buyer with Id 0 is resolved or created. A matching receiver then takes the buyer's
            // Code and Id, so the receiver block below finds a non-zero Id and does not look it up
            // again.
            if (order.Buyer != null && order.Buyer.Id == 0)
            {
                this.AddContractor(order.Buyer);

                if (receiverSameAsBuyer)
                {
                    order.Receiver.Code = order.Buyer.Code;
                    order.Receiver.Id = order.Buyer.Id;
                }
            }

            // Unlike in the database route, the receiver is resolved or created here even when
            // receivers are exported as the buyer. Only the copy back to the buyer depends on that
            // flag.
            if (order.Receiver != null && order.Receiver.Id == 0)
            {
                this.AddContractor(order.Receiver);

                if(this.InvoiceSystem.GetParameterValue(PARAM_EXPORT_RECEIVER_AS_BUYER, "No") == "No")
                {
                    if (receiverSameAsBuyer)
                    {
                        order.Buyer.Code = order.Receiver.Code;
                        order.Buyer.Id = order.Receiver.Id;
                    }
                }
            }

            // PLATNIK carries the buyer's code, NIP, name and address. The street line is "street
            // house", plus "/premises" when present, e.g. "Long 5/12" or "Long 5". Every value
            // passed to XmlEscape must be non-null. With no buyer, only the default contractor
            // code is written.
            if (order.Buyer != null)
            {
                xml += "\t\t\t<PLATNIK>" + Environment.NewLine;
                xml += "\t\t\t\t<KOD>" + this.XmlEscape(order.Buyer.Code) + "</KOD>" + Environment.NewLine;
                xml += "\t\t\t\t<NIP>" + this.XmlEscape(order.Buyer.Nip) + "</NIP>" + Environment.NewLine;
                xml += "\t\t\t\t<NAZWA>" + this.XmlEscape(order.Buyer.Name) + "</NAZWA>" + Environment.NewLine;
                xml += "\t\t\t\t<ADRES>" + Environment.NewLine;
                xml += "\t\t\t\t\t<KOD_POCZTOWY>" + this.XmlEscape(order.Buyer.PostCode) + "</KOD_POCZTOWY>" + Environment.NewLine;
                xml += "\t\t\t\t\t<MIASTO>" + this.XmlEscape(order.Buyer.City) + "</MIASTO>" + Environment.NewLine;
                xml += "\t\t\t\t\t<ULICA>" + this.XmlEscape(order.Buyer.Street) + " " + this.XmlEscape(order.Buyer.HouseNumber) + (String.IsNullOrEmpty(order.Buyer.PremisesNumber) ? "" : "/" + this.XmlEscape(order.Buyer.PremisesNumber)) + "</ULICA>" + Environment.NewLine;
                xml += "\t\t\t\t</ADRES>" + Environment.NewLine;
                xml += "\t\t\t</PLATNIK>" + Environment.NewLine;
            }
            else
            {
                xml += "\t\t\t<PLATNIK>" + Environment.NewLine;
                xml += "\t\t\t\t<KOD>" + this.InvoiceSystem.GetParameterValue(PARAM_DEFAULT_CONTRACTOR_CODE, InvoiceSystemOptimaConnector.CONTRACTOR_CODE) + "</KOD>" + Environment.NewLine;
                xml += "\t\t\t</PLATNIK>" + Environment.NewLine;
            }

            // With receivers exported as the buyer, ODBIORCA repeats the buyer's data, including
            // the NIP. Otherwise it holds the receiver without a NIP. With neither party, it holds
            // only the default contractor code.
            if (order.Buyer != null && this.InvoiceSystem.GetParameterValue(PARAM_EXPORT_RECEIVER_AS_BUYER, "No") == "Yes")
            {
                xml += "\t\t\t<ODBIORCA>" + Environment.NewLine;
                xml += "\t\t\t\t<KOD>" + this.XmlEscape(order.Buyer.Code) + "</KOD>" + Environment.NewLine;
                xml += "\t\t\t\t<NIP>" + this.XmlEscape(order.Buyer.Nip) + "</NIP>" + Environment.NewLine;
                xml += "\t\t\t\t<NAZWA>" + this.XmlEscape(order.Buyer.Name) + "</NAZWA>" + Environment.NewLine;
                xml += "\t\t\t\t<ADRES>" + Environment.NewLine;
                xml += "\t\t\t\t\t<KOD_POCZTOWY>" + this.XmlEscape(order.Buyer.PostCode) + "</KOD_POCZTOWY>" + Environment.NewLine;
                xml += "\t\t\t\t\t<MIASTO>" + this.XmlEscape(order.Buyer.City) + "</MIASTO>" + Environment.NewLine;
                xml += "\t\t\t\t\t<ULICA>" + this.XmlEscape(order.Buyer.Street) + " " + this.XmlEscape(order.Buyer.HouseNumber) + (String.IsNullOrEmpty(order.Buyer.PremisesNumber) ? "" : "/" + this.XmlEscape(order.Buyer.PremisesNumber)) + "</ULICA>" + Environment.NewLine;
                xml += "\t\t\t\t</ADRES>" + Environment.NewLine;
                xml += "\t\t\t</ODBIORCA>" + Environment.NewLine;
            }
            else if (order.Receiver != null)
            {
                xml += "\t\t\t<ODBIORCA>" + Environment.NewLine;
                xml += "\t\t\t\t<KOD>" + this.XmlEscape(order.Receiver.Code) + "</KOD>" + Environment.NewLine;
                xml += "\t\t\t\t<NAZWA>" + this.XmlEscape(order.Receiver.Name) + "</NAZWA>" + Environment.NewLine;
                xml += "\t\t\t\t<ADRES>" + Environment.NewLine;
                xml += "\t\t\t\t\t<KOD_POCZTOWY>" + this.XmlEscape(order.Receiver.PostCode) + "</KOD_POCZTOWY>" + Environment.NewLine;
                xml += "\t\t\t\t\t<MIASTO>" + this.XmlEscape(order.Receiver.City) + "</MIASTO>" + Environment.NewLine;
                xml += "\t\t\t\t\t<ULICA>" + this.XmlEscape(order.Receiver.Street) + " " + this.XmlEscape(order.Receiver.HouseNumber) + (String.IsNullOrEmpty(order.Receiver.PremisesNumber) ? "" : "/" + this.XmlEscape(order.Receiver.PremisesNumber)) + "</ULICA>" + Environment.NewLine;
                xml += "\t\t\t\t</ADRES>" + Environment.NewLine;
                xml += "\t\t\t</ODBIORCA>" + Environment.NewLine;
            }
            else
            {
                xml += "\t\t\t<ODBIORCA>" + Environment.NewLine;
                xml += "\t\t\t\t<KOD>" + this.InvoiceSystem.GetParameterValue(PARAM_DEFAULT_CONTRACTOR_CODE, InvoiceSystemOptimaConnector.CONTRACTOR_CODE) + "</KOD>" + Environment.NewLine;
                xml += "\t\t\t</ODBIORCA>" + Environment.NewLine;
            }

            xml += "\t\t\t<KATEGORIA><KOD/><OPIS/></KATEGORIA>" + Environment.NewLine;
            xml += "\t\t\t<PLATNOSC>" + Environment.NewLine;
            // PaymentMethod must be set. Its Code is written as the payment form and, as
            // GetPaymentMethods fills it, holds the form's name FPl_Nazwa. The payment date also
            // fills the exchange-rate date.
            xml += "\t\t\t\t<FORMA>" + this.XmlEscape(order.PaymentMethod.Code) + "</FORMA>" + Environment.NewLine;
            xml += "\t\t\t\t<TERMIN>" + this.XmlEscape(Utils.DateTimeToString(order.PaymentAt)) + "</TERMIN>" + Environment.NewLine;
            xml += "\t\t\t</PLATNOSC>" + Environment.NewLine;
            xml += "\t\t\t<WALUTA>" + Environment.NewLine;
            xml += "\t\t\t\t<SYMBOL>PLN</SYMBOL>" + Environment.NewLine;
            xml += "\t\t\t\t<KURS_L>1.00</KURS_L>" + Environment.NewLine;
            xml += "\t\t\t\t<KURS_M>1</KURS_M>" + Environment.NewLine;
            xml += "\t\t\t\t<PLAT_WAL_OD_PLN>0</PLAT_WAL_OD_PLN>" + Environment.NewLine;
            xml += "\t\t\t\t<KURS_NUMER>3</KURS_NUMER>" + Environment.NewLine;
            xml += "\t\t\t\t<KURS_DATA>" + this.XmlEscape(Utils.DateTimeToString(order.PaymentAt)) + "</KURS_DATA>" + Environment.NewLine;
            xml += "\t\t\t</WALUTA>" + Environment.NewLine;
            xml += "\t\t\t<KWOTY>" + Environment.NewLine;
            xml += "\t\t\t\t<RAZEM_NETTO_WAL>" + this.XmlEscape(FormatCurrency(orderNetAmount)) + "</RAZEM_NETTO_WAL>" + Environment.NewLine;
            xml += "\t\t\t\t<RAZEM_NETTO>" + this.XmlEscape(FormatCurrency(orderNetAmount)) + "</RAZEM_NETTO>" + Environment.NewLine;
            xml += "\t\t\t\t<RAZEM_BRUTTO>" + this.XmlEscape(FormatCurrency(orderAmount)) + "</RAZEM_BRUTTO>" + Environment.NewLine;
            xml += "\t\t\t\t<RAZEM_VAT>" + this.XmlEscape(FormatCurrency(orderVatAmount)) + "</RAZEM_VAT>" + Environment.NewLine;
            xml += "\t\t\t</KWOTY>" + Environment.NewLine;
            xml += "\t\t\t<MAGAZYN_ZRODLOWY>" + this.InvoiceSystem.GetParameterValue(PARAM_STOREHOUSE, "") + "</MAGAZYN_ZRODLOWY>" + Environment.NewLine;
            xml += "\t\t\t<MAGAZYN_DOCELOWY/>" + Environment.NewLine;
            xml += "\t\t\t<KAUCJE_PLATNOSCI>0</KAUCJE_PLATNOSCI>" + Environment.NewLine;
            xml += "\t\t\t<BLOKADA_PLATNOSCI>1</BLOKADA_PLATNOSCI>" + Environment.NewLine;
            xml += "\t\t\t<VAT_DLA_DOK_WAL>0</VAT_DLA_DOK_WAL>" + Environment.NewLine;
            xml += "\t\t\t<TRYB_NETTO_VAT>0</TRYB_NETTO_VAT>" + Environment.NewLine;
            xml += "\t\t</NAGLOWEK>" + Environment.NewLine;
            xml += "\t\t<POZYCJE>" + Environment.NewLine;
            xml += positions;
            xml += "\t\t</POZYCJE>" + Environment.NewLine;
            xml += "\t\t<ATRYBUTY>" + Environment.NewLine;

            // Each document attribute is written only when its code parameter and the order's
            // value are both non-empty. AddOrderIntoDb applies the same three checks when it calls
            // AddDocAttr.
            String collectionPoint = this.InvoiceSystem.GetParameterValue(PARAM_DOC_ATTR_COLLECTION_POINT, "");
            if (!String.IsNullOrEmpty(collectionPoint) && !String.IsNullOrEmpty(order.CollectionPoint))
            {
                xml += "\t\t\t<ATRYBUT>" + Environment.NewLine;
                xml += "\t\t\t\t<KOD>" + collectionPoint + "</KOD>" + Environment.NewLine;
                xml += "\t\t\t\t<WARTOSC>" + order.CollectionPoint + "</WARTOSC>" + Environment.NewLine;
                xml += "\t\t\t</ATRYBUT>" + Environment.NewLine;
            }

            String shipmentMethod = this.InvoiceSystem.GetParameterValue(PARAM_DOC_ATTR_SHIPMENT_METHOD, "");
            if (!String.IsNullOrEmpty(shipmentMethod) && !String.IsNullOrEmpty(order.ShipmentMethod))
            {
                xml += "\t\t\t<ATRYBUT>" + Environment.NewLine;
                xml += "\t\t\t\t<KOD>" + shipmentMethod + "</KOD>" + Environment.NewLine;
                xml += "\t\t\t\t<WARTOSC>" + order.ShipmentMethod + "</WARTOSC>" + Environment.NewLine;
                xml += "\t\t\t</ATRYBUT>" + Environment.NewLine;
            }

            String shipmentMethodCode = this.InvoiceSystem.GetParameterValue(PARAM_DOC_ATTR_SHIPMENT_METHOD_CODE, "");
            if (!String.IsNullOrEmpty(shipmentMethodCode) && !String.IsNullOrEmpty(order.ShipmentMethodCode))
            {
                xml += "\t\t\t<ATRYBUT>" + Environment.NewLine;
                xml += "\t\t\t\t<KOD>" + shipmentMethodCode + "</KOD>" + Environment.NewLine;
                xml += "\t\t\t\t<WARTOSC>" + order.ShipmentMethodCode + "</WARTOSC>" + Environment.NewLine;
                xml += "\t\t\t</ATRYBUT>" + Environment.NewLine;
            }

            xml += "\t\t</ATRYBUTY>" + Environment.NewLine;
            xml += "\t</DOKUMENT>" + Environment.NewLine;
            xml += "</ROOT>";

            // GetXmlPath may show a prompt and reopen the settings dialog when the folder is
            // missing. An empty result skips writing and leaves InFile as it was.
            String path = this.GetXmlPath();

            if (!String.IsNullOrEmpty(path))
            {
                // The file name is the raw order code, e.g. "123-45" → "<folder>/123-45.xml",
                // which is the same name SearchForOrders looks for. File.WriteAllText replaces an
                // existing file and writes UTF-8 without a byte-order mark, matching the encoding
                // in the declaration.
                path += Path.DirectorySeparatorChar + order.Code + ".xml";
                File.WriteAllText(path, xml);
                order.InFile = true;
            }
        }

        /// <summary>
        /// Replaces the five XML special characters. The &amp; must go first; otherwise the &amp;
        /// of each entity added later would be escaped again, and "&lt;" would end up as
        /// "&amp;amp;lt;". A null value throws.
        /// </summary>
        private String XmlEscape(String value)
        {
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        private String ExtractDate(String dateTime)
        {
            return DateTime.Parse(dateTime).ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Two decimals, with the separator forced to a dot, because ToString follows the current
        /// culture and a culture with decimal commas would write "12,30". The "0.00" format adds no
        /// thousands separator, e.g. 1234.5 → "1234.50".
        /// </summary>
        private String FormatCurrency(double currency)
        {
            return currency.ToString("0.00").Replace(',', '.');
        }

        /// <summary>
        /// Same as FormatCurrency but with four decimals, e.g. 2 → "2.0000".
        /// </summary>
        private String FormatQuantity(double quantity)
        {
            return quantity.ToString("0.0000").Replace(',', '.');
        }

        /// <summary>
        /// Does nothing when no connection is held. Afterwards Connection is null, so the next
        /// Query or Execute opens a connection just for its own statement. Transaction is not
        /// touched here.
        /// </summary>
        public override void Close()
        {
            if (this.Connection == null)
            {
                return;
            }

            this.Connection.Close();
            this.Connection.Dispose();
            this.Connection = null;
        }

        /// <summary>
        /// Shows the settings dialog until the user cancels or the entered settings work. Each OK
        /// opens a connection, stores the connector name, company name, VAT id and version on the
        /// InvoiceSystem, saves the parameters and closes. A failure is logged, the connection is
        /// closed, the message is put on the form and the dialog is shown again. Returns OK only
        /// after a successful save, and Cancel otherwise.
        /// </summary>
        public override DialogResult Configure()
        {
            Logger.Debug(this.GetType().Name, "Konfigurowanie połączenia do systemu Comarch ERP Optima");

            using InvoiceSystemOptimaForm form = new InvoiceSystemOptimaForm();

            form.Initialize(this.InvoiceSystem);

            while (form.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // Open returns at once when Connection is already set, so in that case the
                    // connection held from before is tested instead of one built from the new
                    // settings. The Close calls end it either way.
                    this.Open();

                    this.InvoiceSystem.Connector = this.GetType().Name;
                    this.InvoiceSystem.CompanyName = this.GetCompanyName();
                    this.InvoiceSystem.CompanyVatId = this.GetCompanyVatId();
                    this.InvoiceSystem.Version = this.GetVersion();
                    this.InvoiceSystem.Name = this.GetName();
                    this.InvoiceSystem.SaveParameters();

                    this.Close();

                    return DialogResult.OK;
                }
                catch (Exception e)
                {
                    Logger.Error(this.GetType().Name, e);
                    this.Close();

                    form.MessageLabel.Text = e.Message;
                }
            }

            return DialogResult.Cancel;
        }

        /// <summary>
        /// Returns fir_wartosc of the cdn.firma row numbered 1119, or an empty string when the row
        /// is missing or the query fails, since Query reports errors through an empty result rather
        /// than an exception.
        /// </summary>
        public override string GetCompanyName()
        {
            SqlResult result = this.Query("SELECT fir_wartosc FROM cdn.firma WHERE fir_numer = 1119");
            if (result.Rows.Count > 0)
            {
                return result.Rows[0]["fir_wartosc"];
            }

            return String.Empty;
        }

        /// <summary>
        /// Same lookup as GetCompanyName, for the cdn.firma row numbered 1101.
        /// </summary>
        public override string GetCompanyVatId()
        {
            SqlResult result = this.Query("SELECT fir_wartosc FROM cdn.firma WHERE fir_numer = 1101");
            if (result.Rows.Count > 0)
            {
                return result.Rows[0]["fir_wartosc"];
            }

            return String.Empty;
        }

        /// <summary>
        /// FPl_Nazwa fills both code and name, so a PaymentMethod's Code is the form's name.
        /// AddOrderIntoDb later finds FPl_FPlId by that name. A query error gives an empty list.
        /// </summary>
        public override List<PaymentMethod> GetPaymentMethods()
        {
            SqlResult result = this.Query("SELECT FPl_Nazwa code, FPl_Nazwa name FROM cdn.FormyPlatnosci", 1, 100);

            List<PaymentMethod> paymentMethods = new List<PaymentMethod>();

            if (result.Rows.Count > 0)
            {
                foreach (Dictionary<string, string> row in result.Rows)
                {
                    paymentMethods.Add(new PaymentMethod { Code = row["code"], Name = row["name"] });
                }
            }

            return paymentMethods;
        }

        /// <summary>
        /// Returns sys_wartosc of the cdn.systemcdn row with sys_id 1005, or an empty string when
        /// there is none.
        /// </summary>
        public override string GetVersion()
        {
            SqlResult result = this.Query("SELECT sys_wartosc FROM cdn.systemcdn WHERE sys_id = 1005");
            if (result.Rows.Count > 0)
            {
                return result.Rows[0]["sys_wartosc"];
            }

            return String.Empty;
        }

        /// <summary>
        /// Opens one connection from the stored settings and keeps it until Close; does nothing
        /// when a connection is already held. The server defaults to "(local)" and Windows
        /// authentication to on. The 5-second connect timeout makes a wrong server fail quickly in
        /// Configure.
        /// </summary>
        public override void Open()
        {
            if (this.Connection != null)
            {
                return;
            }

            var csb = new SqlConnectionStringBuilder();
            csb.ApplicationName = "RenneNix";
            csb.DataSource = this.InvoiceSystem.GetParameterValue(PARAM_DATA_SOURCE, "(local)");
            csb.InitialCatalog = this.InvoiceSystem.GetParameterValue(PARAM_INITIAL_CATALOG, "");
            // With IntegratedSecurity true, SqlClient signs in with the Windows account, and the
            // user name and password set below take no part.
            csb.IntegratedSecurity = this.InvoiceSystem.GetParameterValue(PARAM_INTEGRATED_SECURITY, "Yes") == "Yes";
            csb.Password = this.InvoiceSystem.GetParameterValue(PARAM_PASSWORD, "");
            csb.UserID = this.InvoiceSystem.GetParameterValue(PARAM_USER_ID, "");
            csb.ConnectTimeout = 5;

            this.Connection = new SqlConnection(csb.ConnectionString);
            this.Connection.Open();

            // SET DATEFORMAT ymd lasts for the session, so the yyyy-MM-dd date strings in the
            // inserts are read as year, month, day whatever the login's language. It runs through
            // Execute, which uses the just-assigned Connection and therefore does not close it.
            this.Execute("SET DATEFORMAT ymd");
        }

        /// <summary>
        /// Exact search on every stored field. The comparison is case-insensitive through UPPER,
        /// removes dashes from the NIP on both sides, and uses the same cuts as AddContractor. An
        /// empty field matches only an empty column, not NULL, because NULL compared with '' is
        /// never true in SQL. The returned Name joins the three name lines with newlines and is
        /// trimmed; Nip prefers Knt_NipE over Knt_Nip.
        /// </summary>
        public List<Contractor> SearchForContractors(Contractor contractor)
        {
            string[] name = SplitContractorName(contractor.Name);
            SqlResult result = Query("SELECT Knt_KntId, Knt_Kod, Knt_Nazwa1, Knt_Nazwa2, Knt_Nazwa3, Knt_KodPocztowy, Knt_Miasto, Knt_Poczta, Knt_Ulica, Knt_NrDomu, Knt_NrLokalu, Knt_Telefon1, Knt_Email, Knt_Opis, Knt_Nip, Knt_NipE, Knt_Kraj FROM cdn.Kontrahenci WHERE UPPER(Knt_Nazwa1) = UPPER('" + Utils.CutString(name.Length > 0 ? name[0] : "", 0, 50).Replace("'", "''") + "') AND UPPER(Knt_Nazwa2) = UPPER('" + (Utils.CutString(name.Length > 1 ? name[1] : "", 0, 50)).Replace("'", "''") + "') AND UPPER(Knt_Nazwa3) = UPPER('" + (Utils.CutString(name.Length > 2 ? name[2] : "", 0, 250)).Replace("'", "''") + "') AND UPPER(Knt_KodPocztowy) = UPPER('" + Utils.CutString(contractor.PostCode, 0, 10).Replace("'", "''") + "') AND UPPER(Knt_Miasto) = UPPER('" + Utils.CutString(contractor.City, 0, 40).Replace("'", "''") + "') AND UPPER(Knt_Poczta) = UPPER('" + Utils.CutString(contractor.Post, 0, 40).Replace("'", "''") + "') AND UPPER(Knt_Ulica) = UPPER('" + Utils.CutString(contractor.Street, 0, 40).Replace("'", "''") + "') AND UPPER(Knt_NrDomu) = UPPER('" + Utils.CutString(contractor.HouseNumber, 0, 10).Replace("'", "''") + "') AND UPPER(Knt_NrLokalu) = UPPER('" + Utils.CutString(contractor.PremisesNumber, 0, 10).Replace("'", "''") + "') AND UPPER(Knt_Telefon1) = UPPER('" + Utils.CutString(contractor.PhoneNumber, 0, 20).Replace("'", "''") + "') AND UPPER(REPLACE(Knt_NipE,'-','')) = UPPER('" + (contractor.Nip != null ? Utils.CutString(contractor.Nip.Replace("-", ""), 0, 13).Replace("'", "''") : "") + "') AND UPPER(Knt_Email) = UPPER('" + Utils.CutString(contractor.Email, 0, 127).Replace("'", "''") + "')", 1, 10);

            List<Contractor> contractors = new List<Contractor>();

            if (result.Rows.Count > 0)
            {
                foreach (Dictionary<string, string> contractorRow in result.Rows)
                {
                    contractors.Add(new Contractor
                    {
                        Id = long.Parse(contractorRow["Knt_KntId"]),
                        Code = contractorRow["Knt_Kod"],
                        Name = (contractorRow["Knt_Nazwa1"] + '\n' + contractorRow["Knt_Nazwa2"] + '\n' + contractorRow["Knt_Nazwa3"]).Trim(),
                        City = contractorRow["Knt_Miasto"],
                        Country = contractorRow["Knt_Kraj"],
                        Description = contractorRow["Knt_Opis"],
                        Email = contractorRow["Knt_Email"],
                        HouseNumber = contractorRow["Knt_NrDomu"],
                        Nip = String.IsNullOrEmpty(contractorRow["Knt_NipE"]) ? contractorRow["Knt_Nip"] : contractorRow["Knt_NipE"],
                        PhoneNumber = contractorRow["Knt_Telefon1"],
                        Post = contractorRow["Knt_Poczta"],
                        PostCode = contractorRow["Knt_KodPocztowy"],
                        PremisesNumber = contractorRow["Knt_NrLokalu"],
                        Street = contractorRow["Knt_Ulica"]
                    });
                }
            }

            return contractors;
        }

        /// <summary>
        /// Matches on Knt_NipE with dashes removed on both sides, so "12-34" and "1234" match;
        /// Knt_Nip is not searched. Rows come back in Knt_KntId order, so AddContractor takes the
        /// lowest id.
        /// </summary>
        public List<Contractor> SearchForContractorsByNIP(Contractor contractor)
        {
            List<Contractor> contractors = new List<Contractor>();

            if(String.IsNullOrEmpty(contractor.Nip))
            {
                return contractors;
            }

            SqlResult result = Query("SELECT Knt_KntId, Knt_Kod, Knt_Nazwa1, Knt_Nazwa2, Knt_Nazwa3, Knt_KodPocztowy, Knt_Miasto, Knt_Poczta, Knt_Ulica, Knt_NrDomu, Knt_NrLokalu, Knt_Telefon1, Knt_Email, Knt_Opis, Knt_Nip, Knt_NipE, Knt_Kraj FROM cdn.Kontrahenci WHERE UPPER(REPLACE(Knt_NipE,'-','')) = UPPER('" + (contractor.Nip != null ? Utils.CutString(contractor.Nip.Replace("-", ""), 0, 13).Replace("'", "''") : "") + "') ORDER BY Knt_KntId", 1, 10);

            if (result.Rows.Count > 0)
            {
                foreach (Dictionary<string, string> contractorRow in result.Rows)
                {
                    contractors.Add(new Contractor
                    {
                        Id = long.Parse(contractorRow["Knt_KntId"]),
                        Code = contractorRow["Knt_Kod"],
                        Name = (contractorRow["Knt_Nazwa1"] + '\n' + contractorRow["Knt_Nazwa2"] + '\n' + contractorRow["Knt_Nazwa3"]).Trim(),
                        City = contractorRow["Knt_Miasto"],
                        Country = contractorRow["Knt_Kraj"],
                        Description = contractorRow["Knt_Opis"],
                        Email = contractorRow["Knt_Email"],
                        HouseNumber = contractorRow["Knt_NrDomu"],
                        Nip = String.IsNullOrEmpty(contractorRow["Knt_NipE"]) ? contractorRow["Knt_Nip"] : contractorRow["Knt_NipE"],
                        PhoneNumber = contractorRow["Knt_Telefon1"],
                        Post = contractorRow["Knt_Poczta"],
                        PostCode = contractorRow["Knt_KodPocztowy"],
                        PremisesNumber = contractorRow["Knt_NrLokalu"],
                        Street = contractorRow["Knt_Ulica"]
                    });
                }
            }

            return contractors;
        }

        /// <summary>
        /// Matches Knt_Kod exactly after cutting the code to 20 characters; whether case matters
        /// depends on the column's collation. AddContractor uses it to test whether code candidates
        /// are free.
        /// </summary>
        public override List<Contractor> SearchForContractors(string code, int page = 1, int maxPerPage = 25)
        {
            SqlResult result = Query("SELECT Knt_KntId, Knt_Kod, Knt_Nazwa1, Knt_Nazwa2, Knt_Nazwa3, Knt_KodPocztowy, Knt_Miasto, Knt_Poczta, Knt_Ulica, Knt_NrDomu, Knt_NrLokalu, Knt_Telefon1, Knt_Email, Knt_Opis, Knt_Nip, Knt_NipE, Knt_Kraj FROM cdn.Kontrahenci WHERE Knt_Kod = '" + Utils.CutString(code, 0, 20).Replace("'", "''") + "'", page, maxPerPage);

            List<Contractor> contractors = new List<Contractor>();

            if (result.Rows.Count > 0)
            {
                foreach (Dictionary<string, string> contractorRow in result.Rows)
                {
                    contractors.Add(new Contractor
                    {
                        Id = long.Parse(contractorRow["Knt_KntId"]),
                        Code = contractorRow["Knt_Kod"],
                        Name = (contractorRow["Knt_Nazwa1"] + '\n' + contractorRow["Knt_Nazwa2"] + '\n' + contractorRow["Knt_Nazwa3"]).Trim(),
                        City = contractorRow["Knt_Miasto"],
                        Country = contractorRow["Knt_Kraj"],
                        Description = contractorRow["Knt_Opis"],
                        Email = contractorRow["Knt_Email"],
                        HouseNumber = contractorRow["Knt_NrDomu"],
                        Nip = String.IsNullOrEmpty(contractorRow["Knt_NipE"]) ? contractorRow["Knt_Nip"] : contractorRow["Knt_NipE"],
                        PhoneNumber = contractorRow["Knt_Telefon1"],
                        Post = contractorRow["Knt_Poczta"],
                        PostCode = contractorRow["Knt_KodPocztowy"],
                        PremisesNumber = contractorRow["Knt_NrLokalu"],
                        Street = contractorRow["Knt_Ulica"]
                    });
                }
            }

            return contractors;
        }

        /// <summary>
        /// Accumulator for one LoadChildDocs walk: the first invoice number and waybill found, the
        /// waybill's carrier type number, and the ids already visited.
        /// </summary>
        private class OrderRelatedDocs
        {
            internal String NrFaktury = "";
            internal String NrListuPrzewozowego = "";
            internal long NrListuPrzewozowegoTypKuriera = 0;
            /// <summary>
            /// Each document is read at most once per walk, which also ends any cycles in the
            /// relation table.
            /// </summary>
            internal IList<long> CheckedIds = new List<long>();

            /// <summary>
            /// Turns the stored carrier type number into the name reported as WaybillOperator. The
            /// values 8 and 9, the 0 used when nothing was found, and every other unlisted value
            /// give "(nieznany)".
            /// </summary>
            internal static String MapTypKuriera(long val)
            {
                if (val == 1)
                {
                    return "UPS";
                }
                else if (val == 2)
                {
                    return "GLS";
                }
                else if (val == 3)
                {
                    return "RUCH";
                }
                else if (val == 4)
                {
                    return "DHL";
                }
                else if (val == 5)
                {
                    return "INPOST";
                }
                else if (val == 6)
                {
                    return "POCZTA_POLSKA";
                }
                else if (val == 7)
                {
                    return "DPD";
                }
                else if (val == 10)
                {
                    return "FEDEX";
                }
                else if (val == 11)
                {
                    return "TNT_EXPRESS";
                }
                else if (val == 12)
                {
                    return "DB_SCHENKER";
                }
                else if (val == 13)
                {
                    return "RABEN";
                }
                else if (val == 14)
                {
                    return "GEIS";
                }
                else if (val == 15)
                {
                    return "POCZTEX";
                }
                else if (val == 16)
                {
                    return "DTS";
                }
                else if (val == 17)
                {
                    return "PEKAES";
                }
                else if (val == 18)
                {
                    return "PATRON";
                }
                else
                {
                    return "(nieznany)";
                }
            }
        }

        /// <summary>
        /// Depth-first walk over the documents linked from parentDocId in cdn.TraNagRelacje, where
        /// TrR_TrNId is the parent, TrR_FaId the child and TrR_FaTyp its kind. The first row of
        /// kind 302 or 305 supplies NrFaktury, and the first of kind 302, 305 or 306 supplies the
        /// waybill and carrier type. A kind-308 row is only marked as visited. Values already set
        /// are never replaced, and a child is descended into only while something is still missing.
        /// </summary>
        private void LoadChildDocs(long parentDocId, OrderRelatedDocs relatedDocs)
        {
            SqlResult result = null;
            // A failure of this query for any reason, not only a missing column, switches the
            // carrier column off for every later call. The fallback query selects '' in its place.
            if (this.KolumnaTypKuriera)
            {
                result = this.Query("SELECT doc.TrN_TrNId, rel.TrR_FaTyp, doc.TrN_NumerPelny, doc.TrN_Anulowany, doc.TrN_NrListuPrzewozowego, doc.TrN_NrListuPrzewozowegoTypKuriera FROM cdn.TraNag doc inner join cdn.TraNagRelacje rel on rel.TrR_FaId = doc.TrN_TrNId WHERE rel.TrR_TrNId = " + parentDocId, 1, 1);
                if (result.Exception != null)
                {
                    this.KolumnaTypKuriera = false;
                }
            }
            if (!this.KolumnaTypKuriera)
            {
                result = this.Query("SELECT doc.TrN_TrNId, rel.TrR_FaTyp, doc.TrN_NumerPelny, doc.TrN_Anulowany, doc.TrN_NrListuPrzewozowego, '' AS TrN_NrListuPrzewozowegoTypKuriera FROM cdn.TraNag doc inner join cdn.TraNagRelacje rel on rel.TrR_FaId = doc.TrN_TrNId WHERE rel.TrR_TrNId = " + parentDocId, 1, 1);
            }
            if (result != null && result.Rows.Count > 0)
            {
                foreach (var docRow in result.Rows)
                {
                    // Rows with negative TrN_Anulowany are skipped, as SearchForOrders also does;
                    // zero and above are used.
                    if (long.Parse(docRow["TrN_Anulowany"]) >= 0)
                    {
                        long id = long.Parse(docRow["TrN_TrNId"]);
                        if (!relatedDocs.CheckedIds.Contains(id))
                        {
                            relatedDocs.CheckedIds.Add(id);
                            long kind = long.Parse(docRow["TrR_FaTyp"]);
                            if(kind != 308)
                            {
                                if (String.IsNullOrEmpty(relatedDocs.NrFaktury))
                                {
                                    if (kind == 302 || kind == 305)
                                    {
                                        relatedDocs.NrFaktury = docRow["TrN_NumerPelny"];
                                    }
                                }
                                if (String.IsNullOrEmpty(relatedDocs.NrListuPrzewozowego))
                                {
                                    if (kind == 302 || kind == 305 || kind == 306)
                                    {
                                        relatedDocs.NrListuPrzewozowego = docRow["TrN_NrListuPrzewozowego"];
                                        // An empty carrier type, which the fallback query always
                                        // gives, becomes 0.
                                        relatedDocs.NrListuPrzewozowegoTypKuriera = String.IsNullOrEmpty(docRow["TrN_NrListuPrzewozowegoTypKuriera"]) ? 0 : long.Parse(docRow["TrN_NrListuPrzewozowegoTypKuriera"]);
                                    }
                                }
                                // The walk goes deeper while the invoice number, waybill or
                                // carrier type is missing. Example: a waybill found with carrier
                                // type 0 keeps the walk going, but a deeper row can then set
                                // neither the waybill nor the type, since both are set only while
                                // the waybill is empty.
                                if (String.IsNullOrEmpty(relatedDocs.NrFaktury) || String.IsNullOrEmpty(relatedDocs.NrListuPrzewozowego) || relatedDocs.NrListuPrzewozowegoTypKuriera == 0)
                                {
                                    this.LoadChildDocs(id, relatedDocs);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks for an exported order by its foreign number, both in the database (TrN_NumerObcy
        /// equal to number) and in the XML folder. From the database, only the first document with
        /// non-negative TrN_Anulowany is returned, with its invoice and waybill from LoadChildDocs
        /// and Canceled set to false. Files are matched with % and _ turned into * and ?, while the
        /// database comparison is exact. A file named after a returned document is deleted; the
        /// other files are listed with InFile and Path set.
        /// </summary>
        public override List<Order> SearchForOrders(string number, int page = 1, int maxPerPage = 25)
        {
            SqlResult result = this.Query("SELECT ro.TrN_TrNId, ro.TrN_NumerObcy, ro.TrN_NumerPelny, ro.TrN_Anulowany FROM cdn.TraNag ro WHERE ro.TrN_NumerObcy = '" + number.Replace("'", "''") + "'", page, maxPerPage);

            List<Order> orders = new List<Order>();

            if (result.Rows.Count > 0)
            {
                foreach(Dictionary<string,string> row in result.Rows)
                {
                    if (long.Parse(row["TrN_Anulowany"]) >= 0)
                    {
                        long id = long.Parse(row["TrN_TrNId"]);
                        OrderRelatedDocs documentLinking = new OrderRelatedDocs();
                        this.LoadChildDocs(id, documentLinking);
                        orders.Add(new Order
                        {
                            Id = id,
                            Code = row["TrN_NumerObcy"],
                            Number = row["TrN_NumerPelny"],
                            InvoiceNumber = documentLinking.NrFaktury,
                            WaybillNumber = documentLinking.NrListuPrzewozowego,
                            WaybillOperator = OrderRelatedDocs.MapTypKuriera(documentLinking.NrListuPrzewozowegoTypKuriera),
                            Canceled = false
                        });
                        break;
                    }
                }
            }

            String path = this.GetXmlPath();

            if (!String.IsNullOrEmpty(path))
            {
                // Example: the number "12_4%" lists files matching "12?4*.xml". Only the folder
                // itself is searched, not its subfolders.
                foreach (String file in Directory.EnumerateFiles(path, number.Replace('%', '*').Replace('_', '?') + ".xml"))
                {
                    bool exists = false;

                    String fileNoExt = Path.GetFileNameWithoutExtension(file);
                    foreach(Order order in orders)
                    {
                        if (order.Code == fileNoExt)
                        {
                            exists = true;
                            // Because of this deletion, every search, including the one
                            // AddOrderIntoDb makes after inserting, removes the file of an order
                            // that now exists in the database.
                            File.Delete(file);
                            break;
                        }
                    }

                    if (!exists)
                    {
                        orders.Add(new Order { Code = fileNoExt, InFile = true, Path = file });
                    }
                }
            }

            return orders;
        }

        /// <summary>
        /// Returns the XML folder, or an empty string meaning no file export. A folder that is set
        /// but missing triggers a Yes/No prompt. Yes opens Configure and takes the path saved there
        /// without checking it again; No, or a cancelled dialog, gives an empty string.
        /// SearchForOrders calls this too, so a search can also show the prompt.
        /// </summary>
        private String GetXmlPath()
        {
            String path = this.InvoiceSystem.GetParameterValue(PARAM_XML_PATH, "");

            if (!String.IsNullOrEmpty(path) && !Directory.Exists(path))
            {
                if (MessageBox.Show("Folder dla plików XML jest nieprawidłowy:\r\n" + path + "\r\n\r\nCzy chcesz wybrać inny?", "BRAVOLIO Allegro Linker", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // Configure ends by calling Close, so answering Yes also closes any connection
                    // the caller held.
                    if (this.Configure() == DialogResult.OK)
                    {
                        path = this.InvoiceSystem.GetParameterValue(PARAM_XML_PATH, "");
                    }
                    else path = String.Empty;
                }
                else path = String.Empty;
            }

            return path;
        }

        /// <summary>
        /// Searches products with LIKE on the code (or on Twr_PLU when PARAM_USE_PLU_FOR_CODE is
        /// Yes) or on the name, so callers supply their own % wildcards. The price comes from the
        /// cdn.twrceny row numbered Twr_TwCNumer, and the LEFT JOIN keeps products that have no
        /// such row. VatRate is Twr_Stawka / 100, e.g. 23 → 0.23. Code is whichever of PLU or code
        /// is used for matching, while OptimaCode is always Twr_Kod.
        /// </summary>
        public override List<Product> SearchForProducts(string phrase, int page = 1, int maxPerPage = 25)
        {
            SqlResult result;
            if (this.InvoiceSystem.GetParameterValue(PARAM_USE_PLU_FOR_CODE, "No") == "Yes")
            {
                result = this.Query("SELECT Twr_TwrId id, Twr_Nazwa name, Twr_JM unit, Twr_PLU plu, Twr_Kod code, Twr_Stawka vatRate, Twc_Wartosc price FROM cdn.towary LEFT JOIN cdn.twrceny ON twc_twrid = twr_twrid AND twc_twcnumer = twr_twcnumer WHERE Twr_PLU LIKE '" + phrase.Replace("'", "''") + "' OR Twr_Nazwa LIKE '" + phrase.Replace("'", "''") + "'", page, maxPerPage);

            }
            else
            {
                result = this.Query("SELECT Twr_TwrId id, Twr_Nazwa name, Twr_JM unit, Twr_Kod plu, Twr_Kod code, Twr_Stawka vatRate, Twc_Wartosc price FROM cdn.towary LEFT JOIN cdn.twrceny ON twc_twrid = twr_twrid AND twc_twcnumer = twr_twcnumer WHERE Twr_Kod LIKE '" + phrase.Replace("'", "''") + "' OR Twr_Nazwa LIKE '" + phrase.Replace("'", "''") + "'", page, maxPerPage);
            }

            List<Product> products = new List<Product>();

            if (result.Rows.Count > 0)
            {
                foreach (Dictionary<string, string> productRow in result.Rows)
                {
                    products.Add(new Product
                    {
                        Code = productRow["plu"],
                        Name = productRow["name"],
                        Unit = productRow["unit"],
                        VatRate = Utils.StringToFloat(productRow["vatRate"]) / 100,
                        Price = Utils.StringToFloat(productRow["price"]),
                        OptimaCode = productRow["code"]
                    });
                }
            }

            return products;
        }

        /// <summary>
        /// Same as SearchForProducts but without the name match. Here Code is Twr_PLU in both
        /// modes, and AddOrderIntoXml reads the product code from OptimaCode.
        /// </summary>
        public List<Product> SearchForProductsByCode(string phrase, int page = 1, int maxPerPage = 25)
        {
            SqlResult result;
            if (this.InvoiceSystem.GetParameterValue(PARAM_USE_PLU_FOR_CODE, "No") == "Yes")
            {
                result = this.Query("SELECT Twr_TwrId id, Twr_Nazwa name, Twr_JM unit, Twr_PLU plu, Twr_Kod code, Twr_Stawka vatRate, Twc_Wartosc price FROM cdn.towary LEFT JOIN cdn.twrceny ON twc_twrid = twr_twrid AND twc_twcnumer = twr_twcnumer WHERE Twr_PLU LIKE '" + phrase.Replace("'", "''") + "'", page, maxPerPage);
            }
            else
            {
                result = this.Query("SELECT Twr_TwrId id, Twr_Nazwa name, Twr_JM unit, Twr_PLU plu, Twr_Kod code, Twr_Stawka vatRate, Twc_Wartosc price FROM cdn.towary LEFT JOIN cdn.twrceny ON twc_twrid = twr_twrid AND twc_twcnumer = twr_twcnumer WHERE Twr_Kod LIKE '" + phrase.Replace("'", "''") + "'", page, maxPerPage);
            }

            List<Product> products = new List<Product>();

            if (result.Rows.Count > 0)
            {
                foreach (Dictionary<string, string> productRow in result.Rows)
                {
                    products.Add(new Product
                    {
                        Code = productRow["plu"],
                        Name = productRow["name"],
                        Unit = productRow["unit"],
                        VatRate = Utils.StringToFloat(productRow["vatRate"]) / 100,
                        Price = Utils.StringToFloat(productRow["price"]),
                        OptimaCode = productRow["code"]
                    });
                }
            }

            return products;
        }

        /// <summary>
        /// Returns the default contractor's row as the insert template for AddContractor.
        /// Knt_ImportRowId and Knt_GlID are set to null, which BuildQuery writes as NULL. Throws
        /// when no row is found, which includes a failed query, since errors leave Rows empty.
        /// </summary>
        private Dictionary<string, string> GetUndefinedContractor()
        {
            SqlResult result = this.Query("SELECT * FROM cdn.Kontrahenci WHERE Knt_Kod = '" + this.InvoiceSystem.GetParameterValue(PARAM_DEFAULT_CONTRACTOR_CODE, InvoiceSystemOptimaConnector.CONTRACTOR_CODE).Replace("'", "''") + "'", 1, 1);

            if (result.Rows.Count > 0)
            {
                foreach (Dictionary<string, string> row in result.Rows)
                {
                    // usuwamy pola, których wartość ma być generowana automatycznie
                    row.Remove("Knt_KntId");
                    row.Remove("Knt_RachunekNr0");
                    row.Remove("Knt_NipPelny");

                    row["Knt_ImportRowId"] = null;
                    row["Knt_GlID"] = null;

                    return row;
                }
            }

            throw new Exception("Domyślny kontrahent (o kodzie " + this.InvoiceSystem.GetParameterValue(PARAM_DEFAULT_CONTRACTOR_CODE, InvoiceSystemOptimaConnector.CONTRACTOR_CODE) + ") nie znaleziony");
        }

        /// <summary>
        /// Returns the same row as GetUndefinedContractor but unchanged, Knt_KntId and
        /// Knt_PodmiotTyp included, because AddOrderIntoDb copies those into the document when
        /// there is no buyer or receiver.
        /// </summary>
        private Dictionary<string, string> GetDefaultContractor()
        {
            SqlResult result = this.Query("SELECT * FROM cdn.Kontrahenci WHERE Knt_Kod = '" + this.InvoiceSystem.GetParameterValue(PARAM_DEFAULT_CONTRACTOR_CODE, InvoiceSystemOptimaConnector.CONTRACTOR_CODE).Replace("'", "''") + "'", 1, 1);

            if (result.Rows.Count == 0)
            {
                throw new Exception("Domyślny kontrahent (o kodzie " + this.InvoiceSystem.GetParameterValue(PARAM_DEFAULT_CONTRACTOR_CODE, InvoiceSystemOptimaConnector.CONTRACTOR_CODE) + ") nie znaleziony");
            }

            foreach (Dictionary<string, string> row in result.Rows)
            {
                return row;
            }

            throw new Exception("Domyślny kontrahent (o kodzie " + this.InvoiceSystem.GetParameterValue(PARAM_DEFAULT_CONTRACTOR_CODE, InvoiceSystemOptimaConnector.CONTRACTOR_CODE) + ") nie znaleziony");
        }

        /// <summary>
        /// Returns the full cdn.Kontrahenci row for the id, and throws when none is found, e.g. for
        /// id 0 when a contractor was never resolved.
        /// </summary>
        private Dictionary<string, string> GetContractor(long id)
        {
            SqlResult result = this.Query("SELECT * FROM cdn.Kontrahenci WHERE Knt_KntId = " + id, 1, 1);

            if (result.Rows.Count == 0)
            {
                throw new Exception("Kontrahent o ID = " + id + " nie znaleziony");
            }

            foreach (Dictionary<string, string> row in result.Rows)
            {
                return row;
            }

            throw new Exception("Kontrahent o ID = " + id + " nie znaleziony");
        }

        /// <summary>
        /// Runs a statement without a result set and returns one row {"AffectedRows": n}. Like
        /// Query, it opens and closes its own connection when none is held and attaches the current
        /// Transaction. On error it logs the SQL and returns the exception in the result;
        /// ExecuteQuery turns that back into a throw.
        /// </summary>
        private SqlResult Execute(String query)
        {
            SqlResult result = new SqlResult();

            bool open = false;
            if (this.Connection == null)
            {
                this.Open();
                open = true;
            }

            try
            {
                using (SqlCommand command = new SqlCommand(query, this.Connection))
                {
                    if (this.Transaction != null)
                    {
                        command.Transaction = this.Transaction;
                    }

                    Dictionary<string, string> row = new Dictionary<string, string>();
                    result.Columns["AffectedRows"] = "int";
                    row["AffectedRows"] = command.ExecuteNonQuery().ToString();
                    result.Rows.Add(row);
                }
            }
            catch (Exception e)
            {
                Logger.Info("Database", query);
                Logger.Error("Database", e);
                result.Exception = e;
            }
            finally
            {
                if (open)
                {
                    this.Close();
                    open = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Runs SQL and returns its rows as maps from column name to string. It opens and closes a
        /// connection of its own when none is held, and attaches the current Transaction. Any
        /// exception is logged with the SQL and kept in the result instead of thrown, so callers
        /// must check Exception or treat an empty result as failure. Rows read before the error
        /// stay in Rows.
        /// </summary>
        private SqlResult Query(String query, int page = 1, int maxPerPage = 25)
        {
            SqlResult result = new SqlResult();

            bool open = false;
            if (this.Connection == null)
            {
                this.Open();
                open = true;
            }

            try
            {
                using (SqlCommand command = new SqlCommand(query, this.Connection))
                {
                    if (this.Transaction != null)
                    {
                        command.Transaction = this.Transaction;
                    }

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        int count = reader.FieldCount;

                        for (int i = 0; i < count; i++)
                        {
                            result.Columns.Add(reader.GetName(i), reader.GetDataTypeName(i));
                        }
                        // Walks the result sets: HasRows describes the current set and NextResult
                        // moves to the next, so reading stops at the first set without rows. Rows
                        // of all sets read go into one list, while Columns describes only the
                        // first set. This lets an INSERT followed by SELECT SCOPE_IDENTITY()
                        // return its id as the first row.
                        while (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                Dictionary<string, string> row = new Dictionary<string, string>();
                                for (int i = 0; i < count; i++)
                                {
                                    // NULL becomes a null string, image columns become Base64
                                    // text, and every other value becomes the ToString of its
                                    // SqlTypes value.
                                    if (reader.IsDBNull(i))
                                    {
                                        row.Add(reader.GetName(i), null);
                                    }
                                    else if (reader.GetDataTypeName(i) == "image")
                                    {
                                        SqlBinary binary = reader.GetSqlBinary(i);
                                        row.Add(reader.GetName(i), Convert.ToBase64String(binary.Value));
                                    }
                                    else
                                    {
                                        row.Add(reader.GetName(i), reader.GetSqlValue(i).ToString());
                                    }
                                }
                                result.Rows.Add(row);
                            }
                            reader.NextResult();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Info("Database", query);
                Logger.Error("Database", e);
                result.Exception = e;
            }
            finally
            {
                if (open)
                {
                    this.Close();
                    open = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Splits a contractor name into lines for the Knt_Nazwa columns. The name is split at
        /// newlines and each line trimmed; if every line fits in 50 characters, those lines are
        /// returned, even when there are more than three. Otherwise the whole name, with newlines
        /// turned into spaces and CR removed, is wrapped greedily at spaces into lines of at most
        /// 50 characters. A single word longer than 50 is kept whole on a line of its own. A null
        /// name throws.
        /// </summary>
        public static String[] SplitContractorName(string contractorName)
        {
            long maxLength = 50;

            string[] rows = contractorName.Split('\n');
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i] = rows[i].Trim();
            }

            foreach (string row in rows)
            {
                if (row.Length > maxLength)
                {
                    string str = contractorName.Replace('\n', ' ').Replace("\r", "");
                    List<string> result = new List<string>();
                    int current = 1;
                    // Example: seven 9-letter words make 69 characters with spaces. Five words
                    // make 49 characters, and a sixth would make 59, which is over 50, so the
                    // result is a 49-character line and a 19-character line.
                    foreach (var word in str.Split(' '))
                    {
                        if (result.Count < current)
                        {
                            result.Add("");
                        }
                        var wordLength = result[current - 1] + (result[current - 1].Length > 0 ? " " : "") + word;
                        if (wordLength.Length > maxLength)
                        {
                            current++;
                            result.Add(word);
                        }
                        else
                        {
                            result[current - 1] = wordLength;
                        }
                    }
                    Logger.Debug(nameof(InvoiceSystemOptimaConnector), "Podział nazwy kontrahenta " + contractorName + " na " + result);
                    return result.ToArray();
                }
            }

            return rows;
        }

        public override bool IsOpen()
        {
            return this.Connection != null;
        }

        /// <summary>
        /// Returns an empty list for any arguments.
        /// </summary>
        public override List<ProductLinked> GetLinkedProducts_1_0(string eanPrefix, int page = 1, int maxPerPage = 25)
        {
            return new List<ProductLinked>();
        }

        /// <summary>
        /// Writes the order straight into the document tables in one transaction: contractors as
        /// needed, a header in cdn.TraNag, one cdn.TraElem per item, one cdn.TraVat per VAT rate,
        /// and the optional document attributes. Warehouse, operator, station, document definition,
        /// numbering and payment form are looked up first, and a missing one throws. Any exception
        /// rolls everything back and is rethrown. The new document is then read back through
        /// SearchForOrders to fill in Id, Number and linked numbers.
        /// </summary>
        private void AddOrderIntoDb(Order order)
        {
            List<Order> orders = this.SearchForOrders(order.Code);
            // A database document with the same code ends the call, with its data copied into the
            // order. Hits that exist only as XML files do not stop the insert.
            if (orders.Count > 0)
            {
                foreach (Order o in orders)
                {
                    if (!o.InFile)
                    {
                        order.Id = o.Id;
                        order.Code = o.Code;
                        order.Number = o.Number;
                        order.InvoiceNumber = o.InvoiceNumber;
                        order.Canceled = o.Canceled;
                        order.WaybillNumber = o.WaybillNumber;
                        order.InFile = false;
                        return;
                    }
                }
            }

            // Needs Open to have been called, because the transaction is begun on the held
            // connection. While Connection stays set, every Query until Commit runs on it and
            // inside this transaction.
            this.Transaction = this.Connection.BeginTransaction();

            try
            {
                // Same test as in the XML route, made before AddContractor rewrites the ids.
                bool receiverSameAsBuyer = order.Buyer == null && order.Receiver == null || order.Buyer != null && order.Buyer.CompareTo(order.Receiver) == 0 || order.Receiver != null && order.Receiver.CompareTo(order.Buyer) == 0;

                if (order.Buyer != null && order.Buyer.Id == 0)
                {
                    this.AddContractor(order.Buyer);

                    if (receiverSameAsBuyer)
                    {
                        order.Receiver.Code = order.Buyer.Code;
                        order.Receiver.Id = order.Buyer.Id;
                    }
                }

                // Unlike in the XML route, the receiver is not resolved or created when receivers
                // are exported as the buyer, since buyerValues then serves for both.
                if (order.Receiver != null && order.Receiver.Id == 0 && this.InvoiceSystem.GetParameterValue(PARAM_EXPORT_RECEIVER_AS_BUYER, "No") == "No")
                {
                    this.AddContractor(order.Receiver);

                    if (receiverSameAsBuyer)
                    {
                        order.Buyer.Code = order.Receiver.Code;
                        order.Buyer.Id = order.Receiver.Id;
                    }
                }

                // The buyer's stored row is read inside the transaction, so a contractor inserted
                // moments ago is found. With no buyer, the default contractor's row serves as
                // payer.
                Dictionary<string, string> buyerValues;
                if (order.Buyer != null)
                {
                    buyerValues = this.GetContractor(order.Buyer.Id);
                }
                else
                {
                    buyerValues = this.GetDefaultContractor();
                }

                Dictionary<string, string> receiverValues;
                // Receiver data come from the buyer, from the order itself (when login codes are
                // used, with the buyer's id and subject type), or from the stored receiver
                // contractor; an order with no receiver takes the default contractor, as in XML.
                if (this.InvoiceSystem.GetParameterValue(PARAM_EXPORT_RECEIVER_AS_BUYER, "No") == "Yes")
                {
                    receiverValues = buyerValues;
                }
                else if (this.InvoiceSystem.GetParameterValue(PARAM_USE_LOGIN_AS_CONTRACTOR_CODE, "No") == "Yes" && order.Receiver != null)
                {
                    Contractor receiver = order.Receiver;
                    string[] name = SplitContractorName(receiver.Name);
                    // Knt_KntId and Knt_PodmiotTyp come from the buyer's row, so the document's
                    // receiver points at the buyer's contractor record. Name, address and contact
                    // data come from the order's receiver, and the region fields are left empty.
                    receiverValues = new Dictionary<string, string>
                    {
                        { "Knt_PodmiotTyp", buyerValues["Knt_PodmiotTyp"] },
                        { "Knt_KntId", buyerValues["Knt_KntId"] },
                        { "Knt_Nazwa1", Utils.CutString(name.Length > 0 ? name[0] : "", 0, 50) },
                        { "Knt_Nazwa2", Utils.CutString(name.Length > 1 ? name[1] : "", 0, 50) },
                        { "Knt_Nazwa3", Utils.CutString(name.Length > 2 ? name[2] : "", 0, 250) },
                        { "Knt_Kraj", Utils.CutString(String.IsNullOrEmpty(receiver.Country) ? "" : receiver.Country, 0, 40) },
                        { "Knt_Wojewodztwo", "" },
                        { "Knt_Powiat", "" },
                        { "Knt_Gmina", "" },
                        { "Knt_Ulica", Utils.CutString(String.IsNullOrEmpty(receiver.Street) ? "" : receiver.Street, 0, 40) },
                        { "Knt_NrDomu", Utils.CutString(String.IsNullOrEmpty(receiver.HouseNumber) ? "" : receiver.HouseNumber, 0, 10) },
                        { "Knt_NrLokalu", Utils.CutString(String.IsNullOrEmpty(receiver.PremisesNumber) ? "" : receiver.PremisesNumber, 0, 10) },
                        { "Knt_Miasto", Utils.CutString(String.IsNullOrEmpty(receiver.City) ? "" : receiver.City, 0, 40) },
                        { "Knt_KodPocztowy", Utils.CutString(String.IsNullOrEmpty(receiver.PostCode) ? "" : receiver.PostCode, 0, 10) },
                        { "Knt_Poczta", Utils.CutString(String.IsNullOrEmpty(receiver.Post) ? "" : receiver.Post, 0, 40) },
                        { "Knt_NipE", Utils.CutString(String.IsNullOrEmpty(receiver.Nip) ? "" : receiver.Nip, 0, 13) },
                        { "Knt_Telefon1", Utils.CutString(String.IsNullOrEmpty(receiver.PhoneNumber) ? "" : receiver.PhoneNumber, 0, 20) },
                        { "Knt_Email", Utils.CutString(String.IsNullOrEmpty(receiver.Email) ? "" : receiver.Email, 0, 127) }
                    };
                }
                else
                {
                    // Uses the stored receiver row by id, or the default contractor when the order
                    // has no receiver.
                    receiverValues = order.Receiver != null ? this.GetContractor(order.Receiver.Id) : this.GetDefaultContractor();
                }

                // With PARAM_RECEIVER_RO_DETAL set to Yes, the chosen receiver row keeps its id
                // and subject type. Its name, address, NIP, phone and e-mail are replaced with the
                // order's receiver data, and the region fields are emptied.
                if(this.InvoiceSystem.GetParameterValue(PARAM_RECEIVER_RO_DETAL, "No") == "Yes" && order.Receiver != null)
                {
                    Contractor receiver = order.Receiver;
                    string[] name = SplitContractorName(receiver.Name);
                    
                    // Copied first because receiverValues can be the same dictionary as
                    // buyerValues, which still feeds the payer fields of the header.
                    receiverValues = new Dictionary<string, string>(receiverValues);
                    receiverValues["Knt_Nazwa1"] = Utils.CutString(name.Length > 0 ? name[0] : "", 0, 50);
                    receiverValues["Knt_Nazwa2"] = Utils.CutString(name.Length > 1 ? name[1] : "", 0, 50);
                    receiverValues["Knt_Nazwa3"] = Utils.CutString(name.Length > 2 ? name[2] : "", 0, 250);
                    receiverValues["Knt_Kraj"] = Utils.CutString(String.IsNullOrEmpty(receiver.Country) ? "" : receiver.Country, 0, 40);
                    receiverValues["Knt_Wojewodztwo"] = "";
                    receiverValues["Knt_Powiat"] = "";
                    receiverValues["Knt_Gmina"] = "";
                    receiverValues["Knt_Ulica"] = Utils.CutString(String.IsNullOrEmpty(receiver.Street) ? "" : receiver.Street, 0, 40);
                    receiverValues["Knt_NrDomu"] = Utils.CutString(String.IsNullOrEmpty(receiver.HouseNumber) ? "" : receiver.HouseNumber, 0, 10);
                    receiverValues["Knt_NrLokalu"] = Utils.CutString(String.IsNullOrEmpty(receiver.PremisesNumber) ? "" : receiver.PremisesNumber, 0, 10);
                    receiverValues["Knt_Miasto"] = Utils.CutString(String.IsNullOrEmpty(receiver.City) ? "" : receiver.City, 0, 40);
                    receiverValues["Knt_KodPocztowy"] = Utils.CutString(String.IsNullOrEmpty(receiver.PostCode) ? "" : receiver.PostCode, 0, 10);
                    receiverValues["Knt_Poczta"] = Utils.CutString(String.IsNullOrEmpty(receiver.Post) ? "" : receiver.Post, 0, 40);
                    receiverValues["Knt_NipE"] = Utils.CutString(String.IsNullOrEmpty(receiver.Nip) ? "" : receiver.Nip, 0, 13);
                    receiverValues["Knt_Telefon1"] = Utils.CutString(String.IsNullOrEmpty(receiver.PhoneNumber) ? "" : receiver.PhoneNumber, 0, 20);
                    receiverValues["Knt_Email"] = Utils.CutString(String.IsNullOrEmpty(receiver.Email) ? "" : receiver.Email, 0, 127);
                }

                // All dates come from this one moment, so they are today's date rather than the
                // order's IssuedAt or SoldAt as in the XML route. zwrKaucTermDateString is two
                // months ahead and fills TrN_TerminZwrotuKaucji.
                DateTime now = DateTime.Now;

                String nowDateString = now.ToString("yyyy-MM-dd");
                String nowDateTimeString = now.ToString("yyyy-MM-dd HH:mm:ss");
                String zwrKaucTermDateString = now.AddMonths(2).ToString("yyyy-MM-dd");

                long warehouseId = 0;
                String warehouseSymbol = this.InvoiceSystem.GetParameterValue(PARAM_STOREHOUSE, "");
                // The warehouse id is found by the symbol in PARAM_STOREHOUSE. An empty or unknown
                // symbol throws, as do the operator and station lookups below.
                var qres = this.Query("SELECT Mag_MagId FROM CDN.Magazyny WHERE Mag_Symbol = '" + warehouseSymbol.Replace("'", "''") + "'", 1, 25);
                if (qres.Rows.Count == 0)
                {
                    throw new Exception("Nie znaleziono magazynu '" + warehouseSymbol + "'");
                }
                warehouseId = long.Parse(qres.Rows[0]["Mag_MagId"]);

                long operatorId;
                String operatorCode = this.InvoiceSystem.GetParameterValue(PARAM_OPERATOR, "");
                String configCatalog = this.InvoiceSystem.GetParameterValue(PARAM_CONFIG_CATALOG,"");
                // Operators and stations live in the database named by PARAM_CONFIG_CATALOG,
                // reached by a three-part name. Doubling ] keeps the bracketed name a single
                // identifier.
                qres = this.Query($"select Ope_OpeID, Ope_Kod, Ope_Nazwisko from [{configCatalog.Replace("]", "]]")}].CDN.Operatorzy WHERE Ope_Kod = '" + operatorCode.Replace("'", "''") + "'", 1, 25);
                if (qres.Rows.Count == 0)
                {
                    throw new Exception("Nie znaleziono operatora '" + operatorCode + "'");
                }
                operatorId = long.Parse(qres.Rows[0]["Ope_OpeID"]);
                string operatorName = qres.Rows[0]["Ope_Nazwisko"];

                long stationId = 0;
                String stationName = this.InvoiceSystem.GetParameterValue(PARAM_STATION, "");
                qres = this.Query("SELECT Sta_StaID FROM [" + configCatalog.Replace("]", "]]") + "].cdn.StanowiskaKomp WHERE Sta_Nazwa = '" + stationName.Replace("'", "''") + "'", 1, 25);
                if (qres.Rows.Count == 0)
                {
                    throw new Exception("Nie znaleziono stanowiska '" + stationName + "'");
                }
                stationId = long.Parse(qres.Rows[0]["Sta_StaID"]);

                // documentKind feeds the numbering function and, divided by 1000 and rounded,
                // gives TrE_TypDokumentu: 308000 → 308.
                long documentKind = 308000;
                String documentType = this.InvoiceSystem.GetParameterValue(PARAM_DOC_TYPE, "");

                // An entry in the PARAM_ACCOUNTS JSON whose AccountLogin equals the order's
                // account replaces the PARAM_DOC_TYPE symbol.
                AccountConfiguration accountConfiguration = this.GetAccountConfiguration(this.InvoiceSystem, order.AccountLogin);
                if(accountConfiguration != null)
                {
                    documentType = accountConfiguration.DocTypeSymbol;
                }

                // The series is spliced unquoted into the CDN.NumerString call, so an empty series
                // becomes the SQL keyword null and any other value a quoted literal.
                String documentSeria = this.InvoiceSystem.GetParameterValue(PARAM_SERIA, "");
                if (String.IsNullOrEmpty(documentSeria))
                {
                    documentSeria = "null";
                }
                else
                {
                    documentSeria = "'" + documentSeria.Replace("'", "''") + "'";
                }
                String documentDefinition = "17";
                qres = this.Query("SELECT DDf_DDfID FROM CDN.DokDefinicje WHERE DDf_Symbol = '" + documentType?.Replace("'", "''") + "'", 1, 25);
                if (qres.Rows.Count == 0)
                {
                    throw new Exception("Błąd pobierania definicji dokumentu");
                }
                documentDefinition = qres.Rows[0]["DDf_DDfID"];

                String documentNumberString = "";
                // CDN.NumerString gives the numbering pattern for this kind, warehouse, date,
                // series and type symbol. Documents sharing that pattern share one number
                // sequence.
                qres = this.Query($"SELECT CDN.NumerString ({documentKind}, 1, 1, {warehouseId}, '{nowDateString}', {documentSeria}, '{documentType?.Replace("'", "''")}', default, default) AS NrString", 1, 25);
                if (qres.Rows.Count == 0)
                {
                    throw new Exception("Błąd pobierania formatu numeru");
                }
                documentNumberString = qres.Rows[0]["NrString"];

                long documentNumberNumber = 0;
                // The next number is the highest non-negative TrN_NumerNr with this pattern plus
                // one: existing numbers 1 to 41 give 42, and none gives 0 + 1 = 1. UPDLOCK keeps
                // the rows read locked until the transaction ends, so another transaction asking
                // for the same lock waits rather than reading the same maximum.
                qres = this.Query("SELECT IsNull(MAX(TrN_NumerNr), 0)+1 AS MaxNumerNr FROM CDN.TraNag with(updlock) WHERE TrN_NumerString = '" + documentNumberString?.Replace("'", "''") + "' AND TrN_NumerNr>=0", 1, 25);
                if (qres.Rows.Count == 0)
                {
                    throw new Exception("Nie znaleziono max numeru dokumentu");
                }
                documentNumberNumber = long.Parse(qres.Rows[0]["MaxNumerNr"]);

                String documentNumberFull = "";
                // CDN.fn_NumerPelny builds the full number text from the number and the pattern.
                // AddTraNag drops TrN_NumerPelny before the insert and then reads the stored row
                // back, which replaces this value with the one in the table.
                qres = this.Query($"SELECT CDN.fn_NumerPelny({documentNumberNumber}, '{documentNumberString?.Replace("'", "''")}') as NrString", 1, 25);
                if (qres.Rows.Count == 0)
                {
                    throw new Exception("Błąd pobierania formatu numeru");
                }
                documentNumberFull = qres.Rows[0]["NrString"];

                String currency = "PLN";
                double totalNet = 0;
                double totalVat = 0;
                double totalGross = 0;
                double totalRoundedNet = 0;
                double totalRoundedVat = 0;
                double totalRoundedGross = 0;
                List<Dictionary<string, object>> traElements = new List<Dictionary<string, object>>();

                Dictionary<string, Dictionary<string, object>> traVats = new Dictionary<string, Dictionary<string, object>>();
                long traeIndex = 1;
                foreach (OrderItem orderItem in order.Items)
                {
                    // Products are matched exactly here, by PLU or by code, unlike the LIKE search
                    // in the XML route. Only the first row is used.
                    if (this.InvoiceSystem.GetParameterValue(PARAM_USE_PLU_FOR_CODE, "No") == "Yes")
                    {
                        qres = this.Query("SELECT * FROM cdn.Towary WHERE Twr_PLU = '" + orderItem.Product.Code.Replace("'", "''") + "'", 1, 25);
                    }
                    else
                    {
                        qres = this.Query("SELECT * FROM cdn.Towary WHERE Twr_Kod = '" + orderItem.Product.Code.Replace("'", "''") + "'", 1, 25);
                    }
                    // A failed query rethrows its own exception; a successful but empty one throws
                    // for the missing product.
                    if (qres.Rows.Count == 0)
                    {
                        if (qres.Exception == null)
                        {
                            throw new Exception("Brak towaru o kodzie " + orderItem.Product.Code + " w systemie księgowym");
                        }
                        else
                        {
                            throw qres.Exception;
                        }
                    }


                    Dictionary<string, string> productRow = qres.Rows[0];
                    double vatrate = Utils.StringToFloat(productRow["Twr_Stawka"]);
                    // Same line arithmetic as the XML route, with the rate as a percentage: gross
                    // = price × quantity rounded to 2, net = gross / (1 + 0.01 × rate) rounded to
                    // 2. Example: 12.30 × 2 at 23 gives 24.60 gross and 20.00 net, so VAT 4.60.
                    double totalVatValue = Math.Round(((double)(orderItem.Price * orderItem.Quantity)), 2);
                    double netTotalVatValue = Math.Round(totalVatValue / (1 + ((double)0.01 * vatrate)), 2);


                    // VAT lines are keyed by the raw Twr_Stawka text, giving one cdn.TraVat row
                    // per distinct rate. TrV_Stawka stores the rate with no decimals, e.g. 23.00 →
                    // "23".
                    if (!traVats.ContainsKey(productRow["Twr_Stawka"]))
                    {
                        traVats[productRow["Twr_Stawka"]] = new Dictionary<string, object>
                        {
                            { "TrV_TrVID", 0 },
                            { "TrV_TrNID", 0 },
                            { "TrV_TrNidFinalna", null },
                            { "TrV_Stawka", vatrate.ToString("F0") },
                            { "TrV_Flaga", 2 },
                            { "TrV_Zrodlowa", 0 },
                            { "TrV_Netto", 0.0 },
                            { "TrV_VAT", 0.0 },
                            { "TrV_NettoWal", 0.0 },
                            { "TrV_VATWal", 0.0 },
                            { "TrV_Typ", 0 }
                        };
                    }


                    // Net and VAT sum the rounded item values, so nets of 20.00 and 10.00 at one
                    // rate give 30.00. The Wal copies repeat them because the currency is PLN at
                    // rate 1. The sums stay doubles until AddTraVat formats them.
                    traVats[productRow["Twr_Stawka"]]["TrV_Netto"] = (double)traVats[productRow["Twr_Stawka"]]["TrV_Netto"] + netTotalVatValue;
                    traVats[productRow["Twr_Stawka"]]["TrV_VAT"] = (double)traVats[productRow["Twr_Stawka"]]["TrV_VAT"] + (totalVatValue - netTotalVatValue);
                    traVats[productRow["Twr_Stawka"]]["TrV_NettoWal"] = traVats[productRow["Twr_Stawka"]]["TrV_Netto"];
                    traVats[productRow["Twr_Stawka"]]["TrV_VATWal"] = traVats[productRow["Twr_Stawka"]]["TrV_VAT"];

                    totalRoundedGross += totalVatValue;
                    totalRoundedNet += netTotalVatValue;
                    totalRoundedVat += totalVatValue - netTotalVatValue;

                    // Item row: Lp counts from 1 in item order, and TrE_TrNId is 0 until the
                    // header id exists. The contractor fields come from buyerValues. The
                    // description is the item name unless the parameter is Yes or the name is
                    // empty, with no fallback to the product name as in the XML. Prices and
                    // quantities go in as dot-decimal strings.
                    traElements.Add(new Dictionary<string, object> {
                        { "TrE_TrEID", 0 },
                        { "TrE_TrNId", 0 },
                        { "TrE_ZwrId", null },
                        { "TrE_TrEIdProd", null },
                        { "TrE_PdRId", null },
                        { "TrE_Lp", traeIndex },
                        { "TrE_LpPow", traeIndex },
                        { "TrE_LpPowRel", null },
                        { "TrE_TypDokumentu", (long)Math.Round(documentKind / 1000.0, 0) },
                        { "TrE_Aktywny", 1 },
                        { "TrE_DataDok", nowDateString + " 00:00:00.000" },
                        { "TrE_RabatPromocyjny", null },
                        { "TrE_RabatKorekta", null },
                        { "TrE_Promocje", null },
                        { "TrE_DataOpe", nowDateString + " 00:00:00.000" },
                        { "TrE_PodmiotTyp", buyerValues["Knt_PodmiotTyp"] },
                        { "TrE_PodID", buyerValues["Knt_KntId"] },
                        { "TrE_KatID", string.IsNullOrEmpty(productRow["Twr_KatId"]) ? null : productRow["Twr_KatId"] },
                        { "TrE_TwrId", productRow["Twr_TwrId"] },
                        { "TrE_MagId", warehouseId },
                        { "TrE_TwrNazwa", productRow["Twr_Nazwa"] },
                        { "TrE_TwrEAN", productRow["Twr_EAN"] },
                        { "TrE_TwrNumerKat", productRow["Twr_NumerKat"] },
                        { "TrE_TwrKod", productRow["Twr_Kod"] },
                        { "TrE_TwrOpis", this.InvoiceSystem.GetParameterValue(PARAM_UNEXPORT_AUCTION_TITLE_AS_DESCRIPTION, "No") == "Yes" || String.IsNullOrEmpty(orderItem.Name) ? "" : orderItem.Name },
                        { "TrE_TwrSWW", productRow["Twr_SWW"] },
                        { "TrE_TwrTyp", productRow["Twr_Typ"] },
                        { "TrE_TwrKodDostawcy", productRow["Twr_KodDostawcy"] },
                        { "TrE_Stawka", productRow["Twr_Stawka"] },
                        { "TrE_Flaga", productRow["Twr_Flaga"] },
                        { "TrE_Zrodlowa", productRow["Twr_Zrodlowa"] },
                        { "TrE_TwCNumer", productRow["Twr_TwCNumer"] },
                        { "TrE_TypNB", 2 },
                        { "TrE_Cena0", this.FormatCurrency(orderItem.Price) },
                        { "TrE_Rabat", 0 },
                        { "TrE_CenaW", this.FormatCurrency(orderItem.Price) },
                        { "TrE_Waluta", currency },
                        { "TrE_Kaucja", 0 },
                        { "TrE_WyborDostaw", 0 },
                        { "TrE_KursNumer", 3 },
                        { "TrE_KursL", 1 },
                        { "TrE_KursM", 1 },
                        { "TrE_CenaT", this.FormatCurrency(orderItem.Price) },
                        { "TrE_Ilosc", this.FormatQuantity(orderItem.Quantity) },
                        { "TrE_IloscKW", 0 },
                        { "TrE_Jm", productRow["Twr_JM"] },
                        { "TrE_JmZ", productRow["Twr_JM"] },
                        { "TrE_JmCalkowite", 0 },
                        { "TrE_JMPrzelicznikL", 1 },
                        { "TrE_JMPrzelicznikM", 1 },
                        { "TrE_IloscJM", this.FormatQuantity(orderItem.Quantity) },
                        { "TrE_IloscJMKW", 0 },
                        { "TrE_WartoscNetto", this.FormatCurrency(netTotalVatValue) },
                        { "TrE_WartoscBrutto", this.FormatCurrency(totalVatValue) },
                        { "TrE_Cena0WD", this.FormatCurrency(orderItem.Price) },
                        { "TrE_CenaWWD", this.FormatCurrency(orderItem.Price) },
                        { "TrE_WartoscNettoWal", this.FormatCurrency(netTotalVatValue) },
                        { "TrE_WartoscBruttoWal", this.FormatCurrency(totalVatValue) },
                        { "TrE_WartoscZakupu", 0 },
                        { "TrE_KosztUslugi", 0 },
                        { "TrE_KosztKGO", 0 },
                        { "Tre_AkcyzaJMPomPrzelicznikL", 1 },
                        { "Tre_AkcyzaJMPomPrzelicznikM", 1 },
                        { "TrE_AkcyzaOpal", 0 },
                        { "TrE_AkcyzaStawka", 0 },
                        { "TrE_Akcyza_DeAId", null },
                        { "TrE_Akcyza_Kod", "" },
                        { "TrE_Akcyza_Wartosc", "" },
                        { "Tre_OdwrotneObciazenie", 0 },
                        { "TrE_KodCN", "" },
                        { "TrE_WartoscZakupuWylicz", 0 },
                        { "TrE_WartoscTymczasowa", null },
                        { "TrE_Atr1_DeAId", null },
                        { "TrE_Atr1_Kod", "" },
                        { "TrE_Atr1_Wartosc", "" },
                        { "TrE_Atr2_DeAId", null },
                        { "TrE_Atr2_Kod", "" },
                        { "TrE_Atr2_Wartosc", "" },
                        { "TrE_Atr3_DeAId", null },
                        { "TrE_Atr3_Kod", "" },
                        { "TrE_Atr3_Wartosc", "" },
                        { "TrE_Atr4_DeAId", null },
                        { "TrE_Atr4_Kod", "" },
                        { "TrE_Atr4_Wartosc", "" },
                        { "TrE_Atr5_DeAId", null },
                        { "TrE_Atr5_Kod", "" },
                        { "TrE_Atr5_Wartosc", "" },
                        { "TrE_Prog", 0 },
                        { "TrE_UpustTyp", 0 },
                        { "TrE_Upust", 0 },
                        { "TrE_UpustKnt", 0 },
                        { "TrE_UpustKntTyp", 0 },
                        { "TrE_IFA24Mag", 0 },
                        { "TrE_IFA24", 0 },
                        { "TrE_ZTwID", 0 },
                        { "TrE_ZestawWiazanie", 0 },
                        { "TrE_ZTwGlowny", 0 },
                        { "TrE_ZTwKod", "" },
                        { "TrE_ZTwIlosc", 0 },
                        { "TrE_DoZwrotu", 0 },
                        { "TrE_UslugaZlozonaId", 0 },
                        { "TrE_UslugaZlozona", 0 },
                        { "TrE_PATrEId", 0 },
                        { "TrE_KWRoznicaKursowa", 0 },
                        { "Tre_CenaZCzteremaMiejscami", 0 },
                    });

                    traeIndex++;
                }

                // Header totals are the sums of the rounded item values, so they agree with the
                // item and VAT rows.
                totalNet = totalRoundedNet;
                totalVat = totalRoundedVat;
                totalGross = totalRoundedGross;

                String paymentMethodId = "1";
                String paymentMethodTerm = "7";
                // The payment form is found by FPl_Nazwa equal to PaymentMethod.Code and must
                // exist, or the export throws.
                qres = this.Query("SELECT FPl_FPlId, FPl_Termin FROM cdn.FormyPlatnosci WHERE FPl_Nazwa = '" + order.PaymentMethod.Code?.Replace("'", "''") + "'", 1, 100);
                if (qres.Rows.Count > 0)
                {
                    paymentMethodId = qres.Rows[0]["FPl_FPlId"];
                    paymentMethodTerm = qres.Rows[0]["FPl_Termin"];
                }
                else
                {
                    throw new Exception("Brak formy płatności " + order.PaymentMethod.Code + " w systemie księgowym");
                }

                // The due date is today plus the form's FPl_Termin days, e.g. 14 → two weeks
                // ahead. A term that does not parse as a whole number keeps the 7-day default.
                String paymentTerm = DateTime.Now.AddDays(7).ToString("yyyy-MM-dd");
                long paymentTermNumber;
                if (long.TryParse(paymentMethodTerm, out paymentTermNumber))
                {
                    paymentTerm = DateTime.Now.AddDays(paymentTermNumber).ToString("yyyy-MM-dd");
                }

                // Header: number, definition and the order code as TrN_NumerObcy, which
                // SearchForOrders searches by. Payer and contractor come from buyerValues and the
                // receiver from receiverValues. TrN_Opis is the notice text cut to 1024
                // characters. AddTraNag returns the stored row, whose TrN_TrNID links everything
                // inserted below.
                Dictionary<string, object> traNagValue = this.AddTraNag((new Dictionary<string, object>
                    {
                        { "TrN_TrNID", null },
                        { "TrN_NumerNr", documentNumberNumber },
                        { "TrN_NumerString",  documentNumberString },
                        { "TrN_NumerPelny",  documentNumberFull },
                        { "TrN_DDfId", documentDefinition },
                        { "TrN_NumerObcy", order.Code },
                        { "TrN_Bufor", 1 },
                        { "TrN_Anulowany", 0 },
                        { "TrN_Finalny", String.IsNullOrEmpty(buyerValues["Knt_Nip"]) ? "1" : "0" },
                        { "TrN_DataDok", nowDateString + " 00:00:00.000" },
                        { "TrN_DataWys", nowDateString + " 00:00:00.000" },
                        { "TrN_DataOpe", nowDateString + " 00:00:00.000" },
                        { "TrN_DataKur", nowDateString + " 00:00:00.000" },
                        { "TrN_PodmiotTyp", buyerValues["Knt_PodmiotTyp"] },
                        { "TrN_PodID", buyerValues["Knt_KntId"] },
                        { "TrN_PodNazwa1", buyerValues["Knt_Nazwa1"] },
                        { "TrN_PodNazwa2", buyerValues["Knt_Nazwa2"] },
                        { "TrN_PodNazwa3", buyerValues["Knt_Nazwa3"] },
                        { "TrN_PodKraj", buyerValues["Knt_Kraj"] },
                        { "TrN_PodWojewodztwo", buyerValues["Knt_Wojewodztwo"] },
                        { "TrN_PodPowiat", buyerValues["Knt_Powiat"] },
                        { "TrN_PodGmina", buyerValues["Knt_Gmina"] },
                        { "TrN_PodUlica", buyerValues["Knt_Ulica"] },
                        { "TrN_PodNrDomu", buyerValues["Knt_NrDomu"] },
                        { "TrN_PodNrLokalu", buyerValues["Knt_NrLokalu"] },
                        { "TrN_PodMiasto", buyerValues["Knt_Miasto"] },
                        { "TrN_PodKodPocztowy", buyerValues["Knt_KodPocztowy"] },
                        { "TrN_PodPoczta", buyerValues["Knt_Poczta"] },
                        { "TrN_PodNipE", buyerValues["Knt_NipE"] },
                        { "TrN_OdbiorcaTyp", receiverValues["Knt_PodmiotTyp"] },
                        { "TrN_OdbID", receiverValues["Knt_KntId"] },
                        { "TrN_OdbNazwa1", receiverValues["Knt_Nazwa1"] },
                        { "TrN_OdbNazwa2", receiverValues["Knt_Nazwa2"] },
                        { "TrN_OdbNazwa3", receiverValues["Knt_Nazwa3"] },
                        { "TrN_OdbKraj", receiverValues["Knt_Kraj"] },
                        { "TrN_OdbWojewodztwo", receiverValues["Knt_Wojewodztwo"] },
                        { "TrN_OdbPowiat", receiverValues["Knt_Powiat"] },
                        { "TrN_OdbGmina", receiverValues["Knt_Gmina"] },
                        { "TrN_OdbUlica", receiverValues["Knt_Ulica"] },
                        { "TrN_OdbNrDomu", receiverValues["Knt_NrDomu"] },
                        { "TrN_OdbNrLokalu", receiverValues["Knt_NrLokalu"] },
                        { "TrN_OdbMiasto", receiverValues["Knt_Miasto"] },
                        { "TrN_OdbKodPocztowy", receiverValues["Knt_KodPocztowy"] },
                        { "TrN_OdbPoczta", receiverValues["Knt_Poczta"] },
                        { "TrN_OdbNipE", receiverValues["Knt_NipE"] },
                        { "TrN_OdbTelefon", receiverValues["Knt_Telefon1"] },
                        { "TrN_OdbEmail", receiverValues["Knt_Email"] },
                        { "TrN_PlatnikTyp", buyerValues["Knt_PodmiotTyp"] },
                        { "TrN_PlatnikID", buyerValues["Knt_KntId"] },
                        { "TrN_Termin", paymentTerm + " 00:00:00.000" },
                        { "TrN_TerminZwrotuKaucji", zwrKaucTermDateString + " 00:00:00.000" },
                        { "TrN_RazemNetto", this.FormatCurrency(totalNet) },
                        { "TrN_RazemVAT", this.FormatCurrency(totalVat) },
                        { "TrN_RazemBrutto", this.FormatCurrency(totalGross) },
                        { "TrN_RazemNettoWal", this.FormatCurrency(totalRoundedNet) },
                        { "TrN_RazemVATWal", this.FormatCurrency(totalRoundedVat) },
                        { "TrN_RazemBruttoWal", this.FormatCurrency(totalRoundedGross) },
                        { "TrN_Waluta", currency },
                        { "TrN_MagZrdId", warehouseId },
                        { "TrN_FPlId", paymentMethodId },
                        { "TrN_Opis", Utils.CutString(this.PrepareNotice(order), 0, 1024) },
                        { "TrN_OpeZalID", operatorId },
                        { "TrN_StaZalId", stationId },
                        { "TrN_TS_Zal", nowDateTimeString + ".000" },
                        { "TrN_OpeModID", operatorId },
                        { "TrN_StaModId", stationId },
                        { "TrN_TS_Mod", nowDateTimeString + ".000" },
                        { "TrN_OpeModKod", operatorCode },
                        { "TrN_OpeModNazwisko", operatorName },
                        { "TrN_OpeZalKod", operatorCode },
                        { "TrN_OpeZalNazwisko", operatorName },
                        { "TrN_DataTransportu", nowDateString + " 00:00:00.000" },
                    }));

                // Items and VAT rows can only follow the header, because each needs its generated
                // id.
                foreach(Dictionary<string,object> tmpTraE in traElements)
                {
                    tmpTraE["TrE_TrNId"] = traNagValue["TrN_TrNID"];
                    this.AddTraElem(tmpTraE);
                }

                // One row per distinct rate, inserted in the dictionary's key order.
                foreach (string key in traVats.Keys)
                {
                    var temp = traVats[key];
                    temp["TrV_TrNID"] = traNagValue["TrN_TrNID"];
                    this.AddTraVat(temp);
                }

                // Same conditions as the XML ATRYBUTY block. AddDocAttr throws for an attribute
                // code with no definition of DeA_Typ 4, which rolls the export back.
                String collectionPoint = this.InvoiceSystem.GetParameterValue(PARAM_DOC_ATTR_COLLECTION_POINT, "");
                if (!String.IsNullOrEmpty(collectionPoint) && !String.IsNullOrEmpty(order.CollectionPoint))
                {
                    this.AddDocAttr(traNagValue["TrN_TrNID"], collectionPoint, order.CollectionPoint);
                }

                String shipmentMethod = this.InvoiceSystem.GetParameterValue(PARAM_DOC_ATTR_SHIPMENT_METHOD, "");
                if (!String.IsNullOrEmpty(shipmentMethod) && !String.IsNullOrEmpty(order.ShipmentMethod))
                {
                    this.AddDocAttr(traNagValue["TrN_TrNID"], shipmentMethod, order.ShipmentMethod);
                }

                var shipmentMethodCode = this.InvoiceSystem.GetParameterValue(PARAM_DOC_ATTR_SHIPMENT_METHOD_CODE, "");
                if (!String.IsNullOrEmpty(shipmentMethodCode) && !String.IsNullOrEmpty(order.ShipmentMethodCode))
                {
                    this.AddDocAttr(traNagValue["TrN_TrNID"], shipmentMethodCode, order.ShipmentMethodCode);
                }

                // Transaction must be cleared after Commit, because Query and Execute attach any
                // non-null Transaction to their commands.
                this.Transaction.Commit();
                this.Transaction = null;
            }
            catch (Exception e)
            {
                // Rollback undoes every contractor, header, item, VAT and attribute row of this
                // call together before the exception goes on to the caller. The Id and Code
                // already written into order.Buyer and order.Receiver are not reset.
                this.Transaction.Rollback();
                this.Transaction = null;
                throw e;
            }

            // Read back to fill in Id, Number and linked numbers from the stored document. The
            // fields are copied from orders[0], which is the database hit whenever one exists,
            // since database rows come before files. This search also deletes an XML file named
            // after the code.
            orders = this.SearchForOrders(order.Code);
            if (orders.Count > 0)
            {
                foreach (Order o in orders)
                {
                    if (!o.InFile)
                    {
                        order.Id = orders[0].Id;
                        order.Code = orders[0].Code;
                        order.Number = orders[0].Number;
                        order.InvoiceNumber = orders[0].InvoiceNumber;
                        order.Canceled = orders[0].Canceled;
                        order.WaybillNumber = orders[0].WaybillNumber;
                        order.InFile = false;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Parses PARAM_ACCOUNTS as a JSON array of AccountConfiguration on every call. When it
        /// deserializes to null, null is returned, and invalid JSON throws. The first entry whose
        /// AccountLogin equals accountLogin exactly, case included, wins.
        /// </summary>
        private AccountConfiguration GetAccountConfiguration(InvoiceSystem invoiceSystem, string accountLogin)
        {
            List<AccountConfiguration> accountConfigurations = JsonConvert.DeserializeObject<List<AccountConfiguration>>(invoiceSystem.GetParameterValue(PARAM_ACCOUNTS, ""));
            if (accountConfigurations == null)
            {
                return null;
            }
            foreach (AccountConfiguration accountConfiguration in accountConfigurations)
            {
                if (accountConfiguration.AccountLogin == accountLogin)
                {
                    return accountConfiguration;
                }
            }
            return null;
        }

        /// <summary>
        /// The attribute definition must exist in cdn.DefAtrybuty with this code and DeA_Typ 4, or
        /// the method throws. The row starts from the InvoiceSystemOptimaPatterns template and
        /// drops its id, so the INSERT leaves the id to the database; the generated id comes back
        /// in DAt_DAtId.
        /// </summary>
        private Dictionary<string,object> AddDocAttr(Object TraNag_Id, String attrCode, String attrValue)
        {
            SqlResult result = this.Query("SELECT DeA_DeAId FROM cdn.DefAtrybuty WHERE DeA_Kod = '" + attrCode.Replace("'", "''") + "' AND DeA_Typ = 4");
            if (result.Exception != null)
            {
                throw result.Exception;
            }
            else if (result.Rows.Count == 0)
            {
                throw new Exception("Brak atrybutu o kodzie " + attrCode);
            }

            Dictionary<string,object> values = InvoiceSystemOptimaPatterns.GetDokAtrybuty();
            values.Remove("DAt_DAtId");
            values["DAt_Kod"] = attrCode;
            values["DAt_DeAId"] = result.Rows[0]["DeA_DeAId"];
            values["DAt_WartoscTxt"] = attrValue;
            values["DAt_TrNId"] = TraNag_Id;
            String query = this.BuildQuery("cdn.DokAtrybuty", values);
            values["DAt_DAtId"] = this.GetScopeIdentity(query);
            return values;
        }

        /// <summary>
        /// Contractor counterpart of AddDocAttr, using definitions with DeA_Typ 2. The attribute
        /// row copies the definition's flags, with KnA_CzyKopiowac taken from DeA_CzyKopiowacFA.
        /// </summary>
        private Dictionary<string, object> AddContrAttr(Object kontrId, String attrCode, String attrValue)
        {
            SqlResult result = this.Query("SELECT DeA_DeAId, DeA_CzyPrzenosic, DeA_CzyDrukowac, DeA_CzyKopiowacDoVAT, DeA_CzyKod, DeA_CzyKopiowacFA FROM cdn.DefAtrybuty WHERE DeA_Kod = '" + attrCode.Replace("'", "''") + "' AND DeA_Typ = 2");
            if (result.Exception != null)
            {
                throw result.Exception;
            }
            else if (result.Rows.Count == 0)
            {
                throw new Exception("Brak atrybutu o kodzie " + attrCode);
            }

            // The contractor's Knt_PodmiotTyp is read so the attribute row carries the same
            // subject type as the contractor. A missing contractor throws.
            var kontrTypResult = this.Query($"SELECT Knt_PodmiotTyp FROM cdn.Kontrahenci WHERE Knt_KntId = '{kontrId}'");
            if (kontrTypResult.Exception != null)
            {
                throw kontrTypResult.Exception;
            }
            else if (kontrTypResult.Rows.Count == 0)
            {
                throw new Exception($"Brak kontrahenta o ID {kontrId}");
            }

            Dictionary<string, object> values = InvoiceSystemOptimaPatterns.GetKntAtrybuty();
			values.Remove("KnA_KnAId");
			values["KnA_DeAId"] = result.Rows[0]["DeA_DeAId"];
            values["KnA_WartoscTxt"] = attrValue;
            values["KnA_PodmiotId"] = kontrId;
            values["KnA_PodmiotTyp"] = kontrTypResult.Rows[0]["Knt_PodmiotTyp"];
            values["KnA_CzyKopiowac"] = result.Rows[0]["DeA_CzyKopiowacFA"];
            values["KnA_CzyKod"] = result.Rows[0]["DeA_CzyKod"];
            values["KnA_CzyPrzenosic"] = result.Rows[0]["DeA_CzyPrzenosic"];
            values["KnA_CzyDrukowac"] = result.Rows[0]["DeA_CzyDrukowac"];
            values["KnA_CzyKopiowacDoVAT"] = result.Rows[0]["DeA_CzyKopiowacDoVAT"];

            String query = this.BuildQuery("cdn.KntAtrybuty", values);
            values["KnA_KnAId"] = this.GetScopeIdentity(query);
            return values;
        }

        /// <summary>
        /// The four sums must arrive as doubles, as AddOrderIntoDb builds them, because they are
        /// cast and formatted to dot-decimal strings here before the insert.
        /// </summary>
        private Dictionary<string, object> AddTraVat(Dictionary<string, object> values)
        {
            values = InvoiceSystemOptimaPatterns.GetTraVat(values);

            values.Remove("TrV_TrVID");
			values["TrV_Netto"] = FormatCurrency((double)values["TrV_Netto"]);
			values["TrV_VAT"] = FormatCurrency((double)values["TrV_VAT"]);
			values["TrV_NettoWal"] = FormatCurrency((double)values["TrV_NettoWal"]);
			values["TrV_VATWal"] = FormatCurrency((double)values["TrV_VATWal"]);

            String query = BuildQuery("cdn.TraVat", values);
            values["TrV_TrVID"] = this.GetScopeIdentity(query);
            return values;
        }

        /// <summary>
        /// Neither TrE_TrEID nor TrE_WartoscZakupu is named in the INSERT. The new id comes back in
        /// TrE_TrEID.
        /// </summary>
        private Dictionary<string, object> AddTraElem(Dictionary<string, object> values)
        {
            values = InvoiceSystemOptimaPatterns.GetTraElem(values);

            values.Remove("TrE_TrEID");
			values.Remove("TrE_WartoscZakupu");
			
            String query = BuildQuery("cdn.TraElem", values);
            values["TrE_TrEID"] = this.GetScopeIdentity(query);

            return values;
        }

        /// <summary>
        /// Merges the header values into the template and leaves the id, import id, full number,
        /// purchase value and status text out of the INSERT. Returns the row as stored.
        /// </summary>
        private Dictionary<string,object> AddTraNag(Dictionary<string, object> values)
        {
            values = InvoiceSystemOptimaPatterns.GetTraNag(values);

			values.Remove("TrN_TrNID");
			values.Remove("TrN_ImportRowId");
			values.Remove("TrN_NumerPelny");
			values.Remove("TrN_WartoscZakupu");
			values.Remove("TrN_StatusString");
			
            String query = BuildQuery("cdn.TraNag", values);
            values["TrN_TrNID"] = this.GetScopeIdentity(query);

            // Every column of the stored row overwrites the dictionary, so values left out of the
            // INSERT come back as the table holds them.
            SqlResult result = this.Query($"SELECT * FROM cdn.TraNag WHERE TrN_TrNID = '{values["TrN_TrNID"]}'");
            if (result.Rows.Count > 0)
            {
                var row = result.Rows[0];
                foreach (var key in row.Keys)
                {
                    values[key] = row[key];
                }
            }

            return values;
        }

        /// <summary>
        /// Builds one INSERT, taking column names and values from the same enumeration of the
        /// dictionary so they stay paired. Names are double-quoted, which SqlClient sessions accept
        /// as identifiers by default. Values become NULL or a quoted string with ' doubled, left
        /// for the database to convert. Example: {A: 1, B: null, C: "O'K"} → INSERT INTO t
        /// ("A","B","C") VALUES ('1',NULL,'O''K'). A raw double would use the current culture's
        /// ToString, which is why the Add methods pass pre-formatted strings.
        /// </summary>
        private string BuildQuery(string tableName, Dictionary<string,object> values)
        {
            String query = "INSERT INTO " + tableName + " (";
            foreach (string key in values.Keys)
            {
                query += "\"" + key + "\",";
            }
            query = query.TrimEnd(',') + ") VALUES (";
            foreach (string key in values.Keys)
            {
                if (values[key] == null)
                {
                    query += "NULL,";
                }
                else
                {
                    query += "'" + values[key].ToString().Replace("'", "''") + "',";
                }
            }
            return query.TrimEnd(',') + ")";
        }

        /// <summary>
        /// For statements whose failure must stop the caller: the exception stored by Execute is
        /// thrown again.
        /// </summary>
        private void ExecuteQuery(String query)
        {
            SqlResult result = this.Execute(query);

            if (result.Exception != null)
            {
                throw result.Exception;
            }
        }

        /// <summary>
        /// SCOPE_IDENTITY returns the last identity made in the current scope, and a batch is a
        /// scope of its own, so the INSERT is sent in the same batch, right before it.
        /// </summary>
        private long GetScopeIdentity(String insertQuery)
        {
            // The INSERT yields no result set, so the first row is the SELECT's. A NULL identity
            // would make long.Parse throw.
            SqlResult result = this.Query(insertQuery + "; SELECT SCOPE_IDENTITY() id");
            if (result.Exception != null)
            {
                throw result.Exception;
            }

            return long.Parse(result.Rows[0]["id"]);
        }

        /// <summary>
        /// Fills the PARAM_NOTICE_TEMPLATE text by plain replacement of {{...}} placeholders with
        /// order fields. An empty template gives an empty string, and a null field removes its
        /// placeholder. The text becomes OPIS in the XML and TrN_Opis, cut to 1024 characters, in
        /// the database route.
        /// </summary>
        private String PrepareNotice(Order order)
        {
            String noticeTemplate = this.InvoiceSystem.GetParameterValue(PARAM_NOTICE_TEMPLATE, "");
            if (String.IsNullOrEmpty(noticeTemplate))
            {
                return "";
            }

            noticeTemplate = noticeTemplate.Replace("{{login}}", order.BuyerLogin);
            noticeTemplate = noticeTemplate.Replace("{{forma_platnosci}}", order.PaymentMethodDesc);
            noticeTemplate = noticeTemplate.Replace("{{sposob_dostawy}}", order.ShipmentMethodDesc);
            noticeTemplate = noticeTemplate.Replace("{{adres_dostawy}}", order.DeliveryAddressDesc);
            noticeTemplate = noticeTemplate.Replace("{{wiadomosc}}", order.BuyerMessage);
            noticeTemplate = noticeTemplate.Replace("{{wartosc_zamowienia}}", order.WorthGross);
            noticeTemplate = noticeTemplate.Replace("{{wartosc_zamowienia_bez_transportu}}", order.WorthGrossWithoutShipment);

            // The phone is the receiver's, or the buyer's when the receiver has none. The name is
            // the receiver's when there is a receiver, and the buyer's otherwise.
            if (order.Receiver != null)
            {
                noticeTemplate = noticeTemplate.Replace("{{numer_telefonu}}", String.IsNullOrEmpty(order.Receiver.PhoneNumber) ? order.Buyer?.PhoneNumber : order.Receiver.PhoneNumber);
                noticeTemplate = noticeTemplate.Replace("{{nazwa_kupujacego}}", order.Receiver.Name);
            }
            else
            {
                noticeTemplate = noticeTemplate.Replace("{{numer_telefonu}}", order.Buyer?.PhoneNumber);
                noticeTemplate = noticeTemplate.Replace("{{nazwa_kupujacego}}", order.Buyer?.Name);
            }
            noticeTemplate = noticeTemplate.Replace("{{konto_allegro}}", order.AccountLogin);
            noticeTemplate = noticeTemplate.Replace("{{nr_paczkomatu}}", order.CollectionPoint);
            noticeTemplate = noticeTemplate.Replace("{{id_punktu_odbioru}}", order.CollectionPointId);

            // Replacing the shorter tag first leaves the longer one intact, since
            // "{{nr_zamowienia}}" with its closing braces is not part of
            // "{{nr_zamowienia_pelny}}". The same holds for the two wartosc_zamowienia tags, and
            // any new tag needs this property.
            noticeTemplate = noticeTemplate.Replace("{{nr_zamowienia}}", order.Code);
            noticeTemplate = noticeTemplate.Replace("{{nr_zamowienia_pelny}}", order.CodeFull);

            noticeTemplate = noticeTemplate.Replace("{{typ_dokumentu}}", order.DocumentType);

            // {{nr_aukcji}} lists each non-empty ItemId once, in item order, e.g. items 11, 12, 11
            // → "11, 12".
            List<String> auctionIds = new List<String>();
            foreach (OrderItem orderItem in order.Items)
            {
                if (!String.IsNullOrEmpty(orderItem.ItemId) && !auctionIds.Contains(orderItem.ItemId))
                {
                    auctionIds.Add(orderItem.ItemId);
                }
            }
            noticeTemplate = noticeTemplate.Replace("{{nr_aukcji}}", String.Join(", ", auctionIds.ToArray()));

            return noticeTemplate;
        }

        /// <summary>
        /// Name of the link table used in every link statement. PrepareLinkingTable checks for it
        /// by the bare name RalLinking, in any schema.
        /// </summary>
        private static readonly string RAL_PRODUCT_LINKED = "cdn.RalLinking";

        /// <summary>
        /// Creates the link table when no table named RalLinking exists, and runs at the start of
        /// each of the four link methods below. The key (item_id, product_code) lets one item link
        /// to several products, one row each. ts orders the changes, and unlinked marks removed
        /// links.
        /// </summary>
        private void PrepareLinkingTable()
        {
            long tableExists = 0;
            SqlResult result = this.Query("SELECT COUNT(1) as cnt FROM information_schema.tables WHERE table_name = 'RalLinking'");
            if (result.Rows.Count > 0)
            {
                tableExists = long.Parse(result.Rows[0]["cnt"]);
            }

            if (tableExists == 0)
            {
                this.ExecuteQuery("CREATE TABLE " + RAL_PRODUCT_LINKED + " (item_id NVARCHAR(100) NOT NULL, ts INT NOT NULL, unlinked INT NOT NULL, price NVARCHAR(50), product_code NVARCHAR(50) NOT NULL, product_name NVARCHAR(250), quantity NVARCHAR(50), unit NVARCHAR(50), vat_rate NVARCHAR(50), PRIMARY KEY (item_id, product_code))");
            }
        }

        /// <summary>
        /// Replaces the whole table with the given links. Each row takes the next ts above the old
        /// maximum, e.g. an old maximum of 40 and three items → 41, 42, 43. A client asking
        /// DownloadItemsLinking for rows after the ts it last saw therefore receives all of them.
        /// </summary>
        public override void UploadItemsLinking(IEnumerable<ProductLinked> items)
        {
            this.PrepareLinkingTable();
            
            long ts = 0;
            SqlResult result = this.Query("SELECT COALESCE(MAX(ts),0) as ts FROM " + RAL_PRODUCT_LINKED);
            if (result.Rows.Count > 0)
            {
                ts = long.Parse(result.Rows[0]["ts"]);
            }

            // Rows dropped by the DELETE leave no unlinked marker behind, so a downloader learns
            // only of the rows inserted next.
            this.ExecuteQuery("DELETE FROM " + RAL_PRODUCT_LINKED);

            foreach(ProductLinked item in items)
            {
                ts++;
                this.ExecuteQuery("INSERT INTO " + RAL_PRODUCT_LINKED +
                    " (item_id, ts, unlinked, price, product_code, product_name, quantity, unit, vat_rate) " +
                    $"VALUES ('{item.ItemId}', {ts}, 0, '{item.Price}', '{item.ProductCode?.Replace("'", "''")}', '{item.ProductName?.Replace("'", "''")}', '{item.Quantity}', '{item.Unit?.Replace("'", "''")}', '{item.VatRate}')");
            }
        }

        /// <summary>
        /// Returns the links with ts greater than timestamp, in ts order and including unlinked
        /// ones, so a client can store the highest Ts it has seen and ask again later for newer
        /// changes. With 0 it gets every row. item_id must parse as a long, and Query errors are
        /// rethrown.
        /// </summary>
        public override IEnumerable<ProductLinked> DownloadItemsLinking(long timestamp = 0)
        {
            this.PrepareLinkingTable();

            List<ProductLinked> result = new List<ProductLinked>();

            String query = $"SELECT item_id, ts, unlinked, price, product_code, product_name, quantity, unit, vat_rate FROM {RAL_PRODUCT_LINKED} WHERE ts > {timestamp} ORDER BY ts";
            SqlResult res = this.Query(query);
            if (res.Exception != null)
            {
                throw res.Exception;
            }
            foreach(var linkingRow in res.Rows)
            {
                result.Add(new ProductLinked
                {
                    ItemId = long.Parse(linkingRow["item_id"]),
                    Ts = long.Parse(linkingRow["ts"]),
                    Price = Utils.StringToFloat(linkingRow["price"]),
                    ProductCode = linkingRow["product_code"],
                    ProductName = linkingRow["product_name"],
                    Quantity = Utils.StringToFloat(linkingRow["quantity"]),
                    Unit = linkingRow["unit"],
                    VatRate = Utils.StringToFloat(linkingRow["vat_rate"]),
                    Unlinked = long.Parse(linkingRow["unlinked"])
                });
            }

            return result;
        }

        /// <summary>
        /// Updates the link for (ItemId, ProductCode) when it exists, with the next ts and whatever
        /// Unlinked value the item carries, so one call can unlink or relink. A missing link is
        /// inserted only when Unlinked is 0. ProductCode, ProductName and Unit must be non-null.
        /// </summary>
        public override void UpdateItemLinking(ProductLinked item)
        {
            this.PrepareLinkingTable();

            long exists = 0;
            SqlResult result = this.Query("SELECT COUNT(1) as cnt FROM " + RAL_PRODUCT_LINKED + " WHERE item_id = '" + item.ItemId.ToString() + "' AND product_code = '" + item.ProductCode.Replace("'", "''") + "'");
            if (result.Rows.Count > 0)
            {
                exists = long.Parse(result.Rows[0]["cnt"]);
            }

            long ts = 0;
            SqlResult result2 = this.Query("SELECT COALESCE(MAX(ts),0) as ts FROM " + RAL_PRODUCT_LINKED);
            if (result2.Rows.Count > 0)
            {
                ts = long.Parse(result2.Rows[0]["ts"]);
            }

            if (exists > 0)
            {
                this.ExecuteQuery("UPDATE " + RAL_PRODUCT_LINKED + $" SET " +
                    $" ts = {++ts} " +
                    $" ,unlinked = {item.Unlinked} " +
                    $"  ,price = '{item.Price}' " +
                    $"  ,product_name = '{item.ProductName.Replace("'","''")}' " +
                    $"  ,quantity = '{item.Quantity}' " +
                    $"  ,unit = '{item.Unit.Replace("'", "''")}' " +
                    $"  ,vat_rate = '{item.VatRate}' " +
                    $"  WHERE item_id = '{item.ItemId.ToString()}' AND product_code = '{item.ProductCode.Replace("'", "''")}'");
            }
            else if (item.Unlinked == 0)
            {
                ts++;
                this.ExecuteQuery("INSERT INTO " + RAL_PRODUCT_LINKED +
                    " (item_id, ts, unlinked, price, product_code, product_name, quantity, unit, vat_rate) " +
                    $"VALUES ('{item.ItemId}', {ts}, 0, '{item.Price}', '{item.ProductCode.Replace("'", "''")}', '{item.ProductName.Replace("'", "''")}', '{item.Quantity}', '{item.Unit.Replace("'", "''")}', '{item.VatRate}')");
            }
        }

        /// <summary>
        /// Marks the link unlinked with a new ts instead of deleting it, so DownloadItemsLinking
        /// reports the removal. A pair that does not exist is left alone.
        /// </summary>
        public override void DeleteItemLinking(ProductLinked item)
        {
            this.PrepareLinkingTable();

            long ts = 0;
            SqlResult result = this.Query("SELECT COALESCE(MAX(ts),0) as ts FROM " + RAL_PRODUCT_LINKED);
            if (result.Rows.Count > 0)
            {
                ts = long.Parse(result.Rows[0]["ts"]);
            }

            this.ExecuteQuery("UPDATE " + RAL_PRODUCT_LINKED + $" SET " +
                $" ts = {++ts} " +
                $" ,unlinked = 1 " +
                $"  WHERE item_id = '{item.ItemId.ToString()}' AND product_code = '{item.ProductCode.Replace("'", "''")}'");
        }

        /// <summary>
        /// Sums TwrZasoby quantities per product code in the warehouse named by PARAM_STOREHOUSE,
        /// which defaults to "MAGAZYN" here. It asks 25 codes per query, so 60 codes → queries for
        /// 25, 25 and 10. Codes without stock rows, or whose sum does not parse, are absent from
        /// the result, and a null code becomes an empty literal.
        /// </summary>
        public override Dictionary<string,double> GetStocks(List<string> codes)
        {
            Dictionary<string, double> result = new Dictionary<string, double>();

            for(int i = 0; i < codes.Count; i += 25)
            {
                var fragment = codes.Skip(i).Take(25).Select(code => code?.Replace("'", "''")).ToArray();
                SqlResult sqlResult = this.Query(@"SELECT t.Twr_Kod as kod, SUM(z.Twz_Ilosc) AS ilosc FROM cdn.Towary t INNER JOIN cdn.TwrZasoby z ON t.Twr_TwrId = z.Twz_TwrId INNER JOIN cdn.Magazyny m ON m.Mag_MagId = z.Twz_MagId AND m.Mag_Symbol = '" + this.InvoiceSystem.GetParameterValue(PARAM_STOREHOUSE, "MAGAZYN").Replace("'", "''") + "' WHERE t.Twr_Kod IN('" + String.Join("', '", fragment) + "') GROUP BY t.Twr_Kod", 1, 25);
                if (sqlResult.Rows.Count > 0)
                {
                    foreach (var stockRow in sqlResult.Rows)
                    {
                        double num;
                        if (Double.TryParse(stockRow["ilosc"], out num))
                        {
                            result.Add(stockRow["kod"], num);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Carrier returned by Query and Execute. Columns maps the column names of the first result
        /// set to SQL type names, and Rows holds string values with NULL as null. Exception is set
        /// when the command failed, and Rows then holds whatever was read before the failure.
        /// </summary>
        private class SqlResult
        {
            public Exception Exception;
            public Dictionary<String, String> Columns = new Dictionary<String, String>();
            public List<Dictionary<String, String>> Rows = new List<Dictionary<String, String>>();
        }
    }
}
