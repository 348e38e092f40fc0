/*
 * Three private methods of the PelneLin service class each take a dataset of scheduled report rows
 * and render and mail one report per row of its first table. They then record the outcome of the
 * run. For each row they read settings by column name and split the pipe-delimited
 * stored-procedure parameter names and values. They fetch the report data through
 * objservice.FetchReportParameter and pass it to ReportRender together with a session dataset that
 * holds a formula table. One false return from ReportRender marks the whole batch as failed.
 * PaymentPolicyProcessing sends a summary mail through MailSend on success and logs only on
 * failure, while the other two update the scheduler log to "S" on success and insert an "F" entry
 * on failure.
 */
#region

using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data;
using System.Drawing;
using System.ServiceProcess;
using GemBox.Spreadsheet;

using System.Xml.Linq;

using CrystalDecisions.Shared;
using System.Reflection.Emit;
using System.CodeDom;
using Newtonsoft.Json;
using System.Net.Mail;
using System.Data.Common;
using System.Security.Cryptography;
using DataTable = System.Data.DataTable;
using DataSet = System.Data.DataSet;
using DataRow = System.Data.DataRow;
using DateTime = System.DateTime;
using Point = System.Drawing.Point;
using System.Security.AccessControl;
using Image = System.Drawing.Image;
using Microsoft.SqlServer.Server;
using System.Security.Policy;

#endregion

