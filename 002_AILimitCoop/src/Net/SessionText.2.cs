/*
 * Turns a session-end reason string into the notice shown to the player, or null when no notice
 * should appear. Exact reasons are checked first. Reasons starting with "rejected: " go to
 * Refusal, and reasons starting with "disconnected: " are matched by the prefix of their detail.
 * Any reason left unmatched is quoted inside a generic sentence.
 */
using System;

namespace AILimitCoop.Net
{
    /// <summary>
    /// Player-facing wording for leaving a session.
    /// </summary>
    public static class SessionText
    {
        public const string Kicked = "Kicked by host";
        public const string Banned = "Banned by host";
        public const string CouldNotReach = "Couldn't reach the host. Check the address and that they are hosting.";

        public static string? EndedNotice(string reason, bool wasHost)
        {
            // A null or empty reason and "restart" both end without a notice.
            if (string.IsNullOrEmpty(reason) || reason == "restart")
            {
                return null;
            }

            switch (reason)
            {
                case "left":
                    return wasHost ? "You ended the session." : "You left the session.";
                case "connection timed out":
                    return CouldNotReach;
            }

            if (reason.StartsWith("rejected: ", StringComparison.Ordinal))
            {
                // For example, "rejected: Kicked by host" passes "Kicked by host" to Refusal,
                // which returns the removal message.
                return Refusal(reason.Substring("rejected: ".Length));
            }

            if (reason.StartsWith("disconnected: ", StringComparison.Ordinal))
            {
                var detail = reason.Substring("disconnected: ".Length);
                // "disconnected: Timeout" becomes "Lost connection to the host."
                if (Starts(detail, "Timeout"))
                {
                    return "Lost connection to the host.";
                }

                if (Starts(detail, "RemoteConnectionClose")
                    || Starts(detail, "DisconnectPeerCalled"))
                {
                    return "The host ended the session.";
                }

                if (Starts(detail, "ConnectionFailed")
                    || Starts(detail, "HostUnreachable")
                    || Starts(detail, "NetworkUnreachable")
                    || Starts(detail, "UnknownHost"))
                {
                    return CouldNotReach;
                }

                // An unrecognised detail such as "Foo" is shown as "Disconnected from the host
                // (Foo)."
                return $"Disconnected from the host ({detail}).";
            }

            return $"Session ended ({reason}).";
        }

        /// <summary>
        /// The reason must equal the Kicked or Banned constant exactly to get its wording. Any
        /// other non-empty reason is quoted, and an empty one falls to the generic refusal.
        /// </summary>
        public static string Refusal(string reason)
        {
            return reason switch
            {
                Kicked => "The host removed you from the session.",
                Banned => "The host has banned you from their sessions.",
                { Length: > 0 } => $"Couldn't join: {reason}.",
                _ => "The host refused the connection.",
            };
        }

        /// <summary>
        /// The comparison is ordinal, so it is case-sensitive: "timeout" does not match "Timeout".
        /// </summary>
        private static bool Starts(string text, string prefix)
            => text.StartsWith(prefix, StringComparison.Ordinal);
    }
}
