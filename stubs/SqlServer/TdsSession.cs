// Stand-in for SQL Server: one client's TDS session, answered from SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal class TdsSession
    {
        private class TypeInfo
        {
            public byte Type;
            public int Length;
            public byte Scale;
        }

        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const int PacketSize = 4096;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly TdsServer server;
        private readonly MemoryStream output = new MemoryStream();
        private readonly BinaryWriter writer;
        private SqliteConnection db;
        private SqliteTransaction transaction;
        private string bulkTable;
        private byte[] data;
        private int position;

        public TdsSession(TcpClient client, TdsServer server)
        {
            this.client = client;
            this.server = server;
            stream = client.GetStream();
            writer = new BinaryWriter(output, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                using (client)
                {
                    byte type;
                    while ((type = ReadMessage()) != 0)
                    {
                        if (type == 0x12) PreLogin();
                        else if (type == 0x10) Login();
                        else if (type == 0x06) Done(0xFD, 0x20, 0);
                        else
                        {
                            try
                            {
                                if (type == 0x01) { SkipHeaders(); Batch(Encoding.Unicode.GetString(data, position, data.Length - position)); }
                                else if (type == 0x03) Rpc();
                                else if (type == 0x0E) TransactionRequest();
                                else if (type == 0x07) BulkLoad();
                            }
                            catch (Exception ex)
                            {
                                Error(ex.Message);
                            }
                        }
                        Flush();
                    }
                }
                db?.Dispose();
            }
            catch (IOException)
            {
            }
        }

        private byte ReadMessage()
        {
            var message = new MemoryStream();
            var header = new byte[8];
            byte type, status;
            do
            {
                if (!ReadExactly(header)) return 0;
                type = header[0];
                status = header[1];
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(payload)) return 0;
                message.Write(payload, 0, payload.Length);
            }
            while ((status & 0x01) == 0);
            data = message.ToArray();
            position = 0;
            return type;
        }

        private bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            }
            return true;
        }

        private void Flush()
        {
            var bytes = output.ToArray();
            output.SetLength(0);
            byte packet = 1;
            for (int offset = 0; offset < bytes.Length || offset == 0; offset += PacketSize - 8)
            {
                int length = Math.Min(PacketSize - 8, bytes.Length - offset);
                bool last = offset + length >= bytes.Length;
                var header = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(bytes, offset, length);
                if (last) break;
            }
        }

        /// <summary>
        /// The pre-login reply is a fixed set of option values, and the client's pre-login options
        /// are never read, whereas SQL Server negotiates them.
        /// </summary>
        private void PreLogin()
        {
            byte[][] options = { new byte[] { 10, 0, 0x0F, 0xA0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                writer.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            writer.Write((byte)0xFF);
            foreach (var option in options) writer.Write(option);
        }

        /// <summary>
        /// The login record is never read: the user, password and requested database are ignored,
        /// and the file given to the server is always opened. SQL Server, by contrast, checks the
        /// credentials and honours the requested database.
        /// </summary>
        private void Login()
        {
            try
            {
                db = server.Open();
            }
            catch (Exception)
            {
                Error("Cannot open database \"" + server.DatabaseName + "\" requested by the login. The login failed.");
                return;
            }
            // The database change always goes from a fixed "master" to the file's name, and the
            // collation and packet size sent are fixed, whatever the client asked for.
            EnvChange(1, BVarChar(server.DatabaseName), BVarChar("master"));
            EnvChange(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
            EnvChange(4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
            var name = "Microsoft SQL Server";
            writer.Write((byte)0xAD);
            writer.Write((ushort)(10 + name.Length * 2));
            writer.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            writer.Write(BVarChar(name));
            writer.Write(new byte[] { 10, 0, 0x0F, 0xA0 });
            Done(0xFD, 0, 0);
        }

        /// <summary>
        /// The session keeps one transaction and reports the same fixed descriptor for every one,
        /// whereas SQL Server gives each transaction its own descriptor; other request kinds get
        /// only a done reply.
        /// </summary>
        private void TransactionRequest()
        {
            SkipHeaders();
            var request = ReadUInt16();
            var descriptor = new byte[] { 8, 1, 0, 0, 0, 0, 0, 0, 0 };
            if (request == 5)
            {
                transaction = db.BeginTransaction();
                EnvChange(8, descriptor, new byte[] { 0 });
            }
            else if (request == 7 || request == 8)
            {
                if (request == 7) transaction?.Commit(); else transaction?.Rollback();
                transaction = null;
                EnvChange((byte)(request == 7 ? 9 : 10), new byte[] { 0 }, descriptor);
            }
            Done(0xFD, 0, 0);
        }

        private void Batch(string sql)
        {
            var metadata = Regex.Match(sql, @"SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF", RegexOptions.IgnoreCase);
            var bulk = Regex.Match(sql, @"^\s*insert bulk\s+(\S+)", RegexOptions.IgnoreCase);
            if (metadata.Success)
            {
                var table = metadata.Groups[1].Value;
                Execute("SELECT " + (transaction == null ? 0 : 1), null, 0xFD);
                var columns = Execute("SELECT * FROM " + table + " LIMIT 0", null, 0xFD);
                Execute(string.Join(" UNION ALL ", columns.Select((c, i) => "SELECT " + (i + 1) + " AS colid, '" + c + "' AS name, NULL AS tds_collation_100, NULL AS collation_name")), null, 0xFD);
                Done(0xFD, 0, 0);
            }
            else if (bulk.Success)
            {
                // Only the table name is kept and the column list and options of insert bulk are
                // ignored, unlike SQL Server; the columns are taken from the metadata of the bulk
                // load that follows.
                bulkTable = bulk.Groups[1].Value;
                Done(0xFD, 0, 0);
            }
            else
            {
                Statements(sql, null, 0xFD);
            }
        }

        private void Rpc()
        {
            SkipHeaders();
            var nameLength = ReadUInt16();
            if (nameLength == 0xFFFF) ReadUInt16(); else position += nameLength * 2;
            ReadUInt16();
            var parameters = new List<KeyValuePair<string, object>>();
            while (position < data.Length)
            {
                var name = ReadBVarChar();
                position++;
                parameters.Add(new KeyValuePair<string, object>(name, ReadValue(ReadTypeInfo())));
            }
            // The first parameter is run as SQL text, the second is skipped and the rest are bound
            // by name. The procedure name or ID was skipped above, so every call behaves the same,
            // whereas SQL Server runs the procedure that was named.
            Statements((string)parameters[0].Value, parameters.Skip(2), 0xFF);
            // The return status is always zero, whatever the statements did, whereas SQL Server
            // reports the procedure's own status.
            writer.Write((byte)0x79);
            writer.Write(0);
            Done(0xFE, 0, 0);
        }

        private void Statements(string sql, IEnumerable<KeyValuePair<string, object>> parameters, byte doneToken)
        {
            foreach (var statement in TdsServer.Split(sql)) Execute(statement, parameters, doneToken);
            if (doneToken == 0xFD) Done(0xFD, 0, 0);
        }

        private void BulkLoad()
        {
            position++;
            var types = new List<TypeInfo>();
            var names = new List<string>();
            for (int count = ReadUInt16(); types.Count < count;)
            {
                position += 6;
                types.Add(ReadTypeInfo());
                names.Add(ReadBVarChar());
            }
            var sql = "INSERT INTO " + bulkTable + " (" + string.Join(", ", names.Select(n => "[" + n + "]")) + ") VALUES (" + string.Join(", ", names.Select((n, i) => "@c" + i)) + ")";
            int rows = 0;
            while (data[position] == 0xD1)
            {
                position++;
                using (var command = new SqliteCommand(sql, db, transaction))
                {
                    for (int i = 0; i < types.Count; i++) command.Parameters.AddWithValue("@c" + i, ReadValue(types[i]));
                    rows += command.ExecuteNonQuery();
                }
            }
            Done(0xFD, 0x10, rows);
        }

        private List<string> Execute(string sql, IEnumerable<KeyValuePair<string, object>> parameters, byte doneToken)
        {
            using (var command = new SqliteCommand(sql, db, transaction))
            {
                foreach (var parameter in parameters ?? Enumerable.Empty<KeyValuePair<string, object>>())
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                }
                using (var reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        Done(doneToken, 0x11, Math.Max(reader.RecordsAffected, 0), 0);
                        return new List<string>();
                    }
                    var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        rows.Add(names.Select((n, i) => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
                    }
                    // Each column's type comes from its first non-null value, or from SQLite's
                    // field type when every value is null, rather than from a declared column type
                    // as in SQL Server. SQLite integers are sent as 4-byte ints unless the column
                    // is declared BIGINT.
                    var types = names.Select((n, i) => ColumnType(rows.Select(r => r[i]).FirstOrDefault(v => v != null)?.GetType() ?? reader.GetFieldType(i), reader.GetDataTypeName(i))).ToList();
                    writer.Write((byte)0x81);
                    writer.Write((ushort)names.Count);
                    for (int i = 0; i < names.Count; i++)
                    {
                        writer.Write(0);
                        writer.Write((ushort)0x09);
                        WriteTypeInfo(types[i]);
                        writer.Write(BVarChar(names[i]));
                    }
                    foreach (var row in rows)
                    {
                        writer.Write((byte)0xD1);
                        for (int i = 0; i < names.Count; i++) WriteValue(types[i], row[i]);
                    }
                    Done(doneToken, 0x11, rows.Count, 0xC1);
                    return names;
                }
            }
        }

        private static TypeInfo ColumnType(Type type, string declared)
        {
            if (type == typeof(long) && !string.Equals(declared, "BIGINT", StringComparison.OrdinalIgnoreCase)) type = typeof(int);
            var scale = Regex.Match(declared ?? string.Empty, @",\s*(\d+)\s*\)");
            if (type == typeof(int)) return new TypeInfo { Type = 0x26, Length = 4 };
            if (type == typeof(long)) return new TypeInfo { Type = 0x26, Length = 8 };
            if (type == typeof(short)) return new TypeInfo { Type = 0x26, Length = 2 };
            if (type == typeof(byte)) return new TypeInfo { Type = 0x26, Length = 1 };
            if (type == typeof(bool)) return new TypeInfo { Type = 0x68, Length = 1 };
            // A decimal whose declared type gives no scale is sent with scale 4, whereas SQL
            // Server sends the column's real scale.
            if (type == typeof(decimal)) return new TypeInfo { Type = 0x6A, Length = 17, Scale = scale.Success ? byte.Parse(scale.Groups[1].Value) : (byte)4 };
            if (type == typeof(double) || type == typeof(float)) return new TypeInfo { Type = 0x6D, Length = 8 };
            if (type == typeof(DateTime)) return new TypeInfo { Type = 0x6F, Length = 8 };
            if (type == typeof(byte[])) return new TypeInfo { Type = 0xA5, Length = 8000 };
            return new TypeInfo { Type = 0xE7, Length = 8000 };
        }

        private void WriteTypeInfo(TypeInfo info)
        {
            writer.Write(info.Type);
            if (info.Type == 0xE7 || info.Type == 0xA5) writer.Write((ushort)info.Length); else writer.Write((byte)info.Length);
            if (info.Type == 0x6A) writer.Write(new byte[] { 38, info.Scale });
            if (info.Type == 0xE7) writer.Write(Collation);
        }

        private void WriteValue(TypeInfo info, object value)
        {
            if (info.Type == 0xE7 || info.Type == 0xA5)
            {
                var bytes = value == null ? null : info.Type == 0xA5 ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                writer.Write((ushort)(bytes == null ? 0xFFFF : bytes.Length));
                if (bytes != null) writer.Write(bytes);
                return;
            }
            if (value == null)
            {
                writer.Write((byte)0);
                return;
            }
            writer.Write((byte)info.Length);
            switch (info.Type)
            {
                case 0x26:
                    var number = Convert.ToInt64(value);
                    writer.Write(BitConverter.GetBytes(number), 0, info.Length);
                    break;
                case 0x68:
                    writer.Write(Convert.ToBoolean(value));
                    break;
                case 0x6D:
                    writer.Write(Convert.ToDouble(value));
                    break;
                case 0x6F:
                    var date = Convert.ToDateTime(value);
                    writer.Write((int)(date.Date - new DateTime(1900, 1, 1)).TotalDays);
                    writer.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                case 0x6A:
                    var scaled = decimal.Round(Convert.ToDecimal(value), info.Scale, MidpointRounding.AwayFromZero);
                    var magnitude = Math.Abs(scaled) * (decimal)Math.Pow(10, info.Scale);
                    writer.Write((byte)(scaled < 0 ? 0 : 1));
                    var bits = decimal.GetBits(decimal.Truncate(magnitude));
                    writer.Write(bits[0]);
                    writer.Write(bits[1]);
                    writer.Write(bits[2]);
                    writer.Write(0);
                    break;
            }
        }

        private TypeInfo ReadTypeInfo()
        {
            var info = new TypeInfo { Type = data[position++] };
            switch (info.Type)
            {
                case 0x30: case 0x32: info.Length = 1; break;
                case 0x34: info.Length = 2; break;
                case 0x38: case 0x3B: info.Length = 4; break;
                case 0x3D: case 0x3E: case 0x7F: info.Length = 8; break;
                case 0x28: info.Length = 3; break;
                case 0x2A: info.Scale = data[position++]; break;
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: info.Length = ReadUInt16(); position += 5; break;
                case 0xA5: case 0xAD: info.Length = ReadUInt16(); break;
                case 0x6A: case 0x6C: info.Length = data[position++]; position++; info.Scale = data[position++]; break;
                default: info.Length = data[position++]; break;
            }
            return info;
        }

        private object ReadValue(TypeInfo info)
        {
            bool fixedLength = info.Type >= 0x30 && info.Type <= 0x7F && info.Type != 0x68 && info.Type != 0x6A && info.Type != 0x6C && info.Type != 0x6D && info.Type != 0x6E && info.Type != 0x6F;
            if (info.Type == 0xE7 || info.Type == 0xA7 || info.Type == 0xEF || info.Type == 0xAF || info.Type == 0xA5 || info.Type == 0xAD)
            {
                byte[] bytes;
                if (info.Length == 0xFFFF)
                {
                    if (BitConverter.ToUInt64(data, position) == ulong.MaxValue) { position += 8; return null; }
                    position += 8;
                    var chunks = new MemoryStream();
                    for (int chunk; (chunk = ReadInt32()) > 0; position += chunk) chunks.Write(data, position, chunk);
                    bytes = chunks.ToArray();
                }
                else
                {
                    var length = ReadUInt16();
                    if (length == 0xFFFF) return null;
                    bytes = data.Skip(position).Take(length).ToArray();
                    position += length;
                }
                if (info.Type == 0xA5 || info.Type == 0xAD) return bytes;
                return (info.Type == 0xE7 || info.Type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(bytes);
            }
            int size = fixedLength ? info.Length : data[position++];
            if (size == 0) return null;
            int start = position;
            position += size;
            switch (info.Type)
            {
                case 0x26: case 0x30: case 0x34: case 0x38: case 0x7F:
                    return size == 1 ? data[start] : size == 2 ? BitConverter.ToInt16(data, start) : size == 4 ? BitConverter.ToInt32(data, start) : (object)BitConverter.ToInt64(data, start);
                case 0x68: case 0x32:
                    return data[start] != 0;
                case 0x6D: case 0x3B: case 0x3E:
                    return size == 4 ? BitConverter.ToSingle(data, start) : BitConverter.ToDouble(data, start);
                case 0x6E:
                    return (size == 4 ? BitConverter.ToInt32(data, start) : ((long)BitConverter.ToInt32(data, start) << 32) + BitConverter.ToUInt32(data, start + 4)) / 10000m;
                case 0x6F: case 0x3D:
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, start)).AddMilliseconds(BitConverter.ToUInt32(data, start + 4) / 0.3);
                case 0x28: case 0x2A:
                    long units = 0;
                    for (int i = size - 4; i >= 0 && info.Type == 0x2A; i--) units = units * 256 + data[start + i];
                    int days = data[start + size - 3] | data[start + size - 2] << 8 | data[start + size - 1] << 16;
                    return new DateTime(1, 1, 1).AddDays(days).AddTicks(units * (long)Math.Pow(10, 7 - info.Scale));
                case 0x6A: case 0x6C:
                    return new decimal(BitConverter.ToInt32(data, start + 1), size > 5 ? BitConverter.ToInt32(data, start + 5) : 0, size > 9 ? BitConverter.ToInt32(data, start + 9) : 0, data[start] == 0, info.Scale);
                default:
                    return data.Skip(start).Take(size).ToArray();
            }
        }

        private void SkipHeaders()
        {
            position = BitConverter.ToInt32(data, 0);
        }

        private ushort ReadUInt16()
        {
            position += 2;
            return BitConverter.ToUInt16(data, position - 2);
        }

        private int ReadInt32()
        {
            position += 4;
            return BitConverter.ToInt32(data, position - 4);
        }

        private string ReadBVarChar()
        {
            int length = data[position++];
            position += length * 2;
            return Encoding.Unicode.GetString(data, position - length * 2, length * 2);
        }

        private static byte[] BVarChar(string value)
        {
            return new[] { (byte)value.Length }.Concat(Encoding.Unicode.GetBytes(value)).ToArray();
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(1 + newValue.Length + oldValue.Length));
            writer.Write(type);
            writer.Write(newValue);
            writer.Write(oldValue);
        }

        /// <summary>
        /// Every error carries the same fixed number, state, class and line, and names this server;
        /// only the message text changes. SQL Server instead reports each error's own number and
        /// severity.
        /// </summary>
        private void Error(string message)
        {
            var serverName = BVarChar("SqlServerStandIn");
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + serverName.Length + 1 + 4));
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            writer.Write(serverName);
            writer.Write((byte)0);
            writer.Write(1);
            Done(0xFD, 0x02, 0);
        }

        private void Done(byte token, ushort status, long rows, ushort command = 0)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write(command);
            writer.Write(rows);
        }
    }
}
