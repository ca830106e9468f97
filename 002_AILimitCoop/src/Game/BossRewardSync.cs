/*
 * Captures, shares and replays boss rewards in a connected session. For() builds a Context only
 * for a boss or baby that this machine owns. Remember tags a native pickup or drop list with that
 * Context. BeforePickup and BeforeWorldDrop use the tag, or the static Current when there is none,
 * to turn the pickup into a BossRewardMsg and claim it through the receipt book; AfterPickup then
 * sends it to peers. Incoming rewards go from the session event into a deduplicated pending queue,
 * and Tick drains that queue one message per call once the game is loaded. _received, keyed by
 * reward.Key, keeps a reward from being granted twice, and OnGameClose resets every collection and
 * Current.
 */
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

// Shares a boss's rolled reward from the machine that owns the boss with every connected
// player, and applies rewards received from others exactly once.
public sealed class BossRewardSync
{
    // Identity of one boss encounter whose reward is being generated.
    public sealed class Context
    {
        public int Level;
        public int Instance;
        public int Boss;
        public int Drop;            // MonsterDropDefine id that granted it
        public ulong Epoch;         // shared encounter generation; both sides must agree
        public uint Attempt;        // same game generation, new attempt after legitimate failure
        /// <summary>
        /// Builds a fresh message from the context fields only; Items starts empty and is filled by
        /// Capture, and EmptyVictory is left for AfterNativeDeathDrop to set.
        /// </summary>
        public BossRewardMsg Message() => new BossRewardMsg
        {
            EncounterEpoch = Epoch,
            EncounterAttempt = Attempt,
            LevelId = Level,
            InstanceId = Instance,
            BossDefineId = Boss,
            DropDefineId = Drop,
        };
    }
    /// <summary>
    /// Fallback context for BeforePickup and BeforeWorldDrop when the native object was not tagged
    /// through Remember; it is static, so every instance shares it, and OnGameClose nulls it.
    /// </summary>
    public static Context? Current;

    private readonly CoopRuntime _runtime;
    /// <summary>
    /// Keys of rewards already granted here or produced here; it is checked before queueing and
    /// added again in Tick, so a duplicate that slipped into the queue is still dropped.
    /// </summary>
    private readonly HashSet<string> _received = new();
    private readonly RewardReceiptBook _receipts = new();
    private readonly Queue<BossRewardMsg> _pending = new();
    /// <summary>
    /// PendingKeys currently sitting in _pending, so a message retransmitted before Tick drains it
    /// is not enqueued a second time; Tick removes the key on dequeue.
    /// </summary>
    private readonly HashSet<string> _queued = new();
    /// <summary>
    /// Holds encounter keys built without epoch or attempt, so WasDelivered answers per level,
    /// instance, boss and drop across retries of the same fight.
    /// </summary>
    private readonly HashSet<string> _delivered = new();
    // Live only until the native pickup/drop it tagged.
    private readonly Dictionary<nint, (BackPackManager.PickUpInfo Pick, Context Context)> _pickContexts = new();
    private readonly Dictionary<nint, (Il2CppSystem.Collections.Generic.List<DropKickItemManager.DropKickInfo> Drops, Context Context)> _dropContexts = new();
    /// <summary>
    /// True only while Tick runs its own native PickUp, so BeforePickup lets that grant through
    /// instead of capturing and sharing it again.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// For example, level 3, instance 12, boss 500 and drop 7 give "3/12/500/7".
    /// </summary>
    private static string EncounterKey(int level, int instance, int boss, int drop) =>
        $"{level}/{instance}/{boss}/{drop}";

    public bool WasDelivered(int level, int instance, int boss, int drop) =>
        _delivered.Contains(EncounterKey(level, instance, boss, drop));

    private void Delivered(BossRewardMsg reward) => _delivered.Add(EncounterKey(
        reward.LevelId, reward.InstanceId, reward.BossDefineId, reward.DropDefineId));

    public int SharedCount;
    public int ReceivedCount;

