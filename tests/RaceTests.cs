/*
 * NetRace is tested from both ends of a connection. As host, raw TCP Peer clients speak its line
 * protocol: JOIN, LOBBY, START, DONE, STAND, END, RETURN and KICK. As joiner, a TcpListener in the
 * test plays the host. Each Peer reads on a background task into a blocking queue, and Expect and
 * Until keep calling Play.Frame while they poll, so the game keeps working while the test waits.
 * Dispose resets the engine and the game settings after each test. The UPnP test points discovery
 * at a local Router through an environment variable and restores the old value at the end.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UpnpRouter;
using Xunit;

namespace NewLabyrinth.Tests
{
    // NetRace's protocol through NetRace itself, against plain TCP peers; Upnp against the router stand-in.
    public class RaceTests : IDisposable
    {
        /// <summary>
        /// xUnit disposes the test class after each test, so this runs after every test here. The
        /// Keys and Endless modes, and any temporary rules a START applied, are undone so they
        /// don't leak into the next test.
        /// </summary>
        public void Dispose()
        {
            Engine.Reset();
            GameSettings.EndTemporary();
            GameSettings.GameMode = GameMode.Normal;
        }

        /// <summary>
        /// Binding port 0 lets the OS pick an unused loopback port. The listener stops at once, so
        /// the number can go to NetRace.Host or serve as a port where nothing listens.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // One end of a connection, read on its own thread; Expect runs frames until a line comes.
        sealed class Peer : IDisposable
        {
            readonly TcpClient client;
            readonly StreamWriter writer;
            /// <summary>
            /// Filled by the reader task. A null entry marks the end of the stream, so a consumer
            /// can tell a closed connection from a line that hasn't come yet.
            /// </summary>
            readonly BlockingCollection<string> lines = new BlockingCollection<string>();
            public Peer(TcpClient c)
            {
                client = c;
                // UTF8Encoding(false) writes no byte order mark, so the first line the other side
                // reads starts with the command. AutoFlush sends each WriteLine at once instead of
                // when the buffer fills.
                writer = new StreamWriter(c.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                var reader = new StreamReader(c.GetStream(), Encoding.UTF8);
                // Reads until ReadLine returns null because the other side closed, or throws
                // because the socket was disposed. Either way it then queues null as the end
                // marker.
                Task.Run(() =>
                {
                    try { string l; while ((l = reader.ReadLine()) != null) lines.Add(l); } catch (Exception) { }
                    lines.Add(null);
                });
            }
            /// <summary>
            /// JOIN|name is sent right after connecting, as the first line of the conversation.
            /// </summary>
            public static Peer Join(int port, string name)
            {
                var p = new Peer(new TcpClient("127.0.0.1", port));
                p.Send("JOIN|" + name);
                return p;
            }
            public void Send(string line) => writer.WriteLine(line);
            // The next line that starts with prefix, running frames for up to 5 s of real time; null
            // when the connection closes or nothing comes.
            public string Expect(string prefix)
            {
                string found = null;
                bool closed = false;
                // Each pass drains every queued line, and lines with other prefixes are dropped
                // for good. That is how ann.Expect("LOBBY|4") skips the earlier LOBBY lines that
                // don't begin with LOBBY|4.
                Until(() =>
                {
                    while (lines.TryTake(out var l))
                    {
                        if (l == null) { closed = true; return true; }
                        if (l.StartsWith(prefix)) { found = l; return true; }
                    }
                    return false;
                }, prefix == "never" ? 1f : 5f);
                // Null covers both a closed connection and a timeout. A matching line is returned
                // only if it came before the close.
                return closed ? null : found;
            }
            public void Dispose() => client.Dispose();
        }

        // Frames until done() holds, for at most `seconds` of real time: the network is not in game time.
        static bool Until(Func<bool> done, float seconds)
        {
            // Real time bounds the wait because Play.Frame drives game time, which says nothing
            // about how long a socket takes. done() is checked before the clock, so a condition
            // that already holds returns true without running a frame.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Play.Frame();
                System.Threading.Thread.Sleep(5);
            }
            return true;
        }

        [Fact]
        public void HostTakesCleanUniqueNamesAndRefusesAFullLobbyAndARunningRace()
        {
            Play.Title();
            var net = NetRace.Ensure();
            int port = FreePort();
            // Null means the host started. The name is trimmed and loses '|' and ';', just as
            // "Ann,a" below loses ','. These characters separate fields and entries in LOBBY and
            // STAND lines.
            Assert.Null(net.Host(port, " Ho|st; "));
            Assert.Equal("Host", net.MyName);
            using var ann = Peer.Join(port, "  Ann,a  ");
            // LOBBY fields are the mode number, maze size, floors and rat count, then the player
            // names with the host first. The mode is 0 here because Dispose put the mode back to
            // Normal, which START|77|0 below also shows is 0.
            Assert.Equal("LOBBY|0|" + GameSettings.MazeSize + "|" + GameSettings.Floors + "|" + GameSettings.RatCount + "|Host|Anna", ann.Expect("LOBBY"));
            using var twin = Peer.Join(port, "Anna");
            // A second "Anna" is renamed "Anna 2" so names stay unique.
            Assert.EndsWith("|Host|Anna|Anna 2", twin.Expect("LOBBY"));
            Assert.Equal(new[] { "Host", "Anna", "Anna 2" }, net.Players);

            // Host, Anna and Anna 2 already hold three seats, so MaxPlayers - 3 more joiners fill
            // the lobby exactly.
            var crowd = Enumerable.Range(0, NetRace.MaxPlayers - 3).Select(i => Peer.Join(port, "P" + i)).ToList();
            for (int i = 0; i < crowd.Count; i++) Assert.True(crowd[i].Expect("LOBBY") != null, "no lobby for P" + i);
            using (var late = Peer.Join(port, "Late"))
            {
                Assert.Equal("KICK|The lobby is full.", late.Expect("KICK"));
                // After the KICK, nothing else comes: no LOBBY or other line follows the refusal
                // within a second.
                Assert.Null(late.Expect("never"));
            }
            Assert.Equal(NetRace.MaxPlayers, net.Players.Count);

            crowd[0].Dispose();
            // The host only notices the dropped socket while frames run, so the test waits for the
            // count to fall before checking.
            Assert.True(Until(() => net.Players.Count == NetRace.MaxPlayers - 1, 3f));
            Assert.Equal(NetRace.MaxPlayers - 1, net.Players.Count);
            Assert.DoesNotContain("P0", net.Players);
            // With one seat free (MaxPlayers - 1 players), a newcomer is still refused, now with
            // the race-in-progress reason.
            net.StartRace();
            using (var late = Peer.Join(port, "Late"))
                Assert.Equal("KICK|A race is in progress, try again in a moment.", late.Expect("KICK"));
            foreach (var p in crowd) p.Dispose();
        }

        [Fact]
        public void StartAppliesTheHostsRulesAndTheRankingPutsFinishersFirst()
        {
            Play.Title();
            var net = NetRace.Ensure();
            int port = FreePort();
            int size = GameSettings.MazeSize;
            net.Host(port, "Host");
            using var ann = Peer.Join(port, "Ann");
            using var bob = Peer.Join(port, "Bob");
            bob.Expect("LOBBY");
            // Changing the mode on the host sends a fresh LOBBY. Waiting for the LOBBY|4 prefix
            // skips the ones sent before the change.
            GameSettings.GameMode = GameMode.Keys;
            Assert.StartsWith("LOBBY|" + (int)GameMode.Keys + "|", ann.Expect("LOBBY|4"));

            net.StartRace();
            string start = ann.Expect("START");
            // START fields are the seed, then mode, size, floors and rats, which must equal the
            // host's settings at that moment.
            var parts = start.Split('|');
            Assert.Equal(net.Seed.ToString(), parts[1]);
            Assert.Equal($"{(int)GameMode.Keys}|{size}|{GameSettings.Floors}|{GameSettings.RatCount}", string.Join("|", parts.Skip(2)));
            Assert.Equal(GameMode.Keys, GameSettings.GameMode);
            Play.Frame();
            Assert.Equal("Game", Play.Scene);
            Assert.True(NetRace.Racing);

            // DONE fields are the finished flag, time in milliseconds and levels cleared.
            // ReportFinish(true, 40f, 1) becomes 40000 ms for the host.
            ann.Send("DONE|1|50000|1");
            bob.Send("DONE|0|20000|0");
            // A STAND line already arrives before everyone has reported. The final ranking is
            // awaited next.
            Assert.NotNull(bob.Expect("STAND|"));
            net.ReportFinish(true, 40f, 1);
            // Finishers rank first, the faster first: Host at 40000 ms beats Ann at 50000 ms. Bob
            // is third despite 20000 ms because his finished flag is 0.
            const string ranked = "STAND|Host,1,1,40000,1,1;Ann,2,1,50000,1,1;Bob,3,0,20000,0,1";
            Assert.Equal(ranked, ann.Expect(ranked));
            // END follows once all three have reported, and it sets RaceOver.
            Assert.Equal("END", ann.Expect("END"));
            Assert.True(net.RaceOver);

            // RETURN brings every player back to the title. The host keeps its Keys mode rather
            // than having it reset.
            net.BackToLobby();
            Assert.Equal("RETURN", ann.Expect("RETURN"));
            Play.Frame();
            Assert.Equal("Title", Play.Scene);
            Assert.Equal(GameMode.Keys, GameSettings.GameMode); // the host's own choice, kept
            Assert.False(NetRace.Racing);

            // Endless ranks by levels cleared, the longer run first on a tie.
            GameSettings.GameMode = GameMode.Endless;
            net.StartRace();
            ann.Expect("START");
            ann.Send("DONE|0|90000|3");
            bob.Send("DONE|0|70000|2");
            bob.Expect("STAND|");
            net.ReportFinish(false, 80f, 2);
            // Ann's 3 levels put her first. Host and Bob tie at 2 levels, and Host's 80000 ms run
            // outlasts Bob's 70000 ms, so Host is second.
            const string endless = "STAND|Host,2,0,80000,2,1;Ann,1,0,90000,3,1;Bob,3,0,70000,2,1";
            Assert.Equal(endless, ann.Expect(endless));
        }

        [Fact]
        public void JoinedGameFollowsTheHostAndHearsKickAndLoss()
        {
            Play.Title();
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            var net = NetRace.Ensure();
            string reason = null;
            net.Disconnected += r => reason = r;
            try
            {
                // Null means the connection opened. The listener accepts next and plays the host
                // from here on.
                Assert.Null(net.Join("127.0.0.1", port, "Zed"));
                using (var host = new Peer(server.AcceptTcpClient()))
                {
                    Assert.Equal("JOIN|Zed", host.Expect("JOIN"));
                    // Mode 3 with size 20, 2 floors and 5 rats. Rules reports these values, while
                    // GameSettings only takes the values sent with START.
                    host.Send("LOBBY|3|20|2|5|Host|Zed");
                    Assert.True(Until(() => net.Players.Count == 2, 3f));
                    Assert.Equal((GameMode.Endless, 20, 2, 5), net.Rules);
                    Assert.Equal(new[] { "Host", "Zed" }, net.Players);

                    // Seed 77, mode 0 (Normal), size 5, 1 floor and 0 rats. The joiner copies them
                    // into GameSettings before loading the game scene.
                    host.Send("START|77|0|5|1|0");
                    Assert.True(Until(() => Play.Scene == "Game", 3f));
                    Assert.Equal(77, net.Seed);
                    Assert.Equal((GameMode.Normal, 5, 1, 0), (GameSettings.GameMode, GameSettings.MazeSize, GameSettings.Floors, GameSettings.RatCount));
                    Assert.Equal("Game", Play.Scene);
                    // 12.5 s is sent as 12500 ms.
                    net.ReportFinish(true, 12.5f, 1);
                    Assert.Equal("DONE|1|12500|1", host.Expect("DONE"));
                    host.Send("STAND|Zed,1,1,12500,1,1");
                    host.Send("END");
                    // RaceOver is set only by END, after the single-entry STAND line has filled
                    // Standings.
                    Assert.True(Until(() => net.RaceOver, 3f));
                    Assert.Equal(1, net.Standings.Single().Place);
                    Assert.True(net.RaceOver);
                    host.Send("RETURN");
                    Assert.True(Until(() => Play.Scene == "Title", 3f));
                    Assert.Equal("Title", Play.Scene);
                    // A KICK raises Disconnected with its text and leaves Connected false.
                    host.Send("KICK|The host closed the game.");
                    Assert.True(Until(() => reason != null, 3f));
                    Assert.Equal("The host closed the game.", reason);
                    Assert.False(net.Connected);
                }

                // This time the host closes as soon as JOIN arrives. The still-subscribed handler
                // gets the lost-connection reason instead of a KICK text.
                Assert.Null(net.Join("127.0.0.1", port, "Zed"));
                using (var host = new Peer(server.AcceptTcpClient())) host.Expect("JOIN");
                Assert.True(Until(() => !net.Connected, 3f));
                Assert.Equal("Lost the connection to the host.", reason);
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void UpnpOpensThePortOnTheRouterAndTellsASharedAddressAndNoRouter()
        {
            // Saved here and restored in finally, so the loopback default that Setup puts in place
            // survives this test.
            string before = Environment.GetEnvironmentVariable(Upnp.DiscoveryVariable);
            try
            {
                using (var router = new Router(0, "203.0.113.7"))
                {
                    Environment.SetEnvironmentVariable(Upnp.DiscoveryVariable, "127.0.0.1:" + router.SsdpPort);
                    // The mapping is keyed by protocol and port, and holds the internal client,
                    // port and description that the router was given.
                    var opened = Upnp.OpenAsync(7777, "New Labyrinth 3D").Result;
                    Assert.True(opened.Opened, opened.Error);
                    Assert.Equal("203.0.113.7", opened.ExternalIp);
                    Assert.False(opened.SharedAddress);
                    Assert.Equal(("127.0.0.1", 7777, "New Labyrinth 3D"), router.Mappings[("TCP", 7777)]);
                    Upnp.CloseAsync().Wait();
                    Assert.Empty(router.Mappings);

                    // The lobby shows it: Online, Host.
                    Play.Title();
                    Play.Click("Online");
                    Play.Wait(0.5f);
                    Play.Click("Host");
                    // Clicking Host opens the port in the background. The test waits for
                    // PortState.Opened before looking at the lobby text.
                    Assert.True(Until(() => NetRace.Instance.Port == NetRace.PortState.Opened, 5f));
                    Play.Frame();
                    Assert.Contains($"friends join with  203.0.113.7 : {NetRace.Instance.HostPort}", Play.Look());
                    Play.Click("Copy Address");
                    Assert.Equal("203.0.113.7", GUIUtility.systemCopyBuffer);
                    Assert.Contains("Copied 203.0.113.7", Play.Look());
                    Play.Click("Leave");
                    // Leaving the lobby removes the mapping, which happens asynchronously, hence
                    // the wait.
                    Assert.True(Until(() => router.Mappings.IsEmpty, 3f));
                }
                // This router reports an external address from the shared address space, so
                // OpenAsync still succeeds but flags SharedAddress.
                using (var router = new Router(0, "100.64.3.4"))
                {
                    Environment.SetEnvironmentVariable(Upnp.DiscoveryVariable, "127.0.0.1:" + router.SsdpPort);
                    var shared = Upnp.OpenAsync(7778, "New Labyrinth 3D").Result;
                    Assert.True(shared.Opened, shared.Error);
                    Assert.True(shared.SharedAddress);
                    Upnp.CloseAsync().Wait();
                }
                // Nothing answers discovery on a free port, so OpenAsync fails and fills Error.
                Environment.SetEnvironmentVariable(Upnp.DiscoveryVariable, "127.0.0.1:" + FreePort());
                var none = Upnp.OpenAsync(7779, "New Labyrinth 3D").Result;
                Assert.False(none.Opened);
                Assert.False(string.IsNullOrEmpty(none.Error));
            }
            finally { Environment.SetEnvironmentVariable(Upnp.DiscoveryVariable, before); }
        }
    }
}
