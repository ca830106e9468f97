/*
 * Captures the visible side effects of monsters this peer owns (spawned effects, attack trail
 * windows, sounds, cancels of delayed sounds and trails, animator plays, child visibility changes
 * and pooled projectiles) and sends each as a MonsterFxMsg over the session. On receipt, messages
 * for another level, for our own monsters, or from a peer that is not the current owner are
 * dropped. Projectile, animator and visibility messages apply at once, while effect, trail and
 * sound messages go into a schedule that Tick drains as they fall due. Tick must run regularly
 * with the current real time, since it advances outgoing projectiles, visibility watches, mirrors
 * and the schedule. All tracking is keyed by instance or pointer and cleared by Reset on session
 * end or level change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AILimitCoop.Net;
using AILimitCoop.Util;
using BehaviorDesigner.Runtime.Tasks;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace AILimitCoop.Game;

/// Side effects of vanilla Monster actions: the effect objects they spawn, the sounds they play,
/// their weapon trails, animator states and projectiles. The owner of a monster captures them
/// and the other peers replay them on their copy of that monster; no gameplay is triggered.
public sealed unsafe partial class MonsterFxSync
{
    /// <summary>
    /// A charge time above this value marks the attack as charged, which moves its trail windows
    /// after go time plus air time.
    /// </summary>
    private const float ChargeThreshold = 0.001f;

    // ---- shared ----
    private readonly CoopRuntime _rt;
    /// <summary>
    /// Only the first failure is logged; Failures still counts every one.
    /// </summary>
    private bool _failureLogged;
    /// <summary>
    /// These counters and the ones below only feed Diagnostics.
    /// </summary>
    public int SentEffects, SentAttacks, SentCancels, Received, PlayedEffects, PlayedSounds, TrailChanges, Failures;

    // ---- sounds ----
    private readonly SoundDelegateFilter _soundFilter;
    /// <summary>
    /// True only while Present replays a sound through group.DoSound, so that OnDo lets that
    /// relayed call through without recording it as a native sound.
    /// </summary>
    private bool _presentingSound;
    public int SentSounds, TreeSounds, NoGroup, DedupedSounds, LinePathsStarted;

    // ---- projectiles ----
    private int _nextProjectileId;
    /// <summary>
    /// Bullets started while this many are already tracked are not sent.
    /// </summary>
    private const int MaxOutgoing = 24;
    /// <summary>
    /// Projectile starts arriving while this many mirrors exist are dropped, and their later
    /// samples find nothing to attach to.
    /// </summary>
    private const int MaxMirrors = 32;
    /// <summary>
    /// Move samples go out at most 15 times per second per projectile.
    /// </summary>
    private const float ProjectileSendInterval = 1f / 15f;
    /// <summary>
    /// A tracked projectile older than this many seconds is ended even if its object still flies.
    /// </summary>
    private const float MaxProjectileLife = 60f;
    /// <summary>
    /// A native shot of the local replica within this many seconds of a mirror's appearance counts
    /// as the same shot.
    /// </summary>
    private const float NativeShotWindow = 0.6f;
    public int SentProjectiles, UnknownAddress, Mirrored, Deduped;

    // ---- animators ----
    public int SentAnimators, PlayedAnimators;
    /// <summary>
    /// After an animator play, the grandchildren of the played transform are watched this long for
    /// visibility changes.
    /// </summary>
    private const float RigWatchSeconds = 15f;
    public int SentActives, AppliedActives;

    /// <summary>
    /// One-line summary of all counters plus the live sizes of the schedule, outgoing list and
    /// mirror table.
    /// </summary>
    public string Diagnostics =>
        $"enemyFx sent effects/attacks/cancels={SentEffects}/{SentAttacks}/{SentCancels} received={Received} " +
        $"animators sent/played={SentAnimators}/{PlayedAnimators} actives sent/applied={SentActives}/{AppliedActives} played effects/sounds={PlayedEffects}/{PlayedSounds} trailChanges={TrailChanges} pending={_schedule.Pending} " +
        $"sounds(sent={SentSounds} tree={TreeSounds} played={PlayedSounds} noGroup={NoGroup} lateDropped={_schedule.LateSounds} " +
        $"cancelled={_schedule.CancelledSounds} deduped={DedupedSounds} soundMethods={_soundFilter.Cached}/{_soundFilter.Lookups}) " +
        $"linePaths={LinePathsStarted} " +
        $"dropped={_schedule.Dropped} cancelled={_schedule.Cancelled} projectiles sent/mirrored/deduped/unknown={SentProjectiles}/{Mirrored}/{Deduped}/{UnknownAddress} " +
        $"flying={_outgoing.Count} mirrors={_mirrors.Count} failures={Failures}";

    /// <summary>
    /// Receive handles incoming fx and session end resets everything. The sound filter resolves
    /// delegate method names through MethodName before the known sound methods are seeded.
    /// </summary>
    public MonsterFxSync(CoopRuntime rt)
    {
        _rt = rt;
        rt.Session.OnMonsterFx += Receive;
        rt.Session.OnSessionEnded += _ => Reset();
        _soundFilter = new SoundDelegateFilter(MethodName);
        SeedSoundMethods();
    }

    /// <summary>
    /// Reads the IL2CPP name of a method; returns null when the runtime gives no name pointer.
    /// </summary>
    private static string MethodName(IntPtr methodInfo)
    {
        var name = IL2CPP.il2cpp_method_get_name(methodInfo);
        return name != IntPtr.Zero ? Marshal.PtrToStringAnsi(name) : null;
    }

    /// <summary>
    /// Both config switches must be on, the game active and the session connected.
    /// </summary>
    private bool Enabled =>
        CoopConfig.SyncEnemyEffects.Value && CoopConfig.SyncMonsters.Value &&
        _rt.GameActive && _rt.Session.IsConnected;

    /// <summary>
    /// Sends only for a non-negative, locally owned, non-private instance outside level loading.
    /// </summary>
    private bool ShouldSend(int instance)
    {
        if (instance < 0 || !Enabled || GameState.IsLoadingLevel || !_rt.Authority.IsMine(instance) ||
            HelperRules.IsPrivateId(instance))
            return false;
        // Client: the host always receives. Host: only when someone else is in this level.
        return _rt.Session.IsClient || _rt.Session.MonsterRecipientCount(GameState.CurrentLevelId) > 0;
    }

    // ---- capture ----

    public void OnEffect(Monster monster, Param param)
    {
        // The effect's transform must sit under the monster's own transform, because receivers
        // locate it by the relative path on their copy.
        try
        {
            if (monster == null || param == null) return;
            var instance = GameState.MonsterInstanceId(monster);
            if (!ShouldSend(instance)) return;
            var effect = param.StringParam;
            var transform = param.TransformInst;
            if (string.IsNullOrEmpty(effect) || !transform.Alive()) return;
            var path = PathUnder(transform, monster.transform);
            if (path == null) return; // parented to something we cannot address — skip it
            var msg = NewMsg(MonsterFxKind.Effect, instance);
            msg.Effect = effect;
            msg.HasParent = true;
            msg.Parent = path;
            // Placement holds position, rotation and scale in slots 0-2, 3-5 and 6-8, the layout
            // Present unpacks for PlayEffect.
            var p = param.Position; var r = param.Rotation; var s = param.Scale;
            msg.Placement[0] = p.x; msg.Placement[1] = p.y; msg.Placement[2] = p.z;
            msg.Placement[3] = r.x; msg.Placement[4] = r.y; msg.Placement[5] = r.z;
            msg.Placement[6] = s.x; msg.Placement[7] = s.y; msg.Placement[8] = s.z;
            msg.World = param.BoolParam2;
            msg.WorldDelay = param.FloatParam1;
            _rt.Session.SendMonsterFx(msg);
            SentEffects++;
        }
        catch (Exception ex) { Fail("effect capture", ex); }
    }

    /// <summary>
    /// Converts the action group's weapon trail definitions into timed windows measured from the
    /// action's start. Sounds, effects and cancels travel separately.
    /// </summary>
    public void OnAttack(MonsterActionGroupParent group, GameDef.ActionGroupDefine define)
    {
        try
        {
            if (group == null || define == null) return;
            var monster = group._Owner;
            if (monster == null) return;
            var instance = GameState.MonsterInstanceId(monster);
            if (!ShouldSend(instance)) return;

            var msg = NewMsg(MonsterFxKind.Attack, instance);
            var trails = define.WeapontrailInfo;
            if (trails != null && trails.Count > 0)
            {
                // Charged attacks run their trails after go time + air time, others after the attack delay.
                var charge = GameDef.GameDefConfigExtension.GetChargetime(define, ActorDefine.ActorType.Me) > ChargeThreshold || (int)define.NextCharge > 0
                    ? define.GoTime + define.AirTime
                    : GameDef.GameDefConfigExtension.DelayTime_Attack(define);
                foreach (var t in trails.Each())
                {
                    // The check uses continue rather than break, so after eight trails the
                    // remaining entries are skipped, and null entries are skipped too.
                    if (t == null || msg.Trails.Count == 8) continue;
                    // Absolute time since the action began; ReadyBegin windows start right away.
                    var start = t.Start + (t.ReadyBegin ? 0f : charge);
                    // Each tuple is (group index clamped to a byte, start, duration, speed). A
                    // speed of zero or less becomes 1, and the result is clamped to 1..255.
                    msg.Trails.Add(((byte)Math.Clamp(t.Index, 0, 255), start,
                        t.End - t.Start, (byte)Math.Clamp(t.Speed > 0 ? t.Speed : 1, 1, 255)));
                }
            }

            // DelayAction tasks hold the DelayUtility; its machine is the monster's, so a cancel
            // can be mapped back to this instance.
            try
            {
                var utility = monster.Machine?._DelayUtility;
                // Maps the DelayUtility pointer to this instance so that OnCancel, which only
                // receives the utility, can find the monster.
                if (utility != null) _delayOwners[utility.Pointer] = instance;
            }
            catch { }

            // An attack with nothing that observers can present is not sent.
            if (msg.Trails.Count == 0) return;

            // Marks that a cancellable send happened. OnCancel consumes this flag, so at most one
            // cancel follows each such send.
            _cancellable.Add(instance);
            _rt.Session.SendMonsterFx(msg);
            SentAttacks++;
        }
        catch (Exception ex) { Fail("attack capture", ex); }
    }

    // ---- interrupted-attack cancellation ----

    public bool OnDo(Monster monster, Il2CppSystem.Action<Param> action, float delay, Param param)
    {
        // Returns false only to suppress a native sound on a remote monster's copy. Every other
        // path returns true and leaves the game's call alone.
        try
        {
            // Only sound callbacks are of interest; returning false suppresses a native sound
            // that was just played as a relayed copy.
            if (action == null || param == null || monster == null || !_rt.Session.IsConnected) return true;
            // Delegates whose method the sound filter does not recognise are ignored, so only
            // sound callbacks reach the checks below.
            if (!_soundFilter.IsSound(((Il2CppSystem.Delegate)action).method_ptr, ((Il2CppSystem.Delegate)action).method)) return true;
            var audioType = (int)param.AudioType;
            // Audio type 0 carries no sound and is ignored.
            if (audioType == 0) return true;
            var instance = GameState.MonsterInstanceId(monster);
            if (instance < 0) return true;
            // The local replica of another peer's monster plays its own sounds. Only immediate
            // ones are checked against relayed copies, and the rest pass through.
            if (RemoteMonsterRegistry.IsRemote(monster.Pointer))
            {
                // A relayed sound being presented right now, or a delayed callback, passes without
                // being recorded as native.
                if (_presentingSound || delay > 0f) return true;
                var now = Time.realtimeSinceStartup;
                // If the same instance and audio type was relayed within 0.35 seconds, as
                // IsDuplicate judges it, the native copy is dropped. Otherwise its time is stored
                // so that a later relayed copy is dropped in Present.
                if (MonsterSoundRules.IsDuplicate(_relayedSoundAt, (instance, audioType), now, 0.35f)) { DedupedSounds++; return false; }
                _nativeSoundAt[(instance, audioType)] = now;
                return true;
            }
            if (!ShouldSend(instance)) return true;
            var msg = NewMsg(MonsterFxKind.Attack, instance);
            // A negative delay is sent as 0, and the source index is converted by WireSource for
            // the wire.
            msg.Sounds.Add((audioType, Math.Max(0f, delay), MonsterSoundRules.WireSource(param.AudioSourceIndex)));
            if (delay > 0f)
            {
                // Same cancellation bookkeeping as trails: only delayed sounds ride the
                // DelayUtility and can be interrupted.
                try
                {
                    var utility = monster.Machine?._DelayUtility;
                    if (utility != null) _delayOwners[utility.Pointer] = instance;
                }
                catch { }
                _cancellable.Add(instance);
            }
            _rt.Session.SendMonsterFx(msg);
            SentSounds++;
        }
        catch (Exception ex) { Fail("sound capture", ex); }
        return true;
    }

    /// Behavior-tree audio tasks do not call Monster.DoSound; send their sound as an attack message.
    public void OnTreeAudio(EventPlayAudio task)
    {
        // Sounds played by behavior-tree tasks are found through the task's game object and its
        // nearest parent Monster. NPCs are skipped.
        try
        {
            if (task == null || !_rt.Session.IsConnected) return;
            var name = task.AudioType;
            // The task's string is parsed case-sensitively as an AudioType name; unknown names and
            // type 0 are ignored.
            if (string.IsNullOrEmpty(name) || !Enum.TryParse<GameDef.AudioType>(name, false, out var audioType) ||
                (int)audioType == 0) return;
            var go = task.gameObject;
            if (go == null) return;
            var monster = go.GetComponentInParent<Monster>();
            if (monster == null || GameState.IsNpc(monster)) return;
            var instance = GameState.MonsterInstanceId(monster);
            if (!ShouldSend(instance)) return;
            var now = Time.realtimeSinceStartup;
            // The same instance and audio type from a tree within 0.1 seconds is sent only once.
            if (MonsterSoundRules.IsDuplicate(_treeSoundAt, (instance, (int)audioType), now, 0.1f)) return;
            _treeSoundAt[(instance, (int)audioType)] = now;
            var msg = NewMsg(MonsterFxKind.Attack, instance);
            // Tree sounds carry no delay and source index 0.
            msg.Sounds.Add(((int)audioType, 0f, (byte)0));
            _rt.Session.SendMonsterFx(msg);
            TreeSounds++;
        }
        catch (Exception ex) { Fail("tree sound capture", ex); }
    }

    public void OnCancel(DelayUtility delay)
    {
        try
        {
            // Only DelayUtilities registered by OnAttack or a delayed OnDo are mapped. Others are
            // ignored.
            if (delay == null || !_delayOwners.TryGetValue(delay.Pointer, out var instance)) return;
            // Removing the flag before the ShouldSend check means the flag is consumed even when
            // no cancel is sent.
            if (!_cancellable.Remove(instance)) return;
            if (!ShouldSend(instance)) return;
            _rt.Session.SendMonsterFx(NewMsg(MonsterFxKind.Cancel, instance));
            SentCancels++;
        }
        catch (Exception ex) { Fail("cancel capture", ex); }
    }

    /// <summary>
    /// Every message carries the current level, authority revision and sender time. Receivers
    /// compare the time with the monster's presentation clock.
    /// </summary>
    private MonsterFxMsg NewMsg(MonsterFxKind kind, int instance) => new()
    {
        Kind = kind, InstanceId = instance, LevelId = GameState.CurrentLevelId,
        AuthorityRevision = _rt.Authority.Revision, Time = Time.realtimeSinceStartup,
    };

    // ---- applier ----

    /// Slash-separated names from below root down to t, or null when t is not under root.
    internal static string PathUnder(Transform t, Transform root)
    {
        // Walks up at most 64 parents. For Arm/Hand under root it collects Hand, then Arm, and
        // reverses to "Arm/Hand". If t is root itself the result is the empty string, which
        // FindParent maps back to the root.
        if (root == null) return null;
        var parts = new List<string>();
        for (var i = 0; t != null && i < 64; i++, t = t.parent)
        {
            if (t.Pointer == root.Pointer) { parts.Reverse(); return string.Join("/", parts); }
            parts.Add(t.name);
        }
        return null; // not under this monster's transform
    }

    private void Receive(MonsterFxMsg msg)
    {
        try
        {
            // Messages from another level, or any message while disabled or loading, are dropped.
            if (!Enabled || GameState.IsLoadingLevel || msg.LevelId != GameState.CurrentLevelId) return;
            // Drops messages about our own monsters and messages from a peer that is not the
            // current owner, such as samples sent before an ownership change.
            if (_rt.Authority.IsMine(msg.InstanceId) || _rt.Authority.OwnerOf(msg.InstanceId) != msg.SimulatorPeerId) return;
            var rm = _rt.MonsterClient.GetControlled(msg.InstanceId);
            if (rm == null) return; // state snapshots have not arrived yet; never fabricate a monster
            // Projectile, animator and visibility messages apply immediately; the remaining kinds
            // are queued.
            if (msg.Kind == MonsterFxKind.Projectile) { ReceiveProjectile(msg); Received++; return; }
            if (msg.Kind == MonsterFxKind.Animator) { PlayAnimator(rm, msg); Received++; return; }
            if (msg.Kind == MonsterFxKind.Active) { SetActive(rm, msg); Received++; return; }
            var clock = rm.PresentationClock;
            // Lag is the sender time minus the local copy's presentation clock. Before the clock
            // is finite, the configured interpolation delay stands in.
            var observedLag = float.IsFinite(clock) ? msg.Time - clock : CoopConfig.InterpolationDelay.Value;
            _schedule.Add(msg, Time.realtimeSinceStartup, observedLag);
            Received++;
        }
        catch (Exception ex) { Fail("receive", ex); }
    }

    /// Positions of our flying projectiles and of recent landings.
    public void CollectProjectileOrigins(List<(float X, float Y, float Z)> into, float now)
    {
        // The list is cleared first. It then holds the last positions of our flying projectiles
        // plus landings from the last LandingMemory seconds, and older landings are removed on the
        // way.
        into.Clear();
        foreach (var o in _outgoing)
            if (o.HasPos) into.Add((o.LastPos.x, o.LastPos.y, o.LastPos.z));
        for (var i = _landings.Count - 1; i >= 0; i--)
        {
            if (now - _landings[i].At > LandingMemory) { _landings.RemoveAt(i); continue; }
            var p = _landings[i].Pos;
            into.Add((p.x, p.y, p.z));
        }
    }
    private const float LandingMemory = 1.5f;

    public void Tick(float now)
    {
        // Everything tracked belongs to the current level; forget it all when the level changes.
        var level = GameState.CurrentLevelId;
        // _levelId starts at -1, so the first Tick in any level also resets.
        if (level != _levelId) { _levelId = level; Reset(); }
        // Outgoing projectiles, visibility watches and mirrors advance even when the schedule is
        // empty or sync is disabled.
        if (_outgoing.Count > 0) TickOutgoing(now);
        if (_rigs.Count > 0) TickRigs(now);
        if (_mirrors.Count > 0) TickMirrors(now);
        if (_schedule.Pending == 0) return;
        // When disabled, pending presentations are discarded rather than delivered late.
        if (!Enabled) { _schedule.Clear(); return; }
        _due.Clear();
        // _due is reused each tick; the schedule fills it with the items whose time has come.
        _schedule.Due(now, _due);
        foreach (var item in _due)
            Present(item);
    }

    private void Present(FxItem item)
    {
        try
        {
            var rm = _rt.MonsterClient.GetControlled(item.Instance);
            // A missing or dead copy drops every pending item for that instance.
            if (rm == null || !rm.Monster.Alive()) { _schedule.Forget(item.Instance); return; }
            var monster = rm.Monster;
            // A hidden monster presents nothing except trail stops, so trails started before
            // hiding are still switched off.
            if (item.Action != FxAction.TrailStop && monster.IsHide()) return;
            switch (item.Action)
            {
                case FxAction.Effect:
                    var parent = FindParent(rm, item.Msg.Parent);
                    if (parent == null) return;
                    var p = item.Msg.Placement;
                    monster.PlayEffect(0f, item.Msg.Effect, parent, new Vector3(p[0], p[1], p[2]),
                        new Vector3(p[3], p[4], p[5]), new Vector3(p[6], p[7], p[8]),
                        false, item.Msg.World, item.Msg.WorldDelay);
                    PlayedEffects++;
                    break;
                case FxAction.Sound:
                    MonsterActionGroupParent group = null;
                    try
                    {
                        // The CurrentActionGroup property is tried first, then
                        // GetCurrentActionGroup cast to the monster kind. Without a group the
                        // sound cannot be played and is counted as NoGroup.
                        var property = monster.CurrentActionGroup;
                        group = property != null ? property
                            : monster.GetCurrentActionGroup()?.TryCast<MonsterActionGroupParent>();
                    }
                    catch { }
                    if (group == null) { NoGroup++; return; }
                    int sourceCount = 0; try { sourceCount = monster.GetAudioSources()?.Length ?? 0; } catch { }
                    var witness = item.Msg.Sounds[item.Index];
                    var soundNow = Time.realtimeSinceStartup;
                    // Skipped when the copy played the same sound natively within 0.35 seconds.
                    // Otherwise the relay time is recorded, which lets OnDo drop a later native
                    // copy.
                    if (MonsterSoundRules.IsDuplicate(_nativeSoundAt, (item.Instance, witness.AudioType), soundNow, 0.35f)) { DedupedSounds++; return; }
                    _relayedSoundAt[(item.Instance, witness.AudioType)] = soundNow;
                    _presentingSound = true;
                    // The vanilla call, as the action's own delayed callback would make it.
                    try { group.DoSound((GameDef.AudioType)witness.AudioType, 0f, MonsterSoundRules.ReplicaSource(witness.Source, sourceCount)); }
                    finally { _presentingSound = false; } PlayedSounds++;
                    break;
                case FxAction.TrailStart:
                case FxAction.TrailStop:
                    SetTrail(monster, item.Group, item.Action == FxAction.TrailStart,
                        item.Msg == null ? 1 : item.Msg.Trails[item.Index].Speed);
                    break;
            }
        }
        catch (Exception ex) { Fail($"present {item.Action}", ex); }
    }

    /// <summary>
    /// groupIndex selects one of the current action group's weapon trail groups. An out-of-range
    /// index does nothing, and a failure on one trail does not stop the others.
    /// </summary>
    private void SetTrail(Monster m, int groupIndex, bool start, int speed)
    {
        var groups = m.CurrentActionGroup?._WeaponTrailGroups;
        if (groups == null || groupIndex < 0 || groupIndex >= groups.Count) return;
        var infos = groups[groupIndex]?.WeaponTrailInfos;
        if (infos == null) return;
        foreach (var t in infos.Each())
        {
            if (t == null) continue;
            try { if (start) t.TrailStart(speed); else t.TrailStop(false); TrailChanges++; }
            catch (Exception ex) { Fail("trail", ex); }
        }
    }

    /// <summary>
    /// Resolved transforms per (instance, path); an entry is looked up again once its transform is
    /// destroyed.
    /// </summary>
    private readonly Dictionary<(int, string), Transform> _parents = new();

    private int _levelId = -1;

    /// When each sound was last relayed, played natively, or sent from a behavior tree, per
    /// instance and audio type; used to drop the same sound arriving twice.
    private readonly Dictionary<(int, int), float> _relayedSoundAt = new();
    private readonly Dictionary<(int, int), float> _nativeSoundAt = new();
    private readonly Dictionary<(int, int), float> _treeSoundAt = new();

    private Transform FindParent(RemoteMonster rm, string path)
    {
        var root = rm.Monster.transform;
        // An empty path means the monster's root transform.
        if (string.IsNullOrEmpty(path)) return root;
        if (_parents.TryGetValue((rm.InstanceId, path), out var cached) && cached.Alive()) return cached;
        // Transform.Find resolves the slash path relative to the root, and misses are not cached.
        var t = root.Find(path);
        if (t.Alive()) _parents[(rm.InstanceId, path)] = t;
        if (!t.Alive()) return null;
        return t;
    }

    // ---- animator state replication ----

    /// Replicate an Animator.Play on one of our monsters, then watch the objects two levels
    /// below the played transform for a while and send their visibility changes.
    public void OnAnimatorPlay(Monster monster, Transform at, string state)
    {
        try
        {
            // Only real plays on local monsters are sent; the copies of remote monsters play
            // through PlayAnimator and are ignored here.
            if (monster == null || at == null || string.IsNullOrEmpty(state) || !_rt.Session.IsConnected) return;
            if (RemoteMonsterRegistry.IsRemote(monster.Pointer)) return;
            var instance = GameState.MonsterInstanceId(monster);
            if (instance < 0 || !ShouldSend(instance)) return;
            var rootPath = PathUnder(at, monster.transform);
            if (rootPath == null) return;
            var msg = NewMsg(MonsterFxKind.Animator, instance);
            // The message reuses Effect for the state name and Parent for the path of the played
            // transform.
            msg.Effect = state;
            msg.Parent = rootPath;
            _rt.Session.SendMonsterFx(msg);
            SentAnimators++;
            var rig = new RigWatch { Monster = monster, Instance = instance, Root = at, Until = Time.realtimeSinceStartup + RigWatchSeconds };
            // Only objects exactly two levels below the played transform are watched, and each
            // starts with no known state.
            for (var c = 0; c < at.childCount; c++)
            {
                var child = at.GetChild(c);
                for (var g = 0; g < child.childCount; g++)
                {
                    var obj = child.GetChild(g);
                    var path = PathUnder(obj, monster.transform);
                    if (path != null) rig.Objects.Add((obj.gameObject, path, (bool?)null));
                }
            }
            _rigs.Add(rig);
            TickRigs(Time.realtimeSinceStartup); // capture initial visibility immediately
        }
        catch (Exception ex) { Fail("animator capture", ex); }
    }

    /// <summary>
    /// Iterates backwards so watches can be removed in place. A watch ends when its time runs out,
    /// its monster dies or the monster is no longer ours to send.
    /// </summary>
    private void TickRigs(float now)
    {
        for (var i = _rigs.Count - 1; i >= 0; i--)
        {
            var rig = _rigs[i];
            if (now > rig.Until || !rig.Monster.Alive() || !ShouldSend(rig.Instance)) { _rigs.RemoveAt(i); continue; }
            for (var o = 0; o < rig.Objects.Count; o++)
            {
                var (go, path, last) = rig.Objects[o];
                bool active;
                // An object that throws while being read is skipped for this tick; a destroyed
                // object counts as inactive.
                try { active = go.Alive() && go.activeSelf; } catch { continue; }
                // The state is null on first look, then the last seen activeSelf. Example: first
                // look active sends "1", a later switch off sends "0", and an unchanged state
                // sends nothing.
                if (last == active) continue;
                rig.Objects[o] = (go, path, active);
                if (last == null && !active) continue; // first look and already off: nothing to tell
                var msg = NewMsg(MonsterFxKind.Active, rig.Instance);
                msg.Effect = active ? "1" : "0";
                msg.Parent = path;
                _rt.Session.SendMonsterFx(msg);
                SentActives++;
            }
        }
    }

    private void SetActive(RemoteMonster rm, MonsterFxMsg msg)
    {
        try
        {
            var obj = FindParent(rm, msg.Parent);
            if (obj == null) return;
            // "1" activates the object and any other value deactivates it. The state is only
            // written when it differs.
            var active = msg.Effect == "1";
            if (obj.gameObject.activeSelf != active) obj.gameObject.SetActive(active);
            AppliedActives++;
        }
        catch (Exception ex) { Fail("active", ex); }
    }

    private void PlayAnimator(RemoteMonster rm, MonsterFxMsg msg)
    {
        try
        {
            var target = FindParent(rm, msg.Parent);
            if (target == null) return;
            // The Animator is looked for on the target first, then in its children, including
            // inactive ones.
            var animator = target.GetComponent<Animator>() ?? target.GetComponentInChildren<Animator>(true);
            if (animator == null) return;
            animator.Play(msg.Effect);
            PlayedAnimators++;
        }
        catch (Exception ex) { Fail("animator play", ex); }
    }

    // ---- bullet replication ----

    /// Owner side. Only bullets of our own monsters whose object comes from a named pool are sent;
    /// a bullet of a remote monster is only noted so that a mirror of the same shot is skipped.
    public void OnBulletStart(Bullets.BulletFactory factory)
    {
        try
        {
            if (factory == null) return;
            // The bullet's owner must be a Monster with a valid instance id.
            var monster = factory.__Owner_k__BackingField?.TryCast<Monster>();
            if (monster == null) return;
            var instance = GameState.MonsterInstanceId(monster);
            if (instance < 0) return;
            if (RemoteMonsterRegistry.IsRemote(monster.Pointer))
            {
                // Records when the local replica fired natively. TickMirrors uses this time to
                // drop a mirror of the same shot.
                _nativeReplicaShots[instance] = Time.realtimeSinceStartup;
                return;
            }
            if (!ShouldSend(instance) || _outgoing.Count >= MaxOutgoing) return;
            var go = factory._BulletObject_k__BackingField;
            if (!go.Alive()) return;
            // Receivers can only rebuild bullets taken from a named pool group, so bullets without
            // one are counted and not sent.
            var address = PoolAddressOf(go);
            if (string.IsNullOrEmpty(address)) { UnknownAddress++; return; }
            var now = Time.realtimeSinceStartup;
            // Ids come from a local counter and are only unique per sender; receivers key mirrors
            // by sender peer and id.
            var o = new Outgoing { Id = ++_nextProjectileId, Instance = instance, Factory = factory,
                                   Object = go, StartedAt = now, NextSend = now + ProjectileSendInterval };
            _outgoing.Add(o);
            SendProjectile(o, ProjectilePhase.Start, address);
            SentProjectiles++;
        }
        catch (Exception ex) { Fail("projectile capture", ex); }
    }

    /// Which named pool group one of our live objects belongs to, cached by pointer.
    internal string PoolAddressOf(GameObject go)
    {
        // Both hits and misses are cached by pointer until Reset, so a lookup scans the pool lists
        // at most once per object.
        if (_addresses.TryGetValue(go.Pointer, out var known)) return known;
        string found = null;
        var pool = AddressGameObjectPool.Instance?._AddressPoolList;
        if (pool != null)
            foreach (var kv in pool)
            {
                var list = kv.Value;
                if (list == null) continue;
                for (var i = 0; i < list.Count && found == null; i++)
                    if (list[i] != null && list[i].Pointer == go.Pointer) found = kv.Key;
                if (found != null) break;
            }
        _addresses[go.Pointer] = found; // misses are cached too
        return found;
    }

    private void TickOutgoing(float now)
    {
        // Iterates backwards so ended projectiles can be removed in place.
        for (var i = _outgoing.Count - 1; i >= 0; i--)
        {
            var o = _outgoing[i];
            // Still flying while the object is active and the factory still points at it.
            var alive = false;
            try
            {
                // A projectile ends once its object is gone or inactive, the factory holds another
                // object, it is older than MaxProjectileLife, or we may no longer send for its
                // monster. Any exception also ends it.
                alive = o.Object.Alive() && o.Object.activeInHierarchy &&
                        (o.Factory._BulletObject_k__BackingField?.Pointer ?? IntPtr.Zero) == o.Object.Pointer &&
                        now - o.StartedAt < MaxProjectileLife && ShouldSend(o.Instance);
            }
            catch { alive = false; }
            if (alive)
            {
                try { var t = o.Object.transform; o.LastPos = t.position; o.HasPos = true; } catch { }
            }
            else
            {
                // The last known position becomes a landing for CollectProjectileOrigins, and End
                // is always sent before removal.
                if (o.HasPos) _landings.Add((o.LastPos, now));
                SendProjectile(o, ProjectilePhase.End, null);
                _outgoing.RemoveAt(i);
                continue;
            }
            // Example: with NextSend at 10.05, a tick at 10.03 sends nothing, and a tick at 10.07
            // sends a Move and sets NextSend to about 10.137.
            if (now < o.NextSend) continue;
            o.NextSend = now + ProjectileSendInterval;
            SendProjectile(o, ProjectilePhase.Move, null);
        }
    }

    /// <summary>
    /// Only the connection is checked here; ShouldSend has already been applied by the callers.
    /// </summary>
    private void SendProjectile(Outgoing o, ProjectilePhase phase, string address)
    {
        try
        {
            if (!_rt.Session.IsConnected) return;
            var msg = NewMsg(MonsterFxKind.Projectile, o.Instance);
            msg.ProjectileId = o.Id;
            msg.Phase = phase;
            msg.Effect = address ?? ""; // pool address, sent only on Start
            // Start and Move carry the world position in slots 0-2 and the Euler angles in 3-5;
            // End carries no placement.
            if (phase != ProjectilePhase.End)
            {
                var t = o.Object.transform;
                var wp = t.position; var wr = t.eulerAngles;
                msg.Placement[0] = wp.x; msg.Placement[1] = wp.y; msg.Placement[2] = wp.z;
                msg.Placement[3] = wr.x; msg.Placement[4] = wr.y; msg.Placement[5] = wr.z;
            }
            _rt.Session.SendMonsterFx(msg);
        }
        catch (Exception ex) { Fail("projectile send", ex); }
    }

    private void ReceiveProjectile(MonsterFxMsg msg)
    {
        // The key pairs the sending peer with its projectile id, since ids from different senders
        // can collide.
        var key = (msg.SimulatorPeerId, msg.ProjectileId);
        _mirrors.TryGetValue(key, out var m);
        if (msg.Phase == ProjectilePhase.Start)
        {
            // Duplicate starts keep the original mirror.
            if (m != null || _mirrors.Count >= MaxMirrors) return;
            m = new Mirror { Sim = msg.SimulatorPeerId, Id = msg.ProjectileId, Instance = msg.InstanceId, Address = msg.Effect };
            // A start message carries the track's first sample.
            m.Track.Add(msg.Time, msg.Placement);
            _mirrors[key] = m;
            return;
        }
        if (m == null) return; // no start seen, or our cap dropped it: nothing to attach to
        if (msg.Phase == ProjectilePhase.Move) m.Track.Add(msg.Time, msg.Placement);
        else m.Track.End = msg.Time;
    }

    /// Presentation-clock driven: spawn each mirror once the clock reaches its track start, move
    /// it along the track and release it at the track's end.
    private void TickMirrors(float now)
    {
        // Keys to remove are collected first because the dictionary cannot change while it is
        // being enumerated.
        _mirrorScratch.Clear();
        foreach (var kv in _mirrors)
        {
            var m = kv.Value;
            try
            {
                var rm = _rt.MonsterClient.GetControlled(m.Instance);
                var clock = rm?.PresentationClock ?? float.NaN;
                var shotAt = _nativeReplicaShots.TryGetValue(m.Instance, out var shot);
                // A mirror is removed when its monster copy is gone, when a finite clock has
                // passed the track's end, or when the pool callback has not arrived five seconds
                // after the request.
                if (rm == null || float.IsFinite(clock) && m.Track.Finished(clock) ||
                    m.Requested && m.Object == null && now - m.RequestedAt > 5f) // callback never came: give up
                {
                    _mirrorScratch.Add(kv.Key); continue;
                }
                if (!float.IsFinite(clock)) continue;
                if (!m.Requested)
                {
                    if (clock < m.Track.Start) continue;
                    // Before spawning, a native shot in the last NativeShotWindow seconds means
                    // the copy already shows this shot, so no mirror is made.
                    if (shotAt && now - shot < NativeShotWindow) { Deduped++; _mirrorScratch.Add(kv.Key); continue; }
                    SpawnMirror(m, now);
                    continue;
                }
                if (m.Object == null) continue; // requested, callback not fired yet
                if (!m.Object.Alive() || !m.Object.activeSelf) { _mirrorScratch.Add(kv.Key); continue; } // someone released it
                // The local copy of the monster fired the same shot itself around the time the mirror appeared.
                if (shotAt && shot >= m.ShownAt - 0.1f && shot - m.ShownAt < NativeShotWindow)
                { Deduped++; _mirrorScratch.Add(kv.Key); continue; }
                // Between known samples TryPose may give nothing, and the object then keeps its
                // last pose.
                if (!m.Track.TryPose(clock, out var pose)) continue;
                var t = m.Object.transform;
                t.position = Il2CppUtil.MakeVec3(pose.X, pose.Y, pose.Z);
                t.eulerAngles = Il2CppUtil.MakeVec3(pose.Pitch, pose.Yaw, pose.Roll);
            }
            catch (Exception ex) { Fail("projectile present", ex); _mirrorScratch.Add(kv.Key); }
        }
        foreach (var key in _mirrorScratch)
        {
            if (_mirrors.TryGetValue(key, out var m)) ReleaseMirror(m);
            _mirrors.Remove(key);
        }
    }

    private void SpawnMirror(Mirror m, float now)
    {
        // Requested is set before anything can fail, so a failed spawn is never retried. The
        // 5-second timeout in TickMirrors removes it later.
        m.Requested = true;
        m.RequestedAt = now;
        var pool = AddressGameObjectPool.Instance;
        // With no pool or no pose at the track start the mirror is marked Gone, and any object
        // that still arrives is released at once.
        if (pool == null || !m.Track.TryPose(m.Track.Start, out var pose)) { m.Gone = true; return; }
        // The managed lambda is converted to an IL2CPP delegate and stored on the mirror, and the
        // pool calls it with the object when it is ready.
        m.Callback = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<GameObject, Il2CppSystem.Object>>(
            new Action<GameObject, Il2CppSystem.Object>((go, _) => OnMirrorSpawned(m, go)));
        var rotation = new Il2CppSystem.Nullable<UnityEngine.Quaternion>
        {
            value = UnityEngine.Quaternion.Euler(pose.Pitch, pose.Yaw, pose.Roll), hasValue = true,
        };
        // The object is requested at the first sample's position and rotation, with no scale
        // given.
        pool.GetGameObject(m.Address, Il2CppUtil.MakeVec3(pose.X, pose.Y, pose.Z), rotation,
            new Il2CppSystem.Nullable<Vector3>(), m.Callback, null);
    }

    /// <summary>
    /// Linear search over the tracked outgoing bullets by native pointer; null and destroyed
    /// objects never match.
    /// </summary>
    public bool IsOutgoing(IntPtr ptr)
    {
        if (ptr == IntPtr.Zero) return false;
        foreach (var o in _outgoing) if (o.Object != null && o.Object.Alive() && o.Object.Pointer == ptr) return true;
        return false;
    }

    /// <summary>
    /// Linear search over the shown mirrors by native pointer; mirrors still waiting for their
    /// object never match.
    /// </summary>
    public bool IsMirror(IntPtr ptr)
    {
        if (ptr == IntPtr.Zero) return false;
        foreach (var m in _mirrors.Values)
            if (m.Object != null && m.Object.Alive() && m.Object.Pointer == ptr) return true;
        return false;
    }

    private void OnMirrorSpawned(Mirror m, GameObject go)
    {
        try
        {
            if (!go.Alive()) return; // pool could not supply it: stay invisible
            // A mirror released before its object arrived hands the object straight back to the
            // pool.
            if (m.Gone) { AddressGameObjectPool.Instance?.ReleaseGameObject(go); return; }
            // A mirror is only shown: switch off its colliders, bullet logic and flight scripts.
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
                if (c != null && c.enabled) { c.enabled = false; m.DisabledColliders.Add(c); }
            foreach (var b in go.GetComponentsInChildren<Bullet>(true))
                if (b != null && b.enabled) { b.enabled = false; m.DisabledBehaviours.Add(b); }
            foreach (var f in go.GetComponentsInChildren<FlyingObject>(true))
                if (f != null && f.enabled) { f.enabled = false; m.DisabledBehaviours.Add(f); }
            m.Object = go;
            m.ShownAt = Time.realtimeSinceStartup;
            // Line paths are started on the mirror so their visuals run while its flight scripts
            // stay disabled.
            LinePathsStarted += StartLinePaths(go);
            Mirrored++;
        }
        catch (Exception ex) { Fail("projectile spawn", ex); }
    }

    private void ReleaseMirror(Mirror m)
    {
        // Gone is set before anything else, so a callback that arrives later releases its object
        // instead of showing it.
        m.Gone = true;
        var go = m.Object; m.Object = null;
        if (!go.Alive()) return; // callback pending: OnMirrorSpawned releases on Gone
        try
        {
            foreach (var c in m.DisabledColliders) if (c.Alive()) c.enabled = true;   // hand the object back
            foreach (var b in m.DisabledBehaviours) if (b.Alive()) b.enabled = true;  // as the pool gave it
            m.DisabledColliders.Clear(); m.DisabledBehaviours.Clear();
            StopLinePaths(go);
            // Objects already deactivated are not released again.
            if (go.activeSelf) AddressGameObjectPool.Instance?.ReleaseGameObject(go);
        }
        catch (Exception ex) { Fail("projectile release", ex); }
    }

    /// Start the object's enabled LineRenderPath components; returns how many were started.
    internal static int StartLinePaths(GameObject go)
    {
        var n = 0;
        try
        {
            // Only active components are searched, and of those only enabled ones get Init. An
            // exception stops the loop, and the count so far is returned.
            foreach (var lp in go.GetComponentsInChildren<LineRenderPath>(false))
            {
                if (lp == null || !lp.enabled) continue;
                lp.Init();
                n++;
            }
        }
        catch { }
        return n;
    }

    /// Stop every LineRenderPath on the object, active or not.
    internal static void StopLinePaths(GameObject go)
    {
        try
        {
            if (!go.Alive()) return;
            // Inactive components are included, so paths on hidden children are stopped too.
            foreach (var lp in go.GetComponentsInChildren<LineRenderPath>(true))
                if (lp != null) lp.Stop();
        }
        catch { }
    }

    private void Reset()
    {
        // Mirrors are released before the table is cleared. Outgoing bullets are dropped without
        // an End message.
        foreach (var m in _mirrors.Values) ReleaseMirror(m); // objects belong to the level's pool
        _mirrors.Clear();
        _outgoing.Clear();
        _rigs.Clear();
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

    /// <summary>
    /// Every failure is counted, but only the first is logged for the object's lifetime.
    /// </summary>
    private void Fail(string where, Exception ex)
    {
        Failures++;
        if (_failureLogged) return;
        _failureLogged = true;
        Log.Warn($"[EnemyFx] {where} failed once (cosmetic only, continuing): {ex.GetType().Name} {ex.Message}");
    }

    // ============================ delayed-action presentation ============================

    private readonly MonsterFxSchedule _schedule = new();
    /// <summary>
    /// Reused buffer that Tick fills from the schedule on each pass.
    /// </summary>
    private readonly List<FxItem> _due = new();
    private readonly Dictionary<IntPtr, int> _delayOwners = new(); // DelayUtility* -> monster instance
    private readonly HashSet<int> _cancellable = new();            // instances with a delayed send so far

    // ============================ projectile replication ============================
    // The sender streams samples tagged with the object's pool address; receivers take their own
    // object from AddressGameObjectPool and move it along the track by the presentation clock.

    private readonly List<(Vector3 Pos, float At)> _landings = new();
    private readonly List<Outgoing> _outgoing = new();
    /// <summary>
    /// Pool group name per native object pointer; a null value records a miss.
    /// </summary>
    private readonly Dictionary<IntPtr, string> _addresses = new();
    /// <summary>
    /// Mirrors keyed by (sending peer, projectile id).
    /// </summary>
    private readonly Dictionary<(byte, int), Mirror> _mirrors = new();
    private readonly List<(byte, int)> _mirrorScratch = new();
    private readonly Dictionary<int, float> _nativeReplicaShots = new(); // instance -> last local shot
    /// <summary>
    /// Active visibility watches started by OnAnimatorPlay.
    /// </summary>
    private readonly List<RigWatch> _rigs = new();

    /// <summary>
    /// A bullet of one of our monsters that is being streamed. Factory and Object are compared each
    /// tick to detect the end of its flight.
    /// </summary>
    private sealed class Outgoing
    {
        public int Id;
        public int Instance;
        public Bullets.BulletFactory Factory;
        public GameObject Object;
        public float NextSend, StartedAt;
        public Vector3 LastPos; // last observed position while flying
        public bool HasPos;
    }

    /// <summary>
    /// A locally shown copy of a remote projectile. Requested marks that the pool was asked for an
    /// object, Gone marks that the mirror was released or could not spawn, and ShownAt holds the
    /// time its object arrived.
    /// </summary>
    private sealed class Mirror
    {
        public byte Sim;
        public int Id;
        public int Instance;
        public string Address;
        public readonly ProjectileTrack Track = new();
        public GameObject Object;
        public bool Requested, Gone;
        public float RequestedAt, ShownAt;
        public readonly List<Behaviour> DisabledBehaviours = new();
        public readonly List<Collider> DisabledColliders = new();
        public Il2CppSystem.Action<GameObject, Il2CppSystem.Object> Callback; // keeps the converted delegate alive
    }

    /// <summary>
    /// A visibility watch. Objects holds each watched object, its path under the monster, and its
    /// last seen activeSelf, which is null before the first look.
    /// </summary>
    private sealed class RigWatch
    {
        public Monster Monster;
        public int Instance;
        public Transform Root;
        public float Until;
        public readonly List<(GameObject, string, bool?)> Objects = new();
    }
}
