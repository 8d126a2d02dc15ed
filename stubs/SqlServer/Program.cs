// Stands in for SQL Server: a TDS 7.4 server on 127.0.0.1 that runs samane_send2's T-SQL on SQLite.
// Usage: SqlServer DATA_FOLDER PORT. The catalog named at login is DATA_FOLDER/<catalog>.db, made from
// sql/schema.sql when it is new. Any login is accepted; there is no encryption.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
var folder = args[0];
var tables = new List<string>();
var procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var functions = new List<(string Name, string[] Parameters, string Body)>();
string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
foreach (string part in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
{
    string batch = Regex.Replace(Regex.Replace(part, "--.*$", "", RegexOptions.Multiline), @"(\[dbo\]|\bdbo)\.", "", I).Trim();
    Match m;
    if ((m = Regex.Match(batch, @"^CREATE\s+PROCEDURE\s+\[?(\w+)\]?.*?\bAS\b(.*)$", I)).Success)
        procedures[m.Groups[1].Value] = m.Groups[2].Value;
    else if ((m = Regex.Match(batch, @"^CREATE\s+FUNCTION\s+\[?(\w+)\]?\s*\((.*)\)\s*RETURNS\s+TABLE\s+AS\s+RETURN\s*(.*)$", I)).Success)
        functions.Add((m.Groups[1].Value, Regex.Matches(m.Groups[2].Value, @"@\w+").Select(p => p.Value).ToArray(), m.Groups[3].Value));
    else if (batch.Length > 0)
        tables.Add(batch);
}

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
listener.Start();
Console.WriteLine("SqlServer listening on 127.0.0.1:" + args[1]);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)).Start();
}

void Serve(TcpClient client)
{
    SqliteConnection db = null;
    try
    {
        using var stream = client.GetStream();
        while (true)
        {
            var header = new byte[8];
            var message = new MemoryStream();
            do
            {
                stream.ReadExactly(header);
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(payload);
                message.Write(payload);
            } while ((header[1] & 0x01) == 0);
            byte[] data = message.ToArray();
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply);
            // Every prelogin gets these same fixed bytes, whatever the client offers, where SQL
            // Server shapes its answer to the client's options; packet types other than prelogin,
            // login, batch and RPC, such as attention, get no reply here, where SQL Server
            // acknowledges them.
            if (header[0] == 0x12)
                w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 });
            else if (header[0] == 0x10)
                db = Login(w, data);
            else if (header[0] == 0x01 || header[0] == 0x03)
                Execute(w, db, data, header[0] == 0x03);
            else
                continue;
            Send(stream, reply.ToArray());
        }
    }
    catch (IOException) { }
    finally
    {
        db?.Dispose();
        client.Close();
    }
}

void Send(Stream stream, byte[] data)
{
    byte id = 1;
    int offset = 0;
    do
    {
        int length = Math.Min(4088, data.Length - offset);
        bool last = offset + length >= data.Length;
        stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
        stream.Write(data, offset, length);
        offset += length;
    } while (offset < data.Length);
}

SqliteConnection Login(BinaryWriter w, byte[] data)
{
    string catalog = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
    string path = Path.Combine(folder, catalog + ".db");
    var db = new SqliteConnection("Data Source=" + path);
    lock (tables)
    {
        bool isNew = !File.Exists(path);
        db.Open();
        if (isNew)
            foreach (string table in tables)
            {
                using var command = db.CreateCommand();
                command.CommandText = Translate(table);
                command.ExecuteNonQuery();
            }
    }
    byte[] name = BVarChar("SqlServer");
    w.Write((byte)0xAD); w.Write((ushort)(10 + name.Length)); w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); w.Write(name); w.Write(new byte[] { 16, 0, 0, 0 });
    EnvChange(w, 1, BVarChar(catalog), BVarChar(catalog));
    EnvChange(w, 7, new byte[] { 5 }.Concat(collation).ToArray(), new byte[] { 0 });
    EnvChange(w, 4, BVarChar("4096"), BVarChar("4096"));
    Done(w, 0xFD, 0, 0);
    return db;
}

