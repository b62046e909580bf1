// Stand-in for SQL Server: the TDS 7.4 wire format (packets, the TLS handshake carried in PRELOGIN packets,
// the tokens a server answers with and the TYPE_INFO/values a client sends in RPC parameters).
using System.Buffers.Binary;
using System.Net.Security;
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// The socket as TLS sees it: while the handshake runs, TLS records travel inside PRELOGIN (0x12) packets;
/// afterwards they go raw on the socket.
/// </summary>
sealed class PreloginTlsStream(Stream inner) : Stream
{
    public bool Raw;
    int _left;

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();
    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
    {
        if (Raw) return await inner.ReadAsync(buffer.AsMemory(offset, count), ct);
        if (_left == 0)
        {
            var h = new byte[8];
            await inner.ReadExactlyAsync(h, ct);
            _left = BinaryPrimitives.ReadUInt16BigEndian(h.AsSpan(2)) - 8;
        }
        int n = await inner.ReadAsync(buffer.AsMemory(offset, Math.Min(count, _left)), ct);
        _left -= n;
        return n;
    }
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        var tmp = new byte[buffer.Length];
        int n = await ReadAsync(tmp, 0, tmp.Length, ct);
        tmp.AsSpan(0, n).CopyTo(buffer.Span);
        return n;
    }
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count).GetAwaiter().GetResult();
    public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
    {
        if (Raw) { await inner.WriteAsync(buffer.AsMemory(offset, count), ct); return; }
        var p = new byte[count + 8];
        p[0] = 0x12; p[1] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)p.Length);
        Array.Copy(buffer, offset, p, 8, count);
        await inner.WriteAsync(p, ct);
    }
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default) => new(WriteAsync(buffer.ToArray(), 0, buffer.Length, ct));
    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

/// <summary>One TDS message (the packets of a request joined).</summary>
sealed record TdsMessage(byte Type, byte Status, byte[] Data);

static class TdsIo
{
    public static async Task<TdsMessage> ReadMessage(Stream s, CancellationToken ct = default)
    {
        var data = new MemoryStream();
        var h = new byte[8];
        byte type = 0, status = 0, first = 0;
        bool start = true;
        do
        {
            try { await s.ReadExactlyAsync(h, ct); }
            catch (EndOfStreamException) { return null; }
            type = h[0]; status = h[1];
            if (start) { first = status; start = false; }
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(h.AsSpan(2)) - 8];
            await s.ReadExactlyAsync(body, ct);
            data.Write(body);
        } while ((status & 1) == 0);
        return new TdsMessage(type, first, data.ToArray());
    }

    public static async Task WriteMessage(Stream s, byte type, byte[] data, int packetSize)
    {
        int max = packetSize - 8, off = 0;
        byte id = 1;
        var buf = new MemoryStream();
        do
        {
            int n = Math.Min(max, data.Length - off);
            var h = new byte[8];
            h[0] = type; h[1] = (byte)(off + n >= data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(2), (ushort)(n + 8));
            // Header bytes 4 and 5 stay zero in every packet the stub writes. SQL Server puts the
            // session's SPID there.
            h[6] = id++;
            buf.Write(h); buf.Write(data, off, n);
            off += n;
        } while (off < data.Length);
        await s.WriteAsync(buf.ToArray());
        await s.FlushAsync();
    }
}

/// <summary>A result column: name and SQL Server type.</summary>
sealed record Col(string Name, SqlType Type);

/// <summary>Builds the token stream of one answer.</summary>
sealed class TdsWriter
{
    public readonly MemoryStream Buf = new();
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS
    public Action<SqlError> OnError;

