// Stand-in for the SQL Server instance that RestoreAssetDevices connects to: a small TDS 7.4 server
// on 127.0.0.1:PORT that keeps each database as the SQLite file DATAFOLDER/NAME.db and runs there the
// T-SQL it is sent, after turning the few T-SQL forms that SQLite does not take into SQLite's.
// Usage: dotnet run --project stubs/SqlServer -- PORT DATAFOLDER [SCRIPT.sql ...]
// Each script runs first, batch by batch (split on GO), in the database named by its file name, as
// `sqlcmd -d NAME -i SCRIPT.sql` would; a failing batch is reported and the rest goes on.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// Script batches run with no client, so their result sets go to Stream.Null and their errors only
// to standard error. After that, connections are accepted forever, each on its own thread with its
// own Session. Unlike SQL Server, a packet of any other type gets no reply at all.
Directory.CreateDirectory(args[1]);
foreach (var script in args.Skip(2))
{
    var session = new Session(args[1], Path.GetFileNameWithoutExtension(script));
    foreach (var batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        if (batch.Trim().Length > 0)
            try { session.Execute(batch, new(), new BinaryWriter(Stream.Null), Tds.Done); }
            catch (Exception e) { Console.Error.WriteLine(script + ": " + e.Message); }
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Tds.Serve(client.GetStream(), args[1])).Start();
}

