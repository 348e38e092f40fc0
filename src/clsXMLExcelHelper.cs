/*
 * Produces an Excel XML Spreadsheet (SpreadsheetML) workbook as a string and can save it to a
 * file. getWorkbookTemplate emits the XML header and all cell styles around a {0} slot.
 * getWorksheets fills that slot from tables named detail_s1, detail_s2 and so on, and getCell
 * renders each value as a Cell whose style follows its type, its row kind and row banding.
 * Companion tables style_sN and header_1_sN to header_4_sN, matched by the same N, set row limits,
 * banding and heading rows. FiDecml and FiDecml_Qty are read on every template build, so a change
 * affects later exports.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

namespace PelneLin
{
    /// <summary>
    /// Every member except the empty constructor is static, so instances hold no state and all
    /// calls share the two decimal settings.
    /// </summary>
    public class clsXMLExcelHelper
    {
        public clsXMLExcelHelper()
        {
        }

        /// <summary>
        /// Decimal places, 0 to 4, for the number format of styles s90 and s91, which getCell gives
        /// to Decimal-typed cells. The default 2 gives "0.00".
        /// </summary>
        public static int FiDecml = 2;
        /// <summary>
        /// Decimal places, 0 to 4, for styles s92 and s93, which getCell gives to Double-typed
        /// cells. The default 3 gives "0.000", so 2.5 shows as 2.500.
        /// </summary>
        public static int FiDecml_Qty = 3;

        /// <summary>
        /// Builds the workbook text up to and including the Styles block, followed by a literal {0}
        /// and the closing Workbook tag. GetExcelXml passes the result to String.Format, which puts
        /// the worksheet XML into that slot.
        /// </summary>
        private static string getWorkbookTemplate()
        {
            try
            {
                StringBuilder sbWorkBookMaster = new StringBuilder(818);
                // AppendFormat is called here with no arguments, so this text must stay free of
                // braces. Any { or } would be read as a format item and throw FormatException.
                sbWorkBookMaster.AppendFormat(@""
                   + @"<?xml version=""1.0""?>" + Environment.NewLine
                   + @"<?mso-application progid=""Excel.Sheet""?>" + Environment.NewLine
                   + @"<Workbook xmlns=""urn:schemas-microsoft-com:office:spreadsheet""" + Environment.NewLine
                   + @" xmlns:o=""urn:schemas-microsoft-com:office:office""" + Environment.NewLine
                   + @" xmlns:x=""urn:schemas-microsoft-com:office:excel""" + Environment.NewLine
                   + @" xmlns:ss=""urn:schemas-microsoft-com:office:spreadsheet""" + Environment.NewLine
                   + @" xmlns:html=""http://www.w3.org/TR/REC-html40"">" + Environment.NewLine
                   + @" <Styles>" + Environment.NewLine
                   + @"  <Style ss:ID=""Default"" ss:Name=""Normal"">" + Environment.NewLine
                   + @"   <Alignment ss:Vertical=""Bottom""/>" + Environment.NewLine
                   + @"   <Borders/>" + Environment.NewLine
                   + @"   <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""10"" ss:Color=""#000000""/>" + Environment.NewLine
                   + @"   <Interior/>" + Environment.NewLine
                   + @"   <NumberFormat/>" + Environment.NewLine
                   + @"   <Protection/>" + Environment.NewLine
                   + @"  </Style>" + Environment.NewLine

                   + @"  <Style ss:ID=""s62"">" + Environment.NewLine
                   + @"   <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""10"" "
                   + @"    ss:Bold=""1""/>" + Environment.NewLine
                   + @"  </Style>" + Environment.NewLine

                   + @"  <Style ss:ID=""s63"">" + Environment.NewLine
                   + @"   <Font ss:FontName=""Arial"" x:Family=""Swiss"" "
                   + @"    ss:Bold=""1""/>" + Environment.NewLine
                   + @"   <NumberFormat ss:Format=""0.00""/>" + Environment.NewLine
                   + @"  </Style>" + Environment.NewLine

                   + @"  <Style ss:ID=""s64"">" + Environment.NewLine
                   + @"   <Alignment ss:Horizontal=""Right""/>" + Environment.NewLine
                   + @"  <Borders/>" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""9"" ss:Bold=""1""/>"
                   + @"  </Style>" + Environment.NewLine

                   + @"  <Style ss:ID=""s65"">" + Environment.NewLine
                   + @"   <Alignment ss:Horizontal=""Right""/>" + Environment.NewLine
                   + @"  <Borders/>" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""9"" ss:Bold=""1""/>"
                   + @"   <Interior ss:Color=""#D8D8D8""" + Environment.NewLine
                   + @"    ss:Pattern=""Solid""/>" + Environment.NewLine
                   + @"  </Style>" + Environment.NewLine

                   + @"  <Style ss:ID=""s66"">" + Environment.NewLine
                   + @"  <Borders/>" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""9"" ss:Bold=""1""/>"
                   + @"  </Style>" + Environment.NewLine

                   + @"  <Style ss:ID=""s67"">" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss""/>"
                   + @"  </Style>" + Environment.NewLine

                   + @"  <Style ss:ID=""s68"">" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""9"" ss:Bold=""1""/>"
                   + @"   <NumberFormat ss:Format=""0.00""/>" + Environment.NewLine
                   + @"   <Interior ss:Color=""#F2F2F2""" + Environment.NewLine
                   + @"    ss:Pattern=""Solid""/>" + Environment.NewLine
                   + @"  </Style>" + Environment.NewLine

                   + @"  <Style ss:ID=""s70"">" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""9"" ss:Bold=""1""/>"
                   + @"   <NumberFormat ss:Format=""0.00""/>" + Environment.NewLine
                   + @"   <Interior ss:Color=""#D8D8D8""" + Environment.NewLine
                   + @"    ss:Pattern=""Solid""/>" + Environment.NewLine
                   + @"  </Style>" + Environment.NewLine

                   + @"  <Style ss:ID=""s71"">" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""14"" ss:Bold=""1""/>"
                   + @"  </Style>" + Environment.NewLine

                   + @"  <Style ss:ID=""s72"">" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""8"" />"
                   + @"  </Style>" + Environment.NewLine
                   
                   + @"  <Style ss:ID=""s73"">" + Environment.NewLine
                   + @"   <Interior ss:Color=""#DBE5F1""" + Environment.NewLine + @" ss:Pattern=""Solid""/>" + Environment.NewLine
                   + @"   <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""8""/>"
                   + @"  </Style>" + Environment.NewLine

                   + @"  <Style ss:ID=""s81"">" + Environment.NewLine
                   + @"   <NumberFormat ss:Format=""Short Date""/>" + Environment.NewLine
                   + @"   <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""8""/>"
                   + @"  </Style>" + Environment.NewLine

                   + @"  <Style ss:ID=""s82"">" + Environment.NewLine
                   + @"   <Interior ss:Color=""#DBE5F1""" + Environment.NewLine
                   + @"    ss:Pattern=""Solid""/>" + Environment.NewLine
                   + @"   <NumberFormat ss:Format=""Short Date""/>" + Environment.NewLine
                   + @"   <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""8""/>"
                   + @"  </Style>" + Environment.NewLine

                   + @"  <Style ss:ID=""s83"">" + Environment.NewLine
                   + @"  <Borders/>" + Environment.NewLine
                   + @"   <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""9"" ss:Bold=""1""/>"
                   + @"   <Interior ss:Color=""#FEF3EB""" + Environment.NewLine
                   + @"    ss:Pattern=""Solid""/>" + Environment.NewLine
                   + @"  </Style>" + Environment.NewLine

                   + @"  <Style ss:ID=""s90"">" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""8"" />");

                // The NumberFormat of style s90 follows FiDecml: 2 gives "0.00", so a value of
                // 3.14159 shows as 3.14. A value outside 0 to 4 appends nothing, leaving the style
                // with no NumberFormat element.
                if (FiDecml == 0)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0""/>" + Environment.NewLine);
                }
                else if (FiDecml == 1)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.0""/>" + Environment.NewLine);
                }
                else if (FiDecml == 2)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.00""/>" + Environment.NewLine);
                }
                else if (FiDecml == 3)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.000""/>" + Environment.NewLine);
                }
                else if (FiDecml == 4)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.0000""/>" + Environment.NewLine);
                }

                // Closes s90 and opens s91, its twin with the light blue fill used on banded rows.
                sbWorkBookMaster.AppendFormat(@"  </Style>" + Environment.NewLine
                   + @"  <Style ss:ID=""s91"">" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""8"" />"
                   + @"   <Interior ss:Color=""#DBE5F1""" + Environment.NewLine
                   + @"    ss:Pattern=""Solid""/>" + Environment.NewLine);

                // s91 takes the same FiDecml format as s90, so banded and plain Decimal rows show
                // the same number of decimals.
                if (FiDecml == 0)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0""/>" + Environment.NewLine);
                }
                else if (FiDecml == 1)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.0""/>" + Environment.NewLine);
                }
                else if (FiDecml == 2)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.00""/>" + Environment.NewLine);
                }
                else if (FiDecml == 3)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.000""/>" + Environment.NewLine);
                }
                else if (FiDecml == 4)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.0000""/>" + Environment.NewLine);
                }

                sbWorkBookMaster.AppendFormat(@"  </Style>" + Environment.NewLine
                   + @"  <Style ss:ID=""s92"">" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""8"" />");

                // Style s92 follows FiDecml_Qty instead. It uses the same 0 to 4 mapping and gets
                // no NumberFormat outside that range.
                if (FiDecml_Qty == 0)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0""/>" + Environment.NewLine);
                }
                else if (FiDecml_Qty == 1)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.0""/>" + Environment.NewLine);
                }
                else if (FiDecml_Qty == 2)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.00""/>" + Environment.NewLine);
                }
                else if (FiDecml_Qty == 3)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.000""/>" + Environment.NewLine);
                }
                else if (FiDecml_Qty == 4)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.0000""/>" + Environment.NewLine);
                }

                sbWorkBookMaster.AppendFormat(@"  </Style>" + Environment.NewLine
                   + @"  <Style ss:ID=""s93"">" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""8"" />"
                   + @"   <Interior ss:Color=""#DBE5F1""" + Environment.NewLine
                   + @"    ss:Pattern=""Solid""/>" + Environment.NewLine);

                // s93, the banded twin of s92, gets the same FiDecml_Qty format.
                if (FiDecml_Qty == 0)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0""/>" + Environment.NewLine);
                }
                else if (FiDecml_Qty == 1)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.0""/>" + Environment.NewLine);
                }
                else if (FiDecml_Qty == 2)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.00""/>" + Environment.NewLine);
                }
                else if (FiDecml_Qty == 3)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.000""/>" + Environment.NewLine);
                }
                else if (FiDecml_Qty == 4)
                {
                    sbWorkBookMaster.AppendFormat(@"   <NumberFormat ss:Format=""0.0000""/>" + Environment.NewLine);
                }

                // Append is used instead of AppendFormat so the {0} stays literal in the result;
                // AppendFormat with no arguments would throw on it. s94 and s95 fix integer cells
                // at "0", and s96 and s97 are left-aligned bold headings, plain and grey.
                sbWorkBookMaster.Append(@"  </Style>" + Environment.NewLine
                   + @"  <Style ss:ID=""s94"">" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""8"" />"
                   + @"   <NumberFormat ss:Format=""0""/>" + Environment.NewLine
                   + @"  </Style>" + Environment.NewLine
                   + @"  <Style ss:ID=""s95"">" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""8"" />"
                   + @"   <Interior ss:Color=""#DBE5F1""" + Environment.NewLine
                   + @"    ss:Pattern=""Solid""/>" + Environment.NewLine
                   + @"   <NumberFormat ss:Format=""0""/>" + Environment.NewLine
                   + @"  </Style>" + Environment.NewLine
                   + @"  <Style ss:ID=""s96"">" + Environment.NewLine
                   + @"   <Alignment ss:Horizontal=""Left""/>" + Environment.NewLine
                   + @"  <Borders/>" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""9"" ss:Bold=""1""/>"
                   + @"  </Style>" + Environment.NewLine
                   + @"  <Style ss:ID=""s97"">" + Environment.NewLine
                   + @"   <Alignment ss:Horizontal=""Left""/>" + Environment.NewLine
                   + @"  <Borders/>" + Environment.NewLine
                   + @"  <Font ss:FontName=""Arial"" x:Family=""Swiss"" ss:Size=""9"" ss:Bold=""1""/>"
                   + @"   <Interior ss:Color=""#D8D8D8""" + Environment.NewLine
                   + @"    ss:Pattern=""Solid""/>" + Environment.NewLine
                   + @"  </Style>" + Environment.NewLine

                   + @" </Styles>" + Environment.NewLine
                   + "{0}\r\n</Workbook>");
                return sbWorkBookMaster.ToString();

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Escapes the five XML special characters and trims the result. The ampersand must be
        /// replaced first; otherwise the &amp;lt; just added would become &amp;amp;lt;. Surrounding
        /// whitespace is dropped, so "  a&lt;b " becomes "a&amp;lt;b".
        /// </summary>
        private static string replaceXmlChar(string input)
        {
            try
            {
                input = input.Replace("&", "&amp;");
                input = input.Replace("<", "&lt;");
                input = input.Replace(">", "&gt;");
                input = input.Replace("\"", "&quot;");
                input = input.Replace("'", "&apos;");
                return input.Trim();

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the XML of one Cell. A style passed in LsStyleID wins for blank, numeric and
        /// string cells. When it is null, the style comes from the value's type, and
        /// LbRowAlternateColor picks the light blue banded variant.
        /// </summary>
        private static string getCell(Type type, object cellData, string LsStyleID, bool LbRowAlternateColor)
        {
            try
            {
                // DBNull becomes an empty string. Any value that is empty or only whitespace then
                // gives a Cell with a style but no Data element, whatever its column type.
                object objData = cellData is DBNull ? "" : cellData;
                if(objData.ToString().Trim() == "")
                {
                    if (LsStyleID == null)
                    {
                        if (LbRowAlternateColor)
                        {
                            LsStyleID = "s73";
                        }
                        else
                        {
                            LsStyleID = "s72";
                        }
                    }

                    // With no style given, an empty cell still gets s72 or s73, so a banded row
                    // keeps its fill across blank cells.
                    return string.Format(@"<Cell ss:StyleID=""" + LsStyleID + @"""/>");
                }
                else if (type.Name.Contains("Int") || type.Name.Contains("Double")
                || type.Name.Contains("Decimal"))
                {
                    // Types are matched by a substring of their name. "Int" covers Int16, Int32
                    // and Int64 and their unsigned forms, "Double" only Double, and what remains
                    // here is Decimal. Single, Byte and Boolean match none of these and are
                    // written as strings.
                    if (LsStyleID == null)
                    {
                        // Integers get s94 or s95 ("0"), Double gets s92 or s93 (FiDecml_Qty), and
                        // Decimal gets s90 or s91 (FiDecml). For example, a Decimal 3.14159 with
                        // FiDecml 2 is stored in full but displays as 3.14.
                        if (type.Name.Contains("Int"))
                        {
                            if (LbRowAlternateColor)
                            {
                                LsStyleID = "s95";
                            }
                            else
                            {
                                LsStyleID = "s94";
                            }
                        }
                        else if(type.Name.Contains("Double"))
                        {
                            if (LbRowAlternateColor)
                            {
                                LsStyleID = "s93";
                            }
                            else
                            {
                                LsStyleID = "s92";
                            }
                        }
                        else
                        {
                            if (LbRowAlternateColor)
                            {
                                LsStyleID = "s91";
                            }
                            else
                            {
                                LsStyleID = "s90";
                            }
                        }
                    }

                    if (LsStyleID == null)
                    {
                        // The number is written in the invariant culture, with a point as the
                        // decimal separator, whatever culture the export runs under.
                        return string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<Cell><Data ss:Type=""Number"">{0}</Data></Cell>", objData);
                    }
                    else
                    {
                        // Data holds the full value; only the style's NumberFormat limits the
                        // digits shown.
                        return string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<Cell ss:StyleID=""" + LsStyleID + @"""><Data ss:Type=""Number"">{0}</Data></Cell>"
                        , objData);
                    }
                }

                else if (type.Name.Contains("Date") && objData.ToString() != string.Empty)
                {
                    // Date cells ignore LsStyleID and take s81 or s82 by banding alone. GT, ST and
                    // BL rows and header tables therefore get no bold or grey in date columns.
                    if (LbRowAlternateColor)
                    {
                        // The value is written as invariant-culture ISO 8601 text (date, a literal
                        // T, then time with milliseconds), the form the DateTime data type reads.
                        return string.Format(@"<Cell ss:StyleID=""s82""><Data ss:Type=""DateTime"">{0}</Data></Cell>",
                        Convert.ToDateTime(objData).ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        return string.Format(@"<Cell ss:StyleID=""s81""><Data ss:Type=""DateTime"">{0}</Data></Cell>",
                        Convert.ToDateTime(objData).ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                else
                {
                    // Anything neither numeric nor a date is written as an escaped, trimmed
                    // String. s72 is the plain text style and s73 its banded twin.
                    if(LsStyleID == null)
                    {
                        if (LbRowAlternateColor)
                        {
                            return string.Format(@"<Cell ss:StyleID=""s73""><Data ss:Type=""String"">{0}</Data></Cell>",
                            replaceXmlChar(objData.ToString()));
                        }
                        else
                        {
                            return string.Format(@"<Cell ss:StyleID=""s72""><Data ss:Type=""String"">{0}</Data></Cell>",
                            replaceXmlChar(objData.ToString()));
                        }
                    }
                    else
                    {
                        return string.Format(@"<Cell ss:StyleID=""" + LsStyleID + @"""><Data ss:Type=""String"">{0}</Data></Cell>",
                        replaceXmlChar(objData.ToString()));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Renders each detail_sN table, with N counting up from 1, as one or more Worksheet
        /// elements. It returns them joined, ready for the template's {0} slot.
        /// </summary>
        private static string getWorksheets(DataSet source)
        {
            try
            {
                StringWriter sw = new StringWriter();

                // With nothing to render, it still returns one sheet named Sheet1 that holds a
                // single empty string cell.
                if (source == null || source.Tables.Count == 0)
                {
                    sw.Write("<Worksheet ss:Name=\"Sheet1\">\r\n<Table>\r\n<Row><Cell><Data ss:Type=\"String\"></Data></Cell></Row>\r\n</Table>\r\n</Worksheet>");
                    return sw.ToString();
                }

                int iSheetCount = 1;
                string LsTableName = "";
                // Style forced on a whole row by its line type, or null to let getCell choose a
                // style per cell.
                string lsXLS_InLine_Color = null;
                DataTable LdtTemp, LdtTempStyle;
                bool LbRowAlternateColor = false;

                while (true)
                {
                    // Tables are read in the order detail_s1, detail_s2 and so on. The first
                    // missing number ends the loop, so a gap hides every later table.
                    LsTableName = "detail_s" + iSheetCount;

                    if (source.Tables.Contains(LsTableName) == false)
                    {
                        break;
                    }

                    LdtTemp = source.Tables[LsTableName];

                    // From the second table on, a first row whose first cell is blank ends the
                    // loop, skipping that table and all after it. The first table is not subject
                    // to this check.
                    if ((LdtTemp.Rows.Count > 0) && (iSheetCount > 1) && (LdtTemp.Rows[0][0].ToString().Trim() == ""))
                    {
                        break;
                    }  //CHECK IF SHEET IS BLANK

                    // Number of rows per worksheet before the table spills into another one.
                    // style_sN can override it with row_limit, which must be positive because it
                    // is used as a divisor.
                    int LiRowLimit = 1045000;

                    if (source.Tables.Contains("style_s" + iSheetCount))    //ROW LIMIT PER SHEET
                    {
                        LdtTempStyle = source.Tables["style_s" + iSheetCount];
                        if ((LdtTempStyle.Rows.Count > 0) && (LdtTempStyle.Columns.Contains("row_limit")))
                        {
                            LiRowLimit = Convert.ToInt32(LdtTempStyle.Rows[0]["row_limit"]);
                        }
                    }

                    // Index of the last part opened for this table; it tells the loop whether a
                    // part must be closed before the next one opens.
                    int SheetsPerTable = 0;
                    for (int iRow = 0; iRow < LdtTemp.Rows.Count; iRow++) //SHEET NAMING BEGIN
                    {
                        // Each multiple of LiRowLimit starts a new part. With a limit of 1000 and
                        // 2500 rows, iRow 0 opens part 0, iRow 1000 closes it and opens part 1,
                        // and iRow 2000 closes part 1 and opens part 2.
                        if ((iRow % LiRowLimit) == 0) //CELL LIMIT PER SHEET
                        {
                            if (iRow / LiRowLimit > SheetsPerTable)
                            {
                                // At iRow 0 the quotient 0 is not greater than SheetsPerTable, so
                                // nothing is closed before the first part.
                                sw.Write("\r\n</Table>\r\n</Worksheet>");
                                SheetsPerTable = iRow / LiRowLimit;
                            }

                            // Part 0 takes the table name and later parts append their number, so
                            // detail_s1 split three ways gives sheets detail_s1, detail_s11 and
                            // detail_s12.
                            sw.Write("\r\n<Worksheet ss:Name=\"" +   //SHEET NAMING RULES - UNIQUE XML SHEET NAME
                     replaceXmlChar(LdtTemp.TableName)
                     + (iRow / LiRowLimit == 0 ? "" : Convert.ToString(iRow / LiRowLimit))
                     + "\">\r\n<Table>"); //SHEET NAMING END

                            //REPORT HEADER 1
                            if (source.Tables.Contains("header_1_s" + iSheetCount)) //FIRST ROW BEING REPORT TITLE, BOLDED, SIZE=14
                            {
                                // Header tables are written again at the top of every part, not
                                // only the first. Title cells all use s71, numbers included.
                                LdtTempStyle = source.Tables["header_1_s" + iSheetCount];

                                foreach (DataRow LrowDT in LdtTempStyle.Rows)
                                {
                                    sw.Write("\r\n<Row>");
                                    foreach (DataColumn LcolDT in LdtTempStyle.Columns)
                                    {
                                        sw.Write(getCell(LcolDT.DataType,
                                         LrowDT[LcolDT.ColumnName], "s71", false));
                                    }
                                    sw.Write("</Row>");
                                }
                            }

                            //REPORT HEADER 2
                            if (source.Tables.Contains("header_2_s" + iSheetCount))
                            {
                                // The second header table is rendered like the first, also in s71.
                                LdtTempStyle = source.Tables["header_2_s" + iSheetCount];

                                foreach (DataRow LrowDT in LdtTempStyle.Rows)
                                {
                                    sw.Write("\r\n<Row>");
                                    foreach (DataColumn LcolDT in LdtTempStyle.Columns)
                                    {
                                        sw.Write(getCell(LcolDT.DataType,
                                         LrowDT[LcolDT.ColumnName], "s71", false));
                                    }
                                    sw.Write("</Row>");
                                }
                            }

                            //REPORT HEADER 3
                            if (source.Tables.Contains("header_3_s" + iSheetCount)) //REPORT EXTRA FIELDS BEFORE XLS COLUMN HEADERS
                            {
                                LdtTempStyle = source.Tables["header_3_s" + iSheetCount];
                                // An empty row before and after the header_3 rows separates them
                                // from the titles and the column headings.
                                sw.Write("\r\n<Row></Row>");

                                foreach (DataRow LrowDT in LdtTempStyle.Rows)
                                {
                                    sw.Write("\r\n<Row>");
                                    foreach (DataColumn LcolDT in LdtTempStyle.Columns)
                                    {
                                        sw.Write(getCell(LcolDT.DataType,
                                         LrowDT[LcolDT.ColumnName], "s63", false));
                                    }
                                    sw.Write("</Row>");
                                }
                                sw.Write("\r\n<Row></Row>");
                            }

                            //REPORT HEADER 4
                            if (source.Tables.Contains("header_4_s" + iSheetCount))  //REPORT COLUMN HEADERS
                            {
                                // header_4 replaces the default column headings. Each of its rows
                                // is styled s64 and its cells s65: right-aligned, bold, on grey.
                                LdtTempStyle = source.Tables["header_4_s" + iSheetCount];

                                foreach (DataRow LrowDT in LdtTempStyle.Rows)
                                {
                                    sw.Write("\r\n<Row ss:AutoFitHeight=\"0\" ss:Height=\"15.75\" ss:StyleID=\"s64\">");
                                    foreach (DataColumn LcolDT in LdtTempStyle.Columns)
                                    {
                                        sw.Write(getCell(LcolDT.DataType,
                                         LrowDT[LcolDT.ColumnName], "s65", false));
                                    }
                                    sw.Write("</Row>");
                                }
                            }
                            else
                            {
                                // Without header_4, the detail table's own column names form the
                                // heading row, written as strings in s62.
                                sw.Write("\r\n<Row>");
                                foreach (DataColumn LcolDT in LdtTemp.Columns)
                                {
                                    // The row type column is left out, as in the data rows.
                                    if (LcolDT.ColumnName != "xls_line_type")
                                        sw.Write(getCell(Type.GetType("System.String"),
                                        LcolDT.ColumnName, "s62", false));
                                }
                                sw.Write("</Row>");
                            }

                            // On the first detail table's sheets only, the rows of header_1_s2 and
                            // header_2_s2 follow the column headings: header_1_s2 left-aligned
                            // (s96/s97), header_2_s2 right-aligned (s64/s65). The same tables also
                            // serve as the title rows of detail_s2.
                            if (source.Tables.Contains("header_1_s2")
                            && iSheetCount == 1)
                            {
                                LdtTempStyle = source.Tables["header_1_s2"];

                                foreach (DataRow LrowDT in LdtTempStyle.Rows)
                                {
                                    sw.Write("\r\n<Row ss:AutoFitHeight=\"0\" ss:Height=\"15.75\" ss:StyleID=\"s96\">");
                                    foreach (DataColumn LcolDT in LdtTempStyle.Columns)
                                    {
                                        sw.Write(getCell(LcolDT.DataType,
                                         LrowDT[LcolDT.ColumnName], "s97", false));
                                    }
                                    sw.Write("</Row>");
                                }
                            }

                            if (source.Tables.Contains("header_2_s2")
                            && iSheetCount == 1)
                            {
                                LdtTempStyle = source.Tables["header_2_s2"];

                                foreach (DataRow LrowDT in LdtTempStyle.Rows)
                                {
                                    sw.Write("\r\n<Row ss:AutoFitHeight=\"0\" ss:Height=\"15.75\" ss:StyleID=\"s64\">");
                                    foreach (DataColumn LcolDT in LdtTempStyle.Columns)
                                    {
                                        sw.Write(getCell(LcolDT.DataType,
                                         LrowDT[LcolDT.ColumnName], "s65", false));
                                    }
                                    sw.Write("</Row>");
                                }
                            }
                        } // CELL LIMIT PER SHEET END

                        // The row flags are reset for each row, so a GT, ST or BL row never
                        // carries banding and a normal row never inherits the previous row's
                        // style.
                        LbRowAlternateColor = false;
                        lsXLS_InLine_Color = null;
                        // Each detail table must have an xls_line_type column, because the DataRow
                        // indexer throws ArgumentException for a missing name. GT, ST and BL rows
                        // force one bold style on all cells: s70 (dark grey), s68 (light grey) or
                        // s63 (no fill), each with a fixed "0.00" format that ignores FiDecml.
                        if (LdtTemp.Rows[iRow]["xls_line_type"].ToString() == "GT")   // GT COLOR NAMING
                        {
                            sw.Write("\r\n<Row ss:AutoFitHeight=\"0\" ss:Height=\"15.75\" >");
                            lsXLS_InLine_Color = "s70";
                        }
                        else if (LdtTemp.Rows[iRow]["xls_line_type"].ToString() == "ST") // ST COLOR NAMING
                        {
                            sw.Write("\r\n<Row ss:AutoFitHeight=\"0\" ss:Height=\"15.75\" >");
                            lsXLS_InLine_Color = "s68";
                        }
                        else if (LdtTemp.Rows[iRow]["xls_line_type"].ToString() == "BL") // BL COLOR NAMING
                        {
                            sw.Write("\r\n<Row ss:AutoFitHeight=\"0\" ss:Height=\"15.75\" >");
                            lsXLS_InLine_Color = "s63";
                        }
                        else // NORMAL COLOR NAMING
                        {
                            // Banding needs style_sN with alternate_color equal to "1", and it
                            // marks rows with an even index, so the first data row is banded. iRow
                            // counts across the whole table, so with an odd row limit the pattern
                            // flips from one part to the next.
                            if (source.Tables.Contains("style_s" + iSheetCount))    //ALTERNATE COLORS
                            {
                                LdtTempStyle = source.Tables["style_s" + iSheetCount];

                                if ((LdtTempStyle.Rows.Count > 0)
                                && (LdtTempStyle.Columns.Contains("alternate_color")))
                                {
                                    if (LdtTempStyle.Rows[0]["alternate_color"].ToString() == "1"
                                    && (iRow % 2) == 0)
                                    {
                                        LbRowAlternateColor = true;
                                    }
                                }
                            }

                            sw.Write("\r\n<Row>");
                        }
                        
                        // xls_line_type only steers styling and is never written as a cell.
                        foreach (DataColumn LdcTemp in LdtTemp.Columns)
                        {
                            if (LdcTemp.ColumnName != "xls_line_type")
                            {
                                sw.Write(getCell(LdcTemp.DataType,
                                 LdtTemp.Rows[iRow][LdcTemp.ColumnName], lsXLS_InLine_Color, LbRowAlternateColor));
                            }
                        }

                        sw.Write("</Row>");
                    }
                    // This closes the last part. A table with no rows opened none, so it
                    // writes no Worksheet.
                    if (LdtTemp.Rows.Count > 0)
                        sw.Write("\r\n</Table>\r\n</Worksheet>");
                    iSheetCount = iSheetCount + 1;
                }
                LsTableName = null; LdtTemp = null; LdtTempStyle = null; lsXLS_InLine_Color = null;
                return sw.ToString();
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        /// Copies the table into a new DataSet, because a DataTable can belong to only one DataSet
        /// and Add throws for one that already does. The copy keeps its TableName, so the data
        /// appears only when that name is detail_s1; otherwise the workbook contains no Worksheet.
        /// </summary>
        public static string GetExcelXml(DataTable dtInput, String filename)
        {
            try
            {
                // The template is rebuilt on each call, so it picks up the current FiDecml and
                // FiDecml_Qty.
                string excelTemplate = getWorkbookTemplate();
                DataSet WorkDS = new DataSet();
                WorkDS.Tables.Add(dtInput.Copy());
                String worksheets = getWorksheets(WorkDS);
                // The worksheets are passed as a format argument, so braces in cell data are
                // copied as they are and do not break String.Format.
                String ExcelXml = String.Format(excelTemplate, worksheets);
                worksheets = null;
                return ExcelXml;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Works like the DataTable overload but renders the caller's DataSet directly, including
        /// its detail_sN, style_sN and header tables.
        /// </summary>
        public static string GetExcelXml(DataSet dsInput, String filename)
        {
            try
            {
                string excelTemplate = getWorkbookTemplate();
                String worksheets = getWorksheets(dsInput);
                String ExcelXml = String.Format(excelTemplate, worksheets);
                worksheets = null;
                return ExcelXml;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds the full XML in memory and then writes it to filename in one go.
        /// </summary>
        public static void ToExcel(DataSet dsInput, String filename)
        {
            try
            {
                string xml = GetExcelXml(dsInput, filename);
                // File.CreateText creates or overwrites the file and writes UTF-8. This suits the
                // XML declaration, which has no encoding attribute, since XML defaults to UTF-8.
                StreamWriter sw = File.CreateText(filename);
                sw.Write(xml);
                sw.Close();
                xml = null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Wraps a copy of the table in a DataSet. The same detail_s1 naming rule as in
        /// GetExcelXml(DataTable) applies.
        /// </summary>
        public static void ToExcel(DataTable dtInput, String filename)
        {
            try
            {
                DataSet dsInput = new DataSet();
                dsInput.Tables.Add(dtInput.Copy());
                ToExcel(dsInput, filename);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
