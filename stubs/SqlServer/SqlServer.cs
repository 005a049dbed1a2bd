// Stand-in for SQL Server, which can't be had on these machines: a small TDS 7.4 server on 127.0.0.1
// that hands the SQL to SQLite through Mono.Data.Sqlite. It holds what the project's code and its
// tests send, and no more. Start: mono SqlServer.exe PORT DATAROOT LOGIN PASSWORD
// Each database is one SQLite file; DATAROOT/DATA/master.mdf lists them in sysdatabases.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public class Program
    {
        internal static string DataDir, Master, Login, Password;

        public static void Main(string[] args)
        {
            Start(args);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Listens on 127.0.0.1,PORT and serves each connection on a thread of its own.
        public static TcpListener Start(string[] args)
        {
            DataDir = Path.Combine(Path.GetFullPath(args[1]), "DATA");
            Login = args[2];
            Password = args[3];
            Directory.CreateDirectory(DataDir);
            Master = Path.Combine(DataDir, "master.mdf");
            if (!File.Exists(Master))
            {
                Session.NewDatabase(Master, "master", Path.Combine(DataDir, "master_log.ldf"));
                using (SqliteConnection cn = Session.Open(Master))
                {
                    Session.Sql(cn, "CREATE TABLE sysdatabases (name nvarchar(128), filename nvarchar(260))");
                    Session.Sql(cn, "INSERT INTO sysdatabases VALUES ('master', @p0)", Master);
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Thread accept = new Thread(delegate()
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Thread t = new Thread(delegate() { new Session(client.GetStream()).Run(); });
                    t.IsBackground = true;
                    t.Start();
                }
            });
            accept.IsBackground = true;
            accept.Start();
            return listener;
        }
    }

    // An error that goes back to the client as an ERROR token with SQL Server's number.
    class SqlError : Exception
    {
        public int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    class Param
    {
        public string Name;
        public bool Output;
        public byte Type;
        public int Length;
        public object Value;
    }

    class Session
    {
        const string NAME = @"(\[(?:[^\]]|\]\])+\]|\w+)", LIT = @"N?'((?:[^']|'')*)'";
        const RegexOptions IC = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly string[] Starts = { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "USE", "IF", "BEGIN", "END", "SET", "BACKUP", "RESTORE", "EXEC", "DECLARE", "ALTER" };
        static readonly Regex Lexer = new Regex(@"'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|--[^\n]*|/\*.*?\*/|@?@?\w+|\S", IC);
        static readonly Regex TSql = new Regex(@"(\bN)?'(?:[^']|'')*'|\bdbo\.|\bgetdate\s*\(\s*\)|\w+\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)|\bCOLLATE\s+\w+|\bobject_id\s*\(\s*N?'(?:dbo\.)?([^']*)'\s*\)|\bOBJECTPROPERTY\s*\(\s*(\w+)\s*,\s*N?'IsUserTable'\s*\)|\bsysobjects\b|\bFOR\s+XML\s+RAW\b", IC);

        Stream stream;
        BinaryWriter w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        int packetSize = 4096;
        string loginDb, db;
        SqliteConnection cn;
        Dictionary<string, object> vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        bool inProc;

        public Session(Stream stream) { this.stream = stream; }

        #region SQLite files

        internal static SqliteConnection Open(string file)
        {
            SqliteConnection c = new SqliteConnection("Data Source=" + file + ";Default Timeout=30");
            c.Open();
            return c;
        }

        internal static object Sql(SqliteConnection c, string sql, params object[] values)
        {
            using (SqliteCommand cmd = new SqliteCommand(sql, c))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        // A database file records its two logical files as SQL Server's sysfiles does.
        internal static void NewDatabase(string file, string name, string log)
        {
            using (SqliteConnection c = Open(file))
            {
                Sql(c, "CREATE TABLE sysfiles (fileid int, name nvarchar(128), filename nvarchar(260))");
                Sql(c, "INSERT INTO sysfiles VALUES (1, @p0, @p1), (2, @p0 || '_log', @p2)", name, file, log);
            }
            File.WriteAllBytes(log, new byte[0]);
        }

        static string DatabaseFile(string name)
        {
            using (SqliteConnection m = Open(Program.Master))
                return Sql(m, "SELECT filename FROM sysdatabases WHERE name = @p0 COLLATE NOCASE", name) as string;
        }

        static void Register(string name, string file)
        {
            if (DatabaseFile(name) != null)
                throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
            using (SqliteConnection m = Open(Program.Master))
                Sql(m, "INSERT INTO sysdatabases VALUES (@p0, @p1)", name, file);
        }

        static string Unquote(string name)
        {
            return name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
        }

        void Use(string name)
        {
            string file = DatabaseFile(name);
            if (file == null)
                throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            if (cn != null) cn.Dispose();
            cn = Open(file);
            string old = db;
            db = name;
            Token(0xE3, delegate(BinaryWriter t) { t.Write((byte)1); BVarChar(t, db); BVarChar(t, old ?? ""); });
        }

        #endregion

        #region Packets

        byte[] ReadFull(int n)
        {
            byte[] b = new byte[n];
            for (int got = 0, k; got < n; got += k)
                if ((k = stream.Read(b, got, n - got)) <= 0) throw new EndOfStreamException();
            return b;
        }

        // One client message, over as many packets as it takes; status 0x08 asks for a reset.
        byte[] ReadMessage(out byte type, out bool reset)
        {
            MemoryStream body = new MemoryStream();
            byte[] h = ReadFull(8);
            type = h[0];
            reset = (h[1] & 0x08) != 0;
            while (true)
            {
                byte[] data = ReadFull(((h[2] << 8) | h[3]) - 8);
                body.Write(data, 0, data.Length);
                if ((h[1] & 0x01) != 0) return body.ToArray();
                h = ReadFull(8);
            }
        }

        void Send()
        {
            byte[] all = ((MemoryStream)w.BaseStream).ToArray();
            int chunk = packetSize - 8, id = 1;
            for (int off = 0; off < all.Length || off == 0; off += chunk, id++)
            {
                int n = Math.Min(chunk, all.Length - off);
                bool last = off + n >= all.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 }, 0, 8);
                stream.Write(all, off, n);
                if (last) break;
            }
            w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        }

        static void BVarChar(BinaryWriter t, string s)
        {
            t.Write((byte)s.Length);
            t.Write(Encoding.Unicode.GetBytes(s));
        }

        // A token whose 2-byte length precedes its body.
        void Token(byte type, Action<BinaryWriter> body)
        {
            BinaryWriter t = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            body(t);
            byte[] b = ((MemoryStream)t.BaseStream).ToArray();
            w.Write(type);
            w.Write((ushort)b.Length);
            w.Write(b);
        }

        void Done(ushort status, ushort command, long count)
        {
            w.Write(inProc ? (byte)0xFF : (byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        void Error(int number, byte cls, string message)
        {
            Token(0xAA, delegate(BinaryWriter t)
            {
                t.Write(number); t.Write((byte)1); t.Write(cls);
                t.Write((ushort)message.Length); t.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(t, "SqlServer"); BVarChar(t, ""); t.Write(1);
            });
        }

        #endregion

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    bool reset;
                    byte[] msg = ReadMessage(out type, out reset);
                    if (type == 0x12) PreLogin();
                    else if (type == 0x10) { if (!Login7(msg)) { Send(); return; } }
                    else
                    {
                        if (reset)
                        {
                            if (cn != null) { cn.Dispose(); cn = null; }
                            db = null;
                            Use(loginDb);
                        }
                        Request(type, msg);
                    }
                    Send();
                }
            }
            catch (Exception) { }
            finally
            {
                if (cn != null) cn.Dispose();
                stream.Close();
            }
        }

        void PreLogin()
        {
            // Options VERSION, ENCRYPTION (0x02: not supported), INSTOPT, THREADID, MARS.
            w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                10, 0, 0, 0, 0, 0, 2, 0, 0 });
        }

        bool Login7(byte[] m)
        {
            packetSize = BitConverter.ToInt32(m, 8);
            Func<int, string> field = delegate(int at)
            {
                return Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
            };
            byte[] pwd = new byte[BitConverter.ToUInt16(m, 46) * 2];
            for (int i = 0; i < pwd.Length; i++)
            {
                int b = m[BitConverter.ToUInt16(m, 44) + i] ^ 0xA5;
                pwd[i] = (byte)((b << 4) | (b >> 4));
            }
            string user = field(40), database = field(68);
            loginDb = database.Length == 0 ? "master" : database;
            // There is one login only: the name and password given on the command line, compared
            // with case counted. SQL Server checks against its own set of logins.
            if (user != Program.Login || Encoding.Unicode.GetString(pwd) != Program.Password)
            {
                Error(18456, 14, "Login failed for user '" + user + "'.");
                Done(2, 0, 0);
                return false;
            }
            try { Use(loginDb); }
            catch (SqlError)
            {
                Error(4060, 11, "Cannot open database \"" + loginDb + "\" requested by the login. The login failed.");
                Done(2, 0, 0);
                return false;
            }
            Token(0xE3, delegate(BinaryWriter t) { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
            Token(0xE3, delegate(BinaryWriter t) { t.Write((byte)4); BVarChar(t, packetSize.ToString()); BVarChar(t, "4096"); });
            Token(0xAD, delegate(BinaryWriter t)
            {
                t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(t, "SqlServer stand-in"); t.Write(new byte[] { 10, 0, 0, 0 });
            });
            Done(0, 0, 0);
            return true;
        }

        void Request(byte type, byte[] m)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(m), Encoding.Unicode);
            // An attention message gets DONE with its attention bit (0x20) at once. Each request
            // here runs to its end before the next message is read, so nothing is cancelled as it
            // would be in SQL Server.
            if (type == 0x06) { Done(0x20, 0, 0); return; }
            r.BaseStream.Position = r.ReadInt32();
            inProc = type == 0x03;
            vars.Clear();
            try
            {
                if (type == 0x01)
                    Batch(Encoding.Unicode.GetString(m, (int)r.BaseStream.Position, m.Length - (int)r.BaseStream.Position));
                else if (type == 0x03)
                    Rpc(r);
                else if (type == 0x0E)
                    Transaction(r.ReadUInt16());
                inProc = false;
                Done(0, 0, 0);
            }
            catch (Exception e)
            {
                SqlError se = e as SqlError;
                Error(se != null ? se.Number : 50000, 16, e.Message);
                Done(2, 0, 0);
            }
            // An RPC reply closes with DONEPROC in place of DONE.
            if (type == 0x03) ((MemoryStream)w.BaseStream).GetBuffer()[w.BaseStream.Length - 13] = 0xFE;
        }

        // Transaction manager requests: 5 begin, 7 commit, 8 rollback.
        void Transaction(ushort request)
        {
            // Every transaction gets this same descriptor, and the isolation level and name of a
            // begin request are not read. Any request other than begin (5) and commit (7), such as
            // save or promote, runs as ROLLBACK, whereas SQL Server gives each transaction its own
            // descriptor and acts on each request type.
            byte[] descriptor = { 1, 0, 0, 0, 0, 0, 0, 0 };
            string sql = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK";
            Sql(cn, sql);
            Token(0xE3, delegate(BinaryWriter t)
            {
                t.Write((byte)(request == 5 ? 8 : request == 7 ? 9 : 10));
                if (request != 5) t.Write((byte)0);
                t.Write((byte)8); t.Write(descriptor);
                if (request == 5) t.Write((byte)0);
            });
        }

        #region RPC

        void Rpc(BinaryReader r)
        {
            ushort n = r.ReadUInt16();
            // Of the procedure ids, only 10 (sp_executesql) is known. Any other id, such as those
            // for sp_prepare or the cursor procedures, ends in error 2812 as an unknown procedure.
            string proc = n == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(n * 2));
            r.ReadUInt16();
            List<Param> ps = new List<Param>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                Param p = new Param();
                p.Name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                p.Output = (r.ReadByte() & 1) != 0;
                p.Type = r.ReadByte();
                p.Length = p.Type == 0xE7 ? r.ReadUInt16() : p.Type == 0x63 ? r.ReadInt32() : r.ReadByte();
                if (p.Type == 0xE7 || p.Type == 0x63) r.ReadBytes(5);
                p.Value = ReadValue(r, p);
                ps.Add(p);
            }
            proc = Unquote(Regex.Replace(proc, @"^(\[?dbo\]?\.)", "", IC));
            string body;
            if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                body = (string)ps[0].Value;
                for (int i = 2; i < ps.Count; i++) vars[ps[i].Name] = ps[i].Value;
            }
            else if (proc.Equals("sp_attach_db", StringComparison.OrdinalIgnoreCase))
            {
                body = "";
                foreach (Param p in ps) vars[p.Name] = p.Value;
                // Only @filename1, as the data file, and @filename2, as the log, are used, and
                // further filename parameters are ignored; sp_attach_db in SQL Server takes up to
                // sixteen files.
                Register((string)vars["@dbname"], (string)vars["@filename1"]);
                using (SqliteConnection c = Open((string)vars["@filename1"]))
                {
                    Sql(c, "UPDATE sysfiles SET filename = @p0 WHERE fileid = 1", vars["@filename1"]);
                    Sql(c, "UPDATE sysfiles SET filename = @p0 WHERE fileid = 2", vars["@filename2"]);
                }
            }
            else
            {
                string text = Sql(cn, "SELECT name FROM sqlite_master WHERE name = 'syscomments'") == null ? null
                    : Sql(cn, "SELECT text FROM syscomments WHERE name = @p0 COLLATE NOCASE", proc) as string;
                if (text == null) throw new SqlError(2812, "Could not find stored procedure '" + proc + "'.");
                Match m = Regex.Match(text, @"^\s*CREATE\s+PROC(?:EDURE)?\s+\S+(.*?)\bAS\b(.*)$", IC);
                // Declared parameters start out null. Default values in the declaration are not
                // applied, and a declared parameter that the call leaves out raises no error,
                // unlike in SQL Server.
                foreach (Match d in Regex.Matches(m.Groups[1].Value, @"@\w+")) vars[d.Value] = null;
                foreach (Param p in ps) vars[p.Name] = p.Value;
                body = m.Groups[2].Value;
            }
            Batch(body);
            for (int i = 0; i < ps.Count; i++)
            {
                Param p = ps[i];
                if (!p.Output) continue;
                w.Write((byte)0xAC);
                w.Write((ushort)i);
                BVarChar(w, p.Name);
                w.Write((byte)1); w.Write(0); w.Write((ushort)1);
                WriteType(p.Type, p.Length);
                WriteValue(p.Type, p.Length, vars[p.Name]);
            }
            w.Write((byte)0x79);
            w.Write(0);
        }

        static object ReadValue(BinaryReader r, Param p)
        {
            if (p.Type == 0xE7 || p.Type == 0x63)
            {
                MemoryStream s = new MemoryStream();
                if (p.Type == 0x63 || p.Length != 0xFFFF)
                {
                    int n = p.Type == 0x63 ? r.ReadInt32() : r.ReadUInt16();
                    if (n == 0xFFFF || n < 0) return null;
                    s.Write(r.ReadBytes(n), 0, n);
                }
                else
                {
                    if (r.ReadUInt64() == ulong.MaxValue) return null;
                    for (int n; (n = r.ReadInt32()) != 0; ) s.Write(r.ReadBytes(n), 0, n);
                }
                return Encoding.Unicode.GetString(s.ToArray());
            }
            int len = r.ReadByte();
            if (len == 0) return null;
            switch (p.Type)
            {
                case 0x26: return len == 1 ? r.ReadByte() : len == 2 ? r.ReadInt16() : len == 4 ? (object)r.ReadInt32() : r.ReadInt64();
                case 0x68: return r.ReadByte() != 0;
                case 0x6D: return len == 4 ? (object)r.ReadSingle() : r.ReadDouble();
                case 0x6F:
                    return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadInt32() * 10 / 3.0));
            }
            // Only intn, bitn, floatn, datetimen, nvarchar and ntext parameters are read. Other
            // types that SQL Server accepts, such as decimal, uniqueidentifier or varbinary, fail
            // here with error 8016.
            throw new SqlError(8016, "The parameter type 0x" + p.Type.ToString("X2") + " is not supported.");
        }

        #endregion

        #region Results

        void WriteType(byte type, int length)
        {
            w.Write(type);
            if (type != 0xE7) { w.Write((byte)length); return; }
            w.Write((ushort)length);
            w.Write(Collation);
        }

        void WriteValue(byte type, int length, object v)
        {
            if (type == 0xE7)
            {
                byte[] b = v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                if (length != 0xFFFF)
                {
                    if (b != null && b.Length > length) Array.Resize(ref b, length);
                    w.Write(b == null ? (ushort)0xFFFF : (ushort)b.Length);
                    if (b != null) w.Write(b);
                    return;
                }
                if (b == null) { w.Write(ulong.MaxValue); return; }
                w.Write((ulong)b.Length);
                if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
                w.Write(0);
                return;
            }
            if (v == null) { w.Write((byte)0); return; }
            w.Write((byte)length);
            if (type == 0x68) w.Write(Convert.ToBoolean(v) ? (byte)1 : (byte)0);
            else if (type == 0x6D && length == 4) w.Write(Convert.ToSingle(v));
            else if (type == 0x6D) w.Write(Convert.ToDouble(v));
            else if (type == 0x6F)
            {
                DateTime d = Convert.ToDateTime(v, CultureInfo.InvariantCulture);
                w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((int)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
            }
            else if (length == 1) w.Write(Convert.ToByte(v));
            else if (length == 2) w.Write(Convert.ToInt16(v));
            else if (length == 4) w.Write(Convert.ToInt32(v));
            else w.Write(Convert.ToInt64(v));
        }

        // The SQL Server type of a result column, from its values, else from its declared type.
        static void ColumnType(string declared, List<object[]> rows, int col, out byte type, out int length)
        {
            // Columns are typed from their first non-null value, not from the table definition as
            // SQL Server does. Every text column goes out as nvarchar(max) and decimal as float,
            // and an integer column is bigint only when a value falls outside the int range or its
            // declared type names bigint.
            object sample = null;
            bool wide = declared.ToLower().Contains("bigint");
            foreach (object[] row in rows)
            {
                if (row[col] == null) continue;
                sample = sample ?? row[col];
                if (row[col] is long && ((long)row[col] > int.MaxValue || (long)row[col] < int.MinValue)) wide = true;
            }
            string d = sample == null ? declared.ToLower() : "";
            type = 0xE7; length = 0xFFFF;
            if (sample is bool || d.Contains("bit")) { type = 0x68; length = 1; }
            else if (sample is int || sample is long || sample is short || sample is byte || d.Contains("int")) { type = 0x26; length = wide ? 8 : 4; }
            else if (sample is double || sample is float || sample is decimal || d.Contains("float") || d.Contains("real")) { type = 0x6D; length = 8; }
            else if (sample is DateTime || d.Contains("date")) { type = 0x6F; length = 8; }
        }

        void Results(SqliteCommand cmd, bool xml)
        {
            List<object[]> rows = new List<object[]>();
            string[] names, declared;
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                if (r.FieldCount == 0)
                {
                    string verb = Regex.Match(cmd.CommandText, @"^\s*(\w+)").Groups[1].Value.ToUpper();
                    int command = Array.IndexOf(new string[] { "INSERT", "DELETE", "UPDATE" }, verb);
                    if (command < 0) Done(1, 0, 0);
                    else Done(0x11, (ushort)(0xC3 + command), r.RecordsAffected);
                    return;
                }
                names = new string[r.FieldCount];
                declared = new string[r.FieldCount];
                for (int i = 0; i < r.FieldCount; i++) { names[i] = r.GetName(i); declared[i] = r.GetDataTypeName(i) ?? ""; }
                while (r.Read())
                {
                    object[] row = new object[r.FieldCount];
                    r.GetValues(row);
                    for (int i = 0; i < row.Length; i++) if (row[i] is DBNull) row[i] = null;
                    rows.Add(row);
                }
            }
            if (xml)
            {
                // FOR XML RAW: one nvarchar column, a <row .../> element for each row.
                List<object[]> x = new List<object[]>();
                foreach (object[] row in rows)
                {
                    StringBuilder e = new StringBuilder("<row");
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (row[i] == null) continue;
                        string v = row[i] is DateTime ? ((DateTime)row[i]).ToString("s") : row[i] is bool ? ((bool)row[i] ? "1" : "0")
                            : Convert.ToString(row[i], CultureInfo.InvariantCulture);
                        e.Append(" " + names[i] + "=\"" + SecurityElement.Escape(v) + "\"");
                    }
                    x.Add(new object[] { e.Append("/>").ToString() });
                }
                rows = x;
                names = new string[] { "XML_F52E2B61-18A1-11d1-B105-00805F49916B" };
                declared = new string[] { "" };
            }
            byte[] types = new byte[names.Length];
            int[] lengths = new int[names.Length];
            w.Write((byte)0x81);
            w.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                ColumnType(declared[i], rows, i, out types[i], out lengths[i]);
                w.Write(0); w.Write((ushort)1);
                WriteType(types[i], lengths[i]);
                BVarChar(w, names[i]);
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++) WriteValue(types[i], lengths[i], row[i]);
            }
            Done(0x11, 0xC1, rows.Count);
        }

        #endregion

        #region Batches

        // Runs a batch: statements with or without semicolons, IF [NOT] EXISTS, BEGIN ... END.
        void Batch(string sql)
        {
            List<Match> toks = new List<Match>();
            foreach (Match m in Lexer.Matches(sql))
                if (!m.Value.StartsWith("--") && !m.Value.StartsWith("/*")) toks.Add(m);
            int i = 0;
            while (i < toks.Count) Statement(sql, toks, ref i, false);
        }

        static string Up(List<Match> toks, int i) { return i < toks.Count ? toks[i].Value.ToUpper() : ""; }

        void Statement(string sql, List<Match> toks, ref int i, bool skip)
        {
            string first = Up(toks, i);
            if (first == ";") { i++; return; }
            if (first == "BEGIN")
            {
                for (i++; i < toks.Count && Up(toks, i) != "END"; ) Statement(sql, toks, ref i, skip);
                i++;
                return;
            }
            int start = i++;
            if (first == "CREATE" && Up(toks, i).StartsWith("PROC"))
                i = toks.Count;
            for (int depth = 0; i < toks.Count; i++)
            {
                string t = Up(toks, i);
                if (t == "(" || t == "CASE") depth++;
                else if (t == ")" || (t == "END" && depth > 0)) depth--;
                else if (depth == 0 && (t == ";" || Array.IndexOf(Starts, t) >= 0
                    && !(t == "SELECT" && (first == "INSERT" || Up(toks, i - 1) == "UNION" || Up(toks, i - 1) == "ALL"))
                    && !(t == "SET" && first == "UPDATE")))
                    break;
            }
            string text = sql.Substring(toks[start].Index, toks[i - 1].Index + toks[i - 1].Length - toks[start].Index);
            // Only IF and BEGIN ... END steer control here; T-SQL's ELSE and WHILE are not
            // handled, so an ELSE stays inside the text of the statement before it.
            if (first == "IF")
            {
                bool yes = !skip && Convert.ToInt64(Scalar("SELECT CASE WHEN " + text.Substring(2) + " THEN 1 ELSE 0 END")) == 1;
                Statement(sql, toks, ref i, skip || !yes);
            }
            else if (!skip)
                Execute(text.Trim());
        }

        SqliteCommand Command(string sql)
        {
            bool xml;
            return Command(sql, out xml);
        }

        // The statement in SQLite's spelling, with the variables it names bound.
        SqliteCommand Command(string sql, out bool xml)
        {
            bool forXml = false;
            sql = TSql.Replace(sql, delegate(Match m)
            {
                string v = m.Value, u = v.ToUpper();
                if (v.StartsWith("'")) return v;
                if (m.Groups[1].Success) return v.Substring(1);
                if (u.StartsWith("DBO.")) return "";
                // getdate() gives SQLite's local time as text to whole seconds, so when selected
                // directly it reaches the client as nvarchar rather than as a datetime with
                // milliseconds.
                if (u.StartsWith("GETDATE")) return "datetime('now','localtime')";
                // The seed and increment of IDENTITY are dropped. The column becomes INTEGER,
                // which SQLite numbers by itself only when it is also the PRIMARY KEY.
                if (u.Contains("IDENTITY")) return "INTEGER";
                if (u.StartsWith("COLLATE")) return u.Contains("_CI") ? "COLLATE NOCASE" : "";
                if (m.Groups[2].Success) return "(SELECT rowid FROM sqlite_master WHERE name = '" + m.Groups[2].Value + "')";
                if (m.Groups[3].Success) return "(SELECT type = 'table' FROM sqlite_master WHERE rowid = " + m.Groups[3].Value + ")";
                // sysobjects lists SQLite's objects: id is the sqlite_master rowid, and xtype
                // holds SQLite's type word, such as 'table' or 'index', rather than SQL Server's
                // codes such as 'U'.
                if (u == "SYSOBJECTS") return "(SELECT rowid AS id, name, type AS xtype FROM sqlite_master)";
                forXml = true;
                return "";
            });
            xml = forXml;
            SqliteCommand cmd = new SqliteCommand(sql, cn);
            foreach (Match m in Regex.Matches(sql, @"@\w+"))
                if (vars.ContainsKey(m.Value) && !cmd.Parameters.Contains(m.Value))
                    cmd.Parameters.AddWithValue(m.Value, vars[m.Value] ?? DBNull.Value);
            return cmd;
        }

        object Scalar(string sql)
        {
            using (SqliteCommand cmd = Command(sql))
            {
                object v = cmd.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }

        void Execute(string s)
        {
            Match m;
            if ((m = Regex.Match(s, @"^USE\s+" + NAME + "$", IC)).Success)
            {
                Use(Unquote(m.Groups[1].Value));
                Done(1, 0, 0);
            }
            else if ((m = Regex.Match(s, @"^SET\s+(@\w+)\s*=(.*)$", IC)).Success)
                vars[m.Groups[1].Value] = Scalar("SELECT " + m.Groups[2].Value);
            else if ((m = Regex.Match(s, @"^CREATE\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\.)?" + NAME, IC)).Success)
            {
                Sql(cn, "CREATE TABLE IF NOT EXISTS syscomments (name nvarchar(128) PRIMARY KEY, text ntext)");
                Sql(cn, "INSERT INTO syscomments VALUES (@p0, @p1)", Unquote(m.Groups[1].Value), s);
                Done(1, 0, 0);
            }
            else if ((m = Regex.Match(s, @"^CREATE\s+DATABASE\s+" + NAME + "$", IC)).Success)
            {
                string name = Unquote(m.Groups[1].Value), file = Path.Combine(Program.DataDir, name + ".mdf");
                Register(name, file);
                NewDatabase(file, name, Path.Combine(Program.DataDir, name + "_log.ldf"));
                Done(1, 0, 0);
            }
            else if ((m = Regex.Match(s, @"^DROP\s+DATABASE\s+" + NAME + "$", IC)).Success)
            {
                string name = Unquote(m.Groups[1].Value), file = DatabaseFile(name);
                if (file == null)
                    throw new SqlError(3701, "Cannot drop the database '" + name + "', because it does not exist or you do not have permission.");
                List<string> files = new List<string>();
                using (SqliteConnection c = Open(file))
                using (SqliteDataReader r = new SqliteCommand("SELECT filename FROM sysfiles", c).ExecuteReader())
                    while (r.Read()) files.Add(r.GetString(0));
                using (SqliteConnection c = Open(Program.Master))
                    Sql(c, "DELETE FROM sysdatabases WHERE name = @p0 COLLATE NOCASE", name);
                foreach (string f in files) File.Delete(f);
                Done(1, 0, 0);
            }
            else if ((m = Regex.Match(s, @"^BACKUP\s+DATABASE\s+" + NAME + @"\s+TO\s+DISK\s*=\s*" + LIT + "$", IC)).Success)
            {
                string file = DatabaseFile(Unquote(m.Groups[1].Value));
                if (file == null) throw new SqlError(911, "Database '" + Unquote(m.Groups[1].Value) + "' does not exist.");
                // The backup is a plain copy of the database file and replaces whatever the target
                // file held, whereas SQL Server by default appends a backup set to existing media.
                File.Copy(file, m.Groups[2].Value.Replace("''", "'"), true);
                Done(1, 0, 0);
            }
            else if ((m = Regex.Match(s, @"^RESTORE\s+FILELISTONLY\s+FROM\s+DISK\s*=\s*" + LIT + "$", IC)).Success)
            {
                SqliteConnection own = cn;
                using (cn = Open(BackupFile(m.Groups[1].Value)))
                    Results(new SqliteCommand("SELECT name AS LogicalName, filename AS PhysicalName, CASE fileid WHEN 2 THEN 'L' ELSE 'D' END AS Type FROM sysfiles ORDER BY fileid", cn), false);
                cn = own;
            }
            else if ((m = Regex.Match(s, @"^RESTORE\s+DATABASE\s+" + NAME + @"\s+FROM\s+DISK\s*=\s*" + LIT + @"(?:\s+WITH\s+(.*))?$", IC)).Success)
                Restore(Unquote(m.Groups[1].Value), BackupFile(m.Groups[2].Value), m.Groups[3].Value);
            else
            {
                bool xml;
                using (SqliteCommand cmd = Command(s, out xml))
                    Results(cmd, xml);
            }
        }

        static string BackupFile(string literal)
        {
            string file = literal.Replace("''", "'");
            if (!File.Exists(file))
                throw new SqlError(3201, "Cannot open backup device '" + file + "'. Operating system error 2(The system cannot find the file specified.).");
            return file;
        }

        // The data file is the backup's copy, moved to its MOVE path; the log file is made anew.
        void Restore(string name, string backup, string with)
        {
            // A restore onto an existing database name always fails with 3154. WITH options other
            // than MOVE, REPLACE among them, are not read.
            if (DatabaseFile(name) != null)
                throw new SqlError(3154, "The backup set holds a backup of a database other than the existing '" + name + "' database.");
            string[] logical = new string[2], path = new string[2];
            using (SqliteConnection c = Open(backup))
            using (SqliteDataReader r = new SqliteCommand("SELECT name, filename FROM sysfiles ORDER BY fileid", c).ExecuteReader())
                for (int i = 0; i < 2 && r.Read(); i++) { logical[i] = r.GetString(0); path[i] = r.GetString(1); }
            foreach (Match move in Regex.Matches(with, @"MOVE\s+" + LIT + @"\s+TO\s+" + LIT, IC))
            {
                int i = Array.IndexOf(logical, move.Groups[1].Value.Replace("''", "'"));
                if (i < 0)
                    throw new SqlError(3234, "Logical file '" + move.Groups[1].Value + "' is not part of database '" + name + "'.");
                path[i] = move.Groups[2].Value.Replace("''", "'");
            }
            File.Copy(backup, path[0], true);
            File.WriteAllBytes(path[1], new byte[0]);
            using (SqliteConnection c = Open(path[0]))
                for (int i = 0; i < 2; i++) Sql(c, "UPDATE sysfiles SET filename = @p0 WHERE fileid = @p1", path[i], i + 1);
            Register(name, path[0]);
            Done(1, 0, 0);
        }

        #endregion
    }
}
