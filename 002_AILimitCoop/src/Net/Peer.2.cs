/*
 * Holds one participant's connection data: identity, handshake progress, timing stamps and latest
 * replicated state.
 */
namespace AILimitCoop.Net
{
    // A connected participant.
    public sealed class Peer
    {
        public byte Id;
        public string Name;
        public uint Generation = 1;
        public ulong SteamId;
        public int ConnectionId = -1;
        public bool HandshakeDone;
        public float ConnectedAt;
        public float LastStateReceivedAt = -1f;
        // Latest replicated state, equipment, and measured round-trip.
        public PlayerStateMsg LastState;
        public PlayerEquipMsg Equip;
        /// <summary>
        /// Tells whether Equip is set; RttMs stays -1 until measured.
        /// </summary>
        public bool HasEquip;
        public int RttMs = -1;
        public override string ToString() => $"peer {Id}";
    }
}
