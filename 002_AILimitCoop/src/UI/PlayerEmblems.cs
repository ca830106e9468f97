using System;
using AILimitCoop.Net;

namespace AILimitCoop.UI {
    /// <summary>
    /// The emblems a player can march behind.
    ///
    /// The sprites are the game's own seal sprites, so every client has them.  The index
    /// travels instead of the name: the user's string is never put on the wire, and an unknown
    /// value falls back to the initial.
    /// </summary>
    public static class PlayerEmblems {
        public const string Letter = "Letter";

        /// <summary>Index 0 is not an emblem; it paints the player's initial.</summary>
        public static readonly string[] Names = {
            Letter, "Branch", "Sprout", "Tree", "Star", "Compass", "Bloom", "Horns",
            "Sigil", "Crescent", "Moon", "Crystal", "Shield", "Ring", "Skull", "Maw", "Blade", "Claw",
        };

        /// <summary>Parallel to <see cref="Names"/>.</summary>
        private static readonly string[] Sprites = {
            null,
            "icon_proseal_0000", "icon_proseal_0010", "icon_proseal_0050", "icon_proseal_0030",
            "icon_seal_2018",    "icon_seal_2021",    "icon_proseal_0040", "icon_proseal_0060",
            "icon_seal_2024",    "icon_seal_2025",    "icon_seal_2010",    "icon_seal_2011",
            "icon_seal_2005",    "icon_seal_2038",    "icon_seal_2037",    "icon_seal_2040",
            "icon_seal_2042",
        };

        /// <summary>
        /// Out-of-range indices, from the wire or elsewhere, fall to 0, the initial; SpriteOf
        /// relies on Sprites being exactly as long as Names.
        /// </summary>
        public static byte Clamp(int index) {
            return index > 0 && index < Names.Length ? (byte)index : (byte)0;
        }

        /// <summary>
        /// The match ignores case; a null or unknown configured name gives 0, the initial.
        /// </summary>
        public static byte IndexOf(string name) {
            for (int i = 0; i < Names.Length; i++) {
                if (string.Equals(Names[i], name, StringComparison.OrdinalIgnoreCase)) return (byte)i;
            }
            return 0;
        }

        public static string NameOf(byte index) { return Names[Clamp(index)]; }

        /// <summary>The sprite to draw, or null when the player marches behind an initial.</summary>
        public static string SpriteOf(byte index) { return Sprites[Clamp(index)]; }

        public static byte LocalChoice {
            get { return IndexOf(CoopConfig.PlayerEmblem?.Value); }
        }

        public static void SetLocal(byte index) {
            // The name is stored, not the index; an out-of-range index is stored as Letter.
            if (CoopConfig.PlayerEmblem != null) CoopConfig.PlayerEmblem.Value = NameOf(index);
        }

        public static byte ChoiceOf(Session s, int peerId) {
            if (s == null || !s.IsActive || peerId == s.LocalPeerId) return LocalChoice;
            // Ids outside 0..15 count as no peer rather than being truncated to a byte.
            Peer peer = peerId >= 0 && peerId < 16 ? s.GetPeer((byte)peerId) : null;
            return peer != null && peer.HasEquip ? Clamp(peer.Equip.Emblem) : (byte)0;
        }
    }
}