// A SQL batch (text after ALL_HEADERS), or an RPC: a stored procedure of the schema, or sp_executesql with its parameters.
void Execute(BinaryWriter w, SqliteConnection db, byte[] data, bool rpc)
{
    int pos = BitConverter.ToInt32(data, 0);
    try
    {
        if (!rpc)
        {
            long count = Run(w, db, Encoding.Unicode.GetString(data, pos, data.Length - pos), new List<(string, object)>(), 0xFD);
            Done(w, 0xFD, 0x10, count);
            return;
        }
        int nameLength = BitConverter.ToUInt16(data, pos);
        // Of the procedures SQL Server knows by number, only sp_executesql (number 10) is
        // recognised here; any other number becomes "?" and fails as an unknown procedure.
        string procedure = nameLength == 0xFFFF ? (BitConverter.ToUInt16(data, pos + 2) == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(data, pos + 2, nameLength * 2);
        pos += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
        var parameters = new List<(string Name, object Value)>();
        while (pos < data.Length)
        {
            string name = Encoding.Unicode.GetString(data, pos + 1, data[pos] * 2);
            pos += 1 + data[pos] * 2 + 1;
            byte type = data[pos++];
            object value;
            // Only INTN and NVARCHAR parameters are read; any other type fails the whole request,
            // where SQL Server accepts every TDS type.
            if (type == 0x26)
            {
                int length = data[pos + 1];
                value = length == 0 ? null : length == 4 ? BitConverter.ToInt32(data, pos + 2) : BitConverter.ToInt64(data, pos + 2);
                pos += 2 + length;
            }
            else if (type == 0xE7)
            {
                int max = BitConverter.ToUInt16(data, pos);
                pos += 7;
                if (max == 0xFFFF && BitConverter.ToUInt64(data, pos) == ulong.MaxValue)
                    (value, pos) = (null, pos + 8);
                else if (max == 0xFFFF)
                {
                    var text = new MemoryStream();
                    for (pos += 8; BitConverter.ToInt32(data, pos) != 0; pos += 4 + BitConverter.ToInt32(data, pos))
                        text.Write(data, pos + 4, BitConverter.ToInt32(data, pos));
                    (value, pos) = (Encoding.Unicode.GetString(text.ToArray()), pos + 4);
                }
                else
                {
                    int length = BitConverter.ToUInt16(data, pos);
                    value = length == 0xFFFF ? null : Encoding.Unicode.GetString(data, pos + 2, length);
                    pos += 2 + (length == 0xFFFF ? 0 : length);
                }
            }
            else
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
            parameters.Add((name, value));
        }
        string sql;
        if (procedure == "sp_executesql")
            (sql, parameters) = ((string)parameters[0].Value, parameters.Skip(2).ToList());
        else if (!procedures.TryGetValue(Regex.Replace(procedure, @"^(\[?dbo\]?\.)?\[?|\]$", ""), out sql))
            throw new InvalidOperationException("Could not find stored procedure '" + procedure + "'.");
        long rows = Run(w, db, sql, parameters, 0xFF);
        // The return status is always 0 here, where SQL Server sends the value the procedure
        // returns.
        w.Write((byte)0x79); w.Write(0);
        Done(w, 0xFE, 0x10, rows);
    }
    catch (Exception ex)
    {
        string message = ex.Message.Length > 2000 ? ex.Message.Substring(0, 2000) : ex.Message;
        byte[] server = BVarChar("SqlServer");
        w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4));
        // Every failure goes out as error 50000 with state 1 and severity 16, where SQL Server
        // sends each error's own number, state and severity.
        w.Write(50000); w.Write((byte)1); w.Write((byte)16);
        w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message)); w.Write(server); w.Write((byte)0); w.Write(1);
        Done(w, rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
    }
}

