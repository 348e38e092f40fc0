/*
 * Provides helper methods for the service. They build a SQL Server connection from a deployment
 * XML file. They turn loosely typed database values (null, DBNull, empty text) into strings,
 * numbers and dates with fixed defaults, and format dates from a lower-cased token pattern. They
 * find report and dropdown files by testing candidate paths in a set order of precedence, build
 * module report folder paths, rename the tables of an Excel dataset, and fill a log parameter
 * array. The class keeps no state between calls, so the methods can be called in any order; their
 * results depend on the arguments, the appSettings entries read and which files exist on disk.
 */
using System;
using System.Data.SqlClient;
using System.Configuration;
using System.IO;
using System.Data;
using System.Globalization;
using System.Resources;

namespace PelneLin
{
	/// <summary>
	/// Has no fields, so one instance can serve any number of calls.
	/// </summary>
	internal class Common
	{
		// Function To initiate the connection
		public SqlConnection GetConnection(string LsUserId, string LsPwd)
		{
			string LsConnString = "";
			if (LsConnString == "")
			{
				string LsXmlPath = Convert.ToString(ConfigurationManager.AppSettings["DeploymentXMLPath"]);
				if (!File.Exists(LsXmlPath + "/WISHDeployment.xml"))
				{
				}
				else
				{
					DataSet DSSource = new DataSet();
					DSSource.ReadXml(LsXmlPath + "/WISHDeployment.xml");
					if (DSSource.Tables.Contains("Chain"))
					{
						// An empty user id takes both user id and password from the first Chain
						// row. User SA with an empty password takes SAPassword only if that column
						// exists; otherwise the password stays empty.
						if (LsUserId == "")
						{
							LsUserId = DSSource.Tables["Chain"].Rows[0]["UserId"].ToString();
							LsPwd = DSSource.Tables["Chain"].Rows[0]["Password"].ToString();
						}
						else if (LsUserId.ToUpper() == "SA" && LsPwd == "")
						{
							if (DSSource.Tables["Chain"].Columns.Contains("SAPassword") == true)
								LsPwd = DSSource.Tables["Chain"].Rows[0]["SAPassword"].ToString();
						}
						// Server and database always come from the first row of the Chain table,
						// whatever other rows it holds.
						LsConnString = "Data Source=" + DSSource.Tables["Chain"].Rows[0]["DBServerIP"].ToString() + ";Initial Catalog=" + DSSource.Tables["Chain"].Rows[0]["DBName"].ToString() + ";Persist Security Info=True;User ID=" + LsUserId + ";PASSWORD=" + LsPwd + ";";
					}
					// The returned connection is not opened here; the caller must open and dispose
					// it.
					DSSource = null;
				}
			}
			
			return new SqlConnection(LsConnString);
		}		

		// Function For preventing and trim the null value
		public string PFString(object LobjValue)
		{
			// Trims by default, so "  abc " becomes "abc".
			return PFString(LobjValue, true);
		}
		public string PFString(object LobjValue, bool LbTrim)
		{
			string LsValue = null;
			
			try
			{
				if (LobjValue != System.DBNull.Value || LobjValue != null)
				{
					LsValue = Convert.ToString(LobjValue);
					// Trimming is the only difference between the two overloads.
					if (LbTrim)
					{
						LsValue = LsValue.Trim();
					}
				}
				else
				{
					LsValue = "";
				}
			}
			catch (Exception LobjException)
			{
				throw LobjException;
			}
			return LsValue;
		}
		
		public int PFInteger(object LobjValue)
		{
			return PFInteger(LobjValue, false);
		}
		/// <summary>
		/// Null, DBNull and empty text all become "0", so they yield 0. With LbIgnoreError set, a
		/// value Convert.ToInt32 rejects, such as "12a", also returns 0; without it the exception
		/// reaches the caller.
		/// </summary>
		public int PFInteger(object LobjValue, bool LbIgnoreError)
		{
			int LiValue = 0;
			if (LobjValue == System.DBNull.Value || LobjValue == null)
			{
				LobjValue = "0";
			}
			if (LobjValue.ToString().Length == 0)
			{
				LobjValue = "0";
			}
			
			if (LbIgnoreError)
			{
				try
				{
					LiValue = Convert.ToInt32(LobjValue);
				}
				catch
				{
				}
			}
			else
			{
				LiValue = Convert.ToInt32(LobjValue);
			}
			return LiValue;
		}
		
