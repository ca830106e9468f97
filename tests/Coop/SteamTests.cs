using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text.Json;
using System.Threading;
using AILimitCoop.Net;
using Xunit;

namespace AILimitCoop.Tests
{
    /// <summary>The co-op's Steam jobs between players on the Steam stand-in, as CoopRuntime drives them each frame.</summary>
    public class SteamTests
    {
        /// <summary>
        /// One player's game: the co-op and the Steam stand-in loaded once more, signed in as its own Steam user
        /// (the stand-in reads the user once per load, so each load is another process to it).
        /// </summary>
        sealed class Player : AssemblyLoadContext
        {
            public readonly ulong Id;
            public dynamic Session;
            readonly Assembly _coop, _steam;
            readonly object _details;

            public Player(string dir, ulong id, string name, string banFile = null)
            {
                Id = id;
                var saved = new[] { "STEAM_STANDIN_DIR", "STEAM_STANDIN_ID", "STEAM_STANDIN_NAME" }
                    .ToDictionary(k => k, k => Environment.GetEnvironmentVariable(k));
                Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", dir);
                Environment.SetEnvironmentVariable("STEAM_STANDIN_ID", id == 0 ? null : id.ToString());
                Environment.SetEnvironmentVariable("STEAM_STANDIN_NAME", name);
                _coop = LoadFromAssemblyName(new AssemblyName("AILimitCoop"));
                _steam = LoadFromAssemblyName(new AssemblyName("com.rlabrecque.steamworks.net"));
                Get("SteamManager", "s_instance");   // Steam starts with the game, as this user
                foreach (var (key, value) in saved) Environment.SetEnvironmentVariable(key, value);
                NewSession(name, banFile);
                _details = New("LobbyDetails");
                foreach (var (field, value) in new[] { ("Area", 10101), ("NewGame", 1), ("Level", 25) })
                    T("LobbyDetails").GetField(field).SetValue(_details, value);
            }

            /// <summary>The game's co-op session, with its ban file (CoopRuntime.Create).</summary>
            public void NewSession(string name, string banFile)
            {
                Session = New("Session", New("SteamBanList", banFile));
                Session.LocalName = name;
                Session.LocalSteamId = Id;
            }

            protected override Assembly Load(AssemblyName name)
            {
                // One Harmony in the process: its patch state is shared by every copy of it.
                if (name.Name == "0Harmony") return null;
                var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }

            Type T(string name) => _coop.GetType("AILimitCoop.Net." + name) ?? _steam.GetType(name) ?? _steam.GetType("Steamworks." + name);
            public dynamic New(string type, params object[] args) => Activator.CreateInstance(T(type), args);
            public dynamic Call(string type, string method, params object[] args) => T(type).GetMethod(method).Invoke(null, args);
            public dynamic Get(string type, string member) =>
                T(type).GetProperty(member)?.GetValue(null) ?? T(type).GetField(member)?.GetValue(null);
            public void Set(string type, string member, object value) => T(type).GetField(member).SetValue(null, value);

            /// <summary>Hosts over Steam as CoopRuntime.HostSession does, and advertises the game to friends.</summary>
            public bool Host()
            {
                Session.MaxPlayers = 4;
                if (!Session.Host(New("SteamP2PTransport"), 7777)) return false;
                Call("SteamPresence", "Advertise");
                return true;
            }

            /// <summary>Joins a host's Steam id as CoopRuntime.JoinSession does.</summary>
            public void JoinSteamId(ulong host)
            {
                var transport = New("SteamP2PTransport");
                ulong messagesHost = Get("SteamLobby", "MessagesHost");
                transport.PreferMessages = messagesHost != 0 && messagesHost == host;
                Assert.True(Session.Join(transport, host.ToString(), 7777));
            }

            /// <summary>One frame of CoopRuntime.Update, then Steam's callback pump (where the co-op's hook runs).</summary>
            public void Frame(float now)
            {
                Call("SteamPresence", "Tick", now, true);
                Set("SteamLobby", "IsBlocked", Delegate.CreateDelegate(typeof(Func<ulong, bool>), Session.SteamBans, "Contains"));
                Call("SteamLobby", "Tick", now, Session, true, "Normal", _details, (Action<ulong>)JoinSteamId);
                Session.Poll();
                Call("SteamLobby", "BeforeDispatch");
            }
        }

        const ulong AnnId = 76561190000000101, BoId = 76561190000000202, CyId = 76561190000000303;
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static float Now => (float)Clock.Elapsed.TotalSeconds + 1f;
        static string NewSteam() => Path.Combine(Path.GetTempPath(), "steam-tests-" + Guid.NewGuid().ToString("N"));

