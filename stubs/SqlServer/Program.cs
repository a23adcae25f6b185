// Stand-in for SQL Server, which can't be had here. It listens on 127.0.0.1, speaks the part of
// TDS that System.Data.SqlClient uses, and hands each statement on to SQLite, one file per
// database (<name>.db) in the data folder. T-SQL it changes first: "dbo." names are dropped,
// CAST('...' AS [small]datetime) becomes a stored time, "if db_id(x) is not null print a else
// print b" and "CREATE DATABASE name" are answered from the data folder. Times are stored as
// text "yyyy-MM-dd HH:mm:ss.fff", so they compare and sort as times; result columns take their
// TDS type from the declared type of the schema.
// Usage: dotnet SqlServer.dll <port> <data folder>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    class Program
    {
        static string dataFolder;

        static void Main(string[] args)
        {
            dataFolder = args[1];
            Directory.CreateDirectory(dataFolder);
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                client.NoDelay = true;
                new Thread(() => new Session(client.GetStream()).Run()) { IsBackground = true }.Start();
            }
        }

        public static string DatabaseFile(string name)
        {
            return Path.Combine(dataFolder, name + ".db");
        }
    }

    class Session
    {
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly Stream stream;
        SqliteConnection db;
        MemoryStream reply = new MemoryStream();
        BinaryWriter w;
        byte[] p;
        int pos;

        public Session(Stream stream)
        {
            this.stream = stream;
            w = new BinaryWriter(reply);
        }

        public void Run()
        {
            try
            {
                int type;
                while ((type = ReadMessage()) >= 0)
                {
                    // Any message type not handled below, such as an attention sent to cancel a
                    // command, gets no reply here, whereas SQL Server answers an attention with a
                    // DONE token marked as attention.
                    if (type == 0x12)
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2 });
                    else if (type == 0x10)
                        Login();
                    else if (type == 0x01)
                    {
                        pos = BitConverter.ToInt32(p, 0);
                        Execute(Encoding.Unicode.GetString(p, pos, p.Length - pos), new List<SqliteParameter>());
                    }
                    else if (type == 0x03)
                        Rpc();
                    else
                        continue;
                    SendReply();
                }
            }
            catch (IOException) { }
            finally
            {
                if (db != null)
                    db.Dispose();
                stream.Dispose();
            }
        }

        int ReadMessage()
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!ReadExact(header))
                    return -1;
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExact(body))
                    return -1;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            p = message.ToArray();
            pos = 0;
            return header[0];
        }

        bool ReadExact(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) <= 0)
                    return false;
            return true;
        }

        void SendReply()
        {
            byte[] data = reply.ToArray();
            byte packetId = 1;
            for (int start = 0; start == 0 || start < data.Length; start += 7992)
            {
                int length = Math.Min(7992, data.Length - start);
                bool last = start + length >= data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(data, start, length);
            }
            reply.SetLength(0);
        }

        void Login()
        {
            // Only the database name is read from the login; user name and password are never
            // checked, unlike SQL Server, which rejects a login it can't authenticate.
            string name = Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, 68), BitConverter.ToUInt16(p, 70) * 2);
            if (name.Length == 0)
                name = "master";
            try
            {
                db = new SqliteConnection("Data Source=" + Program.DatabaseFile(name) + (name == "master" ? "" : ";Mode=ReadWrite"));
                db.Open();
            }
            catch (SqliteException)
            {
                Message(0xAA, 4060, 11, "Cannot open database \"" + name + "\" requested by the login.");
                Done(0x0002, 0);
                return;
            }
            w.Write((byte)0xE3);
            w.Write((ushort)8);
            w.Write(new byte[] { 7, 5 });
            w.Write(Collation);
            w.Write((byte)0);
            string program = "SqlServerStandIn";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + program.Length * 2));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarChar(program);
            w.Write(new byte[] { 1, 0, 0, 0 });
            Done(0, 0);
        }

        void Rpc()
        {
            pos = BitConverter.ToInt32(p, 0);
            ushort nameLength = U16();
            pos += nameLength == 0xFFFF ? 2 : nameLength * 2;
            pos += 2;
            List<object> values = new List<object>();
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            while (pos < p.Length)
            {
                string name = Text(p[pos++] * 2);
                pos++;
                object value = ReadValue();
                // The first two RPC parameters are the statement and its parameter declarations.
                // The declarations are dropped and the remaining values are bound by name, where
                // SQL Server checks and converts them against the declarations.
                if (values.Count < 2)
                    values.Add(value);
                else
                    parameters.Add(new SqliteParameter(name, value is DateTime ? ((DateTime)value).ToString(TimeFormat, CultureInfo.InvariantCulture) : value ?? DBNull.Value));
            }
            Execute((string)values[0], parameters);
        }

        object ReadValue()
        {
            byte type = p[pos++];
            if (type == 0xE7)
            {
                pos += 7; // max length and collation
                ushort length = U16();
                return length == 0xFFFF ? null : Text(length);
            }
            if (type == 0x63)
            {
                pos += 9; // max length and collation
                int length = BitConverter.ToInt32(p, pos);
                pos += 4;
                return length < 0 ? null : Text(length);
            }
            pos++;
            int size = p[pos++];
            int at = pos;
            pos += size;
            if (size == 0)
                return null;
            if (type == 0x26)
                return size == 8 ? BitConverter.ToInt64(p, at) : BitConverter.ToInt32(p, at);
            if (type == 0x6D)
                return size == 4 ? BitConverter.ToSingle(p, at) : BitConverter.ToDouble(p, at);
            if (type == 0x6F)
                return Epoch.AddDays(BitConverter.ToInt32(p, at)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(p, at + 4) * 10 / 3.0));
            throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
        }

        void Execute(string sql, List<SqliteParameter> parameters)
        {
            Match dbId = Regex.Match(sql, @"^\s*if\s+db_id\s*\(\s*(@\w+|'[^']*')\s*\)\s+is\s+not\s+null\s+print\s+(\S+)\s+else\s+print\s+(\S+)\s*;?\s*$", RegexOptions.IgnoreCase);
            Match create = Regex.Match(sql, @"^\s*create\s+database\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
            try
            {
                if (dbId.Success)
                {
                    string arg = dbId.Groups[1].Value;
                    SqliteParameter param = parameters.Find(x => x.ParameterName == arg);
                    string name = param != null ? param.Value.ToString() : arg.Trim('\'');
                    bool exists = name == "master" || File.Exists(Program.DatabaseFile(name));
                    Message(0xAB, 0, 0, dbId.Groups[exists ? 2 : 3].Value.Trim('\''));
                    Done(0, 0);
                }
                else if (create.Success)
                {
                    string file = Program.DatabaseFile(create.Groups[1].Value);
                    if (File.Exists(file))
                        throw new InvalidOperationException("Database '" + create.Groups[1].Value + "' already exists.");
                    File.Create(file).Dispose();
                    Done(0, 0);
                }
                else
                    Query(sql, parameters);
            }
            catch (Exception e)
            {
                // Every failure is reported as error 50000, severity 16, with the exception's own
                // text, unlike SQL Server, whose errors carry their own numbers.
                Message(0xAA, 50000, 16, e.Message);
                Done(0x0002, 0);
            }
        }

        void Query(string sql, List<SqliteParameter> parameters)
        {
            sql = Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"CAST\s*\(\s*'([^']*)'\s+AS\s+(small)?datetime\s*\)", m =>
            {
                DateTime time = DateTime.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                if (m.Groups[2].Success)
                    time = new DateTime(time.AddSeconds(30).Ticks / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute);
                return "'" + time.ToString(TimeFormat, CultureInfo.InvariantCulture) + "'";
            }, RegexOptions.IgnoreCase);
            using (SqliteCommand cmd = new SqliteCommand(sql, db))
            {
                cmd.Parameters.AddRange(parameters);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                            continue;
                        char[] types = new char[reader.FieldCount];
                        w.Write((byte)0x81);
                        w.Write((ushort)types.Length);
                        for (int i = 0; i < types.Length; i++)
                        {
                            string declared = reader.GetDataTypeName(i).ToUpperInvariant();
                            // BIGINT goes out as a 4-byte int, and REAL, FLOAT and DOUBLE columns
                            // all go out as a 4-byte real, where SQL Server sends bigint and float
                            // in 8 bytes.
                            types[i] = declared.Contains("INT") ? 'i' : declared.Contains("DATE") ? 'd'
                                : declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB") ? 'r' : 's';
                            w.Write(0);
                            w.Write((ushort)0x0009);
                            if (types[i] == 's')
                            {
                                w.Write((byte)0xE7);
                                w.Write((ushort)8000);
                                w.Write(Collation);
                            }
                            else
                                w.Write(new byte[] { types[i] == 'i' ? (byte)0x26 : types[i] == 'd' ? (byte)0x6F : (byte)0x6D, (byte)(types[i] == 'd' ? 8 : 4) });
                            BVarChar(reader.GetName(i));
                        }
                        long rows = 0;
                        for (; reader.Read(); rows++)
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < types.Length; i++)
                                WriteValue(types[i], reader.IsDBNull(i) ? null : reader.GetValue(i));
                        }
                        Done(0x0011, rows);
                    } while (reader.NextResult());
                    Done(reader.RecordsAffected >= 0 ? 0x0010 : 0, Math.Max(reader.RecordsAffected, 0));
                }
            }
        }

        void WriteValue(char type, object value)
        {
            if (value == null)
                w.Write(type == 's' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
            else if (type == 's')
            {
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                w.Write((ushort)text.Length);
                w.Write(text);
            }
            else if (type == 'i')
            {
                w.Write((byte)4);
                w.Write(Convert.ToInt32(value));
            }
            else if (type == 'r')
            {
                w.Write((byte)4);
                w.Write(Convert.ToSingle(value));
            }
            else
            {
                DateTime time = DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
                w.Write((byte)8);
                w.Write((int)(time.Date - Epoch).TotalDays);
                w.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
            }
        }

        void Message(byte token, int number, byte severity, string text)
        {
            string server = "SqlServerStandIn";
            w.Write(token);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
            BVarChar(server);
            BVarChar("");
            w.Write(1);
        }

        void Done(int status, long count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(count);
        }

        void BVarChar(string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        ushort U16()
        {
            pos += 2;
            return BitConverter.ToUInt16(p, pos - 2);
        }

        string Text(int bytes)
        {
            pos += bytes;
            return Encoding.Unicode.GetString(p, pos - bytes, bytes);
        }
    }
}
