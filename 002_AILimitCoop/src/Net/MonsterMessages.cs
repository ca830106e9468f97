/*
 * Defines the wire formats for monster co-simulation: per-monster state snapshots, the owner table
 * and batch headers, scene resets and monster events, replayed effects and attacks, attacker hits,
 * ghost hits with their results, chat and ping. Each Write emits its message type byte and then
 * its fields in a fixed order. Each Read begins at the field after that byte and must consume the
 * fields in exactly the order Write produced them. Several reads reject out-of-range counts, kinds
 * or values with FormatException, and the ghost hit pair also rejects trailing bytes.
 */
using System;

namespace AILimitCoop.Net;

/// <summary>
/// A mutable snapshot that is reused across reads. The layer and parameter arrays are fixed at 6
/// and 12 slots, and only the first LayerCount and ParamCount entries are meaningful.
/// </summary>
public sealed class MonsterState
{
    public int InstanceId;
    public int DefineId;
    public ulong EncounterEpoch;
    public uint EncounterAttempt;
    public float X, Y, Z, Yaw;
    public float Hp, HpMax, HpBase;
    public float AnimSpeed = 1f;
    public MonsterFlags Flags;
    public AnimLayerState[] Layers = new AnimLayerState[6];
    public int LayerCount;
    public AnimParam[] Params = new AnimParam[12];
    public int ParamCount;
    public byte ConfidenceFraction = 255;
    public byte TenacityFraction;
    /// <summary>
    /// AnimSpeed travels as one byte in steps of 0.02, giving a range of 0 to 5.1.
    /// </summary>
    public const float AnimSpeedStep = 0.02f;
    public static byte QuantizeSpeed(float speed)
    {
        // A non-finite speed is sent as 50, the byte for speed 1.
        if (!float.IsFinite(speed)) return (byte)Math.Round(1f / AnimSpeedStep);
        // Example: 1.5 / 0.02 = 75, read back as 1.5. A speed of 6 gives 300, which is clamped to
        // 255 and read back as 5.1. Negative speeds become 0.
        return (byte)Math.Clamp((int)Math.Round(speed / AnimSpeedStep), 0, 255);
    }

    /// <summary>
    /// Layout: ids and encounter identity, position and yaw, the three health values, four single
    /// bytes, then animation layers and parameters. ReadInto must mirror this order.
    /// </summary>
    public void Write(NetWriter w)
    {
        w.Int(InstanceId); w.Int(DefineId); w.ULong(EncounterEpoch); w.UInt(EncounterAttempt);
        w.Vec3(X, Y, Z); w.Float(Yaw);
        w.Float(Hp); w.Float(HpMax); w.Float(HpBase);
        w.Byte((byte)Flags); w.Byte(QuantizeSpeed(AnimSpeed));
        w.Byte(TenacityFraction);
        w.Byte(ConfidenceFraction);
        AnimWire.WriteLayers(w, Layers, LayerCount, false);
        AnimWire.WriteParams(w, Params, ParamCount);
    }

    public void ReadInto(NetReader r)
    {
        InstanceId = r.Int(); DefineId = r.Int(); EncounterEpoch = r.ULong(); EncounterAttempt = r.UInt(); r.Vec3(out X, out Y, out Z); Yaw = r.Float();
        Hp = r.Float(); HpMax = r.Float(); HpBase = r.Float();
        // Decoding multiplies by the step, so the read speed is the quantized value, not the
        // original.
        Flags = (MonsterFlags)r.Byte(); AnimSpeed = r.Byte() * AnimSpeedStep;
        TenacityFraction = r.Byte();
        ConfidenceFraction = r.Byte();
        LayerCount = AnimWire.ReadLayers(r, Layers, false);
        ParamCount = AnimWire.ReadParams(r, Params);
    }
}