/// <summary>The wire: TDS packets in, token streams out.</summary>
static class Tds
{
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    // SQL_Latin1_General_CP1_CI_AS, the collation of every nvarchar sent
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public static void Serve(Stream stream, string data)
    {
        Session session = null;
        using var _ = stream;
        while (true)
        {
            var (type, msg) = Read(stream);
            if (msg == null)
                return;
            var w = new BinaryWriter(new MemoryStream());
            switch (type)
            {
                case 0x12: // PRELOGIN: version 15.0.2000, encryption NOT_SUP (no TLS)
                    w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
                    break;
                case 0x10: // LOGIN7: the database is taken, the SSPI token is accepted unchecked
                    var database = Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, 68), 2 * BitConverter.ToUInt16(msg, 70));
                    session = new Session(data, database);
                    Token(w, 0xE3, t => { t.Write((byte)1); BVarchar(t, database); BVarchar(t, "master"); });
                    Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
                    Token(w, 0xAD, t => { t.Write(new byte[] { 1, 0x74, 0, 0, 4 }); BVarchar(t, "SQL Server stand-in"); t.Write(new byte[] { 15, 0, 0x07, 0xD0 }); });
                    DoneToken(w, Done, 0, 0, 0);
                    break;
                case 0x01: // SQL batch: ALL_HEADERS, then the text
                    var headers = BitConverter.ToInt32(msg, 0);
                    Run(session, Encoding.Unicode.GetString(msg, headers, msg.Length - headers), new(), w, Done);
                    break;
                case 0x03: // RPC sp_executesql: @stmt, @params, then the values
                    var parameters = ReadRpc(msg);
                    Run(session, (string)parameters[0].Value, parameters.Skip(2).ToDictionary(p => p.Name, p => p.Value), w, DoneInProc);
                    DoneToken(w, DoneProc, 0, 0, 0);
                    break;
                default:
                    continue;
            }
            Write(stream, ((MemoryStream)w.BaseStream).ToArray());
        }
    }

    static void Run(Session session, string sql, Dictionary<string, object> parameters, BinaryWriter w, byte done)
    {
        var more = done == Done ? 0 : 1;
        try
        {
            var count = session.Execute(sql, parameters, w, done);
            DoneToken(w, done, count >= 0 ? 0x10 | more : more, 0, count);
        }
        catch (Exception e)
        {
            Token(w, 0xAA, t =>
            {
                // Every error goes out as number 50000, state 1, class 16, where SQL Server sends
                // the error's own number, state and class.
                t.Write(50000); t.Write((byte)1); t.Write((byte)16);
                t.Write((ushort)e.Message.Length); t.Write(Encoding.Unicode.GetBytes(e.Message));
                BVarchar(t, "stand-in"); BVarchar(t, ""); t.Write(1);
            });
            DoneToken(w, done, 2 | more, 0, 0);
        }
    }

    /// <summary>COLMETADATA and ROWs: whole numbers as int, the rest as nvarchar(max).</summary>
    public static void Results(SqliteDataReader r, BinaryWriter w, byte done)
    {
        var rows = new List<object[]>();
        while (r.Read())
        {
            var row = new object[r.FieldCount];
            r.GetValues(row);
            rows.Add(row);
        }
        // Column types come from the values, not the declarations: a column is int when all its
        // values are whole numbers or NULL, so a column with no rows is int too. A 64-bit value is
        // cut to 32 bits, where SQL Server sends each column's declared type.
        var ints = Enumerable.Range(0, r.FieldCount).Select(c => rows.All(row => row[c] is long or DBNull)).ToArray();
        w.Write((byte)0x81);
        w.Write((ushort)r.FieldCount);
        for (int c = 0; c < r.FieldCount; c++)
        {
            w.Write(0); w.Write((ushort)1); // user type; nullable
            if (ints[c])
                w.Write(new byte[] { 0x26, 4 });
            else
            {
                w.Write((byte)0xE7); w.Write(ushort.MaxValue); w.Write(Collation);
            }
            BVarchar(w, r.GetName(c));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int c = 0; c < row.Length; c++)
                if (ints[c] && row[c] is long n)
                {
                    w.Write((byte)4); w.Write((int)n);
                }
                else if (ints[c])
                    w.Write((byte)0);
                else if (row[c] is DBNull)
                    w.Write(ulong.MaxValue);
                else
                {
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(row[c], CultureInfo.InvariantCulture));
                    w.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        w.Write(text.Length); w.Write(text);
                    }
                    w.Write(0);
                }
        }
        DoneToken(w, done, 0x11, 0xC1, rows.Count); // more, count, SELECT
    }

    /// <summary>The parameters of an RPC: nvarchar (PLP for max), int, datetime; NULL of each.</summary>
    static List<(string Name, object Value)> ReadRpc(byte[] m)
    {
        int p = BitConverter.ToInt32(m, 0);
        p += BitConverter.ToUInt16(m, p) == 0xFFFF ? 4 : 2 + 2 * BitConverter.ToUInt16(m, p);
        p += 2; // option flags
        var list = new List<(string, object)>();
        while (p < m.Length)
        {
            var name = Encoding.Unicode.GetString(m, p + 1, 2 * m[p]);
            p += 2 + 2 * m[p]; // name, status flags
            object value = DBNull.Value;
            int type = m[p], length;
            if (type == 0xE7 && BitConverter.ToUInt16(m, p + 1) == 0xFFFF)
            {
                p += 16; // type, max length, collation, total length
                if (BitConverter.ToUInt64(m, p - 8) != ulong.MaxValue)
                {
                    var text = new MemoryStream();
                    for (; (length = BitConverter.ToInt32(m, p)) != 0; p += 4 + length)
                        text.Write(m, p + 4, length);
                    p += 4;
                    value = Encoding.Unicode.GetString(text.ToArray());
                }
            }
            else if (type == 0xE7)
            {
                length = BitConverter.ToUInt16(m, p + 8);
                p += 10;
                if (length != 0xFFFF)
                {
                    value = Encoding.Unicode.GetString(m, p, length);
                    p += length;
                }
            }
            else if (type == 0x26 || type == 0x6F)
            {
                length = m[p + 2];
                p += 3;
                if (type == 0x26 && length == 4)
                    value = BitConverter.ToInt32(m, p);
                else if (type == 0x26 && length == 8)
                    value = BitConverter.ToInt64(m, p);
                else if (length == 8) // days since 1900, then 1/300 seconds
                    value = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, p)).AddMilliseconds(BitConverter.ToUInt32(m, p + 4) * 10 / 3.0);
                p += length;
            }
            else
                throw new NotSupportedException($"Parameter type 0x{type:X2}");
            list.Add((name, value));
        }
        return list;
    }

    static (byte, byte[]) Read(Stream s)
    {
        var msg = new MemoryStream();
        var header = new byte[8];
        try
        {
            do
            {
                s.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                s.ReadExactly(body);
                msg.Write(body);
            } while ((header[1] & 1) == 0);
        }
        catch (IOException)
        {
            return (0, null);
        }
        return (header[0], msg.ToArray());
    }

    static void Write(Stream s, byte[] data)
    {
        int at = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(4088, data.Length - at);
            s.Write(new byte[] { 4, (byte)(at + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
            s.Write(data, at, n);
            at += n;
        } while (at < data.Length);
    }

    static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
    {
        var t = new BinaryWriter(new MemoryStream());
        body(t);
        var bytes = ((MemoryStream)t.BaseStream).ToArray();
        w.Write(type); w.Write((ushort)bytes.Length); w.Write(bytes);
    }

    static void DoneToken(BinaryWriter w, byte token, int status, int command, long count)
    {
        w.Write(token); w.Write((ushort)status); w.Write((ushort)command); w.Write(count);
    }

    static void BVarchar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s));
    }
}

/// <summary>One connection's database: a SQLite file, and what T-SQL needs beside SQLite.</summary>
class Session
{
    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    static readonly (string, string)[] Rewrites =
    {
        (@"(\w+)\.\.", "$1."),                                                      // Database..Table
        (@"\bN'", "'"),                                                              // N'…'
        (@"\[dbo\]\.|\bdbo\.", ""),
        (@"\[(\w+)\]", "\"$1\""),                                                    // [Name]
        (@"\bconvert\s*\(\s*n?varchar\s*\(\s*\d+\s*\)\s*,\s*(\w+)\s*\)", "CAST($1 AS TEXT)"),
        (@"\bdelete\s+(?!from\b)", "DELETE FROM "),
        (@"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT"),
        (@"\(\s*max\s*\)", ""),                                                      // nvarchar(max)
    };
    readonly string data;
    readonly SqliteConnection conn;
    readonly HashSet<string> attached = new(StringComparer.OrdinalIgnoreCase);