    void B(byte b) => Buf.WriteByte(b);
    void U16(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); Buf.Write(s); }
    void U32(uint v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(s, v); Buf.Write(s); }
    void I32(int v) => U32((uint)v);
    void U64(ulong v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(s, v); Buf.Write(s); }
    void BVarChar(string s) { B((byte)s.Length); Buf.Write(Encoding.Unicode.GetBytes(s)); }
    void UsVarChar(string s) { U16(s.Length); Buf.Write(Encoding.Unicode.GetBytes(s)); }

    public void LoginAck()
    {
        var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        // The LOGINACK always reports TDS 7.4 and server version 16.0.1000, whatever TDS version
        // the client's LOGIN7 asked for. SQL Server negotiates the TDS version with the client.
        B(0xAD); U16(1 + 4 + 1 + name.Length + 4);
        B(1); Buf.Write([0x74, 0x00, 0x00, 0x04]);
        B((byte)(name.Length / 2)); Buf.Write(name);
        Buf.Write([16, 0, 0x03, 0xE8]);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        B(0xE3); U16(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2);
        B(type); BVarChar(newValue); BVarChar(oldValue);
    }

    public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
    {
        B(0xE3); U16(1 + 1 + newValue.Length + 1 + oldValue.Length);
        B(type); B((byte)newValue.Length); Buf.Write(newValue); B((byte)oldValue.Length); Buf.Write(oldValue);
    }

    public void FeatureExtAckEnd() { B(0xAE); B(0xFF); }

    public void Message(bool error, int number, byte state, byte cls, string msg, string proc = "", int line = 1)
    {
        if (msg.Length > 4000) msg = msg[..4000];
        B(error ? (byte)0xAA : (byte)0xAB);
        U16(4 + 1 + 1 + 2 + msg.Length * 2 + 1 + 10 + 1 + proc.Length * 2 + 4);
        // Every message names the fixed server "STANDIN\SQL", not the name of the host or
        // instance.
        I32(number); B(state); B(cls); UsVarChar(msg); BVarChar("STANDIN\\SQL"); BVarChar(proc); I32(line);
    }

    public void Error(SqlError e)
    {
        OnError?.Invoke(e);
        Message(true, e.Number, e.State, e.Class, e.Message, e.Proc ?? "", e.Line);
    }

    public const ushort DoneMore = 1, DoneError = 2, DoneCount = 0x10, DoneAttn = 0x20;
    public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;
    public void Done(byte token, ushort status, ushort cmd, long rows) { B(token); U16(status); U16(cmd); U64((ulong)rows); }

    public void ReturnStatus(int v) { B(0x79); I32(v); }

    public void ColMetadata(IList<Col> cols)
    {
        B(0x81); U16(cols.Count);
        foreach (var c in cols)
        {
            // Every column is reported as nullable with user type 0. SQL Server reports each
            // column's real nullability and flags.
            U32(0); U16(0x0001 | 0x0008); // nullable, updatable unknown
            TypeInfo(c.Type);
            BVarChar(c.Name.Length > 128 ? c.Name[..128] : c.Name);
        }
    }

    public void Row(IList<Col> cols, object[] values)
    {
        B(0xD1);
        for (int i = 0; i < cols.Count; i++) Value(cols[i].Type, values[i]);
    }

    public void ReturnValue(int ordinal, string name, SqlType t, object value)
    {
        B(0xAC); U16(ordinal); BVarChar(name.StartsWith('@') ? name : "@" + name); B(1); U32(0); U16(0x0001);
        TypeInfo(t); Value(t, value);
    }

    static bool IsMax(SqlType t) => t.Len < 0 || (t.IsString && t.Len > 4000) || (t.IsBinary && t.Len > 8000);

    void TypeInfo(SqlType t)
    {
        switch (t.Name)
        {
            case "TINYINT": B(0x26); B(1); break;
            case "SMALLINT": B(0x26); B(2); break;
            case "INT": B(0x26); B(4); break;
            case "BIGINT": B(0x26); B(8); break;
            case "BIT": B(0x68); B(1); break;
            case "FLOAT": B(0x6D); B(8); break;
            case "REAL": B(0x6D); B(4); break;
            // DECIMAL always declares the 17-byte maximum length. SQL Server declares 5, 9, 13 or
            // 17 bytes according to the column's precision.
            case "DECIMAL": B(0x6A); B(17); B(t.Prec); B(t.Scale); break;
            case "DATETIME": B(0x6F); B(8); break;
            // DATETIMEOFFSET is sent as DATETIME2 with scale 7, so the client never receives an
            // offset. SQL Server sends type 0x2B with the offset included.
            case "DATETIME2" or "DATETIMEOFFSET": B(0x2A); B(7); break;
            case "DATE": B(0x28); break;
            case "TIME": B(0x29); B(7); break;
            case "UNIQUEIDENTIFIER": B(0x24); B(16); break;
            case "BINARY" or "VARBINARY": B(0xA5); U16(IsMax(t) ? 0xFFFF : 8000); break;
            // Every column type not matched above goes out as NVARCHAR with length 8000 or MAX and
            // the one fixed collation, VARCHAR included. SQL Server sends VARCHAR as type 0xA7
            // with the column's declared length and collation.
            default: B(0xE7); U16(IsMax(t) ? 0xFFFF : 8000); Buf.Write(Collation); break;
        }
    }

    void Value(SqlType t, object v)
    {
        if (v is DBNull) v = null;
        switch (t.Name)
        {
            case "TINYINT": if (v == null) B(0); else { B(1); B((byte)SqlType.ToLong(v)); } break;
            case "SMALLINT": if (v == null) B(0); else { B(2); U16((int)(short)SqlType.ToLong(v)); } break;
            case "INT": if (v == null) B(0); else { B(4); I32((int)SqlType.ToLong(v)); } break;
            case "BIGINT": if (v == null) B(0); else { B(8); U64((ulong)SqlType.ToLong(v)); } break;
            case "BIT": if (v == null) B(0); else { B(1); B(v is bool b ? (byte)(b ? 1 : 0) : (byte)(SqlType.ToDouble(v) != 0 ? 1 : 0)); } break;
            case "FLOAT": if (v == null) B(0); else { B(8); U64((ulong)BitConverter.DoubleToInt64Bits(SqlType.ToDouble(v))); } break;
            case "REAL": if (v == null) B(0); else { B(4); U32(BitConverter.SingleToUInt32Bits((float)SqlType.ToDouble(v))); } break;
            case "DECIMAL":
                if (v == null) { B(0); break; }
                {
                    var d = SqlType.ToDecimal(v, t.Scale);
                    var mag = System.Numerics.BigInteger.Parse(Math.Abs(d).ToString("F" + t.Scale, System.Globalization.CultureInfo.InvariantCulture).Replace(".", ""));
                    B(17); B(d < 0 ? (byte)0 : (byte)1);
                    var mb = new byte[16];
                    mag.TryWriteBytes(mb, out _, isUnsigned: true);
                    Buf.Write(mb);
                }
                break;
            case "DATETIME":
                if (v == null) { B(0); break; }
                {
                    var dt = SqlType.ToDateTime(v);
                    B(8); I32((dt.Date - new DateTime(1900, 1, 1)).Days);
                    U32((uint)Math.Round(dt.TimeOfDay.Ticks / (TimeSpan.TicksPerMillisecond * 10 / 3.0)));
                }
                break;
            case "DATETIME2" or "DATETIMEOFFSET":
                if (v == null) { B(0); break; }
                { var dt = SqlType.ToDateTime(v); B(8); Time5(dt.TimeOfDay.Ticks); Date3(dt); }
                break;
            case "DATE": if (v == null) B(0); else { B(3); Date3(SqlType.ToDateTime(v)); } break;
            case "TIME": if (v == null) B(0); else { B(5); Time5(SqlType.ToDateTime(v).TimeOfDay.Ticks); } break;
            case "UNIQUEIDENTIFIER": if (v == null) B(0); else { B(16); Buf.Write(SqlType.ToGuid(v).ToByteArray()); } break;
            case "BINARY" or "VARBINARY": Bytes(v == null ? null : SqlType.ToBytes(v), IsMax(t)); break;
            default: Bytes(v == null ? null : Encoding.Unicode.GetBytes(SqlType.ToStr(v)), IsMax(t)); break;
        }
    }

    void Date3(DateTime dt) { int days = (dt.Date - DateTime.MinValue).Days; B((byte)days); B((byte)(days >> 8)); B((byte)(days >> 16)); }
    void Time5(long ticks) { for (int i = 0; i < 5; i++) B((byte)(ticks >> (8 * i))); }

    void Bytes(byte[] b, bool plp)
    {
        if (!plp) { if (b == null) U16(0xFFFF); else { U16(b.Length); Buf.Write(b); } return; }
        if (b == null) { U64(ulong.MaxValue); return; }
        U64((ulong)b.Length);
        if (b.Length > 0) { U32((uint)b.Length); Buf.Write(b); }
        U32(0);
    }
}