		/// <summary>
		/// Same defaults as PFInteger, but it has no option to ignore errors: text that is not an
		/// integer always throws.
		/// </summary>
		public int PFNumericValue(object LobjValue)
		{
			if (LobjValue == System.DBNull.Value || LobjValue == null)
			{
				LobjValue = "0";
			}
			if (LobjValue.ToString().Length == 0)
			{
				LobjValue = "0";
			}
			
			return Convert.ToInt32(LobjValue); 
		}
		
		public DateTime PFDatetime(object LobjValue)
		{
			return PFDatetime(LobjValue, false);
		}
		/// <summary>
		/// Null, DBNull and empty text are replaced by the text "1jan1900" before conversion. With
		/// LbIgnoreError set, any failed conversion leaves the 1 January 1900 value set just below.
		/// </summary>
		public DateTime PFDatetime(object LobjValue, bool LbIgnoreError)
		{
			if (LobjValue == System.DBNull.Value || LobjValue == null)
			{
				LobjValue = "1jan1900";
            }
			else if (LobjValue.ToString().Length == 0)
			{
				LobjValue = "1jan1900";
            }
			DateTime LdtValue = new DateTime(1900, 1, 1);
			if (LbIgnoreError)
			{
				try
				{
					LdtValue = Convert.ToDateTime(LobjValue);
				}
				catch
				{
                }
			}
			else
			{
				LdtValue = Convert.ToDateTime(LobjValue);
			}
			return LdtValue;
		}
		
		/// <summary>
		/// Uses full month names and adds no time.
		/// </summary>
		public string PFDateFormat(object LobjValue, string FsDateFormat)
		{
			return PFDateFormat(LobjValue, FsDateFormat, null,true);
		}
		public string PFDateFormat(object LobjValue, string FsDateFormat, string LsTimeFormat, bool LbFullMonthName)
		{
			try
			{
				string LsDate = "";
				// The pattern is lower-cased first, so "DD-MMM-YYYY" and "dd-mmm-yyyy" give the
				// same result.
				FsDateFormat = FsDateFormat.ToLower().ToString();
				if (LobjValue != System.DBNull.Value || LobjValue != null)
				{
					if (Convert.ToString(LobjValue).Trim() != "")
					{
						int LiDD;
						int LiMM;
						int LiYY;
						DateTime LobjDateValue;
						string[] LsMonthsArr = null;
						// LbFullMonthName picks the text that the "mmm" token becomes.
						if (LbFullMonthName)
						{	
							LsMonthsArr = ("January,February,March,April,May,June,July,August,September,October,November,December").Split(',');
						}
						else
						{
							LsMonthsArr = ("Jan,Feb,Mar,Apr,May,Jun,Jul,Aug,Sep,Oct,Nov,Dec").Split(',');
						}
						
						LobjDateValue = Convert.ToDateTime(LobjValue);
						LiDD = LobjDateValue.Day;
						LiMM = LobjDateValue.Month;
						LiYY = LobjDateValue.Year;
						// Tokens are first swapped for angle-bracket markers holding no token
						// letters, longest token first. This stops "d" from matching inside an
						// already replaced "dd", and "m" inside "mm" or "mmm".
						LsDate = FsDateFormat;                        
                        LsDate = LsDate.Replace("dd", "<e>");
                        LsDate = LsDate.Replace("d", "<d>");
                        LsDate = LsDate.Replace("<e>", padZero(LiDD));
                        LsDate = LsDate.Replace("<d>", Convert.ToString(LiDD));

						// Month tokens are replaced after the day tokens, so the 'd' inside an
						// inserted name cannot be taken for a day token.
						LsDate = LsDate.Replace("mmm", "<o>");
						LsDate = LsDate.Replace("mm", "<n>");
						LsDate = LsDate.Replace("m", "<m>");
                        LsDate = LsDate.Replace("<m>", Convert.ToString(LiMM));
						LsDate = LsDate.Replace("<n>", padZero(LiMM));
						LsDate = LsDate.Replace("<o>", LsMonthsArr[LiMM - 1]);

                        // "yyyy" goes before "yy", and no month name holds "yy". For example,
                        // "dd-mmm-yy" on 1 January 1900 with short names gives "01-Jan-00".
                        LsDate = LsDate.Replace("yyyy", Convert.ToString(LiYY));

                        // The two-digit year is taken as characters 2–3 of the year text; a year
                        // under 1000 makes Substring throw, and the catch returns "".
                        LsDate = LsDate.Replace("yy", Convert.ToString(LiYY).Substring(2, 2));
                        LsMonthsArr = null;
						// Only the exact, case-sensitive text "HH:MM" adds a time; any other
						// value, null included, leaves the date alone.
						if ((LsTimeFormat != null) && (LsTimeFormat == "HH:MM"))
						{
							string[] lsHrMnArr = null;
							// Time is taken from the invariant culture's 24-hour DateTime text, split
							// on the first space and then on ':'; e.g. "14:05:00" adds " 14:05".
							lsHrMnArr = Convert.ToString(LobjDateValue, CultureInfo.InvariantCulture).Trim().Split(' ');
							if (lsHrMnArr.Length > 1)
							{
								lsHrMnArr = lsHrMnArr[1].Split(':');
								if (lsHrMnArr.Length > 1)
								{
    			                    LsDate = LsDate + " " + lsHrMnArr[0] + ":" + lsHrMnArr[1];
								}
							}
																	
						}
					}
				}
				return LsDate;
			}
			catch
			{
                // Any failure, including text that is not a date, gives an empty string rather
                // than an exception.
                return "";
			}
		}
		