/// <summary>
/// A header is followed by count entries, each pairing an instance id with an owner peer id.
/// </summary>
public static class MonsterOwnerMsg
{
    // Header: Type,L(4),Revision(4),Count(2); record: Instance(4),Owner(1).
    public const int MaxPerMessage = 4096;
    public static void WriteHeader(NetWriter w, int levelId, int count, int revision = 0)
    {
        // Count is narrowed to ushort, so callers must keep it at or below MaxPerMessage for the
        // reader to accept it.
        w.Byte((byte)NetMsg.MonsterOwner); w.Int(levelId); w.Int(revision); w.UShort((ushort)count);
    }
    public static void WriteEntry(NetWriter w, int instanceId, byte ownerPeerId)
    {
        w.Int(instanceId); w.Byte(ownerPeerId);
    }
    public static void ReadHeader(NetReader r, out int levelId, out int count, out int revision)
    {
        levelId = r.Int(); revision = r.Int(); count = r.UShort();
        // Checked before any entry is read, so an oversized table fails without consuming entries.
        if (count > MaxPerMessage) throw new FormatException("Monster owner table exceeds limit");
    }
    public static void ReadEntry(NetReader r, out int instanceId, out byte ownerPeerId)
    {
        instanceId = r.Int(); ownerPeerId = r.Byte();
    }
}

/// <summary>
/// Example for RequiresReliable: Dead alone is reliable, while Dead together with DeathStream masks
/// to both bits and stays unreliable.
/// </summary>
public static class MonsterBatchMsg
{
    // Header: Type(1), Level(4), Owner(1), Revision(4), SendTime(4), Count(1).
    public const int HeaderBytes = 15;
    /// <summary>
    /// Also bounded by the single count byte; the reader rejects anything above 16.
    /// </summary>
    public const int MaxPerBatch = 16;
    // A death frame outside a death stream must arrive; everything else is latest-wins.
    public static bool RequiresReliable(MonsterFlags flags) =>
        (flags & (MonsterFlags.Dead | MonsterFlags.DeathStream)) == MonsterFlags.Dead;

    // owner is the peer that writes this stream; revision identifies that writer ownership.
    public static void WriteHeader(NetWriter w, int levelId, float sendTime, int count, byte owner = 0, int revision = 0)
    {
        // Count comes last, so MonsterBatchBuilder can patch it in place after the records are
        // appended.
        w.Byte((byte)NetMsg.MonsterBatch); w.Int(levelId); w.Byte(owner); w.Int(revision); w.Float(sendTime); w.Byte((byte)count);
    }
    public static void ReadHeader(NetReader r, out int levelId, out float sendTime, out int count, out byte owner, out int revision)
    {
        levelId = r.Int(); owner = r.Byte(); revision = r.Int(); sendTime = r.Float(); count = r.Byte();
        if (count > MaxPerBatch) throw new FormatException("Monster batch exceeds limit");
    }
}

// Owner→viewer: the game reset a co-simulated level (death restart or restore).
public struct SceneResetMsg
{
    public int LevelId;
    public bool IsDead;

    public void Write(NetWriter w)
    {
        w.Byte((byte)NetMsg.SceneReset); w.Int(LevelId); w.Bool(IsDead);
    }

    public static SceneResetMsg Read(NetReader r) => new()
    {
        LevelId = r.Int(), IsDead = r.Bool()
    };
}

public struct MonsterEventMsg
{
    public int LevelId;
    public int InstanceId;
    public ulong EncounterEpoch;
    public uint EncounterAttempt;
    public MonsterEventKind Kind;

    public void Write(NetWriter w)
    {
        // Kind is written between InstanceId and the encounter identity rather than in field
        // order, and Read follows that wire order.
        w.Byte((byte)NetMsg.MonsterEvent); w.Int(LevelId); w.Int(InstanceId); w.Byte((byte)Kind); w.ULong(EncounterEpoch); w.UInt(EncounterAttempt);
    }

    public static MonsterEventMsg Read(NetReader r) => new()
    {
        LevelId = r.Int(), InstanceId = r.Int(), Kind = (MonsterEventKind)r.Byte(),
        EncounterEpoch = r.ULong(), EncounterAttempt = r.UInt()
    };
}

