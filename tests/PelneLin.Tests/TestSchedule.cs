// Test helper: a schedule row in the database stand-in, its generate_details XML, and one tick of the service.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security;
using System.Text;

namespace PelneLin.Tests
{
    static class TestSchedule
    {
        public static readonly string FsBinDir = AppDomain.CurrentDomain.BaseDirectory;

        // The generate_details XML: table General with every column fInitControl reads; LoValues overrides them.
        public static string GeneralXml(Dictionary<string, string> LoValues)
        {
            // Defaults describe one PDF report for property P1, user U1 and chain CH1, matching
            // the columns Add writes, so a test overrides only the fields it checks.
            Dictionary<string, string> LoGeneral = new Dictionary<string, string>
            {
                { "ReportId", "RPT01" }, { "ReportId_Org", "RPT01" }, { "ReportDesc", "Test Report" }, { "Scripts", "" },
                { "Compress", "N" }, { "ReportType", "TOPDF" }, { "DownloadType", "" }, { "TemplateTag", "N" }, { "TemplateId", "" },
                { "ExportType", "PDF" }, { "BusinessDate", "2026-12-01" }, { "DateFormat", "dd/MM/yyyy" }, { "DateSeparator", "/" },
                { "ChainID", "CH1" }, { "ProductId", "PROL" }, { "ModuleId", "AGL" }, { "PropertyID", "P1" }, { "PropertyName", "Test Hotel" },
                { "PropertyEmailId", "hotel@pelnelin.local" }, { "form_id", "F1" }, { "vo_function", "VO1" }, { "UserID", "U1" },
                { "UserName", "Test User" }, { "UserEmailId", "user@pelnelin.local" }, { "ApplicationPath", "" }, { "CultureName", "en-US" },
                { "Lang", "en-US" }, { "ReportCultureName", "en-US" }, { "ReportCulturePrint", "0" }, { "DecimalDigit", "2" },
                { "FxDecimalDigit", "2" }, { "QueueID", "1" }, { "IsReportTemplate", "0" }, { "FileType", "" }, { "IsExcelXML", "N" },
                { "DefaultExcelExtension", ".xlsx" }, { "SplitDataColumn", "" }, { "ReportXMLData", "" },
            };
            // An override replaces a default with the same key; a key that is not among the
            // defaults is added as one more element.
            foreach (KeyValuePair<string, string> LoValue in LoValues)
                LoGeneral[LoValue.Key] = LoValue.Value;
            StringBuilder LoXml = new StringBuilder("<NewDataSet><General>");
            foreach (KeyValuePair<string, string> LoValue in LoGeneral)
                LoXml.Append("<" + LoValue.Key + ">" + SecurityElement.Escape(LoValue.Value) + "</" + LoValue.Key + ">");
            // The result is one General row wrapped in NewDataSet, for example
            // <NewDataSet><General><ReportId>RPT01</ReportId>...</General></NewDataSet>.
            return LoXml.Append("</General></NewDataSet>").ToString();
        }

        // A schedule due now; LoColumns sets or overrides scheduler_details columns.
        public static void Add(int LiSequenceNo, Dictionary<string, object> LoColumns)
        {
            // generate_details defaults to an empty string, so a test that needs report settings
            // passes GeneralXml here under that key.
            Dictionary<string, object> LoRow = new Dictionary<string, object>
            {
                { "property_id", "P1" }, { "schedule_type", "RS" }, { "module_id", "AGL" }, { "schedule_name", "Test" },
                { "schedule_time", "00:00" }, { "email_to", "" }, { "email_to_cc", "" }, { "created_by", "U1" }, { "generate_details", "" },
                { "report_parameter", "" }, { "file_name_format", "" }, { "export_type", "" }, { "QueueID", "1" }, { "export_to", "" },
                { "export_path", "" }, { "chain_id", "CH1" }, { "sequence_no", LiSequenceNo },
            };
            foreach (KeyValuePair<string, object> LoValue in LoColumns)
                LoRow[LoValue.Key] = LoValue.Value;
            // Keys and Values of one Dictionary enumerate in matching order, so the value at
            // position i binds to @p followed by i; the 17 default columns use @p0 to @p16.
            List<string> LoNames = new List<string>(LoRow.Keys);
            string LsValues = "";
            for (int LiIndex = 0; LiIndex < LoNames.Count; LiIndex++)
                LsValues += (LiIndex == 0 ? "" : ", ") + "@p" + LiIndex;
            TestDb.Exec("insert into sprocdb.scheduler_details (" + string.Join(", ", LoNames) + ") values (" + LsValues + ")", new List<object>(LoRow.Values).ToArray());
        }

        // No schedule, run or log left from another test.
        public static void Clear()
        {
            // One batch empties the four tables the service reads and writes, so rows from another
            // test cannot change counts or logs.
            TestDb.Exec("delete from sprocdb.scheduler_details; delete from sprocdb.scheduler_log; delete from sprocdb.schedule_task_log; delete from sprocdb.sent_mail");
            if (Directory.Exists(MailDir)) Directory.Delete(MailDir, true);
            // The pickup folder is recreated empty, because mail written to a pickup directory
            // needs that directory to exist.
            Directory.CreateDirectory(MailDir);
        }

        public static string MailDir { get { return Path.Combine(FsBinDir, "Mail"); } }

        // The mails the service left in the pickup folder.
        public static string[] Mails()
        {
            // Only .eml files are read; GetFiles does not promise any order, so callers should not
            // depend on which mail comes first.
            string[] LsFiles = Directory.GetFiles(MailDir, "*.eml");
            string[] LsMails = new string[LsFiles.Length];
            for (int LiIndex = 0; LiIndex < LsFiles.Length; LiIndex++)
                LsMails[LiIndex] = File.ReadAllText(LsFiles[LiIndex]);
            return LsMails;
        }

        // The run rows of a schedule, oldest first.
        public static DataTable Log(int LiSequenceNo)
        {
            // Ordering by log_id puts the runs in insert order, so the last row is the latest run.
            return TestDb.Table("select * from sprocdb.scheduler_log where sequence_no = @p0 order by log_id", LiSequenceNo);
        }

        // The service's text log (Logs/ beside the exe).
        public static string LogText()
        {
            string LsLogs = Path.Combine(FsBinDir, "Logs");
            string LsText = "";
            // A missing Logs folder gives an empty string; otherwise every file's text is joined,
            // so a Contains check sees lines from all log files.
            if (Directory.Exists(LsLogs))
                foreach (string LsFile in Directory.GetFiles(LsLogs))
                    LsText += File.ReadAllText(LsFile);
            return LsText;
        }

        // One tick, as the service runs it: OnStart, then fInitControl at once.
        public static void Tick(string LsMode = "R")
        {
            // Runs inside the test process rather than under mono-service; the default mode "R" is
            // the argument that ServiceTests passes to the service.
            new PelneLin(new[] { LsMode }).OnDebug();
        }
    }
}
