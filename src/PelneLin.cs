/*
 * Runs as a Windows service that wakes on a timer, calls fInitControl and then restarts the timer.
 * Interval, tracing and retention settings are read from the app config when the instance is
 * built, and the first command-line argument picks the service type. On start it also loads a
 * spreadsheet library license from an encrypted key file. Messages go through fWriteToLog, which
 * sends them to the event log, a daily text file and the server log of the current schedule. On
 * stop, the schedule is marked failed and fEndUpgradeProcess runs.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.ServiceProcess;
using System.Timers;
using System.Text;
using System.Security.Cryptography;
using System.Configuration;
using System.Data.SqlClient;
using System.Threading;
using System.Dynamic;
using System.Configuration.Install;

namespace PelneLin
{
    public partial class PelneLin : ServiceBase
    {
        DateTime _LastRunDate = DateTime.Parse("1900-01-01");
        private System.Timers.Timer _Timer;
        /// <summary>
        /// These config reads run while the instance is being built. If a key is missing, ToString
        /// is called on null and construction throws, so GenerateTime, PurgeFileRetentionDays,
        /// Interval, TraceEnabled and TextTraceEnabled must all be present.
        /// </summary>
        long _GenerateTime = Convert.ToInt64(System.Configuration.ConfigurationSettings.AppSettings["GenerateTime"].ToString());
        long _PurgeFileRetentionDays = Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["PurgeFileRetentionDays"].ToString());
        /// <summary>
        /// Interval is in minutes. OnStart multiplies it by 60000, so a value of 5 gives a 300000
        /// ms timer.
        /// </summary>
        long _Interval = Convert.ToInt64(System.Configuration.ConfigurationSettings.AppSettings["Interval"].ToString());
        bool _TraceEnabled = false;
        string _EventLogSource = "PelneLin";
        /// <summary>
        /// Both trace flags count as on only when they are exactly "Y"; "y" or "Yes" leaves tracing
        /// off.
        /// </summary>
        string _IsTraceEnabled = System.Configuration.ConfigurationSettings.AppSettings["TraceEnabled"].ToString();
        string _IsTxtTraceEnabled = System.Configuration.ConfigurationSettings.AppSettings["TextTraceEnabled"].ToString();

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// While this stays 0, fPostLogToServer sends nothing. It is also the schedule updated as
        /// failed in OnStop.
        /// </summary>
        public int schedule_seq_no = 0;
        public string UpgradePropertyID = "";
        public string Fschain_property_id = "";
        public string FsTransferFolder = "";
        public string Fsinstaller_info_xml = "";
        public string FsPublishFolder = "";

        public string DBBackupFileName;
        public int DBBackUpRetry = 0;
        /// <summary>
        /// Carries both the log posts and the upgrade status updates to the server.
        /// </summary>
        public UpdateService objservice = new UpdateService();
        public string WindowsServiceVersion = "1.0.0";

        public string ServerName = "";
        public string DatabaseName = "master";

        String Fsrelease_file_name = "";
        String Fsopm1_pwd = "";
        String Fssa_pwd = "";
        int Fiversion_no_int = 0;
        int Fiupgrade_version_int = 0;
        String Fsupgrade_version = "";
        DateTime Fdtattempt_till_sys_date_download;
        DateTime Fdtattempt_till_sys_date_upgrade;
        String Fsemail_to_download = "";
        String Fsemail_to_upgrade = "";
        String Fsmin_version_required = "";
        String Fstotal_size = "";
        String Fsestimated_upgrade_time = "2 Hrs";
        String Fsupgrade_ftp = "";
        String Fsrelease_notes_ftp = "";
        String Fslicense_info_ftp = "";
        String Fsupgrade_ftp_user_id = "";
        String Fsupgrade_ftp_password = "";
        String Fsupgrade_url = "";
        String Fsrelease_notes_url = "";
        String Fslicense_info_url = "";
        String Fsupgrade_url_user_id = "";
        String Fsupgrade_url_password = "";
        String Fsrelease_date_char = "";
        DateTime Fdtrelease_date = new DateTime(1900, 01, 01);
        DateTime Fdtlast_patch_applied_date = new DateTime(1900, 01, 01);
        String Fsauto_upgrade_allowed = "";
        String Fsemail_cc = "";
        String Fsemail_bcc = "";
        int LicenseGenerationID = 0;
        int RunningVersion = 0;
        String FsServiceType = "R";
        char FcDivider = '|';
        string[] FargsParameter;
        public PelneLin(string[] args)
        {
            InitializeComponent();
            FargsParameter = args;
            if (FargsParameter.Length > 0)
            {
                // The comparison ignores case, so "i" is stored as "I".
                if (FargsParameter[0].ToUpper() == "I" || FargsParameter[0].ToUpper() == "R")
                {
                    FsServiceType = FargsParameter[0].ToUpper();
                }
            }
        }
        #region "Common Service Procedure"
        public void OnDebug()
        {
            // Runs one work cycle at once instead of waiting for the first timer tick. OnStart
            // gets null, which it does not read.
            OnStart(null);
            fInitControl();
        }
        protected override void OnStart(string[] args)
        {
            try
            {
                _Timer = new System.Timers.Timer();
                this._Timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timerGenerate_Elapsed);

                // An interval of 0 means a one-second timer rather than a zero-length one.
                if (_Interval == 0)
                {
                    _Timer.Interval = 1000;
                }
                else
                {
                    _Timer.Interval = 60000 * _Interval;
                }
                // AutoReset is left on. The Elapsed handler stops and restarts the timer itself
                // around each run.
                _Timer.AutoReset = true;
                _Timer.Enabled = true;

                SetLicenseKey();
            }
            catch (Exception ex)
            {
                fWriteToLog("Error on Start : " + ex.Message.ToString(), System.Diagnostics.EventLogEntryType.Error, "B");
            }
        }

        private void timerGenerate_Elapsed(object pSender, System.Timers.ElapsedEventArgs pArgs)
        {
            try
            {
                fWriteToLog("Step 2 : Service Interval Started  ", System.Diagnostics.EventLogEntryType.Information, "B");
                // Stopping first keeps the timer from raising more Elapsed events while
                // fInitControl runs. The finally block restarts it even when the run throws, so
                // the service keeps its schedule after an error.
                _Timer.Stop();
                fInitControl();
            }
            catch (Exception ex)
            {
                fWriteToLog("Error on Interval : " + ex.Message.ToString(), System.Diagnostics.EventLogEntryType.Error, "B");
            }
            finally
            {
                _Timer.Start();
            }
        }

        private void SetLicenseKey()
        {
            try
            {
                // The key file sits in the folder named by WishPath, and only its first line is
                // read.
                string Licensekey = ConfigurationManager.AppSettings["WishPath"].ToString() + @"\RptKey.ayw";
                string sKey = DecryptString(new System.IO.StreamReader(Licensekey).ReadLine());
                GemBox.Spreadsheet.SpreadsheetInfo.SetLicense(sKey.Trim());
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Takes Base64 text and returns the Triple DES decrypted bytes as UTF-8 text. Text that is
        /// not valid Base64, or a wrong key or padding, makes it throw.
        /// </summary>
        public static string DecryptString(string toDecryptString)
        {
            // Get the byte array of the string
            byte[] toDecryptArray = Convert.FromBase64String(toDecryptString);

            byte[] resultArray; //To store the resultant array

            string keyStr = "<license-decryption-key>";

            // User MD5CryptoServiceProvider
            MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();

            // The MD5 of the key text gives 16 bytes. These become the base of the 24-byte Triple
            // DES key.
            resultArray = hashmd5.ComputeHash(Encoding.UTF7.GetBytes(keyStr));
            hashmd5.Clear();
            byte[] TDESKey = new byte[24];

            for (int i = 0; i < 16; i++)
            {
                TDESKey[i] = resultArray[i];
            }

            // Bytes 16 to 22 repeat hash bytes 0 to 6, and byte 23 keeps its initial 0. So the key
            // is hash[0..15], then hash[0..6], then 0.
            for (int x = 0; x < 7; x++)
            {
                TDESKey[x + 16] = resultArray[x];
            }

            // Cipher the stream toDecrypt
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider
            {
                Key = TDESKey,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform cTransform = tdes.CreateDecryptor();

            resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
            tdes.Clear();
            //return the resultant array as a string
            return new UTF8Encoding().GetString(resultArray);
        }
        #endregion

        protected override void OnStop()
        {
            try
            {
                _Timer.Stop();
                this.fWriteToLog("Service Stopped ", EventLogEntryType.Error);
                // Records the current schedule as "E" with a failure note before the upgrade
                // process is ended.
                objservice.fUpdateUpgradeDetails(UpgradePropertyID, schedule_seq_no, "E", "Failed : Service Stopped");
                fEndUpgradeProcess();
            }
            catch (Exception ex)
            {
                fWriteToLog("Error on Stop : " + ex.Message.ToString(), System.Diagnostics.EventLogEntryType.Error, "B");
            }
        }
        #region "Common Code"

        /// <summary>
        /// _LogMode "B" writes to the text file and to the server, "T" only to the text file, and
        /// "S" only to the server. Any other mode reaches only the event log, which every mode uses
        /// when tracing is on.
        /// </summary>
        public void fWriteToLog(String _LogText, EventLogEntryType _LogType, string _LogMode = "B", long _LogReference = 0)
        {
            if (_IsTraceEnabled == "Y")
            {
                EventLog.WriteEntry(_EventLogSource, _LogText, _LogType);
            }
            if (_LogMode == "B")
            {
                if (_IsTxtTraceEnabled == "Y")
                {
                    fWriteLogToTXTFile(_LogText.ToString(), _LogType.ToString());
                }
                // The "Pending" value is always replaced. Error and FailureAudit entries post as
                // "Error", and all other entry types post as "Completed".
                string lsErrorStatus = "Pending";
                if (_LogType == EventLogEntryType.Error || _LogType == EventLogEntryType.FailureAudit)
                {
                    lsErrorStatus = "Error";
                }
                else
                {
                    lsErrorStatus = "Completed";
                }
                fPostLogToServer(_LogText, lsErrorStatus);

            }
            else if (_LogMode == "T")
            {
                if (_IsTxtTraceEnabled == "Y")
                {
                    fWriteLogToTXTFile(_LogText.ToString(), _LogType.ToString());
                }
            }
            else if (_LogMode == "S")
            {
                // In "S" mode the entry type name is posted as the status, for example
                // "Information" or "Warning".
                fPostLogToServer(_LogText, _LogType.ToString());
            }
        }
        public void fWriteLogToTXTFile(string Msg, string _LogType = "S")
        {
            try
            {
                string FilePath = System.AppDomain.CurrentDomain.BaseDirectory.ToString() + @"\Logs";

                if (!Directory.Exists(FilePath))
                {
                    Directory.CreateDirectory(FilePath);
                }

                // Month and day are zero-padded, so 5 March of a year gives Log_<year>0305.txt.
                // Each calendar day appends to its own file.
                using (StreamWriter str = new StreamWriter(FilePath + @"\Log_" + System.DateTime.Now.Year.ToString() + System.DateTime.Now.Month.ToString("00") + System.DateTime.Now.Day.ToString("00") + ".txt", true))
                {
                    str.WriteLine(System.DateTime.Now.ToString() + " - " + Msg);
                }
            }
            catch (Exception ex)
            {
                // A failed file write is reported only through the event log, and only when
                // tracing is on. Otherwise it is dropped silently.
                if (_IsTraceEnabled == "Y")
                {
                    EventLog.WriteEntry(_EventLogSource, ex.Message.ToString(), System.Diagnostics.EventLogEntryType.Error);
                }
            }
        }
        public void fPostLogToServer(string Msg, string _LogType = "Pending")
        {
            try
            {
                // Log lines are posted only once a schedule sequence number is set.
                if (schedule_seq_no != 0)
                {
                    objservice.fPostScheduleLogToServer(UpgradePropertyID, schedule_seq_no, _LogType.ToString(), Msg);
                }
            }
            catch (Exception ex)
            {
                if (_IsTraceEnabled == "Y")
                {
                    EventLog.WriteEntry(_EventLogSource, ex.Message.ToString(), System.Diagnostics.EventLogEntryType.Error);
                }
            }
        }
        #endregion
    }
}