// Monster effect, attack audio/trail, cancel or projectile event for viewers to replay.
public sealed class MonsterFxMsg
{
    /// <summary>
    /// Caps each attack's sounds and trails: Write sends at most 8 of each and Read keeps at most
    /// 8.
    /// </summary>
    public const int MaxEntries = 8;
    public const int MaxText = 200;
    public byte SimulatorPeerId;
    public int LevelId;
    public int AuthorityRevision;
    public int InstanceId;
    public MonsterFxKind Kind;
    public float Time;
    /// <summary>
    /// Effect and Parent start empty rather than null, and Clip also maps null to empty on write.
    /// </summary>
    public string Effect = "";
    public bool HasParent;
    public string Parent = "";
    /// <summary>
    /// Effect messages send all nine values; projectile messages send only the first six.
    /// </summary>
    public readonly float[] Placement = new float[9];
    public bool World;
    public float WorldDelay;

    // Attack sounds: (audio index, seconds after this message's origin, volume).
    public readonly System.Collections.Generic.List<(int AudioType, float Delay, byte Source)> Sounds = new();
    // Trail windows: (part id, start, duration, extra byte).
    public readonly System.Collections.Generic.List<(byte Index, float Start, float Duration, byte Speed)> Trails = new();

    // Native Projectile Lifecycle
    public int ProjectileId;
    public ProjectilePhase Phase;

    /// <summary>
    /// Writes a common header, then a body chosen by Kind; Cancel has no body.
    /// </summary>
    public void Write(NetWriter w)
    {
        w.Byte((byte)NetMsg.Fx); w.Byte(SimulatorPeerId);
        w.Int(LevelId); w.Int(AuthorityRevision); w.Int(InstanceId); w.Byte((byte)Kind);
        w.Float(Time);
        if (Kind == MonsterFxKind.Effect)
        {
            w.String(Clip(Effect)); w.Bool(HasParent); w.String(Clip(Parent));
            foreach (float c in Placement) w.Float(c);
            w.Bool(World); w.Float(WorldDelay);
        }
        else if (Kind == MonsterFxKind.Attack)
        {
            // Entries past MaxEntries stay local and are not sent.
            int sn = Math.Min(Sounds.Count, MaxEntries);
            int tn = Math.Min(Trails.Count, MaxEntries);
            w.Byte((byte)sn);
            for (int i = 0; i < sn; i++) { w.Int(Sounds[i].Item1); w.Float(Sounds[i].Item2); w.Byte(Sounds[i].Item3); }
            w.Byte((byte)tn);
            for (int i = 0; i < tn; i++) { w.Byte(Trails[i].Item1); w.Float(Trails[i].Item2); w.Float(Trails[i].Item3); w.Byte(Trails[i].Item4); }
            return;
        }
        else if (Kind == MonsterFxKind.Projectile)
        {
            w.Int(ProjectileId);
            w.Byte((byte)Phase);
            // Only the Start phase carries an effect name, and every phase but End carries six
            // placement values.
            if (Phase == ProjectilePhase.Start)
            {
                w.String(Clip(Effect));
            }
            if (Phase != ProjectilePhase.End)
            {
                for (int i = 0; i < 6; i++) w.Float(Placement[i]);
            }
        }
        else if (Kind == MonsterFxKind.Animator || Kind == MonsterFxKind.Active)
        {
            // The animator state (or "1"/"0" for visibility) and the path below the monster.
            w.String(Clip(Effect)); w.String(Clip(Parent));
        }

    }

