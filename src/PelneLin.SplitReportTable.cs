/*
 * Splits a report's flat DataTable into one table per report id read from a list of XML fragments,
 * and records a sheet for each in a template-sheet table. SplitReportTable takes each fragment's
 * report_id and report_name from CDATA sections, filters dt on the split column for that id, and
 * adds the result to LdsOutput. It reuses LdtTemplateSheet's first row for the first sheet and
 * adds rows for later ones. ReportRender passes all its arguments to another ReportRender
 * overload, adding two empty strings at the end.
 */
using System;
using System.Data;
using System.ServiceProcess;

namespace PelneLin
{
    public partial class PelneLin : ServiceBase
    {
        /// <summary>
        /// Returns true once at least one fragment yields a report id; on false, LdsOutput is
        /// replaced by dt's DataSet. LdtTemplateSheet must already hold a row 0 with sheet_name,
        /// property_id, template_code and sheet_no columns, because row 0 is overwritten and
        /// copied.
        /// </summary>
        bool SplitReportTable(String LsSplitDataColumn, String[] LsReportXMLData, DataTable dt, ref DataSet LdsOutput, ref DataTable LdtTemplateSheet)
        {
            Boolean LbIsMultiTemplateSheet = false;
            if (LsSplitDataColumn == "")
            {
                // An empty split column name falls back to this fixed column name, spelled as
                // shown.
                LsSplitDataColumn = "REPOPRT_ID";
            }

            // Splitting needs the split column in dt, a non-blank first entry and an entry with a
            // report id. Otherwise the rows are left whole and LdsOutput falls back to dt's own
            // DataSet.
            if (dt.Columns.Contains(LsSplitDataColumn) && LsReportXMLData.Length > 0 && LsReportXMLData[0].Trim() != "")
            {
                int LiSheeNo = 0;
                // Both columns are added on every call that passes the check above, before any row
                // is written.
                LdtTemplateSheet.Columns.Add("report_id");
                LdtTemplateSheet.Columns.Add("report_name");
                for (int counter = 0; counter < LsReportXMLData.Length; counter++)
                {
                    // Two trimmed copies of the fragment: the first is cut down to the report id,
                    // the second to the sheet name.
                    String LsTempData = LsReportXMLData[counter].Trim();
                    String LsTemSheetName = LsReportXMLData[counter].Trim();

                    // The fragment must open with the CDATA marker and hold a non-empty id. For
                    // "<![CDATA[A1]]></report_id>..." the end marker sits at 11, so 11 - 9 = 2 > 0
                    // and Substring(9, 2) gives "A1". Fragments failing this are skipped and get
                    // no sheet.
                    if (LsTempData.IndexOf("<![CDATA[") == 0 && LsTempData.IndexOf("]]></report_id>") - 9 > 0)
                    {
                        LsTempData = LsTempData.Substring(9, LsTempData.IndexOf("]]></report_id>") - 9);
                        // The name is the text between "<report_name><![CDATA[" (22 characters,
                        // hence the + 22) and "]]></report_name>".
                        LsTemSheetName = LsTemSheetName.Substring(LsTemSheetName.IndexOf("<report_name><![CDATA[") + 22, LsTemSheetName.IndexOf("]]></report_name>") - LsTemSheetName.IndexOf("<report_name><![CDATA[") - 22);


                        DataView dv = new DataView(dt);
                        // Single quotes in the id are doubled so it stays one string literal in
                        // the RowFilter expression.
                        dv.RowFilter = LsSplitDataColumn + " = '" + LsTempData.Replace("'", "''") + "'";
                        DataTable newDt = dv.ToTable();
                        // The table name is the id with & turned into -; a repeated id gives a
                        // name LdsOutput already holds, which Tables.Add rejects.
                        newDt.TableName = LsTempData.Replace("&", "-");
                        LdsOutput.Tables.Add(newDt);

                        // With three matched fragments, the first rewrites row 0, then rows with
                        // sheet_no 2 and 3 are added.
                        if (LiSheeNo == 0)
                        {
                            LdtTemplateSheet.Rows[0]["sheet_name"] = LsTemSheetName;
                            LdtTemplateSheet.Rows[0]["report_id"] = LsTempData;
                            LdtTemplateSheet.Rows[0]["report_name"] = LsTemSheetName;
                            LiSheeNo = 1;
                            LbIsMultiTemplateSheet = true;
                        }
                        else
                        {
                            LiSheeNo++;
                            DataRow drtemp = LdtTemplateSheet.NewRow();
                            // Later sheets inherit the property and template values of the first
                            // row.
                            drtemp["property_id"] = LdtTemplateSheet.Rows[0]["property_id"];
                            drtemp["template_code"] = LdtTemplateSheet.Rows[0]["template_code"];
                            drtemp["sheet_no"] = LiSheeNo;
                            drtemp["sheet_name"] = LsTemSheetName;
                            drtemp["report_id"] = LsTempData;
                            drtemp["report_name"] = LsTemSheetName;
                            LdtTemplateSheet.Rows.Add(drtemp);
                            LdtTemplateSheet.AcceptChanges();
                        }
                    }
                }

            }
            if (!LbIsMultiTemplateSheet)
            {
                LdsOutput = dt.DataSet;
            }

            return LbIsMultiTemplateSheet;
        }

