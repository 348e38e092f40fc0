/*
 * Holds the service's backup and housekeeping routines: SQL BACKUP of each database the
 * database-list query returns, copying the publish folder into a timestamped backup folder, string
 * encryption with a hash-derived TripleDES key, deletion of report files listed by a stored
 * procedure, and writing text rows to a file. Database backup keeps its attempt count in the
 * shared DBBackUpRetry field and calls itself again after an error, with a different target folder
 * after the first attempt. Failures go to fWriteToLog or fUpgradeFailed, except in GenerateCSV,
 * which rethrows.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Linq;
using System.Net.Mail;
using System.Data.SqlClient;
using System.Configuration;

using GemBox.Spreadsheet;
using CrystalDecisions.CrystalReports.Engine;

namespace PelneLin
{
    public partial class PelneLin : ServiceBase
    {
        /// <summary>
        /// Backs up each database that objservice.GetDatabaseList returns to
        /// &lt;folder&gt;\&lt;name&gt;_&lt;LsTime&gt;.bak over the sa connection. The DBName
        /// argument's value is not used, because each row overwrites it.
        /// </summary>
        public bool fBackupDB(string DBName, string BackupPath, string LsTime)
        {
            Common Lobjcommon = new Common();
            SqlConnection sql = Lobjcommon.GetConnection("SA", Fssa_pwd);
            try
            {
                string LsBackupFolder = "";
                SqlCommand myCommand = new SqlCommand();
                // On the first attempt (counter 0), a folder named after today's date in ddMMyyyy
                // form is created, yet the backups are written to BackupPath\Device. Retries write
                // straight into BackupPath.
                if (DBBackUpRetry == 0)
                {
                    LsBackupFolder = BackupPath + @"\" + DateTime.Now.ToString("ddMMyyyy");
                    if (!Directory.Exists(LsBackupFolder))
                    {
                        Directory.CreateDirectory(LsBackupFolder);
                    }
                    LsBackupFolder = BackupPath + "\\" + "Device";
                }
                else
                {
                    LsBackupFolder = BackupPath;
                }

                if (!Directory.Exists(LsBackupFolder))
                {
                    Directory.CreateDirectory(LsBackupFolder);
                }

                // The counter rises before the check. Attempts therefore run with counts 1, 2 and
                // 3, and a call that raises the count to 4 stops with false.
                DBBackUpRetry = DBBackUpRetry + 1;
                if (DBBackUpRetry > 3)
                {
                    fUpgradeFailed("DB Backup failed. DB server may be different from app server and backup folder not exists.");
                    return false;
                }

                fWriteToLog("DB Backup Initiated to " + LsBackupFolder + ", User Id: sa", EventLogEntryType.Information, "B");
                SqlDataReader sqlread = objservice.GetDatabaseList();

                if (sqlread.HasRows)
                {
                    while (sqlread.Read())
                    {
                        DBName = Lobjcommon.PFString(sqlread["name"]);
                        DBBackupFileName = DBName + "_" + LsTime + ".bak";
                        // The database name and file path go into the BACKUP statement as
                        // parameters. The command object is reused, so its parameters are cleared
                        // for each row.
                        myCommand.CommandText = @"BACKUP DATABASE @DatabaseName To DISK = @BackupFile";
                        myCommand.CommandType = CommandType.Text;
                        myCommand.Parameters.Clear();
                        myCommand.Parameters.AddWithValue("@DatabaseName", (object)DBName ?? DBNull.Value);
                        myCommand.Parameters.AddWithValue("@BackupFile", LsBackupFolder + "\\" + DBBackupFileName);
                        myCommand.Connection = sql;
                        // The connection is opened and closed around each database's backup, while
                        // the list reader stays open across the whole loop.
                        if (sql.State == ConnectionState.Closed)
                        {
                            sql.Open();
                        }
                        // A timeout of 0 lets a long backup run without the command timing out.
                        myCommand.CommandTimeout = 0;
                        myCommand.ExecuteNonQuery();
                        if (sql.State == ConnectionState.Open)
                        {
                            sql.Close();
                        }
                    }
                }
                sqlread.Close();

                fWriteToLog("DB Backup done to :  " + LsBackupFolder, EventLogEntryType.SuccessAudit, "B");
                return true;
            }
            catch (Exception ex)
            {
                // After an error, the connection is closed and the whole run is repeated.
                // Databases already done are then backed up again under the same LsTime file
                // names.
                sql.Close();
                fUpgradeFailed("Retry - " + DBBackUpRetry + ". Error " + ex.ToString() + ". DB server may be different from app server and backup folder not exists.");
                if (DBBackUpRetry <= 4)
                {
                    return fBackupDB(DBName, BackupPath, LsTime);
                }
                fUpgradeFailed("Upgrade failed. Unable to take DB Backup. Error : " + ex.ToString());
                return false;
            }
        }

        public bool fBackUpPublishFiles(string BackupPath)
        {
            // The target is BackupPath\<ddMMyyyy>\Publish_<ddMMyyyy_HHmmss>, so each run gets its
            // own folder inside the dated folder that fBackupDB also uses.
            string LsCurrentBackupPath = BackupPath + "\\" + DateTime.Now.ToString("ddMMyyyy") + "\\" + "Publish_" + DateTime.Now.ToString("ddMMyyyy_HHmmss");
            string LsCurrentPublishPath = FsPublishFolder;
            fWriteToLog("Backup Publish folder started  - " + LsCurrentPublishPath.ToString() + " To " + LsCurrentBackupPath.ToString(), EventLogEntryType.SuccessAudit, "B");

            try
            {
                if (!Directory.Exists(LsCurrentBackupPath))
                {
                    Directory.CreateDirectory(LsCurrentBackupPath);
                }

                // fCopyDirectory copies FsPublishFolder into the new folder. Any exception from
                // the copy or from creating the folder is reported and turned into false.
                fCopyDirectory(LsCurrentPublishPath, LsCurrentBackupPath);
                fWriteToLog("Backup publish complete : From " + LsCurrentPublishPath.ToString() + " To " + LsCurrentBackupPath.ToString(), EventLogEntryType.SuccessAudit, "B");

                return true;
            }
            catch (Exception ex)
            {
                fUpgradeFailed("BackUp Publish Files error: " + ex.Message.ToString());
                return false;
            }
        }

        public static string EncryptString(string toEncryptString)
        {
            byte[] SaltValue, KeyBytes;
            byte[] toEncryptArray = UTF8Encoding.UTF8.GetBytes(toEncryptString);
            string SaltKey = "7";

            MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
            // The key comes from an MD5 hash of the fixed salt string's UTF-7 bytes, so every call
            // uses the same key and equal inputs give equal output.
            SaltValue = hashmd5.ComputeHash(UTF7Encoding.UTF7.GetBytes(SaltKey));
            hashmd5.Clear();

            // Construct a tripledes cryptoservice provider.
            byte[] TheKey = new byte[24];
            // The 24-byte key takes all 16 hash bytes followed by hash bytes 0 to 6, which fills
            // indexes 0 to 22. Index 23 keeps its default value of 0.
            for (int i = 0; i < 16; i++)
            {
                TheKey[i] = SaltValue[i];
            }
            for (int i = 0; i < 7; i++)
            {
                TheKey[i + 16] = SaltValue[i];
            }

            // ECB mode needs no IV, so the result depends only on the key and the plaintext. PKCS7
            // pads the UTF-8 bytes to a multiple of 8, so a 5-byte string yields one 8-byte block,
            // which is 12 Base64 characters.
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider
            {
                Key = TheKey,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };

            // encrypt the given string & return encrypted string.
            ICryptoTransform cTransform = tdes.CreateEncryptor();
            KeyBytes = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            tdes.Clear();
            return Convert.ToBase64String(KeyBytes, 0, KeyBytes.Length);
        }

        private void DeleteEmailfiles(string Lsproperty_id)
        {
            DataSet Ds = null;
            object[] Param1, Param2;
            // The trimmed WPMiscPath setting is prefixed to each stored file_path with no
            // separator added, so either the setting or the stored path must supply one.
            string Lsfilepath = System.Configuration.ConfigurationManager.AppSettings["WPMiscPath"].ToString().Trim();
            string data = "";

            try
            {
                if ((Ds == null))
                {
                    Param1 = new object[2];
                    Param2 = new object[2];
                    Param1[0] = "@property_id";
                    Param2[0] = Lsproperty_id;
                    Param1[1] = "@action_flag";
                    // The stored procedure receives the property id and the action flag FD. It
                    // returns rows whose file_path column names the files to remove.
                    Param2[1] = "FD";
                    Ds = objservice.FetchReportPath("sprocdb..get_schedule_reportpath", Param1, Param2);

                    if (Ds != null)
                    {

                        if (Ds.Tables[0].Rows.Count > 0)
                        {
                            foreach (DataRow dataRow in Ds.Tables[0].Rows)
                            {
                                data = dataRow["file_path"].ToString();
                                string attachmentFullPath = Lsfilepath + data;
                                // Files that no longer exist are skipped. An error on any one file
                                // is logged and stops the remaining deletions, because the whole
                                // loop sits inside a single try.
                                if ((File.Exists(attachmentFullPath)))
                                {
                                    File.Delete(attachmentFullPath);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception Exp)
            {
                fWriteToLog("File delete Exception  : " + Exp.Message.ToString(), EventLogEntryType.Error, "B");
            }
            finally
            {
                Param1 = null;
                Param2 = null;
                Lsfilepath = null;
                data = null;
            }
        }

        protected void GenerateCSV(DataTable LsDt, string LsFullFileName, bool LbTrimData)
        {
            Common Lobjcommon = new Common();
            string Lstmp = string.Empty;
            StreamWriter SW;
            try
            {
                if (File.Exists(LsFullFileName))
                {
                    File.Delete(LsFullFileName);
                }

                // Any existing file is deleted first, and File.CreateText writes UTF-8, so the
                // output holds only this call's rows.
                SW = File.CreateText(LsFullFileName);

                foreach (DataRow dr in LsDt.Rows)
                {
                    // Each row contributes its final_str column as one CRLF-terminated line, with
                    // LbTrimData passed on to PFString. Rows for which PFString returns null or
                    // empty add nothing.
                    Lstmp = Lobjcommon.PFString(dr["final_str"], LbTrimData);
                    if (!string.IsNullOrEmpty(Lstmp))
                    {
                        SW.Write(Lstmp + "\r\n");
                    }

                    Lstmp = string.Empty;
                }
                SW.Close();
                SW = null;
                Lstmp = null;
            }
            catch (Exception ex)
            {
                // Errors go back to the caller here instead of being logged, unlike the other
                // methods in this class.
                throw ex;
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            // 
            // PelneLin
            // 
            this.ServiceName = "PelneLin";
        }

        #endregion
    }
}
