using System;
using System.Data;
using Albeno.Commons.ServiceContainer;
using System.Data.SqlClient;
using log4net;
using System.Reflection;
using System.Net;
using SuperKarticaHelperUtil;
using VR_API.ENUM;
using System.Data.OleDb;
using System.Text;
using VR_API.OBJECTS;
using InstantPaymentHelperUtil;
using System.Collections.Generic;

namespace Galromex.Integration.Renrorix
{
    /// <summary>
    /// Periodic service that resends pending loyalty and instant payment operations. It saves each
    /// outcome as either finished or one more retry.
    /// </summary>
    public class RenrorixReexportService : AbstractService, IPeriodicService
    {
        /// <summary>
        /// Log configurator.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        #region
        /// <summary>
        /// Service initializer
        /// </summary>
        /// <param name="manager">service manager</param>
        public override void Initialize(IServiceManager manager)
        {
            // The manager is only stored here. All connection and API settings are read on each
            // cycle instead.
            this.Manager = manager;
        }
        /// <summary>
        /// Start method
        /// </summary>
        public override void Start()
        {
            Logger.Info("MPC Reexport Integration Service started.*************************************");
        }

        /// <summary>
        /// Stop method
        /// </summary>
        public override void Stop()
        {
            Logger.Info("MPC Reexport Integration Service stopped.*************************************");
        }

        /// <summary>
        /// Repeat method - here pending requests are resent to web service at regular interval and their status is updated in local database
        /// </summary>
        public void Repeat()
        {
            // Any exception that escapes a cycle is logged and then rethrown as
            // ServiceRepeatingException, so the service host sees that the cycle failed. Failures
            // of single rows are caught further down and do not reach this point.
            try
            {
                Read();
            }
            catch (Exception exc)
            {
                Logger.Error("MPCReexportIntegrationException has been caught during data export.", exc);
                throw new ServiceRepeatingException("MPCReexportIntegrationException has been caught during data export.", exc);
            }
        }
        #endregion
        #region Methods

        /// <summary>
        /// Initial read method.
        /// </summary>
        public void Read()
        {
            Logger.Info("Repeat cycle started.**************************************");
            //logovanje je u metodi
            MainMethod();

            Logger.Info("Repeat cycle finished.*************************************");
        }

        /// <summary>
        /// Reads the pending data first and sends only when the read succeeded.
        /// </summary>
        private void MainMethod()
        {
            DataSet ds = ProcitajPodatke();

            if (ds == null)
                return;


            PosaljiPodatke(ds);
        }

