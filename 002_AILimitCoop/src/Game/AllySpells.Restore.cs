using System;
using System.Collections.Generic;
using AILimitCoop.Util;
using UnityEngine;

namespace AILimitCoop.Game
{
    public static partial class AllySpells
    {
        /// <summary>
        /// A newly loaded archive is left this long before its slots are filled, so the backpack
        /// holds the loaded spells first.
        /// </summary>
        private const float RestoreSettleSeconds = 4f;

        /// <summary>
        /// Puts the mod spells back into the magic slots the slot file remembers for this save,
        /// once per loaded archive. The save holds -1 in those slots (see ScrubForSave); a slot the
        /// player filled since, or a spell no longer owned, is left as it is.
        /// </summary>
        private static void RestoreSlotsAfterLoad()
        {
            if (_rt == null || !_rt.GameActive || GameState.IsLoadingLevel) return;
            ArchiveDef.ArchiveData archive = PlayerSys.Instance?.Archive;
            if (archive == null || archive.Pointer == _restoredArchive) return;
            float now = Time.realtimeSinceStartup;
            if (archive.Pointer != _pendingArchive)
            {
                _pendingArchive = archive.Pointer;
                _pendingSince = now;
                return;
            }
            if (now - _pendingSince < RestoreSettleSeconds) return;
            int save = SaveIndex();
            Il2CppSystem.Collections.Generic.List<int> slots = archive._MagicSlots;
            Il2CppSystem.Collections.Generic.List<ArchiveDef.MagicInfo> magic = BackPackManager.Instance?.GetMagicList();
            if (save < 0 || slots == null || magic == null) return;
            LoadSlotFile();

            var owned = new HashSet<(int DefineId, int UniqueId)>();
            foreach (ArchiveDef.MagicInfo info in magic)
                if (info != null && AllySpellCatalog.ById(info.DefineId) != null) owned.Add((info.DefineId, info.UniqueId));
            var slotted = new HashSet<int>();
            for (int slot = 0; slot < slots.Count; slot++) slotted.Add(slots[slot]);
            int restored = 0;
            foreach (var pair in _slots)
            {
                var (entrySave, define, unique) = pair.Key;
                int slot = pair.Value;
                if (entrySave != save || !owned.Contains((define, unique)) || slotted.Contains(unique)
                    || slot >= slots.Count || slots[slot] != -1) continue;
                slots[slot] = unique;
                slotted.Add(unique);
                restored++;
            }
            _restoredArchive = archive.Pointer;
            if (restored == 0) return;
            SlotsRestored += restored;
            Log.Info($"[Ally spells] {restored} spell(s) put back into their magic slots (save {save})");
        }
    }
}
