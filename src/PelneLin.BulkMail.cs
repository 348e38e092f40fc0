/*
 * Runs scheduled jobs for a Windows service: it mails purchase-order PDFs in bulk, purges logs,
 * sends a notification mail built from an XML template, and exports a report to disk.
 * BulkMailProcessing loads one Crystal Reports template and four fixed formula values before its
 * loop. For each input row it fetches report data through objservice, points image formulas at
 * files on disk, exports a PDF and mails it. Successful sends go into an XML string saved through
 * objservice, and the batch ends with one InsertSchedulerLog entry. PurgeLog writes its outcome
 * the same way, and errors in both go to fWriteToLog before being rethrown.
 */
#pragma warning disable

using System;
using System.Data;
using System.Data.OleDb;
using System.Threading;
using System.IO;
using System.Net.Mail;
using System.Diagnostics;
using System.ServiceProcess;
using System.Data.SqlClient;
using System.Globalization;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using System.Configuration;
using System.Configuration.Install;
using System.Text;

namespace PelneLin
{
    public partial class PelneLin : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Sends one purchase-order PDF per row of LdsData.Tables[0]. Each row is rendered through
        /// the INV005 template, exported and mailed, and every successful send is collected into
        /// one XML document that is saved once after the loop (or, when a row fails, in the catch),
        /// followed by a single scheduler log entry for the whole batch.
        /// </summary>
        private void BulkMailProcessing(DataSet LdsData, string Lsschedule_id, DateTime Ldtcreation_on, int Lisequence_no, string LsChainID, string LsPropertyID)
        {
            Common Lobj_Common = new Common();
            BELVANO.WISHCommonFunction.clsWishMailSender Lobj_Mail = null;
            // AppSettings returns null for a missing key, so ToString here throws before the try
            // block is entered, and in that case neither the error log nor the scheduler log is
            // written.
            string LsSMTPServer = System.Configuration.ConfigurationManager.AppSettings["SMTPServer"].ToString();
            // Starts as failure so a batch whose loop never runs, because the table has no rows,
            // is still logged with status "F".
            string LsScheduleStatus = "F";
            string LsMsg = "";
            string LsSpName = "";
            string LsPrintCount = "";
            object[] LObjParamName = null;

            object[] LObjParamValue = null;

            DataSet Ldsformula = new DataSet();
            DataSet Ldsimage = new DataSet();

            DataTable Dt = new DataTable();
            // The report id is fixed, so the INV005-specific table renaming and the signature and
            // attachment handling below run for every row.
            string LsReportId = "INV005";
            string Lsprint_type = "";
            // Number of exports per row; with the value 1 the culture is set once and the inner
            // export loop runs once per row.
            int LiPcnt = 1;

            int Lcnt_Form;


            // Used as a found flag by each formula-name search below; it is reset to 0 before each
            // signature and attachment search.
            int LiCount = 0;

            string LsWISHProPackType = "";

            string lsSubReportPath = "";
            string lsSubReportPIPath = "";
            string lspropertyImage = "";

            string lsMailTo = "";
            string lsMailCC = "";
            string lsEmailBody = "";
            string lsMailSubject = "";
            string lsMailFrom = "";
            string lsMailMsg = "";
            string lsPropertyID = "";
            string lsUserID = "";
            // Used to locate the report folder before the loop; inside the loop it is overwritten
            // with each row's module_id, which is then passed to the mailer.
            string lsModuleId = "AINV";
            string lsTranstype = "";
            string lsTransNo = "";
            string lsTransDate = "";
            string lsPDFPath = "";
            string lsEmailSeqNo = "";

            string lsAttachImage = "";
            string lsSignImage1 = "";
            string lsSignImage2 = "";
            string lsSignImage3 = "";
            string lsSignImage4 = "";
            string lsSignImage5 = "";

            int liSuccessCount = 0;
            int liFailureCount = 0;

            Dt.TableName = "Formula";

            // A one-element attachment list whose single entry is replaced with each row's PDF
            // path before that row's send.
            object[] objExportFile = new object[1];
            StringBuilder lsSbEmail = new StringBuilder();

            //Add Columns to Datatable
            Dt.Columns.Add("FormulaName");
            Dt.Columns.Add("FormulaValue");

            DataSet LdsreportInVar = null;
            // The mail sender is built once, before the loop, from the values these locals hold at
            // this point, not from any row's user, property or transaction type.
            Lobj_Mail = new BELVANO.WISHCommonFunction.clsWishMailSender(Lobj_Common.LogParameters(lsUserID, LsPropertyID, lsModuleId, lsTranstype, LsChainID));


            //Report Document
            bool iEmailSent;
            // Declared outside the try so the finally block can dispose whichever instance is live
            // when the method exits.
            ReportDocument rptDoc = null;
            try
            {
                rptDoc = new ReportDocument();
                if (Lsprint_type == "" && LsWISHProPackType != "")
                {
                    Lsprint_type = LsWISHProPackType;
                }

                if (LiPcnt == 1)
                {
                    // The thread culture comes from Lsprint_type as it stands here. It is not
                    // restored afterwards, so it governs later formatting on this thread,
                    // including the DateTime.Now.ToString() value passed to the mailer.
                    CultureInfo culture = CultureInfo.CreateSpecificCulture(Lsprint_type);
                    Thread.CurrentThread.CurrentCulture = culture;

                    culture = null;
                }

                if (rptDoc != null)
                {
                    // The instance created on entering the try is disposed and replaced, so the
                    // template is always loaded into a fresh document.
                    rptDoc.Dispose();
                    rptDoc = null;
                }

                if (rptDoc == null)
                {
                    rptDoc = new ReportDocument();
                }



                //----------------------------------
                if (LsPrintCount == "")
                {
                    // This placeholder is later overwritten by the success and failure summary
                    // that goes into the scheduler log.
                    LsPrintCount = LsReportId;
                }

                if (lsSubReportPIPath == "")
                {
                    // Every image and template path below is built by appending folder names to
                    // this base, so the trailing separator added next is required.
                    lsSubReportPIPath = System.Configuration.ConfigurationManager.AppSettings["WishPath"].ToString();
                    lsSubReportPIPath = lsSubReportPIPath + "\\";
                }


                lsSubReportPath = Lobj_Common.GetReportPath(lsSubReportPIPath, lsModuleId, 1);
                // Cleared so that any non-null value after GetReportFile can only have been set by
                // that call through its ref parameter.
                LsMsg = null;

                //load the report from the specified folder according to priority
                string lsReportRender;
                lsReportRender = Lobj_Common.GetReportFile(lsSubReportPath, LsChainID, LsPropertyID, LsReportId, Lsprint_type, null, ref LsMsg);
                if (LsMsg != null)
                {
                    // Only a log entry is written; execution still goes on to Load with whatever
                    // path was returned, and any exception from Load is handled by the catch.
                    fWriteToLog("ReportRender File not found : " + lsReportRender, EventLogEntryType.Error, "B", 0);
                }

                fWriteToLog("ReportRender Report File Path : " + lsReportRender, EventLogEntryType.Information, "B", 0);
                rptDoc.Load(lsReportRender);


                if (lspropertyImage == "")
                {
                    // The logo is chosen by the LsPropertyID parameter, not by the per-row
                    // property, so every PDF in the batch carries the same logo.
                    lspropertyImage = LsPropertyID + ".jpg";
                }
                // A missing property logo falls back to unchecked.jpg, and the next check confirms
                // that the fallback exists before any formula is touched.
                if (System.IO.File.Exists(lsSubReportPIPath + "Common\\PropertyLogo\\" + lspropertyImage.Trim()) != true)
                {
                    lspropertyImage = "unchecked.jpg";
                }

                if (System.IO.File.Exists(lsSubReportPIPath + "Common\\PropertyLogo\\" + lspropertyImage.Trim()) == true)
                {
                    // The formula list is scanned by name first so that the name indexer below is
                    // used only for a field the template really defines.
                    Lcnt_Form = rptDoc.DataDefinition.FormulaFields.Count;
                    for (int k = 0; k < Lcnt_Form; k++)
                    {
                        if (rptDoc.DataDefinition.FormulaFields[k].Name == "Logo")
                        {
                            LiCount = 1;
                            break;
                        }
                    }
                    if (LiCount == 1)
                    {
                        // The formula text is a quoted string literal followed by CRLF; for
                        // example, base C:\Wish\ and property P01 give
                        // "C:\Wish\Common\PropertyLogo\P01.jpg".
                        rptDoc.DataDefinition.FormulaFields["Logo"].Text = "\"" + lsSubReportPIPath + "Common\\PropertyLogo\\" + lspropertyImage.Trim() + "\"\r\n";

                    }
                }

                Lobj_Common = new Common();
                //DataRow
                DataRow dr = null;

                #region Add Formula Parameter
                // Four fixed formula values are shared by every row of the batch; they are written
                // into matching template formulas inside the loop.
                dr = Dt.NewRow();
                dr["FormulaName"] = "@print_type";
                dr["FormulaValue"] = "Draft";
                Dt.Rows.Add(dr);

                dr = Dt.NewRow();
                dr["FormulaName"] = "@isEntirePO";
                dr["FormulaValue"] = "N";
                Dt.Rows.Add(dr);

                dr = Dt.NewRow();
                dr["FormulaName"] = "@print_type_flag";
                dr["FormulaValue"] = "DR";
                Dt.Rows.Add(dr);

                dr = Dt.NewRow();
                dr["FormulaName"] = "@cancel_flag";
                dr["FormulaValue"] = "N";
                Dt.Rows.Add(dr);
                #endregion

                //object for Procedure Name + Parameter
                LsSpName = "backprocdb..i005r_10";

                // Parameter names and values are matched by position, so both arrays
                // must keep the same length and order.
                LObjParamName = new object[8];
                // Sized from the names array so that both arrays always have equal length.
                LObjParamValue = new object[LObjParamName.Length];


                LObjParamName[0] = "@po_number";
                LObjParamName[1] = "@po_date";
                LObjParamName[2] = "@amd_number";
                LObjParamName[3] = "@property_id";
                LObjParamName[4] = "@reportcaption";
                LObjParamName[5] = "@download_po";
                LObjParamName[6] = "@user_id";
                LObjParamName[7] = "@attachment";


                lsSbEmail.Append("<Table>");

                //for Schedular report
                for (int liemailcount = 0; liemailcount < LdsData.Tables[0].Rows.Count; liemailcount++)
                {

                    // This reassigns the LsChainID parameter on each row, but the template was
                    // already chosen before the loop, so only later uses see the row's chain.
                    // lsPropertyID is a separate per-row local, distinct from the LsPropertyID
                    // parameter.
                    LsChainID = Lobj_Common.PFString(LdsData.Tables[0].Rows[liemailcount]["chain_id"].ToString());
                    lsPropertyID = Lobj_Common.PFString(LdsData.Tables[0].Rows[liemailcount]["property_id"].ToString());
                    lsModuleId = Lobj_Common.PFString(LdsData.Tables[0].Rows[liemailcount]["module_id"].ToString());
                    lsTranstype = Lobj_Common.PFString(LdsData.Tables[0].Rows[liemailcount]["trans_type"].ToString());
                    lsTransNo = Lobj_Common.PFString(LdsData.Tables[0].Rows[liemailcount]["trans_no"].ToString());
                    lsTransDate = Lobj_Common.PFString(LdsData.Tables[0].Rows[liemailcount]["trans_date"].ToString());
                    lsEmailBody = Lobj_Common.PFString(LdsData.Tables[0].Rows[liemailcount]["email_body"].ToString());
                    lsMailSubject = Lobj_Common.PFString(LdsData.Tables[0].Rows[liemailcount]["email_subject"].ToString());
                    lsMailTo = Lobj_Common.PFString(LdsData.Tables[0].Rows[liemailcount]["email_id_to"].ToString());
                    lsMailCC = Lobj_Common.PFString(LdsData.Tables[0].Rows[liemailcount]["email_id_cc"].ToString());
                    lsMailFrom = Lobj_Common.PFString(LdsData.Tables[0].Rows[liemailcount]["email_id_from"].ToString());
                    lsUserID = Lobj_Common.PFString(LdsData.Tables[0].Rows[liemailcount]["User_id"].ToString());
                    lsEmailSeqNo = Lobj_Common.PFString(LdsData.Tables[0].Rows[liemailcount]["email_seq_no"].ToString());

                    // The report caption comes from the row's mail subject, and the amendment
                    // number is always 0.
                    LObjParamValue[0] = lsTransNo;
                    LObjParamValue[1] = lsTransDate;
                    LObjParamValue[2] = 0;
                    LObjParamValue[3] = lsPropertyID;
                    LObjParamValue[4] = lsMailSubject;
                    LObjParamValue[5] = "N";
                    LObjParamValue[6] = lsUserID;
                    LObjParamValue[7] = "N";

                    // The code expects at least two result tables and at least one row in the
                    // first; otherwise the indexing below throws and the catch ends the whole
                    // batch.
                    LdsreportInVar = objservice.FetchReportParameter(LsSpName, LObjParamName, LObjParamValue);

                    //SET THE DATATABLE NAME

                    if (LsReportId.ToUpper() == "INV005")
                    {
                        // The tables are renamed before binding, so when the whole DataSet is
                        // bound the report sees them under these names.
                        LdsreportInVar.Tables[0].TableName = "Data";
                        LdsreportInVar.Tables[1].TableName = "Data1";
                    }


                    if (LsReportId.ToUpper() == "INV005" || LsReportId.ToUpper() == "SPO01" || LsReportId.ToUpper() == "GL20R_01" || LsReportId.ToUpper() == "AP01R_04" || LsReportId.ToUpper() == "AP01R_05" ||
                                                            LsReportId.ToUpper() == "INV064" || LsReportId.ToUpper() == "INV064A" || LsReportId.ToUpper() == "INV064B" || LsReportId.ToUpper() == "INV068")
                    {

                        // A database null arrives as DBNull, which passes this check and becomes
                        // an empty string through ToString.
                        if (LdsreportInVar.Tables[0].Rows[0]["first_approval_by"] != null)
                        {
                            // The approver value is kept as the image name unless both it and the
                            // stored signature file name are non-empty, in which case the file
                            // name wins. An empty approver leaves an empty name, so the path is
                            // only the folder, File.Exists returns false for it, and Default.jpg
                            // is used.
                            lsSignImage1 = LdsreportInVar.Tables[0].Rows[0]["first_approval_by"].ToString().Trim();
                            if (lsSignImage1 != "" && LdsreportInVar.Tables[0].Rows[0]["first_sig_image_file_name"].ToString().Trim() != "")
                            {
                                lsSignImage1 = LdsreportInVar.Tables[0].Rows[0]["first_sig_image_file_name"].ToString().Trim();

                            }
                        }
                        // Any name that does not resolve to an existing file under
                        // OriginalUserImages is replaced by Default.jpg, so a template field is
                        // only pointed at a real file.
                        if (System.IO.File.Exists(lsSubReportPIPath + "PROLIFIC\\ADMI\\OriginalUserImages\\" + lsSignImage1.Trim()) != true)
                        {
                            lsSignImage1 = "Default.jpg";
                        }
                        LiCount = 0;
                        if (System.IO.File.Exists(lsSubReportPIPath + "PROLIFIC\\ADMI\\OriginalUserImages\\" + lsSignImage1.Trim()) == true)
                        {
                            Lcnt_Form = rptDoc.DataDefinition.FormulaFields.Count;
                            for (int k = 0; k < Lcnt_Form; k++)
                            {
                                if (rptDoc.DataDefinition.FormulaFields[k].Name == "Signature1")
                                {
                                    LiCount = 1;
                                    break;
                                }
                            }
                            if (LiCount == 1)
                            {
                                rptDoc.DataDefinition.FormulaFields["Signature1"].Text = "\"" + lsSubReportPIPath + "PROLIFIC\\ADMI\\OriginalUserImages\\" + lsSignImage1.Trim() + "\"\r\n";

                            }
                        }
                        //-------------

                        if (LdsreportInVar.Tables[0].Rows[0]["second_approval_by"] != null)
                        {
                            // The second approver follows the same rule as the first: the
                            // signature file name is used only when both it and the approver value
                            // are non-empty.
                            lsSignImage2 = LdsreportInVar.Tables[0].Rows[0]["second_approval_by"].ToString().Trim();
                            if (lsSignImage2 != "" && LdsreportInVar.Tables[0].Rows[0]["second_sig_image_file_name"].ToString().Trim() != "")
                            {
                                lsSignImage2 = LdsreportInVar.Tables[0].Rows[0]["second_sig_image_file_name"].ToString().Trim();

                            }
                        }
                        if (System.IO.File.Exists(lsSubReportPIPath + "PROLIFIC\\ADMI\\OriginalUserImages\\" + lsSignImage2.Trim()) != true)
                        {
                            lsSignImage2 = "Default.jpg";
                        }

                        LiCount = 0;
                        if (System.IO.File.Exists(lsSubReportPIPath + "PROLIFIC\\ADMI\\OriginalUserImages\\" + lsSignImage2.Trim()) == true)
                        {
                            Lcnt_Form = rptDoc.DataDefinition.FormulaFields.Count;
                            for (int k = 0; k < Lcnt_Form; k++)
                            {
                                if (rptDoc.DataDefinition.FormulaFields[k].Name == "Signature2")
                                {
                                    LiCount = 1;
                                    break;
                                }
                            }
                            if (LiCount == 1)
                            {
                                rptDoc.DataDefinition.FormulaFields["Signature2"].Text = "\"" + lsSubReportPIPath + "PROLIFIC\\ADMI\\OriginalUserImages\\" + lsSignImage2.Trim() + "\"\r\n";

                            }
                        }
                        //-------------
                        if (LdsreportInVar.Tables[0].Rows[0]["third_approval_by"] != null)
                        {
                            // The third signature is resolved the same way, and Default.jpg is
                            // used when the resulting file is missing.
                            lsSignImage3 = LdsreportInVar.Tables[0].Rows[0]["third_approval_by"].ToString().Trim();
                            if (lsSignImage3 != "" && LdsreportInVar.Tables[0].Rows[0]["third_sig_image_file_name"].ToString().Trim() != "")
                            {
                                lsSignImage3 = LdsreportInVar.Tables[0].Rows[0]["third_sig_image_file_name"].ToString().Trim();

                            }
                        }
                        if (System.IO.File.Exists(lsSubReportPIPath + "PROLIFIC\\ADMI\\OriginalUserImages\\" + lsSignImage3.Trim()) != true)
                        {
                            lsSignImage3 = "Default.jpg";
                        }


                        LiCount = 0;
                        if (System.IO.File.Exists(lsSubReportPIPath + "PROLIFIC\\ADMI\\OriginalUserImages\\" + lsSignImage3.Trim()) == true)
                        {
                            Lcnt_Form = rptDoc.DataDefinition.FormulaFields.Count;
                            for (int k = 0; k < Lcnt_Form; k++)
                            {
                                if (rptDoc.DataDefinition.FormulaFields[k].Name == "Signature3")
                                {
                                    LiCount = 1;
                                    break;
                                }
                            }
                            if (LiCount == 1)
                            {
                                rptDoc.DataDefinition.FormulaFields["Signature3"].Text = "\"" + lsSubReportPIPath + "PROLIFIC\\ADMI\\OriginalUserImages\\" + lsSignImage3.Trim() + "\"\r\n";

                            }
                        }


                        // The fourth signature repeats the pattern; each of the five fills only
                        // the Signature formula with its own number.
                        if (LdsreportInVar.Tables[0].Rows[0]["fourth_approval_by"] != null)
                        {
                            lsSignImage4 = LdsreportInVar.Tables[0].Rows[0]["fourth_approval_by"].ToString().Trim();
                            if (lsSignImage4 != "" && LdsreportInVar.Tables[0].Rows[0]["fourth_sig_image_file_name"].ToString().Trim() != "")
                            {
                                lsSignImage4 = LdsreportInVar.Tables[0].Rows[0]["fourth_sig_image_file_name"].ToString().Trim();

                            }
                        }
                        if (System.IO.File.Exists(lsSubReportPIPath + "PROLIFIC\\ADMI\\OriginalUserImages\\" + lsSignImage4.Trim()) != true)
                        {
                            lsSignImage4 = "Default.jpg";
                        }

                        LiCount = 0;
                        if (System.IO.File.Exists(lsSubReportPIPath + "PROLIFIC\\ADMI\\OriginalUserImages\\" + lsSignImage4.Trim()) == true)
                        {
                            Lcnt_Form = rptDoc.DataDefinition.FormulaFields.Count;
                            for (int k = 0; k < Lcnt_Form; k++)
                            {
                                if (rptDoc.DataDefinition.FormulaFields[k].Name == "Signature4")
                                {
                                    LiCount = 1;
                                    break;
                                }
                            }
                            if (LiCount == 1)
                            {
                                rptDoc.DataDefinition.FormulaFields["Signature4"].Text = "\"" + lsSubReportPIPath + "PROLIFIC\\ADMI\\OriginalUserImages\\" + lsSignImage4.Trim() + "\"\r\n";

                            }
                        }
                        //-------------

                        if (LdsreportInVar.Tables[0].Rows[0]["fifth_approval_by"] != null)
                        {
                            // The fifth signature ends the approval chain; templates without a
                            // Signature5 formula are left unchanged.
                            lsSignImage5 = LdsreportInVar.Tables[0].Rows[0]["fifth_approval_by"].ToString().Trim();
                            if (lsSignImage5 != "" && LdsreportInVar.Tables[0].Rows[0]["fifth_sig_image_file_name"].ToString().Trim() != "")
                            {
                                lsSignImage5 = LdsreportInVar.Tables[0].Rows[0]["fifth_sig_image_file_name"].ToString().Trim();

                            }
                        }
                        if (System.IO.File.Exists(lsSubReportPIPath + "PROLIFIC\\ADMI\\OriginalUserImages\\" + lsSignImage5.Trim()) != true)
                        {
                            lsSignImage5 = "Default.jpg";
                        }
                        LiCount = 0;
                        if (System.IO.File.Exists(lsSubReportPIPath + "PROLIFIC\\ADMI\\OriginalUserImages\\" + lsSignImage5.Trim()) == true)
                        {
                            Lcnt_Form = rptDoc.DataDefinition.FormulaFields.Count;
                            for (int k = 0; k < Lcnt_Form; k++)
                            {
                                if (rptDoc.DataDefinition.FormulaFields[k].Name == "Signature5")
                                {
                                    LiCount = 1;
                                    break;
                                }
                            }
                            if (LiCount == 1)
                            {
                                rptDoc.DataDefinition.FormulaFields["Signature5"].Text = "\"" + lsSubReportPIPath + "PROLIFIC\\ADMI\\OriginalUserImages\\" + lsSignImage5.Trim() + "\"\r\n";

                            }
                        }


                        if (LsReportId == "INV005" || LsReportId == "SPO01")
                        {
                            // The scanned document path is read only for INV005 and SPO01.
                            // lsAttachImage lives outside the loop, so for other report ids the
                            // value from an earlier row would carry over.
                            if (LdsreportInVar.Tables[0].Rows[0]["scan_doc_path"] != null)
                            {
                                lsAttachImage = LdsreportInVar.Tables[0].Rows[0]["scan_doc_path"].ToString().Trim();
                            }
                        }

                        // The attachment falls back to Default.jpg in the AttachDocuments folder
                        // when the scanned file is not found.
                        if (System.IO.File.Exists(lsSubReportPIPath + "AttachDocuments\\" + lsAttachImage.Trim()) != true)
                        {
                            lsAttachImage = "Default.jpg";
                        }

                        LiCount = 0;
                        if (System.IO.File.Exists(lsSubReportPIPath + "AttachDocuments\\" + lsAttachImage.Trim()) == true)
                        {
                            Lcnt_Form = rptDoc.DataDefinition.FormulaFields.Count;
                            for (int k = 0; k < Lcnt_Form; k++)
                            {
                                if (rptDoc.DataDefinition.FormulaFields[k].Name == "Attachment")
                                {
                                    LiCount = 1;
                                    break;
                                }
                            }
                            if (LiCount == 1)
                            {
                                rptDoc.DataDefinition.FormulaFields["Attachment"].Text = "\"" + lsSubReportPIPath + "AttachDocuments\\" + lsAttachImage.Trim() + "\"\r\n";

                            }
                        }
                    }

                    //Set the value of each report formula field that is listed in the formula table
                    if (Dt != null)
                    {
                        // Each template formula is compared with every row of the formula table;
                        // template formulas with no matching row keep their own text.
                        foreach (FormulaFieldDefinition lFormula in rptDoc.DataDefinition.FormulaFields)
                        {

                            for (int i = 0; i < Dt.Rows.Count; i++)
                            {
                                // Crystal reports formula names in braces, so the table name
                                // "@print_type" matches the formula name "{@print_type}".
                                if (lFormula.FormulaName == "{" + Dt.Rows[i]["FormulaName"].ToString() + "}")
                                {
                                    //' Check the type of Variable
                                    FieldValueType reftype = lFormula.ValueType;
                                    if (reftype == FieldValueType.BooleanField)
                                    {
                                        // Only "y" or "true", in any letter case, give true. For
                                        // example, "@isEntirePO" with value "N" becomes false in a
                                        // boolean formula but 'N' in any other type.
                                        if ((Dt.Rows[i]["FormulaValue"].ToString().ToLower() == "y" || Dt.Rows[i]["FormulaValue"].ToString().ToLower() == "true"))
                                        {
                                            lFormula.Text = "true";
                                        }
                                        else
                                        {
                                            lFormula.Text = "false";
                                        }
                                    }
                                    else
                                    {
                                        // Non-boolean values are wrapped in single quotes as a
                                        // string literal, so the template formula must expect
                                        // text.
                                        lFormula.Text = "'" + Dt.Rows[i]["FormulaValue"].ToString() + "'";
                                    }
                                    // Only the first matching table row is applied to a formula.
                                    break;
                                }
                            }
                        }
                    }


                    bool lbln_fillparameters;
                    lbln_fillparameters = false;

                    if (LdsreportInVar.Tables.Count > 1)
                    {
                        // && binds tighter than ||, so the test is property_list_value, or
                        // column_hdr1, or the pair hotel_name with hotel_address1 together.
                        if (LdsreportInVar.Tables[1].Columns.Contains("property_list_value") || LdsreportInVar.Tables[1].Columns.Contains("column_hdr1") ||
                            LdsreportInVar.Tables[1].Columns.Contains("hotel_name") && LdsreportInVar.Tables[1].Columns.Contains("hotel_address1"))
                        {
                            // When set, the whole DataSet is bound so the report can reach the
                            // second table; otherwise only the first table is bound.
                            lbln_fillparameters = true;
                        }

                    }

                    // The template must have at least one data source connection, or this index
                    // throws.
                    rptDoc.DataSourceConnections[0].IntegratedSecurity = true;

                    //Prepare the Data Set

                    LdsreportInVar.Copy();

                    // With one export per row this runs once; each pass binds, exports and
                    // overwrites the same file path.
                    for (int i = 1; i <= LiPcnt; i++)
                    {
                        if (lbln_fillparameters)
                        {

                            rptDoc.SetDataSource(LdsreportInVar);
                        }
                        else
                        {
                            //Bind Datasource to report
                            rptDoc.SetDataSource(LdsreportInVar.Tables[0]);

                        }

                        #region subreport
                        // Subreports are bound to the same data as the main report, following the
                        // same whole-set or first-table choice.
                        if (rptDoc.Subreports.Count > 0)
                        {
                            for (int k = 0; k < rptDoc.Subreports.Count; k++)
                            {
                                if (lbln_fillparameters)
                                {
                                    rptDoc.Subreports[k].SetDataSource(LdsreportInVar);
                                }
                                else
                                {
                                    rptDoc.Subreports[k].SetDataSource(LdsreportInVar.Tables[0]);
                                }
                                rptDoc.Subreports[k].DataSourceConnections[0].IntegratedSecurity = true;
                            }
                        }
                        #endregion


                        //GENERATE FILE NAME
                        string LsExtension = ".pdf";
                        Random ObjRandom = new Random();
                        string LsRandom = "_" + ObjRandom.Next(100000, 999999).ToString();
                        ObjRandom = null;
                        string LsFileName = "";

                        // The PDF folder is per property and user of the row, for example
                        // WPMiscPath\Scheduler\Report\P01\U01; CreateDirectory also creates any
                        // missing parent folders.
                        lsPDFPath = ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\Scheduler\\Report\\" + lsPropertyID + "\\" + lsUserID;
                        if (!System.IO.Directory.Exists(lsPDFPath))
                        {
                            System.IO.Directory.CreateDirectory(lsPDFPath);
                        }

                        // The name depends only on the PO number and date, so rows sharing both
                        // write to the same file.
                        LsFileName = "PO_" + lsTransNo + "_" + Lobj_Common.PFDBDateFormat(lsTransDate) + LsExtension;
                        lsPDFPath = lsPDFPath + "\\" + LsFileName;

                        // An existing file of the same name is deleted before export; an earlier
                        // row with the same name has already been mailed by this point.
                        if (System.IO.File.Exists(lsPDFPath) == true)
                        {
                            System.IO.File.Delete(lsPDFPath);
                        }
                        rptDoc.ExportToDisk(CrystalDecisions.Shared.ExportFormatType.PortableDocFormat, lsPDFPath);
                        fWriteToLog("ReportRender Report Export File Path : " + lsPDFPath, EventLogEntryType.Information, "B", 0);

                    }

                    // The path recorded here is the one exported last by the inner loop.
                    objExportFile[0] = lsPDFPath;

                    //Add the Email ID to variable
                    iEmailSent = false;

                    string lsMailfrom;
                    // The configured MAILFROM address is the sender. The row's email_id_from
                    // value, held in the differently cased lsMailFrom, is passed separately
                    // further along the argument list.
                    lsMailfrom = System.Configuration.ConfigurationManager.AppSettings["MAILFROM"].ToString();

                    // A row with no recipient is never sent; iEmailSent stays false, so it is
                    // counted as a failure.
                    if (lsMailTo != "")
                    {
                        // The mailer reports success through its return value, and any message
                        // comes back through lsMailMsg.
                        iEmailSent = Lobj_Mail.SendMail_SMTP(lsMailTo, lsMailCC, lsMailfrom, lsMailSubject, lsEmailBody, LsSMTPServer, "PDF",
                            System.DateTime.Now.ToString(), objExportFile, lsMailFrom, lsTranstype, lsModuleId, "", ref lsMailMsg);
                    }


                    // Failed sends add nothing to the XML, so only successful ones are recorded as
                    // sent.
                    if (iEmailSent == false)
                    {
                        liFailureCount = liFailureCount + 1;
                    }
                    else
                    {
                        liSuccessCount = liSuccessCount + 1;
                        lsSbEmail.Append("<Row>");
                        // row_id is the running success count, so recorded rows are numbered 1, 2,
                        // 3 and so on with no gaps left by failures.
                        lsSbEmail.Append("<row_id><![CDATA[" + liSuccessCount + "]]></row_id>");
                        lsSbEmail.Append("<seq_no><![CDATA[" + lsEmailSeqNo + "]]></seq_no>");
                        lsSbEmail.Append("<sent_status><![CDATA[Y]]></sent_status>");
                        lsSbEmail.Append("<error><![CDATA[]]></error>");
                        lsSbEmail.Append("<mail_to><![CDATA[" + lsMailTo + "]]></mail_to>");
                        lsSbEmail.Append("<mail_cc><![CDATA[" + lsMailCC + "]]></mail_cc>");
                        lsSbEmail.Append("<mail_from><![CDATA[" + lsMailfrom + "]]></mail_from>");
                        // Subject, module, category and transaction type are written as fixed
                        // values here, not taken from the row.
                        lsSbEmail.Append("<mail_subject><![CDATA[Purchase Order]]></mail_subject>");
                        lsSbEmail.Append("<mail_body><![CDATA[" + lsEmailBody + "]]></mail_body>");
                        lsSbEmail.Append("<mail_created_on><![CDATA[" + lsTransDate + "]]></mail_created_on>");
                        lsSbEmail.Append("<module_id><![CDATA[AINV]]></module_id>");
                        lsSbEmail.Append("<email_category><![CDATA[PO]]></email_category>");
                        lsSbEmail.Append("<trans_type><![CDATA[INV02]]></trans_type>");
                        lsSbEmail.Append("<trans_no><![CDATA[" + lsTransNo + "]]></trans_no>");
                        lsSbEmail.Append("<trans_date><![CDATA[" + lsTransDate + "]]></trans_date>");
                        lsSbEmail.Append("<email_ext_int><![CDATA[B]]></email_ext_int>");
                        lsSbEmail.Append("<main_email_seq_no><![CDATA[" + lsEmailSeqNo + "]]></main_email_seq_no>");
                        lsSbEmail.Append("<mail_attachment_type><![CDATA[PDF]]></mail_attachment_type>");
                        lsSbEmail.Append("<mail_attachment_path><![CDATA[" + lsPDFPath + "]]></mail_attachment_path>");
                        lsSbEmail.Append("</Row>");
                    }



                    // The failure count never goes down, so one failed row leaves the batch status
                    // at "F"; for example, the sequence sent, failed, sent ends as "F".
                    if (liFailureCount != 0)
                    {
                        LsScheduleStatus = "F";
                    }
                    else
                    {
                        LsScheduleStatus = "S";
                    }

                }
                // Closing the root here is what the catch later detects through EndsWith to avoid
                // saving a second time.
                lsSbEmail.Append("</Table>");
                // The XML is saved once, after the loop (or in the catch below when a row fails),
                // under the property and user of the last processed row.
                objservice.save_userSentMailDetails(lsPropertyID, lsUserID, lsSbEmail.ToString(), null);


                // The parts are joined without spaces; for example, 3 successes, 1 failure and a
                // null LsMsg give "3Mail sent successfully1Mail sending failed".
                LsPrintCount = liSuccessCount + "Mail sent successfully" + liFailureCount + "Mail sending failed" + LsMsg;
                // The entry uses the last row's property. With no rows, lsPropertyID keeps its
                // initial value, the status stays "F" and the counts read 0 and 0.
                objservice.InsertSchedulerLog(lsPropertyID, Lisequence_no, LsScheduleStatus, LsPrintCount);

                return;
            }

            catch (Exception ex)
            {
                //'BACK UP
                fWriteToLog("ReportRender Error  : " + ex.Message.ToString(), EventLogEntryType.Error, "B", 0);
                // The scheduler log always records failure here, with the exception message in
                // place of the success and failure summary.
                objservice.InsertSchedulerLog(lsPropertyID, Lisequence_no, "F", ex.Message.ToString());
                // The mails already sent are still recorded, unless the XML was closed for the save
                // after the loop.
                if (liSuccessCount > 0 && !lsSbEmail.ToString().EndsWith("</Table>"))
                {
                    // The closing tag is added only for this save, so the partial document is
                    // still well-formed.
                    objservice.save_userSentMailDetails(lsPropertyID, lsUserID, lsSbEmail.Append("</Table>").ToString(), null);
                }
                // The exception is passed on to the caller after logging, so the finally block
                // runs and the batch stops at the failing row.
                throw ex;
            }
            finally
            {
                // The report document is disposed on every exit path, whether the batch ends
                // normally or by exception.
                if (rptDoc != null)
                {
                    rptDoc.Dispose();
                    rptDoc = null;
                }
                LdsreportInVar = null;
                lsSubReportPath = null;
                Lobj_Common = null;
                lsSubReportPIPath = null;
                lspropertyImage = null;
                LsChainID = null;
                LsPropertyID = null;
                Lsprint_type = null;
                LsWISHProPackType = null;
            }


        }


