// Stand-in for the SQL Server that holds the aggregation database, which these machines can't have: it speaks
// just enough of the TDS protocol, on 127.0.0.1, for PosAggregator's one call, dbo.sp_Replicate, sent by LINQ to
// SQL as an RPC to sp_executesql. It moves no rows: the answer row is made from the call. A @datasrc that is not
// among its linked data sources fails as SQL Server does (error 7202); any other statement fails too.
// Usage: mono SqlServerStandIn.exe PORT [LINKED_DATA_SOURCE ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    internal class Program
    {
        private const byte PACKET_SQL_BATCH = 0x01, PACKET_RPC = 0x03, PACKET_REPLY = 0x04, PACKET_LOGIN7 = 0x10, PACKET_PRELOGIN = 0x12;
        private const byte TOKEN_COLMETADATA = 0x81, TOKEN_ROW = 0xD1, TOKEN_ENVCHANGE = 0xE3, TOKEN_LOGINACK = 0xAD, TOKEN_ERROR = 0xAA,
            TOKEN_RETURNSTATUS = 0x79, TOKEN_RETURNVALUE = 0xAC, TOKEN_DONE = 0xFD, TOKEN_DONEPROC = 0xFE, TOKEN_DONEINPROC = 0xFF;
        private const byte TYPE_INT4 = 0x38, TYPE_INTN = 0x26, TYPE_DATETIME = 0x3D, TYPE_DATETIMN = 0x6F, TYPE_NVARCHAR = 0xE7;
        private const ushort DONE_ERROR = 0x0002, DONE_COUNT = 0x0010;
        private const int PACKET_SIZE = 4096;
        private static readonly byte[] COLLATION = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime SQL_EPOCH = new DateTime(1900, 1, 1);

        private static HashSet<string> _linked;
        private static readonly Dictionary<string, DateTime> _lastFinish = new Dictionary<string, DateTime>();
        private static int _nextId;

        private static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: SqlServerStandIn.exe PORT [LINKED_DATA_SOURCE ...]");
                return;
            }
            _linked = new HashSet<string>(args.Skip(1), StringComparer.OrdinalIgnoreCase);
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in on {0}, linked data sources: {1}", listener.LocalEndpoint, string.Join(", ", _linked));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void serve(TcpClient client)
        {
            Session session = new Session { Stream = client.GetStream() };
            try
            {
                byte type;
                byte[] message;
                while ((message = readMessage(session.Stream, out type)) != null)
                {
                    switch (type)
                    {
                        // The prelogin reply is fixed whatever the client asks for, and it reports
                        // encryption as not supported, while SQL Server negotiates these options
                        // with the client.
                        case PACKET_PRELOGIN: session.Send(preloginReply()); break;
                        case PACKET_LOGIN7: session.Send(login(session, message)); break;
                        case PACKET_RPC: session.Send(rpc(session, message)); break;
                        // SQL Server runs a batch and returns its results; this stub runs none and
                        // always answers a batch with error 50000.
                        case PACKET_SQL_BATCH: session.Send(error(session, 50000, "The stand-in runs no SQL batch", TOKEN_DONE)); break;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine("Connection failed: {0}", ex);
            }
            client.Close();
        }

        private class Session
        {
            public Stream Stream;
            /// <summary>TDS 7.2 and later: 8-byte row counts, 4-byte user types and line numbers, headers before a request.</summary>
            public bool Tds72;

            public void Send(byte[] payload)
            {
                int offset = 0;
                byte packetId = 1;
                do
                {
                    int length = Math.Min(PACKET_SIZE - 8, payload.Length - offset);
                    bool last = offset + length == payload.Length;
                    byte[] header = { PACKET_REPLY, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
                    Stream.Write(header, 0, 8);
                    Stream.Write(payload, offset, length);
                    offset += length;
                } while (offset < payload.Length);
                Stream.Flush();
            }
        }

        /// <summary>The payload of the next message (all its packets up to end of message), or null at the end.</summary>
        private static byte[] readMessage(Stream stream, out byte type)
        {
            MemoryStream payload = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!readFully(stream, header))
                {
                    return null;
                }
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!readFully(stream, data))
                {
                    return null;
                }
                payload.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return payload.ToArray();
                }
            }
        }

        private static bool readFully(Stream stream, byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int n = stream.Read(buffer, done, buffer.Length - done);
                if (n == 0)
                {
                    return false;
                }
                done += n;
            }
            return true;
        }

        private static byte[] preloginReply()
        {
            // Options VERSION, ENCRYPTION (ENCRYPT_NOT_SUP), INSTOPT, THREADID, MARS, then their data.
            byte[][] options = { new byte[] { 14, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            Writer w = new Writer();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Byte((byte)i).BigEndian16(offset).BigEndian16(options[i].Length);
                offset += options[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] option in options)
            {
                w.Bytes(option);
            }
            return w.ToArray();
        }

        private static byte[] login(Session session, byte[] login7)
        {
            // No user name or password is read or checked, so every login succeeds; SQL Server
            // rejects a login whose credentials fail.
            uint version = BitConverter.ToUInt32(login7, 4);
            session.Tds72 = version >= 0x72000000;
            Writer w = new Writer();
            // The database is always reported as master, whatever database the login asks for; SQL
            // Server switches to the requested database.
            envChange(w, 1, utf16("pos"), utf16("master"));
            envChange(w, 7, COLLATION, new byte[0]);
            envChange(w, 4, utf16(PACKET_SIZE.ToString()), utf16(PACKET_SIZE.ToString()));

            Writer ack = new Writer().Byte(1).BigEndian32(version).BVarChar("SQL Server stand-in").Bytes(new byte[] { 14, 0, 0, 0 });
            w.Byte(TOKEN_LOGINACK).Int16(ack.Length).Bytes(ack.ToArray());
            done(session, w, TOKEN_DONE, 0, 0);
            return w.ToArray();
        }

        private static void envChange(Writer w, byte type, byte[] newValue, byte[] oldValue)
        {
            bool text = type != 7;
            Writer change = new Writer().Byte(type)
                .Byte((byte)(text ? newValue.Length / 2 : newValue.Length)).Bytes(newValue)
                .Byte((byte)(text ? oldValue.Length / 2 : oldValue.Length)).Bytes(oldValue);
            w.Byte(TOKEN_ENVCHANGE).Int16(change.Length).Bytes(change.ToArray());
        }

        private static byte[] rpc(Session session, byte[] request)
        {
            List<KeyValuePair<string, string>> values;
            try
            {
                values = readRpcParameters(session, request);
            }
            catch (NotSupportedException ex)
            {
                return error(session, 50000, ex.Message, TOKEN_DONEPROC);
            }

            // sp_executesql's first parameter is the statement, naming which @pN holds each procedure parameter.
            string statement = values.Select(v => v.Value).FirstOrDefault() ?? string.Empty;
            if (!statement.Contains("[dbo].[sp_Replicate]"))
            {
                return error(session, 2812, "The stand-in runs only dbo.sp_Replicate", TOKEN_DONEPROC);
            }
            Func<string, string> argument = name =>
            {
                Match m = Regex.Match(statement, "@" + name + @"\s*=\s*(@\w+)");
                return values.Where(v => m.Success && v.Key == m.Groups[1].Value).Select(v => v.Value).FirstOrDefault();
            };

            DateTime startTime = DateTime.Now;
            string server = argument("server"), datasrc = argument("datasrc"), user = argument("user");
            Console.WriteLine("{0:HH:mm:ss} sp_Replicate @server={1}, @datasrc={2}, @user={3}", startTime, server, datasrc, user);
            if (datasrc == null || !_linked.Contains(datasrc))
            {
                return error(session, 7202, string.Format("Could not find server '{0}' in sys.servers. Verify that the correct server name was specified.", datasrc), TOKEN_DONEPROC);
            }

            int id;
            DateTime finishTime = DateTime.Now;
            DateTime? lastTime = null;
            lock (_lastFinish)
            {
                id = ++_nextId;
                DateTime last;
                if (_lastFinish.TryGetValue(server ?? string.Empty, out last))
                {
                    lastTime = last;
                }
                _lastFinish[server ?? string.Empty] = finishTime;
            }

            Writer w = new Writer();
            object[][] columns =
            {
                new object[] { "id", TYPE_INT4 }, new object[] { "Server", TYPE_NVARCHAR }, new object[] { "Source", TYPE_NVARCHAR },
                new object[] { "User", TYPE_NVARCHAR }, new object[] { "StartTime", TYPE_DATETIME }, new object[] { "FinishTime", TYPE_DATETIMN },
                new object[] { "LastTime", TYPE_DATETIMN }, new object[] { "EventCount", TYPE_INTN }, new object[] { "MasterCount", TYPE_INTN },
                new object[] { "StatusLogCount", TYPE_INTN }, new object[] { "DetailCount", TYPE_INTN }, new object[] { "Message", TYPE_NVARCHAR },
                new object[] { "Error", TYPE_INTN },
            };
            w.Byte(TOKEN_COLMETADATA).Int16(columns.Length);
            foreach (object[] column in columns)
            {
                byte type = (byte)column[1];
                userTypeAndFlags(session, w, type == TYPE_INTN || type == TYPE_DATETIMN);
                typeInfo(w, type);
                w.BVarChar((string)column[0]);
            }

            w.Byte(TOKEN_ROW).Int32(id);
            nvarchar(w, server);
            nvarchar(w, datasrc);
            nvarchar(w, user);
            dateTime(w, startTime);
            w.Byte(8);
            dateTime(w, finishTime);
            if (lastTime.HasValue)
            {
                w.Byte(8);
                dateTime(w, lastTime.Value);
            }
            else
            {
                w.Byte(0);
            }
            w.Byte(0).Byte(0).Byte(0).Byte(0);
            nvarchar(w, null);
            w.Byte(0);

            done(session, w, TOKEN_DONEINPROC, DONE_COUNT, 1);
            w.Byte(TOKEN_RETURNSTATUS).Int32(0);
            w.Byte(TOKEN_RETURNVALUE).Int16(0).BVarChar("@RETURN_VALUE").Byte(1);
            userTypeAndFlags(session, w, true);
            typeInfo(w, TYPE_INTN);
            w.Byte(4).Int32(0);
            done(session, w, TOKEN_DONEPROC, 0, 0);
            return w.ToArray();
        }

        /// <summary>The RPC's parameters in order, names and values as text (the first is sp_executesql's statement).</summary>
        private static List<KeyValuePair<string, string>> readRpcParameters(Session session, byte[] request)
        {
            Reader r = new Reader(request);
            if (session.Tds72)
            {
                r.Skip((int)BitConverter.ToUInt32(request, 0));
            }
            int nameLength = r.UInt16();
            if (nameLength == 0xFFFF)
            {
                r.UInt16();
            }
            else
            {
                r.Skip(nameLength * 2);
            }
            r.UInt16();

            List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
            while (!r.End)
            {
                string name = r.BVarChar();
                r.Byte();
                byte type = r.Byte();
                string value;
                switch (type)
                {
                    case TYPE_INTN:
                        r.Byte();
                        int length = r.Byte();
                        value = length == 0 ? null : r.Int(length).ToString();
                        break;
                    case TYPE_NVARCHAR:
                    case 0xEF:
                        int maxLength = r.UInt16();
                        r.Skip(5);
                        value = maxLength == 0xFFFF ? r.Plp() : r.UsVarBytes();
                        break;
                    case 0x63:
                        r.Skip(4 + 5);
                        int textLength = (int)r.Int(4);
                        value = textLength < 0 ? null : Encoding.Unicode.GetString(r.Take(textLength));
                        break;
                    default:
                        throw new NotSupportedException(string.Format("The stand-in reads no parameter of type 0x{0:X2}", type));
                }
                values.Add(new KeyValuePair<string, string>(name, value));
            }
            return values;
        }

        private static byte[] error(Session session, int number, string message, byte doneToken)
        {
            Console.WriteLine("Error {0}: {1}", number, message);
            Writer token = new Writer().Int32(number).Byte(1).Byte(16)
                .Int16(message.Length).Bytes(Encoding.Unicode.GetBytes(message))
                .BVarChar("STANDIN").BVarChar(string.Empty);
            if (session.Tds72)
            {
                token.Int32(1);
            }
            else
            {
                token.Int16(1);
            }
            Writer w = new Writer().Byte(TOKEN_ERROR).Int16(token.Length).Bytes(token.ToArray());
            done(session, w, doneToken, DONE_ERROR, 0);
            return w.ToArray();
        }

        private static void done(Session session, Writer w, byte token, ushort status, long rows)
        {
            w.Byte(token).Int16(status).Int16(0);
            if (session.Tds72)
            {
                w.Int64(rows);
            }
            else
            {
                w.Int32((int)rows);
            }
        }

        private static void userTypeAndFlags(Session session, Writer w, bool nullable)
        {
            if (session.Tds72)
            {
                w.Int32(0);
            }
            else
            {
                w.Int16(0);
            }
            w.Int16(nullable ? 1 : 0);
        }

        private static void typeInfo(Writer w, byte type)
        {
            w.Byte(type);
            if (type == TYPE_INTN)
            {
                w.Byte(4);
            }
            else if (type == TYPE_DATETIMN)
            {
                w.Byte(8);
            }
            else if (type == TYPE_NVARCHAR)
            {
                w.Int16(510).Bytes(COLLATION);
            }
        }

        private static void nvarchar(Writer w, string value)
        {
            if (value == null)
            {
                w.Int16(0xFFFF);
                return;
            }
            byte[] bytes = utf16(value);
            w.Int16(bytes.Length).Bytes(bytes);
        }

        private static void dateTime(Writer w, DateTime value)
        {
            w.Int32((value.Date - SQL_EPOCH).Days).Int32((int)(value.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
        }

        private static byte[] utf16(string value)
        {
            return Encoding.Unicode.GetBytes(value);
        }

        private class Writer
        {
            private readonly MemoryStream _stream = new MemoryStream();

            public int Length { get { return (int)_stream.Length; } }
            public byte[] ToArray() { return _stream.ToArray(); }

            public Writer Bytes(byte[] bytes) { _stream.Write(bytes, 0, bytes.Length); return this; }
            public Writer Byte(byte value) { _stream.WriteByte(value); return this; }
            public Writer Int16(int value) { return Bytes(BitConverter.GetBytes((ushort)value)); }
            public Writer Int32(int value) { return Bytes(BitConverter.GetBytes(value)); }
            public Writer Int64(long value) { return Bytes(BitConverter.GetBytes(value)); }
            public Writer BigEndian16(int value) { return Byte((byte)(value >> 8)).Byte((byte)value); }
            public Writer BigEndian32(uint value) { return BigEndian16((int)(value >> 16)).BigEndian16((int)(value & 0xFFFF)); }
            public Writer BVarChar(string value) { return Byte((byte)value.Length).Bytes(utf16(value)); }
        }

        private class Reader
        {
            private readonly byte[] _data;
            private int _position;

            public Reader(byte[] data) { _data = data; }

            public bool End { get { return _position >= _data.Length; } }
            public void Skip(int count) { _position += count; }
            public byte Byte() { return _data[_position++]; }
            public int UInt16() { return Byte() | (Byte() << 8); }

            public byte[] Take(int count)
            {
                byte[] result = new byte[count];
                Array.Copy(_data, _position, result, 0, count);
                _position += count;
                return result;
            }

            public long Int(int length)
            {
                long value = 0;
                for (int i = 0; i < length; i++)
                {
                    value |= (long)Byte() << (8 * i);
                }
                return length == 4 ? (int)value : value;
            }

            public string BVarChar() { return Encoding.Unicode.GetString(Take(Byte() * 2)); }

            public string UsVarBytes()
            {
                int length = UInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(Take(length));
            }

            /// <summary>A partially length-prefixed value: total length, then chunks up to an empty one.</summary>
            public string Plp()
            {
                if (Int(8) == -1)
                {
                    return null;
                }
                MemoryStream value = new MemoryStream();
                int chunk;
                while ((chunk = (int)Int(4)) != 0)
                {
                    byte[] bytes = Take(chunk);
                    value.Write(bytes, 0, bytes.Length);
                }
                return Encoding.Unicode.GetString(value.ToArray());
            }
        }
    }
}
