// Jobs 16-18, installer mode "I": upgrade check, licence check, download and upgrade run, against a local web and FTP server.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PelneLin.Tests
{
    /// <summary>
    /// Every test calls Reset first, so rows, schedule entries and folders left by another test
    /// cannot change its outcome. The Servers fixture is built once and shared by all tests of the
    /// class, which is why Reset recreates the web and FTP roots it deletes rather than leaving
    /// them gone.
    /// </summary>
    public class InstallerTests : IClassFixture<InstallerTests.Servers>
    {
        /// <summary>
        /// ServeRelease writes this zip name and AddLicence stores it as release_file_name. The
        /// download test expects the zip extracted to AutoUpgrade/WebProlificInstaller-10.2, which
        /// is the name without its extension.
        /// </summary>
        const string FsRelease = "WebProlificInstaller-10.2.zip";
        static readonly string FsBinDir = TestSchedule.FsBinDir;
        /// <summary>
        /// All installer folders sit under the test output. Web and Ftp are the two servers' roots,
        /// Publish holds the published site (WISH) whose files get backed up, and
        /// Installer/AutoUpgrade receives the release and the Backups folder.
        /// </summary>
        static readonly string FsWebDir = Path.Combine(FsBinDir, "Web"), FsFtpDir = Path.Combine(FsBinDir, "Ftp");
        static readonly string FsInstaller = Path.Combine(FsBinDir, "Installer"), FsPublish = Path.Combine(FsBinDir, "Publish");
        static readonly string FsAutoUpgrade = Path.Combine(FsInstaller, "AutoUpgrade");

        // The outside parts: python3's http.server (autoupgrade_url_patch) and pyftpdlib (autoupgrade_ftp_patch).
        public class Servers : IDisposable
        {
            /// <summary>
            /// Holds the started server processes so that Dispose can stop each one.
            /// </summary>
            readonly List<Process> FoServers = new List<Process>();

            /// <summary>
            /// The roots are created before the servers start, because each server is given its
            /// directory on the command line.
            /// </summary>
            public Servers()
            {
                Directory.CreateDirectory(FsWebDir);
                Directory.CreateDirectory(FsFtpDir);
                // These ports and the loopback host must agree with the upgrade and licence
                // locations that AddLicence stores on the licence row.
                Start("http.server 8089 --bind 127.0.0.1 --directory " + FsWebDir, 8089);
                Start("pyftpdlib -i 127.0.0.1 -p 2121 -d " + FsFtpDir, 2121);
            }

            void Start(string LsModule, int LiPort)
            {
                // The shell's exec replaces sh with python3, so the Process object is the server
                // itself and Kill in Dispose stops it rather than only the shell. Stderr is
                // discarded so server chatter stays out of the test output.
                FoServers.Add(Process.Start(new ProcessStartInfo("sh", "-c \"exec /usr/bin/python3 -m " + LsModule + " 2>/dev/null\"") { UseShellExecute = false }));
                // Waits for the port to accept a connection: up to 50 tries, 200 ms apart, about
                // 10 seconds. If the port never opens, Start returns quietly and the first test
                // that needs the server fails instead.
                for (int LiTry = 0; LiTry < 50; LiTry++)
                {
                    try { new TcpClient("127.0.0.1", LiPort).Close(); return; }
                    catch (SocketException) { Thread.Sleep(200); }
                }
            }

            public void Dispose()
            {
                // WaitForExit after Kill makes sure each server has exited, freeing its port,
                // before the fixture counts as disposed.
                foreach (Process LoServer in FoServers) { LoServer.Kill(); LoServer.WaitForExit(); }
            }
        }

        static void Reset()
        {
            TestSchedule.Clear();
            // These are the three tables the installer tests read back: the licence rows, the
            // upgrade log and the saved upgrade offers.
            TestDb.Exec("delete from sprocdb.license_info; delete from sprocdb.upgrade_log; delete from sprocdb.prm_upgrade_info");
            // A recursive delete clears release files, backups, the published site and logs left
            // by an earlier test. The existence check avoids the exception Directory.Delete throws
            // for a missing folder.
            foreach (string LsDir in new[] { FsWebDir, FsFtpDir, FsInstaller, FsPublish, Path.Combine(FsBinDir, "Logs") })
                if (Directory.Exists(LsDir)) Directory.Delete(LsDir, true);
            Directory.CreateDirectory(FsWebDir);
            Directory.CreateDirectory(FsFtpDir);
        }

        /// <summary>
        /// Builds an upgrade offer as DataSet XML with one upgrade_info row. LsMinimum is the
        /// lowest running version allowed: with the licence's running 10.1.0, a minimum of 10.1.5
        /// blocks the offer while 10.0 permits it.
        /// </summary>
        static string UpgradeXml(string LsVersion, string LsReleaseDate, string LsMinimum)
        {
            return "<NewDataSet><upgrade_info><product_id>PROL</product_id><parent_product_id>WISH</parent_product_id>"
                + "<auto_upgrade_allowed>Y</auto_upgrade_allowed><release_date>" + LsReleaseDate + "</release_date><upgrade_version>"
                + LsVersion + "</upgrade_version><min_version_required>" + LsMinimum + "</min_version_required></upgrade_info></NewDataSet>";
        }

        /// <summary>
        /// The ExitCode element is the value the test installer exits with;
        /// TheInstallersExitCodeSetsTheUpgradeStatus maps it to an upgrade status.
        /// </summary>
        static string InstallerXml(int LiExitCode)
        {
            return "<Installer><ExitCode>" + LiExitCode + "</ExitCode></Installer>";
        }

        // The release zip: <release>/Release/WebProlificInstaller.exe (the stand-in in stubs/).
        static void ServeRelease(string LsDir)
        {
            // The entry name carries the folder prefix, so extracting the zip yields
            // WebProlificInstaller-10.2/Release/WebProlificInstaller.exe, the layout the download
            // test expects.
            using (ZipArchive LoZip = ZipFile.Open(Path.Combine(LsDir, FsRelease), ZipArchiveMode.Create))
                LoZip.CreateEntryFromFile(Path.Combine(FsBinDir, "WebProlificInstaller.exe"), "WebProlificInstaller-10.2/Release/WebProlificInstaller.exe");
        }

        // A GetLicenseInfo row of property P1 running 10.1.0; the licence file is served nowhere.
        static void AddLicence(int LiDownload, int LiUpgrade, string LsBackup, string LsInstallerXml)
        {
            // Values fill @p0 to @p4 in order: installer XML, release file name, backup flag, then
            // the download and upgrade schedule numbers. Those numbers are the schedule_seq_no
            // values later found in upgrade_log, for example 6 in the download test.
            TestDb.Exec("insert into sprocdb.license_info (property_id, chain_property_id, installer_info_xml, release_file_name, sa_pwd, "
                + "upgrade_url, upgrade_ftp, upgrade_ftp_user_id, license_info_url, license_info_ftp, backup_ind, property_name, "
                + "schedule_seq_no_download, schedule_seq_no_upgrade, version_no_int, release_date, last_patch_applied_date) values "
                + "('P1', 'CH1', @p0, @p1, '', 'http://127.0.0.1:8089/', 'ftp://127.0.0.1:2121/', 'anonymous', "
                + "'http://127.0.0.1:8089/License.xml', 'ftp://127.0.0.1:2121/License.xml', @p2, 'Test Hotel', @p3, @p4, 101000, "
                + "'2025-12-01', '2026-01-01')", LsInstallerXml, FsRelease, LsBackup, LiDownload, LiUpgrade);
        }

        /// <summary>
        /// Rows are ordered by log_id, so the first and last rows are the first and last entries
        /// written; the tests read these as the start and the final status of a run.
        /// </summary>
        static DataTable UpgradeLog()
        {
            return TestDb.Table("select schedule_seq_no, upgrade_status, upgrade_remarks from sprocdb.upgrade_log order by log_id");
        }

        /// <summary>
        /// LbOnWeb decides which server holds AutoUpgrade.xml. On the web only, the offer is read
        /// at once; on FTP only, the web attempt fails first and exactly one fallback remark must
        /// be logged.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpgradeCheckSavesTheNewerVersionFromTheWebElseFtpAndTheRefusedLicenceIsLogged(bool LbOnWeb)
        {
            Reset();
            File.WriteAllText(Path.Combine(LbOnWeb ? FsWebDir : FsFtpDir, "AutoUpgrade.xml"), UpgradeXml("10.2.0", "2026-03-05", "10.0"));
            // Zero schedule numbers, no backup and empty installer XML mean only the check runs.
            // No server holds License.xml, so the refused-licence message is expected in the log.
            AddLicence(0, 0, "N", "");

            TestSchedule.Tick("I");

            DataTable LdtSaved = TestDb.Table("select product_id, parent_product_id, upgrade_version, xml_data from sprocdb.prm_upgrade_info where property_id = 'P1'");
            Assert.Single(LdtSaved.Rows);
            Assert.Equal("10.2.0", LdtSaved.Rows[0]["upgrade_version"]);
            Assert.Equal("WISH", LdtSaved.Rows[0]["parent_product_id"]);
            // The fallback remark must appear exactly once when the offer was only on FTP, and not
            // at all when it was on the web.
            Assert.Equal(!LbOnWeb, UpgradeLog().Select("upgrade_remarks = 'AutoUpgradeXML Web download failed. Trying FTP download'").Length == 1);
            Assert.Contains("License does not exists. Property Id: P1, Chain Property Id: CH1", TestSchedule.LogText());
        }

        [Fact]
        public void DownloadExtractsTheReleaseAndTheUpgradeRunBacksUpRunsTheInstallerAndRecordsItsStatus()
        {
            Reset();
            File.WriteAllText(Path.Combine(FsWebDir, "AutoUpgrade.xml"), UpgradeXml("10.2.0", "2026-03-05", "10.0"));
            ServeRelease(FsWebDir);
            // The app_offline.htm in the published site must end up in the backups exactly once
            // and be gone after the upgrade.
            Directory.CreateDirectory(Path.Combine(FsPublish, "WISH"));
            File.WriteAllText(Path.Combine(FsPublish, "WISH", "app_offline.htm"), "offline");
            // A backup already in Backups must still be there after the download, so the download
            // must not empty that folder.
            Directory.CreateDirectory(Path.Combine(FsAutoUpgrade, "Backups"));
            File.WriteAllText(Path.Combine(FsAutoUpgrade, "Backups", "sprocdb_earlier.bak"), "kept by the download");
            // Download run 5, upgrade run 6, backups on, and an installer that exits with 0, which
            // maps to success.
            AddLicence(5, 6, "Y", InstallerXml(0));

            TestSchedule.Tick("I");

            string LsRelease = Path.Combine(FsAutoUpgrade, "WebProlificInstaller-10.2");
            // The service's log text is passed as the failure message, so a failed extraction
            // shows what the tick did.
            Assert.True(File.Exists(Path.Combine(LsRelease, "Release", "WebProlificInstaller.exe")), TestSchedule.LogText());
            Assert.True(File.Exists(Path.Combine(FsAutoUpgrade, "Backups", "sprocdb_earlier.bak")));
            string LsBackups = Path.Combine(FsAutoUpgrade, "Backups");
            Assert.Single(Directory.GetFiles(LsBackups, "app_offline.htm", SearchOption.AllDirectories));
            // With backups on, three database dumps are expected in Backups/Device. Each file
            // name's part before its first underscore is the database name, so sprocdb_x.bak must
            // contain the CREATE DATABASE line for sprocdb.
            string[] LsDumps = Directory.GetFiles(Path.Combine(LsBackups, "Device"), "*.bak");
            Assert.Equal(3, LsDumps.Length);
            foreach (string LsDump in LsDumps)
                Assert.Contains("CREATE DATABASE /*!32312 IF NOT EXISTS*/ `" + Path.GetFileName(LsDump).Split('_')[0] + "`", File.ReadAllText(LsDump));
            // The installer settings are expected to be written beside the Release folder, exactly
            // as stored on the licence row.
            Assert.Equal(InstallerXml(0), File.ReadAllText(Path.Combine(LsRelease, "WebProlificInstaller.xml")));
            // Only run 6's rows are taken. The first is the U written when the upgrade starts and
            // the last is the final C with its success remark.
            DataRow[] LdrStatus = UpgradeLog().Select("schedule_seq_no = 6");
            Assert.Equal("U", LdrStatus[0]["upgrade_status"]);
            Assert.Equal("C Upgrade process Success", LdrStatus[LdrStatus.Length - 1]["upgrade_status"] + " " + LdrStatus[LdrStatus.Length - 1]["upgrade_remarks"]);
            Assert.False(File.Exists(Path.Combine(FsPublish, "WISH", "app_offline.htm")));
        }

        // A first dump that fails on Backups\Device is retried into Backups itself; the next backup run starts on the device again.
        [Fact]
        public void AFailedDatabaseBackupRetriedWithSuccessReportsSuccessAndTheNextRunUsesTheDevice()
        {
            Reset();
            string LsBackups = Path.Combine(FsAutoUpgrade, "Backups"), LsDevice = Path.Combine(LsBackups, "Device");
            // A directory named like the sprocdb dump makes writing that file in Device fail,
            // which forces the retry into Backups itself.
            Directory.CreateDirectory(Path.Combine(LsDevice, "sprocdb_T.bak"));
            Directory.CreateDirectory(FsPublish);
            // The property, run number and publish folder are set directly, because the backup
            // methods are called here without a tick.
            PelneLin LoService = new PelneLin(new[] { "I" }) { UpgradePropertyID = "P1", schedule_seq_no = 6, FsPublishFolder = FsPublish };

            Assert.True(LoService.fBackupDB("", LsBackups, "T"));
            // The retried run still writes all three dumps, each ending in _T.bak, straight into
            // Backups.
            Assert.Equal(3, Directory.GetFiles(LsBackups, "*_T.bak").Length);

            Assert.True(LoService.fBackUpFiles(FsAutoUpgrade + "/", "master"));
            // GetFiles lists files only, so the blocking directory is not counted; the single
            // match is the new dump written on the device this time.
            Assert.Single(Directory.GetFiles(LsDevice, "sprocdb_*.bak"));
        }

        // GetAutoUpgradeXML against a running 10.1.0 whose last patch was applied on 1 January 2026.
        [Theory]
        [InlineData("10.2.0", "2026-03-05", "10.0", true)]     // a newer version
        [InlineData("10.1.0", "2026-03-05", "10.0", true)]     // the same version released after the last patch
        [InlineData("10.1.0", "2025-12-01", "10.0", false)]    // the same version released before it
        [InlineData("10.2.0", "2026-03-05", "10.1.5", false)]  // the running version is below min_version_required
        public void ANewerVersionOrALaterReleaseIsSavedWhenTheMinimumIsMet(string LsVersion, string LsReleaseDate, string LsMinimum, bool LbSaved)
        {
            Reset();
            File.WriteAllText(Path.Combine(FsWebDir, "AutoUpgrade.xml"), UpgradeXml(LsVersion, LsReleaseDate, LsMinimum));

            // Each case's offer is compared with the running version 101000 and the last patch
            // date. The call is expected to return true in all four cases, so only the saved row
            // count tells them apart.
            Assert.True(new PelneLin(new[] { "I" }).GetAutoUpgradeXML("P1", 101000, new DateTime(2026, 1, 1),
                ConfigurationManager.AppSettings["autoupgrade_ftp_patch"], "anonymous", "", FsInstaller, "AutoUpgrade.xml",
                ConfigurationManager.AppSettings["autoupgrade_url_patch"], "", ""));

            Assert.Equal(LbSaved ? 1 : 0, TestDb.Table("select * from sprocdb.prm_upgrade_info").Rows.Count);
        }

        /// <summary>
        /// Exit codes 0, 2 and 3 end the run as C with different remarks, and 1 and 99 end it as E.
        /// Any other code, here 7, ends it as E with the code in the remark.
        /// </summary>
        [Theory]
        [InlineData(0, "C", "Upgrade process Success")]
        [InlineData(1, "E", "Error : Installer could not proceed")]
        [InlineData(2, "C", "Upgraded with errors. Check log at client site")]
        [InlineData(3, "C", "Upgraded with error in Publish Copy. Check log at client site")]
        [InlineData(99, "E", "Upgrade failed and Rollback done")]
        [InlineData(7, "E", "Error : Installer exited with code 7")]
        public void TheInstallersExitCodeSetsTheUpgradeStatus(int LiExitCode, string LsStatus, string LsRemarks)
        {
            Reset();
            // The release is laid out by hand where a download would extract it, so only the
            // installer run is exercised.
            string LsRelease = Path.Combine(FsAutoUpgrade, "WebProlificInstaller-10.2", "Release");
            Directory.CreateDirectory(LsRelease);
            File.Copy(Path.Combine(FsBinDir, "WebProlificInstaller.exe"), Path.Combine(LsRelease, "WebProlificInstaller.exe"));
            PelneLin LoService = new PelneLin(new[] { "I" }) { UpgradePropertyID = "P1", schedule_seq_no = 6, FsPublishFolder = FsPublish, Fsinstaller_info_xml = InstallerXml(LiExitCode) };

            // The call returns true for every exit code, so the outcome is read from the last
            // upgrade_log row instead.
            Assert.True(LoService.fStartUpgrade("P1", "0", 6, FsInstaller, FsRelease, "N"));

            DataTable LdtLog = UpgradeLog();
            Assert.Equal(LsStatus + " " + LsRemarks, LdtLog.Rows[LdtLog.Rows.Count - 1]["upgrade_status"] + " " + LdtLog.Rows[LdtLog.Rows.Count - 1]["upgrade_remarks"]);
        }
    }
}