// Runs translated T-SQL; each result set goes back as COLMETADATA, ROWs and a DONE token. Gives the rows changed.
long Run(BinaryWriter w, SqliteConnection db, string sql, List<(string Name, object Value)> parameters, byte done)
{
    sql = Translate(sql);
    using var command = db.CreateCommand();
    foreach (var (name, value) in parameters)
    {
        string pattern = Regex.Escape(name) + @"\b";
        if (!Regex.IsMatch(sql, pattern, I))
            continue;
        sql = Regex.Replace(sql, pattern, name, I);
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }
    command.CommandText = sql;
    using var reader = command.ExecuteReader();
    do
    {
        if (reader.FieldCount == 0)
            continue;
        var declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        // INT columns go as 4-byte integers, other integers as 8-byte ones, the rest as NVARCHAR.
        var sizes = declared.Select((type, i) => type.Equals("INT", StringComparison.OrdinalIgnoreCase) ? 4
            : type.Contains("INT", StringComparison.OrdinalIgnoreCase) || rows.Any(r => r[i] is long) && rows.All(r => r[i] is long || r[i] is DBNull) ? 8 : 0).ToArray();
        // Columns declared as DATETIME, DECIMAL and the like go out as NVARCHAR text here, where
        // SQL Server describes each column by its own type.
        w.Write((byte)0x81); w.Write((ushort)sizes.Length);
        for (int i = 0; i < sizes.Length; i++)
        {
            w.Write(0); w.Write((ushort)1);
            if (sizes[i] > 0) { w.Write((byte)0x26); w.Write((byte)sizes[i]); }
            else { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(collation); }
            w.Write(BVarChar(reader.GetName(i)));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < sizes.Length; i++)
            {
                if (row[i] is DBNull)
                    w.Write(sizes[i] > 0 ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
                else if (sizes[i] == 4) { w.Write((byte)4); w.Write(Convert.ToInt32(row[i])); }
                else if (sizes[i] == 8) { w.Write((byte)8); w.Write(Convert.ToInt64(row[i])); }
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                    w.Write((ushort)text.Length); w.Write(text);
                }
            }
        }
        Done(w, done, 0x11, rows.Count);
    } while (reader.NextResult());
    return Math.Max(0, reader.RecordsAffected);
}

// The T-SQL that the program and the schema write and SQLite reads otherwise, one rule each.
string Translate(string sql)
{
    sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", I);
    foreach (var (name, parameters, body) in functions)
        sql = Regex.Replace(sql, @"\[?\b" + name + @"\b\]?\s*\(([^()]*)\)", call =>
        {
            string[] values = call.Groups[1].Value.Split(',');
            string inlined = body;
            for (int i = 0; i < parameters.Length; i++)
                inlined = Regex.Replace(inlined, Regex.Escape(parameters[i]) + @"\b", values[i].Trim(), I);
            return inlined;
        }, I);
    sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", I);
    sql = Regex.Replace(sql, @"\bOPENJSON\s*\(", "json_each(", I);
    sql = Regex.Replace(sql, @"\)\s*select\s+@@IDENTITY", "); select last_insert_rowid()", I);
    sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", I);
    var update = Regex.Match(sql, @"^\s*update\s+\[?(\w+)\]?", I);
    if (update.Success)
        sql = Regex.Replace(sql, @"\b" + update.Groups[1].Value + @"\.", "", I);
    return sql;
}

static byte[] BVarChar(string text) => new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();

static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
{
    w.Write((byte)0xE3); w.Write((ushort)(1 + newValue.Length + oldValue.Length)); w.Write(type); w.Write(newValue); w.Write(oldValue);
}

static void Done(BinaryWriter w, byte token, ushort status, long rows)
{
    w.Write(token); w.Write(status); w.Write((ushort)0xC1); w.Write(rows);
}