    public static MonsterFxMsg Read(NetReader r)
    {
        // The object initializer reads in the listed order, which matches the header Write emits
        // after the type byte.
        var m = new MonsterFxMsg { SimulatorPeerId = r.Byte(), LevelId = r.Int(), AuthorityRevision = r.Int(), InstanceId = r.Int(), Kind = (MonsterFxKind)r.Byte(), Time = r.Float() };
        if (m.Kind == MonsterFxKind.Effect)
        {
            m.Effect = r.String(); m.HasParent = r.Bool(); m.Parent = r.String();
            for (int i = 0; i < m.Placement.Length; i++) m.Placement[i] = r.Float();
            m.World = r.Bool(); m.WorldDelay = r.Float();
        }
        else if (m.Kind == MonsterFxKind.Attack)
        {
            // The count byte is clamped to 8, matching the writer's cap.
            int sn = Math.Min((int)r.Byte(), MaxEntries);
            for (int i = 0; i < sn; i++) m.Sounds.Add((r.Int(), r.Float(), r.Byte()));
            int tn = Math.Min((int)r.Byte(), MaxEntries);
            for (int i = 0; i < tn; i++) m.Trails.Add((r.Byte(), r.Float(), r.Float(), r.Byte()));
        }
        else if (m.Kind == MonsterFxKind.Projectile)
        {
            m.ProjectileId = r.Int();
            byte ph = r.Byte();
            // Phase values above End are rejected before any phase-dependent field is read.
            if (ph > (byte)ProjectilePhase.End) throw new FormatException("Unknown projectile phase " + ph);
            m.Phase = (ProjectilePhase)ph;
            if (m.Phase == ProjectilePhase.Start)
            {
                m.Effect = r.String();
            }
            if (m.Phase != ProjectilePhase.End)
            {
                for (int i = 0; i < 6; i++) m.Placement[i] = r.Float();
            }
        }
        else if (m.Kind == MonsterFxKind.Animator || m.Kind == MonsterFxKind.Active)
        {
            m.Effect = r.String(); m.Parent = r.String();
        }
        else if (m.Kind != MonsterFxKind.Cancel) throw new FormatException("Unknown monster fx kind " + (byte)m.Kind);
        return m;
    }

    /// <summary>
    /// Checks values that Read does not: every float must be finite, sound delays and trail starts
    /// must lie within -1 to 30 seconds, and trail durations must be at most 30, with no lower
    /// bound because MonsterFxSchedule treats a negative duration as zero. Effect messages and
    /// projectile starts also need a non-empty effect name. Placement and WorldDelay are checked
    /// for every kind, and when they are not sent they keep their finite defaults.
    /// </summary>
    public bool IsValid
    {
        get
        {
            if (!float.IsFinite(Time) || !float.IsFinite(WorldDelay)) return false;
            foreach (float f in Placement) if (!float.IsFinite(f)) return false;
            foreach (var sound in Sounds)
                if (!float.IsFinite(sound.Item2) || sound.Item2 < -1f || sound.Item2 > 30f) return false;
            foreach (var trail in Trails)
                if (!float.IsFinite(trail.Item2) || !float.IsFinite(trail.Item3) || trail.Item2 < -1f || trail.Item2 > 30f || trail.Item3 > 30f) return false;
            if (Kind == MonsterFxKind.Projectile && Phase == ProjectilePhase.Start && string.IsNullOrEmpty(Effect)) return false;
            return Kind != MonsterFxKind.Effect || !string.IsNullOrEmpty(Effect);
        }
    }

    /// <summary>
    /// Example: a 250-character name is sent as its first 200 characters.
    /// </summary>
    private static string Clip(string s) => s == null ? "" : (s.Length > MaxText ? s[..MaxText] : s);
}

public struct MonsterHitMsg
{
    public ulong EncounterEpoch;
    public uint EncounterAttempt;
    public uint HitId;
    public int LevelId, InstanceId;
    public byte AttackerPeerId;
    public byte HurtboxIndex;
    public byte FightType; // AttackFightType index, or one of the profile-less verdicts below
    // Pseudo fight-type indices past the enum's own range for the Execution / BackStab verdicts.
    public const byte ExecutionFightType = 0xFE;
    public const byte BackStabFightType = 0xFD;
    public bool IsExecution => FightType == ExecutionFightType;
    public bool IsBackStab => FightType == BackStabFightType;
    public float AdX, AdY, AdZ; // attacker weapon direction
    public float BdX, BdY, BdZ; // hit normal
    public float PX, PY, PZ; // final attack-animation position
    public FinalAttackInfoData Final;
    public int AttackerInstanceId; // boss's own monster index on its client's level (-1 = unknown)
    /// <summary>
    /// Set on arrival, not sent: the hit came as an unreliable spare copy.
    /// </summary>
    public bool Spare;

