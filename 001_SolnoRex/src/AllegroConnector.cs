/*
 * Moves data between a marketplace seller account, the local database tables and an invoicing
 * system. Instance methods log in through a fresh REST client and page through shipments, payment
 * methods, listed items and post-purchase forms. Each record is mapped into a new row object from
 * the matching table and saved with Update(true). The static methods take an already stored form
 * and drive it through a status cycle: ExportForm sends it as an order, UpdateForm reads the order
 * back and sets the status, and FileForm finds the order's file path. Every invoicing-system call
 * is bracketed by Open and Close with a named lock.
 */
using IxreVia.BillingSystem;
using IxreVia.BillingSystem.Models;
using IxreVia.Database;
using IxreVia.Database.Models;
using IxreVia.Database.Models.Allegro;
using IxreVia.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using PaymentMethod = IxreVia.Database.Models.Allegro.PaymentMethod;

namespace SolnoRex
{
    /// <summary>
    /// Holds one table handle per entity it writes. Every public instance method builds its own
    /// client, so the class keeps no connection or session state between calls.
    /// </summary>
    public class AllegroConnector
    {
        /// <summary>
        /// Shared database the table handles below are taken from, fixed at construction.
        /// </summary>
        public Database Database { get; }
        /// <summary>
        /// Table handles resolved once by name in the constructor. The Create overloads use them to
        /// produce blank row objects, and FetchShipments also uses a shipment's own Table for
        /// lookups.
        /// </summary>
        public ShipmentTable ShipmentTable { get; }
        public FormTable FormTable { get; }
        public FormGdAddressTable FormGdAddressTable { get; }
        public FormInvoiceDataTable FormInvoiceDataTable { get; }
        public FormItemTable FormItemTable { get; }
        public FormShipmentAddressTable FormShipmentAddressTable { get; }
        public FormShipmentTrackingTable FormShipmentTrackingTable { get; }
        public ItemTable ItemTable { get; }
        public FormItemDealTable FormItemDealTable { get; }
        public FormItemDealVariantTable FormItemDealVariantTable { get; }
        public FormItemDealAdditionalServiceTable FormItemDealAdditionalServiceTable { get; }
        public PaymentMethodTable PaymentMethodTable { get; }

        /// <summary>
        /// Progress hook for FetchItems, invoked once per page. FetchItems always passes 1 and 4 as
        /// partNo and partCount and forwards the paging figures from the client.
        /// </summary>
        public delegate void OnFetchItems(int partNo, int partCount, int pageNumber, int pageSize, int totalCount);
        /// <summary>
        /// Per-page hook for both FetchPostBuyForms overloads. It receives the ids of forms that
        /// passed validation and were saved on that page, and its bool result is returned to the
        /// client's paging callback.
        /// </summary>
        public delegate bool OnFetchPostBuyForms(int pageNumber, int pageSize, int totalCount, List<string> orderIds);

        public AllegroConnector(Database database)
        {
            // The casts below run only after Database is set. A table name that resolves to a
            // different type throws InvalidCastException here, so no connector is ever built with
            // a mistyped table.
            Database = database;

            ShipmentTable = (ShipmentTable)Database.GetTable("shipment");
            FormTable = (FormTable)Database.GetTable("form");
            FormGdAddressTable = (FormGdAddressTable)Database.GetTable("form_gd_address");
            FormInvoiceDataTable = (FormInvoiceDataTable)Database.GetTable("form_invoice_data");
            FormItemTable = (FormItemTable)Database.GetTable("form_item");
            FormShipmentAddressTable = (FormShipmentAddressTable)Database.GetTable("form_shipment_address");
            FormShipmentTrackingTable = (FormShipmentTrackingTable)Database.GetTable("form_shipment_tracking");
            ItemTable = (ItemTable)Database.GetTable("item");
            FormItemDealTable = (FormItemDealTable)Database.GetTable("form_item_deal");
            FormItemDealVariantTable = (FormItemDealVariantTable)Database.GetTable("form_item_deal_variant");
            FormItemDealAdditionalServiceTable = (FormItemDealAdditionalServiceTable)Database.GetTable("form_item_deal_additional_service");
            PaymentMethodTable = (PaymentMethodTable)Database.GetTable("payment_method");
        }

