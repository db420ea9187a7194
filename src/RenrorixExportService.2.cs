using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Europos.Commons.ServiceContainer;
using log4net;
using SuperKarticaHelperUtil;

namespace Galromex.Integration.Renrorix
{
    public class RenrorixExportService : AbstractService, IPeriodicService
    {
        private static readonly ILog Logger =
         LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public RenrorixExportService() { }

        public override void Initialize(IServiceManager manager)
        {
            Manager = manager;
        }

        public override void Start()
        {
            Logger.Info("IXVOTRA Integration Service started.*************************************");
        }

        public override void Stop()
        {
            Logger.Info("IXVOTRA Integration Service stopped.*************************************");
        }

        /// <summary>
        /// Called periodically. Errors from reading the data or from building the configuration
        /// surface here and are rethrown as ServiceRepeatingException. Send errors are caught
        /// inside PosaljiPodatke and do not reach here.
        /// </summary>
        public void Repeat()
        {
            try
            {
                Read();
            }
            catch (Exception exception)
            {
                Logger.Error("IXVOTRAIntegrationException has been caught during data export.", exception);
                throw new ServiceRepeatingException("IXVOTRAIntegrationException has been caught during data export.", exception);
            }
        }

        public void Read()
        {
            Logger.Info("Repeat cycle started.**************************************");
            // The protocol flags are process-wide and are set again at the start of every cycle,
            // before any HTTPS call.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            MainMethod();
            Logger.Info("Repeat cycle finished.*************************************");
        }

