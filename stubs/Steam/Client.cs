// Stand-in for the Steam client and Valve's servers on this machine. Each process is one Steam user: its id and
// persona name come from STEAM_STANDIN_ID and STEAM_STANDIN_NAME, and without both Steam is not running; its
// friends are the Steam ids listed in STEAM_STANDIN_FRIENDS (commas between), everyone else is not a friend.
// The processes see each other, their friends' rich presence, invites and lobbies through a shared folder
// (STEAM_STANDIN_DIR, by default <temp>/steam-standin), and P2P packets travel between them over loopback UDP;
// as in Steam, packets from a user wait unread until this user accepts a session with them (or sends to them).
// Signing out (the process ending) removes only the files this process wrote.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

namespace Steamworks
{
    /// <summary>users/&lt;id&gt;.&lt;process id&gt;.json, written by that process only.</summary>
    internal sealed class UserRecord
    {
        public string Name { get; set; } = "";
        public int Pid { get; set; }
        public int Port { get; set; }
        public Dictionary<string, string> Presence { get; set; } = new();
    }

    /// <summary>lobbies/&lt;id&gt;/lobby.json, written by the owner only; each member is a &lt;member id&gt;.member file beside it.</summary>
    internal sealed class LobbyRecord
    {
        public ulong Owner { get; set; }
        public int Pid { get; set; }
        public int Type { get; set; }
        public int Max { get; set; }
        public bool Joinable { get; set; } = true;
        public Dictionary<string, string> Data { get; set; } = new();
    }

    internal static class Client
    {
        public static readonly ulong Id;
        public static readonly string Name = "";
        public static bool Running => Id != 0 && Name.Length > 0;
        /// <summary>A datagram holds the 12-byte header (sender, channel) and the payload.</summary>
        public const int MaxPayload = 65507 - 12;

        static readonly string Root;
        static readonly UserRecord Self;
        static readonly Socket P2P;
        static readonly byte[] Datagram = new byte[65536];
        static readonly List<ulong> FriendIds = new();
        static readonly Dictionary<int, List<(ulong From, byte[] Data)>> Inbox = new();
        static readonly HashSet<ulong> Accepted = new();
        static readonly HashSet<ulong> Heard = new();
        static readonly Dictionary<ulong, (int Port, long At)> Ports = new();
        static readonly Dictionary<ulong, (int Callback, byte[] Data)> Results = new();
        static ulong _nextCall = 1;

        static Client()
        {
            ulong.TryParse(Environment.GetEnvironmentVariable("STEAM_STANDIN_ID"), out Id);
            Name = Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME") ?? "";
            Root = Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR") is { Length: > 0 } dir
                ? dir : Path.Combine(Path.GetTempPath(), "steam-standin");
            if (!Running) return;
            foreach (var text in (Environment.GetEnvironmentVariable("STEAM_STANDIN_FRIENDS") ?? "").Split(','))
                if (ulong.TryParse(text.Trim(), out var friend) && friend != 0 && friend != Id && !FriendIds.Contains(friend))
                    FriendIds.Add(friend);
            Directory.CreateDirectory(Path.Combine(Root, "users"));
            Directory.CreateDirectory(Path.Combine(Root, "lobbies"));
            P2P = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Blocking = false };
            P2P.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            Self = new UserRecord { Name = Name, Pid = Environment.ProcessId, Port = ((IPEndPoint)P2P.LocalEndPoint).Port };
            Save(SelfPath, Self);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => SignOut();
        }

        // ---- users (friends are the ids STEAM_STANDIN_FRIENDS lists) ----

        static string SelfPath => Path.Combine(Root, "users", Id + "." + Environment.ProcessId + ".json");

        /// <summary>A user signed in from more than one process is the process whose record changed last.</summary>
        public static UserRecord User(ulong id)
        {
            if (!Running || id == 0) return null;
            if (id == Id) return Self;
            return Directory.GetFiles(Path.Combine(Root, "users"), id + ".*.json").OrderByDescending(File.GetLastWriteTimeUtc)
                .Select(Load<UserRecord>).FirstOrDefault(u => u != null && Alive(u.Pid));
        }

        public static List<ulong> Friends() => Running ? new List<ulong>(FriendIds) : new List<ulong>();

        public static bool IsFriend(ulong id) => Running && FriendIds.Contains(id);

