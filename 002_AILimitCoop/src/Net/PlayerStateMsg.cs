/*
 * Holds one player's per-tick state and encodes it as message kind 10, reused in place: ReadInto
 * overwrites an existing instance and CopyFrom duplicates another, so the fixed layer and
 * parameter arrays are allocated once per instance. Write and ReadInto must keep the same field
 * order, with enchant time and charge readouts packed as tenths in 16-bit values and animation
 * delegated to AnimWire.
 */
namespace AILimitCoop.Net;

// byte kind = 10 (Unreliable)
public sealed class PlayerStateMsg
{
    public byte PeerId;
    public uint Generation = 1;
    public ushort Seq;
    public float SendTime;
    public int LevelId;
    public float X, Y, Z, Yaw;
    public float Hp, HpMax;
    public PlayerFlags Flags;
    public int StateNameHash;
    public int WeaponType;
    // Argument to the remote avatar's Player.ShowEnchantEffect. 21 means no
    // enchant.
    public byte Enchant = NoEnchant;
    public const byte NoEnchant = 21;

    // Charge / shield readout, sent in tenths.
    public float Sync, SyncMax;
    // Player.ShieldStage.
    public byte ShieldStage;
    // Player.GetEnchantTimer / GetNowEnchantValue — the potion's visible clock.
    // Only Seconds is floored at zero; the value can legitimately be 0 or
    // negative across its decay range.
    public float EnchantSeconds, EnchantValue;

    public AnimLayerState[] Layers = new AnimLayerState[AnimWire.MaxLayers];
    public int LayerCount;
    public AnimParam[] Params = new AnimParam[AnimWire.MaxParams];
    public int ParamCount;

    public int Layout;
    public int ReportedLevelId;
    public const int ApartLevelId = -2;

    public void Write(NetWriter w)
    {
        w.Byte(10);
        w.Byte(PeerId); w.UShort(Seq); w.Float(SendTime);
        w.Int(LevelId);
        w.Vec3(X, Y, Z); w.Float(Yaw);
        w.Float(Hp); w.Float(HpMax); w.Byte((byte)Flags);
        w.Byte(Enchant);
        var seconds = EnchantSeconds * 10f;
        // Rounded tenths clamped to 0..65535: 3.26 s becomes 33 and reads back as 3.3 s; values
        // above about 6553.5 s saturate, and zero, negative or NaN send 0.
        w.UShort(seconds > 0 ? (seconds >= 65535 ? (ushort)65535 : (ushort)(seconds + 0.5f)) : (ushort)0);
        w.Float(float.IsFinite(EnchantValue) ? EnchantValue : 0f);
        w.UShort(Tenths(Sync)); w.UShort(Tenths(SyncMax)); w.Byte(ShieldStage);
        AnimWire.WriteLayers(w, Layers, LayerCount, withWeight: true);
        AnimWire.WritePlayerParams(w, Params, ParamCount);
        w.UInt(Generation);
        w.Int(Layout);
    }

    static ushort Tenths(float v)
    {
        var t = v * 10f;
        return t > 0 ? (t >= 65535 ? (ushort)65535 : (ushort)(t + 0.5f)) : (ushort)0;
    }

    /// <summary>
    /// Starts at PeerId, so the reader must already be past the kind byte Write emits; Generation
    /// and Layout are read unconditionally at the end.
    /// </summary>
    public void ReadInto(NetReader r)
    {
        PeerId = r.Byte(); Seq = r.UShort(); SendTime = r.Float();
        LevelId = r.Int();
        r.Vec3(out X, out Y, out Z); Yaw = r.Float();
        Hp = r.Float(); HpMax = r.Float(); Flags = (PlayerFlags)r.Byte();
        Enchant = r.Byte();

        EnchantSeconds = r.UShort() / 10f;
        EnchantValue = r.Float();
        if (!float.IsFinite(EnchantValue))
            EnchantValue = 0f;
        Sync = r.UShort() / 10f; SyncMax = r.UShort() / 10f; ShieldStage = r.Byte();
        LayerCount = AnimWire.ReadLayers(r, Layers, withWeight: true);
        ParamCount = AnimWire.ReadPlayerParams(r, Params);
        Generation = r.UInt();

        Layout = r.Int();
        // ReportedLevelId is not on the wire; it starts as a copy of the received LevelId.
        ReportedLevelId = LevelId;
    }

    /// <summary>
    /// Copies whole arrays, not just the first LayerCount and ParamCount entries, so slots past the
    /// counts match the source too; StateNameHash and WeaponType are copied although Write never
    /// sends them.
    /// </summary>
    public void CopyFrom(PlayerStateMsg o)
    {
        PeerId = o.PeerId; Generation = o.Generation; Seq = o.Seq; SendTime = o.SendTime;
        LevelId = o.LevelId; Layout = o.Layout; ReportedLevelId = o.ReportedLevelId;
        X = o.X; Y = o.Y; Z = o.Z; Yaw = o.Yaw;
        Hp = o.Hp; HpMax = o.HpMax; Flags = o.Flags; StateNameHash = o.StateNameHash;
        WeaponType = o.WeaponType;
        Enchant = o.Enchant; EnchantSeconds = o.EnchantSeconds; EnchantValue = o.EnchantValue;
        Sync = o.Sync; SyncMax = o.SyncMax; ShieldStage = o.ShieldStage;
        LayerCount = o.LayerCount; ParamCount = o.ParamCount;
        Array.Copy(o.Layers, Layers, o.Layers.Length);
        Array.Copy(o.Params, Params, o.Params.Length);
    }
}
