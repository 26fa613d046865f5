/*
 * Checks maze and level generation and the game settings through their results: counts of open
 * passages, flood fills that must stay inside one region, distances across several floors, and
 * clamped or temporary setting values. Every maze comes from a fixed System.Random seed, so each
 * run sees the same layout. Reach is the shared helper, and it also asserts that no passage
 * crosses a region border. The settings tests change static GameSettings state, so each one undoes
 * its changes in a finally block.
 */
using System;
using System.Collections.Generic;
using NewLabyrinth;
using UnityEngine;
using Xunit;

namespace NewLabyrinth.Tests
{
    // The rules the jobs rest on: generation, regions, dead ends, floors and lifts, settings.
    public class MazeRulesTests
    {
        /// <summary>
        /// Direction d+2 is the opposite of d, as the lift test relies on, so looking only at
        /// directions 0 and 1 from each cell counts every passage from just one of its two ends.
        /// </summary>
        static int OpenEdges(Maze m)
        {
            int n = 0;
            for (int x = 0; x < m.Width; x++)
                for (int y = 0; y < m.Height; y++)
                    for (int d = 0; d < 2; d++)
                        if (m.IsOpen(new Vector2Int(x, y), d)) n++;
            return n;
        }

        // The cells of `region` that `from` reaches through open passages.
        static int Reach(Maze m, int[,] map, Vector2Int from, Vector2Int? skip = null)
        {
            var seen = new HashSet<Vector2Int> { from };
            var stack = new Stack<Vector2Int>(seen);
            while (stack.Count > 0)
            {
                var c = stack.Pop();
                for (int d = 0; d < 4; d++)
                {
                    var n = c + Maze.Dirs[d];
                    if (!m.IsOpen(c, d) || n == skip) continue;
                    Assert.Equal(map[c.x, c.y], map[n.x, n.y]); // no passage joins two regions
                    if (seen.Add(n)) stack.Push(n);
                }
            }
            return seen.Count;
        }

        static int RegionSize(int[,] map, int r)
        {
            int n = 0;
            foreach (int v in map) if (v == r) n++;
            return n;
        }

        [Fact]
        public void GeneratedMazeIsOneTreeOverAllItsCells()
        {
            var maze = Maze.GenerateInteresting(12, new System.Random(1), out var start, out var goal);
            // A tree over 12 × 12 = 144 cells has exactly 143 edges. Non-negative distances from
            // the start are taken to mean every cell was reached, and the goal must be a dead end.
            Assert.Equal(12 * 12 - 1, OpenEdges(maze));
            foreach (int d in maze.Distances(start)) Assert.True(d >= 0);
            Assert.Equal(1, maze.OpenCount(goal));
        }

        [Fact]
        public void PartitionCoversEveryCellWithConnectedRegions()
        {
            var rng = new System.Random(2);
            var map = Maze.Partition(12, 3, rng);
            // Each region is filled from its first cell in x-then-y order. A total of 144 shows
            // that labels 0 to 2 cover the whole grid.
            var maze = Maze.GenerateInRegions(12, map, 3, rng, 0.7);
            int total = 0;
            for (int r = 0; r < 3; r++)
            {
                var cells = new List<Vector2Int>();
                for (int x = 0; x < 12; x++) for (int y = 0; y < 12; y++) if (map[x, y] == r) cells.Add(new Vector2Int(x, y));
                Assert.NotEmpty(cells);
                Assert.Equal(cells.Count, Reach(maze, map, cells[0]));
                total += cells.Count;
            }
            Assert.Equal(144, total);
        }