		/// <summary>
		/// Pads one-digit values to two characters: 7 becomes "07", while 12 stays "12". Days and
		/// months are never above 31, so the result is always two digits.
		/// </summary>
		private string padZero(int LiNum)
		{
			
			if (LiNum >= 10)
			{
				
				return Convert.ToString(LiNum);
			}
			else
			{
				
				return "0" + Convert.ToString(LiNum);
			}	
		}
		
		/// <summary>
		/// Writes day, short month name and year with no padding or separators; for example 1
		/// January 1900 becomes "1Jan1900". Conversion failures are rethrown.
		/// </summary>
		public string PFDBDateFormat(object LobjDateTimeValue)
		{
			string LsDate = "";
			try
			{
				DateTime LdtDate = Convert.ToDateTime(LobjDateTimeValue);
				string[] LsMonthsArr = ("Jan,Feb,Mar,Apr,May,Jun,Jul,Aug,Sep,Oct,Nov,Dec").Split(',');
				LsDate = LdtDate.Day.ToString() + LsMonthsArr[LdtDate.Month - 1] + LdtDate.Year.ToString();
				LsMonthsArr = null;
			}
			catch (Exception LeException)
			{
				throw LeException;
			}
			return LsDate;
		}
		
		/// <summary>
		/// Doubles each single quote after trimming, so "it's" becomes "it''s" for use inside a
		/// quoted SQL literal.
		/// </summary>
		public string PFDBString(object LobjValue)
		{
			return PFString(LobjValue).Replace("'", "''");
		}
		public double LongValue(object LobjValue)
		{
			return LongValue(LobjValue, false);
		}
		/// <summary>
		/// Returns a double despite its name. It uses the same null, DBNull and empty defaults as
		/// PFInteger, and with LbIgnoreError set a failed parse gives 0.
		/// </summary>
		public double LongValue(object LobjValue, bool LbIgnoreError)
		{
			if (LobjValue == System.DBNull.Value || LobjValue == null)
			{
				LobjValue = "0";
			}
			if (LobjValue.ToString().Length == 0)
			{
				LobjValue = "0";
			}
			double LiValue = 0;
			if (LbIgnoreError)
			{
				try
				{
					LiValue = Convert.ToDouble(LobjValue);
				}
				catch
				{
				}
			}
			else
			{
				LiValue = Convert.ToDouble(LobjValue);
			}
			return LiValue;
		}

