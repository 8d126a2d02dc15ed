/*
 * Checks what each job of the program leaves in the database and the registry, through a Station
 * built on a Servers fixture. Run with "1" stores a tax ID and a reference in tbl_factor_info for
 * each listed invoice. Run with "11" fills Ask_Status and Ask_Result from the inquiry, and "2"
 * followed by "22" does the same for the row whose factor_type is 2. xUnit makes one Servers for
 * the whole class but a new JobTests, and so a new Station, for each test. Results are read back
 * with Sent and Query.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace samane_send2.Tests
{
    // Each job through the built program, against the two stand-ins.
    public class JobTests : IClassFixture<Servers>
    {
        private readonly Servers servers;
        private readonly Station station;

        public JobTests(Servers servers)
        {
            this.servers = servers;
            station = new Station(servers);
        }

        [Fact]
        public void Send_originals_stores_the_tax_id_and_reference_of_each_listed_invoice()
        {
            // Invoice 1 bills 1000 over items of 600 and 400, and invoices 2 and 3 each have one
            // item equal to their total, so all of them pass the tax system's Tbill check.
            station.AddInvoice(1, 1000, 600, 400);
            station.AddInvoice(2, 500, 500);
            station.AddInvoice(3, 700, 700);

            // Only invoices 1 and 2 are listed, so invoice 3 must get no tbl_factor_info row, as
            // the last assertion checks.
            station.Run("1", 1, 2);

            foreach (int factorID in new[] { 1, 2 })
            {
                DataRow sent = station.Sent(factorID, 1);
                // A length of 22 and the memory ID as prefix are the tax system's first checks on
                // Taxid.
                Assert.Equal(22, sent["send_taxID"].ToString().Length);
                Assert.StartsWith(station.MemoryId, sent["send_taxID"].ToString());
                Assert.NotEmpty(sent["send_refID"].ToString());
                Assert.Equal("24", sent["Send_type"].ToString());
                Assert.Equal("Success", sent["Send_Status"]);
                Assert.Equal("ارسال شد", sent["Send_Result"]);
            }
            Assert.Empty(station.Query("SELECT * FROM tbl_factor_info WHERE factor_header = 3").Rows);
        }

        [Fact]
        public void Status_stores_success_failure_and_not_found_and_counts_each_success()
        {
            station.AddInvoice(1, 1000, 600, 400);
            // 999 is not 600 + 400 = 1000, so the tax system judges this invoice FAILED with a
            // Tbill error.
            station.AddInvoice(2, 999, 600, 400);
            station.Run("1", 1, 2);
            // This reference was never issued by the tax system, so the inquiry for invoice 3
            // answers NOT_FOUND.
            station.Query("INSERT INTO tbl_factor_info (factor_header, factor_type, send_refID) VALUES (3, 1, @p0)", Guid.NewGuid().ToString());

            station.Run("11", 1, 2, 3);

            // Sent's second argument selects the factor_type, as the row inserted with factor_type
            // 1 is read back by Sent(3, 1).
            DataRow accepted = station.Sent(1, 1), failed = station.Sent(2, 1), unknown = station.Sent(3, 1);
            Assert.Equal(("SUCCESS", "28"), (accepted["Ask_Status"], accepted["Send_type"].ToString()));
            Assert.Equal(("FAILED", "20"), (failed["Ask_Status"], failed["Send_type"].ToString()));
            Assert.Contains("Tbill", failed["Ask_Result"].ToString());
            Assert.DoesNotContain("warning", failed["Ask_Result"].ToString());
            Assert.Equal(("NOT_FOUND", "36"), (unknown["Ask_Status"], unknown["Send_type"].ToString()));
            // Only invoice 1 succeeded, so the value named after the memory ID, under SOFTWARE\
            // plus the memory ID, must hold 1.
            Assert.Equal(1, Registry.CurrentUser.OpenSubKey(@"SOFTWARE\" + station.MemoryId).GetValue(station.MemoryId));
        }

        [Fact]
        public void Status_stops_after_its_message_when_the_tax_system_refuses_the_token()
        {
            station.Query("INSERT INTO tbl_factor_info (factor_header, factor_type, send_refID) VALUES (1, 1, @p0)", Guid.NewGuid().ToString());
            // Without this key file the tax system's token route cannot verify the signature and
            // answers 401, so the status job gets no token.
            File.Delete(Path.Combine(servers.Data, "keys", station.MemoryId + ".pub"));

            // One message tells of the refused token; no inquiry follows to fail with a second one.
            station.RunAnsweringOneBox("11", 1);
        }

        [Fact]
        public void Correction_of_an_accepted_original_refers_to_it_and_is_accepted()
        {
            station.AddInvoice(1, 1000, 600, 400);
            station.Run("1", 1);
            station.Run("11", 1);

            station.Run("2", 1);
            station.Run("22", 1);

            // The tax system accepts a correction only when its Irtaxid is a tax ID it accepted: the original's.
            DataRow correction = station.Sent(1, 2);
            Assert.NotEqual(station.Sent(1, 1)["send_taxID"], correction["send_taxID"]);
            Assert.Equal(("SUCCESS", "31"), (correction["Ask_Status"], correction["Send_type"].ToString()));
        }

        [Fact]
        public void Failed_invoice_mended_and_sent_again_keeps_its_tax_id_and_is_accepted()
        {
            station.AddInvoice(1, 999, 600, 400);
            station.Run("1", 1);
            station.Run("11", 1);
            DataRow failed = station.Sent(1, 1);
            Assert.Equal("FAILED", failed["Ask_Status"]);

            // Tbill now equals 600 + 400, so the second send passes the check that failed the
            // first.
            station.Query("UPDATE tbl_factor_header SET Tbill = 1000 WHERE factorID = 1");
            station.Run("1", 1);
            station.Run("11", 1);

            DataRow resent = station.Sent(1, 1);
            // The tax ID survives the resend, while the tax system hands out a new GUID reference
            // for each invoice it receives.
            Assert.Equal(failed["send_taxID"], resent["send_taxID"]);
            Assert.NotEqual(failed["send_refID"], resent["send_refID"]);
            Assert.Equal("SUCCESS", resent["Ask_Status"]);
        }

        [Fact]
        public void Invoice_sent_again_after_its_date_is_mended_keeps_only_the_new_send()
        {
            station.AddInvoice(1, 1000, 600, 400);
            station.Run("1", 1);
            DataRow first = station.Sent(1, 1);

            // Its status not yet asked, the invoice gets a new date: a new tax ID replaces the first send's row.
            station.Query("UPDATE tbl_factor_header SET tarikh = '1405/09/21' WHERE factorID = 1");
            station.Run("1", 1);

            DataRow resent = station.Sent(1, 1);
            Assert.Equal("1405/09/21", resent["tarikh"]);
            // The tax ID carries the day count since 1970 in hexadecimal after the six-character
            // memory ID, so a new date gives a different tax ID.
            Assert.NotEqual(first["send_taxID"], resent["send_taxID"]);
        }
    }
}
