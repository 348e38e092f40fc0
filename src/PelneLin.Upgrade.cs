/*
 * Prepares and applies automatic upgrades for the service, and also builds mail records and
 * diagnosis e-mails. ValidateLicense and GetAutoUpgradeXML each fetch an XML file into an
 * AutoUpgrade subfolder, reusing a recent copy when there is one. FileTransfer tries a web
 * download first and falls back to FTP. fStartUpgradeProcess clears old installer output,
 * downloads the release zip and unzips it. fStartUpgrade can then back up, run the extracted
 * installer and record its exit code. It runs the installer from the folder that the unzip
 * created, so fStartUpgradeProcess must succeed first. Status goes through the shared objservice,
 * and failures are keyed by the class-level UpgradePropertyID and schedule_seq_no fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Linq;
using System.Xml.Linq;
using System.Data.SqlClient;
using System.ComponentModel;
using System.Configuration.Install;
using System.Configuration;
using System.Threading;
using PelneLin;
namespace PelneLin
{
    public partial class PelneLin : ServiceBase
    {
        /// <summary>
        /// Turns a divider-separated mail record and a list of attachment paths into a Table/Row
        /// XML document and hands it to objservice.SaveMailDetails. The string that the service
        /// fills in is returned. Both date fields come from LsDateBusiness. Split items 7 and 12
        /// are not read, so the record needs at least 14 items or indexing throws.
        /// </summary>
        public string MailDetails(string LsParamValue, object[] LobjTempFileLists, string LsPropertyID, string LsUserID, string LsDateBusiness)
        {
            // Set to null before the call so that only what SaveMailDetails writes back is
            // returned.
            string lsResult = "";
            try
            {
                // Splitting on FcDivider puts the values in fixed positions, so the order of
                // fields in LsParamValue decides which XML element each value lands in.
                object[] lsproDetails = LsParamValue.Split(FcDivider);
                XElement LxTable = new XElement("Table");
                XElement Ldr_XML = new XElement("Row");
                // seq_no is always written as "0" for the single row built here.
                Ldr_XML.Add(new XElement("seq_no", Convert.ToString(0)));
                Ldr_XML.Add(new XElement("sent_status", lsproDetails[0]));
                Ldr_XML.Add(new XElement("error", lsproDetails[1]));
                Ldr_XML.Add(new XElement("mail_to", lsproDetails[2]));
                Ldr_XML.Add(new XElement("mail_cc", lsproDetails[3]));
                Ldr_XML.Add(new XElement("mail_from", lsproDetails[4]));
                Ldr_XML.Add(new XElement("mail_subject", lsproDetails[5]));
                Ldr_XML.Add(new XElement("mail_body", lsproDetails[6]));
                Ldr_XML.Add(new XElement("mail_created_on", LsDateBusiness));
                Ldr_XML.Add(new XElement("module_id", lsproDetails[8]));
                Ldr_XML.Add(new XElement("email_category", lsproDetails[9]));
                Ldr_XML.Add(new XElement("trans_type", lsproDetails[10]));
                Ldr_XML.Add(new XElement("trans_no", lsproDetails[11]));
                Ldr_XML.Add(new XElement("trans_date", LsDateBusiness));
                Ldr_XML.Add(new XElement("email_ext_int", lsproDetails[13]));

                // Adds one Attachment element per list entry, numbered from 1 in list order.
                for (int i = 0; i < LobjTempFileLists.Length; i++)
                {
                    // For "C:\Files\WPMISC\a\b.pdf" the extension ".pdf" becomes " pdf", then
                    // "pdf", and is stored as "PDF" further down.
                    string lsExt = System.IO.Path.GetExtension(Convert.ToString(LobjTempFileLists[i]));

                    lsExt = lsExt.Replace(".", " ");
                    lsExt = lsExt.TrimStart();

                    // The stored path is the text after the "WPMISC" marker. The marker is six
                    // characters long, which is why the code adds 6 to its index.
                    int LiMiscIndex = Convert.ToString(LobjTempFileLists[i]).IndexOf("WPMISC");
                    string lsPath = "";
                    // In "C:\Files\WPMISC\a\b.pdf" the marker starts at index 9, so the substring
                    // starts at 15 and the stored path is "\a\b.pdf".
                    if (Convert.ToString(LobjTempFileLists[i]).Length > 5)
                    {
                        lsPath = Convert.ToString(LobjTempFileLists[i]).Substring(LiMiscIndex + 6, Convert.ToString(LobjTempFileLists[i]).Length - (LiMiscIndex + 6));
                    }
                    else
                    {
                        // An entry of five characters or fewer cannot contain the six-letter
                        // marker, so LiMiscIndex is -1. The start becomes -1 + length + 1, which
                        // equals the length, so the path is always empty here.
                        int seqno = Convert.ToString(LobjTempFileLists[i]).Length + 1;
                        lsPath = Convert.ToString(LobjTempFileLists[i]).Substring(LiMiscIndex + seqno, Convert.ToString(LobjTempFileLists[i]).Length - (LiMiscIndex + seqno));
                    }
                    Ldr_XML.Add(new XElement("Attachment", new XElement("email_attach_no", i + 1), new XElement("mail_attachment_type", lsExt.ToUpper()), new XElement("mail_attachment_path", lsPath)));
                }
                // Only one Row is added, so the Table always holds exactly one mail record.
                LxTable.Add(Ldr_XML);

                lsResult = null;
                // The XML is passed as its serialized string, and lsResult is filled in by
                // reference.
                objservice.SaveMailDetails(LsPropertyID, LsUserID, Convert.ToString(LxTable), ref lsResult);

                return lsResult;

            }
            catch (Exception ex)
            {
                // Rethrowing with "throw ex" resets the exception's stack trace to this method.
                throw ex;
            }
        }
        /// <summary>
        /// Builds an HTML diagnosis report and sends it by SMTP. The report goes to the e-mail
        /// address in the second table of LdsMailData, with the rows of the first table shown as a
        /// PARTICULAR/REMARKS grid. Nothing is sent unless the DataSet has at least two tables.
        /// </summary>
        internal void GLDiagnosisMailProcessing(DataSet LdsMailData)
        {
            string LsUserName = "";
            string LsPropertyName = "";
            string LsEmailId = "";
            string LdtDateBusiness = "";

            Common Lobj_Common = new Common();
            // Both settings are read before any checks. A missing MAILFROM or SMTPServer key makes
            // ToString throw before the data is looked at.
            string strMailFrom = ConfigurationSettings.AppSettings["MAILFROM"].ToString();
            string strSmtp = ConfigurationSettings.AppSettings["SMTPServer"].ToString();

            if (LdsMailData != null && LdsMailData.Tables.Count > 1 )
            {
                // Table 1 is a header. Only its first row is read, for the recipient, the names
                // and the business date. If it has no rows, these stay empty strings and the mail
                // goes to an empty address.
                if (LdsMailData.Tables[1] != null && LdsMailData.Tables[1].Rows.Count > 0)
                {
                    LsUserName = Lobj_Common.PFString(LdsMailData.Tables[1].Rows[0]["user_name"]);
                    LsPropertyName = Lobj_Common.PFString(LdsMailData.Tables[1].Rows[0]["property_name"]);
                    LsEmailId = Lobj_Common.PFString(LdsMailData.Tables[1].Rows[0]["email_id"]);
                    LdtDateBusiness = Lobj_Common.PFDBDateFormat(LdsMailData.Tables[1].Rows[0]["date_business"]);
                }

                StringBuilder sbTable = new StringBuilder();
                sbTable.Append("<table border='1'>");
                sbTable.Append("<tr style='background-color:Gray; color: White; width: 30%; text-align: center;font:Verdana ,Arial,Helvetica,sans-serif; font-size:14px'>" +
                               "<th>PARTICULAR</th><th>REMARKS</th></tr>");

                // Each row of table 0 becomes one table row. The particular and remarks values are
                // put into the HTML as they are.
                if (LdsMailData.Tables[0] != null && LdsMailData.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < LdsMailData.Tables[0].Rows.Count; i++)
                    {
                        sbTable.Append("<tr style='color: Black; font:Verdana ,Arial,Helvetica,sans-serif; font-size:14px'>");
                        sbTable.Append("<td>" + LdsMailData.Tables[0].Rows[i]["particular"] + "</td>");
                        sbTable.Append("<td>" + LdsMailData.Tables[0].Rows[i]["remarks"] + "</td>");
                        sbTable.Append("</tr>");

                    }
                }
                sbTable.Append("</table>");

                // The body and subject templates come from the "Diagnosis" table of an XML file
                // under the WishPath setting. The setting must end with a separator, because
                // "Common/..." is appended directly.
                string dataFile = ConfigurationSettings.AppSettings["WishPath"].ToString() + @"Common/DiagnosisEmailFormat.xml";
                DataSet ds = null;
                ds = new DataSet();
                ds.ReadXml(dataFile);
                string msgBody = null;
                msgBody = "";
                msgBody = Lobj_Common.PFString(ds.Tables["Diagnosis"].Rows[0]["MAILBODY"]);
                string mailsubject = Lobj_Common.PFString(ds.Tables["Diagnosis"].Rows[0]["MAILSUBJECT"]);

                // The placeholders [TABLE], [USERNAME] and [PROPERTYNAME] are filled in the body,
                // and [DATEBUSINESS] in the subject. Any other placeholders are left as they are.
                msgBody = msgBody.Replace("[TABLE]", sbTable.ToString());
                msgBody = msgBody.Replace("[USERNAME]", LsUserName);
                msgBody = msgBody.Replace("[PROPERTYNAME]", LsPropertyName);
                mailsubject = mailsubject.Replace("[DATEBUSINESS]", LdtDateBusiness);
                string LsMailError = "";
                // The sender writes any error text into LsMailError by reference.
                new BELVANO.WISHCommonFunction.clsWishMailSender(Lobj_Common.LogParameters("", "", "", "", "")).SendMail_SMTP(LsEmailId, "", strMailFrom, mailsubject, msgBody, strSmtp, "PDF", DateTime.Now.ToString(), "", "", "", "", ref LsMailError);
            }
        }
        /// <summary>
        /// Downloads the license list XML, or reuses a fresh local copy, then looks for an entry
        /// for this property or its chain property. It returns true only when the first matching
        /// entry has access "Y". In that case it also stores License_hotel_id in the class field
        /// LicenseGenerationID.
        /// </summary>
        public bool ValidateLicense(string PropertyId, string FTPPath, string FTPUsername, string FTPpassword, string FileTransferFolder, string LsFileName, string WebUrl, string WebUrlUsername, string WebUrlPassword)
        {
            bool LbValidLicense = false;
            bool LbDownloadFile = true;
            Common cmn = new Common();
            if (LsFileName == "")
            {
                if (FTPPath != "" && FTPPath.IndexOf(".") > 0 && FTPPath.IndexOf("/") > 0)
                {
                    LsFileName = FTPPath.Substring(FTPPath.LastIndexOf("/") + 1, FTPPath.Length - FTPPath.LastIndexOf("/") - 1);
                    FTPPath = FTPPath.Substring(0, FTPPath.LastIndexOf("/") + 1);
                }
                if (WebUrl != "" && WebUrl.IndexOf(".") > 0 && WebUrl.IndexOf("/") > 0)
                {
                    LsFileName = WebUrl.Substring(WebUrl.LastIndexOf("/") + 1, WebUrl.Length - WebUrl.LastIndexOf("/") - 1);
                    WebUrl = WebUrl.Substring(0, WebUrl.LastIndexOf("/") + 1);
                }
            }
            // FileTransferFolder must not be empty, or Substring throws. The trailing slash is
            // added before "AutoUpgrade/" so the two join into one path.
            if (FileTransferFolder.Substring(FileTransferFolder.Length - 1) != "/")
            {
                FileTransferFolder += "/";
            }
            FileTransferFolder += @"AutoUpgrade/";
            if (!Directory.Exists(FileTransferFolder))
            {
                Directory.CreateDirectory(FileTransferFolder);
            }

            // Decides whether the cached file can be reused. An empty file is deleted, and a
            // failed delete is ignored, so a download still follows.
            if (File.Exists(FileTransferFolder + "/" + LsFileName))
            {
                FileInfo CheckFile = new FileInfo(FileTransferFolder + "/" + LsFileName);
                if (CheckFile.Length == 0)
                {
                    try { CheckFile.Delete(); }
                    catch (Exception) { }
                }
                else if (CheckFile.LastAccessTime.ToShortDateString() == DateTime.Now.ToShortDateString())
                {
                    // A non-empty file is kept when it was last accessed on the same day and the
                    // first four characters of the short time match. With times like "10:42" this
                    // means the same ten-minute span. With a one-digit hour, as in "9:05", it
                    // means the same minute.
                    if (CheckFile.LastAccessTime.ToShortTimeString().Substring(0, 4) == DateTime.Now.ToShortTimeString().Substring(0, 4))
                    {
                        LbDownloadFile = false;
                    }
                }
                CheckFile = null;
            }
            bool LbTransfer = true;
            if (LbDownloadFile)
            {
                // The "License" label only tags any failure messages logged by FileTransfer.
                LbTransfer = FileTransfer(FTPPath, FTPUsername, FTPpassword, FileTransferFolder, LsFileName, WebUrl, WebUrlUsername, WebUrlPassword, "License");
            }
            // The file must exist even after a transfer reported success, because ReadXml throws
            // on a missing file.
            if (LbTransfer && File.Exists(FileTransferFolder + LsFileName))
            {
                DataSet Ids = new DataSet();
                Ids.ReadXml(FileTransferFolder + LsFileName);
                if (Ids.Tables.Contains("PropertyList"))
                {
                    // Single quotes are doubled because DataTable.Select takes a filter expression
                    // in which quotes delimit string literals.
                    DataRow[] dr = Ids.Tables["PropertyList"].Select("License_property_id='" + PropertyId.Replace("'", "''") + "' or License_property_id='" + Fschain_property_id.Replace("'", "''") + "'");
                    if (dr.Length > 0)
                    {
                        // Only the first matching row is checked. If it does not have access "Y",
                        // later matches are ignored.
                        if (dr[0]["access"].ToString() == "Y")
                        {
                            LicenseGenerationID = cmn.PFInteger(dr[0]["License_hotel_id"]);
                            LbValidLicense = true;
                        }
                    }
                    dr = null;
                }
                Ids = null;
            }
            cmn = null;
            return LbValidLicense;
        }
        /// <summary>
        /// Fetches the upgrade manifest XML, or reuses a fresh cached copy, and looks at the "PROL"
        /// row of upgrade_info. If auto-upgrade is allowed and this build qualifies, the whole
        /// manifest is saved with objservice.SaveUpgradeInfo. The return value only tells whether a
        /// PROL row exists, not whether an upgrade was recorded.
        /// </summary>
        public bool GetAutoUpgradeXML(string PropertyId, int LiRunningVersion, DateTime Ldtlast_patch_applied_date, string FTPPath, string FTPUsername, string FTPPassword, string FileTransferFolder, string LsFileName, string WebUrl, string WebUrlUsername, string WebUrlPassword)
        {
            bool LbIsUpgradeAvailable = false;
            bool LbDownloadFile = true;
            Common cmn = new Common();

            // Same folder handling and cache rule as ValidateLicense. A non-empty copy read in the
            // same short-time span is reused instead of downloading again.
            if (FileTransferFolder.Substring(FileTransferFolder.Length - 1) != "/")
            {
                FileTransferFolder += "/";
            }
            FileTransferFolder += @"AutoUpgrade/";
            if (!Directory.Exists(FileTransferFolder))
            {
                Directory.CreateDirectory(FileTransferFolder);
            }

            if (File.Exists(FileTransferFolder + "/" + LsFileName))
            {
                FileInfo CheckFile = new FileInfo(FileTransferFolder + "/" + LsFileName);
                if (CheckFile.Length == 0)
                {
                    try { CheckFile.Delete(); }
                    catch (Exception) { }
                }
                else if (CheckFile.LastAccessTime.ToShortDateString() == DateTime.Now.ToShortDateString())
                {
                    if (CheckFile.LastAccessTime.ToShortTimeString().Substring(0, 4) == DateTime.Now.ToShortTimeString().Substring(0, 4))
                    {
                        LbDownloadFile = false;
                    }
                }
                CheckFile = null;
            }
            bool LbTransfer = true;
            if (LbDownloadFile)
            {
                LbTransfer = FileTransfer(FTPPath, FTPUsername, FTPPassword, FileTransferFolder, LsFileName, WebUrl, WebUrlUsername, WebUrlPassword, "AutoUpgradeXML");
            }
            if (LbTransfer && File.Exists(FileTransferFolder + LsFileName))
            {
                DataSet Ids = new DataSet();
                Ids.ReadXml(FileTransferFolder + LsFileName);
                if (Ids.Tables.Contains("upgrade_info"))
                {
                    DataRow[] dr = Ids.Tables["upgrade_info"].Select("product_id='PROL'");
                    if (dr.Length > 0)
                    {
                        // A row with a blank release_date is skipped, because its date could not
                        // be compared below.
                        if (cmn.PFString(dr[0]["auto_upgrade_allowed"]) == "Y" && cmn.PFString(dr[0]["release_date"]) != "")
                        {
                            string LsAvailableVersion = cmn.PFString(dr[0]["upgrade_version"]);
                            string LsMinVersionRequired = cmn.PFString(dr[0]["min_version_required"]);
                            string LsProduct = cmn.PFString(dr[0]["parent_product_id"]);
                            DateTime LdtReleasedate = cmn.PFDatetime(dr[0]["release_date"]);
                            int LiAvailableVersion = cmn.PFInteger((LsAvailableVersion.Replace(".", "") + "000000").Substring(0, 6));
                            int LiMinVersionRequired = cmn.PFInteger((LsMinVersionRequired.Replace(".", "") + "000000").Substring(0, 6));
                            // A build older than min_version_required is never offered this
                            // upgrade.
                            if (LiRunningVersion >= LiMinVersionRequired)
                            {
                                // An upgrade is recorded for a higher version, or for the same
                                // version whose release date is later than both the last patch
                                // applied and the class-level Fdtrelease_date.
                                if (LiAvailableVersion > LiRunningVersion || ((LiAvailableVersion == LiRunningVersion) && (LdtReleasedate > Ldtlast_patch_applied_date) && LdtReleasedate > Fdtrelease_date))
                                {
                                    // The manifest is read again as raw text so the service
                                    // receives the exact file content, not the parsed DataSet.
                                    string upgradeRequest = File.ReadAllText(FileTransferFolder + LsFileName);
                                    objservice.SaveUpgradeInfo(PropertyId, "PROL", LsProduct, LsAvailableVersion, upgradeRequest, cmn.PFDBDateFormat(LdtReleasedate));
                                    upgradeRequest = null;
                                }
                            }
                            LsAvailableVersion = null;
                            LsMinVersionRequired = null;
                            LsProduct = null;
                        }
                        // Set whenever a PROL row exists, even if auto-upgrade is off or no newer
                        // version qualified.
                        LbIsUpgradeAvailable = true;
                    }
                    dr = null;
                }
                Ids = null;
            }
            return LbIsUpgradeAvailable;
        }
        /// <summary>
        /// Prepares an upgrade in three steps: it removes earlier installer files and folders,
        /// downloads the release zip and extracts it into the AutoUpgrade folder. Each step runs
        /// only if the one before succeeded, and the result is true only when extraction succeeds.
        /// </summary>
        public bool fStartUpgradeProcess(string UpgradePropertyID, string LicenseGenerationID, int DownloadScheduleStatus, string FileTransferFolder, string Lsrelease_file_name, string Lsbackup_ind)
        {
            bool LbUpgradeProgress = false;
            fWriteToLog("Initiating Upgrade Process  - " + UpgradePropertyID.ToString() + " " + (DownloadScheduleStatus == 0 ? "No updates available. Version updated" : "Updates available"), EventLogEntryType.Information, "B", 0);
            fWriteToLog("Upgrade schedule fetched for " + UpgradePropertyID.ToString(), EventLogEntryType.Information, "B", 0);
            // The base folder is created here as given, before the slash and "AutoUpgrade/" are
            // appended below.
            if (!Directory.Exists(FileTransferFolder))
            {
                Directory.CreateDirectory(FileTransferFolder);
            }
            if (FileTransferFolder.Substring(FileTransferFolder.Length - 1) != "/")
            {
                FileTransferFolder += "/";
            }
            FileTransferFolder += @"AutoUpgrade/";
            if (!Directory.Exists(FileTransferFolder))
            {
                Directory.CreateDirectory(FileTransferFolder);
            }
            // With "N" the default exception "Backups" applies, so the Backups subfolder survives
            // the cleanup while other subfolders are removed.
            if (fDeleteExistingFiles(FileTransferFolder, "N"))
            {
                if (fTransferUpgradeFiles(UpgradePropertyID, FileTransferFolder, Lsrelease_file_name))
                {
                    // The zip is extracted in place, so the release's contents land beside it
                    // under AutoUpgrade.
                    if (UnZip(FileTransferFolder + Lsrelease_file_name, FileTransferFolder))
                    {
                        LbUpgradeProgress = true;
                    }
                }
            }
            return LbUpgradeProgress;
        }
        /// <summary>
        /// Downloads the release zip using the class-level upgrade FTP and web settings and their
        /// credentials. An exception is logged and recorded with status "F".
        /// </summary>
        public bool fTransferUpgradeFiles(string UpgradePropertyID, string FileTransferFolder, string Lsrelease_file_name)
        {
            try
            {
                fWriteToLog("Initiating file download for property id : " + UpgradePropertyID.ToString(), EventLogEntryType.Information, "B", 0);
                bool filetransfer;
                string ftp_path = Fsupgrade_ftp;
                string web_url = Fsupgrade_url;
                if (Fsupgrade_ftp.IndexOf(Lsrelease_file_name) > 0 && ftp_path.IndexOf("/") > 0)
                {
                    ftp_path = ftp_path.Substring(0, ftp_path.LastIndexOf("/") + 1);
                }
                if (Fsupgrade_url.IndexOf(Lsrelease_file_name) > 0 && web_url.IndexOf("/") > 0)
                {
                    web_url = web_url.Substring(0, web_url.LastIndexOf("/") + 1);
                }
                filetransfer = FileTransfer(ftp_path, Fsupgrade_ftp_user_id, Fsupgrade_ftp_password, FileTransferFolder, Lsrelease_file_name, web_url, Fsupgrade_url_user_id, Fsupgrade_url_password, "Installer");
                fWriteToLog("Installer Files download " + (filetransfer ? "Completed" : "Failed"), EventLogEntryType.Information, "B", 0);
                return filetransfer;
            }
            catch (Exception ex)
            {
                fWriteToLog("Installer Transfer Failed : " + ex.Message.ToString(), EventLogEntryType.Error, "B", 0);
                objservice.fUpdateUpgradeDetails(UpgradePropertyID, schedule_seq_no, "F", "Installer Files download failed : " + ex.Message.ToString());
                return false;
            }
        }
        /// <summary>
        /// Clears a transfer folder. It deletes files whose full path contains
        /// "WebProlificInstaller-" and every subdirectory except the one named by exceptionalFile.
        /// It returns false on any exception, including a missing folder.
        /// </summary>
        public bool fDeleteExistingFiles(string LsTransferFolder, string Lsbackup_ind, string exceptionalFile = "Backups")
        {
            try
            {
                fWriteToLog("Deleting old files", EventLogEntryType.Information, "B", 0);
                // With backup indicator "Y" the exception becomes empty. The comparison below then
                // uses the folder itself, which no subdirectory equals, so all subdirectories are
                // deleted.
                if (Lsbackup_ind == "Y")
                {
                    exceptionalFile = "";
                }
                DirectoryInfo di = new DirectoryInfo(LsTransferFolder);
                int licount = 0;
                foreach (FileInfo file in di.GetFiles())
                {
                    // Only installer files are removed. Other files in the folder are left alone.
                    if ((file.FullName ?? "") != (exceptionalFile ?? "") && file.FullName.IndexOf("WebProlificInstaller-") != -1)
                    {
                        file.Delete();
                        licount++;
                    }
                }
                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    // Both sides go through DirectoryInfo.FullName, so mixed "/" and "\"
                    // separators still compare equal.
                    if ((dir.FullName ?? "") != new DirectoryInfo(LsTransferFolder + exceptionalFile).FullName)
                    {
                        // Recursive delete, so a kept-out folder is the only one whose contents
                        // survive.
                        dir.Delete(true);
                        licount++;
                    }
                }
                // The count adds files and folders together. A deleted folder counts once, however
                // much it held.
                fWriteToLog("Deletion Completed : " + licount.ToString() + " files/folders deleted", EventLogEntryType.Information, "B", 0);
                return true;
            }
            catch (Exception ex)
            {
                fWriteToLog("Delete Failed : " + ex.Message.ToString(), EventLogEntryType.Error, "B", 0);
                return false;
            }
        }
        /// <summary>
        /// Downloads WebUrl + LsFileName into the folder in a single request. WebUrl is joined
        /// directly and is not normalized here, so it must already end with "/". Failures are
        /// reported through fUpgradeFailed and give false.
        /// </summary>
        public bool fWebDownload(string WebUrl, string FileTransferfolder, string LsFileName, string FileType)
        {
            try
            {
                WebClient client = new WebClient();
                client.DownloadFile(new Uri(WebUrl + LsFileName), FileTransferfolder + LsFileName);
                return true;
            }
            catch (Exception ex)
            {
                fUpgradeFailed(FileType + " Files Transfer by Web Failed : " + ex.Message.ToString());
                return false;
            }
        }
        /// <summary>
        /// Lists the FTP folder, looks for LsFileName without regard to case, and downloads the
        /// match with the same credentials. Connection options come from the ftp_* app settings.
        /// </summary>
        public bool fFTPDownload(string FTPPath, string FTPUname, string FTPPass, string FileTransferfolder, string LsFileName, string FileType)
        {
            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(FTPPath);
                request.Credentials = new NetworkCredential(FTPUname, FTPPass);
                // A directory listing is requested first, so the file is only fetched when the
                // server lists a name matching LsFileName.
                request.Method = WebRequestMethods.Ftp.ListDirectory;

                string LsApp = Convert.ToString(System.Configuration.ConfigurationManager.AppSettings["ftp_Proxy"]);
                // Only the literal value "null" (any case) turns off the default proxy.
                if (LsApp.ToLower() == "null")
                {
                    request.Proxy = null;
                }
                LsApp = Convert.ToString(System.Configuration.ConfigurationManager.AppSettings["ftp_UsePassive"]);
                // The passive, keep-alive and SSL settings each change the request only for "true"
                // or "false". Any other value leaves the FtpWebRequest default.
                if (LsApp.ToLower() == "false")
                {
                    request.UsePassive = false;
                }
                else if (LsApp.ToLower() == "true")
                {
                    request.UsePassive = true;
                }
                LsApp = Convert.ToString(System.Configuration.ConfigurationManager.AppSettings["ftp_KeepAlive"]);
                if (LsApp.ToLower() == "false")
                {
                    request.KeepAlive = false;
                }
                else if (LsApp.ToLower() == "true")
                {
                    request.KeepAlive = true;
                }
                LsApp = Convert.ToString(System.Configuration.ConfigurationManager.AppSettings["ftp_EnableSsl"]);
                if (LsApp.ToLower() == "false")
                {
                    request.EnableSsl = false;
                }
                else if (LsApp.ToLower() == "true")
                {
                    request.EnableSsl = true;
                }
                LsApp = Convert.ToString(System.Configuration.ConfigurationManager.AppSettings["ftp_Timeout"]);
                // ftp_Timeout is in minutes. "5" gives 5 × 60 × 1000 = 300000 ms. Zero or a
                // negative value keeps the default, and a non-numeric value throws and fails the
                // download.
                if (LsApp.ToLower() != "")
                {
                    int LiTimeout = Convert.ToInt32(LsApp);
                    if (LiTimeout > 0)
                    {
                        request.Timeout = LiTimeout * 60 * 1000;
                    }
                }
                LsApp = null;
                StreamReader sr = new StreamReader(request.GetResponse().GetResponseStream());
                List<string> ftpFiles = new List<string>();
                string line = sr.ReadLine();

                // The first line is checked separately. The loop then reads on and stops at the
                // first match, so at most one name is collected.
                if (line.ToUpper() == LsFileName.ToUpper())
                {
                    ftpFiles.Add(line);
                }
                else
                {
                    while (!string.IsNullOrEmpty(line))
                    {
                        line = sr.ReadLine();
                        if (line.ToUpper() == LsFileName.ToUpper())
                        {
                            ftpFiles.Add(line);
                            break;
                        }
                    }
                }
                sr.Close();
                using (WebClient ftpClient = new WebClient())
                {
                    ftpClient.Credentials = new NetworkCredential(FTPUname, FTPPass);

                    // Only names containing a "." are downloaded. The server's spelling of the
                    // name is used for both the source URI and the local file.
                    for (int currentFileNumber = 0; currentFileNumber <= ftpFiles.Count - 1; currentFileNumber++)
                    {
                        if (ftpFiles[currentFileNumber].Contains("."))
                        {
                            string uri = FTPPath + ftpFiles[currentFileNumber].ToString();
                            string location = FileTransferfolder + ftpFiles[currentFileNumber].ToString();
                            ftpClient.DownloadFile(uri, location);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                fUpgradeFailed(FileType + " FTP Transfer Failed : " + ex.Message.ToString());
                return false;
            }
        }
        /// <summary>
        /// Fetches one file into FileTransferfolder, by web first and by FTP only if that fails.
        /// Each failed attempt is logged through fUpgradeFailed before the next is tried.
        /// </summary>
        public bool FileTransfer(string FTPPath, string FTPUname, string FTPPass, string FileTransferfolder, string LsFileName, string WebUrl, string WebUrlUsername, string WebUrlPassword, string FileType)
        {
            try
            {
                // Both paths get a trailing "/" because the download methods join the file name
                // straight on. FTPPath must not be empty, or Substring throws.
                if (FTPPath.Substring(FTPPath.Length - 1) != "/")
                {
                    FTPPath += "/";
                }
                if (FileTransferfolder.Substring(FileTransferfolder.Length - 1) != "/")
                {
                    FileTransferfolder += "/";
                }
                // A web failure has already been reported inside fWebDownload. This line reports
                // it again as a fallback notice.
                if (fWebDownload(WebUrl, FileTransferfolder, LsFileName, FileType))
                {
                    return true;
                }
                else
                {
                    fUpgradeFailed(FileType + " Web download failed. Trying FTP download");
                    if (fFTPDownload(FTPPath, FTPUname, FTPPass, FileTransferfolder, LsFileName, FileType))
                    {
                        return true;
                    }
                    else
                    {
                        fUpgradeFailed(FileType + "File Transfer Failed, Path: " + FTPPath);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                fUpgradeFailed(FileType + " File Transfer Failed : " + ex.Message.ToString());
                return false;
            }
        }

        /// <summary>
        /// Extracts a zip into OutputFolder after turning "/" into "\". ZipFile.ExtractToDirectory
        /// throws if a target file already exists, so leftover extracted folders must be cleared
        /// first. A failure is logged and recorded with status "E" for the current schedule.
        /// </summary>
        public bool UnZip(string FilenameWithPath, string OutputFolder)
        {
            try
            {
                fWriteToLog("Extracting Installer files Started - " + FilenameWithPath.ToString() + " to " + OutputFolder.ToString() + " folder", EventLogEntryType.Information, "B", 0);
                OutputFolder = OutputFolder.Replace("/", "\\");
                FilenameWithPath = FilenameWithPath.Replace("/", "\\");
                System.IO.Compression.ZipFile.ExtractToDirectory(FilenameWithPath, OutputFolder);
                fWriteToLog("Extracting Installer files Completed :  " + OutputFolder, EventLogEntryType.SuccessAudit, "B", 0);
                return true;
            }
            catch (Exception ex)
            {
                fUpgradeFailed("Extracting Installer files Failed : " + ex.Message.ToString());
                // Uses the class-level UpgradePropertyID and schedule_seq_no, not values passed
                // into this method.
                objservice.fUpdateUpgradeDetails(UpgradePropertyID, schedule_seq_no, "E", "Error on Unzip");
                return false;
            }
        }
        /// <summary>
        /// Copies a directory tree recursively and overwrites existing files. Any exception,
        /// including a missing source, is swallowed and gives false, and a failing subfolder stops
        /// the copy of the remaining folders.
        /// </summary>
        public bool CopyDirectory(string SrcPath, string DestPath)
        {
            try
            {
                if (!Directory.Exists(SrcPath))
                {
                    throw new DirectoryNotFoundException("The directory " + SrcPath + " does not exists");
                }
                if (DestPath.Substring(DestPath.Length - 1, 1) != Convert.ToString(Path.DirectorySeparatorChar))
                {
                    DestPath += Convert.ToString(Path.DirectorySeparatorChar);
                }
                if (!Directory.Exists(DestPath))
                {
                    Directory.CreateDirectory(DestPath);
                }

                String[] Files;
                Files = Directory.GetFileSystemEntries(SrcPath);
                String[] directories = Directory.GetDirectories(SrcPath);
                // GetFileSystemEntries also returns subfolders. They are skipped here and copied
                // by the recursive loop below.
                foreach (String s in Files)
                {
                    if (!Directory.Exists(s))
                    {
                        File.Copy(s, DestPath + System.IO.Path.GetFileName(s), true);
                    }
                }
                foreach (String s in directories)
                {
                    if (!CopyDirectory(s, DestPath + System.IO.Path.GetFileName(s)))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Recursive copy like CopyDirectory, but exceptions reach the caller instead of turning
        /// into false.
        /// </summary>
        public void fCopyDirectory(string sourcePath, string destinationPath)
        {
            try
            {
                if (!Directory.Exists(sourcePath))
                {
                    throw new DirectoryNotFoundException("The directory " + sourcePath + " does not exists");
                }
                if (destinationPath.Substring(destinationPath.Length - 1, 1) != Convert.ToString(Path.DirectorySeparatorChar))
                {
                    destinationPath += Convert.ToString(Path.DirectorySeparatorChar);
                }
                if (!Directory.Exists(destinationPath))
                {
                    Directory.CreateDirectory(destinationPath);
                }

                DirectoryInfo sourceDirectory = new DirectoryInfo(sourcePath);

                if (!Directory.Exists(destinationPath))
                    Directory.CreateDirectory(destinationPath);

                // Copy all the files & Replaces any files with the same name
                foreach (FileSystemInfo fileSystemInfo in sourceDirectory.GetFileSystemInfos())
                {
                    // Keeps the entry's own name under the destination, so the source structure is
                    // reproduced one level at a time.
                    string destinationFileName = Path.Combine(destinationPath, fileSystemInfo.Name);

                    if (fileSystemInfo is FileInfo)
                        File.Copy(fileSystemInfo.FullName, destinationFileName, true);
                    else
                    {
                        fCopyDirectory(fileSystemInfo.FullName, destinationFileName);// Copy the Sub Directories by Recursively calling the same 
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Runs the extracted installer and records its outcome. It optionally backs up first, and
        /// writes the installer settings XML beforehand. It returns false only when the backup
        /// fails or an exception occurs. Every exit code of the installer gives true, and every
        /// path after the installer starts tries to bring the application back online.
        /// </summary>
        public bool fStartUpgrade(string UpgradePropertyID, string LicenseGenerationID, int UpgradeScheduleStatus, string FileTransferFolder, string Lsrelease_file_name, string Lsbackup_ind)
        {
            try
            {
                if (FileTransferFolder.Substring(FileTransferFolder.Length - 1) != "/")
                {
                    FileTransferFolder += "/";
                }
                FileTransferFolder += @"AutoUpgrade/";
                if (!Directory.Exists(FileTransferFolder))
                {
                    Directory.CreateDirectory(FileTransferFolder);
                }
                // With "Y", older backups are cleared before fBackUpFiles writes a new one. A
                // failed backup stops the upgrade before the installer is touched.
                if (Lsbackup_ind == "Y")
                {
                    fDeleteExistingFiles(FileTransferFolder + @"Backups/", Lsbackup_ind);   // erase older backups so that only the latest backup is kept.
                    if (!fBackUpFiles(FileTransferFolder, DatabaseName))
                    {
                        return false;
                    }
                }
                if (!Directory.Exists(FileTransferFolder + @"\LOGS"))
                {
                    Directory.CreateDirectory(FileTransferFolder + @"\LOGS");
                }
                fWriteToLog("Making application offline", EventLogEntryType.Information, "B", 0);
                // app_offline.htm is taken from an "installer" folder beside the parent of the
                // current directory. ASP.NET serves this file instead of the application while it
                // sits in the application's root.
                FileInfo file = new FileInfo(Path.GetDirectoryName(System.Environment.CurrentDirectory) + @"\installer\app_offline.htm");
                if (file.Exists)
                {
                    // The folder name is the release file name with ".zip" removed.
                    // "WebProlificInstaller-5.2.zip" gives "WebProlificInstaller-5.2", which is
                    // the folder that UnZip created.
                    file.CopyTo(System.IO.Path.Combine(FileTransferFolder + Lsrelease_file_name.Replace(".zip", "") + @"/WISHSource/WISHPublished/WISH", file.Name), true);
                }
                if (Fsinstaller_info_xml != "")
                {
                    // An empty Fsinstaller_info_xml means no settings file is written, and the
                    // installer uses whatever the release already contains.
                    File.WriteAllText(FileTransferFolder + Lsrelease_file_name.Replace(".zip", "") + @"/WebProlificInstaller.xml", Fsinstaller_info_xml);
                }
                string FileName = FileTransferFolder + Lsrelease_file_name.Replace(".zip", "") + @"/Release/WebProlificInstaller.exe";
                string lsExeArgument = @"Auto";
                fWriteToLog("Initiating WebProl'IFIC Upgrade process  : " + FileName + " " + lsExeArgument, EventLogEntryType.Information, "B", 0);

                int LiCounter = 0;
                int LiExitCode = 0;
                Process exeProcess = new Process();
                // The installer is started with the "Auto" argument from the extracted Release
                // folder.
                exeProcess = Process.Start(FileName, lsExeArgument);
                FileName = null;
                lsExeArgument = null;
                // Spins on HasExited until the installer exits. Status "U" is sent only on the
                // first pass, and not at all if the process has already exited before the loop
                // starts.
                while (!exeProcess.HasExited)
                {
                    if (LiCounter == 0)
                    {
                        objservice.fUpdateUpgradeDetails(UpgradePropertyID, UpgradeScheduleStatus, "U", "Upgrade process started");
                        fWriteToLog("Upgrade process started", EventLogEntryType.Information, "B", 0);
                    }
                    LiCounter++;
                }
                LiExitCode = exeProcess.ExitCode;

                fWriteToLog("Exited from Installer. Exit code : " + LiExitCode.ToString() + " , Exit time : " + DateTime.Now.ToString("ddMMyyyy_HHmmss").ToString(), EventLogEntryType.Error, "B", 0);
                // Exit codes map to statuses: 0 gives "C" success, 1 gives "E", 2 and 3 give "C"
                // with errors noted, 99 gives "E" with rollback, and any other code gives "E".
                if (LiExitCode == 0)
                {
                    objservice.fUpdateUpgradeDetails(UpgradePropertyID, schedule_seq_no, "C", "Upgrade process Success");
                    fWriteToLog("Upgrade process completed", EventLogEntryType.SuccessAudit, "B", 0);
                    fMakeapplicationOnlineandEndUpgradeProcess();
                    return true;
                }
                else if (LiExitCode == 1)
                {
                    objservice.fUpdateUpgradeDetails(UpgradePropertyID, schedule_seq_no, "E", "Error : Installer could not proceed");
                    fWriteToLog("Installer could not proceed", EventLogEntryType.FailureAudit, "B", 0);
                    fMakeapplicationOnlineandEndUpgradeProcess();
                    return true;
                }
                else if (LiExitCode == 2)
                {
                    objservice.fUpdateUpgradeDetails(UpgradePropertyID, schedule_seq_no, "C", "Upgraded with errors. Check log at client site");
                    fWriteToLog("Upgraded with errors", EventLogEntryType.Information, "B", 0);
                    fMakeapplicationOnlineandEndUpgradeProcess();
                    return true;
                }
                else if (LiExitCode == 3)
                {
                    objservice.fUpdateUpgradeDetails(UpgradePropertyID, schedule_seq_no, "C", "Upgraded with error in Publish Copy. Check log at client site");
                    fWriteToLog("Upgraded with errors in Publish folder copy", EventLogEntryType.Information, "B", 0);
                    fMakeapplicationOnlineandEndUpgradeProcess();
                    return true;
                }
                else if (LiExitCode == 99)
                {
                    objservice.fUpdateUpgradeDetails(UpgradePropertyID, schedule_seq_no, "E", "Upgrade failed and Rollback done");
                    fWriteToLog("Upgrade failed and Rollback done", EventLogEntryType.Error, "B", 0);
                    fMakeapplicationOnlineandEndUpgradeProcess();
                    return true;
                }
                else
                {
                    objservice.fUpdateUpgradeDetails(UpgradePropertyID, schedule_seq_no, "E", "Error : Installer exited with code " + LiExitCode.ToString());
                    fWriteToLog("Installer exited with an unknown code", EventLogEntryType.Error, "B", 0);
                    fMakeapplicationOnlineandEndUpgradeProcess();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failure to start the installer, is recorded with
                // status "E", and the application is still brought back online.
                objservice.fUpdateUpgradeDetails(UpgradePropertyID, schedule_seq_no, "E", "WebProl'IFIC Upgrade process failed");
                fWriteToLog("WebProl'IFIC Upgrade process failed. Error Info - " + ex.Message.ToString(), EventLogEntryType.Error, "B", 0);
                fMakeapplicationOnlineandEndUpgradeProcess();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Brings the application back online by deleting app_offline.htm from the WISH folder
        /// under FsPublishFolder, if the file is there.
        /// </summary>
        public void fMakeapplicationOnlineandEndUpgradeProcess()
        {
            fWriteToLog("Making application online", EventLogEntryType.Information, "B", 0);
            if (File.Exists(FsPublishFolder + @"/WISH/app_offline.htm"))
            {
                File.Delete(FsPublishFolder + @"/WISH/app_offline.htm");
            }
        }
        /// <summary>
        /// Logs a failure and records it for the current UpgradePropertyID and schedule_seq_no.
        /// Service type "R" writes a scheduler log entry with "F". Any other type updates the
        /// upgrade details with "E".
        /// </summary>
        public void fUpgradeFailed(string _FailReason)
        {
            fWriteToLog(_FailReason, EventLogEntryType.Error, "B", 0);
            if (FsServiceType == "R")
            {
                objservice.InsertSchedulerLog(UpgradePropertyID, schedule_seq_no, "F", _FailReason, null);
            }
            else
            {
                objservice.fUpdateUpgradeDetails(UpgradePropertyID, schedule_seq_no, "E", _FailReason);
            }
        }
        public void fEndUpgradeProcess()
        {
        }
        /// <summary>
        /// Backs up into a Backups subfolder of TransferPath, published files first and then the
        /// database. A failure in either step, or any exception, gives false. TransferPath is
        /// expected to end with a separator, because "Backups" is appended directly.
        /// </summary>
        public bool fBackUpFiles(string TransferPath, string DBName)
        {
            try
            {
                string FileTransferFolder = TransferPath + @"Backups";
                if (!Directory.Exists(FileTransferFolder))
                {
                    Directory.CreateDirectory(FileTransferFolder);
                }
                if (!fBackUpPublishFiles(FileTransferFolder))
                {
                    return false;
                }

                // The timestamp uses the ddMMyyyy_HHmmss format, day first, and is passed to
                // fBackupDB.
                string Ldatetime = DateTime.Now.ToString("ddMMyyyy_HHmmss");
                // DBBackUpRetry is a class-level field and is set to zero before each fBackupDB
                // call.
                DBBackUpRetry = 0;
                if (!fBackupDB(DBName, FileTransferFolder, Ldatetime))
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
