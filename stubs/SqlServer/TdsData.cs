// Stand-in for SQL Server (a TDS front over SQLite) used by this project's program and tests.
// This file: reading and writing TDS data (MS-TDS 2.2.5 data types, 2.2.7 tokens).
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Mono.Data.Sqlite;

/// <summary>An RPC parameter as the client sent it; Value is changed for output parameters.</summary>
public sealed class Parameter
{
    public string Name;
    public bool Output;
    public object Value;
    public byte Type;
    public int Length;
    public byte[] Collation;
}

/// <summary>A TYPE_INFO that values are written in.</summary>
public struct TdsType
{
    public const byte IntN = 0x26, BitN = 0x68, FloatN = 0x6D, DateTimeN = 0x6F;
    public const byte NVarChar = 0xE7, NChar = 0xEF, NText = 0x63, VarChar = 0xA7, Char = 0xAF, Text = 0x23;
    public const int Max = 0xFFFF;

    /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
    public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public byte Type;
    public int Length;
    public byte[] Collation;

    public TdsType(byte type, int length, byte[] collation = null)
    {
        Type = type;
        Length = length;
        Collation = collation ?? DefaultCollation;
    }

    /// <summary>An output parameter goes back in its own type, or the one near it that is written here.</summary>
    public static TdsType ForParameter(Parameter p)
    {
        switch (p.Type)
        {
            case DateTimeN: return new TdsType(DateTimeN, 8);
            case NVarChar:
            case NChar:
                return new TdsType(NVarChar, p.Length, p.Collation);
            case VarChar:
            case Char:
                return new TdsType(VarChar, p.Length, p.Collation);
            default: return new TdsType(p.Type, p.Length);
        }
    }
}

/// <summary>Conversions between the values SQLite hands out and those TDS carries.</summary>
public static class Values
{
    public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
    public static readonly DateTime Epoch = new DateTime(1900, 1, 1);
    public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    public static string ToText(object value)
    {
        if (value is DateTime) return ((DateTime)value).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
        if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
        if (value is bool) return (bool)value ? "1" : "0";
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public static long ToInt64(object value) => value is bool ? ((bool)value ? 1 : 0) : Convert.ToInt64(value, CultureInfo.InvariantCulture);

    public static object ToSqlite(object value)
    {
        if (value is DateTime) return ToText(value);
        if (value is bool) return (bool)value ? 1L : 0L;
        return value ?? DBNull.Value;
    }
}

/// <summary>Reads a client message (little-endian).</summary>
public sealed class TdsReader
{
    private readonly byte[] _data;
    private int _position;

    public TdsReader(byte[] data, int position)
    {
        _data = data;
        _position = position;
    }

    public bool AtEnd => _position >= _data.Length;
    public byte Peek() => _data[_position];
    public byte Byte() => Bytes(1)[0];
    public ushort UInt16() => BitConverter.ToUInt16(Bytes(2), 0);
    public uint UInt32() => BitConverter.ToUInt32(Bytes(4), 0);
    public string Unicode(int characters) => Encoding.Unicode.GetString(Bytes(characters * 2));
    public string BVarChar() => Unicode(Byte());

    public byte[] Bytes(int count)
    {
        if (_position + count > _data.Length) throw new StandInException("The request ends too early.");
        var result = new byte[count];
        Buffer.BlockCopy(_data, _position, result, 0, count);
        _position += count;
        return result;
    }

    /// <summary>RPC ParameterData: B_VARCHAR name, status flags, TYPE_INFO, value.</summary>
    public Parameter Parameter()
    {
        // Only the by-reference bit of the status flags is read; the default-value flag that SQL
        // Server honours (use the parameter's declared default) is ignored.
        var p = new Parameter { Name = BVarChar(), Output = (Byte() & 0x01) != 0, Type = Byte() };
        switch (p.Type)
        {
            case TdsType.IntN:
            case TdsType.BitN:
            case TdsType.FloatN:
            case TdsType.DateTimeN:
                p.Length = Byte();
                p.Value = FixedValue(p.Type, Byte());
                return p;
            case TdsType.NVarChar:
            case TdsType.NChar:
            case TdsType.VarChar:
            case TdsType.Char:
                p.Length = UInt16();
                p.Collation = Bytes(5);
                return Text(p, p.Length == TdsType.Max ? PartiallyLengthPrefixed() : VariableLength());
            case TdsType.NText: // how sp_executesql sends statements over 4000 characters
            case TdsType.Text:
                p.Length = (int)UInt32();
                p.Collation = Bytes(5);
                uint size = UInt32();
                return Text(p, size == uint.MaxValue ? null : Bytes((int)size));
            // Any other type, such as decimal, binary, uniqueidentifier or datetime2, is refused
            // here, though SQL Server takes them all as RPC parameters.
            default:
                throw new StandInException(string.Format("Parameter {0} has TDS type 0x{1:X2}, which the stand-in does not take.", p.Name, p.Type));
        }
    }

