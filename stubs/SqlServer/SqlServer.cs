// Stand-in for SQL Server: a TDS 7.4 front for System.Data.SqlClient; every request runs in MariaDB through MySqlConnector.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using MySqlConnector;

class SqlServer
{
    public static string MsMariaDb;
    // Parameter names of each procedure ("db.name"), in the procedure's order.
    public static ConcurrentDictionary<string, string[]> MoProcParams = new ConcurrentDictionary<string, string[]>();

    static void Main(string[] args)
    {
        string LsSettings = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json");
        JsonElement LoSettings = JsonDocument.Parse(File.ReadAllText(LsSettings)).RootElement;
        MsMariaDb = LoSettings.GetProperty("MariaDb").GetString();
        // The listener is bound to the loopback address only, so only clients on this machine can
        // connect, whereas SQL Server can take connections from other hosts.
        TcpListener LoListener = new TcpListener(IPAddress.Loopback, LoSettings.GetProperty("Port").GetInt32());
        LoListener.Start();
        Console.WriteLine("SQL Server stand-in listening on " + LoListener.LocalEndpoint);
        while (true)
        {
            TcpClient LoClient = LoListener.AcceptTcpClient();
            new Thread(() => new TdsSession(LoClient).Run()) { IsBackground = true }.Start();
        }
    }
}

// An error with SQL Server's number for it.
class TdsException : Exception
{
    public int MiNumber;
    public TdsException(int LiNumber, string LsMessage) : base(LsMessage) { MiNumber = LiNumber; }
}

// One client connection: reads TDS messages, answers each with one tabular-result message.
class TdsSession
{
    static readonly byte[] MbCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
    TcpClient MoClient;
    NetworkStream MoStream;
    MySqlConnection MoDb;
    string MsLoginDb = "";
    int MiPacketSize = 4096;
    MemoryStream MoOut = new MemoryStream();
    BinaryWriter MoW;

    public TdsSession(TcpClient LoClient)
    {
        MoClient = LoClient;
        MoClient.NoDelay = true;
        MoStream = LoClient.GetStream();
        MoW = new BinaryWriter(MoOut);
    }

    public void Run()
    {
        try
        {
            byte LbType, LbStatus;
            byte[] LbData;
            while ((LbData = ReadMessage(out LbType, out LbStatus)) != null)
            {
                if ((LbStatus & 0x18) != 0 && MoDb != null)
                {
                    // Connection reset of a pooled connection (sp_reset_connection).
                    MoDb.ResetConnectionAsync().GetAwaiter().GetResult();
                    if (MsLoginDb != "") MoDb.ChangeDatabase(MsLoginDb);
                    Token(0xE3, w => { w.Write((byte)18); w.Write((byte)0); w.Write((byte)0); });
                }
                // Attention (0x06) only gets its acknowledging DONE, because each request runs to
                // its end before the next message is read; nothing is cancelled, unlike in SQL
                // Server.
                if (LbType == 0x12) PreLogin();
                else if (LbType == 0x10) Login(LbData);
                else if (LbType == 0x06) Done(0xFD, 0x20, 0, 0);
                else Request(LbData, LbType);
                Send();
            }
        }
        catch (EndOfStreamException) { }
        catch (Exception Ex) { Console.WriteLine("connection ended: " + Ex.Message); }
        finally
        {
            if (MoDb != null) MoDb.Dispose();
            MoClient.Close();
        }
    }

    /// <summary>
    /// Encryption is never offered, so a client that requires it (Encrypt=true) is refused here,
    /// whereas SQL Server negotiates TLS.
    /// </summary>
    void PreLogin()
    {
        // VERSION, ENCRYPTION (ENCRYPT_NOT_SUP), INSTOPT, MARS, TERMINATOR.
        MoW.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
            15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
    }

