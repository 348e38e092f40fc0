/*
 * Builds a scheduled report file, mails a download link for it and records the delivery. Scheduler
 * data from objservice.GenerateSchedulerProcess is written to a workbook in a dated Scheduler
 * folder, using GemBox, ClosedXML or clsXMLExcelHelper depending on report type and extension. A
 * stored template may then be overlaid and the file may be zipped. Afterwards a UrlParameters
 * object is serialized to JSON, passed through EncryptString and placed in a link inside an email
 * built from an XML template. That email goes through clsWishMailSender, and the result is
 * recorded through MailDetails and, for bulk mail, InsertSchedulerLog. The method relies on the
 * shared objservice and FcDivider members, and it reports back through LsErrorCode, LsDownLink and
 * its return value.
 */
using System;
using System.Data;
using System.Configuration;
using System.ServiceProcess;
using System.Xml;
using System.Linq;
using System.IO;

using BELVANO.WISHCommonFunction;
using Newtonsoft.Json;

using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;

using System.Drawing;
using GemBox.Spreadsheet;

#region PelneLin
namespace PelneLin
{
    public partial class PelneLin : ServiceBase
    {
        /// <summary>
        /// Builds one scheduled report into a workbook, optionally zips it, then mails an encrypted
        /// download link and logs the delivery. It returns false when sending the mail fails in
        /// the ways listed near the end, or on any exception caught below. Every other path
        /// returns true, including a failed zip, so callers must also check LsErrorCode.
        /// </summary>
        public bool MyReport(string LsReportId, string LsReportDesc, string LsQueueID, string LsIsExcelXML, string LsModuleId, 
            string Lsproperty_id, string LsUserID, string LsChainID, string Lsreport_parameter, int Lisequence_no, 
            string Lsschedule_id, string LsScripts, string Lsform_id, string Lsvo_function,string LsEmailSubjectReq,
            string LsCredit_flag, string LsDataFilter, string LsEmailFormatReq, DateTime Ldtcreation_on, string LsDateFormat,
            string LsUserName, string LsPropertyName,string LsUserEmail,string LsPropertyEmailId,
            string LsProductId, string LsEmailID, string LsEmailID_CC,string LsDateBusiness ,string LsEmailCat ,string LsTransType,
            string LsTransNo,string LsTransDate,string LsEmailExtInt, string LsDestServer,  ref string LsErrorCode, ref string LsDownLink, ref string LsMyfilepath, string LsApplicationPath,string LsReportType)
        {
            // objcommon supplies PFString, PFDateFormat, LogParameters and ReNameExcelTable for
            // the whole method; the finally block clears it.
            Common objcommon = new Common();
            string fileName = "";
            // The default is ".xml". The chosen extension later names the output file and is
            // appended to FileNameFormat in the download link, so it must be settled before the
            // file name is built.
            string ExcelExtansion = ".xml";
            bool XMLFlag = false;
            string ExcelPath = "";
            string property_id = Lsproperty_id;
            string ReportID = LsReportId;
            string QueueID = LsQueueID;
            string ModuleID = LsModuleId;
            string reportname = LsReportDesc;
            string myreportname = string.Empty;
            string mydownloadfilepath = "";
            string myfilename = "";
            string myfiletype = "";
            string LsDownloadType = "";
            string myoutputfilename = "";
            string LsSplitDataColumn = "";
            string LsLang = "";
            string Lstransaction = "";
            string LsTransSubject = "";
            string LsAccountID = "";
            string[] LsReportXMLData = null;
            string sheet = "";
            string IsExcelXML = "";
            string downloadlink = "";
            string IsSummaryExcel = "";
            // totalrows works as a status counter only. It is set to the row count once a file is
            // built, then to 1 or 0 after the send. It is never returned.
            int totalrows = 0;
            int sRows = 0;
            // Threshold for the summary rule further down. An EXCEL report with more than 1000
            // rows in Tables[0] gets a ZIP suffix added to its link type.
            int MaxRowCount = 1000;
            Common objcom = new Common();

            // Dated output folder: WPMiscPath, then Scheduler, the property id and today's date as
            // eight digits (yyyyMMdd). The FilePath in the link recomputes this date from
            // DateTime.Now, so the two agree only when both are computed on the same day. A
            // missing WPMiscPath key throws and the run returns false.
            string updatepath = System.Configuration.ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\Scheduler\\" + Lsproperty_id + "\\" + DateTime.Now.ToString("yyyyMMdd");


            // objDataSet holds the scheduler result, and the finally block disposes it.
            // dsEmailTempl receives the mail subject and body template.
            DataSet objDataSet = new DataSet();
            DataSet dsEmailTempl = new DataSet();
                      
            // Every exception inside this block ends up in the catch below, which returns false
            // and puts the message into LsErrorCode.
            try
            {
                string mailBody = "";
                // These keys are read with ToString(), so a missing SMTPServer or MAILFROM setting
                // throws NullReferenceException before any work is done.
                string smtpserver = System.Configuration.ConfigurationManager.AppSettings["SMTPServer"].ToString();
                string mailFrom = System.Configuration.ConfigurationManager.AppSettings["MAILFROM"].ToString();
                string mailText = "";

                //***  Fetch Schedular Info **** 
                objDataSet = objservice.GenerateSchedulerProcess(Lsproperty_id, Lisequence_no, Lsschedule_id, LsScripts, LsUserID, Lsform_id, Lsvo_function, LsDestServer);               
                objservice.fGetSchedulerDetails().Close();

                // EXCELDATA always produces .xlsx. For other types the configured
                // DefaultExcelExtension is lowercased, and anything other than .xlsx or .xml falls
                // back to .xml. For example ".XLSX" becomes ".xlsx" and ".xls" becomes ".xml". If
                // the key is missing, ".xml" is kept.
                if (LsReportType == "EXCELDATA")
                {
                    ExcelExtansion = ".xlsx";
                }
                else
                {
                    if (System.Configuration.ConfigurationManager.AppSettings["DefaultExcelExtension"] != null)
                    {
                        ExcelExtansion = System.Configuration.ConfigurationManager.AppSettings["DefaultExcelExtension"].ToString().ToLower();
                        if (ExcelExtansion != ".xlsx" && ExcelExtansion != ".xml")
                        {
                            ExcelExtansion = ".xml";
                        }
                    }
                }
                // Tables[0] must exist. If the scheduler call returns no table, this index throws
                // and the method returns false.
                sRows = objDataSet.Tables[0].Rows.Count;

                // With zero rows no file is built and mydownloadfilepath stays "". The mail is
                // still sent, and its link carries an empty file name, because
                // Path.GetFileName("") is "".
                if (sRows > 0)
                {

                    // totalrows starts at 0, so this test passes whenever the scheduler returned
                    // at least one row.
                    if ((sRows < totalrows) | (totalrows == 0))
                    {
                        // XMLFlag is true only when IsExcelXML is "1". At the template step it is
                        // combined with the LsIsExcelXML parameter, which is compared against "Y".
                        XMLFlag = (IsExcelXML == "1" ? true : false);

                        if (fileName == "")
                        {
                            // The base folder is WPMiscPath\PROLIFIC. Listed modules get a group
                            // folder plus the module id: AACC for accounting codes, IVFB for AINV,
                            // AFNB and ASWO, ADMI for AMN, ASC and AOT. Any other module id gets
                            // no subfolder at all.
                            ExcelPath = System.Configuration.ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\PROLIFIC\\";
                            switch (ModuleID)
                            {
                                case "AGL":
                                case "AAP":
                                case "AAR":
                                case "AGC":
                                case "ABN":
                                    ExcelPath = ExcelPath + "AACC\\" + ModuleID;
                                    break;
                                case "AINV":
                                case "AFNB":
                                case "ASWO":
                                    ExcelPath = ExcelPath + "IVFB\\" + ModuleID;
                                    break;
                                case "AMN":
                                case "ASC":
                                case "AOT":
                                    ExcelPath = ExcelPath + "ADMI\\" + ModuleID;
                                    break;
                            }
                            if (myfilename == "")
                            {
                                string extraName = ReportID;
                                // A sheet suffix is added only when sheet is non-empty and differs
                                // from ReportID. Otherwise the report id alone forms the tail of
                                // the name.
                                if (sheet != "" && sheet != ReportID)
                                {
                                    extraName = ReportID + "-" + sheet;
                                }

                                // Next(1, 99999999) yields 1 to 99999998. With report INV325, user
                                // U1, property P01, module AINV and .xlsx the name looks like
                                // {4821-U1-P01-AINV-INV325}.xlsx. The random prefix does not
                                // guarantee uniqueness, so existing files are deleted before
                                // saving.
                                Random rnd = new Random();
                                myfilename = "{" + rnd.Next(1, 99999999) + "-" + LsUserID + "-" + property_id + "-" + ModuleID + "-" + extraName + "}" + ExcelExtansion;
                                // This is the user-facing name. At the next check, an id without a
                                // dot gets the extension, so INV325 becomes INV325.xlsx. An id
                                // that already contains a dot is left as it is.
                                myoutputfilename = ReportID;
                            }
                            // At this point fileName is the full path in the module's
                            // DefaultExcelReports folder, and any old file there is deleted. The
                            // workbooks themselves are saved to mydownloadfilepath in the dated
                            // folder.
                            fileName = ExcelPath + "Report\\DefaultExcelReports\\" + myfilename;
                            mydownloadfilepath = updatepath + "\\" + myfilename;

                            if (myoutputfilename.IndexOf(".") == -1)
                            {
                                myoutputfilename = myoutputfilename + ExcelExtansion;
                            }
                            // The module report folder is created only when missing.
                            // CreateDirectory on updatepath does nothing if that folder already
                            // exists.
                            if (!System.IO.Directory.Exists(ExcelPath + "Report\\DefaultExcelReports"))
                            {
                                System.IO.Directory.CreateDirectory(ExcelPath + "Report\\DefaultExcelReports");
                            }
                            System.IO.Directory.CreateDirectory(updatepath);
                            if (System.IO.File.Exists(fileName))
                            {
                                System.IO.File.Delete(fileName);
                            }
                            // EXCELDATA uses this class's ReNameExcelTable and other types use the
                            // one on Common. Both take the dataset by ref. The export loops below
                            // only find tables named detail_s1, detail_s2 and so on.
                            if (LsReportType == "EXCELDATA")
                            {
                                ReNameExcelTable(ref objDataSet);
                            }
                            else
                            {
                                objcommon.ReNameExcelTable(ref objDataSet);
                            }
                            // GemBox is used for EXCELDATA, and for DTJC01 or INV325 when
                            // downloadlink is not "ZIP". Otherwise the extension decides between
                            // ClosedXML (.xlsx) and the XML helper.
                            if ((LsReportType == "EXCELDATA" || (ReportID == "DTJC01" && downloadlink != "ZIP") || (ReportID == "INV325" && downloadlink != "ZIP")))
                            {
                                GemBox.Spreadsheet.ExcelFile excel = null;
                                GemBox.Spreadsheet.ExcelWorksheet sheetin = null;
                                
                                excel = new GemBox.Spreadsheet.ExcelFile();
                                int i = 1;
                                string TableName = "";

                                // GenerateCustomisedTemplate may change myoutputfilename,
                                // mydownloadfilepath and myfiletype through ref. The changed
                                // mydownloadfilepath is where SaveXlsx writes below. Its return
                                // value lands in fileName, which is replaced by myfilename after
                                // the export.
                                fileName = GenerateCustomisedTemplate(objDataSet, LsReportId, Lsproperty_id, LsUserID, Convert.ToDateTime("01/01/1900"), LsDownloadType, LsApplicationPath, ref myoutputfilename, ref mydownloadfilepath, ref myfiletype, LsSplitDataColumn, LsReportXMLData, ModuleID, LsChainID, LsLang);
                                myfiletype = myfiletype.ToLower();
                                // Sheets are added for detail_s1, detail_s2 and onward until a
                                // name is missing, or until a table after the first has a blank
                                // first cell in its first row. For example, with detail_s1,
                                // detail_s2 (first cell blank) and detail_s3, only detail_s1 is
                                // written. A table with no rows still gets a header-only sheet.
                                while (true)
                                {
                                    TableName = "detail_s" + i.ToString();

                                    if (objDataSet.Tables.Contains(TableName) == false)
                                        break;

                                    DataTable objdt = objDataSet.Tables[TableName];
                                    if (objdt.Rows.Count > 0 && i > 1 && objdt.Rows[0][0].ToString().Trim() == "")
                                        break;
                                    
                                    // The true argument writes the column names into row 0, so
                                    // data starts in row 1. That is why only row 0 gets the header
                                    // style.
                                    sheetin = excel.Worksheets.Add(TableName);
                                    sheetin.InsertDataTable(objdt, "A1", true);
                                    // A new style object is built for each sheet and applied to
                                    // every header cell of that sheet.
                                    GemBox.Spreadsheet.CellStyle headerStyle = new GemBox.Spreadsheet.CellStyle();
                                    headerStyle.FillPattern.SetSolid(System.Drawing.Color.Silver);
                                    headerStyle.HorizontalAlignment = GemBox.Spreadsheet.HorizontalAlignmentStyle.Left;
                                    headerStyle.VerticalAlignment = GemBox.Spreadsheet.VerticalAlignmentStyle.Center;
                                    headerStyle.Font.Color = System.Drawing.Color.Black;
                                    headerStyle.Font.Weight = GemBox.Spreadsheet.ExcelFont.BoldWeight;
                                    headerStyle.Font.Name = "Arial";
                                    headerStyle.Borders.SetBorders(GemBox.Spreadsheet.MultipleBorders.Outside,
                                    System.Drawing.Color.Black, GemBox.Spreadsheet.LineStyle.Thin);

                                    // The column count comes from the table being written.
                                    for (int j = 0; j < objdt.Columns.Count; j++)
                                    {
                                        sheetin.Cells[0, j].Style = headerStyle;
                                        // RowColumnToPosition(0, j) gives a cell name such as "A1"
                                        // or "K1". Replacing '1' with a space and trimming leaves
                                        // the column letters, here "A" or "K", which are used to
                                        // autofit by letter before autofitting by index.
                                        sheetin.Columns[GemBox.Spreadsheet.CellRange.RowColumnToPosition(0, j).ToString().Replace('1', ' ').Trim()].AutoFit();
                                        sheetin.Columns[j].AutoFit();
                                        // GemBox font size is in twentieths of a point, so 9 * 20
                                        // = 180 sets a 9 pt font for the column.
                                        sheetin.Columns[j].Style.Font.Size = 9 * 20;

                                        // GemBox column width is in 1/256 of a character. The cap
                                        // of 15 * 8 * 100 = 12000 is about 46.9 characters, so
                                        // autofit cannot make a column wider than that.
                                        if (sheetin.Columns[j].Width > (15 * 8 * 100))
                                        {
                                            sheetin.Columns[j].Width = (15 * 8 * 100);
                                        }
                                    }
                                    // Row height is in twentieths of a point, so 24 * 20 + 30 =
                                    // 510 gives a header row of 25.5 pt.
                                    sheetin.Rows[0].Height = 24 * 20 + 30;
                                    i++;
                                }
                                TableName = null;
                                // The output is deleted before SaveXlsx so the save does not meet
                                // an old file from an earlier run with the same name.
                                if (System.IO.File.Exists(mydownloadfilepath))
                                {
                                    System.IO.File.Delete(mydownloadfilepath);
                                }
                                excel.SaveXlsx(mydownloadfilepath);
                                if (sheetin != null)
                                { sheetin = null; }
                                if (excel != null)
                                { excel = null; }
                            }
                            else if (ExcelExtansion == ".xlsx")
                            {
                                // Direct .xlsx export. Each detail table becomes a sheet named
                                // after the table; a stored template found below is filled over it.
                                {
                                    //Export to Excel Xslx file.
                                    ClosedXML.Excel.XLWorkbook workbook = new ClosedXML.Excel.XLWorkbook();
                                    // Uses the same detail_sN walk and stop rules as the GemBox
                                    // loop. Worksheets.Add(DataTable) names each sheet after its
                                    // table, which the template overlay later relies on to match
                                    // sheets.
                                    int i = 1;
                                    string TableName = "";
                                    while (true)
                                    {
                                        TableName = "detail_s" + i.ToString();
                                        if (objDataSet.Tables.Contains(TableName) == false)
                                            break;

                                        DataTable objdt = objDataSet.Tables[TableName];
                                        if (objdt.Rows.Count > 0 && i > 1 && objdt.Rows[0][0].ToString().Trim() == "")
                                            break;
                                        workbook.Worksheets.Add(objdt);
                                        i++;
                                    }
                                    TableName = null;
                                    if (System.IO.File.Exists(mydownloadfilepath))
                                    {
                                        System.IO.File.Delete(mydownloadfilepath);
                                    }

                                    // The workbook is saved to the dated folder path and disposed
                                    // straight after. A template overlay below may open and
                                    // overwrite the same path again.
                                    workbook.SaveAs(mydownloadfilepath);                                    
                                    workbook.Dispose();						
                                    workbook = null;

                                }
                            }
                            else
                            {
                                // FiDecml and FiDecml_Qty are static on clsXMLExcelHelper and are
                                // set right before ToExcel. Because they are static they stay at 2
                                // and 3 for any later caller.
                                clsXMLExcelHelper.FiDecml = 2;
                                clsXMLExcelHelper.FiDecml_Qty = 3;
                                clsXMLExcelHelper.ToExcel(objDataSet, mydownloadfilepath);
                            }
                            // From here on fileName is the bare generated name, such as
                            // {4821-U1-P01-AINV-INV325}.xlsx. It is joined to the dated folder
                            // below and used in the zip error text. myfilename is cleared.
                            fileName = myfilename;   
                            myfilename = null;
                           
                            // The template overlay runs only when the LsIsExcelXML parameter is
                            // not "Y" and XMLFlag is false.
                            if ((LsIsExcelXML != "Y" && XMLFlag == false))
                            {
                                // Asks for the report's stored template. The first row must
                                // provide RptFileName, the template file name, and Attachment, its
                                // bytes.
                                System.Data.DataSet myds = objservice.GetMyReport(QueueID, LsUserID, ReportID, ModuleID, property_id, reportname, "", "", "", "", "", "TRUE", "XTL", "", "RPTXLT", "");
                                
                                if (myds != null && myds.Tables.Count > 0 && myds.Tables[0].Rows.Count > 0)
                                {
                                    // Templates live under WishPath, not WPMiscPath. The
                                    // module-to-folder mapping is the same as for the output path,
                                    // and "\Report\DefaultExcelReports\" is appended afterwards.
                                    string TemplatePath = System.Configuration.ConfigurationManager.AppSettings["WishPath"].ToString() + "\\PROLIFIC\\";                                    

                                    switch (ModuleID)
                                    {
                                        case "AGL":
                                        case "AAP":
                                        case "AAR":
                                        case "AGC":
                                        case "ABN":
                                            TemplatePath = TemplatePath + "AACC\\" + ModuleID;
                                            break;
                                        case "AINV":
                                        case "AFNB":
                                        case "ASWO":
                                            TemplatePath = TemplatePath + "IVFB\\" + ModuleID;
                                            break;
                                        case "AMN":
                                        case "ASC":
                                        case "AOT":
                                            TemplatePath = TemplatePath + "ADMI\\" + ModuleID;
                                            break;
                                    }
                                    TemplatePath = TemplatePath + "\\Report\\DefaultExcelReports\\";
                                    
                                    // ExcelPath now points at the dated output folder, so
                                    // ExcelPath + fileName is the file that was just exported.
                                    ExcelPath = updatepath + "\\";
                                    // The template is written to disk from Attachment only when
                                    // the file is missing. Once it exists it is reused, so a
                                    // changed stored attachment is not picked up while the old
                                    // file remains. The folder must already exist. If Attachment
                                    // is not a byte array, the cast throws and the run fails.
                                    if (!System.IO.File.Exists(TemplatePath + objcommon.PFString(myds.Tables[0].Rows[0]["RptFileName"])))
                                    {
                                        byte[] data = (byte[])myds.Tables[0].Rows[0]["Attachment"];
                                        // FileMode.Create truncates the file if it exists, so the
                                        // written file is exactly the attachment bytes.
                                        System.IO.FileStream fileStream = new System.IO.FileStream(TemplatePath + objcommon.PFString(myds.Tables[0].Rows[0]["RptFileName"]), System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
                                        fileStream.Write(data, 0, data.Length);
                                        fileStream.Close();
                                    }

                                    // For .xlsx, the template is opened and each detail_sN table
                                    // replaces the contents of the same-named template sheet.
                                    // Tables with no matching sheet are skipped, and template
                                    // sheets with no matching table keep their content. The result
                                    // overwrites mydownloadfilepath.
                                    if (ExcelExtansion == ".xlsx")
                                    {
                                        //Append N Save to Excel Xslx file.
                                        if (System.IO.File.Exists(ExcelPath + fileName))
                                        {
                                            // The earlier export at this path is deleted first.
                                            // The template, not the export, is the base for the
                                            // saved workbook.
                                            System.IO.File.Delete(ExcelPath + fileName);
                                        }
                                        ClosedXML.Excel.XLWorkbook workbook = new ClosedXML.Excel.XLWorkbook(TemplatePath + objcommon.PFString(myds.Tables[0].Rows[0]["RptFileName"]));
                                        int i = 1;
                                        string TableName = "";

                                        while (true)
                                        {
                                            TableName = "detail_s" + i.ToString();

                                            if (objDataSet.Tables.Contains(TableName) == false)
                                                break;

                                            DataTable objdt = objDataSet.Tables[TableName];
                                            if (objdt.Rows.Count > 0 && i > 1 && objdt.Rows[0][0].ToString().Trim() == "")
                                                break;

                                            if (workbook.Worksheets.Contains(TableName))
                                            {
                                                ClosedXML.Excel.IXLWorksheet worksheet = workbook.Worksheet(TableName);

                                                // Clears contents, formats, comments, validation and
                                                // merges over the whole used range. Rows left over
                                                // from the template therefore cannot remain below
                                                // shorter data.
                                                worksheet.RangeUsed(
                                                    ClosedXML.Excel.XLCellsUsedOptions.Contents
                                                    | ClosedXML.Excel.XLCellsUsedOptions.DataType
                                                    | ClosedXML.Excel.XLCellsUsedOptions.NormalFormats
                                                    | ClosedXML.Excel.XLCellsUsedOptions.ConditionalFormats
                                                    | ClosedXML.Excel.XLCellsUsedOptions.Comments
                                                    | ClosedXML.Excel.XLCellsUsedOptions.DataValidation
                                                    | ClosedXML.Excel.XLCellsUsedOptions.MergedRanges
                                                ).Clear(ClosedXML.Excel.XLClearOptions.AllContents);
                                                int startRow = 0;
                                                var headerrow = worksheet.Cell(startRow + 1, 1);

                                                //Export the header
                                                for (int c = 0; c < objdt.Columns.Count; c++)
                                                {
                                                    // Column names go into sheet row 1. ClosedXML cells
                                                    // are 1-based, so table column c lands in sheet
                                                    // column c + 1.
                                                    worksheet.Cell(1, c + 1).Value = objdt.Columns[c].ColumnName;
                                                }

                                                // Populate the data
                                                int r = 1;
                                                // r starts at 1, so data row k (0-based) is written
                                                // to sheet row k + 2. Three data rows fill sheet
                                                // rows 2 to 4.
                                                foreach (DataRow row1 in objdt.Rows)
                                                {
                                                    for (int c = 0; c < row1.ItemArray.Length; c++)
                                                    {
                                                        worksheet.Cell(r + 1, c + 1).Value = row1.ItemArray[c];
                                                    }
                                                    r++;
                                                }
                                            }
                                            // i advances even when the template has no sheet for
                                            // this table, so the walk goes on to the next
                                            // detail_sN.
                                            i = i + 1;
                                        }
                                        TableName = null;
                                        // Saves the filled template over mydownloadfilepath, which
                                        // replaces the file deleted above.
                                        workbook.SaveAs(mydownloadfilepath);
                                        workbook.Dispose();						
                                        workbook = null;

                                    }
                                    else
                                    {

                                        //Load N Save to Xml file.
                                        System.Xml.XmlDocument myXMLDoc = new System.Xml.XmlDocument();
                                        // XML spreadsheet overlay. The just-exported file supplies
                                        // the first worksheet's Table and its Styles, and the
                                        // stored template supplies everything else.
                                        myXMLDoc.Load(ExcelPath + fileName);

                                        System.Xml.XmlDocument myNewXMLDoc = new System.Xml.XmlDocument();
                                        myNewXMLDoc.Load(TemplatePath + objcommon.PFString(myds.Tables[0].Rows[0]["RptFileName"]));
                                        
                                        //If Exisitng Excel Series Name is detail_s1 then Replace the Table Data 
                                        if (myNewXMLDoc["Workbook"]["Worksheet"].Attributes[0].Value == "detail_s1")
                                        {
                                            XmlNode workSheetNode = myNewXMLDoc["Workbook"]["Worksheet"];
                                            // RemoveAll drops attributes as well as children, so
                                            // the ss:Name attribute has to be added back before
                                            // the imported Table is appended.
                                            workSheetNode.RemoveAll();

                                            //append new attribute 
                                            myNewXMLDoc.CreateElement("Worksheet", myNewXMLDoc.DocumentElement.NamespaceURI);
                                            // The attribute is created with the qualified name
                                            // ss:Name in the document element's namespace, which
                                            // keeps the sheet name the later check looks for.
                                            XmlAttribute Att = myNewXMLDoc.CreateAttribute("ss:Name", myNewXMLDoc.DocumentElement.NamespaceURI);
                                            Att.Value = "detail_s1";
                                            workSheetNode.Attributes.Append(Att);
                                            Att = null;


                                            //Replace Table Node
                                            XmlNode newSheetNode = myXMLDoc["Workbook"]["Worksheet"]["Table"];
                                            // ImportNode with deep = true copies the export's
                                            // whole Table subtree into the template document,
                                            // because a node from one XmlDocument cannot be
                                            // appended to another.
                                            XmlNode newSheetNodeImported = myNewXMLDoc.ImportNode(newSheetNode, true);
                                            workSheetNode.AppendChild(newSheetNodeImported);


                                            //Repalce Style Area.
                                            workSheetNode = myNewXMLDoc["Workbook"]["Styles"];
                                       
                                            // Each export style with an ss:ID that is not already
                                            // in the template's Styles text is appended. Styles
                                            // without ss:ID are skipped, and on a duplicate ID the
                                            // template's style wins. For example, if the export
                                            // has s21 and s22 and the template has s21, only s22
                                            // is copied.
                                            string line = "";
                                            for (int st = 0; st < myXMLDoc["Workbook"]["Styles"].ChildNodes.Count; st++)
                                            {
                                                newSheetNode = myXMLDoc["Workbook"]["Styles"].ChildNodes[st];
                                                line = "";
                                                if (newSheetNode.Attributes["ss:ID"] != null)
                                                {
                                                    line = newSheetNode.Attributes["ss:ID"].Value;
                                                    if (line != "" && myNewXMLDoc["Workbook"]["Styles"].InnerXml.ToString().IndexOf("ss:ID=\"" + line + "\"") != -1)
                                                    {
                                                        line = "";
                                                    }
                                                }
                                                if (line != "")
                                                {
                                                    newSheetNodeImported = myNewXMLDoc.ImportNode(newSheetNode, true);
                                                    workSheetNode.AppendChild(newSheetNodeImported);
                                                }

                                            }
                                            line = null;

                                            //Repalce Second table data loop
                                            if (myNewXMLDoc["Workbook"]["Worksheet"].NextSibling != null && myNewXMLDoc["Workbook"]["Worksheet"].NextSibling.ChildNodes != null)
                                            {
                                                workSheetNode = (XmlElement)myNewXMLDoc["Workbook"]["Worksheet"].NextSibling;
                                                if (workSheetNode.Attributes[0].Value.IndexOf("{dtls}") != -1)
                                                {
                                                    workSheetNode.Attributes[0].Value = workSheetNode.Attributes[0].Value.Replace("{dtls}", "");
                                                    if (myNewXMLDoc["Workbook"]["Worksheet"].NextSibling.ChildNodes.Count > 0)
                                                    {
                                                        // The sheet's Table is searched for among the first
                                                        // three children, to step past leading non-Table
                                                        // nodes such as worksheet options.
                                                        workSheetNode = myNewXMLDoc["Workbook"]["Worksheet"].NextSibling.ChildNodes[0];
                                                        if (workSheetNode.Name != "Table" && myNewXMLDoc["Workbook"]["Worksheet"].NextSibling.ChildNodes.Count > 1)
                                                        {
                                                            workSheetNode = myNewXMLDoc["Workbook"]["Worksheet"].NextSibling.ChildNodes[1];
                                                        }
                                                        if (workSheetNode.Name != "Table" && myNewXMLDoc["Workbook"]["Worksheet"].NextSibling.ChildNodes.Count > 2)
                                                        {
                                                            workSheetNode = myNewXMLDoc["Workbook"]["Worksheet"].NextSibling.ChildNodes[2];
                                                        }
                                                        if (workSheetNode.Attributes.Count > 1 && workSheetNode.Attributes[1].Name == "ss:ExpandedRowCount")
                                                        {
                                                            // ExpandedRowCount is raised to 999999999 so the
                                                            // declared row count is not smaller than the rows
                                                            // appended below.
                                                            workSheetNode.Attributes[1].Value = "999999999";
                                                        }
                                                        XmlNode siblingNode = null;
                                                        // Starting at the first Row, the walk steps over up
                                                        // to 100 following siblings and stops at the last
                                                        // one if fewer exist. With three rows it stops at
                                                        // the third; with 150 rows it stops at the 101st.
                                                        newSheetNode = ((XmlElement)workSheetNode)["Row"];
                                                        if (newSheetNode != null)
                                                        {
                                                            //Move down by 100 from header row
                                                            for (int k = 0; k < 100; k++)
                                                            {
                                                                siblingNode = newSheetNode.NextSibling;
                                                                if (siblingNode == null)
                                                                {
                                                                    siblingNode = newSheetNode;
                                                                    break;
                                                                }
                                                                else
                                                                {
                                                                    newSheetNode = siblingNode;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            siblingNode = newSheetNode;
                                                        }
                                                        //Repeat the same row
                                                        for (int r = 0; r < objDataSet.Tables[0].Rows.Count; r++)
                                                        {
                                                            // The chosen row is cloned once per row of
                                                            // Tables[0]. With 50 rows, 50 copies are appended to
                                                            // the end of the Table. The clones repeat the
                                                            // template's row content, not data values.
                                                            workSheetNode.AppendChild(siblingNode.Clone());
                                                        }
                                                    }
                                                }
                                            }

                                            // Writes the merged template over the exported file in
                                            // the dated folder, keeping the same name.
                                            myNewXMLDoc.Save(ExcelPath + fileName);
                                        }
                                        myNewXMLDoc = null;
                                        myXMLDoc = null;
                                    }
                                }
                            }
                        }
                        // fileName is non-empty after a build, so totalrows takes the scheduler
                        // row count here.
                        if((fileName!=null && fileName!=""))
                            totalrows = sRows;                        
                        
                    }
                    else
                    {
                        totalrows = sRows;
                    }
                }
                else
                {
                    totalrows = sRows;
                }

                // With more than 1000 rows, report type EXCEL and no ZIP in the link type, EXCEL
                // becomes EXCELZIP and XLT becomes XLTZIP, and IsSummaryExcel is set. For example,
                // 1500 rows with "XLT" gives "XLTZIP". Other link types are left unchanged.
                if (objDataSet.Tables[0].Rows.Count > MaxRowCount && LsReportType == "EXCEL" && downloadlink.IndexOf("ZIP") == -1)
                {
                    if (downloadlink == "EXCEL" || downloadlink == "XLT")
                    {
                        IsSummaryExcel = "Y";
                        downloadlink = downloadlink + "ZIP";
                    }
                }

                // Only ZIP, XLTZIP and EXCELZIP lead to compression, and only when the output file
                // exists. A missing file skips compression without any error.
                if (downloadlink == "ZIP" || downloadlink == "XLTZIP" || downloadlink == "EXCELZIP")
                {
                    if (System.IO.File.Exists(mydownloadfilepath))
                    {
                        FileCompressDecompress iwseccompressdecompress = new FileCompressDecompress();
                        // The zip folder is WPMiscPath\FTPExport\<property>\. It is passed by ref,
                        // so CompressFile may change it. On failure LsErrorCode is set but the
                        // method continues. On success only fileName gets ".ZIP" appended.
                        string LsMyZip = System.Configuration.ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\FTPExport\\" + property_id + "\\";
                        if (!System.IO.Directory.Exists(LsMyZip))
                        {
                            System.IO.Directory.CreateDirectory(LsMyZip);
                        }

                        if (!iwseccompressdecompress.CompressFile(mydownloadfilepath, ref LsMyZip, "ZIP"))
                        {
                            LsErrorCode = "Failed: to compressed the output file " + fileName;
                        }
                        else
                        {
                            fileName = fileName + ".ZIP";
                        }
                        LsMyZip = null;
                    }
                }
                // SENDING OF MAIL
                string downloadLink = "";
                // The template search order is <property>_ReportSchedulerEmailFormat.xml, then
                // <chain>_ReportSchedulerEmailFormat.xml, then the plain file, all in
                // LsApplicationPath + "Common\". LsApplicationPath must end with a separator. If
                // all three are missing, ReadXml throws and the method returns false.
                string filename = "ReportSchedulerEmailFormat.xml";
                
                if (File.Exists(LsApplicationPath + "Common\\" + Lsproperty_id + "_" + filename))
                {
                    dsEmailTempl.ReadXml(LsApplicationPath + "Common\\" + Lsproperty_id + "_" + filename);
                }
                else if (File.Exists(LsApplicationPath + "Common\\" + LsChainID + "_" + filename))
                {
                    dsEmailTempl.ReadXml(LsApplicationPath + "Common\\" + LsChainID + "_" + filename);
                }
                else
                {
                    dsEmailTempl.ReadXml(LsApplicationPath + "Common\\" + filename);
                }
                // The first table is renamed "Report" because the subject and body are later read
                // from Tables["Report"].Rows[0] (MAILSUBJECT, MAILBODY).
                dsEmailTempl.Tables[0].TableName = "Report";

                if (dsEmailTempl != null)
                {
                    DataSet dsReport=null;
                    if (dsReport == null)
                        dsReport = objservice.FetchReportPath("sprocdb..get_schedule_reportpath", new object[] { "@property_id", "@action_flag", "@sequence_no" }, new object[] { Lsproperty_id, "AD", Lisequence_no });

                    UrlParameters myparam = new UrlParameters();
                    myparam.ChainID = LsChainID;
                    myparam.PropertyID = Lsproperty_id;
                    // The link expires at the first row's expiry_date. With no row it expires now.
                    myparam.ExpiryDate = (dsReport.Tables[0].Rows.Count > 0) ? Convert.ToDateTime(dsReport.Tables[0].Rows[0]["expiry_date"]) : DateTime.Now;
                    myparam.FileType = LsReportType;
                    // The path is relative to the scheduler root and carries only the file name of
                    // mydownloadfilepath, recomputed with today's date in yyyyMMdd form.
                    myparam.FilePath = "\\Scheduler\\" + Lsproperty_id + "\\" + DateTime.Now.ToString("yyyyMMdd") + "\\" + Path.GetFileName(mydownloadfilepath);
                    // When set, the name format gets the extension appended, so "Daily Sales"
                    // becomes "Daily Sales.xlsx". An absent or blank format gives "".
                    myparam.FileNameFormat = (dsReport.Tables[1].Rows.Count > 0 && Convert.ToString(dsReport.Tables[1].Rows[0]["file_name_format"]) != "") ? Convert.ToString(dsReport.Tables[1].Rows[0]["file_name_format"]) + ExcelExtansion : "";
                    string link = JsonConvert.SerializeObject(myparam);
                    // The JSON form of myparam is encrypted and placed as the ID query value, so
                    // the download page must decrypt and deserialize it into the same shape.
                    link = EncryptString(link);

                    // The same link is returned to the caller through LsDownLink and substituted
                    // for [LINK] in the body.
                    downloadLink = System.Configuration.ConfigurationManager.AppSettings["WishUrl"].ToString() + "/Common/Report/frmdownload.aspx?ID=" + link + "&SCHEDULEFLAG=RS";
                    LsDownLink = downloadLink;
                    
                    string reportname1;
                    reportname1 = "";
                    // The name shown in the subject and body is vo_function from table 1 when it
                    // is present and non-empty. Otherwise myreportname is used.
                    if (dsReport.Tables[1].Rows.Count > 0 && Convert.ToString(dsReport.Tables[1].Rows[0]["vo_function"]) != "")
                    {
                        reportname1 = Convert.ToString(dsReport.Tables[1].Rows[0]["vo_function"]);
                    }
                    else
                    {
                        reportname1 = myreportname;
                    }

                    // For transaction codes PR, VR, VP, FN, EA and AD the subject is
                    // LsTransSubject. All others take MAILSUBJECT from the template.
                    if (Lstransaction == "PR" || Lstransaction == "VR" || Lstransaction == "VP" || Lstransaction == "FN" || Lstransaction == "EA" || Lstransaction == "AD")
                    {
                        mailText = objcommon.PFString(LsTransSubject);
                    }
                    else
                    {
                        mailText = objcommon.PFString(dsEmailTempl.Tables["Report"].Rows[0]["MAILSUBJECT"]);
                    }

                    // For any type except BULKMAIL, a requested subject is appended after ": ".
                    // Without one, the name and description are appended. For example, "Scheduled
                    // Report" with vo_function "Sales" and description "Daily" becomes "Scheduled
                    // Report Sales-Daily".
                    if(LsReportType!="BULKMAIL")
                    {

                        if (objcommon.PFString(LsEmailSubjectReq) != "")
                            mailText = mailText + ": " + objcommon.PFString(LsEmailSubjectReq);
                        else
                            mailText = mailText + " " + reportname1.Trim() + "-" + LsReportDesc;
                    }

                    mailBody = objcommon.PFString(dsEmailTempl.Tables["Report"].Rows[0]["MAILBODY"]);
                    // Replace is case-sensitive, so placeholders must match exactly. [DATE]
                    // becomes the creation date in LsDateFormat plus its short time.
                    mailBody = mailBody.Replace("[DATE]", objcommon.PFDateFormat(Ldtcreation_on,LsDateFormat) + " " + Ldtcreation_on.ToShortTimeString());
                    mailBody = mailBody.Replace("[NAME]", reportname1 + " - " + LsReportDesc);
                    mailBody = mailBody.Replace("[USERNAME]", LsUserName);
                    mailBody = mailBody.Replace("[LINK]", downloadLink);
                    mailBody = mailBody.Replace("[PROPERTYNAME]", LsPropertyName);
                    // CRLF is turned into <br> after all substitutions, so line breaks inside
                    // substituted values are converted as well.
                    mailBody = mailBody.Replace("\r\n", "<br>");

                    // The recipient-side user address falls back to the property address. When
                    // SMTPUserName is configured as empty and an address exists, that address also
                    // becomes the sender. A missing SMTPUserName key throws.
                    if (LsUserEmail == "")
                    {
                        LsUserEmail = LsPropertyEmailId;
                    }
                    if (ConfigurationManager.AppSettings["SMTPUserName"].ToString() == "" && LsUserEmail != "")
                    {
                        mailFrom = LsUserEmail;
                    }

                    string responseText = "";
                    string isResponse = "";
                    string UserId = LsUserID;
                    string PropertyId = Lsproperty_id;
                    // Logged before the send, so the attempt is recorded even if the send throws.
                    fWriteToLog("ReportRender Email-Sending : " + LsEmailID, System.Diagnostics.EventLogEntryType.Information, "B", 0L);
                    // A one-element array with a null entry, passed unchanged to MailDetails.
                    object[] myParm = new object[1];

                    clsWishMailSender clsMail = null;
                    clsMail = new clsWishMailSender(objcommon.LogParameters(UserId, PropertyId, ModuleID, LsProductId, LsChainID));
                    {
                        bool isSMTPMailSent = false;


                        // An empty recipient skips sending entirely. It is then logged as not
                        // sent, but it is no failed send.
                        if (LsEmailID != "")
                        {
                            // The SMTP response or error text is returned through responseText and
                            // used in the log record and the failure checks below.
                            isSMTPMailSent = clsMail.SendMail_SMTP(LsEmailID, LsEmailID_CC, mailFrom, mailText, mailBody, smtpserver, "PDF", DateTime.Now.ToString(), LsUserEmail, LsProductId, ModuleID, "", ref responseText);
                        }

                        if (isSMTPMailSent)
                        {
                            isResponse = "Y";
                        }
                        else
                        {
                            isResponse = "N";
                        }
                        // Fourteen fields joined by FcDivider in a fixed order. The order is
                        // status Y or N, response, to, cc, from, subject, body, business date,
                        // module, category, transaction type, number, date, and external/internal
                        // flag. Changing the order changes the meaning of each position for
                        // MailDetails.
                        string CmailDetail = isResponse + FcDivider + responseText + FcDivider + LsEmailID + FcDivider + LsEmailID_CC + FcDivider + objcommon.PFString(mailFrom)   
                            + FcDivider + mailText + FcDivider + mailBody + FcDivider + LsDateBusiness
                            + FcDivider + ModuleID + FcDivider + LsEmailCat + FcDivider + LsTransType + FcDivider + LsTransNo + FcDivider + LsTransDate + FcDivider + LsEmailExtInt;  
                        MailDetails(CmailDetail, myParm, PropertyId, UserId, LsDateBusiness);

                        // Bulk mail also writes a scheduler log row with status S or F. For
                        // example: "Sent <name> Account Id: A1, Email Id: a@b", or on failure the
                        // same message with ", Error: " and the response text added.
                        if (LsReportType == "BULKMAIL")
                        {
                            string processStatus;
                            string reportMessage = "";
                            string accountMessage = "Account Id: " + LsAccountID + ", Email Id: " + LsEmailID;
                            if (isSMTPMailSent)
                            {
                                reportMessage = "Sent " + myreportname;
                                processStatus = "S";
                            }
                            else
                            {
                                reportMessage = "Failed to Sending " + myreportname;
                                accountMessage = accountMessage + ", Error: " + responseText;
                                processStatus = "F";
                            }
                            reportMessage = reportMessage + " " + accountMessage;

                            objservice.InsertSchedulerLog(PropertyId, Lisequence_no, processStatus, reportMessage, downloadLink);
                        }

                        // Logging ReportRender Status
                        if (isSMTPMailSent)
                        {
                            totalrows = 1;
                        }
                        else if (LsEmailID != "")
                        {
                            totalrows = 0;
                            fWriteToLog("ReportRender SendMail Failed : " + responseText, System.Diagnostics.EventLogEntryType.Error, "B", 0L);

                            // Clearing LsErrorCode here also discards any zip failure message set
                            // earlier.
                            LsErrorCode = null;

                            // Unlike the subject rule above, AD is not exempt here. For all other
                            // codes a connection failure returns false with R004. Any other
                            // response also returns false, unless it contains "Mailbox
                            // unavailable" or "Unable to send to a recipient"; then the method
                            // falls through and returns true with LsErrorCode null.
                            if (Lstransaction != "PR" && Lstransaction != "VR" && Lstransaction != "VP" && Lstransaction != "FN" && Lstransaction != "EA")
                            {
                                if (responseText.IndexOf("Unable to connect to the remote server") != -1)
                                {
                                    LsErrorCode = "[R004] - Email sending failed. " + responseText;

                                    return false;
                                }
                                else if (responseText.IndexOf("Mailbox unavailable") == -1 && responseText.IndexOf("Unable to send to a recipient") == -1)
                                {
                                    LsErrorCode = "[R004] - Email sending failed. " + responseText;

                                    return false;
                                }
                            }
                        }


                        myParm = null;
                    }
                    downloadLink = null;
                    link = null;
                }
            }
            catch (Exception e)
            {
                // Exceptions are written to the console and returned as the error, so the run
                // is logged as failed.
                Console.WriteLine("Error in MyReport: " + e.Message);
                // The message goes into LsErrorCode, which replaces any earlier zip error.
                LsErrorCode = "Error in MyReport: " + e.Message;
                return false;
            }
            finally
            {
                // The finally block runs on every return inside the try, including the mail
                // failure returns, so the dataset is always disposed.
                objDataSet?.Dispose();

                objcom = null;
                objcommon = null;
            }

            // Reached after any successful send, a skipped send with an empty recipient, or a
            // recipient-side mail failure. LsErrorCode may still hold a zip failure.
            return true;
        }      

        
    }
}

#endregion
