// Jobs 5-7: RS EXCEL / EXCELDATA (GenerateExcel) and MR (MyReport), each from a schedule row and a tick; the rules beneath them.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using ClosedXML.Excel;
using Xunit;

namespace PelneLin.Tests
{
    /// <summary>
    /// Runs the Excel-producing schedule jobs end to end: each test stores one schedule row, fires
    /// one scheduler tick through TestSchedule, and then reads the newest scheduler_log row, the
    /// mails sent and the files written under Misc. Run empties the schedule and both output trees
    /// before each tick, so Delivered and the Directory.GetFiles checks can expect exactly one
    /// file. Runs that need another DefaultExcelExtension from the config, or a GemBox licence that
    /// is not set, run in a separate AppDomain built from a rewritten copy of the test config. The
    /// output is checked by opening xlsx files with ClosedXML and SpreadsheetML files with XPath.
    /// The last tests call the table-renaming, report-splitting and zip helpers directly.
    /// </summary>
    public class ExcelJobTests
    {
        /// <summary>
        /// The bin folder with exactly one trailing slash, passed as ApplicationPath in every run;
        /// the jobs write under its Misc subfolder.
        /// </summary>
        static readonly string FsApp = TestSchedule.FsBinDir.TrimEnd('/') + "/", FsMisc = FsApp + "Misc/";
        /// <summary>
        /// The output folder for property P1 and the current day in yyyyMMdd form, computed once
        /// when the class is first used.
        /// </summary>
        static readonly string FsOutDir = FsMisc + "Scheduler/P1/" + DateTime.Now.ToString("yyyyMMdd");
        /// <summary>
        /// The default report script: one result set of two rows, which becomes detail_s1 holding
        /// codes A1 and B2 with amounts 10.5 and 3.
        /// </summary>
        const string FsScripts = "select 'A1' as code, 10.5 as amount union all select 'B2', 3";
        // Seven result sets: detail_s1, header_1..4_s1, style_s1, detail_s2.
        const string FsTwoSheets = FsScripts + "; select 'h1' as h; select 'h2' as h; select 'h3' as h; select 'h4' as h; select 0 as alternate_color; select 'C3' as code, 7 as amount";

        // One schedule row (generate_details: report LsReportId, then name/value pairs; lower-case names are the row's columns) and one tick, in this AppDomain
        // (LsDomainExt null) or in a fresh one whose config has DefaultExcelExtension LsDomainExt. Returns the log row.
        static DataRow Run(string LsType, string LsReportId, string LsDomainExt, string LsFileFormat, params string[] LsPairs)
        {
            // Starts from an empty schedule, so the tick processes only the row added below.
            TestSchedule.Clear();
            // Removing both output trees keeps files from earlier runs out of the single-file
            // assertions.
            foreach (string LsDir in new[] { FsMisc + "Scheduler", FsMisc + "FTPExport" })
                if (Directory.Exists(LsDir)) Directory.Delete(LsDir, true);
            // Defaults for generate_details; any caller pair with the same name replaces them,
            // ApplicationPath included.
            Dictionary<string, string> LoValues = new Dictionary<string, string> { { "ApplicationPath", FsApp }, { "Scripts", FsScripts },
                { "ReportId", LsReportId }, { "ReportId_Org", LsReportId } };
            Dictionary<string, object> LoColumns = new Dictionary<string, object> { { "schedule_type", LsType }, { "schedule_id", LsReportId },
                { "email_to", "to@pelnelin.local" }, { "file_name_format", LsFileFormat } };
            // Pairs are read two at a time, so LsPairs must have an even length. A name equal to
            // its own lower-case form, such as email_to, sets a column of the schedule row; any
            // other name, such as ReportType or Scripts, goes into generate_details.
            for (int LiIndex = 0; LiIndex < LsPairs.Length; LiIndex += 2)
                if (LsPairs[LiIndex] == LsPairs[LiIndex].ToLower()) LoColumns[LsPairs[LiIndex]] = LsPairs[LiIndex + 1];
                else LoValues[LsPairs[LiIndex]] = LsPairs[LiIndex + 1];
            // Built only after every pair has been applied, so the overrides reach the XML.
            LoColumns["generate_details"] = TestSchedule.GeneralXml(LoValues);
            // The log query at the end finds the run by this sequence number.
            TestSchedule.Add(701, LoColumns);
            if (LsDomainExt == null)
                TestSchedule.Tick();
            else
            {
                // The config file is named after the extension, for example excel-xml.config for
                // .xml, and is written next to the test assembly.
                string LsConfig = FsApp + "excel-" + LsDomainExt.TrimStart('.') + ".config";
                // Copies the test config and changes only the DefaultExcelExtension value; the
                // Replace needs that exact .xlsx entry text to find it.
                File.WriteAllText(LsConfig, File.ReadAllText(FsApp + "PelneLin.Tests.dll.config")
                    .Replace("key=\"DefaultExcelExtension\" value=\".xlsx\"", "key=\"DefaultExcelExtension\" value=\"" + LsDomainExt + "\""));
                // The new domain has its own static state, GemBox's licence included, and reads
                // the rewritten config; ApplicationBase lets it load the same assemblies.
                AppDomain LoDomain = AppDomain.CreateDomain("excel", null, new AppDomainSetup { ApplicationBase = FsApp, ConfigurationFile = LsConfig });
                // The lambda captures nothing, so DoCallBack can run it in the other domain.
                // Unloading in finally discards the domain even when the tick throws.
                try { LoDomain.DoCallBack(() => TestSchedule.Tick()); }
                finally { AppDomain.Unload(LoDomain); }
            }
            // Newest first by log_id; Rows[0] throws if the run logged nothing.
            return TestDb.Table("select * from sprocdb.scheduler_log where sequence_no = 701 order by log_id desc").Rows[0];
        }

