using System;
using System.Collections.Generic;
using AILimitCoop.Util;
using BehaviorDesigner.Runtime;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using AILimitCoop.Net;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Makes summoned monsters exist in every player's game.
///
/// A summon spawned here gets an id from this player's band: LevelRoot.SummondActorIDUsed
/// is set just below it for the spawn and restored afterwards. The summon is then
/// announced, and the other games spawn a copy under the same id that the owning
/// game drives. This player's story allies are shared the same way while they fight.
/// </summary>

public sealed partial class SummonSync
{
    /// <summary>How long a spawn may take to appear before it is given up on.</summary>
    public const float MirrorTimeout = 20f;

    /// <summary>How long our own summon may take to appear before its copies are removed.</summary>
    public const float AppearTimeout = 20f;

    /// <summary>How long a shared summon may stay missing before its copies are removed.</summary>
    public const float MissingSeconds = 2f;

    /// <summary>How long a shared summon must be dead before the game reports it removed.</summary>
    public const float DeadSeconds = 12f;

    /// <summary>How often the wanted spawns are checked against the actors in the level.</summary>
    private const float CheckInterval = 0.5f;

    /// <summary>How often this player's allies are checked.</summary>
    private const float AllyCheckInterval = 0.25f;

    /// <summary>How long a released ally is given enemies of its own.</summary>
    public const float AllyIdleSeconds = 12f;

    /// <summary>How far from an ally an enemy of its own may be.</summary>
    public const float AllyTargetRange = 70f;

    /// <summary>The summon borrowed to spawn a copy of a story ally.</summary>
    private const int StoryAllySummon = 901;

    private readonly CoopRuntime _rt;
    private readonly Dictionary<nint, Ally> _allies = new();
    private readonly Dictionary<int, SummonSpawnMsg> _remoteAllies = new();
    private readonly List<nint> _allyScratch = new();
    private readonly SummonIdAllocator _ids = new(Environment.TickCount);

    /// <summary>Copies of foreign summons, by instance id.</summary>
    private readonly Dictionary<int, Monster> _mirrors = new();

    /// <summary>Copies asked of the game and not spawned yet, with the time they were asked.</summary>
    private readonly Dictionary<int, float> _pending = new();
    /// <summary>
    /// Ids removed while still pending, so their spawn is removed on arrival.
    /// </summary>
    private readonly HashSet<int> _cancelled = new();
    /// <summary>
    /// Pointers of actors this class removed, so they are never taken up again as copies or allies.
    /// </summary>
    private readonly HashSet<nint> _dropped = new();

    /// <summary>Our own summons already shared, by id.</summary>
    private readonly Dictionary<int, Own> _own = new();

    /// <summary>Messages waiting for their level to finish loading.</summary>
    private readonly List<SummonSpawnMsg> _waiting = new();

    /// <summary>Summon defines already warned about, so each warns once.</summary>
    private readonly HashSet<int> _unattributedLogged = new();

    /// <summary>Every id known to be a helper here, ours and theirs.</summary>
    private readonly HashSet<int> _helperIds = new();

    private readonly List<int> _scratch = new();

    /// <summary>Offset of a closure's captured owner, by class.</summary>
    private static readonly Dictionary<nint, int> _thisOffsets = new();

    private float _nextCheck;
    private float _nextAllyCheck;
    /// <summary>
    /// Bumped on every level change, reset and clear; spawn callbacks compare it with the value
    /// they captured.
    /// </summary>
    private uint _generation;
    private bool _wasConnected;
    private float _announceAt = -1f;

    public int AlliesShared;
    public int AlliesFollowed;
    public int AlliesReleased;
    public int AllyTargetsGiven;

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

    /// <summary>The id the next spawn is forced to while a copy is being spawned; 0 otherwise.</summary>
    public static int MirrorId { get; private set; }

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

    /// <summary>
    /// The count test skips the band and set lookups while no helpers are known.
    /// </summary>
    public bool IsSharedHelper(int id) => _helperIds.Count > 0 && SummonIds.IsBand(id) && _helperIds.Contains(id);

    public int SharedHelperCount => _helperIds.Count;

    /// <summary>The peer whose helper this is, or 255 when it is none.</summary>
    public byte HelperOwnerOf(int id)
    {
        if (!IsSharedHelper(id)) return 255;
        // The peer is read from the id's band.
        return (byte)SummonIds.PeerOf(id);
    }

    public string Describe()
    {
        return $"summons(originated={Originated} received={Received} mirrored={Mirrored} failed={MirrorFailed} goneSent={GoneSent} " +
               $"goneReceived={GoneReceived} suppressed={Suppressed} unattributed={Unattributed} live={_mirrors.Count}/{_own.Count} " +
               $"pending={_pending.Count} waiting={_waiting.Count} registry={_rt.Session.Summons.Count} delivered={_rt.Session.Summons.Sent} " +
               $"helpersOriginated={HelpersOriginated} helpersMirrored={HelpersMirrored} helpersRemoved={HelpersRemoved} helperIds={_helperIds.Count} " +
               $"registryHelpers={_rt.Session.Summons.HelperCount}) " + DescribeAllies();
    }

