// The database stand-in, reached through the service's own UpdateService as the jobs reach it.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Xunit;

namespace PelneLin.Tests
{
    /// <summary>
    /// Drives the service's database calls through UpdateService and checks their results by
    /// reading the tables back through TestDb. Each test keeps to its own property id (DBT1, DBT2,
    /// DBT3) and deletes the log rows it made, so the tests never count one another's rows. The
    /// reader-failure tests break the database on purpose, by renaming the master view or replacing
    /// the schedule procedure with one that raises an error. They then restore it in a finally
    /// block from the definition saved beforehand. The closing tests read the reader's non-public
    /// Connection property by reflection to see what closing the reader does to it.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so this service is never shared between
        /// tests.
        /// </summary>
        UpdateService FoService = new UpdateService();

        [Fact]
        public void NamedParametersReachTheProcedureAndAnOmittedOneIsNull()
        {
            // Clears rows left by an earlier run first, so Assert.Single below counts only the row
            // this call writes.
            TestDb.Exec("delete from sprocdb.scheduler_log where property_id = 'DBT1'");
            // The arguments fill sequence_no, process_status and process_message; download_link is
            // not among them, so the test expects DBNull in that column.
            FoService.InsertSchedulerLog("DBT1", 41, "F", "no data");

            DataTable LdtLog = TestDb.Table("select sequence_no, process_status, process_message, download_link from sprocdb.scheduler_log where property_id = 'DBT1'");
            Assert.Single(LdtLog.Rows);
            Assert.Equal(41, LdtLog.Rows[0]["sequence_no"]);
            Assert.Equal("F", LdtLog.Rows[0]["process_status"]);
            Assert.Equal("no data", LdtLog.Rows[0]["process_message"]);
            Assert.Equal(DBNull.Value, LdtLog.Rows[0]["download_link"]);
        }

        [Fact]
        public void EachStatementOfTheReportScriptFillsItsOwnTypedTable()
        {
            // The script holds two statements split by a semicolon, so two tables are expected,
            // with decimal, datetime and binary columns keeping their database types instead of
            // arriving as strings.
            DataSet LdsData = FoService.GenerateSchedulerProcess("DBT2", 42, "RPT1",
                "select 7 as qty, cast(2.50 as decimal(10,2)) as rate, 'Suite' as room; select cast('2026-03-05 10:30:00' as datetime) as arrival, cast(x'0102' as binary(2)) as pic",
                "U1", "F1", "VO1", "");

            Assert.Equal(2, LdsData.Tables.Count);
            Assert.Equal(typeof(decimal), LdsData.Tables[0].Columns["rate"].DataType);
            Assert.Equal("Suite", LdsData.Tables[0].Rows[0]["room"]);
            Assert.Equal(new DateTime(2026, 3, 5, 10, 30, 0), LdsData.Tables[1].Rows[0]["arrival"]);
            Assert.Equal(new byte[] { 1, 2 }, (byte[])LdsData.Tables[1].Rows[0]["pic"]);
            // run_date >= curdate() keeps log rows from earlier days with the same property and
            // sequence out of the count.
            Assert.Single(TestDb.Table("select * from sprocdb.scheduler_log where property_id = 'DBT2' and sequence_no = 42 and run_date >= curdate()").Rows);
            TestDb.Exec("delete from sprocdb.scheduler_log where property_id = 'DBT2'");
        }

        [Fact]
        public void AFailingCallSurfacesAsSqlExceptionWithTheDatabaseMessage()
        {
            // The query names a table that does not exist; the database's own error text, which
            // includes the table name, must come back inside the SqlException.
            SqlException LoError = Assert.Throws<SqlException>(() =>
                FoService.GenerateSchedulerProcess("DBT3", 43, "RPT1", "select * from sprocdb.no_such_table", "U1", "F1", "VO1", ""));
            Assert.Contains("no_such_table", LoError.Message);
            TestDb.Exec("delete from sprocdb.scheduler_log where property_id = 'DBT3'");
        }

        // A reader call that fails (the database list's view or the schedule procedure gone) throws, not a null reader.
        [Theory]
        [InlineData("DatabaseList", "sysdatabases")]
        [InlineData("SchedulerDetails", "Scheduler table is locked")]
        public void AFailingReaderCallSurfacesAsSqlExceptionWithTheDatabaseMessage(string LsCall, string LsMessage)
        {
            // Saves the current create statement so that the finally block can rebuild the
            // procedure after the test replaces it.
            string LsSuiteProc = (string)TestDb.Table("show create procedure sprocdb.get_scheduler_details").Rows[0]["Create Procedure"];
            try
            {
                // SQLSTATE 45000 is the user-defined error class, so the SIGNAL fails every call
                // with exactly the message checked below.
                TestDb.Exec(LsCall == "DatabaseList" ? "rename table master.sysdatabases to master.sysdatabases_off" : "drop procedure sprocdb.get_scheduler_details; " +
                    "create procedure sprocdb.get_scheduler_details() signal sqlstate '45000' set message_text = 'Scheduler table is locked'");
                SqlException LoError = Assert.Throws<SqlException>(() => LsCall == "DatabaseList" ? FoService.GetDatabaseList() : FoService.fGetSchedulerDetails());
                Assert.Contains(LsMessage, LoError.Message);
            }
            finally
            {
                // The use sprocdb before the saved statement makes the rebuilt procedure land in
                // that schema again.
                TestDb.Exec(LsCall == "DatabaseList" ? "rename table master.sysdatabases_off to master.sysdatabases" : "drop procedure sprocdb.get_scheduler_details; use sprocdb; " + LsSuiteProc);
            }
        }

        // The database list or the due schedules, read and closed by the caller, close their connection with them.
        [Theory]
        [InlineData("DatabaseList")]
        [InlineData("SchedulerDetails")]
        public void AReaderClosedByItsCallerClosesItsConnection(string LsCall)
        {
            SqlDataReader LdrRows = LsCall == "DatabaseList" ? FoService.GetDatabaseList() : FoService.fGetSchedulerDetails();
            // The connection object is kept so that its state can still be checked after the
            // reader that holds it is closed.
            SqlConnection LoConnection = (SqlConnection)typeof(SqlDataReader).GetProperty("Connection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(LdrRows);
            // Reads every row before closing, as a caller working through the list would.
            while (LdrRows.Read()) { }
            LdrRows.Close();
            Assert.Equal(ConnectionState.Closed, LoConnection.State);
        }
    }
}
