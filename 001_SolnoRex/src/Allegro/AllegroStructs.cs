/*
 * Data classes that carry marketplace answers from AllegroClientREST to its caller, plus Offer,
 * which carries stock changes the other way. AllegroClientREST fills them from the API's JSON and
 * leaves every field it does not map at its default.
 */
namespace SolnoRex
{
    // Marketplace data as the client hands it to AllegroConnector: public fields named after the
    // model fields they fill, parameterless constructors (a form that fails validation is written
    // out with XmlSerializer).

    public class ShipmentDataStruct
    {
        public string shipmentId;
        public string shipmentName;
        /// <summary>
        /// Set to 2 for cash-on-delivery methods and 1 for the rest.
        /// </summary>
        public long shipmentType;
    }

    public class PaymentMethodStruct
    {
        /// <summary>
        /// "collect_on_delivery" for cash on delivery; otherwise the API's pay type in lower case.
        /// </summary>
        public string paymentMethodId;
        public string paymentMethodName;
        public string paymentMethodImage;
        /// <summary>
        /// 1 for ONLINE, 2 for WIRE_TRANSFER, 4 for CASH_ON_DELIVERY, 0 for other types.
        /// </summary>
        public long paymentMethodUsage;
    }

    public class ItemPriceStruct
    {
        /// <summary>
        /// The REST client writes only 1 here, paired with the selling-mode price.
        /// </summary>
        public int priceType;
        public float priceValue;
    }

    public class SellItemStruct
    {
        public long itemId;
        public string itemTitle;
        /// <summary>
        /// Filled from the offer's currently available stock.
        /// </summary>
        public long itemStartQuantity;
        public long itemSoldQuantity;
        /// <summary>
        /// Not set by the REST client, and the same holds for itemBiddersCounter, itemNote,
        /// itemShopInfo and itemPayuInfo.
        /// </summary>
        public long itemQuantityType;
        /// <summary>
        /// Utils.StringToUnixTime of the publication start text; itemEndTime likewise uses the end
        /// text.
        /// </summary>
        public long itemStartTime;
        public long itemEndTime;
        public long itemBiddersCounter;
        public long itemWatchersCounter;
        public long itemViewsCounter;
        public long itemCategoryId;
        public string itemNote;
        public long itemShopInfo;
        public long itemPayuInfo;
        public ItemPriceStruct[] itemPrice;
    }

    public class PostBuyFormAddressStruct
    {
        public string postBuyFormAdrCountry;
        public string postBuyFormAdrStreet;
        public string postBuyFormAdrPostcode;
        public string postBuyFormAdrCity;
        public string postBuyFormAdrFullName;
        /// <summary>
        /// For a pickup point this holds the point's id, while the point's name goes into the
        /// full-name field.
        /// </summary>
        public string postBuyFormAdrCompany;
        public string postBuyFormAdrPhone;
        /// <summary>
        /// Empty text when the invoice names no company object; null for shipment and pickup
        /// addresses.
        /// </summary>
        public string postBuyFormAdrNip;
        public string postBuyFormCreatedDate;
        public long postBuyFormAdrType;
    }

    public class PostBuyFormItemStruct
    {
        /// <summary>
        /// In items this is the order line's own id, not the form's.
        /// </summary>
        public string postBuyFormId;
        public string postBuyFormItId;
        public string postBuyFormItTitle;
        public long postBuyFormItQuantity;
        /// <summary>
        /// Price times quantity.
        /// </summary>
        public float postBuyFormItAmount;
        public float postBuyFormItPrice;
        public long postBuyFormItCountry;
    }

    public class PostBuyFormShipmentTrackingStruct
    {
        public string postBuyFormOperatorId;
        public string postBuyFormPackageId;
        public string postBuyFormPackageStatus;
    }

    public class PostBuyFormDataStruct
    {
        public string postBuyFormId;
        public string postBuyFormBuyerId;
        public string postBuyFormBuyerLogin;
        public string postBuyFormBuyerEmail;
        public float postBuyFormAmount;
        public float postBuyFormPostageAmount;
        public float postBuyFormPaymentAmount;
        public float postBuyFormAdditionalServicesAmount;
        public long postBuyFormInvoiceOption;
        public string postBuyFormMsgToSeller;
        public string postBuyFormPayType;
        public string postBuyFormPayId;
        /// <summary>
        /// "Anulowana", "Zakończona" or "Rozpoczęta", chosen from the order status and whether
        /// payment has finished.
        /// </summary>
        public string postBuyFormPayStatus;
        public string postBuyFormDateInit;
        /// <summary>
        /// The payment finish time, or "" while unpaid. postBuyFormDateCancel is likewise "" unless
        /// the form is cancelled.
        /// </summary>
        public string postBuyFormDateRecv;
        public string postBuyFormDateCancel;
        public string postBuyFormShipmentId;
        /// <summary>
        /// Starts as an empty array, so it is never null when the client leaves it alone;
        /// postBuyFormItems does the same.
        /// </summary>
        public long[] postBuyFormSurchargesList = new long[0];
        public string postBuyFormGdAdditionalInfo;
        public long postBuyFormSentBySeller;
        public PostBuyFormAddressStruct postBuyFormInvoiceData;
        public PostBuyFormAddressStruct postBuyFormShipmentAddress;
        public PostBuyFormAddressStruct postBuyFormGdAddress;
        public PostBuyFormItemStruct[] postBuyFormItems = new PostBuyFormItemStruct[0];
        /// <summary>
        /// One entry per shipment returned by the form's shipments endpoint.
        /// </summary>
        public PostBuyFormShipmentTrackingStruct[] postBuyFormShipmentTracking;
    }

    /// <summary>
    /// An offer whose stock or publication is sent to the marketplace.
    /// </summary>
    public class Offer
    {
        public string id;
        public Stock stock;

        public class Stock
        {
            /// <summary>
            /// After a successful stock update, a value above 0 puts the offer on the publish list,
            /// and 0 or less on the unpublish list.
            /// </summary>
            public long available;
        }
    }
}
