// Stand-in for the game's fighting: what a monster does with a hit, a finisher and its death (health, sync rate,
// stagger, its target and sleep, an AI event its tree hears, the roguelike events its hits and death raise, the dead
// state's drop and save record), a player's guard against a monster's
// swing, the player's executions and backstabs, the attack checks that hurt a body, and the actor manager that
// updates the level's monsters each frame. Each member works from its inputs; the numbers are plain data.
using System;
using System.Collections.Generic;
using System.Linq;
using BehaviorDesigner.Runtime.Tasks;
using Logic;
using UnityEngine;

namespace Logic
{
    public partial class Monster
    {
        /// <summary>The sync rate a monster starts with, its sight, the health its swing takes.</summary>
        public float ConfidenceMax = 100f;
        public float SightDistance = 8f;
        public float AttackPower = 20f;
        /// <summary>The circle round the monster where a player wakes it.</summary>
        public float AIActiveDistance = 12f, AIActiveHeight = 5f;
        /// <summary>The save flags the monster's death sets (a boss's progress).</summary>
        public int[] ProgressFlags = Array.Empty<int>();
        /// <summary>Its behaviour tree's sleep task, which a sleeping monster runs each update.</summary>
        public AISleep SleepTask;
        bool _InCombat, _Sleeping, _Hidden, _BossActive;

        void TakeHp(float amount)
        {
            if (amount <= 0f || Hp <= 0f) return;
            Hp = Math.Max(_LockHpToOne ? 1f : 0f, Hp - amount);
            if (Hp <= 0f) Die();
        }

        /// <summary>Stagger builds up to the define's tenacity; reaching it is a break, and the meter starts over.</summary>
        bool TenacityBreak(float amount)
        {
            NowTenacityBreak ??= new SyncValue<float>();
            NowTenacity ??= new SyncValue<float> { Value = _Define?.MaxTenacity ?? 0 };
            float max = _Define?.MaxTenacity ?? 0;
            NowTenacityBreak.Value += amount;
            bool broke = max > 0f && NowTenacityBreak.Value >= max;
            if (broke) NowTenacityBreak.Value = 0f;
            NowTenacity.Value = Math.Max(0f, max - NowTenacityBreak.Value);
            return broke;
        }

        /// <summary>A hit from its final attack info: health, sync rate and stagger, then it turns on its attacker.</summary>
        internal void TakeHit(Transform attackerTf, FinalAttackInfo info)
        {
            if (Hp <= 0f) return;
            DecreaseHp(info.TotalHurt, ActorDefine.DeadType.Normal, true);
            if (info.EnemyConfidenceValue > 0f) ChangeConfidence(-info.EnemyConfidenceValue, ActorDefine.ConfidenceChangeType.Hit);
            if (info.IncreaseTenacityBreakValue > 0f && IncreaseTenacityBreak(info.IncreaseTenacityBreakValue))
                CurrentActionGroup?.TenacityBrokenGetHit();
            if (Hp <= 0f) return;
            CurrentActionGroup?.GetHitPostControl();
            GetAnimator()?.Play("GetHit");
            var attacker = attackerTf ? attackerTf.GetComponentInParent<IActor>() : null;
            if (attacker && !_Sleeping && _Target == null) SetTarget(attacker);
        }

        /// <summary>The monster's update: asleep it runs its sleep task; awake and idle it notices the player in sight;
        /// fighting, it gives up a target that is gone, down or far away.</summary>
        void Sense()
        {
            if (Hp <= 0f || _Hidden) return;
            if (_Sleeping)
            {
                SleepTask?.OnUpdate();
                return;
            }
            if (_InCombat)
            {
                // A target gone, down or out of reach (four times the sight) is given up, and the monster goes back
                // to its waiting sleep.
                if (!_Target || _Target is Player { Hp: <= 0f }
                    || Vector3.Distance(_Target.transform.position, transform.position) > 4f * SightDistance)
                {
                    Sleep(true);
                    if (_Sleeping && Machine) Machine.CurrentState = new MonsterUnactiveState();
                }
                return;
            }
            Notice();
        }

