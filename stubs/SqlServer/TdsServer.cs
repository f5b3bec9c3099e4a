// A stand-in for Microsoft SQL Server, which cannot be had on these machines. It speaks enough TDS
// over TCP on 127.0.0.1 for the forms' own SqlClient and hands their SQL to SQLite, one file a
// database (master, msdb, IEDP) in a data folder; BACKUP and RESTORE copy those files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>An error sent back to the client as a SQL Server error with its number.</summary>
    class SqlError : Exception
    {
        public readonly int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    public class TdsServer
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        /// <summary>
        /// Only BACKUP or RESTORE DATABASE with DISK given as a parameter and no WITH options is
        /// recognised here; SQL Server also accepts a quoted literal path and options, which in
        /// this stub fall through to SQLite and fail.
        /// </summary>
        static readonly Regex BackupRestore = new Regex(@"^(BACKUP|RESTORE)\s+DATABASE\s+(\w+)\s+(?:TO|FROM)\s+DISK\s*=\s*(@\w+)$", RegexOptions.IgnoreCase);
        readonly string dataFolder;
        readonly TcpListener listener;
        readonly List<Session> sessions = new List<Session>();
        int lastSpid = 50;

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn.exe PORT DATA_FOLDER");
                return 2;
            }
            new TdsServer(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Creates the databases that are missing in the data folder.</summary>
        public TdsServer(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            Open("master").Dispose();
            Open("IEDP").Dispose();
            using (SqliteConnection msdb = Open("msdb"))
            using (StreamReader schema = new StreamReader(typeof(TdsServer).Assembly.GetManifestResourceStream("msdb.sql")))
            {
                Exec(msdb, schema.ReadToEnd(), null);
            }
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new Session(this, client, Interlocked.Increment(ref lastSpid)).Serve()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        string PathOf(string db) => Path.Combine(dataFolder, db + ".db");

        SqliteConnection Open(string db)
        {
            SqliteConnection cn = new SqliteConnection("Data Source=" + PathOf(db));
            cn.Open();
            return cn;
        }

        static SqliteCommand Command(SqliteConnection cn, string sql, Dictionary<string, object> values)
        {
            SqliteCommand command = new SqliteCommand(sql, cn);
            foreach (KeyValuePair<string, object> value in values ?? new Dictionary<string, object>())
            {
                command.Parameters.AddWithValue(value.Key, value.Value);
            }
            return command;
        }

        static void Exec(SqliteConnection cn, string sql, Dictionary<string, object> values)
        {
            using (SqliteCommand command = Command(cn, sql, values)) { command.ExecuteNonQuery(); }
        }

        /// <summary>One TCP connection: a session with its spid, login and current database.</summary>
        class Session
        {
            readonly TdsServer server;
            readonly TcpClient client;
            readonly int spid;
            readonly MemoryStream output = new MemoryStream();
            readonly BinaryWriter w;
            NetworkStream stream;
            int packetSize = 4096;
            long transaction;
            string login, loginDb;
            SqliteConnection cn;
            public string Db;

            public Session(TdsServer server, TcpClient client, int spid)
            {
                this.server = server; this.client = client; this.spid = spid;
                w = new BinaryWriter(output, Encoding.Unicode);
            }

            public void Serve()
            {
                try
                {
                    using (client)
                    {
                        stream = client.GetStream();
                        byte type; bool reset; byte[] body;
                        while (Read(out type, out reset, out body))
                        {
                            if (reset) { Use(loginDb); }
                            if (type == 0x12) { PreLogin(); }
                            else if (type == 0x10 && !Login(body)) { Send(); return; }
                            else if (type == 0x01) { Execute(Encoding.Unicode.GetString(body, Headers(body), body.Length - Headers(body)), null, false); }
                            else if (type == 0x03) { Rpc(body); }
                            else if (type == 0x0E) { TransactionManager(body); }
                            else if (type == 0x06) { Done(0xFD, 0x20, 0); }
                            Send();
                        }
                    }
                }
                catch (Exception e)
                {
                    if (!(e is IOException) && !(e is ObjectDisposedException)) { Console.Error.WriteLine(e); }
                }
                finally
                {
                    lock (server.sessions) { server.sessions.Remove(this); }
                    if (cn != null) { cn.Dispose(); }
                }
            }

            /// <summary>Reads one client message, joining its packets.</summary>
            bool Read(out byte type, out bool reset, out byte[] body)
            {
                MemoryStream message = new MemoryStream();
                type = 0; reset = false; body = null;
                for (bool first = true; ; first = false)
                {
                    byte[] header = ReadExactly(8);
                    if (header == null) { return false; }
                    if (first) { type = header[0]; reset = (header[1] & 0x08) != 0; }
                    byte[] payload = ReadExactly(((header[2] << 8) | header[3]) - 8);
                    if (payload == null) { return false; }
                    message.Write(payload, 0, payload.Length);
                    if ((header[1] & 0x01) != 0) { break; }
                }
                body = message.ToArray();
                return true;
            }

            byte[] ReadExactly(int count)
            {
                byte[] buffer = new byte[count];
                for (int at = 0, n; at < count; at += n)
                {
                    n = stream.Read(buffer, at, count - at);
                    if (n == 0) { return null; }
                }
                return buffer;
            }

            /// <summary>Sends what was written as a reply, in packets no larger than the packet size.</summary>
            void Send()
            {
                byte[] data = output.ToArray();
                output.SetLength(0);
                int at = 0, id = 1;
                do
                {
                    int n = Math.Min(packetSize - 8, data.Length - at);
                    bool last = at + n == data.Length;
                    stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), (byte)(spid >> 8), (byte)spid, (byte)id++, 0 }, 0, 8);
                    stream.Write(data, at, n);
                    at += n;
                } while (at < data.Length);
            }

            static int Headers(byte[] body) => BitConverter.ToInt32(body, 0);

            /// <summary>
            /// This stub always refuses encryption, whereas SQL Server can offer it to the client.
            /// </summary>
            void PreLogin()
            {
                // VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte): 2 = not supported.
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
            }

            /// <summary>
            /// Any login is accepted and its password is never checked; SQL Server authenticates
            /// the login and refuses a bad one with error 18456.
            /// </summary>
            bool Login(byte[] body)
            {
                Func<int, string> text = at => Encoding.Unicode.GetString(body, BitConverter.ToUInt16(body, at), 2 * BitConverter.ToUInt16(body, at + 2));
                packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(body, 8)));
                login = text(40);
                loginDb = text(68).Length > 0 ? text(68) : "master";
                try { Use(loginDb); }
                catch (SqlError)
                {
                    Error(4060, "Cannot open database \"" + loginDb + "\" requested by the login. The login failed.");
                    Done(0xFD, 0x02, 0);
                    return false;
                }
                lock (server.sessions) { server.sessions.Add(this); }
                EnvChange(1, Encoding.Unicode.GetBytes(loginDb), Encoding.Unicode.GetBytes("master"), 2);
                EnvChange(7, Collation, new byte[0], 1);
                byte[] size = Encoding.Unicode.GetBytes(packetSize.ToString());
                EnvChange(4, size, size, 2);
                string name = "SQL Server stand-in";
                w.Write((byte)0xAD); w.Write((ushort)(10 + 2 * name.Length)); w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0, 0, 4 }); w.Write((byte)name.Length); w.Write(Encoding.Unicode.GetBytes(name));
                w.Write(new byte[] { 16, 0, 0, 0 });
                Done(0xFD, 0, 0);
                return true;
            }

            /// <summary>An RPC call of sp_executesql: the statement, the parameter list, then the values.</summary>
            void Rpc(byte[] body)
            {
                int at = Headers(body);
                ushort nameLength = BitConverter.ToUInt16(body, at);
                at += 2 + (nameLength == 0xFFFF ? 2 : 2 * nameLength) + 2;
                List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
                while (at < body.Length && body[at] != 0xFF)
                {
                    string name = Encoding.Unicode.GetString(body, at + 1, 2 * body[at]);
                    at += 1 + 2 * body[at] + 1;
                    if (body[at] != 0xE7) { throw new NotSupportedException("parameter type 0x" + body[at].ToString("X2")); }
                    ushort max = BitConverter.ToUInt16(body, at + 1);
                    at += 8;
                    MemoryStream value = new MemoryStream();
                    bool isNull;
                    if (max == 0xFFFF)
                    {
                        isNull = BitConverter.ToUInt64(body, at) == ulong.MaxValue;
                        at += 8;
                        for (int chunk; !isNull && (chunk = BitConverter.ToInt32(body, at)) != 0; at += chunk) { value.Write(body, at += 4, chunk); }
                        at += isNull ? 0 : 4;
                    }
                    else
                    {
                        int length = BitConverter.ToUInt16(body, at);
                        isNull = length == 0xFFFF;
                        if (!isNull) { value.Write(body, at + 2, length); }
                        at += 2 + (isNull ? 0 : length);
                    }
                    values.Add(new KeyValuePair<string, object>(name, isNull ? (object)DBNull.Value : Encoding.Unicode.GetString(value.ToArray())));
                }
                Execute((string)values[0].Value, values.Skip(2).ToDictionary(v => v.Key, v => v.Value), true);
                w.Write((byte)0x79); w.Write(0);
                Done(0xFE, 0, 0);
            }

            void TransactionManager(byte[] body)
            {
                ushort request = BitConverter.ToUInt16(body, Headers(body));
                byte[] descriptor = BitConverter.GetBytes(transaction);
                try
                {
                    if (request == 5)
                    {
                        Exec(cn, "BEGIN", null);
                        EnvChange(8, BitConverter.GetBytes(++transaction), new byte[0], 1);
                    }
                    else if (request == 7 || request == 8)
                    {
                        Exec(cn, request == 7 ? "COMMIT" : "ROLLBACK", null);
                        EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], descriptor, 1);
                    }
                    Done(0xFD, 0, 0);
                }
                catch (Exception e) { Error(50000, e.Message); Done(0xFD, 0x02, 0); }
            }

            /// <summary>Makes db the session's current database.</summary>
            void Use(string db)
            {
                lock (server.sessions)
                {
                    if (!File.Exists(server.PathOf(db)))
                    {
                        throw new SqlError(911, "Database '" + db + "' does not exist. Make sure that the name is entered correctly.");
                    }
                    if (cn != null) { cn.Dispose(); }
                    cn = server.Open(db);
                    Db = db;
                }
            }

            /// <summary>Runs one statement; an RPC's statement ends with DONEINPROC, a batch's with DONE.</summary>
            void Execute(string sql, Dictionary<string, object> values, bool rpc)
            {
                byte done = (byte)(rpc ? 0xFF : 0xFD);
                sql = sql.Trim().TrimEnd(';').Trim();
                Match use = Regex.Match(sql, @"^use\s+\[?(\w+)\]?$", RegexOptions.IgnoreCase);
                Match backupRestore = BackupRestore.Match(sql);
                try
                {
                    if (use.Success)
                    {
                        string old = Db;
                        Use(use.Groups[1].Value);
                        EnvChange(1, Encoding.Unicode.GetBytes(Db), Encoding.Unicode.GetBytes(old), 2);
                        Done(done, 0, 0);
                    }
                    else if (Regex.IsMatch(sql, @"^(exec\s+)?sp_who$", RegexOptions.IgnoreCase))
                    {
                        List<object[]> rows;
                        // Only spid, loginame and dbname are returned, and only for client
                        // sessions that have logged in; SQL Server's sp_who returns more columns
                        // and also lists system sessions.
                        lock (server.sessions) { rows = server.sessions.Select(s => new object[] { (long)s.spid, s.login, s.Db }).ToList(); }
                        Result(new[] { "spid", "loginame", "dbname" }, new[] { typeof(long), typeof(string), typeof(string) }, rows, done);
                    }
                    else if (backupRestore.Success)
                    {
                        string db = backupRestore.Groups[2].Value, disk = (string)values[backupRestore.Groups[3].Value];
                        if (backupRestore.Groups[1].Value.ToUpperInvariant() == "BACKUP") { Backup(db, disk); } else { Restore(db, disk); }
                        Done(done, 0, 0);
                    }
                    else
                    {
                        // The statement goes to SQLite unchanged, so T-SQL that SQLite does not
                        // understand fails here even though SQL Server would run it.
                        using (SqliteCommand command = Command(cn, sql, values))
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            if (reader.FieldCount == 0) { Done(done, 0x10, Math.Max(0, reader.RecordsAffected)); return; }
                            string[] names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                            Type[] types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToArray();
                            List<object[]> rows = new List<object[]>();
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                rows.Add(row);
                            }
                            Result(names, types, rows, done);
                        }
                    }
                }
                catch (Exception e)
                {
                    SqlError error = e as SqlError;
                    // Every error other than SqlError goes out as number 50000, not as the number
                    // SQL Server would raise for the same failure.
                    Error(error == null ? 50000 : error.Number, e.Message);
                    Done(done, 0x02, 0);
                }
            }

            /// <summary>Writes a full copy of the database to the file, then records it in msdb.</summary>
            void Backup(string db, string disk)
            {
                if (!File.Exists(server.PathOf(db))) { throw new SqlError(911, "Database '" + db + "' does not exist."); }
                string file = disk.Replace('\\', '/');
                try
                {
                    // VACUUM INTO fails when the target file already exists, so a second backup to
                    // the same file is refused; SQL Server instead appends a new backup set to the
                    // file unless told to overwrite it.
                    using (SqliteConnection source = server.Open(db)) { Exec(source, "VACUUM INTO @file", new Dictionary<string, object> { { "@file", file } }); }
                }
                catch (SqliteException e)
                {
                    throw new SqlError(3201, "Cannot open backup device '" + disk + "'. Operating system error: " + e.Message.Replace('\n', ' '));
                }
                Record(db, disk, "INSERT INTO backupmediaset DEFAULT VALUES;"
                    + " INSERT INTO backupmediafamily (media_set_id, physical_device_name) VALUES (last_insert_rowid(), @disk);"
                    + " INSERT INTO backupset (media_set_id, database_name, backup_finish_date) SELECT max(media_set_id), @db, @now FROM backupmediaset;"
                    + " INSERT INTO backupfile (backup_set_id, physical_name) VALUES (last_insert_rowid(), @file);");
            }

            /// <summary>Replaces the database with the backup file's content, when no session uses it.</summary>
            void Restore(string db, string disk)
            {
                string file = disk.Replace('\\', '/');
                lock (server.sessions)
                {
                    if (server.sessions.Any(s => s.Db == db))
                    {
                        throw new SqlError(3101, "Exclusive access could not be obtained because the database is in use.");
                    }
                    if (!File.Exists(file))
                    {
                        throw new SqlError(3201, "Cannot open backup device '" + disk + "'. Operating system error 2(The system cannot find the file specified.).");
                    }
                    // The file is copied over the database without checking which database it
                    // holds; SQL Server refuses a backup of a different database unless WITH
                    // REPLACE is given.
                    File.Copy(file, server.PathOf(db), true);
                }
                Record(db, disk, "INSERT INTO restorehistory (restore_date, destination_database_name, backup_set_id)"
                    + " SELECT @now, @db, max(backup_set_id) FROM backupset WHERE media_set_id IN (SELECT media_set_id FROM backupmediafamily WHERE physical_device_name = @disk);"
                    + " INSERT INTO restorefile (restore_history_id, destination_phys_name) SELECT max(restore_history_id), @file FROM restorehistory;"
                    + " INSERT INTO restorefilegroup (restore_history_id, filegroup_name) SELECT max(restore_history_id), 'PRIMARY' FROM restorehistory;");
            }

            /// <summary>Records a backup or restore of db with disk in msdb, in one transaction.</summary>
            void Record(string db, string disk, string sql)
            {
                using (SqliteConnection msdb = server.Open("msdb"))
                {
                    Exec(msdb, "BEGIN; " + sql + " COMMIT",
                        new Dictionary<string, object> { { "@disk", disk }, { "@db", db }, { "@now", DateTime.Now }, { "@file", server.PathOf(db) } });
                }
            }

            /// <summary>COLMETADATA, a ROW a row, then DONE with the row count. Integers go as INTN,
            /// reals as FLTN, dates as DATETIMN, blobs as VARBINARY(MAX), the rest as NVARCHAR(MAX).</summary>
            void Result(string[] names, Type[] types, List<object[]> rows, byte done)
            {
                // Every integer or bool column goes out as an 8-byte INTN and every text column as
                // NVARCHAR(MAX), whatever its declared type; SQL Server sends each column's own
                // type.
                char[] kinds = types.Select(t => t == typeof(long) || t == typeof(int) || t == typeof(short) || t == typeof(byte) || t == typeof(bool) ? 'I'
                    : t == typeof(double) || t == typeof(float) || t == typeof(decimal) ? 'F' : t == typeof(DateTime) ? 'D' : t == typeof(byte[]) ? 'B' : 'N').ToArray();
                w.Write((byte)0x81); w.Write((ushort)names.Length);
                for (int i = 0; i < names.Length; i++)
                {
                    w.Write(0); w.Write((ushort)1);
                    if (kinds[i] == 'N' || kinds[i] == 'B') { w.Write((byte)(kinds[i] == 'N' ? 0xE7 : 0xA5)); w.Write((ushort)0xFFFF); }
                    else { w.Write((byte)(kinds[i] == 'I' ? 0x26 : kinds[i] == 'F' ? 0x6D : 0x6F)); w.Write((byte)8); }
                    if (kinds[i] == 'N') { w.Write(Collation); }
                    w.Write((byte)names[i].Length); w.Write(Encoding.Unicode.GetBytes(names[i]));
                }
                foreach (object[] row in rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++)
                    {
                        object v = row[i];
                        bool isNull = v == null || v is DBNull;
                        if (kinds[i] == 'N' || kinds[i] == 'B')
                        {
                            byte[] bytes = isNull ? null : kinds[i] == 'B' ? (byte[])v : Encoding.Unicode.GetBytes(Convert.ToString(v));
                            if (isNull) { w.Write(ulong.MaxValue); continue; }
                            w.Write((ulong)bytes.Length);
                            if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                            w.Write(0);
                        }
                        else if (isNull) { w.Write((byte)0); }
                        else if (kinds[i] == 'I') { w.Write((byte)8); w.Write(Convert.ToInt64(v)); }
                        else if (kinds[i] == 'F') { w.Write((byte)8); w.Write(Convert.ToDouble(v)); }
                        else
                        {
                            DateTime d = Convert.ToDateTime(v);
                            w.Write((byte)8); w.Write((d.Date - new DateTime(1900, 1, 1)).Days); w.Write((uint)(d.TimeOfDay.Ticks * 3 / 100000));
                        }
                    }
                }
                Done(done, 0x10, rows.Count, 0xC1);
            }

            void EnvChange(byte type, byte[] newValue, byte[] oldValue, int unit)
            {
                w.Write((byte)0xE3); w.Write((ushort)(3 + newValue.Length + oldValue.Length)); w.Write(type);
                w.Write((byte)(newValue.Length / unit)); w.Write(newValue);
                w.Write((byte)(oldValue.Length / unit)); w.Write(oldValue);
            }

            void Error(int number, string message)
            {
                w.Write((byte)0xAA); w.Write((ushort)(14 + 2 * message.Length)); w.Write(number); w.Write((byte)1); w.Write((byte)16);
                w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message));
                w.Write((byte)0); w.Write((byte)0); w.Write(1);
            }

            /// <summary>DONE, DONEPROC or DONEINPROC; command 0xC1 (SELECT) for a result's count.</summary>
            void Done(byte token, ushort status, long count, ushort command = 0)
            {
                w.Write(token); w.Write(status); w.Write(command); w.Write(count);
            }
        }
    }
}