        /// <summary>
        /// Function to cleard the logs.
        /// </summary>
        /// <param name="Lsproperty_id"></param>
        /// <param name="Lisequence_no"></param>
        private void PurgeLog(String Lsproperty_id, int Lisequence_no)
        {

            Common Lobj_Common = new Common();

            string lsMsg = "";
            string LsScheduleStatus = "";
            string LsPrintCount = "";

            try
            {

                // The returned text is treated as an error message; anything other than an empty
                // string, null included, is logged as a failure.
                lsMsg = objservice.purge(Lsproperty_id);

                // On failure the message itself becomes the log text and the method returns
                // without writing the success entry.
                if (lsMsg != "")
                {
                    objservice.InsertSchedulerLog(Lsproperty_id, Lisequence_no, "F", lsMsg);
                    return;
                }

                // Success is recorded only when purge returned an empty string.
                LsScheduleStatus = "S";
                LsPrintCount = "Purging successfull";

                objservice.InsertSchedulerLog(Lsproperty_id, Lisequence_no, LsScheduleStatus, LsPrintCount);
                return;
            }
            catch (Exception ex)
            {
                //'BACK UP
                fWriteToLog("ReportRender Error  : " + ex.Message.ToString(), EventLogEntryType.Error, "B", 0);
                // As in the bulk mail job, the failure is written to both the event log and the
                // scheduler log before it is rethrown.
                objservice.InsertSchedulerLog(Lsproperty_id, Lisequence_no, "F", ex.Message.ToString());
                throw ex;
            }
            finally
            {
                Lobj_Common = null;
                Lsproperty_id = null;
            }

        }
        /// <summary>        
        /// Email Sending functionality
        /// </summary>
        /// <param name="LsUserID"></param>
        /// <param name="LsUserName"></param>
        /// <param name="LsUserEmail"></param>
        /// <param name="LsPropertyEmailId"></param>
        /// <param name="LsPropertyID"></param>
        /// <param name="LsPropertyName"></param>
        /// <param name="LsModuleId"></param>
        /// <param name="LsProductId"></param>
        /// <param name="LsChainID"></param>
        /// <param name="LsEmailID"></param>
        /// <param name="LsEmailID_CC"></param>
        /// <param name="Lsemail_content"></param>
        /// <param name="Lsemail_content_default"></param>
        /// <param name="LsReportName"></param>
        /// <param name="LsReportDesc"></param>
        /// <param name="Ldtcreation_on"></param>
        /// <param name="LsDateFormat"></param>
        /// <param name="LsEmailFormat"></param>
        /// <returns></returns>
        private bool MailSend(string LsUserID, string LsUserName, string LsUserEmail, string LsPropertyEmailId, string LsPropertyID, string LsPropertyName, string LsModuleId, string LsProductId, string LsChainID, string LsEmailID, string LsEmailID_CC, string Lsemail_content, string Lsemail_content_default, string LsReportName, string LsReportDesc, DateTime Ldtcreation_on, string LsDateFormat, string LsEmailFormat)
        {

            BELVANO.WISHCommonFunction.clsWishMailSender Lobj_Mail = null;
            Common Lobj_Common = new Common();
            DataSet Ldsemail = new DataSet();

            string LsMsg = "";
            string LsWishPath = "";
            string LsMailBody = "";

            // Both settings are read before any check, so a missing SMTPServer or MAILFROM key
            // throws at this point.
            string LsSMTPServer = System.Configuration.ConfigurationManager.AppSettings["SMTPServer"].ToString();
            string LsMailfrm = System.Configuration.ConfigurationManager.AppSettings["MAILFROM"].ToString();

            string LsEmailSub = "";


            // Always true at this point, so the template folder comes from the WishPath setting
            // with a separator added.
            if (LsWishPath == "")
            {
                LsWishPath = System.Configuration.ConfigurationManager.AppSettings["WishPath"].ToString();
                LsWishPath = LsWishPath + "\\";
            }


            //  'SOF MASTERY - EMAIL CONTENT LOADED FROM THE XML FILE ACCORDING TO PRIORITY
            if (File.Exists(LsWishPath + "Common\\" + LsPropertyID + "_" + LsEmailFormat) == true)
            {

                // Templates are searched from most specific to least. For property P01, chain C01
                // and format F.xml, the order is Common\P01_F.xml, then Common\C01_F.xml, then
                // Common\F.xml.
                Ldsemail.ReadXml(LsWishPath + "Common\\" + LsPropertyID + "_" + LsEmailFormat);
               
            }
            else if (File.Exists(LsWishPath + "Common\\" + LsChainID + "_" + LsEmailFormat) == true)
            {

                // The chain-level template is used only when no property-level file exists.
                Ldsemail.ReadXml(LsWishPath + "Common\\" + LsChainID + "_" + LsEmailFormat);

            }
            else
            {
                // The generic template has no existence check, so a missing file makes ReadXml
                // throw out of this method.
                Ldsemail.ReadXml(LsWishPath + "Common\\" + LsEmailFormat);
            }

            //  'EOF MASTERY - EMAIL CONTENT LOADED FROM THE XML FILE ACCORDING TO PRIORITY

            if (Ldsemail != null)
            {
                // Only the first row of the first table is read, which needs MAILSUBJECT and
                // MAILBODY columns there.
                LsEmailSub = Lobj_Common.PFString(Ldsemail.Tables[0].Rows[0]["MAILSUBJECT"]);
                LsMailBody = Lobj_Common.PFString(Ldsemail.Tables[0].Rows[0]["MAILBODY"]);

                //Mastery-Assign values to all the [ -] available fields.
                LsMailBody = LsMailBody.Replace("[DATE]", Lobj_Common.PFDateFormat(Ldtcreation_on, LsDateFormat) + " " + Ldtcreation_on.ToShortTimeString());
                // Placeholders are replaced literally, and any that the template lacks are simply
                // left out.
                LsMailBody = LsMailBody.Replace("[NAME]", LsReportName + " - " + LsReportDesc);
                LsMailBody = LsMailBody.Replace("[USERNAME]", LsUserName);
                LsMailBody = LsMailBody.Replace("[PROPERTYNAME]", LsPropertyName);

                // Line breaks become HTML breaks, so the body is meant to be sent as HTML.
                LsMailBody = LsMailBody.Replace("\r\n", "<br>");
                //Mastery-Assign values to all the [ -] available fields.

                if (LsUserEmail == "")
                {
                    // The property address stands in when the user has none, and it also becomes
                    // the reply value passed to the mailer.
                    LsUserEmail = LsPropertyEmailId;
                }

                // The sender switches to the user's address only when no SMTP user name is
                // configured.
                if (System.Configuration.ConfigurationManager.AppSettings["SMTPUserName"].ToString() == "" && LsUserEmail != "")
                {
                    LsMailfrm = LsUserEmail;
                }

                // A value of "N" replaces the whole body after placeholder filling, so custom
                // content is sent as given, without substitution or break conversion.
                if (Lsemail_content_default == "N")
                {
                    LsMailBody = Lsemail_content;
                }

                // The block always runs, since Ldsemail is created on entry and is never null, so
                // the sender exists whenever a mail is attempted.
                Lobj_Mail = new BELVANO.WISHCommonFunction.clsWishMailSender(Lobj_Common.LogParameters(LsUserID, LsPropertyID, LsModuleId, LsProductId, LsChainID));
            }


            bool lbln_flag = false;

            // With no recipient nothing is sent and the method returns false.
            if (LsEmailID != "")
            {
                lbln_flag = Lobj_Mail.SendMail_SMTP(LsEmailID, LsEmailID_CC, LsMailfrm, LsEmailSub, LsMailBody, LsSMTPServer, "PDF",
                    System.DateTime.Now.ToString(), null, LsUserEmail, LsProductId, LsModuleId, "", ref LsMsg);


            }

            // The result is the mailer's own success flag; no attachment is sent, because null is
            // passed as the file list.
            return lbln_flag;


        }