        public bool ReportRender(DataSet LdsOutput, DataSet LsReportFormat, String LsReportId, String LsReportId_Org, String LsReportDesc, String LsPropertyID, String LsUser_ID, String LsChainID, String LsModuleId, String LsProductId, String LsReportType, String LsReportName, String LsEmailID, String LsEmailID_CC, String LsLang, String LsCultureName, String LsReportCultureName, Int32 LiReportCulturePrint, Int32 LiDecimalDigit, Int32 LiFxDecimalDigit, String LsUserName, String LsUserEmail, String LsPropertyName, String LsPropertyEmailId, String Lsform_id, String Lsvo_function, String LsDateFormat, String LsDateBusiness, String LsEmailFormatReq, String LsDataFilter, String LsFileName, String LsExportTypeReq, String LsEmailSubjectReq, String LsExportZIPReq, String LsCredit_flag, String LsEmailCat, String LsTransType, String LsTransNo, String LsTransDate, String LsEmailExtInt, String LsReportLocation, String LsReportPropertyName, String LsApplicationPath, String LsTemplateTag, String LsDownloadType, String LsQueueID, String LsIsReportTemplate, String LsFileType, String LsIsExcelXML, String LsDefaultExcelExtension, String LsSplitDataColumn, String[] LsReportXMLData, DateTime Ldtcreation_on, ref string LsErrorCode, ref string LsDownLink, ref string Lslogfilepath, string Lsexport_to, string Lsexport_path, String LsEmailPlaceholderParam, String LsEmailPlaceholderValue, String LsTemplateId, String Lsemail_content_default, String Lsemail_content, String LsEmailSubjectFromDB, int Lisequence_no)
        {
            return ReportRender(LdsOutput, LsReportFormat, LsReportId, LsReportId_Org, LsReportDesc, LsPropertyID, LsUser_ID, LsChainID, LsModuleId, LsProductId, LsReportType, LsReportName, LsEmailID, LsEmailID_CC, LsLang, LsCultureName, LsReportCultureName, LiReportCulturePrint, LiDecimalDigit, LiFxDecimalDigit, LsUserName, LsUserEmail, LsPropertyName, LsPropertyEmailId, Lsform_id, Lsvo_function, LsDateFormat, LsDateBusiness, LsEmailFormatReq, LsDataFilter, LsFileName, LsExportTypeReq, LsEmailSubjectReq, LsExportZIPReq, LsCredit_flag, LsEmailCat, LsTransType, LsTransNo, LsTransDate, LsEmailExtInt, LsReportLocation, LsReportPropertyName, LsApplicationPath, LsTemplateTag, LsDownloadType, LsQueueID, LsIsReportTemplate, LsFileType, LsIsExcelXML, LsDefaultExcelExtension, LsSplitDataColumn, LsReportXMLData, Ldtcreation_on, ref LsErrorCode, ref LsDownLink, ref Lslogfilepath, Lsexport_to, Lsexport_path, LsEmailPlaceholderParam, LsEmailPlaceholderValue, LsTemplateId, Lsemail_content_default, Lsemail_content, LsEmailSubjectFromDB, Lisequence_no, "","");

        }
    }
}
