/*
 * Declares the contract for building a remote player's equipment and changing one slot of it, each
 * reporting back through a completion callback, plus small enums for equipment slots, enchant
 * actions and the reasons world effects are shown.
 */
using System;
using AILimitCoop.Net;
using AILimitCoop.Util;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace AILimitCoop.Game
{
    /// <summary>Builds and changes a remote player's equipment.</summary>
    internal interface IRemoteEquipmentLoader
    {
        void InitializeEquipment(PlayerEquipMsg equipment, Action completed);
        /// <summary>
        /// Changes only the given part to the given id, and completed is called when that change is
        /// done.
        /// </summary>
        void ChangeEquipment(EquipmentPart part, int id, Action completed);
    }

    internal enum EquipmentPart
    {
        Body,
        Head,
        Accessories,
        Weapon,
        Reserve,
    }

    internal enum EnchantAction
    {
        None = 0,
        Apply = 1,
        Clear = 2,
    }

    public enum WorldFxReason
    {
        None = 0,
        NearMe = 1,
        NearMyEnemy = 2,
        NearMyProjectile = 3,
        NearMyTarget = 4,
    }
}
