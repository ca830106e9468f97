/*
 * Serializes values into a growable byte buffer, low byte first, for the co-op wire messages. Each
 * write method reserves room through Ensure, stores its bytes at _pos and advances it. Reset
 * rewinds the position so the same buffer can be reused. ToArray copies only the bytes written so
 * far, while Buffer exposes the whole backing array, including its unused tail, so callers must
 * pair it with Length.
 */
using System;
using System.Text;

namespace AILimitCoop.Net;

/// <summary>Little-endian fixed-layout writer for the co-op wire format.</summary>
public sealed class NetWriter
{
    private byte[] _buf;
    private int _pos;

    /// <summary>
    /// Capacity is floored at 16 bytes, so even a requested capacity of 0 gives a usable buffer
    /// that Ensure can double.
    /// </summary>
    public NetWriter(int capacity = 1024) { _buf = new byte[Math.Max(16, capacity)]; }

    public int Length => _pos;

    public byte[] Buffer => _buf;

    public void Reset() { _pos = 0; }

    public byte[] ToArray()
    {
        var data = new byte[_pos];
        Array.Copy(_buf, 0, data, 0, _pos);
        return data;
    }

    /// <summary>
    /// Grows by doubling until the pending write fits. For example, a 16-byte buffer at position 14
    /// with 8 more bytes needed grows to 32.
    /// </summary>
    private void Ensure(int extra)
    {
        if (_pos + extra <= _buf.Length) return;
        int cap = _buf.Length * 2;
        while (cap < _pos + extra) cap *= 2;
        Array.Resize(ref _buf, cap);
    }

    public void Byte(byte v) { Ensure(1); _buf[_pos++] = v; }
    public void SByte(sbyte v) { Byte((byte)v); }
    public void Bool(bool v) { Byte(v ? (byte)1 : (byte)0); }
    public void Short(short v) { UShort((ushort)v); }
    public void UShort(ushort v)
    {
        Ensure(2);
        _buf[_pos++] = (byte)v;
        _buf[_pos++] = (byte)(v >> 8);
    }
    public void Int(int v) { UInt((uint)v); }
    public void UInt(uint v)
    {
        Ensure(4);
        _buf[_pos++] = (byte)v;
        _buf[_pos++] = (byte)(v >> 8);
        _buf[_pos++] = (byte)(v >> 16);
        _buf[_pos++] = (byte)(v >> 24);
    }
    public void Long(long v) { ULong((ulong)v); }
    public void ULong(ulong v)
    {
        Ensure(8);
        for (int i = 0; i < 8; i++) { _buf[_pos++] = (byte)v; v >>= 8; }
    }
    public unsafe void Float(float v)
    {
        // Reinterprets the IEEE 754 single-precision bits unchanged, so NaN and infinity survive
        // the round trip.
        uint bits = *(uint*)&v;
        UInt(bits);
    }
    /// <summary>UTF-8, u16 length prefix. Null/empty writes length 0.</summary>
    public void String(string? s)
    {
        // Null and empty both become a zero length prefix, so the reader cannot tell them apart.
        if (string.IsNullOrEmpty(s)) { UShort(0); return; }
        int n = Encoding.UTF8.GetByteCount(s);
        // The limit counts UTF-8 bytes, not characters, so multi-byte text reaches the 65535 cap
        // with fewer characters.
        if (n > ushort.MaxValue) throw new ArgumentException("string too long for wire format");
        UShort((ushort)n);
        Ensure(n);
        Encoding.UTF8.GetBytes(s, 0, s.Length, _buf, _pos);
        _pos += n;
    }
    public void Bytes(byte[] data, int offset, int count)
    {
        Ensure(count);
        Array.Copy(data, offset, _buf, _pos, count);
        _pos += count;
    }
    public void Vec3(float x, float y, float z) { Float(x); Float(y); Float(z); }

    /// <summary>Normalized 0..1 value over a fixed range, 16-bit quantized.</summary>
    public void Norm16(float v, float min, float max)
    {
        // For example, v=5 over 0..10 gives t=0.5, which stores as 32768 after rounding. Values
        // outside the range clamp to 0 or 65535.
        float t = (v - min) / (max - min);
        if (t < 0) t = 0; if (t > 1) t = 1;
        UShort((ushort)(t * 65535f + 0.5f));
    }
}
