/*
 * Fixed palette constants for the party UI, and an accent color picked from the member id.
 */
namespace AILimitCoop.UI
{
    // The party UI palette, as raw 0xRRGGBB renderer values.
    public static class PartyTheme
    {
        public const uint Background = 0x101112;
        public const uint Card = 0x191A1B;
        public const uint Raised = 0x252627;
        public const uint Line = 0x454643;
        public const uint Text = 0xE8E4D9;
        public const uint Muted = 0xAAA99F;
        public const uint Gold = 0xBBA579;
        public const uint Health = 0xC9CCC4;
        public const uint Warning = 0xC5AA78;
        public const uint Danger = 0xD58A7B;
        public const uint Good = 0x9DB487;
        public const uint Edge = 0x77786F;
        public const uint Dim = 0x666860;
        public const uint Sync = 0x7FA7C9;

        /// <summary>
        /// Eight member accents; the first one is the same value as `Gold`.
        /// </summary>
        private static readonly uint[] Accents =
        {
            0xBBA579, 0xBBC3C7, 0xB2B5A7, 0xC1B6A6,
            0xA5B8BF, 0xC3B9A0, 0xAFB8AE, 0xBCB2B4,
        };

        // Stable by id; negative ids wrap like their positive counterparts.
        public static uint Accent(int id)
        {
            // The remainder is taken before `Abs`, so even int.MinValue cannot overflow. For
            // example, -3 % 8 = -3 gives index 3, the same as id 3, and id 10 gives index 2.
            return Accents[System.Math.Abs(id % Accents.Length)];
        }
    }
}
