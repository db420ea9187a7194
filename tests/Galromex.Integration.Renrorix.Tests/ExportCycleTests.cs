using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Europos.Commons.ServiceContainer;
using Xunit;
using Request = CardApiStandIn.ApiServer.Request;

namespace Galromex.Integration.Renrorix.Tests
{
    public class ExportCycleTests
    {
        /// <summary>
        /// The exact order of operations one full cycle sends. Two tests compare the received
        /// sequence with it, so adding or reordering a call breaks both of them.
        /// </summary>
        private static readonly string[] Uploads = { "SET_LOCATION", "SET_PRODUCT", "SET_PAYMENT_METHOD", "SET_PRODUCER", "SET_SUPPLIER", "SET_PROMOTION", "SET_PRODUCT_CATEGORY_HIERARCHY", "PRODUCTS", "BARCODES" };
        private static readonly string Archive = Path.Combine(AppContext.BaseDirectory, "Archive\\");

        [Fact]
        public void Export_cycle_uploads_the_data_archives_each_request_and_confirms()
        {
            // The folder is emptied first because the loop below requires exactly one matching
            // file per operation, and a file left by an earlier run would match too.
            if (Directory.Exists(Archive))
            {
                Directory.Delete(Archive, true);
            }
            using (StandIns standIns = new StandIns())
            {
                standIns.RunCycle("RenrorixExporter");

                Assert.Equal(Uploads, standIns.Api.Received.Select(r => r.Operation));
                Assert.All(standIns.Api.Received, r => Assert.Equal(200, r.Status));

                JsonArray locations = standIns.Sent("SET_LOCATION").AsArray();
                Assert.Equal("101", (string)locations[0]["code"]);
                Assert.Equal("Supermarket", (string)locations[0]["format"]["name"]);
                Assert.Equal("Gradske", (string)locations[0]["group"]["name"]);
                Assert.Equal("11000", (string)locations[0]["address"]["zipCode"]);
                // A blank zip code still arrives as an empty string, while the absent format and
                // group give null from the JsonNode indexer.
                Assert.Equal("", (string)locations[1]["address"]["zipCode"]);
                Assert.Null(locations[1]["format"]);
                Assert.Null(locations[1]["group"]);
                Assert.Equal("NS", (string)locations[1]["region"]["code"]);
                Assert.Equal("1", (string)standIns.Sent("SET_PAYMENT_METHOD")[0]["code"]);
                Assert.Equal("2", (string)standIns.Sent("SET_PROMOTION")[1]["promotionTypeCode"]);

                JsonNode hierarchy = standIns.Sent("SET_PRODUCT_CATEGORY_HIERARCHY")[0];
                Assert.Equal(new[] { "Sektor", "Grupa" }, hierarchy["levels"].AsArray().Select(l => (string)l["name"]));
                Assert.Equal(new[] { "K1", "K11" }, hierarchy["productCategories"].AsArray().Select(c => (string)c["code"]));

                // The partner id goes in the query string. The body is semicolon-separated CSV
                // with CRLF between rows, no final line break, decimal commas and empty fields for
                // missing values.
                Request products = standIns.Api.Received.Single(r => r.Operation == "PRODUCTS");
                Assert.Equal("?partnerId=211", products.Query);
                Assert.Equal("CODE;NAME;UNIT_CODE;STAT_UNIT_CODE;STAT_COEFFICIENT;SUPPLIER_CODE;PRODUCER_CODE;STATUS_ID;BRAND_CODE;PRODUCT_CATEGORY_CODE;TAXONOMY_CODE\r\n"
                    + "1001;Mleko 1l;KOM;L;1,000;D01;P01;1;B1;K11;T1\r\n"
                    + "1002;Jogurt 0,5l;KOM;L;0,500;D01;P01;1;B1;K11;T1\r\n"
                    + "1003;Keks;KOM;;;D02;P02;1;;K1;T2", products.Body);
                Assert.Equal("CODE;BARCODE;QUANTITY\r\n1001;8600001000011;1,0\r\n1002;8600001000028;1,0\r\n1002;8600001000035;6,5",
                    standIns.Api.Received.Single(r => r.Operation == "BARCODES").Body);

                foreach (Request upload in standIns.Api.Received)
                {
                    // The name pattern checks only digit counts after the operation name, so it
                    // accepts any stamp of that shape, and Assert.Single fails on zero matches as
                    // well as on two.
                    string file = Assert.Single(Directory.GetFiles(Archive), f => Regex.IsMatch(Path.GetFileName(f), "^" + upload.Operation + @"_\d\d\.\d\d\.\d{4}_\d{6}\.txt$"));
                    Assert.Equal(upload.Body, File.ReadAllText(file));
                }

                DataSet saved = standIns.Saved();
                // A successful cycle writes exactly one confirmation, with the flag set and the
                // next-cycle date copied from the settings row.
                DataRow confirmation = Assert.Single(saved.Tables["ExportLog"].Rows.Cast<DataRow>());
                Assert.True(confirmation.Field<bool>("AzurirajDatum"));
                Assert.Equal(saved.Tables["Export_Podesavanja"].Rows[0].Field<DateTime>("DatumSledecegCiklusa"), confirmation.Field<DateTime>("DatumSledecegCiklusa"));
            }
        }

