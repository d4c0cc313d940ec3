// Stand-in for SQL Server, named instance .\MSSQLSERVER2012 with the database GCrawlerProduction.
// It answers the SQL Server Browser query (SSRP) on UDP 127.0.0.1:1434, speaks enough TDS 7.4 on a TCP port
// of 127.0.0.1 for System.Data.SqlClient, and hands each SQL batch on to SQLite (Microsoft.Data.Sqlite).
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

namespace MovotoAgentSitter
{
    class SqlServerStandIn
    {
        const string InstanceName = "MSSQLSERVER2012";

        SqliteConnection database;
        object gate = new object();
        TcpListener listener;
        UdpClient browser;

        public SqlServerStandIn(string databaseFile, string schemaFile)
        {
            bool isNew = !File.Exists(databaseFile);
            database = new SqliteConnection("Data Source=" + databaseFile);
            database.Open();
            if (isNew)
            {
                using (var command = database.CreateCommand())
                {
                    command.CommandText = Rewrite(File.ReadAllText(schemaFile));
                    command.ExecuteNonQuery();
                }
            }
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Serve()
        {
            new Thread(AnswerBrowser) { IsBackground = true }.Start();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => ServeClient(client)) { IsBackground = true }.Start();
            }
        }

        // SSRP: 0x04 + instance name + 0x00 asks for the instance's port; the answer is 0x05, a UInt16 length, the text.
        void AnswerBrowser()
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var query = browser.Receive(ref from);
                var name = Encoding.ASCII.GetString(query, 1, query.Length - 1).TrimEnd('\0');
                if (query[0] != 4 || !name.Equals(InstanceName, StringComparison.OrdinalIgnoreCase)) continue;
                var text = Encoding.ASCII.GetBytes("ServerName;" + Dns.GetHostName() + ";InstanceName;" + InstanceName + ";IsClustered;No;Version;11.0.2100.60;tcp;" + Port + ";;");
                var answer = new byte[text.Length + 3];
                answer[0] = 5;
                answer[1] = (byte)text.Length;
                answer[2] = (byte)(text.Length >> 8);
                text.CopyTo(answer, 3);
                browser.Send(answer, answer.Length, from);
            }
        }

        void ServeClient(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                int packetSize = 4096;
                try
                {
                    while (true)
                    {
                        byte type;
                        var message = ReadMessage(stream, out type);
                        // Other message types, such as the RPC request SqlClient uses for
                        // parameterized commands, get no reply here, although SQL Server answers
                        // them; a client that sends one waits on the connection.
                        switch (type)
                        {
                            case 0x12: // PRELOGIN
                                Send(stream, PreloginAnswer(), packetSize);
                                break;
                            case 0x10: // LOGIN7: any login is taken
                                packetSize = BitConverter.ToInt32(message, 8);
                                Send(stream, LoginAnswer(), packetSize);
                                break;
                            case 0x01: // SQL batch, after its ALL_HEADERS
                                int headers = BitConverter.ToInt32(message, 0);
                                Send(stream, Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers)), packetSize);
                                break;
                            case 0x06: // attention
                                Send(stream, Done(0x20, 0), packetSize);
                                break;
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is EndOfStreamException)
                {
                }
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        // Splits a reply into tabular-result packets no longer than the client's packet size.
        static void Send(Stream stream, byte[] data, int packetSize)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(packetSize - 8, data.Length - offset);
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + length == data.Length ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet);
                offset += length;
            } while (offset < data.Length);
        }

        // Options VERSION, ENCRYPTION (not supported, so no TLS), INSTOPT (instance matches), MARS (off).
        static byte[] PreloginAnswer()
        {
            return new byte[]
            {
                0x00, 0, 21, 0, 6,
                0x01, 0, 27, 0, 1,
                0x02, 0, 28, 0, 1,
                0x04, 0, 29, 0, 1,
                0xFF,
                11, 0, 0x08, 0x34, 0, 0,
                0x02,
                0x00,
                0x00
            };
        }

        /// <summary>
        /// The login reply holds only LOGINACK and DONE, with no ENVCHANGE tokens. SQL Server also
        /// reports the database, collation and packet size it settles on.
        /// </summary>
        static byte[] LoginAnswer()
        {
            var ack = new MemoryStream();
            var w = new BinaryWriter(ack);
            w.Write((byte)0x01);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteName(w, "Microsoft SQL Server");
            w.Write(new byte[] { 11, 0, 0x08, 0x34 });
            var answer = new MemoryStream();
            w = new BinaryWriter(answer);
            WriteToken(w, 0xAD, ack);
            w.Write(Done(0, 0));
            return answer.ToArray();
        }

        byte[] Execute(string sql)
        {
            var answer = new MemoryStream();
            var w = new BinaryWriter(answer);
            // The batches of all connections run one at a time under this lock on a single SQLite
            // connection, whereas SQL Server runs sessions side by side.
            lock (gate)
            {
                try
                {
                    using (var command = database.CreateCommand())
                    {
                        command.CommandText = Rewrite(sql);
                        using (var reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0) WriteResult(w, reader);
                            } while (reader.NextResult());
                            w.Write(reader.RecordsAffected < 0 ? Done(0, 0) : Done(0x10, reader.RecordsAffected));
                        }
                    }
                }
                catch (Exception e)
                {
                    WriteError(w, e.Message);
                    w.Write(Done(0x02, 0));
                }
            }
            return answer.ToArray();
        }

        // What SQLite lacks of the T-SQL that Program.cs sends and that schema.sql holds.
        static string Rewrite(string sql)
        {
            // Only these five rewrites are made. Everything else runs in SQLite's own dialect, so
            // T-SQL that SQLite does not share fails or behaves differently than on SQL Server.
            sql = Regex.Replace(sql, @"^\s*select\s+top\s+(\d+)\s+(.*?)[\s;]*$", "select $2 limit $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"@@identity", "last_insert_rowid()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"getdate\(\)", "current_timestamp", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bint\s+identity\s*\(\s*1\s*,\s*1\s*\)", "integer", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
        }

        // COLMETADATA, one ROW a row and DONE: integer columns as bigint (INTN), all else as nvarchar(max).
        static void WriteResult(BinaryWriter w, SqliteDataReader reader)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var integer = new bool[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var values = rows.Select(r => r[i]).Where(v => !(v is DBNull)).ToList();
                integer[i] = values.Count > 0 ? values.All(v => v is long) : reader.GetDataTypeName(i).ToUpperInvariant().Contains("INT");
                w.Write(0);
                w.Write((ushort)0x0001);
                if (integer[i])
                {
                    w.Write(new byte[] { 0x26, 8 });
                }
                else
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)0xFFFF);
                    w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                }
                WriteName(w, reader.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (integer[i])
                    {
                        if (row[i] is DBNull)
                        {
                            w.Write((byte)0);
                        }
                        else
                        {
                            w.Write((byte)8);
                            w.Write((long)row[i]);
                        }
                    }
                    else if (row[i] is DBNull)
                    {
                        w.Write(ulong.MaxValue);
                    }
                    else
                    {
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        w.Write((ulong)text.Length);
                        if (text.Length > 0)
                        {
                            w.Write(text.Length);
                            w.Write(text);
                        }
                        w.Write(0);
                    }
                }
            }
            w.Write(Done(0x11, rows.Count));
        }

        static void WriteError(BinaryWriter w, string message)
        {
            var error = new MemoryStream();
            var e = new BinaryWriter(error);
            e.Write(50000);
            e.Write((byte)1);
            e.Write((byte)16);
            e.Write((ushort)message.Length);
            e.Write(Encoding.Unicode.GetBytes(message));
            WriteName(e, InstanceName);
            WriteName(e, "");
            e.Write(1);
            WriteToken(w, 0xAA, error);
        }

        // A token whose body is preceded by its length (LOGINACK, ERROR).
        static void WriteToken(BinaryWriter w, byte token, MemoryStream body)
        {
            w.Write(token);
            w.Write((ushort)body.Length);
            w.Write(body.ToArray());
        }

        static byte[] Done(ushort status, long rowCount)
        {
            var done = new byte[13];
            done[0] = 0xFD;
            BitConverter.GetBytes(status).CopyTo(done, 1);
            BitConverter.GetBytes(rowCount).CopyTo(done, 5);
            return done;
        }

        static void WriteName(BinaryWriter w, string name)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }
    }
}
