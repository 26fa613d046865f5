/*
 * Plays each game mode through the real scenes, using only keys, clicks and fixed frames driven by
 * the Play helpers. Each test starts with Play.NewGame, which picks the mode and sizes in the
 * Options menu and waits for the maze to run. The test then steers or waits frame by frame,
 * judging the result by game events, by the text and sound log that Play.Look returns, and by an
 * empty Engine.Errors. Event handlers are attached before the steering or waiting that should
 * raise them. GameSettings is static and outlives a test, so Dispose puts it back after each one.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace NewLabyrinth.Tests
{
    // Each game mode played through the Game scene, with only keys and clicks.
    public class ModeTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a fresh instance for each test and disposes it afterwards. This resets the
        /// static settings that the tests change through the Options menu, and resets the engine,
        /// so one test's mode, size, floors or graphics cannot leak into the next. Sound volume and
        /// music track are not reset here, so the sound test restores those itself.
        /// </summary>
        public void Dispose()
        {
            GameSettings.GameMode = GameMode.Normal;
            GameSettings.Mode = GraphicsMode.Modern;
            GameSettings.MazeSize = 10;
            GameSettings.Floors = 1;
            Engine.Reset();
        }

        /// <summary>
        /// The goal as a steering target, built the same way as SteerUntil's default target.
        /// </summary>
        static Node Goal(MazeGame g) => new Node(g.Level.Goal, g.Level.GoalFloor);

        [Fact]
        public void NormalRockFlipsTheViewSmileySolvesAndTheNextMazeFollows()
        {
            // The default size is 5. Single asserts that exactly one rock lies in a Normal maze.
            var game = Play.NewGame(GameMode.Normal);
            var rock = Play.Where(game, "Rock").Single();
            // Steers toward the rock's square until the player's view is flipped, allowing up to
            // 90 seconds of game time.
            Assert.True(Play.SteerUntil(game, () => game.Player.Flipped, 90f, () => rock), "never reached the rock");
            Play.Wait(1f);
            // A camera whose up vector has a y below -0.9 is close to upside down.
            Assert.True(Camera.main.transform.up.y < -0.9f);
            Assert.Contains("upside down", Play.Look());

            // -1 marks "not yet solved", because a real solve time is never negative.
            float solvedIn = -1f;
            game.MazeSolved += t => solvedIn = t;
            Assert.True(Play.SteerUntil(game, () => solvedIn >= 0, 120f), "never reached the smiley");
            Play.Wait(1f);
            string look = Play.Look();
            Assert.Contains("You found the smiley!", look);
            Assert.Contains("MAZE 1 COMPLETE", look);
            // After a solve, the next maze must be numbered 2 and running within 10 seconds, with
            // the flip cleared by the new maze.
            Assert.True(Play.Until(() => game.MazeNumber == 2 && game.Running, 10f));
            Assert.Contains("MAZE 2", Play.Look());
            Assert.False(game.Player.Flipped);
            Assert.Empty(Engine.Errors);
        }

        // The side (-1 anticlockwise, 1 clockwise) open at the junction ahead of a plain stretch; 0 for none.
        static int JunctionAhead(MazeGame game)
        {
            var p = game.Player;
            var m = game.Level.Floors[p.Floor];
            var ahead = p.Cell + Maze.Dirs[p.Dir];
            // Returns 0 unless the player walks straight down a plain corridor: not turning, the
            // way ahead open, both sides shut, and no event in the square ahead. An event such as
            // a rock would flip the view before the choice there and so swap which key means which
            // side.
            if (p.IsTurning || !m.IsOpen(p.Cell, p.Dir) || m.IsOpen(p.Cell, (p.Dir + 1) % 4) || m.IsOpen(p.Cell, (p.Dir + 3) % 4)
                || game.HasEventAt(ahead, p.Floor)) return 0;
            // Side -1 checks direction Dir+3 and side 1 checks Dir+1, both mod 4. The square ahead
            // must also leave another way open, straight on or to the other side, so the turn is a
            // real choice and not a bend the walker takes by itself. Example: Dir 0 and side 1
            // need ahead open to 1, and open to 0 or 3.
            foreach (int side in new[] { -1, 1 })
                if (m.IsOpen(ahead, (p.Dir + side + 4) % 4) && (m.IsOpen(ahead, p.Dir) || m.IsOpen(ahead, (p.Dir - side + 4) % 4)))
                    return side;
            return 0;
        }

        [Fact]
        public void QueuedTurnIsTakenAtTheNextJunctionAndSwapsWhileFlipped()
        {
            // Size 10 gives corridors long enough to find a junction ahead of a plain stretch.
            var game = Play.NewGame(GameMode.Normal, size: 10);
            var p = game.Player;
            // The same check runs twice, first with the view upright and then upside down, because
            // the flip swaps the arrow keys.
            foreach (bool flipped in new[] { false, true })
            {
                // Wait for a junction without pressing anything; between waits, roam toward a far
                // square, then let two squares go by so that no press of the roaming is still pending.
                int side = 0;
                // Up to 12 rounds of waiting and roaming are allowed before the test gives up on
                // finding a junction.
                for (int tries = 0; tries < 12 && side == 0; tries++)
                {
                    // A rock turns the view over (or back): one is sought while the view is not as wanted.
                    if (p.Flipped != flipped && Play.Where(game, "Rock").Count == 0)
                    {
                        // The rock that flipped the view is used up. If none is left, Escape
                        // pauses and New Maze brings a fresh maze that has one.
                        Play.Key(Key.Escape);
                        Play.Click("New Maze");
                        Assert.True(Play.Until(() => game.Running, 6f));
                    }
                    if (p.Flipped != flipped)
                    {
                        var rock = Play.Where(game, "Rock").First();
                        Assert.True(Play.SteerUntil(game, () => p.Flipped == flipped, 120f, () => rock), "never reached a rock");
                    }
                    // Only frames run here, with no presses, for up to 8 seconds. The lambda
                    // stores the side it finds in side, and it requires no turn to be queued, so
                    // the later arrow press is the only one that counts.
                    if (Play.Until(() => p.Queued == QueuedTurn.None && p.Flipped == flipped && (side = JunctionAhead(game)) != 0, 8f)) break;
                    // Distances holds each floor-0 square's step count from the player. The loop
                    // picks the farthest square other than the goal, so roaming there cannot solve
                    // the maze.
                    var dist = game.Level.Floors[0].Distances(p.Cell);
                    var far = p.Cell;
                    for (int x = 0; x < 10; x++) for (int y = 0; y < 10; y++)
                        if (dist[x, y] > dist[far.x, far.y] && new Vector2Int(x, y) != game.Level.Goal) far = new Vector2Int(x, y);
                    // Only 4 seconds of steering, which is enough to move somewhere new rather
                    // than to arrive.
                    Play.SteerUntil(game, () => p.Cell == far, 4f, () => new Node(far, 0));
                    // c is captured before each wait, so each wait ends when the player enters a
                    // different square, or after 5 seconds.
                    for (int i = 0; i < 2; i++) { var c = p.Cell; Play.Until(() => p.Cell != c, 5f); }
                }
                Assert.True(side != 0, "no junction came");
                int dir = p.Dir;
                // Left turns anticlockwise on screen, clockwise in the world while the view is upside down.
                Play.Key((side < 0) != flipped ? Key.LeftArrow : Key.RightArrow);
                // Waits up to 5 seconds for the heading to change, which happens when the walker
                // takes the queued turn at the junction.
                Assert.True(Play.Until(() => p.Dir != dir, 5f));
                // The world heading turns by side whatever the view. Example: Dir 2 with side -1
                // gives (2-1+4)%4 = 1.
                Assert.Equal((dir + side + 4) % 4, p.Dir);
            }
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void LiftCarriesThePlayerToTheOtherFloor()
        {
            // Two floors, so the maze holds at least one lift joining them.
            var game = Play.NewGame(GameMode.Normal, floors: 2);
            Assert.Contains("FLOOR 1/2", Play.Look());
            var lift = game.Level.Lifts[0];
            // Targeting the lift's square on the floor above routes the player through the ride
            // itself.
            var top = new Node(lift.Cell, lift.Lower + 1);
            // While the player is on floor 0, the target is the top of the lift; after that it is
            // the goal. The wait ends on reaching the lift's upper floor or any floor other than
            // 0.
            Assert.True(Play.SteerUntil(game, () => game.Player.Floor == lift.Lower + 1 || game.Player.Floor != 0, 120f,
                () => game.Player.Floor == 0 ? top : Goal(game)));
            // One more frame lets the HUD and the sound log show the new floor before Look reads
            // them.
            Play.Frame();
            string look = Play.Look();
            Assert.Contains("FLOOR 2/2", look);
            Assert.Contains("lift x1", look);
            Assert.Empty(Engine.Errors);
        }

        // Counts the sounds of a clip as they are played, with the time of each.
        static System.Collections.Generic.List<float> Listen(string clip, Action frame, Func<bool> until, float seconds)
        {
            // Clip times are taken in order across frames.
            var times = new System.Collections.Generic.List<float>();
            for (float t = 0; t < seconds && !until(); t += Play.FrameTime)
            {
                // Remembering the log length before the frame means only entries added by this
                // frame are read. Each entry is stamped with Time.time after the frame, so the
                // times have a resolution of one frame.
                int before = AudioSource.Log.Count;
                frame();
                for (int i = before; i < AudioSource.Log.Count; i++)
                    if (AudioSource.Log[i].Clip == clip) times.Add(Time.time);
            }
            return times;
        }

        [Fact]
        public void HorrorMonsterSpawnsFollowsQuickensTheHeartAndCatches()
        {
            // Size 10 leaves room for the 8 to 12 step gap expected when the monster appears.
            var game = Play.NewGame(GameMode.Horror, size: 10);
            float began = Time.time;
            Assert.True(Play.Until(() => game.Monster != null, 5f));
            // The monster must appear no earlier than MonsterDelay after the maze starts running,
            // and at most half a second later.
            Assert.InRange(Time.time - began, MazeGame.MonsterDelay, MazeGame.MonsterDelay + 0.5f);
            // A route distance across the maze, not a straight-line one, from the player's node to
            // the monster's.
            int apart = game.Level.DistanceAt(game.Level.Distances(game.Player.Node, out _), game.Monster.Node);
            Assert.InRange(apart, 8, 12);

            bool caught = false;
            game.PlayerCaught += () => caught = true;
            // Walking toward the monster, as a careless player would.
            var beats = Listen("heartbeat", () => Play.Steer(game, game.Monster.Node), () => caught, 120f);
            Assert.True(caught, "the monster never caught up");
            // At least three beats are needed to compare the first gap with the last.
            Assert.True(beats.Count >= 3);
            // The gap between the last two beats must be shorter than the gap between the first
            // two.
            Assert.True(beats[beats.Count - 1] - beats[beats.Count - 2] < beats[1] - beats[0], "the heartbeat did not quicken");
            Play.Wait(1f);
            string look = Play.Look();
            Assert.Contains("IT GOT YOU", look);
            Assert.Contains("scream x1", look);

            var level = game.Level;
            Play.Click("Try Again");
            // Try Again must build a new level, not reuse the old one.
            Assert.NotSame(level, game.Level);
            Assert.True(Play.Until(() => game.Running, 6f));
            Assert.DoesNotContain("IT GOT YOU", Play.Look());
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ShiftingSwapsWallsAwayFromThePlayerAndKeepsTheMazeWhole()
        {
            var game = Play.NewGame(GameMode.Shifting, size: 10);
            var maze = game.Level.Floors[0];
            bool[] Walls()
            {
                // Only directions 0 and 1 are stored for each square, at index (x*10+y)*2+d.
                // Example: square (3,7) with d 1 is stored at 75.
                var w = new bool[10 * 10 * 2];
                for (int x = 0; x < 10; x++) for (int y = 0; y < 10; y++) for (int d = 0; d < 2; d++) w[(x * 10 + y) * 2 + d] = maze.IsOpen(new Vector2Int(x, y), d);
                return w;
            }
            var before = Walls();
            Play.Look();
            Node player = default;
            // The player's node is taken on every poll, so when the walls first differ it holds
            // where the player stood at that change. The wait lasts up to ShiftInterval plus one
            // second.
            Assert.True(Play.Until(() => { player = game.Player.Node; return !Walls().SequenceEqual(before); }, MazeGame.ShiftInterval + 1f));
            var after = Walls();
            // The count of open ways stays the same, so a shift swaps walls rather than adding or
            // removing them.
            Assert.Equal(before.Count(o => o), after.Count(o => o));
            for (int i = 0; i < after.Length; i++)
            {
                if (after[i] == before[i]) continue;
                // Reverses the index: 75/2 = 37 gives x 3 and y 7.
                var c = new Vector2Int(i / 2 / 10, i / 2 % 10);
                // A changed square must be more than one step from the player in grid distance, so
                // no wall moves in the player's square or its neighbours.
                Assert.True(Mathf.Abs(c.x - player.Cell.x) + Mathf.Abs(c.y - player.Cell.y) > 1, "a wall moved beside the player");
                Assert.NotEqual(game.Level.Goal, c);
            }
            // A negative distance means the square cannot be reached from the start.
            foreach (int d in maze.Distances(game.Level.Start)) Assert.True(d >= 0, "a square was cut off");
            Play.Frame();
            Assert.Contains("rise x1", Play.Look()); // the rumble serves the rise and the shift
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void EndlessCountsDownAddsTheBonusesAndKeepsTheBest()
        {
            var game = Play.NewGame(GameMode.Endless);
            Play.Frame();
            // The time granted for the first level at size 5. It serves both as the steering limit
            // and as the expected time bonus.
            float full = MazeGame.EndlessBaseTime(5, 1);
            Assert.Contains("00:" + Mathf.CeilToInt(game.TimeLeft), Play.Look());
            float bonus = -1f;
            game.TimeBonus += b => bonus = b;
            Assert.True(Play.SteerUntil(game, () => bonus >= 0, full), "the first level was not solved in time");
            Assert.Equal(full, game.LastBonus);
            // The speed bonus is the whole seconds left of half the full time. Example: a full
            // time of 60 and 20 seconds elapsed give 10; 35 seconds elapsed give 0.
            Assert.Equal(Mathf.Floor(Mathf.Max(0f, full * 0.5f - game.ElapsedTime)), game.LastSpeedBonus);
            Assert.True(Play.Until(() => Play.Look().Contains("Level 1 cleared!"), 1f));

            int cleared = -1;
            game.TimeUp += n => cleared = n;
            // No steering happens here, so the idle player lets the clock run out.
            Assert.True(Play.Until(() => cleared >= 0, 200f), "time never ran out");
            Play.Wait(0.5f);
            string look = Play.Look();
            Assert.Contains("TIME'S UP", look);
            // The message uses the singular for exactly one level.
            Assert.Contains(cleared == 1 ? "1 level cleared" : cleared + " levels cleared", look);
            Assert.True(GameSettings.EndlessBest >= cleared);
            // The best result must also be saved under its PlayerPrefs key.
            Assert.Equal(GameSettings.EndlessBest, PlayerPrefs.GetInt("nl3d.endlessBest"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void KeysOpenTheDoorToTheSmiley()
        {
            var game = Play.NewGame(GameMode.Keys);
            Play.Frame();
            Assert.Contains("KEYS 0/1", Play.Look());
            // -1 from FirstStep means there is no route to the goal while the door is shut.
            Assert.Equal(-1, game.Level.FirstStep(game.Player.Node, Goal(game)));
            var key = Play.Where(game, "Key").First();
            // Steers to the key's square until it counts as found.
            Assert.True(Play.SteerUntil(game, () => game.KeysFound == 1, 90f, () => key), "never reached the key");
            Play.Frame();
            string look = Play.Look();
            Assert.Contains("KEYS 1/1", look);
            Assert.Contains("The door is open!", look);
            Assert.Contains("key x1", look);
            Assert.Contains("unlock x1", look);
            bool solved = false;
            game.MazeSolved += _ => solved = true;
            Assert.True(Play.SteerUntil(game, () => solved, 90f), "the smiley stayed shut away");
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void FakeSmileySendsThePlayerBackToTheStart()
        {
            var game = Play.NewGame(GameMode.FakeSmileys);
            // A FakeSmileys maze holds exactly one sad smiley.
            var fake = Play.Where(game, "Fake Smiley").Single();
            bool fooled = false;
            game.FakeTouched += () => fooled = true;
            Assert.True(Play.SteerUntil(game, () => fooled, 90f, () => fake), "never reached the sad smiley");
            Play.Frame();
            Assert.Contains("Wrong smiley!", Play.Look());
            // The player must be back on the start square within 2 seconds of touching the fake.
            Assert.True(Play.Until(() => game.Player.Cell == game.Level.Start, 2f));
            Assert.True(game.Level.Floors[0].IsOpen(game.Level.Start, game.Player.Dir), "not facing into the maze");
            // The touched fake is removed from the level.
            Assert.Empty(Play.Where(game, "Fake Smiley"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void CartographerIsSolvedWhenEverySquareIsWalked()
        {
            var game = Play.NewGame(GameMode.Cartographer);
            Play.Frame();
            // At size 5 the start square alone is 1 of 25, which is 4%.
            Assert.Contains("MAPPED 4%", Play.Look());
            bool solved = false;
            game.MazeSolved += _ => solved = true;
            // The nearest square not yet walked, kept until it is.
            Node next = game.Player.Node;
            Node Nearest()
            {
                // A target is kept until it has been walked. Only then is a new one searched for.
                if (!game.Visited.Contains(next)) return next;
                var dist = game.Level.Distances(game.Player.Node, out _);
                Node best = game.Player.Node;
                int bestD = int.MaxValue;
                for (int x = 0; x < 5; x++) for (int y = 0; y < 5; y++)
                {
                    var n = new Node(new Vector2Int(x, y), 0);
                    int d = game.Level.DistanceAt(dist, n);
                    // A distance above 0 skips the player's own square and any square that cannot
                    // be reached. Ties go to the first square in x-then-y order. If every square
                    // is walked, the player's own node is returned.
                    if (d > 0 && d < bestD && !game.Visited.Contains(n)) { bestD = d; best = n; }
                }
                return next = best;
            }
            int seen = 1;
            Assert.True(Play.SteerUntil(game, () =>
            {
                // The walked count must never drop while the map fills.
                Assert.True(game.Visited.Count >= seen);
                seen = game.Visited.Count;
                return solved;
            }, 200f, Nearest), "the map was never finished");
            Assert.Equal(100f, game.MappedPercent);
            Play.Wait(1f);
            Assert.Contains("Labyrinth mapped!", Play.Look());
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void SonarPulsesEveryTwoSecondsWithItsPing()
        {
            var game = Play.NewGame(GameMode.Sonar);
            // Only frames run, for 6.2 seconds, which should take in exactly three pings.
            var pings = Listen("ping", Play.Frame, () => false, 6.2f);
            Assert.Equal(3, pings.Count);
            // The gap between the last two pings must equal 2 seconds when rounded to one decimal
            // place.
            Assert.Equal(2f, pings[2] - pings[1], 1);
            // Ambient light must show some red now, or within a second.
            Assert.True(RenderSettings.ambientLight.r > 0f || Play.Until(() => RenderSettings.ambientLight.r > 0f, 1f));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TronTrailLocksRiddenSquaresUntilThePlayerIsTrapped()
        {
            var game = Play.NewGame(GameMode.TronTrail);
            var start = game.Player.Node;
            bool trapped = false;
            game.PlayerTrapped += () => trapped = true;
            // A square locks TronLockDelay after it is first ridden; the player never rides back
            // onto it after that, so a dead end whose way back is overdue traps him.
            var firstRidden = new System.Collections.Generic.Dictionary<Node, float> { [start] = Time.time };
            var at = start;
            int maze = game.MazeNumber;
            // Called on every poll of the waits below. It resets the record when a new maze
            // begins, and it fails if the player enters a square again after that square's lock
            // delay has passed.
            bool Ridden()
            {
                if (game.MazeNumber != maze) { maze = game.MazeNumber; firstRidden.Clear(); }
                if (!game.Player.Node.Equals(at))
                {
                    at = game.Player.Node;
                    if (firstRidden.TryGetValue(at, out float first))
                        Assert.True(Time.time - first < MazeGame.TronLockDelay, $"rode back onto locked {at.Cell}");
                    else firstRidden[at] = Time.time;
                }
                return trapped;
            }
            // No keys are pressed in this test, so the player rides on its own and must leave the
            // start within 5 seconds.
            Assert.True(Play.Until(() => Ridden() | !at.Equals(start), 5f));
            Assert.False(game.IsBlocked(start));
            // The start square must lock within TronLockDelay plus one second of the ride
            // beginning.
            Assert.True(Play.Until(() => Ridden() | game.IsBlocked(start), MazeGame.TronLockDelay + 1f));
            // Unsteered riding can reach the smiley first. That ends this wait too, and the trap
            // is then awaited in the next maze.
            Assert.True(Play.Until(() => Ridden() || game.MazeNumber > 1, 300f), "never boxed in");
            if (!trapped) Assert.True(Play.Until(Ridden, 300f), "never boxed in");
            Play.Frame();
            Assert.Contains("TRAPPED", Play.Look());
            Play.Click("Try Again");
            Assert.True(Play.Until(() => game.Running, 6f));
            // Try Again must clear the locks, so the new start square is free.
            Assert.False(game.IsBlocked(game.Player.Node));
            Assert.Empty(Engine.Errors);
        }

        /// <summary>
        /// Inactive objects are included so a portal that is not yet in use is still found. Single
        /// requires exactly one portal of that name.
        /// </summary>
        static Portal PortalNamed(string name) =>
            UnityEngine.Object.FindObjectsByType<Portal>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(p => p.name == name);

        // Steers toward target, pressing the key once `ready` holds, until `done`.
        static bool SteerAndPress(MazeGame game, Func<Node> target, Func<bool> ready, Key key, Func<bool> done, float seconds)
        {
            // Each pass runs one frame, either by pressing the key or by steering. The loop time
            // advances by one frame either way.
            for (float t = 0; t < seconds; t += Play.FrameTime)
            {
                if (done()) return true;
                if (ready()) Play.Key(key); else Play.Steer(game, target());
            }
            return done();
        }

        [Fact]
        public void PortalsGoOnWhitePanelsOnlyAndCarryThePlayerOverTheHole()
        {
            // The default size is 5, which is why the panel search below covers 25 squares.
            var game = Play.NewGame(GameMode.Portal);
            var p = game.Player;
            Labyrinth level = null;
            Maze maze = null;
            Labyrinth.Crossing crossing = default;
            Vector2Int white = default;
            int wall = 0;

            // The square whose wall straight ahead a throw would hit, past open ways and see-through
            // walls as the game's throw goes; null off the grid or while turning.
            Vector2Int? ThrowAt()
            {
                var c = p.Cell;
                // Walks from the player's square along the heading for at most 10 squares.
                for (int s = 0; s < 10 && !p.IsTurning; s++)
                {
                    // Stops at the first wall ahead that is shut and not see-through.
                    if (!maze.IsOpen(c, p.Dir) && !level.IsSeeThrough(0, Maze.WallKey(c, p.Dir))) return c;
                    c += Maze.Dirs[p.Dir];
                    if (!maze.InBounds(c)) return null;
                }
                return null;
            }

            // A maze whose start's band has a hole to cross, a white panel of its own and a plain
            // wall to miss; else New Maze.
            for (int attempt = 0; ; attempt++)
            {
                // Up to 10 mazes are tried before the test fails.
                Assert.True(attempt < 10, "no maze offered a hole to cross");
                if (attempt > 0)
                {
                    Play.Key(Key.Escape);
                    Play.Click("New Maze");
                    Assert.True(Play.Until(() => game.Running, 6f));
                }
                level = game.Level;
                maze = level.Floors[0];
                // Square distances from the start; a negative value marks a square cut off from
                // the start.
                var reach = maze.Distances(level.Start);
                // Only floor-0 crossings whose near side A can be reached from the start are kept.
                var crossings = level.Crossings.Where(c => c.Floor == 0 && reach[c.A.x, c.A.y] >= 0).ToList();
                // Each index encodes a square and a side: i/4 gives the square, whose x and y come
                // from /5 and %5, and i%4 gives the side. Example: i 37 gives square (1,4) and
                // side 1. A candidate must be reachable, have a white panel on that side, and be a
                // dead end.
                var whites = Enumerable.Range(0, 25 * 4).Select(i => (cell: new Vector2Int(i / 4 / 5, i / 4 % 5), dir: i % 4))
                    .Where(w => reach[w.cell.x, w.cell.y] >= 0 && level.IsWhite(0, w.cell, w.dir) && maze.OpenCount(w.cell) == 1).ToList();
                if (crossings.Count == 0 || whites.Count == 0) continue;
                (crossing, (white, wall)) = (crossings[0], whites[0]);
                // A plain wall straight ahead refuses a portal.
                if (!Play.Until(() => ThrowAt() is Vector2Int c && !level.IsWhite(0, c, p.Dir), 10f)) continue;
                // Throwing at the plain wall must fail: the blue portal stays unplaced and the
                // fail sound plays once.
                Play.Key(Key.Q);
                Assert.False(PortalNamed("Blue Portal").Placed);
                Assert.Contains("portalfail x1", Play.Look());
                break;
            }
            // Each maze has its own pair.
            var blue = PortalNamed("Blue Portal");
            var orange = PortalNamed("Orange Portal");
            // Region numbers for the two sides of the hole.
            int near = level.Regions[0][crossing.A.x, crossing.A.y], far = level.Regions[0][crossing.B.x, crossing.B.y];

            // Presses Q only when standing in the dead end, not turning, and facing the white
            // panel.
            Assert.True(SteerAndPress(game, () => new Node(white, 0), () => !p.IsTurning && p.Cell == white && p.Dir == wall,
                Key.Q, () => blue.Placed, 120f), "never threw the blue portal onto the white panel");
            Assert.Equal(new Node(white, 0), blue.At);
            // Over the hole from its landing, come to from the square behind it.
            var behind = crossing.A - Maze.Dirs[crossing.Dir];
            bool Over() => ThrowAt() is Vector2Int c && level.IsWhite(0, c, p.Dir) && level.Regions[0][c.x, c.y] == far;
            // Shuttles between that square and A, so the player enters A heading across the hole.
            // E is pressed once the throw would hit a white panel in the far region.
            Assert.True(SteerAndPress(game, () => new Node(p.Cell == behind || p.Cell == crossing.A ? crossing.A : behind, 0), Over,
                Key.E, () => orange.Placed, 120f), "never threw the orange portal over the hole");
            Assert.Equal(far, level.Regions[0][orange.At.Cell.x, orange.At.Cell.y]);

            // The two sides of the hole must lie in different regions.
            Assert.NotEqual(near, far);
            // Walks into the blue portal, which must bring the player out on the far side.
            Assert.True(Play.SteerUntil(game, () => level.Regions[0][p.Cell.x, p.Cell.y] == far, 120f, () => new Node(white, 0)),
                "never came out of the orange portal");
            Assert.Equal(orange.At.Cell, p.Cell);
            Assert.Contains("portalenter x1", Play.Look());
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void OldSchoolRendersLowResolutionAt12FramesWithRetroLightsAndClassicMenus()
        {
            // Sonar mode with OldSchool graphics. The target frame rate set here also lengthens
            // Play's frame time.
            var game = Play.NewGame(GameMode.Sonar, look: GraphicsMode.OldSchool);
            Assert.Equal(GraphicsRig.OldSchoolFps, Application.targetFrameRate);
            var target = game.Player.Camera.targetTexture;
            // Renders into a 640-wide texture of OldSchoolHeight.
            Assert.Equal((640, GraphicsRig.OldSchoolHeight), (target.width, target.height));
            Assert.Contains(UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None), c => c.name == "Present Camera" && c.enabled);
            Play.Frame();
            // The retro shader globals are checked after one frame has run.
            Assert.Equal(1f, Shader.GetGlobalFloat("_RetroEnabled"));
            Assert.True(Shader.GetGlobalFloat("_RetroLightCount") >= 1f);

            Play.Key(Key.Escape);
            string paused = Play.Look();
            Assert.Contains("Paused", paused);
            // The classic menu marks its selected item with "> [".
            Assert.Contains("> [Resume]", paused);
            Play.Click("Resume");

            bool solved = false;
            game.MazeSolved += _ => solved = true;
            Assert.True(Play.SteerUntil(game, () => solved, 120f));
            Play.Frame();
            string alert = Play.Look();
            Assert.Contains("New Labyrinth 3D", alert);
            Assert.Contains("You found the smiley! / Maze 1 complete", alert);
            // OK must dismiss the win alert.
            Play.Click("OK");
            Assert.DoesNotContain("You found the smiley!", Play.Look());
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void RatsWanderTheOpenPassagesAndTheStartSignGoesOncePassed()
        {
            var game = Play.NewGame(GameMode.Normal, rats: 3);
            var rats = game.GetComponentsInChildren<Rat>();
            Assert.Equal(3, rats.Length);
            var maze = game.Level.Floors[0];
            // Converts a world position to a grid square by flooring x and z over CellSize, as
            // Play.Where does.
            Vector2Int Cell(Rat r) => new Vector2Int(Mathf.FloorToInt(r.transform.position.x / MazeGame.CellSize), Mathf.FloorToInt(r.transform.position.z / MazeGame.CellSize));
            var last = rats.Select(Cell).ToArray();
            int moves = 0;
            for (float t = 0; t < 10f; t += Play.FrameTime)
            {
                Play.Frame();
                for (int i = 0; i < rats.Length; i++)
                {
                    var now = Cell(rats[i]);
                    if (now == last[i]) continue;
                    // The step must be exactly one of Maze.Dirs. A diagonal move or a jump of more
                    // than one square gives -1.
                    int d = Array.IndexOf(Maze.Dirs, now - last[i]);
                    Assert.True(d >= 0 && maze.IsOpen(last[i], d), "a rat went through a wall");
                    last[i] = now;
                    moves++;
                }
            }
            // At least three square changes across all rats within 10 seconds.
            Assert.True(moves >= 3);
            // The start sign must be gone within 10 seconds.
            Assert.True(Play.Until(() => Play.Where(game, "Start Sign").Count == 0, 10f), "the start sign stayed");
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void SoundsPlayAtTheirLevelsAndTheMusicFollowsTheSetting()
        {
            Play.Title();
            // Dispose does not reset these two settings, so the finally block puts them back.
            var saved = (GameSettings.SfxVolume, GameSettings.MusicTrack);
            try
            {
                Play.Wait(1f);
                Assert.Contains("music: titlescreen at volume 0.45", Play.Look());
                Play.Click("Options");
                Play.Wait(2f);
                Play.Click("Row Sound Effects");
                while (GameSettings.SfxVolume > 0.51f) Play.Key(Key.LeftArrow);
                // Clicking cycles the track setting, with at most 8 clicks to reach track 1.
                for (int i = 0; i < 8 && GameSettings.MusicTrack != 1; i++) Play.Click("Row Music Track");
                Play.Wait(1f);
                Assert.Contains("music: track1 at volume 0.45", Play.Look());
                // The setting returns to the random track before the game starts.
                for (int i = 0; i < 8 && GameSettings.MusicTrack != GameSettings.RandomTrack; i++) Play.Click("Row Music Track");
                Play.Key(Key.Escape);
                Play.Wait(1f);
                Assert.Contains("music: titlescreen", Play.Look());

                Play.Click("New Game");
                Play.Frame();
                var game = Play.Find<MazeGame>();
                Assert.True(Play.Until(() => game.Running, 6f));
                Play.Wait(1f);
                string first = Play.Look();
                Assert.Contains("step x", first);
                // A footstep sound at level 0.175 under an effects volume of 0.5.
                Assert.Contains("(level 0.175, volume 0.5)", first);
                Assert.DoesNotContain("music: titlescreen", first);
                // The rest of the text from the music line onward.
                string track = first.Substring(first.IndexOf("music: ", StringComparison.Ordinal));
                Assert.True(Play.SteerUntil(game, () => game.MazeNumber == 2 && game.Running, 150f));
                Play.Wait(1f);
                string second = Play.Look();
                Assert.Contains("win x1 (level 1, volume 0.5)", second);
                // After the next maze begins, that same text must no longer appear.
                Assert.DoesNotContain(track, second);
                Assert.Empty(Engine.Errors);
            }
            finally { (GameSettings.SfxVolume, GameSettings.MusicTrack) = saved; }
        }
    }
}
