using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace AILimitCoop.Game;

/// <summary>
/// Reads the local Player into a <see cref="PlayerStateMsg"/> for the transport:
/// position, yaw, health, confidence, shield stage, state flags, weapon and
/// enchantment, and the animator's layers and parameters.
/// </summary>
public sealed class LocalPlayerSampler
{
    private Player _player;
    private AnimatorSampler _anim;

    public Player Player => _player;

    /// <summary>
    /// Binds to a player. Returns true when the bound player changed; while the same
    /// player stays bound, retries creating the animator sampler if there is none.
    /// </summary>
    public bool Bind(Player p)
    {
        // Players are compared by native pointer. Both null, or the same pointer, counts as no
        // change.
        if ((_player == null && p == null) || (_player != null && p != null &&
            _player.Pointer == p.Pointer))
        {
            if (_player != null && _anim == null) TryCreateSampler();
            return false;
        }

        _player = p;
        // Drop the old player's animator sampler before binding the new player.
        _anim = null;
        if (_player != null) TryCreateSampler();
        return true;
    }

    private void TryCreateSampler()
    {
        try
        {
            var anim = _player._Animator;
            // Fall back to GetAnimator when the cached animator field is not alive.
            if (!Il2CppUtil.Alive(anim)) anim = _player.GetAnimator();
            if (Il2CppUtil.Alive(anim))
                _anim = new AnimatorSampler(anim, AnimSync.PlayerParamHashes());
        }
        catch (System.Exception e)
        {
            Log.Debug($"LocalPlayerSampler: animator not ready: {e.Message}");
        }
    }

    public PlayerStateMsg Sample(int levelId, PlayerFlags extraFlags)
    {
        // The same instance is returned on every call, so a result must be used before the next
        // Sample. Fields that are not written below keep their previous values.
        var m = _state;
        m.LevelId = levelId;
        m.Flags = extraFlags;
        // Reset the counts so that arrays from a previous sample are not read as current.
        m.LayerCount = 0;
        m.ParamCount = 0;

        // Without a player, only the level, flags and counts are updated. Position and health stay
        // as last sampled.
        if (_player == null)
            return m;

        // Position and yaw from the root; without one, the player's own position.
        var body = GameState.SafeRoot(_player);
        var p = body != null ? body.position : GameState.SafePosition(_player);
        m.X = p.x;
        m.Y = p.y;
        m.Z = p.z;
        // Without a root, yaw is 0.
        m.Yaw = body != null ? body.eulerAngles.y : 0f;
        m.Hp = GameState.SafeHp(_player);
        m.HpMax = GameState.SafeHpMax(_player);
        var stateName = GameState.SafeStateName(_player);

        // Confidence bar.
        try { m.Sync = _player.GetConfidence(); m.SyncMax = _player.GetConfidenceMax(); }
        catch { m.Sync = m.SyncMax = 0f; }

        try { m.ShieldStage = (byte)_player.GetShieldStage(); }
        catch { m.ShieldStage = 0; }

        // Zero health or a death state marks the player dead.
        if (m.Hp <= 0f ||
            stateName.IndexOf("Dead", System.StringComparison.OrdinalIgnoreCase) >= 0)
            m.Flags |= PlayerFlags.Dead;

        // Each query is guarded separately, so one failure leaves the other flags intact.
        try { if (_player.IsHide()) m.Flags |= PlayerFlags.Hidden; } catch { }
        try { if (_player.IsInCombat()) m.Flags |= PlayerFlags.InCombat; } catch { }
        try { if (_player.IsHoldWeapon()) m.Flags |= PlayerFlags.WeaponDrawn; } catch { }

        // Weapon type, 0 without a weapon define, and the current enchantment;
        // AttrType.Num stands for no enchantment.
        m.Enchant = (byte)AttrType.Num;
        // Reset on every sample, so an expired enchantment is not sent again.
        m.EnchantSeconds = m.EnchantValue = 0f;
        try
        {
            var weapon = _player.CurrentWeapon;
            var define = weapon?.WeaponDefine;
            m.WeaponType = define != null ? (int)define.WeaponType : 0;
            var e = weapon != null ? weapon.GetEnchantsType() : AttrType.Num;
            if (e != AttrType.Num)
            {
                m.Enchant = (byte)e;
                m.EnchantSeconds = weapon.GetEnchantsRemainTime();
                m.EnchantValue = weapon.GetEnchantsValue(e);
            }
        }
        catch { m.WeaponType = 0; m.Enchant = (byte)AttrType.Num; }

        if (_anim != null)
        {
            try
            {
                m.LayerCount = _anim.Sample(m.Layers, m.Params, out m.ParamCount, true);
                if (RemotePlayer.AnimTraceUntil > Time.realtimeSinceStartup && m.LayerCount > 1)
                    Log.Info($"[Anim trace] sent f={Time.frameCount} L1 {m.Layers[1].Hash} t={m.Layers[1].NormalizedTime:F2} w={m.Layers[1].Weight:F2} state={GameState.SafeStateName(_player)}");
            }
            catch (System.Exception e)
            {
                Log.Debug($"LocalPlayerSampler: anim sample failed: {e.Message}");
                // After a failure the sampler is dropped. Bind recreates it while the same player
                // stays bound.
                _anim = null;
            }
        }
        return m;
    }

    /// <summary>
    /// Capture the equipment: current and reserve weapon, head, body and accessories,
    /// and the player define id. Ids are -1 where nothing is equipped.
    /// </summary>
    public PlayerEquipMsg SampleEquip(string name)
    {
        // Unlike Sample, this builds a new message each call.
        var m = new PlayerEquipMsg
        {
            Name = name,
            WeaponDefineId = -1,
            ReserveWeaponDefineId = -1,
            HeadId = -1,
            BodyId = -1,
            AccessoriesId = -1,
        };
        if (_player == null) return m;
        try
        {
            m.WeaponDefineId = WeaponId(_player.CurrentWeapon);
        }
        catch { }
        try
        {
            m.ReserveWeaponDefineId = WeaponId(_player.ReserveWeapon);
        }
        catch { }
        try
        {
            m.HeadId = ArmorId(_player.EquipmentHeadInfo);
        }
        catch { }
        try
        {
            m.BodyId = ArmorId(_player.EquipmentBodyInfo);
        }
        catch { }
        try
        {
            m.AccessoriesId = ArmorId(_player.EquipmentAccessoriesInfo);
        }
        catch { }
        try
        {
            // With no define this gives 0, not -1.
            m.PlayerDefineId = _player._Define?.ID ?? 0;
        }
        catch { }
        return m;
    }

    private static int WeaponId(Weapon weapon)
    {
        var info = weapon?.WeaponInfo;
        // Negative define ids are clamped to 0, so -1 always means nothing equipped.
        return info != null ? System.Math.Max(0, info.DefineId) : -1;
    }

    private static int ArmorId(EquipmentAvatarInfo info)
    {
        return info != null ? System.Math.Max(0, info.EquipmentDefineId) : -1;
    }

    private readonly PlayerStateMsg _state = new();
}