        /// <summary>
        /// Returns the client's login result string, or the exception message if anything throws,
        /// so callers can show it directly and never see an exception. Passes true to Login, unlike
        /// the fetch methods, which pass false.
        /// </summary>
        public string CheckAccount(Account account)
        {
            IAllegroClient client = CreateClient(account);

            try
            {
                string result = client.Login(true);

                // Fills in the account's login only after a successful check, and only if it was
                // empty, so a login the user already set is never overwritten.
                if (result == "OK" && string.IsNullOrEmpty(account.Login))
                {
                    account.Login = client.GetUserLogin();
                    account.Update(false);
                }

                return result;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Syncs the shipment methods the marketplace offers into the shipment table. A login
        /// result other than "OK" is thrown as an exception with that text.
        /// </summary>
        public void FetchShipments(Account account)
        {
            IAllegroClient client = CreateClient(account);

            string loginResult = client.Login(false);

            if (loginResult != "OK")
            {
                throw new Exception(loginResult);
            }

            client.GetShipmentData((ShipmentDataStruct[] shipments) => {
                foreach (ShipmentDataStruct shipment in shipments)
                {
                    Shipment allegroShipment = Create(shipment);

                    // A shipment id not yet stored may still match an older row by name. In that
                    // case the locally set Code, Unit and OwnName are copied onto the new record
                    // so they carry over to the new id. Update(true) then runs for every shipment,
                    // whether it was found by id, found by name or neither.
                    if (allegroShipment.Table.FindOneBy("id", allegroShipment.Id) == null)
                    {
                        var existing = allegroShipment.Table.FindOneBy("name", allegroShipment.Name);

                        if (existing != null)
                        {
                            allegroShipment.Code = ((Shipment)existing).Code;
                            allegroShipment.Unit = ((Shipment)existing).Unit;
                            allegroShipment.OwnName = ((Shipment)existing).OwnName;
                        }
                    }

                    allegroShipment.Update(true);
                }
            });
        }

        /// <summary>
        /// Stores every payment method returned by the client. itemIds is passed straight through,
        /// so null leaves it to the client to decide which methods to return.
        /// </summary>
        public void FetchPaymentMethods(Account account, long[] itemIds = null)
        {
            IAllegroClient client = CreateClient(account);

            string loginResult = client.Login(false);

            if (loginResult != "OK")
            {
                throw new Exception(loginResult);
            }

            client.GetPaymentMethods((PaymentMethodStruct[] methods) => {
                foreach (var method in methods)
                {
                    Create(method).Update(true);
                }
            }, itemIds);
        }

        /// <summary>
        /// Calls Reset on a new client without logging in first.
        /// </summary>
        public void Reset(Account account)
        {
            IAllegroClient client = CreateClient(account);
            client.Reset();
        }

        /// <summary>
        /// Saves each item on every page the client delivers and stamps it with the account's
        /// login, so items from several accounts can share the table. The caller's callback gets
        /// the progress after each page has been stored.
        /// </summary>
        public void FetchItems(Account account, OnFetchItems OnFetchItemsCallback)
        {
            IAllegroClient client = CreateClient(account);

            string loginResult = client.Login(false);

            if (loginResult != "OK")
            {
                throw new Exception(loginResult);
            }

            client.GetMySellItems((SellItemStruct[] items, int pageNumber, int pageSize, int totalCount) => {
                foreach (SellItemStruct sellItem in items)
                {
                    Item item = Create(sellItem);
                    item.AccountLogin = account.Login;
                    item.Update(true);
                }

                OnFetchItemsCallback.Invoke(1, 4, pageNumber, pageSize, totalCount);

                return true; // pobieraj dalej
            });
        }

        /// <summary>
        /// Loads the form ids from GetFilledPostBuyForms, fetches their data page by page and
        /// stores each form that passes validation. Any failure on a single form is logged, and the
        /// loop moves on to the next form, so one broken form does not stop the page.
        /// </summary>
        public void FetchPostBuyForms(Account account, OnFetchPostBuyForms OnFetchPostBuyFormsCallback)
        {
            IAllegroClient client = CreateClient(account);

            String loginResult = client.Login(false);

            if (loginResult != "OK")
            {
                throw new Exception(loginResult);
            }

            client.GetPostBuyFormsDataForSellers(client.GetFilledPostBuyForms(), (PostBuyFormDataStruct[] forms, int pageNumber, int pageSize, int totalCount) => {
                List<string> orderIds = new List<string>();

                foreach (PostBuyFormDataStruct form in forms)
                {
                    try
                    {
                        Form allegroForm = Create(form);

                        // Validate(false) decides whether a form is stored. A failing form is
                        // neither saved nor reported to the callback; its raw data is serialized
                        // to XML and logged instead, so the incomplete fields can be inspected.
                        if (allegroForm.Validate(false) == true)
                        {
                            orderIds.Add(allegroForm.Id);

                            allegroForm.AccountLogin = account.Login;
                            allegroForm.Update(true);

                            // The success log and the error log both use the runtime type name as
                            // their source.
                            Logger.Info(GetType().Name, "Pobrano/zaktualizowano zamówienie " + allegroForm.Id);
                        }
                        else
                        {
                            var stringWriter = new StringWriter();
                            XmlSerializer serializer = new XmlSerializer(typeof(PostBuyFormDataStruct));
                            serializer.Serialize(stringWriter, form);

                            Logger.Error(GetType().Name, "Niepełne dane zamówienia z Allegro " + allegroForm.Id + ": " + stringWriter.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(GetType().Name, ex);
                    }
                }

                // The list holds only forms saved on this page. For example, a page of 10 forms
                // where 2 fail validation reports 8 ids along with the client's page number, size
                // and total.
                return OnFetchPostBuyFormsCallback.Invoke(pageNumber, pageSize, totalCount, orderIds);
            });
        }

        /// <summary>
        /// Same per-form handling as the other overload, but for an explicit list of order ids
        /// instead of the client's filled-forms list. Saved forms are not logged individually here.
        /// </summary>
        public void FetchPostBuyForms(Account account, string[] orderIds, OnFetchPostBuyForms OnFetchPostBuyFormsCallback)
        {
            IAllegroClient client = CreateClient(account);

            String loginResult = client.Login(false);

            if (loginResult != "OK")
            {
                throw new Exception(loginResult);
            }

            client.GetPostBuyFormsDataForSellers(orderIds, (PostBuyFormDataStruct[] forms, int pageNumber, int pageSize, int totalCount) => {
                List<string> orderIdsResult = new List<string>();

                foreach (PostBuyFormDataStruct form in forms)
                {
                    try
                    {
                        Form allegroForm = Create(form);

                        if (allegroForm.Validate(false) == true)
                        {
                            orderIdsResult.Add(allegroForm.Id);

                            allegroForm.AccountLogin = account.Login;
                            allegroForm.Update(true);
                        }
                        else
                        {
                            var stringWriter = new StringWriter();
                            XmlSerializer serializer = new XmlSerializer(typeof(PostBuyFormDataStruct));
                            serializer.Serialize(stringWriter, form);

                            Logger.Error(GetType().Name, "Niepełne dane zamówienia z Allegro " + allegroForm.Id + ": " + stringWriter.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(GetType().Name, ex);
                    }
                }

                return OnFetchPostBuyFormsCallback.Invoke(pageNumber, pageSize, totalCount, orderIdsResult);
            });
        }

        /// <summary>
        /// Builds an unsaved Form tree from one post-purchase record. Every nested address,
        /// tracking entry and item gets FormId set to the form's id, so they stay linked when the
        /// caller saves the form. The dates are parsed from strings through Utils.StringToDateTime.
        /// </summary>
        public Form Create(PostBuyFormDataStruct allegroForm)
        {
            Form form = (Form)FormTable.Create();

            form.Id = allegroForm.postBuyFormId;
            form.BuyerId = allegroForm.postBuyFormBuyerId;
            form.Amount = allegroForm.postBuyFormAmount;
            form.PostageAmount = allegroForm.postBuyFormPostageAmount;
            form.InvoiceOption = allegroForm.postBuyFormInvoiceOption;
            form.MsgToSeller = allegroForm.postBuyFormMsgToSeller;
            form.PayType = allegroForm.postBuyFormPayType;
            form.PayId = allegroForm.postBuyFormPayId;
            form.PayStatus = allegroForm.postBuyFormPayStatus;
            form.DateInit = Utils.StringToDateTime(allegroForm.postBuyFormDateInit);
            form.DateRecv = Utils.StringToDateTime(allegroForm.postBuyFormDateRecv);
            form.DateCancel = Utils.StringToDateTime(allegroForm.postBuyFormDateCancel);
            form.ShipmentId = allegroForm.postBuyFormShipmentId;
            form.SurchargesList = allegroForm.postBuyFormSurchargesList;
            form.GdAdditionalInfo = allegroForm.postBuyFormGdAdditionalInfo;
            form.PaymentAmount = allegroForm.postBuyFormPaymentAmount;
            form.SentBySeller = allegroForm.postBuyFormSentBySeller;
            // Buyers whose login equals the fixed placeholder string get a synthetic login built
            // from their buyer id. For example, buyer id 123 becomes "!g_123", which keeps such
            // buyers distinct from one another.
            form.BuyerLogin = "niezarejestrowany".Equals(allegroForm.postBuyFormBuyerLogin) ? ("!g_" + allegroForm.postBuyFormBuyerId) : allegroForm.postBuyFormBuyerLogin;
            form.BuyerEmail = allegroForm.postBuyFormBuyerEmail;
            form.AdditionalServicesAmount = allegroForm.postBuyFormAdditionalServicesAmount;

            // Each optional sub-record is mapped only when present; otherwise the form's property
            // is set to null explicitly.
            if (allegroForm.postBuyFormInvoiceData != null)
            {
                form.InvoiceData = CreateInvoiceData(allegroForm.postBuyFormInvoiceData);
                form.InvoiceData.FormId = form.Id;
            }
            else
            {
                form.InvoiceData = null;
            }

            if (allegroForm.postBuyFormShipmentAddress != null)
            {
                form.ShipmentAddress = CreateShipmentAddress(allegroForm.postBuyFormShipmentAddress);
                form.ShipmentAddress.FormId = form.Id;
            }
            else
            {
                form.ShipmentAddress = null;
            }

            if (allegroForm.postBuyFormGdAddress != null)
            {
                form.GdAddress = CreateGdAddress(allegroForm.postBuyFormGdAddress);
                form.GdAddress.FormId = form.Id;
            }
            else
            {
                form.GdAddress = null;
            }

            // Tracking entries are appended to the form's existing ShipmentTracking collection.
            // When the record has none, the collection is cleared instead.
            if (allegroForm.postBuyFormShipmentTracking != null)
            {
                foreach (PostBuyFormShipmentTrackingStruct shipmentTracking in allegroForm.postBuyFormShipmentTracking)
                {
                    FormShipmentTracking formShipmentTracking = Create(shipmentTracking);
                    formShipmentTracking.FormId = form.Id;
                    form.ShipmentTracking.Add(formShipmentTracking);
                }
            }
            else
            {
                form.ShipmentTracking.Clear();
            }

            // postBuyFormItems is iterated without a null check, so a record with no item array
            // throws here. The fetch loops catch that exception and log it for the form.
            foreach (PostBuyFormItemStruct allegroItem in allegroForm.postBuyFormItems)
            {
                FormItem formItem = Create(allegroItem, form.Id);
                form.Items.Add(formItem);
            }

            // A payment status of "Anulowana" turns the form into "canceled", but only while
            // Status still holds "new", the value the freshly created row carries. Any other
            // status is left as it is.
            if (form.PayStatus == "Anulowana" && form.Status == "new")
            {
                form.Status = "canceled";
            }

            return form;
        }

        /// <summary>
        /// Maps a buyer address into a new row. The street is HTML-decoded, for example "A
        /// &amp;amp; B" becomes "A &amp; B", while every other field is copied unchanged.
        /// CreateInvoiceData and CreateShipmentAddress apply the same mapping to their own tables.
        /// </summary>
        public FormGdAddress CreateGdAddress(PostBuyFormAddressStruct allegroGdAddress)
        {
            FormGdAddress gdAddress = (FormGdAddress)FormGdAddressTable.Create();

            gdAddress.Country = allegroGdAddress.postBuyFormAdrCountry;
            gdAddress.Street = WebUtility.HtmlDecode(allegroGdAddress.postBuyFormAdrStreet);
            gdAddress.PostCode = allegroGdAddress.postBuyFormAdrPostcode;
            gdAddress.City = allegroGdAddress.postBuyFormAdrCity;
            gdAddress.FullName = allegroGdAddress.postBuyFormAdrFullName;
            gdAddress.Company = allegroGdAddress.postBuyFormAdrCompany;
            gdAddress.Phone = allegroGdAddress.postBuyFormAdrPhone;
            gdAddress.Nip = allegroGdAddress.postBuyFormAdrNip;
            gdAddress.CreatedDate = Utils.StringToDateTime(allegroGdAddress.postBuyFormCreatedDate);
            gdAddress.Type = allegroGdAddress.postBuyFormAdrType;

            return gdAddress;
        }

        public FormInvoiceData CreateInvoiceData(PostBuyFormAddressStruct allegroInvoiceData)
        {
            FormInvoiceData invoiceData = (FormInvoiceData)FormInvoiceDataTable.Create();

            invoiceData.Country = allegroInvoiceData.postBuyFormAdrCountry;
            invoiceData.Street = WebUtility.HtmlDecode(allegroInvoiceData.postBuyFormAdrStreet);
            invoiceData.PostCode = allegroInvoiceData.postBuyFormAdrPostcode;
            invoiceData.City = allegroInvoiceData.postBuyFormAdrCity;
            invoiceData.FullName = allegroInvoiceData.postBuyFormAdrFullName;
            invoiceData.Company = allegroInvoiceData.postBuyFormAdrCompany;
            invoiceData.Phone = allegroInvoiceData.postBuyFormAdrPhone;
            invoiceData.Nip = allegroInvoiceData.postBuyFormAdrNip;
            invoiceData.CreatedDate = Utils.StringToDateTime(allegroInvoiceData.postBuyFormCreatedDate);
            invoiceData.Type = allegroInvoiceData.postBuyFormAdrType;

            return invoiceData;
        }

        /// <summary>
        /// formId is passed in rather than read from the record, so the item is tied to the form
        /// being built. UpdateForm later collects these Id values as line-item ids when it sends a
        /// waybill.
        /// </summary>
        public FormItem Create(PostBuyFormItemStruct allegroItem, string formId)
        {
            FormItem item = (FormItem)FormItemTable.Create();

            item.Id = allegroItem.postBuyFormId;
            item.FormId = formId;
            item.Quantity = allegroItem.postBuyFormItQuantity;
            item.Amount = allegroItem.postBuyFormItAmount;
            item.ItemId = allegroItem.postBuyFormItId;
            item.ItemTitle = allegroItem.postBuyFormItTitle;
            item.ItemCountry = allegroItem.postBuyFormItCountry;
            item.ItemPrice = allegroItem.postBuyFormItPrice;

            return item;
        }

        /// <summary>
        /// Produces an unsaved shipment row. FetchShipments decides which local fields to keep
        /// before saving it.
        /// </summary>
        public Shipment Create(ShipmentDataStruct allegroShipment)
        {
            Shipment shipment = (Shipment)ShipmentTable.Create();

            shipment.Id = allegroShipment.shipmentId;
            shipment.Name = allegroShipment.shipmentName;
            shipment.Type = allegroShipment.shipmentType;

            return shipment;
        }

        public PaymentMethod Create(PaymentMethodStruct allegroPayment)
        {
            PaymentMethod payment = (PaymentMethod)PaymentMethodTable.Create();

            payment.Id = allegroPayment.paymentMethodId;
            payment.Name = allegroPayment.paymentMethodName;
            payment.Image = allegroPayment.paymentMethodImage;
            payment.Usage = allegroPayment.paymentMethodUsage;

            return payment;
        }

        /// <summary>
        /// The two timestamps are converted from Unix time. The price list is spread over four
        /// fields by priceType: 1 goes to buy-now, 2 to current, 3 to start and 4 to minimum. Other
        /// types are ignored, and a price type that repeats overwrites the earlier value, so the
        /// last one wins.
        /// </summary>
        public Item Create(SellItemStruct allegroItem)
        {
            Item item = (Item)ItemTable.Create();

            item.Id = allegroItem.itemId;
            item.Title = allegroItem.itemTitle;
            item.QuantityStart = allegroItem.itemStartQuantity;
            item.QuantitySold = allegroItem.itemSoldQuantity;
            item.QuantityType = allegroItem.itemQuantityType;
            item.TimeStart = Utils.UnixTimeToDateTime(allegroItem.itemStartTime);
            item.TimeEnd = Utils.UnixTimeToDateTime(allegroItem.itemEndTime);
            item.BiddersCounter = allegroItem.itemBiddersCounter;
            item.WatchersCounter = allegroItem.itemWatchersCounter;
            item.ViewsCounter = allegroItem.itemViewsCounter;
            item.CategoryId = allegroItem.itemCategoryId;
            item.Note = allegroItem.itemNote;
            item.ShopInfo = allegroItem.itemShopInfo;
            item.PayuInfo = allegroItem.itemPayuInfo;

            if (allegroItem.itemPrice != null)
            {
                foreach (ItemPriceStruct itemPrice in allegroItem.itemPrice)
                {
                    switch (itemPrice.priceType)
                    {
                        case 1:
                            item.PriceBuyNow = itemPrice.priceValue;
                            break;
                        case 2:
                            item.PriceCurrent = itemPrice.priceValue;
                            break;
                        case 3:
                            item.PriceStart = itemPrice.priceValue;
                            break;
                        case 4:
                            item.PriceMin = itemPrice.priceValue;
                            break;
                    }
                }
            }

            return item;
        }

        public FormShipmentAddress CreateShipmentAddress(PostBuyFormAddressStruct allegroShipmentAddress)
        {
            FormShipmentAddress shipmentAddress = (FormShipmentAddress)FormShipmentAddressTable.Create();

            shipmentAddress.Country = allegroShipmentAddress.postBuyFormAdrCountry;
            shipmentAddress.Street = WebUtility.HtmlDecode(allegroShipmentAddress.postBuyFormAdrStreet);
            shipmentAddress.PostCode = allegroShipmentAddress.postBuyFormAdrPostcode;
            shipmentAddress.City = allegroShipmentAddress.postBuyFormAdrCity;
            shipmentAddress.FullName = allegroShipmentAddress.postBuyFormAdrFullName;
            shipmentAddress.Company = allegroShipmentAddress.postBuyFormAdrCompany;
            shipmentAddress.Phone = allegroShipmentAddress.postBuyFormAdrPhone;
            shipmentAddress.Nip = allegroShipmentAddress.postBuyFormAdrNip;
            shipmentAddress.CreatedDate = Utils.StringToDateTime(allegroShipmentAddress.postBuyFormCreatedDate);
            shipmentAddress.Type = allegroShipmentAddress.postBuyFormAdrType;

            return shipmentAddress;
        }

        public FormShipmentTracking Create(PostBuyFormShipmentTrackingStruct allegroShipmentTracking)
        {
            FormShipmentTracking shipmentTracking = (FormShipmentTracking)FormShipmentTrackingTable.Create();

            shipmentTracking.OperatorId = allegroShipmentTracking.postBuyFormOperatorId;
            shipmentTracking.PackageId = allegroShipmentTracking.postBuyFormPackageId;
            shipmentTracking.PackageStatus = allegroShipmentTracking.postBuyFormPackageStatus;

            return shipmentTracking;
        }

        /// <summary>
        /// Logs in and sends a waybill for the given form's line items, returning the client's
        /// success flag. A failed login is thrown as an exception carrying the login result text.
        /// </summary>
        public static bool AddPackageInfoToPostBuyForm(Account account, Form form, string operatorId, string packageId, string[] lineItemsIds, string operatorName)
        {
            IAllegroClient client = CreateClient(account);

            string loginResult = client.Login(false);

            if (loginResult != "OK")
            {
                throw new Exception(loginResult);
            }

            return client.AddPackageInfoToPostBuyForm(form.Id, operatorId, packageId, lineItemsIds, operatorName);
        }

        /// <summary>
        /// Sends the form to the invoicing system as an order and records the outcome on the form.
        /// Success and failure both persist a status, and a failure is also rethrown to the caller.
        /// </summary>
        public static void ExportForm(InvoiceSystemConnector invoiceSystemConnector, Form form)
        {
            Order order = null;

            order = form.PrepareOrder(true);

            // An order with no items is not sent at all. The form is marked "incomplete" with an
            // explanation and the invoicing system is never opened.
            if (order.Items.Count == 0)
            {
                form.Message = "Zamówienie z Allegro.pl nie zawiera aukcji powiązanych z produktami w systemie księgowym.";
                form.Status = "incomplete";
                form.Update(false);

                return;
            }

            // The lock name passed to Open must be the same one passed to Close. Both the success
            // path and the catch path close it, so a failed AddOrder does not leave the lock held.
            string EXPORT_FORM_LOCK_NAME = "AllegroConnector.ExportForm";

            try
            {
                invoiceSystemConnector.Open(EXPORT_FORM_LOCK_NAME);
                invoiceSystemConnector.AddOrder(order);
                invoiceSystemConnector.Close(EXPORT_FORM_LOCK_NAME);
                form.ExportedAt = IxreVia.Utilities.Utils.Now();
                form.OrderCode = order.Code;
                form.OrderNumber = order.Number;
                form.InvoiceNumber = order.InvoiceNumber;
                form.Message = order.Canceled?"Zamówienie anulowane w systemie księgowym":"";
                // The status is derived from the returned order. A canceled order gives
                // "canceled"; otherwise an order written to a file gives "exported", and anything
                // else gives "invoicing". For example, Canceled false and InFile true gives
                // "exported".
                form.Status = order.Canceled?"canceled":order.InFile?"exported":"invoicing";
                form.Update(false);
            }
            catch (Exception ex)
            {
                form.Message = "Błąd podczas eksportu: " + ex.Message;
                form.Status = "incomplete";
                form.Update(false);
                invoiceSystemConnector.Close(EXPORT_FORM_LOCK_NAME);

                throw ex;
            }
        }

        /// <summary>
        /// Reads the form's order back from the invoicing system by OrderCode, asking for page 1
        /// with 25 results per page. It then moves the form through a fixed series of checks:
        /// missing, filed, canceled, waybill and invoice. The first check that decides the status
        /// returns early.
        /// </summary>
        public static void UpdateForm(InvoiceSystemConnector invoiceSystemConnector, Form form, bool preExport = false)
        {
            List<Order> orders = new List<Order>();
            string UPDATE_FORM_LOCK_NAME = "AllegroConnector.UpdateForm";

            try
            {
                invoiceSystemConnector.Open(UPDATE_FORM_LOCK_NAME);
                orders = invoiceSystemConnector.SearchForOrders(form.OrderCode, 1, 25);
                invoiceSystemConnector.Close(UPDATE_FORM_LOCK_NAME);
            }
            catch (Exception ex)
            {
                form.Message = "Błąd podczas aktualizacji: " + ex.Message;
                form.Update(false);
                invoiceSystemConnector.Close(UPDATE_FORM_LOCK_NAME);

                throw ex;
            }

            // No matching order means the export was lost. The form goes back to "incomplete"
            // unless preExport is set, which lets this be called before a first export without
            // flagging the form. It is also skipped when the form is already incomplete, which
            // avoids writing the row again.
            if (orders.Count == 0)
            {
                if (!preExport && form.Status != "incomplete")
                {
                    form.Status = "incomplete";
                    form.Message = "Brak zamówienia w systemie księgowym. Wyeksportuj je jeszcze raz.";
                    form.Update(false);
                }

                return;
            }

            // Any order that is already in a file marks the form "exported" and ends the update,
            // even if other checks would apply.
            foreach (Order order in orders)
            {
                if (order.InFile)
                {
                    form.Status = "exported";
                    form.Message = "Przygotowano plik do zaimportowania w systemie księgowym.";
                    form.Update(false);

                    return;
                }
            }

            // All later checks look only at the first order returned.
            Order firstOrder = orders[0];

            // The order number is copied only if the form has none yet, so a number set at export
            // time is kept.
            if (string.IsNullOrEmpty(form.OrderNumber))
            {
                form.OrderNumber = firstOrder.Number;
                form.Update(false);
            }

            if (firstOrder.Canceled)
            {
                form.Status = "canceled";
                form.Message = "Zamówienie anulowane w systemie księgowym";
                form.Update(false);

                return;
            }

            // The waybill is copied only when the form has none and the order has one. Once it is
            // set locally, later calls skip this block and keep the stored waybill.
            if (string.IsNullOrEmpty(form.WaybillNumber) && !string.IsNullOrEmpty(firstOrder.WaybillNumber))
            {
                // update lokalnej bazy danych o nr listu przewozowego
                form.WaybillNumber = firstOrder.WaybillNumber;
                form.WaybillOperator = firstOrder.WaybillOperator;
                form.Update(false);

                string operatorName = FormShipmentTracking.GetOperatorNameForId(form.WaybillOperator);

                Logger.Info("AllegroConnector", "Pobrano nr listu przewozowego dla zamówienia " + form.Id + ": " + operatorName + " " + form.WaybillNumber);
            }

            // A tracking row whose package id equals the form's waybill marks a waybill already
            // sent to the marketplace. Without that row, the waybill is sent when the owning
            // account has SendPackageInfo above 0. On success a tracking row is written so the
            // next call does not send it again. On failure only an error is logged, so the send is
            // retried on the next update.
            if (!string.IsNullOrEmpty(form.WaybillNumber))
            {
                //sprawdzenie czy nr listu przewozowego pobranego z systemu księgowego zostal przekazany na allegro
                FormShipmentTracking shipmentTracking = (FormShipmentTracking)form.Table.Database.GetTable("form_shipment_tracking").FindOneBy("form_id", form.Id, "package_id", form.WaybillNumber);

                if (shipmentTracking == null)
                {
                    Account account = (Account)form.Table.Database.GetTable("account").Find(form.AccountLogin);

                    // jak ma ustawiony warunek przekazania nr listu przewozowego do allegro to proba przekazania
                    if (account != null && account.SendPackageInfo > 0)
                    {
                        List<string> formItemsIds = new List<string>();

                        foreach (FormItem item in form.Table.Database.GetTable("form_item").FindBy("form_id", form.Id, ""))
                        {
                            formItemsIds.Add(item.Id);
                        }

                        string operatorName = FormShipmentTracking.GetOperatorNameForId(form.WaybillOperator);

                        if (AllegroConnector.AddPackageInfoToPostBuyForm(account, form, form.WaybillOperator, form.WaybillNumber, formItemsIds.ToArray(), operatorName))
                        {
                            Logger.Info("AllegroConnector", "Przekazano nr listu przewozowego do allegro");

                            FormShipmentTracking updateShipmentTracking = (FormShipmentTracking)form.Table.Database.GetTable("form_shipment_tracking").Create();

                            updateShipmentTracking.FormId = form.Id;
                            updateShipmentTracking.OperatorId = form.WaybillOperator;
                            updateShipmentTracking.PackageId = form.WaybillNumber;
                            updateShipmentTracking.PackageStatus = "";
                            updateShipmentTracking.Update(false);
                        }
                        else
                        {
                            Logger.Error("AllegroConnector", "Nie udalo sie przekazac nr listu przewozowego do allegro dla zamowienia " + form.Id + ": " + operatorName + " " + form.WaybillNumber);
                        }
                    }

                }
            }

            // The invoice step has two outcomes. With no invoice number yet, the form is set to
            // "invoicing" unless it is already there, in which case nothing changes. Once the
            // order has an invoice number, the form becomes "finished" with FinishedAt stamped,
            // unless it is already finished with a number.
            if (string.IsNullOrEmpty(firstOrder.InvoiceNumber))
            {
                if (form.Status != "invoicing")
                {
                    form.Status = "invoicing";
                    form.Message = "Wystaw fakturę lub paragon w systemie księgowym";
                    form.Update(false);

                    return;
                }
            }
            else if (string.IsNullOrEmpty(form.InvoiceNumber) || form.Status != "finished")
            {
                form.InvoiceNumber = firstOrder.InvoiceNumber;
                form.Status = "finished";
                form.FinishedAt = Utils.Now();
                form.Message = "";
                form.Update(false);
            }
        }

        /// <summary>
        /// Returns the file path of the first order for the form that is in a file and has a
        /// non-empty path, or null when there is none. The lock is closed on every exit, including
        /// before the early return and before an exception is rethrown.
        /// </summary>
        public static string FileForm(InvoiceSystemConnector invoiceSystemConnector, Form form)
        {
            string FILE_FORM_LOCK_NAME = "MainFormFormTabPage.FormListViewFileMenuItem_Click";

            try
            {
                invoiceSystemConnector.Open(FILE_FORM_LOCK_NAME);

                List<Order> orders = invoiceSystemConnector.SearchForOrders(form.OrderCode, 1, 25);

                foreach (Order order in orders)
                {
                    if (order.InFile && !string.IsNullOrEmpty(order.Path))
                    {
                        invoiceSystemConnector.Close(FILE_FORM_LOCK_NAME);

                        return order.Path;
                    }
                }

                invoiceSystemConnector.Close(FILE_FORM_LOCK_NAME);

                return null;

            }
            catch (Exception ex)
            {
                invoiceSystemConnector.Close(FILE_FORM_LOCK_NAME);

                throw ex;
            }
        }

        //Wysyłanie aktualnego stanu magazynowego dla oferty na allegro
        public static bool UpdateOfferStock(Account account, Item item, List<Offer> toPublish, List<Offer> toUnpublish)
        {
            // Only the offer id, taken from the item id as a string, and the available stock are
            // set on the outgoing offer. The two lists are reference objects handed to the client,
            // so anything it adds to them is visible to the caller afterwards.
            IAllegroClient client = CreateClient(account);
            var offer = new Offer
            {
                id = item.Id + "",
                stock = new Offer.Stock
                {
                    available = item.Stock
                }
            };

            return client.UpdateOfferStock(offer, toPublish, toUnpublish);
        }

        //Publikowanie ofert
        public static void PublishOffers(Account account, List<Offer> toPublish)
        {
            // An empty list returns without creating a client. The same guard applies in
            // UnpublishOffers.
            if (toPublish.Count > 0)
            {
                IAllegroClient client = CreateClient(account);
                client.PublishOffers(toPublish);
            }
        }

        //Odpublikowanie ofert
        public static void UnpublishOffers(Account account, List<Offer> toUnpublish)
        {
            if (toUnpublish.Count > 0)
            {
                IAllegroClient client = CreateClient(account);
                client.UnpublishOffers(toUnpublish);
            }
        }

        /// <summary>
        /// Every call builds a new REST client for the account, so no login or session is shared
        /// between methods. This is why each fetch method logs in again itself.
        /// </summary>
        public static IAllegroClient CreateClient(Account account)
        {
            return new AllegroClientREST(account, new AllegroRESTSupplier());
        }
    }
}
