/*
 * Holds per-connection state for one remote player: identity, handshake progress, the last
 * received player state and equipment, and round-trip and loss figures.
 */
namespace AILimitCoop.Net;

public sealed class Peer
{
	public byte Id;
	public string Name;
	public ulong SteamId;
	public bool HandshakeDone;
	public float ConnectedAt;

	public uint Generation = 1;
	public int ConnectionId = -1;

	public PlayerStateMsg LastState;
	public float LastStateReceivedAt = -1f;
	public int RttMs = -1;
	public int ReportedRttMs = -1;
	public readonly LossEstimator Link = new();

	public PlayerEquipMsg Equip;
	public bool HasEquip;

	/// <summary>
	/// System.Math.Round uses banker's rounding by default, so 2.5 becomes 2.
	/// </summary>
	public int LossPercent => (int)System.Math.Round(Link.Percent);

	public override string ToString() => $"peer {Id}";
}