        // The run succeeded, its one mail carries the download link the log row holds; returns the one file it wrote in LsDir.
        static string Delivered(DataRow LdrLog, string LsDir)
        {
            // S is the status a successful run logs; the failing runs below log F.
            Assert.Equal("S", LdrLog["process_status"]);
            Assert.StartsWith("http://127.0.0.1:8088/Common/Report/frmdownload.aspx?ID=", (string)LdrLog["download_link"]);
            // There must be exactly one mail, and its body must carry the logged link as an href.
            Assert.Contains("href=\"" + LdrLog["download_link"] + "\"", Assert.Single(TestSchedule.Mails()));
            // Fails on zero files or on several, which is why Run empties the folders first.
            return Assert.Single(Directory.GetFiles(LsDir));
        }

        // A stored template (menudb.report_template) for report LsReportId; its cached copy (Report\DefaultExcelReports) is removed.
        static void StoreTemplate(string LsReportId, string LsFile, byte[] LbData)
        {
            string LsCache = FsApp + "PROLIFIC/AACC/AGL/Report/DefaultExcelReports/";
            // Created first because File.Delete throws when the folder is missing, though not when
            // only the file is.
            Directory.CreateDirectory(LsCache);
            File.Delete(LsCache + LsFile);
            // The delete and insert leave exactly one template row for the report id; @p0 appears
            // in both statements.
            TestDb.Exec("delete from menudb.report_template where ReportID = @p0; insert into menudb.report_template (ReportID, RptFileName, Attachment) values (@p0, @p1, @p2)", LsReportId, LsFile, LbData);
        }

        // Column LiCol of rows 1..LiRows of the sheet, joined by " ".
        static string Cells(string LsFile, string LsSheet, int LiRows, int LiCol = 1)
        {
            // Rows are 1-based, and an empty cell gives an empty string, so blank rows show up as
            // extra spaces. For example, five rows of header, A1, B2 and two blanks give "code A1
            // B2  ".
            using (XLWorkbook LoBook = new XLWorkbook(LsFile))
                return string.Join(" ", Enumerable.Range(1, LiRows).Select(LiRow => LoBook.Worksheet(LsSheet).Cell(LiRow, LiCol).GetString()));
        }