        [Fact]
        public void MakeDeadEndAndIsolateKeepEachRegionWhole()
        {
            var rng = new System.Random(3);
            var map = Maze.Partition(10, 2, rng);
            var maze = Maze.GenerateInRegions(10, map, 2, rng, 0.7);
            var busy = new List<Vector2Int>();
            // These are junctions with three or more passages. The first becomes a dead end and
            // the last is isolated, so at least two are needed for the two to differ.
            for (int x = 0; x < 10; x++) for (int y = 0; y < 10; y++) if (maze.OpenCount(new Vector2Int(x, y)) >= 3) busy.Add(new Vector2Int(x, y));
            Assert.True(busy.Count >= 2);

            var dead = busy[0];
            Assert.True(maze.MakeDeadEnd(dead, map, rng));
            Assert.Equal(1, maze.OpenCount(dead));
            // With one passage left at the dead end, its whole region must still be reachable from
            // it.
            Assert.Equal(RegionSize(map, map[dead.x, dead.y]), Reach(maze, map, dead));

            var lone = busy[busy.Count - 1];
            Assert.True(maze.Isolate(lone, map, rng));
            Assert.Equal(0, maze.OpenCount(lone));
            // This takes the last neighbour in Dirs order that shares the lone cell's region and
            // fills from it without the lone cell, so the rest of the region must still hang
            // together.
            var neighbour = lone;
            foreach (var d in Maze.Dirs)
                if (maze.InBounds(lone + d) && map[(lone + d).x, (lone + d).y] == map[lone.x, lone.y]) neighbour = lone + d;
            Assert.Equal(RegionSize(map, map[lone.x, lone.y]) - 1, Reach(maze, map, neighbour, lone));
        }

