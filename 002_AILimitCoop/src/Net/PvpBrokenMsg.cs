/*
 * Wire message for a guard break on one victim, tagged 80. Write refuses to send, and Read refuses
 * to return, any message failing IsValid, so both ends enforce the same limits.
 */
using System;

namespace AILimitCoop.Net
{
    /// <summary>
    /// The host breaks a player's guard — on every machine, including its own.
    /// </summary>
    public struct PvpBrokenMsg
    {
        public byte VictimPeerId;
        public int LevelId;
        public float Seconds;

        /// <summary>
        /// Seconds may run from 0 up to PvpFinisherRules.MaxBrokenSeconds, and the victim id must
        /// be in the 0 to 15 peer range.
        /// </summary>
        public bool IsValid =>
            VictimPeerId < 16 &&
            LevelId > 0 &&
            float.IsFinite(Seconds) &&
            Seconds >= 0f &&
            Seconds <= PvpFinisherRules.MaxBrokenSeconds;

        public void Write(NetWriter w)
        {
            if (!IsValid) throw new FormatException("Invalid PvP sync break");
            w.Byte(80); w.Byte(VictimPeerId); w.Int(LevelId); w.Float(Seconds);
        }

        public static PvpBrokenMsg Read(NetReader r)
        {
            var m = new PvpBrokenMsg { VictimPeerId = r.Byte(), LevelId = r.Int(), Seconds = r.Float() };
            if (r.Remaining != 0 || !m.IsValid) throw new FormatException("Invalid PvP sync break");
            return m;
        }
    }
}