    void Login(byte[] LbData)
    {
        // Only the packet size and the database are taken from LOGIN7. The login name and password
        // are never checked, and every session opens MariaDB with the account from settings,
        // whereas SQL Server authenticates each login.
        int LiSize = BitConverter.ToInt32(LbData, 8);
        string LsOld = MiPacketSize.ToString();
        if (LiSize >= 512) MiPacketSize = Math.Min(LiSize, 32767);
        MsLoginDb = Encoding.Unicode.GetString(LbData, BitConverter.ToUInt16(LbData, 68), BitConverter.ToUInt16(LbData, 70) * 2);
        try
        {
            MoDb = new MySqlConnection(SqlServer.MsMariaDb);
            MoDb.Open();
            if (MsLoginDb != "") MoDb.ChangeDatabase(MsLoginDb);
        }
        catch (Exception Ex)
        {
            Error(18456, "Login failed: " + Ex.Message, 14);
            Done(0xFD, 2, 0, 0);
            return;
        }
        Token(0xAD, w =>
        {
            w.Write((byte)1);
            w.Write(new[] { LbData[7], LbData[6], LbData[5], LbData[4] });   // the client's TDS version, high byte first
            BVarChar(w, "Microsoft SQL Server");
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        });
        Token(0xE3, w => { w.Write((byte)1); BVarChar(w, MsLoginDb); BVarChar(w, "master"); });
        Token(0xE3, w => { w.Write((byte)7); w.Write((byte)5); w.Write(MbCollation); w.Write((byte)0); });
        Token(0xE3, w => { w.Write((byte)4); BVarChar(w, MiPacketSize.ToString()); BVarChar(w, LsOld); });
        Done(0xFD, 0, 0, 0);
    }

