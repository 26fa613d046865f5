/*
 * Runs a race lobby over TCP in which one player hosts and the others join. Players exchange
 * newline-terminated text messages whose fields are separated by '|'. Background threads only
 * accept sockets and read lines, and every line goes into a queue that Update drains on the main
 * thread. Handle, the public state and the events therefore change only on the main thread. The
 * host applies its own actions by calling Handle with a null sender instead of sending to itself.
 * A race runs from START, through DONE reports that the host ranks into STAND messages, to END and
 * then RETURN to the title scene.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NewLabyrinth
{
    public class NetRace : MonoBehaviour
    {
        public static NetRace Instance { get; private set; }

        /// <summary>
        /// Creates the one instance on a new object that is kept across scene loads, because START
        /// and RETURN switch scenes while the connection must stay open.
        /// </summary>
        public static NetRace Ensure()
        {
            if (Instance) return Instance;
            var go = new GameObject("Net Race");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<NetRace>();
            return Instance;
        }

        public const int DefaultPort = 7777;
        public const int MaxPlayers = 16;
        /// <summary>
        /// Seconds after the first player clears the level before the host ends the race, whoever
        /// is still running.
        /// </summary>
        public const float RaceTimeoutAfterFirst = 60f;
        /// <summary>
        /// Seconds from receiving START until StartAt.
        /// </summary>
        public const float StartDelay = 6f;

        bool inRace;
        TcpListener listener;
        Thread acceptThread;
        Peer server;
        /// <summary>
        /// Set by Leave and read by the accept and read threads to stop their loops; Host and Join
        /// clear it again.
        /// </summary>
        volatile bool closing;
        /// <summary>
        /// realtimeSinceStartup of the first real finish, or -1 while nobody has finished.
        /// </summary>
        float firstFinishAt = -1f;
        readonly List<Peer> peers = new List<Peer>();
        /// <summary>
        /// Lines from the socket threads, each paired with the peer that sent it, waiting for
        /// Update.
        /// </summary>
        readonly ConcurrentQueue<(Peer from, string line)> inbox = new ConcurrentQueue<(Peer from, string line)>();

        /// <summary>
        /// One TCP connection: on the host, each client; on a client, the server. Name stays null
        /// until the host accepts the JOIN, and Broadcast skips peers without a name.
        /// </summary>
        class Peer
        {
            public TcpClient Client;
            public StreamWriter Writer;
            public string Name;
            /// <summary>
            /// Cleared by the read thread when its stream ends, or by Send when a write fails; once
            /// it is cleared, Send drops every further line.
            /// </summary>
            public volatile bool Alive = true;
        }

        // ---- State read by other scripts ----
        public bool IsHost { get; private set; }
        public bool Connected { get; private set; }
        public string MyName { get; private set; } = "Player";
        public readonly List<string> Players = new List<string>();
        public int Seed { get; private set; }
        public float StartAt { get; private set; }
        public bool RaceOver { get; private set; }
        /// <summary>
        /// False when no instance exists, so other scripts can test it without creating one.
        /// </summary>
        public static bool Racing => Instance != null && Instance.inRace;

        // Port forwarding for the host
        public enum PortState { None, Opening, Opened, Failed, Shared }
        public PortState Port { get; private set; }
        public string PublicAddress { get; private set; } = "";
        public string PortError { get; private set; } = "";
        public int HostPort { get; private set; }

        // Live standings while racing: one entry per player, filled as they finish.
        public class Standing
        {
            public string Name;
            public int Place;           // 0 until the player is known to have finished
            public bool Finished;       // cleared the level
            public int TimeMs;          // their own run's time
            public int Levels;          // floors reached
            public bool Done;           // has finished the race
        }
        public readonly List<Standing> Standings = new List<Standing>();
        // Rules of the lobby and of the race in progress, as the host set them.
        public (GameMode mode, int maze, int floors, int rats) Rules { get; private set; }

        public event Action LobbyChanged, RaceStarted, StandingsChanged, RaceEnded;
        public event Action<string> Disconnected;

        /// <summary>
        /// Lists this machine's non-loopback IPv4 addresses, joined by commas for display; a failed
        /// lookup or an empty list shows 127.0.0.1.
        /// </summary>
        public static string LocalAddresses()
        {
            var list = new List<string>();
            try
            {
                foreach (var a in Dns.GetHostAddresses(Dns.GetHostName()))
                    if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                        list.Add(a.ToString());
            }
            catch { }
            return list.Count > 0 ? string.Join(", ", list) : "127.0.0.1";
        }

        // ---------------- Lobby / connection ----------------
        public string Host(int port, string name)
        {
            // Ends any earlier session first, so hosting twice, or hosting after joining, starts
            // from reset state.
            Leave();
            try
            {
                listener = new TcpListener(IPAddress.Any, port);
                // If the port cannot be opened the listener is discarded and the error text is
                // returned; a null return means success.
                listener.Start();
            }
            catch (Exception e) { listener = null; return $"Could not open port {port}: {e.Message}"; }

            closing = false; IsHost = true; Connected = true;
            MyName = Clean(name);
            Players.Clear(); Players.Add(MyName);
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "NetRace accept" };
            acceptThread.Start();
            HostPort = port;
            OpenRouterPort(port);
            // While hosting, every GameSettings change is pushed to the clients as a new LOBBY
            // message; Leave unsubscribes.
            GameSettings.Changed += BroadcastLobby;
            BroadcastLobby();
            return null;
        }

        // UPnP runs off the main thread; the lobby shows progress meanwhile.
        async void OpenRouterPort(int port)
        {
            Port = PortState.Opening; PublicAddress = ""; PortError = "";
            LobbyChanged?.Invoke();
            var r = await Upnp.OpenAsync(port, "New Labyrinth 3D");
            // The await can finish after Leave, or after hosting again on another port; in that
            // case the mapping is released and the result is ignored.
            if (!IsHost || HostPort != port) { Upnp.CloseAsync(); return; }   // gave up while it ran
            if (r.Opened)
            {
                PublicAddress = r.ExternalIp ?? "";
                Port = r.SharedAddress ? PortState.Shared : PortState.Opened;
            }
            else { Port = PortState.Failed; PortError = r.Error ?? ""; }
            LobbyChanged?.Invoke();
        }

        /// <summary>
        /// Runs on its own thread and blocks in AcceptTcpClient. Each client gets an auto-flushed
        /// UTF-8 writer without a byte order mark and its own read thread. Stopping the listener
        /// makes the blocked accept throw, which ends the loop once closing is set; any other error
        /// just retries.
        /// </summary>
        void AcceptLoop()
        {
            while (!closing)
            {
                try
                {
                    var client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    var peer = new Peer { Client = client, Writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true } };
                    // Locked because the main thread also walks this list in Broadcast, Leave and
                    // the __CLOSED case.
                    lock (peers) peers.Add(peer);
                    new Thread(() => ReadLoop(peer)) { IsBackground = true, Name = "NetRace read" }.Start();
                }
                catch { if (closing) break; }
            }
        }

        public string Join(string address, int port, string name)
        {
            Leave();
            try
            {
                var client = new TcpClient { NoDelay = true };
                var result = client.BeginConnect(address.Trim(), port, null, null);
                // Waits at most five seconds; a timeout or a refused connection closes the socket
                // and returns the message.
                if (!result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)) || !client.Connected)
                { client.Close(); return $"No answer from {address}:{port}."; }
                client.EndConnect(result);
                server = new Peer { Client = client, Writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true } };
            }
            catch (Exception e) { return "Could not connect: " + e.Message; }

            closing = false; IsHost = false; Connected = true;
            MyName = Clean(name);
            new Thread(() => ReadLoop(server)) { IsBackground = true, Name = "NetRace read" }.Start();
            // The host sends nothing to this client until it has handled this JOIN and named the
            // peer, possibly with a number added.
            Send(server, "JOIN|" + MyName);
            return null;
        }

        /// <summary>
        /// Queues each received line for the main thread. When the stream ends, throws, or closing
        /// is set, the peer is marked dead and a __CLOSED marker is queued so Handle can drop it.
        /// </summary>
        void ReadLoop(Peer peer)
        {
            try
            {
                using (var reader = new StreamReader(peer.Client.GetStream(), Encoding.UTF8))
                {
                    string line;
                    while (!closing && (line = reader.ReadLine()) != null) inbox.Enqueue((peer, line));
                }
            }
            catch { }
            peer.Alive = false;
            inbox.Enqueue((peer, "__CLOSED"));
        }

        void Send(Peer peer, string line)
        {
            if (peer == null || !peer.Alive) return;
            // Locks on the peer so lines are never interleaved on one stream; a failed write marks
            // the peer dead instead of throwing.
            try { lock (peer) peer.Writer.WriteLine(line); }
            catch { peer.Alive = false; }
        }

        void Broadcast(string line)
        {
            lock (peers) foreach (var p in peers) if (p.Name != null) Send(p, line);
        }

        /// <summary>
        /// Tells the clients the game is closing before the sockets are shut, since nothing can be
        /// sent afterwards. Queued lines are discarded so nothing from the old session is handled
        /// after the reset.
        /// </summary>
        public void Leave()
        {
            if (IsHost) Broadcast("KICK|The host closed the game.");
            closing = true;
            GameSettings.Changed -= BroadcastLobby;
            try { listener?.Stop(); } catch { }
            listener = null;
            lock (peers) { foreach (var p in peers) try { p.Client.Close(); } catch { } peers.Clear(); }
            if (server != null) { try { server.Client.Close(); } catch { } server = null; }
            while (inbox.TryDequeue(out _)) { }
            // IsHost is still set here and is cleared only afterwards.
            if (IsHost) Upnp.CloseAsync();
            Port = PortState.None; HostPort = 0;
            Connected = false; IsHost = false;
            EndRaceState();
            Players.Clear();
        }

        void OnDestroy() => Leave();
        void OnApplicationQuit()
        {
            // Unity ends the process when the main window closes, so this is the
            // only chance to hand the port back to the router.
            if (IsHost) { try { Upnp.CloseAsync().Wait(1500); } catch { } }
            Leave();
        }

        // ---------------- Race control ----------------
        public void StartRace()
        {
            if (!IsHost) return;
            // The seed lies between 1 and int.MaxValue - 1, so it is never 0, and the same value
            // reaches every player in START.
            int seed = new System.Random().Next(1, int.MaxValue);
            var mode = GameSettings.GameMode;
            // START fields in order are seed, game mode as an int, maze size, floors and rat
            // count; Handle reads them in that order.
            string msg = $"START|{seed}|{(int)mode}|{GameSettings.MazeSize}|{GameSettings.Floors}|{GameSettings.RatCount}";
            Broadcast(msg);
            // The host runs the same START handling as the clients, so its standings, settings and
            // scene change follow the same path.
            Handle(null, msg);
        }

        public void ReportFinish(bool finished, float seconds, int levels)
        {
            if (!inRace) return;
            // Time is sent as whole milliseconds; for example, 83.4567 seconds becomes 83457.
            // Fields are the finished flag, the time and the floors.
            string msg = $"DONE|{(finished ? 1 : 0)}|{Mathf.RoundToInt(seconds * 1000)}|{levels}";
            // The host has no socket to itself, so its report goes straight into Handle, where a
            // null sender stands for the host's own name.
            if (IsHost) Handle(null, msg); else Send(server, msg);
        }

        public void BackToLobby()
        {
            if (!IsHost) return;
            Broadcast("RETURN");
            Handle(null, "RETURN");
        }

        void EndRaceState()
        {
            // EndTemporary runs only while a race was in progress, pairing it with the
            // BeginTemporary call in START.
            if (inRace) GameSettings.EndTemporary();
            inRace = false;
            RaceOver = false;
            firstFinishAt = -1f;
            Standings.Clear();
        }

        void Update()
        {
            while (inbox.TryDequeue(out var m)) Handle(m.from, m.line);

            // End the race once everyone is done, or a while after the first finisher.
            if (IsHost && inRace && !RaceOver)
            {
                // Needs at least one standing, so an empty list does not count as everyone done.
                bool allDone = Standings.Count > 0 && Standings.TrueForAll(s => s.Done);
                bool timedOut = firstFinishAt >= 0 && Time.realtimeSinceStartup - firstFinishAt > RaceTimeoutAfterFirst;
                // Handle sets RaceOver, so END is sent once.
                if (allDone || timedOut) { Broadcast("END"); Handle(null, "END"); }
            }
        }

        /// <summary>
        /// Runs only on the main thread. A malformed numeric field makes its case break without
        /// changing anything.
        /// </summary>
        void Handle(Peer from, string line)
        {
            var p = line.Split('|');
            switch (p[0])
            {
                case "JOIN":                                  // host only
                    if (!IsHost) break;
                    // Joining mid-race is refused because Standings is built from Players when
                    // START arrives.
                    if (inRace || Players.Count >= MaxPlayers)
                    {
                        Send(from, inRace ? "KICK|A race is in progress, try again in a moment." : "KICK|The lobby is full.");
                        from.Alive = false; try { from.Client.Close(); } catch { }
                        break;
                    }
                    // Separator characters are stripped so the name cannot split a message, and a
                    // number is added if the name is already taken.
                    from.Name = Unique(Clean(p.Length > 1 ? p[1] : "Player"));
                    Players.Add(from.Name);
                    BroadcastLobby();
                    break;

                case "LOBBY":                                 // clients
                    // LOBBY holds mode, maze, floors and rats in fields 1 to 4, then one field per
                    // player name from field 5.
                    if (IsHost || !TryParseInts(p, 1, 4, out var lobbyVals) || !Enum.IsDefined(typeof(GameMode), lobbyVals[0])) break;
                    Rules = ((GameMode)lobbyVals[0], lobbyVals[1], lobbyVals[2], lobbyVals[3]);
                    Players.Clear();
                    for (int i = 5; i < p.Length; i++) Players.Add(p[i]);
                    LobbyChanged?.Invoke();
                    break;

                case "KICK":
                    if (IsHost) break;
                    // Leave resets everything before Disconnected reports the host's reason.
                    Leave();
                    Disconnected?.Invoke(p.Length > 1 ? p[1] : "Disconnected.");
                    break;

                case "START":
                    if (!TryParseInts(p, 1, 5, out var startVals) || !Enum.IsDefined(typeof(GameMode), startVals[1])) break;
                    Seed = startVals[0];
                    Rules = ((GameMode)startVals[1], startVals[2], startVals[3], startVals[4]);
                    inRace = true;
                    // Replaces the local settings with the host's rules until EndRaceState calls
                    // EndTemporary.
                    GameSettings.BeginTemporary(Rules.mode, Rules.maze, Rules.floors, Rules.rats);
                    RaceOver = false; firstFinishAt = -1f;
                    Standings.Clear();
                    // One standing per player now in the lobby, each with place 0 and not done.
                    foreach (var n in Players) Standings.Add(new Standing { Name = n });
                    // Each player counts the delay from the moment its own START arrived.
                    StartAt = Time.realtimeSinceStartup + StartDelay;
                    SceneManager.LoadScene("Game");
                    RaceStarted?.Invoke();
                    break;

                case "DONE":                                  // host processes everyone's finish
                    if (!IsHost) break;
                    {
                        string who = from == null ? MyName : from.Name;
                        var st = Standings.Find(s => s.Name == who);
                        // A sender missing from Standings, a second report or bad numbers are
                        // ignored.
                        if (st == null || st.Done || !TryParseInts(p, 2, 2, out var doneVals)) break;
                        st.Done = true;
                        st.Finished = p[1] == "1";
                        st.TimeMs = doneVals[0];
                        st.Levels = doneVals[1];
                        // Only a real finish starts the timeout clock; a player who gives up does
                        // not.
                        if (st.Finished && firstFinishAt < 0) firstFinishAt = Time.realtimeSinceStartup;
                    }
                    RankAndBroadcast();
                    break;

                case "STAND":                                 // clients receive the order
                    if (IsHost) break;
                    Standings.Clear();
                    if (p.Length > 1 && p[1].Length > 0)
                        foreach (var e in p[1].Split(';'))
                        {
                            var f = e.Split(',');
                            // Each entry holds name, place, finished, time, levels and done; an
                            // entry that is too short or has unparsable numbers is skipped.
                            if (f.Length < 6 || !int.TryParse(f[1], out int place) || !int.TryParse(f[3], out int timeMs) || !int.TryParse(f[4], out int levels)) continue;
                            Standings.Add(new Standing
                            { Name = f[0], Place = place, Finished = f[2] == "1", TimeMs = timeMs, Levels = levels, Done = f[5] == "1" });
                        }
                    StandingsChanged?.Invoke();
                    break;

                case "END":
                    // Stops the host's end check. The race state stays until RETURN.
                    RaceOver = true;
                    RaceEnded?.Invoke();
                    break;

                case "RETURN":
                    EndRaceState();
                    SceneManager.LoadScene("Title");
                    LobbyChanged?.Invoke();
                    break;

                case "__CLOSED":
                    if (IsHost)
                    {
                        // A client that leaves is marked done, so the all-done check can still end
                        // the race.
                        lock (peers) peers.Remove(from);
                        if (from.Name != null)
                        {
                            Players.Remove(from.Name);

                            var st = Standings.Find(s => s.Name == from.Name);
                            if (st != null && !st.Done) { st.Done = true; RankAndBroadcast(); }
                            BroadcastLobby();
                        }
                    }
                    else if (Connected && from == server)
                    {
                        Leave();
                        Disconnected?.Invoke("Lost the connection to the host.");
                    }
                    break;
            }
        }

        // Finishers rank ahead of the rest, the faster run first.
        // Endless ranks by floors reached, the longer run breaking a tie.
        void RankAndBroadcast()
        {
            // Example outside Endless: A finished in 80000 ms, B in 75000 ms and C gave up, giving
            // B 1, A 2, C 3. Players not yet done keep place 0.
            bool endless = Rules.mode == GameMode.Endless;
            var done = Standings.FindAll(s => s.Done);
            done.Sort((a, b) => endless
                ? (a.Levels != b.Levels ? b.Levels.CompareTo(a.Levels) : b.TimeMs.CompareTo(a.TimeMs))
                : (a.Finished != b.Finished ? (a.Finished ? -1 : 1) : a.TimeMs.CompareTo(b.TimeMs)));
            foreach (var s in Standings) s.Place = 0;
            for (int i = 0; i < done.Count; i++) done[i].Place = i + 1;
            var parts = new List<string>();
            // Entries follow Standings order, not ranking order, with the fields that the client's
            // STAND case reads.
            foreach (var s in Standings) parts.Add($"{s.Name},{s.Place},{(s.Finished ? 1 : 0)},{s.TimeMs},{s.Levels},{(s.Done ? 1 : 0)}");
            Broadcast("STAND|" + string.Join(";", parts));
            StandingsChanged?.Invoke();
        }

        void BroadcastLobby()
        {
            if (!IsHost) return;
            // Rules is refreshed even mid-race, but the LOBBY message goes out only between races.
            Rules = (GameSettings.GameMode, GameSettings.MazeSize, GameSettings.Floors, GameSettings.RatCount);
            if (inRace) return;
            string msg = $"LOBBY|{(int)Rules.mode}|{Rules.maze}|{Rules.floors}|{Rules.rats}|{string.Join("|", Players)}";
            Broadcast(msg);
            LobbyChanged?.Invoke();
        }

        static string Clean(string name)
        {
            // Removes the three separators used by LOBBY and STAND and cuts the name to 16
            // characters; a null or empty name becomes Player.
            name = (name ?? "").Replace("|", "").Replace(";", "").Replace(",", "").Trim();
            if (name.Length > 16) name = name.Substring(0, 16);
            return name.Length == 0 ? "Player" : name;
        }

        /// <summary>
        /// Example: p = DONE,1,5230,3 with start 2 and count 2 gives 5230 and 3. A short array or a
        /// non-number returns false.
        /// </summary>
        static bool TryParseInts(string[] p, int start, int count, out int[] values)
        {
            values = new int[count];
            if (p.Length < start + count) return false;
            for (int i = 0; i < count; i++)
                if (!int.TryParse(p[start + i], out values[i])) return false;
            return true;
        }

        /// <summary>
        /// Example: if Ann and Ann 2 are taken, the new name is Ann 3.
        /// </summary>
        string Unique(string name)
        {
            string n = name;
            int i = 2;
            while (Players.Contains(n)) n = $"{name} {i++}";
            return n;
        }
    }
}