		/// <summary>
		/// Formats with the "N" specifier, which adds digit grouping and rounds to LiDecimalDigit
		/// places; empty text is formatted as 0. Any exception, such as non-numeric text or a
		/// negative digit count, gives "".
		/// </summary>
		public string PFNumeric(object LobjValue, int LiDecimalDigit)
		{
			string LsValue = "";
			try
			{
				if (LobjValue != System.DBNull.Value || LobjValue != null)
				{
					if (LobjValue.ToString().Length == 0)
					{
						LobjValue = "0";

					}
					LsValue = Convert.ToDecimal(LobjValue).ToString("N" + LiDecimalDigit);

					// When the Lang setting is not "fr-FR" and more than two decimals are asked
					// for, commas are stripped. For example, 12345.678 with 3 digits goes from
					// "12,345.678" to "12345.678"; with 2 digits the grouping comma stays.
					if ((ConfigurationManager.AppSettings["Lang"] != "fr-FR"))
					{
						if (LiDecimalDigit > 2)
							LsValue = LsValue.Replace(",", "");
					}
				}
				else
				{
					LsValue = "";
				}
			}
			catch
			{
				LsValue = "";
			}
			return LsValue;
		}

        /// <summary>
        /// strReportPath is joined directly, so it must end with a path separator. On success
        /// LsErrorCode is left unchanged; it is set only when nothing is found.
        /// </summary>
        public string GetReportFile(string strReportPath, string LsChainID, string LsPropertyID, string LsReportID, string LsReportLang, string LsLang, ref string LsErrorCode)
        {
            String LsLangFolder = null;
            String LsFileName = null;

            // A null LsReportLang falls back to the ReportLang setting. If the result is empty,
            // LsLang is tried and then the Lang setting. An empty LsReportLang goes straight to
            // that second step.
            if (LsReportLang != null)
            {
                LsLangFolder = LsReportLang;
            }
            else
            {
                LsLangFolder = PFString(ConfigurationManager.AppSettings["ReportLang"]);
            }
            if (LsLangFolder == "")
            {
                if (LsLang != null)
                {
                    LsLangFolder = LsLang;
                }
                else
                {
                    LsLangFolder = ConfigurationManager.AppSettings["Lang"];
                }
            }

            // Once a candidate exists, LbFlag skips every later block, so the first match wins.
            // Each scope (property, then chain, then common) tries the language folder .lpt, the
            // language folder .rpt, the root .lpt and the root .rpt, in that order.
            bool LbFlag = false;

            // 1st condition : Property + Language
            if (LbFlag == false)
            {
                // For example, path "R\", language "fr-FR", property "P1" and report "X" first
                // test "R\fr-FR\P1_X.lpt".
                LsFileName = strReportPath + LsLangFolder + "\\" + LsPropertyID + "_" + LsReportID + ".lpt";

                if (File.Exists(LsFileName))
                {
                    LbFlag = true;
                }
            }

            // 2nd condition : Property
            if (LbFlag == false)
            {
                LsFileName = strReportPath + LsLangFolder + "\\" + LsPropertyID + "_" + LsReportID + ".rpt";

                if (File.Exists(LsFileName))
                {
                    LbFlag = true;
                }
            }

            // 3rd condition : Property
            if (LbFlag == false)
            {
                LsFileName = strReportPath + LsPropertyID + "_" + LsReportID + ".lpt";

                if (File.Exists(LsFileName))
                {
                    LbFlag = true;
                }
            }

            // 4th condition : Property
            if (LbFlag == false)
            {
                LsFileName = strReportPath + LsPropertyID + "_" + LsReportID + ".rpt";
                

                if (File.Exists(LsFileName))
                {
                    LbFlag = true;
                }
            }

            // 5th condition : Chain + Language
            if (LbFlag == false)
            {
                LsFileName = strReportPath + LsLangFolder + "\\" + LsChainID + "_" + LsReportID + ".lpt";
                if (File.Exists(LsFileName))
                {
                    LbFlag = true;
                }
            }
            // 6th condition : Chain
            if (LbFlag == false)
            {
                LsFileName = strReportPath + LsLangFolder + "\\" + LsChainID + "_" + LsReportID + ".rpt";
                

                if (File.Exists(LsFileName))
                {
                    LbFlag = true;
                }
            }

            // 7th condition : Chain
            if (LbFlag == false)
            {
                LsFileName = strReportPath + LsChainID + "_" + LsReportID + ".lpt";

                if (File.Exists(LsFileName))
                {
                    LbFlag = true;
                }
            }

            // 8th condition : Chain
            if (LbFlag == false)
            {
                LsFileName = strReportPath + LsChainID + "_" + LsReportID + ".rpt";
                if (File.Exists(LsFileName))
                {
                    LbFlag = true;
                }
            }

            // 9th condition : Common + Language
            if (LbFlag == false)
            {
                LsFileName = strReportPath +  LsLangFolder + "\\" + LsReportID + ".lpt";
                if (File.Exists(LsFileName))
                {
                    LbFlag = true;
                }
            }

            // 10th condition : Common
            if (LbFlag == false)
            {
                LsFileName = strReportPath + LsLangFolder + "\\" + LsReportID + ".rpt";
                

                if (File.Exists(LsFileName))
                {
                    LbFlag = true;
                }
            }

            // 11th condition : Common
            if (LbFlag == false)
            {
                LsFileName = strReportPath + LsReportID + ".lpt";

                if (File.Exists(LsFileName))
                {
                    LbFlag = true;
                }
            }

            // 12th condition : Common
            if (LbFlag == false)
            {
                LsFileName = strReportPath + LsReportID + ".rpt";
                if (File.Exists(LsFileName))
                {
                    LbFlag = true;
                }

                // These two report ids count as found without any file, and return the root .rpt
                // path built just above.
                if (LsReportID == "PR_LP01R")
                {
                    LbFlag = true;
                }

                if (LsReportID == "PR_TL01R_00")
                {
                    LbFlag = true;
                }
            }

            // When nothing is found, the method still returns the last path tried (the common root
            // .rpt) along with the error code, so callers must check LsErrorCode.
            if (LbFlag == false)
            {
                LsErrorCode = "error306";
            }

            LsLangFolder = null;

            return LsFileName;
        }
        /// <summary>
        /// LsApplicationPath must end with a separator. A blank LsEnumCode_FileName returns an
        /// empty DataTable without touching the disk. Otherwise LsLang must be a culture name
        /// CultureInfo accepts, or its exception is rethrown.
        /// </summary>
        public DataTable GetGridDropdownData(string LsEnumCode_FileName, string LsPropertyID, string LsChainID, string LsApplicationPath, string LsLang)
        {
            DataTable LdtDropDown = new DataTable();
            DataSet LdsDropDown = null;
            string LsFile = null;
            string LsFilePath = null;
            CultureInfo objCultureInfo = null;

            try
            {
                LdsDropDown = new DataSet();

                if (LsEnumCode_FileName.Trim() != "")
                {
                    objCultureInfo = new CultureInfo(LsLang);
                    LsFilePath = LsApplicationPath + @"Common\Resources\XMLResources";

                    bool LbFlag = false;

                    // The culture subfolder is searched only if it exists, trying property, then
                    // chain, then plain file name. After that the flat folder is tried, from most
                    // to least specific.
                    if (Directory.Exists((LsFilePath + @"\" + objCultureInfo.Name)))
                    {
                        if (LbFlag == false)
                        {
                            LsFile = LsFilePath + @"\" + objCultureInfo.Name + @"\" + LsEnumCode_FileName + "_" + LsPropertyID + ".xml";
                            if (File.Exists(LsFile))
                            {
                                LbFlag = true;
                            }

                        }
                        if (LbFlag == false)
                        {
                            LsFile = LsFilePath + @"\" + objCultureInfo.Name + @"\" + LsEnumCode_FileName + "_" + LsChainID + ".xml";

                            if (File.Exists(LsFile))
                            {
                                LbFlag = true;
                            }

                        }
                        if (LbFlag == false)
                        {
                            LsFile = LsFilePath + @"\" + objCultureInfo.Name + @"\" + LsEnumCode_FileName + ".xml";

                            if (File.Exists(LsFile))
                            {
                                LbFlag = true;
                            }
                        }
                    }
                    if (LbFlag == false)
                    {
                         LsFile = LsFilePath + @"\" + LsEnumCode_FileName + "_" + objCultureInfo.Name + "_" + LsPropertyID + ".xml";
                         if (File.Exists(LsFile))
                         {
                             LbFlag = true;
                         }
                    }
                    if (LbFlag == false)
                    {
                        LsFile = LsFilePath + @"\" + LsEnumCode_FileName + "_" + LsPropertyID + ".xml";
                        if (File.Exists(LsFile))
                        {
                            LbFlag = true;
                        }
                    }
                    if (LbFlag == false)
                    {
                        LsFile = LsFilePath + @"\" + LsEnumCode_FileName + "_" + objCultureInfo.Name + "_" + LsChainID + ".xml";
                        if (File.Exists(LsFile))
                        {
                            LbFlag = true;
                        }
                    }
                    if (LbFlag == false)
                    {
                        LsFile = LsFilePath + @"\" + LsEnumCode_FileName + "_" + LsChainID + ".xml";

                        if (File.Exists(LsFile))
                        {
                            LbFlag = true;
                        }
                    }
                    if (LbFlag == false)
                    {
                        LsFile = LsFilePath + @"\" + LsEnumCode_FileName + "_" + objCultureInfo.Name + ".xml";
                        if (File.Exists(LsFile))
                        {
                            LbFlag = true;
                        }
                    }
                    // If no candidate exists, LsFile keeps the plain name path, and ReadXml fails
                    // on it; that exception is rethrown to the caller.
                    if (LbFlag == false)
                    {
                        LsFile = LsFilePath + @"\" + LsEnumCode_FileName + ".xml";
                        if (File.Exists(LsFile))
                        {
                            LbFlag = true;
                        }

                    }
                    LdsDropDown.ReadXml(LsFile);

                }

                // Only the first table read is returned; any other tables in the XML are dropped.
                if (LdsDropDown != null && LdsDropDown.Tables.Count > 0)
                {
                    LdtDropDown = LdsDropDown.Tables[0];
                }
            }
            catch (Exception LeException)
            {
                throw LeException;
            }
            finally
            {
                // Clearing these locals does not affect the returned table, which was already
                // taken from the dataset.
                LsFile = null;
                LsFilePath = null;
                LsPropertyID = null;
                LsChainID = null;
                LdsDropDown = null;
                objCultureInfo = null;
            }

            return LdtDropDown;
        }

        /// <summary>
        /// LiPathType selects the folder: 1 Crystal files, 2 and 7 default Excel, 3 styles, 4 parameter
        /// XML, 5 temp, 6 RDL. 2, 3 and 5 are rooted at WPMiscPath instead of the application path.
        /// </summary>
        public string GetReportPath(string LsApplicationPath, string LsModuleId, int LiPathType)
        {
            string strReportPath = null;
            try
            {
                //STATIC PATH : PROLIFIC
                strReportPath = LsApplicationPath + "PROLIFIC\\";

                // For types 2, 3 and 5, a missing WPMiscPath setting makes ToString throw. The
                // empty catch then returns the application-path value set just above, without a
                // module folder.
                if ((LiPathType == 2) || (LiPathType == 3) || (LiPathType == 5)) //Excel, styles or Temp
                {
                    strReportPath = ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim() + "\\PROLIFIC" + "\\";
                }

                // Unlisted module ids add no module folder, leaving a doubled separator before the
                // LiPathType-specific suffix.
                switch (LsModuleId)
                {
                    // Module ids are case-sensitive. For example, application path "App\", module
                    // "AGL" and type 1 give "App\PROLIFIC\AACC\AGL\Report\CRReportFiles\".
                    case "AGL"://accounting admin module
                    case "AAP":
                    case "AAR":
                    case "AGC":
                    case "ABN":
                        strReportPath = strReportPath + "AACC\\" + LsModuleId;
                        break;

                    case "AINV"://inventory and food and b module
                    case "AFNB":
                    case "ASWO":
                        strReportPath = strReportPath + "IVFB\\" + LsModuleId;
                        break;

                    case "AMN"://common module
                    case "ASC":
                    case "AOT":
                        strReportPath = strReportPath + "ADMI\\" + LsModuleId;
                        break;

                }

                if (LiPathType == 1)//CR
                {
                    strReportPath = strReportPath + "\\Report\\CRReportFiles\\";
                }
                else if (LiPathType == 2)//Only Excel
                {
                    strReportPath = strReportPath + "\\Report\\DefaultExcelReports\\";
                }
                else if (LiPathType == 3)//Only Styles
                {
                    // Type 3 only adds a closing separator to the module folder.
                    strReportPath = strReportPath + "\\";
                }
                else if (LiPathType == 4)//Only Parameter XML
                {
                    strReportPath = strReportPath + "\\Report\\ParameterXML\\";
                }
                else if (LiPathType == 5)//Only Temp
                {
                    strReportPath = strReportPath + "\\Report\\TempReports\\";
                }
                else if (LiPathType == 6)//RDL Reports
                {
                    strReportPath = strReportPath + "\\Report\\RDLReportFiles\\";
                }
                else if (LiPathType == 7)//Excel
                {
                    // Types 2 and 7 add the same suffix; only the root chosen above differs
                    // between them.
                    strReportPath = strReportPath + "\\Report\\DefaultExcelReports\\";
                }
            }
            catch (Exception)
            {
            }
            // A type outside 1–7 returns the module folder with no trailing separator.
            return strReportPath;
        }

        /// <summary>
        /// Renames the tables in place by position. Each group of six maps to one sheet: a detail
        /// table, four header tables and a style table for sheet 1, then the same for sheet 2.
        /// Names exist for the first twelve positions only. The method always returns true, even
        /// when the dataset is null or empty.
        /// </summary>
        public Boolean ReNameExcelTable(ref DataSet Lobjds)
        {
            int i = 0;
            if (Lobjds != null && Lobjds.Tables.Count > 0)
            {
                string[] lsTable = new string[Lobjds.Tables.Count];
                if (lsTable.Length > 0)
                    lsTable[0] = "detail_s1";
                if (lsTable.Length > 1)
                    lsTable[1] = "header_1_s1";
                if (lsTable.Length > 2)
                    lsTable[2] = "header_2_s1";
                if (lsTable.Length > 3)
                    lsTable[3] = "header_3_s1";
                if (lsTable.Length > 4)
                    lsTable[4] = "header_4_s1";
                if (lsTable.Length > 5)
                    lsTable[5] = "style_s1";
                if (lsTable.Length > 6)
                    lsTable[6] = "detail_s2";
                if (lsTable.Length > 7)
                    lsTable[7] = "header_1_s2";
                if (lsTable.Length > 8)
                    lsTable[8] = "header_2_s2";
                if (lsTable.Length > 9)
                    lsTable[9] = "header_3_s2";
                if (lsTable.Length > 10)
                    lsTable[10] = "header_4_s2";
                if (lsTable.Length > 11)
                    lsTable[11] = "style_s2";

                for (int j = 0; j < Lobjds.Tables.Count; j++)
                {
                    if (lsTable != null && lsTable.Length > 0)
                    {
                        // The counter i moves in step with j, so table j gets name j.
                        Lobjds.Tables[j].TableName = "" + lsTable[i++];
                    }
                }


                // A detail table without xls_line_type gets one as a string column; an existing
                // column is left unchanged.
                if (Lobjds.Tables.Contains("detail_s1") == true)
                {
                    if (Lobjds.Tables["detail_s1"].Columns.Contains("xls_line_type") == false)
                    {
                        Lobjds.Tables["detail_s1"].Columns.Add("xls_line_type");
                    }

                }
                if (Lobjds.Tables.Contains("detail_s2") == true)
                {
                    if (Lobjds.Tables["detail_s2"].Columns.Contains("xls_line_type") == false)
                    {
                        Lobjds.Tables["detail_s2"].Columns.Add("xls_line_type");
                    }
                }
                lsTable = null;
            }
            return true;
        }

        /// <summary>
        /// Builds a 16-slot array in which only slots 0–5, 13 and 14 are filled; the rest stay
        /// null. Slot 4 holds the boolean false and slot 5 the text "0", so any reader must allow
        /// for both types.
        /// </summary>
        public object[] LogParameters(string LsUserID, string LsPropertyID, string LsModuleId, string LsProductId, string LsChainID)
        {
            object[] LsLog = null;
            try
            {
                LsLog = new object[16];
                LsLog[0] = LsUserID;														//0
                LsLog[1] = LsPropertyID;												             //1
                LsLog[2] = LsModuleId;
                LsLog[3] = LsProductId;
                LsLog[5] = "0";
                LsLog[13] = LsChainID;
                LsLog[4] = false;
                // Slot 14 always holds the same fixed source label, whatever the arguments.
                LsLog[14] = "WISH-SOL-Scheduler";
            }
            catch (Exception GObj_Exception)
            {
                throw GObj_Exception;
            }
            finally
            {
            }
            return LsLog;
        }
    }
}