namespace PelneLin
{
    public partial class PelneLin : ServiceBase
    {
        #region PaymentPolicyProcessing
        /// <summary>
        /// Lsemail_to is used only for the summary mail sent after the loop, while each row's
        /// report goes to that row's email_id_to. LsEmailID_CC is passed to every ReportRender call
        /// and to MailSend. The method returns nothing, so callers learn the outcome only through
        /// the mail or the scheduler log.
        /// </summary>
        private void PaymentPolicyProcessing(DataSet LdsData, string Lsschedule_id, System.DateTime Ldtcreation_on, string Lsemail_to, string LsEmailID_CC, string Lsemail_content_default, string Lsemail_content)
        {

            #region Initialization

            Common objcommon = new Common();

            string Lsstatus = "F";
            string Lsresult = "";

            string Lsurl = "";
            string[] strparam = { "<report_id>" };

            string Lsfrequency = "";
            int Lisequence_no = 0;
            string Lschain_id = "";
            string Lssp_name = "";
            string Lssp_parameter = "";
            string Lssp_para_value = "";

            // The batch flag starts true and is only ever cleared inside the loop, never set back,
            // so one failure anywhere decides the outcome of the whole run.
            bool Lbtmail_result = true;
            string LsStatus = "";
            string LsResult = "";
            string LsError_Message = "";


            string Iscompleted = "";
            string Isstatus = "";

            string[] arrayparam;
            string[] arrayparamvalue;

            DataSet LdsFormDs = new DataSet();
            DataSet LdsSessionDs = new DataSet();
            string[] Lsprompt_id = null;

            string Lsformula_name = "";
            string Lsformula_value = "";
            string[] strarrayformulaname, strarrayformulavalue;
            string Lsreport_id = "", Lsprint_report_id = "", Lsdata_report_id = "", Lsproperty_id = "", Lschain_id_report = "", Lscredit_flag = "", Lsmodule_id = "", Lsproduct_id = "";
            int Liaccess_right = 0;
            int Lidecimal_overwrite = 0, Lifloat_overwrite = 0, Lirpt_culture_print = 0;
            string Lsdecimal_overwrite = "N", Lsfloat_overwrite = "N", Lsemail_attachment = "N";
            string Lsattachment_path = "", Lsemail_to_report = "", Lscc = "", Lsbcc = "", Lsblank_email = "", Lspdf_type = "", Lsview_type = "Report", Lsview_type_options = "", Lsreport_auto_save_destination_path = "";
            string Lssupplier_id = "", Lsfolder_name = "", Lsduired_form_name = "", Lsduired_function_name = "";
            string Lssub_folder = "", Lsorganization_logo = "", Lsin_area_number = "", Lsdesigner_id = "";
            string Lsemail_subject = "", Lsemail_subject_default = "", Lsemail_body_default = "Y";
            string Lsproperty_name = "", Lsreport_desc = "", Lsemail_body = "";
            string Lsdate_format = "", Lsdate_business = "", Lsculture_name = "", Lsrpt_culture_name = "";
            string Ldesigner_vo_form = "", Ldesigner_vo_function = "";

            // These fixed values are the same for every row: this login, remote-address text and
            // mail type go to each ReportRender call, and the first three also go to MailSend.
            string Lscompany_login = "SUP";
            string Lsremote_ip_address = "SYSTEM ADMIN";
            string Lsmachine_name = "";
            string Lstransaction_log = "";
            string Lsmail_type = "TOPDF";


            string Lsauto_save_stock_statements = "F";
            string Lsreport_auto_save_extension = "";
            string Lssource_path1 = "";
            string Lsdestination_path = "";
            string Lsentity_name = "";
            string Lslanguage_name = "";
            string Lsdesigner_sp_name = "";
            string Ouproperty_name = "";
            string Ouproperty_address = "";
            string Ouproperty_city = "";
            string Ouproperty_state = "";
            string Ouproperty_pincode = "";
            // The formula table is built once, with its name and two columns, and reused for every
            // row. Clear only drops its rows, so the columns and the name "Formula" stay in place
            // across iterations.
            DataTable LdtReportParameter = new DataTable();
            LdtReportParameter.TableName = "Formula";
            LdtReportParameter.Columns.Add("FormulaName");
            LdtReportParameter.Columns.Add("FormulaValue");

            #endregion

            #region Main
            // Each row overwrites the values read from the previous row. After the loop, these
            // variables hold the last row's values, and MailSend uses them. With zero rows they
            // keep their initial empty strings and zeros.
            for (int cnt = 0; cnt < LdsData.Tables[0].Rows.Count; cnt++)
            {
                Lschain_id = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["chain_id"].ToString());
             
                Lssp_name = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["sp_name"].ToString());
                Lssp_parameter = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["sp_parameter"].ToString());
                Lssp_para_value = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["sp_para_value"].ToString());
                Lsformula_name = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["formula_name"].ToString());
                Lsformula_value = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["formula_value"].ToString());
                Lsreport_id = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["report_id"].ToString());
                Lsproperty_id = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["property_id"].ToString());
                Lsproperty_name = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["property_name"].ToString());
                Lsdate_format = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["date_format"].ToString());
                // date_business goes through PFDBDateFormat, unlike the text columns around it,
                // which pass through PFString.
                Lsdate_business = objcommon.PFDBDateFormat(LdsData.Tables[0].Rows[cnt]["date_business"].ToString());
                Lslanguage_name = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["lang"].ToString());
                Lsculture_name = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["culture"].ToString());
                Lsrpt_culture_name = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["rpt_culture_name"].ToString());
                // The integer columns are handed to PFInteger as raw column values, without the
                // ToString call used for the text columns.
                Lirpt_culture_print = objcommon.PFInteger(LdsData.Tables[0].Rows[cnt]["rpt_culture_print"]);

                Lidecimal_overwrite = objcommon.PFInteger(LdsData.Tables[0].Rows[cnt]["DECML"]);
                Lifloat_overwrite = objcommon.PFInteger(LdsData.Tables[0].Rows[cnt]["FXDCML"]);
                Lscredit_flag = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["credit_flag"].ToString());
                Lsreport_desc = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["report_desc"].ToString());
                Lsmodule_id = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["module_id"].ToString());
                Lsproduct_id = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["product_id"].ToString());
                Ldesigner_vo_form = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["vo_form"].ToString());
                Ldesigner_vo_function = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["vo_function"].ToString());

                Lsemail_body = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["email_body"].ToString());
                Lsemail_subject = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["email_subject"].ToString());
                Lsemail_to_report = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["email_id_to"].ToString());

                // For example, sp_parameter "a|b" and sp_para_value "1|2" give ["a","b"] and
                // ["1","2"], which FetchReportParameter receives as two separate arrays.
                arrayparam = Lssp_parameter.Split('|');
                arrayparamvalue = Lssp_para_value.Split('|');
                strarrayformulaname = Lsformula_name.Split('|');
                strarrayformulavalue = Lsformula_value.Split('|');
                // The print report and the data report are both set to the row's report_id, so
                // ReportRender gets the same id three times.
                Lsprint_report_id = Lsreport_id;
                Lsdata_report_id = Lsreport_id;


                // Clearing drops the formulas of the previous row, so each render sees only the
                // current row's formula pairs.
                LdtReportParameter.Clear();
                // Names and values pair by position. For example, formula_name "A|B" with
                // formula_value "x|" gives the rows (A, x) and (B, All). The value list needs at
                // least as many entries as the name list, or strarrayformulavalue[n] throws
                // IndexOutOfRangeException. An empty formula_name still adds one row with an empty
                // name and the value "All", because splitting "" yields one empty element.
                for (int n = 0; n < strarrayformulaname.Length; n++)
                {
                    {

                        DataRow LdrFormData = LdtReportParameter.NewRow();
                        LdrFormData["FormulaName"] = strarrayformulaname[n];
                        if (strarrayformulavalue[n] == "")
                        {
                            LdrFormData["FormulaValue"] = "All";
                        }
                        else
                        {
                            LdrFormData["FormulaValue"] = strarrayformulavalue[n];
                        }
                        LdtReportParameter.Rows.Add(LdrFormData);
                    }
                }
                // The report data is fetched from the row's stored procedure before the formula
                // table is attached, and it replaces the previous row's dataset.
                LdsFormDs = objservice.FetchReportParameter(Lssp_name, arrayparam, arrayparamvalue);
                // A DataSet's table collection throws if a table that already belongs to it is
                // added again, so this Add only works because the Remove at the end of the
                // previous iteration detached the table.
                LdsSessionDs.Tables.Add(LdtReportParameter);
                // LsResult, LsError_Message and LsStatus are passed by ref and are never reset
                // between rows, so after the loop they hold whatever the last ReportRender call
                // wrote into them.
                if (!ReportRender(LdsFormDs, LdsSessionDs, Lsreport_id, Lsprint_report_id, Lsreport_desc, Lsproperty_id,
                    Lscompany_login, Lschain_id, Lsmodule_id, Lsproduct_id, Lsmail_type, Lssupplier_id, Lsemail_to_report,
                    LsEmailID_CC, Lslanguage_name, Lsculture_name, Lsrpt_culture_name, Lirpt_culture_print,
                    Lidecimal_overwrite, Lifloat_overwrite, Lsremote_ip_address, Lsmachine_name, Lsproperty_name, Lstransaction_log,
                    Ldesigner_vo_form, Ldesigner_vo_function, Lsdate_format, Lsdate_business,
                    Lsorganization_logo, Lsdesigner_id, Lsdesigner_sp_name, "N", Lsemail_subject, "N", Lscredit_flag, Lsview_type,
                    Lsview_type_options, Lspdf_type, Lscc, Lsbcc, Lsblank_email, Lsproperty_name, "", "N", "D", "", "0", "TOPDF", "N", ".xml", "",
                    Lsprompt_id, Ldtcreation_on, ref LsResult, ref LsError_Message, ref LsStatus, Ouproperty_name, Ouproperty_address, Ouproperty_city, Ouproperty_state,
                    Lsdata_report_id, Lsemail_content_default, Lsemail_body, Lsemail_body_default, Lisequence_no))
                {
                    // A failed row fails the batch, and its result is kept for the log.
                    Lbtmail_result = false;
                    Lsresult = LsResult;
                }
                // Detaching the table here keeps the session dataset ready for the next row's Add;
                // without this step the second iteration's Add would throw.
                LdsSessionDs.Tables.Remove(LdtReportParameter);

            }
            #endregion

            #region MailSend
            // Lbtmail_result stays true only when every row rendered, and then the success mail
            // is sent; one failed row gives the failure log. With zero rows it stays true, and the
            // success mail is still sent.
            if (Lbtmail_result)
            {
                // The summary mail is built from the last row's property, module, product, chain
                // and report values and from the named XML format file. With zero rows these are
                // empty strings, and Lsreport_id is also empty.
                MailSend(Lscompany_login, Lsremote_ip_address, Lsmachine_name, Lstransaction_log, Lsproperty_id, Lsproperty_name, Lsmodule_id, Lsproduct_id, Lschain_id,
        Lsemail_to, LsEmailID_CC, Lsemail_content, Lsemail_content_default, Lsreport_id, Lsreport_desc, Ldtcreation_on, Lsdate_format, "PaymentPolicySuccessMailFormat.xml");

            }
            #endregion

            #region LogEvent
            if (!Lbtmail_result)
            {
                Lsstatus = "F";
                // The failure entry uses the last row's property_id and the sequence value 0 set
                // at the top, because nothing in this method changes Lisequence_no. Its result
                // text comes from the most recent failing row.
                objservice.InsertSchedulerLog(Lsproperty_id, Lisequence_no, Lsstatus, Lsresult, null);
                LdtReportParameter.Dispose();
            }
            #endregion



        }
        #endregion

        #region
        /// <summary>
        /// Renders one report per row of the first table in LdsData and mails it, then logs the run
        /// S, or F when any row's render failed, as ExpiryItemNotification does.
        /// </summary>
        private void FSSAIGenerateMail(DataSet LdsData, string Lsschedule_id, System.DateTime Ldtcreation_on, string Lsemail_to, string LsEmailID_CC, string Lsproperty_id, int Lisequence_no)
        {
            Common objcommon = new Common();

            string Lsstatus = "F";
            string Lsresult = "";

            string Lsurl = "";
            string[] strparam = { "<report_id>" };

            string Lsfrequency = "";

            string Lschain_id = "";
            string Lsno_of_days;
            string Lssp_name = "";
            string Lssp_parameter = "";
            string Lssp_para_value = "";
            string Lssp_data_type = "";

            bool Lbtmail_result = true;
            string LsStatus = "";
            string LsResult = "";
            string LsError_Message = "";


            string Iscompleted = "";
            string Isstatus = "";

            string[] arrayparam;
            string[] arrayparamvalue;

            DataSet LdsFormDs = new DataSet();
            DataSet LdsSessionDs = new DataSet();
            string[] Lsprompt_id = null;

            // LdtFormula is never given columns or rows here. It exists only so that ReportRender
            // receives a session dataset containing one table.
            DataTable LdtFormula = new DataTable();
            string Lsformula_name = "";
            string Lsformula_value = "";
            string[] strarrayformulaname, strarrayformulavalue;
            // Lsreport_id starts with a fixed code but is replaced by each row's report_id, while
            // Lsmodule_id keeps its fixed value for every render.
            string Lsreport_id = "INV313", Lsprint_report_id = "", Lsdata_report_id = "", Lsproperty_name = "", Lschain_id_report = "", Lscredit_flag = "", Lsmodule_id = "AINV", Lsproduct_id = "";
            int Liaccess_right = 0;
            int Lidecimal_overwrite = 0, Lifloat_overwrite = 0;
            string Lsdecimal_overwrite = "N", Lsfloat_overwrite = "N", Lsemail_attachment = "N";
            string Lsattachment_path = "", Lsemail_to_report = "", Lscc = "", Lsbcc = "", Lsblank_email = "", Lspdf_type = "", Lsview_type = "Report", Lsview_type_options = "", Lsreport_auto_save_destination_path = "";
            string Lssupplier_id = "", Lsfolder_name = "", Lsduired_form_name = "", Lsduired_function_name = "";
            string Lssub_folder = "", Lsorganization_logo = "", Lsin_area_number = "", Lsdesigner_id = "";
            string Lsemail_subject = "", Lsemail_subject_default = "", Lsemail_body_default = "Y";
            string Lsreport_desc = "", Lsemail_body = "";
            string Lsdate_format = "", Lsdate_business = "", Lsculture_name = "", Lsrpt_culture_name = "";
            string Ldesigner_vo_form = "", Ldesigner_vo_function = "";

            string Lscompany_login = "SUP";
            string Lsremote_ip_address = "SYSTEM ADMIN";
            string Lsmachine_name = "";
            string Lstransaction_log = "";
            string Lsmail_type = "TOPDF";


            string Lsauto_save_stock_statements = "F";
            string Lsreport_auto_save_extension = "";
            string Lssource_path1 = "";
            string Lsdestination_path = "";
            string Lsentity_name = "";
            string Lslanguage_name = "";
            string Lsdesigner_sp_name = "";
            string Ouproperty_name = "";
            string Ouproperty_address = "";
            string Ouproperty_city = "";
            string Ouproperty_state = "";
            string Ouproperty_pincode = "";
            string strPropertyNames = "";

            // Unlike PaymentPolicyProcessing, this loop reads no formula, culture or decimal
            // columns but does read no_of_days. Lsproperty_id comes from the caller, so every row
            // is logged against the same property.
            for (int cnt = 0; cnt < LdsData.Tables[0].Rows.Count; cnt++)
            {

                Lssp_name = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["sp_name"].ToString());
                Lssp_parameter = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["sp_parameter"].ToString());
                Lssp_para_value = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["sp_para_value"].ToString());
                Lssp_data_type = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["sp_data_type"].ToString());
                Lsproperty_name = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["property_name"].ToString());

                Lsemail_body = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["email_body"].ToString());
                Lsemail_subject = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["email_subject"].ToString());
                Lsemail_to_report = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["email_id_to"].ToString());
                Lsno_of_days = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["no_of_days"].ToString());
                Lschain_id = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["chain_id"].ToString());
                Lsreport_id = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["report_id"].ToString());
                Lsreport_desc = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["report_desc"].ToString());
              
                arrayparam = Lssp_parameter.Split('|');
                arrayparamvalue = Lssp_para_value.Split('|');
                // Lsformula_name and Lsformula_value stay "" in this method, so both splits give a
                // single empty element, and nothing reads either array.
                strarrayformulaname = Lsformula_name.Split('|');
                strarrayformulavalue = Lsformula_value.Split('|');

                Lsprint_report_id = Lsreport_id;
                Lsdata_report_id = Lsreport_id;

                // Clearing an already empty table does nothing here. As in
                // PaymentPolicyProcessing, the table must be detached after each render before it
                // is added again.
                LdtFormula.Clear();
                LdsFormDs = objservice.FetchReportParameter(Lssp_name, arrayparam, arrayparamvalue);
                LdsSessionDs.Tables.Add(LdtFormula);
                // This overload call passes 0 for the culture-print, decimal and float arguments
                // and an empty email content default. It adds Lsschedule_id and Lsno_of_days as
                // two trailing arguments.
                if (!ReportRender(LdsFormDs, LdsSessionDs, Lsreport_id, Lsprint_report_id, Lsreport_desc, Lsproperty_id,
                    Lscompany_login, Lschain_id, Lsmodule_id, Lsproduct_id, Lsmail_type, Lssupplier_id, Lsemail_to_report,
                    LsEmailID_CC, Lslanguage_name, Lsculture_name, Lsrpt_culture_name, 0,
                    0, 0, Lsremote_ip_address, Lsmachine_name, Lsproperty_name, Lstransaction_log,
                    Ldesigner_vo_form, Ldesigner_vo_function, Lsdate_format, Lsdate_business,
                    Lsorganization_logo, Lsdesigner_id, Lsdesigner_sp_name, "N", Lsemail_subject, "N", Lscredit_flag, Lsview_type,
                    Lsview_type_options, Lspdf_type, Lscc, Lsbcc, Lsblank_email, Lsproperty_name, "", "N", "D", "", "0", "TOPDF", "N", ".xml", "",
                    Lsprompt_id, Ldtcreation_on, ref LsResult, ref LsError_Message, ref LsStatus, Ouproperty_name, Ouproperty_address, Ouproperty_city, Ouproperty_state,
                    Lsdata_report_id, "", Lsemail_body, Lsemail_body_default, Lisequence_no, Lsschedule_id, Lsno_of_days))
                {
                    // A failed row fails the batch, and its result is kept for the log.
                    Lbtmail_result = false;
                    Lsresult = LsResult;
                }
                LdsSessionDs.Tables.Remove(LdtFormula);

            }

            // One failed row fails the run, with that row's result. Zero rows leave it true.
            if (Lbtmail_result)
            {
                // On success the existing entry for Lisequence_no is updated to "S". The result
                // and error text are whatever the last ReportRender call left in LsResult and
                // LsError_Message.
                objservice.UpdateSchedulerLog(Lsproperty_id, Lisequence_no, "S", LsResult, LsError_Message, null);
            }
            if (!Lbtmail_result)
            {
                Lsstatus = "F";
                // On failure a new "F" entry is inserted with the last failing row's result and
                // the error message left by the last render, which may come from a later row that
                // succeeded.
                objservice.InsertSchedulerLog(Lsproperty_id, Lisequence_no, Lsstatus, Lsresult, LsError_Message);
                LdtFormula.Dispose();
            }

        }

        #endregion

        #region ExpiryItemNotification
        /// <summary>
        /// The flow is the same as in FSSAIGenerateMail: one ReportRender call per row, with
        /// success updating the log and failure inserting an entry. The differences are the initial
        /// report values and a null error message in the failure log.
        /// </summary>
        private void ExpiryItemNotification(DataSet LdsData, string Lsschedule_id, System.DateTime Ldtcreation_on, string Lsemail_to, string LsEmailID_CC, string Lsproperty_id, int Lisequence_no)
        {
            Common objcommon = new Common();

            string Lsstatus = "F";
            string Lsresult = "";

            string Lsurl = "";
            string[] strparam = { "<report_id>" };

            string Lsfrequency = "";

            string Lschain_id = "";
            string Lsno_of_days;
            string Lssp_name = "";
            string Lssp_parameter = "";
            string Lssp_para_value = "";
            string Lssp_data_type = "";

            bool Lbtmail_result = true;
            string LsStatus = "";
            string LsResult = "";
            string LsError_Message = "";


            string Iscompleted = "";
            string Isstatus = "";

            string[] arrayparam;
            string[] arrayparamvalue;

            DataSet LdsFormDs = new DataSet();
            DataSet LdsSessionDs = new DataSet();
            string[] Lsprompt_id = null;

            DataTable LdtFormula = new DataTable();
            string Lsformula_name = "";
            string Lsformula_value = "";
            string[] strarrayformulaname, strarrayformulavalue;
            // The initial report id and description here are replaced by each row's report_id and
            // report_desc, so they matter only when the table has no rows, and then nothing reads
            // them.
            string Lsreport_id = "INV312", Lsprint_report_id = "", Lsdata_report_id = "", Lsproperty_name = "", Lschain_id_report = "", Lscredit_flag = "", Lsmodule_id = "AINV", Lsproduct_id = "";
            int Liaccess_right = 0;
            int Lidecimal_overwrite = 0, Lifloat_overwrite = 0;
            string Lsdecimal_overwrite = "N", Lsfloat_overwrite = "N", Lsemail_attachment = "N";
            string Lsattachment_path = "", Lsemail_to_report = "", Lscc = "", Lsbcc = "", Lsblank_email = "", Lspdf_type = "", Lsview_type = "Report", Lsview_type_options = "", Lsreport_auto_save_destination_path = "";
            string Lssupplier_id = "", Lsfolder_name = "", Lsduired_form_name = "", Lsduired_function_name = "";
            string Lssub_folder = "", Lsorganization_logo = "", Lsin_area_number = "", Lsdesigner_id = "";
            string Lsemail_subject = "", Lsemail_subject_default = "", Lsemail_body_default = "Y";
            string Lsreport_desc = "Item", Lsemail_body = "";
            string Lsdate_format = "", Lsdate_business = "", Lsculture_name = "", Lsrpt_culture_name = "";
            string Ldesigner_vo_form = "", Ldesigner_vo_function = "";

            string Lscompany_login = "SUP";
            string Lsremote_ip_address = "SYSTEM ADMIN";
            string Lsmachine_name = "";
            string Lstransaction_log = "";
            string Lsmail_type = "TOPDF";


            string Lsauto_save_stock_statements = "F";
            string Lsreport_auto_save_extension = "";
            string Lssource_path1 = "";
            string Lsdestination_path = "";
            string Lsentity_name = "Item";
            string Lslanguage_name = "";
            string Lsdesigner_sp_name = "";
            string Ouproperty_name = "";
            string Ouproperty_address = "";
            string Ouproperty_city = "";
            string Ouproperty_state = "";
            string Ouproperty_pincode = "";
            string strPropertyNames = "";

            #region Main
            // Each row supplies its own stored procedure, recipients, subject, body and
            // no_of_days, while the property id and sequence number come from the caller and are
            // shared by all rows.
            for (int cnt = 0; cnt < LdsData.Tables[0].Rows.Count; cnt++)
            {

                Lssp_name = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["sp_name"].ToString());
                Lssp_parameter = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["sp_parameter"].ToString());
                Lssp_para_value = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["sp_para_value"].ToString());
                Lssp_data_type = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["sp_data_type"].ToString());
                Lsproperty_name = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["property_name"].ToString());
                Lsemail_body = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["email_body"].ToString());
                Lsemail_subject = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["email_subject"].ToString());
                Lsemail_to_report = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["email_id_to"].ToString());
                Lsno_of_days = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["no_of_days"].ToString());
                Lschain_id = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["chain_id"].ToString());
                Lsreport_id = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["report_id"].ToString());
                Lsreport_desc = objcommon.PFString(LdsData.Tables[0].Rows[cnt]["report_desc"].ToString());
                arrayparam = Lssp_parameter.Split('|');
                arrayparamvalue = Lssp_para_value.Split('|');
                strarrayformulaname = Lsformula_name.Split('|');
                strarrayformulavalue = Lsformula_value.Split('|');
                Lsprint_report_id = Lsreport_id;
                Lsdata_report_id = Lsreport_id;


                // The empty formula table is cleared, attached and detached around each render.
                // Without the detach step, the Add on the next row would throw.
                LdtFormula.Clear();
                LdsFormDs = objservice.FetchReportParameter(Lssp_name, arrayparam, arrayparamvalue);
                LdsSessionDs.Tables.Add(LdtFormula);
                // The argument list matches the call in FSSAIGenerateMail exactly, including the
                // zeros, the empty content default and the two trailing arguments.
                if (!ReportRender(LdsFormDs, LdsSessionDs, Lsreport_id, Lsprint_report_id, Lsreport_desc, Lsproperty_id,
                    Lscompany_login, Lschain_id, Lsmodule_id, Lsproduct_id, Lsmail_type, Lssupplier_id, Lsemail_to_report,
                    LsEmailID_CC, Lslanguage_name, Lsculture_name, Lsrpt_culture_name, 0,
                    0, 0, Lsremote_ip_address, Lsmachine_name, Lsproperty_name, Lstransaction_log,
                    Ldesigner_vo_form, Ldesigner_vo_function, Lsdate_format, Lsdate_business,
                    Lsorganization_logo, Lsdesigner_id, Lsdesigner_sp_name, "N", Lsemail_subject, "N", Lscredit_flag, Lsview_type,
                    Lsview_type_options, Lspdf_type, Lscc, Lsbcc, Lsblank_email, Lsproperty_name, "", "N", "D", "", "0", "TOPDF", "N", ".xml", "",
                    Lsprompt_id, Ldtcreation_on, ref LsResult, ref LsError_Message, ref LsStatus, Ouproperty_name, Ouproperty_address, Ouproperty_city, Ouproperty_state,
                    Lsdata_report_id, "", Lsemail_body, Lsemail_body_default, Lisequence_no, Lsschedule_id, Lsno_of_days))
                {
                    // A failed row fails the batch, and its result is kept for the log.
                    Lbtmail_result = false;
                    Lsresult = LsResult;
                }
                LdsSessionDs.Tables.Remove(LdtFormula);

            }
            #endregion

            #region Mailsent
            // Success needs every row to render. An empty LdsData also counts as success and
            // updates the log to "S".
            if (Lbtmail_result)
            {

                // Lsresult takes the last render's LsResult here, so the success entry records the
                // text of the final row rather than that of any failing one.
                Lsstatus = "S";
                Lsresult = LsResult;

                objservice.UpdateSchedulerLog(Lsproperty_id, Lisequence_no, Lsstatus, Lsresult, LsError_Message, null);

            }
            #endregion

            #region FailLogEvent
            if (!Lbtmail_result)
            {
                Lsstatus = "F";
                // This failure insert passes null where FSSAIGenerateMail passes LsError_Message,
                // so no error text from ReportRender reaches this log entry.
                objservice.InsertSchedulerLog(Lsproperty_id, Lisequence_no, Lsstatus, Lsresult, null);
                LdtFormula.Dispose();
            }
            #endregion

        }

        #endregion
    }
}