    private static Parameter Text(Parameter p, byte[] text)
    {
        bool unicode = p.Type == TdsType.NVarChar || p.Type == TdsType.NChar || p.Type == TdsType.NText;
        p.Value = text == null ? DBNull.Value : (object)(unicode ? Encoding.Unicode : Values.Latin1).GetString(text);
        return p;
    }

    private object FixedValue(byte type, int size)
    {
        if (size == 0) return DBNull.Value;
        byte[] b = Bytes(size);
        switch (type)
        {
            case TdsType.IntN:
                return size == 1 ? b[0] : size == 2 ? BitConverter.ToInt16(b, 0) : size == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
            case TdsType.BitN:
                return b[0] != 0;
            case TdsType.FloatN:
                return size == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
            default: // datetime: days since 1900 and 1/300 s; smalldatetime: days and minutes
                if (size == 4) return Values.Epoch.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                return Values.Epoch.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10.0 / 3));
        }
    }

    private byte[] VariableLength()
    {
        int length = UInt16();
        return length == 0xFFFF ? null : Bytes(length);
    }

    /// <summary>PLP: total length (all ones for NULL), then length-prefixed chunks up to an empty one.</summary>
    private byte[] PartiallyLengthPrefixed()
    {
        if (BitConverter.ToUInt64(Bytes(8), 0) == ulong.MaxValue) return null;
        var stream = new MemoryStream();
        for (uint chunk = UInt32(); chunk != 0; chunk = UInt32()) stream.Write(Bytes((int)chunk), 0, (int)chunk);
        return stream.ToArray();
    }
}

/// <summary>Builds a server response (little-endian tokens).</summary>
public sealed class TdsWriter
{
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    public const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

    private readonly MemoryStream _stream = new MemoryStream();

    public int Length => (int)_stream.Length;
    public byte[] ToArray() => _stream.ToArray();
    public void Byte(int value) => _stream.WriteByte((byte)value);
    public void Bytes(byte[] data) => _stream.Write(data, 0, data.Length);
    public void UInt16(int value) => Bytes(BitConverter.GetBytes((ushort)value));
    public void Int32(int value) => Bytes(BitConverter.GetBytes(value));
    public void Int64(long value) => Bytes(BitConverter.GetBytes(value));

    /// <summary>A name (at most 128 characters, as in SQL Server: SQLite names a column after its whole expression).</summary>
    public void BVarChar(string value)
    {
        if (value.Length > 128) value = value.Substring(0, 128);
        Byte(value.Length);
        Bytes(Encoding.Unicode.GetBytes(value));
    }

    /// <summary>A token whose body is preceded by its USHORT length.</summary>
    public void Token(byte type, TdsWriter body)
    {
        Byte(type);
        UInt16(body.Length);
        Bytes(body.ToArray());
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        var body = new TdsWriter();
        body.Byte(type);
        body.BVarChar(newValue);
        body.BVarChar(oldValue);
        Token(0xE3, body);
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        var body = new TdsWriter();
        body.Byte(type);
        body.Byte(newValue.Length);
        body.Bytes(newValue);
        body.Byte(oldValue.Length);
        body.Bytes(oldValue);
        Token(0xE3, body);
    }

    /// <summary>LOGINACK: TSQL interface, TDS 7.4, server name and version 13.0.2000.</summary>
    public void LoginAck()
    {
        var body = new TdsWriter();
        body.Byte(1);
        body.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        body.BVarChar("Microsoft SQL Server");
        body.Bytes(new byte[] { 13, 0, 0x07, 0xD0 });
        Token(0xAD, body);
    }

    public void Error(int number, string message, byte severity)
    {
        if (message.Length > 4000) message = message.Substring(0, 4000);
        var body = new TdsWriter();
        body.Int32(number);
        body.Byte(1);
        body.Byte(severity);
        body.UInt16(message.Length);
        body.Bytes(Encoding.Unicode.GetBytes(message));
        body.BVarChar("SqlServerStandIn");
        body.BVarChar("");
        body.Int32(1);
        Token(0xAA, body);
    }

