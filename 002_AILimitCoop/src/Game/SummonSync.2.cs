using System;
using System.Collections.Generic;
using BehaviorDesigner.Runtime;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Logic.RoguelikeAbility;

namespace AILimitCoop.Game;

/// <summary>
/// Shares summons: whatever a monster summons, and the helpers a player summons, are sent to
/// the other players, whose games spawn copies of them and remove those copies once the
/// summon is reported gone.
/// <para>
/// Identity. A summon shared from here gets an instance id from <see cref="SummonIdAllocator"/>:
/// the game's summon counter is set just before the spawn so the game hands out that id, and
/// restored afterwards.
/// </para>
/// </summary>
public sealed class SummonSync
{
    /// <summary>How long a summon copy may take to become an actor.</summary>
    public const float MirrorTimeout = 20f;

    /// <summary>How long a shared summon may take to appear before it counts as gone.</summary>
    public const float AppearTimeout = 20f;
    /// <summary>How long the copy may be missing after being seen before its gone is announced.</summary>
    public const float MissingSeconds = 2f;
    /// <summary>How long its HP may read 0 or less before its death is announced.</summary>
    public const float DeadSeconds = 12f;

    private const float CheckInterval = 0.5f;

    /// <summary>The instance id forced while a copy is being spawned here, 0 otherwise.</summary>
    public static int MirrorId { get; private set; }

    /// <summary>What the patch changed about the spawn it is letting through, undone after.</summary>
    public struct Call
    {
        public bool Forced;
        public int SavedCounter;
        public int Id;
        public bool Publish;
        public int Summoner;
        public int Level;
        public bool Helper;
    }

    private sealed class Own
    {
        public int Level;
        public float Created;
        public bool Seen;
        public bool Helper;
        /// <summary>The spawn order kept so it can be sent again after a reconnect.</summary>
        public SummonSpawnMsg Announced;
        public float MissingSince = -1f;
        public float DeadSince = -1f;
    }

    private readonly CoopRuntime _rt;
    private readonly SummonIdAllocator _ids = new(Environment.TickCount);
    private readonly Dictionary<int, Monster> _mirrors = new();
    private readonly Dictionary<int, float> _pending = new();
    private readonly HashSet<int> _cancelled = new();
    private readonly HashSet<nint> _dropped = new();
    private readonly Dictionary<int, Own> _own = new();
    private readonly List<SummonSpawnMsg> _waiting = new();
    private readonly HashSet<int> _unattributedLogged = new();
    private readonly HashSet<int> _helperIds = new();
    private readonly List<int> _scratch = new();
    private float _announceAt = -1f;
    private uint _generation;
    private float _nextCheck;

    public int Originated;
    public int Mirrored;
    public int MirrorFailed;
    public int GoneSent;
    public int GoneReceived;
    public int Suppressed;
    public int Unattributed;
    public int Received;
    public int HelpersOriginated;
    public int HelpersMirrored;
    public int HelpersRemoved;

    private bool _wasConnected;

    public SummonSync(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnSummonSpawn += Receive;
        rt.Session.OnPeerLeft += PeerLeft;
        rt.Session.OnSessionEnded += _ => EndSession();
    }

    private bool Enabled => CoopConfig.SyncMonsters.Value && _rt.Session.IsActive && _rt.GameActive;

    public bool IsMirror(int id) => _mirrors.ContainsKey(id) || _pending.ContainsKey(id);
    public bool IsOwn(int id) => _own.ContainsKey(id);

    /// <summary>Whether the id is one of the shared helpers of any player; everyone's know it.</summary>
    public bool IsSharedHelper(int id) => _helperIds.Count > 0 && SummonIds.IsBand(id) && _helperIds.Contains(id);

    /// <summary>How many shared helpers are known right now.</summary>
    public int SharedHelperCount => _helperIds.Count;

    /// <summary>The peer whose player the helper belongs to, 255 when it is no shared helper.</summary>
    public byte HelperOwnerOf(int id) => IsSharedHelper(id) ? (byte)SummonIds.PeerOf(id) : (byte)255;