        // For each SpreadsheetML node LsXPath selects (prefix ss), its Data texts joined by " ".
        static string[] XmlTexts(string LsFile, string LsXPath)
        {
            XmlDocument LoDoc = new XmlDocument();
            LoDoc.Load(LsFile);
            XmlNamespaceManager LoNs = new XmlNamespaceManager(LoDoc.NameTable);
            LoNs.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");
            // A selected node with no Data below it yields an empty string, which appears as an
            // empty entry between two | in the row checks.
            return LoDoc.SelectNodes(LsXPath, LoNs).Cast<XmlNode>()
                .Select(LoNode => string.Join(" ", LoNode.SelectNodes("descendant-or-self::ss:Data", LoNs).Cast<XmlNode>().Select(LoData => LoData.InnerText))).ToArray();
        }

        // The stored template (Templates/detail_s1.xml) kept its own style and took the generated detail_s1 rows.
        static void AssertMergedIntoTemplate(string LsFile)
        {
            // The style ID tpl comes only from the stored template, so finding it once shows the
            // output was built on that template.
            Assert.Single(XmlTexts(LsFile, "//ss:Styles/ss:Style[@ss:ID='tpl']"));
            // Skip(1) drops the header row of detail_s1.
            Assert.Equal(new[] { "A1 10.5", "B2 3.0" }, XmlTexts(LsFile, "//ss:Worksheet[@ss:Name='detail_s1']//ss:Row").Skip(1));
        }

        [Fact]
        public void RsExcelXlsxThroughClosedXmlIsZippedIntoFtpExport()
        {
            // FileType ZIP adds a second copy under FTPExport/P1, named after the xlsx with .ZIP
            // appended.
            string LsFile = Delivered(Run("RS", "XLS1", null, "", "ReportType", "EXCEL", "IsExcelXML", "Y", "FileType", "ZIP"), FsOutDir);
            // Columns A and B over three rows: the header, then the two data rows. ClosedXML shows
            // the amount 3 with no decimals.
            Assert.Equal("code A1 B2|amount 10.5 3", Cells(LsFile, "detail_s1", 3) + "|" + Cells(LsFile, "detail_s1", 3, 2));
            Assert.Equal(Path.GetFileName(LsFile) + ".ZIP", Path.GetFileName(Assert.Single(Directory.GetFiles(FsMisc + "FTPExport/P1"))));
        }

        // With no stored template and the XML flag off the plain workbook is still written; with no recipient no mail is
        // tried, and none fails.
        [Theory]
        [InlineData("RS", "to@pelnelin.local")]
        [InlineData("MR", "to@pelnelin.local")]
        [InlineData("RS", "")]
        [InlineData("MR", "")]
        public void ExcelXlsxWithoutAStoredTemplateIsWrittenAndMailedIfARecipientIsSet(string LsType, string LsEmailTo)
        {
            // Neither IsExcelXML nor a template is set for PLX1, so the plain workbook path is
            // taken.
            DataRow LdrLog = Run(LsType, "PLX1", null, "", "ReportType", "EXCEL", "email_to", LsEmailTo);
            // Delivered asserts one mail, so with no recipient the file is found straight from the
            // folder instead.
            string LsFile = LsEmailTo == "" ? Assert.Single(Directory.GetFiles(FsOutDir)) : Delivered(LdrLog, FsOutDir);
            Assert.Equal("S", LdrLog["process_status"]);
            Assert.Equal(LsEmailTo == "" ? 0 : 1, TestSchedule.Mails().Length);
            Assert.Equal("code A1 B2", Cells(LsFile, "detail_s1", 3));
        }

        // The XML helper's workbook under a culture with a decimal comma: the header row leaves out xls_line_type wherever
        // it stands, numbers and dates take the SpreadsheetML forms, and an empty detail_s2 writes no sheet.
        [Theory]
        [InlineData("select 'A1' as code, '' as xls_line_type, 10.5 as amount, cast('2026-12-01 14:05' as datetime) as day", "code amount day|A1 10.5 2026-12-01T14:05:00.000")]
        [InlineData(FsScripts + "; select 'h1' as h; select 'h2' as h; select 'h3' as h; select 'h4' as h; select 0 as alternate_color; select 'C3' as code from dual where 1 = 0", "h1|h2||h3||h4|A1 10.5|B2 3.0")]
        public void RsExcelXmlThroughTheXmlHelper(string LsScripts, string LsRows)
        {
            // The culture is changed only around the run and restored in finally. de-DE would
            // write 10,5, so the expected 10.5 shows the helper writes numbers without regard to
            // culture.
            CultureInfo LoCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            string LsFile;
            // For this RS run, DefaultExcelExtension comes from generate_details, so no separate
            // domain is needed.
            try { LsFile = Delivered(Run("RS", "XMH1", null, "", "ReportType", "EXCEL", "DefaultExcelExtension", ".xml", "Scripts", LsScripts), FsOutDir); }
            finally { Thread.CurrentThread.CurrentCulture = LoCulture; }
            Assert.Equal(LsRows, string.Join("|", XmlTexts(LsFile, "//ss:Row")));
        }

