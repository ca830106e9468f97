namespace AILimitCoop.Net;

// byte kind = 1
public struct HelloMsg
{
    public ushort Version;
    public string Name;
    public ulong SteamId;
    public string GameBuild;

    /// <summary>
    /// GameBuild is written last and defaults to an empty string, so older readers can stop before
    /// it.
    /// </summary>
    public void Write(NetWriter w) { w.Byte(1); w.UShort(Version); w.String(Name); w.ULong(SteamId); w.String(GameBuild ?? ""); }
    public static HelloMsg Read(NetReader r)
    {
        var m = new HelloMsg { Version = r.UShort(), Name = r.String(), SteamId = r.ULong() };
        // Readers treat a missing build the same as an empty one.
        m.GameBuild = r.Remaining > 0 ? r.String() : ""; // older peers omit it
        return m;
    }
}

// One roster entry. Generation 0 is not a member; it rejects old packets after
// a peer slot has been reused.
public struct PeerInfo
{
    public byte PeerId;
    public string Name;
    public ulong SteamId;
    /// <summary>
    /// Defaults to generation 1 so that a new entry is a member; 0 is reserved for "not a member".
    /// </summary>
    public uint Generation = 1;

    public PeerInfo() { }
}

// byte kind = 2
public struct WelcomeMsg
{
    public byte YourPeerId;
    public uint YourGeneration = 1;
    public string HostName;
    // Shared max-HP / break-poise rates the host applies to generated ghosts
    // and which this client mirrors locally. New peers honour them immediately.
    public float EnemyHpPerExtraPlayer, BossHpPerExtraPlayer, BreakResistPerExtraPlayer;
    // A damage-affecting feature must be agreed before the client's first frame.
    public bool PvpAllowed;
    // Separate production multipliers: one pair for weapons and one for
    // projectile spells. Every client applies the agreed value locally.
    public float PvpWeaponDamage;
    public float PvpSpellDamage;
    public List<PeerInfo> Peers;
    // Appended like Hello's build; older peers omit it.
    public string GameBuild;
    // Appended after GameBuild; when absent it reads as false.
    public bool SyncWeakPoints;

    public WelcomeMsg()
    {
        // When not set explicitly, the damage scales are the Standard preset.
        var damage = PvpRules.DamageFor(PvpDamagePreset.Standard);
        PvpWeaponDamage = damage.Weapons;
        PvpSpellDamage = damage.Spells;
    }

    public void Write(NetWriter w)
    {
        w.Byte(2); w.Byte(YourPeerId); w.UInt(YourGeneration);
        w.String(HostName);
        w.Float(EnemyHpPerExtraPlayer); w.Float(BossHpPerExtraPlayer);
        w.Float(BreakResistPerExtraPlayer);
        w.Bool(PvpAllowed);
        w.Float(PvpWeaponDamage); w.Float(PvpSpellDamage);
        // The count is written as one byte, so more than 255 peers would be cut short. The reader
        // accepts only 1 to 15 entries.
        w.Byte((byte)(Peers?.Count ?? 0));
        if (Peers != null) foreach (var p in Peers)
        { w.Byte(p.PeerId); w.String(p.Name); w.ULong(p.SteamId); w.UInt(p.Generation); }
        w.String(GameBuild ?? "");
        w.Bool(SyncWeakPoints);
    }
    public static WelcomeMsg Read(NetReader r)
    {
        var m = new WelcomeMsg
        {
            YourPeerId = r.Byte(), YourGeneration = r.UInt(), HostName = r.String(),
            EnemyHpPerExtraPlayer = r.Float(), BossHpPerExtraPlayer = r.Float(),
            BreakResistPerExtraPlayer = r.Float(),
            PvpAllowed = r.Bool(), PvpWeaponDamage = r.Float(),
            PvpSpellDamage = r.Float(), Peers = new(),
        };
        // Out-of-range settings reject the whole welcome rather than being clamped.
        if (!CoopDifficulty.ValidHp(m.EnemyHpPerExtraPlayer) ||
            !CoopDifficulty.ValidHp(m.BossHpPerExtraPlayer) ||
            !CoopDifficulty.ValidBreak(m.BreakResistPerExtraPlayer))
            throw new FormatException("Invalid difficulty setting");
        if (!PvpRules.ValidDamageScale(m.PvpWeaponDamage) ||
            !PvpRules.ValidDamageScale(m.PvpSpellDamage))
            throw new FormatException("Invalid PvP damage setting");
        var n = r.Byte();
        // Ids 1 to 15 are valid for this client; the host holds id 0.
        if (m.YourPeerId == 0 || m.YourPeerId >= 16 || m.YourGeneration == 0 || n is < 1 or >= 16)
            throw new FormatException("Invalid welcome membership");
        var seen = new HashSet<byte>();
        for (var i = 0; i < n; i++)
        {
            var peer = new PeerInfo
            {
                PeerId = r.Byte(), Name = r.String(), SteamId = r.ULong(), Generation = r.UInt(),
            };
            // Roster ids must be unique, below 16, not this client's own id, and have a non-zero
            // generation.
            if (peer.PeerId >= 16 || peer.PeerId == m.YourPeerId || peer.Generation == 0 || !seen.Add(peer.PeerId))
                throw new FormatException("Invalid welcome peer");
            m.Peers.Add(peer);
        }
        // The roster must include the host (id 0).
        if (!seen.Contains(0)) throw new FormatException("Incomplete welcome roster");
        m.GameBuild = r.Remaining > 0 ? r.String() : "";
        // Optional trailing fields are read in order; any bytes left after them make the message
        // invalid.
        m.SyncWeakPoints = r.Remaining > 0 && r.Bool();
        if (r.Remaining != 0) throw new FormatException("Trailing bytes after the welcome");
        return m;
    }
}