    /// <summary>Mono.Data.Sqlite puts a line of its own before SQLite's message.</summary>
    public void Error(Exception e)
    {
        string message = e.Message.Replace("\r\n", "\n");
        if (e is SqliteException && message.IndexOf('\n') >= 0) message = message.Substring(message.IndexOf('\n') + 1);
        // Every failure is sent as number 50000 at severity 16, the pair SQL Server uses for
        // RAISERROR with a message text, rather than the specific error number SQL Server would
        // raise.
        Error(50000, message.Replace('\n', ' '), 16);
    }

    public void DoneToken(byte token, int status, int command, long count)
    {
        Byte(token);
        UInt16(status);
        UInt16(command);
        Int64(count);
    }

    public void ReturnStatus(int status)
    {
        Byte(0x79);
        Int32(status);
    }

    /// <summary>Rows as COLMETADATA and ROW tokens, then a DONE (or DONEINPROC) saying more follows.</summary>
    public void Result(StatementResult result, byte doneToken)
    {
        var part = new TdsWriter(); // all or nothing, should a value fail to convert
        if (result.Rows != null)
        {
            part.Byte(0x81);
            part.UInt16(result.Types.Length);
            for (int i = 0; i < result.Types.Length; i++)
            {
                part.Int32(0); // user type
                // Every column is marked nullable, whatever its definition, whereas SQL Server
                // flags nullability from the real column.
                part.UInt16(0x0009); // nullable, updateability unknown
                part.TypeInfo(result.Types[i]);
                part.BVarChar(result.Names[i]);
            }
            foreach (object[] row in result.Rows)
            {
                part.Byte(0xD1);
                for (int i = 0; i < row.Length; i++) part.Value(result.Types[i], row[i]);
            }
        }
        part.DoneToken(doneToken, DoneMore | (result.Count >= 0 ? DoneCount : 0), result.Command, Math.Max(0, result.Count));
        Bytes(part.ToArray());
    }

    public void ReturnValue(int ordinal, Parameter p)
    {
        TdsType type = TdsType.ForParameter(p);
        var part = new TdsWriter();
        part.Byte(0xAC);
        part.UInt16(ordinal);
        part.BVarChar(p.Name);
        part.Byte(0x01); // output parameter
        part.Int32(0);
        part.UInt16(0x0001);
        part.TypeInfo(type);
        part.Value(type, p.Value);
        Bytes(part.ToArray());
    }

    private void TypeInfo(TdsType type)
    {
        Byte(type.Type);
        if (type.Type == TdsType.NVarChar || type.Type == TdsType.VarChar)
        {
            UInt16(type.Length);
            Bytes(type.Collation);
        }
        else
        {
            Byte(type.Length);
        }
    }

    private void Value(TdsType type, object value)
    {
        bool isNull = value == null || value is DBNull;
        if (type.Type == TdsType.NVarChar || type.Type == TdsType.VarChar)
        {
            byte[] data = isNull ? null : (type.Type == TdsType.NVarChar ? Encoding.Unicode : Values.Latin1).GetBytes(Values.ToText(value));
            if (type.Length != TdsType.Max)
            {
                UInt16(isNull ? 0xFFFF : Math.Min(data.Length, type.Length));
                if (!isNull) _stream.Write(data, 0, Math.Min(data.Length, type.Length));
                return;
            }
            Int64(isNull ? -1 : data.Length);
            if (isNull) return;
            if (data.Length > 0)
            {
                Int32(data.Length);
                Bytes(data);
            }
            Int32(0);
            return;
        }
        if (isNull)
        {
            Byte(0);
            return;
        }
        Byte(type.Length);
        switch (type.Type)
        {
            case TdsType.IntN:
                byte[] number = BitConverter.GetBytes(Values.ToInt64(value));
                _stream.Write(number, 0, type.Length);
                break;
            case TdsType.BitN:
                Byte(Values.ToInt64(value) != 0 ? 1 : 0);
                break;
            case TdsType.FloatN:
                double real = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                Bytes(type.Length == 4 ? BitConverter.GetBytes((float)real) : BitConverter.GetBytes(real));
                break;
            default:
                DateTime moment = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                int days = (moment.Date - Values.Epoch).Days;
                long ticks = (long)Math.Round(moment.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                if (ticks >= 300L * 86400)
                {
                    days++;
                    ticks = 0;
                }
                Int32(days);
                Int32((int)ticks);
                break;
        }
    }
}