        public static void SetPresence(string key, string value)
        {
            if (string.IsNullOrEmpty(value)) Self.Presence.Remove(key);
            else Self.Presence[key] = value;
            Save(SelfPath, Self);
        }

        public static bool Invite(ulong to, string connect)
        {
            if (User(to) == null || to == Id) return false;
            var dir = Path.Combine(Root, "invites", to.ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, Id + ".txt"), connect ?? "");
            return true;
        }

        /// <summary>Shows the invites that reached this user, as Steam's notification would.</summary>
        public static void ShowInvites()
        {
            if (!Running) return;
            var dir = Path.Combine(Root, "invites", Id.ToString());
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir, "*.txt"))
            {
                ulong.TryParse(Path.GetFileNameWithoutExtension(file), out var from);
                string connect;
                try { connect = File.ReadAllText(file); File.Delete(file); }
                catch (IOException) { continue; }
                Console.WriteLine($"[Steam] {User(from)?.Name ?? from.ToString()} invites you to play (launch with {connect})");
            }
        }

        // ---- lobbies ----

        static string LobbyDir(ulong lobby) => Path.Combine(Root, "lobbies", lobby.ToString());
        static string LobbyPath(ulong lobby) => Path.Combine(LobbyDir(lobby), "lobby.json");
        static string MemberPath(ulong lobby, ulong member) => Path.Combine(LobbyDir(lobby), member + ".member");

        /// <summary>A lobby whose owner's process is gone is gone too.</summary>
        public static LobbyRecord Lobby(ulong lobby)
        {
            if (!Running || lobby == 0) return null;
            return Load<LobbyRecord>(LobbyPath(lobby)) is { } l && Alive(l.Pid) ? l : null;
        }

        public static List<ulong> Lobbies()
        {
            var ids = new List<ulong>();
            if (!Running) return ids;
            foreach (var dir in Directory.GetDirectories(Path.Combine(Root, "lobbies")))
                if (ulong.TryParse(Path.GetFileName(dir), out var id) && Lobby(id) != null) ids.Add(id);
            ids.Sort();
            return ids;
        }

        public static List<ulong> Members(ulong lobby)
        {
            var ids = new List<ulong>();
            if (Lobby(lobby) == null) return ids;
            foreach (var file in Directory.GetFiles(LobbyDir(lobby), "*.member"))
                if (ulong.TryParse(Path.GetFileNameWithoutExtension(file), out var id) && User(id) != null) ids.Add(id);
            ids.Sort();
            return ids;
        }

        public static ulong CreateLobby(int type, int max)
        {
            if (!Running) return 0;
            ulong lobby = 0x0186_0000_0000_0000UL | (uint)Random.Shared.Next(1, int.MaxValue);
            Directory.CreateDirectory(LobbyDir(lobby));
            Save(LobbyPath(lobby), new LobbyRecord { Owner = Id, Pid = Environment.ProcessId, Type = type, Max = max });
            File.WriteAllText(MemberPath(lobby, Id), "");
            return lobby;
        }

        /// <summary>Steam's chat-room enter response: 1 success, 2 doesn't exist, 3 not allowed, 4 full.</summary>
        public static int Enter(ulong lobby)
        {
            var l = Lobby(lobby);
            if (l == null) return 2;
            if (!l.Joinable) return 3;
            if (Members(lobby).Count >= l.Max) return 4;
            File.WriteAllText(MemberPath(lobby, Id), "");
            return 1;
        }

        /// <summary>The owner leaving closes the lobby.</summary>
        public static void Leave(ulong lobby)
        {
            var l = Lobby(lobby);
            try
            {
                if (l != null && l.Owner == Id) Directory.Delete(LobbyDir(lobby), true);
                else File.Delete(MemberPath(lobby, Id));
            }
            catch (IOException) { }
        }

        /// <summary>Only the owner changes a lobby.</summary>
        public static bool Change(ulong lobby, Action<LobbyRecord> change)
        {
            var l = Lobby(lobby);
            if (l == null || l.Owner != Id) return false;
            change(l);
            Save(LobbyPath(lobby), l);
            return true;
        }

        // ---- API calls: they complete at once, their result waits for the caller ----

        public static SteamAPICall_t Call(int callback, byte[] result)
        {
            ulong id = _nextCall++;
            Results[id] = (callback, result);
            return new SteamAPICall_t { m_SteamAPICall = id };
        }

        public static bool Completed(SteamAPICall_t call) => Results.ContainsKey(call.m_SteamAPICall);

        public static byte[] Result(SteamAPICall_t call, int callback) =>
            Results.TryGetValue(call.m_SteamAPICall, out var r) && r.Callback == callback ? r.Data : null;

        // ---- P2P packets over loopback UDP ----

        /// <summary>Sending to a user opens the session with them, so their answers are read.</summary>
        public static bool Send(ulong to, byte[] data, int length, int channel)
        {
            if (!Running || length < 0 || length > MaxPayload || length > data.Length) return false;
            int port = PortOf(to);
            if (port == 0) return false;
            Accepted.Add(to);
            var packet = new byte[12 + length];
            BitConverter.TryWriteBytes(packet.AsSpan(0, 8), Id);
            BitConverter.TryWriteBytes(packet.AsSpan(8, 4), channel);
            Buffer.BlockCopy(data, 0, packet, 12, length);
            try { P2P.SendTo(packet, new IPEndPoint(IPAddress.Loopback, port)); return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>A user's port, looked up again after a second so a restarted process is found.</summary>
        static int PortOf(ulong id)
        {
            long now = Environment.TickCount64;
            if (Ports.TryGetValue(id, out var known) && now - known.At < 1000) return known.Port;
            int port = id == Id ? 0 : User(id)?.Port ?? 0;
            Ports[id] = (port, now);
            return port;
        }

        public static bool Accept(ulong id)
        {
            if (!Running || id == 0) return false;
            Accepted.Add(id);
            return true;
        }

        /// <summary>Ends the session: what the user sent and wasn't read is dropped, and their next packets wait again.</summary>
        public static bool Close(ulong id)
        {
            if (!Running) return false;
            foreach (var queue in Inbox.Values) queue.RemoveAll(p => p.From == id);
            Heard.Remove(id);
            return Accepted.Remove(id);
        }

        public static bool InSession(ulong id) => Accepted.Contains(id);

        /// <summary>The first packet on the channel from a user with a session; the others' packets wait.</summary>
        static int Next(int channel)
        {
            Pump();
            return Inbox.TryGetValue(channel, out var queue) ? queue.FindIndex(p => Accepted.Contains(p.From)) : -1;
        }

        public static bool Waiting(int channel, out int size)
        {
            int next = Next(channel);
            size = next < 0 ? 0 : Inbox[channel][next].Data.Length;
            return next >= 0;
        }

        public static bool Take(int channel, out ulong from, out byte[] data)
        {
            int next = Next(channel);
            from = 0;
            data = null;
            if (next < 0) return false;
            (from, data) = Inbox[channel][next];
            Inbox[channel].RemoveAt(next);
            Heard.Add(from);
            return true;
        }

        public static bool HeardFrom(ulong id) => Heard.Contains(id);

        static void Pump()
        {
            if (P2P == null) return;
            EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            while (P2P.Available > 0)
            {
                int n;
                try { n = P2P.ReceiveFrom(Datagram, ref sender); }
                catch (SocketException) { break; }
                if (n < 12) continue;
                ulong from = BitConverter.ToUInt64(Datagram, 0);
                int channel = BitConverter.ToInt32(Datagram, 8);
                if (!Inbox.TryGetValue(channel, out var queue)) Inbox[channel] = queue = new();
                queue.Add((from, Datagram.AsSpan(12, n - 12).ToArray()));
            }
        }

        // ---- files ----

        static bool Alive(int pid)
        {
            try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        static T Load<T>(string path) where T : class
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
                catch (IOException) { Thread.Sleep(5); }
                catch (JsonException) { return null; }
            }
            return null;
        }

        /// <summary>Written beside and moved into place, so a reader never sees half a file.</summary>
        static void Save(string path, object value)
        {
            string temp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(value));
            File.Move(temp, path, true);
        }

        /// <summary>Another live process signed in with the same id keeps its own user file and its lobbies.</summary>
        static void SignOut()
        {
            try
            {
                foreach (var lobby in Lobbies().Where(l => Lobby(l) is { } r && r.Owner == Id && r.Pid == Environment.ProcessId))
                    Directory.Delete(LobbyDir(lobby), true);
                File.Delete(SelfPath);
            }
            catch (IOException) { }
        }
    }
}