    /// <summary>
    /// With three 4-byte floats per Vec3, the bytes before Final come to 1 + 8 + 4 + 4 + 4 + 4 + 3
    /// + 36 = 64. TrailerSize covers the AttackerInstanceId written after Final.
    /// </summary>
    public const int HeaderSize = 64;
    public const int TrailerSize = 4;

    public void Write(NetWriter w)
    {
        w.Byte((byte)NetMsg.Hit);
        w.ULong(EncounterEpoch); w.UInt(EncounterAttempt);
        w.UInt(HitId); w.Int(LevelId); w.Int(InstanceId);
        w.Byte(AttackerPeerId); w.Byte(HurtboxIndex); w.Byte(FightType);
        w.Vec3(AdX, AdY, AdZ); w.Vec3(BdX, BdY, BdZ); w.Vec3(PX, PY, PZ);
        Final.Write(w);
        w.Int(AttackerInstanceId);
    }

    /// <summary>
    /// Read never sets Spare, so it stays false, and it does no range or finiteness checks, unlike
    /// the ghost hit reads.
    /// </summary>
    public static MonsterHitMsg Read(NetReader r)
    {
        var m = default(MonsterHitMsg);
        m.EncounterEpoch = r.ULong(); m.EncounterAttempt = r.UInt();
        m.HitId = r.UInt(); m.LevelId = r.Int(); m.InstanceId = r.Int();
        m.AttackerPeerId = r.Byte(); m.HurtboxIndex = r.Byte(); m.FightType = r.Byte();
        r.Vec3(out m.AdX, out m.AdY, out m.AdZ); r.Vec3(out m.BdX, out m.BdY, out m.BdZ); r.Vec3(out m.PX, out m.PY, out m.PZ);
        m.Final = FinalAttackInfoData.Read(r);
        m.AttackerInstanceId = r.Int();
        return m;
    }
}

