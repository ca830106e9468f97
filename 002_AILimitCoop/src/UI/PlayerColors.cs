using System;
using AILimitCoop.Net;

namespace AILimitCoop.UI {
    /// <summary>
    /// Every player can be given a colour of their own, overriding their slot colour.
    ///
    /// These are indices into <see cref="Names"/>, not RGB values.  An index is clamped on
    /// receipt and resolved through this table, so every screen paints a slot the same way and
    /// an unknown value paints as the slot colour.
    /// </summary>
    public static class PlayerColors {
        /// <summary>Index 0 is "not chosen" and shows the slot colour.</summary>
        public static readonly string[] Names = {
            Auto, "Gold", "Sky", "Green", "Rose", "Orange", "Violet", "Teal", "Red", "White",
        };

        public const string Auto = "Auto";

        /// <summary>
        /// Parallel to Names and must stay the same length; index 0 is never read, since every
        /// caller tests for 0 first.
        /// </summary>
        private static readonly uint[] Rgb = {
            0x000000,            // Auto: never read as a colour
            0xE8BE5A,            // Gold
            0x5EC8F2,            // Sky
            0x86D873,            // Green
            0xEE8DBA,            // Rose
            0xF2994A,            // Orange
            0xA98EF2,            // Violet
            0x4FD9C0,            // Teal
            0xE8665A,            // Red
            0xEDEDE6,            // White
        };

        /// <summary>
        /// Brightened variants for the UI, which sits on a dark backing and text wants more
        /// light than a fill can carry.
        /// </summary>
        private static readonly uint[] AutoBright = {
            0xF2C14E, 0x5EC8F2, 0x8BE07A, 0xE58AE0, 0xF29A4E, 0xA48BF2, 0x4EF2C8, 0xF2F2F2,
        };

        /// <summary>
        /// Anything outside 1..Names.Length-1, negatives included, becomes 0, the slot colour; a
        /// received 12 paints as Auto.
        /// </summary>
        public static byte Clamp(int index) {
            return index > 0 && index < Names.Length ? (byte)index : (byte)0;
        }

        /// <summary>
        /// The match ignores case; a null or unknown configured name gives 0.
        /// </summary>
        public static byte IndexOf(string name) {
            for (int i = 0; i < Names.Length; i++) {
                if (string.Equals(Names[i], name, StringComparison.OrdinalIgnoreCase)) return (byte)i;
            }
            return 0;
        }

        public static string NameOf(byte index) { return Names[Clamp(index)]; }

        public static byte LocalChoice {
            get { return IndexOf(CoopConfig.PlayerColor?.Value); }
        }

        public static void CycleLocal() {
            if (CoopConfig.PlayerColor == null) return;
            // Wraps past the last entry: from White (9) the next is (9 + 1) % 10 = 0, Auto.
            CoopConfig.PlayerColor.Value = Names[(LocalChoice + 1) % Names.Length];
        }

        /// <summary>
        /// The colour a party paints with, or 0 when it should paint the slot colour.
        ///
        /// Our own is read from configuration rather than the record, which may not exist while
        /// we are offline.
        /// </summary>
        public static byte ChoiceOf(Session s, int peerId) {
            if (s == null || !s.IsActive || peerId == s.LocalPeerId) return LocalChoice;
            // Ids outside 0..15 count as no peer rather than being truncated to a byte.
            Peer peer = peerId >= 0 && peerId < 16 ? s.GetPeer((byte)peerId) : null;
            return peer != null && peer.HasEquip ? Clamp(peer.Equip.Color) : (byte)0;
        }

        /// <summary>The colour a text-bearing surface paints: the party accent, unless the owner
        /// chose one.</summary>
        public static uint Ui(Session s, int peerId) {
            byte c = ChoiceOf(s, peerId);
            return c == 0 ? PartyTheme.Accent(peerId) : Rgb[c];
        }

        /// <summary>Labels and totals, which want the brightened variant on their dark backing.</summary>
        public static uint Bright(Session s, int peerId) {
            byte c = ChoiceOf(s, peerId);
            if (c != 0) return Rgb[c];
            // With no choice, the brightened table is picked by id modulo its length; Math.Abs
            // keeps a negative id in range, so -3 picks entry 3.
            return AutoBright[Math.Abs(peerId % AutoBright.Length)];
        }

        /// <summary>Opaque backing kept behind party name labels for contrast against overlaps.</summary>
        public static uint NameTag(Session s, int peerId) {
            byte c = ChoiceOf(s, peerId);
            // An unchosen colour gets a fixed light backing, not the party accent.
            return c == 0 ? 0xE8E4D9 : Rgb[c];
        }

        public static uint Swatch(byte index, Session s) {
            uint c = Clamp(index);
            // When offline the swatch previews the accent of peer 0.
            return c != 0 ? Rgb[c] : PartyTheme.Accent(s == null || !s.IsActive ? 0 : s.LocalPeerId);
        }
    }
}