    public BossRewardSync(CoopRuntime runtime)
    {
        _runtime = runtime;
        // The handler only queues; granting waits for Tick, which checks that a level is loaded
        // and a local player exists.
        runtime.Session.OnBossReward += reward =>
        {
            // Queue exactly once; a retransmitted reward must not be granted twice.
            if (!_received.Contains(reward.Key) && _queued.Add(reward.PendingKey))
                _pending.Enqueue(reward);
        };
    }

    // Returns the encounter context for a boss this machine owns, or null when the monster's
    // reward is not shared.
    public static Context? For(Monster? monster, GameDef.MonsterDropDefine? drop = null)
    {
        try
        {
            // Any failure in the checks below falls into the catch and yields null, so a monster
            // that cannot be identified is simply not shared.
            if (CoopRuntime.Instance?.Session.IsConnected != true || monster == null)
                return null;
            var define = monster._Define;
            if (define is null || (define.MyActorType != GameDef.ActorType.Boss
                && define.MyActorType != GameDef.ActorType.Baby))
                return null;
            if (GameState.IsNpc(monster)) return null;
            int id = GameState.MonsterInstanceId(monster);
            if (id < 0) return null;
            // On a client, any boss with a BossEncounterProfile is excluded here.
            if (CoopRuntime.Instance.Session.IsClient &&
                BossEncounterProfile.For(monster) != null)
                return null;
            if (!CoopRuntime.Instance.Authority.IsMine(id)) return null;
            // The stamp's epoch and attempt go into the message so the receiver's encounter
            // tracker can match it to its own generation of the fight.
            var stamp = CoopRuntime.Instance.Encounters.Stamp(id);
            // Drop uses the passed drop define when given, otherwise the monster define's DropID.
            return new Context
            {
                Epoch = stamp.Epoch,
                Attempt = stamp.Attempt,
                Level = GameState.CurrentLevelId,
                Instance = id, Boss = define.ID,
                Drop = drop?.ID ?? define.DropID,
            };
        }
        catch (Exception ex) { Log.Debug("[Rewards] identifying boss: " + ex.Message); return null; }
    }

    public void Remember(Context context, BackPackManager.PickUpInfo? pick,
        Il2CppSystem.Collections.Generic.List<DropKickItemManager.DropKickInfo>? drops)
    {
        // Tags are keyed by native pointer, so a later object at the same address replaces the
        // earlier entry; entries stay until consumed by BeforePickup or BeforeWorldDrop, or until
        // OnGameClose.
        if (context is null) return;
        if (pick != null) _pickContexts[pick.Pointer] = (pick, context);
        if (drops != null) _dropContexts[drops.Pointer] = (drops, context);
    }

    // Converts the boss's pickup into a portable reward before it is applied locally, and
    // replaces the pickup with what the receipt book still allows.
    public bool BeforePickup(ref BackPackManager.PickUpInfo pick, out BossRewardMsg? reward)
    {
        reward = null;
        // With _applying set, the pickup is Tick's own grant of a received reward and must pass
        // unchanged.
        if (_applying || pick is null || !_runtime.Session.IsConnected) return true;
        Context? context = Current;
        // A tag from Remember takes precedence over Current and is consumed here.
        if (_pickContexts.Remove(pick.Pointer, out var tagged)) context = tagged.Context;
        if (context is null) return true;
        reward = Capture(context, pick);
        // An empty capture leaves the native pickup unchanged and shares nothing.
        if (reward.Items.Count == 0) { reward = null; return true; }
        // Claim returns only the part the receipt book still allows; when nothing is left, the
        // method returns false with a null reward, so AfterPickup has nothing to send.
        var claimed = _receipts.Claim(reward);
        if (claimed.Items.Count == 0) { reward = null; return false; }
        // Recording the key here keeps a peer's echo of this same reward from being granted again
        // by Tick.
        _received.Add(reward.Key);
        // Through the ref, the caller continues with the claimed subset, while the full captured
        // reward is what AfterPickup sends.
        pick = MakePickup(claimed);
        return true;
    }
    public void AfterPickup(BossRewardMsg? reward)
    {
        if (reward is null) return;
        SharedCount++;
        _runtime.Session.SendBossReward(reward);
        Delivered(reward);
        _runtime.Life.BossDefeated(reward);
        Log.Info($"[Rewards] shared boss {reward.BossDefineId} drop {reward.DropDefineId}: {reward.Items.Count} item entries with all connected players");
    }

