/*
 * Fills one reused player-state message from the bound local player on each Sample call, and
 * builds a new equipment message for dress sync on each SampleEquip call. Bind must set the player
 * first; with no player, both return defaults. Each game read is wrapped in its own try, so one
 * failing accessor leaves a zero or default field and does not abort the rest of the sample. The
 * animator sampler is created on Bind, dropped when a sample throws, and created again on a later
 * Bind.
 */
using AILimitCoop.Net;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game;

public sealed class LocalPlayerSampler
{
    private Player _player;
    private AnimatorSampler _anim;
    /// <summary>
    /// Every Sample call returns this same instance, so a caller must finish with one sample before
    /// asking for the next.
    /// </summary>
    private readonly PlayerStateMsg _state = new();

    public Player Player => _player;

    /// <summary>
    /// Bind to the local player. Returns true when the player changed. Animator
    /// sampler creation is retried while it is still missing.
    /// </summary>
    public bool Bind(Player p)
    {
        // The player counts as unchanged when both are null or both wrap the same native pointer.
        // Then false is returned, but a missing animator sampler is still retried.
        if (_player == null ? p == null : p != null && _player.Pointer == p.Pointer)
        {
            if (_player != null && _anim == null)
            {
                TryCreateSampler();
            }
            return false;
        }
        _player = p;
        _anim = null;
        if (_player != null)
        {
            TryCreateSampler();
        }
        return true;
    }

    private void TryCreateSampler()
    {
        try
        {
            // The cached _Animator field is tried before GetAnimator(). If neither is alive, _anim
            // stays null until a later Bind.
            var animator = _player._Animator;
            if (!Il2CppUtil.Alive(animator))
            {
                animator = _player.GetAnimator();
            }
            if (Il2CppUtil.Alive(animator))
            {
                _anim = new AnimatorSampler(animator, AnimSync.PlayerParamHashes());
            }
        }
        catch (System.Exception e)
        {
            Log.Debug("LocalPlayerSampler: animator not ready: " + e.Message);
        }
    }

    /// <summary>Fresh PlayerState, reusing the sample buffers.</summary>
    public PlayerStateMsg Sample(int levelId, PlayerFlags extraFlags)
    {
        var s = _state;
        s.LevelId = levelId;
        s.Flags = extraFlags;
        // Counts are reset before any early return, so no layers or params from the previous
        // sample are sent again.
        s.LayerCount = 0;
        s.ParamCount = 0;

        if (_player == null)
        {
            return s;
        }

        var root = GameState.SafeRoot(_player);
        // Without a root transform, the fallback position is used and yaw is sent as 0.
        Vector3 pos = root != null ? root.position : GameState.SafePosition(_player);
        s.X = pos.x;
        s.Y = pos.y;
        s.Z = pos.z;
        s.Yaw = root != null ? root.eulerAngles.y : 0f;

        s.Hp = GameState.SafeHp(_player);
        s.HpMax = GameState.SafeHpMax(_player);
        var stateName = GameState.SafeStateName(_player);

        // Confidence and shield stage come from the player's own accessors.
        try
        {
            s.Sync = _player.GetConfidence();
            s.SyncMax = _player.GetConfidenceMax();
        }
        catch
        {
            s.Sync = s.SyncMax = 0f;
        }
        try
        {
            s.ShieldStage = (byte)_player.GetShieldStage();
        }
        catch
        {
            s.ShieldStage = 0;
        }

        // The player is marked dead when hp is zero or below, or when the state name contains
        // "Dead" in any letter case.
        if (s.Hp <= 0f || stateName.IndexOf("Dead", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            s.Flags |= PlayerFlags.Dead;
        }

        try { if (_player.IsHide()) s.Flags |= PlayerFlags.Hidden; } catch { }
        try { if (_player.IsInCombat()) s.Flags |= PlayerFlags.InCombat; } catch { }
        try { if (_player.IsHoldWeapon()) s.Flags |= PlayerFlags.WeaponDrawn; } catch { }

        // Enchant defaults are set before the try, so an unenchanted or missing weapon sends Null
        // with zero seconds and value.
        s.Enchant = (byte)AttrType.Null;
        s.EnchantSeconds = s.EnchantValue = 0;
        try
        {
            var weapon = _player.CurrentWeapon;
            var def = weapon?.WeaponDefine;
            s.WeaponType = def != null ? (int)def.WeaponType : 0;
            var e = weapon != null ? weapon.GetEnchantsType() : AttrType.Null;
            if (e != AttrType.Null)
            {
                s.Enchant = (byte)e;
                s.EnchantSeconds = weapon.GetEnchantsRemainTime();
                s.EnchantValue = weapon.GetEnchantsValue(e);
            }
        }
        catch
        {
            s.WeaponType = 0;
            s.Enchant = (byte)AttrType.Null;
        }

        if (_anim != null)
        {
            try
            {
                // The param count goes straight into the message through out. If sampling throws,
                // the sampler is dropped, so the next Bind creates a new one.
                s.LayerCount = _anim.Sample(s.Layers, s.Params, out s.ParamCount, true);
            }
            catch (System.Exception e)
            {
                Log.Debug("LocalPlayerSampler: anim sample failed: " + e.Message);
                _anim = null;
            }
        }

        return s;
    }

    /// <summary>
    /// Weapon and armor define ids for dress sync; -1 where there is none.
    /// </summary>
    public PlayerEquipMsg SampleEquip(string name)
    {
        // -1 marks a slot with no item. PlayerDefineId stays at its default unless the read below
        // succeeds.
        var m = new PlayerEquipMsg
        {
            Name = name,
            WeaponDefineId = -1, ReserveWeaponDefineId = -1, HeadId = -1, BodyId = -1, AccessoriesId = -1,
        };
        if (_player == null)
        {
            return m;
        }
        try { m.WeaponDefineId = WeaponId(_player.CurrentWeapon); } catch { }
        try { m.ReserveWeaponDefineId = WeaponId(_player.ReserveWeapon); } catch { }
        try { m.HeadId = ArmorId(_player.EquipmentHeadInfo); } catch { }
        try { m.BodyId = ArmorId(_player.EquipmentBodyInfo); } catch { }
        try { m.AccessoriesId = ArmorId(_player.EquipmentAccessoriesInfo); } catch { }
        // The player's own define id.
        try { m.PlayerDefineId = _player._Define?.ID ?? 0; } catch { }
        return m;
    }

    private static int WeaponId(Weapon weapon)
    {
        var info = weapon?.WeaponInfo;
        // A present item with a negative id is sent as 0, and a missing one as -1. For example,
        // DefineId -3 gives 0 and a null weapon gives -1.
        return info != null ? System.Math.Max(0, info.DefineId) : -1;
    }

    private static int ArmorId(EquipmentAvatarInfo info)
    {
        return info != null ? System.Math.Max(0, info.EquipmentDefineId) : -1;
    }
}