    private string DescribeAllies()
    {
        int shared = 0, following = 0;
        foreach (var a in _allies.Values) { if (a.SharedId != 0) shared++; if (a.FollowsId != 0) following++; }
        return $"allies(known={_allies.Count} shared={shared} following={following} remote={_remoteAllies.Count} " +
               $"sharedTotal={AlliesShared} followedTotal={AlliesFollowed} released={AlliesReleased} targetsGiven={AllyTargetsGiven})";
    }

    /// <summary>
    /// Finds this game's own story allies among the known helpers, drops those
    /// that left, and lets each one decide what it does this tick.
    /// </summary>
    private void TickAllies(float now)
    {
        if (now < _nextAllyCheck) return;
        _nextAllyCheck = now + AllyCheckInterval;
        if (!GameState.HelpersPresent && _allies.Count == 0) return;
        if (!_rt.GameActive || GameState.IsLoadingLevel) return;

        foreach (var m in HelperRules.Known)
        {
            if (!Il2CppUtil.Alive(m) || _allies.ContainsKey(m.Pointer) || _dropped.Contains(m.Pointer)) continue;
            int define = 0;
            try { define = m._Define?.ID ?? 0; } catch { }
            if (!HelperDefines.IsStoryAlly(define)) continue;
            // One of this game's own, not another player's copy.
            if (SummonIds.IsBand(GameState.MonsterInstanceId(m))) continue;
            _allies[m.Pointer] = new Ally { Actor = m, Pointer = m.Pointer, Define = define };
        }

        _allyScratch.Clear();
        foreach (var kv in _allies)
            if (!Il2CppUtil.Alive(kv.Value.Actor)) _allyScratch.Add(kv.Key);
        // Allies that left end their sharing before they are forgotten, so the other games are
        // told.
        foreach (var p in _allyScratch) { EndSharing(_allies[p], "it left the level"); GameState.SharedAllies.Remove(p); _allies.Remove(p); }

        foreach (var ally in _allies.Values)
        {
            try { TickAlly(ally, now); }
            catch (Exception e) { Log.Debug($"[Ally] define {ally.Define}: {e.Message}"); }
        }
    }

    /// <summary>
    /// Whether the actor is active and its behaviour tree has StoryMode off.
    /// </summary>
    private static bool Recruited(Monster m, out BehaviorTree tree)
    {
        tree = null;
        if (!m.gameObject.activeInHierarchy) return false;
        tree = m.GetBehaviourTree();
        var v = tree?.GetVariable("StoryMode")?.TryCast<SharedBool>();
        return v != null && v.Value == false;
    }

    /// <summary>
    /// Among the other players' allies of this define in this level, the one
    /// whose simulator is lowest and below <paramref name="peer"/>; 0 if none.
    /// </summary>
    private int OthersAlly(int define, byte peer)
    {
        int best = 0, level = GameState.CurrentLevelId;
        // Only simulators strictly below peer count, and the lowest wins: for peer 2 with allies
        // from 1 and 0, the one from 0 is picked.
        byte low = peer;
        foreach (var kv in _remoteAllies)
            if (kv.Value.MonsterDefine == define && kv.Value.LevelId == level && kv.Value.Simulator < low)
            { best = kv.Key; low = kv.Value.Simulator; }
        return best;
    }

    /// <summary>
    /// Gives this player's ally an id every game accepts and announces it, so
    /// the other games may follow it.
    /// </summary>
    private void Share(Ally ally)
    {
        var m = ally.Actor;
        int id = _ids.Next(_rt.Session.LocalPeerId);
        var p = GameState.SafePosition(m);
        var root = GameState.SafeRoot(m);
        var spawn = new SummonSpawnMsg
        {
            LevelId = GameState.CurrentLevelId,
            InstanceId = id,
            SummonDefine = HelperDefines.AllySummon(ally.Define),
            MonsterDefine = ally.Define,
            Simulator = _rt.Session.LocalPeerId,
            X = p.x, Y = p.y, Z = p.z,
            RotY = root == null ? 0f : root.eulerAngles.y,
            Flags = SummonFlags.NoRecord | SummonFlags.Helper
        };
        // An invalid message records nothing, so no half-shared ally is left behind.
        if (!spawn.IsValid) return;
        ally.SharedId = id;
        GameState.SharedAllies[ally.Pointer] = id;
        _helperIds.Add(id);
        // Seen is set at once, so the ally counts as gone after only 2 s missing.
        _own[id] = new Own { Level = spawn.LevelId, Created = Time.realtimeSinceStartup, Seen = true, Helper = true, Announced = spawn };
        AllyIdsChanged();
        _rt.Session.SendSummonSpawn(spawn);
        AlliesShared++;
        Log.Info($"[Ally] this player's ally (define {ally.Define}) fights in level {spawn.LevelId}: shared with the other players as {id}");
    }

