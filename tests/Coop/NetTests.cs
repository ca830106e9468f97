/*
 * Tests the co-op network layer at two levels. Single messages are written with NetWriter and read
 * back with NetReader to check their fields, flags and accepted ranges. Whole sessions host and
 * join over real loopback UDP sockets on a free port. Session tests drive every session by calling
 * Poll in a loop, as the game does each frame, until a condition holds or a deadline passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AILimitCoop.Net;
using Coop.Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AILimitCoop.Tests
{
    /// <summary>The co-op's sessions over loopback UDP, as CoopRuntime runs them, and the wire they speak.</summary>
    public class NetTests
    {
        // ---- the wire ----

        static NetReader Reread(NetWriter w, MsgId expected)
        {
            // The written bytes must begin with the expected message id. The reader is returned
            // positioned after that id, ready for the message's Read.
            var r = new NetReader(w.Buffer, 0, w.Length);
            Assert.Equal(expected, (MsgId)r.Byte());
            return r;
        }

        static NetReader Written(Action<NetWriter> write, MsgId expected)
        {
            var w = new NetWriter();
            write(w);
            return Reread(w, expected);
        }

        [Fact]
        public void GameMessagesRoundTripAndKeepTheirRanges()
        {
            // A summon with its companions, and the notice that it is gone.
            var summon = new SummonSpawnMsg { Simulator = 2, LevelId = 10101, InstanceId = SummonIds.Make(2, 7), SummonDefine = 11,
                MonsterDefine = 12, X = 1, Y = 2, Z = 3, RotY = 90, Flags = SummonFlags.Helper };
            summon.Companions.AddRange(new[] { 5, 6 });
            var w = new NetWriter();
            summon.Write(w);
            var summonBack = SummonSpawnMsg.Read(Reread(w, MsgId.SummonSpawn));
            Assert.Equal(((byte)2, summon.InstanceId, 12, 90f, true, false), (summonBack.Simulator, summonBack.InstanceId, summonBack.MonsterDefine, summonBack.RotY, summonBack.Helper, summonBack.Gone));
            Assert.Equal(new[] { 5, 6 }, summonBack.Companions);
            // The gone notice reuses the same writer after Reset.
            var gone = SummonSpawnMsg.GoneOf(10101, summon.InstanceId, 2);
            w.Reset(); gone.Write(w);
            Assert.True(SummonSpawnMsg.Read(Reread(w, MsgId.SummonSpawn)).Gone);
            // A summon with only a level and an instance id is rejected at Write with
            // FormatException, before anything is sent.
            Assert.Throws<FormatException>(() => new SummonSpawnMsg { LevelId = 10101, InstanceId = 42 }.Write(new NetWriter()));

            // A ghost hit carries its reach shape only when it has one, and is read to the last byte.
            var hit = new GhostHitMsg { HitId = 3, SimulatorPeerId = 1, VictimPeerId = 2, LevelId = 10101, InstanceId = 4,
                Path = AttackPath.SpearThrust, ImpactTime = GhostHitMsg.NoImpactTime, ReachR = 1.5f, ReachAX = 1, ReachBZ = 2 };
            var hitBack = GhostHitMsg.Read(Written(hit.Write, MsgId.GhostHit));
            // With ReachR non-zero the reach shape is written, and all of its values come back.
            Assert.Equal((true, 1.5f, 1f, 2f, AttackPath.SpearThrust), (hitBack.HasReach, hitBack.ReachR, hitBack.ReachAX, hitBack.ReachBZ, hitBack.Path));
            // With ReachR at zero no reach shape is written, so the read-back reports HasReach
            // false.
            hit.ReachR = 0;
            Assert.False(GhostHitMsg.Read(Written(hit.Write, MsgId.GhostHit)).HasReach);

            // Animator plays and visibility changes keep their state and path.
            var fx = MonsterFxMsg.Read(Written(new MonsterFxMsg { Kind = MonsterFxKind.Animator, LevelId = 1, Effect = "Attack01", Parent = "Body/Arm" }.Write, MsgId.MonsterFx));
            Assert.Equal(("Attack01", "Body/Arm"), (fx.Effect, fx.Parent));
            // An Active change keeps its parent path.
            Assert.Equal("Body", MonsterFxMsg.Read(Written(new MonsterFxMsg { Kind = MonsterFxKind.Active, Effect = "1", Parent = "Body" }.Write, MsgId.MonsterFx)).Parent);

            // The kinds the callers send lie inside the ranges the messages accept.
            var presentation = new BossPresentationMsg { Level = 1, Epoch = 1, Revision = 1 };
            // One entry, instance 7, with two presentation flags combined.
            presentation.Entries.Add((7, BossPresentationFlags.Bar | BossPresentationFlags.Door));
            Assert.True(presentation.Valid);
            // The kind name serves as the assert message, so a failure names the kind that was
            // rejected.
            foreach (var kind in new[] { GuardianFightKind.Start, GuardianFightKind.Count, GuardianFightKind.Reset, GuardianFightKind.End, GuardianFightKind.Grant, GuardianFightKind.Request })
                Assert.True(new GuardianFightMsg { LevelId = 1, Kind = kind }.IsValid, kind.ToString());
            foreach (var kind in new[] { PartyLifeKind.Down, PartyLifeKind.Alive, PartyLifeKind.Rest })
            {
                // Every kind a client reports must still count as a report after a round trip.
                var life = PartyLifeMsg.Read(Written(new PartyLifeMsg { Kind = kind, DeathId = 1, LevelId = 1 }.Write, MsgId.PartyLife));
                Assert.True(life.IsReport, kind.ToString());
            }
            // A ReviveAfterBoss message is not a report.
            Assert.False(new PartyLifeMsg { Kind = PartyLifeKind.ReviveAfterBoss }.IsReport);
            Assert.True(new BossShowMsg { LevelId = 1, Kind = BossShowKind.Grab }.IsValid);
        }

        // ---- sessions over loopback UDP ----

        static int FreePort()
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Binding to port 0 lets the system choose a free port. The socket closes on dispose
            // and its port number is returned.
            s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)s.LocalEndPoint!).Port;
        }

        /// <summary>Polls the sessions (as CoopRuntime.Update does each frame) until done, for at most 5 s (or the time given).</summary>
        static bool Pump(Func<bool> done, params Action[] polls) => PumpFor(5000, done, polls);

        static bool PumpFor(int milliseconds, Func<bool> done, params Action[] polls)
        {
            var clock = Stopwatch.StartNew();
            // Each round calls every poll in the given order and then checks done. It sleeps 5 ms
            // between rounds and returns false once the time runs out.
            while (clock.ElapsedMilliseconds < milliseconds)
            {
                foreach (var poll in polls) poll();
                if (done()) return true;
                Thread.Sleep(5);
            }
            return false;
        }

        static Session Hosting(out int port)
        {
            var host = new Session { LocalName = "Hostess", MaxPlayers = 4 };
            port = FreePort();
            // On failure the host's StatusText becomes the assert message.
            Assert.True(host.Host(new UdpTransport(), port), host.StatusText);
            return host;
        }

        static Session Joining(Session host, int port, string name)
        {
            var guest = new Session { LocalName = name };
            Assert.True(guest.Join(new UdpTransport(), "127.0.0.1:" + port, 7777));
            // The wait ends once the guest leaves Connecting, whether connected or not. Callers
            // assert IsConnected themselves.
            Pump(() => guest.State != SessionState.Connecting, host.Poll, guest.Poll);
            return guest;
        }

        [Fact]
        public void HandshakeChatPingsAndLeave()
        {
            var host = Hosting(out int port);
            var ann = Joining(host, port, "Ann");
            var bo = Joining(host, port, "Bo");
            try
            {
                Assert.True(ann.IsConnected, ann.StatusText);
                // Guests get ids in join order, 1 then 2; GetPeer(0) below returns the host.
                Assert.Equal(((byte)1, (byte)2), (ann.LocalPeerId, bo.LocalPeerId));
                Assert.Equal(new[] { "Ann", "Bo" }, host.Peers.Select(p => p.Name));
                // Guests learn of each other through the host, so the test waits until Ann lists
                // both the host and Bo.
                Assert.True(Pump(() => ann.Peers.Count == 2, host.Poll, ann.Poll, bo.Poll));
                Assert.Equal("Hostess", ann.GetPeer(0).Name);
                Assert.Equal("Bo", ann.GetPeer(2).Name);

                // A guest's line reaches the host and, relayed, the other guest; the host's reaches both.
                var heard = new List<string>();
                // Each entry records receiver, sender id and text, so relayed lines can be told
                // apart.
                host.OnChat += (p, text) => heard.Add($"host<{p.Id}:{text}");
                bo.OnChat += (p, text) => heard.Add($"bo<{p.Id}:{text}");
                ann.OnChat += (p, text) => heard.Add($"ann<{p.Id}:{text}");
                ann.SendChat("hello");
                host.SendChat("welcome");
                Assert.True(Pump(() => heard.Count == 4, host.Poll, ann.Poll, bo.Poll), string.Join(", ", heard));
                // Entries are sorted because arrival order across sessions varies. Ann's line
                // reaches the host and Bo but not Ann herself; the host's line reaches both
                // guests.
                Assert.Equal(new[] { "ann<0:welcome", "bo<0:welcome", "bo<1:hello", "host<1:hello" }, heard.OrderBy(h => h));

                // The guest pings the host and learns its round trip.
                Assert.True(Pump(() => ann.HostRttSeconds > 0, host.Poll, ann.Poll, bo.Poll));

                // After Bo leaves, both the host and Ann must drop him from their peer lists.
                bo.Leave();
                Assert.True(Pump(() => host.Peers.Count == 1 && ann.Peers.Count == 1, host.Poll, ann.Poll));
                Assert.Null(ann.GetPeer(2));
            }
            finally { bo.Leave(); ann.Leave(); host.Leave(); }
        }
    }
}