// Victim→simulator: complete accepted damage after the victim's defense processing.
public struct NativeAttackData
{
    public float PhysicsDamage;
    public float ElectricDamage;
    public float PsychoDamage;
    public float FireDamage;
    public float ConfidenceDamage;
    public float PlayerFinalDamageFix;
    public float ConfidenceDamageFix;
    public float ConfidenceAcquisitionForce;
    public float PoisonChangeValue;
    public float PunctureChangeValue;
    public float InfectChangeValue;
    public float SpecialSkillDamageFix;
    public float FallAttackDamageFix;
    public int AttackInfoType;
    public int ParamType;
    public int ParamId;
    public float PauseTime;
    /// <summary>
    /// Only the floats are checked; the three ints pass through unchecked.
    /// </summary>
    public bool IsFinite =>
        float.IsFinite(PhysicsDamage) && float.IsFinite(ElectricDamage) &&
        float.IsFinite(PsychoDamage) && float.IsFinite(FireDamage) &&
        float.IsFinite(ConfidenceDamage) && float.IsFinite(PlayerFinalDamageFix) &&
        float.IsFinite(ConfidenceDamageFix) && float.IsFinite(ConfidenceAcquisitionForce) &&
        float.IsFinite(PoisonChangeValue) && float.IsFinite(PunctureChangeValue) &&
        float.IsFinite(InfectChangeValue) && float.IsFinite(SpecialSkillDamageFix) &&
        float.IsFinite(FallAttackDamageFix) && float.IsFinite(PauseTime);
    /// <summary>
    /// Wire order is the thirteen value floats, then the three ints, then PauseTime; Read mirrors
    /// it.
    /// </summary>
    public void Write(NetWriter w)
    {
        w.Float(PhysicsDamage); w.Float(ElectricDamage); w.Float(PsychoDamage); w.Float(FireDamage);
        w.Float(ConfidenceDamage); w.Float(PlayerFinalDamageFix); w.Float(ConfidenceDamageFix);
        w.Float(ConfidenceAcquisitionForce);
        w.Float(PoisonChangeValue); w.Float(PunctureChangeValue); w.Float(InfectChangeValue);
        w.Float(SpecialSkillDamageFix); w.Float(FallAttackDamageFix);
        w.Int(AttackInfoType); w.Int(ParamType); w.Int(ParamId); w.Float(PauseTime);
    }
    public static NativeAttackData Read(NetReader r) => new()
    {
        PhysicsDamage = r.Float(), ElectricDamage = r.Float(), PsychoDamage = r.Float(), FireDamage = r.Float(),
        ConfidenceDamage = r.Float(), PlayerFinalDamageFix = r.Float(), ConfidenceDamageFix = r.Float(),
        ConfidenceAcquisitionForce = r.Float(),
        PoisonChangeValue = r.Float(), PunctureChangeValue = r.Float(), InfectChangeValue = r.Float(),
        SpecialSkillDamageFix = r.Float(), FallAttackDamageFix = r.Float(),
        AttackInfoType = r.Int(), ParamType = r.Int(), ParamId = r.Int(), PauseTime = r.Float()
    };
}
/// <summary>
/// Carries one hit with optional sections. Final, Native and ImpactState are each preceded by a
/// presence flag, while the reach segment is keyed off ReachR. Writer and reader apply the same
/// tests, so the sections stay aligned.
/// </summary>
public struct GhostHitMsg
{
    /// <summary>
    /// Sentinel for ImpactTime; Read accepts a negative impact time only when it is exactly -1.
    /// </summary>
    public const float NoImpactTime = -1f;
    public ulong EncounterEpoch;
    public uint EncounterAttempt;
    public uint HitId;
    public byte SimulatorPeerId;
    public byte VictimPeerId;
    public int AuthorityRevision;
    public int LevelId, InstanceId;
    public byte HurtboxIndex;
    public byte FightType;
    public float AdX, AdY, AdZ;
    public float BdX, BdY, BdZ;
    public float PX, PY, PZ;
    public bool HasFinal;
    public FinalAttackInfoData Final;
    public byte DefenseFlags;
    public int ParryCheckLevel, AttackLevel;
    public AttackPath Path;
    public float ImpactTime;
    public bool HasNative;
    public NativeAttackData Native;
    public float ParryDirX, ParryDirY, ParryDirZ;
    public MonsterState ImpactState;
    public AttackDefense Defense => new() { Flags = DefenseFlags, ParryCheckLevel = ParryCheckLevel, AttackLevel = AttackLevel };
    public bool HasImpactTime => ImpactTime >= 0f;
    // Attacker animation identity; -1 = unknown.
    public int AttackAnimHash;
    // Attacker's playback position into AttackAnimHash's state when the hit was sent.
    public float AttackAnimTime;
    // The swing's reach shape (capsule radius and the segment it swept), for the victim's reach
    // check; a radius of 0 means the hit was sent without a shape.
    public float ReachR;
    public float ReachAX, ReachAY, ReachAZ;
    public float ReachBX, ReachBY, ReachBZ;
    public bool HasReach => ReachR > 0f;

    public void Write(NetWriter w)
    {
        w.Byte((byte)NetMsg.GhostHit);
        w.ULong(EncounterEpoch); w.UInt(EncounterAttempt);
        w.UInt(HitId); w.Byte(SimulatorPeerId); w.Byte(VictimPeerId);
        w.Int(AuthorityRevision);
        w.Int(LevelId); w.Int(InstanceId);
        w.Byte(HurtboxIndex); w.Byte(FightType);
        w.Vec3(AdX, AdY, AdZ); w.Vec3(BdX, BdY, BdZ); w.Vec3(PX, PY, PZ);
        w.Bool(HasFinal); if (HasFinal) Final.Write(w);
        w.Byte(DefenseFlags);
        w.Int(ParryCheckLevel);
        w.Int(AttackLevel);
        w.Byte((byte)Path);
        w.Float(ImpactTime);
        w.Bool(HasNative);
        if (HasNative) Native.Write(w);
        w.Vec3(ParryDirX, ParryDirY, ParryDirZ);
        // A presence byte precedes the optional snapshot, which uses the full MonsterState layout.
        w.Bool(ImpactState != null);
        ImpactState?.Write(w);
        w.Int(AttackAnimHash);
        w.Float(AttackAnimTime);
        w.Float(ReachR);
        // ReachR is always written, and the two endpoints follow only when it is positive. Read
        // checks HasReach after reading ReachR to make the same decision.
        if (HasReach) { w.Vec3(ReachAX, ReachAY, ReachAZ); w.Vec3(ReachBX, ReachBY, ReachBZ); }
    }

