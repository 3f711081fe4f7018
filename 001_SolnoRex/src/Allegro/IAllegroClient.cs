/*
 * Declares what a marketplace client does for one account: sign-in, token reset, reads that hand
 * results to callbacks, and updates that report success as a bool. AllegroClientREST implements
 * it.
 */
using System;
using System.Collections.Generic;

namespace SolnoRex
{
    /// <summary>
    /// What AllegroConnector asks of the marketplace for one account.
    /// </summary>
    public interface IAllegroClient
    {
        /// <summary>
        /// "OK", or the error text.
        /// </summary>
        string Login(bool interactive);
        string GetUserLogin();
        void GetShipmentData(Action<ShipmentDataStruct[]> callback);
        void GetPaymentMethods(Action<PaymentMethodStruct[]> callback, long[] itemIds);
        void Reset();
        /// <summary>
        /// Paged callbacks get the items, page number, page size and total, and return false to
        /// stop paging.
        /// </summary>
        void GetMySellItems(Func<SellItemStruct[], int, int, int, bool> callback);
        string[] GetFilledPostBuyForms();
        void GetPostBuyFormsDataForSellers(string[] ids, Func<PostBuyFormDataStruct[], int, int, int, bool> callback);
        bool AddPackageInfoToPostBuyForm(string formId, string operatorId, string packageId, string[] lineItemIds, string operatorName);
        bool UpdateOfferStock(Offer offer, List<Offer> toPublish, List<Offer> toUnpublish);
        void PublishOffers(List<Offer> offers);
        void UnpublishOffers(List<Offer> offers);
    }
}