// byte kind = 3
public struct RejectMsg
{
    public string Reason;
    public void Write(NetWriter w) { w.Byte(3); w.String(Reason); }
    public static RejectMsg Read(NetReader r) => new() { Reason = r.String() };
}

// byte kind = 4
public struct PeerJoinedMsg
{
    public PeerInfo Peer;
    public void Write(NetWriter w)
    { w.Byte(4); w.Byte(Peer.PeerId); w.String(Peer.Name); w.ULong(Peer.SteamId); w.UInt(Peer.Generation); }
    public static PeerJoinedMsg Read(NetReader r) => new()
    { Peer = new PeerInfo { PeerId = r.Byte(), Name = r.String(), SteamId = r.ULong(), Generation = r.UInt() } };
}

// byte kind = 5
public struct PeerLeftMsg
{
    public byte PeerId;
    public uint Generation = 1;

    public PeerLeftMsg() { }

    public void Write(NetWriter w) { w.Byte(5); w.Byte(PeerId); w.UInt(Generation); }
    /// <summary>
    /// Unlike Welcome, these fields are not range-checked here.
    /// </summary>
    public static PeerLeftMsg Read(NetReader r) => new() { PeerId = r.Byte(), Generation = r.UInt() };
}

// byte kind = 11
public struct PlayerEquipMsg
{
    // Sentinel meaning "I don't know my player's DefineId yet".
    public const int Unknown = -1;
    public byte PeerId;
    public string Name;
    public int WeaponDefineId, ReserveWeaponDefineId, HeadId, BodyId, AccessoriesId, PlayerDefineId;
    // The player's own party colour and emblem choices (indexes; 0 = Auto / none).
    public byte Color, Emblem;

    public void Write(NetWriter w)
    {
        w.Byte(11);
        w.Byte(PeerId); w.String(Name);
        w.Int(WeaponDefineId); w.Int(ReserveWeaponDefineId);
        w.Int(HeadId); w.Int(BodyId); w.Int(AccessoriesId); w.Int(PlayerDefineId);
        w.Byte(Color); w.Byte(Emblem);
    }
    public static PlayerEquipMsg Read(NetReader r) => new()
    {
        PeerId = r.Byte(), Name = r.String(),
        WeaponDefineId = r.Int(), ReserveWeaponDefineId = r.Int(),
        HeadId = r.Int(), BodyId = r.Int(), AccessoriesId = r.Int(), PlayerDefineId = r.Int(),
        Color = r.Byte(), Emblem = r.Byte(),
    };
    /// <summary>
    /// PeerId is not compared, so this looks only at the visible loadout and name.
    /// </summary>
    public bool SameAs(in PlayerEquipMsg o) =>
        Name == o.Name && WeaponDefineId == o.WeaponDefineId &&
        ReserveWeaponDefineId == o.ReserveWeaponDefineId && HeadId == o.HeadId &&
        BodyId == o.BodyId && AccessoriesId == o.AccessoriesId && PlayerDefineId == o.PlayerDefineId &&
        Color == o.Color && Emblem == o.Emblem;
}