    // SQL batch (type 1) or RPC (type 3); a MariaDB error becomes an ERROR token.
    void Request(byte[] LbData, byte LbType)
    {
        bool LbProc = LbType == 0x03;
        long LiCount = -1;
        try
        {
            // Transaction manager requests, which SqlClient sends for BeginTransaction, and bulk
            // load are refused with error 50000, whereas SQL Server runs them.
            if (LbType != 0x01 && !LbProc) throw new Exception("TDS message type " + LbType + " is not supported.");
            int LiPos = BitConverter.ToInt32(LbData, 0);   // past ALL_HEADERS
            if (!LbProc)
            {
                // The batch reaches MariaDB unchanged apart from MapNames, so T-SQL that MariaDB
                // does not understand fails there with a MariaDB error.
                string LsSql = Encoding.Unicode.GetString(LbData, LiPos, LbData.Length - LiPos);
                Console.WriteLine("batch: " + LsSql);
                LiCount = Query(LsSql, new List<KeyValuePair<string, object>>(), false);
            }
            else
            {
                string LsProc;
                int LiNameLen = BitConverter.ToUInt16(LbData, LiPos);
                LiPos += 2;
                if (LiNameLen == 0xFFFF)
                {
                    // Of the numbered system procedures only sp_executesql (10) is run; others,
                    // such as sp_prepexec, end in error 2812 from Call.
                    LsProc = BitConverter.ToUInt16(LbData, LiPos) == 10 ? "sp_executesql" : "procedure id " + BitConverter.ToUInt16(LbData, LiPos);
                    LiPos += 2;
                }
                else
                {
                    LsProc = Encoding.Unicode.GetString(LbData, LiPos, LiNameLen * 2);
                    LiPos += LiNameLen * 2;
                }
                LiPos += 2;   // option flags
                List<KeyValuePair<string, object>> LoParams = new List<KeyValuePair<string, object>>();
                while (LiPos < LbData.Length && LbData[LiPos] < 0x80)
                {
                    string LsName = Encoding.Unicode.GetString(LbData, LiPos + 1, LbData[LiPos] * 2);
                    LiPos += 2 + LbData[LiPos] * 2;   // name and status flags
                    LoParams.Add(new KeyValuePair<string, object>(LsName.TrimStart('@'), ReadValue(LbData, ref LiPos)));
                }
                Console.WriteLine("rpc: " + LsProc + " " + string.Join(", ", LoParams.Select(p => p.Key + "=" + (p.Value ?? "NULL"))));
                // The parameter declarations in sp_executesql's second argument are skipped, and
                // the values are bound with the types they arrived in.
                if (LsProc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    LiCount = Query((string)LoParams[0].Value, LoParams.Skip(2).ToList(), true);
                else
                    LiCount = Call(LsProc, LoParams);
                // The return status is always 0 and output parameter values are never sent back,
                // whereas SQL Server returns the procedure's RETURN value and its OUTPUT
                // parameters.
                MoW.Write((byte)0x79);   // RETURNSTATUS
                MoW.Write(0);
            }
        }
        catch (Exception Ex)
        {
            Console.WriteLine("error: " + Ex.Message);
            // MariaDB's own error numbers are passed on. For example, a duplicate key gives 1062
            // where SQL Server gives 2627.
            Error(Ex is MySqlException LoEx ? LoEx.Number : Ex is TdsException LoTds ? LoTds.MiNumber : 50000, Ex.Message, 16);
            Done(LbProc ? 0xFE : 0xFD, 2, 0, 0);
            return;
        }
        Done(LbProc ? 0xFE : 0xFD, LiCount >= 0 ? 0x10 : 0, 0, Math.Max(LiCount, 0));
    }

    // Maps db..name and db.dbo.name to MariaDB's db.name.
    static string MapNames(string LsText)
    {
        return Regex.Replace(LsText.Replace("[", "").Replace("]", ""), @"\b(\w+)\.(?:dbo)?\.(?=\w)", "$1.", RegexOptions.IgnoreCase);
    }

    long Query(string LsSql, List<KeyValuePair<string, object>> LoParams, bool LbProc)
    {
        MySqlCommand LoCmd = new MySqlCommand(MapNames(LsSql), MoDb);
        foreach (KeyValuePair<string, object> LoParam in LoParams) LoCmd.Parameters.AddWithValue("@" + LoParam.Key, LoParam.Value ?? DBNull.Value);
        Match LoBackup = Regex.Match(LsSql, @"^\s*BACKUP\s+DATABASE\s+(\S+)\s+TO\s+DISK\s*=\s*(.+?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (LoBackup.Success) return Backup(Argument(LoBackup.Groups[1].Value, LoCmd), Argument(LoBackup.Groups[2].Value, LoCmd));
        return Results(LoCmd, LbProc);
    }

    // A procedure call: parameters by name, in the procedure's own order; the ones left out are NULL.
    long Call(string LsProc, List<KeyValuePair<string, object>> LoParams)
    {
        string[] LsParts = MapNames(LsProc).Split('.');
        string LsName = LsParts[LsParts.Length - 1];
        string LsDb = LsParts.Length > 1 ? LsParts[0] : Convert.ToString(new MySqlCommand("SELECT DATABASE()", MoDb).ExecuteScalar());
        string LsKey = (LsDb + "." + LsName).ToLowerInvariant();
        string[] LsNames;
        if (!SqlServer.MoProcParams.TryGetValue(LsKey, out LsNames))
        {
            MySqlCommand LoLookup = new MySqlCommand("SELECT p.PARAMETER_NAME FROM information_schema.ROUTINES r LEFT JOIN information_schema.PARAMETERS p ON p.SPECIFIC_SCHEMA = r.ROUTINE_SCHEMA AND p.SPECIFIC_NAME = r.ROUTINE_NAME AND p.ROUTINE_TYPE = r.ROUTINE_TYPE WHERE r.ROUTINE_SCHEMA = @db AND r.ROUTINE_NAME = @name AND r.ROUTINE_TYPE = 'PROCEDURE' ORDER BY p.ORDINAL_POSITION", MoDb);
            LoLookup.Parameters.AddWithValue("@db", LsDb);
            LoLookup.Parameters.AddWithValue("@name", LsName);
            List<string> LoNames = new List<string>();
            bool LbFound = false;
            using (MySqlDataReader LoReader = LoLookup.ExecuteReader())
                while (LoReader.Read())
                {
                    LbFound = true;
                    if (!LoReader.IsDBNull(0)) LoNames.Add(LoReader.GetString(0));
                }
            if (!LbFound) throw new TdsException(2812, "Could not find stored procedure '" + LsProc + "'.");
            // The list is cached for the life of the process, so a procedure whose parameters
            // change after its first call keeps the old list until a restart.
            LsNames = SqlServer.MoProcParams[LsKey] = LoNames.ToArray();
        }
        foreach (KeyValuePair<string, object> LoParam in LoParams)
            if (!LsNames.Contains(LoParam.Key, StringComparer.OrdinalIgnoreCase))
                throw new TdsException(8145, "@" + LoParam.Key + " is not a parameter for procedure " + LsName + ".");
        // A left-out parameter is passed as NULL, whereas SQL Server would use its declared
        // default or report error 201 when it has none.
        MySqlCommand LoCmd = new MySqlCommand("CALL `" + LsDb + "`.`" + LsName + "`(" + string.Join(", ", LsNames.Select((s, i) => "@p" + i)) + ")", MoDb);
        for (int LiIndex = 0; LiIndex < LsNames.Length; LiIndex++)
            LoCmd.Parameters.AddWithValue("@p" + LiIndex, LoParams.FirstOrDefault(p => p.Key.Equals(LsNames[LiIndex], StringComparison.OrdinalIgnoreCase)).Value ?? DBNull.Value);
        return Results(LoCmd, true);
    }

    // Sends every result set as COLMETADATA, ROWs and DONE/DONEINPROC; gives the rows affected.
    long Results(MySqlCommand LoCmd, bool LbProc)
    {
        using (MySqlDataReader LoReader = LoCmd.ExecuteReader())
        {
            do
            {
                int LiFields = LoReader.FieldCount;
                if (LiFields == 0) continue;
                DbColumn[] LoColumns = LoReader.GetColumnSchema().ToArray();
                TypeCode[] LoCodes = new TypeCode[LiFields];
                int[] LiScales = new int[LiFields];
                MoW.Write((byte)0x81);
                MoW.Write((ushort)LiFields);
                for (int LiCol = 0; LiCol < LiFields; LiCol++)
                {
                    Type LoType = LoReader.GetFieldType(LiCol);
                    LoCodes[LiCol] = LoType == typeof(byte[]) ? TypeCode.Object : Type.GetTypeCode(LoType) is TypeCode.Object or TypeCode.Char or TypeCode.DBNull ? TypeCode.String : Type.GetTypeCode(LoType);
                    MoW.Write(0);            // user type
                    MoW.Write((ushort)1);    // nullable
                    LiScales[LiCol] = TypeInfo(LoCodes[LiCol], LoColumns[LiCol]);
                    BVarChar(MoW, LoReader.GetName(LiCol));
                }
                long LiRows = 0;
                while (LoReader.Read())
                {
                    MoW.Write((byte)0xD1);
                    for (int LiCol = 0; LiCol < LiFields; LiCol++)
                        Value(LoCodes[LiCol], LiScales[LiCol], LoReader.IsDBNull(LiCol) ? null : LoReader.GetValue(LiCol));
                    LiRows++;
                }
                Done(LbProc ? 0xFF : 0xFD, 0x11, 0xC1, LiRows);
            } while (LoReader.NextResult());
            return LoReader.RecordsAffected;
        }
    }

    // TYPE_INFO of a result column; gives the decimal scale.
    int TypeInfo(TypeCode LoCode, DbColumn LoColumn)
    {
        switch (LoCode)
        {
            case TypeCode.Boolean: MoW.Write(new byte[] { 0x68, 1 }); return 0;
            case TypeCode.Byte: MoW.Write(new byte[] { 0x26, 1 }); return 0;
            case TypeCode.SByte: case TypeCode.Int16: MoW.Write(new byte[] { 0x26, 2 }); return 0;
            case TypeCode.UInt16: case TypeCode.Int32: MoW.Write(new byte[] { 0x26, 4 }); return 0;
            case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64: MoW.Write(new byte[] { 0x26, 8 }); return 0;
            case TypeCode.Single: MoW.Write(new byte[] { 0x6D, 4 }); return 0;
            case TypeCode.Double: MoW.Write(new byte[] { 0x6D, 8 }); return 0;
            // Every DateTime value is declared datetime and rounded to 1/300 second, whereas SQL
            // Server sends date and datetime2 columns as their own types.
            case TypeCode.DateTime: MoW.Write(new byte[] { 0x6F, 8 }); return 0;
            case TypeCode.Object: MoW.Write(new byte[] { 0xA5, 0xFF, 0xFF }); return 0;
            case TypeCode.Decimal:
                int LiPrecision = Math.Min(LoColumn.NumericPrecision ?? 38, 38);
                int LiScale = Math.Min(LoColumn.NumericScale ?? 0, Math.Min(LiPrecision, 28));
                MoW.Write(new byte[] { 0x6A, 17, (byte)Math.Max(LiPrecision, 1), (byte)LiScale });
                return LiScale;
            // All remaining columns, text included, are declared nvarchar(max), so a client sees
            // no column length, unlike SQL Server's nvarchar(n) and varchar(n).
            default: MoW.Write(new byte[] { 0xE7, 0xFF, 0xFF }); MoW.Write(MbCollation); return 0;
        }
    }

    void Value(TypeCode LoCode, int LiScale, object LoValue)
    {
        if (LoValue == null)
        {
            if (LoCode == TypeCode.String || LoCode == TypeCode.Object) MoW.Write(ulong.MaxValue);
            else MoW.Write((byte)0);
            return;
        }
        switch (LoCode)
        {
            case TypeCode.Boolean: MoW.Write((byte)1); MoW.Write((bool)LoValue); break;
            case TypeCode.Byte: MoW.Write((byte)1); MoW.Write((byte)LoValue); break;
            case TypeCode.SByte: case TypeCode.Int16: MoW.Write((byte)2); MoW.Write(Convert.ToInt16(LoValue)); break;
            case TypeCode.UInt16: case TypeCode.Int32: MoW.Write((byte)4); MoW.Write(Convert.ToInt32(LoValue)); break;
            case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64: MoW.Write((byte)8); MoW.Write(Convert.ToInt64(LoValue)); break;
            case TypeCode.Single: MoW.Write((byte)4); MoW.Write((float)LoValue); break;
            case TypeCode.Double: MoW.Write((byte)8); MoW.Write((double)LoValue); break;
            case TypeCode.DateTime:
                DateTime LdValue = (DateTime)LoValue;
                int LiDays = (LdValue.Date - new DateTime(1900, 1, 1)).Days;
                long LiTicks = (long)Math.Round(LdValue.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                if (LiTicks >= 300L * 86400) { LiDays++; LiTicks = 0; }
                MoW.Write((byte)8); MoW.Write(LiDays); MoW.Write((uint)LiTicks);
                break;
            case TypeCode.Decimal:
                decimal LdDecimal = Math.Round((decimal)LoValue, LiScale);
                byte[] LbMagnitude = new byte[16];
                byte[] LbDigits = BigInteger.Parse(Math.Abs(LdDecimal).ToString("F" + LiScale, CultureInfo.InvariantCulture).Replace(".", "")).ToByteArray(true, false);
                Array.Copy(LbDigits, LbMagnitude, Math.Min(16, LbDigits.Length));
                MoW.Write((byte)17); MoW.Write((byte)(LdDecimal < 0 ? 0 : 1)); MoW.Write(LbMagnitude);
                break;
            case TypeCode.Object: Plp((byte[])LoValue); break;
            default:
                Plp(Encoding.Unicode.GetBytes(LoValue is DateTime LdText ? LdText.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(LoValue, CultureInfo.InvariantCulture)));
                break;
        }
    }

    void Plp(byte[] LbValue)
    {
        MoW.Write((ulong)LbValue.Length);
        if (LbValue.Length > 0) { MoW.Write(LbValue.Length); MoW.Write(LbValue); }
        MoW.Write(0);
    }

    // The value of an RPC parameter: TYPE_INFO and data.
    static object ReadValue(byte[] b, ref int p)
    {
        byte LbType = b[p++];
        if (LbType == 0x1F) return null;   // NULLTYPE
        if (LbType == 0xA5 || LbType == 0xA7 || LbType == 0xAD || LbType == 0xAF || LbType == 0xE7 || LbType == 0xEF)
        {
            int LiMax = BitConverter.ToUInt16(b, p);
            p += 2;
            bool LbText = LbType != 0xA5 && LbType != 0xAD;
            if (LbText) p += 5;   // collation
            byte[] LbValue;
            if (LiMax == 0xFFFF)
            {
                ulong LiTotal = BitConverter.ToUInt64(b, p);
                p += 8;
                if (LiTotal == ulong.MaxValue) return null;
                MemoryStream LoChunks = new MemoryStream();
                for (int LiLen = BitConverter.ToInt32(b, p); LiLen > 0; LiLen = BitConverter.ToInt32(b, p))
                {
                    LoChunks.Write(b, p + 4, LiLen);
                    p += 4 + LiLen;
                }
                p += 4;
                LbValue = LoChunks.ToArray();
            }
            else
            {
                int LiLen = BitConverter.ToUInt16(b, p);
                p += 2;
                if (LiLen == 0xFFFF) return null;
                LbValue = b[p..(p + LiLen)];
                p += LiLen;
            }
            if (!LbText) return LbValue;
            return (LbType >= 0xE7 ? Encoding.Unicode : Encoding.Latin1).GetString(LbValue);
        }
        if (LbType == 0x22 || LbType == 0x23 || LbType == 0x63)   // image, text, ntext
        {
            p += LbType == 0x22 ? 4 : 9;
            int LiLen = BitConverter.ToInt32(b, p);
            p += 4;
            if (LiLen == -1) return null;
            byte[] LbValue = b[p..(p + LiLen)];
            p += LiLen;
            return LbType == 0x22 ? LbValue : (LbType == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(LbValue);
        }
        // INTN, BITN, FLTN, DECIMALN/NUMERICN, DATETIMN: max length [precision, scale], then length and data.
        p++;
        int LiScale = 0;
        if (LbType == 0x6A || LbType == 0x6C) { LiScale = b[p + 1]; p += 2; }
        int LiSize = b[p++];
        int s = p;
        p += LiSize;
        if (LiSize == 0) return null;
        switch (LbType)
        {
            case 0x26: return LiSize == 1 ? b[s] : LiSize == 2 ? BitConverter.ToInt16(b, s) : LiSize == 4 ? BitConverter.ToInt32(b, s) : (object)BitConverter.ToInt64(b, s);
            case 0x68: return b[s] != 0;
            case 0x6D: return LiSize == 4 ? BitConverter.ToSingle(b, s) : (object)BitConverter.ToDouble(b, s);
            case 0x6A: case 0x6C:
                byte[] LbMagnitude = new byte[16];
                Array.Copy(b, s + 1, LbMagnitude, 0, LiSize - 1);
                return new decimal(BitConverter.ToInt32(LbMagnitude, 0), BitConverter.ToInt32(LbMagnitude, 4), BitConverter.ToInt32(LbMagnitude, 8), b[s] == 0, (byte)LiScale);
            case 0x6F:
                if (LiSize == 4) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, s)).AddMinutes(BitConverter.ToUInt16(b, s + 2));
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, s)).AddTicks(BitConverter.ToUInt32(b, s + 4) * 100000L / 3);
            default: throw new Exception("Parameter type 0x" + LbType.ToString("X2") + " is not supported.");
        }
    }

