// Jobs 12-15 (#Dignosis, #OrcleFNGl, #DEXLOC, #PurgeLog) from their schedule rows, and the rules every tick rests on.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Xunit;

namespace PelneLin.Tests
{
    public class ProcessJobTests
    {
        // A schedule row of type LsType whose report SQL (Scripts) is LsScripts.
        static void AddRow(int LiSequenceNo, string LsScheduleId, string LsScripts, string LsType = "P", string LsReportParameter = "")
        {
            TestSchedule.Add(LiSequenceNo, new Dictionary<string, object> { { "schedule_id", LsScheduleId }, { "schedule_type", LsType },
                { "generate_details", TestSchedule.GeneralXml(new Dictionary<string, string> { { "Scripts", LsScripts } }) }, { "report_parameter", LsReportParameter } });
        }

        static DataTable Log(int LiSequenceNo)
        {
            return TestDb.Table("select process_status, process_message, sql_scripts from sprocdb.scheduler_log where property_id = 'P1' and sequence_no = @p0 order by log_id", LiSequenceNo);
        }

        [Fact]
        public void DiagnosisMailGoesToTheFirstRowsAddress()
        {
            TestSchedule.Clear();
            AddRow(1, "#Dignosis", "select 'Trial balance' as particular, 'Out by 10.00' as remarks union all select 'Suspense', 'Clear'; " +
                "select 'Test User' as user_name, 'Test Hotel' as property_name, 'gm@pelnelin.local' as email_id, cast('2026-12-01' as datetime) as date_business");
            TestSchedule.Tick();

            string LsMail = Assert.Single(TestSchedule.Mails());
            Assert.Contains("To: gm@pelnelin.local", LsMail);
            Assert.Contains("Subject: GL diagnosis for 1Dec2026", LsMail);
            Assert.Contains("Dear Test User", LsMail);
            Assert.Contains("<td>Trial balance</td><td>Out by 10.00</td>", LsMail);
            Assert.Equal("P", Log(1).Rows[0]["process_status"]);
        }

        [Fact]
        public void OracleFusionGlWritesTheFinalStrRowsToTheNamedCsv()
        {
            TestSchedule.Clear();
            string LsFolder = Path.Combine(TestSchedule.FsBinDir, "OFGL");
            Directory.CreateDirectory(LsFolder);
            AddRow(1, "#OrcleFNGl", "select '" + LsFolder + "' as actexp; select 'GL_P1.csv' as ofile_name; " +
                "select 'H,GL,P1' as final_str union all select ' L,4000,100.00 ' union all select ''");
            TestSchedule.Tick();

            Assert.Equal("H,GL,P1\r\nL,4000,100.00\r\n", File.ReadAllText(Path.Combine(LsFolder, "GL_P1.csv")));
        }

        [Fact]
        public void DexlocWritesFourCsvsUnderTheDefaultExportFolder()
        {
            TestSchedule.Clear();
            string LsFolder = Path.Combine(TestSchedule.FsBinDir, "Misc", "DUSIT", "EXPORT", "P1");
            Directory.CreateDirectory(LsFolder);
            string LsScripts = "";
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
            TestDb.Exec("insert into sprocdb.scheduler_log (property_id, sequence_no, run_date) values ('P1', 90, now() - interval 40 day), " +
                "('P1', 91, now() - interval 2 day), ('P2', 90, now() - interval 40 day)");
            TestSchedule.Add(1, new Dictionary<string, object> { { "schedule_id", "#PurgeLog" }, { "schedule_type", "P" } });
            string LsSuite = File.ReadAllText(Path.Combine(TestSchedule.FsBinDir, "../../../../../stubs/SqlServer/suite.sql"));
            int LiStart = LsSuite.IndexOf("CREATE PROCEDURE backprocdb.log_archive_purge");
            try
            {
                if (LsFailure != "")
                    TestDb.Exec("drop procedure backprocdb.log_archive_purge; create procedure backprocdb.log_archive_purge(property_id VARCHAR(50), errorcode TEXT) select @p0 as Column1", LsFailure);
                TestSchedule.Tick();
            }
            finally
            {
                TestDb.Exec("drop procedure backprocdb.log_archive_purge; " + LsSuite.Substring(LiStart, LsSuite.IndexOf("END//", LiStart) + 3 - LiStart));
            }

            DataTable LdtLog = Log(1);
            Assert.Single(LdtLog.Rows);
            Assert.Equal(LsStatus, LdtLog.Rows[0]["process_status"]);
            Assert.Equal(LsMessage, LdtLog.Rows[0]["process_message"]);
            Assert.Equal(LiRowsLeft, TestDb.Table("select * from sprocdb.scheduler_log where sequence_no <> 1").Rows.Count);
        }
    }
}
