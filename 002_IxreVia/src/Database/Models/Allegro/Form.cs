/*
 * Maps an order form and its child records (items with their deals, invoice data, shipment
 * address, Gd address and shipment tracking) to database tables, and turns a form into a
 * billing-system Order. Form.LoadRelations pulls the children by form id. UpdateRelations replaces
 * them by deleting every child row for the form and then saving the in-memory copies, and
 * DeleteRelations removes them. PrepareOrder checks the account, payment method, item links and
 * shipment mapping; a failed check sets Status to incomplete and Message to the error, and any
 * exception inside its try block saves the form before it is rethrown. The three table classes map
 * columns to model fields and carry migration SQL that moves form_id to a TEXT key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using IxreVia.BillingSystem.Models;
using IxreVia.Utilities;

namespace IxreVia.Database.Models.Allegro
{
    /// <summary>
    /// A form row keyed by the string Id. Status starts at STATUS_NEW, and the child records in the
    /// lists and references below are filled here by LoadRelations.
    /// </summary>
    public class Form : Model
    {
        /// <summary>
        /// These strings are the values stored in Status. STATUS_COMPLETE has no entry in Statuses,
        /// so GetFormStatus displays it as the new status.
        /// </summary>
        public const string STATUS_NEW = "new";
        public const string STATUS_COMPLETE = "complete";
        public const string STATUS_INCOMPLETE = "incomplete";
        public const string STATUS_PACKED = "packed";
        public const string STATUS_EXPORTED = "exported";
        public const string STATUS_INVOICING = "invoicing";
        public const string STATUS_FINISHED = "finished";
        public const string STATUS_CANCELED = "canceled";
        /// <summary>
        /// Display data for each status key: a two-letter shortcut, a name, a description, and text
        /// and background colours for rows and for the filter. Every entry sets both colour pairs
        /// to the same values, and seven keys are present.
        /// </summary>
        public static Dictionary<string, FormStatus> Statuses = new Dictionary<string, FormStatus>
        {
            {
                STATUS_NEW,
                new FormStatus
                {
                    Shortcut = "NO",
                    Name = "Nowe",
                    Description = "Zamówienie, dla którego nie rozpoczęto jeszcze obsługi",
                    ForeColor = Color.White,
                    BackColor = Color.DeepSkyBlue,
                    FilterForeColor = Color.White,
                    FilterBackColor = Color.DeepSkyBlue
                }
            },
            {
                STATUS_PACKED,
                new FormStatus
                {
                    Shortcut = "PA",
                    Name = "Pakunek",
                    Description = "Trwa przygotowywanie zawartości paczki do wysyłki",
                    ForeColor = Color.Black,
                    BackColor = Color.GreenYellow,
                    FilterForeColor = Color.Black,
                    FilterBackColor = Color.GreenYellow
                }
            },
            {
                STATUS_INCOMPLETE,
                new FormStatus
                {
                    Shortcut = "NK",
                    Name = "Niekompletne",
                    Description =
                        "Brakuje powiązań między przedmiotami na zamówieniu a produktami w systemie księgowym, sposobem dostawy a produktem w systemie księgowym lub mapowania formy płatności",
                    ForeColor = Color.White,
                    BackColor = Color.DeepPink,
                    FilterForeColor = Color.White,
                    FilterBackColor = Color.DeepPink
                }
            },
            {
                STATUS_EXPORTED,
                new FormStatus
                {
                    Shortcut = "PK",
                    Name = "Plik",
                    Description =
                        "Utworzono plik wymiany z zamówieniem w celu jego zaimportowania w systemie księgowym",
                    ForeColor = Color.Black,
                    BackColor = Color.Turquoise,
                    FilterForeColor = Color.Black,
                    FilterBackColor = Color.Turquoise
                }
            },
            {
                STATUS_INVOICING,
                new FormStatus
                {
                    Shortcut = "KS",
                    Name = "Księgowanie",
                    Description = "Zamówienie znajduje się w systemie księgowym i czeka na wystawienie rachunku",
                    ForeColor = Color.Black,
                    BackColor = Color.LightGreen,
                    FilterForeColor = Color.Black,
                    FilterBackColor = Color.LightGreen
                }
            },
            {
                STATUS_FINISHED,
                new FormStatus
                {
                    Shortcut = "ZA",
                    Name = "Zakończone",
                    Description =
                        "Zakończono obsługę zamówienia (przygotowano paczkę, wystawiono rachunki)",
                    ForeColor = Color.White,
                    BackColor = Color.Green,
                    FilterForeColor = Color.White,
                    FilterBackColor = Color.Green
                }
            },
            {
                STATUS_CANCELED,
                new FormStatus
                {
                    Shortcut = "AN",
                    Name = "Anulowane",
                    Description =
                        "Zamówienie zostało anulowane przez kupującego lub ręcznie w tym programie",
                    ForeColor = Color.White,
                    BackColor = Color.DarkGray,
                    FilterForeColor = Color.White,
                    FilterBackColor = Color.DarkGray
                }
            }
        };

        public string Id;

        public string BuyerId;

        /// <summary>
        /// Gross total of the form. PrepareOrder formats it as WorthGross, and formats it minus
        /// PostageAmount as WorthGrossWithoutShipment.
        /// </summary>
        public float Amount;

        /// <summary>
        /// Postage charged. A value above zero makes PrepareOrder add a postage line at this price
        /// when postage export is on.
        /// </summary>
        public float PostageAmount;

        /// <summary>
        /// Any value above zero makes PrepareOrder require InvoiceData and build a separate buyer
        /// from it.
        /// </summary>
        public long InvoiceOption;

        public string MsgToSeller;

        public FormInvoiceData InvoiceData;

        public FormShipmentAddress ShipmentAddress;

        public FormGdAddress GdAddress;

        /// <summary>
        /// Key into the payment_method table. When no row matches, PrepareOrder creates one with
        /// this value as both id and name.
        /// </summary>
        public string PayType;

        public string PayId;

        public string PayStatus;

        /// <summary>
        /// PrepareOrder treats a DateInit or DateRecv equal to Utils.UTCStartDate as unset and
        /// replaces it with the current time.
        /// </summary>
        public DateTime DateInit;

        public DateTime DateRecv;

        public DateTime DateCancel;

        /// <summary>
        /// Key into the shipment table, used for the shipment method description and for the
        /// postage line.
        /// </summary>
        public string ShipmentId;

        public long[] SurchargesList;

        public string GdAdditionalInfo;

        public float PaymentAmount;

        public long SentBySeller;

        public string BuyerLogin;

        public string BuyerEmail;

        public float AdditionalServicesAmount;

        /// <summary>
        /// Key into the account table. PrepareOrder stops with an incomplete status when it matches
        /// no account.
        /// </summary>
        public string AccountLogin;

        public string Notice;

        /// <summary>
        /// Stored status key. Values that are not in Statuses are displayed as the new status.
        /// </summary>
        public string Status = STATUS_NEW;

        /// <summary>
        /// Holds the text of the last check that PrepareOrder failed. It is assigned in the same
        /// expression that builds the exception.
        /// </summary>
        public string Message;

        public string OrderCode;

        public string OrderNumber;

        public string InvoiceNumber;

        public string WaybillNumber;

        public string WaybillOperator;
        public DateTime ExportedAt;
        public DateTime FinishedAt;

        /// <summary>
        /// Filled by LoadRelations and written back as a full replacement by UpdateRelations, so
        /// the list must hold every item the form should keep.
        /// </summary>
        public List<FormItem> Items = new List<FormItem>();

        /// <summary>
        /// Handled the same way as Items: loaded by form_id and replaced as a whole on update.
        /// </summary>
        public List<FormShipmentTracking> ShipmentTracking = new List<FormShipmentTracking>();

        public Form(Table table)
            : base(table)
        {
        }

        /// <summary>
        /// Passes a fixed list of column names to the base overload. The list matches the
        /// snake_case forms of Status, Notice, Message, OrderCode, OrderNumber, InvoiceNumber,
        /// WaybillNumber, WaybillOperator, ExportedAt and FinishedAt. How these columns are treated
        /// together with preserveColumns is decided by that overload.
        /// </summary>
        public override void Override(Model model, bool preserveColumns = false)
        {
            Override(model, preserveColumns, "status,notice,message,order_code,order_number,invoice_number,waybill_number,waybill_operator,exported_at,finished_at");
        }

        /// <summary>
        /// Clears both lists before refilling them, so repeated calls don't duplicate rows. Items
        /// and tracking are found by form_id. Invoice data and both addresses are fetched with
        /// Find(Id) because form_id is the primary key of those tables.
        /// </summary>
        public override void LoadRelations()
        {
            base.LoadRelations();
            var database = Table.Database;
            Items.Clear();
            foreach (var item in database.GetTable("form_item").FindBy("form_id", Id))
            {
                Items.Add((FormItem) item);
            }

            // Each one-to-one record is assigned whatever Find returns for the form id. A missing
            // row leaves the reference null, which UpdateRelations later treats as a request to
            // delete that row.
            InvoiceData = (FormInvoiceData) database.GetTable("form_invoice_data").Find(Id);
            ShipmentAddress = (FormShipmentAddress) database.GetTable("form_shipment_address").Find(Id);
            GdAddress = (FormGdAddress) database.GetTable("form_gd_address").Find(Id);
            ShipmentTracking.Clear();
            foreach (var item in database.GetTable("form_shipment_tracking").FindBy("form_id", Id))
            {
                ShipmentTracking.Add((FormShipmentTracking) item);
            }
        }

        /// <summary>
        /// Writes the children back with replace-all semantics. Every form_item row with this
        /// form_id is deleted before each item in Items is saved, so an item removed from the list
        /// disappears from the database.
        /// </summary>
        public override void UpdateRelations()
        {
            base.UpdateRelations();
            // Deleting first is what makes the loop below a replacement; without it, rows for
            // items dropped from the list would remain.
            Table.Database.GetTable("form_item").Delete(new Dictionary<string, object> {{"form_id", Id}});
            foreach (var item in Items)
            {
                item.Update(false);
            }

            // A null reference deletes the stored row, so clearing InvoiceData and then updating
            // the form removes its invoice data. The two address blocks below work the same way.
            if (InvoiceData != null)
            {
                InvoiceData.Update(false);
            }
            else
            {
                Table.Database.GetTable("form_invoice_data").Delete(new Dictionary<string, object> {{"form_id", Id}});
            }

            if (ShipmentAddress != null)
            {
                ShipmentAddress.Update(false);
            }
            else
            {
                Table.Database.GetTable("form_shipment_address").Delete(new Dictionary<string, object> {{"form_id", Id}});
            }

            if (GdAddress != null)
            {
                GdAddress.Update(false);
            }
            else
            {
                Table.Database.GetTable("form_gd_address").Delete(new Dictionary<string, object> {{"form_id", Id}});
            }

            // Tracking rows go through the same delete-then-save replacement as items.
            Table.Database.GetTable("form_shipment_tracking").Delete(new Dictionary<string, object> {{"form_id", Id}});
            foreach (FormShipmentTracking item in ShipmentTracking)
            {
                item.Update(false);
            }
        }

        /// <summary>
        /// Removes the rows of all five child tables that carry this form_id. The Form object's own
        /// fields are left unchanged.
        /// </summary>
        public override void DeleteRelations()
        {
            base.DeleteRelations();
            Table.Database.GetTable("form_item").Delete(new Dictionary<string, object> {{"form_id", Id}});
            Table.Database.GetTable("form_invoice_data").Delete(new Dictionary<string, object> {{"form_id", Id}});
            Table.Database.GetTable("form_shipment_address").Delete(new Dictionary<string, object> {{"form_id", Id}});
            Table.Database.GetTable("form_gd_address").Delete(new Dictionary<string, object> {{"form_id", Id}});
            Table.Database.GetTable("form_shipment_tracking").Delete(new Dictionary<string, object> {{"form_id", Id}});
        }

        /// <summary>
        /// Falls back to the new status entry for any key missing from Statuses, for example
        /// "complete". A null Status makes Dictionary.ContainsKey throw ArgumentNullException.
        /// </summary>
        public FormStatus GetFormStatus()
        {
            if (!Statuses.ContainsKey(Status))
            {
                return Statuses[STATUS_NEW];
            }

            return Statuses[Status];
        }

        /// <summary>
        /// Builds an Order from this form and its children, reloading relations first. Each failed
        /// check sets Status to incomplete, stores its text in Message and throws. The catch saves
        /// the form with Update(false) and rethrows, so the caller still gets the exception while
        /// the status change is kept. Pass exportPostage = false to leave out the postage line.
        /// </summary>
        public Order PrepareOrder(bool exportPostage = true)
        {
            // Sprawdzamy, czy zamówienie jest ustawione jako zakończone lub anulowane - jeżeli tak, nie eksportujemy tego zamówienia
            if (Status == STATUS_FINISHED || Status == STATUS_CANCELED)
            {
                // This check sits before the try block, so a finished or canceled form is not
                // saved here and keeps its status.
                throw new Exception("Zamówienie jest oznaczone jako zakończone lub anulowane i nie będzie eksportowane. Zmień status zamówienia na \"Pakunek\" z menu kontekstowego, aby przywrócić jego przetwarzanie.");
            }

            try
            {
                // The account supplies the order code prefix, the contractor source, and the
                // ForceInvoice and AddFreeShipment switches used further down.
                var account = (Account) Table.Database.GetTable("account").Find(AccountLogin);
                if (account == null)
                {
                    Status = STATUS_INCOMPLETE;
                    throw new Exception(Message = "Nie znaleziono konta allegro \"" + AccountLogin + "\" dla zamówienia " + Id + ". Skonfiguruj je w zakładce \"Konta Allegro.pl\".");
                }

                // Runs after the account check, so the items, addresses and invoice data below
                // reflect the database and replace any unsaved in-memory children.
                LoadRelations();
                var order = new Order();
                // Ids longer than 20 characters are shortened to their first 9 characters followed
                // by BuyerId. For example, prefix "P", a 24-character Id starting "123456789" and
                // BuyerId "42" give "P12345678942". Shorter Ids are used whole, and CodeFull
                // always keeps the full Id.
                if (Id.Length > 20)
                {
                    order.Code = account.Prefix + Id.Substring(0, 9) + BuyerId;
                }
                else
                {
                    order.Code = account.Prefix + Id;
                }

                order.CodeFull = Id;
                // A date equal to Utils.UTCStartDate counts as unset and becomes Utils.Now().
                // IssuedAt and PaymentAt both come from DateRecv, and SoldAt comes from DateInit.
                order.IssuedAt = DateRecv == Utils.UTCStartDate ? Utils.Now() : DateRecv;
                order.SoldAt = DateInit == Utils.UTCStartDate ? Utils.Now() : DateInit;
                order.PaymentAt = DateRecv == Utils.UTCStartDate ? Utils.Now() : DateRecv;
                // The Gd address fills the collection point name from FullName and the id from
                // Company, each only when non-empty.
                if (GdAddress != null && !string.IsNullOrEmpty(GdAddress.FullName))
                {
                    order.CollectionPoint = GdAddress.FullName;
                }

                if (GdAddress != null && !string.IsNullOrEmpty(GdAddress.Company))
                {
                    order.CollectionPointId = GdAddress.Company;
                }

                // A missing shipment is allowed at this point; only the postage step further down
                // requires one.
                var shipment = (Shipment) Table.Database.GetTable("shipment").Find(ShipmentId);
                if (shipment != null)
                {
                    order.ShipmentMethod = shipment.Name;
                    order.ShipmentMethodCode = shipment.Id.ToString();
                }

                // An unknown PayType is registered as a new payment_method row with id and name
                // set to PayType. The row is saved and read back, so it appears for mapping, but
                // the Code check below still has to pass.
                var paymentMethod = (PaymentMethod) Table.Database.GetTable("payment_method").Find(PayType);
                if (paymentMethod == null)
                {
                    Table.Database.GetTable("payment_method").Create(new Dictionary<string, object>
                    {
                        {"id", PayType},
                        {"name", PayType}
                    }).Update(false);
                    paymentMethod = (PaymentMethod) Table.Database.GetTable("payment_method").Find(PayType);
                }

                // Reached only if the newly created row cannot be read back.
                if (paymentMethod == null)
                {
                    Status = STATUS_INCOMPLETE;
                    throw new Exception(Message = "Brak formy płatności \"" + PayType + "\".");
                }

                // Without a Code, the method is not linked to a billing-system payment form, and
                // the order stops as incomplete.
                if (string.IsNullOrEmpty(paymentMethod.Code))
                {
                    Status = STATUS_INCOMPLETE;
                    throw new Exception(Message = "Forma płatności \"" + paymentMethod.Name + "\" nie została powiązana z formą płatności w systemie księgowym. Powiąż ją w zakładce \"Formy płatności\".");
                }

                // A Usage of exactly 1 marks the order as prepaid; any other value does not.
                order.Prepaid = paymentMethod.Usage == 1;
                order.PaymentMethod = new IxreVia.BillingSystem.Models.PaymentMethod {Code = paymentMethod.Code};
                // A receiver exists only when there is a shipment address. Its code is "AW" plus
                // the same Id shortening used for order.Code, and it is tagged with the buyer
                // login and email, with the account login as its source.
                Contractor receiver = null;
                if (ShipmentAddress != null)
                {
                    receiver = ShipmentAddress.PrepareContractor();
                    receiver.Description = "Login Allegro.pl: " + BuyerLogin;
                    receiver.Email = BuyerEmail;
                    if (Id.Length > 20)
                    {
                        receiver.Code = "AW" + Id.Substring(0, 9) + BuyerId;
                    }
                    else
                    {
                        receiver.Code = "AW" + Id;
                    }

                    receiver.BuyerLogin = BuyerLogin;
                    receiver.Source = account.Login;
                    order.Receiver = receiver;
                }

                // An InvoiceOption above zero demands invoice data and builds a separate buyer
                // with an "AF" code. Otherwise, a ForceInvoice above zero reuses the receiver as
                // buyer, which is null when there is no shipment address. When neither applies,
                // the order has no buyer.
                if (InvoiceOption > 0)
                {
                    if (InvoiceData == null)
                    {
                        Status = STATUS_INCOMPLETE;
                        throw new Exception(Message = "Zamówienie " + Id + " wymaga faktury, ale nie ma danych do faktury. Pobierz zamówienie ponownie.");
                    }

                    order.Buyer = InvoiceData.PrepareContractor();
                    order.Buyer.Description = "Login Allegro.pl: " + BuyerLogin;
                    order.Buyer.Email = BuyerEmail;
                    if (Id.Length > 20)
                    {
                        order.Buyer.Code = "AF" + Id.Substring(0, 9) + BuyerId;
                    }
                    else
                    {
                        order.Buyer.Code = "AF" + Id;
                    }

                    order.Buyer.BuyerLogin = BuyerLogin;
                    order.Buyer.Source = account.Login;
                    // A buyer without a phone number takes the receiver's number, when there is a
                    // receiver.
                    if (string.IsNullOrEmpty(order.Buyer.PhoneNumber) && order.Receiver != null && !string.IsNullOrEmpty(order.Receiver.PhoneNumber))
                    {
                        order.Buyer.PhoneNumber = order.Receiver.PhoneNumber;
                    }
                }
                else
                {
                    if (account.ForceInvoice > 0)
                    {
                        // This assigns the same Contractor instance, so later changes to the buyer
                        // also change the receiver.
                        order.Buyer = receiver;
                    }
                    else
                    {
                        order.Buyer = null;
                    }
                }

                // Each form item must match a downloaded item row that has at least one linked
                // product. The first form item that doesn't stops the whole order as incomplete,
                // and no partial item list is returned.
                foreach (var formItem in Items)
                {
                    var item = (Item) Table.Database.GetTable("item").Find(formItem.ItemId);
                    if (item == null)
                    {
                        Status = STATUS_INCOMPLETE;
                        throw new Exception(Message = "Na zamówieniu występuje aukcja " + formItem.ItemTitle + " (" + formItem.ItemId + "), która nie została pobrana do programu i powiązana z produktem w systemie księgowym. Pobierz aukcje w zakładce \"Aukcje\" i powiąż z produktem w systemie księgowym.");
                    }

                    // Loads the item's linked products. formItem.LoadRelations then loads the
                    // deals for this form and item pair.
                    item.LoadRelations();
                    if (item.Products.Count == 0)
                    {
                        Status = STATUS_INCOMPLETE;
                        throw new Exception(Message = "Aukcja " + item.Title + " (" + item.Id + ") nie została powiązana z żadnym produktem w systemie księgowym. Powiąż aukcję z produktem w systemie księgowym w zakładce \"Aukcje\".");
                    }
                    formItem.LoadRelations();
                    // With deals, one order line is added for each pair of deal and linked
                    // product. Quantity is the deal quantity times the product quantity. A product
                    // price of zero or less is replaced by the deal's final price divided by the
                    // product quantity and rounded to 2 places, for example 30 / 3 = 10.00.
                    if (formItem.Deals != null && formItem.Deals.Count > 0)
                    {
                        foreach (var deal in formItem.Deals)
                        {
                            foreach (var itemProduct in item.Products)
                            {
                                order.Items.Add(new OrderItem
                                {
                                    Name = formItem.ItemTitle,
                                    Quantity = deal.Quantity * itemProduct.Quantity,
                                    Price = itemProduct.Price > 0 ? itemProduct.Price :  (float) Math.Round(deal.FinalPrice / itemProduct.Quantity, 2),
                                    Product = new Product {Code = itemProduct.ProductCode},
                                    ItemId = itemProduct.ItemId.ToString()
                                });
                            }
                        }
                    }
                    else
                    {
                        // Without deals, the form item's own quantity and price are used the same
                        // way, with ItemPrice when it is above zero and Amount otherwise. For
                        // example, Quantity 3, product quantity 2, Amount 25 and ItemPrice 0 give
                        // quantity 6 at 12.5.
                        foreach (var itemProduct in item.Products)
                        {
                            order.Items.Add(new OrderItem
                            {
                                Name = formItem.ItemTitle,
                                Quantity = formItem.Quantity * itemProduct.Quantity,
                                Price = itemProduct.Price > 0 ? itemProduct.Price : (float) Math.Round((formItem.ItemPrice > 0 ? formItem.ItemPrice : formItem.Amount) / itemProduct.Quantity, 2),
                                Product = new Product {Code = itemProduct.ProductCode},
                                ItemId = itemProduct.ItemId.ToString()
                            });
                        }
                    }
                }

                if (exportPostage)
                {

                    // A postage line is added when postage is charged or when the account's
                    // AddFreeShipment is above zero; in the second case, with PostageAmount 0, the
                    // line is priced at 0. Either way the shipment must exist and have a product
                    // Code, or the order is incomplete. The line is named after the shipment's
                    // OwnName.
                    if (PostageAmount > 0 || account.AddFreeShipment > 0)
                    {
                        var postageShipment = (Shipment) Table.Database.GetTable("shipment").Find(ShipmentId);
                        if (postageShipment == null)
                        {
                            Status = STATUS_INCOMPLETE;
                            throw new Exception(Message = "Sposób dostawy ID=" + ShipmentId + " nie został znaleziony. Pobierz listę sposobów dostawy w zakładce \"Sposoby dostawy\", a następnie powiąż je z produktami w systemie księgowym.");
                        }

                        if (string.IsNullOrEmpty(postageShipment.Code))
                        {
                            Status = STATUS_INCOMPLETE;
                            throw new Exception(Message = "Sposób dostawy \"" + postageShipment.Name + "\" nie został powiązany z produktem w systemie księgowym. Powiąż go w zakładce \"Sposoby dostawy\".");
                        }

                        order.Items.Add(new OrderItem
                        {
                            Name = postageShipment.OwnName,
                            Quantity = 1,
                            Price = PostageAmount,
                            Product = new Product {Code = postageShipment.Code}
                        });
                    }

                }

                // The shipment description prefers a non-empty OwnName over Name, and is "(brak)"
                // when no shipment was found.
                order.BuyerLogin = BuyerLogin;
                order.PaymentMethodDesc = paymentMethod.Name;
                order.BuyerMessage = MsgToSeller;
                if (shipment != null)
                {
                    order.ShipmentMethodDesc = string.IsNullOrEmpty(shipment.OwnName) ? shipment.Name : shipment.OwnName;
                }
                else
                {
                    order.ShipmentMethodDesc = "(brak)";
                }

                order.AccountLogin = AccountLogin;
                // ToString("F2") gives two decimals using the current culture's separator. For
                // example, Amount 125.5 and PostageAmount 15.5 give "125.50" and "110.00", or the
                // same with a comma.
                order.WorthGross = Amount.ToString("F2");
                order.WorthGrossWithoutShipment = (Amount - PostageAmount).ToString("F2");
                // The pickup point name wins over the shipment address. The shipment address is
                // used when there is no pickup point name; with neither, there is no description.
                if (GdAddress != null && !string.IsNullOrEmpty(GdAddress.FullName))
                {
                    order.DeliveryAddressDesc = GdAddress.FullName;
                }
                else if (ShipmentAddress != null)
                {
                    // For example, FullName F, PostCode 00-001, City C and Street S give "F,
                    // 00-001 C, S".
                    order.DeliveryAddressDesc = ShipmentAddress.FullName + ", " + ShipmentAddress.PostCode + " " + ShipmentAddress.City + ", " + ShipmentAddress.Street;
                }

                // Exactly one of three document types ends up set. No invoice data, or neither
                // FullName nor Company, gives "Paragon". A name or company with a Nip gives
                // "Faktura", and a name or company without a Nip gives "Faktura (os. fiz.)". The
                // choice is independent of InvoiceOption.
                if (InvoiceData == null || (string.IsNullOrEmpty(InvoiceData.FullName) && string.IsNullOrEmpty(InvoiceData.Company)))
                {
                    order.DocumentType = "Paragon";
                }

                if (InvoiceData != null)
                {
                    if (!(string.IsNullOrEmpty(InvoiceData.FullName) && string.IsNullOrEmpty(InvoiceData.Company)) && !string.IsNullOrEmpty(InvoiceData.Nip))
                    {
                        order.DocumentType = "Faktura";
                    }
                }

                if (InvoiceData != null)
                {
                    if (!(string.IsNullOrEmpty(InvoiceData.FullName) && string.IsNullOrEmpty(InvoiceData.Company)) && string.IsNullOrEmpty(InvoiceData.Nip))
                    {
                        order.DocumentType = "Faktura (os. fiz.)";
                    }
                }

                return order;
            }
            catch (Exception exception)
            {
                // Saves the Status and Message set by a failed check before the exception leaves.
                // An exception from any other step in the try block also triggers this save.
                Update(false);
                throw exception;
            }
        }

        public bool Validate(bool loadRelations = false)
        {
            return true;
        }

        /// <summary>
        /// Reloads the children, changes Id, points each child's FormId at the new Id, and then
        /// saves through Update(false).
        /// </summary>
        public void MakeCopy()
        {
            LoadRelations();
            // Id is a string, so += 1 appends the character "1"; for example, "123" becomes
            // "1231".
            Id += 1;
            foreach (var item in Items)
            {
                item.FormId = Id;
            }

            if (InvoiceData != null)
            {
                InvoiceData.FormId = Id;
            }

            if (ShipmentAddress != null)
            {
                ShipmentAddress.FormId = Id;
            }

            if (GdAddress != null)
            {
                GdAddress.FormId = Id;
            }
            foreach (var item in ShipmentTracking)
            {
                item.FormId = Id;
            }

            Update(false);
        }
    }

    /// <summary>
    /// Display data for one status. Colours not set in an initializer default to the system control
    /// text colour on a transparent background.
    /// </summary>
    public class FormStatus
    {
        public string Shortcut;
        public string Name;
        public string Description;
        public Color ForeColor = SystemColors.ControlText;
        public Color BackColor = Color.Transparent;
        public Color FilterForeColor = SystemColors.ControlText;
        public Color FilterBackColor = Color.Transparent;
    }

    /// <summary>
    /// Gd address record for one form, keyed by FormId. PrepareOrder reads its FullName as the
    /// collection point name and delivery description, and its Company as the collection point id.
    /// </summary>
    public class FormGdAddress : Model
    {
        public string FormId;

        public string Country;

        public string Street;

        public string PostCode;

        public string City;

        public string FullName;

        public string Company;

        public string Phone;

        public string Nip;

        public DateTime CreatedDate;

        public long Type;

        public FormGdAddress(Table table)
            : base(table)
        {
        }
    }

    /// <summary>
    /// Maps the form_shipment_address columns to fields of the model type by name through
    /// Type.GetField. form_id is the primary key, which is what lets Form.LoadRelations fetch the
    /// row with Find and the form id. CreatedAt and UpdatedAt are not declared in the address
    /// classes shown here and are looked up by name like the rest.
    /// </summary>
    public class FormShipmentAddressTable : Table
    {
        public FormShipmentAddressTable(Database database)
            : base(database, "form_shipment_address", typeof(FormShipmentAddress))
        {
            Columns = new List<Column>
            {
                new ColumnText {ColumnName = "form_id", FieldInfo = ModelType.GetField("FormId"), PrimaryKey = true},
                new ColumnText {ColumnName = "country", FieldInfo = ModelType.GetField("Country")},
                new ColumnText {ColumnName = "street", FieldInfo = ModelType.GetField("Street")},
                new ColumnText {ColumnName = "post_code", FieldInfo = ModelType.GetField("PostCode")},
                new ColumnText {ColumnName = "city", FieldInfo = ModelType.GetField("City")},
                new ColumnText {ColumnName = "full_name", FieldInfo = ModelType.GetField("FullName")},
                new ColumnText {ColumnName = "company", FieldInfo = ModelType.GetField("Company")},
                new ColumnText {ColumnName = "phone", FieldInfo = ModelType.GetField("Phone")},
                new ColumnText {ColumnName = "nip", FieldInfo = ModelType.GetField("Nip")},
                new ColumnDateTime {ColumnName = "created_date", FieldInfo = ModelType.GetField("CreatedDate")},
                new ColumnInteger {ColumnName = "type", FieldInfo = ModelType.GetField("Type")},
                new ColumnDateTime {ColumnName = "created_at", FieldInfo = ModelType.GetField("CreatedAt")},
                new ColumnDateTime {ColumnName = "updated_at", FieldInfo = ModelType.GetField("UpdatedAt")}
            };
            // Five steps: create the earlier layout with integer form_id and country if it is
            // missing; create a _new table with TEXT form_id and country; copy every row across;
            // rename the current table to _old; and rename the new table into its place. The
            // result matches the ColumnText mapping of form_id above, and the previous table is
            // kept under the _old name.
            Migrations = new[]
            {
                "CREATE TABLE IF NOT EXISTS form_shipment_address (form_id INTEGER PRIMARY KEY, country INTEGER, street TEXT, post_code TEXT, city TEXT, full_name TEXT, company TEXT, phone TEXT, nip TEXT, created_date INTEGER, type INTEGER, created_at INTEGER, updated_at INTEGER)",
                "CREATE TABLE IF NOT EXISTS form_shipment_address_new (form_id TEXT PRIMARY KEY, country TEXT, street TEXT, post_code TEXT, city TEXT, full_name TEXT, company TEXT, phone TEXT, nip TEXT, created_date INTEGER, type INTEGER, created_at INTEGER, updated_at INTEGER)",
                "INSERT INTO form_shipment_address_new (form_id, country, street, post_code, city, full_name, company, phone, nip, created_date, type, created_at, updated_at) SELECT form_id, country, street, post_code, city, full_name, company, phone, nip, created_date, type, created_at, updated_at FROM form_shipment_address",
                "ALTER TABLE form_shipment_address RENAME TO form_shipment_address_old",
                "ALTER TABLE form_shipment_address_new RENAME TO form_shipment_address",
            };
        }
    }

    /// <summary>
    /// Same column map and key as the shipment address table, for the form_invoice_data table read
    /// by Form.LoadRelations.
    /// </summary>
    public class FormInvoiceDataTable : Table
    {
        public FormInvoiceDataTable(Database database)
            : base(database, "form_invoice_data", typeof(FormInvoiceData))
        {
            Columns = new List<Column>
            {
                new ColumnText {ColumnName = "form_id", FieldInfo = ModelType.GetField("FormId"), PrimaryKey = true},
                new ColumnText {ColumnName = "country", FieldInfo = ModelType.GetField("Country")},
                new ColumnText {ColumnName = "street", FieldInfo = ModelType.GetField("Street")},
                new ColumnText {ColumnName = "post_code", FieldInfo = ModelType.GetField("PostCode")},
                new ColumnText {ColumnName = "city", FieldInfo = ModelType.GetField("City")},
                new ColumnText {ColumnName = "full_name", FieldInfo = ModelType.GetField("FullName")},
                new ColumnText {ColumnName = "company", FieldInfo = ModelType.GetField("Company")},
                new ColumnText {ColumnName = "phone", FieldInfo = ModelType.GetField("Phone")},
                new ColumnText {ColumnName = "nip", FieldInfo = ModelType.GetField("Nip")},
                new ColumnDateTime {ColumnName = "created_date", FieldInfo = ModelType.GetField("CreatedDate")},
                new ColumnInteger {ColumnName = "type", FieldInfo = ModelType.GetField("Type")},
                new ColumnDateTime {ColumnName = "created_at", FieldInfo = ModelType.GetField("CreatedAt")},
                new ColumnDateTime {ColumnName = "updated_at", FieldInfo = ModelType.GetField("UpdatedAt")}
            };
            // Same five-step move to a TEXT form_id as the shipment address migration, applied to
            // form_invoice_data and leaving form_invoice_data_old behind.
            Migrations = new[]
            {
                "CREATE TABLE IF NOT EXISTS form_invoice_data (form_id INTEGER PRIMARY KEY, country INTEGER, street TEXT, post_code TEXT, city TEXT, full_name TEXT, company TEXT, phone TEXT, nip TEXT, created_date INTEGER, type INTEGER, created_at INTEGER, updated_at INTEGER)",
                "CREATE TABLE IF NOT EXISTS form_invoice_data_new (form_id TEXT PRIMARY KEY, country TEXT, street TEXT, post_code TEXT, city TEXT, full_name TEXT, company TEXT, phone TEXT, nip TEXT, created_date INTEGER, type INTEGER, created_at INTEGER, updated_at INTEGER)",
                "INSERT INTO form_invoice_data_new (form_id, country, street, post_code, city, full_name, company, phone, nip, created_date, type, created_at, updated_at) SELECT form_id, country, street, post_code, city, full_name, company, phone, nip, created_date, type, created_at, updated_at FROM form_invoice_data",
                "ALTER TABLE form_invoice_data RENAME TO form_invoice_data_old",
                "ALTER TABLE form_invoice_data_new RENAME TO form_invoice_data",
            };
        }
    }

    /// <summary>
    /// Same column map and key again, for form_gd_address.
    /// </summary>
    public class FormGdAddressTable : Table
    {
        public FormGdAddressTable(Database database)
            : base(database, "form_gd_address", typeof(FormGdAddress))
        {
            Columns = new List<Column>
            {
                new ColumnText {ColumnName = "form_id", FieldInfo = ModelType.GetField("FormId"), PrimaryKey = true},
                new ColumnText {ColumnName = "country", FieldInfo = ModelType.GetField("Country")},
                new ColumnText {ColumnName = "street", FieldInfo = ModelType.GetField("Street")},
                new ColumnText {ColumnName = "post_code", FieldInfo = ModelType.GetField("PostCode")},
                new ColumnText {ColumnName = "city", FieldInfo = ModelType.GetField("City")},
                new ColumnText {ColumnName = "full_name", FieldInfo = ModelType.GetField("FullName")},
                new ColumnText {ColumnName = "company", FieldInfo = ModelType.GetField("Company")},
                new ColumnText {ColumnName = "phone", FieldInfo = ModelType.GetField("Phone")},
                new ColumnText {ColumnName = "nip", FieldInfo = ModelType.GetField("Nip")},
                new ColumnDateTime {ColumnName = "created_date", FieldInfo = ModelType.GetField("CreatedDate")},
                new ColumnInteger {ColumnName = "type", FieldInfo = ModelType.GetField("Type")},
                new ColumnDateTime {ColumnName = "created_at", FieldInfo = ModelType.GetField("CreatedAt")},
                new ColumnDateTime {ColumnName = "updated_at", FieldInfo = ModelType.GetField("UpdatedAt")}
            };
            // Same five-step migration, applied to form_gd_address and leaving form_gd_address_old
            // behind.
            Migrations = new[]
            {
                "CREATE TABLE IF NOT EXISTS form_gd_address (form_id INTEGER PRIMARY KEY, country INTEGER, street TEXT, post_code TEXT, city TEXT, full_name TEXT, company TEXT, phone TEXT, nip TEXT, created_date INTEGER, type INTEGER, created_at INTEGER, updated_at INTEGER)",
                "CREATE TABLE IF NOT EXISTS form_gd_address_new (form_id TEXT PRIMARY KEY, country TEXT, street TEXT, post_code TEXT, city TEXT, full_name TEXT, company TEXT, phone TEXT, nip TEXT, created_date INTEGER, type INTEGER, created_at INTEGER, updated_at INTEGER)",
                "INSERT INTO form_gd_address_new (form_id, country, street, post_code, city, full_name, company, phone, nip, created_date, type, created_at, updated_at) SELECT form_id, country, street, post_code, city, full_name, company, phone, nip, created_date, type, created_at, updated_at FROM form_gd_address",
                "ALTER TABLE form_gd_address RENAME TO form_gd_address_old",
                "ALTER TABLE form_gd_address_new RENAME TO form_gd_address",
            };
        }
    }

    public class FormInvoiceData : Model
    {
        public string FormId;

        public string Country;

        public string Street;

        public string PostCode;

        public string City;

        public string FullName;

        public string Company;

        public string Phone;

        public string Nip;

        public DateTime CreatedDate;

        public long Type;

        public FormInvoiceData(Table table)
            : base(table)
        {
        }

        /// <summary>
        /// Builds a billing-system contractor. The name is Company, then FullName on a new line
        /// when both are set (Company C and FullName F give C, a line break, then F), or whichever
        /// one exists. Null or empty text fields become "", and Post repeats City. Street is split
        /// by Utils.ParseAddressStreet, and the street, house and premises numbers are read from
        /// its result keys.
        /// </summary>
        public Contractor PrepareContractor()
        {
            var contractor = new Contractor();
            var tmp = Utils.ParseAddressStreet(Street);

            if (!string.IsNullOrEmpty(Company))
            {
                contractor.Name = Company;
            }

            if (!string.IsNullOrEmpty(FullName))
            {
                if (!string.IsNullOrEmpty(contractor.Name))
                {
                    contractor.Name += "\n";
                }

                contractor.Name += FullName;
            }

            contractor.Nip = string.IsNullOrEmpty(Nip) ? "" : Nip;
            contractor.City = string.IsNullOrEmpty(City) ? "" : City;
            contractor.Country = string.IsNullOrEmpty(Country) ? "" : Country;
            contractor.HouseNumber = tmp["HouseNumber"];
            contractor.PhoneNumber = string.IsNullOrEmpty(Phone) ? "" : Phone;
            contractor.Post = string.IsNullOrEmpty(City) ? "" : City;
            contractor.PostCode = string.IsNullOrEmpty(PostCode) ? "" : PostCode;
            contractor.PremisesNumber = tmp["PremisesNumber"];
            contractor.Street = tmp["Street"];
            return contractor;
        }
    }

    /// <summary>
    /// One line of a form, linked to an item row through ItemId. Its deals are keyed by the pair of
    /// form id and item id.
    /// </summary>
    public class FormItem : Model
    {
        public string Id;

        public string FormId;

        public long Quantity;

        public float Amount;

        public string ItemId;

        public string ItemTitle;

        public long ItemCountry;

        /// <summary>
        /// PrepareOrder prices a line from ItemPrice when it is above zero, and otherwise from
        /// Amount.
        /// </summary>
        public float ItemPrice;

        public List<FormItemDeal> Deals = new List<FormItemDeal>();

        public FormItem(Table table)
            : base(table)
        {
        }

        /// <summary>
        /// Clears Deals, then loads every form_item_deal row that matches both FormId and ItemId,
        /// so repeated calls don't duplicate entries.
        /// </summary>
        public override void LoadRelations()
        {
            base.LoadRelations();
            Deals.Clear();
            foreach (var item in Table.Database.GetTable("form_item_deal").FindBy("form_id", FormId, "item_id", ItemId))
            {
                Deals.Add((FormItemDeal) item);
            }
        }

        /// <summary>
        /// Deletes all deals for the pair of form id and item id, then saves each deal in Deals, so
        /// the list is the complete set that is kept.
        /// </summary>
        public override void UpdateRelations()
        {
            base.UpdateRelations();
            Table.Database.GetTable("form_item_deal").Delete(new Dictionary<string, object> {{"form_id", FormId}, {"item_id", ItemId}});
            foreach (var item in Deals)
            {
                item.Update(false);
            }
        }

        /// <summary>
        /// Removes the deal rows stored for this pair of form id and item id.
        /// </summary>
        public override void DeleteRelations()
        {
            Table.Database.GetTable("form_item_deal").Delete(new Dictionary<string, object> {{"form_id", FormId}, {"item_id", ItemId}});
        }
    }
}