        /// <summary>Its behaviour tree hears an AI event (a trigger's call): asleep, it wakes and looks out for a player.</summary>
        void HearEvent(string aiEvent)
        {
            if (Hp <= 0f || !_Sleeping || _ForceDisableBT || string.IsNullOrEmpty(aiEvent)) return;
            Sleep(false);
            if (Machine) Machine.CurrentState = new MonsterMoveState { _Owner = this };
        }

        /// <summary>The local player in sight becomes the target.</summary>
        bool Notice()
        {
            var player = LocalPlayerController._Instance_k__BackingField?.MainActor;
            if (!player || player.Hp <= 0f || Vector3.Distance(player.transform.position, transform.position) > SightDistance) return false;
            SetTarget(player);
            if (Machine) Machine.CurrentState = new MonsterMoveState { _Owner = this };
            return true;
        }

        /// <summary>The sleep task: a waiting monster wakes on seeing the player; a boss waits for its activation.</summary>
        internal TaskStatus SleepUpdate()
        {
            if (!_Sleeping) return TaskStatus.Success;
            if (_Define?.MyActorType == GameDef.ActorType.Boss) return TaskStatus.Running;
            var player = LocalPlayerController._Instance_k__BackingField?.MainActor;
            if (!player || player.Hp <= 0f || Vector3.Distance(player.transform.position, transform.position) > SightDistance) return TaskStatus.Running;
            Sleep(false);
            Notice();
            return TaskStatus.Success;
        }

        /// <summary>A boss's activation: awake, its tree running, its fight music and its bar on, the player its target.</summary>
        internal void BossActive()
        {
            if (Hp <= 0f || _BossActive) return;
            _BossActive = true;
            PlayerUtility.ActiveBossCount++;
            Show();
            Sleep(false);
            if (Machine) Machine.CurrentState = new MonsterActiveState { _Inited = true };
            EnableBehaviorTree();
            var music = ProcedureMonoSingleton<Global>.Instance?.BackgroundMusicConfig?.GetBossBGMMusic(GetDefineId(), true) ?? GameDef.AudioType.None;
            if (music != GameDef.AudioType.None) ProcedureMonoSingleton<AudioManager>.Instance?.PlayMusic(music);
            UnityEngine.Object.FindObjectOfType<UI_BossHPList>()?.ShowBossHP(this, true);
            var player = LocalPlayerController._Instance_k__BackingField?.MainActor;
            if (player && player.Hp > 0f) SetTarget(player);
        }

        /// <summary>Back where the level placed it, asleep at full health; a boss's fight closes.</summary>
        internal void Respawn(Vector3 at, bool hidden)
        {
            if (_BossActive)
            {
                _BossActive = false;
                PlayerUtility.ActiveBossCount = Math.Max(0, PlayerUtility.ActiveBossCount - 1);
                UnityEngine.Object.FindObjectOfType<UI_BossHPList>()?.ShowBossHP(this, false);
            }
            if (_Define?.MyActorType == GameDef.ActorType.Boss) CloseBehaviorTree();
            else EnableBehaviorTree();
            transform.position = at;
            Hp = HpMax;
            _ActorModel.Confidence.Value = ConfidenceMax;
            if (NowTenacityBreak != null) NowTenacityBreak.Value = 0f;
            if (NowTenacity != null) NowTenacity.Value = _Define?.MaxTenacity ?? 0;
            SetTarget(null);
            Sleep(true);
            _Hidden = hidden;
            if (Machine) Machine.CurrentState = new MonsterUnactiveState();
            GetAnimator()?.Play("Idle");
        }