    public Session(string data, string database)
    {
        this.data = data;
        conn = new SqliteConnection($"Data Source={Path.Combine(data, database + ".db")};Pooling=False");
        conn.Open();
        // sysobjects over SQLite's catalog, an object's id being its name. sqlite_master lists tables,
        // indexes, views and triggers: none of them is a constraint.
        conn.CreateFunction("OBJECT_ID", (string name) => Regex.Replace(name, @"^\W*dbo\W*\.|[\[\]""]", ""));
        // Every property reads as 0, where SQL Server gives 1 for a property the object has and
        // NULL for an invalid id or property.
        conn.CreateFunction("OBJECTPROPERTY", (string id, string property) => 0);
        // Here id is a name and type is SQLite's word, such as table, not SQL Server's integer id
        // and codes such as U.
        Command("CREATE TEMP VIEW sysobjects AS SELECT name AS id, type FROM sqlite_master", new()).ExecuteNonQuery();
    }

    /// <summary>Runs a batch; writes its results and returns the rows it changed (-1: none counted).</summary>
    public int Execute(string sql, Dictionary<string, object> parameters, BinaryWriter w, byte done)
    {
        Match m;
        if ((m = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*?)\bAS\b(.*)$", Options)).Success)
        {
            Command("CREATE TABLE IF NOT EXISTS sysprocedures (name TEXT PRIMARY KEY COLLATE NOCASE, parameters TEXT, body TEXT);" +
                "INSERT INTO sysprocedures VALUES (@name, @parameters, @body)", new()
            {
                ["@name"] = m.Groups[1].Value,
                ["@parameters"] = string.Join(",", Regex.Matches(m.Groups[2].Value, @"@\w+")),
                ["@body"] = m.Groups[3].Value,
            }).ExecuteNonQuery();
            return -1;
        }
        if ((m = Regex.Match(sql, @"^\s*EXEC(?:UTE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*)$", Options)).Success)
        {
            var procedure = First("SELECT parameters, body FROM sysprocedures WHERE name = @name", new() { ["@name"] = m.Groups[1].Value })
                ?? throw new Exception($"Could not find stored procedure '{m.Groups[1].Value}'.");
            var names = ((string)procedure[0]).Split(',', StringSplitOptions.RemoveEmptyEntries);
            var values = m.Groups[2].Value.Split(',', StringSplitOptions.TrimEntries);
            var bound = new Dictionary<string, object>();
            // Arguments bind only by position, with no types, defaults or OUTPUT, and quotes are
            // only trimmed.
            for (int i = 0; i < names.Length && i < values.Length; i++)
                bound[names[i]] = values[i].StartsWith('@') ? parameters[values[i]]
                    : values[i].Equals("NULL", StringComparison.OrdinalIgnoreCase) ? DBNull.Value : values[i].Trim('\'');
            return Execute((string)procedure[1], bound, w, done);
        }
        // Only IF EXISTS (…) followed by the rest of the batch is handled here; there is no ELSE,
        // and any other IF goes to SQLite unchanged.
        if ((m = Regex.Match(sql, @"^\s*IF\s+EXISTS\s*\(", Options)).Success)
        {
            int end = m.Length;
            for (int depth = 1; depth > 0; end++)
                depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
            var exists = (long)First("SELECT EXISTS(" + sql[m.Length..(end - 1)] + ")", parameters)[0] == 1;
            return exists ? Execute(sql[end..], parameters, w, done) : -1;
        }
        using var r = Command(sql, parameters).ExecuteReader();
        do
            if (r.FieldCount > 0)
                Tds.Results(r, w, done);
        while (r.NextResult());
        return r.RecordsAffected;
    }

    object[] First(string sql, Dictionary<string, object> parameters)
    {
        using var r = Command(sql, parameters).ExecuteReader();
        if (!r.Read())
            return null;
        var row = new object[r.FieldCount];
        r.GetValues(row);
        return row;
    }

    SqliteCommand Command(string sql, Dictionary<string, object> parameters)
    {
        foreach (Match m in Regex.Matches(sql, @"(\w+)\.\."))
            Attach(m.Groups[1].Value);
        foreach (var (pattern, replacement) in Rewrites)
            sql = Regex.Replace(sql, pattern, replacement, RegexOptions.IgnoreCase);
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    /// <summary>Another database of the data folder, as Database..Table names it.</summary>
    void Attach(string database)
    {
        var file = Path.Combine(data, database + ".db");
        if (!File.Exists(file))
            throw new Exception($"Database '{database}' does not exist. Make sure that the name is entered correctly.");
        if (attached.Add(database))
            Command("ATTACH DATABASE @file AS " + database, new() { ["@file"] = file }).ExecuteNonQuery();
    }
}
