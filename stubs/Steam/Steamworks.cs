// Stand-in for the game's Steamworks.NET (as its IL2CPP interop exposes it): the calls the co-op makes on
// SteamUser, SteamFriends, SteamMatchmaking, SteamNetworking and SteamUtils, CallbackDispatcher.RunFrame,
// CSteamID and the structs. Each call acts on the machine-local Steam of Client.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
    }

    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;
    }

    public enum EFriendFlags { k_EFriendFlagImmediate = 4 }
    public enum EP2PSend { k_EP2PSendUnreliable = 0, k_EP2PSendReliable = 2 }
    public enum ELobbyType { k_ELobbyTypePublic = 2 }
    public enum ELobbyComparison { k_ELobbyComparisonEqual = 0 }
    public enum ELobbyDistanceFilter { k_ELobbyDistanceFilterWorldwide = 3 }
    public enum ESteamAPICallFailure { k_ESteamAPICallFailureNone = -1, k_ESteamAPICallFailureInvalidHandle = 2 }

    public struct FriendGameInfo_t
    {
        public CSteamID m_steamIDLobby;
    }

    public struct P2PSessionState_t
    {
        public byte m_bConnectionActive, m_bConnecting, m_eP2PSessionError, m_bUsingRelay;
        public int m_nBytesQueuedForSend, m_nPacketsQueuedForSend;
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID { m_SteamID = Client.Running ? Client.Id : 0 };
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => Client.Name;
        /// <summary>
        /// The flags argument is ignored and every friend is counted, whereas Steam counts only the
        /// friends matching the flags.
        /// </summary>
        public static int GetFriendCount(EFriendFlags flags) => Client.Friends().Count;

        public static CSteamID GetFriendByIndex(int index, EFriendFlags flags)
        {
            var friends = Client.Friends();
            return new CSteamID { m_SteamID = index >= 0 && index < friends.Count ? friends[index] : 0 };
        }

        public static string GetFriendPersonaName(CSteamID id) => Client.User(id.m_SteamID)?.Name ?? "";

        /// <summary>Only a friend's rich presence is seen.</summary>
        public static string GetFriendRichPresence(CSteamID id, string key) =>
            Client.IsFriend(id.m_SteamID) && Client.User(id.m_SteamID) is { } u && u.Presence.TryGetValue(key, out var value) ? value : "";

        /// <summary>A friend signed in on this machine is in the game; its lobby is the one it is a member of.</summary>
        public static bool GetFriendGamePlayed(CSteamID id, out FriendGameInfo_t game)
        {
            game = default;
            if (!Client.IsFriend(id.m_SteamID) || Client.User(id.m_SteamID) == null) return false;
            game.m_steamIDLobby.m_SteamID = Client.Lobbies().FirstOrDefault(l => Client.Members(l).Contains(id.m_SteamID));
            return true;
        }

        public static bool SetRichPresence(string key, string value)
        {
            if (!Client.Running) return false;
            Client.SetPresence(key, value);
            return true;
        }

        public static bool InviteUserToGame(CSteamID id, string connect) => Client.Invite(id.m_SteamID, connect);

        /// <summary>The overlay can't be drawn here: as if the player picked every friend in it, each gets the invite.</summary>
        public static void ActivateGameOverlayInviteDialogConnectString(string connect)
        {
            var friends = Client.Friends();
            foreach (var friend in friends) Client.Invite(friend, connect);
            Console.WriteLine($"[Steam] overlay: invited {friends.Count} friend(s) to join ({connect})");
        }
    }

    public static class SteamMatchmaking
    {
        const int LobbyEnterId = 504, LobbyMatchListId = 510, LobbyCreatedId = 513;
        static readonly List<(string Key, string Value)> _filters = new();
        static int _resultCount = 50;
        static List<ulong> _matches = new();

        /// <summary>
        /// The comparison is ignored, so every string filter tests for equality, whereas Steam also
        /// applies other comparisons such as not-equal.
        /// </summary>
        public static void AddRequestLobbyListStringFilter(string key, string value, ELobbyComparison comparison) =>
            _filters.Add((key, value));

        /// <summary>
        /// The distance filter is ignored here, whereas Steam limits the search to lobbies within
        /// that distance.
        /// </summary>
        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter filter) { }
        public static void AddRequestLobbyListResultCountFilter(int count) => _resultCount = count;

        /// <summary>Public, joinable lobbies whose data matches every filter; the filters apply to this request only.</summary>
        public static SteamAPICall_t RequestLobbyList()
        {
            _matches = Client.Lobbies().Where(id => Client.Lobby(id) is { } l && l.Joinable
                    && l.Type == (int)ELobbyType.k_ELobbyTypePublic
                    && _filters.All(f => l.Data.TryGetValue(f.Key, out var v) && v == f.Value))
                .Take(_resultCount).ToList();
            _filters.Clear();
            _resultCount = 50;
            return Client.Running ? Client.Call(LobbyMatchListId, BitConverter.GetBytes((uint)_matches.Count)) : default;
        }

        public static CSteamID GetLobbyByIndex(int index) =>
            new CSteamID { m_SteamID = index >= 0 && index < _matches.Count ? _matches[index] : 0 };

        public static SteamAPICall_t CreateLobby(ELobbyType type, int maxMembers)
        {
            ulong lobby = Client.CreateLobby((int)type, maxMembers);
            if (lobby == 0) return default;
            var result = new byte[16];                         // LobbyCreated_t: result, lobby id
            BitConverter.TryWriteBytes(result.AsSpan(0, 4), 1);
            BitConverter.TryWriteBytes(result.AsSpan(8, 8), lobby);
            return Client.Call(LobbyCreatedId, result);
        }

        public static SteamAPICall_t JoinLobby(CSteamID lobby)
        {
            if (!Client.Running) return default;
            var result = new byte[24];                         // LobbyEnter_t: lobby id, ..., enter response
            BitConverter.TryWriteBytes(result.AsSpan(0, 8), lobby.m_SteamID);
            BitConverter.TryWriteBytes(result.AsSpan(16, 4), Client.Enter(lobby.m_SteamID));
            return Client.Call(LobbyEnterId, result);
        }

        public static void LeaveLobby(CSteamID lobby) => Client.Leave(lobby.m_SteamID);
        public static CSteamID GetLobbyOwner(CSteamID lobby) => new CSteamID { m_SteamID = Client.Lobby(lobby.m_SteamID)?.Owner ?? 0 };

        public static string GetLobbyData(CSteamID lobby, string key) =>
            Client.Lobby(lobby.m_SteamID) is { } l && l.Data.TryGetValue(key, out var value) ? value : "";

        public static bool SetLobbyData(CSteamID lobby, string key, string value) =>
            Client.Change(lobby.m_SteamID, l => l.Data[key] = value ?? "");

        public static bool SetLobbyJoinable(CSteamID lobby, bool joinable) =>
            Client.Change(lobby.m_SteamID, l => l.Joinable = joinable);

        public static int GetNumLobbyMembers(CSteamID lobby) => Client.Members(lobby.m_SteamID).Count;

        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index)
        {
            var members = Client.Members(lobby.m_SteamID);
            return new CSteamID { m_SteamID = index >= 0 && index < members.Count ? members[index] : 0 };
        }
    }

    public static class SteamNetworking
    {
        public static bool AcceptP2PSessionWithUser(CSteamID user) => Client.Accept(user.m_SteamID);
        public static bool CloseP2PSessionWithUser(CSteamID user) => Client.Close(user.m_SteamID);

        public static bool IsP2PPacketAvailable(out uint size, int channel)
        {
            bool waiting = Client.Waiting(channel, out int n);
            size = (uint)n;
            return waiting;
        }

        /// <summary>Copies as much of the next packet as fits; size says how long it was.</summary>
        public static bool ReadP2PPacket(Il2CppStructArray<byte> dest, uint destSize, ref uint size, ref CSteamID remote, int channel)
        {
            if (dest == null || !Client.Take(channel, out var from, out var data)) return false;
            byte[] buffer = dest;
            Buffer.BlockCopy(data, 0, buffer, 0, (int)Math.Min((uint)data.Length, Math.Min(destSize, (uint)buffer.Length)));
            size = (uint)data.Length;
            remote.m_SteamID = from;
            return true;
        }

        /// <summary>
        /// The send type is ignored here, whereas Steam handles reliable and unreliable sends
        /// differently.
        /// </summary>
        public static bool SendP2PPacket(CSteamID remote, Il2CppStructArray<byte> data, uint length, EP2PSend type, int channel) =>
            data != null && Client.Send(remote.m_SteamID, data, (int)length, channel);

        public static bool GetP2PSessionState(CSteamID remote, out P2PSessionState_t state)
        {
            state = default;
            if (!Client.InSession(remote.m_SteamID) || Client.User(remote.m_SteamID) == null) return false;
            state.m_bConnectionActive = Client.HeardFrom(remote.m_SteamID) ? (byte)1 : (byte)0;
            return true;
        }
    }

    public static class SteamUtils
    {
        /// <summary>
        /// failed is always false in this stub, whereas Steam sets it when the call has failed.
        /// </summary>
        public static bool IsAPICallCompleted(SteamAPICall_t call, out bool failed)
        {
            failed = false;
            return Client.Completed(call);
        }

        /// <summary>Writes the call's result struct, byte for byte, into the caller's buffer.</summary>
        public static bool GetAPICallResult(SteamAPICall_t call, IntPtr buffer, int size, int callbackExpected, out bool failed)
        {
            var result = Client.Result(call, callbackExpected);
            failed = result == null;
            if (failed || buffer == IntPtr.Zero) return false;
            Marshal.Copy(result, 0, buffer, Math.Min(size, result.Length));
            return true;
        }

        public static ESteamAPICallFailure GetAPICallFailureReason(SteamAPICall_t call) =>
            Client.Completed(call) ? ESteamAPICallFailure.k_ESteamAPICallFailureNone : ESteamAPICallFailure.k_ESteamAPICallFailureInvalidHandle;

        /// <summary>
        /// Always false here, whereas Steam returns true when the game runs on a Steam Deck.
        /// </summary>
        public static bool IsSteamRunningOnSteamDeck() => false;
    }

    /// <summary>Steam's per-frame callback pump (the co-op patches it). Here it shows the invites that arrived.</summary>
    public static class CallbackDispatcher
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RunFrame() => Client.ShowInvites();
    }
}