    public string Describe() =>
        $"summons(originated={Originated} received={Received} mirrored={Mirrored} failed={MirrorFailed} goneSent={GoneSent} " +
        $"goneReceived={GoneReceived} suppressed={Suppressed} unattributed={Unattributed} live={_mirrors.Count}/{_own.Count} " +
        $"pending={_pending.Count} waiting={_waiting.Count} registry={_rt.Session.Summons.Count} delivered={_rt.Session.Summons.Sent} " +
        $"helpersOriginated={HelpersOriginated} helpersMirrored={HelpersMirrored} helpersRemoved={HelpersRemoved} helperIds={_helperIds.Count} " +
        $"registryHelpers={_rt.Session.Summons.HelperCount})";

    /// <summary>
    /// Before the game spawns a summon: decides whether it is let through, and forces the
    /// instance id of one that will be shared. Returns false for a summon whose monster is
    /// another game's, which comes from that game instead.
    /// </summary>
    public bool BeforeSpawn(int summonDefine, Il2CppSystem.Action<Monster> onSpawned,
        Il2CppSystem.Action<Monster> onBehaviour, int leaderId, out Call call)
    {
        call = default;

        // A copy being spawned here keeps the id it was shared under.
        if (MirrorId != 0)
        {
            Force(ref call, MirrorId);
            return true;
        }
        // With syncing off, no id is forced and nothing is published, so the game's own counter
        // runs untouched.
        if (!Enabled) return true;

        // A helper this game's player made belongs to the player, not to a monster: the
        // summoner field stays zero.
        if (IsHelperSpawn(summonDefine, onSpawned))
        {
            Force(ref call, _ids.Next(_rt.Session.LocalPeerId));
            call.Publish = true;
            call.Helper = true;
            call.Level = GameState.CurrentLevelId;
            return true;
        }

        // The summoner is looked for on the spawned callback first, then the behaviour callback,
        // and the leader id is the last resort.
        Monster summoner = SummonerOf(onSpawned) ?? SummonerOf(onBehaviour);
        if (!Il2CppUtil.Alive(summoner) && leaderId > 0)
            summoner = _rt.MonsterIndex.Find(leaderId);

        if (!Il2CppUtil.Alive(summoner) || GameState.IsNpc(summoner))
        {
            // No monster behind the call: every game spawns its own.
            Unattributed++;
            // Each summon define is logged once; later unattributed spawns of it only raise the
            // counter.
            if (_unattributedLogged.Add(summonDefine))
                Log.Info($"[Summon] summon define {summonDefine} has no monster behind it: each game spawns its own");
            return true;
        }

        int summonerId = GameState.MonsterInstanceId(summoner);
        // A negative id means the summoner has no usable instance id, so the summon is left to the
        // game and not shared.
        if (summonerId < 0) return true;

        // Returning false cancels the local spawn: the summon arrives as a copy from the game that
        // owns the summoner, and letting it through too would double it.
        if (!_rt.Authority.IsMine(summonerId))
        {
            Suppressed++;
            // Logs the first five suppressions, then every twentieth, so a summon-heavy fight does
            // not flood the log.
            if (Suppressed <= 5 || Suppressed % 20 == 0)
                Log.Info($"[Summon] monster {summonerId} is another game's here: its summon {summonDefine} comes from that game ({Suppressed} so far)");
            return false;
        }

        Force(ref call, _ids.Next(_rt.Session.LocalPeerId));
        call.Publish = true;
        call.Summoner = summonerId;
        call.Level = GameState.CurrentLevelId;
        return true;
    }

    private static void Force(ref Call call, int id)
    {
        // The next id the game hands out becomes id, and the use after is id + 1.
        call.Forced = true;
        call.Id = id;
        // The saved value must be read before it is overwritten, or Restore would put back the
        // forced value instead of the game's own.
        call.SavedCounter = LevelRoot.SummondActorIDUsed;
        // Setting the counter to id - 1 makes the game's next allocation return exactly id;
        // Restore puts the saved value back once the spawn returns. Example: for id 5000 the
        // counter is set to 4999.
        LevelRoot.SummondActorIDUsed = id - 1;
    }