        private void MainMethod()
        {
            // The archive path is reset every cycle. If the directory cannot be created, it is set
            // to null, which turns off all archive writes for this cycle while the export itself
            // continues.
            Konfiguracija.ArchivePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Archive\");
            try
            {
                if (!Directory.Exists(Konfiguracija.ArchivePath))
                {
                    Directory.CreateDirectory(Konfiguracija.ArchivePath);
                    Logger.Info("Directory created: " + Konfiguracija.ArchivePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Directory failed to create : " + Konfiguracija.ArchivePath, ex);
                Konfiguracija.ArchivePath = null;
            }

            // A null data set means the read failed and was already logged, so nothing is sent in
            // this cycle.
            var ds = ProcitajPodatke();
            if (ds == null)
            {
                return;
            }

            PosaljiPodatke(ds);
        }

        private void PosaljiPodatke(DataSet ds)
        {
            // The tables are read by position (0 to 13), so the procedure must return exactly 14
            // result sets in a fixed order. Any other count stops the cycle here: nothing is sent
            // and no confirmation is written.
            if (ds.Tables.Count != 14)
            {
                Logger.Error("Broj vracenih tabela razlicit od 14");
                return;
            }

            // Tables 3 and 4 are used only to build the API credentials; their rows are joined
            // with Concatenate before conversion.
            WebConfiguratorSuperCard webConf = new WebConfiguratorSuperCard(new WebConfiguratorSuperCard().Concatenate(ds.Tables[3]), new WebConfiguratorSuperCard().Concatenate(ds.Tables[4]), true); ;

            Konfiguracija.ApiUserName = webConf.UserNameConverted;
            Konfiguracija.ApiPassword = webConf.PasswordConverted;
            // The defaults on these four lines apply whenever table 5 has zero rows or more than
            // one row. This code sits outside the try below, so a DBNull or a wrong column type
            // throws out of the method. Repeat then turns that into a ServiceRepeatingException.
            Konfiguracija.TestMode = ds.Tables[5].Rows.Count == 1 ? ds.Tables[5].Rows[0].Field<bool>("IsTest") : false;
            Konfiguracija.Timeout = ds.Tables[5].Rows.Count == 1 ? ds.Tables[5].Rows[0].Field<int>("Tout") : 10000;
            Konfiguracija.ID_Partner = ds.Tables[5].Rows.Count == 1 ? ds.Tables[5].Rows[0].Field<string>("ID_Partner") : "211";
            // This value is passed back in the confirmation call. It also acts as a flag: a failed
            // promotion export sets it to DateTime.MinValue, which suppresses the confirmation.
            Konfiguracija.DatumSledecegCiklusa = ds.Tables[5].Rows.Count == 1 ? ds.Tables[5].Rows[0].Field<DateTime>("DatumSledecegCiklusa") : DateTime.Now;

            // Decimals are written with a comma and no grouping, whatever the culture of the host.
            // For example, 1234.5m becomes "1234,5", not "1,234.5".
            NumberFormatInfo numberFormat = new NumberFormatInfo();
            numberFormat.NumberDecimalSeparator = ",";
            numberFormat.NumberGroupSeparator = "";

            try
            {
                // Paths and timeout are set before the first call, and again every cycle, because
                // test mode and timeout come from the same table 5 read.
                SuperKarticaHelper.InitializePaths(Konfiguracija.TestMode, null, 1, 4, "", 60);
                SuperKarticaHelper.SetTimeout(Konfiguracija.Timeout);

                // Field<T> needs each column type to match exactly (int, short, long, string). A
                // mismatch or a DBNull in a non-nullable column throws. The catch at the end then
                // abandons the whole export before any call is made.
                var locationsTable = ds.Tables[0].AsEnumerable().Select(p => new SuperKarticaHelper.LOCATION_INPUT
                {
                    code = p.Field<int>("Sifra").ToString(),
                    name = p.Field<string>("Naziv"),
                    description = p.Field<string>("Opis"),
                    status = new SuperKarticaHelper.STATUS
                    {
                        statusId = 152
                    },
                    address = new SuperKarticaHelper.ADDRESS
                    {
                        countryCode = p.Field<string>("AlfaZemlja"),
                        street = p.Field<string>("UlicaIBroj"),
                        cityName = p.Field<string>("NazivMesta"),
                        municipalityName = p.Field<string>("NazivOpstine"),
                        zipCode = p.Field<int>("Ptt").ToString(),
                        coordinateX = p.Field<long>("CoordinateX"),
                        coordinateY = p.Field<long>("CoordinateY"),
                    },
                    format = new SuperKarticaHelper.LOCATION_FORMAT
                    {
                        code = p.Field<int>("SifraFormat").ToString(),
                        name = p.Field<string>("NazivFormat")
                    },
                    region = new SuperKarticaHelper.LOCATION_REGION
                    {
                        code = p.Field<string>("SifraRegija"),
                        name = p.Field<string>("NazivRegija"),
                        description = p.Field<string>("OpisRegija"),
                    },
                    group = new SuperKarticaHelper.LOCATION_GROUP
                    {
                        code = p.Field<short>("SifraGrupa").ToString(),
                        name = p.Field<string>("NazivGrupa"),
                        description = p.Field<string>("OpisGrupa"),
                    }
                }).ToList();

                // Product codes are sent as the text of the integer id.
                var articlesTable = ds.Tables[1].AsEnumerable().Select(p => new SuperKarticaHelper.PRODUCT_INPUT
                {
                    code = p.Field<int>("Id").ToString(),
                    name = p.Field<string>("Naziv"),
                    description = p.Field<string>("Opis"),
                }).ToList();

                var paymentMethodTable = ds.Tables[2].AsEnumerable().Select(p => new SuperKarticaHelper.PAYMENT_METHOD_INPUT
                {
                    code = p.Field<short>("Sifra").ToString(),
                    name = p.Field<string>("Naziv"),
                    description = p.Field<string>("Opis"),
                }).ToList();

                // These codes are already strings. ToString only keeps the value as it is, and a
                // null code throws here.
                var producersTable = ds.Tables[6].AsEnumerable().Select(p => new SuperKarticaHelper.PRODUCER_INPUT
                {
                    code = p.Field<string>("code").ToString(),
                    name = p.Field<string>("name"),
                    description = p.Field<string>("description"),
                    statusId = p.Field<int>("statusId")
                }).ToList();

                var suppliersTable = ds.Tables[7].AsEnumerable().Select(p => new SuperKarticaHelper.SUPPLIER_INPUT
                {
                    code = p.Field<string>("code").ToString(),
                    name = p.Field<string>("name"),
                    description = p.Field<string>("description"),
                    statusId = p.Field<int>("statusId")
                }).ToList();

                var promotionsTable = ds.Tables[8].AsEnumerable().Select(p => new SuperKarticaHelper.PROMOTION_INPUT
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

                var hierarchiesTable = ds.Tables[9].AsEnumerable().Select(p => new SuperKarticaHelper.PRODUCT_CATEGORY_HIERARCHY_INPUT
                {
                    productCategoryHierarchyId = p.Field<int>("productCategoryHierarchyId")
                }).ToList();

                foreach (var item in hierarchiesTable)
                {
                    // The filter is built as text from the integer id, for example
                    // "productCategoryHierarchyId=7". Hierarchies with no matching rows get empty
                    // lists, not null.
                    item.levels = ds.Tables[10].Select("productCategoryHierarchyId=" + item.productCategoryHierarchyId).Select(p => new SuperKarticaHelper.PRODUCT_CATEGORY_LEVEL_INPUT
                    {
                        ordinal = p.Field<int>("ordinal"),
                        name = p.Field<string>("name"),
                        description = p.Field<string>("description")
                    }).ToList();

                    item.productCategories = ds.Tables[11].Select("productCategoryHierarchyId=" + item.productCategoryHierarchyId).Select(p => new SuperKarticaHelper.PRODUCT_CATEGORY_INPUT
                    {
                        code = p.Field<string>("code"),
                        name = p.Field<string>("name"),
                        description = p.Field<string>("description"),
                        parentProductCategoryCode = p.Field<string>("parentProductCategoryCode")
                    }).ToList();
                }

                // The CSV has a header line, then one line per row. Every line ends in CRLF except
                // the last data row. With 3 rows, rows 1 and 2 end in CRLF and row 3 does not.
                // With an empty table, only the header (with its CRLF) is produced.
                StringBuilder builder = new StringBuilder();
                builder.Append("CODE;NAME;UNIT_CODE;STAT_UNIT_CODE;STAT_COEFFICIENT;SUPPLIER_CODE;PRODUCER_CODE;STATUS_ID;BRAND_CODE;PRODUCT_CATEGORY_CODE;TAXONOMY_CODE\r\n");
                int rowCount = ds.Tables[12].Rows.Count;
                foreach (DataRow dataRow in ds.Tables[12].Rows)
                {
                    // rowCount counts down from the row total, so it equals 1 only on the final
                    // row.
                    if (rowCount == 1)
                    {
                        builder.AppendFormat("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10}",
                        dataRow.Field<string>("CODE"),
                        dataRow.Field<string>("NAME").Replace("\n", ""),
                        dataRow.Field<string>("UNIT_CODE"),
                        dataRow.Field<string>("STAT_UNIT_CODE"),
                        GetStatCoefficient(dataRow.Field<string>("STAT_UNIT_CODE"), dataRow.Field<decimal>("STAT_COEFFICIENT"), numberFormat),
                        dataRow.Field<string>("SUPPLIER_CODE"),
                        dataRow.Field<string>("PRODUCER_CODE"),
                        dataRow.Field<int>("STATUS_ID"),
                        dataRow.Field<string>("BRAND_CODE"),
                        dataRow.Field<string>("PRODUCT_CATEGORY_CODE"),
                        dataRow.Field<string>("TAXONOMY_CODE"));
                    }
                    else
                    {
                        builder.AppendFormat("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10}\r\n",
                        dataRow.Field<string>("CODE"),
                        dataRow.Field<string>("NAME").Replace("\n", ""),
                        dataRow.Field<string>("UNIT_CODE"),
                        dataRow.Field<string>("STAT_UNIT_CODE"),
                        GetStatCoefficient(dataRow.Field<string>("STAT_UNIT_CODE"), dataRow.Field<decimal>("STAT_COEFFICIENT"), numberFormat),
                        dataRow.Field<string>("SUPPLIER_CODE"),
                        dataRow.Field<string>("PRODUCER_CODE"),
                        dataRow.Field<int>("STATUS_ID"),
                        dataRow.Field<string>("BRAND_CODE"),
                        dataRow.Field<string>("PRODUCT_CATEGORY_CODE"),
                        dataRow.Field<string>("TAXONOMY_CODE"));
                    }
                    rowCount--;
                }

                // Encoding.UTF8.GetBytes emits no BOM, so the payload starts directly with the
                // header text. The same bytes are both sent and archived.
                byte[] articlesTableInBytes = Encoding.UTF8.GetBytes(builder.ToString());
                builder.Clear();

                // The barcode file follows the same rule as the product file: a header, CRLF
                // between lines, and no CRLF after the last row. QUANTITY uses the comma decimal
                // format.
                builder.Append("CODE;BARCODE;QUANTITY\r\n");
                rowCount = ds.Tables[13].Rows.Count;
                foreach (DataRow item in ds.Tables[13].Rows)
                {
                    if (rowCount == 1)
                    {
                        builder.AppendFormat("{0};{1};{2}", item.Field<string>("CODE"), item.Field<string>("BARCODE"), item.Field<decimal>("QUANTITY").ToString(numberFormat));
                    }
                    else
                    {
                        // Every row except the last is followed by CRLF, matching the product file
                        // layout.
                        builder.AppendFormat("{0};{1};{2}\r\n", item.Field<string>("CODE"), item.Field<string>("BARCODE"), item.Field<decimal>("QUANTITY").ToString(numberFormat));
                    }
                    rowCount--;
                }

                byte[] barcodesTableInBytes = Encoding.UTF8.GetBytes(builder.ToString());
                builder.Clear();

                // Only a PRODUCTS or BARCODES failure clears this flag. Failures of the other
                // calls are logged but still let the date be updated.
                bool datumAzuriran = true;

                //Location
                if (locationsTable != null && locationsTable.Count > 0)
                {
                    // A format or group whose name is exactly "" is dropped (set to null) before
                    // sending. A null name is not "", so that entry is kept. Group is never null
                    // at this point because the projection always creates it.
                    foreach (var e in locationsTable)
                    {
                        if ( e.format.name == "")
                        {
                            e.format = null;
                        }
                        if (e.group.name == "")
                        {
                            e.group = null;
                        }
                    }
                    // Locations and products are sent only when non-empty. The calls from payment
                    // methods onward are made even when their lists are empty.
                    SuperKarticaHelper.ResponseSetLocation respSetLocation = SuperKarticaHelper.SET_LOCATION(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, locationsTable);
                    Logger.Info("Lokacije IsOK:" + respSetLocation.IsOK);
                    if (!respSetLocation.IsOK)
                    {
                        // GetString reads the helper's last-call state, so it has to run before
                        // the next API call.
                        Logger.Info("Opis:" + GetString(respSetLocation));
                    }
                    if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                    {
                        try
                        {
                            // This archives whatever the helper last recorded as request content.
                            // It must stay directly after its own call, or it would save another
                            // call's request. File names have one-second resolution, so two cycles
                            // within the same second overwrite each other's archive.
                            File.WriteAllText(Path.Combine(Konfiguracija.ArchivePath, string.Format("SET_LOCATION_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), SuperKarticaHelper.DebuggerHelper.requestContent);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                        }
                    }

                }
                else
                {
                    Logger.Warn("Lokacije su prazne");
                }

                //Product
                if (articlesTable != null && articlesTable.Count > 0)
                {
                    // This is the object-based product call; the CSV upload from table 12 is a
                    // separate call further down.
                    SuperKarticaHelper.ResponseSetProduct respSetProduct = SuperKarticaHelper.SET_PRODUCT(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, articlesTable);
                    Logger.Info("Product IsOK:" + respSetProduct.IsOK);
                    if (!respSetProduct.IsOK)
                    {
                        Logger.Info("Opis:" + GetString(respSetProduct));
                    }
                    if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                    {
                        try
                        {
                            File.WriteAllText(Path.Combine(Konfiguracija.ArchivePath, string.Format("SET_PRODUCT_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), SuperKarticaHelper.DebuggerHelper.requestContent);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                        }
                    }

                }
                else
                {
                    Logger.Warn("Virtuelni artikli su prazni");
                }

                // Payment methods, producers, suppliers, promotions and hierarchies are sent in
                // this order each cycle. An IsOK of false does not stop the later calls.
                SuperKarticaHelper.ResponseSetPaymentMethod respSetPaymentMethod = SuperKarticaHelper.SET_PAYMENT_METHOD(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, paymentMethodTable);
                Logger.Info("Payment Method IsOK:" + respSetPaymentMethod.IsOK);
                if (!respSetPaymentMethod.IsOK)
                {
                    Logger.Info("Opis:" + GetString(respSetPaymentMethod));
                }
                if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                {
                    try
                    {
                        File.WriteAllText(Path.Combine(Konfiguracija.ArchivePath, string.Format("SET_PAYMENT_METHOD_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), SuperKarticaHelper.DebuggerHelper.requestContent);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }

                }

                //Producer
                SuperKarticaHelper.ResponseSetProducer respSetProducer = SuperKarticaHelper.SET_PRODUCER(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, producersTable);
                Logger.Info("Producers Method IsOK:" + respSetProducer.IsOK);
                if (!respSetProducer.IsOK)
                {
                    Logger.Info("Opis:" + GetString(respSetProducer));
                }
                if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                {
                    try
                    {
                        File.WriteAllText(Path.Combine(Konfiguracija.ArchivePath, string.Format("SET_PRODUCER_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), SuperKarticaHelper.DebuggerHelper.requestContent);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }

                }

                // Supplier
                SuperKarticaHelper.ResponseSetSupplier respSetSupplier = SuperKarticaHelper.SET_SUPPLIER(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, suppliersTable);
                Logger.Info("Suppliers Method IsOK:" + respSetSupplier.IsOK);
                if (!respSetSupplier.IsOK)
                {
                    Logger.Info("Opis:" + GetString(respSetSupplier));
                }
                if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                {
                    try
                    {
                        File.WriteAllText(Path.Combine(Konfiguracija.ArchivePath, string.Format("SET_SUPPLIER_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), SuperKarticaHelper.DebuggerHelper.requestContent);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }

                //Promotion
                SuperKarticaHelper.ResponseSetPromotion respSetPromotion = SuperKarticaHelper.SET_PROMOTION(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, promotionsTable);
                Logger.Info("Promotions Method IsOK:" + respSetPromotion.IsOK);
                if (!respSetPromotion.IsOK)
                {
                    Logger.Info("Opis:" + GetString(respSetPromotion));
                    // A promotion failure marks the cycle with MinValue. The check at the end then
                    // skips AzurirajLogDatum entirely, so not even the log action is recorded.
                    Konfiguracija.DatumSledecegCiklusa = DateTime.MinValue;
                }

                if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                {
                    try
                    {
                        File.WriteAllText(Path.Combine(Konfiguracija.ArchivePath, string.Format("SET_PROMOTION_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), SuperKarticaHelper.DebuggerHelper.requestContent);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }

                }

                //Hierarchy
                SuperKarticaHelper.ResponseSetProductCategoryHierarchy respSetHierarchy = SuperKarticaHelper.SET_PRODUCT_CATEGORY_HIERARCHY(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, hierarchiesTable);
                Logger.Info("respSetProductCategoryHierarchy Method IsOK:" + respSetHierarchy.IsOK);
                if (!respSetHierarchy.IsOK)
                {
                    Logger.Info("Opis:" + GetString(respSetHierarchy));
                }
                if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                {
                    try
                    {
                        File.WriteAllText(Path.Combine(Konfiguracija.ArchivePath, string.Format("SET_PRODUCT_CATEGORY_HIERARCHY_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), SuperKarticaHelper.DebuggerHelper.requestContent);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }

                }

                //Products 
                SuperKarticaHelper.ResponsePRODUCTS respProducts = SuperKarticaHelper.PRODUCTS(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, articlesTableInBytes, Konfiguracija.ID_Partner);
                Logger.Info("Products Method IsOK:" + respProducts.IsOK);
                if (!respProducts.IsOK)
                {
                    Logger.Info("Opis:" + GetString(respProducts));
                    datumAzuriran = false;
                }

                if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                {
                    try
                    {
                        // Unlike the earlier archives, this saves the exact bytes built above
                        // rather than the helper's recorded request.
                        File.WriteAllBytes(Path.Combine(Konfiguracija.ArchivePath, string.Format("PRODUCTS_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), articlesTableInBytes);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }

                // Barcodes are sent after products in the same cycle, and their failure also keeps
                // the date from moving.
                SuperKarticaHelper.ResponseBARCODES respBarcodes = SuperKarticaHelper.BARCODES(Konfiguracija.ApiUserName, Konfiguracija.ApiPassword, barcodesTableInBytes, Konfiguracija.ID_Partner);
                Logger.Info("Barcodes Method IsOK:" + respBarcodes.IsOK);
                if (!respBarcodes.IsOK)
                {
                    Logger.Info("Opis:" + GetString(respBarcodes));
                    datumAzuriran = false;
                }

                if (!string.IsNullOrWhiteSpace(Konfiguracija.ArchivePath))
                {
                    try
                    {
                        File.WriteAllBytes(Path.Combine(Konfiguracija.ArchivePath, string.Format("BARCODES_{0}.txt", DateTime.Now.ToString("dd.MM.yyyy_HHmmss"))), barcodesTableInBytes);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }

                //Update Datum Log
                if (Konfiguracija.DatumSledecegCiklusa != DateTime.MinValue)
                    AzurirajLogDatum(datumAzuriran);
            }
            catch (Exception exc)
            {
                // Any exception stops the remaining calls and skips the confirmation. It is logged
                // and swallowed, so Repeat does not see it.
                Logger.Error("Slanje podataka nije uspelo!!",exc);
            }
        }

        /// <summary>
        /// Each overload formats the helper's last-call state plus the typed response fields. Only
        /// the Product, PaymentMethod, PRODUCTS and BARCODES overloads include the request content.
        /// Status details are appended only when status is not null.
        /// </summary>
        private string GetString(SuperKarticaHelper.ResponseSetLocation respSetLocation)
        {
            StringBuilder requestLog = new StringBuilder();
            requestLog.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            requestLog.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            requestLog.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);

            requestLog.Append("httpStatusCode:" + respSetLocation.httpStatusCode + ",resultCode:" + respSetLocation.resultCode + ",errorCode:" + respSetLocation.errorCode + ",errorMessage:" + respSetLocation.errorMessage);
            if(respSetLocation.status != null)
                requestLog.Append("Status:" + respSetLocation.status.statusId+" "+respSetLocation.status.name + " " + respSetLocation.status.description);

            return requestLog.ToString();
        }

        private string GetString(SuperKarticaHelper.ResponseSetProduct respSetProduct)
        {
            StringBuilder requestLog = new StringBuilder();
            requestLog.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            requestLog.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            requestLog.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            requestLog.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);

            requestLog.Append("httpStatusCode:" + respSetProduct.httpStatusCode + ",resultCode:" + respSetProduct.resultCode + ",errorCode:" + respSetProduct.errorCode + ",errorMessage:" + respSetProduct.errorMessage);
            if (respSetProduct.status != null)
                requestLog.Append("Status:" + respSetProduct.status.statusId + " " + respSetProduct.status.name + " " + respSetProduct.status.description);

            return requestLog.ToString();
        }

        private string GetString(SuperKarticaHelper.ResponseSetPaymentMethod respSetPaymentMethod)
        {
            StringBuilder requestLog = new StringBuilder();
            requestLog.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            requestLog.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            requestLog.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            requestLog.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);

            requestLog.Append("httpStatusCode:" + respSetPaymentMethod.httpStatusCode + ",resultCode:" + respSetPaymentMethod.resultCode + ",errorCode:" + respSetPaymentMethod.errorCode + ",errorMessage:" + respSetPaymentMethod.errorMessage);
            if (respSetPaymentMethod.status != null)
                requestLog.Append("Status:" + respSetPaymentMethod.status.statusId + " " + respSetPaymentMethod.status.name + " " + respSetPaymentMethod.status.description);

            return requestLog.ToString();
        }

        private string GetString(SuperKarticaHelper.ResponseSetProducer respSetProducer)
        {
            StringBuilder requestLog = new StringBuilder();
            requestLog.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            requestLog.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            requestLog.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);

            requestLog.Append("httpStatusCode:" + respSetProducer.httpStatusCode + ",resultCode:" + respSetProducer.resultCode + ",errorCode:" + respSetProducer.errorCode + ",errorMessage:" + respSetProducer.errorMessage);
            if (respSetProducer.status != null)
                requestLog.Append("Status:" + respSetProducer.status.statusId + " " + respSetProducer.status.name + " " + respSetProducer.status.description);

            return requestLog.ToString();
        }

        private string GetString(SuperKarticaHelper.ResponseSetSupplier respSetSupplier)
        {
            StringBuilder requestLog = new StringBuilder();
            requestLog.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            requestLog.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            requestLog.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);

            requestLog.Append("httpStatusCode:" + respSetSupplier.httpStatusCode + ",resultCode:" + respSetSupplier.resultCode + ",errorCode:" + respSetSupplier.errorCode + ",errorMessage:" + respSetSupplier.errorMessage);
            if (respSetSupplier.status != null)
                requestLog.Append("Status:" + respSetSupplier.status.statusId + " " + respSetSupplier.status.name + " " + respSetSupplier.status.description);

            return requestLog.ToString();
        }

        private string GetString(SuperKarticaHelper.ResponseSetPromotion respSetPromotion)
        {
            StringBuilder requestLog = new StringBuilder();
            requestLog.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            requestLog.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            requestLog.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);

            requestLog.Append("httpStatusCode:" + respSetPromotion.httpStatusCode + ",resultCode:" + respSetPromotion.resultCode + ",errorCode:" + respSetPromotion.errorCode + ",errorMessage:" + respSetPromotion.errorMessage);
            if (respSetPromotion.status != null)
                requestLog.Append("Status:" + respSetPromotion.status.statusId + " " + respSetPromotion.status.name + " " + respSetPromotion.status.description);

            return requestLog.ToString();
        }

        private string GetString(SuperKarticaHelper.ResponseSetProductCategoryHierarchy respSetHierarchy)
        {
            StringBuilder requestLog = new StringBuilder();
            requestLog.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            requestLog.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            requestLog.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);

            requestLog.Append("httpStatusCode:" + respSetHierarchy.httpStatusCode + ",resultCode:" + respSetHierarchy.resultCode + ",errorCode:" + respSetHierarchy.errorCode + ",errorMessage:" + respSetHierarchy.errorMessage);
            if (respSetHierarchy.status != null)
                requestLog.Append("Status:" + respSetHierarchy.status.statusId + " " + respSetHierarchy.status.name + " " + respSetHierarchy.status.description);

            return requestLog.ToString();
        }

        private string GetString(SuperKarticaHelper.ResponsePRODUCTS respProducts)
        {
            StringBuilder requestLog = new StringBuilder();
            requestLog.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            requestLog.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            requestLog.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            requestLog.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);

            requestLog.Append("httpStatusCode:" + respProducts.httpStatusCode + ",resultCode:" + respProducts.resultCode + ",errorCode:" + respProducts.errorCode + ",errorMessage:" + respProducts.errorMessage);
            if (respProducts.status != null)
                requestLog.Append("Status:" + respProducts.status.statusId + " " + respProducts.status.name + " " + respProducts.status.description);

            return requestLog.ToString();
        }

        private string GetString(SuperKarticaHelper.ResponseBARCODES respBarcodes)
        {
            StringBuilder requestLog = new StringBuilder();
            requestLog.AppendLine("ApiPath: " + SuperKarticaHelper.DebuggerHelper.apiPath);
            requestLog.AppendLine("Request: " + SuperKarticaHelper.DebuggerHelper.requestContent);
            requestLog.AppendLine("Response: " + SuperKarticaHelper.DebuggerHelper.responseContent);
            requestLog.AppendLine("StatusCode: " + SuperKarticaHelper.DebuggerHelper.statusCode);

            requestLog.Append("httpStatusCode:" + respBarcodes.httpStatusCode + ",resultCode:" + respBarcodes.resultCode + ",errorCode:" + respBarcodes.errorCode + ",errorMessage:" + respBarcodes.errorMessage);
            if (respBarcodes.status != null)
                requestLog.Append("Status:" + respBarcodes.status.statusId + " " + respBarcodes.status.name + " " + respBarcodes.status.description);

            return requestLog.ToString();
        }

        /// <summary>
        /// Returns "" when the unit code is null, empty or whitespace, so the CSV field stays
        /// blank. Otherwise it formats the coefficient with the given format: ("KG", 2.5m) gives
        /// "2,5", and (" ", 2.5m) gives "".
        /// </summary>
        private string GetStatCoefficient(string StatUnitCode, decimal StatCoeff, NumberFormatInfo format)
        {
            if(string.IsNullOrWhiteSpace(StatUnitCode))
            {
                return "";
            }

            return StatCoeff.ToString(format);

        }

        /// <summary>
        /// Runs the export procedure and returns all its result sets. It returns null on any
        /// failure, after logging the connection settings with the password masked; the caller then
        /// skips the cycle. Fill opens and closes the connection itself when it finds it closed.
        /// </summary>
        private DataSet ProcitajPodatke()
        {
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
            sb.DataSource = Konfiguracija.Server;
            // When Instance is "", only the server name is used. Otherwise the data source becomes
            // "server\instance".
            if (Konfiguracija.Instance != "")
            {
                sb.DataSource = sb.DataSource + "\\" + Konfiguracija.Instance;
            }

            sb.InitialCatalog = Konfiguracija.Database;
            sb.UserID = Konfiguracija.Username;
            sb.Password = Konfiguracija.Password;

            using (SqlConnection conn = new SqlConnection(sb.ConnectionString))
            using (SqlCommand command = new SqlCommand("sp_ExportSifarniciIXVOTRA", conn))
            {
                var dataSet = new DataSet();

                command.CommandType = CommandType.StoredProcedure;
                // The timeout is close to int.MaxValue seconds, so a long-running procedure is
                // effectively never cut off by the client.
                command.CommandTimeout = 2147483646;
                command.Parameters.Add(new SqlParameter("@sifra_preduzeca", Konfiguracija.SifraPreduzeca));
                command.Parameters.Add(new SqlParameter("@jezik_id", Konfiguracija.Jezik_Id));

                try
                {
                    var dataAdapter = new SqlDataAdapter(command);
                    dataAdapter.Fill(dataSet);

                    if (conn.State != ConnectionState.Closed)
                    {
                        conn.Close();
                    }

                    dataAdapter.Dispose();
                    Logger.Info("Uspesno dovuceni parametri");
                    return dataSet;
                }
                catch (Exception e)
                {
                    if (conn.State != ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                    dataSet.Dispose();
                    Logger.Info(String.Format("Server:{0},Instanca:{1},Username:{2},Password:{3},Database:{4},SifraPreduzeca:{5},Jezik_Id:{6}", Konfiguracija.Server, Konfiguracija.Instance, Konfiguracija.Username, "****", Konfiguracija.Database, Konfiguracija.SifraPreduzeca, Konfiguracija.Jezik_Id));
                    Logger.Error("Greska pri citanju podataka iz sp_ExportSifarniciIXVOTRA", e);
                    return null;
                }

            }
        }

        /// <summary>
        /// Records the export result through the confirm procedure, passing the next-cycle date and
        /// whether to update it. It returns false on failure, but the caller ignores the result, so
        /// a failed confirmation only shows in the log.
        /// </summary>
        private bool AzurirajLogDatum(bool AzurirajDatum)
        {
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
            sb.DataSource = Konfiguracija.Server;
            if (Konfiguracija.Instance != "")
            {
                sb.DataSource = sb.DataSource + "\\" + Konfiguracija.Instance;
            }

            sb.InitialCatalog = Konfiguracija.Database;
            sb.UserID = Konfiguracija.Username;
            sb.Password = Konfiguracija.Password;

            using (SqlConnection conn = new SqlConnection(sb.ConnectionString))
            using (SqlCommand command = new SqlCommand("sp_ConfirmExportSifarniciIXVOTRA", conn))
            {


                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = 2147483646;
                command.Parameters.Add(new SqlParameter("@sifra_preduzeca", Konfiguracija.SifraPreduzeca));
                command.Parameters.Add(new SqlParameter("@jezik_id", Konfiguracija.Jezik_Id));
                command.Parameters.Add(new SqlParameter("@DatumSledecegCiklusa", Konfiguracija.DatumSledecegCiklusa));
                command.Parameters.Add(new SqlParameter("@AzurirajDatum", AzurirajDatum));

                try
                {
                    // Unlike Fill, ExecuteNonQuery needs an open connection, hence the explicit
                    // Open.
                    conn.Open();
                    command.ExecuteNonQuery();

                    if (conn.State != ConnectionState.Closed)
                    {
                        conn.Close();
                    }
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
                catch (Exception e)
                {
                    if (conn.State != ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                    Logger.Info(String.Format("Server:{0},Instanca:{1},Username:{2},Password:{3},Database:{4},SifraPreduzeca:{5},Jezik_Id:{6}", Konfiguracija.Server, Konfiguracija.Instance, Konfiguracija.Username, "****", Konfiguracija.Database, Konfiguracija.SifraPreduzeca, Konfiguracija.Jezik_Id));
                    Logger.Error("Greska pri citanju podataka iz sp_ExportSifarniciIXVOTRA", e);
                    return false;
                }

            }
        }


    }
}