        /// <summary>Death: the dead state writes its record and drops the reward; a boss's phase gives way to the
        /// next, a final phase ends the fight.</summary>
        void Die()
        {
            SetTarget(null);
            CloseBehaviorTree();
            GetAnimator()?.Play("Death");
            if (_BossActive)
            {
                _BossActive = false;
                PlayerUtility.ActiveBossCount = Math.Max(0, PlayerUtility.ActiveBossCount - 1);
                UnityEngine.Object.FindObjectOfType<UI_BossHPList>()?.ShowBossHP(this, false);
                // The fight's music gives way to the area's (a next phase plays its own).
                var audio = ProcedureMonoSingleton<AudioManager>.Instance;
                if (audio && !audio.IsPlayingAreaBgm() && (int)audio.GetNowMusicType() == (_Define?.CombatBGM ?? 0)) audio.SwitchToAreaBgm();
            }
            int drop = _Define?.DropID ?? 0;
            var dead = new MonsterDeadState
            {
                _Owner = this,
                _MonsterDropDefine = drop > 0 ? new GameDef.MonsterDropDefine { ID = drop } : null,
                _MyPickUpInfo = LevelMonsters.Drop(drop),
                _DropKickInfoList = new(),
            };
            if (Machine) Machine.CurrentState = dead;
            CurrentActionGroup?.CreateManaBallProcess();
            dead.UpdateModlState();
            if (CurrentActionGroup is Monster1202NormalActionGroup lore)
            {
                lore.ChangeToStateSecond();
                return;
            }
            dead.DropItem();
            switch (CurrentActionGroup)
            {
                case Monster120202NormalActionGroup g: g.OnRealDead(); break;
                case Monster1203NormalActionGroup g: g.OnRealDead(); break;
                case Monster121204NormalActionGroup g: g.OnRealDead(); break;
            }
        }
    }
}

public partial class MonsterActionGroupParent
{
    /// <summary>The roguelike events a monster raises for the players' roguelike abilities: knocked by a hit, defeated.</summary>
    const GameEvent Knocked = (GameEvent)2047, Defeated = (GameEvent)2009;

    void RaiseKnocked()
    {
        if (_Owner) EventDispatcher.TriggerEvent(Knocked, _Owner.GetUniqueId());
    }

    void RaiseDefeated()
    {
        if (_Owner) EventDispatcher.TriggerEvent(Defeated, _Owner.transform.position);
    }
}

public partial class MonsterDeadState
{
    /// <summary>The reward goes to the backpack; the world drops to the ground.</summary>
    void Drop()
    {
        if (_MyPickUpInfo != null && !_MyPickUpInfo.IsEmpty()) BackPackManager.Instance?.PickUp(_MyPickUpInfo);
        if (_DropKickInfoList != null && _DropKickInfoList.Count > 0) UnityEngine.Object.FindObjectOfType<DropKickItemManager>()?.SetItem(_DropKickInfoList);
    }

    /// <summary>The save's record of the death, and the progress flag it sets.</summary>
    void WriteDeath()
    {
        var im = InteractiveManager.Instance;
        if (im == null || _Owner == null) return;
        int level = LevelLoadManager.Instance?.CurLevelRoot?.LevelModel?.ID ?? 0;
        var model = im.GetActorStateModelByID(level, _Owner.InstanceId);
        if (model == null)
            im.AddMonsterState(new ArchiveDef.MonsterStateModel { LevelID = level, ID = _Owner.InstanceId, IsDead = true, CanRelive = _Owner.ProgressFlags.Length == 0 });
        else model.IsDead = true;
        foreach (var flag in _Owner.ProgressFlags) im.ChangeInteractiveState(flag, 1);
    }
}

public partial class BaseGetHit
{
    /// <summary>The guard of the player whose body this is (<see cref="Player.GetShieldStage"/>); a monster's never guards.</summary>
    int Guard()
    {
        var player = GetComponentInParent<Player>();
        return player ? player.GetShieldStage() : 0;
    }