    // A name in the text, or the value of an @parameter.
    static string Argument(string LsText, MySqlCommand LoCmd)
    {
        if (LsText.StartsWith("@")) return Convert.ToString(LoCmd.Parameters[LsText].Value);
        return Regex.Replace(LsText, @"^N?'(.*)'$", "$1");
    }

    // BACKUP DATABASE: a dump of that database written to that file by mariadb-dump.
    static long Backup(string LsDb, string LsFile)
    {
        string LsUnix = LsFile.Replace('\\', '/');
        if (LsUnix != LsFile && Directory.Exists(Path.GetDirectoryName(LsUnix))) LsFile = LsUnix;
        MySqlConnectionStringBuilder LoSettings = new MySqlConnectionStringBuilder(SqlServer.MsMariaDb);
        ProcessStartInfo LoStart = new ProcessStartInfo("mariadb-dump") { RedirectStandardError = true };
        foreach (string LsArg in new[] { "-h", LoSettings.Server, "-P", LoSettings.Port.ToString(), "-u", LoSettings.UserID, "--routines", "--result-file=" + LsFile, "--databases", LsDb })
            LoStart.ArgumentList.Add(LsArg);
        LoStart.Environment["MYSQL_PWD"] = LoSettings.Password;
        using (Process LoDump = Process.Start(LoStart))
        {
            string LsError = LoDump.StandardError.ReadToEnd();
            LoDump.WaitForExit();
            if (LoDump.ExitCode != 0) throw new Exception("BACKUP DATABASE is terminating abnormally. " + LsError.Trim());
        }
        return -1;
    }