        /// <summary>
        /// Configures the external helpers from the returned tables, then processes each pending
        /// row. One row failing does not stop the rest.
        /// </summary>
        private void PosaljiPodatke(DataSet ds)
        {

            // The stored procedure must return exactly four tables: pending rows in table 0, two
            // credential parts in tables 1 and 2, and settings in table 3. Any other count skips
            // the whole cycle without touching a single row.
            if (ds.Tables.Count != 4)
            {
                Logger.Error(@"Broj vracenih tabela razlicit od 4");
                return;
            }

            // The API user name and password are assembled from table 1 and table 2 and then
            // converted. Both tables have to come from the same stored procedure call.
            WebConfiguratorSuperCard wcSuperCard = new WebConfiguratorSuperCard(new WebConfiguratorSuperCard().Concatenate(ds.Tables[1]), new WebConfiguratorSuperCard().Concatenate(ds.Tables[2]), true);
            Konfiguracija.ApiUserName = ((IWebConfigurator)wcSuperCard).UserNameConverted;
            Konfiguracija.ApiPassword = ((IWebConfigurator)wcSuperCard).PasswordConverted;
            // The settings from table 3 apply only when it has exactly one row. With zero rows or
            // several, test mode is off, both timeouts are 10000 and the URL and token are empty.
            Konfiguracija.TestMode = ds.Tables[3].Rows.Count==1?ds.Tables[3].Rows[0].Field<bool>("IsTest"):false;
            Konfiguracija.Timeout = ds.Tables[3].Rows.Count == 1 ? ds.Tables[3].Rows[0].Field<int>("Tout") : 10000;
            Konfiguracija.PrimaryUrlVR = ds.Tables[3].Rows.Count == 1 ? ds.Tables[3].Rows[0].Field<string>("PrimaryUrlVR") : "";
            Konfiguracija.TokenVR = ds.Tables[3].Rows.Count == 1 ? ds.Tables[3].Rows[0].Field<string>("TokenVR") : "";
            Konfiguracija.TimeoutVR = ds.Tables[3].Rows.Count == 1 ? ds.Tables[3].Rows[0].Field<int>("TimeoutVR") : 10000;
            // The storage type is reset every cycle, so a value from an earlier cycle never
            // carries over. If the settings row is missing, or the text does not parse as an enum
            // member, the default stays.
            Konfiguracija.StorageTypeVR = default(VReceiptStorageType);
            VReceiptStorageType storageType;
            if (ds.Tables[3].Rows.Count == 1 && Enum.TryParse(ds.Tables[3].Rows[0].Field<string>("StorageTypeVR"), out storageType))
            {
                Konfiguracija.StorageTypeVR = storageType;
            }



            // This connection string is built the same way as in ProcitajPodatke. Its instance is
            // appended as server\instance only when the instance is not empty.
            var connectionString = new SqlConnectionStringBuilder();
            connectionString.DataSource = Konfiguracija.Server;
            if (Konfiguracija.Instance != "")
            {
                connectionString.DataSource += "\\" + Konfiguracija.Instance;
            }
            connectionString.InitialCatalog = Konfiguracija.Database;
            connectionString.UserID = Konfiguracija.Username;
            connectionString.Password = Konfiguracija.Password;

            // Paths and timeout are set again on every cycle before any request, so test mode and
            // timeout read from table 3 take effect in the same cycle.
            SuperKarticaHelper.InitializePaths(Konfiguracija.TestMode, null, 1, 4, "",60);//ogranicavamo isto kao i za web uploader
            SuperKarticaHelper.SetTimeout(Konfiguracija.Timeout);

            //za instant payment se koristi baza Galromex
            connectionString.InitialCatalog = "Galromex";
            InstantPaymentHelper.InitializePaths(Konfiguracija.TestMode, connectionString.ConnectionString);
            connectionString.InitialCatalog = Konfiguracija.Database;

            // Each row has its own try block. A failed deserialization, parse or request is logged
            // and the loop moves on to the next row. The failing row gets no database update, so
            // it keeps its stored retry count and finished state.
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                // This is the row key of the pending operation. It is passed back unchanged as
                // @Pk_Id when the outcome is saved.
                int Fk_Id_TipOperacije = dr.Field<int>("Pk_Id");
                string payload = dr.Field<string>("Payload");
                int retryCount = dr.Field<int>("RetryCount");
                byte tipOperacije = dr.Field<byte>("TipOperacije");
                // A database NULL becomes a C# null here. Several branches below use null to mean
                // that no extra data exists.
                string payload2 = dr.IsNull("Payload2") ? null : dr.Field<string>("Payload2");

                try
                {
                    // The branch for the operation type decides this flag, and the flag alone
                    // chooses between finishing the row and counting another retry.
                    bool finished = false;

                    if (tipOperacije == (byte)1)//SET TRANSACTION ON
                    {
                        // The main request is always deserialized from Payload with the extra flag
                        // set to false.
                        SuperKarticaHelper.RequestSetTransaction req = (SuperKarticaHelper.RequestSetTransaction)SuperKarticaHelper.DeserializePayload(payload, tipOperacije, false);

                        SuperKarticaHelper.AdditionalSerializationDataOfflineSetTransaction additionalData = new SuperKarticaHelper.AdditionalSerializationDataOfflineSetTransaction();
                        // When Payload2 is NULL, the extra receipt data stays as a freshly
                        // constructed object with its default field values.
                        if (payload2 != null)
                        {
                            additionalData = (SuperKarticaHelper.AdditionalSerializationDataOfflineSetTransaction)SuperKarticaHelper.DeserializePayload(payload, tipOperacije, true);
                        }


                        var rspset = SuperKarticaHelper.SET_TRANSACTION(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, req.transaction.transactionData.transactionTypeId, req.transaction.transactionData.cardCode, req.transaction.transactionData.transactionCode, req.transaction.transactionData.expiryDate, req.transaction.transactionData.transactionDate, req.transaction.transactionData.terminalCode, req.transaction.transactionData.locationCode, req.transaction.transactionItems, req.transaction.transactionItemProducts, additionalData.Fk_RacunZaglavlje, additionalData.amount, additionalData.archiveDocumentId, additionalData.currencyCode,additionalData.qr,null);
                        finished = rspset.IsOK;

                        // Only these four HTTP statuses count as temporary. The row stays pending
                        // and its retry count goes up. Every other outcome, success or rejection,
                        // marks the row finished, so a rejected operation is logged once and never
                        // resent.
                        if (rspset.httpStatusCode == HttpStatusCode.RequestTimeout || rspset.httpStatusCode == HttpStatusCode.GatewayTimeout || rspset.httpStatusCode == HttpStatusCode.ServiceUnavailable || rspset.httpStatusCode == HttpStatusCode.InternalServerError)
                        {
                            //za ove statuse nastavi sa ponavljanjem
                            finished = false;
                        }
                        else
                        {
                            if (!rspset.IsOK)
                            {
                                string greska = @"HttpCode:{0};ResultCode:{1};Status:{2}";
                                string status = "";
                                if (rspset.status != null)
                                {
                                    status = "[" + rspset.status.statusId + "]" + rspset.status.name + ";" + rspset.status.description;
                                }
                                Logger.Error(string.Format(greska, rspset.httpStatusCode, rspset.resultCode, status));
                            }

                            finished = true;
                        }

                        Logger.Info("Dijagnostika:" + GetString(rspset));
                    }
                    else if (tipOperacije == (byte)2)//REVERSE TRANSACTION
                    {
                        // A reversal is sent with the stored payload as is, with no
                        // deserialization.
                        var rspret = SuperKarticaHelper.Reverse_Transaction(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, payload,null,null);
                        finished = rspret.IsOK;

                        if (rspret.httpStatusCode == HttpStatusCode.RequestTimeout || rspret.httpStatusCode == HttpStatusCode.GatewayTimeout || rspret.httpStatusCode == HttpStatusCode.ServiceUnavailable || rspret.httpStatusCode == HttpStatusCode.InternalServerError)
                        {
                            //za ove statuse nastavi sa ponavljanjem
                            finished = false;
                        }
                        else
                        {
                            if (!rspret.IsOK)
                            {
                                string greska = @"HttpCode:{0};ResultCode:{1};Status:{2}";
                                string status = "";
                                if (rspret.status != null)
                                {
                                    status = "[" + rspret.status.statusId + "]" + rspret.status.name + ";" + rspret.status.description;
                                }
                                Logger.Error(string.Format(greska, rspret.httpStatusCode, rspret.resultCode, status));
                            }

                            finished = true;
                        }

                        Logger.Info("Dijagnostika:" + GetString(rspret));
                    }
                    else if (tipOperacije == (byte)3)//CANCEL PAYMENT
                    {
                        // A payment cancellation also passes the stored payload through unchanged.
                        var rspcanc = SuperKarticaHelper.Cancel_Payment(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, payload);
                        finished = rspcanc.IsOK;

                        if (rspcanc.httpStatusCode == HttpStatusCode.RequestTimeout || rspcanc.httpStatusCode == HttpStatusCode.GatewayTimeout || rspcanc.httpStatusCode == HttpStatusCode.ServiceUnavailable || rspcanc.httpStatusCode == HttpStatusCode.InternalServerError)
                        {
                            //za ove statuse nastavi sa ponavljanjem
                            finished = false;
                        }
                        else
                        {
                            if (!rspcanc.IsOK)
                            {
                                string greska = @"HttpCode:{0};ResultCode:{1};Status:{2}";
                                string status = "";
                                if (rspcanc.status != null)
                                {
                                    status = "[" + rspcanc.status.statusId + "]" + rspcanc.status.name + ";" + rspcanc.status.description;
                                }
                                Logger.Error(string.Format(greska, rspcanc.httpStatusCode, rspcanc.resultCode, status));
                            }

                            finished = true;
                        }

                        Logger.Info("Dijagnostika:" + GetString(rspcanc));
                    }
                    else if (tipOperacije == (byte)4)//SET VIRTUAL RECEIPT BILL
                    {
                        List<SuperKarticaHelper.ARCHIVE_DOCUMENT_REQUEST> ardr = (List<SuperKarticaHelper.ARCHIVE_DOCUMENT_REQUEST>)SuperKarticaHelper.DeserializePayload(payload, tipOperacije, false);

                        // The receipt bill payload is deserialized into a list of archive document
                        // requests and sent in one call.
                        var rspprdm = SuperKarticaHelper.SET_VIRTUAL_RECEIPT_BILL(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, ardr, false);
                        finished = rspprdm.IsOK;

                        if (rspprdm.httpStatusCode == HttpStatusCode.RequestTimeout || rspprdm.httpStatusCode == HttpStatusCode.GatewayTimeout || rspprdm.httpStatusCode == HttpStatusCode.ServiceUnavailable || rspprdm.httpStatusCode == HttpStatusCode.InternalServerError)
                        {
                            //za ove statuse nastavi sa ponavljanjem
                            finished = false;
                            // For type 4, payload2 is reused as the result text saved with the
                            // row. On a temporary failure it becomes the status name, for example
                            // "GatewayTimeout".
                            payload2 = Enum.GetName(typeof(HttpStatusCode), rspprdm.httpStatusCode);
                        }
                        else if (!rspprdm.IsOK && rspprdm.transactions != null && rspprdm.transactions.Count == 1 && rspprdm.transactions[0].transaction_flag == "4" && rspprdm.transactions[0].transaction_error == "-20045")
                        {
                            //za ovaj status nastavi sa ponavljanjem
                            finished = false;
                            payload2 = rspprdm.transactions[0].transaction_error + " " + rspprdm.transactions[0].transaction_text;
                        }
                        else
                        {
                            if (!rspprdm.IsOK)
                            {
                                string greska = @"HttpCode:{0};Status:{1}";
                                string status = "";
                                if (rspprdm.status != null)
                                {
                                    status = "[" + rspprdm.status + "]" + rspprdm.errorCode;
                                }
                                // The transaction error text replaces payload2 only when exactly
                                // one transaction came back with a flag other than "0". Otherwise
                                // the row keeps the Payload2 value it was read with.
                                if (rspprdm.transactions != null && rspprdm.transactions.Count == 1 && rspprdm.transactions[0].transaction_flag != "0")
                                {
                                    payload2 = rspprdm.transactions[0].transaction_error + " " + rspprdm.transactions[0].transaction_text;
                                }
                                Logger.Error(string.Format(greska, rspprdm.httpStatusCode, status));
                            }
                            else
                            {
                                // A successful receipt bill stores the literal "OK" as its result
                                // text.
                                payload2 = "OK";
                            }

                            finished = true;
                        }

                        Logger.Info("Dijagnostika:" + GetString(rspprdm));
                    }
                    else if (tipOperacije == (byte)5)//CANCEL REDEEM OFFER
                    {
                        string[] redeemOffers = null;
                        // Types 5, 6, 10 and 13 read their optional lists from Payload2. If
                        // Payload2 is NULL, null is passed to the request instead.
                        if (payload2 != null)
                        {
                            redeemOffers = ((SuperKarticaHelper.RequestCancelRedeemOffer)SuperKarticaHelper.DeserializePayload(payload2, tipOperacije, false)).redeemOffers;
                        }

                        var rspcrdm = SuperKarticaHelper.CANCEL_REDEEM_OFFER(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, payload, redeemOffers);
                        finished = rspcrdm.IsOK;

                        if (rspcrdm.httpStatusCode == HttpStatusCode.RequestTimeout || rspcrdm.httpStatusCode == HttpStatusCode.GatewayTimeout || rspcrdm.httpStatusCode == HttpStatusCode.ServiceUnavailable || rspcrdm.httpStatusCode == HttpStatusCode.InternalServerError)
                        {
                            //za ove statuse nastavi sa ponavljanjem
                            finished = false;
                        }
                        else
                        {
                            if (!rspcrdm.IsOK)
                            {
                                string greska = @"HttpCode:{0};ResultCode:{1};Status:{2}";
                                string status = "";
                                if (rspcrdm.status != null)
                                {
                                    status = "[" + rspcrdm.status.statusId + "]" + rspcrdm.status.name + ";" + rspcrdm.status.description;
                                }
                                Logger.Error(string.Format(greska, rspcrdm.httpStatusCode, rspcrdm.resultCode, status));
                            }

                            finished = true;
                        }

                        Logger.Info("Dijagnostika:" + GetString(rspcrdm));
                    }
                    else if (tipOperacije == (byte)6)//CONFIRM REDEEM OFFER
                    {
                        long[] subjectOfferIds = null;
                        if (payload2 != null)
                        {
                            subjectOfferIds = ((SuperKarticaHelper.RequestConfirmRedeemOffer)SuperKarticaHelper.DeserializePayload(payload2, tipOperacije, false)).subjectOfferIds;
                        }

                        // Payload must hold a whole number that fits in a long. Otherwise
                        // long.Parse throws, the outer catch logs it, and the row is left as it
                        // is. The same holds for types 10 and 13.
                        var rspcrdm = SuperKarticaHelper.CONFIRM_REDEEM_OFFER(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, long.Parse(payload), subjectOfferIds);
                        finished = rspcrdm.IsOK;

                        if (rspcrdm.httpStatusCode == HttpStatusCode.RequestTimeout || rspcrdm.httpStatusCode == HttpStatusCode.GatewayTimeout || rspcrdm.httpStatusCode == HttpStatusCode.ServiceUnavailable || rspcrdm.httpStatusCode == HttpStatusCode.InternalServerError)
                        {
                            //za ove statuse nastavi sa ponavljanjem
                            finished = false;
                        }
                        else
                        {
                            if (!rspcrdm.IsOK)
                            {
                                string greska = @"HttpCode:{0};ResultCode:{1};Status:{2}";
                                string status = "";
                                if (rspcrdm.status != null)
                                {
                                    status = "[" + rspcrdm.status.statusId + "]" + rspcrdm.status.name + ";" + rspcrdm.status.description;
                                }
                                Logger.Error(string.Format(greska, rspcrdm.httpStatusCode, rspcrdm.resultCode, status));
                            }

                            finished = true;
                        }

                        Logger.Info("Dijagnostika:" + GetString(rspcrdm));
                    }
                    else if (tipOperacije == (byte)8)//INSTANT PAYMENT RETURN
                    {

                        // Instant payment returns go through a separate helper, initialized
                        // earlier with the Galromex connection string, and their payload is
                        // deserialized by that helper.
                        var data = (InstantPaymentHelper.PaymentReturnRequest)InstantPaymentHelper.DeserializePayload(payload,tipOperacije);
                        InstantPaymentHelper.PaymentReturnResponse resp = InstantPaymentHelper.SystemPaymentReturn(data.TerminalID, data.MerchantID, data.CashRegisterID, data.TransactionDateTime, data.TransactionID);
                        finished = resp.IsOK;

                        if (resp.httpStatusCode == HttpStatusCode.RequestTimeout || resp.httpStatusCode == HttpStatusCode.GatewayTimeout || resp.httpStatusCode == HttpStatusCode.ServiceUnavailable || resp.httpStatusCode == HttpStatusCode.InternalServerError)
                        {
                            //za ove statuse nastavi sa ponavljanjem
                            finished = false;
                        }
                        else
                        {
                            if (!resp.IsOK)
                            {
                                string greska = @"HttpCode:{0};ResponseCode:{1};ResponseDescription:{2};ErrorMessage:{3}";
                                Logger.Error(string.Format(greska, resp.httpStatusCode, resp.ResponseCode, resp.ResponseDescription,resp.ErrorMessage));
                            }

                            finished = true;
                        }

                        // This branch logs the raw payload, because its response type has no
                        // GetString overload.
                        Logger.Info("Dijagnostika payload:" + payload);
                    }
                    else if (tipOperacije == (byte)9)//CANCEL COUPON REDEMPTION
                    {
                        // A coupon redemption cancellation sends the stored payload unchanged.
                        var rspcrdm = SuperKarticaHelper.CANCEL_COUPON_REDEMPTION(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, payload);
                        finished = rspcrdm.IsOK;

                        if (rspcrdm.httpStatusCode == HttpStatusCode.RequestTimeout || rspcrdm.httpStatusCode == HttpStatusCode.GatewayTimeout || rspcrdm.httpStatusCode == HttpStatusCode.ServiceUnavailable || rspcrdm.httpStatusCode == HttpStatusCode.InternalServerError)
                        {
                            //za ove statuse nastavi sa ponavljanjem
                            finished = false;
                        }
                        else
                        {
                            if (!rspcrdm.IsOK)
                            {
                                string greska = @"HttpCode:{0};ResultCode:{1};Status:{2}";
                                string status = "";
                                if (rspcrdm.status != null)
                                {
                                    status = "[" + rspcrdm.status.statusId + "]" + rspcrdm.status.name + ";" + rspcrdm.status.description;
                                }
                                Logger.Error(string.Format(greska, rspcrdm.httpStatusCode, rspcrdm.resultCode, status));
                            }

                            finished = true;
                        }

                        Logger.Info("Dijagnostika:" + GetString(rspcrdm));
                    }
                    else if (tipOperacije == (byte)10)//CONFIRM COUPON REDEMPTION
                    {
                        long[] couponRedemptionItemIds = null;
                        if (payload2 != null)
                        {
                            couponRedemptionItemIds = ((SuperKarticaHelper.RequestConfirmCouponRedemption)SuperKarticaHelper.DeserializePayload(payload2, tipOperacije, false)).couponRedemptionItemIds;
                        }

                        var rspcrdm = SuperKarticaHelper.CONFIRM_COUPON_REDEMPTION(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, long.Parse(payload), couponRedemptionItemIds);
                        finished = rspcrdm.IsOK;

                        if (rspcrdm.httpStatusCode == HttpStatusCode.RequestTimeout || rspcrdm.httpStatusCode == HttpStatusCode.GatewayTimeout || rspcrdm.httpStatusCode == HttpStatusCode.ServiceUnavailable || rspcrdm.httpStatusCode == HttpStatusCode.InternalServerError)
                        {
                            //za ove statuse nastavi sa ponavljanjem
                            finished = false;
                        }
                        else
                        {
                            if (!rspcrdm.IsOK)
                            {
                                string greska = @"HttpCode:{0};ResultCode:{1};Status:{2}";
                                string status = "";
                                if (rspcrdm.status != null)
                                {
                                    status = "[" + rspcrdm.status.statusId + "]" + rspcrdm.status.name + ";" + rspcrdm.status.description;
                                }
                                Logger.Error(string.Format(greska, rspcrdm.httpStatusCode, rspcrdm.resultCode, status));
                            }

                            finished = true;
                        }

                        Logger.Info("Dijagnostika:" + GetString(rspcrdm));
                    }
                    else if (tipOperacije == (byte)12)//CANCEL OFFER REDEMPTION
                    {
                        // An offer redemption cancellation sends the stored payload unchanged.
                        var rspcrdm = SuperKarticaHelper.CANCEL_OFFER_REDEMPTION(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, payload);
                        finished = rspcrdm.IsOK;

                        if (rspcrdm.httpStatusCode == HttpStatusCode.RequestTimeout || rspcrdm.httpStatusCode == HttpStatusCode.GatewayTimeout || rspcrdm.httpStatusCode == HttpStatusCode.ServiceUnavailable || rspcrdm.httpStatusCode == HttpStatusCode.InternalServerError)
                        {
                            //za ove statuse nastavi sa ponavljanjem
                            finished = false;
                        }
                        else
                        {
                            if (!rspcrdm.IsOK)
                            {
                                string greska = @"HttpCode:{0};ResultCode:{1};Status:{2}";
                                string status = "";
                                if (rspcrdm.status != null)
                                {
                                    status = "[" + rspcrdm.status.statusId + "]" + rspcrdm.status.name + ";" + rspcrdm.status.description;
                                }
                                Logger.Error(string.Format(greska, rspcrdm.httpStatusCode, rspcrdm.resultCode, status));
                            }

                            finished = true;
                        }

                        Logger.Info("Dijagnostika:" + GetString(rspcrdm));
                    }
                    else if (tipOperacije == (byte)13)//CONFIRM OFFER REDEMPTION
                    {
                        SuperKarticaHelper.CONFIRM_OFFER_REDEMPTION_ITEM_INPUT[] subjectOfferIds = null;
                        if (payload2 != null)
                        {
                            subjectOfferIds = ((SuperKarticaHelper.RequestConfirmOfferRedemption)SuperKarticaHelper.DeserializePayload(payload2, tipOperacije, false)).offerRedemptionItems;
                        }

                        var rspcrdm = SuperKarticaHelper.CONFIRM_OFFER_REDEMPTION(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, long.Parse(payload),subjectOfferIds);
                        finished = rspcrdm.IsOK;

                        if (rspcrdm.httpStatusCode == HttpStatusCode.RequestTimeout || rspcrdm.httpStatusCode == HttpStatusCode.GatewayTimeout || rspcrdm.httpStatusCode == HttpStatusCode.ServiceUnavailable || rspcrdm.httpStatusCode == HttpStatusCode.InternalServerError)
                        {
                            //za ove statuse nastavi sa ponavljanjem
                            finished = false;
                        }
                        else
                        {
                            if (!rspcrdm.IsOK)
                            {
                                string greska = @"HttpCode:{0};ResultCode:{1};Status:{2}";
                                string status = "";
                                if (rspcrdm.status != null)
                                {
                                    status = "[" + rspcrdm.status.statusId + "]" + rspcrdm.status.name + ";" + rspcrdm.status.description;
                                }
                                Logger.Error(string.Format(greska, rspcrdm.httpStatusCode, rspcrdm.resultCode, status));
                            }

                            finished = true;
                        }

                        Logger.Info("Dijagnostika:" + GetString(rspcrdm));
                    }
                    else
                    {
                        // An operation type with no branch throws. The outer catch logs it and the
                        // row is never updated.
                        throw new NotSupportedException();
                    }

                    // Each row opens its own connection for the update. A failed update for one
                    // row therefore cannot affect the connection used for the next.
                    using (SqlConnection cnnnew = new SqlConnection(connectionString.ConnectionString))
                    {
                        using (SqlCommand cmdnew = new SqlCommand("sp_UpdateLayaltyTransactionForRetry", cnnnew))
                        {
                            cmdnew.CommandType = CommandType.StoredProcedure;
                            // A timeout this close to int.MaxValue seconds means the update
                            // effectively never times out from the client side.
                            cmdnew.CommandTimeout = 2147483646;

                            cmdnew.Parameters.Add(new SqlParameter("@Pk_Id", Fk_Id_TipOperacije));


                            try
                            {
                                // A finished row keeps its retry count, and an unfinished one is
                                // written back one higher. For example, a row read with RetryCount
                                // 3 that times out again is saved with 4 and Finished false.
                                if (finished)
                                {
                                    cmdnew.Parameters.Add(new SqlParameter("@RetryCount", retryCount));
                                    cmdnew.Parameters.Add(new SqlParameter("@Finished", true));
                                }
                                else
                                {
                                    cmdnew.Parameters.Add(new SqlParameter("@RetryCount", retryCount + 1));
                                    cmdnew.Parameters.Add(new SqlParameter("@Finished", false));
                                }

                                // Only virtual receipt bills (type 4) send @Payload2, so for them
                                // the result text written into payload2 above is stored back on
                                // the row.
                                if (tipOperacije == (byte)4)
                                {
                                    cmdnew.Parameters.Add(new SqlParameter("@Payload2", payload2));
                                }



                                cnnnew.Open();

                                cmdnew.ExecuteNonQuery();

                                if (cnnnew.State != ConnectionState.Closed)
                                {
                                    cnnnew.Close();
                                }

                                Logger.Info("Izvrsen retry");

                            }
                            catch (Exception exc)
                            {
                                if (cnnnew.State != ConnectionState.Closed)
                                {
                                    cnnnew.Close();
                                }

                                Logger.Error("Greska pri izvrsenju procedure",exc);
                            }
                        }
                    }
                }
                catch(Exception exc)
                {
                    Logger.Error("Greska pri ponavljanju", exc);
                }
            }
        }
        /// <summary>
        /// Each GetString overload reads the static DebuggerHelper fields. It has to be called
        /// right after the request it describes, before another helper call overwrites them.
        /// </summary>
        private string GetString(SuperKarticaHelper.ResponseSetTransaction respset)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respset.httpStatusCode + ",resultCode:" + respset.resultCode + ",errorCode:" + respset.errorCode + ",errorMessage:" + respset.errorMessage);
            if (respset.status != null)
            {
                sb.Append("Status:" + respset.status.statusId.ToString() + " " + respset.status.name + " " + respset.status.description);
            }


            return sb.ToString();
        }
        private string GetString(SuperKarticaHelper.ResponseReverseTransaction resprev)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + resprev.httpStatusCode + ",resultCode:" + resprev.resultCode + ",errorCode:" + resprev.errorCode + ",errorMessage:" + resprev.errorMessage);
            if (resprev.status != null)
            {
                sb.Append("Status:" + resprev.status.statusId.ToString() + " " + resprev.status.name + " " + resprev.status.description);
            }


            return sb.ToString();
        }
        private string GetString(SuperKarticaHelper.ResponseCancelPayment respcancel)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respcancel.httpStatusCode + ",resultCode:" + respcancel.resultCode + ",errorCode:" + respcancel.errorCode + ",errorMessage:" + respcancel.errorMessage);
            if (respcancel.status != null)
            {
                sb.Append("Status:" + respcancel.status.statusId.ToString() + " " + respcancel.status.name + " " + respcancel.status.description);
            }


            return sb.ToString();
        }
        private string GetString(SuperKarticaHelper.ResponseSetVirtualReceiptBill resprdm)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            // Receipt bill responses have no result code or status object, so this overload lists
            // the document and flag of each returned transaction instead.
            sb.AppendLine("HttpStatusCode:" + resprdm.httpStatusCode +",errorCode:"+resprdm.errorCode);
            if (resprdm.transactions != null && resprdm.transactions.Count > 0)
            {
                foreach (var tran in resprdm.transactions)
                {
                    sb.AppendLine("Document_Id: " + tran.document_id +
                        ",Transaction_Flag:"+tran.transaction_flag);
                }
            }


            return sb.ToString();
        }
        private string GetString(SuperKarticaHelper.ResponseCancelRedeemOffer respcrdm)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respcrdm.httpStatusCode + ",resultCode:" + respcrdm.resultCode + ",errorCode:" + respcrdm.errorCode + ",errorMessage:" + respcrdm.errorMessage);
            if (respcrdm.status != null)
            {
                sb.Append("Status:" + respcrdm.status.statusId.ToString() + " " + respcrdm.status.name + " " + respcrdm.status.description);
            }


            return sb.ToString();
        }
        private string GetString(SuperKarticaHelper.ResponseConfirmRedeemOffer respcrdm)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respcrdm.httpStatusCode + ",resultCode:" + respcrdm.resultCode + ",errorCode:" + respcrdm.errorCode + ",errorMessage:" + respcrdm.errorMessage);
            if (respcrdm.status != null)
            {
                sb.Append("Status:" + respcrdm.status.statusId.ToString() + " " + respcrdm.status.name + " " + respcrdm.status.description);
            }


            return sb.ToString();
        }

        private string GetString(SuperKarticaHelper.ResponseCancelCouponRedemption respcrdm)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respcrdm.httpStatusCode + ",resultCode:" + respcrdm.resultCode + ",errorCode:" + respcrdm.errorCode + ",errorMessage:" + respcrdm.errorMessage);
            if (respcrdm.status != null)
            {
                sb.Append("Status:" + respcrdm.status.statusId.ToString() + " " + respcrdm.status.name + " " + respcrdm.status.description);
            }


            return sb.ToString();
        }
        private string GetString(SuperKarticaHelper.ResponseConfirmCouponRedemption respcrdm)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respcrdm.httpStatusCode + ",resultCode:" + respcrdm.resultCode + ",errorCode:" + respcrdm.errorCode + ",errorMessage:" + respcrdm.errorMessage);
            if (respcrdm.status != null)
            {
                sb.Append("Status:" + respcrdm.status.statusId.ToString() + " " + respcrdm.status.name + " " + respcrdm.status.description);
            }


            return sb.ToString();
        }

        private string GetString(SuperKarticaHelper.ResponseCancelOfferRedemption respcrdm)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respcrdm.httpStatusCode + ",resultCode:" + respcrdm.resultCode + ",errorCode:" + respcrdm.errorCode + ",errorMessage:" + respcrdm.errorMessage);
            if (respcrdm.status != null)
            {
                sb.Append("Status:" + respcrdm.status.statusId.ToString() + " " + respcrdm.status.name + " " + respcrdm.status.description);
            }


            return sb.ToString();
        }
        private string GetString(SuperKarticaHelper.ResponseConfirmOfferRedemption respcrdm)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respcrdm.httpStatusCode + ",resultCode:" + respcrdm.resultCode + ",errorCode:" + respcrdm.errorCode + ",errorMessage:" + respcrdm.errorMessage);
            if (respcrdm.status != null)
            {
                sb.Append("Status:" + respcrdm.status.statusId.ToString() + " " + respcrdm.status.name + " " + respcrdm.status.description);
            }


            return sb.ToString();
        }
        /// <summary>
        /// Loads the pending operations and their configuration in a single stored procedure call.
        /// Returns null when the call fails, and the caller then skips the cycle.
        /// </summary>
        private DataSet ProcitajPodatke()
        {
            var connectionString = new SqlConnectionStringBuilder();
            connectionString.DataSource = Konfiguracija.Server;
            if (Konfiguracija.Instance != "")
            {
                connectionString.DataSource += "\\" + Konfiguracija.Instance;
            }
            connectionString.InitialCatalog = Konfiguracija.Database;
            connectionString.UserID = Konfiguracija.Username;
            connectionString.Password = Konfiguracija.Password;
            
            using (SqlConnection cnn = new SqlConnection(connectionString.ConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand("sp_PageLayaltyTransactionForRetry", cnn))
                {
                    DataSet dsResult = new DataSet();
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The same near-unlimited timeout as the update, so a slow read is not cut off
                    // by the client.
                    cmd.CommandTimeout = 2147483646;
                    try
                    {
                        var sqlDA = new SqlDataAdapter(cmd);
                        sqlDA.Fill(dsResult);

                        if (cnn.State != ConnectionState.Closed)
                        {
                            cnn.Close();
                        }
                        sqlDA.Dispose();

                        Logger.Info("Uspesno dovuceni podaci za ponavljanje");

                        return dsResult;
                    }
                    catch (Exception ex)
                    {
                        if (cnn.State != ConnectionState.Closed)
                        {
                            cnn.Close();
                        }
                        dsResult.Dispose();
                        // Connection details are logged to diagnose the failure, with the password
                        // replaced by asterisks.
                        Logger.Info(string.Format("Server:{0},Instanca:{1},Username:{2},Password:{3},Database:{4},SifraPreduzeca:{5},Jezik_Id:{6}", Konfiguracija.Server, Konfiguracija.Instance, Konfiguracija.Username, "***", Konfiguracija.Database, Konfiguracija.SifraPreduzeca, Konfiguracija.Jezik_Id));
                        Logger.Error("Greska pri citanju podataka iz sp_PageLayaltyTransactionForRetry", ex);
                        // Null means nothing could be read, which is different from an empty
                        // result. MainMethod checks for it before sending.
                        return null;
                    }

                }
            }
        }
        #endregion
    }

}
