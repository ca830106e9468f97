/*
 * Mirrors a monster's cosmetic feedback between peers: its effects, weapon trails, one-shot sounds
 * and flying projectiles. On the side that owns a monster, detour bodies turn game events into
 * messages sent through the session. Effect spawns, scheduled attacks, delay-queue cancels,
 * action-group sounds, behaviour-tree sounds and bullet starts each become a message. On the
 * receiving side, messages are checked against the level, the authority table and the sending
 * peer. Timed items are queued in a schedule, offset against the replica's presentation clock, and
 * played from Tick. Projectiles are sampled at 15 Hz and replayed as pooled objects with their
 * collision and flight logic switched off. Sound and shot timestamps are shared between the
 * capture and presentation paths so that a replica's own copy and a relayed copy of the same cue
 * do not both play. Tick must run every frame, and a level change or session end clears all of
 * this state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AILimitCoop.Net;
using AILimitCoop.Util;
using BehaviorDesigner.Runtime.Tasks;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// <para>Cosmetic monster feedback: its swing effects, weapon trail, the one-shot
/// sounds it plays through its own action group, and its flying discs.</para>
///
/// <para>Every failure in this class is swallowed and counted, and a missing field only
/// ever produces a missing effect.</para>
/// </summary>
public sealed partial class MonsterFxSync
{
    /// <summary>Sample an outgoing projectile at most this often (15 Hz).</summary>
    private const float ProjectileSendInterval = 1f / 15f;

    /// <summary>End an outgoing projectile after this long even if it is still flying.</summary>
    private const float MaxProjectileLife = 12f;

    /// <summary>Bound on projectiles this side sends at once.</summary>
    private const int MaxOutgoing = 24;

    /// <summary>Bound on mirrored remote projectiles.</summary>
    private const int MaxMirrors = 32;

    /// <summary>
    /// A native shot of the replica this close to a mirror means the mirror is a duplicate.
    /// </summary>
    private const float NativeShotWindow = 0.6f;

    /// <summary>
    /// A charge time above this counts as a charged attack in OnAttack, which switches the trail
    /// offset from the attack delay to GoTime plus AirTime.
    /// </summary>
    private const float ChargeThreshold = 0.001f;

    /// <summary>
    /// Runtime that supplies the session, the authority table and the monster client used by every
    /// path below.
    /// </summary>
    private readonly CoopRuntime _rt;
    /// <summary>
    /// Received effects, sounds and trail windows wait here until they are due. Tick drains them
    /// into _due, which is cleared and refilled each tick rather than allocated.
    /// </summary>
    private readonly MonsterFxSchedule _schedule = new();
    private readonly List<FxItem> _due = new();

    /// <summary>DelayUtility instance → monster instance id (host mode).</summary>
    private readonly Dictionary<IntPtr, int> _delayOwners = new();

    /// <summary>Monsters with a cancellable attack in flight (host mode).</summary>
    private readonly HashSet<int> _cancellable = new();

    /// <summary>Parent transforms already resolved, keyed by path (client mode).</summary>
    private readonly Dictionary<(int Instance, string Path), Transform> _parents = new();

    /// <summary>
    /// Level seen by the last Tick. It starts at -1, so the first Tick that sees a real level id
    /// also runs Reset.
    /// </summary>
    private int _levelId = -1;
    /// <summary>
    /// Stays set for the lifetime of the object, so Fail logs only the first failure even across
    /// Reset.
    /// </summary>
    private bool _failureLogged;

    /// <summary>
    /// Set while a replicated sound is being played, so <see cref="OnDo"/> does not treat
    /// it as a native one.
    /// </summary>
    private bool _presentingSound;

    /// <summary>
    /// Decides from a delegate's method pointer whether a DoSound action is a sound. MethodName is
    /// how it reads the method's name.
    /// </summary>
    private readonly SoundDelegateFilter _soundFilter;

    /// <summary>(monster, AudioType) → time relayed or replicated here; one cue per sound.</summary>
    private readonly Dictionary<(int Instance, int Audio), float> _relayedSoundAt = new();
    /// <summary>
    /// When a replica last played a sound natively. Present checks it so that a relay arriving
    /// within 0.35 s of that native sound is skipped.
    /// </summary>
    private readonly Dictionary<(int Instance, int Audio), float> _nativeSoundAt = new();
    /// <summary>
    /// When a behaviour-tree sound was last sent per monster and audio type, so two tree tasks
    /// firing together send one message.
    /// </summary>
    private readonly Dictionary<(int Instance, int Audio), float> _treeSoundAt = new();

    /// <summary>
    /// Public counters feeding Diagnostics; Reset does not clear them.
    /// </summary>
    public int SentEffects, SentAttacks, SentSounds, SentCancels, TreeSounds;
    public int Received, PlayedEffects, PlayedSounds, NoGroup, TrailChanges, Failures;
    public int DedupedSounds;
    public int LinePathsStarted;

    public MonsterFxSync(CoopRuntime rt)
    {
        _rt = rt;
        // Every incoming monster-fx message enters through Receive, on both host and client.
        rt.Session.OnMonsterFx += Receive;
        // Ending a session releases mirrored objects and drops all queued and cached state, just
        // as a level change does.
        rt.Session.OnSessionEnded += _ => Reset();
        _soundFilter = new SoundDelegateFilter(MethodName);
        SeedSoundMethods();
    }

    // =========================================================================
    // host / helper: capture
    // =========================================================================

    private bool Enabled => CoopConfig.SyncEnemyEffects.Value && CoopConfig.SyncMonsters.Value
                            && _rt.GameActive && _rt.Session.IsConnected;

    /// <summary>True when this side owns the monster and somebody can receive its effects.</summary>
    private bool ShouldSend(int instance) =>
        instance >= 0
        && Enabled
        && !GameState.IsLoadingLevel
        && _rt.Authority.IsMine(instance)
        && !HelperRules.IsPrivateId(instance)
        && (_rt.Session.IsClient || _rt.Session.MonsterRecipientCount(GameState.CurrentLevelId) > 0);

    /// <summary>
    /// Monster.PlayEffect detour body. The host already ran its own copy; synchronous
    /// gameplay side effects do not travel.
    /// </summary>
    public void OnEffect(Monster monster, Param param)
    {
        try
        {
            // Both arguments come from the game's call. A null one simply means no effect is
            // mirrored.
            if (monster == null || param == null) return;
            int instance = GameState.MonsterInstanceId(monster);
            if (!ShouldSend(instance)) return;

            string name = param.StringParam;
            Transform parent = param.TransformInst;
            if (string.IsNullOrEmpty(name) || !parent.Alive()) return;

            // The parent is sent as a name path relative to the monster root, because transforms
            // cannot cross the wire; FindParent resolves it again on the replica. A Hand under
            // Root/Arm becomes "Arm/Hand".
            string path = PathUnder(parent, monster.transform);
            if (path == null) return; // not under the monster root

            var msg = NewMsg(MonsterFxKind.Effect, instance);
            msg.Effect = name;
            msg.HasParent = true;
            msg.Parent = path;
            var p = param.Position;
            var r = param.Rotation;
            var s = param.Scale;
            // Placement layout is position in 0–2, rotation in 3–5 and scale in 6–8. Present reads
            // the same indices back into PlayEffect.
            msg.Placement[0] = p.x; msg.Placement[1] = p.y; msg.Placement[2] = p.z;
            msg.Placement[3] = r.x; msg.Placement[4] = r.y; msg.Placement[5] = r.z;
            msg.Placement[6] = s.x; msg.Placement[7] = s.y; msg.Placement[8] = s.z;
            // The world-space flag and its delay are forwarded unchanged as PlayEffect's bWorld
            // and fWorldDelay on the receiving side.
            msg.World = param.BoolParam2;
            msg.WorldDelay = param.FloatParam1;

            _rt.Session.SendMonsterFx(msg);
            SentEffects++;
        }
        catch (Exception ex)
        {
            Fail("effect capture", ex);
        }
    }

    /// <summary>
    /// <see cref="MonsterActionGroupParent.BeginAction"/> detour body: the attack has just
    /// been scheduled on the host's own delay queue, and the weapon-trail windows are known.
    /// </summary>
    public void OnAttack(MonsterActionGroupParent group, GameDef.ActionGroupDefine define)
    {
        try
        {
            if (group == null || define == null) return;
            Monster monster = group._Owner;
            if (monster == null) return;
            int instance = GameState.MonsterInstanceId(monster);
            if (!ShouldSend(instance)) return;

            var msg = NewMsg(MonsterFxKind.Attack, instance);
            Il2CppSystem.Collections.Generic.List<GameDef.WeaponTrailInfo> trails =
                define.WeapontrailInfo;
            // Each trail becomes (index, start, duration, speed). Start is measured from the
            // attack's scheduling. Trails beginning in the ready phase use their own Start; the
            // others are pushed back by the charge or attack delay.
            if (trails is { Count: > 0 })
            {
                // Trails that do not start with the ready phase are offset by the charge.
                bool offsets = define.GetChargetime(ActorDefine.ActorType.Monster) > ChargeThreshold
                               || define.NextCharge > 0;
                // Example: a charged attack with GoTime 0.4 and AirTime 0.2 gives an offset of
                // 0.6. A trail with Start 0.1, End 0.5 and ReadyBegin false is then sent as start
                // 0.7 with duration 0.4.
                float chargeOffset = offsets
                    ? define.GoTime + define.AirTime
                    : GameDef.GameDefConfigExtension.DelayTime_Attack(define);
                foreach (GameDef.WeaponTrailInfo w in Il2CppUtil.Each<GameDef.WeaponTrailInfo>(trails))
                {
                    // At most eight trails are sent per attack; later ones are skipped rather than
                    // ending the loop.
                    if (w == null || msg.Trails.Count >= 8) continue;
                    float start = w.Start + (w.ReadyBegin ? 0f : chargeOffset);
                    // Index and speed are clamped into a byte. A speed of zero or less becomes 1.
                    msg.Trails.Add(((byte)Math.Clamp(w.Index, 0, byte.MaxValue),
                                    start, w.End - w.Start,
                                    (byte)Math.Clamp(w.Speed > 0 ? w.Speed : 1, 1, byte.MaxValue)));
                }
            }

            try
            {
                DelayUtility du = monster.Machine?._DelayUtility;
                // Remembers which monster owns this delay queue so that OnCancel can map a cancel
                // back to an instance. This happens even when no message is sent below.
                if (du != null) _delayOwners[du.Pointer] = instance;
            }
            catch
            {
                // never fail the host's attack over it
            }

            // An attack without trails sends nothing and is not marked cancellable.
            if (msg.Trails.Count == 0) return;

            // Marking the monster cancellable lets exactly one Cancel message follow for it.
            _cancellable.Add(instance);
            _rt.Session.SendMonsterFx(msg);
            SentAttacks++;
        }
        catch (Exception ex)
        {
            Fail("attack capture", ex);
        }
    }

    /// <summary>
    /// <see cref="DelayUtility"/> cancel detour body: the delayed actions scheduled for this
    /// monster have been removed.
    /// </summary>
    public void OnCancel(DelayUtility delay)
    {
        try
        {
            if (delay == null) return;
            // Cancels on delay queues never seen in OnAttack or OnDo are ignored.
            if (!_delayOwners.TryGetValue(delay.Pointer, out int instance)) return;
            // Remove both tests and clears the flag. A second cancel with no new attack or delayed
            // sound in between therefore sends nothing.
            if (!_cancellable.Remove(instance)) return;
            if (!ShouldSend(instance)) return;
            _rt.Session.SendMonsterFx(NewMsg(MonsterFxKind.Cancel, instance));
            SentCancels++;
        }
        catch (Exception ex)
        {
            Fail("cancel capture", ex);
        }
    }

    /// <summary>
    /// Every message carries the current level and authority revision, along with the sender's
    /// realtime. Receive compares that time against the replica's presentation clock.
    /// </summary>
    private MonsterFxMsg NewMsg(MonsterFxKind kind, int instance) => new()
    {
        Kind = kind,
        InstanceId = instance,
        LevelId = GameState.CurrentLevelId,
        AuthorityRevision = _rt.Authority.Revision,
        Time = UnityEngine.Time.realtimeSinceStartup,
    };

    // =========================================================================
    // host / helper: sounds
    // =========================================================================

    private static string MethodName(IntPtr methodInfo)
    {
        // The IL2CPP runtime returns a pointer to the method's ANSI name. A zero pointer yields
        // null instead of a string.
        IntPtr p = IL2CPP.il2cpp_method_get_name(methodInfo);
        return p != IntPtr.Zero ? Marshal.PtrToStringAnsi(p) : null;
    }

    /// <summary>
    /// <see cref="MonsterActionGroupParent.DoSound"/> detour body. Queued sounds travel when
    /// they are scheduled so a cancel can remove a queued one.
    /// </summary>
    public bool OnDo(Monster monster, Il2CppSystem.Action<Param> action, float delay, Param param)
    {
        try
        {
            // The result is false only when a replica's own sound duplicates a relayed cue. Every
            // other path, failures included, returns true.
            if (action == null || param == null || monster == null || !_rt.Session.IsConnected)
                return true;
            if (!_soundFilter.IsSound(action.method_ptr, action.method))
                return true;
            int audio = (int)param.AudioType;
            // AudioType 0 is skipped as no sound.
            if (audio == 0) return true;

            int instance = GameState.MonsterInstanceId(monster);
            if (instance < 0) return true;

            // On a replica this side never sends. It only deduplicates against relays and records
            // native plays.
            if (RemoteMonsterRegistry.IsRemote(monster.Pointer))
            {
                // Calls made from Present while _presentingSound is set, and delayed native
                // sounds, are neither deduplicated nor recorded.
                if (_presentingSound || delay > 0f) return true;

                // A native sound right after our relay for the same monster is the same cue.
                float now = UnityEngine.Time.realtimeSinceStartup;
                // Example: a relay presented at 10.00 and a native call at 10.20 fall inside 0.35
                // s, so the native one is counted and refused. The same native call at 10.40 plays
                // and is recorded.
                if (MonsterSoundRules.IsDuplicate(_relayedSoundAt, (instance, audio), now, 0.35f))
                {
                    DedupedSounds++;
                    return false;
                }

                // Recorded so that a relay presented shortly afterwards is skipped in Present.
                _nativeSoundAt[(instance, audio)] = now;
                return true;
            }

            if (!ShouldSend(instance)) return true;

            var msg = NewMsg(MonsterFxKind.Attack, instance);
            // A negative delay is sent as 0. The audio source index is converted to its wire form.
            msg.Sounds.Add((audio, Math.Max(0f, delay), MonsterSoundRules.WireSource(param.AudioSourceIndex)));
            // Only delayed sounds can still be cancelled, so only they register the delay queue
            // and the cancellable flag.
            if (delay > 0f)
            {
                try
                {
                    DelayUtility du = monster.Machine?._DelayUtility;
                    if (du != null) _delayOwners[du.Pointer] = instance;
                }
                catch
                {
                    // never fail the host's sound over it
                }
                _cancellable.Add(instance);
            }

            _rt.Session.SendMonsterFx(msg);
            SentSounds++;
        }
        catch (Exception ex)
        {
            Fail("sound capture", ex);
        }

        return true;
    }

    /// <summary>AudioTaskBase.OnStart detour body: the behavior-tree sound event.</summary>
    public void OnTreeAudio(EventPlayAudio task)
    {
        try
        {
            if (task == null || !_rt.Session.IsConnected) return;

            string clip = task.AudioType;
            // Parsing is case-sensitive because ignoreCase is false; names that do not parse, and
            // None, send nothing.
            if (string.IsNullOrEmpty(clip) || !Enum.TryParse(clip, false, out GameDef.AudioType audioType)
                || audioType == GameDef.AudioType.None)
            {
                return;
            }

            GameObject go = task.gameObject;
            if (go == null) return;
            Monster monster = go.GetComponentInParent<Monster>();
            // The monster is the nearest ancestor Monster of the task's object. NPCs are excluded.
            if (monster == null || GameState.IsNpc(monster)) return;

            int instance = GameState.MonsterInstanceId(monster);
            if (!ShouldSend(instance)) return;

            // A tree with two EventPlayAudio tasks firing in a frame would play twice
            // on the far side; deliver the first inside a small window instead.
            float now = UnityEngine.Time.realtimeSinceStartup;
            // Example: two tasks with the same audio at 5.00 and 5.05 fall within 0.1 s, so only
            // the first is sent. A third at 5.20 is sent again.
            if (MonsterSoundRules.IsDuplicate(_treeSoundAt, (instance, (int)audioType), now, 0.1f)) return;
            _treeSoundAt[(instance, (int)audioType)] = now;

            var msg = NewMsg(MonsterFxKind.Attack, instance);
            // Tree sounds always go out with no delay and source 0.
            msg.Sounds.Add(((int)audioType, 0f, (byte)0));
            _rt.Session.SendMonsterFx(msg);
            TreeSounds++;
        }
        catch (Exception ex)
        {
            Fail("tree sound capture", ex);
        }
    }

    // =========================================================================
    // client: receive and present
    // =========================================================================

    private void Receive(MonsterFxMsg msg)
    {
        try
        {
            // Messages arriving during a load, for another level, or for a monster this side owns
            // are dropped.
            if (!Enabled || GameState.IsLoadingLevel) return;
            if (msg.LevelId != GameState.CurrentLevelId) return;
            if (_rt.Authority.IsMine(msg.InstanceId)) return;
            // Only the peer that currently owns the monster is listened to. Messages still in
            // flight from an earlier owner after a handover are dropped here.
            if (_rt.Authority.OwnerOf(msg.InstanceId) != msg.SimulatorPeerId) return; // stale owner
            RemoteMonster rm = _rt.MonsterClient.GetControlled(msg.InstanceId);
            if (rm == null) return;
            // Projectiles skip the schedule. They go straight into the mirror table, which
            // TickMirrors samples against the monster clock.
            if (msg.Kind == MonsterFxKind.Projectile)
            {
                ReceiveProjectile(msg);
                Received++;
                return;
            }

            // Until a state has been presented there is no monster clock to offset against.
            float clock = rm.PresentationClock;
            // Example: a message stamped 100.0 against a presentation clock of 99.8 gives an
            // offset of 0.2. Before any state has been presented the clock is not finite, so the
            // configured interpolation delay is used instead.
            float clockOffset = float.IsFinite(clock)
                ? msg.Time - clock
                : CoopConfig.InterpolationDelay.Value;
            _schedule.Add(msg, UnityEngine.Time.realtimeSinceStartup, clockOffset);
            Received++;
        }
        catch (Exception ex)
        {
            Fail("receive", ex);
        }
    }

    /// <summary>
    /// Reverse lookup from a pooled game object to the pool address that made it, cached
    /// until the next reset.
    /// </summary>
    internal string PoolAddressOf(GameObject go)
    {
        // Misses are cached too, as null. An object with no known pool is not rescanned until
        // Reset clears the cache.
        if (_addresses.TryGetValue(go.Pointer, out string cached)) return cached;

        string found = null;
        var pools = AddressGameObjectPool.Instance?._AddressPoolList;
        if (pools != null)
        {
            // Linear scan of every pool and every object in it, stopping at the first match by
            // native pointer.
            foreach (var kv in pools)
            {
                Il2CppSystem.Collections.Generic.List<GameObject> list = kv.Value;
                if (list == null) continue;
                for (int i = 0; i < list.Count && found == null; i++)
                {
                    if (list[i] != null && list[i].Pointer == go.Pointer) found = kv.Key;
                }
                if (found != null) break;
            }
        }

        _addresses[go.Pointer] = found;
        return found;
    }
    private readonly Dictionary<IntPtr, string> _addresses = new();

    // =========================================================================
    // disc projectiles
    // =========================================================================

    private sealed class Outgoing
    {
        /// <summary>
        /// Id comes from _nextProjectileId and is unique only per sending side. Receivers therefore
        /// key mirrors by sender and id together.
        /// </summary>
        public int Id;
        public int Instance;
        public Bullets.BulletFactory Factory;
        public GameObject Object;
        /// <summary>
        /// Earliest realtime for the next Move sample; it is advanced by 1/15 s after each send.
        /// </summary>
        public float NextSend;
        public float StartedAt;
        /// <summary>
        /// Last sampled world position. HasPos says whether it is valid, and only a valid one is
        /// recorded as a landing.
        /// </summary>
        public Vector3 LastPos;
        public bool HasPos;
    }

    private sealed class Mirror
    {
        /// <summary>
        /// Sending peer; together with Id it forms the key in _mirrors.
        /// </summary>
        public byte Sim;
        public int Id, Instance;
        public string Address;
        public readonly ProjectileTrack Track = new();

        public GameObject Object;
        /// <summary>
        /// Requested means a pool request was issued. Gone means the flight was released or could
        /// not start; a late pool callback checks it and hands the object straight back.
        /// </summary>
        public bool Requested, Gone;
        public float RequestedAt;
        public float ShownAt;
        /// <summary>
        /// Holds the converted IL2CPP delegate for the pending pool request, so a reference to it
        /// exists until the mirror is dropped.
        /// </summary>
        public Il2CppSystem.Action<GameObject, Il2CppSystem.Object> Callback;
        /// <summary>
        /// Only components that were enabled when the mirror spawned are listed here, so
        /// ReleaseMirror re-enables exactly those.
        /// </summary>
        public readonly List<Behaviour> DisabledBehaviours = new();
        public readonly List<Collider> DisabledColliders = new();
    }

    private readonly List<Outgoing> _outgoing = new();
    private readonly Dictionary<(byte Sim, int Id), Mirror> _mirrors = new();

    /// <summary>
    /// Mirrors reaped in the current tick. Holding this as a field and clearing it
    /// keeps the drain path allocation-free.
    /// </summary>
    private readonly List<(byte Sim, int Id)> _mirrorScratch = new();

    /// <summary>When a remote monster's replica last fired its own projectile, by instance id.</summary>
    private readonly Dictionary<int, float> _nativeReplicaShots = new();

    /// <summary>
    /// Projectile counters for Diagnostics: sent starts, spawned mirrors, mirrors dropped as
    /// duplicates, and starts skipped for lack of a pool address.
    /// </summary>
    public int SentProjectiles, Mirrored, Deduped, UnknownAddress;

    public void OnBulletStart(Bullets.BulletFactory factory)
    {
        try
        {
            if (factory == null) return;

            // Bullets whose owner is not a Monster are ignored.
            Monster monster = factory.__Owner_k__BackingField?.TryCast<Monster>();
            if (monster == null) return;
            int instance = GameState.MonsterInstanceId(monster);
            if (instance < 0) return;

            // A replica's own shot: remember it so a mirror of the same shot is dropped.
            if (RemoteMonsterRegistry.IsRemote(monster.Pointer))
            {
                // A replica firing natively only stamps the time; TickMirrors uses it to drop a
                // mirror of the same shot.
                _nativeReplicaShots[instance] = UnityEngine.Time.realtimeSinceStartup;
                return;
            }

            // At most 24 projectiles are tracked at once; further starts are not sent at all.
            if (!ShouldSend(instance) || _outgoing.Count >= MaxOutgoing) return;

            GameObject go = factory._BulletObject_k__BackingField;
            if (!go.Alive()) return;

            string addr = PoolAddressOf(go);
            // Without a pool address the far side could not spawn a copy, so the shot is only
            // counted.
            if (string.IsNullOrEmpty(addr))
            {
                UnknownAddress++;
                return;
            }

            float now = UnityEngine.Time.realtimeSinceStartup;
            // The first Move is due one send interval after the start.
            var outgoing = new Outgoing
            {
                Id = ++_nextProjectileId,
                Instance = instance,
                Factory = factory,
                Object = go,
                StartedAt = now,
                NextSend = now + ProjectileSendInterval,
            };
            _outgoing.Add(outgoing);
            // Only the Start message carries the pool address; Move and End send an empty string.
            SendProjectile(outgoing, ProjectilePhase.Start, addr);
            SentProjectiles++;
        }
        catch (Exception ex)
        {
            Fail("projectile capture", ex);
        }
    }

    /// <summary>
    /// Pre-incremented, so the first id is 1. Reset does not rewind it, so ids keep growing for the
    /// object's lifetime.
    /// </summary>
    private int _nextProjectileId;

    /// <summary>Where outgoing projectiles ended, kept for <see cref="LandingMemory"/> seconds.</summary>
    private readonly List<(Vector3 Pos, float At)> _landings = new();

    /// <summary>How long a landing position still counts as a projectile origin.</summary>
    private const float LandingMemory = 1.5f;

    /// <summary>
    /// Fills the list with the positions of this side's projectiles still in flight, plus the
    /// landing spots of those that ended within LandingMemory. The list is cleared first.
    /// </summary>
    public void CollectProjectileOrigins(List<(float X, float Y, float Z)> into, float now)
    {
        into.Clear();

        // In the air, where it currently is.
        foreach (Outgoing o in _outgoing)
        {
            if (o.HasPos) into.Add((o.LastPos.x, o.LastPos.y, o.LastPos.z));
        }

        // The loop walks backwards so that RemoveAt does not skip entries. Example: a landing at
        // 10.0 is still listed at now = 11.4 and pruned at 11.6.
        for (int i = _landings.Count - 1; i >= 0; i--)
        {
            if (now - _landings[i].At > LandingMemory) { _landings.RemoveAt(i); continue; }
            Vector3 p = _landings[i].Pos;
            into.Add((p.x, p.y, p.z));
        }
    }

    public void Tick(float now)
    {
        // A level change drops every flight, mirror, queued item and cache before anything else
        // runs this tick.
        int level = GameState.CurrentLevelId;
        if (level != _levelId)
        {
            _levelId = level;
            Reset();
        }

        // Outgoing flights are handled before mirrors and queued items, and each step runs only
        // when it has work.
        if (_outgoing.Count > 0) TickOutgoing(now);
        if (_mirrors.Count > 0) TickMirrors(now);

        if (_schedule.Pending == 0) return;
        // When syncing has been switched off or the session dropped, pending items are discarded
        // instead of played later.
        if (!Enabled)
        {
            _schedule.Clear();
            return;
        }

        _due.Clear();
        _schedule.Due(now, _due);
        foreach (FxItem item in _due) Present(item);
    }

    private void Present(FxItem item)
    {
        try
        {
            RemoteMonster rm = _rt.MonsterClient.GetControlled(item.Instance);
            // If the replica is gone or dead, Forget drops the rest of its queued items as well as
            // this one.
            if (rm == null || !rm.Monster.Alive())
            {
                _schedule.Forget(item.Instance);
                return;
            }

            Monster m = rm.Monster;
            // A hidden monster shows nothing; a trail stop still runs so no trail is left
            // rendering on it.
            if (item.Action != FxAction.TrailStop && m.IsHide())
            {
                return;
            }

            switch (item.Action)
            {
                case FxAction.Effect:
                {
                    // An empty path resolves to the monster root. An unresolvable path skips the
                    // effect.
                    Transform parent = FindParent(rm, item.Msg.Parent);
                    if (parent == null) return;

                    float[] p = item.Msg.Placement;
                    // Delay 0 because the schedule already applied the timing; pIsSetData is
                    // passed as false.
                    m.PlayEffect(delay: 0f, pEffectPath: item.Msg.Effect, parent: parent,
                        pos: new Vector3(p[0], p[1], p[2]),
                        rot: new Vector3(p[3], p[4], p[5]),
                        scale: new Vector3(p[6], p[7], p[8]),
                        pIsSetData: false, bWorld: item.Msg.World,
                        fWorldDelay: item.Msg.WorldDelay);
                    PlayedEffects++;
                    break;
                }

                case FxAction.Sound:
                {
                    MonsterActionGroupParent g = null;
                    try
                    {
                        // The cached current group is preferred; otherwise the game's getter is
                        // cast. A failure leaves g null and is counted as NoGroup.
                        g = m.CurrentActionGroup
                            ?? m.GetCurrentActionGroup()?.TryCast<MonsterActionGroupParent>();
                    }
                    catch
                    {
                        // the count below says why
                    }
                    if (g == null)
                    {
                        NoGroup++;
                        return;
                    }

                    int sources = 0;
                    // Number of audio sources on the replica, 0 if they cannot be read.
                    // ReplicaSource maps the sent index onto it.
                    try { sources = m.GetAudioSources()?.Length ?? 0; } catch { }

                    (int audio, float _, byte source) = item.Msg.Sounds[item.Index];
                    float now = UnityEngine.Time.realtimeSinceStartup;
                    // If the replica already played this audio natively within 0.35 s, the relay
                    // is dropped.
                    if (MonsterSoundRules.IsDuplicate(_nativeSoundAt, (item.Instance, audio), now, 0.35f))
                    {
                        DedupedSounds++;
                        return;
                    }

                    // Recorded before playing so that OnDo refuses the replica's own copy of this
                    // cue if it follows within 0.35 s.
                    _relayedSoundAt[(item.Instance, audio)] = now;

                    // While this flag is set, OnDo's replica branch returns at once for this call.
                    // The finally clause clears it even if DoSound throws.
                    _presentingSound = true;
                    try
                    {
                        g.DoSound((GameDef.AudioType)audio,
                                  fDelay: 0f,
                                  audioSourceIndex: MonsterSoundRules.ReplicaSource(source, sources));
                    }
                    finally
                    {
                        _presentingSound = false;
                    }
                    PlayedSounds++;
                    break;
                }

                case FxAction.TrailStart:
                case FxAction.TrailStop:
                {
                    // Trail speed is the fourth tuple field of the sent trail; an item without a
                    // message uses speed 1.
                    SetTrail(m, item.Group, item.Action == FxAction.TrailStart,
                             item.Msg == null ? 1 : item.Msg.Trails[item.Index].Item4);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Fail($"present {item.Action}", ex);
        }
    }

    private void SetTrail(Monster m, int groupIndex, bool start, int speed)
    {
        Il2CppSystem.Collections.Generic.List<WeaponTrailGroup> groups =
            m.CurrentActionGroup?._WeaponTrailGroups;
        // The group index counts into the replica's current action group. An index out of range
        // does nothing.
        if (groups == null || groupIndex < 0 || groupIndex >= groups.Count) return;

        Il2CppSystem.Collections.Generic.List<WeaponTrailInfo> infos =
            groups[groupIndex]?.WeaponTrailInfos;
        if (infos == null) return;

        foreach (WeaponTrailInfo info in Il2CppUtil.Each<WeaponTrailInfo>(infos))
        {
            if (info == null) continue;
            // Each trail gets its own try, so one failing trail does not stop the rest of the
            // group.
            try
            {
                if (start) info.TrailStart(speed);
                else info.TrailStop(false);
                TrailChanges++;
            }
            catch (Exception ex)
            {
                Fail("trail", ex);
            }
        }
    }

    private Transform FindParent(RemoteMonster rm, string path)
    {
        Transform root = rm.Monster.transform;
        if (string.IsNullOrEmpty(path)) return root;

        // Cached per monster and path. A cached transform that has since been destroyed falls
        // through to a fresh Find.
        if (_parents.TryGetValue((rm.InstanceId, path), out Transform cached) && cached.Alive())
            return cached;

        Transform found = root.Find(path);
        // Only live results are cached, so a path that is not found is searched again on every
        // call.
        if (found.Alive()) _parents[(rm.InstanceId, path)] = found;
        return found.Alive() ? found : null;
    }

    // =========================================================================
    // disc replica
    // =========================================================================

    /// <summary>
    /// The path of a transform below the monster root, walking up its ancestry;
    /// null when it is not under the root.
    /// </summary>
    internal static string PathUnder(Transform t, Transform root)
    {
        // Builds the path by walking parent links upward and collecting names until the root is
        // reached. At most 64 levels are walked; a transform outside the root, or deeper than
        // that, yields null.
        if (root == null) return null;
        var parts = new List<string>();
        for (int i = 0; t != null && i < 64; i++, t = t.parent)
        {
            // Names were collected leaf first, so they are reversed before joining. A transform
            // that is the root itself gives an empty path, which FindParent maps back to the root.
            if (t.Pointer == root.Pointer) { parts.Reverse(); return string.Join("/", parts); }
            parts.Add(t.name);
        }
        return null;
    }

    private void TickOutgoing(float now)
    {
        // The loop runs backwards because ended flights are removed in place.
        for (int i = _outgoing.Count - 1; i >= 0; i--)
        {
            Outgoing o = _outgoing[i];
            bool alive;
            try
            {
                // A flight ends when its object is destroyed or inactive, when it has flown 12 s,
                // or when the factory now holds a different object. It also ends once this side
                // may no longer send for the monster.
                alive = o.Object.Alive() && o.Object.activeInHierarchy
                        && now - o.StartedAt < MaxProjectileLife
                        && o.Factory._BulletObject_k__BackingField?.Pointer == o.Object.Pointer
                        && ShouldSend(o.Instance);
            }
            catch
            {
                // Any exception while checking treats the flight as ended.
                alive = false;
            }

            if (alive)
            {
                // Position is sampled every tick, not only on sends, so LastPos is as fresh as
                // possible when the flight ends.
                try { o.LastPos = o.Object.transform.position; o.HasPos = true; }
                catch { }
            }
            else
            {
                // The last known position becomes a landing for CollectProjectileOrigins. A flight
                // that never got a position leaves none.
                if (o.HasPos) _landings.Add((o.LastPos, now));
                SendProjectile(o, ProjectilePhase.End);
                _outgoing.RemoveAt(i);
                continue;
            }

            // Example: at 15 Hz, a flight started at 10.000 sends Moves no earlier than 10.067,
            // 10.133, and so on, each scheduled from the tick that sent the last one.
            if (now >= o.NextSend)
            {
                o.NextSend = now + ProjectileSendInterval;
                SendProjectile(o, ProjectilePhase.Move);
            }
        }
    }

    private void SendProjectile(Outgoing o, ProjectilePhase phase, string address = null)
    {
        try
        {
            // Nothing is sent while disconnected, but the flight stays tracked.
            if (!_rt.Session.IsConnected) return;
            var msg = NewMsg(MonsterFxKind.Projectile, o.Instance);
            msg.ProjectileId = o.Id;
            msg.Phase = phase;
            msg.Effect = address ?? "";
            // End messages carry no pose; Start and Move carry world position and Euler angles in
            // Placement 0–5.
            if (phase != ProjectilePhase.End)
            {
                Transform t = o.Object.transform;
                Vector3 p = t.position;
                Vector3 r = t.eulerAngles;
                msg.Placement[0] = p.x; msg.Placement[1] = p.y; msg.Placement[2] = p.z;
                msg.Placement[3] = r.x; msg.Placement[4] = r.y; msg.Placement[5] = r.z;
            }
            _rt.Session.SendMonsterFx(msg);
        }
        catch (Exception ex)
        {
            Fail("projectile send", ex);
        }
    }

    private void ReceiveProjectile(MonsterFxMsg msg)
    {
        // Keyed by sender and id, since ids are only unique per sender.
        var key = (msg.SimulatorPeerId, msg.ProjectileId);
        _mirrors.TryGetValue(key, out Mirror mirror);

        if (msg.Phase == ProjectilePhase.Start)
        {
            // A repeated Start, or one beyond 32 mirrors, is ignored. Moves and Ends for an
            // unknown key are dropped at the next check.
            if (mirror != null || _mirrors.Count >= MaxMirrors) return;
            mirror = new Mirror { Sim = msg.SimulatorPeerId, Id = msg.ProjectileId,
                Instance = msg.InstanceId, Address = msg.Effect };
            mirror.Track.Add(msg.Time, msg.Placement);
            _mirrors[key] = mirror;
            return;
        }

        if (mirror == null) return;

        // Move adds a timed sample to the track; End only sets the end time, so a finished track
        // is detected against the monster clock.
        if (msg.Phase == ProjectilePhase.Move) mirror.Track.Add(msg.Time, msg.Placement);
        else mirror.Track.End = msg.Time;
    }

    private void TickMirrors(float now)
    {
        // Mirrors to remove are collected here and removed after the loop, because the dictionary
        // cannot change while it is being enumerated.
        _mirrorScratch.Clear();

        foreach (var kv in _mirrors)
        {
            Mirror mirror = kv.Value;
            try
            {
                RemoteMonster rm = _rt.MonsterClient.GetControlled(mirror.Instance);
                // Until the monster clock is established the track cannot be sampled.
                float monsterTime = rm?.PresentationClock ?? float.NaN;
                bool nativeShot = _nativeReplicaShots.TryGetValue(mirror.Instance, out float nativeAt);

                // A mirror is reaped when its monster is no longer controlled or its track has
                // finished at the monster's time. It is also reaped when a pool request has been
                // pending without an object for over 5 s; that also covers a mirror that could not
                // spawn.
                if (rm == null
                    || (float.IsFinite(monsterTime) && mirror.Track.Finished(monsterTime))
                    || (mirror.Requested && mirror.Object == null
                        && now - mirror.RequestedAt > 5f))
                {
                    _mirrorScratch.Add(kv.Key);
                    continue;
                }
                // Without a monster clock the track cannot be sampled, so the mirror simply waits.
                if (!float.IsFinite(monsterTime)) continue;

                if (!mirror.Requested)
                {
                    // Spawning waits until the monster clock reaches the first sample.
                    if (monsterTime < mirror.Track.Start) continue;

                    // The replica already fired its own shot; the mirror is superfluous.
                    if (nativeShot && now - nativeAt < NativeShotWindow)
                    {
                        Deduped++;
                        _mirrorScratch.Add(kv.Key);
                        continue;
                    }

                    SpawnMirror(mirror, now);
                    continue;
                }

                // The pool has not called back yet.
                if (mirror.Object == null) continue; // pool request still in flight
                if (!mirror.Object.Alive() || !mirror.Object.activeSelf)
                {
                    _mirrorScratch.Add(kv.Key);
                    continue;
                }

                // After showing, a native shot from 0.1 s before ShownAt up to 0.6 s after it also
                // drops the mirror. Example: shown at 20.0, a native shot at 19.95 or 20.3 drops
                // it; one at 19.8 does not.
                if (nativeShot && nativeAt >= mirror.ShownAt - 0.1f
                               && nativeAt - mirror.ShownAt < NativeShotWindow)
                {
                    Deduped++;
                    _mirrorScratch.Add(kv.Key);
                    continue;
                }

                // The spawned object follows the track sampled at the monster's presentation time,
                // not at realtime.
                if (mirror.Track.TryPose(monsterTime, out ProjectileTrack.Pose pose))
                {
                    Transform t = mirror.Object.transform;
                    t.position = Il2CppUtil.MakeVec3(pose.X, pose.Y, pose.Z);
                    t.eulerAngles = Il2CppUtil.MakeVec3(pose.Pitch, pose.Yaw, pose.Roll);
                }
            }
            catch (Exception ex)
            {
                Fail("projectile present", ex);
                // A mirror that throws is removed rather than retried every tick.
                _mirrorScratch.Add(kv.Key);
            }
        }

        foreach (var key in _mirrorScratch)
        {
            // Objects go back to the pool before their keys leave the table.
            if (_mirrors.TryGetValue(key, out Mirror m)) ReleaseMirror(m);
            _mirrors.Remove(key);
        }
    }

    private void SpawnMirror(Mirror mirror, float now)
    {
        // Requested is set first, so a failed spawn is never retried; the 5 s rule in TickMirrors
        // later reaps it.
        mirror.Requested = true;
        mirror.RequestedAt = now;

        AddressGameObjectPool pool = AddressGameObjectPool.Instance;
        // No pool, or no pose at the track start, marks the mirror Gone with nothing requested.
        if (pool == null || !mirror.Track.TryPose(mirror.Track.Start, out ProjectileTrack.Pose pose))
        {
            mirror.Gone = true;
            return;
        }

        // Wraps a managed lambda as an IL2CPP Action so the pool can call back with the spawned
        // object.
        mirror.Callback = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<GameObject, Il2CppSystem.Object>>(
            new Action<GameObject, Il2CppSystem.Object>((go, _) => OnMirrorSpawned(mirror, go)));

        // The rotation is passed as a filled IL2CPP Nullable built from the first pose's Euler
        // angles; the scale argument is left empty.
        var rot = new Il2CppSystem.Nullable<Quaternion>
        {
            value = Quaternion.Euler(pose.Pitch, pose.Yaw, pose.Roll),
            hasValue = true,
        };

        pool.GetGameObject(mirror.Address,
            Il2CppUtil.MakeVec3(pose.X, pose.Y, pose.Z), rot,
            new Il2CppSystem.Nullable<Vector3>(), mirror.Callback, null);
    }

    /// <summary>True when the pointer is a live mirrored projectile object.</summary>
    public bool IsMirror(IntPtr ptr)
    {
        // A zero pointer never matches. Otherwise every mirror is scanned linearly for a live
        // object with this pointer.
        if (ptr == IntPtr.Zero) return false;
        foreach (Mirror m in _mirrors.Values)
        {
            if (m.Object != null && m.Object.Alive() && m.Object.Pointer == ptr) return true;
        }
        return false;
    }

    private void OnMirrorSpawned(Mirror mirror, GameObject go)
    {
        try
        {
            if (!go.Alive()) return;

            // The flight may have been released while the pool was allocating. In that case the
            // object goes straight back.
            if (mirror.Gone)
            {
                // The flight ended while the pool was allocating; nothing to play.
                AddressGameObjectPool.Instance?.ReleaseGameObject(go);
                return;
            }

            // A mirror is cosmetic: no collision, and no bullet or flight logic of its own.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            {
                if (c != null && c.enabled)
                {
                    c.enabled = false;
                    mirror.DisabledColliders.Add(c);
                }
            }

            // Bullet and FlyingObject components are disabled the same way, so the copy does not
            // move or hit on its own; TickMirrors places it instead.
            foreach (Bullet b in go.GetComponentsInChildren<Bullet>(true))
            {
                if (b != null && b.enabled)
                {
                    b.enabled = false;
                    mirror.DisabledBehaviours.Add(b);
                }
            }

            foreach (FlyingObject f in go.GetComponentsInChildren<FlyingObject>(true))
            {
                if (f != null && f.enabled)
                {
                    f.enabled = false;
                    mirror.DisabledBehaviours.Add(f);
                }
            }

            mirror.Object = go;
            // ShownAt anchors the post-spawn native-shot check in TickMirrors.
            mirror.ShownAt = UnityEngine.Time.realtimeSinceStartup;
            LinePathsStarted += StartLinePaths(go);
            Mirrored++;
        }
        catch (Exception ex)
        {
            Fail("projectile spawn", ex);
        }
    }

    /// <summary>Restore a mirror's components and return its object to the pool.</summary>
    private void ReleaseMirror(Mirror mirror)
    {
        // Gone is set first, so a pool callback still pending for this mirror returns its object
        // instead of showing it.
        mirror.Gone = true;
        GameObject go = mirror.Object;
        mirror.Object = null;
        // A mirror that never received an object, or whose object died, has nothing to restore.
        if (!go.Alive()) return;

        try
        {
            // Components are restored before the object returns to the pool, so the pool gets it
            // back in its original enabled state.
            foreach (Collider c in mirror.DisabledColliders)
            {
                if (c.Alive()) c.enabled = true;
            }
            foreach (Behaviour b in mirror.DisabledBehaviours)
            {
                if (b.Alive()) b.enabled = true;
            }
            mirror.DisabledColliders.Clear();
            mirror.DisabledBehaviours.Clear();
            StopLinePaths(go);

            // Only an object that is still active is handed back to the pool.
            if (go.activeSelf) AddressGameObjectPool.Instance?.ReleaseGameObject(go);
        }
        catch (Exception ex)
        {
            Fail("projectile release", ex);
        }
    }

    /// <summary>Start every enabled LineRenderPath in a freshly spawned projectile.</summary>
    internal static int StartLinePaths(GameObject go)
    {
        int n = 0;
        try
        {
            // Only active children are searched (includeInactive false), and only enabled paths
            // are started. The count returned includes any started before an exception.
            foreach (LineRenderPath lrp in go.GetComponentsInChildren<LineRenderPath>(false))
            {
                if (lrp == null || !lrp.enabled) continue;
                lrp.Init();
                n++;
            }
        }
        catch
        {
            // an absent component is a reason not to draw, nothing more
        }
        return n;
    }

    /// <summary>Stop every LineRenderPath in a projectile before it goes back to the pool.</summary>
    internal static void StopLinePaths(GameObject go)
    {
        try
        {
            if (!go.Alive()) return;
            // Inactive children are included here, so every path is stopped whether or not it was
            // started.
            foreach (LineRenderPath lrp in go.GetComponentsInChildren<LineRenderPath>(true))
            {
                if (lrp != null) lrp.Stop();
            }
        }
        catch
        {
            // an absent component is a reason not to draw, nothing more
        }
    }

    private void Reset()
    {
        // Mirrors are released back to the pool before the table is cleared, so no pooled object
        // stays out with its components disabled.
        foreach (Mirror m in _mirrors.Values) ReleaseMirror(m);
        _mirrors.Clear();
        // Outgoing flights are dropped without sending End messages.
        _outgoing.Clear();
        _landings.Clear();
        _addresses.Clear();
        _nativeReplicaShots.Clear();
        _schedule.Clear();
        _delayOwners.Clear();
        _cancellable.Clear();
        _parents.Clear();
        _relayedSoundAt.Clear();
        _nativeSoundAt.Clear();
        _treeSoundAt.Clear();
    }

    // =========================================================================
    // diagnostics
    // =========================================================================

    private void Fail(string where, Exception ex)
    {
        // Every failure is counted. Only the first over the object's lifetime is logged, because
        // _failureLogged is never cleared.
        Failures++;
        if (_failureLogged) return;
        _failureLogged = true;
        Log.Warn($"[EnemyFx] {where} failed once (cosmetic only, continuing): {ex.GetType().Name} {ex.Message}");
    }

    /// <summary>Counters for status output.</summary>
    public string Diagnostics =>
        $"enemyFx sent effects/attacks/cancels={SentEffects}/{SentAttacks}/{SentCancels} received={Received} " +
        $"played effects/sounds={PlayedEffects}/{PlayedSounds} trailChanges={TrailChanges} pending={_schedule.Pending} " +
        $"sounds(sent={SentSounds} tree={TreeSounds} played={PlayedSounds} noGroup={NoGroup} lateDropped={_schedule.LateSounds} " +
        $"cancelled={_schedule.CancelledSounds} deduped={DedupedSounds} soundMethods={_soundFilter.Cached}/{_soundFilter.Lookups}) " +
        $"linePaths={LinePathsStarted} " +
        $"dropped={_schedule.Dropped} cancelled={_schedule.Cancelled} projectiles sent/mirrored/deduped/unknown={SentProjectiles}/{Mirrored}/{Deduped}/{UnknownAddress} " +
        $"flying={_outgoing.Count} mirrors={_mirrors.Count} failures={Failures}";
}
