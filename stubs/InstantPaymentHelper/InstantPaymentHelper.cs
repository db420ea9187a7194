// Stand-in for the instant-payment API client (InstantPaymentHelperUtil): the members the plug-in calls,
// posting JSON to the base address named in the host's configuration through the card client's sender.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Xml.Serialization;
using SuperKarticaHelperUtil;

namespace InstantPaymentHelperUtil
{
    public static class InstantPaymentHelper
    {
        private static string basePath;

        public class PaymentReturnRequest
        {
            public string TerminalID;
            public string MerchantID;
            public string CashRegisterID;
            public DateTime TransactionDateTime;
            public string TransactionID;
        }

        public class PaymentReturnResponse
        {
            public bool IsOK;
            public HttpStatusCode httpStatusCode;
            public string ResponseCode;
            public string ResponseDescription;
            public string ErrorMessage;
        }

        public static void InitializePaths(bool testMode, string connectionString)
        {
            basePath = ConfigurationManager.AppSettings["InstantPaymentUrl"];
        }

        /// <summary>Turns a queued payload, written by XmlSerializer, back into the request of its operation.</summary>
        public static object DeserializePayload(string payload, byte operation)
        {
            if (operation != 8)
            {
                throw new NotSupportedException("Operation " + operation);
            }
            using (StringReader reader = new StringReader(payload))
            {
                return new XmlSerializer(typeof(PaymentReturnRequest)).Deserialize(reader);
            }
        }

        public static PaymentReturnResponse SystemPaymentReturn(string terminalId, string merchantId, string cashRegisterId, DateTime transactionDateTime, string transactionId)
        {
            PaymentReturnRequest request = new PaymentReturnRequest { TerminalID = terminalId, MerchantID = merchantId, CashRegisterID = cashRegisterId, TransactionDateTime = transactionDateTime, TransactionID = transactionId };
            HttpContent content = new StringContent(JsonSerializer.Serialize(request, SuperKarticaHelper.Json), Encoding.UTF8, "application/json");
            return SuperKarticaHelper.Post<PaymentReturnResponse>(basePath + "SystemPaymentReturn", null, null, content, (r, code) =>
            {
                r.httpStatusCode = code;
                r.IsOK = (int)code / 100 == 2 && r.ResponseCode == "00";
            });
        }
    }
}
