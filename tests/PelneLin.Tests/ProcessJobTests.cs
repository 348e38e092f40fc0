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
    }
}