        [Fact]
        public void RsExcelXmlThroughTheXmlHelperMergedIntoTheStoredTemplate()
        {
            // The template file ships beside the test binaries and is stored as XML1's template.
            StoreTemplate("XML1", "XML1.xml", File.ReadAllBytes(FsApp + "Templates/detail_s1.xml"));
            AssertMergedIntoTemplate(Delivered(Run("RS", "XML1", null, "", "ReportType", "EXCEL", "DefaultExcelExtension", ".xml"), FsOutDir));
        }

        [Fact]
        public void RsExcelXlsxFillsTheStoredTemplate()
        {
            // Builds a one-sheet template in memory whose row-5 cell in column A is bold.
            using (XLWorkbook LoTemplate = new XLWorkbook())
            using (MemoryStream LoStream = new MemoryStream())
            {
                LoTemplate.AddWorksheet("detail_s1").Cell(5, 1).SetValue("old").Style.Font.Bold = true;
                LoTemplate.SaveAs(LoStream);
                StoreTemplate("TPL1", "TPL1.xlsx", LoStream.ToArray());
            }
            string LsFile = Delivered(Run("RS", "TPL1", null, "", "ReportType", "EXCEL"), FsOutDir);
            // Row 4 is blank, and row 5 no longer holds the template's text.
            Assert.Equal("code A1 B2  ", Cells(LsFile, "detail_s1", 5));
            // The cell that was emptied still keeps the template's bold font, so the workbook was
            // filled rather than replaced.
            using (XLWorkbook LoBook = new XLWorkbook(LsFile))
                Assert.True(LoBook.Worksheet("detail_s1").Cell(5, 1).Style.Font.Bold);
        }

        [Fact]
        public void RsExcelCustomisedTemplateWritesTheDefaultTemplateWithTheExportFields()
        {
            // Template CUS1 has one sheet named Sales, extension .xml and prefix CUS1_. Its two
            // fields differ from CUS2's only by the Y on amount, and only this output has a Grand
            // Total row.
            TestDb.Exec("delete from sprocdb.export_template where template_code = 'CUS1'; delete from sprocdb.export_template_field where template_code = 'CUS1'; delete from sprocdb.export_template_sheet where template_code = 'CUS1';"
                + "insert into sprocdb.export_template values ('CUS1', '', 'N', '', '', '.xml', 'CUS1_', '', '');"
                + "insert into sprocdb.export_template_field values ('CUS1', 1, 1, 'code', 'text', '', 'Code', 'N', '', 'N'), ('CUS1', 1, 2, 'amount', 'number', '0.00', 'Amount', 'Y', '', 'N');"
                + "insert into sprocdb.export_template_sheet values ('CUS1', 1, 'Sales')");
            // TemplateTag Y routes the EXCEL run through the export template tables; the extra
            // result set supplies the four title rows.
            string LsFile = Delivered(Run("RS", "CUS1", null, "", "ReportType", "EXCEL", "TemplateTag", "Y", "FileType", "EXCEL",
                "Scripts", FsScripts + "; select 'Daily sales' as REPORT_NAME, 'Test Hotel' as HOTEL_NAME, 'Main St' as HOTEL_ADDRESS, 'Dec 2026' as DATE_RANGE"), FsOutDir);
            Assert.Equal("CUS1_.xml", Path.GetFileName(LsFile));
            // Titles first, then the captions from the field table, the data, and the total: 10.5
            // + 3 = 13.5.
            Assert.Equal(new[] { "Daily sales", "Test Hotel", "Main St", "Dec 2026", "Code Amount", "A1 10.5", "B2 3.0", "Grand Total 13.5" }, XmlTexts(LsFile, "//ss:Worksheet[@ss:Name='Sales']//ss:Row"));
            // The only cells with StyleID 2 and type Number are the two amounts and the total.
            Assert.Equal(new[] { "10.5", "3.0", "13.5" }, XmlTexts(LsFile, "//ss:Cell[@ss:StyleID='2'][ss:Data/@ss:Type='Number']"));
        }

