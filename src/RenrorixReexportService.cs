/*
 * Replays operations queued in the database against remote APIs. Each Repeat call runs one cycle.
 * ProcitajPodatke reads a batch through sp_PageLayaltyTransactionForRetry. PosaljiPodatke then
 * loads credentials and settings from the returned tables into Konfiguracija, initialises
 * SuperKarticaHelper and InstantPaymentHelper, and walks the first table row by row. A row's
 * TipOperacije picks the remote call, and the HTTP status of the response decides whether
 * sp_UpdateLayaltyTransactionForRetry marks the row finished or raises its retry count. The
 * GetString overloads build the diagnostic text logged after each SuperKarticaHelper call.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml.Serialization;
using System.Data;
using System.Data.SqlClient;
using System.Text;

using Europos.Commons.ServiceContainer;
using log4net;

using System.Collections.Generic;

namespace Galromex.Integration.Renrorix
{
    /// <summary>
    /// Periodic service whose work is done entirely in Repeat. Initialize, Start and Stop only keep
    /// the manager or write log lines. The class declares no instance fields, only the static
    /// Logger, so each cycle starts from whatever it reads from the database and writes into
    /// Konfiguracija.
    /// </summary>
    public class RenrorixReexportService : AbstractService, IPeriodicService
    {

        /// <summary>
        /// The logger is named after the declaring type, which reflection finds while the type is
        /// initialised. The log category therefore follows the class's actual name and namespace
        /// instead of a hand-written string.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Keeps only the manager passed in. Nothing else is prepared here, because API
        /// credentials, timeouts and helper paths are read again from the database at the start of
        /// every cycle in PosaljiPodatke.
        /// </summary>
        public override void Initialize(IServiceManager manager)
        {
            Manager = manager;
        }

        /// <summary>
        /// Only logs. No timer, connection or helper is set up here, since each cycle is driven
        /// entirely by calls to Repeat.
        /// </summary>
        public override void Start()
        {
            Logger.Info("Renrorix Reexport Integration Service started.*************************************");
        }

        /// <summary>
        /// Only logs. No resource stays open between cycles: every SQL connection is opened and
        /// disposed inside the call that uses it.
        /// </summary>
        public override void Stop()
        {
            Logger.Info("Renrorix Reexport Integration Service stopped.*************************************");
        }

        /// <summary>
        /// Entry point for one cycle. Any exception that leaves Read is logged and then rethrown as
        /// a ServiceRepeatingException with the same message, with the original as its inner
        /// exception. Exceptions raised inside a row's try block in PosaljiPodatke are caught there
        /// and do not reach this catch. Only setup failures and failures reading a row's key
        /// columns propagate this far.
        /// </summary>
        public void Repeat()
        {
            try
            {
                Read();
            }
            catch (Exception ex)
            {
                // The error is logged before the rethrow, so it is recorded in this service's log
                // whatever the caller then does with the wrapped exception.
                Logger.Error("RenrorixReexportIntegrationException has been caught during data export.", ex);
                throw new ServiceRepeatingException("RenrorixReexportIntegrationException has been caught during data export.", ex);
            }
        }

        /// <summary>
        /// Runs one read-and-send cycle between two log markers. The finish marker is written only
        /// when MainMethod returns normally; if it throws, the exception passes straight up and the
        /// marker is missing. Called directly rather than through Repeat, Read does not wrap
        /// exceptions.
        /// </summary>
        public void Read()
        {
            Logger.Info("Repeat cycle started.**************************************");

            MainMethod();

            Logger.Info("Repeat cycle finished.*************************************");
        }

        /// <summary>
        /// Fetches the batch and hands it on. ProcitajPodatke returns null only after it has logged
        /// a read failure, so a null here ends the cycle without calling any API or touching any
        /// row.
        /// </summary>
        private void MainMethod()
        {
            DataSet ds = ProcitajPodatke();

            if (ds == null)
            {
                return;
            }

            // Only a filled DataSet reaches this call. Its table count is checked inside
            // PosaljiPodatke, not here.
            PosaljiPodatke(ds);
        }

        /// <summary>
        /// Sends every row of ds.Tables[0] to its remote API and records each outcome. Setup comes
        /// first and its order matters: Konfiguracija is filled from tables 1 to 3, then both
        /// helpers are initialised, and only then does the loop run. Every branch reads
        /// Konfiguracija's credentials and relies on the initialised helpers. Setup failures
        /// propagate to Repeat; failures inside a row's try block are logged and the loop goes on.
        /// </summary>
        private void PosaljiPodatke(DataSet ds)
        {

            // Any count other than 4 or 5 is treated as an unexpected result shape. The error is
            // logged and the cycle ends before any API call or row update. When a fifth table is
            // present it is accepted but never read here.
            if (ds.Tables.Count < 4 || ds.Tables.Count > 5) //0 transakcije, 1 zaglavlje, 2 podaci_jedinstven_sistem,3 galromex_components_values
            {
                Logger.Error("Broj vracenih tabela razlicit od 4-5");
                return;
            }

            // Konfiguracija preuzeta iz baze ukoliko je ukljucena komponenta
            // u suprotnom ostaje kao sto je podeseno u config fajlu

            //SuperKartica
            IWebConfigurator skWC = new WebConfiguratorSuperCard(
                new WebConfiguratorSuperCard().Concatenate(ds.Tables[1])
              , new WebConfiguratorSuperCard().Concatenate(ds.Tables[2])
              , true //sucess je true ovde jer je vec ostvaren u pozivu
            );

            // The credentials come from the configurator built just above from tables 1 and 2.
            // Every SuperKarticaHelper call in the loop passes these two values. The type 8
            // instant-payment call does not use them.
            Konfiguracija.ApiUserName = skWC.UserNameConverted;
            Konfiguracija.ApiPassword = skWC.PasswordConverted;

            //SuperKartica
            Konfiguracija.TestMode = (ds.Tables[3].Rows.Count == 1) ? ds.Tables[3].Rows[0].Field<bool>("IsTest") : false;
            // Settings come from table 3 only when it holds exactly one row. With zero or several
            // rows, every setting falls back to its default: TestMode false, both timeouts 10000,
            // empty URL and token, storage type SQL. When the single row is used, IsTest, Tout and
            // TimeoutVR are read as non-nullable bool and int. A database null in any of them
            // makes Field throw, which ends the cycle through Repeat.
            Konfiguracija.Timeout = (ds.Tables[3].Rows.Count == 1) ? ds.Tables[3].Rows[0].Field<int>("Tout") : 10000;
            //VirtualReceipt
            Konfiguracija.PrimaryUrlVR = (ds.Tables[3].Rows.Count == 1) ? ds.Tables[3].Rows[0].Field<string>("PrimaryUrlVR") : "";
            //VirtualReceipt
            Konfiguracija.TokenVR = (ds.Tables[3].Rows.Count == 1) ? ds.Tables[3].Rows[0].Field<string>("TokenVR") : "";
            //VirtualReceipt
            Konfiguracija.TimeoutVR = (ds.Tables[3].Rows.Count == 1) ? ds.Tables[3].Rows[0].Field<int>("TimeoutVR") : 10000;
            //VirtualReceipt
            Konfiguracija.StorageTypeVR = VR_API.ENUM.VReceiptStorageType.SQL;
            // The storage type starts as SQL and is replaced only when the single settings row
            // holds text that Enum.TryParse accepts. The overload used is case-sensitive. A null,
            // empty or unrecognised StorageTypeVR leaves SQL in place instead of failing.
            if (ds.Tables[3].Rows.Count == 1)
            {
                // The initial value is only a placeholder. TryParse always assigns its out
                // parameter and writes the enum's default on failure, which is why VRST is copied
                // into Konfiguracija only when okvrst is true.
                VR_API.ENUM.VReceiptStorageType VRST = VR_API.ENUM.VReceiptStorageType.SQL;
                bool okvrst = Enum.TryParse<VR_API.ENUM.VReceiptStorageType>(ds.Tables[3].Rows[0].Field<string>("StorageTypeVR"), out VRST);
                if (okvrst)
                {
                    Konfiguracija.StorageTypeVR = VRST;
                }

            }

            // Records the settings in effect for this cycle, with the password masked. The Timeout
            // logged here as milliseconds is the same value passed to
            // SuperKarticaHelper.SetTimeout below.
            Logger.Info(String.Format("ApiUsername:{0} ApiPassword:{1} TestMode:{2} Timeout:{3}ms", Konfiguracija.ApiUserName, "****", Konfiguracija.TestMode, Konfiguracija.Timeout));

            // Uses SQL Server authentication with the user and password from Konfiguracija. The
            // same builder is used for helper initialisation and later for every per-row update.
            // Any change to its properties therefore also changes where those connections go.
            SqlConnectionStringBuilder cs1 = new SqlConnectionStringBuilder();
            cs1.DataSource = Konfiguracija.Server;
            // Server and instance are joined as Server\Instance. For example, Server "db01" with
            // Instance "SQLEXPRESS" gives "db01\SQLEXPRESS", while an empty Instance leaves just
            // "db01".
            if (Konfiguracija.Instance != "")
            {
                cs1.DataSource = cs1.DataSource + "\\" + Konfiguracija.Instance;
            }
            cs1.InitialCatalog = Konfiguracija.Database;
            cs1.UserID = Konfiguracija.Username;
            cs1.Password = Konfiguracija.Password;

            //SuperKartica
            cs1.InitialCatalog = "Galromex";
            // The helpers are initialised with the catalog forced to "Galromex". The remaining
            // arguments are passed through as they stand.
            SuperKarticaHelperUtil.SuperKarticaHelper.InitializePaths(Konfiguracija.TestMode, cs1.ConnectionString, 1, 4, "", 60);
            // Applied once per cycle before any row is sent. Every SuperKarticaHelper call in the
            // loop therefore uses the Tout value from the settings row, or the 10000 default.
            SuperKarticaHelperUtil.SuperKarticaHelper.SetTimeout(Konfiguracija.Timeout);

            cs1.InitialCatalog = "Galromex";
            // The instant-payment helper gets the same test-mode flag and the same connection
            // string with the "Galromex" catalog as SuperKarticaHelper. Among the branches below,
            // only rows with TipOperacije 8 use it.
            InstantPaymentHelperUtil.InstantPaymentHelper.InitializePaths(Konfiguracija.TestMode, cs1.ConnectionString); 
            // Must be restored before the loop. The update at the end of each row uses
            // cs1.ConnectionString and has to reach the configured database, not "Galromex".
            cs1.InitialCatalog = Konfiguracija.Database;

            // Rows are handled one at a time in table order, each with its own remote call and its
            // own update on a fresh connection. A batch of n rows means up to n sequential HTTP
            // calls and n procedure runs.
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                // These reads happen before the row's try block. A null Pk_Id, RetryCount or
                // TipOperacije, or a column of another type, throws out of the loop. The whole
                // cycle then ends through Repeat and the remaining rows are not sent in this
                // cycle.
                Int32 Pk_Id = row.Field<Int32>("Pk_Id");
                string Payload = row.Field<string>("Payload");
                Int32 RetryCount = row.Field<Int32>("RetryCount");
                Byte TipOperacije = row.Field<Byte>("TipOperacije");
                // Payload2 is null for a database null and otherwise carries extra data whose
                // shape depends on TipOperacije. For type 4 it is also overwritten with an outcome
                // text that the update stores.
                string Payload2 = (row.IsNull("Payload2")) ? null : row.Field<string>("Payload2");

                // The try covers both the remote call and the update. An exception anywhere before
                // the update means the update never runs for this row.
                try
                {

                    // The final value decides the update. True marks the row finished and keeps
                    // its retry count. False leaves it unfinished and adds one to the count.
                    bool success = false;

                    // Type 1 deserialises Payload into a RequestSetTransaction and casts the
                    // result. A payload of another shape throws InvalidCastException, which the
                    // row's catch logs before skipping the row. The transaction fields and item
                    // lists are then passed to SET_TRANSACTION one by one, together with values
                    // from the additional-data object.
                    if (TipOperacije == 1)
                    {
                        //SuperKartica
                        SuperKarticaHelperUtil.SuperKarticaHelper.RequestSetTransaction reqset = (SuperKarticaHelperUtil.SuperKarticaHelper.RequestSetTransaction)SuperKarticaHelperUtil.SuperKarticaHelper.DeserializePayload(Payload, TipOperacije, false);
                        SuperKarticaHelperUtil.SuperKarticaHelper.AdditionalSerializationDataOfflineSetTransaction AdditionalSerializationDataOfflineSetTransaction = new SuperKarticaHelperUtil.SuperKarticaHelper.AdditionalSerializationDataOfflineSetTransaction();
                        // The additional data is deserialised only when Payload2 is present, with
                        // the third argument true. Without Payload2, the default-constructed
                        // object above is passed, so its fields keep whatever its constructor
                        // gives them.
                        if (Payload2 != null)
                        {
                            AdditionalSerializationDataOfflineSetTransaction = (SuperKarticaHelperUtil.SuperKarticaHelper.AdditionalSerializationDataOfflineSetTransaction)SuperKarticaHelperUtil.SuperKarticaHelper.DeserializePayload(Payload2, TipOperacije, true);
                        }

                        //SuperKartica
                        SuperKarticaHelperUtil.SuperKarticaHelper.ResponseSetTransaction respset = SuperKarticaHelperUtil.SuperKarticaHelper.SET_TRANSACTION(
                              Konfiguracija.ApiUserName
                            , Konfiguracija.ApiPassword
                            , reqset.transaction.transactionData.transactionTypeId
                            , reqset.transaction.transactionData.cardCode
                            , reqset.transaction.transactionData.transactionCode
                            , reqset.transaction.transactionData.expiryDate
                            , reqset.transaction.transactionData.transactionDate
                            , reqset.transaction.transactionData.terminalCode
                            , reqset.transaction.transactionData.locationCode
                            , reqset.transaction.transactionItems
                            , reqset.transaction.transactionItemProducts
                            , AdditionalSerializationDataOfflineSetTransaction.Fk_RacunZaglavlje
                            , AdditionalSerializationDataOfflineSetTransaction.amount
                            , AdditionalSerializationDataOfflineSetTransaction.archiveDocumentId
                            , AdditionalSerializationDataOfflineSetTransaction.currencyCode
                            , AdditionalSerializationDataOfflineSetTransaction.qr
                            , null
                           );

                        // This outcome rule is shared by every branch except type 4. Status 408,
                        // 504, 503 or 500 gives false, so the row stays unfinished with a higher
                        // retry count. Any other status gives true and finishes the row even when
                        // IsOK is false. For example, a 400 response with IsOK false is logged as
                        // an error and finished, while a 503 on a row at count 2 writes back 3.
                        success = respset.IsOK;
                        if (!((respset.httpStatusCode == HttpStatusCode.RequestTimeout)
                                || (respset.httpStatusCode == HttpStatusCode.GatewayTimeout)
                                || (respset.httpStatusCode == HttpStatusCode.ServiceUnavailable)
                                || (respset.httpStatusCode == HttpStatusCode.InternalServerError))
                                )
                        {
                            // A non-OK response with a non-transient status is logged as an error
                            // here, because the row is about to be marked finished and not left
                            // for retry.
                            if (!respset.IsOK)
                            {
                                string strres = "HttpCode:{0};ResultCode:{1};Status:{2}";
                                string strrest = "";
                                if (respset.status != null)
                                {
                                    // The status part reads "[statusId]name;description". For
                                    // example, statusId 7, name "X" and description "Y" give
                                    // "[7]X;Y". Without a status object the part stays empty.
                                    strrest = "[" + respset.status.statusId + "]" + respset.status.name + ";" + respset.status.description;
                                }
                                Logger.Error(String.Format(strres, respset.httpStatusCode, respset.resultCode, strrest));
                            }
                            success = true; //na greske koje se dovode dok se ceka i koje nisu offline time out success=false
                        }
                        else
                        {
                            success = false;
                        }
                        // Logged for every response, success or not, after the outcome has been
                        // decided. The GetString overload is chosen by the response's static type.
                        Logger.Info("Dijagnostika:" + GetString(respset));

                    }
                    else if (TipOperacije == 2)
                    {
                        //SuperKartica
                        SuperKarticaHelperUtil.SuperKarticaHelper.ResponseReverseTransaction resprev = SuperKarticaHelperUtil.SuperKarticaHelper.Reverse_Transaction(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, Payload, null, null);

                        // Type 2 passes Payload to Reverse_Transaction as a raw string, without
                        // deserialisation, with the two trailing arguments null. The outcome then
                        // follows the common 408/504/503/500 rule.
                        success = resprev.IsOK;
                        if (!((resprev.httpStatusCode == HttpStatusCode.RequestTimeout)
                                || (resprev.httpStatusCode == HttpStatusCode.GatewayTimeout)
                                || (resprev.httpStatusCode == HttpStatusCode.ServiceUnavailable)
                                || (resprev.httpStatusCode == HttpStatusCode.InternalServerError))
                                )
                        {
                            if (!resprev.IsOK)
                            {
                                string strres = "HttpCode:{0};ResultCode:{1};Status:{2}";
                                string strrest = "";
                                if (resprev.status != null)
                                {
                                    strrest = "[" + resprev.status.statusId + "]" + resprev.status.name + ";" + resprev.status.description;
                                }
                                Logger.Error(String.Format(strres, resprev.httpStatusCode, resprev.resultCode, strrest));
                            }
                            success = true; //na greske koje se dovode dok se ceka i koje nisu offline time out success=false
                        }
                        else
                        {
                            success = false;
                        }
                        Logger.Info("Dijagnostika:" + GetString(resprev));
                    }
                    else if (TipOperacije == 3)
                    {
                        //SuperKartica
                        SuperKarticaHelperUtil.SuperKarticaHelper.ResponseCancelPayment respcancel = SuperKarticaHelperUtil.SuperKarticaHelper.Cancel_Payment(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, Payload);

                        // Type 3 likewise sends Payload unchanged to Cancel_Payment and applies
                        // the common status rule.
                        success = respcancel.IsOK;
                        if (!((respcancel.httpStatusCode == HttpStatusCode.RequestTimeout)
                                || (respcancel.httpStatusCode == HttpStatusCode.GatewayTimeout)
                                || (respcancel.httpStatusCode == HttpStatusCode.ServiceUnavailable)
                                || (respcancel.httpStatusCode == HttpStatusCode.InternalServerError))
                                )
                        {
                            if (!respcancel.IsOK)
                            {
                                string strres = "HttpCode:{0};ResultCode:{1};Status:{2}";
                                string strrest = "";
                                if (respcancel.status != null)
                                {
                                    strrest = "[" + respcancel.status.statusId + "]" + respcancel.status.name + ";" + respcancel.status.description;
                                }
                                Logger.Error(String.Format(strres, respcancel.httpStatusCode, respcancel.resultCode, strrest));
                            }
                            success = true; //na greske koje se dovode dok se ceka i koje nisu offline time out success=false
                        }
                        else
                        {
                            success = false;
                        }
                        Logger.Info("Dijagnostika:" + GetString(respcancel));

                    }
                    else if (TipOperacije == 4)
                    {
                        //SuperKartica
                        List<SuperKarticaHelperUtil.SuperKarticaHelper.ARCHIVE_DOCUMENT_REQUEST> reqrdm = (List<SuperKarticaHelperUtil.SuperKarticaHelper.ARCHIVE_DOCUMENT_REQUEST>)SuperKarticaHelperUtil.SuperKarticaHelper.DeserializePayload(Payload, TipOperacije, false);

                        //SuperKartica
                        SuperKarticaHelperUtil.SuperKarticaHelper.ResponseSetVirtualReceiptBill resprdm = SuperKarticaHelperUtil.SuperKarticaHelper.SET_VIRTUAL_RECEIPT_BILL(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, reqrdm, false);
                        // Type 4 deserialises Payload into a list of ARCHIVE_DOCUMENT_REQUEST
                        // items and sends them in one SET_VIRTUAL_RECEIPT_BILL call. Its rule
                        // differs from the other branches: besides the four transient statuses,
                        // one specific transaction result also keeps the row open. In most paths
                        // Payload2 is rewritten with a short outcome text, which the update stores
                        // through @Payload2.
                        success = resprdm.IsOK;
                        if (((resprdm.httpStatusCode == HttpStatusCode.RequestTimeout)
                                || (resprdm.httpStatusCode == HttpStatusCode.GatewayTimeout)
                                || (resprdm.httpStatusCode == HttpStatusCode.ServiceUnavailable))
                                || (resprdm.httpStatusCode == HttpStatusCode.InternalServerError)
                                )
                        {
                            //ako je greska koju ne radimo vise pokusaja ili ako nema transactions greska u procesu iako imamo svh retryja success je 100% true ako unos racuna ne uspe vise
                            success = false;
                            // Stores the enum name of the status, so the saved text shows which
                            // transient status kept the row open. For example, 503 gives
                            // "ServiceUnavailable" and 504 gives "GatewayTimeout".
                            Payload2 = Enum.GetName(typeof(System.Net.HttpStatusCode), resprdm.httpStatusCode);
                        }
                        else if (!resprdm.IsOK && resprdm.transactions != null && resprdm.transactions.Count == 1 && resprdm.transactions[0].transaction_flag == "4" && resprdm.transactions[0].transaction_error == "-20045")
                        {
                            // Reached only when the response is not OK and carries exactly one
                            // transaction whose flag is "4" and whose error is "-20045", both
                            // compared as strings. That pair alone is treated like a transient
                            // failure. Any other flag or error code, or more than one transaction,
                            // falls to the final branch and finishes the row.
                            success = false;
                            // The stored text is the error and the transaction text joined by one
                            // space. For example, error "-20045" with text "abc" gives "-20045
                            // abc".
                            Payload2 = resprdm.transactions[0].transaction_error + " " + resprdm.transactions[0].transaction_text;
                        }
                        else
                        {
                            // Every remaining response finishes the row. What ends up in Payload2
                            // depends on IsOK and on the single transaction, if there is one.
                            if (!resprdm.IsOK)
                            {
                                //SuperKartica
                                string strres = "HttpCode:{0};Status:{1}";
                                string strrest = "";
                                if (resprdm.status != null)
                                {
                                    // Unlike the other branches, the whole status value is
                                    // concatenated with errorCode. The text therefore depends on
                                    // that value's own string form, with errorCode placed directly
                                    // after the closing bracket.
                                    strrest = "[" + resprdm.status + "]" + resprdm.errorCode;
                                }
                                // Payload2 is replaced only when there is exactly one transaction
                                // and its flag is not "0". With no transactions, several, or flag
                                // "0", Payload2 keeps the value read from the row, which may be
                                // null.
                                if (resprdm.transactions != null && resprdm.transactions.Count == 1)
                                {
                                    if (resprdm.transactions[0].transaction_flag != "0")
                                    {
                                        Payload2 = resprdm.transactions[0].transaction_error + " " + resprdm.transactions[0].transaction_text;
                                    }
                                }
                                // This log line holds only the HTTP status and the status text.
                                // The transaction error placed in Payload2 reaches the database
                                // through the update, not this line.
                                Logger.Error(String.Format(strres, resprdm.httpStatusCode, strrest));
                            }
                            else
                            {
                                //SuperKartica
                                Payload2 = "OK";
                            }
                            success = true; //na greske koje se dovode dok se ceka i koje nisu offline time out success=false
                        }
                        // Logged after Payload2 is settled. The diagnostics show document ids and
                        // flags, not the text that gets stored.
                        Logger.Info("Dijagnostika:" + GetString(resprdm));
                    }
                    else if (TipOperacije == 5)
                    {
                        // Type 5 sends Payload as a string plus an optional redeemOffers array
                        // read from Payload2. Without Payload2 the array argument is null, not
                        // empty.
                        string[] redeemOffers = null;
                        if (Payload2 != null)
                        {

                            //SuperKartica
                            SuperKarticaHelperUtil.SuperKarticaHelper.RequestCancelRedeemOffer reqransofferadd = (SuperKarticaHelperUtil.SuperKarticaHelper.RequestCancelRedeemOffer)SuperKarticaHelperUtil.SuperKarticaHelper.DeserializePayload(Payload2, TipOperacije, false);
                            redeemOffers = reqransofferadd.redeemOffers;
                        }

                        //SuperKartica
                        SuperKarticaHelperUtil.SuperKarticaHelper.ResponseCancelRedeemOffer respcrdm = SuperKarticaHelperUtil.SuperKarticaHelper.CANCEL_REDEEM_OFFER(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, Payload, redeemOffers);

                        // The common rule applies again: only 408, 504, 503 and 500 leave the row
                        // unfinished.
                        success = respcrdm.IsOK;
                        if (!((respcrdm.httpStatusCode == HttpStatusCode.RequestTimeout)
                                || (respcrdm.httpStatusCode == HttpStatusCode.GatewayTimeout)
                                || (respcrdm.httpStatusCode == HttpStatusCode.ServiceUnavailable)
                                || (respcrdm.httpStatusCode == HttpStatusCode.InternalServerError))
                                )
                        {
                            if (!respcrdm.IsOK)
                            {
                                string strres = "HttpCode:{0};ResultCode:{1};Status:{2}";
                                string strrest = "";
                                if (respcrdm.status != null)
                                {
                                    strrest = "[" + respcrdm.status.statusId + "]" + respcrdm.status.name + ";" + respcrdm.status.description;
                                }
                                Logger.Error(String.Format(strres, respcrdm.httpStatusCode, respcrdm.resultCode, strrest));
                            }
                            success = true; //na greske koje se dovode dok se ceka i koje nisu offline time out success=false
                        }
                        else
                        {
                            success = false;
                        }
                        Logger.Info("Dijagnostika:" + GetString(respcrdm));


                    }
                    else if (TipOperacije == 6)
                    {
                        // Type 6 parses Payload as a 64-bit id. Text such as "12a" throws
                        // FormatException, a value beyond Int64 range throws OverflowException,
                        // and a null throws ArgumentNullException. Each lands in the row's catch
                        // and skips the update. The subjectOfferIds array comes from the optional
                        // Payload2 and is null without it.
                        long[] subjectOfferIds = null;
                        if (Payload2 != null)
                        {

                            //SuperKartica
                            SuperKarticaHelperUtil.SuperKarticaHelper.RequestConfirmRedeemOffer reqransofferconf = (SuperKarticaHelperUtil.SuperKarticaHelper.RequestConfirmRedeemOffer)SuperKarticaHelperUtil.SuperKarticaHelper.DeserializePayload(Payload2, TipOperacije, false);
                            subjectOfferIds = reqransofferconf.subjectOfferIds;
                        }

                        //SuperKartica
                        SuperKarticaHelperUtil.SuperKarticaHelper.ResponseConfirmRedeemOffer respcrdm = SuperKarticaHelperUtil.SuperKarticaHelper.CONFIRM_REDEEM_OFFER(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, Int64.Parse(Payload), subjectOfferIds);

                        success = respcrdm.IsOK;
                        if (!((respcrdm.httpStatusCode == HttpStatusCode.RequestTimeout)
                                || (respcrdm.httpStatusCode == HttpStatusCode.GatewayTimeout)
                                || (respcrdm.httpStatusCode == HttpStatusCode.ServiceUnavailable)
                                || (respcrdm.httpStatusCode == HttpStatusCode.InternalServerError))
                                )
                        {
                            if (!respcrdm.IsOK)
                            {
                                string strres = "HttpCode:{0};ResultCode:{1};Status:{2}";
                                string strrest = "";
                                if (respcrdm.status != null)
                                {
                                    strrest = "[" + respcrdm.status.statusId + "]" + respcrdm.status.name + ";" + respcrdm.status.description;
                                }
                                Logger.Error(String.Format(strres, respcrdm.httpStatusCode, respcrdm.resultCode, strrest));
                            }
                            success = true; //na greske koje se dovode dok se ceka i koje nisu offline time out success=false
                        }
                        else
                        {
                            success = false;
                        }
                        Logger.Info("Dijagnostika:" + GetString(respcrdm));

                    }
                    else if (TipOperacije == 8)
                    {
                        // Type 8 uses InstantPaymentHelper instead of SuperKarticaHelper. Payload
                        // is deserialised into a PaymentReturnRequest, and its terminal, merchant,
                        // cash-register, date-time and transaction fields are passed one by one.
                        // No SuperKartica credentials are involved.
                        InstantPaymentHelperUtil.InstantPaymentHelper.PaymentReturnRequest reqretpaysys = (InstantPaymentHelperUtil.InstantPaymentHelper.PaymentReturnRequest)InstantPaymentHelperUtil.InstantPaymentHelper.DeserializePayload(Payload, TipOperacije);

                        InstantPaymentHelperUtil.InstantPaymentHelper.PaymentReturnResponse retpaysys = InstantPaymentHelperUtil.InstantPaymentHelper.SystemPaymentReturn(reqretpaysys.TerminalID, reqretpaysys.MerchantID, reqretpaysys.CashRegisterID, reqretpaysys.TransactionDateTime, reqretpaysys.TransactionID);

                        success = retpaysys.IsOK;
                        // The transient-status rule matches the SuperKartica branches. The error
                        // line below uses the instant-payment fields ResponseCode,
                        // ResponseDescription and ErrorMessage instead of a status object.
                        if (!((retpaysys.httpStatusCode == HttpStatusCode.RequestTimeout)
                                || (retpaysys.httpStatusCode == HttpStatusCode.GatewayTimeout)
                                || (retpaysys.httpStatusCode == HttpStatusCode.ServiceUnavailable)
                                || (retpaysys.httpStatusCode == HttpStatusCode.InternalServerError))
                                )
                        {
                            if (!retpaysys.IsOK)
                            {
                                string strretpaysys = "HttpCode:{0};ResponseCode:{1};ResponseDescription:{2};ErrorMessage:{3}";
                                Logger.Error(String.Format(strretpaysys, retpaysys.httpStatusCode, retpaysys.ResponseCode, retpaysys.ResponseDescription, retpaysys.ErrorMessage));
                            }
                            success = true; //na greske koje se dovode dok se ceka i koje nisu offline time out success=false
                        }
                        else
                        {
                            success = false;
                        }
                        // This class has no GetString overload for the instant-payment response,
                        // so the raw Payload is logged instead of request and response
                        // diagnostics.
                        Logger.Info("Dijagnostika payload:" + Payload);
                    }
                    else if (TipOperacije == 9)
                    {
                        //SuperKartica
                        SuperKarticaHelperUtil.SuperKarticaHelper.ResponseCancelCouponRedemption respcrdm = SuperKarticaHelperUtil.SuperKarticaHelper.CANCEL_COUPON_REDEMPTION(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, Payload);

                        // Type 9 sends Payload unchanged to CANCEL_COUPON_REDEMPTION and follows
                        // the common status rule.
                        success = respcrdm.IsOK;
                        if (!((respcrdm.httpStatusCode == HttpStatusCode.RequestTimeout)
                                || (respcrdm.httpStatusCode == HttpStatusCode.GatewayTimeout)
                                || (respcrdm.httpStatusCode == HttpStatusCode.ServiceUnavailable)
                                || (respcrdm.httpStatusCode == HttpStatusCode.InternalServerError))
                                )
                        {
                            if (!respcrdm.IsOK)
                            {
                                string strres = "HttpCode:{0};ResultCode:{1};Status:{2}";
                                string strrest = "";
                                if (respcrdm.status != null)
                                {
                                    strrest = "[" + respcrdm.status.statusId + "]" + respcrdm.status.name + ";" + respcrdm.status.description;
                                }
                                Logger.Error(String.Format(strres, respcrdm.httpStatusCode, respcrdm.resultCode, strrest));
                            }
                            success = true; //na greske koje se dovode dok se ceka i koje nisu offline time out success=false
                        }
                        else
                        {
                            success = false;
                        }
                        Logger.Info("Dijagnostika:" + GetString(respcrdm));


                    }
                    else if (TipOperacije == 10)
                    {
                        // Type 10 has the same shape as type 6: Payload is parsed with
                        // Int64.Parse, and Payload2 optionally supplies couponRedemptionItemIds,
                        // which is null when Payload2 is absent.
                        long[] couponRedemptionItemIds = null;
                        if (Payload2 != null)
                        {

                            //SuperKartica
                            SuperKarticaHelperUtil.SuperKarticaHelper.RequestConfirmCouponRedemption reqransofferconf = (SuperKarticaHelperUtil.SuperKarticaHelper.RequestConfirmCouponRedemption)SuperKarticaHelperUtil.SuperKarticaHelper.DeserializePayload(Payload2, TipOperacije, false);
                            couponRedemptionItemIds = reqransofferconf.couponRedemptionItemIds;
                        }

                        //SuperKartica
                        SuperKarticaHelperUtil.SuperKarticaHelper.ResponseConfirmCouponRedemption respcrdm = SuperKarticaHelperUtil.SuperKarticaHelper.CONFIRM_COUPON_REDEMPTION(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, Int64.Parse(Payload), couponRedemptionItemIds);

                        success = respcrdm.IsOK;
                        if (!((respcrdm.httpStatusCode == HttpStatusCode.RequestTimeout)
                                || (respcrdm.httpStatusCode == HttpStatusCode.GatewayTimeout)
                                || (respcrdm.httpStatusCode == HttpStatusCode.ServiceUnavailable)
                                || (respcrdm.httpStatusCode == HttpStatusCode.InternalServerError))
                                )
                        {
                            if (!respcrdm.IsOK)
                            {
                                string strres = "HttpCode:{0};ResultCode:{1};Status:{2}";
                                string strrest = "";
                                if (respcrdm.status != null)
                                {
                                    strrest = "[" + respcrdm.status.statusId + "]" + respcrdm.status.name + ";" + respcrdm.status.description;
                                }
                                Logger.Error(String.Format(strres, respcrdm.httpStatusCode, respcrdm.resultCode, strrest));
                            }
                            success = true; //na greske koje se dovode dok se ceka i koje nisu offline time out success=false
                        }
                        else
                        {
                            success = false;
                        }
                        Logger.Info("Dijagnostika:" + GetString(respcrdm));

                    }
                    else if (TipOperacije == 12)
                    {
                        //SuperKartica
                        SuperKarticaHelperUtil.SuperKarticaHelper.ResponseCancelOfferRedemption respcrdm = SuperKarticaHelperUtil.SuperKarticaHelper.CANCEL_OFFER_REDEMPTION(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, Payload);

                        // Type 12 sends Payload unchanged to CANCEL_OFFER_REDEMPTION and follows
                        // the common status rule.
                        success = respcrdm.IsOK;
                        if (!((respcrdm.httpStatusCode == HttpStatusCode.RequestTimeout)
                                || (respcrdm.httpStatusCode == HttpStatusCode.GatewayTimeout)
                                || (respcrdm.httpStatusCode == HttpStatusCode.ServiceUnavailable)
                                || (respcrdm.httpStatusCode == HttpStatusCode.InternalServerError))
                                )
                        {
                            if (!respcrdm.IsOK)
                            {
                                string strres = "HttpCode:{0};ResultCode:{1};Status:{2}";
                                string strrest = "";
                                if (respcrdm.status != null)
                                {
                                    strrest = "[" + respcrdm.status.statusId + "]" + respcrdm.status.name + ";" + respcrdm.status.description;
                                }
                                Logger.Error(String.Format(strres, respcrdm.httpStatusCode, respcrdm.resultCode, strrest));
                            }
                            success = true; //na greske koje se dovode dok se ceka i koje nisu offline time out success=false
                        }
                        else
                        {
                            success = false;
                        }
                        Logger.Info("Dijagnostika:" + GetString(respcrdm));


                    }
                    else if (TipOperacije == 13)
                    {
                        // Type 13 has the same shape as types 6 and 10. Payload is parsed with
                        // Int64.Parse, and the optional Payload2 supplies offerRedemptionItems,
                        // which is null when Payload2 is absent.
                        SuperKarticaHelperUtil.SuperKarticaHelper.CONFIRM_OFFER_REDEMPTION_ITEM_INPUT[] offerRedemptionItems = null;
                        if (Payload2 != null)
                        {

                            //SuperKartica
                            SuperKarticaHelperUtil.SuperKarticaHelper.RequestConfirmOfferRedemption reqransofferconf = (SuperKarticaHelperUtil.SuperKarticaHelper.RequestConfirmOfferRedemption)SuperKarticaHelperUtil.SuperKarticaHelper.DeserializePayload(Payload2, TipOperacije, false);
                            offerRedemptionItems = reqransofferconf.offerRedemptionItems;
                        }

                        //SuperKartica
                        SuperKarticaHelperUtil.SuperKarticaHelper.ResponseConfirmOfferRedemption respcrdm = SuperKarticaHelperUtil.SuperKarticaHelper.CONFIRM_OFFER_REDEMPTION(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, Int64.Parse(Payload), offerRedemptionItems);

                        success = respcrdm.IsOK;
                        if (!((respcrdm.httpStatusCode == HttpStatusCode.RequestTimeout)
                                || (respcrdm.httpStatusCode == HttpStatusCode.GatewayTimeout)
                                || (respcrdm.httpStatusCode == HttpStatusCode.ServiceUnavailable)
                                || (respcrdm.httpStatusCode == HttpStatusCode.InternalServerError))
                                )
                        {
                            if (!respcrdm.IsOK)
                            {
                                string strres = "HttpCode:{0};ResultCode:{1};Status:{2}";
                                string strrest = "";
                                if (respcrdm.status != null)
                                {
                                    strrest = "[" + respcrdm.status.statusId + "]" + respcrdm.status.name + ";" + respcrdm.status.description;
                                }
                                Logger.Error(String.Format(strres, respcrdm.httpStatusCode, respcrdm.resultCode, strrest));
                            }
                            success = true; //na greske koje se dovode dok se ceka i koje nisu offline time out success=false
                        }
                        else
                        {
                            success = false;
                        }
                        Logger.Info("Dijagnostika:" + GetString(respcrdm));
                    }
                    else if (TipOperacije >= 21 && TipOperacije <= 23)
                    {
                        // Types 21 to 23 are skipped outright. Continue jumps past the update, so
                        // these rows are neither finished nor counted, and nothing is logged for
                        // them. Every other unhandled value (0, 7, 11, 14 to 20, and 24 and above)
                        // reaches the NotSupportedException below. The row's catch logs it, again
                        // without any update.
                        continue;
                    }
                    else
                        throw new NotSupportedException();



                    //update of iplayloadretry table
                    using (SqlConnection cn = new SqlConnection(cs1.ConnectionString))
                    {
                        // The update uses the builder's configured catalog and a new connection
                        // per row. It sends Pk_Id with the RetryCount and Finished values chosen
                        // from success.
                        using (SqlCommand comm = new SqlCommand("sp_UpdateLayaltyTransactionForRetry", cn))
                        {
                            comm.CommandType = CommandType.StoredProcedure;
                            // CommandTimeout is in seconds, and Int32.MaxValue - 1 is about 68
                            // years. In effect the update waits for the procedure however long it
                            // runs, holding up the rest of the batch meanwhile.
                            comm.CommandTimeout = Int32.MaxValue - 1;
                            comm.Parameters.Add(new SqlParameter("@Pk_Id", Pk_Id));
                            // Update failures are caught here and only logged. The remote call for
                            // this row has already been made, but its outcome is not recorded, and
                            // the loop continues with the next row.
                            try
                            {
                                if (success)
                                {
                                    comm.Parameters.Add(new SqlParameter("@RetryCount", RetryCount));
                                    comm.Parameters.Add(new SqlParameter("@Finished", true));
                                }
                                else
                                {
                                    comm.Parameters.Add(new SqlParameter("@RetryCount", RetryCount + 1));
                                    comm.Parameters.Add(new SqlParameter("@Finished", false));
                                }
                                // @Payload2 is added only for type 4, the one branch that rewrites
                                // Payload2 with an outcome text. For every other type the
                                // procedure is called without that parameter.
                                if (TipOperacije == 4)
                                {
                                    comm.Parameters.Add(new SqlParameter("@Payload2", Payload2));
                                }
                                cn.Open();

                                comm.ExecuteNonQuery();

                                // Closing here releases the connection before the next row opens
                                // its own. The using blocks dispose it afterwards on either path.
                                if (cn.State != ConnectionState.Closed)
                                {
                                    cn.Close();
                                }

                                Logger.Info("Izvrsen retry");
                            }
                            catch (Exception exsp1)
                            {
                                if (cn.State != ConnectionState.Closed)
                                {
                                    cn.Close();
                                }
                                Logger.Error("Greska pri izvrsenju procedure", exsp1);
                            }
                        }
                    }


                }
                catch (Exception exin1)
                {
                    // Catches failures of this row only: the NotSupportedException for unhandled
                    // types, casts of deserialised payloads, Int64.Parse and the remote calls. The
                    // row's retry count and finished flag stay as they were in the database, and
                    // the loop moves to the next row.
                    Logger.Error("Greska pri ponavljanju", exin1);
                }

            }

        }

        //SuperKartica
        private String GetString(SuperKarticaHelperUtil.SuperKarticaHelper.ResponseSetTransaction respset)
        {
            // Builds the diagnostic for a set-transaction response. The first four lines come from
            // SuperKarticaHelper.DebuggerHelper rather than from respset, so they reflect that
            // helper's fields when GetString runs, which in PosaljiPodatke is right after
            // SET_TRANSACTION returns. The last part uses Append, so the status text runs on
            // without a separator, e.g. "...errorMessage:xStatus:5 n d".
            StringBuilder sr = new StringBuilder();
            sr.AppendLine("ApiPath: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.apiPath);
            sr.AppendLine("Request: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
            sr.AppendLine("Response: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.responseContent);
            sr.AppendLine("StatusCode: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.statusCode);
            sr.Append("httpStatusCode:" + respset.httpStatusCode + ",resultCode:" + respset.resultCode + ",errorCode:" + respset.errorCode + ",errorMessage:" + respset.errorMessage);
            if (respset.status != null)
            {
                sr.Append("Status:" + respset.status.statusId.ToString() + " " + respset.status.name + " " + respset.status.description);
            }
            return sr.ToString();
        }

        //SuperKartica
        private String GetString(SuperKarticaHelperUtil.SuperKarticaHelper.ResponseReverseTransaction resprev)
        {
            // Same layout for a reverse-transaction response. Every overload except the
            // virtual-receipt one shares this layout, differing only in the response type taken.
            StringBuilder sr = new StringBuilder();
            sr.AppendLine("ApiPath: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.apiPath);
            sr.AppendLine("Request: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
            sr.AppendLine("Response: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.responseContent);
            sr.AppendLine("StatusCode: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.statusCode);
            sr.Append("httpStatusCode:" + resprev.httpStatusCode + ",resultCode:" + resprev.resultCode + ",errorCode:" + resprev.errorCode + ",errorMessage:" + resprev.errorMessage);
            if (resprev.status != null)
            {
                sr.Append("Status:" + resprev.status.statusId.ToString() + " " + resprev.status.name + " " + resprev.status.description);
            }
            return sr.ToString();
        }

        //SuperKartica
        private String GetString(SuperKarticaHelperUtil.SuperKarticaHelper.ResponseCancelPayment respcancel)
        {
            // Cancel-payment layout, as above. With a null status the output ends at the
            // errorMessage value.
            StringBuilder sr = new StringBuilder();
            sr.AppendLine("ApiPath: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.apiPath);
            sr.AppendLine("Request: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
            sr.AppendLine("Response: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.responseContent);
            sr.AppendLine("StatusCode: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.statusCode);
            sr.Append("httpStatusCode:" + respcancel.httpStatusCode + ",resultCode:" + respcancel.resultCode + ",errorCode:" + respcancel.errorCode + ",errorMessage:" + respcancel.errorMessage);
            if (respcancel.status != null)
            {
                sr.Append("Status:" + respcancel.status.statusId.ToString() + " " + respcancel.status.name + " " + respcancel.status.description);
            }
            return sr.ToString();
        }

        //SuperKartica
        private String GetString(SuperKarticaHelperUtil.SuperKarticaHelper.ResponseSetVirtualReceiptBill resprdm)
        {
            // The virtual-receipt overload differs. Its last fixed line holds only the HTTP status
            // and errorCode and ends with a line break. One line per returned transaction follows,
            // with its document id and flag; transaction errors and texts are not included.
            StringBuilder sr = new StringBuilder();
            sr.AppendLine("ApiPath: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.apiPath);
            sr.AppendLine("Request: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
            sr.AppendLine("Response: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.responseContent);
            sr.AppendLine("StatusCode: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.statusCode);
            sr.AppendLine("HttpStatusCode:" + resprdm.httpStatusCode + ",errorCode:" + resprdm.errorCode);
            // A null or empty transaction list adds nothing after the fixed lines.
            if (resprdm.transactions != null && resprdm.transactions.Count > 0)
            {
                foreach (SuperKarticaHelperUtil.SuperKarticaHelper.ARCHIVE_DOCUMENT_RESPONSE adr in resprdm.transactions)
                {
                    sr.AppendLine("Document_Id: " + adr.document_id + ",Transaction_Flag:" + adr.transaction_flag);
                }
            }
            return sr.ToString();
        }

        //SuperKartica
        private String GetString(SuperKarticaHelperUtil.SuperKarticaHelper.ResponseCancelRedeemOffer respcrdm)
        {
            // Cancel-redeem-offer layout: the four DebuggerHelper lines, then the response codes,
            // then the status when present.
            StringBuilder sr = new StringBuilder();
            sr.AppendLine("ApiPath: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.apiPath);
            sr.AppendLine("Request: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
            sr.AppendLine("Response: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.responseContent);
            sr.AppendLine("StatusCode: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.statusCode);
            sr.Append("httpStatusCode:" + respcrdm.httpStatusCode + ",resultCode:" + respcrdm.resultCode + ",errorCode:" + respcrdm.errorCode + ",errorMessage:" + respcrdm.errorMessage);
            if (respcrdm.status != null)
            {
                sr.Append("Status:" + respcrdm.status.statusId.ToString() + " " + respcrdm.status.name + " " + respcrdm.status.description);
            }
            return sr.ToString();
        }

        //SuperKartica
        private String GetString(SuperKarticaHelperUtil.SuperKarticaHelper.ResponseConfirmRedeemOffer respcrdm)
        {
            // Confirm-redeem-offer layout, identical apart from the response type.
            StringBuilder sr = new StringBuilder();
            sr.AppendLine("ApiPath: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.apiPath);
            sr.AppendLine("Request: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
            sr.AppendLine("Response: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.responseContent);
            sr.AppendLine("StatusCode: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.statusCode);
            sr.Append("httpStatusCode:" + respcrdm.httpStatusCode + ",resultCode:" + respcrdm.resultCode + ",errorCode:" + respcrdm.errorCode + ",errorMessage:" + respcrdm.errorMessage);
            if (respcrdm.status != null)
            {
                sr.Append("Status:" + respcrdm.status.statusId.ToString() + " " + respcrdm.status.name + " " + respcrdm.status.description);
            }
            return sr.ToString();
        }

        //SuperKartica
        private String GetString(SuperKarticaHelperUtil.SuperKarticaHelper.ResponseCancelCouponRedemption respcrdm)
        {
            // Cancel-coupon-redemption layout, identical apart from the response type.
            StringBuilder sr = new StringBuilder();
            sr.AppendLine("ApiPath: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.apiPath);
            sr.AppendLine("Request: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
            sr.AppendLine("Response: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.responseContent);
            sr.AppendLine("StatusCode: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.statusCode);
            sr.Append("httpStatusCode:" + respcrdm.httpStatusCode + ",resultCode:" + respcrdm.resultCode + ",errorCode:" + respcrdm.errorCode + ",errorMessage:" + respcrdm.errorMessage);
            if (respcrdm.status != null)
            {
                sr.Append("Status:" + respcrdm.status.statusId.ToString() + " " + respcrdm.status.name + " " + respcrdm.status.description);
            }
            return sr.ToString();
        }

        //SuperKartica
        private String GetString(SuperKarticaHelperUtil.SuperKarticaHelper.ResponseConfirmCouponRedemption respcrdm)
        {
            // Confirm-coupon-redemption layout, identical apart from the response type.
            StringBuilder sr = new StringBuilder();
            sr.AppendLine("ApiPath: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.apiPath);
            sr.AppendLine("Request: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
            sr.AppendLine("Response: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.responseContent);
            sr.AppendLine("StatusCode: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.statusCode);
            sr.Append("httpStatusCode:" + respcrdm.httpStatusCode + ",resultCode:" + respcrdm.resultCode + ",errorCode:" + respcrdm.errorCode + ",errorMessage:" + respcrdm.errorMessage);
            if (respcrdm.status != null)
            {
                sr.Append("Status:" + respcrdm.status.statusId.ToString() + " " + respcrdm.status.name + " " + respcrdm.status.description);
            }
            return sr.ToString();
        }

        //SuperKartica
        private String GetString(SuperKarticaHelperUtil.SuperKarticaHelper.ResponseCancelOfferRedemption respcrdm)
        {
            // Cancel-offer-redemption layout, identical apart from the response type.
            StringBuilder sr = new StringBuilder();
            sr.AppendLine("ApiPath: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.apiPath);
            sr.AppendLine("Request: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
            sr.AppendLine("Response: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.responseContent);
            sr.AppendLine("StatusCode: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.statusCode);
            sr.Append("httpStatusCode:" + respcrdm.httpStatusCode + ",resultCode:" + respcrdm.resultCode + ",errorCode:" + respcrdm.errorCode + ",errorMessage:" + respcrdm.errorMessage);
            if (respcrdm.status != null)
            {
                sr.Append("Status:" + respcrdm.status.statusId.ToString() + " " + respcrdm.status.name + " " + respcrdm.status.description);
            }
            return sr.ToString();
        }

        //SuperKartica
        private String GetString(SuperKarticaHelperUtil.SuperKarticaHelper.ResponseConfirmOfferRedemption respcrdm)
        {
            // Confirm-offer-redemption layout, identical apart from the response type.
            StringBuilder sr = new StringBuilder();
            sr.AppendLine("ApiPath: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.apiPath);
            sr.AppendLine("Request: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
            sr.AppendLine("Response: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.responseContent);
            sr.AppendLine("StatusCode: " + SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.statusCode);
            sr.Append("httpStatusCode:" + respcrdm.httpStatusCode + ",resultCode:" + respcrdm.resultCode + ",errorCode:" + respcrdm.errorCode + ",errorMessage:" + respcrdm.errorMessage);
            if (respcrdm.status != null)
            {
                sr.Append("Status:" + respcrdm.status.statusId.ToString() + " " + respcrdm.status.name + " " + respcrdm.status.description);
            }
            return sr.ToString();
        }

        /// <summary>
        /// Reads the next batch through sp_PageLayaltyTransactionForRetry into a DataSet. Errors
        /// raised while the procedure runs are caught, logged and turned into a null return.
        /// MainMethod therefore treats null as a failure that has already been reported.
        /// </summary>
        private DataSet ProcitajPodatke()
        {
            SqlConnectionStringBuilder cs1 = new SqlConnectionStringBuilder();
            // This repeats the connection-string construction from PosaljiPodatke. It uses the
            // configured catalog, not "Galromex".
            cs1.DataSource = Konfiguracija.Server;
            if (Konfiguracija.Instance != "")
            {
                cs1.DataSource = cs1.DataSource + "\\" + Konfiguracija.Instance;
            }
            cs1.InitialCatalog = Konfiguracija.Database;
            cs1.UserID = Konfiguracija.Username;
            cs1.Password = Konfiguracija.Password;

            // Both the connection and the command are disposed when the method returns, whether it
            // returns the DataSet or null.
            using (SqlConnection cn = new SqlConnection(cs1.ConnectionString))
            using (SqlCommand comm = new SqlCommand("sp_PageLayaltyTransactionForRetry", cn))
            {

                DataSet ds = new DataSet();
                comm.CommandType = CommandType.StoredProcedure;
                // Same near-unlimited timeout as the per-row update. A slow procedure stalls the
                // cycle rather than failing it.
                comm.CommandTimeout = Int32.MaxValue - 1;

                try
                {
                    // Fill opens the closed connection itself, runs the procedure and closes it
                    // again. It adds one DataTable per result set in order, so Tables[0] to
                    // Tables[3] in PosaljiPodatke are the procedure's first four result sets.
                    SqlDataAdapter adap = new SqlDataAdapter(comm);
                    adap.Fill(ds);

                    if (cn.State != ConnectionState.Closed)
                    {
                        cn.Close();
                    }
                    adap.Dispose();
                    Logger.Info("Uspesno dovuceni podaci za ponavljanje");
                    // The DataSet is returned undisposed, because PosaljiPodatke reads its tables
                    // for the whole cycle.
                    return ds;
                }
                catch (Exception ex)
                {
                    if (cn.State != ConnectionState.Closed)
                    {
                        cn.Close();
                    }
                    // The partly filled DataSet is discarded and null returned, so no row from a
                    // failed read is ever sent.
                    ds.Dispose();
                    // Logs the settings the failing read used, with the password masked: server,
                    // instance, user and catalog, plus SifraPreduzeca and Jezik_Id, which are not
                    // part of the connection string.
                    Logger.Info(String.Format("Server:{0},Instanca:{1},Username:{2},Password:{3},Database:{4},SifraPreduzeca:{5},Jezik_Id:{6}", Konfiguracija.Server, Konfiguracija.Instance, Konfiguracija.Username, "****", Konfiguracija.Database, Konfiguracija.SifraPreduzeca, Konfiguracija.Jezik_Id));
                    Logger.Error("Greska pri citanju podataka iz sp_PageLayaltyTransactionForRetry", ex);
                    return null;
                }
            }

        }



    }
}
