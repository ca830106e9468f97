using System;
using AILimitCoop.Net;
using AILimitCoop.Util;
using GameDef;
using SenseGame;

namespace AILimitCoop.Game
{
    /// <summary>
    /// The ghost's equipment callbacks and its weapon enchantment.
    /// </summary>
    public sealed partial class RemotePlayer
    {
        /// A game callback for an equipment load. A load started before a despawn or rebuild
        /// (older generation), or for a player object that is no longer the ghost's, is dropped.
        void EquipmentReady(Player player, int generation, Action completed)
        {
            if (generation != _equipmentGeneration || !Il2CppUtil.Alive(player)
                || PlayerComp == null || player.Pointer != PlayerComp.Pointer)
            {
                Log.Debug($"[Ghost] peer {Peer.Id}: stale equipment callback dropped (generation {generation}, now {_equipmentGeneration})");
                return;
            }
            completed();
        }

        /// Mirror the owner's weapon enchantment onto the ghost's weapon. A new weapon object
        /// (equipment change) needs the enchantment again.
        void ApplyEnchant(float now)
        {
            if (PlayerComp == null || !_hasLatest) return;
            try
            {
                var weapon = PlayerComp.CurrentWeapon;
                nint weaponPtr = weapon != null ? weapon.Pointer : nint.Zero;
                bool weaponChanged = weaponPtr != _enchantWeapon;
                _enchantWeapon = weaponPtr;
                byte has = weapon != null ? (byte)weapon.GetEnchantsType() : EnchantMirror.None;

                switch (_enchant.Decide(_latest.Enchant, _latest.EnchantSeconds, has, weaponChanged, now, out var seconds))
                {
                    case EnchantAction.Apply:
                        PlayerComp.ShowEnchantEffect((AttrType)_latest.Enchant, seconds);
                        // A ghost that showed another (or an expired) enchantment was corrected.
                        if (has == EnchantMirror.None) EnchantsApplied++;
                        else EnchantsCorrected++;
                        break;
                    case EnchantAction.Clear:
                        PlayerComp.ShowEnchantEffect(AttrType.Num, 0f);
                        EnchantsCleared++;
                        break;
                }
            }
            catch (Exception e)
            {
                if (!_enchantErrorLogged) { _enchantErrorLogged = true; Log.Warn($"[Ghost] could not mirror the enchantment for {Peer}: {e.Message}"); }
            }
        }
    }
}