        [Fact]
        public void RsExcelCustomisedTemplateWritesATextExportWithNoDataSeparator()
        {
            TestDb.Exec("delete from sprocdb.export_template where template_code = 'CUS2'; delete from sprocdb.export_template_field where template_code = 'CUS2';"
                + "insert into sprocdb.export_template values ('CUS2', '', 'N', '', '', '.txt', 'CUS2_', '', '');"
                + "insert into sprocdb.export_template_field values ('CUS2', 1, 1, 'code', 'text', '', 'Code', 'N', '', 'N'), ('CUS2', 1, 2, 'amount', 'number', '0.00', 'Amount', 'N', '', 'N')");
            // The .txt export is written under FTPExport/P1, not the dated Scheduler folder.
            string LsFile = Delivered(Run("RS", "CUS2", null, "", "ReportType", "EXCEL", "TemplateTag", "Y", "FileType", "EXCEL"), FsMisc + "FTPExport/P1");
            // Fields are joined with no separator, and each amount takes the 0.00 format: A1 then
            // 10.50, CRLF, B2 then 3.00, with no line break after the last row.
            Assert.Equal("A110.50\r\nB23.00", File.ReadAllText(LsFile));
        }

        [Fact]
        public void RsExcelDataThroughGemBoxWithTheLicenceAndFailingWithoutIt()
        {
            // The licence is static per AppDomain: the run without it goes to a fresh one, where no test set it.
            DataRow LdrLog = Run("RS", "GBX1", ".xlsx", "", "ReportType", "EXCELDATA");
            // Unlicensed, the run fails with a message naming the licence and sends no mail.
            Assert.Equal("F", LdrLog["process_status"]);
            Assert.Contains("no licence", (string)LdrLog["process_message"]);
            Assert.Empty(TestSchedule.Mails());

            // Set in the test domain only after the unlicensed run, for the licensed run that
            // follows.
            GemBox.Spreadsheet.SpreadsheetInfo.SetLicense("test-key");
            string LsFile = Delivered(Run("RS", "GBX1", null, "", "ReportType", "EXCELDATA"), FsOutDir);
            Assert.Equal("code A1 B2", Cells(LsFile, "detail_s1", 3));
            using (XLWorkbook LoBook = new XLWorkbook(LsFile))
                Assert.True(LoBook.Worksheet("detail_s1").Cell(1, 1).Style.Font.Bold);
        }

        [Fact]
        public void MrExcelDataThroughGemBoxWritesOneSheetPerDetailTable()
        {
            // Each GemBox test sets the licence itself, because xUnit does not fix the order in
            // which tests run.
            GemBox.Spreadsheet.SpreadsheetInfo.SetLicense("test-key");
            // FsTwoSheets gives seven result sets; the seventh takes the name detail_s2 and gets
            // its own sheet.
            string LsFile = Delivered(Run("MR", "MRG1", null, "", "ReportType", "EXCELDATA", "Scripts", FsTwoSheets), FsOutDir);
            Assert.Equal("code A1 B2|code C3", Cells(LsFile, "detail_s1", 3) + "|" + Cells(LsFile, "detail_s2", 2));
        }

        [Fact]
        public void MrExcelXlsxThroughClosedXml()
        {
            Assert.Equal("code A1 B2", Cells(Delivered(Run("MR", "MRX1", null, "", "ReportType", "EXCEL", "IsExcelXML", "Y"), FsOutDir), "detail_s1", 3));
        }

