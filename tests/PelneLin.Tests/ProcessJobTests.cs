// Jobs 12-15 (#Dignosis, #OrcleFNGl, #DEXLOC, #PurgeLog) from their schedule rows, and the rules every tick rests on.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Xunit;

namespace PelneLin.Tests
{
    /// <summary>
    /// Each test clears the schedule first and drives the service through one or two
    /// TestSchedule.Tick calls. It then reads the results from scheduler_log, the captured mails or
    /// the files written.
    /// </summary>
    public class ProcessJobTests
    {
        // A schedule row of type LsType whose report SQL (Scripts) is LsScripts.
        static void AddRow(int LiSequenceNo, string LsScheduleId, string LsScripts, string LsType = "P", string LsReportParameter = "", string LsPropertyId = "P1")
        {
            // generate_details carries a single Scripts entry. The property defaults to P1 and the
            // type to P, so the row runs the job its schedule_id names.
            TestSchedule.Add(LiSequenceNo, new Dictionary<string, object> { { "property_id", LsPropertyId }, { "schedule_id", LsScheduleId }, { "schedule_type", LsType },
                { "generate_details", TestSchedule.GeneralXml(new Dictionary<string, string> { { "Scripts", LsScripts } }) }, { "report_parameter", LsReportParameter } });
        }

        [Fact]
        public void DiagnosisMailGoesToTheFirstRowsAddress()
        {
            TestSchedule.Clear();
            // Two result sets: the first becomes the table rows in the mail. The single row of the
            // second gives the addressee, the name in the greeting and the business date used in
            // the subject.
            AddRow(1, "#Dignosis", "select 'Trial balance' as particular, 'Out by 10.00' as remarks union all select 'Suspense', 'Clear'; " +
                "select 'Test User' as user_name, 'Test Hotel' as property_name, 'gm@pelnelin.local' as email_id, cast('2026-12-01' as datetime) as date_business");
            TestSchedule.Tick();

            string LsMail = Assert.Single(TestSchedule.Mails());
            Assert.Contains("To: gm@pelnelin.local", LsMail);
            Assert.Contains("Subject: GL diagnosis for 1Dec2026", LsMail);
            Assert.Contains("Dear Test User", LsMail);
            Assert.Contains("<td>Trial balance</td><td>Out by 10.00</td>", LsMail);
            // This job is expected to log status P, not S.
            Assert.Equal("P", TestSchedule.Log(1).Rows[0]["process_status"]);
        }

        [Fact]
        public void OracleFusionGlWritesTheFinalStrRowsToTheNamedCsv()
        {
            TestSchedule.Clear();
            string LsFolder = Path.Combine(TestSchedule.FsBinDir, "OFGL");
            Directory.CreateDirectory(LsFolder);
            // Three result sets in order: output folder, file name, then the lines. The expected
            // file shows each final_str trimmed and ended with CRLF, and the empty string written
            // as nothing; for example ' L,4000,100.00 ' becomes L,4000,100.00 followed by CRLF.
            AddRow(1, "#OrcleFNGl", "select '" + LsFolder + "' as actexp; select 'GL_P1.csv' as ofile_name; " +
                "select 'H,GL,P1' as final_str union all select ' L,4000,100.00 ' union all select ''");
            TestSchedule.Tick();

            Assert.Equal("H,GL,P1\r\nL,4000,100.00\r\n", File.ReadAllText(Path.Combine(LsFolder, "GL_P1.csv")));
        }

        [Fact]
        public void DexlocWritesFourCsvsUnderTheDefaultExportFolder()
        {
            TestSchedule.Clear();
            // With exportpath empty, the files are expected under Misc/DUSIT/EXPORT/<property> in
            // the test output.
            string LsFolder = Path.Combine(TestSchedule.FsBinDir, "Misc", "DUSIT", "EXPORT", "P1");
            Directory.CreateDirectory(LsFolder);
            string LsScripts = "";
            // Builds four pairs of result sets, lines first and then the file name, and ends with
            // the exportpath set. File 3, for example, gets 'row 3' in DEX3.csv.
            for (int LiFile = 1; LiFile <= 4; LiFile++)
                LsScripts += "select 'row " + LiFile + "' as final_str; select 'DEX" + LiFile + ".csv' as ofile_name; ";
            AddRow(1, "#DEXLOC", LsScripts + "select '' as exportpath");
            TestSchedule.Tick();

            for (int LiFile = 1; LiFile <= 4; LiFile++)
                Assert.Equal("row " + LiFile + "\r\n", File.ReadAllText(Path.Combine(LsFolder, "DEX" + LiFile + ".csv")));
        }