    /// <summary>The common hit: a monster takes it; a player takes it unless parried (the attacker reels) or blocked
    /// (a bounce throws the attacker back). The fight types are the co-op's: 1 a parry, 2 a shield, 4 a bounce, 5 a block.</summary>
    void TakeHit(Transform attackerTf, ActorDefine.FightType type, FinalAttackInfo info)
    {
        var monster = GetComponentInParent<Monster>();
        if (monster)
        {
            if (info != null) monster.TakeHit(attackerTf, info);
            return;
        }
        var player = GetComponentInParent<Player>();
        if (!player) return;
        var attacker = attackerTf ? attackerTf.GetComponentInParent<Monster>() : null;
        switch ((int)type)
        {
            case 1:
                attacker?.CurrentActionGroup?.BeParried(this, transform.position, attackerTf.forward);
                break;
            case 4:
                attacker?.CurrentActionGroup?.BounceOffHurtHandle(transform.position, 0.9f);
                break;
            case 2:
            case 5:
                break;
            default:
                if (info != null) HurtPlayer(attackerTf ? attackerTf.GetComponentInParent<IActor>() : null, info);
                break;
        }
    }
}

public partial class Player
{
    /// <summary>When the guard (L1) went up, or -1 while it is down.</summary>
    public float GuardSince = -1f;

    /// <summary>The co-op's guard stages: 0 none, 1 shield, 2 parry (the first quarter second of a raised guard).</summary>
    int GuardStage() => GuardSince < 0f || Hp <= 0f ? 0 : Time.time - GuardSince <= 0.25f ? 2 : 1;
}

public partial class PlayerActionGroupParent
{
    /// <summary>An execution starts the monster's executed state at once; a backstab connects a frame later.</summary>
    bool Finish(Monster m, bool backStab)
    {
        if (!m || _Owner == null || m.Hp <= 0f || m.IsHide() || m.CurrentActionGroup == null) return false;
        CanExcuteMonster = m;
        if (backStab) m.CurrentActionGroup.Stab(_Owner);
        else m.CurrentActionGroup.BeExecuted(_Owner.transform, 0f);
        return true;
    }
}

public partial class MonsterActionGroupParent
{
    /// <summary>Who backstabbed the monster, and the frame the stab lands on.</summary>
    public Player Stabber;
    int _stabFrame = -1;

    internal void Stab(Player by)
    {
        Stabber = by;
        _stabFrame = Time.frameCount + 1;
    }

    /// <summary>Called each frame by the actor manager: a backstab due lands.</summary>
    internal void Tick()
    {
        if (_stabFrame < 0 || Time.frameCount < _stabFrame) return;
        _stabFrame = -1;
        BeBackStabbed(GameDef.GethitMaterialType.None, 0f);
        Stabber = null;
    }

    /// <summary>The finisher's damage, asked as the game asks it: the executor's refill (source 27), then the
    /// damage (source 1259), the ids the co-op names.</summary>
    void TakeFinisher(IActor by, string state)
    {
        var m = _Owner;
        if (!m || m.Hp <= 0f) return;
        m.GetAnimator()?.Play(state);
        int refill = HurtUtility.GetDeductHpValueByExecutedWeapon(by, m, (GameDef.DamageSourceType)27);
        int damage = HurtUtility.GetDeductHpValueByExecutedWeapon(by, m, (GameDef.DamageSourceType)1259);
        if (by is Player p) p._ActorModel.Confidence.Value += refill;
        m.DecreaseHp(damage, ActorDefine.DeadType.Normal, true);
    }

    /// <summary>A parried or bounced swing throws the monster back into its hit reaction.</summary>
    void Reel()
    {
        if (_Owner && _Owner.Hp > 0f) _Owner.GetAnimator()?.Play("GetHit");
    }

    /// <summary>Lore's first phase gives way to the second: the next stage's body takes its place and its fight.</summary>
    protected void NextStage()
    {
        var root = LevelLoadManager.Instance?.CurLevelRoot;
        if (!_Owner || root == null || !root.TryGetMonsterByDefineId(NextStageDefineId, out var next)) return;
        next.transform.SetPositionAndRotation(_Owner.transform.position, _Owner.transform.rotation);
        var target = _Owner._Target;
        _Owner.Hide(false);
        next.BossActive();
        if (target) next.SetTarget(target);
    }
}