    public static GhostHitMsg Read(NetReader r)
    {
        var m = default(GhostHitMsg);
        m.EncounterEpoch = r.ULong(); m.EncounterAttempt = r.UInt();
        m.HitId = r.UInt(); m.SimulatorPeerId = r.Byte(); m.VictimPeerId = r.Byte();
        m.AuthorityRevision = r.Int();
        m.LevelId = r.Int(); m.InstanceId = r.Int();
        m.HurtboxIndex = r.Byte(); m.FightType = r.Byte();
        r.Vec3(out m.AdX, out m.AdY, out m.AdZ); r.Vec3(out m.BdX, out m.BdY, out m.BdZ);
        r.Vec3(out m.PX, out m.PY, out m.PZ);
        m.HasFinal = r.Bool(); if (m.HasFinal) m.Final = FinalAttackInfoData.Read(r);
        m.DefenseFlags = r.Byte();
        m.ParryCheckLevel = r.Int();
        m.AttackLevel = r.Int();
        m.Path = (AttackPath)r.Byte();
        m.ImpactTime = r.Float();
        m.HasNative = r.Bool(); if (m.HasNative) m.Native = NativeAttackData.Read(r);
        r.Vec3(out m.ParryDirX, out m.ParryDirY, out m.ParryDirZ);
        if (r.Bool())
        {
            // A fresh MonsterState is allocated on each read, so messages never share a snapshot.
            m.ImpactState = new MonsterState();
            m.ImpactState.ReadInto(r);
        }
        m.AttackAnimHash = r.Int();
        m.AttackAnimTime = r.Float();
        m.ReachR = r.Float();
        if (m.HasReach) { r.Vec3(out m.ReachAX, out m.ReachAY, out m.ReachAZ); r.Vec3(out m.ReachBX, out m.ReachBY, out m.ReachBZ); }
        // Rejects trailing bytes, a zero HitId, a negative or non-finite animation time, peer ids
        // at or above MaxPeers, a negative revision or instance, paths past SpearThrust, and
        // non-finite vectors or nested damage. It also rejects an impact time that is non-finite
        // or negative other than -1, so -0.5 fails. An impact snapshot is allowed only for the
        // same instance, on a melee hit that has an impact time, with finite position and yaw.
        if (r.Remaining != 0 ||
            m.HitId == 0 || !float.IsFinite(m.AttackAnimTime) || m.AttackAnimTime < 0 ||
            m.SimulatorPeerId >= NetMessages.MaxPeers || m.VictimPeerId >= NetMessages.MaxPeers ||
            m.AuthorityRevision < 0 || m.InstanceId < 0 || m.Path > AttackPath.SpearThrust ||
            !float.IsFinite(m.ImpactTime) || (m.ImpactTime < 0 && m.ImpactTime != NoImpactTime) ||
            !float.IsFinite(m.AdX) || !float.IsFinite(m.AdY) || !float.IsFinite(m.AdZ) ||
            !float.IsFinite(m.BdX) || !float.IsFinite(m.BdY) || !float.IsFinite(m.BdZ) ||
            !float.IsFinite(m.PX) || !float.IsFinite(m.PY) || !float.IsFinite(m.PZ) ||
            !float.IsFinite(m.ParryDirX) || !float.IsFinite(m.ParryDirY) || !float.IsFinite(m.ParryDirZ) ||
            (m.HasNative && !m.Native.IsFinite) || (m.HasFinal && !m.Final.IsFinite) ||
            (m.ImpactState != null && (m.ImpactState.InstanceId != m.InstanceId ||
                !m.HasImpactTime || m.Path != AttackPath.Melee ||
                !float.IsFinite(m.ImpactState.X) || !float.IsFinite(m.ImpactState.Y) ||
                !float.IsFinite(m.ImpactState.Z) || !float.IsFinite(m.ImpactState.Yaw))))
            throw new FormatException("Invalid ghost hit");
        return m;
    }
}
public struct GhostHitResultMsg
{
    public uint HitId;
    public byte SimulatorPeerId;
    public byte VictimPeerId;
    public int LevelId, InstanceId;
    public int AuthorityRevision;
    // Echoed from the request so the simulator can match it to its own pending hit.
    public ulong EncounterEpoch;
    public uint EncounterAttempt;
    public byte FightType;
    public AttackPath Path;
    public byte HurtboxIndex;
    /// <summary>
    /// Only melee hits with fight type 1 or 4 qualify, and Read rejects every other pair; for
    /// example, fight type 4 on a non-melee path fails.
    /// </summary>
    public static bool IsReaction(byte fightType, AttackPath path) =>
        path == AttackPath.Melee && (fightType == 1 || fightType == 4); // Normal / Guard

