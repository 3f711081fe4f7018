/*
 * Implements IAllegroClient against Allegro's REST API. Each HTTP request goes through
 * AllegroRESTSupplier, and the JSON answers become ShipmentDataStruct, SellItemStruct and the
 * other data classes. Every data request passes through Call, which on first use signs in from the
 * token kept in App.Cache under the account's login and refreshes it once its stored expiry has
 * passed. Login(true) runs the device sign-in instead and stores a fresh token. Offers are read by
 * offset, page after page, and handed to a callback that can stop the loop by returning false.
 * Orders are reshaped by Create and Address, and changes go out as PATCH, POST and PUT.
 */
using IxreVia.Database.Models.Allegro;
using IxreVia.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace SolnoRex
{
    /// <summary>
    /// IAllegroClient over Allegro's public REST API. Sign-in is OAuth's device flow; the tokens are
    /// kept per account login in App.Cache, since AllegroConnector makes a new client for every call.
    /// </summary>
    public class AllegroClientREST : IAllegroClient
    {
        /// <summary>
        /// Offers and checkout forms are listed 100 per request, but each page's offset advances by
        /// the count actually returned.
        /// </summary>
        private const int PAGE_SIZE = 100;
        /// <summary>
        /// Detailed orders reach the callback 25 at a time; each one costs two requests, one for
        /// the form and one for its shipments.
        /// </summary>
        private const int FORMS_PAGE_SIZE = 25;

        private readonly Account Account;
        private readonly AllegroRESTSupplier Supplier;
        /// <summary>
        /// Holds access_token, refresh_token and expires_at (round-trip "o" text). It is null until
        /// Login or Call loads it, and null again after Reset.
        /// </summary>
        private Dictionary<string, string> Token;

        public AllegroClientREST(Account account, AllegroRESTSupplier supplier)
        {
            Account = account;
            Supplier = supplier;
        }

        /// <summary>
        /// One cache entry per login, so several accounts keep separate tokens, and a new client
        /// for the same login finds the token stored earlier.
        /// </summary>
        private string CacheKey => "allegro_token_" + Account.Login;

        /// <summary>
        /// Never throws: any failure, including a refused refresh or a failed device sign-in, is
        /// logged and returned as text, and "OK" means Token now holds a usable token.
        /// </summary>
        public string Login(bool interactive)
        {
            try
            {
                // Read in both modes, so if the interactive sign-in runs out of time, Token keeps
                // the cached value.
                Token = (Dictionary<string, string>)App.Cache.Get(CacheKey, null, FileCache.NO_TTL);

                // The device flow runs even when a valid token is cached, and replaces that token
                // on success.
                if (interactive)
                {
                    return Authorize();
                }

                if (Token == null)
                {
                    return "Konto " + Account.Login + " nie zostało autoryzowane w Allegro.pl. Sprawdź konto w zakładce \"Konta Allegro.pl\".";
                }

                // Save wrote expires_at 60 seconds early, so a token near its end is refreshed
                // before the API would refuse it.
                if (DateTime.Parse(Token["expires_at"], CultureInfo.InvariantCulture) <= DateTime.Now)
                {
                    Logger.Debug(GetType().Name, "Odświeżanie tokenu konta " + Account.Login);
                    // Save overwrites both Token and the cache entry with the refresh answer.
                    Save(Supplier.Authorize("/token", new Dictionary<string, string>
                    {
                        { "grant_type", "refresh_token" },
                        { "refresh_token", Token["refresh_token"] }
                    }));
                }

                return "OK";
            }
            catch (Exception e)
            {
                Logger.Error(GetType().Name, e);
                return "Błąd logowania do Allegro.pl: " + e.Message;
            }
        }

        /// <summary>
        /// OAuth device flow: ask for a device code, show the approval address, then poll the token
        /// endpoint until the user approves or the code's lifetime ends.
        /// </summary>
        private string Authorize()
        {
            JToken device = Supplier.Authorize("/device", new Dictionary<string, string> { { "client_id", Supplier.ClientId } });
            string address = (string)device["verification_uri_complete"];

            Logger.Info(GetType().Name, "Autoryzacja konta " + Account.Login + ": " + address);
            // The message box blocks, so polling starts only after OK is pressed.
            MessageBox.Show("Aby połączyć program z kontem " + Account.Login + ", otwórz adres:\r\n" + address + "\r\ni zatwierdź dostęp, a następnie naciśnij OK.", "Allegro.pl", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Missing fields fall back to a one-hour lifetime and a 5-second poll. For example,
            // expires_in 600 with interval 5 allows about 120 polls.
            DateTime until = DateTime.Now.AddSeconds((int?)device["expires_in"] ?? 3600);
            int interval = (int?)device["interval"] ?? 5;

            while (DateTime.Now < until)
            {
                try
                {
                    Save(Supplier.Authorize("/token", new Dictionary<string, string>
                    {
                        { "grant_type", "urn:ietf:params:oauth:grant-type:device_code" },
                        { "device_code", (string)device["device_code"] }
                    }));
                    return "OK";
                }
                catch (System.Net.WebException e) when (e.Message == "authorization_pending" || e.Message == "slow_down")
                {
                    // The sign-in service answers "authorization_pending" until approval and
                    // "slow_down" when polled too often; the supplier raises these with the
                    // answer's error text as message, which the filter matches. Both cases wait
                    // interval seconds. Any other error leaves the loop and reaches Login's catch.
                    Thread.Sleep(interval * 1000);
                }
            }

            // Reached when the code's lifetime runs out without approval.
            return "Nie zatwierdzono dostępu do konta " + Account.Login + " w wyznaczonym czasie.";
        }

        /// <summary>
        /// Example: expires_in 43200 stores an expiry 43140 seconds from now. The expiry is kept as
        /// text so the whole token stays a dictionary of strings for the cache.
        /// </summary>
        private void Save(JToken token)
        {
            Token = new Dictionary<string, string>
            {
                { "access_token", (string)token["access_token"] },
                { "refresh_token", (string)token["refresh_token"] },
                { "expires_at", DateTime.Now.AddSeconds((int)token["expires_in"] - 60).ToString("o", CultureInfo.InvariantCulture) }
            };
            App.Cache.Set(CacheKey, Token);
        }

        /// <summary>
        /// Afterwards, Login(false) or Call on any client for this login finds no token and reports
        /// the account as unauthorized until Login(true) succeeds.
        /// </summary>
        public void Reset()
        {
            App.Cache.Remove(CacheKey);
            Token = null;
        }

        /// <summary>
        /// Signs in only when Token is null, that is, on the first call of this instance or the
        /// first call after Reset; later calls reuse the token without checking its expiry. A
        /// failed sign-in throws with Login's text as the message.
        /// </summary>
        private JToken Call(string method, string path, object body = null)
        {
            if (Token == null)
            {
                string login = Login(false);
                if (login != "OK")
                {
                    throw new Exception(login);
                }
            }

            // API errors arrive as WebExceptions from the supplier and propagate to the caller.
            return Supplier.Call(method, path, Token["access_token"], body);
        }

        public string GetUserLogin()
        {
            // /me answers the user the token was issued for, which need not match Account.Login.
            return (string)Call("GET", "/me")["login"];
        }

        public void GetShipmentData(Action<ShipmentDataStruct[]> callback)
        {
            // shipmentType is 2 when the method's payment policy is CASH_ON_DELIVERY and 1 for any
            // other policy.
            callback(Call("GET", "/sale/delivery-methods")["deliveryMethods"].Select(method => new ShipmentDataStruct
            {
                shipmentId = (string)method["id"],
                shipmentName = (string)method["name"],
                shipmentType = (string)method["paymentPolicy"] == "CASH_ON_DELIVERY" ? 2 : 1
            }).ToArray());
        }

        /// <summary>
        /// Allegro names no payment methods of its own: these are the pay types that the account's
        /// orders use, each once (only orders holding one of itemIds, when given).
        /// </summary>
        public void GetPaymentMethods(Action<PaymentMethodStruct[]> callback, long[] itemIds)
        {
            // Keyed by the mapped id, so the first order seen with a given pay type decides its
            // entry and later orders add nothing.
            var methods = new Dictionary<string, PaymentMethodStruct>();

            // Pages through every order of the account, at one request per 100 orders.
            foreach (JToken form in CheckoutForms())
            {
                // When itemIds is non-empty, an order counts only if at least one line's offer id,
                // parsed as a long, is in the list. A null or empty list keeps every order.
                if (itemIds != null && itemIds.Length > 0 && !form["lineItems"].Any(line => itemIds.Contains(long.Parse((string)line["offer"]["id"]))))
                {
                    continue;
                }

                string type = (string)form.SelectToken("payment.type");
                // Orders without payment.type are skipped.
                string id = type == null ? null : PayType(type);
                if (id != null && !methods.ContainsKey(id))
                {
                    // Usage values are 1 for ONLINE, 2 for WIRE_TRANSFER, 4 for CASH_ON_DELIVERY
                    // and 0 otherwise. Unknown types keep their own text as the name.
                    methods[id] = new PaymentMethodStruct
                    {
                        paymentMethodId = id,
                        paymentMethodName = type == "CASH_ON_DELIVERY" ? "Płatność przy odbiorze" : type == "WIRE_TRANSFER" ? "Przelew tradycyjny" : type == "ONLINE" ? "Płatność online" : type,
                        paymentMethodImage = "",
                        paymentMethodUsage = type == "ONLINE" ? 1 : type == "WIRE_TRANSFER" ? 2 : type == "CASH_ON_DELIVERY" ? 4 : 0
                    };
                }
            }

            callback(methods.Values.ToArray());
        }

        private static string PayType(string type)
        {
            // For example, "CASH_ON_DELIVERY" becomes "collect_on_delivery" and "WIRE_TRANSFER"
            // becomes "wire_transfer". Create uses the same mapping, so an order's pay type
            // matches the ids listed by GetPaymentMethods.
            return type == "CASH_ON_DELIVERY" ? "collect_on_delivery" : type.ToLower();
        }

        /// <summary>
        /// The callback gets the page's items, the page number counted from 1, PAGE_SIZE and
        /// totalCount, and returns false to stop. Example: 250 offers give pages at offsets 0, 100
        /// and 200, holding 100, 100 and 50 items.
        /// </summary>
        public void GetMySellItems(Func<SellItemStruct[], int, int, int, bool> callback)
        {
            int offset = 0, page = 1, total;
            do
            {
                JToken result = Call("GET", "/sale/offers?offset=" + offset + "&limit=" + PAGE_SIZE);
                // totalCount is reread on every page, so the loop follows a total that changes
                // while paging.
                total = (int)result["totalCount"];
                // Missing stock or stats count as 0, and a missing category gives 0. The price
                // becomes a single entry of type 1 taken from the selling-mode price.
                SellItemStruct[] items = result["offers"].Select(offer => new SellItemStruct
                {
                    itemId = long.Parse((string)offer["id"]),
                    itemTitle = (string)offer["name"],
                    itemStartQuantity = (long?)offer["stock"]?["available"] ?? 0,
                    itemSoldQuantity = (long?)offer["stock"]?["sold"] ?? 0,
                    itemWatchersCounter = (long?)offer["stats"]?["watchersCount"] ?? 0,
                    itemViewsCounter = (long?)offer["stats"]?["visitsCount"] ?? 0,
                    itemCategoryId = long.Parse((string)offer["category"]?["id"] ?? "0"),
                    itemStartTime = Utils.StringToUnixTime((string)offer["publication"]?["startedAt"]),
                    itemEndTime = Utils.StringToUnixTime((string)offer["publication"]?["endingAt"]),
                    itemPrice = new[] { new ItemPriceStruct { priceType = 1, priceValue = Amount(offer["sellingMode"]?["price"]) } }
                }).ToArray();
                // Advances by the items actually received, not by PAGE_SIZE, so a short page
                // cannot skip offers.
                offset += items.Length;

                // An empty page ends the loop even while offset is below total, so a total that is
                // never reached cannot keep it running.
                if (!callback(items, page++, PAGE_SIZE, total) || items.Length == 0)
                {
                    return;
                }
            }
            while (offset < total);
        }

        /// <summary>
        /// Lazy: each page is fetched only when enumeration reaches it. A caller that stops early
        /// saves requests, and an API error surfaces in the middle of enumeration.
        /// </summary>
        private IEnumerable<JToken> CheckoutForms()
        {
            int offset = 0, total;
            do
            {
                JToken result = Call("GET", "/order/checkout-forms?offset=" + offset + "&limit=" + PAGE_SIZE);
                total = (int)result["totalCount"];
                JToken[] forms = result["checkoutForms"].ToArray();
                foreach (JToken form in forms)
                {
                    yield return form;
                }
                offset += forms.Length;
                // Stops on an empty page, as GetMySellItems does.
                if (forms.Length == 0) yield break;
            }
            while (offset < total);
        }

        /// <summary>
        /// Orders whose buyer has filled in the checkout (every status but BOUGHT).
        /// </summary>
        public string[] GetFilledPostBuyForms()
        {
            // Filtering happens here, after every order of the account has been fetched.
            return CheckoutForms().Where(form => (string)form["status"] != "BOUGHT").Select(form => (string)form["id"]).ToArray();
        }

        public void GetPostBuyFormsDataForSellers(string[] ids, Func<PostBuyFormDataStruct[], int, int, int, bool> callback)
        {
            // Example: 60 ids make pages 1, 2 and 3 holding 25, 25 and 10 forms. The callback's
            // total is the id count, and an empty array never calls the callback.
            for (int offset = 0, page = 1; offset < ids.Length; offset += FORMS_PAGE_SIZE, page++)
            {
                // ToArray fetches the whole page, two requests per id, before the callback sees
                // any of it. An error on any id throws out of the method.
                PostBuyFormDataStruct[] forms = ids.Skip(offset).Take(FORMS_PAGE_SIZE).Select(id => Create(Call("GET", "/order/checkout-forms/" + id), Call("GET", "/order/checkout-forms/" + id + "/shipments"))).ToArray();

                // Returning false skips the remaining ids.
                if (!callback(forms, page, FORMS_PAGE_SIZE, ids.Length))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Reads a money object's amount text with the invariant culture, so "12.50" gives 12.5.
        /// Anything but an object, including a missing token, gives 0.
        /// </summary>
        private static float Amount(JToken money)
        {
            return money is JObject ? float.Parse((string)money["amount"], CultureInfo.InvariantCulture) : 0;
        }

        private static PostBuyFormDataStruct Create(JToken form, JToken shipments)
        {
            JObject buyer = form["buyer"] as JObject, payment = form["payment"] as JObject, delivery = form["delivery"] as JObject, invoice = form["invoice"] as JObject;
            // A cancelled status takes precedence over payment when the status text is chosen
            // below.
            bool canceled = (string)form["status"] == "CANCELLED";
            // Paid means payment.finishedAt is present; its value becomes the receive date.
            bool paid = (string)payment?["finishedAt"] != null;

            // Guest buyers get the login "niezarejestrowany". The start date is the first line's
            // boughtAt, else updatedAt, and a cancelled form's cancel date is its updatedAt. A
            // pickup point fills GdAddress with its id in the company field. Invoice data is
            // filled only when an invoice is required. Each item's postBuyFormId holds the line
            // item's id, and its amount is price times quantity, e.g. 19.99 × 3 = 59.97.
            return new PostBuyFormDataStruct
            {
                postBuyFormId = (string)form["id"],
                postBuyFormBuyerId = (string)buyer["id"],
                postBuyFormBuyerLogin = (bool?)buyer["guest"] == true ? "niezarejestrowany" : (string)buyer["login"],
                postBuyFormBuyerEmail = (string)buyer["email"],
                postBuyFormAmount = Amount(form["summary"]?["totalToPay"]),
                postBuyFormPostageAmount = Amount(delivery?["cost"]),
                postBuyFormPaymentAmount = Amount(payment?["paidAmount"]),
                postBuyFormInvoiceOption = (bool?)invoice?["required"] == true ? 1 : 0,
                postBuyFormMsgToSeller = (string)form["messageToSeller"] ?? "",
                postBuyFormPayType = PayType((string)payment?["type"] ?? ""),
                postBuyFormPayId = (string)payment?["id"],
                postBuyFormPayStatus = canceled ? "Anulowana" : paid ? "Zakończona" : "Rozpoczęta",
                postBuyFormDateInit = (string)form["lineItems"]?.FirstOrDefault()?["boughtAt"] ?? (string)form["updatedAt"],
                postBuyFormDateRecv = paid ? (string)payment["finishedAt"] : "",
                postBuyFormDateCancel = canceled ? (string)form["updatedAt"] : "",
                postBuyFormShipmentId = (string)delivery?["method"]?["id"],
                postBuyFormShipmentAddress = Address(delivery?["address"], null),
                postBuyFormGdAddress = delivery?["pickupPoint"] is JObject point ? new PostBuyFormAddressStruct
                {
                    postBuyFormAdrFullName = (string)point["name"],
                    postBuyFormAdrCompany = (string)point["id"],
                    postBuyFormAdrStreet = (string)point["address"]?["street"],
                    postBuyFormAdrPostcode = (string)point["address"]?["zipCode"],
                    postBuyFormAdrCity = (string)point["address"]?["city"],
                    postBuyFormAdrCountry = (string)point["address"]?["countryCode"]
                } : null,
                postBuyFormInvoiceData = (bool?)invoice?["required"] == true ? Address(invoice["address"], invoice["address"]?["company"]) : null,
                postBuyFormItems = form["lineItems"].Select(line => new PostBuyFormItemStruct
                {
                    postBuyFormId = (string)line["id"],
                    postBuyFormItId = (string)line["offer"]["id"],
                    postBuyFormItTitle = (string)line["offer"]["name"],
                    postBuyFormItQuantity = (long)line["quantity"],
                    postBuyFormItPrice = Amount(line["price"]),
                    postBuyFormItAmount = Amount(line["price"]) * (long)line["quantity"]
                }).ToArray(),
                postBuyFormShipmentTracking = shipments["shipments"].Select(shipment => new PostBuyFormShipmentTrackingStruct
                {
                    postBuyFormOperatorId = (string)shipment["carrierId"],
                    postBuyFormPackageId = (string)shipment["waybill"],
                    postBuyFormPackageStatus = (string)shipment["status"] ?? ""
                }).ToArray()
            };
        }

        /// <summary>
        /// A non-object address gives null. Names come from naturalPerson when the address has one,
        /// else from the address itself.
        /// </summary>
        private static PostBuyFormAddressStruct Address(JToken address, JToken company)
        {
            if (!(address is JObject))
            {
                return null;
            }

            JToken person = address["naturalPerson"] as JObject ?? address;
            // Trim drops the joining space when a name part is missing, so a last name alone stays
            // as it is, and no name parts give "".
            string fullName = ((string)person["firstName"] + " " + (string)person["lastName"]).Trim();

            // With an invoice company object, its name and taxId are used. Otherwise the company
            // name comes from the address and the tax id is empty.
            return new PostBuyFormAddressStruct
            {
                postBuyFormAdrFullName = fullName,
                postBuyFormAdrCompany = company is JObject ? (string)company["name"] : (string)address["companyName"],
                postBuyFormAdrNip = company is JObject ? (string)company["taxId"] : "",
                postBuyFormAdrStreet = (string)address["street"],
                postBuyFormAdrPostcode = (string)address["zipCode"],
                postBuyFormAdrCity = (string)address["city"],
                postBuyFormAdrCountry = (string)address["countryCode"],
                postBuyFormAdrPhone = (string)address["phoneNumber"]
            };
        }

        /// <summary>
        /// Registers a waybill for the listed line items of one order. Any failure is logged and
        /// reported as false instead of thrown.
        /// </summary>
        public bool AddPackageInfoToPostBuyForm(string formId, string operatorId, string packageId, string[] lineItemIds, string operatorName)
        {
            try
            {
                Call("POST", "/order/checkout-forms/" + formId + "/shipments", new
                {
                    carrierId = operatorId,
                    waybill = packageId,
                    carrierName = operatorName,
                    lineItems = lineItemIds.Select(id => new { id }).ToArray()
                });
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(GetType().Name, e);
                return false;
            }
        }

        public bool UpdateOfferStock(Offer offer, List<Offer> toPublish, List<Offer> toUnpublish)
        {
            try
            {
                // The offer is sorted only after the PATCH succeeds: stock above 0 goes to
                // toPublish, 0 or less to toUnpublish. A failure leaves both lists untouched and
                // returns false.
                Call("PATCH", "/sale/product-offers/" + offer.id, new { stock = new { offer.stock.available } });
            }
            catch (Exception e)
            {
                Logger.Error(GetType().Name, e);
                return false;
            }

            (offer.stock.available > 0 ? toPublish : toUnpublish).Add(offer);
            return true;
        }

        public void PublishOffers(List<Offer> offers)
        {
            ChangePublication(offers, "ACTIVATE");
        }

        public void UnpublishOffers(List<Offer> offers)
        {
            ChangePublication(offers, "END");
        }

        /// <summary>
        /// Sends one command covering all the offers. A fresh Guid names each command, so repeated
        /// calls never reuse a command id.
        /// </summary>
        private void ChangePublication(List<Offer> offers, string action)
        {
            Call("PUT", "/sale/offer-publication-commands/" + Guid.NewGuid(), new
            {
                offerCriteria = new[] { new { type = "CONTAINS_OFFERS", offers = offers.Select(offer => new { offer.id }).ToArray() } },
                publication = new { action }
            });
        }
    }
}