    /// <summary>
    /// After the game spawned the summon: share it with the other players.
    /// </summary>
    public void AfterSpawn(ref Call call, int summonDefine, Vector3 position, Vector3 rotation,
        int leaderId, Il2CppSystem.Collections.Generic.List<int> companions, bool dontRemove)
    {
        if (!call.Publish) return;

        try
        {
            var msg = new SummonSpawnMsg
            {
                LevelId = call.Level,
                InstanceId = call.Id,
                SummonDefine = summonDefine,
                MonsterDefine = MonsterDefineOf(summonDefine),
                SummonerId = call.Summoner,
                LeaderId = leaderId,
                X = position.x, Y = position.y, Z = position.z,
                RotX = rotation.x, RotY = rotation.y, RotZ = rotation.z,
                Flags = dontRemove ? SummonFlags.NoRecord : SummonFlags.None,
            };
            if (call.Helper) msg.Flags |= SummonFlags.Helper;
            // At most 8 companions are sent; any beyond that are dropped from the message.
            if (companions != null)
                for (int i = 0; i < companions.Count && msg.Companions.Count < 8; i++)
                    msg.Companions.Add(companions[i]);

            // An invalid message is neither sent nor tracked in _own, so no gone is ever reported
            // for that id either.
            if (!msg.IsValid)
            {
                Log.Warn($"[Summon] summon {call.Id} of define {summonDefine} cannot be shared (invalid position)");
                return;
            }

            _own[call.Id] = new Own
            {
                Level = call.Level,
                Created = Time.realtimeSinceStartup,
                Helper = call.Helper,
                Announced = call.Helper ? msg : null,
            };
            if (call.Helper) _helperIds.Add(call.Id);
            _rt.Session.SendSummonSpawn(msg);

            if (call.Helper)
            {
                HelpersOriginated++;
                Log.Info($"[Helper] this player's helper {call.Id} (summon define {summonDefine}, monster define {msg.MonsterDefine}) " +
                         $"in level {call.Level}: shared with the other players");
            }
            else
            {
                Originated++;
                Log.Info($"[Summon] monster {call.Summoner} summoned {call.Id} (summon define {summonDefine}, monster define {msg.MonsterDefine}) " +
                         $"in level {call.Level}: shared with the other players");
            }
        }
        catch (Exception ex) { Log.Warn($"[Summon] sharing a summon failed: {ex.Message}"); }
    }

    /// <summary>
    /// Must run after every spawn that went through BeforeSpawn with Forced set, also when the
    /// spawn threw, or the game keeps allocating summon ids after the forced one. Forced is cleared
    /// first so a second call does nothing.
    /// </summary>
    public static void Restore(ref Call call)
    {
        if (!call.Forced) return;
        call.Forced = false;
        try { LevelRoot.SummondActorIDUsed = call.SavedCounter; } catch { }
    }

    /// <summary>
    /// Whether the spawn is a player's helper.
    /// </summary>
    private static bool IsHelperSpawn(int summonDefine, Il2CppSystem.Action<Monster> onSpawned)
    {
        int monsterDefine = MonsterDefineOf(summonDefine);
        // With a known monster define that alone decides; the summon define and the callback owner
        // are only consulted when the config gives 0.
        if (monsterDefine != 0) return HelperDefines.IsBlader(monsterDefine);

        // Without a monster define, the summon define or the callback's owner, the roguelike
        // ability, names the help.
        if (HelperDefines.IsBladerSummon(summonDefine)) return true;
        try
        {
            return ((Il2CppSystem.Delegate)onSpawned)?.m_target?.TryCast<RoguelikeAbilityCMDManage>() != null;
        }
        catch { return false; }
    }

    /// <summary>The monster define a summon define spawns, 0 when the config cannot say.</summary>
    private static int MonsterDefineOf(int summonDefine)
    {
        try { return GlobalConfig.ConfigData?.GetSummonedByID(summonDefine, null)?.ActorID ?? 0; }
        catch { return 0; }
    }

