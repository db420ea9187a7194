/*
 * Exports master data from a SQL Server database to a remote card API on each periodic cycle.
 * Repeat calls Read, which sets the process-wide TLS protocols and runs MainMethod. MainMethod
 * prepares an Archive folder under the application directory, loads a fourteen-table DataSet from
 * sp_ExportSifarniciMPC and hands it to PosaljiPodatke. PosaljiPodatke copies credentials and
 * settings from the DataSet into static Konfiguracija properties, maps the other tables into
 * SuperKarticaHelper input lists and two semicolon-separated text payloads, sends them in a fixed
 * order, archives what was sent, and confirms the cycle through sp_ConfirmExportSifarniciMPC.
 * Konfiguracija is the state shared by all these steps, so each step depends on values set by the
 * steps before it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Europos.Commons.ServiceContainer;
using log4net;
using System.Reflection;
using System.Data.SqlClient;
using System.Data;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net;
using SuperKarticaHelperUtil;

namespace Galromex.Integration.Renrorix
{
    /// <summary>
    /// Initialize, Start and Stop only store the manager or write a log line; all export work runs
    /// from Repeat, the IPeriodicService member, and the class keeps no fields of its own besides
    /// the static logger.
    /// </summary>
    public class RenrorixExportService : AbstractService, IPeriodicService
    {
        /// <summary>
        /// log4net
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Called for service initialization
        /// </summary>
        /// <param name="manager">Service manager</param>
        public override void Initialize(IServiceManager manager)
        {
            // Keeps the manager in the inherited Manager member and prepares nothing else, so the
            // connection values in Konfiguracija (server, instance, database, user, password,
            // company and language) must already be set before the first Repeat reads them.
            Manager = manager;
        }

        /// <summary>
        /// Called to start the service
        /// </summary>
        public override void Start()
        {
            // Starting only writes a log line; there are no timers or connections to open, because
            // each cycle opens and closes its own SQL connections.
            Logger.Info("MPC Integration Service started.*************************************");
        }

        /// <summary>
        /// Called to stop the service.
        /// </summary>
        public override void Stop()
        {
            // Stopping only logs; a cycle already running inside Repeat is not cancelled by this
            // method.
            Logger.Info("MPC Integration Service stopped.*************************************");
        }

        /// <summary>
        /// Runs one export cycle, logs any exception that escapes Read and rethrows it as a
        /// ServiceRepeatingException that wraps the original. Most failures never reach this catch:
        /// ProcitajPodatke returns null on fill errors and PosaljiPodatke catches errors from its
        /// send block. What escapes comes mainly from building the SQL connection and from reading
        /// credentials and settings before that block, for example a DBNull in IsTest.
        /// </summary>
        public void Repeat()
        {
            try
            {
                Read();
            }
            catch (Exception exp)
            {
                Logger.Error("MPCIntegrationException has been caught during data export.", exp);
                throw new ServiceRepeatingException("MPCIntegrationException has been caught during data export.", exp);
            }
        }

        public void Read()
        {
            Logger.Info("Repeat cycle started.**************************************");
            // ServicePointManager.SecurityProtocol is process-wide, so this setting affects every
            // connection the process opens through that stack, not only this service. It is set
            // before MainMethod so connections made later in the cycle can negotiate TLS 1.0, 1.1
            // or 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            MainMethod();

            Logger.Info("Repeat cycle finished.*************************************");
        }

        /// <summary>
        /// Order matters here: the archive path is set first because PosaljiPodatke checks it
        /// before every archive write, then the data is read, and sending happens only when reading
        /// succeeded.
        /// </summary>
        private void MainMethod()
        {
            // Rebuilt on every cycle from the application base directory, so a null left by a
            // failed creation in an earlier cycle gets another attempt here.
            Konfiguracija.ArchivePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Archive\\");
            try
            {
                if (!Directory.Exists(Konfiguracija.ArchivePath))
                {
                    Directory.CreateDirectory(Konfiguracija.ArchivePath);
                    Logger.Info("Directory created: " + Konfiguracija.ArchivePath);
                }
            }
            catch (Exception exp)
            {
                Logger.Error("Directory failed to create : " + Konfiguracija.ArchivePath, exp);
                // A null path turns off archiving for this cycle, since every archive write in
                // PosaljiPodatke is guarded by IsNullOrWhiteSpace on this value.
                Konfiguracija.ArchivePath = null;
            }

            DataSet ds = ProcitajPodatke();
            // ProcitajPodatke returns null after logging a SQL failure, so the cycle ends without
            // contacting the API or confirming anything.
            if (ds == null)
                return;

            PosaljiPodatke(ds);
        }

        #region Private

        /// <summary>
        /// Turns the fourteen tables into API payloads, sends them one after another and records
        /// the outcome. Table positions are fixed: 0 locations, 1 products for SET_PRODUCT, 2
        /// payment methods, 3 and 4 credential parts, 5 a single settings row, 6 producers, 7
        /// suppliers, 8 promotions, 9 to 11 category hierarchies with their levels and categories,
        /// 12 product lines and 13 barcode lines for the text uploads.
        /// </summary>
        private void PosaljiPodatke(DataSet ds)
        {
            // Any other table count stops before credentials are read, because every later step
            // indexes tables by position; nothing is sent and the cycle is not confirmed.
            if (ds.Tables.Count != 14) 
            {
                Logger.Error("Broj vracenih tabela razlicit od 14");
                return;
            }

            // Tables 3 and 4 are each passed through WebConfiguratorSuperCard.Concatenate, and the
            // two results feed a second WebConfiguratorSuperCard whose converted user name and
            // password become the credentials for every API call below.
            IWebConfigurator configuratorWebParams = new WebConfiguratorSuperCard(new WebConfiguratorSuperCard().Concatenate(ds.Tables[3]), new WebConfiguratorSuperCard().Concatenate(ds.Tables[4]), true);
            Konfiguracija.ApiUserName = configuratorWebParams.UserNameConverted;
            Konfiguracija.ApiPassword = configuratorWebParams.PasswordConverted;

            // Settings come from table 5 only when it has exactly one row; with zero or several
            // rows, all four settings fall back to fixed defaults: false, 10000 ms, the partner
            // code "211" and the current time. A DBNull in IsTest, Tout or DatumSledecegCiklusa
            // makes Field throw before the try block, so that exception reaches Repeat.
            Konfiguracija.TestMode = ds.Tables[5].Rows.Count == 1 ? ds.Tables[5].Rows[0].Field<bool>("IsTest") : false;
            Konfiguracija.Timeout = ds.Tables[5].Rows.Count == 1 ? ds.Tables[5].Rows[0].Field<int>("Tout") : 10000;
            Konfiguracija.ID_Partner = ds.Tables[5].Rows.Count == 1 ? ds.Tables[5].Rows[0].Field<string>("ID_Partner") : "211";
            // DatumSledecegCiklusa is later passed to sp_ConfirmExportSifarniciMPC. It also serves
            // as a flag, because a failed promotion upload sets it to DateTime.MinValue to skip
            // the confirmation.
            Konfiguracija.DatumSledecegCiklusa = ds.Tables[5].Rows.Count == 1 ? ds.Tables[5].Rows[0].Field<DateTime>("DatumSledecegCiklusa") : DateTime.Now;
            // Decimal output in both text payloads uses a comma as decimal separator and no group
            // separator, independent of the machine culture; for example, 1234.5m becomes
            // "1234,5".
            NumberFormatInfo format = new NumberFormatInfo();
            format.NumberDecimalSeparator = ",";
            format.NumberGroupSeparator = "";
            // The password is logged as a literal mask, so the converted value itself is not
            // written to the log.
            Logger.Info(string.Format("ApiUsername:{0} ApiPassword:{1} TestMode:{2} Timeout:{3}ms", Konfiguracija.ApiUserName, "***", Konfiguracija.TestMode, Konfiguracija.Timeout));
            try
            {
                // Test mode and timeout are handed to the helper before any list is built or any
                // call is made, so both are in place for every request in this cycle.
                SuperKarticaHelperUtil.SuperKarticaHelper.InitializePaths(Konfiguracija.TestMode);
                SuperKarticaHelperUtil.SuperKarticaHelper.SetTimeout(Konfiguracija.Timeout);

                //LOCATION
                List<SuperKarticaHelper.LOCATION_INPUT> listLocInput = ds.Tables[0].AsEnumerable()
                                          .Select(p => new SuperKarticaHelper.LOCATION_INPUT()
                                          {
                                              code = p.Field<int>("Sifra").ToString(),
                                              name = p.Field<string>("Naziv"),
                                              description = p.Field<string>("Opis"),
                                              status = new SuperKarticaHelper.STATUS() { statusId = 152 },
                                              address = new SuperKarticaHelper.ADDRESS()
                                              {
                                                  countryCode = p.Field<string>("AlfaZemlja"),
                                                  street = p.Field<string>("UlicaIBroj"),
                                                  cityName = p.Field<string>("NazivMesta"),
                                                  municipalityName = p.Field<string>("NazivOpstine"),
                                                  zipCode = p.Field<int?>("Ptt").ToString(), //ako je prazno, podesi prazno, bez dodatnih if provera
                                                  coordinateX = p.Field<long>("CoordinateX"),
                                                  coordinateY = p.Field<long>("CoordinateY")
                                              },
                                              format = new SuperKarticaHelper.LOCATION_FORMAT()
                                              {
                                                  code = p.Field<int>("SifraFormat").ToString(),
                                                  name = p.Field<string>("NazivFormat")
                                              },
                                              region = new SuperKarticaHelper.LOCATION_REGION()
                                              {
                                                  code = p.Field<string>("SifraRegija"),
                                                  name = p.Field<string>("NazivRegija"),
                                                  description = p.Field<string>("OpisRegija")
                                              },
                                              group = new SuperKarticaHelper.LOCATION_GROUP()
                                              {
                                                  code = p.Field<short>("SifraGrupa").ToString(),
                                                  name = p.Field<string>("NazivGrupa"),
                                                  description = p.Field<string>("OpisGrupa")
                                              },

                                          }).ToList();
                // Format and group objects are dropped when their name is exactly an empty string,
                // so the API receives null instead of an empty nested object; region is always
                // sent. The mapping above already fixes every location's statusId at 152, and it
                // turns a null Ptt into an empty zipCode, because ToString on an int? without a
                // value returns an empty string.
                foreach (SuperKarticaHelper.LOCATION_INPUT loc in listLocInput)
                {
                    if (loc.format.name == "")
                    {
                        loc.format = null;
                    }
                    if (loc.group.name == "")
                    {
                        loc.group = null;
                    }
                }

                // All lists and both text payloads are built before the first API call, so a bad
                // value in any table, such as a DBNull in a non-nullable column, aborts the whole
                // send step before anything is sent. Products for SET_PRODUCT carry only code,
                // name and description, with the integer Id turned into text; for example, 42
                // becomes "42".
                List<SuperKarticaHelper.PRODUCT_INPUT> listProdInput = ds.Tables[1].AsEnumerable()
                                           .Select(p => new SuperKarticaHelper.PRODUCT_INPUT()
                                           {
                                               code = p.Field<int>("Id").ToString(),
                                               name = p.Field<string>("Naziv"),
                                               description = p.Field<string>("Opis")
                                           }).ToList();

                // Payment method codes are read as short and converted to text; a column of any
                // other integer type makes Field throw.
                List<SuperKarticaHelper.PAYMENT_METHOD_INPUT> listPaymentMInput = ds.Tables[2].AsEnumerable()
                                          .Select(p => new SuperKarticaHelper.PAYMENT_METHOD_INPUT()
                                          {
                                              code = p.Field<short>("Sifra").ToString(),
                                              name = p.Field<string>("Naziv"),
                                              description = p.Field<string>("Opis"),
                                          }).ToList();

                // Producers and suppliers share one shape: a text code, name, description and an
                // integer statusId taken from the row.
                List<SuperKarticaHelper.PRODUCER_INPUT> listPlacementProducer =
                                          ds.Tables[6].AsEnumerable()
                                          .Select(p => new SuperKarticaHelper.PRODUCER_INPUT()
                                          {
                                              code = p.Field<string>("code").ToString(),
                                              name = p.Field<string>("name"),
                                              description = p.Field<string>("description"),
                                              statusId = p.Field<int>("statusId"),
                                          }).ToList();

                List<SuperKarticaHelper.SUPPLIER_INPUT> listPlacementSupplier =
                                          ds.Tables[7].AsEnumerable()
                                          .Select(p => new SuperKarticaHelper.SUPPLIER_INPUT()
                                          {
                                              code = p.Field<string>("code").ToString(),
                                              name = p.Field<string>("name"),
                                              description = p.Field<string>("description"),
                                              statusId = p.Field<int>("statusId"),
                                          }).ToList();

                // validFrom and validTo are read as non-nullable DateTime, so every promotion row
                // needs both dates; promotionTypeId becomes the text promotionTypeCode.
                List<SuperKarticaHelper.PROMOTION_INPUT> listPromotion = ds.Tables[8].AsEnumerable()
                                          .Select(p => new SuperKarticaHelper.PROMOTION_INPUT()
                                          {
                                              code = p.Field<string>("code").ToString(),
                                              name = p.Field<string>("name"),
                                              description = p.Field<string>("description"),
                                              additionalCode = p.Field<string>("additionalCode"),
                                              statusId = p.Field<int>("statusId"),
                                              validFrom = p.Field<DateTime>("validFrom"),
                                              validTo = p.Field<DateTime>("validTo"),
                                              promotionTypeCode = p.Field<int>("promotionTypeId").ToString()
                                          }).ToList();

                // Each hierarchy row becomes one input keyed by its integer id; its levels and
                // categories are filled in the loop below.
                List<SuperKarticaHelper.PRODUCT_CATEGORY_HIERARCHY_INPUT> listProdCateg =
                                          ds.Tables[9].AsEnumerable()
                                          .Select(p => new SuperKarticaHelper.PRODUCT_CATEGORY_HIERARCHY_INPUT()
                                          {
                                              productCategoryHierarchyId = p.Field<int>("productCategoryHierarchyId"),
                                          }).ToList();
                foreach (SuperKarticaHelper.PRODUCT_CATEGORY_HIERARCHY_INPUT prodCat in listProdCateg)
                {
                    // DataTable.Select filters table 10 with an expression built from the integer
                    // id, for example "productCategoryHierarchyId=7". A hierarchy with no matching
                    // rows gets an empty levels list, not null.
                    DataRow[] filter = ds.Tables[10].Select("productCategoryHierarchyId=" + prodCat.productCategoryHierarchyId);
                    prodCat.levels = filter.Select(p => new SuperKarticaHelper.PRODUCT_CATEGORY_LEVEL_INPUT()
                    {
                        ordinal = p.Field<int>("ordinal"),
                        name = p.Field<string>("name"),
                        description = p.Field<string>("description")
                    }).ToList();

                    // The same filter on table 11 gives the hierarchy's categories;
                    // parentProductCategoryCode is copied as it is, so each parent link is
                    // whatever the row holds.
                    filter = ds.Tables[11].Select("productCategoryHierarchyId=" + prodCat.productCategoryHierarchyId);
                    prodCat.productCategories = filter.Select(p => new SuperKarticaHelper.PRODUCT_CATEGORY_INPUT()
                    {
                        code = p.Field<string>("code"),
                        name = p.Field<string>("name"),
                        description = p.Field<string>("description"),
                        parentProductCategoryCode = p.Field<string>("parentProductCategoryCode"),
                    }).ToList();
                }

                //Products and barcodes
                StringBuilder sbData = new StringBuilder();
                // The header line always ends with CRLF, so an empty table 12 still yields a
                // header-only payload, and PRODUCTS is called with it.
                sbData.Append("CODE;NAME;UNIT_CODE;STAT_UNIT_CODE;STAT_COEFFICIENT;SUPPLIER_CODE;PRODUCER_CODE;STATUS_ID;BRAND_CODE;PRODUCT_CATEGORY_CODE;TAXONOMY_CODE\r\n");
                // numRowsP counts down, so the last row is the one where it equals 1 and is
                // written without a trailing CRLF. With three rows, the first two lines end in
                // CRLF and the third does not, so the payload has no empty last line.
                int numRowsP = ds.Tables[12].Rows.Count;
                foreach (DataRow dr in ds.Tables[12].Rows) //Products
                {
                    if (numRowsP == 1)
                    {
                        // Names have CR and LF removed so one product stays on one line.
                        // STAT_COEFFICIENT goes through GetStatCoefficient, which writes it only
                        // when STAT_UNIT_CODE is not blank.
                        sbData.AppendFormat("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10}",
                            dr.Field<string>("CODE"),
                            dr.Field<string>("NAME").Replace("\r", "").Replace("\n", ""), //ako ima enter, onda manimo
                            dr.Field<string>("UNIT_CODE"),
                            dr.Field<string>("STAT_UNIT_CODE"),
                            GetStatCoefficient(dr.Field<string>("STAT_UNIT_CODE"), dr.Field<decimal>("STAT_COEFFICIENT"), format),
                            dr.Field<string>("SUPPLIER_CODE"),
                            dr.Field<string>("PRODUCER_CODE"),
                            dr.Field<int>("STATUS_ID"),
                            dr.Field<string>("BRAND_CODE"),
                            dr.Field<string>("PRODUCT_CATEGORY_CODE"),
                            dr.Field<string>("TAXONOMY_CODE"));
                    }
                    else
                    {
                        // Same eleven columns as the last-row branch above; the two branches
                        // differ only in the trailing CRLF.
                        sbData.AppendFormat("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10}\r\n",
                            dr.Field<string>("CODE"),
                            dr.Field<string>("NAME").Replace("\r", "").Replace("\n", ""), //ako ima enter, onda manimo
                            dr.Field<string>("UNIT_CODE"),
                            dr.Field<string>("STAT_UNIT_CODE"),
                            GetStatCoefficient(dr.Field<string>("STAT_UNIT_CODE"), dr.Field<decimal>("STAT_COEFFICIENT"), format),
                            dr.Field<string>("SUPPLIER_CODE"),
                            dr.Field<string>("PRODUCER_CODE"),
                            dr.Field<int>("STATUS_ID"),
                            dr.Field<string>("BRAND_CODE"),
                            dr.Field<string>("PRODUCT_CATEGORY_CODE"),
                            dr.Field<string>("TAXONOMY_CODE"));
                    }
                    numRowsP--;
                }
                // Encoding.UTF8.GetBytes emits no byte order mark, so the payload starts directly
                // with the header text; these exact bytes are both uploaded and archived.
                byte[] contentProducts = System.Text.Encoding.UTF8.GetBytes(sbData.ToString());
                // Clearing lets the same builder be reused for the barcode payload.
                sbData.Clear();

                sbData.Append("CODE;BARCODE;QUANTITY\r\n");
                // Barcodes follow the same last-row rule. QUANTITY uses the comma format and keeps
                // the decimal's scale, so 0.5m is written as "0,5" and a value stored as 6.000 as
                // "6,000".
                int numRowsB = ds.Tables[13].Rows.Count;
                foreach (DataRow dr in ds.Tables[13].Rows) //Barcodes
                {
                    if (numRowsB == 1)
                    {
                        sbData.AppendFormat("{0};{1};{2}",
                            dr.Field<string>("CODE"),
                            dr.Field<string>("BARCODE"),
                            dr.Field<decimal>("QUANTITY").ToString(format));
                    }
                    else
                    {
                        sbData.AppendFormat("{0};{1};{2}\r\n",
                            dr.Field<string>("CODE"),
                            dr.Field<string>("BARCODE"),
                            dr.Field<decimal>("QUANTITY").ToString(format));
                    }
                    numRowsB--;
                }
                byte[] contentBarcodes = System.Text.Encoding.UTF8.GetBytes(sbData.ToString());
                sbData.Clear();

                // Stays true unless the PRODUCTS or BARCODES upload reports failure, and becomes
                // the @AzurirajDatum argument of the confirmation; failures of the other calls are
                // only logged and do not change it.
                bool proceedNoError = true; 

                // ToList always returns a list, so only the count decides here. Locations are sent
                // only when there is at least one; otherwise a warning is logged and no archive
                // file is written.
                if (listLocInput != null && listLocInput.Count > 0)
                {
                    SuperKarticaHelper.ResponseSetLocation respSetLocation = SuperKarticaHelper.SET_LOCATION(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, listLocInput);
                    // A failed call is only logged; the remaining uploads still run in order, and
                    // nothing is retried.
                    Logger.Info("Lokacije IsOK:" + respSetLocation.IsOK);

                    if (!respSetLocation.IsOK)
                    {
                        // The failure details come from GetString, which combines the response
                        // fields with the DebuggerHelper values read right after this call.
                        Logger.Info("Opis:" + GetString(respSetLocation));
                    }
                    if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                    {
                        try {
                            // Archives whatever DebuggerHelper.requestContent holds right after
                            // the call, in a file named after the call and the local time to the
                            // second (pattern dd.MM.yyyy_HHmmss). A second write with the same
                            // name in the same second overwrites the first. Write errors are
                            // logged and do not stop the uploads.
                            File.WriteAllText(System.IO.Path.Combine(Konfiguracija.ArchivePath, string.Format("SET_LOCATION_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
                        }
                        catch (Exception exp){
                            Logger.Error(exp);
                        }
                    }
                }
                else
                {
                    Logger.Warn("Lokacije su prazne");
                }

                // Products for SET_PRODUCT follow the same rule as locations: the call is skipped
                // with a warning when the list is empty.
                if (listProdInput != null && listProdInput.Count > 0)
                { 
                    SuperKarticaHelper.ResponseSetProduct respSetProduct = SuperKarticaHelper.SET_PRODUCT(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, listProdInput);
                    Logger.Info("Product IsOK:" + respSetProduct.IsOK);

                    if (!respSetProduct.IsOK)
                    {
                        Logger.Info("Opis:" + GetString(respSetProduct));
                    }
                    if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                    {
                        try {
                            File.WriteAllText(System.IO.Path.Combine(Konfiguracija.ArchivePath, string.Format("SET_PRODUCT_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
                        }
                        catch (Exception exp){
                            Logger.Error(exp);
                        }
                    }
                }
                else
                {
                    Logger.Warn("Virtuelni artikli su prazni");
                }

                // From here on every list is sent even when it is empty, so the API receives empty
                // lists for payment methods, producers, suppliers, promotions and hierarchies when
                // their tables have no rows.
                SuperKarticaHelper.ResponseSetPaymentMethod respSetPaymentMethod = SuperKarticaHelper.SET_PAYMENT_METHOD(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, listPaymentMInput);
                Logger.Info("Payment Method IsOK:" + respSetPaymentMethod.IsOK);

                if (!respSetPaymentMethod.IsOK)
                {
                    Logger.Info("Opis:" + GetString(respSetPaymentMethod));
                }
                if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                {
                    try {
                        File.WriteAllText(System.IO.Path.Combine(Konfiguracija.ArchivePath, string.Format("SET_PAYMENT_METHOD_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
                    }
                    catch (Exception exp){
                        Logger.Error(exp);
                    }
                }

                // Each call's archive file is written right after that call, before the next call
                // runs, so the requestContent read for the file belongs to the call just made.
                SuperKarticaHelper.ResponseSetProducer respSetProducer = SuperKarticaHelper.SET_PRODUCER(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, listPlacementProducer);
                Logger.Info("Producers Method IsOK:" + respSetProducer.IsOK);

                if (!respSetProducer.IsOK)
                {
                    Logger.Info("Opis:" + GetString(respSetProducer));
                }
                if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                {
                    try {
                        File.WriteAllText(System.IO.Path.Combine(Konfiguracija.ArchivePath, string.Format("SET_PRODUCER_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
                    }
                    catch (Exception exp){
                        Logger.Error(exp);
                    }
                }

                // Suppliers are handled like producers: log the result, add details on failure,
                // then archive the request.
                SuperKarticaHelper.ResponseSetSupplier respSetSupplier = SuperKarticaHelper.SET_SUPPLIER(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, listPlacementSupplier);
                Logger.Info("Suppliers Method IsOK:" + respSetSupplier.IsOK);

                if (!respSetSupplier.IsOK)
                {
                    Logger.Info("Opis:" + GetString(respSetSupplier));
                }
                if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                {
                    try {
                        File.WriteAllText(System.IO.Path.Combine(Konfiguracija.ArchivePath, string.Format("SET_SUPPLIER_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
                    }
                    catch (Exception exp){
                        Logger.Error(exp);
                    }
                }

                // Promotions are the only object-list upload whose failure affects the
                // confirmation, through the date flag set below.
                SuperKarticaHelper.ResponseSetPromotion respSetPromotion = SuperKarticaHelper.SET_PROMOTION(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, listPromotion);
                Logger.Info("Promotions Method IsOK:" + respSetPromotion.IsOK);

                if (!respSetPromotion.IsOK)
                {
                    Logger.Info("Opis:" + GetString(respSetPromotion));
                    // A failed promotion upload sets the date to DateTime.MinValue, which skips
                    // AzurirajLogDatum at the end, so the confirmation procedure is not called for
                    // this cycle; the later uploads still run.
                    Konfiguracija.DatumSledecegCiklusa = DateTime.MinValue;
                }
                if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                {
                    try {
                        File.WriteAllText(System.IO.Path.Combine(Konfiguracija.ArchivePath, string.Format("SET_PROMOTION_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
                    }
                    catch (Exception exp){
                        Logger.Error(exp);
                    }
                }

                // Hierarchies are sent with the nested levels and categories attached in the loop
                // above.
                SuperKarticaHelper.ResponseSetProductCategoryHierarchy respSetHierarchy = SuperKarticaHelper.SET_PRODUCT_CATEGORY_HIERARCHY(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, listProdCateg);
                Logger.Info("respSetProductCategoryHierarchy Method IsOK:" + respSetHierarchy.IsOK);

                if (!respSetHierarchy.IsOK)
                {
                    Logger.Info("Opis:" + GetString(respSetHierarchy));
                }
                if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                {
                    try {
                        File.WriteAllText(System.IO.Path.Combine(Konfiguracija.ArchivePath, string.Format("SET_PRODUCT_CATEGORY_HIERARCHY_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), SuperKarticaHelperUtil.SuperKarticaHelper.DebuggerHelper.requestContent);
                    }
                    catch (Exception exp){
                        Logger.Error(exp);
                    }
                }
                
                // PRODUCTS and BARCODES upload the UTF-8 text payloads instead of object lists,
                // together with the partner code from table 5 or its default.
                SuperKarticaHelper.ResponsePRODUCTS respProducts = SuperKarticaHelper.PRODUCTS(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, contentProducts, Konfiguracija.ID_Partner);
                Logger.Info("Products Method IsOK:" + respProducts.IsOK);

                if (!respProducts.IsOK)
                {
                    Logger.Info("Opis:" + GetString(respProducts));
                    // A failure here does not stop the barcode upload, but it makes the
                    // confirmation run with @AzurirajDatum false.
                    proceedNoError = false;
                }
                if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                {
                    try {
                        // Unlike the earlier archives, this file holds the exact bytes built
                        // above, not DebuggerHelper.requestContent.
                        File.WriteAllBytes(System.IO.Path.Combine(Konfiguracija.ArchivePath, string.Format("PRODUCTS_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), contentProducts);
                    }
                    catch (Exception exp){
                        Logger.Error(exp);
                    }
                }

                // Barcodes are uploaded even when the product upload failed, so both results are
                // known before the confirmation.
                SuperKarticaHelper.ResponseBARCODES respBarcodes = SuperKarticaHelper.BARCODES(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, contentBarcodes, Konfiguracija.ID_Partner);
                Logger.Info("Barcodes Method IsOK:" + respBarcodes.IsOK);

                if (!respBarcodes.IsOK)
                {
                    Logger.Info("Opis:" + GetString(respBarcodes));
                    proceedNoError = false;
                }
                if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                {
                    try {
                        File.WriteAllBytes(System.IO.Path.Combine(Konfiguracija.ArchivePath, string.Format("BARCODES_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), contentBarcodes);
                    }
                    catch (Exception exp){
                        Logger.Error(exp);
                    }
                }

                // The confirmation runs for every outcome except a failed promotion upload, and
                // proceedNoError tells the procedure whether to update the date; for example, if
                // PRODUCTS succeeded and BARCODES failed, it is called with false. Its boolean
                // result is not used.
                if (Konfiguracija.DatumSledecegCiklusa != DateTime.MinValue)
                {
                    //Azuriranje datuma i log
                    AzurirajLogDatum(proceedNoError);
                }

            }
            catch (Exception exp)
            {
                // Catches errors from building the lists and from any API call; the cycle then
                // ends without confirmation, and Repeat returns without raising.
                Logger.Error("Slanje podataka nije uspelo!!", exp);
            }

        }

        /// <summary>
        /// There is one GetString overload per response type; each builds a multi-line text from
        /// the DebuggerHelper API path, response and status code, then the response's HTTP status,
        /// result code, error code and message, and the status id, name and description when status
        /// is set. This overload leaves out the request text.
        /// </summary>
        private string GetString(SuperKarticaHelper.ResponseSetLocation respSetLocation)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respSetLocation.httpStatusCode + ",resultCode:" + respSetLocation.resultCode + ",errorCode:" + respSetLocation.errorCode + ",errorMessage:" + respSetLocation.errorMessage);
            if (respSetLocation.status != null)
            {
                sb.Append("Status:" + respSetLocation.status.statusId.ToString() + " " + respSetLocation.status.name + " " + respSetLocation.status.description);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Also includes DebuggerHelper.requestContent, so the log shows the request that the
        /// product list produced.
        /// </summary>
        private string GetString(SuperKarticaHelper.ResponseSetProduct respSetProduct)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respSetProduct.httpStatusCode + ",resultCode:" + respSetProduct.resultCode + ",errorCode:" + respSetProduct.errorCode + ",errorMessage:" + respSetProduct.errorMessage);
            if (respSetProduct.status != null)
            {
                sb.Append("Status:" + respSetProduct.status.statusId.ToString() + " " + respSetProduct.status.name + " " + respSetProduct.status.description);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Payment method failures also log the request text, as the product overload does.
        /// </summary>
        private string GetString(SuperKarticaHelper.ResponseSetPaymentMethod respSetPaymentMethod)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respSetPaymentMethod.httpStatusCode + ",resultCode:" + respSetPaymentMethod.resultCode + ",errorCode:" + respSetPaymentMethod.errorCode + ",errorMessage:" + respSetPaymentMethod.errorMessage);
            if (respSetPaymentMethod.status != null)
            {
                sb.Append("Status:" + respSetPaymentMethod.status.statusId.ToString() + " " + respSetPaymentMethod.status.name + " " + respSetPaymentMethod.status.description);
            }

            return sb.ToString();
        }
        /// <summary>
        /// Producer failures log path, response and codes without the request text.
        /// </summary>
        private string GetString(SuperKarticaHelper.ResponseSetProducer respSetProducer)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respSetProducer.httpStatusCode + ",resultCode:" + respSetProducer.resultCode + ",errorCode:" + respSetProducer.errorCode + ",errorMessage:" + respSetProducer.errorMessage);
            if (respSetProducer.status != null)
            {
                sb.Append("Status:" + respSetProducer.status.statusId.ToString() + " " + respSetProducer.status.name + " " + respSetProducer.status.description);
            }

            return sb.ToString();
        }
        /// <summary>
        /// Supplier failures are logged in the same shape as producer failures, without the request
        /// text.
        /// </summary>
        private string GetString(SuperKarticaHelper.ResponseSetSupplier respSetSupplier)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respSetSupplier.httpStatusCode + ",resultCode:" + respSetSupplier.resultCode + ",errorCode:" + respSetSupplier.errorCode + ",errorMessage:" + respSetSupplier.errorMessage);
            if (respSetSupplier.status != null)
            {
                sb.Append("Status:" + respSetSupplier.status.statusId.ToString() + " " + respSetSupplier.status.name + " " + respSetSupplier.status.description);
            }

            return sb.ToString();
        }
        /// <summary>
        /// Promotion failures also leave out the request text; the caller additionally sets the
        /// date flag.
        /// </summary>
        private string GetString(SuperKarticaHelper.ResponseSetPromotion respSetPromotion)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respSetPromotion.httpStatusCode + ",resultCode:" + respSetPromotion.resultCode + ",errorCode:" + respSetPromotion.errorCode + ",errorMessage:" + respSetPromotion.errorMessage);
            if (respSetPromotion.status != null)
            {
                sb.Append("Status:" + respSetPromotion.status.statusId.ToString() + " " + respSetPromotion.status.name + " " + respSetPromotion.status.description);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Hierarchy failures log path, response and codes without the request text.
        /// </summary>
        private string GetString(SuperKarticaHelper.ResponseSetProductCategoryHierarchy respSetHierarchy)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respSetHierarchy.httpStatusCode + ",resultCode:" + respSetHierarchy.resultCode + ",errorCode:" + respSetHierarchy.errorCode + ",errorMessage:" + respSetHierarchy.errorMessage);
            if (respSetHierarchy.status != null)
            {
                sb.Append("Status:" + respSetHierarchy.status.statusId.ToString() + " " + respSetHierarchy.status.name + " " + respSetHierarchy.status.description);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Includes the request text, which sits next to the exact payload in the PRODUCTS archive
        /// file when archiving is on.
        /// </summary>
        private string GetString(SuperKarticaHelper.ResponsePRODUCTS respProducts)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respProducts.httpStatusCode + ",resultCode:" + respProducts.resultCode + ",errorCode:" + respProducts.errorCode + ",errorMessage:" + respProducts.errorMessage);
            if (respProducts.status != null)
            {
                sb.Append("Status:" + respProducts.status.statusId.ToString() + " " + respProducts.status.name + " " + respProducts.status.description);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Barcode failures include the request text, as the PRODUCTS overload does.
        /// </summary>
        private string GetString(SuperKarticaHelper.ResponseBARCODES respBarcodes)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            sb.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            sb.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            sb.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);
            sb.Append("httpStatusCode:" + respBarcodes.httpStatusCode + ",resultCode:" + respBarcodes.resultCode + ",errorCode:" + respBarcodes.errorCode + ",errorMessage:" + respBarcodes.errorMessage);
            if (respBarcodes.status != null)
            {
                sb.Append("Status:" + respBarcodes.status.statusId.ToString() + " " + respBarcodes.status.name + " " + respBarcodes.status.description);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty string when the unit code is null, empty or whitespace, so the
        /// coefficient column stays blank for products without a statistical unit; otherwise it
        /// formats the decimal with the given format. For example, unit "KG" with 1.25m gives
        /// "1,25", and a blank unit with 1.25m gives "". The caller reads the coefficient before
        /// calling, so a DBNull in STAT_COEFFICIENT throws even when the unit is blank.
        /// </summary>
        private string GetStatCoefficient(string StatUnitCode, decimal StatCoeff, NumberFormatInfo format)
        {
            if (String.IsNullOrWhiteSpace(StatUnitCode))
            {
                return "";
            }
            else
            {
                return StatCoeff.ToString(format);
            }
        }

        /// <summary>
        /// Runs sp_ExportSifarniciMPC for the configured company and language and returns all its
        /// result sets as one DataSet in the order the procedure returns them; PosaljiPodatke's
        /// table indexes depend on that order. Returns null after logging if the fill fails.
        /// </summary>
        private DataSet ProcitajPodatke()
        {
            SqlConnectionStringBuilder cb = new SqlConnectionStringBuilder();
            // Server and an optional named instance combine into Server\Instance; when Instance is
            // an empty string, the server name is used alone.
            cb.DataSource = Konfiguracija.Server;
            if (Konfiguracija.Instance != "")
                cb.DataSource += @"\" + Konfiguracija.Instance;
            cb.InitialCatalog = Konfiguracija.Database;
            // SQL authentication with the user name and password held in Konfiguracija.
            cb.UserID = Konfiguracija.Username;
            cb.Password = Konfiguracija.Password;

            using (SqlConnection conn = new SqlConnection(cb.ConnectionString))
            {
                using (SqlCommand sqlcomm = new SqlCommand("sp_ExportSifarniciMPC", conn))
                {
                    DataSet dataSet = new DataSet();
                    sqlcomm.CommandType = CommandType.StoredProcedure;
                    // The command timeout is int.MaxValue - 1 seconds, which lets the procedure
                    // run for as long as it takes.
                    sqlcomm.CommandTimeout = int.MaxValue - 1;
                    sqlcomm.Parameters.Add(new SqlParameter("@sifra_preduzeca", Konfiguracija.SifraPreduzeca));
                    sqlcomm.Parameters.Add(new SqlParameter("@jezik_id", Konfiguracija.Jezik_Id));

                    try
                    {
                        // Fill opens the connection itself when it is closed, closes it again
                        // afterwards and adds one DataTable per result set, named Table, Table1
                        // and so on; the Close and Dispose calls below are extra cleanup around
                        // that.
                        SqlDataAdapter da = new SqlDataAdapter(sqlcomm);
                        da.Fill(dataSet);

                        if (conn.State != ConnectionState.Closed)
                            conn.Close();

                        da.Dispose();
                        Logger.Info("Uspesno dovuceni parametri");
                        return dataSet;
                    }
                    catch (Exception exp)
                    {
                        if (conn.State != ConnectionState.Closed)
                            conn.Close();

                        // On failure, the partly filled DataSet is disposed, and the connection
                        // settings are logged with the password masked to help trace a wrong
                        // server or database.
                        dataSet.Dispose();
                        Logger.Info(string.Format("Server:{0},Instanca:{1},Username:{2},Password:{3},Database:{4},SifraPreduzeca:{5},Jezik_Id:{6}", Konfiguracija.Server, Konfiguracija.Instance, Konfiguracija.Username, "***", Konfiguracija.Database, Konfiguracija.SifraPreduzeca, Konfiguracija.Jezik_Id));
                        Logger.Error("Greska pri citanju podataka iz sp_ExportSifarniciMPC", exp);
                        return null;
                    }

                }
            }
        }

        /// <summary>
        /// Confirms the cycle by calling sp_ConfirmExportSifarniciMPC with the company, language,
        /// DatumSledecegCiklusa and the flag; what gets stored is decided by the procedure. Returns
        /// true on success and false after logging any error raised while opening or executing.
        /// </summary>
        private bool AzurirajLogDatum(bool AzurirajDatum)
        {
            SqlConnectionStringBuilder cb = new SqlConnectionStringBuilder();
            cb.DataSource = Konfiguracija.Server;
            if (Konfiguracija.Instance != "")
                cb.DataSource += @"\" + Konfiguracija.Instance;
            cb.InitialCatalog = Konfiguracija.Database;
            cb.UserID = Konfiguracija.Username;
            cb.Password = Konfiguracija.Password;

            using (SqlConnection conn = new SqlConnection(cb.ConnectionString))
            {
                using (SqlCommand sqlcomm = new SqlCommand("sp_ConfirmExportSifarniciMPC", conn))
                {
                    sqlcomm.CommandType = CommandType.StoredProcedure;
                    sqlcomm.CommandTimeout = int.MaxValue - 1;
                    sqlcomm.Parameters.Add(new SqlParameter("@sifra_preduzeca", Konfiguracija.SifraPreduzeca));
                    sqlcomm.Parameters.Add(new SqlParameter("@jezik_id", Konfiguracija.Jezik_Id));
                    sqlcomm.Parameters.Add(new SqlParameter("@DatumSledecegCiklusa", Konfiguracija.DatumSledecegCiklusa));
                    // The flag is proceedNoError from PosaljiPodatke: true only when both the
                    // PRODUCTS and BARCODES uploads succeeded.
                    sqlcomm.Parameters.Add(new SqlParameter("@AzurirajDatum", AzurirajDatum));
                    try
                    {
                        // ExecuteNonQuery needs an open connection, so it is opened explicitly
                        // here, unlike the Fill in ProcitajPodatke; the using blocks dispose the
                        // connection and command even when Close is skipped.
                        conn.Open();
                        sqlcomm.ExecuteNonQuery();

                        if (conn.State != ConnectionState.Closed)
                            conn.Close();

                        // The success message follows the flag: with true it reports that the date
                        // and the log action were updated, with false only the log action.
                        if (AzurirajDatum)
                        {
                            Logger.Info("Uspesno azuriran datum i log akcija");
                        }
                        else
                        {
                            Logger.Info("Uspesno azuriran log akcija");
                        }

                        return true;
                    }
                    catch (Exception exp)
                    {
                        if (conn.State != ConnectionState.Closed)
                            conn.Close();

                        Logger.Info(string.Format("Server:{0},Instanca:{1},Username:{2},Password:{3},Database:{4},SifraPreduzeca:{5},Jezik_Id:{6}", Konfiguracija.Server, Konfiguracija.Instance, Konfiguracija.Username, "***", Konfiguracija.Database, Konfiguracija.SifraPreduzeca, Konfiguracija.Jezik_Id));
                        Logger.Error("Greska pri citanju podataka iz sp_ExportSifarniciMPC", exp);
                        return false;
                    }

                }
            }
        }
        #endregion
    }

}