        [Fact]
        public void Other_than_14_tables_sends_and_confirms_nothing()
        {
            // Dropping one table leaves fewer than the fourteen tables the cycle expects, so it
            // stops before any upload and saves no ExportLog table.
            using (StandIns standIns = new StandIns(data => data.Tables.Remove("Export_Barkodovi")))
            {
                standIns.RunCycle("RenrorixExporter");

                Assert.Empty(standIns.Api.Received);
                Assert.Null(standIns.Saved().Tables["ExportLog"]);
            }
        }

        [Fact]
        public void Refused_promotion_upload_skips_the_confirmation()
        {
            using (StandIns standIns = new StandIns(data => data.Tables["Export_Promocije"].Rows[1]["code"] = ""))
            {
                standIns.RunCycle("RenrorixExporter");

                Assert.Equal(400, standIns.Api.Received.Single(r => r.Operation == "SET_PROMOTION").Status);
                Assert.Equal(Uploads, standIns.Api.Received.Select(r => r.Operation));
                Assert.Null(standIns.Saved().Tables["ExportLog"]);
            }
        }

        [Theory]
        [InlineData("Export_Artikli", "NAME", "PRODUCTS")]
        [InlineData("Export_Barkodovi", "BARCODE", "BARCODES")]
        public void Refused_file_upload_confirms_without_moving_the_date(string table, string column, string operation)
        {
            // A distinct next-cycle date lets the test see that the confirmation keeps the setting
            // rather than computing a new one.
            DateTime next = new DateTime(2030, 1, 2, 3, 4, 5);
            using (StandIns standIns = new StandIns(data =>
            {
                // A value containing the CSV separator makes the file upload be refused. Unlike a
                // refused JSON upload, the cycle still confirms, but with the flag false and the
                // date unchanged.
                data.Tables[table].Rows[0][column] = "a;b";
                data.Tables["Export_Podesavanja"].Rows[0]["DatumSledecegCiklusa"] = next;
            }))
            {
                standIns.RunCycle("RenrorixExporter");

                Assert.Equal(400, standIns.Api.Received.Single(r => r.Operation == operation).Status);
                DataSet saved = standIns.Saved();
                DataRow confirmation = Assert.Single(saved.Tables["ExportLog"].Rows.Cast<DataRow>());
                Assert.False(confirmation.Field<bool>("AzurirajDatum"));
                Assert.Equal(next, confirmation.Field<DateTime>("DatumSledecegCiklusa"));
            }
        }

        [Fact]
        public void Unreadable_database_ends_the_cycle_without_sending()
        {
            using (StandIns standIns = new StandIns(readable: false))
            {
                standIns.RunCycle("RenrorixExporter");

                Assert.Empty(standIns.Api.Received);
                // The unreadable file is left exactly as it was, so nothing was written back to
                // it.
                Assert.Equal("not a data set", File.ReadAllText(standIns.DataFile));
            }
        }

        [Fact]
        public void Null_in_the_settings_row_makes_Repeat_throw()
        {
            using (StandIns standIns = new StandIns(data => data.Tables["Export_Podesavanja"].Rows[0]["IsTest"] = DBNull.Value))
            {
                // The null IsTest value fails a cast during the cycle. The InvalidCastException
                // reaches the caller wrapped in ServiceRepeatingException, and it happens before
                // any upload.
                ServiceRepeatingException error = Assert.Throws<ServiceRepeatingException>(() => standIns.RunCycle("RenrorixExporter"));

                Assert.IsType<InvalidCastException>(error.InnerException);
                Assert.Empty(standIns.Api.Received);
            }
        }
    }
}
