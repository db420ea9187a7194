/*
 * Runs one full cycle of the re-export service against the database and API started by StandIns,
 * then reads the saved data file back to see what happened to each queued row of
 * Retry_Transakcije. The sample data holds eleven rows to be sent, each with its own operation,
 * and a row 12 that must stay untouched. Each test changes that data before the cycle so that it
 * covers one path: success, rows the service cannot use, an unreachable API, a refused request, or
 * the wrong number of result sets. Row and Queue look up and insert queue rows by Pk_Id.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Galromex.Integration.Renrorix.Tests
{
    public class ReexportCycleTests
    {
        /// <summary>
        /// Single makes a missing or duplicated Pk_Id fail the test at once.
        /// </summary>
        private static DataRow Row(DataSet data, int id)
        {
            return data.Tables["Retry_Transakcije"].Rows.Cast<DataRow>().Single(r => r.Field<int>("Pk_Id") == id);
        }

        private static void Queue(DataSet data, int position, int id, string payload, byte operation)
        {
            DataTable queue = data.Tables["Retry_Transakcije"];
            DataRow row = queue.NewRow();
            // The values follow the sample table's column order: the id, the payload, a RetryCount
            // of 0, the operation byte, a null fifth column and Finished false. InsertAt puts the
            // new rows ahead of the sample rows.
            row.ItemArray = new object[] { id, payload, 0, operation, null, false };
            queue.Rows.InsertAt(row, position);
        }

        [Fact]
        public void Reexport_cycle_sends_each_operation_and_finishes_its_row()
        {
            using (StandIns standIns = new StandIns())
            {
                standIns.RunCycle("RenrorixReexporter");

                // The list is compared in order, so the service must send one request per row, in
                // queue order.
                Assert.Equal(new[] { "SET_TRANSACTION", "Reverse_Transaction", "Cancel_Payment", "SET_VIRTUAL_RECEIPT_BILL", "CANCEL_REDEEM_OFFER", "CONFIRM_REDEEM_OFFER", "SystemPaymentReturn", "CANCEL_COUPON_REDEMPTION", "CONFIRM_COUPON_REDEMPTION", "CANCEL_OFFER_REDEMPTION", "CONFIRM_OFFER_REDEMPTION" },
                    standIns.Api.Received.Select(r => r.Operation));
                Assert.All(standIns.Api.Received, r => Assert.Equal(200, r.Status));

                // Sent parses the single body recorded for an operation. These checks confirm that
                // values from the queued payload and the related data reach the request, for
                // example the card code, the first item's code, receipt header 5501 and its QR
                // text.
                JsonNode transaction = standIns.Sent("SET_TRANSACTION");
                Assert.Equal("CARD-000123", (string)transaction["transactionData"]["cardCode"]);
                Assert.Equal("1001", (string)transaction["transactionItems"][0]["code"]);
                Assert.Equal(5501, (long)transaction["Fk_RacunZaglavlje"]);
                Assert.Equal("QR-5501", (string)transaction["qr"]);
                Assert.Equal("TRX-1002", (string)standIns.Sent("Reverse_Transaction")["transactionCode"]);
                Assert.Equal("TRX-1003", (string)standIns.Sent("Cancel_Payment")["transactionCode"]);
                Assert.Equal("RAC-5501", (string)standIns.Sent("SET_VIRTUAL_RECEIPT_BILL")["documents"][0]["document_id"]);
                // Comparing whole JSON strings also fixes property names and their order, so an
                // added or reordered field fails the test.
                Assert.Equal("[\"OF-1\",\"OF-2\"]", standIns.Sent("CANCEL_REDEEM_OFFER")["redeemOffers"].ToJsonString());
                Assert.Equal("{\"offerId\":6001,\"subjectOfferIds\":[61,62]}", standIns.Sent("CONFIRM_REDEEM_OFFER").ToJsonString());
                Assert.Equal("IPS-8001", (string)standIns.Sent("SystemPaymentReturn")["TransactionID"]);
                Assert.Equal("CPN-9001", (string)standIns.Sent("CANCEL_COUPON_REDEMPTION")["transactionCode"]);
                Assert.Equal("{\"couponRedemptionId\":10001,\"couponRedemptionItemIds\":[101,102]}", standIns.Sent("CONFIRM_COUPON_REDEMPTION").ToJsonString());
                Assert.Equal("OFR-12001", (string)standIns.Sent("CANCEL_OFFER_REDEMPTION")["transactionCode"]);
                Assert.Equal(131, (long)standIns.Sent("CONFIRM_OFFER_REDEMPTION")["offerRedemptionItems"][0]["offerRedemptionItemId"]);

                DataSet sample = StandIns.Sample();
                DataSet saved = standIns.Saved();
                // A successful send marks each row finished and leaves RetryCount as it was in the
                // sample. Row 4 also gets OK in Payload2, while row 1 keeps its original Payload2.
                for (int id = 1; id <= 11; id++)
                {
                    Assert.True(Row(saved, id).Field<bool>("Finished"));
                    Assert.Equal(Row(sample, id).Field<int>("RetryCount"), Row(saved, id).Field<int>("RetryCount"));
                }
                Assert.Equal("OK", Row(saved, 4).Field<string>("Payload2"));
                Assert.Equal(Row(sample, 1).Field<string>("Payload2"), Row(saved, 1).Field<string>("Payload2"));
                // Row 12 must match the sample in every column, so the service must not change it.
                Assert.Equal(Row(sample, 12).ItemArray, Row(saved, 12).ItemArray);
            }
        }

        [Fact]
        public void Unknown_type_or_bad_payload_leaves_the_row_and_the_next_rows_are_sent()
        {
            using (StandIns standIns = new StandIns(data =>
            {
                // These three rows carry an operation type and payloads the service cannot use,
                // and they sit ahead of every sample row.
                Queue(data, 0, 90, "TRX-9000", 7);
                Queue(data, 1, 91, "not a number", 6);
                Queue(data, 2, 92, "<RequestConfirmCouponRedemption", 1);
            }))
            {
                standIns.RunCycle("RenrorixReexporter");

                DataSet saved = standIns.Saved();
                foreach (int id in new[] { 90, 91, 92 })
                {
                    // Such a row stays open with RetryCount unchanged, unlike a failed send. The
                    // cycle still goes on to send all eleven sample rows after it.
                    Assert.False(Row(saved, id).Field<bool>("Finished"));
                    Assert.Equal(0, Row(saved, id).Field<int>("RetryCount"));
                }
                Assert.Equal(11, standIns.Api.Received.Count);
                Assert.True(Row(saved, 1).Field<bool>("Finished"));
            }
        }

        [Fact]
        public void Unreachable_api_raises_every_retry_count_and_keeps_the_rows_open()
        {
            // With apiRunning false, the URLs point at a free port where nothing listens, so every
            // request fails to connect.
            using (StandIns standIns = new StandIns(apiRunning: false))
            {
                standIns.RunCycle("RenrorixReexporter");

                DataSet sample = StandIns.Sample();
                DataSet saved = standIns.Saved();
                for (int id = 1; id <= 11; id++)
                {
                    Assert.False(Row(saved, id).Field<bool>("Finished"));
                    // A failed connection raises RetryCount by exactly one for the cycle and
                    // leaves the row open. Row 4 gets ServiceUnavailable in Payload2 where a
                    // success writes OK.
                    Assert.Equal(Row(sample, id).Field<int>("RetryCount") + 1, Row(saved, id).Field<int>("RetryCount"));
                }
                Assert.Equal("ServiceUnavailable", Row(saved, 4).Field<string>("Payload2"));
            }
        }

        [Fact]
        public void Refused_request_finishes_the_row()
        {
            using (StandIns standIns = new StandIns(data =>
            {
                // Emptying row 2's payload and setting row 11's to "0" makes the API answer 400 to
                // both requests.
                Row(data, 2)["Payload"] = "";
                Row(data, 11)["Payload"] = "0";
            }))
            {
                standIns.RunCycle("RenrorixReexporter");

                Assert.Equal(400, standIns.Api.Received.Single(r => r.Operation == "Reverse_Transaction").Status);
                Assert.Equal(400, standIns.Api.Received.Single(r => r.Operation == "CONFIRM_OFFER_REDEMPTION").Status);
                DataSet saved = standIns.Saved();
                // A 400 is treated as final: the row is finished and, as row 2 shows, RetryCount
                // is not raised, so a refused request is not retried.
                Assert.True(Row(saved, 2).Field<bool>("Finished"));
                Assert.True(Row(saved, 11).Field<bool>("Finished"));
                Assert.Equal(0, Row(saved, 2).Field<int>("RetryCount"));
            }
        }

        [Theory]
        [InlineData(3)]
        [InlineData(6)]
        public void Fewer_than_4_or_more_than_5_result_sets_send_nothing(int resultSets)
        {
            using (StandIns standIns = new StandIns(data =>
            {
                // The sample has four result sets, and removing Retry_Podesavanja leaves three.
                // Each loop pass adds one table, so resultSets 6 adds tables 3, 4 and 5, giving
                // six.
                data.Tables.Remove("Retry_Podesavanja");
                for (int extra = 3; extra < resultSets; extra++)
                {
                    data.Tables.Add("Retry_Extra" + extra).Columns.Add("Value", typeof(int));
                }
            }))
            {
                standIns.RunCycle("RenrorixReexporter");

                Assert.Empty(standIns.Api.Received);
                // Nothing is sent, so no row changes, and only row 13, which must already be
                // finished in the sample, shows Finished true.
                Assert.All(standIns.Saved().Tables["Retry_Transakcije"].Rows.Cast<DataRow>(), r => Assert.Equal(r.Field<int>("Pk_Id") == 13, r.Field<bool>("Finished")));
            }
        }
    }
}
