// Stand-in for what the game's player does on its own: taking damage and dying into its death state, being
// brought back, the equipment it is given (the ready callbacks run once each part is set), and its weapons'
// enchantment. The level manager's rest and death reset, which bring the player back, are here too, and the game's
// death screen, whose return to the HUD takes the death's crystals.
using System;
using UnityEngine;

public partial class Player
{
    /// <summary>The player's own damage path: health goes down, and at 0 the death state is entered.</summary>
    void TakeDamage(float amount)
    {
        if (Hp <= 0f) return;
        Hp = Math.Max(0f, Hp - amount);
        if (Hp > 0f) return;
        var machine = GetComponent<PlayerMachine>();
        var dead = new PlayerDeadState { _Owner = this };
        if (machine)
        {
            machine.CurrentState = dead;
            machine.CurrentStateName = nameof(PlayerDeadState);
        }
        if (_Animator) _Animator.Play("Death");
        dead.ViewAt = Time.time + PlayerDeadState.ViewAfter;
        dead.OnEnter();
    }

    /// <summary>Back from death: full health, out of the death state, standing.</summary>
    void Revive()
    {
        Hp = HpMax;
        var machine = GetComponent<PlayerMachine>();
        if (machine && machine.CurrentState is PlayerDeadState)
        {
            machine.CurrentState = null;
            machine.CurrentStateName = "PlayerMoveState";
        }
        if (_Animator) _Animator.Play("Reborn");
    }

    /// <summary>The player's define, id and equipment; the weapons are this body's own.</summary>
    void Inform(int id, GameDef.PlayerDefine define, WeaponInfo main, WeaponInfo reserve, int head, int body, int acc, Il2CppSystem.Action ready)
    {
        _Id = id.ToString();
        _Define = define;
        CurrentWeapon = OwnWeapon(CurrentWeapon, main);
        ReserveWeapon = OwnWeapon(ReserveWeapon, reserve);
        WearHead(head);
        EquipmentBodyInfo = new EquipmentAvatarInfo { EquipmentDefineId = body };
        EquipmentAccessoriesInfo = new EquipmentAvatarInfo { EquipmentDefineId = acc };
        ready?.Invoke();
    }

    /// <summary>A weapon made from its info, on this body's own weapon part of the same name.</summary>
    Weapon OwnWeapon(Weapon held, WeaponInfo info)
    {
        var part = held?.Root ? transform.Find(held.Root.name) : null;
        return new Weapon
        {
            Root = part ? part.gameObject : null,
            WeaponAttachments = part ? part.GetComponent<WeaponAttachments>() : null,
            WeaponDefine = held?.WeaponDefine,
            WeaponInfo = info,
        };
    }

    /// <summary>The part is set; its ready callback runs.</summary>
    static void Equip(object part, Il2CppSystem.Action ready) => ready?.Invoke();
}

public partial class PlayerDeadState
{
    /// <summary>Seconds of the death state before the game shows its death screen.</summary>
    internal const float ViewAfter = 3f;
    internal float ViewAt;
    internal bool Viewed;
}

public partial class PlayerMachine
{
    /// <summary>The death state runs its course: once its time is up, the game's death screen is shown.</summary>
    void Update()
    {
        if (CurrentState is not PlayerDeadState dead || dead.Viewed || Time.time < dead.ViewAt) return;
        dead.Viewed = true;
        dead.ShowDeadView();
    }
}

public partial class Weapon
{
    AttrType _enchant = AttrType.Num;
    float _enchantUntil;

    /// <summary>The weapon holds an enchantment for a time; Num clears it.</summary>
    internal void Enchant(AttrType type, float seconds)
    {
        _enchant = type;
        _enchantUntil = type == AttrType.Num ? 0f : Time.time + seconds;
    }
}

public partial class DeadView
{
    /// <summary>The game's death screen, once the death state has run its course: the level resets after the death
    /// (the player comes back at its rest point), then the screen goes back to the HUD.</summary>
    internal static void Show()
    {
        var loads = LevelLoadManager.Instance;
        if (!loads) return;
        loads.ResetScene(true, false);
        (loads.GetComponent<DeadView>() ?? loads.gameObject.AddComponent<DeadView>()).BackToHUD();
    }

    /// <summary>Back to the HUD: the death takes the save's crystals.</summary>
    void Back()
    {
        var sys = PlayerSys.Instance;
        var crystals = sys?.Archive?.Crystals ?? 0;
        if (crystals > 0) sys.ChangeCash(-crystals);
    }
}

public partial class LevelLoadManager
{
    int _restLevel, _restTransfer;
    Vector3 _restPoint;

    /// <summary>The living local player rests where it stands: full health, the level's monsters back, the rest point kept.</summary>
    void RestHere()
    {
        var player = LocalPlayerController._Instance_k__BackingField?.MainActor;
        if (!player || player.Hp <= 0f || !CurLevelRoot) return;
        _restLevel = CurLevelRoot.LevelModel.ID;
        _restPoint = player.transform.position;
        _restTransfer = PlayerSys.Instance?.Archive?._CurrentTransferID ?? 0;
        if (player._Animator) player._Animator.Play("RestOn");
        player.BigHeal(true);
        CurLevelRoot.ResetMonster();
    }

    /// <summary>The level's monsters come back. After a death the local player, still down, goes back and stands up
    /// there: to the spot it rested at in this level since the save's rest point was last set, or else to the save's
    /// rest point (the game's transfer takes it there), or else to the level's origin.</summary>
    void Reset(bool dead)
    {
        if (CurLevelRoot) CurLevelRoot.ResetMonster();
        var player = LocalPlayerController._Instance_k__BackingField?.MainActor;
        if (!dead || !player) return;
        var current = PlayerSys.Instance?.Archive?._CurrentTransferID ?? 0;
        var rested = CurLevelRoot && CurLevelRoot.LevelModel.ID == _restLevel && _restTransfer == current;
        var rest = rested ? null : GlobalConfig.ConfigData?.GetTransferByID(current, null);
        var there = false;
        if (rest != null) BranchView.TransferByModel(rest, (Action)(() => there = true));
        if (!there) player.SetPosition(rested ? _restPoint : Vector3.zero, true, new Il2CppSystem.Nullable<Vector3>(), true);
        player.Relive();
    }
}