    /// <summary>
    /// The monster a spawn callback belongs to, read off the callback's target.
    /// </summary>
    public static Monster SummonerOf(Il2CppSystem.Action<Monster> callback)
    {
        if (callback == null) return null;
        try { return FromTarget(((Il2CppSystem.Delegate)callback).m_target, 0); }
        catch (Exception ex) { Log.Debug($"[Summon] reading a summon callback's owner: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Field offsets of the captured this are cached per IL2CPP class, with -1 for classes that
    /// have no such field, so the name lookup runs once per class.
    /// </summary>
    private static readonly Dictionary<nint, int> _thisOffsets = new();

    /// <summary>
    /// The target is a Monster, or an action group parent wrapping one; otherwise it is a
    /// compiler closure whose captured <c>this</c> is followed.
    /// </summary>
    private static unsafe Monster FromTarget(Il2CppSystem.Object target, int depth)
    {
        // Depth is capped at 2, so at most three targets are inspected along a closure chain.
        if (target == null || depth > 2) return null;

        var monster = target.TryCast<Monster>();
        if (monster != null) return monster;

        var group = target.TryCast<MonsterActionGroupParent>();
        if (group != null) return group._Owner;

        nint chain = target.Pointer;
        nint klass = IL2CPP.il2cpp_object_get_class(chain);
        if (klass == IntPtr.Zero) return null;

        if (!_thisOffsets.TryGetValue(klass, out int offset))
        {
            nint field = IL2CPP.il2cpp_class_get_field_from_name(klass, "<>4__this");
            offset = field == IntPtr.Zero ? -1 : (int)IL2CPP.il2cpp_field_get_offset(field);
            _thisOffsets[klass] = offset;
        }
        // Offset 0 or -1 means no usable field; 0 is rejected along with -1 because the object
        // header sits at offset 0.
        if (offset <= 0) return null;

        // Reads the raw pointer stored at the field's offset inside the closure object and follows
        // it as the next target.
        nint next = *(nint*)((nint)chain + offset);
        return next == IntPtr.Zero ? null : FromTarget(new Il2CppSystem.Object(next), depth + 1);
    }

    // ===================== receiving a summon =====================

    private void Receive(SummonSpawnMsg msg)
    {
        try
        {
            if (msg.Gone)
            {
                GoneReceived++;
                // A gone for a known helper id is treated as a helper removal even when the Helper
                // flag is not set on the message.
                if (msg.Helper || _helperIds.Contains(msg.InstanceId))
                {
                    _helperIds.Remove(msg.InstanceId);
                    HelpersRemoved++;
                    RemoveCopy(msg.InstanceId, "the helper's player left");
                    return;
                }
                RemoveCopy(msg.InstanceId, "its game reported it gone");
                return;
            }
            Received++;

            if (msg.Helper && msg.Simulator != _rt.Session.LocalPeerId) _helperIds.Add(msg.InstanceId);

            // After a reconnect this game's own announcements can come back; spawning a copy of
            // them would duplicate a summon this game already has.
            if (msg.Simulator == _rt.Session.LocalPeerId && _own.ContainsKey(msg.InstanceId))
                return; // our own, echoed back after a reconnect

            // Spawns for another level are dropped here; the host can queue them again from the
            // registry in LevelChanged.
            if (msg.LevelId != GameState.CurrentLevelId)
            {
                // Not in this level.
                return;
            }

            if (_rt.Session.IsHost)
                _rt.Authority.Assign(msg.InstanceId, msg.Simulator);

            // A repeated message for the same id replaces the queued one, so one id is queued at
            // most once.
            _waiting.RemoveAll(w => w.InstanceId == msg.InstanceId);
            _waiting.Add(msg);
            TrySpawnWaiting();
        }
        catch (Exception ex) { Log.Warn($"[Summon] receiving a summon failed: {ex.Message}"); }
    }

    private void TrySpawnWaiting()
    {
        // While loading, or without a live level root, messages stay queued and Tick tries again
        // each frame.
        if (_waiting.Count == 0 || !_rt.GameActive || GameState.IsLoadingLevel) return;

        var root = GameState.CurrentLevelRoot;
        if (!Il2CppUtil.Alive(root)) return;

        int level = GameState.CurrentLevelId;
        for (int i = _waiting.Count - 1; i >= 0; i--)
        {
            var msg = _waiting[i];
            // Every queued message is removed whether it spawns or not; one from a different level
            // is discarded.
            _waiting.RemoveAt(i);
            if (msg.LevelId == level) Spawn(root, msg);
        }
    }

    private void Spawn(LevelRoot root, SummonSpawnMsg msg)
    {
        int id = msg.InstanceId;
        // A copy already loading, already spawned, or an actor with this id already present is not
        // spawned a second time.
        if (_pending.ContainsKey(id) || _mirrors.ContainsKey(id)) return;
        if (_rt.MonsterIndex.Find(id) != null) return;

        // A fresh spawn clears an earlier cancel, which would otherwise drop this copy when it
        // loads.
        _cancelled.Remove(id);
        _pending[id] = Time.realtimeSinceStartup;

        // The generation and level are captured now and compared when the actor arrives, because
        // loading may finish after a level change or reset.
        var generation = _generation;
        int level = msg.LevelId;

        Il2CppSystem.Action<Monster> onSpawned = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Monster>>(
            new Action<Monster>(actor =>
            {
                // _dropped holds actors this class already removed; the callback can still fire
                // for them, and it must not register them again.
                if (!Il2CppUtil.Alive(actor) || _dropped.Contains(actor.Pointer)) return;

                // The level changed, or a later message asked for it gone, while this copy
                // was still loading: it must not linger as a ghost.
                if (generation != _generation || GameState.CurrentLevelId != level || _cancelled.Contains(id))
                {
                    _dropped.Add(actor.Pointer);
                    _pending.Remove(id);
                    ActorManager.Instance?.RemoveActor(actor.GetUniqueId());
                    return;
                }

                _pending.Remove(id);
                // The same delegate is passed as both callbacks, so it can run twice for one
                // actor; only the first run registers it.
                if (!_mirrors.ContainsKey(id))
                {
                    _mirrors[id] = actor;
                    if (msg.Helper) HelpersMirrored++; else Mirrored++;
                    if (msg.Helper)
                        Log.Info($"[Helper] spawned a copy of peer {msg.Simulator}'s helper {id} (summon define {msg.SummonDefine})");
                    else
                        Log.Info($"[Summon] spawned summon {id} (summon define {msg.SummonDefine}) for the game of peer {msg.Simulator}");
                }
                _rt.MonsterIndex.Invalidate();

                // A copy driven over the wire, or not this game's, must not run its own
                // behaviour tree.
                if (_rt.MonsterClient.EnsureControlled(id) != null || !_rt.Authority.IsMine(id))
                    actor.GetBehaviourTree()?.DisableBehavior(true);
            }));

        Il2CppSystem.Collections.Generic.List<int> companions = null;
        if (msg.Companions.Count > 0)
        {
            companions = new Il2CppSystem.Collections.Generic.List<int>();
            foreach (int companion in msg.Companions) companions.Add(companion);
        }

        // MirrorId is set only for the duration of SpawnSummoned so that BeforeSpawn forces this
        // id on the game; finally clears it even when the spawn throws.
        MirrorId = id;
        try
        {
            root.SpawnSummoned(msg.SummonDefine, Il2CppUtil.MakeVec3(msg.X, msg.Y, msg.Z),
                Il2CppUtil.MakeVec3(msg.RotX, msg.RotY, msg.RotZ),
                msg.LeaderId, false, companions, onSpawned, onSpawned, msg.NoRecord);
        }
        catch (Exception ex)
        {
            _pending.Remove(id);
            MirrorFailed++;
            Log.Warn($"[Summon] spawning summon {id} (summon define {msg.SummonDefine}) failed: {ex.Message}");
        }
        finally
        {
            MirrorId = 0;
        }
    }

    private void RemoveCopy(int id, string why)
    {
        _waiting.RemoveAll(w => w.InstanceId == id);
        // A copy still loading cannot be removed yet, so it is marked and the spawn callback
        // removes it on arrival.
        if (_pending.ContainsKey(id)) _cancelled.Add(id);

        if (!_mirrors.Remove(id, out Monster actor)) return;
        if (!Il2CppUtil.Alive(actor)) return;

        _dropped.Add(actor.Pointer);
        try { ActorManager.Instance?.RemoveActor(actor.GetUniqueId()); }
        catch (Exception ex) { Log.Debug($"[Summon] removing summon {id}: {ex.Message}"); }
        _rt.MonsterIndex.Invalidate();
        Log.Info($"[Summon] removed summon {id}: {why}");
    }

    // ===================== the frame =====================

    public void Tick(float now)
    {
        // This player's helpers are announced again shortly after connecting.
        bool connected = _rt.Session.IsConnected;
        // Announcing 2 seconds after the connection comes up rather than at once; losing the
        // connection cancels a pending announce.
        if (connected && !_wasConnected) _announceAt = now + 2f;
        if (!connected) _announceAt = -1f;
        _wasConnected = connected;
        if (_announceAt > 0f && now >= _announceAt)
        {
            _announceAt = -1f;
            AnnounceOwnHelpers();
        }

        // A spawn that arrived while a level was loading waits for it to finish.
        if (_waiting.Count > 0) TrySpawnWaiting();

        // The checks below run at most every CheckInterval (0.5 s); the connect handling and
        // waiting spawns above run every frame.
        if (now < _nextCheck) return;
        _nextCheck = now + CheckInterval;

        // Copies that never became an actor are forgotten.
        if (_pending.Count > 0)
        {
            _scratch.Clear();
            foreach (var kv in _pending)
                if (now - kv.Value > MirrorTimeout) _scratch.Add(kv.Key);
            foreach (int id in _scratch)
            {
                _pending.Remove(id);
                MirrorFailed++;
                Log.Warn($"[Summon] summon {id} did not load within {MirrorTimeout:0} s");
            }
        }

        if (_mirrors.Count > 0)
        {
            _scratch.Clear();
            foreach (var kv in _mirrors)
                if (!Il2CppUtil.Alive(kv.Value)) _scratch.Add(kv.Key);
            // Copies whose actor was destroyed by the game are forgotten without announcing
            // anything; only the owner announces gone.
            foreach (int id in _scratch) _mirrors.Remove(id);
        }

        if (_own.Count > 0) CheckOwn(now);
    }

    /// <summary>
    /// Tells the other games when one of this game's own summons is gone: it left the level's
    /// actors, never appeared, or stayed dead.
    /// </summary>
    private void CheckOwn(float now)
    {
        int level = GameState.CurrentLevelId;
        bool loading = GameState.IsLoadingLevel;

        _scratch.Clear();
        foreach (var kv in _own)
        {
            var own = kv.Value;

            // Summons of a level left behind are forgotten, and a level mid-load is no
            // ground to judge on.
            if (own.Level != level) { _scratch.Add(kv.Key); continue; }
            // During a load, summons are neither judged gone nor marked seen, and their missing
            // time does not start.
            if (loading) continue;

            var monster = _rt.MonsterIndex.Find(kv.Key);

            bool gone;
            if (monster == null)
            {
                if (own.MissingSince < 0f) own.MissingSince = now;

                // Short once the summon has been seen: it left the level's actors. A summon
                // that never appeared keeps the longer timeout.
                gone = own.Seen ? now - own.MissingSince >= MissingSeconds
                                : now - own.Created >= AppearTimeout;
            }
            else
            {
                own.Seen = true;
                own.MissingSince = -1f;

                // Any positive HP reading resets the dead timer, so death is announced only after
                // DeadSeconds (12 s) of HP at 0 or below in a row.
                if (GameState.SafeHp(monster) > 0f) own.DeadSince = -1f;
                else if (own.DeadSince < 0f) own.DeadSince = now;

                // A helper only counts as gone once it leaves the level's actors.
                gone = !own.Helper && own.DeadSince >= 0f && now - own.DeadSince >= DeadSeconds;
            }

            if (gone)
            {
                _scratch.Add(kv.Key);
                if (own.Helper) _helperIds.Remove(kv.Key);
                // The entry is dropped even with syncing off; then no gone is sent for it at all.
                if (Enabled)
                {
                    _rt.Session.SendSummonSpawn(SummonSpawnMsg.GoneOf(own.Level, kv.Key, _rt.Session.LocalPeerId));
                    GoneSent++;
                    Log.Info($"[Summon] summon {kv.Key} is gone ({(monster == null ? "left the level's actors" : "dead")}): removing the copies");
                }
            }
        }

        foreach (int id in _scratch) _own.Remove(id);
    }

    private void PeerLeft(Peer peer)
    {
        // Only the host adopts; the adopted entries are not helpers and have no announcement, so
        // they are never announced again after a reconnect.
        if (!_rt.Session.IsHost) return;

        // The host inherits the summons the peer brought.
        foreach (var msg in _rt.Session.Summons.Adopt(peer.Id, _rt.Session.LocalPeerId))
            if (msg.LevelId == GameState.CurrentLevelId && !_own.ContainsKey(msg.InstanceId))
                _own[msg.InstanceId] = new Own { Level = msg.LevelId, Created = Time.realtimeSinceStartup };
    }

    private void AnnounceOwnHelpers()
    {
        int level = GameState.CurrentLevelId;
        foreach (var kv in _own)
            if (kv.Value.Helper && kv.Value.Announced != null && kv.Value.Level == level)
            {
                _helperIds.Add(kv.Key);
                _rt.Session.SendSummonSpawn(kv.Value.Announced);
                Log.Info($"[Helper] announced this player's helper {kv.Key} again after connecting");
            }
    }

    public void LevelChanged(int level)
    {
        _generation++;
        _mirrors.Clear();
        _pending.Clear();
        _cancelled.Clear();
        _dropped.Clear();
        _waiting.RemoveAll(w => w.LevelId != level);

        // Only this game's own helpers in the new level stay known.
        _helperIds.RemoveWhere(id => !_own.ContainsKey(id) || _own[id].Level != level);

        HelperRules.Clear();

        // Non-hosts only get copies for the new level from fresh messages; the host replays its
        // registry.
        if (!_rt.Session.IsHost || !Enabled) return;

        // The host spawns copies of the other games' summons it remembers in this level.
        foreach (var msg in _rt.Session.Summons.InLevel(level))
            if (msg.Simulator != _rt.Session.LocalPeerId && !_waiting.Exists(w => w.InstanceId == msg.InstanceId))
            {
                if (msg.Helper) _helperIds.Add(msg.InstanceId);
                _waiting.Add(msg);
            }
    }

    /// <summary>
    /// The level is back to its post-load state (Reset): the level respawns its own monsters,
    /// so every shared summon except the helpers is forgotten and its copy removed.
    /// </summary>
    public void OnReset()
    {
        _generation++;
        _scratch.Clear();
        // Helpers survive a reset: their pending spawns, queued messages, own entries and copies
        // are kept.
        foreach (int id in _pending.Keys)
            if (!_helperIds.Contains(id)) _scratch.Add(id);
        foreach (int id in _scratch) _pending.Remove(id);
        _cancelled.Clear();
        _waiting.RemoveAll(w => !w.Helper);
        _scratch.Clear();
        foreach (var kv in _own)
            if (!kv.Value.Helper) _scratch.Add(kv.Key);
        foreach (int id in _scratch) _own.Remove(id);
        _scratch.Clear();
        foreach (int id in _mirrors.Keys)
            if (!_helperIds.Contains(id)) _scratch.Add(id);
        foreach (int id in _scratch) _mirrors.Remove(id);

        // The shared summons themselves are taken off the field.
        try
        {
            int removed = 0;
            foreach (var monster in GameState.CollectMonsters(GameState.CurrentLevelRoot))
                if (Il2CppUtil.Alive(monster))
                {
                    int monsterId = GameState.MonsterInstanceId(monster);
                    // Every actor in the summon id band that is not a known helper is removed,
                    // whoever spawned it.
                    if (SummonIds.IsBand(monsterId) && !_helperIds.Contains(monsterId))
                    {
                        // Marked as dropped so a spawn callback still in flight for this actor
                        // does not register it.
                        _dropped.Add(monster.Pointer);
                        ActorManager.Instance?.RemoveActor(monster.GetUniqueId());
                        removed++;
                    }
                }
            if (removed > 0) Log.Info($"[Summon] level reset: removed {removed} shared summon(s)");
        }
        catch (Exception ex) { Log.Warn($"[Summon] removing summons at a reset failed: {ex.Message}"); }
    }

    private void EndSession()
    {
        _scratch.Clear();
        foreach (int id in _mirrors.Keys) _scratch.Add(id);
        foreach (int id in _scratch) RemoveCopy(id, "the session ended");
        // This player's helpers outlive the session.
        var keptHelpers = new List<KeyValuePair<int, Own>>();
        foreach (var kv in _own)
            if (kv.Value.Helper) keptHelpers.Add(kv);
        Clear();
        foreach (var kv in keptHelpers) { _own[kv.Key] = kv.Value; _helperIds.Add(kv.Key); }
    }

    public void Clear()
    {
        // Bumping the generation makes spawns still loading drop their actor when it arrives.
        _generation++;
        _helperIds.Clear();
        HelperRules.Clear();
        _mirrors.Clear();
        _pending.Clear();
        _cancelled.Clear();
        _dropped.Clear();
        _waiting.Clear();
        _own.Clear();
    }
}