        // An exception in MyReport (here no mail format in the suite's folder) fails the run with its message.
        [Fact]
        public void MrErrorFailsTheRun()
        {
            // ApplicationPath points at a folder that does not hold the suite's files.
            DataRow LdrLog = Run("MR", "MRE1", null, "", "ReportType", "EXCEL", "IsExcelXML", "Y", "ApplicationPath", FsApp + "NoSuite/");
            Assert.Equal("F", LdrLog["process_status"]);
            Assert.StartsWith("Error in MyReport: ", (string)LdrLog["process_message"]);
        }

        [Fact]
        public void MrExcelXmlThroughTheXmlHelperMergedIntoTheStoredTemplate()
        {
            // MyReport takes the extension from the config: the run goes to an AppDomain whose config says .xml.
            StoreTemplate("MRT1", "MRT1.xml", File.ReadAllBytes(FsApp + "Templates/detail_s1.xml"));
            // The extension is passed as the domain's config value, not as a generate_details
            // pair.
            AssertMergedIntoTemplate(Delivered(Run("MR", "MRT1", ".xml", "", "ReportType", "EXCEL"), FsOutDir));
        }

        [Theory]
        [InlineData("[ReportID]_[PropertyID]", "FMT1_P1")]
        [InlineData("R_[TimeStamp_yyyyMMdd]", "R_{0:yyyyMMdd}")]
        [InlineData("[TimeStamp_ddMMyyyy]-[TimeStamp_MMyyyy]", "{0:ddMMyyyy}-{0:MMyyyy}")]
        [InlineData("[TimeStamp]", "{0:yyyyMMddHH}")]
        public void FileNameFormatPlaceholdersNameTheWorkbook(string LsFormat, string LsExpected)
        {
            string LsName = Path.GetFileName(Delivered(Run("RS", "FMT1", null, LsFormat, "ReportType", "EXCEL", "IsExcelXML", "Y"), FsOutDir));
            // Each expected pattern is expanded with the current time. One or more digits and
            // .xlsx must follow; for example, [TimeStamp] expects the date followed by the
            // two-digit hour.
            Assert.Matches("^" + string.Format(LsExpected, DateTime.Now) + "[0-9]+\\.xlsx$", LsName);
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(true, 7)]
        [InlineData(false, 7)]
        [InlineData(false, 12)]
        public void ReNameExcelTableNamesTablesByPosition(bool LbCommon, int LiTables)
        {
            // Names in position order, six per sheet: detail, four headers, then style.
            string[] LsNames = { "detail_s1", "header_1_s1", "header_2_s1", "header_3_s1", "header_4_s1", "style_s1",
                "detail_s2", "header_1_s2", "header_2_s2", "header_3_s2", "header_4_s2", "style_s2" };
            DataSet LdsData = new DataSet();
            // Tables T0, T1 and so on, each with one column; only their order matters.
            for (int LiIndex = 0; LiIndex < LiTables; LiIndex++)
                LdsData.Tables.Add("T" + LiIndex).Columns.Add("c");
            // Both versions take the DataSet by ref and must report success.
            Assert.True(LbCommon ? new Common().ReNameExcelTable(ref LdsData) : new PelneLin(new[] { "R" }).ReNameExcelTable(ref LdsData));
            // Covers one table, seven tables and twelve tables; names are given by position
            // whatever the count.
            Assert.Equal(LsNames.Take(LiTables), LdsData.Tables.Cast<DataTable>().Select(LdtTable => LdtTable.TableName));
            // Only Common's version adds xls_line_type (for the XML helper), and only to the detail tables.
            Assert.All(LdsData.Tables.Cast<DataTable>(), LdtTable => Assert.Equal(LbCommon && LdtTable.TableName.StartsWith("detail"), LdtTable.Columns.Contains("xls_line_type")));
        }