    // A boss death that drops nothing is still shared as a victory without an item grant.
    public void AfterNativeDeathDrop(MonsterDeadState state)
    {
        // For returns null when the monster's reward is not shared, so only owned bosses reach the
        // checks below.
        Context? context = For(state?._Owner, state?._MonsterDropDefine);
        // This path applies only when both a pickup and a drop list exist and both are empty,
        // meaning a death that granted nothing.
        if (context is null || state!._MyPickUpInfo is null ||
            !state._MyPickUpInfo.IsEmpty() || state._DropKickInfoList is null ||
            state._DropKickInfoList.Count != 0)
            return;
        // Only these four dead-view types count as a victory; any other view returns without
        // sharing.
        GameDef.DeadViewType view = state._Owner.GetDeadViewType();
        if (view != GameDef.DeadViewType.Normal &&
            view != GameDef.DeadViewType.SemblanceQTE &&
            view != GameDef.DeadViewType.FlyMeteor &&
            view != GameDef.DeadViewType.Succumb)
            return;
        var reward = context.Message();
        reward.EmptyVictory = true;
        // Add fails when the key is already recorded, so a second call for the same reward sends
        // nothing.
        if (!_received.Add(reward.Key)) return;
        _runtime.Session.SendBossReward(reward);
        Delivered(reward);
        _runtime.Life.BossDefeated(reward);
        Log.Info($"[Rewards] native {view} victory for boss {context.Boss}: no item grant");
    }

    /// <summary>
    /// Converts a world drop list into one direct pickup carrying the same context, then picks it
    /// up itself and returns false. That pickup reaches BeforePickup, which finds the tag through
    /// pick.Pointer. For example, two drop entries become one PickUpInfo with both, which is tagged
    /// and then picked up.
    /// </summary>
    public bool BeforeWorldDrop(Il2CppSystem.Collections.Generic.List<DropKickItemManager.DropKickInfo>? drops)
    {
        if (drops is null || !_runtime.Session.IsConnected) return true;
        Context? context = Current;
        if (_dropContexts.Remove(drops.Pointer, out var tagged)) context = tagged.Context;
        if (context is null) return true;
        var pick = new BackPackManager.PickUpInfo();
        // Entries that are null or have no DropInfo are skipped.
        foreach (var drop in Il2CppUtil.Each(drops))
            if (drop?.DropInfo is not null)
                pick.AddPickInfoByDropType(DropKickItemManager.ParseType(drop.DropType),
                    drop.DropInfo.ID, drop.DropInfo.Count);
        if (pick.IsEmpty()) return true;
        Remember(context, pick, null);
        BackPackManager.Instance.PickUp(pick, true);
        return false;
    }

    /// <summary>
    /// Plain items with a positive count are written with Type 0 and weapons with Type 3, one entry
    /// per weapon with its skill. Each remaining list adds one entry per id with Count 1, typed by
    /// the ItemType cast to byte.
    /// </summary>
    private static BossRewardMsg Capture(Context context, BackPackManager.PickUpInfo pick)
    {
        var reward = context.Message();
        if (pick.ItemInfoList is not null)
            foreach (var item in Il2CppUtil.Each(pick.ItemInfoList))
                if (item.Count > 0)
                    reward.Items.Add(new RewardItem { Type = 0, Id = item.Id, Count = item.Count });
        if (pick.WeaponInfoList is not null)
            foreach (var weapon in Il2CppUtil.Each(pick.WeaponInfoList))
                reward.Items.Add(new RewardItem { Type = 3, Id = weapon.WeaponId, Count = 1,
                    SkillId = weapon.SkillId });
        AddIds(reward, GameDef.ItemType.Armor, pick.ArmorInfoList);
        AddIds(reward, GameDef.ItemType.Headwear, pick.HeadwearInfoList);
        AddIds(reward, GameDef.ItemType.Accessories, pick.AccessoriesInfoList);
        AddIds(reward, GameDef.ItemType.Magic, pick.MagicInfoList);
        AddIds(reward, GameDef.ItemType.Seal, pick.SealInfoList);
        AddIds(reward, GameDef.ItemType.Skill, pick.SkillInfoList);
        return reward;
    }

