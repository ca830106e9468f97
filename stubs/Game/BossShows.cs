// Stand-in for the game's boss presentation and what a fight leaves behind: the boss show manager that plays a
// boss's intro cutscene when a player walks into its arena and wakes the boss after it, the timeline directors and
// the cutscene view with its hold-to-skip, the boss bar list, the backpack that takes a pickup, and the save's
// records of dead monsters and interactive states.
using System;
using System.Collections.Generic;
using System.Linq;
using Logic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Playables;

namespace SenseGame
{
    public partial class BossShowInfoManager
    {
        /// <summary>A player entered the arena of the boss with this unique id: its show's intro plays, and the
        /// show's bosses wake when it ends (at once when the show has no timeline).</summary>
        void Trigger(bool active, int uniqueId)
        {
            if (!active || BossShowInfos == null) return;
            var info = BossShowInfos.FirstOrDefault(i => i?.BossNodes != null && i.BossNodes.Any(n => n.InstanceID == uniqueId));
            if (info == null) return;
            var bosses = info.BossNodes.Select(n => ActorManager.Monsters().FirstOrDefault(m => m.InstanceId == n.InstanceID))
                .Where(m => m && m.Hp > 0f && !m.IsHide()).ToList();
            if (bosses.Count == 0) return;
            TimelineDirector director = null;
            if (TimelineDirectorMananger.Instance?._TimelineDic?.TryGetValue(info.TimelineID, out director) != true || !director)
            {
                Wake(bosses);
                return;
            }
            director.Ended = () => Wake(bosses);
            TimelineDirectorMananger.Instance.PlayTimeline(info.TimelineID, null);
        }

        /// <summary>Each boss's sleep task activates it.</summary>
        static void Wake(List<Monster> bosses)
        {
            foreach (var boss in bosses.Where(b => b && b.Hp > 0f))
                if (boss.SleepTask != null) boss.SleepTask.BossActorActive();
                else boss.BossActive();
        }
    }
}

public partial class TimelineDirector
{
    /// <summary>The cutscene playing now, and what runs when this one ends.</summary>
    public static TimelineDirector Current;
    public Action Ended;
    float _startedAt;

    void Play()
    {
        if (!_PlayableDirector) return;
        _PlayableDirector.state = PlayState.Playing;
        _startedAt = Time.time;
        Current = this;
        TimelineDirectorMananger.TimelineRunning = true;
        var view = UnityEngine.Object.FindObjectOfType<TimeLineView>();
        if (view && view.CanvasGroup)
        {
            view.CanvasGroup.alpha = 1f;
            view.timer = 0f;
        }
    }

    /// <summary>The cutscene ends by itself after its length.</summary>
    void Update()
    {
        if (_PlayableDirector && _PlayableDirector.state == PlayState.Playing && Time.time - _startedAt >= _PlayableDirector.duration)
            StopTimeline();
    }

    void Stop()
    {
        if (!_PlayableDirector || _PlayableDirector.state != PlayState.Playing) return;
        _PlayableDirector.state = PlayState.Paused;
        if (Current == this) Current = null;
        TimelineDirectorMananger.TimelineRunning = false;
        var view = UnityEngine.Object.FindObjectOfType<TimeLineView>();
        if (view && view.CanvasGroup) view.CanvasGroup.alpha = 0f;
        var ended = Ended;
        Ended = null;
        ended?.Invoke();
    }
}

public partial class TimeLineView
{
    /// <summary>While a cutscene shows, Space (or the pad's A) held for <see cref="duration"/> seconds asks to skip it.</summary>
    void Update()
    {
        if (!CanvasGroup || CanvasGroup.alpha <= 0f) return;
        bool held = Keyboard.current[Key.Space].isPressed || Gamepad.current?.buttonSouth.isPressed == true;
        if (!held)
        {
            timer = 0f;
            return;
        }
        bool was = timer >= duration;
        timer += Time.unscaledDeltaTime;
        if (!was && timer >= duration) SkipTimeLine();
    }

    /// <summary>A skip held long enough stops the cutscene; the timer starts over.</summary>
    void Skip()
    {
        if (timer < duration) return;
        timer = 0f;
        TimelineDirector.Current?.StopTimeline();
    }
}

public partial class UI_BossHPList
{
    /// <summary>The bosses whose bars show.</summary>
    public readonly List<IActor> Shown = new();
}

public partial class BackPackManager
{
    /// <summary>What the player picked up: (kind, id, count).</summary>
    public readonly List<(string Kind, int Id, int Count)> Items = new();

    void Take(PickUpInfo pick)
    {
        if (pick == null) return;
        foreach (var i in pick.ItemInfoList ?? new()) Items.Add(("item", i.Id, i.Count));
        foreach (var w in pick.WeaponInfoList ?? new()) Items.Add(("weapon", w.WeaponId, 1));
        foreach (var (kind, list) in pick.Lists()) foreach (var id in list) Items.Add((kind.ToString(), id, 1));
    }

    public partial class PickUpInfo
    {
        /// <summary>Equipment and spells go to their own lists; anything else is an item with its count.</summary>
        void Add(GameDef.ItemType type, int id, int count)
        {
            switch (type)
            {
                case GameDef.ItemType.Armor: (ArmorInfoList ??= new()).Add(id); break;
                case GameDef.ItemType.Headwear: (HeadwearInfoList ??= new()).Add(id); break;
                case GameDef.ItemType.Accessories: (AccessoriesInfoList ??= new()).Add(id); break;
                case GameDef.ItemType.Magic: (MagicInfoList ??= new()).Add(id); break;
                case GameDef.ItemType.Skill: (SkillInfoList ??= new()).Add(id); break;
                case GameDef.ItemType.Seal: (SealInfoList ??= new()).Add(id); break;
                default: (ItemInfoList ??= new()).Add(new PickUpItemInfo { Id = id, Count = count }); break;
            }
        }

        internal IEnumerable<(GameDef.ItemType, Il2CppSystem.Collections.Generic.List<int>)> Lists()
        {
            foreach (var (type, list) in new[] { (GameDef.ItemType.Armor, ArmorInfoList), (GameDef.ItemType.Headwear, HeadwearInfoList),
                (GameDef.ItemType.Accessories, AccessoriesInfoList), (GameDef.ItemType.Magic, MagicInfoList),
                (GameDef.ItemType.Skill, SkillInfoList), (GameDef.ItemType.Seal, SealInfoList) })
                if (list != null) yield return (type, list);
        }

        int Entries() => (ItemInfoList?.Count ?? 0) + (WeaponInfoList?.Count ?? 0) + Lists().Sum(l => l.Item2.Count);
    }
}

public partial class InteractiveManager
{
    /// <summary>The save's records of monsters' deaths.</summary>
    public readonly List<ArchiveDef.MonsterStateModel> MonsterStates = new();
}