        [Fact]
        public void BraidOpensDeadEndsButKeepsItsKeptOne()
        {
            var rng = new System.Random(4);
            var maze = Maze.GenerateGrowingTree(12, 12, rng, 0.8);
            var ends = new List<Vector2Int>();
            for (int x = 0; x < 12; x++) for (int y = 0; y < 12; y++) if (maze.OpenCount(new Vector2Int(x, y)) == 1) ends.Add(new Vector2Int(x, y));
            // The middle dead end is kept. With these Braid arguments, every other original dead
            // end must no longer have exactly one passage.
            var keep = ends[ends.Count / 2];
            maze.Braid(rng, 1.0, 0.2, keep);
            Assert.Equal(1, maze.OpenCount(keep));
            int left = 0;
            foreach (var c in ends) if (c != keep && maze.OpenCount(c) == 1) left++;
            Assert.Equal(0, left);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SeveralFloorsReachTheGoalOverLiftsAndCrossings(bool portal)
        {
            for (int seed = 0; seed < 4; seed++)
            {
                // Four fixed seeds of a size-10, three-floor level, which the Theory runs with and
                // without portals.
                var level = Labyrinth.Generate(10, 3, false, new System.Random(seed), portal);
                var dist = level.Distances(new Node(level.Start, 0), out _, out int[] rides);
                var goal = new Node(level.Goal, level.GoalFloor);
                Assert.True(level.DistanceAt(dist, goal) > 0, $"seed {seed}: goal unreachable");
                Assert.True(level.DistanceAt(rides, goal) >= 1, $"seed {seed}: no lift or crossing on the way");
                Assert.NotEmpty(level.Lifts);
                if (portal) Assert.NotEmpty(level.Crossings);
            }
        }

        [Fact]
        public void StepRidesLiftsAndFirstStepFollowsAShortestRoute()
        {
            var level = Labyrinth.Generate(10, 2, false, new System.Random(5));
            var (cell, lower) = level.Lifts[0];
            int into = -1;
            // This finds an open direction d at the lift cell on the lower floor, taking the last
            // one if there are several. Because `into` is its opposite, `before` lies one step
            // along d and steps back into the lift cell, which should carry the walker to floor
            // lower + 1. The reverse step should stay on the lower floor.
            for (int d = 0; d < 4; d++) if (level.Floors[lower].IsOpen(cell, d)) into = (d + 2) % 4;
            var before = new Node(cell - Maze.Dirs[into], lower);
            Assert.Equal(new Node(cell, lower + 1), level.Step(before, into));
            Assert.Equal(new Node(before.Cell + Maze.Dirs[(into + 2) % 4], lower), level.Step(before, (into + 2) % 4));

            var from = new Node(level.Start, 0);
            var to = new Node(level.Goal, level.GoalFloor);
            // Distances are measured from the goal. A first step lies on a shortest route exactly
            // when it lowers that distance by one, and a node has no step to itself, which gives
            // -1.
            var fromGoal = level.Distances(to, out _);
            int first = level.FirstStep(from, to);
            Assert.InRange(first, 0, 3);
            Assert.Equal(level.DistanceAt(fromGoal, from) - 1, level.DistanceAt(fromGoal, level.Step(from, first)));
            Assert.Equal(-1, level.FirstStep(from, from));
        }

        [Fact]
        public void SettingsClampTheirValuesAndHorrorSkipsTheTinyMaze()
        {
            // GameSettings is static, so these values are saved here and written back in finally.
            int size = GameSettings.MazeSize, floors = GameSettings.Floors, rats = GameSettings.RatCount;
            try
            {
                // The setters clamp: a size of 3 reads back as TinySize and 99 as 50, 0 floors as
                // 1, 9 floors as MaxFloors, 500 rats as MaxRats, and a volume of 2 as 1.
                GameSettings.MazeSize = 3;
                Assert.Equal(GameSettings.TinySize, GameSettings.MazeSize);
                GameSettings.MazeSize = 99;
                Assert.Equal(50, GameSettings.MazeSize);
                GameSettings.Floors = 0;
                Assert.Equal(1, GameSettings.Floors);
                GameSettings.Floors = 9;
                Assert.Equal(GameSettings.MaxFloors, GameSettings.Floors);
                GameSettings.RatCount = 500;
                Assert.Equal(GameSettings.MaxRats, GameSettings.RatCount);
                GameSettings.SfxVolume = 2f;
                Assert.Equal(1f, GameSettings.SfxVolume);

                // In Horror mode a size of 5 reads as 10, both when Horror is switched on after 5
                // was set and when 5 is set while Horror is on.
                GameSettings.MazeSize = 5;
                GameSettings.GameMode = GameMode.Horror;
                Assert.Equal(10, GameSettings.MazeSize);
                GameSettings.MazeSize = 5;
                Assert.Equal(10, GameSettings.MazeSize);
            }
            finally
            {
                // Normal mode comes back first, so the size written next is not raised by the
                // Horror rule.
                GameSettings.GameMode = GameMode.Normal;
                GameSettings.MazeSize = size;
                GameSettings.Floors = floors;
                GameSettings.RatCount = rats;
                GameSettings.SfxVolume = 0.85f;
            }
        }

        [Fact]
        public void TemporaryRulesAreNeverSavedAndEndRestoresThem()
        {
            int size = GameSettings.MazeSize, floors = GameSettings.Floors, rats = GameSettings.RatCount;
            int changes = 0;
            Action count = () => changes++;
            GameSettings.Changed += count;
            try
            {
                // Ending with no preview begun must raise no Changed event.
                GameSettings.EndTemporary();
                Assert.Equal(0, changes);

                GameSettings.BeginTemporary(GameMode.Keys, 30, 3, 7);
                GameSettings.BeginTemporary(GameMode.Sonar, 40, 4, 9);
                Assert.Equal((GameMode.Sonar, 40, 4, 9), (GameSettings.GameMode, GameSettings.MazeSize, GameSettings.Floors, GameSettings.RatCount));
                GameSettings.MusicVolume = 0.5f; // a save during the preview
                // The save triggered by the volume change must still write the values from before
                // the preview.
                Assert.Equal(size, PlayerPrefs.GetInt("nl3d.mazeSize"));
                Assert.Equal(floors, PlayerPrefs.GetInt("nl3d.floors"));
                Assert.Equal(rats, PlayerPrefs.GetInt("nl3d.ratCount"));

                GameSettings.EndTemporary();
                Assert.Equal((GameMode.Normal, size, floors, rats), (GameSettings.GameMode, GameSettings.MazeSize, GameSettings.Floors, GameSettings.RatCount));
                // The four events come from the two begins, the volume change and the end; the
                // first EndTemporary added none.
                Assert.Equal(4, changes);
            }
            finally
            {
                // Unsubscribing keeps this counter out of later tests, and ending again clears the
                // preview if an assertion failed partway through.
                GameSettings.Changed -= count;
                GameSettings.EndTemporary();
                GameSettings.MusicVolume = 1f;
            }
        }
    }
}