    public void Write(NetWriter w)
    {
        // Wire order differs from field order: the ids and revision come before the encounter
        // identity, followed by fight type, path and hurtbox.
        w.Byte((byte)NetMsg.GhostHitResult);
        w.UInt(HitId); w.Byte(SimulatorPeerId); w.Byte(VictimPeerId);
        w.Int(LevelId); w.Int(InstanceId); w.Int(AuthorityRevision);
        w.ULong(EncounterEpoch); w.UInt(EncounterAttempt);
        w.Byte(FightType); w.Byte((byte)Path); w.Byte(HurtboxIndex);
    }

    public static GhostHitResultMsg Read(NetReader r)
    {
        var m = default(GhostHitResultMsg);
        m.HitId = r.UInt(); m.SimulatorPeerId = r.Byte(); m.VictimPeerId = r.Byte();
        m.LevelId = r.Int(); m.InstanceId = r.Int(); m.AuthorityRevision = r.Int();
        m.EncounterEpoch = r.ULong(); m.EncounterAttempt = r.UInt();
        m.FightType = r.Byte(); m.Path = (AttackPath)r.Byte(); m.HurtboxIndex = r.Byte();
        // Besides the same size, HitId, peer, revision and instance checks as the ghost hit, a
        // result must name two different peers.
        if (r.Remaining != 0 || m.HitId == 0 ||
            m.SimulatorPeerId >= NetMessages.MaxPeers || m.VictimPeerId >= NetMessages.MaxPeers ||
            m.SimulatorPeerId == m.VictimPeerId || m.AuthorityRevision < 0 || m.InstanceId < 0 ||
            !IsReaction(m.FightType, m.Path))
            throw new FormatException("Invalid ghost hit result");
        return m;
    }
}

public struct ChatMsg
{
    public byte PeerId;
    public string Text;

    /// <summary>
    /// Text is written as given, without the clipping that MonsterFxMsg applies.
    /// </summary>
    public void Write(NetWriter w) { w.Byte((byte)NetMsg.Chat); w.Byte(PeerId); w.String(Text); }
    public static ChatMsg Read(NetReader r) => new() { PeerId = r.Byte(), Text = r.String() };
}

public struct PingMsg
{
    public float SendTime;
    // The sender's own measured round trip to the host, in ms (0 = none yet).
    public ushort RttMs;

    /// <summary>
    /// Ping and reply share one body and differ only in the type byte. Read therefore returns the
    /// same struct for both, and which one it was comes from the type byte already consumed.
    /// </summary>
    public void Write(NetWriter w, bool isPong = false)
    {
        w.Byte(isPong ? (byte)NetMsg.PingReply : (byte)NetMsg.Ping); w.Float(SendTime); w.UShort(RttMs);
    }

    public static PingMsg Read(NetReader r) => new() { SendTime = r.Float(), RttMs = r.UShort() };
}