        // S with the suite's log_archive_purge; F with the message a failing one returns as Column1.
        [Theory]
        [InlineData("", "S", "Purging successfull", 2)]
        [InlineData("Archive table is locked", "F", "Archive table is locked", 3)]
        public void PurgeLogPurgesThePropertysOldRowsAndLogsTheOutcome(string LsFailure, string LsStatus, string LsMessage, int LiRowsLeft)
        {
            TestSchedule.Clear();
            // P1 has a 40-day-old row and a 2-day-old row, and P2 has a 40-day-old row. A working
            // purge removes only P1's old row, leaving 2 besides the tick's own sequence 1 entry;
            // a failing purge removes none, leaving 3.
            TestDb.Exec("insert into sprocdb.scheduler_log (property_id, sequence_no, run_date) values ('P1', 90, now() - interval 40 day), " +
                "('P1', 91, now() - interval 2 day), ('P2', 90, now() - interval 40 day)");
            TestSchedule.Add(1, new Dictionary<string, object> { { "schedule_id", "#PurgeLog" }, { "schedule_type", "P" } });
            // The suite's definition is saved so the finally block can restore it even if Tick
            // throws, keeping later tests on the real procedure.
            string LsSuitePurge = (string)TestDb.Table("show create procedure backprocdb.log_archive_purge").Rows[0]["Create Procedure"];
            try
            {
                if (LsFailure != "")
                    TestDb.Exec("drop procedure backprocdb.log_archive_purge; create procedure backprocdb.log_archive_purge(property_id VARCHAR(50), errorcode TEXT) select @p0 as Column1", LsFailure);
                TestSchedule.Tick();
            }
            finally
            {
                // SHOW CREATE PROCEDURE returns the body without a schema name, so use backprocdb
                // puts the restored procedure back into that schema.
                TestDb.Exec("drop procedure backprocdb.log_archive_purge; use backprocdb; " + LsSuitePurge);
            }

            DataTable LdtLog = TestSchedule.Log(1);
            Assert.Single(LdtLog.Rows);
            Assert.Equal(LsStatus, LdtLog.Rows[0]["process_status"]);
            Assert.Equal(LsMessage, LdtLog.Rows[0]["process_message"]);
            Assert.Equal(LiRowsLeft, TestDb.Table("select * from sprocdb.scheduler_log where sequence_no <> 1").Rows.Count);
        }

        /// <summary>
        /// Fourteen tokens, each replaced by one column of the property's period data.
        /// </summary>
        const string FsTokens = "select '[FYS] [FYE] [PMS] [PME] [CMS] [CME] [CD] [PD] [PYS] [PYE] [CYN] [CPN] [PYN] [PPN]' as tokens";

        // The tokens are filled from the row's own property's fetch_reportData into the Scripts, or into the saved search parameter when the row has one.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DateTokensAreFilledFromThePropertysPeriod(bool LbInReportParameter)
        {
            TestSchedule.Clear();
            // The two properties have different periods, so a row filled from the wrong property
            // would show up in the other row's expected text.
            TestDb.Exec("insert into sprocdb.property_period values ('P1', '2026-04-01', '2027-03-31', '2026-11-01', '2026-11-30', '2026-12-01', " +
                "'2026-12-31', '2026-12-13', '2026-12-12', '2025-04-01', '2026-03-31', '2026-27', 'Dec-2026', '2025-26', 'Nov-2026'), ('P2', '2025-01-01', " +
                "'2025-12-31', '2025-10-01', '2025-10-31', '2025-11-01', '2025-11-30', '2025-11-20', '2025-11-19', '2024-01-01', '2024-12-31', '2025', 'Nov-2025', '2024', 'Oct-2025')");
            try
            {
                // When a report parameter is given, it carries the same Scripts, so the tokens are
                // filled there.
                string LsReportParameter = LbInReportParameter ? TestSchedule.GeneralXml(new Dictionary<string, string> { { "Scripts", FsTokens } }) : "";
                AddRow(1, "#Tokens", FsTokens, "P", LsReportParameter);
                AddRow(2, "#Tokens", FsTokens, "P", LsReportParameter, "P2");
                TestSchedule.Tick();
            }
            finally
            {
                // The period rows are removed even if the tick fails, because later tests do not
                // expect them.
                TestDb.Exec("delete from sprocdb.property_period");
            }
            // Date columns come back as the day without a leading zero, the abbreviated month and
            // the year. Text columns such as the year and period labels pass through as stored,
            // and sql_scripts logs the filled text.
            Assert.Equal("select '1Apr2026 31Mar2027 1Nov2026 30Nov2026 1Dec2026 31Dec2026 13Dec2026 12Dec2026 1Apr2025 31Mar2026 2026-27 Dec-2026 2025-26 Nov-2026' as tokens",
                TestSchedule.Log(1).Rows[0]["sql_scripts"]);
            Assert.Equal("select '1Jan2025 31Dec2025 1Oct2025 31Oct2025 1Nov2025 30Nov2025 20Nov2025 19Nov2025 1Jan2024 31Dec2024 2025 Nov-2025 2024 Oct-2025' as tokens",
                TestSchedule.Log(2).Rows[0]["sql_scripts"]);
        }