    private static void AddIds(BossRewardMsg reward, GameDef.ItemType type, Il2CppSystem.Collections.Generic.List<int>? ids)
    {
        if (ids is null) return;
        foreach (var id in Il2CppUtil.Each(ids))
            reward.Items.Add(new RewardItem { Type = (byte)type, Id = id, Count = 1 });
    }

    /// <summary>
    /// Handles at most one queued reward per call and returns early until a level is loaded and a
    /// local player exists.
    /// </summary>
    public void Tick()
    {
        if (_pending.Count == 0 || !_runtime.GameActive || GameState.IsLoadingLevel || GameState.LocalPlayer == null) return;
        var pick = BackPackManager.Instance;
        if (pick is null) return;
        // A null verdict means undecided, so the head stays queued and everything behind it waits;
        // false discards the reward after dequeue.
        bool? allow = _runtime.Encounters.AllowReward(_pending.Peek());
        if (allow is null) return;
        var reward = _pending.Dequeue();
        // The pending key is released once dequeued, while _received then blocks a later copy of
        // an accepted reward.
        _queued.Remove(reward.PendingKey);
        if (allow == false) return;
        if (!_received.Add(reward.Key)) return;
        if (reward.EmptyVictory)
        {
            Delivered(reward);
            Log.Info($"[Rewards] confirmed native victory for boss {reward.BossDefineId} without an item grant");
            return;
        }
        var grant = _receipts.Claim(reward);
        // When the receipt book allows nothing, the reward is still marked delivered even though
        // no pickup runs.
        if (grant.Items.Count == 0) { Delivered(reward); return; }
        // Set before PickUp so BeforePickup sees this as an applied grant rather than a new boss
        // drop.
        _applying = true;
        try
        {
            var info = MakePickup(grant);
            pick.PickUp(info, true);
            Delivered(reward);
            ReceivedCount++;
            _runtime.UI.Notify("You received the boss reward.");
            Log.Info($"[Rewards] received boss {reward.BossDefineId} drop from level {reward.LevelId}");
        }
        catch (Exception ex) { Log.Error("[Rewards] native pickup failed; check inventory before retrying", ex); }
        finally { _applying = false; }
    }

    public void OnGameClose()
    {
        Current = null;
        _pickContexts.Clear();
        _dropContexts.Clear();
        _received.Clear();
        _pending.Clear();
        _queued.Clear();
        _receipts.Clear();
        _delivered.Clear();
    }

    /// <summary>
    /// Type 3 entries expand into Count separate weapon entries, and every other type goes through
    /// AddPickInfoByDropType with its count; for example, Type 3 with Count 2 yields two
    /// PickUpWeaponInfo.
    /// </summary>
    private static BackPackManager.PickUpInfo MakePickup(BossRewardMsg reward)
    {
        var pick = new BackPackManager.PickUpInfo();
        foreach (var item in reward.Items)
        {
            if (item.Type == 3)
            {
                pick.WeaponInfoList ??= new Il2CppSystem.Collections.Generic.List<BackPackManager.PickUpWeaponInfo>();
                for (int i = 0; i < item.Count; i++)
                    pick.WeaponInfoList.Add(new BackPackManager.PickUpWeaponInfo { WeaponId = item.Id, SkillId = item.SkillId });
            }
            else pick.AddPickInfoByDropType((GameDef.ItemType)item.Type, item.Id, item.Count);
        }
        return pick;
    }
}
