// Stand-in for the card provider's API client (SuperKarticaHelperUtil): the members the plug-in calls,
// posting JSON (or the product and barcode files) to the base address named in the host's configuration.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

[assembly: InternalsVisibleTo("InstantPaymentHelperUtil")]

namespace SuperKarticaHelperUtil
{
    public static class SuperKarticaHelper
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };
        private static string basePath;
        private static int timeout = 100000;

        public static class DebuggerHelper
        {
            public static string apiPath;
            public static string requestContent;
            public static string responseContent;
            public static HttpStatusCode statusCode;
        }

        #region Data
        public class STATUS { public int statusId; public string name; public string description; }
        public class ADDRESS { public string countryCode; public string street; public string cityName; public string municipalityName; public string zipCode; public long coordinateX; public long coordinateY; }
        public class LOCATION_FORMAT { public string code; public string name; }
        public class LOCATION_REGION { public string code; public string name; public string description; }
        public class LOCATION_GROUP { public string code; public string name; public string description; }
        public class LOCATION_INPUT { public string code; public string name; public string description; public STATUS status; public ADDRESS address; public LOCATION_FORMAT format; public LOCATION_REGION region; public LOCATION_GROUP group; }
        public class PRODUCT_INPUT { public string code; public string name; public string description; }
        public class PAYMENT_METHOD_INPUT { public string code; public string name; public string description; }
        public class PRODUCER_INPUT { public string code; public string name; public string description; public int statusId; }
        public class SUPPLIER_INPUT { public string code; public string name; public string description; public int statusId; }
        public class PROMOTION_INPUT { public string code; public string name; public string description; public string additionalCode; public int statusId; public DateTime validFrom; public DateTime validTo; public string promotionTypeCode; }
        public class PRODUCT_CATEGORY_LEVEL_INPUT { public int ordinal; public string name; public string description; }
        public class PRODUCT_CATEGORY_INPUT { public string code; public string name; public string description; public string parentProductCategoryCode; }
        public class PRODUCT_CATEGORY_HIERARCHY_INPUT { public int productCategoryHierarchyId; public List<PRODUCT_CATEGORY_LEVEL_INPUT> levels; public List<PRODUCT_CATEGORY_INPUT> productCategories; }

        public class TRANSACTION_DATA { public int transactionTypeId; public string cardCode; public string transactionCode; public DateTime? expiryDate; public DateTime transactionDate; public string terminalCode; public string locationCode; }
        public class TRANSACTION_ITEM { public string code; public decimal quantity; public decimal amount; }
        public class TRANSACTION { public TRANSACTION_DATA transactionData; public List<TRANSACTION_ITEM> transactionItems; public List<TRANSACTION_ITEM> transactionItemProducts; }
        public class RequestSetTransaction { public TRANSACTION transaction; }
        public class AdditionalSerializationDataOfflineSetTransaction { public long? Fk_RacunZaglavlje; public decimal? amount; public long? archiveDocumentId; public string currencyCode; public string qr; }
        public class ARCHIVE_DOCUMENT_REQUEST { public string document_id; public string content; }
        public class ARCHIVE_DOCUMENT_RESPONSE { public string document_id; public string transaction_flag; public string transaction_error; public string transaction_text; }
        public class RequestCancelRedeemOffer { public string[] redeemOffers; }
        public class RequestConfirmRedeemOffer { public long[] subjectOfferIds; }
        public class RequestConfirmCouponRedemption { public long[] couponRedemptionItemIds; }
        public class CONFIRM_OFFER_REDEMPTION_ITEM_INPUT { public long offerRedemptionItemId; public decimal quantity; }
        public class RequestConfirmOfferRedemption { public CONFIRM_OFFER_REDEMPTION_ITEM_INPUT[] offerRedemptionItems; }
        #endregion

        #region Responses
        public class Response
        {
            public HttpStatusCode httpStatusCode;
            public bool IsOK;
            public int resultCode;
            public string errorCode;
            public string errorMessage;
            public STATUS status;
        }
        public class ResponseSetLocation : Response { }
        public class ResponseSetProduct : Response { }
        public class ResponseSetPaymentMethod : Response { }
        public class ResponseSetProducer : Response { }
        public class ResponseSetSupplier : Response { }
        public class ResponseSetPromotion : Response { }
        public class ResponseSetProductCategoryHierarchy : Response { }
        public class ResponsePRODUCTS : Response { }
        public class ResponseBARCODES : Response { }
        public class ResponseSetTransaction : Response { }
        public class ResponseReverseTransaction : Response { }
        public class ResponseCancelPayment : Response { }
        public class ResponseCancelRedeemOffer : Response { }
        public class ResponseConfirmRedeemOffer : Response { }
        public class ResponseCancelCouponRedemption : Response { }
        public class ResponseConfirmCouponRedemption : Response { }
        public class ResponseCancelOfferRedemption : Response { }
        public class ResponseConfirmOfferRedemption : Response { }
        public class ResponseSetVirtualReceiptBill
        {
            public HttpStatusCode httpStatusCode;
            public bool IsOK;
            public int? status;
            public string errorCode;
            public List<ARCHIVE_DOCUMENT_RESPONSE> transactions;
        }
        #endregion

        public static void InitializePaths(bool testMode)
        {
            basePath = ConfigurationManager.AppSettings[testMode ? "SuperKarticaTestUrl" : "SuperKarticaUrl"];
        }

        public static void InitializePaths(bool testMode, string connectionString, int applicationId, int retryCount, string terminalCode, int retryPeriod)
        {
            InitializePaths(testMode);
        }

        public static void SetTimeout(int ms)
        {
            timeout = ms;
        }

        public static ResponseSetLocation SET_LOCATION(string username, string password, List<LOCATION_INPUT> locations) => PostJson<ResponseSetLocation>("SET_LOCATION", username, password, locations);
        public static ResponseSetProduct SET_PRODUCT(string username, string password, List<PRODUCT_INPUT> products) => PostJson<ResponseSetProduct>("SET_PRODUCT", username, password, products);
        public static ResponseSetPaymentMethod SET_PAYMENT_METHOD(string username, string password, List<PAYMENT_METHOD_INPUT> paymentMethods) => PostJson<ResponseSetPaymentMethod>("SET_PAYMENT_METHOD", username, password, paymentMethods);
        public static ResponseSetProducer SET_PRODUCER(string username, string password, List<PRODUCER_INPUT> producers) => PostJson<ResponseSetProducer>("SET_PRODUCER", username, password, producers);
        public static ResponseSetSupplier SET_SUPPLIER(string username, string password, List<SUPPLIER_INPUT> suppliers) => PostJson<ResponseSetSupplier>("SET_SUPPLIER", username, password, suppliers);
        public static ResponseSetPromotion SET_PROMOTION(string username, string password, List<PROMOTION_INPUT> promotions) => PostJson<ResponseSetPromotion>("SET_PROMOTION", username, password, promotions);
        public static ResponseSetProductCategoryHierarchy SET_PRODUCT_CATEGORY_HIERARCHY(string username, string password, List<PRODUCT_CATEGORY_HIERARCHY_INPUT> hierarchies) => PostJson<ResponseSetProductCategoryHierarchy>("SET_PRODUCT_CATEGORY_HIERARCHY", username, password, hierarchies);
        public static ResponsePRODUCTS PRODUCTS(string username, string password, byte[] content, string partnerId) => PostFile<ResponsePRODUCTS>("PRODUCTS", username, password, content, partnerId);
        public static ResponseBARCODES BARCODES(string username, string password, byte[] content, string partnerId) => PostFile<ResponseBARCODES>("BARCODES", username, password, content, partnerId);

        public static ResponseSetTransaction SET_TRANSACTION(string username, string password, int transactionTypeId, string cardCode, string transactionCode, DateTime? expiryDate, DateTime transactionDate, string terminalCode, string locationCode, List<TRANSACTION_ITEM> transactionItems, List<TRANSACTION_ITEM> transactionItemProducts, long? Fk_RacunZaglavlje, decimal? amount, long? archiveDocumentId, string currencyCode, string qr, string note)
        {
            return PostJson<ResponseSetTransaction>("SET_TRANSACTION", username, password, new
            {
                transactionData = new TRANSACTION_DATA { transactionTypeId = transactionTypeId, cardCode = cardCode, transactionCode = transactionCode, expiryDate = expiryDate, transactionDate = transactionDate, terminalCode = terminalCode, locationCode = locationCode },
                transactionItems, transactionItemProducts, Fk_RacunZaglavlje, amount, archiveDocumentId, currencyCode, qr, note
            });
        }

        public static ResponseReverseTransaction Reverse_Transaction(string username, string password, string transactionCode, string terminalCode, string locationCode) => PostJson<ResponseReverseTransaction>("Reverse_Transaction", username, password, new { transactionCode, terminalCode, locationCode });
        public static ResponseCancelPayment Cancel_Payment(string username, string password, string transactionCode) => PostJson<ResponseCancelPayment>("Cancel_Payment", username, password, new { transactionCode });
        public static ResponseSetVirtualReceiptBill SET_VIRTUAL_RECEIPT_BILL(string username, string password, List<ARCHIVE_DOCUMENT_REQUEST> documents, bool isRetry) => Post<ResponseSetVirtualReceiptBill>(basePath + "SET_VIRTUAL_RECEIPT_BILL", username, password, JsonContent(new { documents, isRetry }), (r, code) => { r.httpStatusCode = code; r.IsOK = (int)code / 100 == 2 && r.status == 0; });
        public static ResponseCancelRedeemOffer CANCEL_REDEEM_OFFER(string username, string password, string transactionCode, string[] redeemOffers) => PostJson<ResponseCancelRedeemOffer>("CANCEL_REDEEM_OFFER", username, password, new { transactionCode, redeemOffers });
        public static ResponseConfirmRedeemOffer CONFIRM_REDEEM_OFFER(string username, string password, long offerId, long[] subjectOfferIds) => PostJson<ResponseConfirmRedeemOffer>("CONFIRM_REDEEM_OFFER", username, password, new { offerId, subjectOfferIds });
        public static ResponseCancelCouponRedemption CANCEL_COUPON_REDEMPTION(string username, string password, string transactionCode) => PostJson<ResponseCancelCouponRedemption>("CANCEL_COUPON_REDEMPTION", username, password, new { transactionCode });
        public static ResponseConfirmCouponRedemption CONFIRM_COUPON_REDEMPTION(string username, string password, long couponRedemptionId, long[] couponRedemptionItemIds) => PostJson<ResponseConfirmCouponRedemption>("CONFIRM_COUPON_REDEMPTION", username, password, new { couponRedemptionId, couponRedemptionItemIds });
        public static ResponseCancelOfferRedemption CANCEL_OFFER_REDEMPTION(string username, string password, string transactionCode) => PostJson<ResponseCancelOfferRedemption>("CANCEL_OFFER_REDEMPTION", username, password, new { transactionCode });
        public static ResponseConfirmOfferRedemption CONFIRM_OFFER_REDEMPTION(string username, string password, long offerRedemptionId, CONFIRM_OFFER_REDEMPTION_ITEM_INPUT[] offerRedemptionItems) => PostJson<ResponseConfirmOfferRedemption>("CONFIRM_OFFER_REDEMPTION", username, password, new { offerRedemptionId, offerRedemptionItems });

        /// <summary>Turns a queued payload, written by XmlSerializer, back into the request type of its operation.</summary>
        public static object DeserializePayload(string payload, byte operation, bool additional)
        {
            Type type;
            switch (operation)
            {
                case 1: type = additional ? typeof(AdditionalSerializationDataOfflineSetTransaction) : typeof(RequestSetTransaction); break;
                case 4: type = typeof(List<ARCHIVE_DOCUMENT_REQUEST>); break;
                case 5: type = typeof(RequestCancelRedeemOffer); break;
                case 6: type = typeof(RequestConfirmRedeemOffer); break;
                case 10: type = typeof(RequestConfirmCouponRedemption); break;
                case 13: type = typeof(RequestConfirmOfferRedemption); break;
                default: throw new NotSupportedException("Operation " + operation);
            }
            using (StringReader reader = new StringReader(payload))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }

        private static HttpContent JsonContent(object body)
        {
            return new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        }

        private static T PostJson<T>(string operation, string username, string password, object body) where T : Response, new()
        {
            return Post<T>(basePath + operation, username, password, JsonContent(body), SetOutcome);
        }

        private static T PostFile<T>(string operation, string username, string password, byte[] content, string partnerId) where T : Response, new()
        {
            ByteArrayContent file = new ByteArrayContent(content);
            file.Headers.ContentType = new MediaTypeHeaderValue("text/csv") { CharSet = "utf-8" };
            return Post<T>(basePath + operation + "?partnerId=" + Uri.EscapeDataString(partnerId ?? ""), username, password, file, SetOutcome);
        }

        private static void SetOutcome(Response response, HttpStatusCode code)
        {
            response.httpStatusCode = code;
            response.IsOK = (int)code / 100 == 2 && response.resultCode == 0;
        }

        /// <summary>
        /// Sends one request and parses the reply into T. No reply gives ServiceUnavailable and a
        /// timeout RequestTimeout; no exception leaves this method.
        /// </summary>
        internal static T Post<T>(string url, string username, string password, HttpContent content, Action<T, HttpStatusCode> outcome) where T : new()
        {
            DebuggerHelper.apiPath = url;
            DebuggerHelper.requestContent = content.ReadAsStringAsync().Result;
            DebuggerHelper.responseContent = null;
            T response = new T();
            HttpStatusCode code;
            using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
            {
                try
                {
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, DebuggerHelper.apiPath) { Content = content };
                    if (username != null || password != null)
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
                    }
                    using (HttpResponseMessage reply = Client.SendAsync(request, cts.Token).Result)
                    {
                        code = reply.StatusCode;
                        DebuggerHelper.responseContent = reply.Content.ReadAsStringAsync().Result;
                    }
                    try
                    {
                        response = JsonSerializer.Deserialize<T>(DebuggerHelper.responseContent, Json) ?? response;
                    }
                    catch (JsonException)
                    {
                    }
                }
                catch (Exception)
                {
                    code = cts.IsCancellationRequested ? HttpStatusCode.RequestTimeout : HttpStatusCode.ServiceUnavailable;
                }
            }
            DebuggerHelper.statusCode = code;
            outcome(response, code);
            return response;
        }
    }
}
