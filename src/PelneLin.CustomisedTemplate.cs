/*
 * Builds an export file for a report from a per-property customised template: either a
 * SpreadsheetML workbook grown from an XML template file, or a delimited text file assembled in
 * memory. Header settings read from the database pick the file name, type, separator and template,
 * and field definitions grouped by sheet number pick which report columns appear and how each
 * value is formatted. For XML output, the template's title and column-header placeholders are
 * filled from the report's trailing tables and styles built from the date/number format table are
 * added. Each sheet definition then gets a worksheet holding a row per data record, plus optional
 * caption and grand-total rows. The finished file goes under the configured WPMiscPath folder; its
 * full path comes back through a ref parameter and its bare name is returned.
 */
using System;
using System.Configuration;
using System.ServiceProcess;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using System.IO;
using GemBox.Spreadsheet;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Newtonsoft.Json;

namespace PelneLin
{
    public partial class PelneLin : ServiceBase
    {
        /// <summary>
        /// Returns the bare name of the written file, or an empty string when the template has no
        /// header row or the XML template file cannot be found. LsAttachName and LsFileType are set
        /// once a header row exists, but LsFullReportFile is set only after the file is saved.
        /// LdtReportDate is a local copy that the report's parameter table may override, and it
        /// drives the date part of the file name.
        /// </summary>
        public string GenerateCustomisedTemplate(DataSet LdsOutput, string LsTemplate_Code, string LsPropertyID, string LsUserID, DateTime LdtReportDate, string LsDownloadType, string LsApplicationPath, ref string LsAttachName, ref string LsFullReportFile, ref string LsFileType, string LsSplitDataColumn, string[] LsReportXMLData, string LsModuleId, string LsChainID, string LsLang)
        {
            DataSet LdsCustomise = null;
            DataTable LdtHeader = null;
            DataTable LdtRows = null;
            DataTable LdtSheet = null;
            string LsFilePath = "";
            string LsFileName = "";
            string LsOutPath = "";
            string LsOutDataSepa = "";
            string LsFieldFormat = "";
            string LsTypeCol = "";
            bool LbColNotEmpty = false;
            XmlAttribute LattrData = null;
            DataRow[] LdrFields = null;
            // Year 1900 is the "not set" marker for both dates. The file-name logic tests Year ==
            // 1900, so a report date left in that year suppresses the date suffix entirely, and a
            // multi date left there selects the single-date naming branch.
            DateTime LdtMultiDate = new DateTime(1900, 1, 1);
            DataRow[] LdrStyles = null;
            XmlElement LelemData = null;
            XmlNode LxelemDTable = null;
            XmlNode LxelemDSheet = null;
            DataTable LdtGStyle = null;
            XmlDocument LxDoc = null;
            // Only one of LxDoc and LsbCsvRow is created, depending on whether file_type is .xml.
            // Every later step branches on the same test, so the one that was not created is not
            // touched.
            StringBuilder LsbCsvRow = null;

            Common LclsCommon = new Common();

            // Both the plain and the consolidated GL17R_01 are read with the FS07 settings.
            // Because the replacement code starts with FS, the FS-only rules further down also
            // apply to these two reports: the false flag for DESCRIPTION/DESCP values, the _PC and
            // NO_OF_DECI number formats, and LINE_TYPE row styles.
            if (LsTemplate_Code == "GL17R_01" || LsTemplate_Code == "GL17R_01_CONS")
            {
                LsTemplate_Code = "FS07";
            }

            // Table 0 holds the file header settings, table 1 holds the field definitions by
            // sheet_no, and table 2 holds the sheet definitions. With fewer than three tables, all
            // three stay null and no file is produced.
            LdsCustomise = objservice.GetCustomisedTemplate(LsPropertyID, LsTemplate_Code);
            if (LdsCustomise.Tables.Count > 2)
            {
                LdtHeader = LdsCustomise.Tables[0];               
                LdtRows = LdsCustomise.Tables[1];
                LdtSheet = LdsCustomise.Tables[2];
            }

            //Split the table by Column to different sheet
            DataSet LdsOutputSplit = new DataSet();
            // SplitReportTable reads only the first report table and fills LdsOutputSplit. The
            // sheet loop below reads LdsOutputSplit.Tables[LiSht] for each sheet index, so the
            // split set must hold a table for every sheet processed. LdtSheet goes in by ref and
            // may come back changed. A true result switches on per-sheet cloning, naming and
            // report titles, and makes every sheet use the sheet_no=1 field definitions.
            Boolean LbIsSplitData = SplitReportTable(LsSplitDataColumn, LsReportXMLData, LdsOutput.Tables[0], ref LdsOutputSplit, ref LdtSheet);

            // All file work sits inside this check; with no header row nothing is created and the
            // method returns the initial empty LsFilePath.
            if (LdtHeader != null && LdtHeader.Rows.Count > 0)
            {
                //Get GenParam value: ReportDate, MultiDate
                if (LdsOutput.Tables.Count > 1)
                {
                    // The last report table doubles as the parameter table, but only when there
                    // are at least two tables, so a lone data table is not read for dates. Its
                    // first row may override the passed report date and replace the 1900
                    // multi-date marker; Convert.ToDateTime throws if that cell holds DBNull.
                    if (LdsOutput.Tables[LdsOutput.Tables.Count - 1].Columns.Contains("REPORT_DATE") && LdsOutput.Tables[LdsOutput.Tables.Count - 1].Rows.Count > 0)
                    {
                        LdtReportDate = Convert.ToDateTime(LdsOutput.Tables[LdsOutput.Tables.Count - 1].Rows[0]["REPORT_DATE"]);
                    }

                    if (LdsOutput.Tables[LdsOutput.Tables.Count - 1].Columns.Contains("REPORT_MULTI_DATE") && LdsOutput.Tables[LdsOutput.Tables.Count - 1].Rows.Count > 0)
                    {
                        LdtMultiDate = Convert.ToDateTime(LdsOutput.Tables[LdsOutput.Tables.Count - 1].Rows[0]["REPORT_MULTI_DATE"]);
                    }
                }

                // The separator is used only for text output: it is written between columns and
                // stripped out of each value. An empty separator writes the fields back to back
                // and removes nothing.
                LsOutDataSepa = LclsCommon.PFString(LdtHeader.Rows[0]["data_separator"]);

                //FileName
                string LsDtInFileName = "";
                string LsReferType = "";
                string LsTmplFile = "";
                // These two flags stay at their defaults for text output and for a found user
                // template; they flip only when the default XML template is substituted below.
                Boolean LbNewFile = false;
                Boolean LbAddnewSheet = true;

                // The date part is added only when filename_suffix_flag is Y and the report date
                // is not in year 1900. With no multi date, multidt_suffix_format wins over
                // singledt_suffix_format, but either one formats the report date. With a multi
                // date, the single format applies to the report date and the multi format to the
                // multi date, joined by an underscore. If the two formats yield A and B the date
                // part is A_B; if only the multi format is set it is just B.
                if (LclsCommon.PFString(LdtHeader.Rows[0]["filename_suffix_flag"]) == "Y" && LdtReportDate.Year != 1900)
                {
                    if (LdtMultiDate.Year == 1900)
                    {
                        if (LclsCommon.PFString(LdtHeader.Rows[0]["multidt_suffix_format"]) != "")
                        {
                            LsDtInFileName = LclsCommon.PFDateFormat(LdtReportDate, LclsCommon.PFString(LdtHeader.Rows[0]["multidt_suffix_format"]));
                        }
                        else
                        {
                            LsDtInFileName = LclsCommon.PFDateFormat(LdtReportDate, LclsCommon.PFString(LdtHeader.Rows[0]["singledt_suffix_format"]));
                        }
                    }
                    else
                    {
                        if (LclsCommon.PFString(LdtHeader.Rows[0]["singledt_suffix_format"]) != "")
                        {
                            LsDtInFileName = LclsCommon.PFDateFormat(LdtReportDate, LclsCommon.PFString(LdtHeader.Rows[0]["singledt_suffix_format"]));
                        }
                        if (LclsCommon.PFString(LdtHeader.Rows[0]["multidt_suffix_format"]) != "")
                        {
                            if (LsDtInFileName != "")
                            {
                                LsDtInFileName = LsDtInFileName + "_";
                            }
                            LsDtInFileName = LsDtInFileName + LclsCommon.PFDateFormat(LdtMultiDate, LclsCommon.PFString(LdtHeader.Rows[0]["multidt_suffix_format"]));
                        }
                    }
                }

                // file_type must carry its leading dot, since it is compared with .xml and
                // appended unchanged to the name.
                LsFileType = LclsCommon.PFString(LdtHeader.Rows[0]["file_type"]);
                
                // The name is prefix, date part, suffix and type in that order; prefix P_, date
                // part A, suffix _S and type .csv give P_A_S.csv. The same name is handed back as
                // the attachment name.
                LsFileName = LclsCommon.PFString(LdtHeader.Rows[0]["filename_prefix"]) + LsDtInFileName + LclsCommon.PFString(LdtHeader.Rows[0]["filename_suffix"]) + LsFileType;
                LsAttachName = LsFileName;

                LsDtInFileName = null;

                // ref_obj_template names a user template file under Common\UserTemplate.
                // LsApplicationPath must end with a path separator, because the parts are joined
                // without one.
                LsReferType = LclsCommon.PFString(LdtHeader.Rows[0]["ref_obj_template"]);
                if (LsFileType.ToLower() == ".xml")
                {
                    LsTmplFile = LsApplicationPath + "Common\\UserTemplate\\" + LsReferType;
                    // An empty name or a missing file falls back to DEFAULT_TEMPLATE.xml. That
                    // fallback marks the workbook as new, so a caption row is written from
                    // field_caption. It also means every sheet after the first is cloned from the
                    // template worksheet instead of being looked up by name.
                    if (LsReferType == "" || !File.Exists(LsTmplFile))
                    {
                        LsReferType = "DEFAULT_TEMPLATE.xml";
                        LsTmplFile = LsApplicationPath + "Common\\UserTemplate\\" + LsReferType;
                        LbNewFile = true;
                        LbAddnewSheet = false;
                    }
                }

                // Text output always proceeds. XML proceeds only when the chosen template file
                // exists, so a missing default template ends the method with an empty result.
                if (File.Exists(LsTmplFile) || LsFileType.ToLower() != ".xml")
                {
                    // Download type B and every text file go to the FTPExport folder under
                    // WPMiscPath, inside a folder named after the property ID. CreateDirectory is
                    // called for each level that is missing.
                    if (LsDownloadType == "B" || LsFileType.ToLower() != ".xml")
                    {
                        // A missing WPMiscPath setting makes ToString throw here, and the same
                        // holds for the scheduler branch.
                        LsOutPath = ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\FTPExport";
                        if (!Directory.Exists(LsOutPath))
                        {
                            Directory.CreateDirectory(LsOutPath);
                        }
                        LsOutPath = LsOutPath + "\\" + LsPropertyID;
                        if (!Directory.Exists(LsOutPath))
                        {
                            Directory.CreateDirectory(LsOutPath);
                        }
                        LsFilePath = LsOutPath + "\\" + LsFileName;
                    }
                    else
                    {
                        // Other XML downloads go to Scheduler, then the property ID, then a
                        // yyyyMMdd folder taken from the current local time, not from the report
                        // date.
                        LsOutPath = ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\Scheduler\\" + LsPropertyID + "\\" + DateTime.Now.ToString("yyyyMMdd");
                        if (!Directory.Exists(LsOutPath))
                        {
                            Directory.CreateDirectory(LsOutPath);
                        }
                        LsFilePath = LsOutPath + "\\" + LsFileName;
                    }

                    //Delete the file when file name exists
                    if (File.Exists(LsFilePath))
                    {
                        File.Delete(LsFilePath);
                    }

                    if (LsFileType.ToLower() == ".xml")
                    {
                        LxDoc = new XmlDocument();
                        // With no resolver, external DTDs and entities referenced by the template
                        // are not fetched during Load.
                        LxDoc.XmlResolver = null;
                        // The loaded template is edited in memory and saved under the output path
                        // at the end; the template file on disk stays unchanged.
                        LxDoc.Load(LsTmplFile);
                    }
                    else
                    {
                        LsbCsvRow = new StringBuilder();
                    }

                    // The format table serves both outputs. For XML, each row becomes a workbook
                    // Style whose ss:ID is ColumnStyle, and cells point at those IDs. For text,
                    // the matched ColumnStyle is used to reformat the value itself. Rows are
                    // matched by ColumnType plus ColumnID, with ColumnID compared against the
                    // field's format key.
                    LdtGStyle = LclsCommon.GetGridDropdownData("DateTypeFormat", LsPropertyID, LsChainID, LsApplicationPath, LsLang);

                    if (LsFileType.ToLower() == ".xml")
                    {
                        // Placeholders are filled only when the report has a second table to read
                        // them from; a single-table report leaves the template titles and header
                        // cells as they are.
                        if (LdsOutput.Tables.Count > 1)
                        {
                            bool LbHasHotelTable = true;
                            // The info table is the last table when it has HOTEL_NAME, otherwise
                            // table 0. LiParamTable keeps this choice for the [MTD]-style tokens,
                            // while LiInfoTable is later moved to the column-caption table. If
                            // neither table has HOTEL_NAME, the title walk is skipped and
                            // LxelemDTable stays null, which also skips the column-header step.
                            int LiInfoTable = LdsOutput.Tables.Count - 1;
                            if (!LdsOutput.Tables[LiInfoTable].Columns.Contains("HOTEL_NAME"))
                            {
                                LiInfoTable = 0;
                                LbHasHotelTable = false;
                            }
                            int LiParamTable = LiInfoTable;

                            //Fill the report header placeholders
                            if (LdsOutput.Tables[LiInfoTable].Columns.Contains("HOTEL_NAME"))
                            {
                                // The walk expects the first worksheet's first rows to hold
                                // [REPORT_NAME], then [HOTEL_NAME], then either [HOTEL_ADDRESS] or
                                // [DATE_RANGE], with the date range possibly in the following row.
                                // Each test reads the last child of the row's first cell. A
                                // missing row or cell throws, and the empty catch drops the rest
                                // of the walk. LxelemDTable is left on the last row reached, and
                                // that row becomes the anchor for the column-header rows.
                                try
                                {
                                    // LxelemDTable starts at the first Row of the first
                                    // worksheet's Table, and each NextSibling step moves one row
                                    // down.
                                    LxelemDTable = LxDoc["Workbook"]["Worksheet"]["Table"]["Row"];
                                    // On split reports the first title keeps its placeholder here;
                                    // it is filled per sheet from report_name inside the sheet
                                    // loop, and the worksheet clone taken later still carries it.
                                    if (LxelemDTable.ChildNodes[0].LastChild.InnerText == "[REPORT_NAME]" && !LbIsSplitData)
                                    {
                                        LxelemDTable.ChildNodes[0].LastChild.InnerText = LclsCommon.PFString(LdsOutput.Tables[LiInfoTable].Rows[0]["REPORT_NAME"]);
                                    }
                                    LxelemDTable = LxelemDTable.NextSibling;
                                    if (LxelemDTable.ChildNodes[0].LastChild.InnerText == "[HOTEL_NAME]")
                                    {
                                        LxelemDTable.ChildNodes[0].LastChild.InnerText = LclsCommon.PFString(LdsOutput.Tables[LiInfoTable].Rows[0]["HOTEL_NAME"]);
                                    }
                                    LxelemDTable = LxelemDTable.NextSibling;
                                    if (LxelemDTable.ChildNodes[0].LastChild.InnerText == "[HOTEL_ADDRESS]")
                                    {
                                        LxelemDTable.ChildNodes[0].LastChild.InnerText = LclsCommon.PFString(LdsOutput.Tables[LiInfoTable].Rows[0]["HOTEL_ADDRESS"]);
                                    }
                                    if (LxelemDTable.ChildNodes[0].LastChild.InnerText == "[DATE_RANGE]")
                                    {
                                        LxelemDTable.ChildNodes[0].LastChild.InnerText = LclsCommon.PFString(LdsOutput.Tables[LiInfoTable].Rows[0]["DATE_RANGE"]);
                                    }
                                    else if (LxelemDTable.NextSibling.ChildNodes[0].LastChild.InnerText == "[DATE_RANGE]")
                                    {
                                        LxelemDTable = LxelemDTable.NextSibling;
                                        LxelemDTable.ChildNodes[0].LastChild.InnerText = LclsCommon.PFString(LdsOutput.Tables[LiInfoTable].Rows[0]["DATE_RANGE"]);
                                    }

                                    // A found user template with a second worksheet gets the same
                                    // title values there. Only that one following worksheet is
                                    // handled, and the default template skips this step because
                                    // LbAddnewSheet is false.
                                    if (LbAddnewSheet && LxDoc["Workbook"]["Worksheet"].NextSibling != null)
                                    {
                                        // LxelemDSheet walks the second worksheet's title rows the
                                        // same way; it is not used after this block.
                                        LxelemDSheet = LxDoc["Workbook"]["Worksheet"].NextSibling["Table"]["Row"];
                                        if (LxelemDSheet.ChildNodes[0].LastChild.InnerText == "[REPORT_NAME]")
                                        {
                                            LxelemDSheet.ChildNodes[0].LastChild.InnerText = LclsCommon.PFString(LdsOutput.Tables[LiInfoTable].Rows[0]["REPORT_NAME"]);
                                        }
                                        LxelemDSheet = LxelemDSheet.NextSibling;
                                        if (LxelemDSheet.ChildNodes[0].LastChild.InnerText == "[HOTEL_NAME]")
                                        {
                                            LxelemDSheet.ChildNodes[0].LastChild.InnerText = LclsCommon.PFString(LdsOutput.Tables[LiInfoTable].Rows[0]["HOTEL_NAME"]);
                                        }
                                        LxelemDSheet = LxelemDSheet.NextSibling;
                                        if (LxelemDSheet.ChildNodes[0].LastChild.InnerText == "[HOTEL_ADDRESS]")
                                        {
                                            LxelemDSheet.ChildNodes[0].LastChild.InnerText = LclsCommon.PFString(LdsOutput.Tables[LiInfoTable].Rows[0]["HOTEL_ADDRESS"]);
                                        }
                                        if (LxelemDSheet.ChildNodes[0].LastChild.InnerText == "[DATE_RANGE]")
                                        {
                                            LxelemDSheet.ChildNodes[0].LastChild.InnerText = LclsCommon.PFString(LdsOutput.Tables[LiInfoTable].Rows[0]["DATE_RANGE"]);
                                        }
                                        else if (LxelemDSheet.NextSibling.ChildNodes[0].LastChild.InnerText == "[DATE_RANGE]")
                                        {
                                            LxelemDSheet = LxelemDSheet.NextSibling;
                                            LxelemDSheet.ChildNodes[0].LastChild.InnerText = LclsCommon.PFString(LdsOutput.Tables[LiInfoTable].Rows[0]["DATE_RANGE"]);
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }

                            //Fill the column header rows
                            if (LxelemDTable != null)
                            {
                                // Column captions come from the table just before the info table:
                                // the second to last when the last table carried HOTEL_NAME,
                                // otherwise the last one. With four tables and hotel data in table
                                // 3, captions come from table 2.
                                if (!LbHasHotelTable)
                                {
                                    LiInfoTable = LdsOutput.Tables.Count - 1;
                                }
                                else
                                {
                                    LiInfoTable = LdsOutput.Tables.Count - 2;
                                }

                                // The caption table must have at least one row and a first column
                                // whose name contains column_hdr; otherwise the header rows keep
                                // their template contents.
                                if (LdsOutput.Tables.Count > LiInfoTable && LdsOutput.Tables[LiInfoTable].Rows.Count > 0 && LdsOutput.Tables[LiInfoTable].Columns[0].ColumnName.IndexOf("column_hdr") != -1)
                                {
                                    try
                                    {
                                        // LiFieldCount counts the sheet 1 field definitions whose
                                        // field_name exists in the first report table, and it caps
                                        // how many header cells are shown. Five definitions with
                                        // four matching columns give 4.
                                        int LiFieldCount = 0;
                                        LdrFields = LdtRows.Select("sheet_no=1");
                                        for (int LiCol = 0; LiCol < LdrFields.Length; LiCol++)
                                        {
                                            if (LdsOutput.Tables[0].Columns.Contains(LclsCommon.PFString(LdrFields[LiCol]["field_name"])))
                                            {
                                                LiFieldCount++;
                                            }
                                        }
                                        LdrFields = null;

                                        // Up to three rows after the last title row are treated as
                                        // column-header rows; the loop stops early at the end of
                                        // the table.
                                        for (int LiHdrRow = 0; LiHdrRow < 3; LiHdrRow++)
                                        {
                                            LxelemDTable = LxelemDTable.NextSibling;
                                            if (LxelemDTable == null)
                                            {
                                                break;
                                            }

                                            // Position counters and the current caption restart
                                            // for each header row, so each row begins again from
                                            // the first caption column.
                                            int LiHdrCol = 0;
                                            int LiCellPos = 0;
                                            bool LbShowHdr = false;
                                            string LsHdrText = "";

                                            // A cell without children ends the row. Only cells
                                            // whose first child is a Comment element are changed.
                                            // The comment's text is the placeholder, the comment's
                                            // last child is cleared or given a value, and a new
                                            // Data element carrying the caption is appended to the
                                            // cell.
                                            foreach (XmlNode LxCell in LxelemDTable.ChildNodes)
                                            {
                                                if (LxCell.FirstChild == null)
                                                {
                                                    break;
                                                }
                                                LbShowHdr = false;
                                                if (LxCell.ChildNodes.Count > 0 && LxCell.ChildNodes[0].Name == "Comment")
                                                {
                                                    LsHdrText = LxCell.ChildNodes[0].InnerText;
                                                    // LiCellPos tracks the spreadsheet column rather
                                                    // than the cell count. A MergeAcross value, read
                                                    // only when it is the first attribute, is added
                                                    // here, and each cell adds one at the end. A first
                                                    // cell merged across 2 leaves the next cell at
                                                    // position 3.
                                                    if (LxCell.Attributes != null && LxCell.Attributes.Count > 0 && LxCell.Attributes[0].LocalName == "MergeAcross")
                                                    {
                                                        LiCellPos += LclsCommon.PFNumericValue(LxCell.Attributes[0].Value);
                                                    }

                                                    // A [column_hdr] cell takes the next caption from
                                                    // row 0 of the caption table, but only while that
                                                    // table's column LiHdrCol starts with column_hdr and
                                                    // fewer than LiFieldCount captions have been placed.
                                                    // The paired value comes from a column half way
                                                    // across: Count/2 + LiHdrCol for RC01, (Count-1)/2 +
                                                    // LiHdrCol otherwise. With seven columns, both rules
                                                    // give column 3 for the first caption; with six,
                                                    // RC01 gives 3 and the rest give 2.
                                                    if (LsHdrText == "[column_hdr]" && LdsOutput.Tables[LiInfoTable].Columns[LiHdrCol].ColumnName.IndexOf("column_hdr") == 0)
                                                    {
                                                        if (LiFieldCount > LiHdrCol)
                                                        {
                                                            LbShowHdr = true;
                                                            LsHdrText = LclsCommon.PFString(LdsOutput.Tables[LiInfoTable].Rows[0][LiHdrCol]);
                                                            int LiValueCol = 0;
                                                            if (LsTemplate_Code == "RC01")
                                                            {
                                                                LiValueCol = LdsOutput.Tables[LiInfoTable].Columns.Count / 2 + LiHdrCol;
                                                            }
                                                            else
                                                            {
                                                                LiValueCol = (LdsOutput.Tables[LiInfoTable].Columns.Count - 1) / 2 + LiHdrCol;
                                                            }
                                                            LxCell.ChildNodes[0].LastChild.InnerText = LclsCommon.PFString(LdsOutput.Tables[LiInfoTable].Rows[0][LiValueCol]);
                                                            LiHdrCol++;
                                                        }
                                                        else
                                                        {
                                                            LbShowHdr = false;
                                                            // Captions beyond the number of present fields are
                                                            // blanked, so only as many caption cells as written
                                                            // columns carry text.
                                                            LxCell.ChildNodes[0].LastChild.InnerText = "";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Any other comment cell keeps its own comment text
                                                        // as caption only when its column position is below
                                                        // LiFieldCount; with 4 fields, a cell at position 5
                                                        // is blanked. Its comment's value is cleared either
                                                        // way.
                                                        if (LiFieldCount > LiCellPos)
                                                        {
                                                            LbShowHdr = true;
                                                        }
                                                        LxCell.ChildNodes[0].LastChild.InnerText = "";
                                                    }

                                                    // A [column_hdr] text that was not replaced, because
                                                    // the table column was not named column_hdr, shows
                                                    // as empty.
                                                    if (LsHdrText == "[column_hdr]")
                                                    {
                                                        LsHdrText = "";
                                                    }
                                                    else if (LsHdrText.IndexOf("[") != -1 && LsHdrText.IndexOf("]") != -1)
                                                    {
                                                        // Each bracketed token is replaced by the same-named
                                                        // column of the parameter table's first row, or
                                                        // removed when that column or row is missing. The
                                                        // brackets keep tokens apart, so [MTD] does not
                                                        // match inside [MTD_S]. With MTD set to X, "Sales
                                                        // [MTD]" becomes "Sales X".
                                                        string[] LsPlaceholders = new string[] { "MTD", "MTD_S", "MTD_FROM", "MTD_FROM_S", "MTD_YR", "MTD_YR_S", "MTD_FROM_YR", "MTD_FROM_YR_S", "YR", "YR_S", "FY", "FY_S", "LFY", "LFY_S", "DAY_DATE" };
                                                        string LsPlaceValue = "";
                                                        for (int LiPlace = 0; LiPlace < LsPlaceholders.Length; LiPlace++)
                                                        {
                                                            if (LsHdrText.IndexOf("[" + LsPlaceholders[LiPlace] + "]") != -1)
                                                            {
                                                                LsPlaceValue = "";
                                                                if (LdsOutput.Tables[LiParamTable].Columns.Contains(LsPlaceholders[LiPlace]) && LdsOutput.Tables[LiParamTable].Rows.Count > 0)
                                                                {
                                                                    LsPlaceValue = LclsCommon.PFString(LdsOutput.Tables[LiParamTable].Rows[0][LsPlaceholders[LiPlace]]);
                                                                }
                                                                LsHdrText = LsHdrText.Replace("[" + LsPlaceholders[LiPlace] + "]", LsPlaceValue);
                                                            }
                                                        }
                                                        LsPlaceValue = null;
                                                        LsPlaceholders = null;
                                                    }

                                                    // Hidden cells still get a Data element, just with
                                                    // empty text.
                                                    if (!LbShowHdr)
                                                    {
                                                        LsHdrText = "";
                                                    }

                                                    // The caption is added as a new String Data element
                                                    // after the comment, in the namespace of the
                                                    // workbook root.
                                                    XmlElement LelemHdrData = LxDoc.CreateElement("Data", LxDoc.DocumentElement.NamespaceURI);
                                                    LattrData = LxDoc.CreateAttribute("ss:Type", LxDoc.DocumentElement.NamespaceURI);
                                                    LattrData.Value = "String";
                                                    LelemHdrData.Attributes.Append(LattrData);
                                                    LelemHdrData.InnerText = LsHdrText;
                                                    LxCell.AppendChild(LelemHdrData);
                                                }
                                                LiCellPos++;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }

                        //Add the cell styles to the workbook
                        LdrStyles = null;
                        // Every format table row becomes one Style under the root's Styles
                        // element, which the template must contain. Each Style gets four
                        // continuous borders of weight 1, bold only when FontBold is 1, and the
                        // interior colour and pattern. Number and datetime rows also get a
                        // NumberFormat taken from ColumnID. The ss:ID is ColumnStyle, the same
                        // value later written into each cell's StyleID.
                        foreach (DataRow LdrStyle in LdtGStyle.Rows)
                        {
                            XmlElement LelemStyle = LxDoc.CreateElement("Style", LxDoc.DocumentElement.NamespaceURI);
                            LattrData = LxDoc.CreateAttribute("ss:ID", LxDoc.DocumentElement.NamespaceURI);
                            LattrData.Value = LclsCommon.PFString(LdrStyle["ColumnStyle"]);
                            LelemStyle.Attributes.Append(LattrData);

                            XmlElement LelemStyleChild = LxDoc.CreateElement("Borders", LxDoc.DocumentElement.NamespaceURI);
                            XmlElement LelemBorder = null;
                            for (int LiBorder = 0; LiBorder < 4; LiBorder++)
                            {
                                LelemBorder = LxDoc.CreateElement("Border", LxDoc.DocumentElement.NamespaceURI);
                                LattrData = LxDoc.CreateAttribute("ss:Position", LxDoc.DocumentElement.NamespaceURI);
                                if (LiBorder == 0)
                                {
                                    LattrData.Value = "Bottom";
                                }
                                else if (LiBorder == 1)
                                {
                                    LattrData.Value = "Left";
                                }
                                else if (LiBorder == 2)
                                {
                                    LattrData.Value = "Right";
                                }
                                else if (LiBorder == 3)
                                {
                                    LattrData.Value = "Top";
                                }
                                LelemBorder.Attributes.Append(LattrData);
                                LattrData = LxDoc.CreateAttribute("ss:LineStyle", LxDoc.DocumentElement.NamespaceURI);
                                LattrData.Value = "Continuous";
                                LelemBorder.Attributes.Append(LattrData);
                                LattrData = LxDoc.CreateAttribute("ss:Weight", LxDoc.DocumentElement.NamespaceURI);
                                LattrData.Value = "1";
                                LelemBorder.Attributes.Append(LattrData);
                                LelemStyleChild.AppendChild(LelemBorder);
                            }
                            LelemStyle.AppendChild(LelemStyleChild);

                            if (LclsCommon.PFString(LdrStyle["FontBold"]) == "1")
                            {
                                LelemStyleChild = LxDoc.CreateElement("Font", LxDoc.DocumentElement.NamespaceURI);
                                LattrData = LxDoc.CreateAttribute("ss:Bold", LxDoc.DocumentElement.NamespaceURI);
                                LattrData.Value = LclsCommon.PFString(LdrStyle["FontBold"]);
                                LelemStyleChild.Attributes.Append(LattrData);
                                LelemStyle.AppendChild(LelemStyleChild);
                            }

                            // Interior is written for every style, even when InteriorColor and
                            // InteriorPattern are empty.
                            LelemStyleChild = LxDoc.CreateElement("Interior", LxDoc.DocumentElement.NamespaceURI);
                            LattrData = LxDoc.CreateAttribute("ss:Color", LxDoc.DocumentElement.NamespaceURI);
                            LattrData.Value = LclsCommon.PFString(LdrStyle["InteriorColor"]);
                            LelemStyleChild.Attributes.Append(LattrData);
                            LattrData = LxDoc.CreateAttribute("ss:Pattern", LxDoc.DocumentElement.NamespaceURI);
                            LattrData.Value = LclsCommon.PFString(LdrStyle["InteriorPattern"]);
                            LelemStyleChild.Attributes.Append(LattrData);
                            LelemStyle.AppendChild(LelemStyleChild);

                            // Only number and datetime rows get a NumberFormat. ColumnID is both
                            // the format written here and the key that a field's format is matched
                            // against when a cell picks its style.
                            if (LclsCommon.PFString(LdrStyle["ColumnType"]) == "number" || LclsCommon.PFString(LdrStyle["ColumnType"]) == "datetime")
                            {
                                LelemStyleChild = LxDoc.CreateElement("NumberFormat", LxDoc.DocumentElement.NamespaceURI);
                                LattrData = LxDoc.CreateAttribute("ss:Format", LxDoc.DocumentElement.NamespaceURI);
                                LattrData.Value = LclsCommon.PFString(LdrStyle["ColumnID"]);
                                LelemStyleChild.Attributes.Append(LattrData);
                                LelemStyle.AppendChild(LelemStyleChild);
                            }

                            LxDoc.DocumentElement["Styles"].AppendChild(LelemStyle);
                        }
                    }

                    // At least one sheet is produced, and with sheet definitions there is one pass
                    // per definition row. LdtSheet has to be non-null here, even for text output.
                    int LiSheets = 1;
                    string LsWSName = "ReportData";

                    if (LdtSheet.Rows.Count > 0)
                    {
                        LiSheets = LdtSheet.Rows.Count;
                    }

                    XmlNode LxelemDTableTmpl = null, LxelemDSheetTmpl = null;

                    if (LsFileType.ToLower() == ".xml")
                    {
                        // The first worksheet is deep-cloned after its placeholders are filled but
                        // before any data row is appended. Each added sheet therefore starts with
                        // the same filled headings and no data.
                        LxelemDTableTmpl = LxDoc["Workbook"]["Worksheet"].CloneNode(true);
                    }

                    for (int LiSht = 0; LiSht < LiSheets; LiSht++)
                    {
                        if (LsFileType.ToLower() == ".xml")
                        {
                            // Sheet names come from sheet_name. An empty one becomes ReportData
                            // for the first sheet and ReportData plus the index after that, so the
                            // third blank sheet is ReportData2. Slashes and backslashes become
                            // spaces.
                            if (LdtSheet.Rows.Count > LiSht)
                            {
                                LsWSName = LclsCommon.PFString(LdtSheet.Rows[LiSht]["sheet_name"]);
                            }
                            if (LsWSName == "")
                            {
                                LsWSName = "ReportData";
                                if (LiSht > 0)
                                    LsWSName = LsWSName + LiSht.ToString();
                            }

                            LsWSName = LsWSName.Replace("/", " ");
                            LsWSName = LsWSName.Replace(@"\", " "); //invalid char leads to error

                            Boolean LbNewSht = false;
                            // On split reports every sheet after the first becomes a new clone,
                            // even with a user template.
                            if (LiSht > 0 & LbIsSplitData)
                            {
                                LbNewSht = true;
                            }

                            // With a user template, the first sheet and every sheet of a non-split
                            // report reuse the existing worksheets. Rows are then routed by name,
                            // and only split reports rename the last worksheet and fill the first
                            // title here. The default template, or a later split sheet, appends a
                            // renamed clone. The default template's first sheet renames the last
                            // worksheet unless the name is still ReportData.
                            if (LbAddnewSheet && !LbNewSht)
                            {
                                if (LbIsSplitData)
                                {
                                    // This assumes the workbook's last child is a worksheet whose
                                    // first attribute is its name.
                                    LxDoc["Workbook"].LastChild.Attributes[0].Value = LsWSName;
                                    LxelemDTable = LxDoc["Workbook"]["Worksheet"]["Table"]["Row"];
                                    if (LxelemDTable.ChildNodes[0].LastChild.InnerText == "[REPORT_NAME]" && LdtSheet.Rows.Count > LiSht && LdtSheet.Columns.Contains("report_name"))
                                    {
                                        LxelemDTable.ChildNodes[0].LastChild.InnerText = LclsCommon.PFString(LdtSheet.Rows[LiSht]["report_name"]);
                                    }
                                }
                            }
                            else if (LiSht > 0)
                            {
                                // Each pass clones the saved copy again, so later sheets do not
                                // inherit rows added to earlier ones. The name is set only when
                                // the first attribute is ss:Name.
                                LxelemDSheetTmpl = LxelemDTableTmpl.CloneNode(true);
                                if (LxelemDSheetTmpl.Attributes[0].Name == "ss:Name")
                                {
                                    LxelemDSheetTmpl.Attributes[0].Value = LsWSName;
                                }
                                // Appending makes the clone the workbook's last child, which is
                                // where the default-template branch sends this sheet's rows.
                                LxDoc["Workbook"].AppendChild(LxelemDSheetTmpl);
                                if (LbIsSplitData)
                                {
                                    // The clone is found by stepping LiSht siblings from the first
                                    // worksheet, and its [REPORT_NAME] cell gets that sheet's
                                    // report_name.
                                    LxelemDTable = LxDoc["Workbook"]["Worksheet"].NextSibling;
                                    for (int LiShtX = 1; LiShtX < LiSht; LiShtX++)
                                    {
                                        LxelemDTable = LxelemDTable.NextSibling;
                                    }
                                    LxelemDTable = LxelemDTable["Table"]["Row"];
                                    if (LxelemDTable.ChildNodes[0].LastChild.InnerText == "[REPORT_NAME]" && LdtSheet.Rows.Count > LiSht && LdtSheet.Columns.Contains("report_name"))
                                    {
                                        LxelemDTable.ChildNodes[0].LastChild.InnerText = LclsCommon.PFString(LdtSheet.Rows[LiSht]["report_name"]);
                                    }
                                }
                            }
                            else if (LsWSName != "ReportData" && LxDoc["Workbook"].LastChild.Attributes[0].Name == "ss:Name")
                            {
                                LxDoc["Workbook"].LastChild.Attributes[0].Value = LsWSName;
                            }

                            // On the last worksheet's first child, expected to be its Table,
                            // ExpandedColumnCount and ExpandedRowCount are raised to fixed values.
                            // Each is changed only when it sits in the first or second attribute
                            // position respectively, so the declared table size is not smaller
                            // than the rows appended.
                            if (LxDoc.DocumentElement["Worksheet"] != null && LxDoc["Workbook"].LastChild.ChildNodes != null &&
                                    LxDoc["Workbook"].LastChild.ChildNodes.Count > 0 && LxDoc["Workbook"].LastChild.ChildNodes[0].Attributes != null)
                            {
                                if (LxDoc["Workbook"].LastChild.ChildNodes[0].Attributes.Count > 0 && LxDoc["Workbook"].LastChild.ChildNodes[0].Attributes[0].Name == "ss:ExpandedColumnCount")
                                {
                                    LxDoc["Workbook"].LastChild.ChildNodes[0].Attributes[0].Value = "500";
                                }

                                if (LxDoc["Workbook"].LastChild.ChildNodes[0].Attributes.Count > 1 && LxDoc["Workbook"].LastChild.ChildNodes[0].Attributes[1].Name == "ss:ExpandedRowCount")
                                {
                                    LxDoc["Workbook"].LastChild.ChildNodes[0].Attributes[1].Value = "1048000";
                                }
                            }
                        }
                        else
                        {
                            // In text output, a sheet after the first adds an extra line break
                            // when it has a definition row. Together with the break written before
                            // each row, this leaves one blank line between sheets.
                            if (LiSht > 0)
                            {
                                if (LdtSheet.Rows.Count > LiSht)
                                {
                                    LsbCsvRow.Append("\r\n");
                                }
                            }
                        }

                        // Rows are counted from 0: row 0 is the caption row, rows 1 to n read data
                        // row LiRow-1, and row n+1 is the grand total. Three data rows give five
                        // passes.
                        int LiRecordCounter = LdsOutputSplit.Tables[LiSht].Rows.Count + 1 + 1; //add header row, 1 origin, grand row
                        Boolean LbHasStyle = true;
                        Boolean LbHasGTotal = false;
                        string LsCellType = "";
                        string LsDataVal = "";
                        string LsDataType = "";
                        string LsGTFlag = null;

                        for (int LiRow = 0; LiRow < LiRecordCounter; LiRow++)
                        {
                            LbColNotEmpty = false;
                            // The caption row is written only for the default template, since a
                            // user template carries its own headings. The total row is written
                            // only when a data row met a field with field_grand_total Y, so a
                            // sheet with no data rows gets no total row.
                            if (LiRow == 0)
                            {
                                if (!LbNewFile)
                                    continue;
                            }
                            else if (LiRow == (LiRecordCounter - 1) && !LbHasGTotal)
                            {
                                continue;
                            }

                            if (LsFileType.ToLower() == ".xml")
                            {
                                LelemData = null;

                                //for RC01, row data uses sheet default namespaces (when append by Column sheet, the namespace becomes blank)
                                if (LbAddnewSheet)
                                {
                                    LelemData = LxDoc.CreateElement("Row", LxDoc["Workbook"]["Worksheet"].NamespaceURI);
                                } else {
                                    LelemData = LxDoc.CreateElement("Row", LxDoc.DocumentElement.NamespaceURI);
                                }

                                // Each row is written with AutoFitHeight set to 0.
                                LattrData = LxDoc.CreateAttribute("ss:AutoFitHeight", LxDoc.DocumentElement.NamespaceURI);
                                LattrData.Value = "0";
                                LelemData.Attributes.Append(LattrData);
                            }
                            else
                            {
                                // Text rows are separated by CRLF, with none before the first line
                                // of the file.
                                if (LsbCsvRow.Length > 0)
                                {
                                    LsbCsvRow.Append("\r\n");
                                }
                            }

                            int LiColCounter = 0;
                            // Field definitions are chosen by sheet_no = sheet index + 1, or sheet
                            // 1 for every sheet of a split report.
                            int LiCounter = LiSht + 1;

                            if (LbIsSplitData)
                            {
                                LiCounter = 1;
                            }

                            // The order of the returned definitions is the order in which the
                            // columns are written.
                            LdrFields = LdtRows.Select("sheet_no=" + Convert.ToString(LiCounter));

                            for (int LiCol = 0; LiCol < LdrFields.Length; LiCol++)
                            {
                                // A definition whose field_name is not in this sheet's table
                                // produces no cell and no separator, and is not counted in
                                // LiColCounter.
                                if (LdsOutputSplit.Tables[LiSht].Columns.Contains(LclsCommon.PFString(LdrFields[LiCol]["field_name"])))
                                {
                                    LbHasStyle = true;
                                    LsCellType = "String";
                                    LsDataVal = "";
                                    LsDataType = LclsCommon.PFString(LdrFields[LiCol]["field_datatype"]).ToLower();
                                    // field_datatype and field_format are lower-cased. The
                                    // lower-cased format is the key for the style lookups, while
                                    // datetime values are formatted with the raw field_format.
                                    LsFieldFormat = LclsCommon.PFDBString(LdrFields[LiCol]["field_format"]).ToLower();

                                    LiColCounter++;

                                    if (LiRow == 0)
                                    {                                           
                                        LsDataType = "text";
                                        LsDataVal = LclsCommon.PFString(LdrFields[LiCol]["field_caption"]);
                                    }
                                    else if (LiRow == (LiRecordCounter - 1))
                                    {
                                        // Only number fields with field_grand_total Y get a
                                        // computed total. aggregate_function defaults to SUM and
                                        // is run by DataTable.Compute over the rows where the
                                        // field is not null, then passed through LongValue. Field
                                        // AMT with no function gives SUM(AMT) with the filter "AMT
                                        // is not null".
                                        if (LsDataType == "number" && LclsCommon.PFString(LdrFields[LiCol]["field_grand_total"]).ToUpper() == "Y")
                                        {
                                            LsGTFlag = LclsCommon.PFString(LdrFields[LiCol]["aggregate_function"]).ToUpper();
                                            if (LsGTFlag == "")
                                            {
                                                LsGTFlag = "SUM";
                                            }
                                            LsDataVal = LclsCommon.LongValue(LdsOutputSplit.Tables[LiSht].Compute(LsGTFlag + "(" + LclsCommon.PFString(LdrFields[LiCol]["field_name"]) + ")", LclsCommon.PFString(LdrFields[LiCol]["field_name"]) + " is not null")).ToString();
                                        }

                                        //Check wether Grand Total Entry Row contains value
                                        if (LiColCounter == 1 && LsDataVal == "")
                                        {
                                            LsDataType = "text";
                                            LsDataVal = "Grand Total";
                                        }
                                    }
                                    else
                                    {
                                        // The total flag is latched by any present field marked Y,
                                        // whatever its data type, and only while data rows are
                                        // written.
                                        if (!LbHasGTotal)
                                        {
                                            if (LclsCommon.PFString(LdrFields[LiCol]["field_grand_total"]).ToUpper() == "Y")
                                            {
                                                LbHasGTotal = true;
                                            }
                                        }

                                        if (LsDataType == "datetime")
                                        {
                                            LsDataVal = LclsCommon.PFDateFormat(LdsOutputSplit.Tables[LiSht].Rows[LiRow - 1][LclsCommon.PFString(LdrFields[LiCol]["field_name"])], LclsCommon.PFString(LdrFields[LiCol]["field_format"]));
                                        }
                                        else
                                        {
                                            // For FS templates, DESCRIPTION and DESCP pass false
                                            // as PFString's second argument; every other value
                                            // passes true.
                                            Boolean LbShowEmptyZero = true;
                                            //Special for FS ALLOC_PER
                                            if (LsTemplate_Code.Length > 2 && LsTemplate_Code.Substring(0, 2) == "FS")
                                            {
                                                if (LclsCommon.PFString(LdrFields[LiCol]["field_name"]) == "DESCRIPTION" || LclsCommon.PFString(LdrFields[LiCol]["field_name"]) == "DESCP")
                                                {
                                                    LbShowEmptyZero = false;
                                                }
                                            }

                                            LsDataVal = LclsCommon.PFString(LdsOutputSplit.Tables[LiSht].Rows[LiRow - 1][LclsCommon.PFString(LdrFields[LiCol]["field_name"])], LbShowEmptyZero);
                                        }
                                    }

                                    XmlElement LelemDCol = null;
                                    if (LsFileType.ToLower() == ".xml")
                                    {
                                        // The StyleID starts as u100, and LattrData keeps pointing
                                        // at it until the cell is appended, so the style lookups
                                        // below overwrite it in place.
                                        LelemDCol = LxDoc.CreateElement("Cell", LxDoc.DocumentElement.NamespaceURI);
                                        LattrData = LxDoc.CreateAttribute("ss:StyleID", LxDoc.DocumentElement.NamespaceURI);
                                        LattrData.Value = "u100";
                                    }

                                    LsCellType = "String";
                                    if (LsDataType == "datetime")
                                    {
                                        // An empty datetime value leaves LbHasStyle false, so the
                                        // cell gets no Data element at all.
                                        if (LclsCommon.PFString(LsDataVal, false) == "")
                                        {
                                            LbHasStyle = false;
                                        }
                                        else
                                        {
                                            // A datetime style matched on ColumnID equal to the
                                            // lower-cased field_format supplies the StyleID for
                                            // XML; for text, the value is reformatted with
                                            // ColumnStyle as the format. Without a match, the XML
                                            // cell keeps u100 and the text keeps the field_format
                                            // result.
                                            LdrStyles = LdtGStyle.Select("ColumnType='datetime' and ColumnID ='" + LsFieldFormat + "'");
                                            if (LdrStyles.Length > 0)
                                            {
                                                if (LsFileType.ToLower() == ".xml")
                                                {
                                                    LattrData.Value = LclsCommon.PFString(LdrStyles[0]["ColumnStyle"]);
                                                }
                                                else
                                                {
                                                    LsDataVal = LclsCommon.PFDateFormat(LsDataVal, LclsCommon.PFString(LdrStyles[0]["ColumnStyle"]));
                                                }
                                            }
                                        }
                                    }
                                    else if (LsDataType == "number")
                                    {
                                        // A value whose LongValue is 0 in a plain field, one that
                                        // is neither a group nor a grand total, gets no Data
                                        // element and leaves an empty cell. The same 0 in a total
                                        // field is written.
                                        if (LclsCommon.LongValue(LsDataVal) == 0)
                                        {
                                            if (LclsCommon.PFString(LdrFields[LiCol]["field_group_total"]).ToUpper() != "Y")
                                            {
                                                if (LclsCommon.PFString(LdrFields[LiCol]["field_grand_total"]).ToUpper() != "Y")
                                                {
                                                    //if value is blank, column not created, totals always created if there are other rows in the same column
                                                    LbHasStyle = false;
                                                }
                                            }
                                        }

                                        if (LbHasStyle)
                                        {
                                            // For FS templates in XML, a field name containing _PC
                                            // at index 2 or later switches the format key to 0.00,
                                            // so REV_PC matches while X_PC does not. Otherwise a
                                            // NO_OF_DECI column supplies the key, read from the
                                            // current data row, so each row can pick its own
                                            // number style.
                                            if (LsFileType.ToLower() == ".xml" && LsTemplate_Code.Length > 2 && LsTemplate_Code.Substring(0, 2) == "FS")
                                            {
                                                if (LclsCommon.PFString(LdrFields[LiCol]["field_name"]).ToUpper().IndexOf("_PC") > 1) //rows not contains _PC will ignore this, use field_name, PFDBString changed to uppper case.
                                                {
                                                    LsFieldFormat = "0.00";
                                                }
                                                else if (LdsOutputSplit.Tables[LiSht].Columns.Contains("NO_OF_DECI"))
                                                {
                                                    LsFieldFormat = LclsCommon.PFString(LdsOutputSplit.Tables[LiSht].Rows[LiRow - 1]["NO_OF_DECI"]);
                                                }
                                            }

                                            // Only a matched number style makes the cell a Number;
                                            // without a match it stays a String cell with style
                                            // u100. In text output, PFNumeric gets the style's
                                            // ColumnStyle as its numeric argument.
                                            LdrStyles = LdtGStyle.Select("ColumnType='number' and ColumnID ='" + LsFieldFormat + "'");
                                            if (LdrStyles.Length > 0)
                                            {
                                                if (LsFileType.ToLower() == ".xml")
                                                {
                                                    LattrData.Value = LclsCommon.PFString(LdrStyles[0]["ColumnStyle"]);
                                                }
                                                else
                                                {
                                                    LsDataVal = LclsCommon.PFNumeric(LsDataVal, LclsCommon.PFNumericValue(LdrStyles[0]["ColumnStyle"]));
                                                }

                                                LsCellType = "Number";
                                            }
                                        }
                                    }

                                    if (LsFileType.ToLower() == ".xml")
                                    {
                                        // Row type can override the style. The type column is
                                        // account_type, or LINE_TYPE for FS templates that have
                                        // it. The total row uses GT, data rows use RE, ST, TL, GT
                                        // or YT from the type column, and the prefix is joined to
                                        // the current StyleID. With base style S1 and type ST the
                                        // cell uses STS1, but only if the format table has that
                                        // ColumnStyle; other types keep the base style.
                                        if (LattrData.Value != "")
                                        {
                                            //issue - no account_type in GL14R sheet 3
                                            LsTypeCol = "account_type";
                                            if (LsTemplate_Code.Length > 2 && LsTemplate_Code.Substring(0, 2) == "FS" && LdsOutputSplit.Tables[LiSht].Columns.Contains("LINE_TYPE"))
                                            {
                                                LsTypeCol = "LINE_TYPE";
                                            }
                                            if (LdsOutputSplit.Tables[LiSht].Columns.Contains(LsTypeCol))
                                            {
                                                string LsRelTmpl = "";
                                                if (LiRow == (LiRecordCounter - 1)) //1 origin
                                                {
                                                    LsRelTmpl = "GT" + LattrData.Value;
                                                }
                                                else
                                                {
                                                    switch (LclsCommon.PFString(LdsOutputSplit.Tables[LiSht].Rows[LiRow - 1][LsTypeCol]))
                                                    {
                                                        case "RE":
                                                            LsRelTmpl = "RE" + LattrData.Value;
                                                            break;
                                                        case "ST":
                                                            LsRelTmpl = "ST" + LattrData.Value;
                                                            break;
                                                        case "TL":
                                                            LsRelTmpl = "TL" + LattrData.Value;
                                                            break;
                                                        case "GT":
                                                            LsRelTmpl = "GT" + LattrData.Value;
                                                            break;
                                                        case "YT":
                                                            LsRelTmpl = "YT" + LattrData.Value;
                                                            break;
                                                    }

                                                }
                                                if (LsRelTmpl != "")
                                                {
                                                    LdrStyles = LdtGStyle.Select("ColumnStyle='" + LsRelTmpl + "'");
                                                    if (LdrStyles.Length > 0)
                                                    {
                                                        LattrData.Value = LsRelTmpl;
                                                    }
                                                }
                                                LsRelTmpl = null;

                                            }

                                        }
                                        // The cell is appended even without a Data element, so
                                        // empty values still hold their column position.
                                        LelemDCol.Attributes.Append(LattrData);
                                        LelemData.AppendChild(LelemDCol);

                                        if (LbHasStyle)
                                        {
                                            // The Data element's type is String or Number from the
                                            // style match, and the value is added as a text node.
                                            XmlElement LelemDCellData = LxDoc.CreateElement("Data", LxDoc.DocumentElement.NamespaceURI);
                                            LattrData = LxDoc.CreateAttribute("ss:Type", LxDoc.DocumentElement.NamespaceURI);
                                            LattrData.Value = LsCellType;
                                            LelemDCellData.Attributes.Append(LattrData);
                                            LelemDCol.AppendChild(LelemDCellData);
                                            XmlText LxelemCell = LxDoc.CreateTextNode("Data");
                                            LxelemCell.Value = LsDataVal;
                                            LelemDCellData.AppendChild(LxelemCell);
                                        }
                                    }
                                    else
                                    {
                                        // Text columns are joined with the separator, and any
                                        // separator inside a value is removed; with a comma
                                        // separator, 1,234 is written as 1234.
                                        if (LbColNotEmpty)
                                        {
                                            LsbCsvRow.Append(LsOutDataSepa);
                                        }
                                        LbColNotEmpty = true;
                                        if (LsOutDataSepa != "")
                                            LsDataVal = LsDataVal.Replace(LsOutDataSepa, "");
                                        LsbCsvRow.Append(LsDataVal);
                                    }
                                }
                            }

                            LdrFields = null;
                            if (LsFileType.ToLower() == ".xml")
                            {
                                // With a user template, the row goes to the worksheet whose name
                                // equals the current sheet name, checking the first worksheet and
                                // up to five after it. The matched Table's ExpandedRowCount is
                                // raised when it is the second attribute. Running past the last
                                // worksheet throws, and the empty catch leaves LbAdded false.
                                if (LbAddnewSheet)
                                {
                                    Boolean LbAdded = false;

                                    try
                                    {
                                        if (LxDoc["Workbook"]["Worksheet"].Attributes[0].Value == LsWSName)
                                        {
                                            if (LxDoc["Workbook"]["Worksheet"]["Table"].Attributes[1].Name == "ss:ExpandedRowCount")
                                            {
                                                LxDoc["Workbook"]["Worksheet"]["Table"].Attributes[1].Value = "1048000";
                                            }
                                            LxDoc["Workbook"]["Worksheet"]["Table"].AppendChild(LelemData);
                                            LbAdded = true;
                                        }
                                        else if (LxDoc["Workbook"]["Worksheet"].NextSibling.Attributes[0].Value == LsWSName)
                                        {
                                            if (LxDoc["Workbook"]["Worksheet"].NextSibling["Table"].Attributes[1].Name == "ss:ExpandedRowCount")
                                            {
                                                LxDoc["Workbook"]["Worksheet"].NextSibling["Table"].Attributes[1].Value = "1048000";
                                            }
                                            LxDoc["Workbook"]["Worksheet"].NextSibling["Table"].AppendChild(LelemData);
                                            LbAdded = true;
                                        }
                                        else if (LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.Attributes[0].Value == LsWSName)
                                        {
                                            if (LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling["Table"].Attributes[1].Name == "ss:ExpandedRowCount")
                                            {
                                                LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling["Table"].Attributes[1].Value = "1048000";
                                            }
                                            LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling["Table"].AppendChild(LelemData);
                                            LbAdded = true;
                                        }
                                        else if (LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling.Attributes[0].Value == LsWSName)
                                        {
                                            if (LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling["Table"].Attributes[1].Name == "ss:ExpandedRowCount")
                                            {
                                                LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling["Table"].Attributes[1].Value = "1048000";
                                            }
                                            LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling["Table"].AppendChild(LelemData);
                                            LbAdded = true;
                                        }
                                        else if (LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling.NextSibling.Attributes[0].Value == LsWSName)
                                        {
                                            if (LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling.NextSibling["Table"].Attributes[1].Name == "ss:ExpandedRowCount")
                                            {
                                                LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling.NextSibling["Table"].Attributes[1].Value = "1048000";
                                            }
                                            LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling.NextSibling["Table"].AppendChild(LelemData);
                                            LbAdded = true;
                                        }
                                        else if (LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling.NextSibling.NextSibling.Attributes[0].Value == LsWSName)
                                        {
                                            if (LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling.NextSibling.NextSibling["Table"].Attributes[1].Name == "ss:ExpandedRowCount")
                                            {
                                                LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling.NextSibling.NextSibling["Table"].Attributes[1].Value = "1048000";
                                            }
                                            LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling.NextSibling.NextSibling["Table"].AppendChild(LelemData);
                                            LbAdded = true;
                                        }
                                        else if (LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling.NextSibling.NextSibling.NextSibling.Attributes[0].Value == LsWSName)
                                        {
                                            if (LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling.NextSibling.NextSibling.NextSibling["Table"].Attributes[1].Name == "ss:ExpandedRowCount")
                                            {
                                                LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling.NextSibling.NextSibling.NextSibling["Table"].Attributes[1].Value = "1048000";
                                            }
                                            LxDoc["Workbook"]["Worksheet"].NextSibling.NextSibling.NextSibling.NextSibling.NextSibling.NextSibling["Table"].AppendChild(LelemData);
                                            LbAdded = true;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    // Unmatched rows go to the first child of the last worksheet.
                                    if (!LbAdded)
                                    {
                                        LxDoc["Workbook"].LastChild.ChildNodes[0].AppendChild(LelemData);
                                    }
                                }
                                else
                                {
                                    // With the default template, the last worksheet is the one
                                    // appended or renamed for this sheet, so rows go straight to
                                    // its first child.
                                    LxDoc["Workbook"].LastChild.ChildNodes[0].AppendChild(LelemData);
                                }
                            }
                        }
                    }

                    LsWSName = null;

                    if (LsFileType.ToLower() == ".xml")
                    {
                        // Save writes the whole edited workbook, including the added styles and
                        // all sheets, to the output path.
                        LxDoc.Save(LsFilePath);
                        LxDoc = null;
                    }
                    else
                    {
                        //Read the String Builder file and Write to Text file
                        StreamWriter file = File.CreateText(LsFilePath);
                        file.Write(LsbCsvRow.ToString());
                        file.Close();
                        file.Dispose();
                        LsbCsvRow = null;
                    }

                    // The full path goes back through LsFullReportFile, and only the file name is
                    // returned.
                    LsFullReportFile = LsFilePath;
                    LsFilePath = new System.IO.FileInfo(LsFilePath).Name;
                }
            }

            return LsFilePath;
        }
    }
}