        // An RS or MR row with no data is logged F and skipped; the next row still runs.
        [Theory]
        [InlineData("RS")]
        [InlineData("MR")]
        public void AReportWithNoDataIsLoggedFailedAndTheNextRowRuns(string LsType)
        {
            TestSchedule.Clear();
            // where 1 = 0 gives an empty result set, the case under test for both report types.
            AddRow(1, "RPT01", "select 1 as a from dual where 1 = 0", LsType);
            AddRow(2, "#Next", "select 1 as a");
            TestSchedule.Tick();

            DataTable LdtLog = TestSchedule.Log(1);
            // Row 1 has two log entries, the second being the failure, and row 2 still gets its
            // single entry in the same tick.
            Assert.Equal(2, LdtLog.Rows.Count);
            Assert.Equal("F", LdtLog.Rows[1]["process_status"]);
            Assert.Equal("No data return for generate report", LdtLog.Rows[1]["process_message"]);
            Assert.Single(TestSchedule.Log(2).Rows);
        }

        // generate_details that is not XML: the read error is logged, the row fails and ends the tick; the next tick runs the rest.
        [Fact]
        public void ARowWhoseGenerateDetailsIsNotXmlFailsAndEndsTheTick()
        {
            TestSchedule.Clear();
            // The row is added directly rather than through AddRow, so generate_details is plain
            // text rather than XML.
            TestSchedule.Add(1, new Dictionary<string, object> { { "schedule_id", "#Next" }, { "schedule_type", "P" }, { "generate_details", "not xml" } });
            AddRow(2, "#Next", "select 1 as a");
            TestSchedule.Tick();

            // The read error is recorded in schedule_task_log against run 1.
            Assert.Single(TestDb.Table("select * from sprocdb.schedule_task_log where schedule_seq_no = 1 and task_remarks like 'ReportRender Unable to read generate_details%'").Rows);
            DataTable LdtLog = TestSchedule.Log(1);
            Assert.Single(LdtLog.Rows);
            Assert.StartsWith("fInitControl error", (string)LdtLog.Rows[0]["process_message"]);
            // Row 2 has not run in the tick that failed; the second tick runs it.
            Assert.Empty(TestSchedule.Log(2).Rows);
            TestSchedule.Tick();
            Assert.Single(TestSchedule.Log(2).Rows);
        }

        // PFDateFormat on a row's DateFormat (mail [DATE]) and the export names' MMYY / YYYY.MMM; PFDBDateFormat on the token text and a date.
        [Theory]
        [InlineData("dd/MM/yyyy", true, "05/03/2026")]
        [InlineData("MM/dd/yyyy", true, "03/05/2026")]
        [InlineData("dd-MMM-yyyy", true, "05-March-2026")]
        [InlineData("MMYY", true, "0326")]
        [InlineData("YYYY.MMM", false, "2026.Mar")]
        [InlineData("DB text", false, "5Mar2026")]
        [InlineData("DB date", false, "5Mar2026")]
        public void DatesAreFormattedAsTheCodeAsks(string LsFormat, bool LbFullMonthName, string LsExpected)
        {
            // "DB text" passes the date's ToString text to PFDBDateFormat and "DB date" passes the
            // DateTime, and both are expected as 5Mar2026. The other cases go to PFDateFormat with
            // the flag: true turns MMM into the full month name (05-March-2026) and false keeps it
            // short (2026.Mar). The hour and minute never appear.
            Common LoCommon = new Common();
            DateTime LdtDate = new DateTime(2026, 3, 5, 14, 5, 0);
            Assert.Equal(LsExpected, LsFormat == "DB text" ? LoCommon.PFDBDateFormat(LdtDate.ToString()) : LsFormat == "DB date" ? LoCommon.PFDBDateFormat(LdtDate)
                : LoCommon.PFDateFormat(LdtDate, LsFormat, null, LbFullMonthName));
        }
    }
}
