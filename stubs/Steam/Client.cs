// Stand-in for the Steam client and Valve's servers on this machine. Each process is one Steam user: its id and
// persona name come from STEAM_STANDIN_ID and STEAM_STANDIN_NAME, and without both Steam is not running.
// The processes see each other (as friends), their rich presence, invites and lobbies through a shared folder
// (STEAM_STANDIN_DIR, by default <temp>/steam-standin), and P2P packets travel between them over loopback UDP.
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
    /// <summary>users/&lt;id&gt;.json, written by that user's process only.</summary>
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
        static readonly Dictionary<int, Queue<(ulong From, byte[] Data)>> Inbox = new();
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
            Directory.CreateDirectory(Path.Combine(Root, "users"));
            Directory.CreateDirectory(Path.Combine(Root, "lobbies"));
            P2P = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Blocking = false };
            P2P.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            Self = new UserRecord { Name = Name, Pid = Environment.ProcessId, Port = ((IPEndPoint)P2P.LocalEndPoint).Port };
            Save(UserPath(Id), Self);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => SignOut();
        }

        // ---- users (friends are the other live users) ----

        static string UserPath(ulong id) => Path.Combine(Root, "users", id + ".json");

        public static UserRecord User(ulong id)
        {
            if (!Running || id == 0) return null;
            if (id == Id) return Self;
            return Load<UserRecord>(UserPath(id)) is { } u && Alive(u.Pid) ? u : null;
        }

        public static List<ulong> Friends()
        {
            var ids = new List<ulong>();
            if (!Running) return ids;
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "users"), "*.json"))
                if (ulong.TryParse(Path.GetFileNameWithoutExtension(file), out var id) && id != Id && User(id) != null)
                    ids.Add(id);
            ids.Sort();
            return ids;
        }

        public static void SetPresence(string key, string value)
        {
            if (string.IsNullOrEmpty(value)) Self.Presence.Remove(key);
            else Self.Presence[key] = value;
            Save(UserPath(Id), Self);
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

        public static bool Send(ulong to, byte[] data, int length, int channel)
        {
            if (!Running || length < 0 || length > MaxPayload || length > data.Length) return false;
            int port = PortOf(to);
            if (port == 0) return false;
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

        public static bool Waiting(int channel, out int size)
        {
            Pump();
            size = 0;
            if (!Inbox.TryGetValue(channel, out var queue) || queue.Count == 0) return false;
            size = queue.Peek().Data.Length;
            return true;
        }

        public static bool Take(int channel, out ulong from, out byte[] data)
        {
            from = 0;
            data = null;
            if (!Waiting(channel, out _)) return false;
            (from, data) = Inbox[channel].Dequeue();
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
                queue.Enqueue((from, Datagram.AsSpan(12, n - 12).ToArray()));
                Heard.Add(from);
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

        static void SignOut()
        {
            try
            {
                foreach (var lobby in Lobbies().Where(l => Lobby(l)?.Owner == Id)) Directory.Delete(LobbyDir(lobby), true);
                File.Delete(UserPath(Id));
            }
            catch (IOException) { }
        }
    }
}
