// Part of the SQL Server stand-in (stubs/SqlServer): the TDS side. Packets and messages, the TLS
// handshake carried in PRELOGIN packets, the tokens of a response, and the LOGIN7 and RPC
// requests that SqlClient sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Frames TDS messages into packets and back, carries the TLS handshake in PRELOGIN packets,
    /// writes the tokens of a response, and parses LOGIN7 and RPC requests. Where SQL Server
    /// varies, much is fixed here: one version, one collation, and a handful of data types.
    /// </summary>
    internal static class Tds
    {
        public const byte SqlBatch = 0x01, Rpc = 0x03, Response = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;

        // SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

        public static void ReadExact(Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var read = stream.Read(buffer, offset, count);
                if (read <= 0)
                    throw new EndOfStreamException();
                offset += read;
                count -= read;
            }
        }

        // Reads the packets of one message up to the one marked end of message.
        public static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                ReadExact(stream, header, 0, 8);
                type = header[0];
                var length = (header[2] << 8 | header[3]) - 8;
                var data = new byte[length];
                ReadExact(stream, data, 0, length);
                message.Write(data, 0, length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        public static void SendMessage(Stream stream, byte type, byte[] payload, int packetSize)
        {
            var offset = 0;
            byte packetId = 1;
            do
            {
                var chunk = Math.Min(packetSize - 8, payload.Length - offset);
                var last = offset + chunk >= payload.Length;
                var length = chunk + 8;
                // The SPID and window bytes of the header are left 0, where SQL Server puts the
                // session's SPID in the packets it sends.
                stream.Write(new byte[] { type, (byte)(last ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(payload, offset, chunk);
                offset += chunk;
            } while (offset < payload.Length);
            stream.Flush();
        }

        // The answer to PRELOGIN: version, encryption on, no instance, no MARS.
        public static byte[] PreLoginResponse()
        {
            var w = new TokenWriter();
            byte[][] options = { new byte[] { 13, 0, 0x10, 0x00, 0, 0 }, new byte[] { 1 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            var offset = options.Length * 5 + 1;
            for (var i = 0; i < options.Length; i++)
            {
                w.Byte(tokens[i]);
                w.UShortBE(offset);
                w.UShortBE(options[i].Length);
                offset += options[i].Length;
            }
            w.Byte(0xFF);
            foreach (var option in options)
                w.Bytes(option);
            return w.ToArray();
        }

        public static DateTime ReadDateTime(byte[] data, int offset)
        {
            var days = BitConverter.ToInt32(data, offset);
            var ticks = BitConverter.ToUInt32(data, offset + 4);
            return SqlEpoch.AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
        }

        public static void WriteDateTime(TokenWriter w, DateTime value)
        {
            var days = (int)Math.Floor((value - SqlEpoch).TotalDays);
            var ticks = (long)Math.Round((value - SqlEpoch.AddDays(days)).TotalMilliseconds * 0.3);
            if (ticks >= 25920000)
            {
                days++;
                ticks = 0;
            }
            w.Int(days);
            w.Int((int)ticks);
        }
    }

    // The handshake of a TLS connection under TDS goes in PRELOGIN packets; after it the TLS records
    // travel bare.
    internal sealed class PreLoginTlsStream : Stream
    {
        private readonly Stream _inner;
        private byte[] _packet = new byte[0];
        private int _position;

        public PreLoginTlsStream(Stream inner)
        {
            _inner = inner;
        }

        public bool HandshakeDone { get; set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (HandshakeDone)
                return _inner.Read(buffer, offset, count);
            if (_position == _packet.Length)
            {
                var header = new byte[8];
                Tds.ReadExact(_inner, header, 0, 8);
                _packet = new byte[(header[2] << 8 | header[3]) - 8];
                Tds.ReadExact(_inner, _packet, 0, _packet.Length);
                _position = 0;
            }
            var n = Math.Min(count, _packet.Length - _position);
            Array.Copy(_packet, _position, buffer, offset, n);
            _position += n;
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (HandshakeDone)
            {
                _inner.Write(buffer, offset, count);
                return;
            }
            var payload = new byte[count];
            Array.Copy(buffer, offset, payload, 0, count);
            Tds.SendMessage(_inner, Tds.PreLogin, payload, 4096);
        }

        public override void Flush() => _inner.Flush();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    internal sealed class TokenWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();

        public byte[] ToArray() => _stream.ToArray();

        public void Byte(int value) => _stream.WriteByte((byte)value);

        public void Bytes(byte[] value) => _stream.Write(value, 0, value.Length);

        public void UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));

        public void UShortBE(int value)
        {
            Byte(value >> 8);
            Byte(value);
        }

        public void Int(int value) => Bytes(BitConverter.GetBytes(value));

        public void Long(long value) => Bytes(BitConverter.GetBytes(value));

        public void Unicode(string value) => Bytes(Encoding.Unicode.GetBytes(value));

        public void BVarChar(string value)
        {
            Byte(value.Length);
            Unicode(value);
        }

        public void UsVarChar(string value)
        {
            UShort(value.Length);
            Unicode(value);
        }

        // A token whose body is preceded by its length in two bytes.
        public void Sized(int token, Action<TokenWriter> body)
        {
            var inner = new TokenWriter();
            body(inner);
            var bytes = inner.ToArray();
            Byte(token);
            UShort(bytes.Length);
            Bytes(bytes);
        }

        public void Done(int token, int status, long rowCount)
        {
            Byte(token);
            UShort(status);
            UShort(0);
            Long(rowCount);
        }

        public void Error(int number, int state, int severity, string message)
        {
            Sized(0xAA, w =>
            {
                w.Int(number);
                w.Byte(state);
                w.Byte(severity);
                w.UsVarChar(message);
                w.BVarChar("localhost");
                w.BVarChar("");
                // The line number is always 1 and the procedure name is empty, where SQL Server
                // reports where in the batch or procedure the error arose.
                w.Int(1);
            });
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            Sized(0xE3, w =>
            {
                w.Byte(type);
                w.BVarChar(newValue);
                w.BVarChar(oldValue);
            });
        }

        public void LoginAck()
        {
            Sized(0xAD, w =>
            {
                w.Byte(1);
                // The TDS version and the server version are fixed here, whatever the client asked
                // for in LOGIN7 and whatever --version gives; SQL Server answers with what it
                // negotiated and what it is.
                w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                w.BVarChar("Microsoft SQL Server");
                w.Bytes(new byte[] { 13, 0, 0x10, 0x00 });
            });
        }

        public void ResultSet(ResultSet set)
        {
            Byte(0x81);
            UShort(set.Columns.Count);
            foreach (var column in set.Columns)
            {
                Int(0);
                // Every column is marked nullable with user type 0, where SQL Server sends each
                // column's own nullability.
                UShort(0x0001);
                // Text goes out as nvarchar(4000) or nvarchar(max), numbers as int, bigint or
                // float, and dates as datetime, where SQL Server describes each column by its own
                // type.
                switch (column.Kind)
                {
                    case ColumnKind.Int:
                    case ColumnKind.BigInt:
                        Byte(0x26);
                        Byte(column.Kind == ColumnKind.Int ? 4 : 8);
                        break;
                    case ColumnKind.Float:
                        Byte(0x6D);
                        Byte(8);
                        break;
                    case ColumnKind.DateTime:
                        Byte(0x6F);
                        Byte(8);
                        break;
                    default:
                        Byte(0xE7);
                        UShort(column.Kind == ColumnKind.Text ? 8000 : 0xFFFF);
                        Bytes(Tds.Collation);
                        break;
                }
                BVarChar(column.Name);
            }
            foreach (var row in set.Rows)
            {
                Byte(0xD1);
                for (var i = 0; i < row.Length; i++)
                    Value(set.Columns[i].Kind, row[i]);
            }
        }

        private void Value(ColumnKind kind, object value)
        {
            var isNull = value == null || value is DBNull;
            switch (kind)
            {
                case ColumnKind.Int:
                case ColumnKind.BigInt:
                case ColumnKind.Float:
                case ColumnKind.DateTime:
                    if (isNull)
                    {
                        Byte(0);
                        return;
                    }
                    if (kind == ColumnKind.Int)
                    {
                        Byte(4);
                        Int((int)value);
                    }
                    else if (kind == ColumnKind.BigInt)
                    {
                        Byte(8);
                        Long((long)value);
                    }
                    else if (kind == ColumnKind.Float)
                    {
                        Byte(8);
                        Bytes(BitConverter.GetBytes((double)value));
                    }
                    else
                    {
                        Byte(8);
                        Tds.WriteDateTime(this, (DateTime)value);
                    }
                    return;
                case ColumnKind.Text:
                    if (isNull)
                    {
                        UShort(0xFFFF);
                        return;
                    }
                    var text = Encoding.Unicode.GetBytes((string)value);
                    UShort(text.Length);
                    Bytes(text);
                    return;
                default:
                    if (isNull)
                    {
                        Long(-1);
                        return;
                    }
                    var data = Encoding.Unicode.GetBytes((string)value);
                    Long(data.Length);
                    if (data.Length > 0)
                    {
                        Int(data.Length);
                        Bytes(data);
                    }
                    Int(0);
                    return;
            }
        }
    }

    internal enum ColumnKind
    {
        Int,
        BigInt,
        Float,
        DateTime,
        Text,
        LongText
    }

    internal sealed class Column
    {
        public string Name;
        public ColumnKind Kind;
    }

    internal sealed class ResultSet
    {
        public readonly List<Column> Columns = new List<Column>();
        public readonly List<object[]> Rows = new List<object[]>();
    }

    internal sealed class Login
    {
        public string HostName, UserName, Password, AppName, Database;
        public int PacketSize;

        /// <summary>
        /// Only these fields are read, so integrated (SSPI) logins and the TDS version the client
        /// asks for are not looked at.
        /// </summary>
        public static Login Parse(byte[] data)
        {
            string Field(int at, bool password = false)
            {
                int offset = BitConverter.ToUInt16(data, at), chars = BitConverter.ToUInt16(data, at + 2);
                var bytes = new byte[chars * 2];
                Array.Copy(data, offset, bytes, 0, bytes.Length);
                if (password)
                    for (var i = 0; i < bytes.Length; i++)
                    {
                        var b = bytes[i] ^ 0xA5;
                        bytes[i] = (byte)((b << 4 | b >> 4) & 0xFF);
                    }
                return Encoding.Unicode.GetString(bytes);
            }

            return new Login
            {
                PacketSize = BitConverter.ToInt32(data, 8),
                HostName = Field(36),
                UserName = Field(40),
                Password = Field(44, true),
                AppName = Field(48),
                Database = Field(68)
            };
        }
    }

    // An RPC request: the procedure's name and its parameters, in order, with their names.
    internal sealed class RpcRequest
    {
        public string Name;
        public readonly List<KeyValuePair<string, object>> Parameters = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// Only procedure id 10 gets a name. The other ids SQL Server knows, such as the cursor and
        /// prepare procedures, come out as "proc" and the number.
        /// </summary>
        private static readonly Dictionary<int, string> ProcIds = new Dictionary<int, string> { [10] = "sp_executesql" };

        public static RpcRequest Parse(byte[] data)
        {
            var p = BitConverter.ToInt32(data, 0);
            var request = new RpcRequest();
            int nameLength = BitConverter.ToUInt16(data, p);
            p += 2;
            if (nameLength == 0xFFFF)
            {
                int id = BitConverter.ToUInt16(data, p);
                request.Name = ProcIds.TryGetValue(id, out var known) ? known : "proc" + id;
                p += 2;
            }
            else
            {
                request.Name = Encoding.Unicode.GetString(data, p, nameLength * 2);
                p += nameLength * 2;
            }
            p += 2;
            while (p < data.Length)
            {
                var name = Encoding.Unicode.GetString(data, p + 1, data[p] * 2);
                // The status byte after the name is skipped, so an output parameter is read as a
                // plain input.
                p += 1 + data[p] * 2 + 1;
                var type = data[p++];
                object value;
                switch (type)
                {
                    case 0x26: // INTN
                    case 0x68: // BITN
                    case 0x6D: // FLTN
                    case 0x6F: // DATETIMN
                        p++;
                        int length = data[p++];
                        value = length == 0 ? null : FixedValue(type, data, p, length);
                        p += length;
                        break;
                    case 0xE7: // NVARCHAR
                    case 0xEF: // NCHAR
                        int maxLength = BitConverter.ToUInt16(data, p);
                        p += 2 + 5;
                        value = maxLength == 0xFFFF ? ReadPlp(data, ref p) : ReadShortText(data, ref p);
                        break;
                    case 0x63: // NTEXT
                        p += 4 + 5;
                        var textLength = BitConverter.ToInt32(data, p);
                        p += 4;
                        value = textLength < 0 ? null : Encoding.Unicode.GetString(data, p, textLength);
                        p += Math.Max(textLength, 0);
                        break;
                    default:
                        // Other parameter types, such as binary or decimal, end the request with
                        // an error where SQL Server would accept them.
                        throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the stand-in.");
                }
                request.Parameters.Add(new KeyValuePair<string, object>(name, value));
            }
            return request;
        }

        private static object FixedValue(byte type, byte[] data, int p, int length)
        {
            switch (type)
            {
                case 0x26:
                    return length == 8 ? BitConverter.ToInt64(data, p) : length == 4 ? BitConverter.ToInt32(data, p) : length == 2 ? BitConverter.ToInt16(data, p) : data[p];
                case 0x68:
                    return data[p] != 0 ? 1 : 0;
                case 0x6D:
                    return length == 8 ? BitConverter.ToDouble(data, p) : BitConverter.ToSingle(data, p);
                default:
                    return Tds.ReadDateTime(data, p);
            }
        }

        private static string ReadShortText(byte[] data, ref int p)
        {
            int length = BitConverter.ToUInt16(data, p);
            p += 2;
            if (length == 0xFFFF)
                return null;
            var text = Encoding.Unicode.GetString(data, p, length);
            p += length;
            return text;
        }

        private static string ReadPlp(byte[] data, ref int p)
        {
            var total = BitConverter.ToUInt64(data, p);
            p += 8;
            if (total == ulong.MaxValue)
                return null;
            var text = new MemoryStream();
            int chunk;
            while ((chunk = BitConverter.ToInt32(data, p)) > 0)
            {
                text.Write(data, p + 4, chunk);
                p += 4 + chunk;
            }
            p += 4;
            return Encoding.Unicode.GetString(text.ToArray());
        }
    }
}