/// <summary>Reads what a client sends: LOGIN7 fields, RPC parameters (TYPE_INFO and value).</summary>
sealed class TdsReader(byte[] data, int pos = 0)
{
    public int Pos = pos;
    public bool End => Pos >= data.Length;
    public byte B() => data[Pos++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Pos)); Pos += 2; return v; }
    public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(Pos)); Pos += 4; return v; }
    public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Take(int n) { var r = data.AsSpan(Pos, n).ToArray(); Pos += n; return r; }
    public string Unicode(int chars) { var s = Encoding.Unicode.GetString(data, Pos, chars * 2); Pos += chars * 2; return s; }
    public string BVarChar() => Unicode(B());
    public void SkipAllHeaders() { int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(Pos)); Pos += len; }

    /// <summary>Reads a parameter's TYPE_INFO and value; returns the T-SQL type and the .NET value (null for NULL).</summary>
    public (SqlType type, object value) TypeAndValue()
    {
        byte t = B();
        switch (t)
        {
            case 0x1F: return (SqlType.Int, null);
            case 0x30: return (SqlType.Of("TINYINT"), (long)B());
            case 0x32: return (SqlType.Bit, B() != 0);
            case 0x34: return (SqlType.Of("SMALLINT"), (long)(short)U16());
            case 0x38: return (SqlType.Int, (long)(int)U32());
            case 0x7F: return (SqlType.BigInt, (long)U64());
            case 0x3E: return (SqlType.Float, BitConverter.Int64BitsToDouble((long)U64()));
            case 0x3B: return (SqlType.Of("REAL"), (double)BitConverter.UInt32BitsToSingle(U32()));
            case 0x3D: return (SqlType.DateTime, DateTime8());
            case 0x26: { B(); int n = B(); if (n == 0) return (SqlType.Int, null); long v = n switch { 1 => B(), 2 => (short)U16(), 4 => (int)U32(), _ => (long)U64() }; return (n == 8 ? SqlType.BigInt : n == 1 ? SqlType.Of("TINYINT") : n == 2 ? SqlType.Of("SMALLINT") : SqlType.Int, v); }
            case 0x68: { B(); int n = B(); return (SqlType.Bit, n == 0 ? null : B() != 0); }
            case 0x6D: { B(); int n = B(); if (n == 0) return (SqlType.Float, null); return (SqlType.Float, n == 4 ? BitConverter.UInt32BitsToSingle(U32()) : BitConverter.Int64BitsToDouble((long)U64())); }
            case 0x6E: { B(); int n = B(); var ty = SqlType.Parse("MONEY"); if (n == 0) return (ty, null); decimal m = n == 4 ? (int)U32() : ((long)U32() << 32) | U32(); return (ty, m / 10000m); }
            case 0x6F: { B(); int n = B(); if (n == 0) return (SqlType.DateTime, null); if (n == 8) return (SqlType.DateTime, DateTime8()); var days = U16(); var mins = U16(); return (SqlType.DateTime, new DateTime(1900, 1, 1).AddDays(days).AddMinutes(mins)); }
            case 0x6A or 0x6C or 0x37 or 0x3F:
                {
                    B(); byte prec = B(), scale = B(); int n = B();
                    var ty = SqlType.Of("DECIMAL", -1, prec, scale);
                    if (n == 0) return (ty, null);
                    bool pos = B() == 1;
                    var mag = new System.Numerics.BigInteger(Take(n - 1), isUnsigned: true);
                    var d = (decimal)mag / (decimal)System.Numerics.BigInteger.Pow(10, scale);
                    return (ty, pos ? d : -d);
                }
            case 0x24: { B(); int n = B(); return (SqlType.Of("UNIQUEIDENTIFIER"), n == 0 ? null : new Guid(Take(16))); }
            case 0x28: { int n = B(); return (SqlType.Of("DATE"), n == 0 ? null : Date3()); }
            case 0x29: { byte sc = B(); int n = B(); return (SqlType.Of("TIME"), n == 0 ? null : new DateTime(1900, 1, 1) + TimeSpan.FromTicks(TimeTicks(sc, n))); }
            case 0x2A or 0x2B:
                {
                    byte sc = B(); int n = B();
                    var ty = SqlType.Of("DATETIME2");
                    if (n == 0) return (ty, null);
                    int tl = sc <= 2 ? 3 : sc <= 4 ? 4 : 5;
                    var ticks = TimeTicks(sc, tl);
                    var date = Date3();
                    // An incoming DATETIMEOFFSET becomes a DATETIME2 holding local time, found by
                    // adding the offset minutes to the UTC value, and the offset itself is
                    // dropped. SQL Server keeps the value as DATETIMEOFFSET.
                    if (t == 0x2B) { short off = (short)U16(); return (ty, (date + TimeSpan.FromTicks(ticks)).AddMinutes(off)); }
                    return (ty, date + TimeSpan.FromTicks(ticks));
                }
            case 0xA5 or 0xAD or 0xA7 or 0xAF or 0xE7 or 0xEF:
                {
                    int max = U16();
                    bool text = t is 0xA7 or 0xAF or 0xE7 or 0xEF, uni = t is 0xE7 or 0xEF;
                    if (text) Take(5);
                    // The five collation bytes are skipped, so non-Unicode text is always decoded
                    // as Latin-1. SQL Server decodes it with the code page of the sent collation.
                    var ty = SqlType.Of(text ? (uni ? "NVARCHAR" : "VARCHAR") : "VARBINARY", max == 0xFFFF ? -1 : uni ? max / 2 : max);
                    byte[] b;
                    if (max == 0xFFFF) b = Plp();
                    else { int n = U16(); b = n == 0xFFFF ? null : Take(n); }
                    if (b == null) return (ty, null);
                    return (ty, !text ? b : uni ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b));
                }
            case 0x22 or 0x23 or 0x63:
                {
                    U32(); if (t != 0x22) Take(5);
                    int n = (int)U32();
                    var ty = t == 0x22 ? SqlType.VarBinaryMax : SqlType.NVarCharMax;
                    if (n == -1) return (ty, null);
                    var b = Take(n);
                    return (ty, t == 0x22 ? b : t == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b));
                }
            case 0xF1:
                { if (B() != 0) throw new SqlError(102, "XML schema collections are not supported by the stand-in.", 15); var b = Plp(); return (SqlType.NVarCharMax, b == null ? null : Encoding.Unicode.GetString(b)); }
            default: throw new SqlError(8009, $"The incoming RPC parameter type 0x{t:X2} is not supported by the stand-in.", 16);
        }
    }

    DateTime DateTime8() { int days = (int)U32(); uint ticks = U32(); return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerMillisecond * 10 / 3.0))); }
    DateTime Date3() { int d = B() | (B() << 8) | (B() << 16); return DateTime.MinValue.AddDays(d); }
    long TimeTicks(byte scale, int n) { long v = 0; for (int i = 0; i < n; i++) v |= (long)B() << (8 * i); for (int i = scale; i < 7; i++) v *= 10; return v; }
    byte[] Plp()
    {
        ulong total = U64();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint n; (n = U32()) != 0;) ms.Write(Take((int)n));
        return ms.ToArray();
    }
}