    void Error(int LiNumber, string LsMessage, byte LbClass)
    {
        if (LsMessage.Length > 4000) LsMessage = LsMessage.Substring(0, 4000);
        Token(0xAA, w =>
        {
            w.Write(LiNumber);
            w.Write((byte)1);
            w.Write(LbClass);
            w.Write((ushort)LsMessage.Length);
            w.Write(Encoding.Unicode.GetBytes(LsMessage));
            // The server name in every error is fixed, and the procedure name and line number are
            // left empty and 0.
            BVarChar(w, "PELNELIN");
            BVarChar(w, "");
            w.Write(0);
        });
    }

    void Done(int LiToken, int LiStatus, int LiCommand, long LiCount)
    {
        MoW.Write((byte)LiToken);
        MoW.Write((ushort)LiStatus);
        MoW.Write((ushort)LiCommand);
        MoW.Write(LiCount);
    }

    void Token(byte LbToken, Action<BinaryWriter> LoBody)
    {
        MemoryStream LoBuffer = new MemoryStream();
        LoBody(new BinaryWriter(LoBuffer));
        MoW.Write(LbToken);
        MoW.Write((ushort)LoBuffer.Length);
        MoW.Write(LoBuffer.ToArray());
    }

    static void BVarChar(BinaryWriter w, string LsText)
    {
        w.Write((byte)LsText.Length);
        w.Write(Encoding.Unicode.GetBytes(LsText));
    }

