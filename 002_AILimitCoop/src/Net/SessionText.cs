/*
 * Turns session outcomes into messages shown to the player. Fixed strings cover host actions and
 * hosting status. NoAnswer maps a Steam error code to a hint. EndedNotice maps an end-of-session
 * reason to text, and passes reasons prefixed "rejected: " to Refusal. Refusal checks whole-string
 * matches against the Kicked, Banned, Declined, Unanswered and Locked constants before it falls
 * back to substring checks.
 */
namespace AILimitCoop.Net;

public static class SessionText
{
	public const string Kicked = "Kicked by host";
	public const string Banned = "Banned by host";

	public const string Declined = "the host declined your request to join";
	public const string Unanswered = "the host didn't answer your request to join";

	public const string WaitingForHost = "Waiting for the host to let you in.";
	public const string Locked = "the host locked the game";
	public const string HostingLocked = "Locked. No one new can join. Unlock it under PLAYERS.";

	public const string CouldNotReach =
		"Couldn't reach the host. Check the address and that they are hosting.";

	public static string HostingDirect(string endpoint, int port) =>
		"Hosting " + endpoint + ". Players over the internet need UDP port " + port
		+ " forwarded.";

	public static string HostPortBusy(int port) =>
		"Couldn't host: UDP port " + port
		+ " is already in use. Close the program using it, or change the port in the config.";

	public const string HostingSteam =
		"Hosting over Steam. Friends can join from Steam. Others need your join code (click it to copy).";
	public const string HostSteamFailed =
		"Couldn't host over Steam. Check that Steam is running and you're signed in.";
	public const string JoinSteamFailed =
		"Couldn't start the Steam connection. Check that Steam is running and you're signed in.";
	public const string BadAddress =
		"Couldn't read that address. Use address:port, for example 192.168.1.5:7777.";

	/// <summary>
	/// For a direct connection the error code is ignored. For Steam, codes 1 to 3 get specific
	/// hints, and any other code, 0 included, gets the general Steam message.
	/// </summary>
	public static string NoAnswer(bool steam, int steamError)
	{
		if (!steam) {
			return "No answer from the host. Check the address, that they're hosting, and that they forwarded their UDP port.";
		}

		return steamError switch {
			1 => "The host isn't in the game right now, or stopped hosting.",
			2 => "Steam wouldn't connect you. You need to be Steam friends with the host.",
			3 => "You or the host aren't signed in to Steam.",
			_ => "No answer from the host over Steam. Check that they're still hosting and you're Steam friends.",
		};
	}

	public static string EndedNotice(string reason, bool wasHost)
	{
		// A null or empty reason and "restart" return null, meaning no notice is shown.
		if (string.IsNullOrEmpty(reason) || reason == "restart") {
			return null;
		}
		if (reason == "left") {
			return wasHost ? "You ended the session." : "You left the session.";
		}
		if (reason == "connection timed out") {
			return CouldNotReach;
		}
		// Prefixes are matched ordinally and stripped, so "rejected: Kicked by host" passes
		// "Kicked by host" to Refusal, which returns the removal message.
		if (reason.StartsWith("rejected: ", System.StringComparison.Ordinal)) {
			return Refusal(reason.Substring("rejected: ".Length));
		}
		if (reason.StartsWith("disconnected: ", System.StringComparison.Ordinal)) {
			string text = reason.Substring("disconnected: ".Length);
			// Only the start of the remainder is tested, so "Timeout" followed by more detail
			// still maps to the lost-connection message. Texts that are not recognised are quoted
			// back in parentheses.
			if (Starts(text, "Timeout")) {
				return "Lost connection to the host.";
			}
			if (Starts(text, "RemoteConnectionClose") || Starts(text, "DisconnectPeerCalled")) {
				return "The host ended the session.";
			}
			if (Starts(text, "ConnectionFailed") || Starts(text, "HostUnreachable") || Starts(text, "NetworkUnreachable") || Starts(text, "UnknownHost")) {
				return CouldNotReach;
			}
			return "Disconnected from the host (" + text + ").";
		}

		return "Session ended (" + reason + ").";
	}

	public static string Refusal(string reason)
	{
		// The constant arms compare whole strings exactly. The guarded arms are checked in order
		// on substrings, so a reason that contains both "different version of the mod" and "full"
		// reports the version mismatch. Null matches the "" or null arm before any Contains call
		// runs.
		var kind = reason switch {
			Kicked => "The host removed you from the session.",
			Banned => "The host has banned you from their sessions.",
			Declined => "The host declined your request to join.",
			Unanswered => "The host didn't answer your request to join.",
			Locked => "Couldn't join: the host has locked the game.",
			"" or null => "The host refused the connection.",
			_ when reason.Contains("different version of the mod") => "Couldn't join: you and the host have different mod versions. Both need the same one.",
			_ when reason.Contains("could not be verified") => "Couldn't join: the host couldn't check your Steam account. Try again.",
			_ when reason.Contains("full") || reason.Contains("no player slot") => "Couldn't join: the session is full.",
			_ => "Couldn't join: " + reason + ".",
		};
		return kind;
	}

	static bool Starts(string text, string prefix) =>
		text.StartsWith(prefix, System.StringComparison.Ordinal);
}