        static bool Pump(int milliseconds, Func<bool> done, params Player[] players)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds)
            {
                foreach (var player in players) player.Frame(Now);
                if (done()) return true;
                Thread.Sleep(5);
            }
            return false;
        }

        /// <summary>Bo hosts over Steam until the lobby has its join code and data.</summary>
        static Player Hosting(string steam, string banFile = null)
        {
            var bo = new Player(steam, BoId, "Bo", banFile);
            Assert.True(bo.Host(), (string)bo.Session.StatusText);
            Assert.True(Pump(2000, () => bo.Get("SteamLobby", "Code") != null, bo));
            bo.Frame(Now);   // publishes the lobby data
            return bo;
        }

        /// <summary>A lobby as another build of the co-op publishes it, through the player's own Steam.</summary>
        static void OtherBuild(Player player, params (string Key, string Value)[] data)
        {
            object call = player.Call("SteamMatchmaking", "CreateLobby", player.Get("ELobbyType", "k_ELobbyTypePublic"), 4);
            var buffer = Marshal.AllocHGlobal(16);
            player.Call("SteamUtils", "GetAPICallResult", call, buffer, 16, 513, false);
            object lobby = player.New("CSteamID");
            lobby.GetType().GetField("m_SteamID").SetValue(lobby, (ulong)Marshal.ReadInt64(buffer, 8));
            Marshal.FreeHGlobal(buffer);
            foreach (var (key, value) in data) player.Call("SteamMatchmaking", "SetLobbyData", lobby, key, value);
        }

        [Fact]
        public void HostedGameIsListedWithItsDataRankedByVersionAndShownAsAFriendHosting()
        {
            var steam = NewSteam();
            var bo = Hosting(steam);
            var cy = new Player(steam, CyId, "Cy");
            var ann = new Player(steam, AnnId, "Ann");
            try
            {
                OtherBuild(cy, ("ailt", "1"), ("proto", "47"), ("name", "Cy"), ("vis", "1"), ("players", "3"), ("max", "4"));
                OtherBuild(cy, ("ailt", "1"), ("proto", "48"), ("name", "Cy"), ("vis", "0"), ("players", "2"), ("max", "4"));
                OtherBuild(cy, ("proto", "48"), ("name", "not the mod"));

                ann.Call("SteamLobby", "Refresh", Now, false);
                Assert.True(Pump(2000, () => ann.Get("SteamLobby", "HasListed"), ann));
                var games = new List<dynamic>();
                foreach (var game in ann.Get("SteamLobby", "Listings")) games.Add(game);

                // Joinable first, then a private game of this version, then another version; the non-mod lobby isn't listed.
                Assert.Equal(new string[] { null, "PRIVATE", "OLDER VERSION" }, games.Select(g => (string)g.Blocker));
                var b = games[0];
                Assert.Equal(("Bo", BoId, 48, 1, 4, "Normal"), ((string)b.Name, (ulong)b.HostSteamId, (int)b.Protocol, (int)b.Players, (int)b.MaxPlayers, (string)b.Difficulty));
                Assert.Equal((10101, 1, 25, "0.4.6"), ((int)b.Area, (int)b.NewGame, (int)b.Level, (string)b.VersionText));
                // No native Steam here: the ping estimate is unknown, as the code falls back to.
                Assert.Equal(-1, (int)b.PingMs);
                Assert.Equal(("", 2), ((string)games[1].Name, (int)games[1].Players));
                Assert.Equal("an older version", (string)games[2].VersionText);
                Assert.Equal(1, (int)ann.Get("SteamLobby", "Joinable"));

                // Bo's rich presence shows him to his friends as hosting (the scan takes a few frames); Cy advertises nothing.
                IEnumerable<object> Friends() => ann.Call("SteamPresence", "JoinableFriends", Now);
                Assert.True(Pump(2000, () => Friends().Any(), ann));
                var friend = Assert.Single(Friends());
                Assert.Equal("Bo [" + BoId + "]", friend.ToString());
            }
            finally { bo.Session.Leave(); }
        }

        [Fact]
        public void JoinCodeFindsTheGameAndConnectsOverOldP2PWhenNewerNetworkingIsUnavailable()
        {
            Assert.Equal("ABCDE", JoinCode.Normalize(" ab-cd e"));
            Assert.Null(JoinCode.Normalize("ABCD0"));
            Assert.Null(JoinCode.Normalize("ABCDEF"));

            var steam = NewSteam();
            var ann = new Player(steam, AnnId, "Ann");
            var bo = new Player(steam, BoId, "Bo");
            var cy = new Player(steam, CyId, "Cy");
            // [Network] SteamNewNetworking on: the newer networking is tried first (Plugin.Load).
            foreach (var p in new[] { ann, bo }) p.Set("SteamP2PTransport", "Messages", p.New("SteamMessages"));
            Assert.True(bo.Host());
            Assert.True(Pump(2000, () => bo.Get("SteamLobby", "Code") != null, bo));
            Assert.False((bool)bo.Session.Transport.ServesMessages);
            string code = bo.Get("SteamLobby", "Code");
            OtherBuild(cy, ("ailt", "1"), ("proto", "47"), ("code", "QQQQQ"), ("players", "1"), ("max", "4"));
            try
            {
                string Lookup(string text)
                {
                    ann.Call("SteamLobby", "JoinByCode", text, Now);
                    Pump(200, () => !ann.Get("SteamLobby", "LookingUpCode"), ann, bo);
                    return ann.Get("SteamLobby", "ListStatus");
                }
                Assert.Equal("A join code is 5 letters and numbers, like K7QM2.", Lookup("K7Q"));
                Assert.Equal("No game has that code. Check it with the host.", Lookup(code == "WWWWW" ? "XXXXX" : "WWWWW"));
                Assert.Equal("That game is on a different version of the mod. Both need the same one.", Lookup("qqq-qq"));

                Lookup(code.ToLowerInvariant().Insert(2, "-"));
                Assert.True(Pump(5000, () => ann.Session.IsConnected && bo.Session.Peers.Count == 1, ann, bo), (string)ann.Session.StatusText);
                Assert.Equal("Bo", (string)ann.Session.GetPeer((byte)0).Name);
                Assert.Equal(("Ann", AnnId), ((string)bo.Session.Peers[0].Name, (ulong)bo.Session.Peers[0].SteamId));
                Assert.Equal("Steam", (string)ann.Session.Transport.Name);
            }
            finally { ann.Session.Leave(); bo.Session.Leave(); }
        }

        [Fact]
        public void FriendJoinThenBanByTheSteamIdIsKeptAndRefusedAtTheTransport()
        {
            var steam = NewSteam();
            var bans = Path.Combine(steam, "bans.json");
            var bo = Hosting(steam, bans);
            var ann = new Player(steam, AnnId, "Ann");
            try
            {
                // Join-friend goes through the friend's lobby (CoopRuntime.JoinFriend).
                Assert.True(ann.Call("SteamLobby", "JoinFriend", BoId, Now));
                Assert.True(Pump(5000, () => ann.Session.IsConnected && bo.Session.Peers.Count == 1, ann, bo), (string)ann.Session.StatusText);

                var peer = bo.Session.Peers[0];
                Assert.True(bo.Session.CanBan(peer));
                Assert.True(bo.Session.Kick(peer, true));
                Assert.True(Pump(3000, () => ann.Session.State.ToString() == "Failed", ann, bo));
                Assert.Equal(SessionText.Refusal(SessionText.Banned), (string)ann.Session.StatusText);
                Assert.Contains(AnnId, JsonSerializer.Deserialize<Dictionary<ulong, string>>(File.ReadAllText(bans)).Keys);

                // Hosting again reads the ban from the file, and the transport drops the banned id: no answer at all.
                bo.Session.Leave();
                bo.NewSession("Bo", bans);
                Assert.True(bo.Host());
                ann.Session.Leave();
                ann.JoinSteamId(BoId);
                Assert.False(Pump(1500, () => ann.Session.State.ToString() != "Connecting" || bo.Session.Peers.Count > 0, ann, bo));
                Assert.Equal(0, (int)bo.Session.JoinRequests.Count);
            }
            finally { ann.Session.Leave(); bo.Session.Leave(); }
        }

        [Fact]
        public void WithoutSteamTheSteamTransportDoesNotStart()
        {
            // CreateTransport asks SteamP2PTransport.IsAvailable and takes UDP when it says no.
            var nobody = new Player(NewSteam(), 0, "");
            Assert.False((bool)nobody.Get("SteamP2PTransport", "IsAvailable"));
            Assert.False(nobody.Host());
            Assert.Equal("Couldn't host over Steam. Check that Steam is running and you're signed in.", (string)nobody.Session.StatusText);
        }
    }
}
