using System;
using System.Collections.Generic;
using AILimitCoop.Util;
using Steamworks;
using UnityEngine;

namespace AILimitCoop.Net
{
    public sealed class SteamFriendGame
    {
        public ulong SteamId;
        public string Name;
        public override string ToString() => $"{Name} [{SteamId}]";
    }

    /// <summary>
    /// Lobby discovery through Steam friends' rich presence. The host writes
    /// their join string while hosting; the client scanning for games reads
    /// it. No token, no server.
    /// </summary>
    public static class SteamPresence
    {
        private const string ConnectKey = "connect";
        private const string StatusKey = "status";
        /// <summary>
        /// The friend list is scanned over several ticks by IncrementalRefresh rather than all at
        /// once.
        /// </summary>
        private static readonly IncrementalRefresh<SteamFriendGame> _friends = new();

        /// <summary>
        /// The launch option Steam starts this game with to join someone:
        /// "+coop <steamid>", delivered to the started process through
        /// its command line.
        /// </summary>
        public const string ConnectPrefix = "+coop ";

        public static bool IsAvailable
        {
            get
            {
                try
                {
                    return SteamManager.s_instance != null && SteamManager.s_instance.m_bInitialized;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static ulong LocalSteamId
        {
            get
            {
                try
                {
                    return IsAvailable ? SteamUser.GetSteamID().m_SteamID : 0;
                }
                catch
                {
                    return 0;
                }
            }
        }

        public static string LocalName
        {
            get
            {
                try
                {
                    return IsAvailable ? SteamFriends.GetPersonaName() : "Player";
                }
                catch
                {
                    return "Player";
                }
            }
        }

        /// <summary>Whether the Steam id is on this player's friend list.</summary>
        public static bool IsFriend(ulong steamId)
        {
            if (!IsAvailable || steamId == 0)
            {
                return false;
            }
            try
            {
                var n = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
                for (var i = 0; i < n; i++)
                {
                    if (SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate).m_SteamID == steamId)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("[Steam] reading friends: " + ex.Message);
            }
            return false;
        }

        /// <summary>The game runs on a Steam Deck (the menu then turns large).</summary>
        public static bool OnSteamDeck
        {
            get
            {
                try
                {
                    return IsAvailable && SteamUtils.IsSteamRunningOnSteamDeck();
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>A Steam user's name, or null when Steam can't say.</summary>
        public static string PersonaName(ulong steamId)
        {
            if (!IsAvailable || steamId == 0)
            {
                return null;
            }
            try
            {
                var name = SteamFriends.GetFriendPersonaName(new CSteamID { m_SteamID = steamId });
                return string.IsNullOrEmpty(name) ? null : name;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The same string is used for rich presence and invites, and ParseConnect reads it back.
        /// </summary>
        public static string ConnectStringFor(ulong hostSteamId) => ConnectPrefix + hostSteamId;

        /// <summary>Called by the host while their session is joinable.</summary>
        public static void Advertise()
        {
            if (!IsAvailable)
            {
                return;
            }
            var id = LocalSteamId;
            if (id == 0)
            {
                return;
            }
            try
            {
                SteamFriends.SetRichPresence(ConnectKey, ConnectStringFor(id));
                SteamFriends.SetRichPresence(StatusKey, "Hosting AI LIMIT co-op");
                Log.Msg($"[Steam] advertising a joinable session for Steam id {id}");
            }
            catch (Exception ex)
            {
                Log.Warn("[Steam] could not advertise the session: " + ex.Message);
            }
        }

        public static void StopAdvertising()
        {
            if (!IsAvailable)
            {
                return;
            }
            try
            {
                // Setting empty values clears the keys so friends stop seeing the session.
                SteamFriends.SetRichPresence(ConnectKey, "");
                SteamFriends.SetRichPresence(StatusKey, "");
            }
            catch (Exception ex)
            {
                Log.Debug("[Steam] clearing presence: " + ex.Message);
            }
        }

        /// <summary>
        /// Friends advertising a joinable session, as of the last refresh.
        /// The result stays stable until refreshed; callers must not receive a
        /// fresh array on every idle repaint.
        /// </summary>
        public static IReadOnlyList<SteamFriendGame> JoinableFriends(float now) =>
            _friends.Items;

        public static void Tick(float now, bool menuVisible)
        {
            if (!IsAvailable)
            {
                _friends.Clear();
                return;
            }
            // Scanning runs only while the menu is visible; the last result is kept while it is
            // hidden.
            if (!menuVisible)
            {
                return;
            }
            try
            {
                _friends.Tick(now, () =>
                    SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate),
                    i =>
                    {
                        var friend = SteamFriends.GetFriendByIndex(i,
                            EFriendFlags.k_EFriendFlagImmediate);
                        var raw = SteamFriends.GetFriendRichPresence(friend, ConnectKey);
                        var host = ParseConnect(raw);
                        // Friends without a parsable connect value, or one giving id 0, are left
                        // out.
                        return host == 0 ? null : new SteamFriendGame
                        {
                            SteamId = host, Name = SafeName(friend),
                        };
                    });
            }
            catch (Exception ex)
            {
                // A failed scan is cancelled so a partial result is not published.
                _friends.Cancel(now);
                Log.Debug("[Steam] scanning friends: " + ex.Message);
            }
        }

        private static string SafeName(CSteamID id)
        {
            // Falls back to the numeric Steam id when the name lookup throws.
            try { return SteamFriends.GetFriendPersonaName(id); }
            catch { return id.m_SteamID.ToString(); }
        }

        /// <summary>Steam connect string -> the host's Steam id, or 0.</summary>
        public static ulong ParseConnect(string connect)
        {
            if (string.IsNullOrWhiteSpace(connect))
            {
                return 0;
            }
            var trimmed = connect.Trim();
            // The "+coop " prefix is optional and case-insensitive, so a bare number is also
            // accepted.
            if (trimmed.StartsWith(ConnectPrefix, StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(ConnectPrefix.Length);
            }
            return ulong.TryParse(trimmed.Trim(), out var id) ? id : 0;
        }

        /// <summary>
        /// The Steam id from a "+coop &lt;steamid&gt;" launch option, or 0 when
        /// the game was started normally. Steam passes launch options on the
        /// command line of the freshly started process.
        /// </summary>
        public static ulong PendingLaunchJoin()
        {
            try
            {
                var args = Environment.GetCommandLineArgs();
                for (var i = 0; i < args.Length; i++)
                {
                    // Only the first "+coop" followed by a parsable number counts; later ones are
                    // ignored.
                    if (string.Equals(args[i], "+coop", StringComparison.OrdinalIgnoreCase)
                        && i + 1 < args.Length
                        && ulong.TryParse(args[i + 1], out var id))
                    {
                        return id;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("[Steam] reading the command line: " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Open Steam's friend-invite dialog with our join string. Friends
        /// who accept (or click the Steam notification) join this lobby.
        /// </summary>
        public static bool OpenInviteOverlay()
        {
            if (!IsAvailable)
            {
                return false;
            }
            var id = LocalSteamId;
            if (id == 0)
            {
                return false;
            }
            try
            {
                SteamFriends.ActivateGameOverlayInviteDialogConnectString(ConnectStringFor(id));
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("[Steam] could not open the invite dialog: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Send a friend Steam's native game invitation carrying our join
        /// string.
        ///
        /// Returns false if Steam is unavailable, we are not signed in, or
        /// Steam refuses the invitation.
        /// </summary>
        public static bool Invite(ulong friendSteamId)
        {
            if (!IsAvailable)
            {
                return false;
            }
            var id = LocalSteamId;
            if (id == 0)
            {
                return false;
            }
            try
            {
                var connect = ConnectStringFor(id);
                var target = new CSteamID { m_SteamID = friendSteamId };
                return SteamFriends.InviteUserToGame(target, connect);
            }
            catch (Exception ex)
            {
                Log.Warn("[Steam] invite failed: " + ex.Message);
                return false;
            }
        }
    }
}
