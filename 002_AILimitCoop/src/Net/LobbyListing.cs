namespace AILimitCoop.Net;

public sealed class LobbyListing
{
	public ulong LobbyId;
	public string Name = "";
	public ulong HostSteamId;
	public int Players;
	public int MaxPlayers;
	public int Protocol;
	public bool Pvp;
	public bool Locked;
	public bool Private;          // shown in the list, but not to be joined from it
	public string Difficulty = "";
	public int Area;
	public int NewGame;

	public int Level;
	public string ModVersion = "";
	public int PingMs = -1;

	/// <summary>
	/// A MaxPlayers of 0 counts as full.
	/// </summary>
	public bool Full => Players >= MaxPlayers;
	public bool SameVersion => Protocol == SteamLobby.Protocol;
	/// <summary>
	/// This is true exactly when Blocker is null, so keep the two conditions in step.
	/// </summary>
	public bool Joinable => SameVersion && !Private && !Locked && !Full;

	// why this lobby cannot be joined, or null when it can.
	public string Blocker =>
		SameVersion ? (Private ? "PRIVATE" : Locked ? "LOCKED" : Full ? "FULL" : null)
		: Protocol <= SteamLobby.Protocol ? "OLDER VERSION"
		: "NEWER VERSION";

	/// <summary>
	/// An empty ModVersion falls back to a name derived from Protocol.
	/// </summary>
	public string VersionText => ModVersion.Length > 0
		? ModVersion : SteamLobby.VersionOf(Protocol);
}
