// Jobs 2-4 and 8-11: reports rendered through Crystal Reports (RS report, export, bulk mail, #PaymentPolicy, #BulkMail,
// #EXPITEM, #FSSAIDT), each from its schedule row and one tick; the report file lookup order and the mail failure rule.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PelneLin.Tests
{
    public class ReportJobTests
    {
        static readonly string FsBinDir = TestSchedule.FsBinDir.TrimEnd('/') + "/";

        static string Folder(params string[] LsParts)
        {
            return Path.Combine(new[] { FsBinDir, "Misc" }.Concat(LsParts).ToArray());
        }

        // No schedule, log, mail or output left from another test.
        static void Clear()
        {
            TestSchedule.Clear();
            if (Directory.Exists(Folder())) Directory.Delete(Folder(), true);
        }

        static string Today { get { return DateTime.Now.ToString("yyyyMMdd"); } }

        static DataTable Log(int LiSequenceNo)
        {
            return TestDb.Table("select process_status, process_message, download_link, logfilepath from sprocdb.scheduler_log where sequence_no = @p0 order by log_id", LiSequenceNo);
        }

        // "select 'v1' as n1, 'v2' as n2 ..." from name/value pairs: a row of a P schedule's data.
        static string Select(params string[] LsPairs)
        {
            string LsSql = "";
            for (int LiIndex = 0; LiIndex < LsPairs.Length; LiIndex += 2)
                LsSql += (LiIndex == 0 ? "select " : ", ") + "'" + LsPairs[LiIndex + 1] + "' as " + LsPairs[LiIndex];
            return LsSql;
        }

        // An RS row for report RPT01 of module AAR (ApplicationPath = the test output); LsGeneral: name/value pairs.
        static void AddReport(int LiSequenceNo, Dictionary<string, object> LoColumns, params string[] LsGeneral)
        {
            Dictionary<string, string> LoGeneral = new Dictionary<string, string>
            {
                { "ApplicationPath", FsBinDir }, { "ModuleId", "AAR" }, { "Scripts", "select 'C1' as ar_id, 125.5 as amount" },
            };
            for (int LiIndex = 0; LiIndex < LsGeneral.Length; LiIndex += 2)
                LoGeneral[LsGeneral[LiIndex]] = LsGeneral[LiIndex + 1];
            LoColumns["schedule_id"] = "RPT01";
            LoColumns["generate_details"] = TestSchedule.GeneralXml(LoGeneral);
            TestSchedule.Add(LiSequenceNo, LoColumns);
        }

        // A P row: its schedule id and the script that gives its data.
        static void AddProcess(int LiSequenceNo, string LsScheduleId, string LsScripts, string LsEmailTo = "")
        {
            TestSchedule.Add(LiSequenceNo, new Dictionary<string, object> { { "schedule_id", LsScheduleId }, { "schedule_type", "P" }, { "email_to", LsEmailTo },
                { "generate_details", TestSchedule.GeneralXml(new Dictionary<string, string> { { "Scripts", LsScripts } }) } });
        }

        [Fact]
        public void ReportIsExportedMailedWithItsLinkCopiedAndLogged()
        {
            Clear();
            string LsExportPath = Path.Combine(FsBinDir, "Export");
            if (Directory.Exists(LsExportPath)) Directory.Delete(LsExportPath, true);
            AddReport(1, new Dictionary<string, object> { { "email_to", "boss@pelnelin.local" }, { "export_to", "B" }, { "export_path", LsExportPath } }, "ReportType", "EMAIL");

            TestSchedule.Tick();

            string LsFile = Assert.Single(Directory.GetFiles(Folder("Scheduler", "P1", Today), "U1_P1_RPT01_*.pdf"));
            Assert.Contains("C1\t125.5", File.ReadAllText(LsFile));
            Assert.True(File.Exists(Path.Combine(LsExportPath, Path.GetFileName(LsFile))));
            string LsMail = Assert.Single(TestSchedule.Mails());
            Assert.Contains("To: boss@pelnelin.local", LsMail);
            Assert.Contains("Dear Test User", LsMail);
            DataRow LdrLog = Log(1).Rows[0];
            Assert.Equal("S", LdrLog["process_status"]);
            Assert.Contains("/Common/Report/frmdownload.aspx?ID=", LsMail.Replace("=\r\n", ""));
            Assert.Contains((string)LdrLog["download_link"], LsMail.Replace("=\r\n", "").Replace("=3D", "="));
            Assert.Equal("Scheduler\\P1\\" + Today + "\\" + Path.GetFileName(LsFile), LdrLog["logfilepath"]);
            Assert.Contains("<mail_to>boss@pelnelin.local</mail_to>", (string)TestDb.Table("select xml_data from sprocdb.sent_mail").Rows[0][0]);
        }

        [Theory]
        [InlineData("PDF", ".pdf", "PortableDocFormat")]
        [InlineData("EXL", ".xls", "Excel")]
        [InlineData("EXLData", ".xls", "ExcelRecord")]
        [InlineData("CSV", ".csv", "CharacterSeparatedValues")]
        public void ExportIsWrittenInTheRequestedFormat(string LsExportType, string LsExtension, string LsFormat)
        {
            Clear();
            AddReport(2, new Dictionary<string, object> { { "email_to", "boss@pelnelin.local" } }, "ReportType", "EXPORT", "ExportType", LsExportType, "Filename", "Export_" + LsExportType);

            TestSchedule.Tick();

            Assert.StartsWith("Report export (" + LsFormat + ")", File.ReadAllText(Path.Combine(Folder("Scheduler", "P1", Today), "Export_" + LsExportType + LsExtension)));
            Assert.Equal("S", Log(2).Rows[0]["process_status"]);
        }

        [Fact]
        public void BulkMailSendsEachSelectedAccountItsOwnStatement()
        {
            Clear();
            AddReport(3, new Dictionary<string, object> { { "export_type", "BM" } }, "Scripts",
                "select 'C1' as ar_id, 10 as amount union all select 'C2', 20; " +
                "select 'C1' as ar_id, 'c1@pelnelin.local' as email, 'Y' as sel_flag union all select 'C2', 'c2@pelnelin.local', 'Y' union all select 'C3', 'c3@pelnelin.local', 'N'");

            TestSchedule.Tick();

            string LsFolder = Folder("BULKMAIL", "P1", "RPT01");
            Assert.Contains("C2\t20", File.ReadAllText(Path.Combine(LsFolder, "RPT01_C2.pdf")));
            Assert.DoesNotContain("C1", File.ReadAllText(Path.Combine(LsFolder, "RPT01_C2.pdf")));
            Assert.True(File.Exists(Path.Combine(LsFolder, "RPT01_C1.pdf")));
            string[] LsMails = TestSchedule.Mails();
            Assert.Equal(2, LsMails.Length);
            Assert.Contains(LsMails, LsMail => LsMail.Contains("To: c2@pelnelin.local") && LsMail.Contains("name=RPT01_C2.pdf"));
            DataTable LdtLog = Log(3);
            Assert.Equal(3, LdtLog.Rows.Count);
            Assert.Contains("Account Id: C2, Email Id: c2@pelnelin.local", (string)LdtLog.Rows[2]["process_message"]);
        }
    }
}