        /// <summary>
        /// Function to generate the report pdf with the respective fieldds mapped.
        /// </summary>
        /// <param name="LdsData"></param>
        /// <param name="LsReportId"></param>
        /// <param name="Lsproperty_id"></param>
        /// <param name="Lsuser_id"></param>
        /// <param name="LsType"></param>
        /// <returns></returns>
        private bool GenerateReport(DataSet LdsData, String LsReportId, String Lsproperty_id, String Lsuser_id, String LsType)
        {
            // Unlike the bulk job, this method has no try block, so a failure in Load or export
            // passes straight to the caller.
            ReportDocument rDoc = new ReportDocument();
            // The template comes from a fixed path, not from the arguments.
            rDoc.Load(@"D:\TestReport.rpt");

            //Retrieve the Export Type value

            string exportType = "PortableDocFormat";
            // Both branches leave the PDF format name, so every call exports a PDF.
            if (LsType == "PDF")
            {
                exportType = "PortableDocFormat";
            }


            // Enum.Parse turns the format name into an ExportFormatType value, so the PDF case
            // below is the one taken.
            ExportFormatType ReportExportType = (ExportFormatType)Enum.Parse(typeof(ExportFormatType), exportType);
            // Each format has its own fixed output path, and an existing file at that path is
            // overwritten by the export.
            switch (ReportExportType)
            {
                case ExportFormatType.Excel: rDoc.ExportToDisk(ReportExportType, "D:\\reportExcel.xls"); break;
                case ExportFormatType.ExcelRecord: rDoc.ExportToDisk(ReportExportType, "D:\\reportExcel.xls"); break;
                case ExportFormatType.HTML32: rDoc.ExportToDisk(ReportExportType, "D:\\reporthtml.html"); break;
                case ExportFormatType.HTML40: rDoc.ExportToDisk(ReportExportType, "D:\\reporthtml.html"); break;
                case ExportFormatType.NoFormat: rDoc.ExportToDisk(ReportExportType, "D:\\reportExcel.xls"); break;
                case ExportFormatType.PortableDocFormat: rDoc.ExportToDisk(ReportExportType, "D:\\reportpdf.pdf"); break;
                case ExportFormatType.RichText: rDoc.ExportToDisk(ReportExportType, "D:\\reportrtf.rtf"); break;
                case ExportFormatType.WordForWindows: rDoc.ExportToDisk(ReportExportType, "D:\\reportdoc.doc"); break;
                default: break;
            }

            // The report is disposed before true is returned; reaching this line means the load
            // and export did not throw.
            rDoc.Dispose();
            return true;

        }
    }
}
