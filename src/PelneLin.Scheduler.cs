/*
 * Runs one timer tick of a Windows service and then starts the timer again. FsServiceType picks
 * the branch. With "R", each schedule row from fGetSchedulerDetails has its generate_details XML
 * and optional report_parameter XML read into report settings, bracketed tokens such as [FYS] or
 * [CD] filled from a per-property DataSet, and its query run through GenerateSchedulerProcess; the
 * result then goes by schedule type to a processing routine, a report or Excel renderer, or
 * MyReport, and the outcome is logged. Otherwise each licence row sets the class's upgrade fields,
 * fetches the upgrade XML, checks the licence and starts a download, an upgrade or both.
 * GenerateOracleFusionGL and GenerateBriletiaExportFile write CSV files from fixed table positions
 * of a schedule's result.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Timers;
using System.Configuration;
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
using System.Xml;

using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;
using GemBox.Spreadsheet;
using ClosedXML.Excel;

namespace PelneLin
{
    public partial class PelneLin : ServiceBase
    {
        #region "Events"

        /// <summary>
        /// Handles one tick. Every path leaves through finally, which closes the reader and starts
        /// _Timer again, so a thrown exception or an early return still leads to a next tick. A
        /// return inside the licence loop ends the whole tick, and the rows not yet read wait for a
        /// later tick.
        /// </summary>
        private void fInitControl()
        {
            // Per-row sequence numbers of a scheduled download and a scheduled upgrade. Only
            // values above zero start anything. IUpgradeStatus carries the row's backup_ind to
            // fStartUpgradeProcess and fStartUpgrade.
            int IICountDownload = 0, IICountUpgrade = 0;
            string IUpgradeStatus = "N";
            Common objCommon = new Common();
            // Holds the property's date-token values. It is fetched on the first schedule that
            // needs substitution and fetched again whenever a later row is of another property
            // (LsDataPropertyID).
            DataSet LdsData = null;
            string LsDataPropertyID = "";
            // The schedule or licence rows of this tick; closed (with its connection) in finally.
            SqlDataReader dr = null;
            // Parallel name and value arrays for FetchReportParameter. Index 0 of each holds the
            // single parameter and its value.
            object[] larrControlIdName, larrControlIdValue;
            // Status written to the scheduler log: "F" for failure and "S" for success. Lssch_err
            // carries the error text or the report name that goes with it.
            string Lssch_sts = "F";
            string Lssch_err = "";

            try
            {
                // Only "R" selects schedule processing. Any other value, empty included, runs the
                // licence and upgrade branch.
                if (this.FsServiceType == "R")
                {
                    // ReportXMLData is split on the literal "<report_id>" with
                    // StringSplitOptions.None, so empty pieces are kept. For example,
                    // "a<report_id>b" gives ["a","b"], and text that starts with the marker gives
                    // an empty first element.
                    var lsReportXMLDataSplitter = new string[] { "<report_id>" };
                    string lspropid = "";
                    // Declared outside the reader loop, so they live across rows. Only the ones
                    // reset at the top of each iteration, or always reassigned from the row, are
                    // free of a previous row's values.
                    string lsscheduletype, lssch_id, lssch_email, lssch_email_default, lssch_email_contents, lsgenerate_details, lssearch_parameter, lsmodule_id;
                    string lspath_type = "", lsfilename = "", lsemailcc = "";
                    int lisequence_no = 0;
                    string lsfileformat = "",lsemail_placeholder_param="", lsemail_placeholder_value = "";
                    DateTime ldtcreated_on;
                    string lsExportType = "", lsbulkmail_chain_id = "";
                    string lsexport_to = "";
                    string lsexport_path = "";
                    string lsdbserverip = "";

                    // Read once per tick, before any schedule row. When the deployment file is
                    // missing or has no DBServerIP column, lsdbserverip stays "" and is passed on
                    // as is to GenerateSchedulerProcess and MyReport.
                    string lsDeploymentXMLPath = Convert.ToString(ConfigurationManager.AppSettings["DeploymentXMLPath"]);
                    if (System.IO.File.Exists(lsDeploymentXMLPath + @"/WISHDeployment_ReportServer.xml"))
                    {
                        DataSet dsDeploymentServer = new DataSet();
                        dsDeploymentServer.ReadXml(lsDeploymentXMLPath + @"/WISHDeployment_ReportServer.xml");
                        // Only the first row of the first table is read, so the file needs at
                        // least one row whenever the column is present.
                        if (dsDeploymentServer.Tables[0].Columns.Contains("DBServerIP"))
                        {
                            lsdbserverip = dsDeploymentServer.Tables[0].Rows[0]["DBServerIP"].ToString();
                        }
                    }
                    
                    // The reader stays open while the whole loop body runs, so every service call
                    // below is made while it is still being read. Only the finally block closes
                    // it.
                    dr = objservice.fGetSchedulerDetails();
                    // An empty result skips straight to finally, which restarts the timer without
                    // touching the scheduler log.
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            // Cleared for each row because these are filled only when
                            // generate_details has the matching optional column. Without the
                            // reset, a row that lacks the column would take the filename, CC list
                            // or placeholders of the row before it.
                            lsemail_placeholder_param = "";
                            lsemail_placeholder_value = "";
                            lspath_type = "";
                            lsfilename = "";
                            lsemailcc = "";
                            // A new DataSet for each row. ReadXml into a DataSet that already
                            // holds tables adds rows to them, and then Rows[0] below would still
                            // point at an earlier schedule's "General" row.
                            DataSet LdsReportParameterXML = new DataSet();
                            lspropid = objCommon.PFString(dr["property_id"]);
                            lisequence_no = objCommon.PFInteger(dr["sequence_no"]);
                            lssch_id = objCommon.PFString(dr["schedule_id"]);
                            lsscheduletype = objCommon.PFString(dr["schedule_type"]);
                            lsmodule_id = objCommon.PFString(dr["module_id"]);
                            string lsschedule_name = objCommon.PFString(dr["schedule_name"]);
                            string lssystem_or_manual = objCommon.PFString(dr["system_or_manual"]);
                            string lsactive_flag = objCommon.PFString(dr["active_flag"]);
                            string lsperiodicity = objCommon.PFString(dr["periodicity"]);
                            string lsday_of_the_month = objCommon.PFString(dr["day_of_the_month"]);
                            string lsmonth_of_the_year = objCommon.PFString(dr["month_of_the_year"]);
                            string lsschedule_time = objCommon.PFString(dr["schedule_time"]);

                            lssch_email = objCommon.PFString(dr["email_to"]);
                            lssch_email_default = objCommon.PFString(dr["email_content_default"]);
                            lssch_email_contents = objCommon.PFString(dr["email_content"]);
                            string lscreated_by = objCommon.PFString(dr["created_by"]);
                            ldtcreated_on = objCommon.PFDatetime(dr["created_on"]);
                            lsgenerate_details = objCommon.PFString(dr["generate_details"]);
                            lssearch_parameter = objCommon.PFString(dr["report_parameter"]);
                            lsfileformat = objCommon.PFString(dr["file_name_format"]);
                            lsemailcc = objCommon.PFString(dr["email_to_cc"]);
                            lsExportType = objCommon.PFString(dr["export_type"]);
                            // QueueID comes first from the reader. When generate_details is
                            // parsed, its own QueueID replaces it. The report_parameter block does
                            // not read QueueID, so it keeps one of these two values.
                            lspath_type = objCommon.PFString(dr["QueueID"]);
                            lsexport_to = objCommon.PFString(dr["export_to"]);
                            lsexport_path = objCommon.PFString(dr["export_path"]);
                            
                            // The chain id is read only for bulk mail. For every other schedule,
                            // lsbulkmail_chain_id keeps whatever the last bulk-mail row set in this tick.
                            if (lssch_id == "#BulkMail")
                            {
                                lsbulkmail_chain_id = objCommon.PFString(dr["chain_id"]);
                            }

                            // Class-level state that holds the current row's property and sequence
                            // number while that row is processed. The next row overwrites it.
                            schedule_seq_no = lisequence_no;
                            UpgradePropertyID = lspropid;
                            // Defaults for a row whose generate_details is empty: action "D", two
                            // decimal digits for both amounts and fx, and ".xml" as the Excel
                            // extension. The report id, query and most text settings start as ""
                            // or null.
                            string lsreport_id = "", lsreport_id_org = null, lsreport_description = "", lsreport_query = "", lsview_format = null, lsreport_format = null, lstemplate_tag = null, lstemplate_id = null, lsreport_action = "D", lsxmlexporttype = null;
                            string lsbusinessdate = null, lsdateformat = null, lschainid = null, lsproductid = null,  lsmoduleid = null, lspropertyid = null, lspropertyname = null, lspropertyemailid = null;
                            string lstransaction_id = "", lsvo_function = "";
                            string lsuserid = "", lsusername = null, lsuseremailid = null;
                            string lsapplicationpath = null, lscwlccultureinfo = null, lsusercultureinfo = null, lsreportculture = null;
                            int lsreportculturecontrol = 0, lsdecimaldigit = 2, lsfxdecimaldigit = 2;
                            string lsreporttemplate = "", lsfiletype = "", lsisexcelxml = "", lsexcelext = ".xml";
                            string lssplit_data_column = null;
                            string[] lsReportXMLData = null;

                            #region Extract xml
                            // Runs only when generate_details is non-empty. A parse failure is
                            // logged at two levels, with the raw XML at Information and the
                            // message at Error, and processing goes on. The reads below expect a
                            // "General" table with a first row holding every listed column. Only
                            // Filename and the two placeholder columns are checked with
                            // Columns.Contains.
                            if (lsgenerate_details != "")
                            {
                                try 
                                {
                                    // ReadXml infers the schema from the XML itself, so each child
                                    // element of <General> becomes a column of the "General"
                                    // table, and every value comes back as a string.
                                    LdsReportParameterXML.ReadXml(XmlReader.Create(new System.IO.StringReader(lsgenerate_details)));
                                }
                                catch (Exception ex)
                                {
                                    fWriteToLog("ReportRender generate_details  : " + lsgenerate_details, EventLogEntryType.Information, "B", 0);
                                    fWriteToLog("ReportRender Unable to read generate_details  : " + ex.Message.ToString(), EventLogEntryType.Error, "B", 0);
                                }

                                if (LdsReportParameterXML != null)
                                {
                                    // All settings come from the first "General" row. Numeric
                                    // settings go through PFInteger, and the rest are taken as
                                    // strings with ToString.
                                    lsreport_id = LdsReportParameterXML.Tables["General"].Rows[0]["ReportId"].ToString();
                                    lsreport_id_org = LdsReportParameterXML.Tables["General"].Rows[0]["ReportId_Org"].ToString();
                                    lsreport_description = LdsReportParameterXML.Tables["General"].Rows[0]["ReportDesc"].ToString();
                                    lsreport_query = LdsReportParameterXML.Tables["General"].Rows[0]["Scripts"].ToString();
                                    lsreport_format = LdsReportParameterXML.Tables["General"].Rows[0]["Compress"].ToString();
                                    lsview_format = LdsReportParameterXML.Tables["General"].Rows[0]["ReportType"].ToString();
                                    lsreport_action = LdsReportParameterXML.Tables["General"].Rows[0]["DownloadType"].ToString();
                                    lstemplate_tag = LdsReportParameterXML.Tables["General"].Rows[0]["TemplateTag"].ToString();
                                    lstemplate_id = LdsReportParameterXML.Tables["General"].Rows[0]["TemplateId"].ToString();
                                    lsxmlexporttype = LdsReportParameterXML.Tables["General"].Rows[0]["ExportType"].ToString();
                                    lsbusinessdate = LdsReportParameterXML.Tables["General"].Rows[0]["BusinessDate"].ToString();
                                    lsdateformat = LdsReportParameterXML.Tables["General"].Rows[0]["DateFormat"].ToString();
                                    string lsdateseparator = LdsReportParameterXML.Tables["General"].Rows[0]["DateSeparator"].ToString();
                                    lschainid = LdsReportParameterXML.Tables["General"].Rows[0]["ChainID"].ToString();
                                    lsproductid = LdsReportParameterXML.Tables["General"].Rows[0]["ProductId"].ToString();
                                    lsmoduleid = LdsReportParameterXML.Tables["General"].Rows[0]["ModuleId"].ToString();
                                    lspropertyid = LdsReportParameterXML.Tables["General"].Rows[0]["PropertyID"].ToString();
                                    lspropertyname = LdsReportParameterXML.Tables["General"].Rows[0]["PropertyName"].ToString();
                                    lspropertyemailid = LdsReportParameterXML.Tables["General"].Rows[0]["PropertyEmailId"].ToString();
                                    lstransaction_id = LdsReportParameterXML.Tables["General"].Rows[0]["form_id"].ToString();
                                    lsvo_function = LdsReportParameterXML.Tables["General"].Rows[0]["vo_function"].ToString();
                                    lsuserid = LdsReportParameterXML.Tables["General"].Rows[0]["UserID"].ToString();
                                    lsusername = LdsReportParameterXML.Tables["General"].Rows[0]["UserName"].ToString();
                                    lsuseremailid = LdsReportParameterXML.Tables["General"].Rows[0]["UserEmailId"].ToString();
                                    lsapplicationpath = LdsReportParameterXML.Tables["General"].Rows[0]["ApplicationPath"].ToString();
                                    lscwlccultureinfo = LdsReportParameterXML.Tables["General"].Rows[0]["CultureName"].ToString();
                                    lsusercultureinfo = LdsReportParameterXML.Tables["General"].Rows[0]["Lang"].ToString();
                                    lsreportculture = LdsReportParameterXML.Tables["General"].Rows[0]["ReportCultureName"].ToString();
                                    lsreportculturecontrol = objCommon.PFInteger(LdsReportParameterXML.Tables["General"].Rows[0]["ReportCulturePrint"]);
                                    lsdecimaldigit = objCommon.PFInteger(LdsReportParameterXML.Tables["General"].Rows[0]["DecimalDigit"]);
                                    lsfxdecimaldigit = objCommon.PFInteger(LdsReportParameterXML.Tables["General"].Rows[0]["FxDecimalDigit"]);
                                    // The QueueID from the XML replaces the one read from the
                                    // reader row at the top of the loop.
                                    lspath_type = LdsReportParameterXML.Tables["General"].Rows[0]["QueueID"].ToString();
                                    lsreporttemplate = LdsReportParameterXML.Tables["General"].Rows[0]["IsReportTemplate"].ToString();
                                    lsfiletype = LdsReportParameterXML.Tables["General"].Rows[0]["FileType"].ToString();
                                    lsisexcelxml = LdsReportParameterXML.Tables["General"].Rows[0]["IsExcelXML"].ToString();
                                    // This replaces the ".xml" default. For the EXCELDATA view
                                    // format it is later forced to ".xlsx" whatever the XML says.
                                    lsexcelext = LdsReportParameterXML.Tables["General"].Rows[0]["DefaultExcelExtension"].ToString();

                                    // to get data split for each sheet
                                    lssplit_data_column = LdsReportParameterXML.Tables["General"].Rows[0]["SplitDataColumn"].ToString();

                                    // to get the xml data
                                    lsReportXMLData = LdsReportParameterXML.Tables["General"].Rows[0]["ReportXMLData"].ToString().Split(lsReportXMLDataSplitter, StringSplitOptions.None);

                                    // report scheduler report name
                                    if (LdsReportParameterXML.Tables["General"].Columns.Contains("Filename"))
                                    {
                                        lsfilename = LdsReportParameterXML.Tables["General"].Rows[0]["Filename"].ToString();
                                    }

                                    // The placeholder pair is optional and later goes only to
                                    // ReportRender. GenerateExcel and MyReport do not receive it.
                                    if (LdsReportParameterXML.Tables["General"].Columns.Contains("EmailPlaceholderParam"))
                                    {
                                        lsemail_placeholder_param = LdsReportParameterXML.Tables["General"].Rows[0]["EmailPlaceholderParam"].ToString();
                                    }

                                    if (LdsReportParameterXML.Tables["General"].Columns.Contains("EmailPlaceholderValue"))
                                    {
                                        lsemail_placeholder_value = LdsReportParameterXML.Tables["General"].Rows[0]["EmailPlaceholderValue"].ToString();
                                    }

                                }
                            }

                            #endregion

                            // Picks the text that gets token substitution. By default it is the
                            // report query (Scripts). When report_parameter is non-empty, the
                            // whole search-parameter XML is used instead, and combparibool records
                            // which one was picked so the result is written back to the right
                            // variable. For example, with an empty report_parameter and Scripts
                            // "... where d='[CD]'", the query itself is substituted and stored
                            // back into lsreport_query.
                            string CombObjStr = lsreport_query;
                            var combparibool = true;
                            if (lssearch_parameter != "")
                            {
                                CombObjStr = lssearch_parameter;
                                combparibool = false;
                            }

                            // The token values are fetched from the database once per property.
                            // See LdsData.
                            if (CombObjStr != "" && (LdsData == null || LsDataPropertyID != lspropid))
                            {
                                larrControlIdName = new object[1];
                                larrControlIdValue = new object[1];
                                larrControlIdName[0] = "@property_id";
                                larrControlIdValue[0] = lspropid;
                                // The stored procedure takes the property id as its only
                                // parameter, "@property_id".
                                LdsData = objservice.FetchReportParameter("sprocdb..fetch_reportData", larrControlIdName, larrControlIdValue);
                                LsDataPropertyID = lspropid;
                            }
                            if (CombObjStr != "")
                            {
                                // Substitution needs a non-null DataSet whose first table has a
                                // row. Only row 0 is used. A token whose column is missing stays
                                // in the text as literal brackets.
                                if (LdsData != null && LdsData.Tables[0].Rows.Count > 0)
                                {
                                    if (LdsData.Tables[0].Columns.Contains("FYS"))
                                    {
                                        // String.Replace is ordinal and case-sensitive, so only
                                        // exact "[FYS]" matches are replaced. FYS, FYE, PMS, PME,
                                        // CME, CD, PD, PYS, PYE and CMS are passed through
                                        // PFDBDateFormat. CYN, CPN, PYN and PPN are inserted as
                                        // their raw string values.
                                        CombObjStr = CombObjStr.Replace("[FYS]", objCommon.PFDBDateFormat(LdsData.Tables[0].Rows[0]["FYS"].ToString()));
                                    }
                                    if (LdsData.Tables[0].Columns.Contains("FYE"))
                                    {
                                        CombObjStr = CombObjStr.Replace("[FYE]", objCommon.PFDBDateFormat(LdsData.Tables[0].Rows[0]["FYE"].ToString()));
                                    }
                                    if (LdsData.Tables[0].Columns.Contains("PMS"))
                                    {
                                        CombObjStr = CombObjStr.Replace("[PMS]", objCommon.PFDBDateFormat(LdsData.Tables[0].Rows[0]["PMS"].ToString()));
                                    }
                                    if (LdsData.Tables[0].Columns.Contains("PME"))
                                    {
                                        CombObjStr = CombObjStr.Replace("[PME]", objCommon.PFDBDateFormat(LdsData.Tables[0].Rows[0]["PME"].ToString()));
                                    }
                                    if (LdsData.Tables[0].Columns.Contains("CYN"))
                                    {
                                        CombObjStr = CombObjStr.Replace("[CYN]", LdsData.Tables[0].Rows[0]["CYN"].ToString());
                                    }
                                    if (LdsData.Tables[0].Columns.Contains("CPN"))
                                    {
                                        CombObjStr = CombObjStr.Replace("[CPN]", LdsData.Tables[0].Rows[0]["CPN"].ToString());
                                    }
                                    if (LdsData.Tables[0].Columns.Contains("PYN"))
                                    {
                                        CombObjStr = CombObjStr.Replace("[PYN]", LdsData.Tables[0].Rows[0]["PYN"].ToString());
                                    }
                                    if (LdsData.Tables[0].Columns.Contains("PPN"))
                                    {
                                        CombObjStr = CombObjStr.Replace("[PPN]", LdsData.Tables[0].Rows[0]["PPN"].ToString());
                                    }
                                    if (LdsData.Tables[0].Columns.Contains("CME"))
                                    {
                                        CombObjStr = CombObjStr.Replace("[CME]", objCommon.PFDBDateFormat(LdsData.Tables[0].Rows[0]["CME"].ToString()));
                                    }
                                    if (LdsData.Tables[0].Columns.Contains("CD"))
                                    {
                                        // CD also sets the business date, replacing the
                                        // BusinessDate read from generate_details. If the
                                        // report_parameter XML is parsed afterwards, its own
                                        // BusinessDate replaces this value again.
                                        CombObjStr = CombObjStr.Replace("[CD]", objCommon.PFDBDateFormat(LdsData.Tables[0].Rows[0]["CD"].ToString()));
                                        lsbusinessdate = objCommon.PFDBDateFormat(LdsData.Tables[0].Rows[0]["CD"].ToString());
                                    }
                                    if (LdsData.Tables[0].Columns.Contains("PD"))
                                    {
                                        CombObjStr = CombObjStr.Replace("[PD]", objCommon.PFDBDateFormat(LdsData.Tables[0].Rows[0]["PD"].ToString()));
                                    }
                                    if (LdsData.Tables[0].Columns.Contains("PYS"))
                                    {
                                        CombObjStr = CombObjStr.Replace("[PYS]", objCommon.PFDBDateFormat(LdsData.Tables[0].Rows[0]["PYS"].ToString()));
                                    }
                                    if (LdsData.Tables[0].Columns.Contains("PYE"))
                                    {
                                        CombObjStr = CombObjStr.Replace("[PYE]", objCommon.PFDBDateFormat(LdsData.Tables[0].Rows[0]["PYE"].ToString()));
                                    }
                                    if (LdsData.Tables[0].Columns.Contains("CMS"))
                                    {
                                        CombObjStr = CombObjStr.Replace("[CMS]", objCommon.PFDBDateFormat(LdsData.Tables[0].Rows[0]["CMS"].ToString()));
                                    }
                                }

                                // The search-parameter XML is parsed only after substitution, so
                                // every value taken from it, its Scripts included, already carries
                                // the replaced tokens.
                                if (lssearch_parameter != "")
                                {
                                   
                                    try
                                    {
                                        // Read into its own DataSet so that Rows[0] below is the
                                        // search parameter's "General" row, not generate_details'.
                                        DataSet LdsSearchParameterXML = new DataSet();
                                        LdsSearchParameterXML.ReadXml(XmlReader.Create(new System.IO.StringReader(CombObjStr)));
                                        // Reassigned only when parsing succeeds. On failure,
                                        // LdsReportParameterXML still holds the generate_details
                                        // data, and the block below reads those same values again,
                                        // BusinessDate included.
                                        LdsReportParameterXML = LdsSearchParameterXML;
                                    }
                                    catch (Exception ex)
                                    {
                                        fWriteToLog("ReportRender report_parameter  : " + CombObjStr, EventLogEntryType.Information, "B", 0);
                                        fWriteToLog("ReportRender Unable to read report_parameter  : " + ex.Message.ToString(), EventLogEntryType.Error, "B", 0);
                                    }
                                    // Reads the same columns as the generate_details block except
                                    // QueueID, Filename and the two placeholder columns. Those
                                    // keep the values taken from generate_details.
                                    if (LdsReportParameterXML != null)
                                    {
                                        lsreport_id = LdsReportParameterXML.Tables["General"].Rows[0]["ReportId"].ToString();
                                        lsreport_id_org = LdsReportParameterXML.Tables["General"].Rows[0]["ReportId_Org"].ToString();
                                        lsreport_description = LdsReportParameterXML.Tables["General"].Rows[0]["ReportDesc"].ToString();
                                        lsreport_query = LdsReportParameterXML.Tables["General"].Rows[0]["Scripts"].ToString();
                                        lsreport_format = LdsReportParameterXML.Tables["General"].Rows[0]["Compress"].ToString();
                                        lsview_format = LdsReportParameterXML.Tables["General"].Rows[0]["ReportType"].ToString();
                                        lsreport_action = LdsReportParameterXML.Tables["General"].Rows[0]["DownloadType"].ToString();
                                        lstemplate_tag = LdsReportParameterXML.Tables["General"].Rows[0]["TemplateTag"].ToString();
                                        lstemplate_id = LdsReportParameterXML.Tables["General"].Rows[0]["TemplateId"].ToString();
                                        lsxmlexporttype = LdsReportParameterXML.Tables["General"].Rows[0]["ExportType"].ToString();
                                        lsbusinessdate = LdsReportParameterXML.Tables["General"].Rows[0]["BusinessDate"].ToString();
                                        lsdateformat = LdsReportParameterXML.Tables["General"].Rows[0]["DateFormat"].ToString();
                                        string lsdateseparator = LdsReportParameterXML.Tables["General"].Rows[0]["DateSeparator"].ToString();
                                        lschainid = LdsReportParameterXML.Tables["General"].Rows[0]["ChainID"].ToString();
                                        lsproductid = LdsReportParameterXML.Tables["General"].Rows[0]["ProductId"].ToString();
                                        lsmoduleid = LdsReportParameterXML.Tables["General"].Rows[0]["ModuleId"].ToString();
                                        lspropertyid = LdsReportParameterXML.Tables["General"].Rows[0]["PropertyID"].ToString();
                                        lspropertyname = LdsReportParameterXML.Tables["General"].Rows[0]["PropertyName"].ToString();
                                        lspropertyemailid = LdsReportParameterXML.Tables["General"].Rows[0]["PropertyEmailId"].ToString();
                                        lstransaction_id = LdsReportParameterXML.Tables["General"].Rows[0]["form_id"].ToString();
                                        lsvo_function = LdsReportParameterXML.Tables["General"].Rows[0]["vo_function"].ToString();
                                        lsuserid = LdsReportParameterXML.Tables["General"].Rows[0]["UserID"].ToString();
                                        lsusername = LdsReportParameterXML.Tables["General"].Rows[0]["UserName"].ToString();
                                        lsuseremailid = LdsReportParameterXML.Tables["General"].Rows[0]["UserEmailId"].ToString();
                                        lsapplicationpath = LdsReportParameterXML.Tables["General"].Rows[0]["ApplicationPath"].ToString();
                                        lscwlccultureinfo = LdsReportParameterXML.Tables["General"].Rows[0]["CultureName"].ToString();
                                        lsusercultureinfo = LdsReportParameterXML.Tables["General"].Rows[0]["Lang"].ToString();
                                        lsreportculture = LdsReportParameterXML.Tables["General"].Rows[0]["ReportCultureName"].ToString();
                                        lsreportculturecontrol = objCommon.PFInteger(LdsReportParameterXML.Tables["General"].Rows[0]["ReportCulturePrint"]);
                                        lsdecimaldigit = objCommon.PFInteger(LdsReportParameterXML.Tables["General"].Rows[0]["DecimalDigit"]);
                                        lsfxdecimaldigit = objCommon.PFInteger(LdsReportParameterXML.Tables["General"].Rows[0]["FxDecimalDigit"]);
                                        lsreporttemplate = LdsReportParameterXML.Tables["General"].Rows[0]["IsReportTemplate"].ToString();
                                        lsfiletype = LdsReportParameterXML.Tables["General"].Rows[0]["FileType"].ToString();
                                        lsisexcelxml = LdsReportParameterXML.Tables["General"].Rows[0]["IsExcelXML"].ToString();
                                        lsexcelext = LdsReportParameterXML.Tables["General"].Rows[0]["DefaultExcelExtension"].ToString();

                                        // to get data split for each sheet
                                        lssplit_data_column = LdsReportParameterXML.Tables["General"].Rows[0]["SplitDataColumn"].ToString();

                                        // to get the xml data
                                        lsReportXMLData = LdsReportParameterXML.Tables["General"].Rows[0]["ReportXMLData"].ToString().Split(lsReportXMLDataSplitter, StringSplitOptions.None);
                                    }
                                }
                            }

                            // Writes the substituted text back to the variable it came from. With
                            // a search parameter, lssearch_parameter gets the substituted XML, and
                            // lsreport_query keeps the Scripts value parsed from that XML.
                            if (CombObjStr != "")
                            {
                                if (combparibool == true)
                                    lsreport_query = CombObjStr;
                                else
                                    lssearch_parameter = CombObjStr;
                            }

                            // The substituted text has already been copied to its target variable,
                            // so the working copy is dropped here.
                            CombObjStr = null;

                            // #PurgeLog goes straight to PurgeLog. It skips the email-file
                            // cleanup, the query run and the scheduler-log calls below.
                            if (lssch_id == "#PurgeLog")
                            {
                                this.PurgeLog(lspropid, lisequence_no);
                            }
                            else
                            {
                                // Runs before the query of every schedule that is not #PurgeLog,
                                // and is keyed by property.
                                DeleteEmailfiles(lspropid);
                                // The returned DataSet serves two purposes: its first table
                                // decides the no-data check below, and the whole DataSet is the
                                // input to the chosen processing routine.
                                DataSet LdsData_checkDataExist = objservice.GenerateSchedulerProcess(lspropid, lisequence_no, lssch_id, lsreport_query, lsuserid, lstransaction_id, lsvo_function, lsdbserverip);

                                // With an empty first table, an RS, R or MR schedule gets a
                                // failure entry through InsertSchedulerLog and the loop goes on to
                                // the next row. #ARASFIFO is exempt. P schedules go on even with
                                // no rows, because their routines read other table positions.
                                if ((lssch_id != "#ARASFIFO") && LdsData_checkDataExist.Tables[0].Rows.Count == 0)
                                {
                                    if (lsscheduletype == "RS" || lsscheduletype == "R" || lsscheduletype == "MR")
                                    {
                                        Lssch_sts = "F";
                                        Lssch_err = "No data return for generate report";
                                        objservice.InsertSchedulerLog(lspropid, lisequence_no, Lssch_sts, Lssch_err,null);
                                        continue;
                                    }
                                }

                                // P schedules are matched by schedule id. An id not listed here
                                // makes no call and writes no log entry.
                                if (lsscheduletype == "P")
                                {
                                    if (lssch_id == "#Dignosis")
                                    {
                                        GLDiagnosisMailProcessing(LdsData_checkDataExist);
                                    }
                                    else if (lssch_id == "#PaymentPolicy")
                                    {
                                        PaymentPolicyProcessing(LdsData_checkDataExist, lssch_id,ldtcreated_on,lssch_email,lsemailcc, lssch_email_default, lssch_email_contents);
                                    }
                                    else if (lssch_id == "#BulkMail")
                                    {
                                        // Uses the chain id read for #BulkMail at the top of this
                                        // row's iteration.
                                        BulkMailProcessing(LdsData_checkDataExist, lssch_id, ldtcreated_on, lisequence_no, lsbulkmail_chain_id, lspropid);
                                    }
                                    else if (lssch_id == "#EXPITEM")
                                    {
                                        ExpiryItemNotification(LdsData_checkDataExist, lssch_id, ldtcreated_on, lssch_email, lsemailcc, lspropid, lisequence_no);
                                    }
                                    else if (lssch_id == "#FSSAIDT")
                                    {
                                        FSSAIGenerateMail(LdsData_checkDataExist, lssch_id, ldtcreated_on, lssch_email, lsemailcc, lspropid, lisequence_no);
                                    }
                                    else if (lssch_id == "#OrcleFNGl")
                                    {
                                        // GenerateOracleFusionGL reads tables 0 to 2 of the
                                        // result, and GenerateBriletiaExportFile reads tables 0 to
                                        // 8.
                                        GenerateOracleFusionGL(LdsData_checkDataExist, lssch_id, lspropid, lisequence_no);
                                    }
                                    else if (lssch_id == "#DEXLOC")
                                    {
                                        GenerateBriletiaExportFile(LdsData_checkDataExist, lssch_id, lspropid, lisequence_no);
                                    }
                                }
                                else if (lsscheduletype == "RS")
                                {
                                    string lsPlaceHolderParam = "";
                                    string lsPlaceHolderValue = lssch_email;
                                    string lsPropertyEmailId = "";
                                    string lsUserEmailId = "";
                                    string lsDefaultEmail = "";
                                    string lsEmailId = "";
                                    string lsEmailSubject = "";
                                    string lsReportActivityTable = "Report";
                                    string lsSslReportPath = "";
                                    string lsLogoPath = "";
                                    string lsBackgroundColor = "";
                                    string lsLandScape = "";
                                    string lsReportQuery = "";

                                    // Export type BM forces the BULKMAIL view format. That format
                                    // is not EXCEL or EXCELDATA, so it takes the ReportRender
                                    // path.
                                    if (lsExportType == "BM")
                                    {
                                        lsview_format = "BULKMAIL";
                                    }

                                    string lsreport_name = "";
                                    string lsreport_path = "";
                                    string lsmail_errorstr = "";
                                    var retblnreport = true;

                                    // Both Excel view formats go to GenerateExcel. Only EXCELDATA
                                    // forces ".xlsx": with DefaultExcelExtension ".xml", EXCELDATA
                                    // gets ".xlsx" while EXCEL keeps ".xml".
                                    if (lsview_format == "EXCEL" || lsview_format == "EXCELDATA")
                                    {
                                        if(lsview_format == "EXCELDATA" && lsexcelext != ".xlsx")
                                        {
                                            lsexcelext = ".xlsx";
                                        }
                                        retblnreport = GenerateExcel(LdsData_checkDataExist, LdsReportParameterXML, lsreport_id, lsreport_id_org, lsreport_description, lspropid, lsuserid,
                                            lschainid, lsmoduleid, lsproductid, lsview_format, lsPlaceHolderParam, lsPlaceHolderValue, lsemailcc, lsusercultureinfo, lscwlccultureinfo,
                                            lsreportculture, lsreportculturecontrol, lsdecimaldigit, lsfxdecimaldigit, lsusername,
                                            lsuseremailid, lspropertyname, lspropertyemailid, lstransaction_id, lsvo_function, lsdateformat,
                                            lsbusinessdate, lsPropertyEmailId, lsUserEmailId, lsfilename, lsxmlexporttype, lsDefaultEmail, lsreport_format,
                                            lsEmailSubject, lsReportActivityTable, lsSslReportPath, lsLogoPath, lsBackgroundColor, lsLandScape, lsReportQuery, lspropertyname, lsapplicationpath, lstemplate_tag, lsreport_action, lspath_type, lsreporttemplate, lsfiletype,
                                            lsisexcelxml, lsexcelext, lssplit_data_column, lsReportXMLData, ldtcreated_on, ref lsreport_name, ref lsreport_path, ref lsmail_errorstr,
                                            lsexport_to, lsexport_path, lisequence_no, lsfileformat);
                                        
                                    }
                                    else
                                    {
                                        // Renames the result tables for ReportRender: the first
                                        // becomes "Data" and the rest "Data1", "Data2" and so on.
                                        // Three tables become Data, Data1 and Data2. The Excel
                                        // path receives the tables under their original names.
                                        if (LdsData_checkDataExist.Tables.Count > 0)
                                        {
                                            for (int i = 0; i < LdsData_checkDataExist.Tables.Count; i++)
                                            {
                                                if (i == 0)
                                                {
                                                    LdsData_checkDataExist.Tables[i].TableName = "Data";
                                                }
                                                else
                                                {
                                                    LdsData_checkDataExist.Tables[i].TableName = "Data" + i.ToString();
                                                }
                                            }
                                        }
                                        
                                        // ReportRender fills lsreport_name, lsreport_path and
                                        // lsmail_errorstr by ref. These, with its boolean result,
                                        // make up the log entry written below.
                                        retblnreport = ReportRender(LdsData_checkDataExist, LdsReportParameterXML, lsreport_id, lsreport_id_org, lsreport_description, lspropid, lsuserid,
                                            lschainid, lsmoduleid, lsproductid, lsview_format, lsPlaceHolderParam, lsPlaceHolderValue, lsemailcc, lsusercultureinfo, lscwlccultureinfo,
                                            lsreportculture, lsreportculturecontrol, lsdecimaldigit, lsfxdecimaldigit, lsusername,
                                            lsuseremailid, lspropertyname, lspropertyemailid, lstransaction_id, lsvo_function, lsdateformat,
                                            lsbusinessdate, lsPropertyEmailId, lsUserEmailId, lsfilename, lsxmlexporttype, lsDefaultEmail, lsreport_format,
                                            lsEmailSubject, lsReportActivityTable, lsSslReportPath, lsLogoPath, lsBackgroundColor, lsLandScape, lsReportQuery, lspropertyname, lsapplicationpath, lstemplate_tag, lsreport_action, lspath_type, lsreporttemplate, lsfiletype,
                                            lsisexcelxml, lsexcelext, lssplit_data_column, lsReportXMLData, ldtcreated_on, ref lsreport_name, ref lsreport_path, ref lsmail_errorstr,
                                            lsexport_to, lsexport_path, lsemail_placeholder_param, lsemail_placeholder_value, lstemplate_id,
                                            lssch_email_default, lssch_email_contents, lsEmailId, lisequence_no);

                                    }

                                    // Both outcomes update the existing log entry with
                                    // UpdateSchedulerLog. Only the earlier no-data case inserts a
                                    // new one. The report name goes into the error column on
                                    // success and failure alike.
                                    if (!retblnreport)
                                    {
                                        Lssch_sts = "F";
                                        Lssch_err = lsreport_name;
                                        objservice.UpdateSchedulerLog(lspropid,
                                            lisequence_no,
                                            Lssch_sts,
                                            Lssch_err,
                                            lsreport_path,
                                            lsmail_errorstr);
                                    }
                                    else
                                    {
                                        Lssch_sts = "S";
                                        Lssch_err = lsreport_name;
                                        objservice.UpdateSchedulerLog(lspropid,
                                            lisequence_no,
                                            Lssch_sts,
                                            Lssch_err,
                                            lsreport_path,
                                            lsmail_errorstr);
                                    }
                                }
                                else if (lsscheduletype == "MR")
                                {
                                    string lsEmailId_To = lssch_email;
                                    string lsPropertyEmailId = "";
                                    string lsUserEmailId = "";
                                    string lsDefaultEmail = "";
                                    string lsEmailId = "";
                                    string lsReportActivityTable = "Report";
                                    string lsSslReportPath = "";
                                    string lsLogoPath = "";
                                    string lsBackgroundColor = "";
                                    string lsLandScape = "";
                                    string lsreport_name = "";
                                    string lsreport_path = "";
                                    string lsmail_errorstr = "";

                                    // As with RS, export type BM makes the view format BULKMAIL
                                    // before it is passed to MyReport.
                                    if (lsExportType == "BM")
                                    {
                                        lsview_format = "BULKMAIL";
                                    }
                                    
                                    // The boolean result of MyReport picks the status. Both
                                    // outcomes are written with UpdateSchedulerLog, with the
                                    // report name from MyReport in the error column.
                                    if (!MyReport(lsreport_id, lsreport_description, lspath_type, lsisexcelxml, lsmoduleid, lspropid, lsuserid, lschainid, lssearch_parameter, lisequence_no, lssch_id, lsreport_query, lstransaction_id, lsvo_function, lsDefaultEmail, lsEmailId, lsUserEmailId, lsPropertyEmailId, ldtcreated_on, lsdateformat, lsusername, lspropertyname, lsuseremailid, lspropertyemailid, lsproductid, lsEmailId_To, lsemailcc, lsbusinessdate, lsReportActivityTable, lsSslReportPath, lsLogoPath, lsBackgroundColor, lsLandScape, lsdbserverip, ref lsreport_name, ref lsreport_path, ref lsmail_errorstr, lsapplicationpath, lsview_format))
                                    {
                                        Lssch_sts = "F";
                                        Lssch_err = lsreport_name;
                                        objservice.UpdateSchedulerLog(lspropid,
                                            lisequence_no,
                                            Lssch_sts,
                                            Lssch_err,
                                            lsreport_path,
                                            lsmail_errorstr);
                                    }
                                    else
                                    {
                                        Lssch_sts = "S";
                                        Lssch_err = lsreport_name;
                                        objservice.UpdateSchedulerLog(lspropid,
                                            lisequence_no,
                                            Lssch_sts,
                                            Lssch_err,
                                            lsreport_path,
                                            lsmail_errorstr);
                                    }
                                }

                            }
                        }
                    }
                }
                else
                {
                    // Class fields are cleared before the licence rows are read, so a tick with no
                    // rows leaves them zero or empty instead of holding the last property's
                    // values.
                    LicenseGenerationID = 0;
                    UpgradePropertyID = "";
                    schedule_seq_no = 0;
                    RunningVersion = 0;
                    dr = objservice.fGetLicenseInfo();
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            UpgradePropertyID = objCommon.PFString(dr["property_id"]);
                            Fschain_property_id = objCommon.PFString(dr["chain_property_id"]);
                            // A row with an empty property_id is logged and skipped. The log text
                            // adds the same empty value after the dash.
                            if (UpgradePropertyID == "")
                            {
                                fWriteToLog("Property details does not exists. - " + UpgradePropertyID.ToString(), EventLogEntryType.FailureAudit, "B", 0);
                                continue;
                            }

                            IICountDownload = objCommon.PFInteger(dr["schedule_seq_no_download"]);
                            IICountUpgrade = objCommon.PFInteger(dr["schedule_seq_no_upgrade"]);
                            Fsinstaller_info_xml = objCommon.PFString(dr["installer_info_xml"]);
                            // Transfer folder precedence: the InstallerFolder setting, then
                            // upgrade_available_path_download, then fullset_path. The settings are
                            // read again for every row, so a non-empty setting always wins over
                            // the row's columns.
                            FsTransferFolder = objCommon.PFString(ConfigurationSettings.AppSettings["InstallerFolder"]);
                            FsPublishFolder = objCommon.PFString(ConfigurationSettings.AppSettings["PublishFolder"]);
                            if (FsTransferFolder == "")
                            {
                                FsTransferFolder = objCommon.PFString(dr["upgrade_available_path_download"]);
                            }
                            if (FsTransferFolder == "")
                            {
                                FsTransferFolder = objCommon.PFString(dr["fullset_path"]);
                            }

                            // When no transfer folder is found, the tick ends here through
                            // finally, and the remaining licence rows are not processed in this
                            // tick.
                            if (FsTransferFolder == "")
                            {
                                fWriteToLog("Download patch does not exists. - " + FsTransferFolder.ToString(), EventLogEntryType.FailureAudit, "B", 0);
                                return;
                            }

                            // Publish folder precedence is the same: the PublishFolder setting,
                            // then upgrade_available_path_upgrade, then frontend_path. When all
                            // three are empty, the tick ends as for the transfer folder.
                            if (FsPublishFolder == "")
                            {
                                FsPublishFolder = objCommon.PFString(dr["upgrade_available_path_upgrade"]);
                            }
                            if (FsPublishFolder == "")
                            {
                                FsPublishFolder = objCommon.PFString(dr["frontend_path"]);
                            }
                            if (FsPublishFolder == "")
                            {
                                fWriteToLog("Publish patch does not exists. - " + FsPublishFolder.ToString(), EventLogEntryType.FailureAudit, "B", 0);
                                return;
                            }

                            // Copies the row's release, version, credential, mail and download
                            // settings into class fields. The next row overwrites them.
                            Fsrelease_file_name = objCommon.PFString(dr["release_file_name"]);

                            Fsopm1_pwd = objCommon.PFString(dr["opm1_pwd"]);
                            Fssa_pwd = objCommon.PFString(dr["sa_pwd"]);
                            Fiversion_no_int = objCommon.PFInteger(dr["version_no_int"]);
                            Fsupgrade_version = objCommon.PFString(dr["upgrade_version"]);
                            Fiupgrade_version_int = objCommon.PFInteger(dr["upgrade_version_int"]);

                            Fdtattempt_till_sys_date_download = objCommon.PFDatetime(dr["attempt_till_sys_date_download"]);
                            Fsemail_to_download = objCommon.PFString(dr["email_to_download"]);
                            Fdtattempt_till_sys_date_upgrade = objCommon.PFDatetime(dr["attempt_till_sys_date_upgrade"]);
                            Fsemail_to_upgrade = objCommon.PFString(dr["email_to_upgrade"]);

                            Fsmin_version_required = objCommon.PFString(dr["min_version_required"]);
                            Fstotal_size = objCommon.PFString(dr["total_size"]);
                            Fsestimated_upgrade_time = objCommon.PFString(dr["estimated_upgrade_time"]);
                            Fsupgrade_ftp = objCommon.PFString(dr["upgrade_ftp"]);
                            Fsrelease_notes_ftp = objCommon.PFString(dr["release_notes_ftp"]);
                            Fslicense_info_ftp = objCommon.PFString(dr["license_info_ftp"]);
                            Fsupgrade_ftp_user_id = objCommon.PFString(dr["upgrade_ftp_user_id"]);
                            Fsupgrade_ftp_password = objCommon.PFString(dr["upgrade_ftp_password"]);

                            Fsupgrade_url = objCommon.PFString(dr["upgrade_url"]);
                            Fsrelease_notes_url = objCommon.PFString(dr["release_notes_url"]);
                            Fslicense_info_url = objCommon.PFString(dr["license_info_url"]);
                            Fsupgrade_url_user_id = objCommon.PFString(dr["upgrade_url_user_id"]);
                            Fsupgrade_url_password = objCommon.PFString(dr["upgrade_url_password"]);
                            Fsrelease_date_char = objCommon.PFString(dr["release_date_char"]);
                            // The dates are only updated when the row holds a value. Otherwise they
                            // stay 1900-01-01 and never carry the previous property's date.
                            Fdtrelease_date = new DateTime(1900, 01, 01);
                            Fdtlast_patch_applied_date = new DateTime(1900, 01, 01);
                            if (objCommon.PFString(dr["release_date"]) != "") {
                                Fdtrelease_date = objCommon.PFDatetime(dr["release_date"]);
                            }
                            if (objCommon.PFString(dr["last_patch_applied_date"]) != "") {
                                Fdtlast_patch_applied_date = objCommon.PFDatetime(dr["last_patch_applied_date"]);
                            }
                            // RunningVersion takes the same version_no_int value as
                            // Fiversion_no_int and is passed to GetAutoUpgradeXML below.
                            RunningVersion = objCommon.PFInteger(dr["version_no_int"]);

                            Fsauto_upgrade_allowed = objCommon.PFString(dr["auto_upgrade_allowed"]);
                            Fsemail_cc = objCommon.PFString(dr["email_cc"]);
                            Fsemail_bcc = objCommon.PFString(dr["email_bcc"]);
                            // backup_ind is passed unchanged as the status argument to both
                            // fStartUpgradeProcess and fStartUpgrade.
                            IUpgradeStatus = objCommon.PFString(dr["backup_ind"]);

                            // Get the current XML file.
                            if (!GetAutoUpgradeXML(
                                UpgradePropertyID,
                                RunningVersion,
                                Fdtlast_patch_applied_date,
                                Convert.ToString(ConfigurationManager.AppSettings["autoupgrade_ftp_patch"]),
                                Convert.ToString(ConfigurationManager.AppSettings["autoupgrade_ftp_uid"]),
                                Convert.ToString(ConfigurationManager.AppSettings["autoupgrade_ftp_pwd"]),
                                FsTransferFolder,
                                Convert.ToString(ConfigurationManager.AppSettings["autoupgrade_filename"]),
                                Convert.ToString(ConfigurationManager.AppSettings["autoupgrade_url_patch"]),
                                Convert.ToString(ConfigurationManager.AppSettings["autoupgrade_url_uid"]),
                                Convert.ToString(ConfigurationManager.AppSettings["autoupgrade_url_pwd"])
                                ))
                                {
                                    fWriteToLog("Auto Upgrade XML does not exists.", EventLogEntryType.FailureAudit, "B", 0);
                                    return;
                                }

                            // Logs the property name, city, country, last patch and actual chain
                            // and property ids before the licence check.
                            fWriteToLog("Request sent - " + UpgradePropertyID + "," + objCommon.PFString(dr["property_name"]) + ", " + objCommon.PFString(dr["city"]) + ", " + objCommon.PFString(dr["country"]) + ", " + objCommon.PFString(dr["last_patch_applied"]) + ", " + objCommon.PFString(dr["actual_chain_id"]) + ", " + objCommon.PFString(dr["actual_property_id"]), EventLogEntryType.Information, "B", 0);


                            //// Validate license
                            if (!ValidateLicense(UpgradePropertyID,
                                Fslicense_info_ftp,
                                Fsupgrade_ftp_user_id,
                                Fsupgrade_ftp_password,
                                FsTransferFolder, "",
                                Fslicense_info_url,
                                Fsupgrade_url_user_id,
                                Fsupgrade_url_password))
                            {
                                fWriteToLog("License does not exists. Property Id: " + UpgradePropertyID + ", Chain Property Id: " + Fschain_property_id, EventLogEntryType.FailureAudit, "B", 0);
                            }

                            // The download step runs only for a positive download sequence number,
                            // and schedule_seq_no is set to it before the call.
                            if (IICountDownload > 0)
                            {
                                schedule_seq_no = IICountDownload;
                                fWriteToLog("Request response - " + UpgradePropertyID + ", Download status - " + ((IICountDownload == 0) ? "No download scheduled" : "Updates available") + ", License Ref ID : " + LicenseGenerationID.ToString(), EventLogEntryType.Information, "T", 0);

                                if (IICountDownload > 0)
                                {
                                    fStartUpgradeProcess(UpgradePropertyID,
                                        LicenseGenerationID.ToString(),
                                        IICountDownload,
                                        FsTransferFolder,
                                        Fsrelease_file_name,
                                        IUpgradeStatus);
                                }
                            }

                            // The upgrade step runs after the download step for the same row, so
                            // when both numbers are positive, schedule_seq_no ends up as the
                            // upgrade one. When both are zero, nothing is logged. "No updates
                            // available" is logged only when a download ran and no upgrade is
                            // scheduled; for example, download 5 with upgrade 0 starts the
                            // download and then writes that message.
                            if (IICountUpgrade > 0)
                            {
                                schedule_seq_no = IICountUpgrade;
                                fWriteToLog("Request response - " + UpgradePropertyID + ", Upgrade status - " + ((IICountUpgrade == 0) ? "No upgrade scheduled, Version updated" : "Updates available") + ", License Ref ID : " + LicenseGenerationID.ToString(), EventLogEntryType.Information, "T", 0);

                                fStartUpgrade(UpgradePropertyID,
                                    LicenseGenerationID.ToString(),
                                    IICountUpgrade,
                                    FsTransferFolder,
                                    Fsrelease_file_name,
                                    IUpgradeStatus);
                            }
                            else if (IICountDownload > 0)
                            {
                                fWriteToLog("No updates available. Property Id: " + UpgradePropertyID.ToString(), EventLogEntryType.Information, "B", 0);
                            }
                        }
                    }
                }
            }
            catch (Exception E)
            {
                fUpgradeFailed("fInitControl error  : " + E.ToString());
            }
            finally
            {
                // Closing the reader here covers a normal finish, an early return and an exception
                // alike. The timer is started again only after the reader is closed.
                if (dr != null)
                {
                    dr.Close();
                }
                this._Timer.Start();
                objCommon = null;
            }
        }

        /// <summary>
        /// Writes a single CSV. Table 0 supplies the export folder (actexp), table 1 the file name
        /// (ofile_name) and table 2 the data; the result needs at least three tables. For example,
        /// actexp "D:\Exp" with ofile_name "gl.csv" gives "D:\Exp\gl.csv". With an empty table 0,
        /// the path is just the file name.
        /// </summary>
        private void GenerateOracleFusionGL(DataSet LdsData, string Lsschedule_id, string Lsproperty_id, int Lisequence_no)
        {
            Common objCommon = new Common();
            string lsexportpath = "";
            string lsfilename = "";
            if (LdsData.Tables[0].Rows.Count > 0)
            {
                lsexportpath = objCommon.PFString(LdsData.Tables[0].Rows[0]["actexp"]) + "\\";
            }
            if (LdsData.Tables[1].Rows.Count > 0)
            {
                lsfilename = objCommon.PFString(LdsData.Tables[1].Rows[0]["ofile_name"]);
            }
            if (LdsData.Tables[2].Rows.Count > 0)
            {
                GenerateCSV(LdsData.Tables[2], lsexportpath + lsfilename, true);
            }
        }

        /// <summary>
        /// Writes up to four CSVs into one folder. Each data table is paired with a name table:
        /// name table 1 with data table 0, 3 with 2, 5 with 4 and 7 with 6. Table 8 holds the
        /// folder, so the result needs nine tables. When a name table is empty, lsfilename keeps
        /// the previous pair's name, and that pair's data goes to the same path.
        /// </summary>
        private void GenerateBriletiaExportFile(DataSet LdsData, string Lsschedule_id, string Lsproperty_id, int Lisequence_no)
        {
            Common objCommon = new Common();
            string lsexportpath = "";
            string lsfilename = "";
            if (LdsData.Tables[8].Rows.Count > 0)
            {
                // An exportpath column is optional. When it is missing, or its value is empty, the
                // default folder from WPMiscPath is used, and that setting must then be present.
                if (LdsData.Tables[8].Columns.Contains("exportpath"))
                {
                    lsexportpath = objCommon.PFString(LdsData.Tables[8].Rows[0]["exportpath"]);
                }
                // With no export path, the default is WPMiscPath\DUSIT\EXPORT\<property>\. A
                // second backslash is then appended, giving "\\" at the end.
                if (lsexportpath == "")
                {
                    lsexportpath = System.Configuration.ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + @"\DUSIT\EXPORT\" + Lsproperty_id + "\\";
                }
                // A configured folder gets one separator: exportpath "E:\Out" becomes "E:\Out\".
                // When table 8 has no rows, the folder stays "" and each file path is only its
                // file name.
                lsexportpath = lsexportpath + "\\";
            }
            if (LdsData.Tables[1].Rows.Count > 0)
            {
                lsfilename = objCommon.PFString(LdsData.Tables[1].Rows[0]["ofile_name"]);
            }
            // The first data table is written under the name from table 1, using the same
            // GenerateCSV call as the other pairs.
            if (LdsData.Tables[0].Rows.Count > 0)
            {
                GenerateCSV(LdsData.Tables[0], lsexportpath + lsfilename, true);
            }

            // Pairs are handled in order: name first, then data. A name table with no rows leaves
            // lsfilename as set by the pair before it.
            if (LdsData.Tables[3].Rows.Count > 0)
            {
                lsfilename = objCommon.PFString(LdsData.Tables[3].Rows[0]["ofile_name"]);
            }
            if (LdsData.Tables[2].Rows.Count > 0)
            {
                GenerateCSV(LdsData.Tables[2], lsexportpath + lsfilename, true);
            }

            if (LdsData.Tables[5].Rows.Count > 0)
            {
                lsfilename = objCommon.PFString(LdsData.Tables[5].Rows[0]["ofile_name"]);
            }
            if (LdsData.Tables[4].Rows.Count > 0)
            {
                GenerateCSV(LdsData.Tables[4], lsexportpath + lsfilename, true);
            }

            if (LdsData.Tables[7].Rows.Count > 0)
            {
                lsfilename = objCommon.PFString(LdsData.Tables[7].Rows[0]["ofile_name"]);
            }
            if (LdsData.Tables[6].Rows.Count > 0)
            {
                GenerateCSV(LdsData.Tables[6], lsexportpath + lsfilename, true);
            }
        }

        #endregion
    }
}
