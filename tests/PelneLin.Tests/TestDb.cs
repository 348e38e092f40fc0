// Test helper: plain SQL through the service's own connection (Common.GetConnection) to the database stand-in.
using System.Data;
using System.Data.SqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelneLin.Tests
{
    /// <summary>
    /// Opens a fresh connection for each call; the assembly-wide attribute above runs the tests one
    /// at a time, as they all share these tables.
    /// </summary>
    static class TestDb
    {
        public static void Exec(string LsSql, params object[] LoValues)
        {
            // Open is called explicitly because ExecuteNonQuery needs an open connection; both
            // using blocks dispose the command and the connection even if the statement throws.
            using (SqlConnection LoConn = new Common().GetConnection("", ""))
            using (SqlCommand LoCmd = Command(LoConn, LsSql, LoValues))
            {
                LoConn.Open();
                LoCmd.ExecuteNonQuery();
            }
        }

        public static DataTable Table(string LsSql, params object[] LoValues)
        {
            DataTable LdtResult = new DataTable();
            using (SqlConnection LoConn = new Common().GetConnection("", ""))
            using (SqlCommand LoCmd = Command(LoConn, LsSql, LoValues))
                new SqlDataAdapter(LoCmd).Fill(LdtResult);
            return LdtResult;
        }

        // Values are passed as @p0, @p1 ...
        static SqlCommand Command(SqlConnection LoConn, string LsSql, object[] LoValues)
        {
            SqlCommand LoCmd = new SqlCommand(LsSql, LoConn);
            // Value i is bound to @p followed by i, so Exec("delete from t where a = @p0 and b =
            // @p1", 5, "x") binds 5 and "x"; AddWithValue infers each parameter type from its
            // value.
            for (int LiIndex = 0; LiIndex < LoValues.Length; LiIndex++)
                LoCmd.Parameters.AddWithValue("@p" + LiIndex, LoValues[LiIndex]);
            return LoCmd;
        }
    }
}
