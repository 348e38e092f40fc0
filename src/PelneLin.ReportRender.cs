/*
 * Renders one scheduled report with Crystal Reports from a caller-supplied DataSet, writes it to a
 * file and then mails, files or zips it. ReportRender resolves and loads the report file, fills
 * the logo, signature and attachment image formulas, applies formula overrides from
 * LsReportFormat, and binds the data to the report and its subreports. For bulk mail it loops once
 * per selected account, filtering the first table down to that account's rows before each export.
 * After each export it either fills an XML mail template, builds an encrypted download link and
 * sends the mail, or moves purge reports into their archive folders, or zips an export. Results
 * come back through the bool return and the ref parameters LsErrorCode, LsDownLink and
 * Lslogfilepath.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Net.Mail;
using System.ServiceProcess;
using System.IO;
using System.Diagnostics;
using System.Configuration;
using System.Linq;
using BELVANO.WISHCommonFunction;

using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;

using GemBox.Spreadsheet;

using ClosedXML.Excel;

namespace PelneLin
{
    public partial class PelneLin : ServiceBase
    {
        /// <summary>
        /// Returns false when the report file cannot be resolved, when a PREVIEW fails the
        /// row-count test, or when a mail send fails in one of the ways that stop processing;
        /// otherwise it returns true. Exceptions other than ThreadAbortException are logged and
        /// rethrown. An empty or null first-table result skips all rendering and still returns true
        /// with LsErrorCode untouched. LsDownLink and Lslogfilepath are only written when the
        /// mail/link branch runs. In bulk mail they hold the values from the last account
        /// processed.
        /// </summary>
        public bool ReportRender(DataSet LdsOutput
            ,DataSet LsReportFormat
            ,string LsReportId
            ,string LsReportId_Org
            ,string LsReportDesc
            ,string LsPropertyID
            ,string LsUser_ID
            ,string LsChainID
            ,string LsModuleId
            ,string LsProductId
            ,string LsReportType
            ,string LsReportName
            ,string LsEmailID
            ,string LsEmailID_CC
            ,string LsLang
            ,string LsCultureName
            ,string LsReportCultureName
            ,int LiReportCulturePrint
            ,int LiDecimalDigit
            ,int LiFxDecimalDigit
            ,string LsUserName
            ,string LsUserEmail
            ,string LsPropertyName
            ,string LsPropertyEmailId
            ,string Lsform_id
            ,string Lsvo_function
            ,string LsDateFormat
            ,string LsDateBusiness
            ,string LsEmailFormatReq
            ,string LsDataFilter
            ,string LsFileName
            ,string LsExportTypeReq
            ,string LsEmailSubjectReq
            ,string LsExportZIPReq
            ,string LsCredit_flag
            ,string LsEmailCat
            ,string LsTransType
            ,string LsTransNo
            ,string LsTransDate
            ,string LsEmailExtInt
            ,string LsReportLocation
            ,string LsReportPropertyName
            ,string LsApplicationPath
            ,string LsTemplateTag
            ,string LsDownloadType
            ,string LsQueueID
            ,string LsIsReportTemplate
            ,string LsFileType
            ,string LsIsExcelXML
            ,string LsDefaultExcelExtension
            ,string LsSplitDataColumn
            ,string[] LsReportXMLData
            ,DateTime Ldtcreation_on
            , ref string LsErrorCode
            , ref string LsDownLink
            , ref string Lslogfilepath
            , string Lsexport_to
            , string Lsexport_path
            , string LsEmailPlaceholderParam
            , string LsEmailPlaceholderValue
            , string LsTemplateId
            , string Lsemail_content_default
            , string Lsemail_content
            , string LsEmailSubjectFromDB
            , int Lisequence_no
            , string LsScheduleId
            , string LsNoOfDays
            )
        {
            // Scheduler log status for bulk mail only. It becomes "S" or "F" for each account and
            // goes to InsertSchedulerLog together with FsScheduleLogMessage.
            string FsScheduleLogStatus = "F";
            string FsScheduleLogMessage = "";
            DataSet LdsOutput1= null;
            String ls_logo_file_name = "";
            String ls_pdf_signature_file_name_1 = "";
            String ls_pdf_signature_file_name_2 = "";
            String ls_pdf_signature_file_name_3 = "";
            String ls_pdf_signature_file_name_4 = "";
            String ls_pdf_signature_file_name_5 = "";
            String ls_scan_doc = "";
            // Reused as a found/not-found flag for each formula-field search. It starts at 0 for
            // the logo search and is reset to 0 before each signature and attachment search, so an
            // earlier hit cannot carry over.
            int logofield = 0;
            int fieldcount_sft=0;
            string[] LsEmailPlaceholderParamArr;
            string[] LsEmailPlaceholderValueArr;
            // Holds the render folder at first and becomes the full exported file path once the
            // file name is appended. LsReportRendFolderPath2 keeps the bare folder for the
            // download link and the purge moves.
            string LsReportRendFolderPath = "";
            string LsReportRendFolderPath2 = "";
            string LsReportFullPath = null;
            string LsReportPath = null;
            Common oCom = null;
            // Stays empty unless the schedule id below sets "EA" or "FN". The code compares it
            // against several other codes when it chooses templates, subjects and placeholders.
            string ls_vo_function_code = "";
            string mailNumber = "";
            string mailAmount = "";
            string poNumber = "";
            string poDate = "";
            string comments = "";
            string LsNoOfDaysVal = "";
            string Ls_final_mail_subject = "";
            string Ls_final_mail_subject2 = "";
            string Ls_final_mail_body = "";
            // Taken once when the method starts, in yyyyMMdd form. It only prefixes the
            // purge-report file names, so a run that crosses midnight keeps the earlier date.
            string Ls_today_date = System.DateTime.Now.ToString("yyyyMMdd");
            string Ls_filename_TL = "";
            string Ls_filename_LP = "";
            string Ls_report_repod_path_TL = "";
            string Ls_report_repod_path_LP = "";
            // Copy of the property name that the RF branch puts into the [Hotel Name] placeholder.
            // The RFQ fields below are substituted only for the RF function code and stay empty
            // strings unless something sets them.
            string LsPropertyName_HD = LsPropertyName;

            string LsRFQSupplierName = "";
            string LsRFQReferrelNo = "";
            string LsRFQReferrelAdd = "";
            string LsRFQReferrelCity = "";
            string LsRFQReferrelPhone = "";
            string LsRFQCreatedOn = "";
            string LsRFQExpectedDate = "";
            string LsRFQExpectedTime = "";

            // Created inside the try and always disposed in the finally block, whether the method
            // returns, throws or succeeds.
            ReportDocument LsReportDoc = null;
            try
            {
                // Only these two schedule ids set a function code. That code later selects the mail
                // template, the subject source and the [Days] placeholder.
                if (LsScheduleId == "#EXPITEM")
                {
                    ls_vo_function_code = "EA";
                    LsNoOfDaysVal = LsNoOfDays;
                }
                else if (LsScheduleId == "#FSSAIDT")
                {
                    ls_vo_function_code = "FN";
                    LsNoOfDaysVal = LsNoOfDays;
                }

                LsReportDoc = new ReportDocument();
                // A report culture left empty falls back to the user culture. The result is used
                // both to pick the culture-specific report file and to set the thread culture.
                if (LsReportCultureName == "" && LsCultureName != "")
                {
                    LsReportCultureName = LsCultureName;
                }

                oCom = new Common();
                // This copies the reference, not the data. Clearing and merging
                // LdsOutput1.Tables[0] in the bulk-mail loop therefore changes the DataSet the
                // caller passed in.
                LdsOutput1 = LdsOutput;

                // Row-count threshold for PREVIEW. With the nested tests below, errorR002 is
                // returned only when the first table's row count is at least this value while also
                // no greater than it.
                int cnt_rec_bfr_pdf = 999999990;

                // No data means nothing is rendered or mailed. Control falls straight to the
                // finally block and the method returns true.
                if (LdsOutput1 != null && LdsOutput1.Tables[0].Rows.Count > 0)
                {
                    if (LsReportType == "PREVIEW")
                    {
                        if (LdsOutput1.Tables[0].Rows.Count <= cnt_rec_bfr_pdf && cnt_rec_bfr_pdf != 0)
                        {
                            if (LdsOutput1.Tables[0].Rows.Count <= 0 || LdsOutput1.Tables[0].Rows.Count >= cnt_rec_bfr_pdf)
                            {
                                LsErrorCode = "errorR002";
                                return false;
                            }
                        }
                    }

                    // This inner handler catches only ThreadAbortException. Every other exception
                    // passes to the outer handler, which logs it and rethrows it.
                    try
                    {
                        bool bIsMultiSubreport;

                        DataSet LsOutputClone;
                        // Stays 1 for every non-bulk run, so the per-account loop below makes
                        // exactly one pass over the full data.
                        int TotalFinalRecCount = 1;
                        DataTable LdtBulkMail = null;
                        string LsIsMailFromDataBase = "N";
                        string LsBulkMailColumn = "NO_COL";
                        string LsBulkMailEmailColumn = null;
                        object[] objParams;

                        string LsAccountId;

                        // Changes the culture of the current thread, not just this report, when
                        // LiReportCulturePrint is 1. CreateSpecificCulture throws for an unknown
                        // culture name, which the outer handler logs and rethrows.
                        if (LiReportCulturePrint == 1)
                        {
                            System.Globalization.CultureInfo CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(LsReportCultureName);
                            System.Threading.Thread.CurrentThread.CurrentCulture = CurrentCulture;
                            CurrentCulture = null;
                        }

                        if (LsReportDoc != null)
                        {
                            LsReportDoc.Dispose();
                            LsReportDoc = null;
                        }

                        if (LsReportDoc == null)
                        {
                            LsReportDoc = new ReportDocument();
                        }

                        // The report name defaults to the report id. It then feeds the output file
                        // name, the purge-report checks and the mail subject.
                        if (LsReportName == "")
                        {
                            LsReportName = LsReportId;
                        }

                        // Every path below is built by plain concatenation, so a non-empty
                        // LsApplicationPath passed in must already end with a backslash. The
                        // configured value gets one appended here.
                        if (LsApplicationPath == "")
                        {
                            LsApplicationPath = ConfigurationManager.AppSettings["WishPath"].ToString();
                            LsApplicationPath = LsApplicationPath + "\\";
                        }

                        LsReportFullPath = oCom.GetReportPath(LsApplicationPath, LsModuleId, 1);


                        // LsErrorCode is cleared first so that GetReportFile's ref output alone
                        // decides failure. Any non-null value afterwards is logged together with
                        // the returned path, and the method returns false.
                        LsErrorCode = null;
                        LsReportPath = oCom.GetReportFile(LsReportFullPath, LsChainID, LsPropertyID, LsReportId, LsReportCultureName, LsCultureName, ref LsErrorCode);
                        if (LsErrorCode != null)
                        {
                            fWriteToLog("ReportRender File not found : " + LsReportPath, EventLogEntryType.Error, "B", 0);
                            return false;
                        }
                        fWriteToLog("ReportRender Report File Path : " + LsReportPath, EventLogEntryType.Information, "B", 0);

                        LsReportDoc.Load(LsReportPath);

                        // The logo defaults to "<property id>.jpg" in Common\PropertyLogo, so
                        // property P1 looks for P1.jpg and falls back to unchecked.jpg. If neither
                        // file exists, the report's own Logo formula is left as designed.
                        if (ls_logo_file_name == "")
                        {
                            ls_logo_file_name = LsPropertyID + ".jpg";
                        }

                        if (System.IO.File.Exists(LsApplicationPath + "Common\\PropertyLogo\\" + ls_logo_file_name.Trim()) == false)
                        {
                            ls_logo_file_name = "unchecked.jpg";
                        }

                        if (System.IO.File.Exists(LsApplicationPath + "Common\\PropertyLogo\\" + ls_logo_file_name.Trim()) == true)
                        {
                            // Scans the formula fields by name so the Logo formula is assigned
                            // only when the report actually defines one.
                            fieldcount_sft = LsReportDoc.DataDefinition.FormulaFields.Count;
                            for (int fieldCnt = 0; fieldCnt < fieldcount_sft; fieldCnt++)
                            {
                                if (LsReportDoc.DataDefinition.FormulaFields[fieldCnt].Name == "Logo")
                                {
                                    logofield = 1;
                                    break;
                                }
                            }

                            if (logofield == 1)
                            {
                                // The formula text is a quoted string literal holding the full
                                // image path followed by CRLF. For example, app path C:\App\ and
                                // logo P1.jpg give "C:\App\Common\PropertyLogo\P1.jpg".
                                LsReportDoc.DataDefinition.FormulaFields["Logo"].Text = "\"" + LsApplicationPath + "Common\\PropertyLogo\\" + ls_logo_file_name.Trim() + "\"\r\n";
                            }
                        }

                        // These report ids are compared in upper case, so they match in any
                        // casing. The first row of Tables[0] must then carry all five approval
                        // columns and their signature-image columns, or the DataRow indexer
                        // throws.
                        if (LsReportId.ToUpper() == "INV005" || LsReportId.ToUpper() == "SPO01" || LsReportId.ToUpper() == "GL20R_01" || LsReportId.ToUpper() == "AP01R_04" || LsReportId.ToUpper() == "AP01R_05" ||
                            LsReportId.ToUpper() == "INV064" || LsReportId.ToUpper() == "INV064A" || LsReportId.ToUpper() == "INV064B" || LsReportId.ToUpper() == "INV068")
                        {
                            // The approver value itself is tried as the file name first, and a
                            // non-empty sig_image_file_name replaces it. Approver U01 with no
                            // image name looks for a file named "U01"; with image name u01.png it
                            // looks for "u01.png". A database null reads as DBNull, whose ToString
                            // is empty.
                            if (LdsOutput1.Tables[0].Rows[0]["first_approval_by"] != null)
                            {
                                ls_pdf_signature_file_name_1 = LdsOutput1.Tables[0].Rows[0]["first_approval_by"].ToString().Trim();
                                if (ls_pdf_signature_file_name_1 != "")
                                {
                                    if (LdsOutput1.Tables[0].Rows[0]["first_sig_image_file_name"].ToString().Trim() != "")
                                    {
                                        ls_pdf_signature_file_name_1 = LdsOutput1.Tables[0].Rows[0]["first_sig_image_file_name"].ToString().Trim();
                                    }
                                }
                            }

                            // An empty or missing file name falls back to Default.jpg in the
                            // user-image folder. If Default.jpg is absent too, Signature1 keeps
                            // its designed text.
                            if (System.IO.File.Exists(LsApplicationPath + "PROLIFIC\\ADMI\\" + "OriginalUserImages" + "\\" + ls_pdf_signature_file_name_1.Trim()) == false)
                            { ls_pdf_signature_file_name_1 = "Default.jpg"; }

                            // Reset so that the Signature1 search starts fresh and is not affected
                            // by the Logo search result.
                            logofield = 0;
                            if (System.IO.File.Exists(LsApplicationPath + "PROLIFIC\\ADMI\\" + "OriginalUserImages" + "\\" + ls_pdf_signature_file_name_1.Trim()) == true)
                            {
                                fieldcount_sft = LsReportDoc.DataDefinition.FormulaFields.Count;
                                for (int fieldCnt = 0; fieldCnt < fieldcount_sft; fieldCnt++)
                                {
                                    if (LsReportDoc.DataDefinition.FormulaFields[fieldCnt].Name == "Signature1")
                                    {
                                        logofield = 1;
                                        break;
                                    }
                                }

                                if (logofield == 1)
                                {
                                    LsReportDoc.DataDefinition.FormulaFields["Signature1"].Text = "\"" + LsApplicationPath + "PROLIFIC" + "\\" + "ADMI" + "\\" + "OriginalUserImages" + "\\" + ls_pdf_signature_file_name_1.Trim() + "\"\r\n";
                                }
                            }

                            // Second approver, resolved exactly like the first: approver value,
                            // then image-file override, then Default.jpg. It is written only if
                            // the report has a Signature2 formula.
                            if (LdsOutput1.Tables[0].Rows[0]["second_approval_by"] != null)
                            {
                                ls_pdf_signature_file_name_2 = LdsOutput1.Tables[0].Rows[0]["second_approval_by"].ToString().Trim();
                                if (ls_pdf_signature_file_name_2 != "")
                                {
                                    if (LdsOutput1.Tables[0].Rows[0]["second_sig_image_file_name"].ToString().Trim() != "")
                                    {
                                        ls_pdf_signature_file_name_2 = LdsOutput1.Tables[0].Rows[0]["second_sig_image_file_name"].ToString().Trim();
                                    }
                                }
                            }
                            if (System.IO.File.Exists(LsApplicationPath + "PROLIFIC\\ADMI\\" + "OriginalUserImages" + "\\" + ls_pdf_signature_file_name_2.Trim()) == false)
                            { ls_pdf_signature_file_name_2 = "Default.jpg"; }

                            logofield = 0;
                            if (System.IO.File.Exists(LsApplicationPath + "PROLIFIC\\ADMI\\" + "OriginalUserImages" + "\\" + ls_pdf_signature_file_name_2.Trim()) == true)
                            {
                                fieldcount_sft = LsReportDoc.DataDefinition.FormulaFields.Count;
                                for (int fieldCnt = 0; fieldCnt < fieldcount_sft; fieldCnt++)
                                {
                                    if (LsReportDoc.DataDefinition.FormulaFields[fieldCnt].Name == "Signature2")
                                    {
                                        logofield = 1;
                                        break;
                                    }
                                }
                                if (logofield == 1)
                                {
                                    LsReportDoc.DataDefinition.FormulaFields["Signature2"].Text = "\"" + LsApplicationPath + "PROLIFIC" + "\\" + "ADMI" + "\\" + "OriginalUserImages" + "\\" + ls_pdf_signature_file_name_2.Trim() + "\"\r\n";
                                }
                            }

                            // Third approver, following the same rule as the first two and writing
                            // into Signature3 only when that formula exists.
                            if (LdsOutput1.Tables[0].Rows[0]["third_approval_by"] != null)
                            {
                                ls_pdf_signature_file_name_3 = LdsOutput1.Tables[0].Rows[0]["third_approval_by"].ToString().Trim();
                                if (ls_pdf_signature_file_name_3 != "")
                                {
                                    if (LdsOutput1.Tables[0].Rows[0]["third_sig_image_file_name"].ToString().Trim() != "")
                                    {
                                        ls_pdf_signature_file_name_3 = LdsOutput1.Tables[0].Rows[0]["third_sig_image_file_name"].ToString().Trim();
                                    }
                                }
                            }
                            if (System.IO.File.Exists(LsApplicationPath + "PROLIFIC\\ADMI\\" + "OriginalUserImages" + "\\" + ls_pdf_signature_file_name_3.Trim()) == false)
                            { ls_pdf_signature_file_name_3 = "Default.jpg"; }

                            logofield = 0;
                            if (System.IO.File.Exists(LsApplicationPath + "PROLIFIC\\ADMI\\" + "OriginalUserImages" + "\\" + ls_pdf_signature_file_name_3.Trim()) == true)
                            {
                                fieldcount_sft = LsReportDoc.DataDefinition.FormulaFields.Count;
                                for (int fieldCnt = 0; fieldCnt < fieldcount_sft; fieldCnt++)
                                {
                                    if (LsReportDoc.DataDefinition.FormulaFields[fieldCnt].Name == "Signature3")
                                    {
                                        logofield = 1;
                                        break;
                                    }
                                }
                                if (logofield == 1)
                                {
                                    LsReportDoc.DataDefinition.FormulaFields["Signature3"].Text = "\"" + LsApplicationPath + "PROLIFIC" + "\\" + "ADMI" + "\\" + "OriginalUserImages" + "\\" + ls_pdf_signature_file_name_3.Trim() + "\"\r\n";
                                }
                            }

                            // Fourth approver, following the same rule as the others and writing
                            // into Signature4 only when that formula exists.
                            if (LdsOutput1.Tables[0].Rows[0]["fourth_approval_by"] != null)
                            {
                                ls_pdf_signature_file_name_4 = LdsOutput1.Tables[0].Rows[0]["fourth_approval_by"].ToString().Trim();
                                if (ls_pdf_signature_file_name_4 != "")
                                {
                                    if (LdsOutput1.Tables[0].Rows[0]["fourth_sig_image_file_name"].ToString().Trim() != "")
                                    {
                                        ls_pdf_signature_file_name_4 = LdsOutput1.Tables[0].Rows[0]["fourth_sig_image_file_name"].ToString().Trim();
                                    }
                                }
                            }
                            if (System.IO.File.Exists(LsApplicationPath + "PROLIFIC\\ADMI\\" + "OriginalUserImages" + "\\" + ls_pdf_signature_file_name_4.Trim()) == false)
                            { ls_pdf_signature_file_name_4 = "Default.jpg"; }

                            logofield = 0;
                            if (System.IO.File.Exists(LsApplicationPath + "PROLIFIC\\ADMI\\" + "OriginalUserImages" + "\\" + ls_pdf_signature_file_name_4.Trim()) == true)
                            {
                                fieldcount_sft = LsReportDoc.DataDefinition.FormulaFields.Count;
                                for (int fieldCnt = 0; fieldCnt < fieldcount_sft; fieldCnt++)
                                {
                                    if (LsReportDoc.DataDefinition.FormulaFields[fieldCnt].Name == "Signature4")
                                    {
                                        logofield = 1;
                                        break;
                                    }
                                }
                                if (logofield == 1)
                                {
                                    LsReportDoc.DataDefinition.FormulaFields["Signature4"].Text = "\"" + LsApplicationPath + "PROLIFIC" + "\\" + "ADMI" + "\\" + "OriginalUserImages" + "\\" + ls_pdf_signature_file_name_4.Trim() + "\"\r\n";
                                }
                            }

                            // Fifth approver, following the same rule as the others and writing
                            // into Signature5 only when that formula exists.
                            if (LdsOutput1.Tables[0].Rows[0]["fifth_approval_by"] != null)
                            {
                                ls_pdf_signature_file_name_5 = LdsOutput1.Tables[0].Rows[0]["fifth_approval_by"].ToString().Trim();
                                if (ls_pdf_signature_file_name_5 != "")
                                {
                                    if (LdsOutput1.Tables[0].Rows[0]["fifth_sig_image_file_name"].ToString().Trim() != "")
                                    {
                                        ls_pdf_signature_file_name_5 = LdsOutput1.Tables[0].Rows[0]["fifth_sig_image_file_name"].ToString().Trim();
                                    }
                                }
                            }
                            if (System.IO.File.Exists(LsApplicationPath + "PROLIFIC\\ADMI\\" + "OriginalUserImages" + "\\" + ls_pdf_signature_file_name_5.Trim()) == false)
                            { ls_pdf_signature_file_name_5 = "Default.jpg"; }

                            logofield = 0;
                            if (System.IO.File.Exists(LsApplicationPath + "PROLIFIC\\ADMI\\" + "OriginalUserImages" + "\\" + ls_pdf_signature_file_name_5.Trim()) == true)
                            {
                                fieldcount_sft = LsReportDoc.DataDefinition.FormulaFields.Count;
                                for (int fieldCnt = 0; fieldCnt < fieldcount_sft; fieldCnt++)
                                {
                                    if (LsReportDoc.DataDefinition.FormulaFields[fieldCnt].Name == "Signature5")
                                    {
                                        logofield = 1;
                                        break;
                                    }
                                }
                                if (logofield == 1)
                                {
                                    LsReportDoc.DataDefinition.FormulaFields["Signature5"].Text = "\"" + LsApplicationPath + "PROLIFIC" + "\\" + "ADMI" + "\\" + "OriginalUserImages" + "\\" + ls_pdf_signature_file_name_5.Trim() + "\"\r\n";
                                }
                            }

                            // Unlike the list above, this test is case-sensitive. Only INV005 and
                            // SPO01 in upper case read scan_doc_path. Every other listed report
                            // keeps an empty name, which falls back to
                            // AttachDocuments\Default.jpg.
                            if (LsReportId == "INV005" || LsReportId == "SPO01")
                            {
                                if (LdsOutput1.Tables[0].Rows[0]["scan_doc_path"] != null)
                                {
                                    ls_scan_doc = LdsOutput1.Tables[0].Rows[0]["scan_doc_path"].ToString().Trim();
                                }
                            }


                            if (System.IO.File.Exists(LsApplicationPath + "AttachDocuments" + "\\" + ls_scan_doc.Trim()) == false)
                            { ls_scan_doc = "Default.jpg"; }

                            logofield = 0;
                            if (System.IO.File.Exists(LsApplicationPath + "AttachDocuments" + "\\" + ls_scan_doc.Trim()) == true)
                            {
                                fieldcount_sft = LsReportDoc.DataDefinition.FormulaFields.Count;
                                for (int fieldCnt = 0; fieldCnt < fieldcount_sft; fieldCnt++)
                                {
                                    if (LsReportDoc.DataDefinition.FormulaFields[fieldCnt].Name == "Attachment")
                                    {
                                        logofield = 1;
                                        break;
                                    }
                                }

                                if (logofield == 1)
                                {
                                    LsReportDoc.DataDefinition.FormulaFields["Attachment"].Text = "\"" + LsApplicationPath + "AttachDocuments" + "\\" + ls_scan_doc.Trim() + "\"\r\n";
                                }
                            }
                        }
                        else if (LsReportId.ToUpper() == "FNB081" || LsReportId.ToUpper() == "FNB08")
                        {
                            // Only the application root is passed, with no file check. The report
                            // must define recipe_pic, because this assignment uses the name
                            // directly instead of searching for it first.
                            LsReportDoc.DataDefinition.FormulaFields["recipe_pic"].Text = "\"" + LsApplicationPath + "\"\r\n";
                        }
                        else if (LsReportId.ToUpper() == "INV019")
                        {
                            // As with recipe_pic, only the application root is written. The report
                            // must define an item_pic formula.
                            LsReportDoc.DataDefinition.FormulaFields["item_pic"].Text = "\"" + LsApplicationPath + "\"\r\n";
                        }


                        // Each report formula is matched against the FormulaName column wrapped in
                        // braces, and the first matching row wins. Boolean formulas become true
                        // only for "y" or "true" in any case; everything else becomes false. All
                        // other types receive the value as a single-quoted literal, so Net becomes
                        // 'Net'.
                        if (LsReportFormat != null)
                        {
                            if (LsReportFormat.Tables.Contains("Formula"))
                            {
                                foreach (FormulaFieldDefinition oCrystalField in LsReportDoc.DataDefinition.FormulaFields)
                                {
                                    for (int j = 0; j < LsReportFormat.Tables["Formula"].Rows.Count; j++)
                                    {
                                        if (oCrystalField.FormulaName == "{" + LsReportFormat.Tables["Formula"].Rows[j]["FormulaName"].ToString() + "}")
                                        {
                                            if (oCrystalField.ValueType == FieldValueType.BooleanField)
                                            {
                                                if (LsReportFormat.Tables["Formula"].Rows[j]["FormulaValue"].ToString().ToLower() == "y" || LsReportFormat.Tables["Formula"].Rows[j]["FormulaValue"].ToString().ToLower() == "true")
                                                {
                                                    oCrystalField.Text = "true";
                                                }
                                                else
                                                {
                                                    oCrystalField.Text = "false";
                                                }
                                            }
                                            else
                                            {
                                                oCrystalField.Text = "'" + LsReportFormat.Tables["Formula"].Rows[j]["FormulaValue"].ToString() + "'";
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // A second table carrying property_list_value, column_hdr1, or both
                        // hotel_name and hotel_address1 makes the whole DataSet the data source.
                        // Otherwise only the first table is bound.
                        bIsMultiSubreport = false;
                        if (LdsOutput1.Tables.Count > 1)
                        {
                            if (LdsOutput1.Tables[1].Columns.Contains("property_list_value") || LdsOutput1.Tables[1].Columns.Contains("column_hdr1") || (LdsOutput1.Tables[1].Columns.Contains("hotel_name") && LdsOutput1.Tables[1].Columns.Contains("hotel_address1")))
                            {
                                bIsMultiSubreport = true;
                            }
                        }

                        LsReportDoc.DataSourceConnections[0].IntegratedSecurity = true;

                        // DataSet.Copy keeps every row of every table. This lets each bulk-mail
                        // pass refilter from the full data after LdsOutput1.Tables[0] has been
                        // cleared.
                        LsOutputClone = LdsOutput1.Copy();
                        LdtBulkMail = null;
                        LsIsMailFromDataBase = "N";
                        LsBulkMailColumn = "NO_COL";
                        LsBulkMailEmailColumn = "";
                        // The recipient list is the last table, which must carry sel_flag and
                        // cannot be the first table. Only rows with sel_flag 'Y' are kept, and
                        // ToTable makes the list an independent table.
                        if (LsReportType == "BULKMAIL")
                        {
                            if ((LdsOutput1.Tables.Count - 1) > 0 && LdsOutput1.Tables[LdsOutput1.Tables.Count - 1].Columns.Contains("sel_flag") == true)
                            {
                                LdtBulkMail = LdsOutput1.Tables[LdsOutput1.Tables.Count - 1];
                            }
                            if (LdtBulkMail != null)
                            {
                                DataView dv = new DataView(LdtBulkMail);
                                if (dv.Table.Rows.Count > 0 && LdtBulkMail.Columns.Contains("sel_flag"))
                                {
                                    dv.RowFilter = "sel_flag = 'Y'";
                                }
                                LdtBulkMail = dv.ToTable();

                                if (LdtBulkMail.Rows.Count > 0)
                                {
                                    // One pass per selected recipient row. If no rows are
                                    // selected, TotalFinalRecCount stays 1 and a single pass runs
                                    // over the unfiltered data with no per-account recipients.
                                    TotalFinalRecCount = LdtBulkMail.Rows.Count;
                                    // Splitting an empty string gives one empty element, so
                                    // objParams.Length is 1. Modules other than AAR and AAP
                                    // therefore keep LsIsMailFromDataBase at "N".
                                    objParams = "".Split(',');
                                    LsIsMailFromDataBase = "N";
                                    // AAR and AAP recipients are keyed by ar_id and ap_id
                                    // respectively, and both take their addresses from the email
                                    // column of the recipient row.
                                    if (LsModuleId == "AAR")
                                    {
                                        LsIsMailFromDataBase = "Y";
                                        LsBulkMailColumn = "ar_id";
                                        LsBulkMailEmailColumn = "email";
                                    }
                                    else if (LsModuleId == "AAP")
                                    {
                                        LsIsMailFromDataBase = "Y";
                                        LsBulkMailColumn = "ap_id";
                                        LsBulkMailEmailColumn = "email";
                                    }
                                    else
                                    {
                                        if (objParams.Length >= 3)
                                        {
                                            LsIsMailFromDataBase = objParams[0].ToString();
                                            LsBulkMailColumn = objParams[1].ToString();
                                            LsBulkMailEmailColumn = objParams[2].ToString();
                                        }
                                    }
                                }
                            }
                        }

                        // Stays empty when mail does not come from the database. The bulk file
                        // name is then "<ReportName>_.pdf" on every pass.
                        LsAccountId = "";
                        // The schedule's CC, given back to each account before its own addresses
                        // are split.
                        string LsScheduleEmailCC = LsEmailID_CC;
                        // Each pass rebinds the data, exports a file, and sends and logs one mail.
                        // A send failure that returns false stops the loop, and later accounts are
                        // not processed.
                        for (int cntBulkMailRow = 0; cntBulkMailRow < TotalFinalRecCount; cntBulkMailRow++)
                        {
                            if (LsIsMailFromDataBase == "Y")
                            {
                                // If the clone's first table has no account column, no filtering
                                // happens. LdsOutput1 keeps all rows and the recipient fields are
                                // left unchanged.
                                if (LsOutputClone.Tables[0].Columns.Contains(LsBulkMailColumn))
                                {
                                    LdsOutput1.Tables[0].Clear();
                                    DataView dv = new DataView(LsOutputClone.Tables[0]);
                                    if (dv.Table.Rows.Count > 0 && dv.Table.Columns.Contains(LsBulkMailColumn))
                                    {
                                        LsAccountId = oCom.PFString(LdtBulkMail.Rows[cntBulkMailRow][LsBulkMailColumn]);
                                        // The account value is quoted into the filter, so ar_id
                                        // A12 gives "ar_id = 'A12'". Only that account's rows are
                                        // merged back into the cleared first table.
                                        dv.RowFilter = LsBulkMailColumn + " = '" + oCom.PFDBString(LsAccountId) + "'";
                                    }
                                    LdsOutput1.Tables[0].Merge(dv.ToTable());

                                    LsEmailID = oCom.PFString(LdtBulkMail.Rows[cntBulkMailRow][LsBulkMailEmailColumn]);
                                    // The schedule CC is restored on every pass, so a previous
                                    // account's extra addresses do not carry into the next mail.
                                    LsEmailID_CC = LsScheduleEmailCC;
                                    LsEmailID.Replace(" ,", ";");
                                    LsEmailID.Replace(" ,", ";");
                                    LsEmailID.Replace(" ,", ";");
                                    LsEmailID.Replace(" ,", ";");

                                    // With several addresses separated by semicolons, the first
                                    // one becomes the recipient and the rest become the CC,
                                    // replacing the schedule CC. For example, "A;B;C" sends to A
                                    // with CC "B;C".
                                    if (LsEmailID.Split(';').Length > 1)
                                    {
                                        LsEmailID = LsEmailID.Split(';')[0];
                                        LsEmailID_CC = oCom.PFString(LdtBulkMail.Rows[cntBulkMailRow][LsBulkMailEmailColumn]).Replace(LsEmailID + ";", "");
                                    }
                                }

                            }
                            // Binding happens inside the loop so each pass's export reflects the
                            // rows filtered for that account.
                            if (bIsMultiSubreport == true)
                            {
                                LsReportDoc.SetDataSource(LdsOutput1);
                            }
                            else
                            {
                                LsReportDoc.SetDataSource(LdsOutput1.Tables[0]);
                            }

                            #region set subreports datasource
                            // Subreports get the same source as the main report. Each one must
                            // have at least one data-source connection, or indexing
                            // DataSourceConnections[0] fails.
                            if (LsReportDoc.Subreports.Count > 0)
                            {
                                for (int cntSubRep = 0; cntSubRep < LsReportDoc.Subreports.Count; cntSubRep++)
                                {
                                    if (bIsMultiSubreport == true)
                                    {
                                        LsReportDoc.Subreports[cntSubRep].SetDataSource(LdsOutput1);
                                    }
                                    else
                                    {
                                        LsReportDoc.Subreports[cntSubRep].SetDataSource(LdsOutput1.Tables[0]);
                                    }
                                    LsReportDoc.Subreports[cntSubRep].DataSourceConnections[0].IntegratedSecurity = true;
                                }
                            }
                            #endregion

                            // Only these four types produce a file. PREVIEW and any other type set
                            // errorR002 in the else branch and go on with the next pass.
                            if (LsReportType == "TOPDF" || LsReportType == "EXPORT" || LsReportType == "EMAIL" || LsReportType == "BULKMAIL")
                            {
                                // The extension matters only for EXPORT. TOPDF, EMAIL and BULKMAIL
                                // keep .pdf and always export as PDF below.
                                String ls_extn = ".pdf";
                                if (LsReportType == "EXPORT")
                                {
                                    switch (LsExportTypeReq)
                                    {
                                        case "PDF":
                                            ls_extn = ".pdf";
                                            break;
                                        case "EXL":
                                            ls_extn = ".xls";
                                            break;
                                        case "EXLData":
                                            ls_extn = ".xls";
                                            break;
                                        case "CSV":
                                            ls_extn = ".csv";
                                            break;
                                        default:
                                            break;
                                    }
                                }

                                // Random.Next excludes its upper bound, so the suffix is always
                                // six digits from 100000 to 999998. User U1, property P1 and
                                // report inv001 give U1_P1_INV001_483920.pdf.
                                Random rnd = new Random();

                                string ls_targetfile_name;

                                String ls_suffix = "_" + rnd.Next(100000, 999999).ToString();
                                rnd = null;

                                // Bulk files go under WPMiscPath\BULKMAIL\<property>\<report>, and
                                // each level is created if missing. A report location puts files
                                // under WPMiscPath\<location>. Otherwise files go under
                                // Scheduler\<property>\<today>, with the date taken at this point.
                                if (LsReportType == "BULKMAIL")
                                {
                                    LsReportRendFolderPath = ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\" + "BULKMAIL";
                                    if (Directory.Exists(LsReportRendFolderPath) == false)
                                    {
                                        Directory.CreateDirectory(LsReportRendFolderPath);
                                    }
                                    LsReportRendFolderPath = LsReportRendFolderPath + "\\" + LsPropertyID;
                                    if (Directory.Exists(LsReportRendFolderPath) == false)
                                    {
                                        Directory.CreateDirectory(LsReportRendFolderPath);
                                    }
                                    LsReportRendFolderPath = LsReportRendFolderPath + "\\" + LsReportId;
                                    if (Directory.Exists(LsReportRendFolderPath) == false)
                                    {
                                        Directory.CreateDirectory(LsReportRendFolderPath);
                                    }
                                }
                                else if (LsReportLocation != "")
                                {
                                    LsReportRendFolderPath = ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\" + LsReportLocation;
                                }
                                else
                                {
                                    LsReportRendFolderPath = ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\" + "Scheduler\\" + LsPropertyID + "\\" + System.DateTime.Now.ToString("yyyyMMdd");
                                }
                                // Saved before the file name is appended. It is used later to
                                // build the link's relative path and as the source folder for
                                // purge moves.
                                LsReportRendFolderPath2 = LsReportRendFolderPath;

                                if (Directory.Exists(LsReportRendFolderPath) == false)
                                {
                                    Directory.CreateDirectory(LsReportRendFolderPath);
                                }
                                // Bulk names drop slashes from the report name and spaces from
                                // both parts. "Aged List" with account "A 12" gives
                                // AgedList_A12.pdf, always as PDF.
                                if (LsReportType == "BULKMAIL")
                                {
                                    LsReportName = LsReportName.Replace("/", "");
                                    ls_targetfile_name = LsReportName.Replace(" ", "") + "_" + LsAccountId.Replace(" ", "") + ".pdf";
                                }
                                else if (oCom.PFString(LsFileName) != "")
                                {
                                    ls_targetfile_name = oCom.PFString(LsFileName) + ls_extn;
                                }
                                else if (LsReportName == "PR_LP01R")
                                {
                                    // Purge-report names start with the run date in yyyyMMdd form,
                                    // followed by the two name parts separated by hyphens.
                                    ls_targetfile_name = Ls_today_date + "-" + Ls_filename_LP + "-" + Ls_filename_LP + ls_extn;
                                }
                                else if (LsReportName == "PR_TL01R_00")
                                {
                                    ls_targetfile_name = Ls_today_date + "-" + Ls_filename_TL + "-" + Ls_filename_LP + "-" + Ls_filename_LP + ls_extn;
                                }
                                else
                                {
                                    ls_targetfile_name = LsUser_ID + "_" + LsPropertyID + "_" + LsReportId.ToUpper() + ls_suffix + ls_extn;
                                }

                                // Any older file with the same name is deleted so the export
                                // writes a fresh file. This is what lets repeated bulk runs for
                                // the same account reuse the name.
                                LsReportRendFolderPath = LsReportRendFolderPath + "\\" + ls_targetfile_name;
                                if (File.Exists(LsReportRendFolderPath))
                                {
                                    File.Delete(LsReportRendFolderPath);
                                }

                                // Maps the requested export type to the Crystal export format. Any
                                // other value of LsExportTypeReq writes no file.
                                if (LsReportType == "EXPORT")
                                {
                                    switch (LsExportTypeReq)
                                    {
                                        case "PDF":
                                            LsReportDoc.ExportToDisk(ExportFormatType.PortableDocFormat, LsReportRendFolderPath);
                                            break;
                                        case "EXL":
                                            LsReportDoc.ExportToDisk(ExportFormatType.Excel, LsReportRendFolderPath);
                                            break;
                                        case "EXLData":
                                            LsReportDoc.ExportToDisk(ExportFormatType.ExcelRecord, LsReportRendFolderPath);
                                            break;
                                        case "CSV":
                                            LsReportDoc.ExportToDisk(ExportFormatType.CharacterSeparatedValues, LsReportRendFolderPath);
                                            break;

                                        default:
                                            break;
                                    }
                                }
                                else
                                {
                                    LsReportDoc.ExportToDisk(ExportFormatType.PortableDocFormat, LsReportRendFolderPath);
                                }
                                fWriteToLog("ReportRender Report Export File Path : " + LsReportRendFolderPath, EventLogEntryType.Information, "B", 0);

                                // Without a recipient, the purge reports and a zipped export go to
                                // their own branches below; any other file is linked and logged here.
                                if ((LsReportType == "EMAIL" || LsReportType == "BULKMAIL" || LsEmailID != "" ||
                                    (LsReportName != "PR_LP01R" && LsReportName != "PR_TL01R_00" && !(LsReportType == "EXPORT" && LsExportZIPReq == "Y"))))
                                {
                                    fWriteToLog("ReportRender Email-Sending : " + LsEmailID, EventLogEntryType.Information, "B", 0);
                                    // Holds the XML mail template. The template's first table must
                                    // expose MAILSUBJECT and MAILBODY in its first row under the
                                    // name "Report".
                                    DataSet ds = new DataSet();
                                    // One-element attachment list holding the exported file path.
                                    // Only the BULKMAIL send passes it; other sends carry only the
                                    // download link in the body.
                                    object[] attachmentFilePath = new object[1];
                                    clsWishMailSender oEmail = null;
                                    string strmailErrorMsg = "";
                                    string Ls_sent=  "";
                                    string Ls_smtp_ServerName = ConfigurationManager.AppSettings["SMTPServer"].ToString();
                                    string Ls_smtp_FromName = ConfigurationManager.AppSettings["MAILFROM"].ToString();

                                    attachmentFilePath[0] = LsReportRendFolderPath;

                                    // Later choices override earlier ones: the default, then PN,
                                    // then the function code, then BULKMAIL's per-report file, and
                                    // finally a template id when placeholders are given. For
                                    // example, BULKMAIL for report R1 reads BulkMail_R1.xml.
                                    String ls_mail_template_fileName = "ReportSchedulerEmailFormat.xml";

                                    if (oCom.PFString(LsEmailFormatReq) == "PN")
                                    {
                                        ls_mail_template_fileName = "PaymentEmailFormat.xml";
                                    }
                                    if (ls_vo_function_code == "PR")
                                    {
                                        ls_mail_template_fileName = "PJVconfirmationEmailFormat.xml";
                                    }
                                    else if (ls_vo_function_code == "VR")
                                    {
                                        ls_mail_template_fileName = "confirmtoAPEmailFormat.xml";
                                    }
                                    else if (ls_vo_function_code == "VP")
                                    {
                                        ls_mail_template_fileName = "PaymentdueEmailFormat.xml";
                                    }
                                    else if (ls_vo_function_code == "FN")
                                    {
                                        ls_mail_template_fileName = "FssaiAlertEmailFormat.xml";
                                    }
                                    else if (ls_vo_function_code == "EA")
                                    {
                                        ls_mail_template_fileName = "ExpiryAlertEmailFormat.xml";
                                    }
                                    else if (ls_vo_function_code == "AD")
                                    {
                                        ls_mail_template_fileName = "INV15AutoDeliveryInstructionMailEmailFormat.xml";
                                    }
                                    else if (ls_vo_function_code == "RF")
                                    {
                                        ls_mail_template_fileName = "INV110RFQEmailFormat.xml";
                                    }

                                    if (LsReportType == "BULKMAIL")
                                    {
                                        ls_mail_template_fileName = "BulkMail_"+ LsReportId + ".xml";
                                    }

                                    if (LsTemplateId != "" && LsEmailPlaceholderParam != "")
                                    {
                                        ls_mail_template_fileName = LsTemplateId + ".xml";

                                    }

                                    // Lookup order is property-specific, then chain-specific, then
                                    // plain. For example, P1_ReportSchedulerEmailFormat.xml is
                                    // tried before C1_ReportSchedulerEmailFormat.xml. If the plain
                                    // file is missing too, ReadXml throws and the outer handler
                                    // logs and rethrows.
                                    if (File.Exists(LsApplicationPath + "Common\\" + LsPropertyID + "_" + ls_mail_template_fileName))
                                    {
                                        ds.ReadXml(LsApplicationPath + "Common\\" + LsPropertyID + "_" + ls_mail_template_fileName);
                                    }
                                    else if (File.Exists(LsApplicationPath + "Common\\" + LsChainID + "_" + ls_mail_template_fileName))
                                    {
                                        ds.ReadXml(LsApplicationPath + "Common\\" + LsChainID + "_" + ls_mail_template_fileName);
                                    }
                                    else
                                    {
                                        ds.ReadXml(LsApplicationPath + "Common\\" + ls_mail_template_fileName);
                                    }

                                    // For these function codes the first table is renamed so the
                                    // "Report" lookups below find it.
                                    if (ls_vo_function_code == "PR" || ls_vo_function_code == "VR" || ls_vo_function_code == "VP" || ls_vo_function_code == "FN" || ls_vo_function_code == "EA" || ls_vo_function_code == "AD" || ls_vo_function_code == "RF")
                                    {
                                        ds.Tables[0].TableName = "Report";
                                    }

                                    if(ds != null)
                                    {
                                        // PR, VR, VP and AD take the subject from
                                        // Ls_final_mail_subject2. Every other code reads
                                        // MAILSUBJECT from the template.
                                        if (ls_vo_function_code == "PR" || ls_vo_function_code == "VR" || ls_vo_function_code == "VP" || ls_vo_function_code == "AD")
                                        {
                                            Ls_final_mail_subject = oCom.PFString(Ls_final_mail_subject2);
                                        }
                                        else
                                        {
                                            Ls_final_mail_subject = oCom.PFString(ds.Tables["Report"].Rows[0]["MAILSUBJECT"]);
                                        }

                                        Ls_final_mail_body = oCom.PFString(ds.Tables["Report"].Rows[0]["MAILBODY"]);

                                        // For the voucher codes, the number and amount are filled
                                        // in and [Notes] is cleared here. The escalation
                                        // replacements that follow therefore find no [Notes] left
                                        // to replace.
                                        if (ls_vo_function_code == "PR" || ls_vo_function_code == "VR" || ls_vo_function_code == "VP")
                                        {
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[NUMBER]", mailNumber);
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[AMOUNT]", mailAmount);
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[Notes]", "");
                                        }

                                        if (ls_vo_function_code == "PR" && LsCredit_flag == "Y")
                                        {
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[Notes]", "Escalation to all");
                                        }
                                        else if (ls_vo_function_code == "VR" && LsCredit_flag == "Y")
                                        {
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[Notes]", "Escalation to all");
                                        }
                                        else if (ls_vo_function_code == "VP" && LsCredit_flag == "Y")
                                        {
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[Notes]", "Escalation to all");
                                        }
                                        // The property name is prefixed in brackets with no space
                                        // after it. Property "Hotel A" and subject "Expiry alert"
                                        // give "(Hotel A)Expiry alert".
                                        if (ls_vo_function_code == "EA" || ls_vo_function_code == "FN")
                                        {
                                            Ls_final_mail_subject = "(" + LsReportPropertyName + ")" + Ls_final_mail_subject;
                                        }

                                        // The lookup passes property id, action flag "AD" and
                                        // sequence number. The result must have two tables: the
                                        // first may hold expiry_date, and the second may hold
                                        // vo_function and file_name_format for this schedule.
                                        DataSet result_dataset = null;
                                        if (result_dataset == null)
                                        {
                                            object[] Paramvalue2, Paramname2;
                                            Paramvalue2 = new object[3];
                                            Paramname2 = new object[3]; ;
                                            Paramname2[0] = "@property_id";
                                            Paramvalue2[0] = LsPropertyID;
                                            Paramname2[1] = "@action_flag";
                                            Paramvalue2[1] = "AD";
                                            Paramname2[2] = "@sequence_no";
                                            Paramvalue2[2] = Lisequence_no;
                                            result_dataset = objservice.FetchReportPath("sprocdb..get_schedule_reportpath", Paramname2, Paramvalue2);
                                        }

                                        string LsReportNameDisplayExport = null;
                                        // A non-empty vo_function from the lookup replaces the
                                        // report name in the subject, the [NAME] placeholder and
                                        // the link.
                                        if (result_dataset.Tables[1].Rows.Count > 0 && Convert.ToString(result_dataset.Tables[1].Rows[0]["vo_function"]) != "")
                                        {
                                            LsReportNameDisplayExport = Convert.ToString(result_dataset.Tables[1].Rows[0]["vo_function"]);
                                        }
                                        else
                                        {
                                            LsReportNameDisplayExport = LsReportName;
                                        }

                                        // Subject form is "<subject> <display
                                        // name>-<description>", so "Daily" with display name R1
                                        // and description Sales gives "Daily R1-Sales".
                                        Ls_final_mail_subject = Ls_final_mail_subject + " " + LsReportNameDisplayExport.Trim() + "-" + LsReportDesc;

                                        string LsDownLInkBulForMail = "";
                                        string ls_Encrypted_url;
                                        UrlParameters RSparams = new UrlParameters();
                                        RSparams.ChainID = LsChainID;
                                        RSparams.PropertyID = LsPropertyID;
                                        // The link expires at the scheduled expiry_date, or at the
                                        // current time when the lookup returns no row.
                                        RSparams.ExpiryDate = result_dataset.Tables[0].Rows.Count > 0 ? Convert.ToDateTime(result_dataset.Tables[0].Rows[0]["expiry_date"]) : DateTime.Now;
                                        RSparams.FileType = LsReportType;
                                        // The file's own folder under WPMiscPath: Scheduler, BULKMAIL or the report location.
                                        RSparams.FilePath = LsReportRendFolderPath2.Substring(ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim().Length) + "\\" + Path.GetFileName(LsReportRendFolderPath);
                                        RSparams.FileNameFormat = result_dataset.Tables[1].Rows.Count > 0 && Convert.ToString(result_dataset.Tables[1].Rows[0]["file_name_format"]) != "" ? Convert.ToString(result_dataset.Tables[1].Rows[0]["file_name_format"]) + ls_extn : "";

                                        // The parameters are serialized to JSON, encrypted, and
                                        // passed as the ID query value of the download page, with
                                        // SCHEDULEFLAG=RS.
                                        ls_Encrypted_url = Newtonsoft.Json.JsonConvert.SerializeObject(RSparams);
                                        ls_Encrypted_url = EncryptString(ls_Encrypted_url);
                                        LsDownLInkBulForMail = ConfigurationManager.AppSettings["WishUrl"].ToString() + "/Common/Report/frmdownload.aspx?ID=" + ls_Encrypted_url + "&SCHEDULEFLAG=RS";

                                        LsDownLink = LsDownLInkBulForMail;

                                        // "P" and "B" also copy the file to Lsexport_path, in the
                                        // export type chosen, and return a relative log path.
                                        // Other values clear the log path.
                                        if (Lsexport_to == "P" || Lsexport_to == "B")
                                        {
                                            Lslogfilepath = RSparams.FilePath.Substring(1);
                                            if (Lsexport_path != "")
                                            {
                                                if (Directory.Exists(Lsexport_path) == false)
                                                {
                                                    Directory.CreateDirectory(Lsexport_path);
                                                }
                                                // The copy keeps the rendered file name. Any
                                                // existing file of that name is deleted first,
                                                // because File.Copy without overwrite fails when the
                                                // target exists.
                                                string LsExportFilePath = Lsexport_path + "\\" + ls_targetfile_name;
                                                if (File.Exists(LsExportFilePath))
                                                {
                                                    File.Delete(LsExportFilePath);
                                                }
                                                File.Copy(LsReportRendFolderPath, LsExportFilePath);
                                            }
                                        }
                                        else
                                        {
                                            Lslogfilepath = "";
                                        }


                                        // The creation time is formatted with the caller's date
                                        // format plus the short time. [NAME] gets "<display name>
                                        // - <description>".
                                        Ls_final_mail_body = Ls_final_mail_body.Replace("[DATE]", oCom.PFDateFormat(Ldtcreation_on, LsDateFormat) + " " + Ldtcreation_on.ToShortTimeString());
                                        Ls_final_mail_body = Ls_final_mail_body.Replace("[NAME]", LsReportNameDisplayExport + " - " + LsReportDesc);
                                        Ls_final_mail_body = Ls_final_mail_body.Replace("[USERNAME]", LsUserName);
                                        Ls_final_mail_body = Ls_final_mail_body.Replace("[LINK]", LsDownLInkBulForMail);
                                        if (ls_vo_function_code == "PR" || ls_vo_function_code == "VR" || ls_vo_function_code == "VP" || ls_vo_function_code == "FN" || ls_vo_function_code == "EA" || ls_vo_function_code == "AD" || ls_vo_function_code == "RF")
                                        {
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[PROPERTYNAME]", LsReportPropertyName);
                                        }
                                        else
                                        {
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[PROPERTYNAME]", LsPropertyName);
                                        }
                                        // Line breaks become <br> at this point. Text inserted
                                        // afterwards by [Days], the RF fields, caller placeholders
                                        // or Lsemail_content keeps its own line breaks.
                                        Ls_final_mail_body = Ls_final_mail_body.Replace("\r\n", "<br>");

                                        // The user's address falls back to the property address.
                                        // It is used as the From address below and is also passed
                                        // to the sender.
                                        if (LsUserEmail == "")
                                        {
                                            LsUserEmail = LsPropertyEmailId;
                                        }

                                        if (ls_vo_function_code == "FN" || ls_vo_function_code == "EA")
                                        {
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[Days]", LsNoOfDaysVal);
                                        }
                                        if (ls_vo_function_code == "AD")
                                        {
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[PO_NUMBER]", poNumber);
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[PO_DATE]", oCom.PFDateFormat(poDate.ToString().Trim(), LsDateFormat));
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[Comments]", comments);
                                            Ls_final_mail_subject = oCom.PFString(Ls_final_mail_subject2);
                                        }

                                        if (ls_vo_function_code == "RF")
                                        {
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[Hotel Name]", LsPropertyName_HD);
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[rfq_no]", LsRFQReferrelNo);
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[Hotel Address full]", LsRFQReferrelAdd);
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[Hotel City]", LsRFQReferrelCity);
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[Hotel Contact No]", LsRFQReferrelPhone);
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[created_on]", oCom.PFDateFormat(LsRFQCreatedOn, LsDateFormat));
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[Supplier Name]", LsRFQSupplierName);
                                            Ls_final_mail_body = Ls_final_mail_body.Replace("[Expected date and time]", oCom.PFDateFormat(LsRFQExpectedDate, LsDateFormat) + " at " + LsRFQExpectedTime);
                                        }

                                        // The user address replaces the configured From address
                                        // only when no SMTP user name is configured.
                                        if (ConfigurationManager.AppSettings["SMTPUserName"].ToString() == "" && LsUserEmail != "")
                                        {
                                            Ls_smtp_FromName = LsUserEmail;
                                        }
                                        
                                        // Parameter and value lists are split on FcDivider and
                                        // paired by position, so the first parameter is replaced
                                        // by the first value. The value list needs at least as
                                        // many entries as the parameter list, or indexing fails.
                                        if (LsEmailPlaceholderParam != "")
                                        {
                                            LsEmailPlaceholderParamArr = LsEmailPlaceholderParam.Split(this.FcDivider);
                                            LsEmailPlaceholderValueArr = LsEmailPlaceholderValue.Split(this.FcDivider);

                                            for (int cntSubRep = 0; cntSubRep < LsEmailPlaceholderParamArr.Length; cntSubRep++)
                                            {
                                                Ls_final_mail_body = Ls_final_mail_body.Replace(LsEmailPlaceholderParamArr[cntSubRep], LsEmailPlaceholderValueArr[cntSubRep]);
                                                Ls_final_mail_subject2 = Ls_final_mail_subject2.Replace(LsEmailPlaceholderParamArr[cntSubRep], LsEmailPlaceholderValueArr[cntSubRep]);
                                            }
                                        }


                                        // "N" replaces the whole body with Lsemail_content,
                                        // discarding every substitution made above.
                                        if (Lsemail_content_default == "N")
                                        {
                                            Ls_final_mail_body = Lsemail_content;
                                        }
                                        // The requested subject overrides everything above only
                                        // when subjects come from the database and the requested
                                        // subject is non-empty.
                                        if (LsEmailSubjectFromDB == "Y" && LsEmailSubjectReq != "")
                                        {
                                            Ls_final_mail_subject = LsEmailSubjectReq;
                                        }
                                        
                                        Ls_sent = "";
                                        strmailErrorMsg = "";
                                        oEmail = new clsWishMailSender(oCom.LogParameters(LsUser_ID,LsPropertyID,LsModuleId,LsProductId,LsChainID));
                                        fWriteToLog("MailDetails: " + LsEmailID + Ls_smtp_FromName + Ls_smtp_ServerName + Ls_final_mail_subject + LsUserEmail + LsProductId + LsModuleId, EventLogEntryType.Information, "B", 0);

                                        bool bMailSend = false;
                                        // A mail is attempted only with a recipient and when
                                        // Lsexport_to is not "P". Bulk mail attaches the file;
                                        // other types send the link alone.
                                        if (LsEmailID != "" && Lsexport_to!="P")
                                        {

                                            if (LsReportType == "BULKMAIL")
                                            {
                                                bMailSend = oEmail.SendMail_SMTP(LsEmailID, LsEmailID_CC, Ls_smtp_FromName, Ls_final_mail_subject, Ls_final_mail_body, Ls_smtp_ServerName, "PDF", System.DateTime.Now.ToString(), attachmentFilePath, LsUserEmail, LsProductId, LsModuleId, "", ref strmailErrorMsg);
                                            }
                                            else
                                            {
                                                bMailSend = oEmail.SendMail_SMTP(LsEmailID, LsEmailID_CC, Ls_smtp_FromName, Ls_final_mail_subject, Ls_final_mail_body, Ls_smtp_ServerName, "PDF", System.DateTime.Now.ToString(), LsUserEmail, LsProductId, LsModuleId, "", ref strmailErrorMsg);
                                            }
                                        }
                                        // "N" covers both failed sends and sends never attempted.
                                        // The checks further down tell these two cases apart.
                                        if (bMailSend)
                                        {
                                            Ls_sent = "Y";
                                        }
                                        else
                                        {
                                            Ls_sent = "N";
                                        }

                                        String Ls_email_details = "";
                                        // The fields are joined with FcDivider in a fixed order:
                                        // status, error, To, CC, From, subject, body, business
                                        // date, module, category, transaction type, number and
                                        // date, then the external/internal flag. MailDetails
                                        // receives them in this order.
                                        Ls_email_details = Ls_sent + FcDivider.ToString() + strmailErrorMsg + FcDivider.ToString() +
                                         LsEmailID + FcDivider.ToString() + LsEmailID_CC + FcDivider.ToString() + oCom.PFString(Ls_smtp_FromName) + FcDivider.ToString() +
                                         Ls_final_mail_subject + FcDivider.ToString() + Ls_final_mail_body + FcDivider.ToString() + LsDateBusiness + FcDivider.ToString() + LsModuleId + FcDivider.ToString() + LsEmailCat + FcDivider.ToString() + LsTransType + FcDivider.ToString() + LsTransNo + FcDivider.ToString() +
                                         LsTransDate + FcDivider.ToString() + LsEmailExtInt;
                                        if (Lsexport_to != "P")
                                        {
                                            MailDetails(Ls_email_details, attachmentFilePath, LsPropertyID, LsUser_ID, LsDateBusiness);
                                        }

                                        // Each bulk-mail account gets its own scheduler-log row
                                        // with the account, the address, any error and the
                                        // download link.
                                        if (LsReportType == "BULKMAIL")
                                        {
                                            string Ls_send_sub = "";
                                            string Ls_total_send_msg = "Account Id: " + LsAccountId + ", Email Id: " + LsEmailID;
                                            if (Ls_sent == "Y")
                                            {
                                                Ls_send_sub = "Sent " + LsReportName + " - " + LsReportDesc;
                                                FsScheduleLogStatus = "S";
                                            }
                                            else
                                            {
                                                Ls_send_sub = "Failed to Sending " + LsReportName + " - " + LsReportDesc;
                                                Ls_total_send_msg = Ls_total_send_msg + ", Error: " + strmailErrorMsg;
                                                FsScheduleLogStatus = "F";
                                            }
                                            FsScheduleLogMessage = Ls_send_sub + " " + Ls_total_send_msg;
                                            objservice.InsertSchedulerLog(LsPropertyID,Lisequence_no, FsScheduleLogStatus, FsScheduleLogMessage, LsDownLInkBulForMail);
                                        }

                                        // Only failed sends reach this point; a mail not tried (no
                                        // recipient, or Lsexport_to "P") is no failure.
                                        if (Ls_sent == "N" && LsEmailID != "" && Lsexport_to != "P")
                                        {
                                            fWriteToLog("ReportRender SendMail Failed : " + strmailErrorMsg, EventLogEntryType.Error, "B", 0);
                                            // Cleared so that only the branches below set an
                                            // error. A recipient-level failure such as "Mailbox
                                            // unavailable" leaves it null and processing
                                            // continues.
                                            LsErrorCode = null;

                                            // For these function codes the error is recorded but
                                            // processing goes on, and the method can still return
                                            // true.
                                            if (ls_vo_function_code == "PR" || ls_vo_function_code == "VR" || ls_vo_function_code == "VP" || ls_vo_function_code == "FN" || ls_vo_function_code == "EA")
                                            {
                                                //R---Error Category  04 --- Error Code (Up to 2 Digits)
                                                LsErrorCode = "[R004]" + " - " + "Email sending failed. " + strmailErrorMsg;
                                            }
                                            else
                                            {
                                                // A connection failure, or any error other than the
                                                // two recipient-level messages, returns false. In
                                                // bulk mail this skips all remaining accounts.
                                                if (strmailErrorMsg.IndexOf("Unable to connect to the remote server") != -1)
                                                {
                                                    //R---Error Category  04 --- Error Code (Up to 2 Digits)
                                                    LsErrorCode = "[R004]" + " - " + "Email sending failed. " + strmailErrorMsg;
                                                    return false;
                                                }
                                                else if (strmailErrorMsg.IndexOf("Mailbox unavailable") == -1 && strmailErrorMsg.IndexOf("Unable to send to a recipient") == -1)
                                                {
                                                    //R---Error Category  04 --- Error Code (Up to 2 Digits)
                                                    LsErrorCode = "[R004]" + " - " + "Email sending failed. " + strmailErrorMsg;
                                                    return false;
                                                }
                                            }
                                        }


                                        attachmentFilePath = null;
                                        LsDownLInkBulForMail = null; ls_Encrypted_url = null;
                                    }
                                    else
                                    {
                                        fWriteToLog("ReportRender Email-Format File not found : " + LsApplicationPath + "Common\\" + LsPropertyID + "_" + ls_mail_template_fileName, EventLogEntryType.Error, "B", 0);
                                    }


                                    oEmail = null;
                                    ds = null; attachmentFilePath = null;
                                    Ls_final_mail_body = null; Ls_smtp_ServerName = null; Ls_smtp_FromName = null; Ls_final_mail_subject = null; ls_mail_template_fileName = null;
                                }
                                else if (LsReportName == "PR_LP01R" || LsReportName == "PR_TL01R_00")
                                {
                                    // Purge reports are moved out of the render folder into
                                    // Purge\Activity Log\<property> under WPMiscPath. An existing
                                    // target is deleted first, because File.Move fails when the
                                    // destination exists.
                                    if (LsReportName == "PR_LP01R")
                                    {
                                        Ls_report_repod_path_LP = ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\Purge" + "\\" + "\\Activity Log" + "\\" + LsPropertyID;
                                        if (Directory.Exists(Ls_report_repod_path_LP) == false)
                                        {
                                            Directory.CreateDirectory(Ls_report_repod_path_LP);
                                        }
                                        if (File.Exists(Ls_report_repod_path_LP + "\\" + ls_targetfile_name))
                                        {
                                            File.Delete(Ls_report_repod_path_LP + "\\" + ls_targetfile_name);
                                        }
                                        File.Move(LsReportRendFolderPath2 + "\\" + ls_targetfile_name, Ls_report_repod_path_LP + "\\" + ls_targetfile_name);
                                    }
                                    else if (LsReportName == "PR_TL01R_00")
                                    {
                                        // The transaction-log archive adds a final folder named by
                                        // Ls_filename_TL under Purge\Transaction Log\<property>.
                                        // The move replaces any existing file of the same name.
                                        Ls_report_repod_path_TL = ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\Purge" + "\\" + "\\Transaction Log" + "\\" + LsPropertyID + "\\" + Ls_filename_TL;
                                        if (Directory.Exists(Ls_report_repod_path_TL) == false)
                                        {
                                            Directory.CreateDirectory(Ls_report_repod_path_TL);
                                        }
                                        if (File.Exists(Ls_report_repod_path_TL + "\\" + ls_targetfile_name))
                                        {
                                            File.Delete(Ls_report_repod_path_TL + "\\" + ls_targetfile_name);
                                        }
                                        File.Move(LsReportRendFolderPath2 + "\\" + ls_targetfile_name, Ls_report_repod_path_TL + "\\" + ls_targetfile_name);
                                    }
                                }
                                else
                                {
                                    if (LsReportType == "EXPORT")
                                    {
                                        if (File.Exists(LsReportRendFolderPath))
                                        {
                                            String ls_export_zip = "N";
                                            // A null zip flag counts as "N". Only "Y" compresses
                                            // the exported file into WPMiscPath\TEMP\Report.
                                            if (LsExportZIPReq != null)
                                            {
                                                ls_export_zip = LsExportZIPReq;
                                            }
                                            if (ls_export_zip == "Y")
                                            {
                                                FileCompressDecompress oFile = new FileCompressDecompress();
                                                String ls_compress_file = ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\" + "TEMP\\Report\\";
                                                // CompressFile returns the archive path through its
                                                // ref argument. Only on success does the tracked
                                                // path switch to the archive and the name gain
                                                // ".ZIP".
                                                if(oFile.CompressFile(LsReportRendFolderPath, ref ls_compress_file, "ZIP"))
                                                {
                                                    LsReportRendFolderPath = ls_compress_file;
                                                    ls_targetfile_name = ls_targetfile_name + ".ZIP";
                                                }  
                                                ls_compress_file = null;
                                            }
                                            ls_export_zip = null;
                                        }
                                    }
                                }
                                ls_targetfile_name = null;
                            }
                            else
                            {
                                // Types outside the four export types only record errorR002 here.
                                // The loop and the method still end normally.
                                LsErrorCode = "errorR002";
                            }
                        }
                    }
                    catch (System.Threading.ThreadAbortException exp)
                    {
                        // The runtime raises a ThreadAbortException again at the end of this
                        // catch, so it also reaches the outer handler and is logged a second time
                        // there.
                        fWriteToLog("ReportRender ThreadAbortException  : " + exp.Message.ToString(), System.Diagnostics.EventLogEntryType.Error, "B", 0);
                    }
                }

            }
            catch (Exception exp)
            {
                // Logs the message and rethrows to the caller. The finally block still disposes
                // the report document first.
                fWriteToLog("ReportRender Error  : " + exp.Message.ToString(), System.Diagnostics.EventLogEntryType.Error, "B", 0);
                throw exp;
            }
            finally
            {
                // Nulling the string parameters affects only this method's copies, not the
                // caller's values. The report document is disposed on every exit path.
                LdsOutput1 = null; LsReportFullPath = null; oCom = null; LsApplicationPath = null; ls_logo_file_name = null; LsChainID = null; LsPropertyID = null; LsUser_ID = null; LsReportCultureName = null; LsCultureName = null;

                if (LsReportDoc != null)
                {
                    LsReportDoc.Dispose();
                    LsReportDoc = null;
                }
            }
            // Reached after every pass completes, and also when there was no data or the report
            // type produced no file.
            return true;
        }
    }
}