    // One message: packets up to the one with the end-of-message bit.
    byte[] ReadMessage(out byte LbType, out byte LbStatus)
    {
        MemoryStream LoMessage = new MemoryStream();
        byte[] LbHead = new byte[8];
        LbType = 0;
        LbStatus = 0;
        do
        {
            if (MoStream.ReadAtLeast(LbHead, 8, false) < 8) return null;
            if (LbType == 0) { LbType = LbHead[0]; LbStatus = LbHead[1]; }
            byte[] LbBody = new byte[(LbHead[2] << 8 | LbHead[3]) - 8];
            MoStream.ReadExactly(LbBody);
            LoMessage.Write(LbBody);
        } while ((LbHead[1] & 1) == 0);
        return LoMessage.ToArray();
    }

    // The tokens written so far, as one tabular-result message.
    void Send()
    {
        byte[] LbAll = MoOut.ToArray();
        MoOut.SetLength(0);
        int LiPos = 0;
        byte LbId = 1;
        do
        {
            int LiLen = Math.Min(MiPacketSize - 8, LbAll.Length - LiPos);
            byte[] LbPacket = new byte[LiLen + 8];
            LbPacket[0] = 4;
            LbPacket[1] = (byte)(LiPos + LiLen >= LbAll.Length ? 1 : 0);
            LbPacket[2] = (byte)((LiLen + 8) >> 8);
            LbPacket[3] = (byte)(LiLen + 8);
            LbPacket[6] = LbId++;
            Array.Copy(LbAll, LiPos, LbPacket, 8, LiLen);
            MoStream.Write(LbPacket);
            LiPos += LiLen;
        } while (LiPos < LbAll.Length);
    }
}
