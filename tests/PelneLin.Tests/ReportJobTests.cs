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
    /// <summary>
    /// Each test clears the scheduler output, adds schedule rows through the helpers, runs one
    /// tick, then checks files under Misc, the captured mails and the scheduler_log rows. Only the
    /// report-file lookup test calls Common directly.
    /// </summary>
    public class ReportJobTests
    {
        /// <summary>
        /// TrimEnd followed by one slash leaves exactly one trailing separator, whatever
        /// TestSchedule.FsBinDir ends with, so concatenations such as FsBinDir + "ReportLookup/"
        /// form valid paths.
        /// </summary>
        static readonly string FsBinDir = TestSchedule.FsBinDir.TrimEnd('/') + "/";

        /// <summary>
        /// Returns a path under Misc in the test output; for example, Folder("Scheduler", "P1",
        /// Today) gives &lt;bin&gt;/Misc/Scheduler/P1/&lt;yyyyMMdd&gt;.
        /// </summary>
        static string Folder(params string[] LsParts)
        {
            return Path.Combine(new[] { FsBinDir, "Misc" }.Concat(LsParts).ToArray());
        }

        // No schedule, log, mail or output left from another test.
        static void Clear()
        {
            TestSchedule.Clear();
            // Export sits outside Misc, so it is listed separately.
            foreach (string LsFolder in new[] { Folder("Scheduler"), Folder("BULKMAIL"), Folder("Purge"), Path.Combine(FsBinDir, "Export") })
                if (Directory.Exists(LsFolder)) Directory.Delete(LsFolder, true);
        }

        /// <summary>
        /// The scheduler writes into a folder named by the day of the run; this is that name, eight
        /// digits with the year first.
        /// </summary>
        static string Today { get { return DateTime.Now.ToString("yyyyMMdd"); } }

        // "select 'v1' as n1, 'v2' as n2 ..." from name/value pairs: a row of a P schedule's data.
        static string Select(params string[] LsPairs)
        {
            // Pairs are name then value, so Select("a", "x", "b", "y") gives select 'x' as a, 'y'
            // as b. Every value is quoted, so numbers come back as text.
            string LsSql = "";
            for (int LiIndex = 0; LiIndex < LsPairs.Length; LiIndex += 2)
                LsSql += (LiIndex == 0 ? "select " : ", ") + "'" + LsPairs[LiIndex + 1] + "' as " + LsPairs[LiIndex];
            return LsSql;
        }

        // An RS row for report RPT01 of module AAR (ApplicationPath = the test output); LsGeneral: name/value pairs.
        static void AddReport(int LiSequenceNo, Dictionary<string, object> LoColumns, params string[] LsGeneral)
        {
            // Defaults that every RS row needs. The LsGeneral pairs then add or replace keys; for
            // example, "Scripts", FsAccounts replaces the one-row default.
            Dictionary<string, string> LoGeneral = new Dictionary<string, string>
            {
                { "ApplicationPath", FsBinDir }, { "ModuleId", "AAR" }, { "Scripts", "select 'C1' as ar_id, 125.5 as amount" },
            };
            for (int LiIndex = 0; LiIndex < LsGeneral.Length; LiIndex += 2)
                LoGeneral[LsGeneral[LiIndex]] = LsGeneral[LiIndex + 1];
            // Set last, so every report row is RPT01 whatever LoColumns held.
            LoColumns["schedule_id"] = "RPT01";
            LoColumns["generate_details"] = TestSchedule.GeneralXml(LoGeneral);
            TestSchedule.Add(LiSequenceNo, LoColumns);
        }

        // A P row: its schedule id and the script that gives its data.
        static void AddProcess(int LiSequenceNo, string LsScheduleId, string LsScripts, string LsEmailTo = "")
        {
            // On a P row, email_to is the address for that job's summary mail, as
            // PaymentPolicyMailsEachReportThenTheSuccessMail shows.
            TestSchedule.Add(LiSequenceNo, new Dictionary<string, object> { { "schedule_id", LsScheduleId }, { "schedule_type", "P" }, { "email_to", LsEmailTo },
                { "generate_details", TestSchedule.GeneralXml(new Dictionary<string, string> { { "Scripts", LsScripts } }) } });
        }

        [Fact]
        public void ReportIsExportedMailedWithItsLinkCopiedAndLogged()
        {
            Clear();
            string LsExportPath = Path.Combine(FsBinDir, "Export");
            // export_to B with a path means the rendered file is also copied there, and ReportType
            // EMAIL sends it.
            AddReport(1, new Dictionary<string, object> { { "email_to", "boss@pelnelin.local" }, { "export_to", "B" }, { "export_path", LsExportPath } }, "ReportType", "EMAIL");

            TestSchedule.Tick();

            // Exactly one file matching U1_P1_RPT01_*.pdf must be in the day's folder; the end of
            // the name varies, hence the wildcard.
            string LsFile = Assert.Single(Directory.GetFiles(Folder("Scheduler", "P1", Today), "U1_P1_RPT01_*.pdf"));
            // The rendered file holds the Scripts row as tab-separated text, so its data can be
            // checked by reading the file.
            Assert.Contains("C1\t125.5", File.ReadAllText(LsFile));
            // The export copy keeps the generated file name.
            Assert.True(File.Exists(Path.Combine(LsExportPath, Path.GetFileName(LsFile))));
            string LsMail = Assert.Single(TestSchedule.Mails());
            Assert.Contains("To: boss@pelnelin.local", LsMail);
            Assert.Contains("Dear Test User", LsMail);
            DataRow LdrLog = TestSchedule.Log(1).Rows[0];
            Assert.Equal("S", LdrLog["process_status"]);
            Assert.StartsWith("http://127.0.0.1:8088/Common/Report/frmdownload.aspx?ID=", (string)LdrLog["download_link"]);
            Assert.Contains((string)LdrLog["download_link"], LsMail);
            // logfilepath is relative to Misc and uses backslashes on every platform, so it is
            // compared as a literal string.
            Assert.Equal("Scheduler\\P1\\" + Today + "\\" + Path.GetFileName(LsFile), LdrLog["logfilepath"]);
            // The sent mail is also recorded as XML in sent_mail, with its recipient.
            Assert.Contains("<mail_to>boss@pelnelin.local</mail_to>", (string)TestDb.Table("select xml_data from sprocdb.sent_mail").Rows[0][0]);
        }

        // No recipient: the export is the whole job, with no mail to fail.
        [Theory]
        [InlineData("PDF", ".pdf", "PortableDocFormat")]
        [InlineData("EXL", ".xls", "Excel")]
        [InlineData("EXLData", ".xls", "ExcelRecord")]
        [InlineData("CSV", ".csv", "CharacterSeparatedValues")]
        public void ExportIsWrittenInTheRequestedFormat(string LsExportType, string LsExtension, string LsFormat)
        {
            Clear();
            // There is no email_to; ReportType EXPORT, together with ExportType and Filename, sets
            // the output name and format.
            AddReport(2, new Dictionary<string, object>(), "ReportType", "EXPORT", "ExportType", LsExportType, "Filename", "Export_" + LsExportType);

            TestSchedule.Tick();

            // The extension follows ExportType, so EXL and EXLData both give .xls, while the
            // file's first line names the format: Excel versus ExcelRecord.
            Assert.StartsWith("Report export (" + LsFormat + ")", File.ReadAllText(Path.Combine(Folder("Scheduler", "P1", Today), "Export_" + LsExportType + LsExtension)));
            Assert.Equal("S", TestSchedule.Log(2).Rows[0]["process_status"]);
        }

        /// <summary>
        /// Two result sets: the report data for C1 and C2, then the account list with sel_flag. C3
        /// is N, so only C1 and C2 get mail even though C3 has an address.
        /// </summary>
        const string FsAccounts = "select 'C1' as ar_id, 10 as amount union all select 'C2', 20; " +
            "select 'C1' as ar_id, 'c1@pelnelin.local' as email, 'Y' as sel_flag union all select 'C2', 'c2@pelnelin.local', 'Y' union all select 'C3', 'c3@pelnelin.local', 'N'";

        [Fact]
        public void BulkMailSendsEachSelectedAccountItsOwnStatement()
        {
            Clear();
            AddReport(3, new Dictionary<string, object> { { "export_type", "BM" } }, "Scripts", FsAccounts);

            TestSchedule.Tick();

            // Each account's file is limited to its own ar_id rows, so C2's file holds 20 and
            // nothing of C1.
            string LsFolder = Folder("BULKMAIL", "P1", "RPT01");
            Assert.Contains("C2\t20", File.ReadAllText(Path.Combine(LsFolder, "RPT01_C2.pdf")));
            Assert.DoesNotContain("C1", File.ReadAllText(Path.Combine(LsFolder, "RPT01_C2.pdf")));
            Assert.True(File.Exists(Path.Combine(LsFolder, "RPT01_C1.pdf")));
            string[] LsMails = TestSchedule.Mails();
            // Two mails, one for each selected account.
            Assert.Equal(2, LsMails.Length);
            Assert.Contains(LsMails, LsMail => LsMail.Contains("To: c2@pelnelin.local") && LsMail.Contains("name=RPT01_C2.pdf"));
            DataTable LdtLog = TestSchedule.Log(3);
            // Three log rows for run 3; the third names C2 with its address.
            Assert.Equal(3, LdtLog.Rows.Count);
            Assert.Contains("Account Id: C2, Email Id: c2@pelnelin.local", (string)LdtLog.Rows[2]["process_message"]);
        }

        // An account with two addresses (a;b) is mailed at the first with the second in CC; the next account's mail does not copy it.
        [Fact]
        public void BulkMailCopiesOnlyTheAccountsOwnAddresses()
        {
            Clear();
            // Replaces C1's address with two addresses joined by a semicolon, built with char()
            // inside the SQL rather than written as a literal in the Scripts text.
            AddReport(3, new Dictionary<string, object> { { "export_type", "BM" } }, "Scripts", FsAccounts.Replace("'c1@pelnelin.local'", "concat('c1@pelnelin.local', char(59 using utf8), 'c1b@pelnelin.local')"));

            TestSchedule.Tick();

            string[] LsMails = TestSchedule.Mails();
            // C1's mail carries both of its addresses; C2's mail must not carry C1's second
            // address, so a copy list must not carry over from one account to the next.
            Assert.Contains(LsMails, LsMail => LsMail.Contains("To: c1@pelnelin.local") && LsMail.Contains("c1b@pelnelin.local"));
            Assert.Contains(LsMails, LsMail => LsMail.Contains("To: c2@pelnelin.local") && !LsMail.Contains("c1b@pelnelin.local"));
        }

        // Exported to a path too: every account's file is copied there, and the run's log points at the file in BULKMAIL.
        [Fact]
        public void BulkMailCopiesEachAccountsFileToTheExportPath()
        {
            Clear();
            string LsExportPath = Path.Combine(FsBinDir, "Export");
            // With export_to B, every account's file is copied, not only the last one.
            AddReport(3, new Dictionary<string, object> { { "export_type", "BM" }, { "export_to", "B" }, { "export_path", LsExportPath } }, "Scripts", FsAccounts);

            TestSchedule.Tick();

            Assert.True(File.Exists(Path.Combine(LsExportPath, "RPT01_C1.pdf")));
            Assert.Contains("C2\t20", File.ReadAllText(Path.Combine(LsExportPath, "RPT01_C2.pdf")));
            // The log path points at the BULKMAIL file, relative to Misc and with backslashes, not
            // at the export copy.
            Assert.Equal("BULKMAIL\\P1\\RPT01\\RPT01_C2.pdf", TestSchedule.Log(3).Rows[2]["logfilepath"]);
        }

        // With no recipient the activity-log purge report is moved to the Purge folder, named by the day of the run.
        [Fact]
        public void PurgeReportIsMovedToThePurgeFolder()
        {
            Clear();
            // ReportId PR_LP01R sets the report. With no recipient, the file is moved rather than
            // mailed.
            AddReport(9, new Dictionary<string, object>(), "ReportId", "PR_LP01R");

            TestSchedule.Tick();

            // The only file in the Purge folder must start with the run's yyyyMMdd and a dash.
            Assert.StartsWith(Today + "-", Path.GetFileName(Assert.Single(Directory.GetFiles(Folder("Purge", "Activity Log", "P1")))));
        }

        // The procedure a P row's data names (sp_name, one parameter @property_id): test data.
        static void CreateReportData()
        {
            // The procedure echoes its parameter as property, so finding P1 in the rendered row
            // proves that sp_para_value reached it.
            TestDb.Exec("create or replace procedure sprocdb.test_report_data(property_id varchar(50)) select 'Rice' as item, property_id as property, 99.5 as amount");
        }

        // A row of #PaymentPolicy's data, for report LsReportId.
        static string PolicyRow(string LsReportId)
        {
            // One data row naming the report, its procedure and parameter, the date format and the
            // vendor mail. Given NOFILE, ABatchWithAFailedRowIsLoggedFailed expects error306.
            return Select("chain_id", "CH1", "sp_name", "sprocdb..test_report_data", "sp_parameter", "@property_id", "sp_para_value", "P1",
                "formula_name", "", "formula_value", "", "report_id", LsReportId, "property_id", "P1", "property_name", "Test Hotel", "date_format", "dd/MM/yyyy",
                "lang", "en-US", "culture", "en-US", "rpt_culture_name", "en-US", "credit_flag", "N", "report_desc", "Payment Policy", "module_id", "AAR",
                "product_id", "PROL", "vo_form", "F1", "vo_function", "VO1", "email_body", "", "email_subject", "Payments due", "email_id_to", "vendor@pelnelin.local",
                "date_business", "2026-12-01", "rpt_culture_print", "0", "DECML", "2", "FXDCML", "2");
        }

        // A row of #EXPITEM's or #FSSAIDT's data, for report LsReportId.
        static string AlertRow(string LsReportId)
        {
            // The alert row adds no_of_days, which ExpiryAlertMailsTheReportOfEachRowAndLogsTheRun
            // expects in the body built when email_body is empty.
            return Select("sp_name", "sprocdb..test_report_data", "sp_parameter", "@property_id", "sp_para_value", "P1", "sp_data_type", "",
                "property_name", "Test Hotel", "email_body", "", "email_subject", "Expiry alert", "email_id_to", "store@pelnelin.local", "no_of_days", "30",
                "chain_id", "CH1", "report_id", LsReportId, "report_desc", "Expiring");
        }

        [Fact]
        public void PaymentPolicyMailsEachReportThenTheSuccessMail()
        {
            Clear();
            CreateReportData();
            // The P row's email_to is the summary address, which is expected to get the success
            // mail after the vendor's report mail.
            AddProcess(4, "#PaymentPolicy", PolicyRow("RPT01"), "accounts@pelnelin.local");

            TestSchedule.Tick();

            // Reports from P rows are expected to be named with SUP_ followed by property and
            // report.
            string LsFile = Assert.Single(Directory.GetFiles(Folder("Scheduler", "P1", Today), "SUP_P1_RPT01_*.pdf"));
            Assert.Contains("Rice\tP1\t99.5", File.ReadAllText(LsFile));
            string[] LsMails = TestSchedule.Mails();
            // Two mails: the report to the vendor with a download link, then the summary to the P
            // row's email_to.
            Assert.Equal(2, LsMails.Length);
            Assert.Contains(LsMails, LsMail => LsMail.Contains("To: vendor@pelnelin.local") && LsMail.Contains("Subject: Payments due") && LsMail.Contains("frmdownload.aspx"));
            Assert.Contains(LsMails, LsMail => LsMail.Contains("To: accounts@pelnelin.local") && LsMail.Contains("Subject: Payment policy reports sent"));
        }

        // Order PO100 in backprocdb, and a #BulkMail row of the queued orders LsTransNos.
        static void AddOrders(params string[] LsTransNos)
        {
            // The tables are reset on each call. PO999 has detail lines but no header, so only
            // PO100 can be printed, and its text without Salt shows that lines are matched by
            // order number.
            TestDb.Exec("delete from backprocdb.po_header; delete from backprocdb.po_detail; delete from backprocdb.property_info; " +
                "insert into backprocdb.po_header (property_id, po_number, first_approval_by) values ('P1', 'PO100', 'U2'); " +
                "insert into backprocdb.po_detail values ('P1', 'PO100', 1, 'Rice', 5, 40.5), ('P1', 'PO999', 1, 'Salt', 1, 2); " +
                "insert into backprocdb.property_info values ('P1', 'Test Hotel', 'Main Road')");
            // One #BulkMail data row per order, joined by union all and identical apart from the
            // order number and subject.
            AddProcess(5, "#BulkMail", string.Join(" union all ", LsTransNos.Select(LsTransNo => Select("chain_id", "CH1", "property_id", "P1", "module_id", "AINV",
                "trans_type", "INV02", "trans_no", LsTransNo, "trans_date", "2026-12-01", "email_body", "Our order is attached.", "email_subject", "Purchase Order " + LsTransNo,
                "email_id_to", "supplier@pelnelin.local", "email_id_cc", "", "email_id_from", "buyer@pelnelin.local", "User_id", "U1", "email_seq_no", "7"))));
        }

        [Fact]
        public void PurchaseOrderBulkMailSendsEachOrderWithItsPdf()
        {
            Clear();
            AddOrders("PO100");

            TestSchedule.Tick();

            // The order is written under Scheduler/Report/<property>/U1 as PO_<order>_<date>, with
            // the date in the same style as the filled date tokens.
            string LsText = File.ReadAllText(Folder("Scheduler", "Report", "P1", "U1", "PO_PO100_1Dec2026.pdf"));
            // Quantity 5 prints with three decimals and price 40.5 with two, followed by the first
            // approver U2 from po_header. Main Road comes from property_info.
            Assert.Contains("PO100\tRice\t5.000\t40.50\tU2", LsText);
            Assert.DoesNotContain("Salt", LsText);
            Assert.Contains("Main Road", LsText);
            string LsMail = Assert.Single(TestSchedule.Mails());
            Assert.Contains("To: supplier@pelnelin.local", LsMail);
            Assert.Contains("filename=PO_PO100_1Dec2026.pdf", LsMail);
            // The order number is stored as CDATA in the sent-mail XML.
            Assert.Contains("<trans_no><![CDATA[PO100]]></trans_no>", (string)TestDb.Table("select xml_data from sprocdb.sent_mail").Rows[0][0]);
            DataRow LdrLog = TestSchedule.Log(5).Rows[1];
            Assert.Equal("S", LdrLog["process_status"]);
            // The message joins the sent and failed counts to their texts: 1 sent, 0 failed.
            Assert.Equal("1Mail sent successfully0Mail sending failed", LdrLog["process_message"]);
        }

        // An order that is not in backprocdb stops the run; the mail already sent for the order before it is still recorded.
        [Fact]
        public void PurchaseOrderBulkMailRecordsTheMailsSentBeforeAFailedOrder()
        {
            Clear();
            // PO404 has no rows in backprocdb, so the second order fails after the first has been
            // mailed.
            AddOrders("PO100", "PO404");

            TestSchedule.Tick();

            Assert.Single(TestSchedule.Mails());
            // Exactly one sent_mail row, for PO100, even though the run ends F.
            Assert.Contains("<trans_no><![CDATA[PO100]]></trans_no>", (string)Assert.Single(TestDb.Table("select xml_data from sprocdb.sent_mail").Rows.Cast<DataRow>())[0]);
            Assert.Equal("F", TestSchedule.Log(5).Rows[1]["process_status"]);
        }

        [Theory]
        [InlineData("#EXPITEM", "INV312", "Items of Test Hotel expiring within 30 days")]
        [InlineData("#FSSAIDT", "INV313", "FSSAI licences of Test Hotel expiring within 30 days")]
        public void ExpiryAlertMailsTheReportOfEachRowAndLogsTheRun(string LsScheduleId, string LsReportId, string LsBody)
        {
            Clear();
            CreateReportData();
            AddProcess(6, LsScheduleId, AlertRow(LsReportId));

            TestSchedule.Tick();

            string LsFile = Assert.Single(Directory.GetFiles(Folder("Scheduler", "P1", Today), "SUP_P1_" + LsReportId + "_*.pdf"));
            Assert.Contains("Rice\tP1\t99.5", File.ReadAllText(LsFile));
            string LsMail = Assert.Single(TestSchedule.Mails());
            Assert.Contains("To: store@pelnelin.local", LsMail);
            Assert.Contains("Subject: Expiry alert", LsMail);
            // email_body is empty, so the body is expected to name the property and no_of_days,
            // worded per job.
            Assert.Contains(LsBody, LsMail);
            // One log row for run 6, with a download link.
            DataRow LdrLog = Assert.Single(TestSchedule.Log(6).Rows.Cast<DataRow>());
            Assert.Equal("S", LdrLog["process_status"]);
            Assert.StartsWith("http://127.0.0.1:8088/Common/Report/frmdownload.aspx?ID=", (string)LdrLog["download_link"]);
        }

        // A batch whose first row has no report file fails with that row's error, though its last row succeeds.
        [Theory]
        [InlineData("#PaymentPolicy", "RPT01")]
        [InlineData("#EXPITEM", "INV312")]
        [InlineData("#FSSAIDT", "INV313")]
        public void ABatchWithAFailedRowIsLoggedFailed(string LsScheduleId, string LsReportId)
        {
            Clear();
            CreateReportData();
            // The cast gives the conditional a delegate type, which AlertRow then converts to.
            Func<string, string> LoRow = LsScheduleId == "#PaymentPolicy" ? (Func<string, string>)PolicyRow : AlertRow;
            // The NOFILE row comes first and has no report file, and the real row comes last, so
            // the F must come from the earlier row.
            AddProcess(8, LsScheduleId, LoRow("NOFILE") + " union all " + LoRow(LsReportId), "accounts@pelnelin.local");

            TestSchedule.Tick();

            Assert.DoesNotContain(TestSchedule.Mails(), LsMail => LsMail.Contains("Payment policy reports sent"));
            // Exactly one F row in the whole log, carrying error306, and no summary mail.
            Assert.Equal("error306", Assert.Single(TestDb.Table("select process_message from sprocdb.scheduler_log where process_status = 'F'").Rows.Cast<DataRow>())[0]);
        }

        // The mail failure rule: an SMTP refusal naming an unavailable mailbox or recipient lets the report succeed;
        // any other failure makes ReportRender return false ([R004]). The tick runs where the config names a test SMTP server.
        [Theory]
        [InlineData("550 5.1.1 Mailbox unavailable", "S")]
        [InlineData("550 5.1.1 Unable to send to a recipient", "S")]
        [InlineData("554 5.7.1 Relaying denied", "F")]
        public void MailRefusedForItsRecipientStillSucceedsAnyOtherFailureFails(string LsReply, string LsStatus)
        {
            Clear();
            AddReport(7, new Dictionary<string, object> { { "email_to", "boss@pelnelin.local" } }, "ReportType", "EMAIL");
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint below.
            TcpListener LoListener = new TcpListener(IPAddress.Loopback, 0);
            LoListener.Start();
            // The thread runs in the background, so a thread still waiting to accept does not keep
            // the test process alive.
            new Thread(() => Serve(LoListener, LsReply)) { IsBackground = true }.Start();
            string LsConfig = Path.Combine(FsBinDir, "smtp-rule.config");
            // The tick reads its SMTP settings from the config, so a copy is written with the
            // whole smtp element replaced by a network element pointing at the listener's port.
            File.WriteAllText(LsConfig, Regex.Replace(File.ReadAllText(Path.Combine(FsBinDir, "PelneLin.Tests.dll.config")), "<smtp [\\s\\S]*</smtp>",
                "<smtp deliveryMethod=\"Network\"><network host=\"127.0.0.1\" port=\"" + ((IPEndPoint)LoListener.LocalEndpoint).Port + "\" /></smtp>"));
            // A separate AppDomain loads the copied config file, so the tick sees the test server
            // while the main domain keeps its own settings.
            AppDomain LoDomain = AppDomain.CreateDomain("smtp", null, new AppDomainSetup { ApplicationBase = FsBinDir, ConfigurationFile = LsConfig });
            try
            {
                LoDomain.DoCallBack(() => TestSchedule.Tick());
            }
            finally
            {
                // Unloading first ends the tick's domain. Stopping the listener then unblocks
                // Serve if no client ever connected, and Serve's catch absorbs the resulting
                // exception.
                AppDomain.Unload(LoDomain);
                LoListener.Stop();
            }

            DataRow LdrLog = TestSchedule.Log(7).Rows[0];
            Assert.Equal(LsStatus, LdrLog["process_status"]);
            Assert.Equal(LsStatus == "F", Convert.ToString(LdrLog["process_message"]).StartsWith("[R004] - Email sending failed. "));
            // Substring(10) drops the ten-character code prefix; for example, "554 5.7.1 Relaying
            // denied" leaves Relaying denied. That text must appear in the recorded sent_mail XML
            // whatever the status.
            Assert.Contains(LsReply.Substring(10), Convert.ToString(TestDb.Table("select xml_data from sprocdb.sent_mail").Rows[0][0]));
        }

        // A one-mail SMTP server that answers MAIL FROM with LsReply.
        static void Serve(TcpListener LoListener, string LsReply)
        {
            // Any socket error, such as the client closing or the listener stopping, ends the
            // server without failing the test.
            try
            {
                using (TcpClient LoClient = LoListener.AcceptTcpClient())
                {
                    // The reader and writer are not disposed separately; the using on the client
                    // closes the stream they share.
                    StreamReader LoIn = new StreamReader(LoClient.GetStream());
                    StreamWriter LoOut = new StreamWriter(LoClient.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    LoOut.WriteLine("220 test");
                    // Every line except MAIL gets 250. Each reply under test is a 5xx at MAIL, so
                    // the client is refused before DATA, and the loop ends on QUIT or when the
                    // stream closes.
                    for (string LsLine; (LsLine = LoIn.ReadLine()) != null && !LsLine.StartsWith("QUIT");)
                        LoOut.WriteLine(LsLine.StartsWith("MAIL") ? LsReply : "250 ok");
                    LoOut.WriteLine("221 bye");
                }
            }
            catch (Exception) { }
        }

        // GetReportFile's candidates, best first: property, chain, then common; language folder before the root; .lpt before .rpt.
        static readonly string[] FsReportFiles = { "fr-FR/P1_R1.lpt", "fr-FR/P1_R1.rpt", "P1_R1.lpt", "P1_R1.rpt", "fr-FR/CH1_R1.lpt", "fr-FR/CH1_R1.rpt",
            "CH1_R1.lpt", "CH1_R1.rpt", "fr-FR/R1.lpt", "fr-FR/R1.rpt", "R1.lpt", "R1.rpt" };

        // With the candidates from LiFirst on present, the one at LiFirst is found (none present: error306). The language is
        // the report's, else the user's.
        [Theory]
        [InlineData(0)] [InlineData(1)] [InlineData(2)] [InlineData(3)] [InlineData(4)] [InlineData(5)] [InlineData(6)]
        [InlineData(7)] [InlineData(8)] [InlineData(9)] [InlineData(10)] [InlineData(11)] [InlineData(12)]
        [InlineData(0, "", "fr-FR")]
        public void ReportFileIsLookedUpByPropertyChainThenCommonLanguageFirst(int LiFirst, string LsReportLang = "fr-FR", string LsLang = "en-US")
        {
            string LsDir = FsBinDir + "ReportLookup/";
            if (Directory.Exists(LsDir)) Directory.Delete(LsDir, true);
            Directory.CreateDirectory(LsDir + "fr-FR");
            // Only the candidates from LiFirst on are created, so the one at LiFirst is the best
            // one present. With LiFirst 4, all four P1 files are missing and fr-FR/CH1_R1.lpt must
            // be found.
            foreach (string LsFile in FsReportFiles.Skip(LiFirst))
                File.WriteAllText(LsDir + LsFile, "");
            string LsError = null;

            // With the report language empty, the last case falls back to the user's fr-FR and
            // must still find fr-FR/P1_R1.lpt. LsError stays null on success.
            string LsFound = new Common().GetReportFile(LsDir, "CH1", "P1", "R1", LsReportLang, LsLang, ref LsError);

            // The names run from 0 to 11, so LiFirst 12 creates nothing, error306 is expected, and
            // no path is compared.
            Assert.Equal(LiFirst < FsReportFiles.Length ? null : "error306", LsError);
            if (LiFirst < FsReportFiles.Length)
                Assert.Equal(LsDir + FsReportFiles[LiFirst].Replace("/", "\\"), LsFound);
        }
    }
}