        [Theory]
        [InlineData("", "REPOPRT_ID", "R1|R2", "First|Second")]
        [InlineData("RID", "RID", "R1|R2", "First|Second")]
        [InlineData("", "RID", "", "Sheet")]
        [InlineData("", "REPOPRT_ID", "", "Sheet", "<reports></reports>")]
        public void SplitReportTableSplitsTheRowsByReportId(string LsSplitColumn, string LsDataColumn, string LsTables, string LsSheets, string LsXml = null)
        {
            // Source rows R1, R2 and R1 with amounts 1, 2 and 3.
            DataTable LdtData = new DataSet().Tables.Add("detail");
            LdtData.Columns.Add(LsDataColumn);
            LdtData.Columns.Add("amount", typeof(int));
            foreach (object[] LoRow in new[] { new object[] { "R1", 1 }, new object[] { "R2", 2 }, new object[] { "R1", 3 } })
                LdtData.Rows.Add(LoRow);
            // One sheet row for template CUS1; a split replaces it with one row per report name.
            DataTable LdtSheet = new DataTable();
            foreach (string LsColumn in new[] { "sheet_name", "property_id", "template_code", "sheet_no" })
                LdtSheet.Columns.Add(LsColumn);
            LdtSheet.Rows.Add("Sheet", "P1", "CUS1", "1");
            // Splitting on <report_id> leaves a leading piece first, then one piece per report
            // holding its id and name. The empty <reports></reports> gives only the leading piece.
            string[] LsXmlData = (LsXml ?? "<reports><report_id><![CDATA[R1]]></report_id><report_name><![CDATA[First]]></report_name>"
                + "<report_id><![CDATA[R2]]></report_id><report_name><![CDATA[Second]]></report_name>").Split(new[] { "<report_id>" }, StringSplitOptions.None);
            // The split column, XML pieces, source table, output DataSet and sheet table. An empty
            // split column with data in REPOPRT_ID splits the rows, while the same data in RID
            // does not.
            object[] LoArgs = { LsSplitColumn, LsXmlData, LdtData, new DataSet(), LdtSheet };
            bool LbSplit = (bool)typeof(PelneLin).GetMethod("SplitReportTable", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new PelneLin(new[] { "R" }), LoArgs);
            // The output is read back from the argument array after the call.
            DataSet LdsOutput = (DataSet)LoArgs[3];

            // With no split, the output holds only the table named detail, and the sheet row keeps
            // its name.
            Assert.Equal(LsTables != "", LbSplit);
            Assert.Equal(LbSplit ? LsTables : "detail", string.Join("|", LdsOutput.Tables.Cast<DataTable>().Select(LdtTable => LdtTable.TableName)));
            Assert.Equal(LsSheets, string.Join("|", LdtSheet.Rows.Cast<DataRow>().Select(LdrRow => LdrRow["sheet_name"])));
            if (LbSplit)
                Assert.Equal(new[] { 1, 3 }, LdsOutput.Tables["R1"].Rows.Cast<DataRow>().Select(LdrRow => (int)LdrRow["amount"]));
        }
    
        // The zip step's CompressFile, and DecompressFile back, on a path with forward slashes, a bare name, a name with no extension.
        [Theory]
        [InlineData("Zip/In/report.txt", "report")]
        [InlineData("report.txt", "report")]
        [InlineData("Zip/In/report", "report")]
        public void CompressFileAndDecompressFileKeepTheFileName(string LsSource, string LsName)
        {
            Directory.CreateDirectory(FsApp + "Zip/In");
            Directory.CreateDirectory(FsApp + "Zip/Out");
            // Relative sources such as report.txt resolve against the current directory, set here
            // to the bin folder.
            Directory.SetCurrentDirectory(FsApp);
            File.WriteAllText(LsSource, "data");
            string LsZip = FsApp + "Zip/Out/";
            FileCompressDecompress LoFile = new FileCompressDecompress();
            // LsZip goes in as the output folder and comes back by ref as the full archive path,
            // for example Zip/In/report.txt giving Zip/Out/report.GZip.
            Assert.True(LoFile.CompressFile(LsSource, ref LsZip, ""));
            Assert.Equal(FsApp + "Zip/Out/" + LsName + ".GZip", LsZip);
            // The extension out keeps the decompressed copy from landing on report.txt.
            Assert.True(LoFile.DecompressFile(LsZip, FsApp + "Zip/In/", "out"));
            Assert.Equal("data", File.ReadAllText(FsApp + "Zip/In/" + LsName + ".out"));
        }
    }
}
