namespace AILimitCoop.Net;

// One shared encoding for both animator snapshot shapes: the layer count is a
// byte, each weight is a 16-bit fraction, and the normalised time a float.
public static class AnimWire
{
    public const int MaxLayers = 6;
    public const int MaxParams = 12;

    public static void WriteLayers(NetWriter w, AnimLayerState[] layers, int count, bool withWeight)
    {
        // Extra layers are silently dropped when writing, while the reader throws on a count over
        // the limit.
        if (count > MaxLayers) count = MaxLayers;
        w.Byte((byte)count);
        for (var i = 0; i < count; i++)
        {
            w.Int(layers[i].Hash);
            w.Float(layers[i].NormalizedTime);
            w.Byte(layers[i].Generation);
            // Weight is packed into 16 bits over 0..1. Without a weight the reader assumes 1.
            if (withWeight) w.Norm16(layers[i].Weight, 0f, 1f);
        }
    }

    public static int ReadLayers(NetReader r, AnimLayerState[] layers, bool withWeight)
    {
        int n = r.Byte();
        // The check happens before any writes, so the fixed buffer can never overflow.
        if (n > MaxLayers) throw new FormatException("too many anim layers");
        for (var i = 0; i < n; i++)
        {
            layers[i].Hash = r.Int();
            layers[i].NormalizedTime = r.Float();
            layers[i].Generation = r.Byte();
            layers[i].Weight = withWeight ? r.Norm16(0f, 1f) : 1f;
        }
        return n;
    }

    public static void WriteParams(NetWriter w, AnimParam[] ps, int count)
    {
        if (count > MaxParams) count = MaxParams;
        w.Byte((byte)count);
        for (var i = 0; i < count; i++)
        {
            w.Int(ps[i].Hash);
            w.Float(ps[i].Value);
        }
    }

    public static int ReadParams(NetReader r, AnimParam[] ps)
    {
        int n = r.Byte();
        if (n > MaxParams) throw new FormatException("too many anim params");
        for (var i = 0; i < n; i++)
        {
            ps[i].Hash = r.Int();
            ps[i].Value = r.Float();
        }
        return n;
    }

    // Parameter hash table shared by both ends so they agree on which index a
    // bitmask bit refers to.
    public static int[] PlayerParamTable = Array.Empty<int>();
    private const byte ParamsIndexed = 0;
    private const byte ParamsHashed = 1;

    // A bitmask over the shared parameter table, plus the few off-table hashes
    // explicitly, with every value sent as a half float. Without a usable table
    // the plain hashed form is sent instead.
    public static void WritePlayerParams(NetWriter w, AnimParam[] ps, int count)
    {
        if (count > MaxParams) count = MaxParams;
        var table = PlayerParamTable;
        // A bitmask over 16 bits can index at most 16 table entries, so a larger or empty table
        // falls back to the hashed form.
        if (table.Length == 0 || table.Length > 16)
        {
            w.Byte(ParamsHashed);
            WriteParams(w, ps, count);
            return;
        }
        ushort mask = 0;
        int ownHashes = 0, ownCount = 0;
        for (var i = 0; i < count; i++)
        {
            int t = Array.IndexOf(table, ps[i].Hash);
            // A hash repeated in the input uses its table bit only once; later copies are sent
            // explicitly.
            if (t >= 0 && (mask & (1 << t)) == 0) mask |= (ushort)(1 << t);
            else { ownHashes |= 1 << i; ownCount++; }
        }
        w.Byte(ParamsIndexed);
        w.UShort(mask);
        for (var t = 0; t < table.Length; t++)
        {
            if ((mask & (1 << t)) == 0) continue;
            // Values follow the order of the table bits, which is the order the reader assigns
            // hashes in.
            for (var i = 0; i < count; i++)
                if ((ownHashes & (1 << i)) == 0 && ps[i].Hash == table[t])
        { w.UShort(HalfBits(ps[i].Value)); break; }
        }
        w.Byte((byte)ownCount);
        for (var i = 0; i < count; i++)
        { if ((ownHashes & (1 << i)) == 0) continue; w.Int(ps[i].Hash); w.UShort(HalfBits(ps[i].Value)); }
    }

    public static int ReadPlayerParams(NetReader r, AnimParam[] ps)
    {
        var form = r.Byte();
        if (form == ParamsHashed) return ReadParams(r, ps);
        if (form != ParamsIndexed) throw new FormatException("unknown anim param form");
        int mask = r.UShort();
        int n = 0;
        var table = PlayerParamTable;
        for (var bit = 0; bit < 16; bit++)
        {
            if ((mask & (1 << bit)) == 0) continue;
            // Reading the value unconditionally keeps a host table the client
            // lacks in step with the stream even though there is no hash to
            // attach the value to.
            var v = FromHalfBits(r.UShort());
            if (bit >= table.Length) continue;
            // Only parameters that can actually be stored are checked against the limit.
            if (n >= MaxParams) throw new FormatException("too many anim params");
            ps[n].Hash = table[bit];
            ps[n].Value = v;
            n++;
        }
        int own = r.Byte();
        for (var i = 0; i < own; i++)
        {
            var hash = r.Int();
            var v = FromHalfBits(r.UShort());
            if (n >= MaxParams) throw new FormatException("too many anim params");
            ps[n].Hash = hash;
            ps[n].Value = v;
            n++;
        }
        return n;
    }

    // Finite animator values are sent as half floats. Non-finite input is
    // sanitised to an ordinary zero before it enters the normal network path.
    public static ushort HalfBits(float v) =>
        float.IsFinite(v) ? (ushort)BitConverter.HalfToInt16Bits((Half)v) : (ushort)0;

    public static float FromHalfBits(ushort bits)
    {
        var v = (float)BitConverter.Int16BitsToHalf(unchecked((short)bits));
        return float.IsFinite(v) ? v : 0f;
    }
}
