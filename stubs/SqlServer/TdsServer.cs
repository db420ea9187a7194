// Stand-in for SQL Server: a loopback TDS 7.4 listener that answers PRELOGIN (no encryption), LOGIN7 and RPC
// calls of the four stored procedures the plug-in uses, from a DataSet XML file (with schema) that it saves back.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        private const string ExportPrefix = "Export_";
        private const string RetryPrefix = "Retry_";
        private const string SettingsTable = "Export_Podesavanja";
        private const string QueueTable = "Retry_Transakcije";
        private const string ExportLogTable = "ExportLog";
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly string dataFile;
        private readonly object sync = new object();
        private DataSet data;
        private string loadError;
        private TcpListener listener;

        public TdsServer(string dataFile)
        {
            this.dataFile = dataFile;
        }

        /// <summary>Loads the data file and listens on 127.0.0.1; port 0 takes a free one. Returns the port.</summary>
        public int Start(int port)
        {
            try
            {
                data = new DataSet();
                data.ReadXml(dataFile, XmlReadMode.ReadSchema);
                foreach (DataColumn column in data.Tables.Cast<DataTable>().SelectMany(t => t.Columns.Cast<DataColumn>()).Where(c => c.DataType == typeof(DateTime)))
                {
                    column.DateTimeMode = DataSetDateTime.Unspecified;
                }
            }
            catch (Exception ex)
            {
                loadError = "Cannot open database file " + dataFile + ": " + ex.Message;
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            listener?.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (InvalidOperationException)
            {
                // Stopped before AcceptTcpClient (ObjectDisposedException is one too).
            }
        }

        private void Serve(TcpClient client)
        {
            int packetSize = 4096;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] message = ReadMessage(stream, out type);
                        if (message == null)
                        {
                            return;
                        }
                        Tokens reply = new Tokens();
                        switch (type)
                        {
                            case 0x12:
                                PreLogin(reply);
                                break;
                            case 0x10:
                                packetSize = Math.Min(Math.Max(BitConverter.ToInt32(message, 8), 512), 32767);
                                Login(reply, message, packetSize);
                                break;
                            case 0x03:
                                Rpc(reply, message);
                                break;
                            case 0x06:
                                reply.Done(0xFD, 0x0020, 0, 0);
                                break;
                            // Every request type except pre-login, login, RPC and attention gets
                            // an error here. That includes SQL batches and transaction-manager
                            // requests, which SQL Server would carry out.
                            default:
                                reply.Error(40000, "Only RPC calls of stored procedures are supported (request type " + type + ")");
                                reply.Done(0xFD, 0x0002, 0, 0);
                                break;
                        }
                        Send(stream, reply.ToArray(), type == 0x12 ? 4096 : packetSize);
                    }
                }
                catch (IOException)
                {
                }
                catch (SocketException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(stream, header, 8))
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body, body.Length))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] payload, int packetSize)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(packetSize - 8, payload.Length - offset);
                bool last = offset + chunk == payload.Length;
                int length = chunk + 8;
                byte[] packet = new byte[length];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(length >> 8);
                packet[3] = (byte)length;
                packet[5] = 0x34;
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, chunk);
                stream.Write(packet, 0, length);
                offset += chunk;
            }
            while (offset < payload.Length);
            stream.Flush();
        }

        private static void PreLogin(Tokens reply)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator.
            byte[][] options = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.Byte((byte)i);
                reply.UInt16BigEndian(offset);
                reply.UInt16BigEndian(options[i].Length);
                offset += options[i].Length;
            }
            reply.Byte(0xFF);
            foreach (byte[] option in options)
            {
                reply.Bytes(option);
            }
        }

        private static void Login(Tokens reply, byte[] login, int packetSize)
        {
            // No user name, password or integrated login is checked, and the named database need
            // not exist. Every LOGIN7 succeeds and simply reports a switch to the database named
            // in the packet, whereas SQL Server refuses bad logins and unknown databases.
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            reply.EnvChange(1, database, "master");
            reply.EnvChange(2, "us_english", "");
            reply.Byte(0xE3);
            reply.UInt16(3 + Collation.Length);
            reply.Byte(7);
            reply.Byte((byte)Collation.Length);
            reply.Bytes(Collation);
            reply.Byte(0);
            reply.EnvChange(4, packetSize.ToString(), "4096");

            byte[] program = Encoding.Unicode.GetBytes("SqlServerStandIn");
            reply.Byte(0xAD);
            reply.UInt16(1 + 4 + 1 + program.Length + 4);
            reply.Byte(1);
            reply.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            reply.Byte((byte)(program.Length / 2));
            reply.Bytes(program);
            reply.Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
            reply.Done(0xFD, 0, 0, 0);
        }

        private void Rpc(Tokens reply, byte[] request)
        {
            Reader reader = new Reader(request);
            reader.Position = BitConverter.ToInt32(request, 0);
            int nameLength = reader.UInt16();
            // Procedures sent by number (0xFFFF followed by an ID) become "#ID" and are then
            // rejected as unknown. As a result, calls such as sp_executesql, which SQL Server
            // runs, fail here, and so does a parameterized text command sent through it.
            string procedure = nameLength == 0xFFFF ? "#" + reader.UInt16() : reader.Text(nameLength);
            reader.UInt16();
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (reader.Position < request.Length && request[reader.Position] != 0xFF && request[reader.Position] != 0x80)
            {
                string name = reader.Text(reader.Byte());
                byte status = reader.Byte();
                object value = reader.Value();
                // Output parameters are dropped, and the reply never carries RETURNVALUE tokens. A
                // caller therefore gets no output value back, unlike with SQL Server.
                if ((status & 0x02) == 0)
                {
                    parameters[name.TrimStart('@')] = value;
                }
            }

            procedure = procedure.Substring(procedure.LastIndexOf('.') + 1).Trim('[', ']');
            try
            {
                lock (sync)
                {
                    if (loadError != null)
                    {
                        throw new InvalidOperationException(loadError);
                    }
                    switch (procedure.ToLowerInvariant())
                    {
                        case "sp_exportsifarnicimpc":
                            ResultSets(reply, ExportPrefix);
                            break;
                        case "sp_confirmexportsifarnicimpc":
                            ConfirmExport(parameters);
                            break;
                        case "sp_pagelayaltytransactionforretry":
                            ResultSets(reply, RetryPrefix);
                            break;
                        case "sp_updatelayaltytransactionforretry":
                            UpdateForRetry(parameters);
                            break;
                        default:
                            // SQL Server reports a missing procedure as error 2812. This stub
                            // sends the same kind of message with number 50000 instead.
                            throw new InvalidOperationException("Could not find stored procedure '" + procedure + "'.");
                    }
                }
            }
            catch (Exception ex)
            {
                reply.Error(50000, ex.Message);
                reply.Done(0xFE, 0x0002, 0x00E0, 0);
                return;
            }
            reply.Byte(0x79);
            reply.Int32(0);
            reply.Done(0xFE, 0, 0x00E0, 0);
        }

        /// <summary>Every table whose name has the prefix, in file order; a Finished column keeps only unfinished rows and is left out.</summary>
        private void ResultSets(Tokens reply, string prefix)
        {
            foreach (DataTable table in data.Tables.Cast<DataTable>().Where(t => t.TableName.StartsWith(prefix, StringComparison.Ordinal)))
            {
                DataColumn[] columns = table.Columns.Cast<DataColumn>().Where(c => c.ColumnName != "Finished").ToArray();
                DataRow[] rows = table.Rows.Cast<DataRow>().Where(r => !table.Columns.Contains("Finished") || !r.Field<bool>("Finished")).ToArray();
                int[] scales = columns.Select(c => c.DataType == typeof(decimal) ? rows.Where(r => !r.IsNull(c)).Select(r => (int)r.Field<decimal>(c).Scale).DefaultIfEmpty(0).Max() : 0).ToArray();

                reply.Byte(0x81);
                reply.UInt16(columns.Length);
                for (int i = 0; i < columns.Length; i++)
                {
                    reply.Int32(0);
                    reply.UInt16(0x0001);
                    reply.TypeInfo(columns[i].DataType, scales[i]);
                    reply.BVarChar(columns[i].ColumnName);
                }
                foreach (DataRow row in rows)
                {
                    reply.Byte(0xD1);
                    for (int i = 0; i < columns.Length; i++)
                    {
                        reply.Value(columns[i].DataType, row[columns[i]], scales[i]);
                    }
                }
                reply.Done(0xFF, 0x0011, 0x00C1, rows.Length);
            }
        }

        private void ConfirmExport(Dictionary<string, object> parameters)
        {
            DataTable log = data.Tables[ExportLogTable];
            if (log == null)
            {
                log = data.Tables.Add(ExportLogTable);
                log.Columns.Add("Vreme", typeof(DateTime)).DateTimeMode = DataSetDateTime.Unspecified;
                log.Columns.Add("AzurirajDatum", typeof(bool));
                log.Columns.Add("DatumSledecegCiklusa", typeof(DateTime)).DateTimeMode = DataSetDateTime.Unspecified;
            }
            bool update = Convert.ToBoolean(Parameter(parameters, "AzurirajDatum"));
            object next = Parameter(parameters, "DatumSledecegCiklusa");
            log.Rows.Add(DateTime.Now, update, next);
            if (update)
            {
                data.Tables[SettingsTable].Rows[0]["DatumSledecegCiklusa"] = next;
            }
            Save();
        }

        private void UpdateForRetry(Dictionary<string, object> parameters)
        {
            int id = Convert.ToInt32(Parameter(parameters, "Pk_Id"));
            DataRow row = data.Tables[QueueTable].Rows.Cast<DataRow>().FirstOrDefault(r => r.Field<int>("Pk_Id") == id);
            if (row == null)
            {
                throw new InvalidOperationException("No queued operation with Pk_Id " + id + ".");
            }
            row["RetryCount"] = Parameter(parameters, "RetryCount");
            row["Finished"] = Parameter(parameters, "Finished");
            if (parameters.ContainsKey("Payload2"))
            {
                row["Payload2"] = parameters["Payload2"];
            }
            Save();
        }

        private static object Parameter(Dictionary<string, object> parameters, string name)
        {
            object value;
            if (!parameters.TryGetValue(name, out value))
            {
                throw new InvalidOperationException("Procedure expects parameter '@" + name + "', which was not supplied.");
            }
            return value;
        }

        private void Save()
        {
            data.WriteXml(dataFile, XmlWriteMode.WriteSchema);
        }

        /// <summary>Reads the parameters of an RPC request.</summary>
        private class Reader
        {
            private readonly byte[] buffer;

            public Reader(byte[] buffer)
            {
                this.buffer = buffer;
            }

            public int Position { get; set; }

            public byte Byte()
            {
                return buffer[Position++];
            }

            public int UInt16()
            {
                int value = BitConverter.ToUInt16(buffer, Position);
                Position += 2;
                return value;
            }

            public string Text(int chars)
            {
                string text = Encoding.Unicode.GetString(buffer, Position, chars * 2);
                Position += chars * 2;
                return text;
            }

            private byte[] Take(int count)
            {
                byte[] bytes = new byte[count];
                Buffer.BlockCopy(buffer, Position, bytes, 0, count);
                Position += count;
                return bytes;
            }

            /// <summary>TYPE_INFO followed by the value; DBNull for NULL.</summary>
            public object Value()
            {
                byte type = Byte();
                switch (type)
                {
                    case 0x30: return Byte();
                    case 0x32: return Byte() != 0;
                    case 0x34: return Fixed(type, 2);
                    case 0x38: return Fixed(type, 4);
                    case 0x7F: return Fixed(type, 8);
                    case 0x3D: return Fixed(type, 8);
                    case 0x26:
                    case 0x68:
                    case 0x6F:
                    case 0x6D:
                        Byte();
                        int length = Byte();
                        return length == 0 ? DBNull.Value : Fixed(type, length);
                    case 0x6A:
                    case 0x6C:
                        Byte();
                        Byte();
                        int scale = Byte();
                        int size = Byte();
                        if (size == 0)
                        {
                            return DBNull.Value;
                        }
                        bool positive = Byte() == 1;
                        BigInteger magnitude = new BigInteger(Take(size - 1).Concat(new byte[] { 0 }).ToArray());
                        decimal value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                        return positive ? value : -value;
                    case 0xE7:
                    case 0xEF:
                    case 0xA7:
                    case 0xAF:
                        int maxLength = UInt16();
                        Position += 5;
                        bool unicode = type == 0xE7 || type == 0xEF;
                        byte[] text = maxLength == 0xFFFF ? Plp() : Short();
                        if (text == null)
                        {
                            return DBNull.Value;
                        }
                        return unicode ? Encoding.Unicode.GetString(text) : Encoding.Latin1.GetString(text);
                    default:
                        throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
                }
            }

            private object Fixed(byte type, int length)
            {
                byte[] bytes = Take(length);
                if (type == 0x68)
                {
                    return bytes[0] != 0;
                }
                if (type == 0x6D)
                {
                    return length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                }
                if (type == 0x6F || type == 0x3D)
                {
                    DateTime day = new DateTime(1900, 1, 1).AddDays(length == 4 ? BitConverter.ToUInt16(bytes, 0) : BitConverter.ToInt32(bytes, 0));
                    return length == 4 ? day.AddMinutes(BitConverter.ToUInt16(bytes, 2)) : day.AddMilliseconds(Math.Round(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0));
                }
                switch (length)
                {
                    case 1: return bytes[0];
                    case 2: return BitConverter.ToInt16(bytes, 0);
                    case 4: return BitConverter.ToInt32(bytes, 0);
                    default: return BitConverter.ToInt64(bytes, 0);
                }
            }

            private byte[] Short()
            {
                int length = UInt16();
                return length == 0xFFFF ? null : Take(length);
            }

            private byte[] Plp()
            {
                ulong total = BitConverter.ToUInt64(buffer, Position);
                Position += 8;
                if (total == ulong.MaxValue)
                {
                    return null;
                }
                MemoryStream value = new MemoryStream();
                int chunk;
                while ((chunk = BitConverter.ToInt32(buffer, Position)) != 0)
                {
                    Position += 4;
                    value.Write(Take(chunk), 0, chunk);
                }
                Position += 4;
                return value.ToArray();
            }
        }

        /// <summary>Builds a reply's token stream.</summary>
        private class Tokens : MemoryStream
        {
            public void Byte(byte value) => WriteByte(value);
            public void Bytes(byte[] value) => Write(value, 0, value.Length);
            public void UInt16(int value) => Bytes(BitConverter.GetBytes((ushort)value));
            public void Int32(int value) => Bytes(BitConverter.GetBytes(value));
            public void UInt16BigEndian(int value) => Bytes(new[] { (byte)(value >> 8), (byte)value });

            public void BVarChar(string text)
            {
                Byte((byte)text.Length);
                Bytes(Encoding.Unicode.GetBytes(text));
            }

            public void EnvChange(byte type, string newValue, string oldValue)
            {
                Byte(0xE3);
                UInt16(3 + (newValue.Length + oldValue.Length) * 2);
                Byte(type);
                BVarChar(newValue);
                BVarChar(oldValue);
            }

            public void Done(byte token, int status, int command, long rows)
            {
                Byte(token);
                UInt16(status);
                UInt16(command);
                Bytes(BitConverter.GetBytes(rows));
            }

            public void Error(int number, string message)
            {
                byte[] text = Encoding.Unicode.GetBytes(message);
                byte[] server = Encoding.Unicode.GetBytes("SqlServerStandIn");
                Byte(0xAA);
                UInt16(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4);
                Int32(number);
                Byte(1);
                Byte(16);
                UInt16(message.Length);
                Bytes(text);
                Byte((byte)(server.Length / 2));
                Bytes(server);
                Byte(0);
                Int32(1);
            }

            public void TypeInfo(Type type, int scale)
            {
                if (type == typeof(bool))
                {
                    Bytes(new byte[] { 0x68, 1 });
                }
                else if (type == typeof(decimal))
                {
                    Bytes(new byte[] { 0x6A, 17, 38, (byte)scale });
                }
                else if (type == typeof(DateTime))
                {
                    Bytes(new byte[] { 0x6F, 8 });
                }
                else if (IntegerSize(type) > 0)
                {
                    Bytes(new byte[] { 0x26, (byte)IntegerSize(type) });
                }
                else
                {
                    Bytes(new byte[] { 0xE7, 0xFF, 0xFF });
                    Bytes(Collation);
                }
            }

            public void Value(Type type, object value, int scale)
            {
                bool isNull = value == null || value is DBNull;
                if (type == typeof(bool))
                {
                    Bytes(isNull ? new byte[] { 0 } : new byte[] { 1, (byte)((bool)value ? 1 : 0) });
                }
                else if (type == typeof(decimal))
                {
                    if (isNull)
                    {
                        Byte(0);
                        return;
                    }
                    decimal number = (decimal)value;
                    int[] bits = decimal.GetBits(number);
                    BigInteger mantissa = (new BigInteger((uint)bits[2]) << 64) | (new BigInteger((uint)bits[1]) << 32) | (uint)bits[0];
                    mantissa *= BigInteger.Pow(10, scale - number.Scale);
                    byte[] magnitude = new byte[16];
                    byte[] raw = mantissa.ToByteArray();
                    Buffer.BlockCopy(raw, 0, magnitude, 0, Math.Min(raw.Length, 16));
                    Byte(17);
                    Byte((byte)(number < 0 ? 0 : 1));
                    Bytes(magnitude);
                }
                else if (type == typeof(DateTime))
                {
                    if (isNull)
                    {
                        Byte(0);
                        return;
                    }
                    DateTime moment = (DateTime)value;
                    Byte(8);
                    Int32((moment.Date - new DateTime(1900, 1, 1)).Days);
                    Bytes(BitConverter.GetBytes((uint)Math.Min(Math.Round(moment.TimeOfDay.TotalMilliseconds * 0.3), 25919999)));
                }
                else if (IntegerSize(type) > 0)
                {
                    if (isNull)
                    {
                        Byte(0);
                        return;
                    }
                    Byte((byte)IntegerSize(type));
                    byte[] bytes = BitConverter.GetBytes(Convert.ToInt64(value));
                    Write(bytes, 0, IntegerSize(type));
                }
                else if (isNull)
                {
                    Bytes(BitConverter.GetBytes(ulong.MaxValue));
                }
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                    Bytes(BitConverter.GetBytes((ulong)text.Length));
                    if (text.Length > 0)
                    {
                        Int32(text.Length);
                        Bytes(text);
                    }
                    Int32(0);
                }
            }

            private static int IntegerSize(Type type)
            {
                return type == typeof(byte) ? 1 : type == typeof(short) ? 2 : type == typeof(int) ? 4 : type == typeof(long) ? 8 : 0;
            }
        }
    }
}
