/*
 * Wraps SQL Server stored procedures and one catalog query in methods that each get their own
 * connection from Common.GetConnection, build a SqlCommand, bind arguments by name with
 * AddWithValue and run it. Results come back in three shapes: a DataSet filled by SqlDataAdapter,
 * a status string after ExecuteNonQuery, or an open SqlDataReader that owns its connection through
 * CommandBehavior.CloseConnection. The class has no fields, so no state is shared between calls
 * and the methods can be called in any order. Error handling differs per method: some return null
 * or an "Error : " string, and the rest pass the exception up to the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace PelneLin
{
    public class UpdateService
    {
        /// <summary>
        /// Sends the site's identifying and version details to sprocdb..PFS_LM_CheckForUpdates and
        /// returns every result set the procedure produces as the DataSet's tables, in procedure
        /// order. All arguments travel as strings, including Empcount, so any numeric conversion
        /// happens inside the procedure. Any exception, from connecting or from the procedure, is
        /// caught and turned into a null result. Callers must therefore treat null as "the check
        /// did not run", which is different from an empty DataSet.
        /// </summary>
        public DataSet WebPayTRAXUpdatorWithDetails(string property_name, string city, string country, string last_patch_applied, string actual_chain_id, string actual_property_id, string WindowsServiceVersion, string Empcount, string LastEmpCreated)
        {
            Common cls = new Common();
            // The adapter's Fill below opens this connection if it is closed and closes it again
            // afterwards. That is why this method never calls Open itself.
            SqlConnection objConnection = cls.GetConnection("", "");
            try {
                DataSet updatedData = new DataSet();
                SqlCommand objcmd = new SqlCommand();
                // The database..procedure form names the target database in the call itself, so
                // the command does not depend on the connection's current database.
                objcmd.CommandText = "sprocdb..PFS_LM_CheckForUpdates";
                objcmd.CommandType = CommandType.StoredProcedure;
                objcmd.Connection = objConnection;
                objcmd.Parameters.AddWithValue("@property_name", property_name);
                objcmd.Parameters.AddWithValue("@city", city);
                objcmd.Parameters.AddWithValue("@country", country);
                objcmd.Parameters.AddWithValue("@last_patch_applied", last_patch_applied);
                objcmd.Parameters.AddWithValue("@actual_chain_id", actual_chain_id);
                objcmd.Parameters.AddWithValue("@actual_property_id", actual_property_id);
                objcmd.Parameters.AddWithValue("@WindowsServiceVersion", WindowsServiceVersion);
                objcmd.Parameters.AddWithValue("@Empcount", Empcount);
                objcmd.Parameters.AddWithValue("@LastEmpCreated", LastEmpCreated);
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                objAdapter.SelectCommand = objcmd;
                // Fill runs the procedure and adds one DataTable per returned result set, named
                // Table, Table1 and so on. If the connection was already open, Fill leaves it
                // open.
                objAdapter.Fill(updatedData);
                return updatedData;
            } catch (Exception Ex)
            {
                // Returning null here discards the exception, so its type and message do not reach
                // the caller.
                return null;
            }
            finally
            {
                objConnection = null;
            }
        }

        /// <summary>
        /// Records the outcome of one scheduled upgrade through sprocdb..UpdateUpgradeDetails. It
        /// returns "SUCCESS" on success. On failure it returns "Error : " followed by
        /// Exception.ToString, which holds the exception type, message and stack trace.
        /// </summary>
        public string fUpdateUpgradeDetails(string property_id, int ScheduleReference, string UpgradeStatus, string UpgradeRemarks)
        {
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            try {
                DataSet updatedData = new DataSet();
                SqlCommand objcmd = new SqlCommand() {
                    CommandText = "sprocdb..UpdateUpgradeDetails",
                    CommandType = CommandType.StoredProcedure,
                    Connection = objConnection
                };
                objcmd.Parameters.AddWithValue("@property_id", property_id);
                // ScheduleReference is bound as an int here. The scheduler log methods further
                // down send their sequence numbers as text instead.
                objcmd.Parameters.AddWithValue("@schedule_seq_no", ScheduleReference);
                // ToString on a string returns the same string. A null UpgradeStatus or
                // UpgradeRemarks throws NullReferenceException at this point, which the catch
                // turns into an "Error : ..." result before the procedure is called.
                objcmd.Parameters.AddWithValue("@upgrade_status", UpgradeStatus.ToString());
                objcmd.Parameters.AddWithValue("@upgrade_remarks", UpgradeRemarks.ToString());
                // The connection is opened explicitly because ExecuteNonQuery, unlike the
                // adapter's Fill, needs an open connection.
                objConnection.Open();
                objcmd.ExecuteNonQuery();
                objConnection.Close();
                objConnection.Dispose();
                return "SUCCESS";
            } catch (Exception Ex)
            {
                return "Error : " + Ex.ToString();
            }
            finally
            {
                // Runs on both the success and failure paths, so a failed ExecuteNonQuery still
                // closes the connection before the error string is returned.
                objConnection.Close();
                objConnection = null;
            }
        }

        public string fPostScheduleLogToServer(string property_id, int ScheduleReference, string UpgradeStatus, string UpgradeRemarks)
        {
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            try
            {
                SqlCommand objcmd = new SqlCommand()
                {
                    CommandText = "sprocdb..UpdateScheduleLogDetails",
                    CommandType = CommandType.StoredProcedure,
                    Connection = objConnection
                };
                objcmd.Parameters.AddWithValue("@property_id", property_id);
                objcmd.Parameters.AddWithValue("@schedule_seq_no", ScheduleReference);
                objcmd.Parameters.AddWithValue("@task_status", UpgradeStatus);
                objcmd.Parameters.AddWithValue("@task_remarks", UpgradeRemarks);
                objConnection.Open();
                objcmd.ExecuteNonQuery();
                objConnection.Close();
                objConnection.Dispose();
            }
            catch (Exception Ex)
            {
                return "Error : " + Ex.ToString();
            }
            finally
            {
                objConnection.Close();
                objConnection = null;
            }
            // Reached only when the try block finishes without an exception. The empty string
            // means success, in contrast to the "Error : " prefix returned from the catch.
            return "";
        }

        /// <summary>
        /// Stores one upgrade record, including an XML payload and a release date, through
        /// sprocdb..save_prm_upgrade_info. Every argument, even release_date, is bound as a string,
        /// so the procedure does any date or XML conversion. A value it rejects comes back as an
        /// "Error : ..." result from the catch. Returns "" on success.
        /// </summary>
        public String SaveUpgradeInfo(String property_id, String product_id, String parent_product_id, String upgrade_version, String xml_data, String release_date)
        {
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            try
            {
                SqlCommand objcmd = new SqlCommand() {
                    CommandText = "sprocdb..save_prm_upgrade_info",
                    CommandType = CommandType.StoredProcedure,
                    Connection = objConnection
                };
                objcmd.Parameters.AddWithValue("@property_id", property_id);
                objcmd.Parameters.AddWithValue("@product_id", product_id);
                objcmd.Parameters.AddWithValue("@parent_product_id", parent_product_id);
                objcmd.Parameters.AddWithValue("@upgrade_version", upgrade_version);
                objcmd.Parameters.AddWithValue("@xml_data", xml_data);
                objcmd.Parameters.AddWithValue("@release_date", release_date);
                objConnection.Open();
                objcmd.ExecuteNonQuery();
                objConnection.Close();
                objConnection.Dispose();
            }
            catch (Exception Ex)
            {
                return "Error : " + Ex.ToString();
            }
            finally
            {
                objConnection.Close();
                objConnection = null;
            }
            return "";
        }

        /// <summary>
        /// Runs sprocdb..GetLicenseInfo and returns a forward-only reader over its results. The
        /// rows can only be read while the reader stays open, and closing the reader releases the
        /// connection.
        /// </summary>
        public SqlDataReader fGetLicenseInfo()
        {
            SqlDataReader objdr = null;
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            try
            {
                SqlCommand objcmd = new SqlCommand();
                objcmd.CommandText = "sprocdb..GetLicenseInfo";
                objcmd.CommandType = CommandType.StoredProcedure;
                objcmd.Connection = objConnection;
                // If GetConnection returns an already open connection, it is closed first. This
                // keeps the Open below from throwing on an open connection.
                if (objConnection.State == ConnectionState.Open)
                {
                    objConnection.Close();
                }
                objConnection.Open();
                // With CloseConnection the reader owns the connection: closing or disposing the
                // reader closes it. On success nothing here closes the connection, so the caller
                // must close the returned reader.
                objdr = objcmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception Ex)
            {
            }
            // On any failure the empty catch leaves objdr null. Callers therefore have to check
            // the result for null rather than catch an exception.
            return objdr;
        }

        /// <summary>
        /// Returns a reader listing which names from a fixed set of databases exist on the
        /// connected server, together with each one's database id.
        /// </summary>
        public SqlDataReader GetDatabaseList()
        {
            SqlDataReader objdr = null;
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            try
            {
                SqlCommand objcmd = new SqlCommand();
                // The IN list filters master.dbo.sysdatabases to the fixed names. A name absent
                // from the server yields no row, so the reader can hold fewer rows than names, or
                // none. Rows are sorted by name and have the columns name and dbid.
                objcmd.CommandText = "select name, dbid from master.dbo.sysdatabases where name in('apdb', 'ardb', 'backprocdb', 'bankdb', 'fnbdb', 'gldb', 'infacedb', 'invdb', 'lockdb', 'menudb', 'parmdb', 'sprocdb', 'fnbbkdb', 'ivbakdb', 'posdb') order by name";
                objcmd.CommandType = CommandType.Text;
                objcmd.Connection = objConnection;
                if (objConnection.State == ConnectionState.Open)
                {
                    objConnection.Close();
                }
                objConnection.Open();
                // The returned reader owns the connection, so the caller closes both by closing
                // the reader.
                objdr = objcmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception Ex)
            {
                objConnection.Close();
                // The connection is closed here because no reader exists to own it. The exception
                // is then passed up to the caller.
                throw Ex;
            }
            return objdr;
        }

        /// <summary>
        /// Returns a reader over sprocdb..get_scheduler_details. Unlike fGetLicenseInfo, a failure
        /// closes the connection and propagates to the caller instead of returning null.
        /// </summary>
        public SqlDataReader fGetSchedulerDetails()
        {
            SqlDataReader objdr = null;
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            try
            {
                SqlCommand objcmd = new SqlCommand() {
                    CommandText = "sprocdb..get_scheduler_details",
                    CommandType = CommandType.StoredProcedure,
                    Connection = objConnection
                };
                if (objConnection.State == ConnectionState.Open)
                {
                    objConnection.Close();
                }
                objConnection.Open();
                // A timeout of 0 lets the procedure run with no time limit instead of the default
                // 30 seconds. Setting it after Open still works because it applies when
                // ExecuteReader runs.
                objcmd.CommandTimeout = 0;
                objdr = objcmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception Ex)
            {
                objConnection.Close();
                throw Ex;
            }
            return objdr;
        }

        /// <summary>
        /// Asks sprocdb..generate_scheduler_process to build a process for one schedule entry and
        /// returns whatever result sets the procedure produces. The call passes SQL script text,
        /// user, form, function and destination server. Exceptions propagate to the caller
        /// unchanged.
        /// </summary>
        public DataSet GenerateSchedulerProcess(String Lsproperty_id, int Lisequence_no, String Lsschedule_id, String LsScripts, String LsUserID, String Lsform_id, String Lsvo_function, string LsDestServer)
        {
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            try
            {
                DataSet ds = new DataSet();
                SqlCommand objcmd = new SqlCommand();
                objcmd.CommandText = "sprocdb..generate_scheduler_process";
                objcmd.CommandType = CommandType.StoredProcedure;
                objcmd.Connection = objConnection;
                objcmd.CommandTimeout = 0;
                objcmd.Parameters.AddWithValue("@property_id", Lsproperty_id);
                // The sequence number is sent as text, for example 42 becomes "42". AddWithValue
                // therefore binds it as nvarchar, and the procedure converts it on its side.
                objcmd.Parameters.AddWithValue("@sequence_no", Lisequence_no.ToString());
                objcmd.Parameters.AddWithValue("@schedule_id", Lsschedule_id);
                objcmd.Parameters.AddWithValue("@sql_scripts", LsScripts);
                objcmd.Parameters.AddWithValue("@user_id", LsUserID);
                objcmd.Parameters.AddWithValue("@form_id", Lsform_id);
                objcmd.Parameters.AddWithValue("@vo_function", Lsvo_function);
                objcmd.Parameters.AddWithValue("@DestServer", LsDestServer);
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                objAdapter.SelectCommand = objcmd;
                objAdapter.Fill(ds);
                return ds;
            }
            catch (Exception Ex)
            {
                // The catch adds no handling, so connection, timeout and procedure errors all
                // reach the caller.
                throw Ex;
            }
            finally
            {
                objConnection = null;
            }
        }

        /// <summary>
        /// Writes a scheduler step's status and message through sprocdb..failure_scheduler_log,
        /// optionally with a download link, and returns any result sets the procedure produces.
        /// </summary>
        public DataSet InsertSchedulerLog(string Lsproperty_id, int Lisequence_no, string Lsprocess_status, string Lsprocess_message, string LsLink = null)
        {
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            try
            {
                DataSet ds = new DataSet();
                SqlCommand objcmd = new SqlCommand();
                objcmd.CommandText = "sprocdb..failure_scheduler_log";
                objcmd.CommandType = CommandType.StoredProcedure;
                objcmd.Connection = objConnection;
                objcmd.CommandTimeout = 0;
                objcmd.Parameters.AddWithValue("@property_id", Lsproperty_id);
                objcmd.Parameters.AddWithValue("@sequence_no", Lisequence_no.ToString());
                objcmd.Parameters.AddWithValue("@process_status", Lsprocess_status);
                objcmd.Parameters.AddWithValue("@process_message", Lsprocess_message);
                // When LsLink keeps its null default, the parameter's Value is a C# null rather
                // than DBNull.Value. SqlClient does not send such a parameter, so the procedure
                // sees it as not supplied and uses its own default, if it has one.
                objcmd.Parameters.AddWithValue("@download_link", LsLink);
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                objAdapter.SelectCommand = objcmd;
                objAdapter.Fill(ds);
                return ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                objConnection = null;
            }
        }

        /// <summary>
        /// Fetches the export template details for one property and template code from
        /// sprocdb..get_export_template_dtls. The result sets are returned without further
        /// processing, and errors propagate.
        /// </summary>
        public DataSet GetCustomisedTemplate(String LsPropertyID, String LsTemplate_Code)
        {
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            try
            {
                DataSet ds = new DataSet();
                SqlCommand objcmd = new SqlCommand();
                objcmd.CommandText = "sprocdb..get_export_template_dtls";
                objcmd.CommandType = CommandType.StoredProcedure;
                objcmd.Connection = objConnection;
                objcmd.CommandTimeout = 0;
                objcmd.Parameters.AddWithValue("@property_id", LsPropertyID);
                objcmd.Parameters.AddWithValue("@template_code", LsTemplate_Code);
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                objAdapter.SelectCommand = objcmd;
                objAdapter.Fill(ds);
                return ds;
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                objConnection = null;
            }
        }

        /// <summary>
        /// Passes sixteen report queue fields to menudb..SpReportSQLQueue and returns its result
        /// sets. All values are bound as strings, and what LsAction selects is decided inside the
        /// procedure. The timeout of 0 lets a long-running report request wait without limit.
        /// </summary>
        public System.Data.DataSet GetMyReport(String LsQueueID, String LsUserID, String LsReportID, String LsModuleID, String LsPropertyID, String LsReportDesc, String LsDBName, String LsProcName, String LsProcParams, String LsFormulaParams, String LsRptFileName, String LsIsMyReports, string LsExportType, string LseMailID, string LsAction, string LsPartialPath)
        {
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            try
            {
                DataSet ds = new DataSet();
                SqlCommand objcmd = new SqlCommand();
                objcmd.CommandText = "menudb..SpReportSQLQueue";
                objcmd.CommandType = CommandType.StoredProcedure;
                objcmd.Connection = objConnection;
                objcmd.CommandTimeout = 0;
                objcmd.Parameters.AddWithValue("@QueueID", LsQueueID);
                objcmd.Parameters.AddWithValue("@UserID", LsUserID);
                objcmd.Parameters.AddWithValue("@ReportID", LsReportID);
                objcmd.Parameters.AddWithValue("@ModuleID", LsModuleID);
                objcmd.Parameters.AddWithValue("@PropertyID", LsPropertyID);
                objcmd.Parameters.AddWithValue("@ReportDesc", LsReportDesc);
                objcmd.Parameters.AddWithValue("@DBName", LsDBName);
                objcmd.Parameters.AddWithValue("@ProcName", LsProcName);
                objcmd.Parameters.AddWithValue("@ProcParams", LsProcParams);
                objcmd.Parameters.AddWithValue("@FormulaParams", LsFormulaParams);
                objcmd.Parameters.AddWithValue("@RptFileName", LsRptFileName);
                objcmd.Parameters.AddWithValue("@IsMyReports", LsIsMyReports);
                objcmd.Parameters.AddWithValue("@ExportType", LsExportType);
                objcmd.Parameters.AddWithValue("@eMailID", LseMailID);
                objcmd.Parameters.AddWithValue("@Action", LsAction);
                objcmd.Parameters.AddWithValue("@PartialPath", LsPartialPath);
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                objAdapter.SelectCommand = objcmd;
                objAdapter.Fill(ds);
                return ds;
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                objConnection = null;
            }
        }

        public System.Data.DataSet SaveMailDetails(String LsPropertyID, String LsUserID, String LsXmlTable, ref String LsErrorCode)
        {
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            try
            {
                DataSet ds = new DataSet();
                SqlCommand objcmd = new SqlCommand();
                objcmd.CommandText = "sprocdb..save_userSentMailDetails";
                objcmd.CommandType = CommandType.StoredProcedure;
                objcmd.Connection = objConnection;
                objcmd.CommandTimeout = 0;
                objcmd.Parameters.AddWithValue("@property_id", LsPropertyID);
                objcmd.Parameters.AddWithValue("@user_id", LsUserID);
                objcmd.Parameters.AddWithValue("@xml_data", LsXmlTable);
                // The parameter is an input. The procedure's results reach the caller only through
                // the returned DataSet.
                objcmd.Parameters.AddWithValue("@error_code", LsErrorCode);
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                objAdapter.SelectCommand = objcmd;
                objAdapter.Fill(ds);
                return ds;
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                objConnection = null;
            }
        }

        /// <summary>
        /// Runs backprocdb..log_archive_purge for one property and returns, as text, the value in
        /// the first row of the first result set.
        /// </summary>
        public string purge(String LsPropertyID)
        {
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            String LsMsg = "";
            try
            {
                DataSet KeyFieldInfo = new DataSet();
                DataTable dt = new DataTable();
                SqlCommand objcmd = new SqlCommand();
                objcmd.CommandText = "backprocdb..log_archive_purge";
                objcmd.CommandType = CommandType.StoredProcedure;
                objcmd.Connection = objConnection;
                objcmd.CommandTimeout = 0;
                objcmd.Parameters.AddWithValue("@property_id", LsPropertyID);
                // @errorcode is sent as an input holding LsMsg's starting value. The message
                // returned to the caller is read from the result set below, not from this
                // parameter.
                objcmd.Parameters.AddWithValue("@errorcode", LsMsg);
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                objAdapter.SelectCommand = objcmd;
                objAdapter.Fill(KeyFieldInfo);
                // A result column with no name in SQL comes into the DataTable as "Column1", which
                // is why that name is used here. If the procedure returns no result set or no
                // rows, the indexing throws IndexOutOfRangeException, which the catch passes on. A
                // DBNull value converts to an empty string.
                LsMsg = KeyFieldInfo.Tables[0].Rows[0]["Column1"].ToString();
                return LsMsg;
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                objConnection = null;
            }
        }

        /// <summary>
        /// Runs any stored procedure named by the caller, pairing parameter names and values by
        /// array position, and returns its result sets. LsSpName may include a database prefix, as
        /// the fixed names elsewhere in this class do.
        /// </summary>
        public System.Data.DataSet FetchReportParameter(String LsSpName, object[] LsParamName, Object[] LsParamValue)
        {
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            try
            {
                DataSet ds = new DataSet();
                SqlCommand objcmd = new SqlCommand();
                objcmd.CommandText = LsSpName;
                objcmd.CommandType = CommandType.StoredProcedure;
                objcmd.Connection = objConnection;
                objcmd.CommandTimeout = 0;
                // The loop length comes from LsParamName alone. A shorter LsParamValue throws
                // IndexOutOfRangeException, while extra values are ignored. An empty name array
                // runs the procedure with no parameters.
                for (int i = 0; i < LsParamName.Length; i++)
                {
                    // Every name and value goes through ToString, so all values are bound as
                    // strings, for example an int 5 becomes "5". A null element in either array
                    // throws NullReferenceException.
                    objcmd.Parameters.AddWithValue(LsParamName[i].ToString(), LsParamValue[i].ToString());
                }
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                objAdapter.SelectCommand = objcmd;
                objAdapter.Fill(ds);
                return ds;
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                objConnection = null;
            }
        }

        /// <summary>
        /// Behaves exactly like FetchReportParameter: the procedure name comes from the caller,
        /// names and values are paired by index, and every value is converted to a string.
        /// </summary>
        public System.Data.DataSet FetchReportPath(string LsSpName, object[] LsParamName, Object[] LsParamValue)
        {
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            try
            {
                DataSet ds = new DataSet();
                SqlCommand objcmd = new SqlCommand();
                objcmd.CommandText = LsSpName;
                objcmd.CommandType = CommandType.StoredProcedure;
                objcmd.Connection = objConnection;
                objcmd.CommandTimeout = 0;
                for (int i = 0; i < LsParamName.Length; i++)
                {
                    objcmd.Parameters.AddWithValue(LsParamName[i].ToString(), LsParamValue[i].ToString());
                }
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                objAdapter.SelectCommand = objcmd;
                objAdapter.Fill(ds);
                return ds;
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                objConnection = null;
            }
        }

        /// <summary>
        /// Works like InsertSchedulerLog but calls sprocdb..update_scheduler_log and also sends a
        /// log file path. Here LsLink has no default, so callers must pass it. A null is still
        /// accepted and goes unsent, like any null Value.
        /// </summary>
        public System.Data.DataSet UpdateSchedulerLog(string Lsproperty_id, int Lisequence_no, string Lsprocess_status, string Lsprocess_message, string LsLink, string Lslogfilepath)
        {
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            try
            {
                DataSet ds = new DataSet();
                SqlCommand objcmd = new SqlCommand();
                objcmd.CommandText = "sprocdb..update_scheduler_log";
                objcmd.CommandType = CommandType.StoredProcedure;
                objcmd.Connection = objConnection;
                objcmd.CommandTimeout = 0;
                objcmd.Parameters.AddWithValue("@property_id", Lsproperty_id);
                // The sequence number is sent as text, as in the other scheduler log methods.
                objcmd.Parameters.AddWithValue("@sequence_no", Lisequence_no.ToString());
                objcmd.Parameters.AddWithValue("@process_status", Lsprocess_status);
                objcmd.Parameters.AddWithValue("@process_message", Lsprocess_message);
                objcmd.Parameters.AddWithValue("@download_link", LsLink);
                objcmd.Parameters.AddWithValue("@logfilepath", Lslogfilepath);
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                objAdapter.SelectCommand = objcmd;
                objAdapter.Fill(ds);
                return ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                objConnection = null;
            }
        }

        /// <summary>
        /// Calls the same procedure with the same parameters as SaveMailDetails. The difference is
        /// that error_code is a plain by-value string, so callers need no ref variable.
        /// </summary>
        public System.Data.DataSet save_userSentMailDetails(string Lsproperty_id, string LsUserID, string xmldata, string error_code)
        {
            Common cls = new Common();
            SqlConnection objConnection = cls.GetConnection("", "");
            try
            {
                DataSet ds = new DataSet();
                SqlCommand objcmd = new SqlCommand();
                objcmd.CommandText = "sprocdb..save_userSentMailDetails";
                objcmd.CommandType = CommandType.StoredProcedure;
                objcmd.Connection = objConnection;
                objcmd.CommandTimeout = 0;
                objcmd.Parameters.AddWithValue("@property_id", Lsproperty_id);
                objcmd.Parameters.AddWithValue("@user_id", LsUserID);
                objcmd.Parameters.AddWithValue("@xml_data", xmldata);
                // A null error_code is bound as a C# null, so the parameter is not sent and the
                // procedure's default, if it has one, applies.
                objcmd.Parameters.AddWithValue("@error_code", error_code);
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                objAdapter.SelectCommand = objcmd;
                objAdapter.Fill(ds);
                return ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                objConnection = null;
            }
        }

    }
}
