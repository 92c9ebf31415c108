// Stand-in for Microsoft SQL Server, which no registry serves: it listens on 127.0.0.1, speaks enough TDS 7.4 for
// SqlClient (PRELOGIN without encryption, LOGIN7, SQL batches, sp_executesql RPCs) and hands every statement to an
// in-memory SQLite database of the catalog named at login (master, or one that CREATE DATABASE made), kept while it
// runs. Start it with: mono SqlServer.exe PORT
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class Server
    {
        const string ProgramName = "SqlServer";
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly TcpListener listener;
        readonly Dictionary<string, SqliteConnection> kept = new Dictionary<string, SqliteConnection>();

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + new Server(int.Parse(args[0])).Port);
            Thread.Sleep(Timeout.Infinite);
        }

        // Port 0 takes a free port.
        public Server(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            using (SqliteConnection sys = Open("sys"))
                Command(sys, "CREATE TABLE databases (database_id INTEGER PRIMARY KEY, name TEXT)").ExecuteNonQuery();
            Background(() => { while (true) { TcpClient client = listener.AcceptTcpClient(); Background(() => Serve(client)); } });
        }

        static void Background(ThreadStart start) => new Thread(start) { IsBackground = true }.Start();

        // Each catalog is a shared in-memory SQLite database; one connection to it stays open so its data lives on.
        SqliteConnection Open(string name)
        {
            Func<SqliteConnection> connect = () =>
            {
                SqliteConnection connection = new SqliteConnection("Data Source=file:" + Port + name + "?mode=memory&cache=shared;Pooling=False");
                connection.Open();
                return connection;
            };
            lock (kept)
                if (!kept.ContainsKey(name)) kept[name] = connect();
            return connect();
        }

        static SqliteCommand Command(SqliteConnection db, string sql, IEnumerable<KeyValuePair<string, object>> parameters = null)
        {
            SqliteCommand command = new SqliteCommand(sql, db);
            foreach (var parameter in parameters ?? new Dictionary<string, object>())
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            return command;
        }

        void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                    for (byte[] message; (message = Receive(stream, out byte type)) != null;)
                    {
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply);
                        if (type == 0x12) // PRELOGIN: VERSION 16.0, ENCRYPTION not supported
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                        else if (type == 0x10) // LOGIN7: the database is at the offset and length (in characters) of bytes 68 and 70
                        {
                            // The login's user name and password are never read, so any
                            // credentials connect, unlike SQL Server, which checks them.
                            string name = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                            using (SqliteConnection sys = Open("sys"))
                                if (name != "master" && (long)Command(sys, "SELECT COUNT(*) FROM databases WHERE name = $name COLLATE NOCASE", new Dictionary<string, object> { ["$name"] = name }).ExecuteScalar() == 0)
                                {
                                    Error(w, "Cannot open database \"" + name + "\" requested by the login. The login failed.");
                                    Send(stream, reply.ToArray());
                                    return;
                                }
                            db = Open(name);
                            Command(db, "ATTACH 'file:" + Port + "sys?mode=memory&cache=shared' AS sys").ExecuteNonQuery();
                            w.Write((byte)0xAD);
                            w.Write((ushort)(1 + 4 + 1 + 2 * ProgramName.Length + 4));
                            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                            Name(w, ProgramName);
                            w.Write(new byte[] { 16, 0, 0, 0 });
                            EnvChange(w, 1, Text(name));
                            EnvChange(w, 7, Collation);
                            EnvChange(w, 4, Text("4096"));
                            Done(w, 0, -1);
                        }
                        else
                        {
                            try
                            {
                                if (type == 0x01) // SQL batch, after its ALL_HEADERS
                                {
                                    int headers = BitConverter.ToInt32(message, 0);
                                    Run(w, db, Encoding.Unicode.GetString(message, headers, message.Length - headers), null);
                                }
                                else if (type == 0x03)
                                    Rpc(w, db, message);
                                else
                                    throw new NotSupportedException("TDS message type " + type);
                            }
                            catch (Exception e)
                            {
                                // Every failure reaches the client as one error numbered 50000
                                // carrying the exception text, unlike SQL Server, which sends its
                                // own error numbers and messages.
                                Error(w, e.Message);
                            }
                        }
                        Send(stream, reply.ToArray());
                    }
            }
            catch (IOException)
            {
            }
            finally
            {
                db?.Dispose();
            }
        }

        static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!Fill(stream, header)) { type = 0; return null; }
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(stream, body)) { type = 0; return null; }
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        static bool Fill(Stream stream, byte[] buffer)
        {
            for (int done = 0, read; done < buffer.Length; done += read)
                if ((read = stream.Read(buffer, done, buffer.Length - done)) == 0) return false;
            return true;
        }

        // Tabular result packets of at most the 4096 bytes that the login sets.
        static void Send(Stream stream, byte[] data)
        {
            for (int at = 0; ; at += 4088)
            {
                int length = Math.Min(4088, data.Length - at);
                bool last = at + length == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 }, 0, 8);
                stream.Write(data, at, length);
                if (last) return;
            }
        }

        // sp_executesql by ProcID: the statement, its declarations, then the named parameters.
        void Rpc(BinaryWriter w, SqliteConnection db, byte[] message)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(message));
            // The procedure name or ProcID is skipped without being checked, so every RPC runs as
            // sp_executesql, unlike SQL Server.
            r.ReadBytes(r.ReadInt32() - 4 + 6);
            var values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                r.ReadByte();
                byte type = r.ReadByte();
                // Only nvarchar and varbinary parameters are accepted; SQL Server takes all of its
                // parameter types.
                if (type != 0xE7 && type != 0xA5)
                    throw new NotSupportedException("parameter type " + type);
                bool plp = r.ReadUInt16() == 0xFFFF;
                if (type == 0xE7) r.ReadBytes(5);
                byte[] bytes = null;
                if (!plp)
                {
                    int length = r.ReadUInt16();
                    bytes = length == 0xFFFF ? null : r.ReadBytes(length);
                }
                else if (r.ReadUInt64() != ulong.MaxValue)
                {
                    MemoryStream chunks = new MemoryStream();
                    for (int length; (length = r.ReadInt32()) > 0;)
                        chunks.Write(r.ReadBytes(length), 0, length);
                    bytes = chunks.ToArray();
                }
                values.Add(new KeyValuePair<string, object>(name, bytes == null || type == 0xA5 ? bytes : (object)Encoding.Unicode.GetString(bytes)));
            }
            Run(w, db, (string)values[0].Value, values.Skip(2));
        }

        // The T-SQL that SQLite lacks: (max) lengths, IF [NOT] EXISTS (query) statement, CREATE DATABASE name.
        static void Run(BinaryWriter w, SqliteConnection db, string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            // Apart from the rewrites here, the batch goes to SQLite unchanged, so SQLite syntax
            // runs and T-SQL that SQLite lacks fails, unlike on SQL Server.
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
            Match condition = Regex.Match(sql, @"^\s*IF\s+(NOT\s+)?EXISTS\s*(\((?>[^()]+|\((?<open>)|\)(?<-open>))*\))(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (condition.Success)
            {
                bool exists = (long)Command(db, "SELECT EXISTS " + condition.Groups[2].Value, parameters).ExecuteScalar() == 1;
                // The IF EXISTS form is recognised only when it opens the batch; SQL Server also
                // allows it after other statements.
                if (exists == condition.Groups[1].Success) { Done(w, 0, -1); return; }
                sql = condition.Groups[3].Value;
            }
            sql = Regex.Replace(sql, @"^\s*CREATE\s+DATABASE\s+\[?(\w+)\]?", "INSERT INTO sys.databases (name) VALUES ('$1')", RegexOptions.IgnoreCase);
            using (SqliteDataReader reader = Command(db, sql, parameters).ExecuteReader())
            {
                do if (reader.FieldCount > 0) Rows(w, reader); while (reader.NextResult());
                Done(w, 0, reader.RecordsAffected);
            }
        }

        // Columns are typed from SQLite's values: bigint, float, varbinary(max), else nvarchar(max).
        static void Rows(BinaryWriter w, SqliteDataReader reader)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            Type[] types = new Type[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                var kinds = rows.Select(row => row[i]).Where(value => value != DBNull.Value).Select(value => value.GetType()).Distinct().ToList();
                types[i] = kinds.Count == 1 ? kinds[0] : typeof(string);
                w.Write(0);
                w.Write((ushort)1);
                if (types[i] == typeof(long)) w.Write(new byte[] { 0x26, 8 });
                else if (types[i] == typeof(double)) w.Write(new byte[] { 0x6D, 8 });
                else if (types[i] == typeof(byte[])) w.Write(new byte[] { 0xA5, 0xFF, 0xFF });
                else { w.Write(new byte[] { 0xE7, 0xFF, 0xFF }); w.Write(Collation); }
                Name(w, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    object value = row[i];
                    if (types[i] == typeof(long) || types[i] == typeof(double))
                    {
                        w.Write((byte)(value == DBNull.Value ? 0 : 8));
                        if (value is long number) w.Write(number);
                        else if (value is double real) w.Write(real);
                    }
                    else if (value == DBNull.Value)
                        w.Write(ulong.MaxValue);
                    else
                    {
                        byte[] bytes = value as byte[] ?? Text(Convert.ToString(value, CultureInfo.InvariantCulture));
                        w.Write((ulong)bytes.Length);
                        if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                        w.Write(0);
                    }
                }
            }
            Done(w, 0x01, rows.Count, 0xC1);
        }

        static byte[] Text(string text) => Encoding.Unicode.GetBytes(text);

        static void Name(BinaryWriter w, string name)
        {
            w.Write((byte)name.Length);
            w.Write(Text(name));
        }

        static void EnvChange(BinaryWriter w, byte type, byte[] value)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + value.Length));
            w.Write(type);
            w.Write((byte)(type == 7 ? value.Length : value.Length / 2));
            w.Write(value);
            w.Write((byte)0);
        }

        static void Error(BinaryWriter w, string message)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 1 + 4));
            w.Write(50000);
            w.Write(new byte[] { 1, 16 });
            w.Write((ushort)message.Length);
            w.Write(Text(message));
            w.Write(new byte[] { 0, 0 });
            w.Write(1);
            Done(w, 0x02, -1);
        }

        static void Done(BinaryWriter w, int status, long count, ushort command = 0)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)(status | (count >= 0 ? 0x10 : 0)));
            w.Write(command);
            w.Write(Math.Max(count, 0));
        }
    }
}