    /// <summary>
    /// The ally's id stops being shared, and while in a session the other games
    /// are told it is gone.
    /// </summary>
    private void EndSharing(Ally ally, string why)
    {
        int id = ally.SharedId;
        if (id == 0) return;
        ally.SharedId = 0;
        GameState.SharedAllies.Remove(ally.Pointer);
        _helperIds.Remove(id);
        // If no own entry exists, the current level is used for the gone message.
        int level = _own.TryGetValue(id, out var o) ? o.Level : GameState.CurrentLevelId;
        _own.Remove(id);
        AllyIdsChanged();
        if (_rt.Session.IsActive)
        {
            var obsolete = SummonSpawnMsg.GoneOf(level, id, _rt.Session.LocalPeerId);
            obsolete.Flags |= SummonFlags.Helper;
            _rt.Session.SendSummonSpawn(obsolete);
        }
        Log.Info($"[Ally] ally {id} (define {ally.Define}) is this player's own again: {why}");
    }

    /// <summary>
    /// The helper id set changed: the monster index, the host's monsters and
    /// the helper rules are rebuilt.
    /// </summary>
    private void AllyIdsChanged()
    {
        _rt.MonsterIndex.Invalidate();
        _rt.MonsterHost.RebuildSoon();
        HelperRules.Refresh(Time.realtimeSinceStartup, true);
    }

    /// <summary>
    /// This player's ally stands in for another player's shared ally: the copy
    /// of that one is removed here.
    /// </summary>
    private void Follow(Ally ally, int id)
    {
        _rt.MonsterClient.ReleaseOne(id);
        RemoveCopy(id, "this player's own ally takes its place");
        ally.FollowsId = id;
        GameState.SharedAllies[ally.Pointer] = id;
        AllyIdsChanged();
        AlliesFollowed++;
        Log.Info($"[Ally] this player's ally (define {ally.Define}) follows another player's {id} for this fight");
    }

    /// <summary>
    /// Gives this player's own ally back its own mind, where it stands, and lets
    /// it look for enemies of its own for a while.
    /// </summary>
    private void Unfollow(Ally ally, string why)
    {
        int id = ally.FollowsId;
        if (id == 0) return;
        ally.FollowsId = 0;
        _rt.MonsterClient.ReleaseOne(id);
        GameState.SharedAllies.Remove(ally.Pointer);
        AllyIdsChanged();
        // The ally is marked as not in a fight, and for AllyIdleSeconds (12 s) it is given enemies
        // of its own.
        ally.LastCombat = -100f;
        ally.SeekUntil = Time.realtimeSinceStartup + AllyIdleSeconds;
        AlliesReleased++;
        Log.Info($"[Ally] this player's ally (define {ally.Define}) has its own mind back: {why}");
    }

