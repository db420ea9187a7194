// Stand-in for the card provider's and the instant-payment provider's HTTP APIs: checks each request, keeps what
// it accepts in memory and in a journal file (one JSON line a request) and answers from what it holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace CardApiStandIn
{
    public class ApiServer : IDisposable
    {
        private static readonly string[] MasterData = { "SET_LOCATION", "SET_PRODUCT", "SET_PAYMENT_METHOD", "SET_PRODUCER", "SET_SUPPLIER", "SET_PROMOTION" };
        private static readonly Dictionary<string, string> RequiredId = new Dictionary<string, string>
        {
            { "Reverse_Transaction", "transactionCode" },
            { "Cancel_Payment", "transactionCode" },
            { "CANCEL_REDEEM_OFFER", "transactionCode" },
            { "CANCEL_COUPON_REDEMPTION", "transactionCode" },
            { "CANCEL_OFFER_REDEMPTION", "transactionCode" },
            { "CONFIRM_REDEEM_OFFER", "offerId" },
            { "CONFIRM_COUPON_REDEMPTION", "couponRedemptionId" },
            { "CONFIRM_OFFER_REDEMPTION", "offerRedemptionId" },
        };

        private readonly string journalFile;
        private readonly object sync = new object();
        private readonly List<Request> received = new List<Request>();
        private readonly HashSet<string> returnedPayments = new HashSet<string>();
        private HttpListener listener;

        public class Request
        {
            public string Operation;
            public string Query;
            public int Status;
            public string Body;
        }

        public ApiServer(string journalFile)
        {
            this.journalFile = journalFile;
        }

        /// <summary>Every request answered so far, in arrival order.</summary>
        public List<Request> Received
        {
            get { lock (sync) { return received.ToList(); } }
        }

        /// <summary>Listens on http://127.0.0.1:port/; port 0 takes a free one. Returns the port.</summary>
        public int Start(int port)
        {
            if (port == 0)
            {
                port = FreePort();
            }
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return port;
        }

        /// <summary>A loopback port where nothing listens at the moment.</summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Stop()
        {
            listener?.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        private void Accept()
        {
            try
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }
            catch (HttpListenerException)
            {
            }
            catch (InvalidOperationException)
            {
                // Closed between IsListening and GetContext (ObjectDisposedException is one too).
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string operation = context.Request.Url.Segments.Last();
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            int status;
            JsonNode answer;
            lock (sync)
            {
                answer = Answer(operation, context.Request, body, out status);
                Request request = new Request { Operation = operation, Query = context.Request.Url.Query, Status = status, Body = body };
                received.Add(request);
                File.AppendAllText(journalFile, JsonSerializer.Serialize(new { time = DateTime.Now, operation, query = request.Query, status, request = body, response = answer }) + Environment.NewLine);
            }
            context.Response.StatusCode = status;
            if (answer != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        private JsonNode Answer(string operation, HttpListenerRequest request, string body, out int status)
        {
            status = 400;
            bool instant = operation == "SystemPaymentReturn";
            if (!instant && !HasCredentials(request.Headers["Authorization"]))
            {
                status = 401;
                return null;
            }
            bool file = operation == "PRODUCTS" || operation == "BARCODES";
            JsonNode json = null;
            if (!file)
            {
                try
                {
                    json = JsonNode.Parse(body);
                }
                catch (JsonException)
                {
                    return null;
                }
            }

            string missing = file ? MissingInFile(body) : Missing(operation, json);
            if (missing != null)
            {
                return new JsonObject { ["resultCode"] = 1, ["errorCode"] = "MISSING_DATA", ["errorMessage"] = missing };
            }
            status = 200;
            if (instant)
            {
                string transactionId = (string)json["TransactionID"];
                bool accepted = returnedPayments.Add(transactionId);
                return new JsonObject
                {
                    ["ResponseCode"] = accepted ? "00" : "94",
                    ["ResponseDescription"] = accepted ? "Return of " + transactionId + " accepted" : "Transaction " + transactionId + " was already returned",
                };
            }
            if (operation == "SET_VIRTUAL_RECEIPT_BILL")
            {
                JsonArray transactions = new JsonArray();
                foreach (JsonNode document in json["documents"].AsArray())
                {
                    string id = (string)document?["document_id"];
                    transactions.Add(string.IsNullOrEmpty(id)
                        ? new JsonObject { ["document_id"] = id, ["transaction_flag"] = "1", ["transaction_error"] = "-1", ["transaction_text"] = "document_id is missing" }
                        : new JsonObject { ["document_id"] = id, ["transaction_flag"] = "0" });
                }
                bool allStored = transactions.All(t => (string)t["transaction_flag"] == "0");
                return new JsonObject { ["status"] = allStored ? 0 : 1, ["errorCode"] = allStored ? null : "DOCUMENT_ERROR", ["transactions"] = transactions };
            }
            int stored = received.Count(r => r.Operation == operation && r.Status == 200) + 1;
            return new JsonObject
            {
                ["resultCode"] = 0,
                ["status"] = new JsonObject { ["statusId"] = 1, ["name"] = "STORED", ["description"] = operation + " request " + stored + " stored" },
            };
        }

        private static bool HasCredentials(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.Ordinal))
            {
                return false;
            }
            string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2);
            return pair.Length == 2 && pair[0] != "" && pair[1] != "";
        }

        /// <summary>What the request lacks for its operation, or null.</summary>
        private static string Missing(string operation, JsonNode json)
        {
            if (MasterData.Contains(operation))
            {
                return MissingCode(json as JsonArray, operation);
            }
            switch (operation)
            {
                case "SET_PRODUCT_CATEGORY_HIERARCHY":
                    return (json as JsonArray)?.Select(h => MissingCode(h?["productCategories"] as JsonArray, "productCategories")).FirstOrDefault(m => m != null);
                case "SET_TRANSACTION":
                    return Empty(json?["transactionData"]?["cardCode"]) ? "transactionData.cardCode is missing" : null;
                case "SET_VIRTUAL_RECEIPT_BILL":
                    return json?["documents"] is JsonArray ? null : "documents are missing";
                case "SystemPaymentReturn":
                    return Empty(json?["TransactionID"]) ? "TransactionID is missing" : null;
            }
            string field;
            if (!RequiredId.TryGetValue(operation, out field))
            {
                return "unknown operation " + operation;
            }
            return Empty(json?[field]) ? field + " is missing" : null;
        }

        private static string MissingCode(JsonArray items, string what)
        {
            if (items == null)
            {
                return what + ": a list is expected";
            }
            int index = items.Select((item, i) => Empty(item?["code"]) ? i : -1).FirstOrDefault(i => i >= 0, -1);
            return index >= 0 ? what + "[" + index + "].code is missing" : null;
        }

        private static bool Empty(JsonNode value)
        {
            string text = value?.ToString();
            return string.IsNullOrWhiteSpace(text) || text == "0";
        }

        private static string MissingInFile(string body)
        {
            string[] lines = body.Split("\r\n");
            if (lines[0].Trim() == "")
            {
                return "the file has no header";
            }
            int fields = lines[0].Split(';').Length;
            for (int i = 1; i < lines.Length; i++)
            {
                if (i == lines.Length - 1 && lines[i] == "")
                {
                    break;
                }
                if (lines[i].Split(';').Length != fields)
                {
                    return "line " + (i + 1) + " has " + lines[i].Split(';').Length + " fields, the header " + fields;
                }
            }
            return null;
        }
    }
}