public partial class HurtUtility
{
    /// <summary>A finisher's number from the executor's weapon: the refill (source 27) a tenth of the damage.</summary>
    static int ExecutedWeaponDamage(IActor att, GameDef.DamageSourceType source)
    {
        var weapon = (att as Player)?.CurrentWeapon;
        int damage = 300 + 100 * (weapon?.WeaponDefine?.WeaponType ?? 0);
        return (int)source == 27 ? damage / 10 : damage;
    }

    static FinalAttackInfo Final(AttackInfo info, GameDef.DamageParamDefine param)
    {
        if (info == null) return new FinalAttackInfo();
        float total = info.PhysicsDamage + info.FireDamage + info.ElectricDamage + info.PsychoDamage;
        return new FinalAttackInfo
        {
            AttackInfoType = info.AttackInfoType, AttackLevel = param?.AttackLevel ?? 0, TotalHurt = (int)Math.Round(total),
            dmg_Physics = info.PhysicsDamage, dmg_Fire = info.FireDamage, dmg_Electric = info.ElectricDamage, dmg_Psycho = info.PsychoDamage,
            EnemyConfidenceValue = info.ConfidenceDamage, IncreaseTenacityBreakValue = info.ConfidenceDamage,
            PoisonChangeValue = info.PoisonChangeValue, PunctureChangeValue = info.PunctureChangeValue, InfectChangeValue = info.InfectChangeValue,
        };
    }

    /// <summary>An attack reaching a body: a standing crystal weak point takes it on its own health; else the body's
    /// guard judges it (a parry for a parryable attack, else a block unless it skips shields), then the common hit
    /// runs with the final attack info.</summary>
    static void Hurt(IActor attacker, BaseGetHit hurtbox, AttackInfo dmg, GameDef.DamageParamDefine param, ActorDefine.FightType type,
        Vector3 pos, Vector3 acd, Vector3 gbd)
    {
        if (!hurtbox) return;
        if (hurtbox is CrystalShieldGetHit { m_GethitState: CrystalShieldGetHit.GethitState.Normal } crystal)
        {
            crystal.ChangeHp(-GetFinalAttackInfo(attacker, dmg, param, false, 0f).TotalHurt);
            return;
        }
        if (param?.CanParry == true && hurtbox.CheckParry(attacker, param, new Il2CppSystem.Nullable<Vector3>(acd))) type = (ActorDefine.FightType)1;
        else if (param?.SkipShield != true && hurtbox.CheckShield(attacker)) type = (ActorDefine.FightType)2;
        hurtbox.CommomGethit(attacker ? attacker.transform : null, type, acd, gbd, pos, GetFinalAttackInfo(attacker, dmg, param, false, 0f));
    }
}

public partial class AttackCheckUtility
{
    /// <summary>The bodies the owner's swing reaches this physics frame.</summary>
    public readonly List<BaseGetHit> Reached = new();
    public AttackInfo Attack;
    public GameDef.DamageParamDefine Param;

    /// <summary>The physics frame's attack check: each body reached is hurt once.</summary>
    void CheckSwings()
    {
        foreach (var hurtbox in Reached.ToList())
        {
            if (!hurtbox) continue;
            var dir = hurtbox.transform.position - (_Owner ? _Owner.transform.position : Vector3.zero);
            HurtUtility.HurtActorPostProcessor(_Owner, hurtbox, Attack, Param, ActorDefine.FightType.Normal, hurtbox.transform.position, dir, dir, 0f);
        }
        Reached.Clear();
    }
}

public partial class ActorManager
{
    /// <summary>The current level's monsters.</summary>
    internal static IEnumerable<Monster> Monsters() =>
        LevelLoadManager.Instance?.CurLevelRoot?.ActorList?.Where(m => m) ?? Enumerable.Empty<Monster>();

    /// <summary>Each frame every monster updates, and its action group runs what is due.</summary>
    void Update()
    {
        foreach (var m in Monsters().ToList())
        {
            m.OnUpdate();
            m.CurrentActionGroup?.Tick();
        }
    }
}