    /// <summary>
    /// Gives this player's ally a monster of its own to fight when its current
    /// target is gone: the nearest fighting enemy within range. The tree's
    /// Target variable is set as well as the actor's target.
    /// </summary>
    private void GiveTarget(Ally ally, BehaviorTree tree, float now)
    {
        if (now < ally.NextTarget || tree == null) return;
        // Targets are looked for at most every 0.5 s per ally.
        ally.NextTarget = now + AllyCheckInterval * 2;
        var actor = ally.Actor;
        var current = actor._Target?.TryCast<Monster>();
        if (current != null && Il2CppUtil.Alive(current) && GameState.SafeHp(current) > 0f && !current.IsHide()) return;
        Monster best = null;
        // This is AllyTargetRange squared (70 × 70 = 4900), compared against squared distances.
        float bestDistance = AllyTargetRange * AllyTargetRange;
        var apos = GameState.SafePosition(actor);
        foreach (var m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
        {
            if (!Il2CppUtil.Alive(m) || GameState.IsHelper(m) || GameState.IsNpc(m) || GameState.SafeHp(m) <= 0f) continue;
            // Range first: the checks after it are dearer.
            float d = (GameState.SafePosition(m) - apos).sqrMagnitude;
            if (d >= bestDistance) continue;
            if (!m.gameObject.activeInHierarchy || m.IsHide() || m.IsSleep() || !Fighting(m)) continue;
            best = m; bestDistance = d;
        }
        if (best == null) return;
        var target = tree.GetVariable("Target")?.TryCast<SharedGameObject>();
        if (target != null) target.Value = best.GetRootTransform().gameObject;
        actor.SetTarget(best.Cast<IActor>());
        ally.LastCombat = now;
        // The first 20 targets are logged, then every 50th.
        if (++AllyTargetsGiven <= 20 || AllyTargetsGiven % 50 == 0)
            Log.Info($"[Ally] ally define {ally.Define} had no enemy while the fight goes on: takes monster {GameState.MonsterInstanceId(best)} ({AllyTargetsGiven} so far)");
    }

    /// <summary>
    /// Whether a monster of this game is still in a fight. One driven by another
    /// game reads that game's answer; otherwise the game's own test is used.
    /// </summary>
    private bool Fighting(Monster enemy)
    {
        var remote = _rt.MonsterClient.GetControlled(GameState.MonsterInstanceId(enemy));
        // For a monster driven by another game, the owning game's flags replace the game's local
        // combat test, which would not reflect that game's fight.
        return remote == null ? enemy.IsInCombat() : remote.EngagedOnSimulator && !remote.GoneOnSimulator;
    }

    /// <summary>
    /// Keeps another player's ally's message. Returns false when this player's
    /// own ally of the same define stands in for it, so no copy is spawned.
    /// </summary>
    private bool NoteRemoteAlly(SummonSpawnMsg msg)
    {
        // Messages that are not story allies, or are this game's own, pass through unchanged.
        if (!msg.Helper || !HelperDefines.IsStoryAlly(msg.MonsterDefine) || msg.Simulator == _rt.Session.LocalPeerId) return true;
        _remoteAllies[msg.InstanceId] = msg;
        foreach (var a in _allies.Values)
        {
            if (a.Define != msg.MonsterDefine) continue;
            if (a.FollowsId == msg.InstanceId) return false;
            // This game's ally is already shared, so no copy is spawned. Clearing _nextAllyCheck
            // makes TickAllies run on the next tick.
            if (a.SharedId != 0) { _nextAllyCheck = 0; return false; }
        }
        return true;
    }

    private void ForgetRemoteAlly(int id)
    {
        if (!_remoteAllies.Remove(id)) return;
        foreach (var a in _allies.Values)
            if (a.FollowsId == id) Unfollow(a, "the other player's is gone");
    }

    private void ResetAllies(bool announce)
    {
        foreach (var a in _allies.Values)
        {
            // Without announce, links are cleared without releasing control and without gone
            // messages.
            if (a.FollowsId != 0) { if (announce) Unfollow(a, "the level was reset"); a.FollowsId = 0; }
            if (a.SharedId != 0 && announce) EndSharing(a, "the level was reset");
            a.SharedId = 0;
        }
        _allies.Clear();
        GameState.SharedAllies.Clear();
    }

    /// <summary>
    /// Before the game spawns a summon. Picks the id it is spawned under and
    /// whether it is shared. Returns false when the summoner is driven by
    /// another game, whose own summon arrives from there.
    /// </summary>
    public bool BeforeSpawn(int summonDefine, Il2CppSystem.Action<Monster> onSpawned, Il2CppSystem.Action<Monster> onBehaviour, int leaderId, out Call call)
    {
        call = default;
        // A copy being spawned for another game takes the id it was sent with.
        if (MirrorId != 0) { Force(ref call, MirrorId); return true; }
        if (!Enabled) return true;
        if (IsHelperSpawn(summonDefine, onSpawned))
        {
            Force(ref call, _ids.Next(_rt.Session.LocalPeerId));
            call.Publish = true;
            call.Helper = true;
            call.Level = GameState.CurrentLevelId;
            return true;
        }
        var summoner = SummonerOf(onSpawned) ?? SummonerOf(onBehaviour);
        if (!Il2CppUtil.Alive(summoner) && leaderId > 0) summoner = _rt.MonsterIndex.Find(leaderId);
        // NPC summoners and summons with no found summoner are not shared; each game spawns its
        // own, and each define is logged once.
        if (!Il2CppUtil.Alive(summoner) || GameState.IsNpc(summoner))
        {
            Unattributed++;
            if (_unattributedLogged.Add(summonDefine))
                Log.Info($"[Summon] summon define {summonDefine} has no monster behind it: each game spawns its own");
            return true;
        }
        int summonerId = GameState.MonsterInstanceId(summoner);
        // A negative summoner id is spawned unshared.
        if (summonerId < 0) return true;
        if (!_rt.Authority.IsMine(summonerId))
        {
            Suppressed++;
            if (Suppressed <= 5 || Suppressed % 20 == 0)
                Log.Info($"[Summon] monster {summonerId} is another game's here: its summon {summonDefine} comes from that game ({Suppressed} so far)");
            // Returning false keeps this game from spawning it; the owning game's copy arrives
            // instead.
            return false;
        }
        Force(ref call, _ids.Next(_rt.Session.LocalPeerId));
        call.Publish = true;
        call.Summoner = summonerId;
        call.Level = GameState.CurrentLevelId;
        return true;
    }

    /// <summary>Sets the game's summon counter so the next summon gets <paramref name="id"/>.</summary>
    private static void Force(ref Call call, int id)
    {
        call.Forced = true;
        call.Id = id;
        call.SavedCounter = LevelRoot.SummondActorIDUsed;
        // The game hands out the counter plus one, so setting it to id - 1 makes the next summon
        // take id: for id 5000 the counter is set to 4999. The saved value must go back through
        // Restore after every forced spawn, or later summons continue from the band.
        LevelRoot.SummondActorIDUsed = id - 1;
    }

    /// <summary>After the game spawned a summon: announces it when it is to be shared.</summary>
    public void AfterSpawn(ref Call call, int summonDefine, Vector3 position, Vector3 rotation, int leaderId, Il2CppSystem.Collections.Generic.List<int> companions, bool dontRemove)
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
                Flags = dontRemove ? SummonFlags.NoRecord : SummonFlags.None
            };
            if (call.Helper) msg.Flags |= SummonFlags.Helper;
            if (companions != null)
                for (int i = 0; i < companions.Count && msg.Companions.Count < 8; i++)
                    msg.Companions.Add(companions[i]);
            // An invalid message is neither recorded nor sent; Restore still has to run for the
            // counter.
            if (!msg.IsValid)
            {
                Log.Warn($"[Summon] summon {call.Id} of define {summonDefine} cannot be shared (invalid position)");
                return;
            }
            // The message is kept only for helpers, for sending again after a reconnect.
            _own[call.Id] = new Own { Level = call.Level, Created = Time.realtimeSinceStartup, Helper = call.Helper, Announced = call.Helper ? msg : null };
            if (call.Helper) _helperIds.Add(call.Id);
            _rt.Session.SendSummonSpawn(msg);
            if (call.Helper)
            {
                HelpersOriginated++;
                Log.Info($"[Helper] this player's helper {call.Id} (summon define {summonDefine}, monster define {msg.MonsterDefine}) " +
                         $"in level {call.Level}: shared with the other players");
                return;
            }
            Originated++;
            Log.Info($"[Summon] monster {call.Summoner} summoned {call.Id} (summon define {summonDefine}, monster define {msg.MonsterDefine}) " +
                     $"in level {call.Level}: shared with the other players");
        }
        catch (Exception e)
        {
            Log.Warn("[Summon] sharing a summon failed: " + e.Message);
        }
    }

    /// <summary>Puts the game's summon counter back after a forced spawn.</summary>
    public static void Restore(ref Call call)
    {
        if (!call.Forced) return;
        call.Forced = false;
        try { LevelRoot.SummondActorIDUsed = call.SavedCounter; } catch { }
    }

    private static bool IsHelperSpawn(int summonDefine, Il2CppSystem.Action<Monster> onSpawned)
    {
        int monsterDefine = MonsterDefineOf(summonDefine);
        // When the summon's monster define is known, it alone decides.
        if (monsterDefine != 0) return HelperDefines.IsBlader(monsterDefine);
        if (HelperDefines.IsBladerSummon(summonDefine)) return true;
        try
        {
            return onSpawned?.m_target?.TryCast<Logic.RoguelikeAbility.RoguelikeAbilityCMDManage>() != null;
        }
        catch
        {
            return false;
        }
    }

    private static int MonsterDefineOf(int summonDefine)
    {
        try
        {
            // A missing config or a failing lookup gives 0.
            return GlobalConfig.ConfigData?.GetSummonedByID(summonDefine, null)?.ActorID ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>The monster behind a summon callback, if one can be found.</summary>
    public static Monster SummonerOf(Il2CppSystem.Action<Monster> callback)
    {
        if (callback == null) return null;
        try
        {
            return FromTarget(callback.m_target, 0);
        }
        catch (Exception e)
        {
            Log.Debug("[Summon] reading a summon callback's owner: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Follows a callback's target to a monster: the monster itself, its action
    /// group's owner, or a closure's captured owner, at most two closures deep.
    /// </summary>
    private static unsafe Monster FromTarget(Il2CppSystem.Object target, int depth)
    {
        // Depth stops at 2, so at most two closure hops follow the monster or the group checked
        // first.
        if (target is null || depth > 2) return null;
        var monster = target.TryCast<Monster>();
        if (monster != null) return monster;
        var group = target.TryCast<MonsterActionGroupParent>();
        if (group != null) return group._Owner;
        nint ptr = target.Pointer;
        nint klass = IL2CPP.il2cpp_object_get_class(ptr);
        if (klass == IntPtr.Zero) return null;
        if (!_thisOffsets.TryGetValue(klass, out int offset))
        {
            // The closure's captured owner field is looked up once per class and cached; -1 marks
            // a class without one.
            nint field = IL2CPP.il2cpp_class_get_field_from_name(klass, "<>4__this");
            offset = field == IntPtr.Zero ? -1 : (int)IL2CPP.il2cpp_field_get_offset(field);
            _thisOffsets[klass] = offset;
        }
        // A zero or negative offset is rejected, so the pointer read below only happens at a real
        // field offset.
        if (offset <= 0) return null;
        nint outer = *(nint*)(ptr + offset);
        return outer == IntPtr.Zero ? null : FromTarget(new Il2CppSystem.Object(outer), depth + 1);
    }

    private void Receive(SummonSpawnMsg msg)
    {
        try
        {
            if (msg.Gone)
            {
                GoneReceived++;
                // ForgetRemoteAlly runs before the copy is removed, so a local ally that followed
                // this id gets its own mind back.
                ForgetRemoteAlly(msg.InstanceId);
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
            // Helper ids are noted before the level check, so a helper from another level is still
            // known as one.
            if (msg.Helper && msg.Simulator != _rt.Session.LocalPeerId) _helperIds.Add(msg.InstanceId);
            // Our own summon, sent back to us.
            if (msg.Simulator == _rt.Session.LocalPeerId && _own.ContainsKey(msg.InstanceId)) return;
            if (msg.LevelId != GameState.CurrentLevelId) return;
            // The host records who drives the id before the copy exists, so the spawn callback's
            // IsMine test already sees the owner.
            if (_rt.Session.IsHost) _rt.Authority.Assign(msg.InstanceId, msg.Simulator);
            if (!NoteRemoteAlly(msg)) return;
            // A repeated announcement replaces the waiting one instead of queueing the id twice.
            _waiting.RemoveAll(w => w.InstanceId == msg.InstanceId);
            _waiting.Add(msg);
            TrySpawnWaiting();
        }
        catch (Exception e)
        {
            Log.Warn("[Summon] receiving a summon failed: " + e.Message);
        }
    }

    private void TrySpawnWaiting()
    {
        if (_waiting.Count == 0 || !_rt.GameActive || GameState.IsLoadingLevel) return;
        var root = GameState.CurrentLevelRoot;
        if (!Il2CppUtil.Alive(root)) return;
        int level = GameState.CurrentLevelId;
        // The loop runs backwards because entries are removed as it goes. Messages for another
        // level are discarded, not kept.
        for (int i = _waiting.Count - 1; i >= 0; i--)
        {
            var msg = _waiting[i];
            _waiting.RemoveAt(i);
            if (msg.LevelId == level) Spawn(root, msg);
        }
    }

    /// <summary>Spawns a copy of another game's summon under its id.</summary>
    private void Spawn(LevelRoot root, SummonSpawnMsg msg)
    {
        int id = msg.InstanceId;
        // An id that is pending, mirrored or already among the level's monsters is never spawned a
        // second time.
        if (_pending.ContainsKey(id) || _mirrors.ContainsKey(id) || _rt.MonsterIndex.Find(id) != null) return;
        _cancelled.Remove(id);
        _pending[id] = Time.realtimeSinceStartup;
        uint generation = _generation;
        int level = msg.LevelId;
        var onSpawned = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Monster>>(new Action<Monster>(actor =>
        {
            if (!Il2CppUtil.Alive(actor) || _dropped.Contains(actor.Pointer)) return;
            // Arrived after a level change, a reset or a removal: no longer wanted.
            if (generation != _generation || GameState.CurrentLevelId != level || _cancelled.Contains(id))
            {
                _dropped.Add(actor.Pointer);
                _pending.Remove(id);
                ActorManager.Instance?.RemoveActor(actor.GetUniqueId());
                return;
            }
            _pending.Remove(id);
            if (!_mirrors.ContainsKey(id))
            {
                _mirrors[id] = actor;
                if (msg.Helper)
                {
                    HelpersMirrored++;
                    Log.Info($"[Helper] spawned a copy of peer {msg.Simulator}'s helper {id} (summon define {msg.SummonDefine})");
                }
                else
                {
                    Mirrored++;
                    Log.Info($"[Summon] spawned summon {id} (summon define {msg.SummonDefine}) for the game of peer {msg.Simulator}");
                }
            }
            _rt.MonsterIndex.Invalidate();
            // Driven from elsewhere: its own behaviour tree stays off.
            if (_rt.MonsterClient.EnsureControlled(id) != null || !_rt.Authority.IsMine(id))
                actor.GetBehaviourTree()?.DisableBehavior(true);
        }));
        Il2CppSystem.Collections.Generic.List<int> companions = null;
        if (msg.Companions.Count > 0)
        {
            companions = new Il2CppSystem.Collections.Generic.List<int>();
            foreach (int c in msg.Companions) companions.Add(c);
        }
        // MirrorId must be set before SpawnSummoned, because BeforeSpawn runs inside it and reads
        // it. The finally clears it, or every later summon would take this id.
        MirrorId = id;
        int summonDefine = msg.SummonDefine;
        int savedActorId = 0;
        GameDef.SummonedDefine borrowed = null;
        try
        {
            // A story ally is spawned through a borrowed summon pointed at its monster.
            if (msg.Helper && HelperDefines.IsStoryAlly(msg.MonsterDefine) && summonDefine == msg.MonsterDefine)
            {
                summonDefine = StoryAllySummon;
                borrowed = GlobalConfig.ConfigData.GetSummonedByID(summonDefine, null);
                savedActorId = borrowed.ActorID;
                borrowed.ActorID = msg.MonsterDefine;
            }
            root.SpawnSummoned(summonDefine, Il2CppUtil.MakeVec3(msg.X, msg.Y, msg.Z), Il2CppUtil.MakeVec3(msg.RotX, msg.RotY, msg.RotZ),
                msg.LeaderId, false, companions, onSpawned, onSpawned, msg.NoRecord);
        }
        catch (Exception e)
        {
            _pending.Remove(id);
            MirrorFailed++;
            Log.Warn($"[Summon] spawning summon {id} (summon define {msg.SummonDefine}) failed: {e.Message}");
        }
        finally
        {
            MirrorId = 0;
            if (borrowed != null && savedActorId != 0) borrowed.ActorID = savedActorId;
        }
    }

    private void RemoveCopy(int id, string why)
    {
        _waiting.RemoveAll(w => w.InstanceId == id);
        // A copy still pending cannot be removed yet. Marking it cancelled makes the spawn
        // callback remove it when it arrives.
        if (_pending.ContainsKey(id)) _cancelled.Add(id);
        if (!_mirrors.Remove(id, out var copy) || !Il2CppUtil.Alive(copy)) return;
        // The pointer is dropped first, so a late callback or TickAllies does not pick the removed
        // actor up again.
        _dropped.Add(copy.Pointer);
        try { ActorManager.Instance?.RemoveActor(copy.GetUniqueId()); }
        catch (Exception e) { Log.Debug($"[Summon] removing summon {id}: {e.Message}"); }
        _rt.MonsterIndex.Invalidate();
        Log.Info($"[Summon] removed summon {id}: {why}");
    }

    public void Tick(float now)
    {
        bool connected = _rt.Session.IsConnected;
        // Our helpers are announced again two seconds after connecting.
        if (connected && !_wasConnected) _announceAt = now + 2f;
        if (!connected) _announceAt = -1f;
        _wasConnected = connected;
        if (_announceAt > 0f && now >= _announceAt)
        {
            _announceAt = -1f;
            AnnounceOwnHelpers();
        }
        if (_waiting.Count > 0) TrySpawnWaiting();
        TickAllies(now);
        if (now < _nextCheck) return;
        _nextCheck = now + CheckInterval;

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
            // Copies that died or were destroyed are forgotten; their ids can then be spawned
            // again.
            foreach (int id in _scratch) _mirrors.Remove(id);
        }

        if (_own.Count > 0) CheckOwn(now);
    }

    /// <summary>
    /// Our own shared summons that stayed missing or dead long enough are
    /// reported gone, so the other games remove their copies.
    /// </summary>
    private void CheckOwn(float now)
    {
        int level = GameState.CurrentLevelId;
        bool loading = GameState.IsLoadingLevel;
        _scratch.Clear();
        foreach (var kv in _own)
        {
            var own = kv.Value;
            // An entry from another level is dropped without a gone message.
            if (own.Level != level) { _scratch.Add(kv.Key); continue; }
            if (loading) continue;
            var actor = _rt.MonsterIndex.Find(kv.Key);
            bool gone;
            if (actor == null)
            {
                if (own.MissingSince < 0f) own.MissingSince = now;
                // A summon that was seen gets MissingSeconds (2 s) of absence before it counts as
                // gone. One never seen gets AppearTimeout (20 s) from its creation, as a slow
                // spawn looks the same as a missing one.
                gone = own.Seen ? now - own.MissingSince >= MissingSeconds : now - own.Created >= AppearTimeout;
            }
            else
            {
                own.Seen = true;
                own.MissingSince = -1f;
                if (GameState.SafeHp(actor) > 0f) own.DeadSince = -1f;
                else if (own.DeadSince < 0f) own.DeadSince = now;
                // Helpers never count as gone through death, only through going missing. Other
                // summons must read 0 hp for DeadSeconds: dead at 100 s, reported at 112 s.
                gone = !own.Helper && own.DeadSince >= 0f && now - own.DeadSince >= DeadSeconds;
            }
            if (!gone) continue;
            _scratch.Add(kv.Key);
            if (own.Helper) _helperIds.Remove(kv.Key);
            // When syncing is off the entry is still dropped, but no gone message goes out.
            if (Enabled)
            {
                _rt.Session.SendSummonSpawn(SummonSpawnMsg.GoneOf(own.Level, kv.Key, _rt.Session.LocalPeerId));
                GoneSent++;
                Log.Info($"[Summon] summon {kv.Key} is gone ({(actor == null ? "left the level's actors" : "dead")}): removing the copies");
            }
        }
        foreach (int id in _scratch) _own.Remove(id);
    }

    /// <summary>The host takes over the summons of a player who left.</summary>
    private void PeerLeft(Peer peer)
    {
        if (!_rt.Session.IsHost) return;
        foreach (var msg in _rt.Session.Summons.Adopt(peer.Id, _rt.Session.LocalPeerId))
            if (msg.LevelId == GameState.CurrentLevelId && !_own.ContainsKey(msg.InstanceId))
                _own[msg.InstanceId] = new Own { Level = msg.LevelId, Created = Time.realtimeSinceStartup };
    }

    private void AnnounceOwnHelpers()
    {
        int level = GameState.CurrentLevelId;
        foreach (var kv in _own)
        {
            var own = kv.Value;
            if (!own.Helper || own.Announced == null || own.Level != level) continue;
            _helperIds.Add(kv.Key);
            _rt.Session.SendSummonSpawn(own.Announced);
            Log.Info($"[Helper] announced this player's helper {kv.Key} again after connecting");
        }
    }

    public void LevelChanged(int level)
    {
        // Bumping the generation makes any copy still loading for the old level remove itself when
        // it arrives.
        _generation++;
        ResetAllies(false);
        // The keys are copied so entries can be removed during the loop.
        foreach (int id in new List<int>(_remoteAllies.Keys))
            if (_remoteAllies[id].LevelId != level) _remoteAllies.Remove(id);
        _mirrors.Clear();
        _pending.Clear();
        _cancelled.Clear();
        _dropped.Clear();
        _waiting.RemoveAll(w => w.LevelId != level);
        // Only this game's own helpers in the new level keep their ids; other players' helpers are
        // added again as their messages arrive.
        _helperIds.RemoveWhere(id => !_own.TryGetValue(id, out var own) || own.Level != level);
        HelperRules.Clear();
        if (!_rt.Session.IsHost || !Enabled) return;

        // The host spawns the summons already known in the level it entered.
        foreach (var msg in _rt.Session.Summons.InLevel(level))
        {
            // The host's own summons and ids already waiting are skipped, so each id is queued
            // once.
            if (msg.Simulator == _rt.Session.LocalPeerId || _waiting.Exists(w => w.InstanceId == msg.InstanceId)) continue;
            if (msg.Helper) _helperIds.Add(msg.InstanceId);
            if (NoteRemoteAlly(msg)) _waiting.Add(msg);
        }
    }

    /// <summary>The level was reset: every shared summon but the helpers goes.</summary>
    public void OnReset()
    {
        // The allies are reset first and with announce set, so their gone messages go out while
        // the session is still up.
        ResetAllies(true);
        _generation++;

        _scratch.Clear();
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

        try
        {
            int removed = 0;
            foreach (var m in GameState.CollectMonsters(GameState.CurrentLevelRoot))
            {
                if (!Il2CppUtil.Alive(m)) continue;
                int id = GameState.MonsterInstanceId(m);
                // Every band id that is not a helper is a shared summon, ours or a copy, and is
                // removed along with the bookkeeping above.
                if (!SummonIds.IsBand(id) || _helperIds.Contains(id)) continue;
                _dropped.Add(m.Pointer);
                ActorManager.Instance?.RemoveActor(m.GetUniqueId());
                removed++;
            }
            if (removed > 0) Log.Info($"[Summon] level reset: removed {removed} shared summon(s)");
        }
        catch (Exception e)
        {
            Log.Warn("[Summon] removing summons at a reset failed: " + e.Message);
        }
    }

    /// <summary>The session ended: copies go, our own helpers stay known.</summary>
    private void EndSession()
    {
        ResetAllies(true);
        _remoteAllies.Clear();
        _scratch.Clear();
        // The ids are copied out first because RemoveCopy removes entries from _mirrors while they
        // are looped over.
        foreach (int id in _mirrors.Keys) _scratch.Add(id);
        foreach (int id in _scratch) RemoveCopy(id, "the session ended");

        // Our own helpers are stashed across Clear and put back, so AnnounceOwnHelpers can send
        // them again on the next connect.
        var helpers = new List<KeyValuePair<int, Own>>();
        foreach (var kv in _own)
            if (kv.Value.Helper) helpers.Add(kv);
        Clear();
        foreach (var kv in helpers)
        {
            _own[kv.Key] = kv.Value;
            _helperIds.Add(kv.Key);
        }
    }

    public void Clear()
    {
        _generation++;
        ResetAllies(false);
        _remoteAllies.Clear();
        _helperIds.Clear();
        HelperRules.Clear();
        _mirrors.Clear();
        _pending.Clear();
        _cancelled.Clear();
        _dropped.Clear();
        _waiting.Clear();
        _own.Clear();
    }

    /// <summary>What AfterSpawn and Restore need back from BeforeSpawn.</summary>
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

    private sealed class Ally
    {
        public Monster Actor;
        public nint Pointer;
        public int Define;

        /// <summary>The id this ally is shared under; 0 when it is not shared.</summary>
        public int SharedId;

        /// <summary>The other player's shared ally this one stands in for; 0 when none.</summary>
        public int FollowsId;

        public float NextTarget;

        /// <summary>When this ally was last seen in a fight.</summary>
        public float LastCombat = -100f;

        /// <summary>Until when this ally is given enemies of its own.</summary>
        public float SeekUntil = -100f;
    }

    private sealed class Own
    {
        public int Level;
        public float Created;
        public bool Seen;
        public bool Helper;
        public SummonSpawnMsg Announced;

        /// <summary>When the summon was first seen missing after it was there. Negative while it is present.</summary>
        public float MissingSince = -1f;

        /// <summary>When the summon first read 0 hp. Negative while alive.</summary>
        public float DeadSince = -1f;
    }
}
