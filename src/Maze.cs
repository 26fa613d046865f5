/*
 * Builds and queries square or rectangular grid mazes whose walls live in two boolean arrays, one
 * for each cell's north wall and one for its east wall. Generators carve perfect mazes by growing
 * tree, either over the whole grid or separately inside the regions that Partition produces, and
 * GenerateInteresting scores several candidates by solution length and side-arm size. Later steps
 * edit an existing maze: Braid opens walls to add loops, while MakeDeadEnd and Isolate close a
 * cell's passages and try to reopen walls elsewhere in the same region so the cut-off cells stay
 * reachable. Distances is the breadth-first search that Farthest, Path and the scoring build on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NewLabyrinth
{
    /// <summary>A grid of cells with open or closed walls between them. Pure logic –
    /// no Unity objects are created here.</summary>
    public class Maze
    {
        public readonly int Width;
        public readonly int Height;

        // A wall is identified by the cell it belongs to + its direction 0..3 (N,E,S,W).
        public static readonly Vector2Int[] Dirs =
        {
            new Vector2Int(0, 1),  // N
            new Vector2Int(1, 0),  // E
            new Vector2Int(0, -1), // S
            new Vector2Int(-1, 0), // W
        };

        // openEast[x,y] / openNorth[x,y] – north (0) and east (1) walls of the cell only.
        // The south (2) and west (3) walls are just the north/east walls of the neighbour.
        private readonly bool[,] openEast;
        private readonly bool[,] openNorth;

        /// <summary>
        /// Private, so a maze only comes from the static generators; both arrays start all false,
        /// so every wall begins closed.
        /// </summary>
        private Maze(int width, int height)
        {
            Width = width;
            Height = height;
            openEast = new bool[width, height];
            openNorth = new bool[width, height];
        }

        public bool InBounds(Vector2Int c) => c.x >= 0 && c.y >= 0 && c.x < Width && c.y < Height;

        /// <summary>
        /// dir indexes Dirs before the switch, so a value outside 0..3 throws rather than reading a
        /// wall.
        /// </summary>
        public bool IsOpen(Vector2Int c, int dir)
        {
            // A wall on the grid border is always closed.
            if (!InBounds(c) || !InBounds(c + Dirs[dir])) return false;
            switch (dir)
            {
                case 0: return openNorth[c.x, c.y];
                case 1: return openEast[c.x, c.y];
                // The south wall of (x,y) is the north wall of (x,y-1); the bounds check above
                // guarantees y is at least 1 here.
                case 2: return openNorth[c.x, c.y - 1];
                default: return openEast[c.x - 1, c.y];
            }
        }

        private void Open(Vector2Int c, int dir) => SetOpen(c, dir, true);

        /// <summary>
        /// Public way to edit one wall; it has the same index rules as SetOpen.
        /// </summary>
        public void SetPassage(Vector2Int c, int dir, bool open) => SetOpen(c, dir, open);

        /// <summary>Unique identity of a wall, identical from either side of it.</summary>
        public static Vector3Int WallKey(Vector2Int c, int dir)
        {
            // Example: cell (3,5) with dir 2 gives (3,4,0), the same key as cell (3,4) with dir 0,
            // so both sides of a wall map to one entry.
            switch (dir)
            {
                case 0: return new Vector3Int(c.x, c.y, 0);
                case 1: return new Vector3Int(c.x, c.y, 1);
                case 2: return new Vector3Int(c.x, c.y - 1, 0);
                default: return new Vector3Int(c.x - 1, c.y, 1);
            }
        }

        /// <summary>
        /// Breadth-first search from a that returns the shortest cell list from a to b inclusive,
        /// or null when b cannot be reached; a == b yields a one-element list.
        /// </summary>
        public List<Vector2Int> PathBetween(Vector2Int a, Vector2Int b)
        {
            // a maps to itself so it counts as visited, and the backward walk below stops on
            // reaching it.
            var prev = new Dictionary<Vector2Int, Vector2Int> { [a] = a };
            var queue = new Queue<Vector2Int>();
            queue.Enqueue(a);
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                // Stopping when b is dequeued is enough, since b already has its predecessor
                // recorded.
                if (c == b) break;
                for (int d = 0; d < 4; d++)
                {
                    if (!IsOpen(c, d)) continue;
                    var n = c + Dirs[d];
                    if (prev.ContainsKey(n)) continue;
                    prev[n] = c;
                    queue.Enqueue(n);
                }
            }
            if (!prev.ContainsKey(b)) return null;
            var path = new List<Vector2Int> { b };
            // Follows predecessors from b back to a, then reverses so the list runs from a to b.
            for (var c = b; c != a; c = prev[c]) path.Add(prev[c]);
            path.Reverse();
            return path;
        }

        /// <summary>
        /// Unlike IsOpen there is no bounds check: dir 2 at y = 0 or dir 3 at x = 0 indexes -1 and
        /// throws, while dir 0 on the top row or dir 1 on the right column writes a slot IsOpen
        /// never reads.
        /// </summary>
        private void SetOpen(Vector2Int c, int dir, bool open)
        {
            switch (dir)
            {
                case 0: openNorth[c.x, c.y] = open; break;
                case 1: openEast[c.x, c.y] = open; break;
                case 2: openNorth[c.x, c.y - 1] = open; break;
                default: openEast[c.x - 1, c.y] = open; break;
            }
        }

        // ---------- generation ----------

        /// <summary>Splits the square cell grid into `count` contiguous regions by
        /// simultaneous flood fill from random seeds. Every region is a connected blob.</summary>
        public static int[,] Partition(int size, int count, System.Random rng)
        {
            // -1 marks an unclaimed cell; region numbers run from 0 to count-1.
            var map = new int[size, size];
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++) map[x, y] = -1;

            var fronts = new List<Vector2Int>[count];
            for (int r = 0; r < count; r++)
            {
                fronts[r] = new List<Vector2Int>();
                Vector2Int seed;
                // Redraws until it hits an unclaimed cell, so seeds never share a cell; this needs
                // count to be at most size*size for the loop to finish.
                do { seed = new Vector2Int(rng.Next(size), rng.Next(size)); }
                while (map[seed.x, seed.y] >= 0);
                map[seed.x, seed.y] = r;
                fronts[r].Add(seed);
            }

            // Round robin: in each pass every region claims at most one cell, which keeps region
            // sizes close to each other.
            bool grew = true;
            while (grew)
            {
                grew = false;
                for (int r = 0; r < count; r++)
                {
                    var front = fronts[r];
                    while (front.Count > 0)
                    {
                        // A random front cell is tried; one with no unclaimed neighbours is
                        // dropped for good, since claimed cells never become free again.
                        int i = rng.Next(front.Count);
                        var cell = front[i];
                        var free = new List<Vector2Int>(4);
                        foreach (var d in Dirs)
                        {
                            var n = cell + d;
                            if (n.x >= 0 && n.y >= 0 && n.x < size && n.y < size && map[n.x, n.y] < 0)
                                free.Add(n);
                        }
                        if (free.Count == 0) { front.RemoveAt(i); continue; }
                        var pick = free[rng.Next(free.Count)];
                        map[pick.x, pick.y] = r;
                        front.Add(pick);
                        grew = true;
                        // One claimed cell per region per pass; the outer loop ends after a pass
                        // where no region grew, by which point every cell has an owner.
                        break;
                    }
                }
            }
            return map;
        }

        /// <summary>Growing tree per region – each region is internally one
        /// perfect maze, and no passage crosses from one region to another.</summary>
        public static Maze GenerateInRegions(int size, int[,] region, int count, System.Random rng, double newestBias)
        {
            // seen is shared across regions, but each region only visits its own cells, so regions
            // do not interfere.
            var maze = new Maze(size, size);
            var seen = new bool[size, size];
            var free = new List<int>(4);

            for (int r = 0; r < count; r++)
            {
                var cells = new List<Vector2Int>();
                for (int x = 0; x < size; x++)
                    for (int y = 0; y < size; y++)
                        if (region[x, y] == r) cells.Add(new Vector2Int(x, y));
                // A region number with no cells is skipped, so count may exceed the regions
                // actually present.
                if (cells.Count == 0) continue;

                // Start from a random cell of the region.
                var stack = new List<Vector2Int> { cells[rng.Next(cells.Count)] };
                seen[stack[0].x, stack[0].y] = true;
                while (stack.Count > 0)
                {
                    // With probability newestBias the newest cell is extended, giving long
                    // corridors; otherwise a random stack cell is taken, giving more branching.
                    int i = rng.NextDouble() < newestBias ? stack.Count - 1 : rng.Next(stack.Count);
                    var c = stack[i];
                    free.Clear();
                    for (int d = 0; d < 4; d++)
                    {
                        var n = c + Dirs[d];
                        // Only unvisited neighbours of the same region are candidates, so no wall
                        // between regions is ever opened and cells not connected to the start
                        // inside the region stay fully walled.
                        if (maze.InBounds(n) && !seen[n.x, n.y] && region[n.x, n.y] == r)
                            free.Add(d);
                    }
                    if (free.Count == 0) { stack.RemoveAt(i); continue; }
                    int dir = free[rng.Next(free.Count)];
                    var next = c + Dirs[dir];
                    maze.Open(c, dir);
                    seen[next.x, next.y] = true;
                    stack.Add(next);
                }
            }
            return maze;
        }

        /// <summary>Makes the cell a dead end: closes all but a random open passage.
        /// Returns false when the cell has no passage or the rest could not be reconnected.</summary>
        public bool MakeDeadEnd(Vector2Int c, int[,] region, System.Random rng, Func<Vector2Int, bool> untouchable = null)
        {
            return Detach(c, region, rng, untouchable, keepOne: true);
        }

        /// <summary>Cuts every passage of the cell, reconnecting the cells behind them
        /// elsewhere in their region.</summary>
        public bool Isolate(Vector2Int c, int[,] region, System.Random rng, Func<Vector2Int, bool> untouchable = null)
        {
            return Detach(c, region, rng, untouchable, keepOne: false);
        }

        /// <summary>
        /// Shared core of MakeDeadEnd and Isolate: one random passage is kept for now, and every
        /// other passage is closed and, if that cuts something off, replaced by a new opening
        /// elsewhere.
        /// </summary>
        private bool Detach(Vector2Int c, int[,] region, System.Random rng, Func<Vector2Int, bool> untouchable, bool keepOne)
        {
            var open = new List<int>();
            for (int d = 0; d < 4; d++) if (IsOpen(c, d)) open.Add(d);
            // For a dead end the cell already qualifies with exactly one passage; with none it
            // returns false.
            if (keepOne && open.Count <= 1) return open.Count == 1;
            if (!keepOne && open.Count == 0) return true;

            int savedIndex = rng.Next(open.Count);
            int saved = open[savedIndex];
            open.RemoveAt(savedIndex);

            foreach (int d in open)
            {
                // Closing first lets the flood fill below see the maze as it would be without this
                // passage.
                SetOpen(c, d, false);

                // Flood fill of everything reachable from the neighbour without stepping through
                // c.
                var side = new HashSet<Vector2Int>();
                var stack = new Stack<Vector2Int>();
                stack.Push(c + Dirs[d]);
                side.Add(c + Dirs[d]);
                while (stack.Count > 0)
                {
                    var cur = stack.Pop();
                    for (int k = 0; k < 4; k++)
                    {
                        if (!IsOpen(cur, k)) continue;
                        var n = cur + Dirs[k];
                        if (n == c) continue;
                        if (side.Add(n)) stack.Push(n);
                    }
                }

                // If the cell still reaches that side through another passage,
                // nothing was cut off.
                bool cellOnSide = false;
                for (int k = 0; k < 4 && !cellOnSide; k++)
                    if (IsOpen(c, k) && side.Contains(c + Dirs[k])) cellOnSide = true;
                if (cellOnSide) continue;

                // Every pair of a side cell and an outside neighbour here is a closed wall, since
                // an open one would have put the neighbour in the side; only walls inside one
                // region and not touching an untouchable cell are eligible.
                var borders = new List<(Vector2Int cell, int dir)>();
                foreach (var p in side)
                    for (int k = 0; k < 4; k++)
                    {
                        var n = p + Dirs[k];
                        if (InBounds(n) && n != c && !side.Contains(n)
                            && region[n.x, n.y] == region[p.x, p.y]
                            && (untouchable == null || !(untouchable(n) || untouchable(p))))
                            borders.Add((p, k));
                    }
                // With no eligible wall this passage is reopened and the call fails, but passages
                // handled earlier in this call stay closed with their replacement openings.
                if (borders.Count == 0) { SetOpen(c, d, true); return false; }

                var pick = borders[rng.Next(borders.Count)];
                // One new opening reconnects the side, keeping a perfect maze a tree with the same
                // cells reachable.
                Open(pick.cell, pick.dir);
            }

            // An isolated cell also loses the passage kept so far.
            if (!keepOne) SetOpen(c, saved, false);
            return true;
        }

        // ---------- assembling a labyrinth from several regions ----------

        public int OpenCount(Vector2Int c)
        {
            int n = 0;
            for (int d = 0; d < 4; d++) if (IsOpen(c, d)) n++;
            return n;
        }

        /// <summary>Growing tree over the whole grid. The newest-first share (`newestBias`)
        /// keeps the structure longer and less branchy the higher it is.</summary>
        public static Maze GenerateGrowingTree(int width, int height, System.Random rng, double newestBias)
        {
            // Same growing tree as GenerateInRegions without the region test, so every cell ends
            // up in one perfect maze.
            var maze = new Maze(width, height);
            var seen = new bool[width, height];
            var cells = new List<Vector2Int>();
            var first = new Vector2Int(rng.Next(width), rng.Next(height));
            seen[first.x, first.y] = true;
            cells.Add(first);
            var free = new List<int>(4);

            while (cells.Count > 0)
            {
                int i = rng.NextDouble() < newestBias ? cells.Count - 1 : rng.Next(cells.Count);
                var c = cells[i];
                free.Clear();
                for (int d = 0; d < 4; d++)
                {
                    var n = c + Dirs[d];
                    if (maze.InBounds(n) && !seen[n.x, n.y]) free.Add(d);
                }
                // A cell with no unvisited neighbours is finished and leaves the list; the loop
                // ends once all cells are finished.
                if (free.Count == 0) { cells.RemoveAt(i); continue; }
                int dir = free[rng.Next(free.Count)];
                var next = c + Dirs[dir];
                maze.Open(c, dir);
                seen[next.x, next.y] = true;
                cells.Add(next);
            }
            return maze;
        }

        /// <summary>Generates several growing-tree candidates and keeps the one whose
        /// solution is longest and has the most branching hanging off it.</summary>
        public static Maze GenerateInteresting(int size, System.Random rng, out Vector2Int start, out Vector2Int goal)
        {
            Maze best = null;
            float bestScore = float.MinValue;
            goal = start = Vector2Int.zero;

            // Fewer candidates on bigger grids: 14 up to size 20, 8 up to 30, otherwise 5.
            int attemptCount = size <= 20 ? 14 : size <= 30 ? 8 : 5;
            for (int attempt = 0; attempt < attemptCount; attempt++)
            {
                // Each candidate draws its own bias in [0.55, 0.95), so candidates range from
                // branchy to corridor-like.
                var maze = GenerateGrowingTree(size, size, rng, 0.55 + rng.NextDouble() * 0.4);
                // The cell farthest from a random cell lies at one end of a longest path in a
                // tree; b, farthest from a, is the other end, and needed is that longest distance.
                var a = maze.Farthest(new Vector2Int(rng.Next(size), rng.Next(size)));
                var da = maze.Distances(a);
                var b = maze.Farthest(a);
                float needed = da[b.x, b.y];
                // Try several dead ends far from the start as goal candidates.
                for (int pair = 0; pair < 10; pair++)
                {
                    Vector2Int goalCandidate = a;
                    for (int t = 0; t < 60; t++)
                    {
                        var c = new Vector2Int(rng.Next(size), rng.Next(size));
                        // A goal must be a dead end at least 60% of needed away from a; with
                        // needed = 50 the distance from a has to be 30 or more. Up to 60 random
                        // cells are tried.
                        if (da[c.x, c.y] < needed * 0.6f || maze.OpenCount(c) != 1) continue;
                        goalCandidate = c;
                        break;
                    }
                    // goalCandidate still equal to a means no cell passed in 60 tries.
                    if (goalCandidate == a) continue;

                    var main = maze.Path(a, goalCandidate);
                    // Side-arm weight plus 0.35 per cell on the route; the same maze may be scored
                    // for up to ten goals, and only the highest score across all attempts is kept.
                    float score = maze.BranchScore(main) + main.Count * 0.35f;
                    if (score > bestScore) { bestScore = score; best = maze; start = a; goal = goalCandidate; }
                }
            }

            // Only when no attempt found a valid goal: one maze with bias 0.75 and start and goal
            // at the two ends of a longest path.
            if (best == null)
            {
                best = GenerateGrowingTree(size, size, rng, 0.75);
                start = best.Farthest(Vector2Int.zero);
                goal = best.Farthest(start);
            }
            return best;
        }

        /// <summary>The one route between two cells of a connected maze.</summary>
        public List<Vector2Int> Path(Vector2Int a, Vector2Int b)
        {
            // Distances are measured from b, so walking from a to any neighbour one step nearer
            // always moves toward b.
            var dist = Distances(b);
            var p = new List<Vector2Int> { a };
            var c = a;
            // If a cannot reach b its distance is -1, the loop never runs and the result is just
            // [a].
            while (c != b && dist[c.x, c.y] > 0)
            {
                for (int d = 0; d < 4; d++)
                {
                    if (!IsOpen(c, d)) continue;
                    var n = c + Dirs[d];
                    if (dist[n.x, n.y] != dist[c.x, c.y] - 1) continue;
                    c = n;
                    break;
                }
                p.Add(c);
            }
            return p;
        }

        /// <summary>Sum over the side arms hanging off a path, each weighted by its
        /// capped size, showing how much the maze forks along that path.</summary>
        public float BranchScore(List<Vector2Int> path)
        {
            // Path cells act as walls for the flood fills below, so each arm only counts cells off
            // the route.
            var onPath = new HashSet<Vector2Int>(path);
            var counted = new HashSet<Vector2Int>();
            var stack = new Stack<Vector2Int>();
            float sum = 0;
            foreach (var c in path)
                for (int d = 0; d < 4; d++)
                {
                    if (!IsOpen(c, d)) continue;
                    var n = c + Dirs[d];
                    // counted stops a region from being scored twice when it touches the path at
                    // several points, as can happen in a braided maze.
                    if (onPath.Contains(n) || counted.Contains(n)) continue;

                    int arm = 0;
                    stack.Push(n);
                    counted.Add(n);
                    while (stack.Count > 0)
                    {
                        var cur = stack.Pop();
                        arm++;
                        for (int k = 0; k < 4; k++)
                        {
                            if (!IsOpen(cur, k)) continue;
                            var m = cur + Dirs[k];
                            if (!onPath.Contains(m) && counted.Add(m)) stack.Push(m);
                        }
                    }
                    // Capping at 80 and raising to 0.75 favours many medium arms over one huge
                    // one: an arm of 16 cells adds 8, while any arm of 80 or more adds about
                    // 26.75.
                    sum += Mathf.Pow(Mathf.Min(arm, 80), 0.75f);
                }
            return sum;
        }

        /// <summary>Opens walls to turn the perfect maze into a braided one with loops.</summary>
        public void Braid(System.Random rng, double deadEndShare, double extraOpenings, Vector2Int? keepDeadEnd = null, int[,] region = null)
        {
            // Dead ends are collected before any change, so the loop below works from this
            // snapshot.
            var ends = new List<Vector2Int>();
            for (int x = 0; x < Width; x++)
                for (int y = 0; y < Height; y++)
                    if (OpenCount(new Vector2Int(x, y)) == 1) ends.Add(new Vector2Int(x, y));

            var free = new List<int>(4);
            foreach (var c in ends)
            {
                // Re-check: an earlier opening may have connected this dead end already.
                if (c == keepDeadEnd) continue;
                // deadEndShare is the chance a dead end is opened; 0 leaves all of them and 1
                // treats every one with a usable wall.
                if (OpenCount(c) != 1 || rng.NextDouble() > deadEndShare) continue;
                free.Clear();
                int outward = -1;
                for (int d = 0; d < 4; d++)
                {
                    var n = c + Dirs[d];
                    if (!InBounds(n) || IsOpen(c, d) || n == keepDeadEnd) continue;
                    if (region != null && region[n.x, n.y] != region[c.x, c.y]) continue;
                    free.Add(d);
                    // When several neighbours are dead ends, the last one in direction order is
                    // used.
                    if (OpenCount(n) == 1) outward = d;
                }
                if (free.Count == 0) continue;
                // Prefer a wall into another dead end, which removes two dead ends at once.
                Open(c, outward >= 0 ? outward : free[rng.Next(free.Count)]);
            }

            // Number of random tries, not of new loops: 30x30 with 0.02 gives 18 tries, and tries
            // that land on a border or an already open wall change nothing.
            int extra = (int)(Width * Height * extraOpenings);
            for (int i = 0; i < extra; i++)
            {
                var c = new Vector2Int(rng.Next(Width), rng.Next(Height));
                int d = rng.Next(4);
                var n = c + Dirs[d];
                if (!InBounds(n) || c == keepDeadEnd || n == keepDeadEnd) continue;
                if (region != null && region[n.x, n.y] != region[c.x, c.y]) continue;
                Open(c, d);
            }
        }

        /// <summary>
        /// Breadth-first search over open walls; each entry is the step count from from, or -1 for
        /// cells it cannot reach.
        /// </summary>
        public int[,] Distances(Vector2Int from)
        {
            var dist = new int[Width, Height];
            for (int x = 0; x < Width; x++)
                for (int y = 0; y < Height; y++) dist[x, y] = -1;
            var queue = new Queue<Vector2Int>();
            dist[from.x, from.y] = 0;
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                for (int d = 0; d < 4; d++)
                {
                    if (!IsOpen(c, d)) continue;
                    var n = c + Dirs[d];
                    if (dist[n.x, n.y] >= 0) continue;
                    dist[n.x, n.y] = dist[c.x, c.y] + 1;
                    queue.Enqueue(n);
                }
            }
            return dist;
        }

        /// <summary>
        /// Ties keep the first cell in x-then-y order; when nothing else is reachable the result is
        /// from itself.
        /// </summary>
        public Vector2Int Farthest(Vector2Int from)
        {
            var dist = Distances(from);
            var best = from;
            for (int x = 0; x < Width; x++)
                for (int y = 0; y < Height; y++)
                    if (dist[x, y] > dist[best.x, best.y]) best = new Vector2Int(x, y);
            return best;
        }
    }
}
