/*
 * Builds a scheduled report's output file from a DataSet, then mails a notice that carries a
 * download link to it. For EXCEL and EXCELDATA report types, rows come from the detail_s1,
 * detail_s2, … tables. They are written through a customised template, GemBox (EXCELDATA),
 * ClosedXML (.xlsx) or the static SpreadsheetML helper, then may be poured into a stored style
 * template and zipped. For TOSAP, two balance CSV files are written instead. The mail step then
 * picks an XML mail format by property, chain or default, fills subject and body placeholders,
 * builds an encrypted link, sends through the mail sender and records the attempt with
 * MailDetails. The shared objservice fetches the style template and schedule details and writes
 * the bulk-mail log, and results reach the caller through LsErrorCode, LsDownLink, Lslogfilepath
 * and the boolean return.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;
using System.Configuration;
using System.Data;
using System.Xml;
using System.IO;
using GemBox.Spreadsheet;
using ClosedXML.Excel;

namespace PelneLin
{
    public partial class PelneLin : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// procedure to create excel binary document and attach to email
        /// </summary>
        private bool GenerateExcel(DataSet LdsOutput, DataSet LsReportFormat, string LsReportId, string LsReportId_Org, string LsReportDesc, string LsPropertyID, string LsUser_ID,
            string LsChainID, string LsModuleId, string LsProductId, string LsReportType, string LsReportName, string LsEmailID, string LsEmailID_CC, string LsLang,
            string LsCultureName, string LsReportCultureName, int LiReportCulturePrint, int LiDecimalDigit, int LiFxDecimalDigit, string LsUserName, string LsUserEmail,
            string LsPropertyName, string LsPropertyEmailId, string Lsform_id, string Lsvo_function, string LsDateFormat, string LsDateBusiness, string LsEmailFormatReq,
            string LsDataFilter, string LsFileName, string LsExportTypeReq, string LsEmailSubjectReq, string LsExportZIPReq, string LsCredit_flag, string LsEmailCat,
            string LsTransType, string LsTransNo, string LsTransDate, string LsEmailExtInt, string LsReportLocation, string LsReportPropertyName, string LsApplicationPath,
            string LsTemplateTag, string LsDownloadType, string LsQueueID, string LsIsReportTemplate, string LsFileType, string LsIsExcelXML, string LsDefaultExcelExtension,
            string LsSplitDataColumn, string[] LsReportXMLData, DateTime Ldtcreation_on, ref string LsErrorCode, ref string LsDownLink, ref string Lslogfilepath,
            string Lsexport_to, string Lsexport_path, int Lisequence_no, string Lsfile_name_format)
        {
            // Status written to the scheduler log for bulk mail. It starts as failed and becomes
            // "S" only after a successful bulk send.
            string Lsstatus_flag = "F";
            string Lslog_text = "";
            bool blnExcelXML = false;
            // Both counters start at zero. LiRecords carries the row count that gates Excel
            // generation, while LiCnt is reused at the end as a sent (1) or not sent (0) marker.
            int LiCnt = 0;
            int LiRecords = 0;
            // Reused for three folders in turn: the dated scheduler folder, the same folder with a
            // trailing backslash during the style pass, and the FTPExport folder for zip and CSV
            // output.
            string LsFilePath = "";
            // Full path of the generated Excel file. It is set either through
            // GenerateCustomisedTemplate's ref parameter or from the path built below.
            string LsAttachFile = "";
            string LsReName = "";
            // Starts as the full output path, is later cut down to the bare file name, and may
            // then get ".ZIP" appended or become a list of CSV names.
            string LsAttachFileTempLate = "";
            string LsTemplateExtension = "";
            // Stays empty until an Excel file exists. It then becomes the attachment path handed
            // to MailDetails and the source of the file name in the download URL, so for TOSAP
            // both are empty.
            string LsLogFilePath = "";
            // These header values start empty and are what the function-specific subject and body
            // placeholders are filled from. LsHVo_Function also selects the mail format and
            // branches in the mail step.
            string LsHMailSubject = "";
            string LsHNumber = "";
            string LsHAmount = "";
            string LsHDays = "";
            string LsHSubject = "";
            // Copy of the property name used for the [Hotel Name] placeholder of the RF mail body.
            string LsPropertyNameMRf = LsPropertyName;
            string LsHotelAddressfull = "";
            string LsHotelCity = "";
            string LsHotelContact = "";
            string LsHPORefNo = "";
            string LsHPONo = "";
            string LsHPODate = "";
            string LsHComments = "";
            string LsHRFQNo = "";
            string LsHVo_Function = "";
            string LsHSupplierName = "";
            string LsHCreatedOn = "";
            string LsHdelivery_date = "";
            string LsHdelivery_time = "";
            // An empty report name falls back to the original report ID, which then appears in the
            // subject fallback and the bulk-mail log text.
            if (LsReportName == "")
                LsReportName = LsReportId_Org;
            // Shared helper for renaming tables, report paths, string, number and date formatting,
            // and log parameters throughout this method.
            Common FoFunction = new Common();
            // The customised-template route needs the tag "Y" and at least one row in the first
            // table. Otherwise the counters are prepared for the built-in writers below.
            if (LsTemplateTag == "Y" && LdsOutput.Tables[0].Rows.Count > 0)
            {
                // LiRecords is set before the file-type check, so a template-tagged Excel report
                // still passes the row gate below even when no customised file was produced.
                LiRecords = LdsOutput.Tables[0].Rows.Count;
                if (LsFileType == "EXCEL" || LsFileType == "ZIP" || LsFileType == "XLTZIP" || LsFileType == "EXCELZIP")
                {
                    //Generate Customised Templates
                    LsAttachFileTempLate = GenerateCustomisedTemplate(LdsOutput, LsReportId, LsPropertyID, LsUser_ID, System.Convert.ToDateTime("01/01/1900"),
                        LsDownloadType, LsApplicationPath, ref LsReName, ref LsAttachFile, ref LsTemplateExtension, LsSplitDataColumn,LsReportXMLData,
                        LsModuleId,LsChainID,LsLang);
                    // The returned path, the display name, the attached file path and the template
                    // extension all come back through the call. The extension is lowercased so the
                    // check below matches ".XLSX" as well as ".xlsx". A non-empty returned path
                    // makes the built-in writers step aside.
                    LsTemplateExtension = LsTemplateExtension.ToLower();
                }
                // A template with an .xml or .xlsx extension forces the XML flag on. That flag
                // later skips the style-template pass.
                if (LsTemplateExtension.ToLower() == ".xml" || LsTemplateExtension.ToLower() == ".xlsx")
                {
                    LsIsExcelXML = "Y";
                }
            }
            else
            {
                // Net effect of these two blocks: for EXCEL and EXCELDATA, LiRecords becomes the
                // row count and LiCnt stays 0. For any other type, LiCnt becomes the row count.
                // Example: 40 rows of EXCEL data give LiRecords 40 and LiCnt 0.
                if (LdsOutput.Tables[0].Rows.Count < LiCnt || ((LdsOutput.Tables[0].Rows.Count > 0 && LsExportZIPReq == "Y") || LiCnt == 0))
                {
                    if (LsReportType != "EXCEL" && LsReportType != "EXCELDATA")
                    {
                        LiCnt = LdsOutput.Tables[0].Rows.Count;
                    }
                }
                if (LdsOutput.Tables[0].Rows.Count > 0)
                {
                    if (LsReportType == "EXCEL" || LsReportType == "EXCELDATA")
                    {
                        LiRecords = LdsOutput.Tables[0].Rows.Count;
                    }
                    else
                        LiCnt = LdsOutput.Tables[0].Rows.Count;
                    
                }
            }
            // Excel output is built only for these two report types. TOSAP takes the CSV branch,
            // and every type then continues to the mail step.
            if (LsReportType == "EXCEL" || LsReportType == "EXCELDATA")
            {
                // With LiCnt left at 0 by the setup above, this passes whenever there is at least
                // one row. Example: LiRecords 40 with LiCnt 0 passes, while LiRecords 0 goes to
                // the else branch.
                if (LiRecords > 0 && (LiRecords < LiCnt || LiCnt == 0))
                {
                    // Report-template mode "1" skips the style-template pass, the same as the
                    // XML flag.
                    if ((LsIsReportTemplate == "1"))
                    {
                        blnExcelXML = true;
                    }
                    // An empty path means no customised file was produced, so the file is named
                    // and written here. A customised file skips straight to the counter update and
                    // the zip step.
                    if (LsAttachFileTempLate == "")
                    {
                        // Output goes to WPMiscPath\Scheduler\<property>\<yyyyMMdd>. The
                        // WPMiscPath key must be present in AppSettings, since calling ToString on
                        // a missing key throws.
                        LsFilePath = System.Configuration.ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\Scheduler\\" + LsPropertyID + "\\" + System.DateTime.Now.ToString("yyyyMMdd");
                        // A caller-supplied file name is used as given. Only an empty one is
                        // generated here, and in that case LsReName is also set.
                        if (LsFileName == "")
                        {
                            string LsReportIdTemp = LsReportId;
                            // When the original ID equals the current one, both are joined. For
                            // example, report "R10" with original "R10" gives "R10-R10".
                            if (LsReportId_Org != "" && LsReportId_Org == LsReportId)
                            {
                                LsReportIdTemp = LsReportId + "-" + LsReportId_Org;
                            }
                            Random rand = new Random();
                            // Example: property P1, module AR and report R10 with a different
                            // original ID give "P1-AR-R10-<yyyyMMddHHmmss>-<n>.xlsx" when the
                            // default extension is .xlsx. Here n runs from 1 to 99999998, because
                            // Random.Next excludes its upper bound, which makes a name clash
                            // within the same second unlikely.
                            LsFileName = LsPropertyID + "-" + LsModuleId + "-" + LsReportIdTemp + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + rand.Next(1, 99999999).ToString() + LsDefaultExcelExtension;
                            if (Lsfile_name_format == "")
                            {
                                // LsReName is the display name of the file. Without a format it is
                                // just the report ID, and the extension is added below.
                                LsReName = LsReportId;
                            }
                            else
                            {
                                // Placeholders are replaced literally. [TimeStamp] cannot match
                                // inside [TimeStamp_yyyyMMdd] because of its closing bracket, so
                                // the replacement order is harmless. Example:
                                // "[PropertyID]_[ReportID]" with property P1 and original ID R10
                                // becomes "P1_R10".
                                Lsfile_name_format = Lsfile_name_format.Replace("[ReportID]", LsReportId_Org);
                                Lsfile_name_format = Lsfile_name_format.Replace("[PropertyID]", LsPropertyID);
                                Lsfile_name_format = Lsfile_name_format.Replace("[TimeStamp]", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                Lsfile_name_format = Lsfile_name_format.Replace("[TimeStamp_yyyyMMdd]", DateTime.Now.ToString("yyyyMMdd"));
                                Lsfile_name_format = Lsfile_name_format.Replace("[TimeStamp_ddMMyyyy]", DateTime.Now.ToString("ddMMyyyy"));
                                Lsfile_name_format = Lsfile_name_format.Replace("[TimeStamp_MMyyyy]", DateTime.Now.ToString("MMyyyy"));
                                LsReName = Lsfile_name_format;
                                // The stored name is the formatted name, a random number and the
                                // extension with no separator, e.g. "P1_R10<n>.xlsx". LsReName
                                // keeps the readable "P1_R10".
                                LsFileName = Lsfile_name_format + rand.Next(1, 99999999).ToString() + LsDefaultExcelExtension;                                
                            }
                        }
                        // The extension is added only when the name contains no dot anywhere. A
                        // name with any dot in it is left unchanged.
                        if (LsReName.IndexOf(".") == -1)
                            LsReName = LsReName + LsDefaultExcelExtension;
                        // The dated folder is created on the first run of the day for each
                        // property.
                        if (!Directory.Exists(LsFilePath))
                        {
                            Directory.CreateDirectory(LsFilePath);
                        }
                        LsAttachFileTempLate = LsFilePath + "\\" + LsFileName;
                        // Export targets "P" and "B" return a relative path through Lslogfilepath
                        // and prepare the export copy. Any other target returns an empty
                        // Lslogfilepath.
                        if (Lsexport_to == "P" || Lsexport_to == "B")
                        {
                            // The path is relative to WPMiscPath and built from the same folder
                            // parts and file name as the file written below.
                            Lslogfilepath = "Scheduler\\" + LsPropertyID + "\\" + System.DateTime.Now.ToString("yyyyMMdd") + "\\" + Path.GetFileName(LsLogFilePath) + LsFileName;
                            if (Lsexport_path != "")
                            {
                                if (!Directory.Exists(Lsexport_path))
                                {
                                    Directory.CreateDirectory(Lsexport_path);
                                }
                                // From here Lsexport_path is a full file path, which the ClosedXML
                                // branch saves its second copy to. An existing file there is
                                // deleted first so the save starts clean.
                                Lsexport_path = Lsexport_path + "\\" + LsFileName;
                                if (File.Exists(Lsexport_path))
                                {
                                    File.Delete(Lsexport_path);
                                }
                            }
                        }
                        else
                            Lslogfilepath = "";

                        // A leftover file at the output path is removed before any writer runs.
                        if (File.Exists(LsAttachFileTempLate))
                        {
                            File.Delete(LsAttachFileTempLate);
                        }
                        // For this report only the first table is kept. It is copied because a
                        // DataTable can belong to only one DataSet, and any further tables are
                        // left out of the workbook.
                        if (LsReportId == "AR03R_00")
                        {
                            DataTable dtMyDataTable = LdsOutput.Tables[0].Copy();
                            LdsOutput = new DataSet();
                            LdsOutput.Tables.Add(dtMyDataTable);
                        }
                        // EXCELDATA uses this class's own renaming and other Excel types use the
                        // Common one. Every writer below picks tables only by the names detail_s1,
                        // detail_s2 and so on.
                        if (LsReportType == "EXCELDATA")
                        {
                            ReNameExcelTable(ref LdsOutput);
                        }
                        else
                            FoFunction.ReNameExcelTable(ref LdsOutput);
                        // Both variables hold the same full path until the file name replaces
                        // LsAttachFileTempLate after writing.
                        LsAttachFile = LsAttachFileTempLate;
                        if (LsReportType == "EXCELDATA")
                        {
                            // GemBox branch: one styled sheet per detail table, saved as xlsx.
                            ExcelFile LoGemBoxExcelFile = null;
                            ExcelWorksheet LoGemBoxExcelWorksheet = null;
                            LoGemBoxExcelFile = new ExcelFile();
                            int LiTempCnt = 1;
                            string LsTempTableName = "";
                            // Walks detail_s1, detail_s2, … until a name is missing. From the
                            // second table on, a table whose first row starts with a blank cell
                            // also ends the walk. Example: detail_s1 and detail_s2 with data and a
                            // blank first cell in detail_s3 give two sheets. An empty table does
                            // not stop the walk and yields a header-only sheet.
                            while (true)
                            {
                                LsTempTableName = "detail_s" + LiTempCnt.ToString();
                                if (LdsOutput.Tables.Contains(LsTempTableName))
                                {
                                    DataTable LdtTempData = LdsOutput.Tables[LsTempTableName];
                                    if (LdtTempData.Rows.Count > 0 && LiTempCnt > 1 && LdtTempData.Rows[0][0].ToString().Trim() == "")
                                    {
                                        break;
                                    }
                                    LoGemBoxExcelWorksheet = LoGemBoxExcelFile.Worksheets.Add(LsTempTableName);

                                    // Passing true writes the column names into row 0, so the
                                    // header style below targets row 0 and data starts on row 1.
                                    LoGemBoxExcelWorksheet.InsertDataTable(LdtTempData, "A1", true);

                                    // A fresh style object is built for each sheet: silver fill,
                                    // bold black Arial, left and centred alignment, thin black
                                    // borders on all four sides.
                                    var HeaderStyle = new GemBox.Spreadsheet.CellStyle();
                                    HeaderStyle.FillPattern.SetSolid(System.Drawing.Color.Silver);
                                    HeaderStyle.HorizontalAlignment = HorizontalAlignmentStyle.Left;
                                    HeaderStyle.VerticalAlignment = VerticalAlignmentStyle.Center;
                                    HeaderStyle.Font.Color = System.Drawing.Color.Black;
                                    HeaderStyle.Font.Weight = ExcelFont.BoldWeight;
                                    HeaderStyle.Font.Name = "Arial";
                                    HeaderStyle.Borders.SetBorders(MultipleBorders.Right | MultipleBorders.Top | MultipleBorders.Left | MultipleBorders.Bottom, System.Drawing.Color.Black, LineStyle.Thin);
                                    // The header loop uses the column count of the sheet's own
                                    // table.
                                    for (int LiColumn = 0; LiColumn < LdtTempData.Columns.Count; LiColumn++)
                                    {
                                        LoGemBoxExcelWorksheet.Cells[0, LiColumn].Style = HeaderStyle;
                                        // The first AutoFit finds the column by its letter, taken
                                        // from a cell name such as "C1" by dropping the "1". The
                                        // second finds the same column by index.
                                        LoGemBoxExcelWorksheet.Columns[CellRange.RowColumnToPosition(0, LiColumn).ToString().Replace('1', ' ').Trim()].AutoFit();
                                        LoGemBoxExcelWorksheet.Columns[LiColumn].AutoFit();
                                        // GemBox sizes fonts in twentieths of a point, so 180 is 9
                                        // points.
                                        LoGemBoxExcelWorksheet.Columns[LiColumn].Style.Font.Size = 180;
                                        // GemBox widths are in 1/256 of a character width, so
                                        // 12000 caps a column at about 47 characters after
                                        // AutoFit.
                                        if (LoGemBoxExcelWorksheet.Columns[LiColumn].Width > 12000)
                                        {
                                            LoGemBoxExcelWorksheet.Columns[LiColumn].Width = 12000;
                                        }
                                    }

                                    // Row height is in twentieths of a point, so 30 × 17 = 510
                                    // gives a 25.5-point header row.
                                    LoGemBoxExcelWorksheet.Rows[0].Height = 30 * 17;
                                }
                                else
                                    break;
                                LiTempCnt++;
                            }
                            LsTempTableName = null;
                            if (File.Exists(LsAttachFile))
                            {
                                File.Delete(LsAttachFile);
                            }
                            // The workbook is written once, after every sheet is added. EXCELDATA
                            // output skips both the style pass and the export-path copy.
                            LoGemBoxExcelFile.SaveXlsx(LsAttachFile);
                            if (LoGemBoxExcelWorksheet != null)
                            {
                                LoGemBoxExcelWorksheet = null;
                            }
                            if (LoGemBoxExcelFile != null)
                            {
                                LoGemBoxExcelFile = null;
                            }
                        }
                        else if (LsDefaultExcelExtension == ".xlsx")
                        {
                            // ClosedXML adds one worksheet per DataTable and takes the sheet name
                            // from the table name. With the XML flag off, a stored style template
                            // found below is filled over this file.
                            {
                                // The inner braces only scope the workbook and loop variables to
                                // this branch.
                                XLWorkbook LoClosedXMLExcelFile = new XLWorkbook();
                                int LiTempCnt = 1;
                                string LsTempTableName = "";
                                while (true)
                                {
                                    LsTempTableName = "detail_s" + LiTempCnt.ToString();
                                    if (LdsOutput.Tables.Contains(LsTempTableName))
                                    {
                                        DataTable LdtTempData = LdsOutput.Tables[LsTempTableName];
                                        // Same stop rule as the GemBox loop: a missing name, or a
                                        // later table whose first row starts blank.
                                        if (LdtTempData.Rows.Count > 0 && LiTempCnt > 1 && LdtTempData.Rows[0][0].ToString().Trim() == "")
                                        {
                                            break;
                                        }
                                        // The header row comes from the column names, the data
                                        // rows follow, and the sheet takes the table's name.
                                        LoClosedXMLExcelFile.Worksheets.Add(LdtTempData);
                                    }
                                    else
                                        break;
                                    LiTempCnt++;
                                }
                                LsTempTableName = null;
                                if (File.Exists(LsAttachFile))
                                {
                                    File.Delete(LsAttachFile);
                                }
                                // Saved to the scheduler folder, and for export targets P and B
                                // with a non-empty path, saved again to the export file path
                                // prepared above.
                                LoClosedXMLExcelFile.SaveAs(LsAttachFile);
                                if (Lsexport_to == "P" || Lsexport_to == "B")
                                {
                                    if (Lsexport_path != "")
                                    {
                                        LoClosedXMLExcelFile.SaveAs(Lsexport_path);
                                    }
                                }
                                // Disposing releases the workbook once both saves are done.
                                LoClosedXMLExcelFile.Dispose();
                                LoClosedXMLExcelFile = null;
                            }
                        }
                        else
                        {
                            // These are static settings on the helper: 2 decimals for amounts and
                            // 3 for quantities. They are set just before the call so this call
                            // uses these values.
                            clsXMLExcelHelper.FiDecml = 2;
                            clsXMLExcelHelper.FiDecml_Qty = 3; //to handle qty decimal for flt files
                            // The style pass below loads this output with XmlDocument, so for this
                            // branch the file is read back as XML.
                            clsXMLExcelHelper.ToExcel(LdsOutput, LsAttachFileTempLate);                            
                        }
                        // From here this holds only the file name. The style pass rebuilds the
                        // full path as LsFilePath plus a backslash plus this name, and the zip
                        // step appends ".ZIP" to it.
                        LsAttachFileTempLate = LsFileName;
                        LsFileName = null;
                        // The style pass runs only for EXCEL output with the XML flag off and
                        // report-template mode not "1". A customised-template file never reaches
                        // this point, because it skipped the whole writing block.
                        if (LsReportType != "EXCELDATA" && (LsIsExcelXML != "Y" && blnExcelXML == false))
                            {
                                DataSet LdsStyle = null;
                                // Requests a stored style template for this report. If nothing
                                // comes back, the generated file stays exactly as written.
                                LdsStyle = objservice.GetMyReport(LsQueueID, LsUser_ID, LsReportId, LsModuleId, LsPropertyID, LsReportDesc, "", "", "", "", "", "TRUE", "XTL", "", "RPTXLT", "");
                                if (LdsStyle != null && LdsStyle.Tables.Count > 0 && LdsStyle.Tables[0].Rows.Count > 0)
                                {
                                    // Folder holding the module's report templates, from the
                                    // shared path helper.
                                    string LsAppPathTemplateReport = FoFunction.GetReportPath(LsApplicationPath, LsModuleId, 7);
                                    // The trailing backslash lets the saved file name be appended
                                    // directly in the checks below.
                                    LsFilePath = LsFilePath + "\\";

                                    // The template bytes in the Attachment column are written to
                                    // disk only when no file of that name exists yet. An existing
                                    // file of that name is used as it is.
                                    if (!File.Exists(LsAppPathTemplateReport + FoFunction.PFString(LdsStyle.Tables[0].Rows[0]["RptFileName"])))
                                    {
                                        byte[] file = (byte[])LdsStyle.Tables[0].Rows[0]["Attachment"];
                                        FileStream stream = new FileStream(LsAppPathTemplateReport + FoFunction.PFString(LdsStyle.Tables[0].Rows[0]["RptFileName"]), FileMode.Create, FileAccess.ReadWrite);
                                        stream.Write(file, 0, file.Length);
                                        // The stream is closed before the template is opened by
                                        // ClosedXML or XmlDocument below.
                                        stream.Close();
                                    }
                                    if (LsDefaultExcelExtension == ".xlsx")
                                    {
                                        // The plainly generated file is deleted here, and the
                                        // filled template is saved to the same path below.
                                        if (File.Exists(LsFilePath + LsAttachFileTempLate))
                                        {
                                            File.Delete(LsFilePath + LsAttachFileTempLate);
                                        }

                                        // The template is opened from disk, so its sheets and
                                        // formatting form the base of the final file.
                                        XLWorkbook workbook = new XLWorkbook(LsAppPathTemplateReport + FoFunction.PFString(LdsStyle.Tables[0].Rows[0]["RptFileName"]));

                                        int LiTempCnt = 1;
                                        string LsTempTableName = "";
                                        while (true)
                                        {
                                            LsTempTableName = "detail_s" + LiTempCnt.ToString();
                                            if (LdsOutput.Tables.Contains(LsTempTableName))
                                            {
                                                DataTable LdtTempData = LdsOutput.Tables[LsTempTableName];
                                                if (LdtTempData.Rows.Count > 0 && LiTempCnt > 1 && LdtTempData.Rows[0][0].ToString().Trim() == "")
                                                {
                                                    break;
                                                }
                                                // Only tables that have a same-named sheet in the
                                                // template are written. Other detail tables do not
                                                // appear in the final file.
                                                if (workbook.Worksheets.Contains(LsTempTableName))
                                                {
                                                    IXLWorksheet worksheet = workbook.Worksheet(LsTempTableName);
                                                    // The contents of every used cell are cleared while
                                                    // their formatting stays, so the template's look
                                                    // survives the refill.
                                                    IXLRange cellsUsed = worksheet.RangeUsed(XLCellsUsedOptions.All); // All cells that have any value or style
                                                    if (cellsUsed != null)
                                                        cellsUsed.Clear(XLClearOptions.AllContents);
                                                    int LiStart = 0;

                                                    var cell = worksheet.Cell(LiStart + 1, 1);

                                                    // ClosedXML counts from 1, so column names go in row
                                                    // 1 starting at column A.
                                                    for (int LiColCnt = 0; LiColCnt < LdtTempData.Columns.Count; LiColCnt++)
                                                    {
                                                        worksheet.Cell(1, LiColCnt + 1).Value = LdtTempData.Columns[LiColCnt].ColumnName;
                                                    }

                                                    int LiRowCnt = 1;
                                                    // Data starts at row 2. Example: a table with 3
                                                    // columns and 2 rows puts its names in A1:C1 and its
                                                    // values in A2:C3.
                                                    foreach (DataRow dr in LdtTempData.Rows)
                                                    {
                                                        for (int ColumnCount = 0; ColumnCount < dr.ItemArray.Length;
                                                            ColumnCount++)
                                                        {
                                                            worksheet.Cell(LiRowCnt + 1, ColumnCount + 1).Value =
                                                                dr.ItemArray[ColumnCount];
                                                        }
                                                        LiRowCnt++;
                                                    }
                                                }
                                            }
                                            else
                                                break;
                                            LiTempCnt++;
                                        }
                                        LsTempTableName = null;

                                        // Saved over the generated file's path, so the attachment
                                        // is now the filled template.
                                        workbook.SaveAs(LsAttachFile);
                                        workbook.Dispose();
                                        workbook = null;
                                    }
                                    else
                                    {

                                        // SpreadsheetML branch: LoXmlDoc3 is the generated file
                                        // and LoXmlDoc4 is the template.
                                        XmlDocument LoXmlDoc3 = new XmlDocument();
                                        LoXmlDoc3.Load(LsFilePath + LsAttachFileTempLate);

                                        XmlDocument LoXmlDoc4 = new XmlDocument();
                                        LoXmlDoc4.Load(LsAppPathTemplateReport + FoFunction.PFString(LdsStyle.Tables[0].Rows[0]["RptFileName"]));

                                        // The merge happens only when the template's first
                                        // worksheet has detail_s1 as its first attribute.
                                        // Otherwise the generated file stays as written. Only the
                                        // first worksheet of each document takes part.
                                        if (LoXmlDoc4["Workbook"]["Worksheet"].Attributes[0].Value == "detail_s1")
                                        {
                                            XmlNode LoRootNode = LoXmlDoc4["Workbook"]["Worksheet"];
                                            // RemoveAll clears both the children and the
                                            // attributes, so the sheet name is added back below in
                                            // the document element's namespace.
                                            LoRootNode.RemoveAll();
                                            LoXmlDoc4.CreateElement("Worksheet", LoXmlDoc4.DocumentElement.NamespaceURI);
                                            XmlAttribute LoAttributeNode = LoXmlDoc4.CreateAttribute("ss:Name", LoXmlDoc4.DocumentElement.NamespaceURI);
                                            LoAttributeNode.Value = "detail_s1";
                                            LoRootNode.Attributes.Append(LoAttributeNode);
                                            LoAttributeNode = null;

                                            // The generated sheet's Table node belongs to the
                                            // other document, so it has to be imported before it
                                            // can be appended to the template.
                                            XmlNode LoRootNodeTemp = LoXmlDoc3["Workbook"]["Worksheet"]["Table"];
                                            XmlNode LoImportNode = LoXmlDoc4.ImportNode(LoRootNodeTemp, true);
                                            LoRootNode.AppendChild(LoImportNode);

                                            LoRootNode = LoXmlDoc4["Workbook"]["Styles"];
                                            String LsStyleID = "";
                                            for (int LiCnti = 0; LiCnti < LoXmlDoc3["Workbook"]["Styles"].ChildNodes.Count;
                                                LiCnti++)
                                            {
                                                LoRootNodeTemp = LoXmlDoc3["Workbook"]["Styles"].ChildNodes[LiCnti];
                                                LsStyleID = "";
                                                if (LoRootNodeTemp.Attributes["ss:ID"] != null)
                                                {
                                                    LsStyleID = LoRootNodeTemp.Attributes["ss:ID"].Value;
                                                    // The check is a text search in the template's style
                                                    // XML. Example: generated styles s21 and s22 against
                                                    // a template holding s21 import only s22. A style
                                                    // without ss:ID is never imported.
                                                    if (LsStyleID != "" && LoXmlDoc4["Workbook"]["Styles"].InnerXml.ToString()
                                                        .IndexOf("ss:ID=\"" + LsStyleID + "\"") != -1)
                                                    {
                                                        LsStyleID = "";
                                                    }
                                                }
                                                if (LsStyleID != "")
                                                {
                                                    LoImportNode = LoXmlDoc4.ImportNode(LoRootNodeTemp, true);
                                                    LoRootNode.AppendChild(LoImportNode);
                                                }
                                            }
                                            LsStyleID = null;
                                            // The template, now holding the generated rows and any
                                            // missing styles, is saved over the generated file's
                                            // path.
                                            LoXmlDoc4.Save(LsFilePath + LsAttachFileTempLate);
                                        }
                                        LoXmlDoc4 = null;
                                        LoXmlDoc3 = null;
                                    }
                                }

                            }
                        // LiCnt takes the record count here. The mail step overwrites it again
                        // whenever a send is attempted.
                        LiCnt = LiRecords;
                    }
                    else
                    {
                        LiCnt = LiRecords;
                    }
                }
                else
                {
                    LiCnt = LiRecords;
                }
                
                // This path is captured before any zipping. It is what MailDetails receives as the
                // attachment and where the download URL takes its file name from.
                LsLogFilePath = LsAttachFile;
                // Zipping runs only for the zip file types and only when the Excel file actually
                // exists, customised or built here.
                if ((LsFileType == "ZIP" || LsFileType == "XLTZIP" || LsFileType == "EXCELZIP") && File.Exists(LsAttachFile))
                {
                    FileCompressDecompress LoOfileCompressDecompress = new FileCompressDecompress();
                    // Zip output goes to WPMiscPath\FTPExport\<property>\, a different folder from
                    // the generated file.
                    LsFilePath = System.Configuration.ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\FTPExport\\" + LsPropertyID + "\\";
                    if (!Directory.Exists(LsFilePath))
                    {
                        Directory.CreateDirectory(LsFilePath);
                    }
                    // On failure only LsErrorCode is set. The method still goes on to the mail
                    // step and can still return true.
                    if (!LoOfileCompressDecompress.CompressFile(LsAttachFile, ref LsFilePath, "ZIP"))
                    {
                        LsErrorCode = "Failed: to compressed the output file " + LsAttachFileTempLate;
                    }
                    else
                    {
                        // Only the name reported for the output changes. The attachment path
                        // captured above still points at the unzipped file.
                        LsAttachFileTempLate = LsAttachFileTempLate + ".ZIP";
                    }
                }
            }
            else if (LsReportType == "TOSAP" && LdsOutput.Tables[0].Rows.Count > 0)
            {
                // TOSAP writes two CSV files into the property's FTPExport folder, and each
                // existing file is replaced.
                LsFilePath = System.Configuration.ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\FTPExport\\" + LsPropertyID;
                if (!Directory.Exists(LsFilePath))
                {
                    Directory.CreateDirectory(LsFilePath);
                }
                string LsFile = "";
                DataRow[] drFile = null;
                System.IO.StreamWriter objFileCs;
                LsAttachFileTempLate = "";
                // Pass 0 writes the BAHZH file and pass 1 the BAHZR file, each with only the rows
                // whose entity matches.
                for (int LiCntCsv = 0; LiCntCsv < 2; LiCntCsv++)
                {
                    if (LiCntCsv == 0)
                    {
                        // Both file names take MMYY from the first row's till_date, whatever the
                        // other rows hold.
                        LsFile = "BAHZH" + FoFunction.PFDateFormat(LdsOutput.Tables[0].Rows[0]["till_date"], "MMYY") + ".csv";
                        // If no rows match, the file still gets its header line and nothing else.
                        drFile = LdsOutput.Tables[0].Select("entity = 'BAHZH'");
                    }
                    else
                    {
                        LsFile = "BAHZR" + FoFunction.PFDateFormat(LdsOutput.Tables[0].Rows[0]["till_date"], "MMYY") + ".csv";
                        drFile = LdsOutput.Tables[0].Select("entity = 'BAHZR'");
                    }
                    if (File.Exists(LsFilePath + "\\" + LsFile))
                    {
                        File.Delete(LsFilePath + "\\" + LsFile);
                    }

                    objFileCs = File.CreateText(LsFilePath + "\\" + LsFile);
                    objFileCs.Write("ENTITY,"
                        + "TIME,"
                        + "ACC,"
                        + "CC,"
                        + "PERIOD,"
                        + "CB"
                        + "\r\n");
                    for (int LiCount = 0; LiCount < drFile.Length; LiCount++)
                    {
                        objFileCs.Write(FoFunction.PFString(drFile[LiCount]["entity"], true));
                        objFileCs.Write(",");
                        objFileCs.Write(FoFunction.PFDateFormat(drFile[LiCount]["till_date"],"YYYY.MMM",null,false).ToUpper());
                        objFileCs.Write(",");
                        objFileCs.Write(FoFunction.PFString(drFile[LiCount]["gl_account_no"], true));
                        objFileCs.Write(",");
                        objFileCs.Write(FoFunction.PFString(drFile[LiCount]["cc"], true));
                        objFileCs.Write(",");
                        // The period value and the closing balance are debit minus credit, e.g. dr
                        // 1500 and cr 400 give 1100, formatted with LiDecimalDigit decimals.
                        // Commas are removed so a thousands separator cannot split the value into
                        // two CSV fields.
                        objFileCs.Write(FoFunction.PFNumeric((FoFunction.LongValue(drFile[LiCount]["dr_balance_tm"]) - FoFunction.LongValue(drFile[LiCount]["cr_balance_tm"])), LiDecimalDigit).Replace(",", ""));
                        objFileCs.Write(",");
                        objFileCs.Write(FoFunction.PFNumeric((FoFunction.LongValue(drFile[LiCount]["dr_balance_ytd"]) - FoFunction.LongValue(drFile[LiCount]["cr_balance_ytd"])), LiDecimalDigit).Replace(",", ""));
                        objFileCs.Write("\r\n");
                        
                    }

                    objFileCs.Close();
                    objFileCs.Dispose();
                    objFileCs = null;
                    // The result is a list of both names with "~~" after each, e.g.
                    // "BAHZH<MMYY>.csv~~BAHZR<MMYY>.csv~~".
                    LsAttachFileTempLate = LsAttachFileTempLate + LsFile + "~~";
                }
                LsFile = null;
                LsFilePath = null;
                drFile = null;
            }
            // The second half accepts both an empty and a non-empty address, so this block is
            // entered on every call. Whether a mail is sent is decided later by the address and
            // the export target.
            if ((LsReportType == "EMAIL" || LsReportType == "BULKMAIL") || (LsEmailID != "" || LsEmailID == ""))
            {

                fWriteToLog("ReportRender Email-Sending : " + LsEmailID, EventLogEntryType.Information, "B", 0);
                DataSet LdsEmail = new DataSet();
                object[] objCurrentModule = new object[1];
                BELVANO.WISHCommonFunction.clsWishMailSender LoMailSender = null;
                string LsMailBody = "";
                // The SMTPServer and MAILFROM keys must be present in AppSettings, since calling
                // ToString on a missing key throws.
                string LsMailNameSpace = System.Configuration.ConfigurationManager.AppSettings["SMTPServer"].ToString();
                string LsMailFrom = System.Configuration.ConfigurationManager.AppSettings["MAILFROM"].ToString();
                string LsMailSub = "";
                // Attachment path recorded with the mail details. It is empty when no Excel file
                // was produced.
                objCurrentModule[0] = LsLogFilePath; //File path for attachment
                string LsDevPathEmailFormat = "ReportSchedulerEmailFormat.xml";
                // Format selection runs in order: the default, then "PN" for payment notices, then
                // the function code, and BULKMAIL overrides everything with a per-report file.
                if (FoFunction.PFString(LsEmailFormatReq) == "PN")
                {
                    LsDevPathEmailFormat = "PaymentEmailFormat.xml";
                }
                if (LsHVo_Function == "PR")
                {
                    LsDevPathEmailFormat = "PJVconfirmationEmailFormat.xml";
                }
                else if (LsHVo_Function == "VR")
                {
                    LsDevPathEmailFormat = "confirmtoAPEmailFormat.xml";
                }
                else if (LsHVo_Function == "VP")
                {
                    LsDevPathEmailFormat = "PaymentdueEmailFormat.xml";
                }
                else if (LsHVo_Function == "FN")
                {
                    LsDevPathEmailFormat = "FssaiAlertEmailFormat.xml";
                }
                else if (LsHVo_Function == "EA")
                {
                    LsDevPathEmailFormat = "ExpiryAlertEmailFormat.xml";
                }
                else if (LsHVo_Function == "AD")
                {
                    LsDevPathEmailFormat = "INV15AutoDeliveryInstructionMailEmailFormat.xml";
                }
                else if (LsHVo_Function == "RF")
                {
                    LsDevPathEmailFormat = "INV110RFQEmailFormat.xml";
                }

                if (LsReportType == "BULKMAIL")
                {
                    LsDevPathEmailFormat = "BulkMail_" + LsReportId + ".xml";
                }

                // Lookup order is a property-specific file, then a chain-specific file, then the
                // plain default. A missing default file makes ReadXml throw.
                if (File.Exists(LsApplicationPath + "Common\\" + LsPropertyID + "_" + LsDevPathEmailFormat))
                {
                    LdsEmail.ReadXml(LsApplicationPath + "Common\\" + LsPropertyID + "_" + LsDevPathEmailFormat);
                }
                else if (File.Exists(LsApplicationPath + "Common\\" + LsChainID + "_" + LsDevPathEmailFormat))
                {
                    LdsEmail.ReadXml(LsApplicationPath + "Common\\" + LsChainID + "_" + LsDevPathEmailFormat);
                }
                else
                {
                    LdsEmail.ReadXml(LsApplicationPath + "Common\\" + LsDevPathEmailFormat);
                }
                // For these function codes the first table is renamed "Report", because the
                // subject and body below are read from a table of that name.
                if (LsHVo_Function == "PR" || LsHVo_Function == "VR" || LsHVo_Function == "VP" || LsHVo_Function == "FN" || LsHVo_Function == "EA" || LsHVo_Function == "AD" || LsHVo_Function == "RF")
                {
                    LdsEmail.Tables[0].TableName = "Report";
                }
                if (LdsEmail != null)
                {
                    object[] obj;
                    object[] obj1;
                    DataSet LdsSchdDet = null;
                    if (LdsSchdDet == null)
                    {
                        obj = new object[3];
                        obj1 = new object[3];
                        obj[0] = "@property_id";
                        obj1[0] = LsPropertyID;
                        obj[1] = "@action_flag";
                        obj1[1] = "AD";
                        obj[2] = "@sequence_no";
                        obj1[2] = Lisequence_no;
                        // The schedule details come back as two tables. The first supplies
                        // expiry_date for the link, and the second supplies vo_function and
                        // file_name_format.
                        LdsSchdDet = objservice.FetchReportPath("sprocdb..get_schedule_reportpath", obj, obj1);
                    }
                    string LsName = null;
                    // The display name is the schedule's vo_function when the second table has
                    // one, otherwise the report name.
                    LsName = LdsSchdDet.Tables[1].Rows.Count > 0 && Convert.ToString(LdsSchdDet.Tables[1].Rows[0]["vo_function"]) != "" ? Convert.ToString(LdsSchdDet.Tables[1].Rows[0]["vo_function"]) : LsReportName;
                    if (LsHVo_Function == "PR" || LsHVo_Function == "VR" || LsHVo_Function == "VP" || LsHVo_Function == "FN" || LsHVo_Function == "EA" || LsHVo_Function == "AD")
                    {
                        LsMailSub = FoFunction.PFString(LsHSubject);
                    }
                    else
                    {
                        // MAILSUBJECT and MAILBODY come from the first row of the Report table in
                        // the mail-format file.
                        LsMailSub = FoFunction.PFString(LdsEmail.Tables["Report"].Rows[0]["MAILSUBJECT"]);
                    }
                    LsMailBody = FoFunction.PFString(LdsEmail.Tables["Report"].Rows[0]["MAILBODY"]);
                    if (LsReportType != "BULKMAIL")
                    {
                        if (FoFunction.PFString(LsEmailSubjectReq) != "")
                        {
                            LsMailSub = LsMailSub + ": " + FoFunction.PFString(LsEmailSubjectReq);
                        }
                        else
                        {
                            // Example: MAILSUBJECT "Scheduled Report", name "R10" and description
                            // "Aging" give "Scheduled Report R10-Aging". A requested subject is
                            // appended after ": " instead.
                            LsMailSub = LsMailSub + " " + LsName.Trim() + "-" + LsReportDesc;
                        }
                    }
                    if (LsHVo_Function == "PR" || LsHVo_Function == "VR" || LsHVo_Function == "VP")
                    {
                        LsMailBody = LsMailBody.Replace("[NUMBER]", LsHNumber);
                        LsMailBody = LsMailBody.Replace("[AMOUNT]", LsHAmount);
                        LsMailBody = LsMailBody.Replace("[Notes]", "");
                    }
                    if (LsHVo_Function == "PR" && LsCredit_flag == "Y")
                    {
                        LsMailBody = LsMailBody.Replace("[Notes]", "Escalation to all");
                    }
                    else if (LsHVo_Function == "VR" && LsCredit_flag == "Y")
                    {
                        LsMailBody = LsMailBody.Replace("[Notes]", "Escalation to all");
                    }
                    else if (LsHVo_Function == "VP" && LsCredit_flag == "Y")
                    {
                        LsMailBody = LsMailBody.Replace("[Notes]", "Escalation to all");
                    }
                    if (LsHVo_Function == "EA" || LsHVo_Function == "FN")
                    {
                        // Alert mails get the report property name in brackets at the front of the
                        // subject.
                        LsMailSub = "(" + LsReportPropertyName + ")" + LsMailSub;
                    }

                    string LsURL = "";
                    string LsURLEnc;
                    UrlParameters LoUrlParameters = new UrlParameters();
                    LoUrlParameters.ChainID = LsChainID;
                    LoUrlParameters.PropertyID = LsPropertyID;
                    // Without a schedule row the link's expiry is the current time.
                    LoUrlParameters.ExpiryDate = LdsSchdDet.Tables[0].Rows.Count > 0 ?
                            Convert.ToDateTime(LdsSchdDet.Tables[0].Rows[0]["expiry_date"]) : DateTime.Now;
                    LoUrlParameters.FileType = LsReportType;
                    // The folder part uses today's date, matching the dated folder the file was
                    // written to earlier in this run.
                    LoUrlParameters.FilePath = "\\Scheduler\\" + LsPropertyID + "\\" + System.DateTime.Now.ToString("yyyyMMdd") + "\\" + Path.GetFileName(LsLogFilePath);
                    // A non-empty file-name format from the schedule gets the default extension
                    // appended. Otherwise the field is empty.
                    LoUrlParameters.FileNameFormat = LdsSchdDet.Tables[1].Rows.Count > 0 && Convert.ToString(LdsSchdDet.Tables[1].Rows[0]["file_name_format"]) != "" ?
                        Convert.ToString(LdsSchdDet.Tables[1].Rows[0]["file_name_format"]) + LsDefaultExcelExtension : "";
                    LsURLEnc = Newtonsoft.Json.JsonConvert.SerializeObject(LoUrlParameters);
                    // The parameters are serialized to JSON and then encrypted, so the link
                    // carries them as one opaque ID value.
                    LsURLEnc = EncryptString(LsURLEnc);
                    LsURL = System.Configuration.ConfigurationManager.AppSettings["WishUrl"].ToString() + "/Common/Report/frmdownload.aspx?ID=" + LsURLEnc + "&SCHEDULEFLAG=RS";
                    // The link is also returned to the caller through LsDownLink.
                    LsDownLink = LsURL;
                    // [DATE] is filled from the creation time using the given date format plus a
                    // short time.
                    LsMailBody = LsMailBody.Replace("[DATE]", FoFunction.PFDateFormat(Ldtcreation_on, LsDateFormat) + " " + Ldtcreation_on.ToShortTimeString());
                    LsMailBody = LsMailBody.Replace("[NAME]", LsName + " - " + LsReportDesc);
                    LsMailBody = LsMailBody.Replace("[USERNAME]", LsUserName);
                    LsMailBody = LsMailBody.Replace("[LINK]", LsURL);
                    if (LsHVo_Function == "PR" || LsHVo_Function == "VR" || LsHVo_Function == "VP" || LsHVo_Function == "FN" || LsHVo_Function == "EA" || LsHVo_Function == "AD" || LsHVo_Function == "RF")
                    {
                        LsMailBody = LsMailBody.Replace("[PROPERTYNAME]", LsReportPropertyName);
                    }
                    else
                    {
                        LsMailBody = LsMailBody.Replace("[PROPERTYNAME]", LsPropertyName);
                    }
                    // Line breaks become HTML breaks only after the placeholders above are filled,
                    // so line breaks inside those values are converted too. Values replaced
                    // further down keep their raw line breaks.
                    LsMailBody = LsMailBody.Replace("\r\n", "<br>");
                    if (LsUserEmail == "")
                    {
                        // With no user address, the property's address is used, both as the
                        // possible sender and as the address passed to the sender.
                        LsUserEmail = LsPropertyEmailId;
                    }
                    if (LsHVo_Function == "FN" || LsHVo_Function == "EA")
                    {
                        LsMailBody = LsMailBody.Replace("[Days]", LsHDays);
                    }
                    if (LsHVo_Function == "AD")
                    {
                        LsMailBody = LsMailBody.Replace("[PO_NUMBER]", LsHPONo);
                        LsMailBody = LsMailBody.Replace("[PO_DATE]", FoFunction.PFDateFormat(LsHPODate.ToString().Trim(), LsDateFormat));
                        LsMailBody = LsMailBody.Replace("[Comments]", LsHComments);
                        LsMailSub = FoFunction.PFString(LsHMailSubject);
                    }
                    if (LsHVo_Function == "RF")
                    {
                        LsMailBody = LsMailBody.Replace("[Hotel Name]", LsPropertyNameMRf);
                        LsMailBody = LsMailBody.Replace("[rfq_no]", LsHRFQNo);
                        LsMailBody = LsMailBody.Replace("[Hotel Address full]", LsHotelAddressfull);
                        LsMailBody = LsMailBody.Replace("[Hotel City]", LsHotelCity);
                        LsMailBody = LsMailBody.Replace("[Hotel Contact No]", LsHotelContact);
                        LsMailBody = LsMailBody.Replace("[created_on]", FoFunction.PFDateFormat(LsHCreatedOn, LsDateFormat));
                        LsMailBody = LsMailBody.Replace("[Supplier Name]", LsHSupplierName);
                        LsMailBody = LsMailBody.Replace("[Expected date and time]", FoFunction.PFDateFormat(LsHdelivery_date, LsDateFormat) + " at " + LsHdelivery_time);
                    }

                    // The sender is set to the user's address only when no SMTP user name is
                    // configured. Otherwise MAILFROM stays.
                    if (ConfigurationManager.AppSettings["SMTPUserName"].ToString() == "" && LsUserEmail != "")
                    {
                        LsMailFrom = LsUserEmail;
                    }
                    string LsErrorMessage = "";
                    string LsReturn = "";
                    LoMailSender = new BELVANO.WISHCommonFunction.clsWishMailSender(FoFunction.LogParameters(LsUser_ID, LsPropertyID, LsModuleId, LsProductId, LsChainID));
                    string LsAttachmentType = "PDF";
                    bool LsSuccessFlag = false;
                    // A mail is attempted only with a recipient address and an export target other
                    // than "P". In every other case LsSuccessFlag stays false.
                    if (LsEmailID != "" && Lsexport_to != "P")
                    {
                        LsSuccessFlag = LoMailSender.SendMail_SMTP(LsEmailID, LsEmailID_CC, LsMailFrom, LsMailSub, LsMailBody, LsMailNameSpace, LsAttachmentType, DateTime.Now.ToString(), LsUserEmail, LsProductId, LsModuleId, "", ref LsErrorMessage);
                    }
                    if (LsSuccessFlag == true)
                    {
                        LsReturn = "Y";
                    }
                    else
                    {
                        LsReturn = "N";
                    }
                    string LsEmailDetails = "";
                    // The fields are joined with FcDivider in a fixed order: result, error, to,
                    // cc, from, subject, body, business date, module, category, transaction type,
                    // number and date, and email type. The attempt is recorded even when nothing
                    // was sent, with "N" as the result.
                    LsEmailDetails = LsReturn + FcDivider + LsErrorMessage + FcDivider + LsEmailID + FcDivider + LsEmailID_CC + FcDivider + FoFunction.PFString(LsMailFrom) + FcDivider + LsMailSub + FcDivider + LsMailBody + FcDivider
                        + LsDateBusiness + FcDivider + LsModuleId + FcDivider + LsEmailCat + FcDivider + LsTransType + FcDivider + LsTransNo + FcDivider + LsTransDate + FcDivider + LsEmailExtInt;
                    MailDetails(LsEmailDetails, objCurrentModule, LsPropertyID, LsUser_ID, LsDateBusiness);
                    if (LsReportType == "BULKMAIL")
                    {
                        string LsTextTemp = "";
                        // Bulk mail writes its own scheduler-log line with the status, the account
                        // and email IDs, and the download link.
                        string LsLogDetail = "Account Id: " + LsHPORefNo + ", Email Id: " + LsEmailID;
                        if (LsSuccessFlag == true)
                        {
                            LsTextTemp = "Sent " + LsReportName;
                            Lsstatus_flag = "S";
                        }
                        else
                        {
                            LsTextTemp = "Failed to Sending " + LsReportName;
                            LsLogDetail = LsLogDetail + ", Error: " + LsErrorMessage;
                            Lsstatus_flag = "F";
                        }
                        Lslog_text = LsTextTemp + " " + LsLogDetail;
                        objservice.InsertSchedulerLog
                                (LsPropertyID, Lisequence_no, Lsstatus_flag, Lslog_text, LsURL);
                    }
                    // After a mail is tried, LiCnt means sent (1) or not sent (0), replacing the
                    // earlier record count. A mail not tried is no failed send.
                    if (LsSuccessFlag == true)
                    {
                        LiCnt = 1;
                    }
                    else if (LsEmailID != "" && Lsexport_to != "P")
                    {
                        LiCnt = 0;
                        fWriteToLog("ReportRender SendMail Failed : " + LsErrorMessage, System.Diagnostics.EventLogEntryType.Error, "B", 0);
                        LsErrorCode = null;
                        // For function codes outside PR, VR, VP, FN and EA, a connection failure
                        // or any other error returns false with an [R004] code. Messages
                        // containing "Mailbox unavailable" or "Unable to send to a recipient" are
                        // let through, and the method goes on to return true.
                        if (!(LsHVo_Function == "PR" || LsHVo_Function == "VR" || LsHVo_Function == "VP" || LsHVo_Function == "FN" || LsHVo_Function == "EA"))
                        {
                            if (LsErrorMessage.IndexOf("Unable to connect to the remote server") != -1)
                            {
                                LsErrorCode = "[R004] - Email sending failed. " + LsErrorMessage;
                                return false;
                            }
                            else if (LsErrorMessage.IndexOf("Mailbox unavailable") == -1 && LsErrorMessage.IndexOf("Unable to send to a recipient") == -1)
                            {
                                    LsErrorCode = "[R004] - Email sending failed. " + LsErrorMessage;
                                    return false;
                            }
                        }
                    }
                    objCurrentModule = null;
                    LsURL = null;
                    LsURLEnc = null;
                }
                else
                {
                    LiCnt = 0;
                    // The message names only the property-specific file, whichever of the three
                    // files was looked up.
                    fWriteToLog("ReportRender Email-Format File not found : " + LsApplicationPath + "Common\\" + LsPropertyID + "_" + LsDevPathEmailFormat, System.Diagnostics.EventLogEntryType.Error, "B", 0);
                }
                // These function codes always return false once the mail step has run, whether or
                // not the mail was sent.
                if (LsHVo_Function == "PR" || LsHVo_Function == "VR" || LsHVo_Function == "VP" || LsHVo_Function == "FN" || LsHVo_Function == "EA")
                {
                    return false;
                }
                LoMailSender = null;
                LdsEmail = null;
                objCurrentModule = null;
                LsMailBody = null;
                LsMailNameSpace = null;
                LsMailFrom = null;
                LsMailSub = null;
                LsDevPathEmailFormat = null;
            }

            // Reached after the mail step unless an earlier branch returned false. A zip failure
            // alone still ends here with true.
            return true;
        }
        
    }
}
