/*
 * Encodes values into a growable byte array in little-endian order, the layout NetReader reads
 * back. Length marks the written prefix. Buffer exposes the whole backing array, which can be
 * longer than Length and is replaced by a new array whenever it grows. ToArray copies just the
 * prefix. Reset rewinds without clearing, so one writer can be reused for each message.
 */
using System.Text;

namespace AILimitCoop.Net;

// Little-endian (all supported platforms are LE, so floats need no swapping). Grows as needed.
public sealed class NetWriter
{
    private byte[] _buf;
    private int _pos;

    public NetWriter(int capacity = 1024) { _buf = new byte[System.Math.Max(16, capacity)]; }

    public int Length => _pos;
    public byte[] Buffer => _buf;
    public void Reset() => _pos = 0;

    public byte[] ToArray()
    {
        var b = new byte[_pos];
        System.Array.Copy(_buf, 0, b, 0, _pos);
        return b;
    }

    /// <summary>
    /// Doubles the capacity until the pending write fits: a 16-byte buffer at position 14 that is
    /// asked for 40 more bytes needs 54, so it grows to 32 and then to 64.
    /// </summary>
    private void Ensure(int extra)
    {
        if (_pos + extra <= _buf.Length) return;
        int cap = _buf.Length * 2;
        while (cap < _pos + extra) cap *= 2;
        System.Array.Resize(ref _buf, cap);
    }

    public void Byte(byte v) { Ensure(1); _buf[_pos++] = v; }
    public void SByte(sbyte v) => Byte((byte)v);
    public void Bool(bool v) => Byte(v ? (byte)1 : (byte)0);
    public void Short(short v) => UShort((ushort)v);
    public void UShort(ushort v) { Ensure(2); _buf[_pos++] = (byte)v; _buf[_pos++] = (byte)(v >> 8); }
    public void Int(int v) => UInt((uint)v);
    public void UInt(uint v) { Ensure(4); _buf[_pos++] = (byte)v; _buf[_pos++] = (byte)(v >> 8); _buf[_pos++] = (byte)(v >> 16); _buf[_pos++] = (byte)(v >> 24); }
    public void Long(long v) => ULong((ulong)v);
    public void ULong(ulong v) { Ensure(8); for (int i = 0; i < 8; i++) { _buf[_pos++] = (byte)v; v >>= 8; } }

    public unsafe void Float(float v)
    {
        uint bits = *(uint*)&v;
        UInt(bits);
    }

    public void String(string s)
    {
        // Null and empty strings both go out as length 0, which NetReader returns as an empty
        // string.
        if (string.IsNullOrEmpty(s)) { UShort(0); return; }
        int n = Encoding.UTF8.GetByteCount(s);
        // The limit applies to the UTF-8 byte count rather than the character count, because the
        // prefix counts bytes.
        if (n > 65535) throw new System.ArgumentException("string too long for wire format");
        UShort((ushort)n);
        Ensure(n);
        Encoding.UTF8.GetBytes(s, 0, s.Length, _buf, _pos);
        _pos += n;
    }

    public void Bytes(byte[] data, int offset, int count)
    {
        Ensure(count);
        System.Array.Copy(data, offset, _buf, _pos, count);
        _pos += count;
    }

    public void Vec3(float x, float y, float z) { Float(x); Float(y); Float(z); }

    // 16-bit quantization of v in [min, max].
    public void Norm16(float v, float min, float max)
    {
        // Clamps input to the ends of the range and rounds to the nearest step: with min -1 and
        // max 1, a v of 0 gives t 0.5 and writes 32768.
        float t = (v - min) / (max - min);
        if (t < 0f) t = 0f; if (t > 1f) t = 1f;
        UShort((ushort)(t * 65535f + 0.5f));
    }
}
