/*
 * Decodes values from the window [offset, offset + count) of a byte array, matching NetWriter's
 * layout: integers low byte first, floats as their raw 32-bit pattern, and strings as a 16-bit
 * UTF-8 byte length followed by the bytes. Every read calls Need before touching the buffer, so a
 * truncated message throws FormatException and leaves the position unchanged. Reset only repoints
 * the reader at another array without copying it, so one reader can be reused across messages.
 */
using System.Text;

namespace AILimitCoop.Net;

public sealed class NetReader
{
    private byte[] _buf;
    private int _pos, _end;

    public NetReader() { _buf = System.Array.Empty<byte>(); }
    public NetReader(byte[] data, int offset, int count) => Reset(data, offset, count);

    public void Reset(byte[] data, int offset, int count) { _buf = data; _pos = offset; _end = offset + count; }

    public int Remaining => _end - _pos;
    public int Position => _pos;

    private void Need(int n) { if (_pos + n > _end) throw new System.FormatException($"NetReader underflow: need {n}, have {_end - _pos}"); }

    public byte Byte() { Need(1); return _buf[_pos++]; }
    public sbyte SByte() => (sbyte)Byte();
    public bool Bool() => Byte() != 0;
    public short Short() => (short)UShort();
    public ushort UShort() { Need(2); ushort v = (ushort)(_buf[_pos] | (_buf[_pos + 1] << 8)); _pos += 2; return v; }
    public int Int() => (int)UInt();
    public uint UInt() { Need(4); int v = _buf[_pos] | (_buf[_pos + 1] << 8) | (_buf[_pos + 2] << 16) | (_buf[_pos + 3] << 24); _pos += 4; return (uint)v; }
    public long Long() => (long)ULong();
    /// <summary>
    /// Assembles from the highest byte down, so buffer bytes 01 00 00 00 00 00 00 00 yield 1.
    /// </summary>
    public ulong ULong() { Need(8); ulong v = 0; for (int i = 7; i >= 0; i--) v = (v << 8) | _buf[_pos + i]; _pos += 8; return v; }
    public unsafe float Float() { uint u = UInt(); return *(float*)&u; }

    public string String()
    {
        int len = UShort();
        if (len == 0) return string.Empty;
        Need(len);
        string s = Encoding.UTF8.GetString(_buf, _pos, len);
        _pos += len;
        return s;
    }

    public byte[] Bytes(int count)
    {
        Need(count);
        var b = new byte[count];
        System.Array.Copy(_buf, _pos, b, 0, count);
        _pos += count;
        return b;
    }

    public void Vec3(out float x, out float y, out float z) { x = Float(); y = Float(); z = Float(); }

    /// <summary>
    /// Inverse of NetWriter.Norm16: 0 maps to min and 65535 to max; with min -1 and max 1, a stored
    /// 32768 reads back as about 0.000015.
    /// </summary>
    public float Norm16(float min, float max)
    {
        ushort v = UShort();
        return min + (v / 65535f) * (max - min);
    }
}
