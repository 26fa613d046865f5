/*
 * Builds a stack of maze floors for a player to cross from a start cell to a goal cell. Generate,
 * or GeneratePortal in portal mode, fills each floor's Maze and splits the floor into numbered
 * regions. Lifts (one cell shared by two stacked floors) join those regions, and in portal mode so
 * do holes with a linked landing on each side, until every region can be reached from the start. A
 * layout that fails to connect is rebuilt by a recursive call, up to 40 attempts, and after that
 * the leftover regions get plain passages. All placement steps share the pit, reserved and lift
 * sets through Untouchable, so later lifts, holes and white marks avoid cells that earlier steps
 * claimed. A breadth-first search over all floors then picks the goal, and Step, Distances and
 * FirstStep give callers the same lift-aware movement.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NewLabyrinth
{
    // A stack of maze floors. Every floor is cut into sections. Lifts join sections on
    // neighbouring floors. In portal mode, crossings over holes also join sections of one floor.
    public partial class Labyrinth
    {
        public readonly Maze[] Floors;
        public readonly int Size;
        /// <summary>
        /// One region map per floor, indexed [x, y], holding each cell's section or band number. It
        /// stays null when Generate takes the single-floor path.
        /// </summary>
        public int[][,] Regions { get; private set; }
        public Vector2Int Start { get; private set; }
        public Vector2Int Goal { get; private set; }
        /// <summary>
        /// Set to 0 on the single-floor path, to the top floor by GeneratePortal, and to the floor
        /// of the chosen dead end otherwise.
        /// </summary>
        public int GoalFloor { get; private set; }
        public int FloorCount => Floors.Length;

        // Holes, see-throughs, whites and crossings are facts about one floor, so they are
        // kept per floor. Lifts are the exception: one vertical pair connects two floors.
        public readonly List<Crossing> Crossings = new List<Crossing>();
        /// <summary>
        /// Hole cells, plus any cell that Reconnect could not reopen. Untouchable keeps later
        /// lifts, holes and passages off them.
        /// </summary>
        private readonly HashSet<Node> pits = new HashSet<Node>();
        /// <summary>
        /// Walls on both sides of each hole, keyed by floor and Maze.WallKey; each crossing adds
        /// two.
        /// </summary>
        private readonly HashSet<(int, Vector3Int)> seeThrough = new HashSet<(int, Vector3Int)>();
        /// <summary>
        /// Keyed by floor and (x, y, dir), with the direction packed into z. It holds the far end
        /// of each crossing's run and the dead ends chosen by PlaceWhiteDeadEnds. Being a set, a
        /// mark added twice counts once.
        /// </summary>
        private readonly HashSet<(int, Vector3Int)> white = new HashSet<(int, Vector3Int)>();
        /// <summary>
        /// Cells claimed by crossings: the hole, the straight run beyond it, and the near landing
        /// with the two cells behind it. Later placements must leave these cells alone.
        /// </summary>
        private readonly HashSet<Node> reserved = new HashSet<Node>();
        /// <summary>
        /// The subset of white that marks crossing ends, so that GeneratePortal can require each
        /// band to have a white of its own apart from these.
        /// </summary>
        private readonly HashSet<(int, Vector3Int)> crossingWhite = new HashSet<(int, Vector3Int)>();
        /// <summary>
        /// Stored in both directions, A to B and B to A. Distances treats each pair as a single
        /// step that also counts as one ride.
        /// </summary>
        private readonly Dictionary<Node, Node> crossLink = new Dictionary<Node, Node>();
        /// <summary>
        /// Each entry joins floors Lower and Lower + 1 at the same cell.
        /// </summary>
        public readonly List<(Vector2Int Cell, int Lower)> Lifts = new List<(Vector2Int, int)>();
        /// <summary>
        /// Holds both ends of every lift, each mapped to the other floor, so a lookup from either
        /// floor finds its partner.
        /// </summary>
        private readonly Dictionary<Node, int> liftTarget = new Dictionary<Node, int>();

        // A hole in one floor, with a landing on each side of it. The two landings are
        // linked to each other.
        public struct Crossing
        {
            public int Floor;          // floor of the crossing
            public Vector2Int A;       // landing before the hole
            public Vector2Int Pit;     // the hole cell
            public Vector2Int B;       // landing beyond the hole
            public int Dir;            // direction from A to B
        }

        /// <summary>
        /// Floors starts as an array of nulls; the generators fill every slot before returning.
        /// </summary>
        private Labyrinth(int size, int floors)
        {
            Size = size;
            Floors = new Maze[floors];
        }

        public bool LiftTarget(int floor, Vector2Int cell, out int other) => liftTarget.TryGetValue(new Node(cell, floor), out other);
        public bool IsLift(int floor, Vector2Int cell) => liftTarget.ContainsKey(new Node(cell, floor));
        public bool IsPit(int floor, Vector2Int c) => pits.Contains(new Node(c, floor));
        public bool IsSeeThrough(int floor, Vector3Int wallKey) => seeThrough.Contains((floor, wallKey));
        public bool IsWhite(int floor, Vector2Int c, int dir) => white.Contains((floor, new Vector3Int(c.x, c.y, dir)));

        /// <summary>
        /// Scans every pit on every floor, so the cost grows with the total pit count. Cells that
        /// Reconnect turned into pits are included.
        /// </summary>
        public List<Vector2Int> PitsOn(int floor)
        {
            var result = new List<Vector2Int>();
            foreach (var p in pits) if (p.Floor == floor) result.Add(p.Cell);
            return result;
        }

        public List<Vector3Int> SeeThroughOn(int floor)
        {
            var result = new List<Vector3Int>();
            foreach (var (f, key) in seeThrough) if (f == floor) result.Add(key);
            return result;
        }

        /// The number of sections each floor is cut into: one, plus one for every ten cells
        /// of size.
        public static int SectionsPerFloor(int size) => 1 + size / 10;

        /// <param name="horror">
        /// Braids every floor and starts the player at a cell away from the centre.
        /// </param>
        public static Labyrinth Generate(int size, int floorCount, bool horror, System.Random rng,
            bool portal = false, bool tron = false, int attempt = 0)
        {
            // Portal mode is built entirely by GeneratePortal, which keeps its own retry counter.
            if (portal) return GeneratePortal(size, floorCount, rng, attempt);

            // A floorCount of zero or less still gives one floor.
            var labyrinth = new Labyrinth(size, Mathf.Max(1, floorCount));
            double deadEndShare = tron ? 0.92 : 0.85;
            double extraOpenings = tron ? 0.01 : 0.02;

            // A single floor needs no sections and no lifts.
            if (labyrinth.FloorCount == 1 && !portal)
            {
                labyrinth.Floors[0] = Maze.GenerateInteresting(size, rng, out var start, out var goal);
                if (tron) labyrinth.Floors[0].Braid(rng, deadEndShare, extraOpenings, goal);
                if (horror)
                {
                    labyrinth.Floors[0].Braid(rng, deadEndShare, extraOpenings);
                    // Horror replaces the start and goal from GenerateInteresting. The goal is
                    // then measured on the braided floor, so it stays a dead end after braiding.
                    start = OuterCell(labyrinth.Floors[0], size, rng);
                    goal = FarDeadEnd(labyrinth.Floors[0], start, rng);
                }
                labyrinth.Start = start;
                labyrinth.Goal = goal;
                labyrinth.GoalFloor = 0;
                return labyrinth;
            }

            int sections = portal
                ? Mathf.Max(2, SectionsPerFloor(size))
                : SectionsPerFloor(size);
            // Flattens (floor, region) into one number for the reached set. With 3 sections,
            // region 1 on floor 2 becomes 2 * 3 + 1 = 7.
            int index(int floor, int region) => floor * sections + region;
            var regions = new int[labyrinth.FloorCount][,];
            labyrinth.Regions = regions;
            for (int floor = 0; floor < labyrinth.FloorCount; floor++)
            {
                // Each floor gets its own random partition, so sections on stacked floors need not
                // line up. Lifts are therefore placed at cells where they overlap.
                regions[floor] = Maze.Partition(size, sections, rng);
                // The last argument is drawn uniformly from [0.55, 0.90) for each floor.
                labyrinth.Floors[floor] = Maze.GenerateInRegions(size, regions[floor], sections, rng, 0.55 + 0.35 * rng.NextDouble());
                if (horror || tron) labyrinth.Floors[floor].Braid(rng, deadEndShare, extraOpenings, region: regions[floor]);
            }

            // Outside horror mode, the start is the cell farthest from a random cell on floor 0.
            labyrinth.Start = horror
                ? OuterCell(labyrinth.Floors[0], size, rng)
                : labyrinth.Floors[0].Farthest(new Vector2Int(rng.Next(size), rng.Next(size)));

            // reached holds flattened section indices. Only the start's section is reached at
            // first.
            var reached = new HashSet<int> { index(0, regions[0][labyrinth.Start.x, labyrinth.Start.y]) };
            int target = labyrinth.FloorCount * sections;

            // The step budget is 20 per section. For example, 2 floors with 3 sections give target
            // 6 and 120 steps, and the loop stops early once all 6 sections are reached.
            for (int step = 0; step < target * 20 && reached.Count < target; step++)
            {
                if (portal && labyrinth.HoleOptions(regions, sections, reached) is var holes && holes.Count > 0
                    && (labyrinth.FloorCount == 1 || rng.NextDouble() < 0.6)
                    && labyrinth.TryPlaceHole(holes, regions, rng))
                {
                    var last = labyrinth.Crossings[labyrinth.Crossings.Count - 1];
                    reached.Add(index(last.Floor, regions[last.Floor][last.B.x, last.B.y]));
                    continue;
                }
                else if (portal && labyrinth.FloorCount == 1)
                {
                    continue;
                }

                // Candidates are cells where exactly one of the two stacked sections is reached,
                // so a lift placed there always adds a new section to reached.
                var liftOptions = new List<(Vector2Int cell, int lower)>();
                for (int floor = 0; floor < labyrinth.FloorCount - 1; floor++)
                    for (int x = 0; x < size; x++)
                        for (int y = 0; y < size; y++)
                            if (reached.Contains(index(floor, regions[floor][x, y])) != reached.Contains(index(floor + 1, regions[floor + 1][x, y])))
                                liftOptions.Add((new Vector2Int(x, y), floor));
                // No candidate means no unreached section sits under or over a reached one. That
                // layout can only end in the retry below.
                if (liftOptions.Count == 0) break;
                // A failed placement is not final: the next step rebuilds the candidate list and
                // tries again.
                if (labyrinth.TryPlaceLift(liftOptions, regions, rng))
                {
                    var lift = labyrinth.Lifts[labyrinth.Lifts.Count - 1];
                    reached.Add(index(lift.Lower, regions[lift.Lower][lift.Cell.x, lift.Cell.y]));
                    // One of these two sections is already reached, and the set ignores the
                    // duplicate.
                    reached.Add(index(lift.Lower + 1, regions[lift.Lower + 1][lift.Cell.x, lift.Cell.y]));
                }
            }

            // A layout that leaves a section unreached is generated again; after many
            // attempts the leftover sections are joined by plain passages instead.
            if (reached.Count < target)
            {
                // The retry keeps drawing from the same rng, so each attempt builds a different
                // layout. From attempt 40 on, the current layout is kept.
                if (attempt < 40) return Generate(size, floorCount, horror, rng, portal, tron, attempt + 1);
                labyrinth.JoinLeftovers(regions, sections, reached);
            }

            // Extra lifts beyond those that connect the sections, one per three sections with at
            // least one. For example, 3 floors of 3 sections get 3 tries. A single floor gets
            // none.
            int possibleLifts = labyrinth.FloorCount > 1 ? Mathf.Max(1, target / 3) : 0;
            for (int i = 0; i < possibleLifts; i++)
            {
                var options = new List<(Vector2Int cell, int lower)>();
                // There are 400 random candidates, which may repeat. TryPlaceLift filters them
                // with CanPlaceLift, and its result is ignored because these lifts are optional.
                for (int attempts = 0; attempts < 400; attempts++)
                    options.Add((new Vector2Int(rng.Next(size), rng.Next(size)), rng.Next(labyrinth.FloorCount - 1)));
                labyrinth.TryPlaceLift(options, regions, rng);
            }

            if (portal) labyrinth.PlaceWhiteDeadEnds(regions, sections, rng);

            // The goal is a far dead end, preferably one whose shortest route rides at least
            // a couple of lifts or crossings.
            int[] dist = labyrinth.Distances(new Node(labyrinth.Start, 0), out _, out int[] rides);
            int best = 0;
            int maxRides = 0;
            var deadEnds = new List<(Node node, int d, int r)>();
            for (int floor = 0; floor < labyrinth.FloorCount; floor++)
                for (int x = 0; x < size; x++)
                    for (int y = 0; y < size; y++)
                    {
                        var c = new Node(new Vector2Int(x, y), floor);
                        int d = labyrinth.DistanceAt(dist, c);
                        // This skips the start (distance 0), unreached cells (-1), lift and pit
                        // cells, and any cell that does not have exactly one opening.
                        if (d <= 0 || labyrinth.IsLift(floor, c.Cell) || labyrinth.IsPit(floor, c.Cell) || labyrinth.Floors[floor].OpenCount(c.Cell) != 1)
                            continue;
                        int r = labyrinth.DistanceAt(rides, c);
                        deadEnds.Add((c, d, r));
                        best = Mathf.Max(best, d);
                        maxRides = Mathf.Max(maxRides, r);
                    }
            // Routes must ride at least two lifts or crossings, unless no dead end rides that
            // many. For example, a maxRides of 1 lowers the bar to 1.
            int minRides = Mathf.Min(2, maxRides);
            // A dead end qualifies if it rides enough and lies within 85% of the longest dead-end
            // distance. With best = 100 and minRides = 2, a dead end at 90 with 2 rides qualifies,
            // but one at 100 with 1 ride does not.
            var far = deadEnds.FindAll(e => e.r >= minRides && e.d >= best * 0.85f);
            // When every far dead end rides too little, the 85% bar is measured again from the
            // farthest dead end that does ride enough.
            if (far.Count == 0)
            {
                int bestWithRides = 0;
                foreach (var e in deadEnds)
                    if (e.r >= minRides)
                        bestWithRides = Mathf.Max(bestWithRides, e.d);
                far = deadEnds.FindAll(e => e.r >= minRides && e.d >= bestWithRides * 0.85f);
            }
            // With no dead end left, the goal is the farthest cell on floor 0.
            var goalNode = far.Count > 0 ? far[rng.Next(far.Count)].node : new Node(labyrinth.Floors[0].Farthest(labyrinth.Start), 0);
            labyrinth.Goal = goalNode.Cell;
            labyrinth.GoalFloor = goalNode.Floor;
            return labyrinth;
        }

        // Cells where a hole would join a reached region on one side to an unreached region
        // on the other.
        private List<(int floor, Vector2Int a, int dir)> HoleOptions(int[][,] regions, int sections, HashSet<int> reached)
        {
            var options = new List<(int, Vector2Int, int)>();
            for (int floor = 0; floor < FloorCount; floor++)
            {
                var region = regions[floor];
                for (int x = 0; x < Size; x++)
                    for (int y = 0; y < Size; y++)
                    {
                        var c = new Vector2Int(x, y);
                        if (Untouchable(floor, c)) continue;
                        // The start cell on floor 0 never becomes a hole.
                        if (floor == 0 && c == Start) continue;
                        for (int dir = 0; dir < 4; dir++)
                        {
                            // c is the would-be hole, and a and b are its neighbours on opposite
                            // sides along dir. Both must be in bounds and lie in different
                            // regions.
                            var a = c - Maze.Dirs[dir];
                            var b = c + Maze.Dirs[dir];
                            if (!Floors[floor].InBounds(a) || !Floors[floor].InBounds(b) || region[a.x, a.y] == region[b.x, b.y])
                                continue;
                            bool aReached = reached.Contains(floor * sections + region[a.x, a.y]);
                            bool bReached = reached.Contains(floor * sections + region[b.x, b.y]);
                            // Only the reached-to-unreached direction is listed. If b's side were
                            // the reached one, the same cell appears again with the opposite dir.
                            if (aReached && !bReached) options.Add((floor, c, dir));
                        }
                    }
            }
            return options;
        }

        /// <summary>
        /// Isolates a cell as a hole between two landings. The corridor behind the near landing
        /// and the run beyond the far landing are reserved, and the end of that run is marked
        /// white.
        /// </summary>
        private bool TryPlaceHole(List<(int floor, Vector2Int a, int dir)> options, int[][,] regions, System.Random rng)
        {
            // Each tried option is removed from the caller's list whether it succeeds or not.
            // GeneratePortal therefore draws from a shrinking list across its repeated calls.
            for (int attempt = 0; attempt < 24 && options.Count > 0; attempt++)
            {
                int i = rng.Next(options.Count);
                var (floor, c, dir) = options[i];
                options.RemoveAt(i);
                var maze = Floors[floor];
                var a = c - Maze.Dirs[dir];
                var b = c + Maze.Dirs[dir];
                if (Untouchable(floor, c) || Untouchable(floor, a) || Untouchable(floor, b)) continue;
                if (floor == 0 && (a == Start || b == Start)) continue;
                // Untouchable is passed along as a predicate. When Isolate returns false, the
                // option is dropped without further changes here.
                if (!maze.Isolate(c, regions[floor], rng, d => Untouchable(floor, d)))
                    continue;
                // endB follows the straight open run from b in dir and ends on its last cell. The
                // crossing's white mark is placed there.
                var endB = b;
                while (maze.IsOpen(endB, dir)) endB += Maze.Dirs[dir];
                // The near landing and the cell behind it must both open backwards, and no
                // lift may stand at the far end or behind the near landing.
                var opp = (dir + 2) % 4;
                // cap is the cell behind the near landing. The lift check also reaches one cell
                // further back.
                var cap = a - Maze.Dirs[dir];
                if (!maze.IsOpen(a, opp) || !maze.IsOpen(cap, opp)
                    || IsLift(floor, endB) || IsLift(floor, cap) || IsLift(floor, cap - Maze.Dirs[dir]))
                {
                    // A rejected hole is reopened towards its own region so that it does not stay
                    // sealed. Reconnect makes it a pit only if no neighbour qualifies.
                    Reconnect(floor, c, regions[floor], rng);
                    continue;
                }

                pits.Add(new Node(c, floor));
                seeThrough.Add((floor, Maze.WallKey(a, dir)));   // the wall the hole is made through
                seeThrough.Add((floor, Maze.WallKey(c, dir)));   // and the wall on its far side
                white.Add((floor, new Vector3Int(endB.x, endB.y, dir)));
                crossingWhite.Add((floor, new Vector3Int(endB.x, endB.y, dir)));

                // This reserves the hole, every cell from b to endB, and a together with a −
                // Dirs[dir] and a − 2·Dirs[dir]. Later lifts, holes, joins and white dead ends
                // then avoid the approach and the landing run.
                reserved.Add(new Node(c, floor));
                for (var q = b; ; q += Maze.Dirs[dir])
                {
                    reserved.Add(new Node(q, floor));
                    if (q == endB) break;
                }
                for (int k = 0; k <= 2; k++) reserved.Add(new Node(a - Maze.Dirs[dir] * k, floor));

                // Linking the landings in both directions lets Distances reach either landing from
                // the other in one step.
                crossLink[new Node(a, floor)] = new Node(b, floor);
                crossLink[new Node(b, floor)] = new Node(a, floor);
                Crossings.Add(new Crossing { Floor = floor, A = a, Pit = c, B = b, Dir = dir });
                return true;
            }
            return false;
        }

        public static int PortalHolesPerFloor(int size) => size / 10 + 1;

        /// <summary>
        /// Every floor is cut into parallel bands. Holes lead from each band into the next.
        /// A lift leads from the last band of a floor into the first band of the floor above.
        /// The goal is a far dead end in the last band of the top floor.
        /// </summary>
        private static Labyrinth GeneratePortal(int size, int floorCount, System.Random rng, int attempt)
        {
            var labyrinth = new Labyrinth(size, Mathf.Max(1, floorCount));
            // One band more than there are holes per floor. For example, size 25 gives 25 / 10 + 1
            // = 3 holes and 4 bands.
            int bands = PortalHolesPerFloor(size) + 1;
            var regions = new int[labyrinth.FloorCount][,];
            labyrinth.Regions = regions;
            // All floors share one orientation, and odd floors are reversed. As a result the first
            // band of each floor lies over the last band of the floor below, which is where the
            // lift goes.
            bool firstVertical = rng.Next(2) == 0;
            for (int floor = 0; floor < labyrinth.FloorCount; floor++)
            {
                regions[floor] = Bands(size, bands, firstVertical, reversed: floor % 2 == 1);
                labyrinth.Floors[floor] = Maze.GenerateInRegions(size, regions[floor], bands, rng, 0.55 + 0.35 * rng.NextDouble());
            }
            var start = new Vector2Int(rng.Next(size), rng.Next(size));
            // Looks for a seed cell in band 0 for up to 200 draws. The start is then the cell
            // farthest from that seed.
            for (int attempts = 0; attempts < 200 && regions[0][start.x, start.y] != 0; attempts++)
                start = new Vector2Int(rng.Next(size), rng.Next(size));
            labyrinth.Start = labyrinth.Floors[0].Farthest(start);
            bool opened = true;
            // The first failed hole or lift clears opened, which stops all further placement and
            // leads to the retry below.
            for (int floor = 0; floor < labyrinth.FloorCount && opened; floor++)
            {
                for (int band = 0; band < bands - 1 && opened; band++)
                {
                    // With only the current band marked reached, HoleOptions lists holes leaving
                    // it. RemoveAll keeps only those whose far landing, h.a + Dirs[h.dir], lands
                    // in the next band.
                    var holes = labyrinth.HoleOptions(regions, bands, new HashSet<int> { floor * bands + band });
                    holes.RemoveAll(h =>
                    {
                        var away = h.a + Maze.Dirs[h.dir];
                        return regions[h.floor][away.x, away.y] != band + 1;
                    });
                    bool made = false;
                    // Up to 6 calls, each of which may try up to 24 options from the shrinking
                    // list.
                    for (int tries = 0; tries < 6 && !made && holes.Count > 0; tries++)
                        made = labyrinth.TryPlaceHole(holes, regions, rng);
                    if (!made) opened = false;
                }
                // Every floor but the top one needs a lift into the floor above.
                if (opened && floor != labyrinth.FloorCount - 1)
                {
                    var options = new List<(Vector2Int cell, int lower)>();
                    for (int x = 0; x < size; x++)
                        for (int y = 0; y < size; y++)
                            if (regions[floor][x, y] == bands - 1 && regions[floor + 1][x, y] == 0)
                                options.Add((new Vector2Int(x, y), floor));
                    // Candidates are cells where this floor's last band overlaps band 0 of the
                    // floor above.
                    if (!labyrinth.TryPlaceLift(options, regions, rng)) opened = false;
                }
            }
            if (!opened)
            {
                if (attempt < 40) return GeneratePortal(size, floorCount, rng, attempt + 1);
                // After 40 failed attempts the layout is kept, and JoinLeftovers starts with band
                // 0 of floor 0 as the only reached section.
                labyrinth.JoinLeftovers(regions, bands, new HashSet<int> { 0 });
            }

            labyrinth.PlaceWhiteDeadEnds(regions, bands, rng);

            // Every band but the last needs a white of its own, apart from the ends of
            // crossings; otherwise the layout is generated again.
            for (int floor = 0; floor < labyrinth.FloorCount; floor++)
                for (int band = 0; band < bands - 1; band++)
                {
                    bool ok = false;
                    // A white counts only if it lies in this band and is not the end of a
                    // crossing.
                    foreach (var (f, key) in labyrinth.white)
                    {
                        if (f != floor) continue;
                        if (regions[floor][key.x, key.y] == band && !labyrinth.crossingWhite.Contains((f, key))) { ok = true; break; }
                    }
                    // From attempt 40 on, a band without such a white no longer forces a rebuild.
                    if (!ok && attempt < 40) return GeneratePortal(size, floorCount, rng, attempt + 1);
                }

            int top = labyrinth.FloorCount - 1;
            int[] dist = labyrinth.Distances(new Node(labyrinth.Start, 0), out _);
            // Candidates are dead ends in the last band of the top floor that are reached from the
            // start and are neither lift nor pit.
            int best = -1;
            var candidates = new List<(Vector2Int c, int d)>();
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                {
                    var c = new Vector2Int(x, y);
                    if (regions[top][x, y] != bands - 1 || labyrinth.IsLift(top, c) || labyrinth.IsPit(top, c) || labyrinth.Floors[top].OpenCount(c) != 1) continue;
                    int d = labyrinth.DistanceAt(dist, new Node(c, top));
                    if (d <= 0) continue;
                    candidates.Add((c, d));
                    best = Mathf.Max(best, d);
                }
            // The 80% bar: with best = 50, any candidate at distance 40 or more qualifies.
            var far = candidates.FindAll(e => e.d >= best * 0.8f);
            // With no candidate, the goal is the top-floor cell farthest from the start's
            // coordinates.
            labyrinth.Goal = far.Count > 0 ? far[rng.Next(far.Count)].c : labyrinth.Floors[top].Farthest(labyrinth.Start);
            labyrinth.GoalFloor = top;
            return labyrinth;
        }

        /// A floor cut into `count` parallel bands; when the size does not divide evenly the
        /// first bands are one cell wider.
        private static int[,] Bands(int size, int count, bool vertical, bool reversed)
        {
            int[] widths = new int[count];
            for (int band = 0; band < count; band++) widths[band] = size / count;
            // Any remainder widens the first bands by one cell each. For size 10 and 3 bands, the
            // widths become 4, 3, 3.
            for (int extra = 0; extra < size % count; extra++) widths[extra]++;
            var region = new int[size, size];
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                {
                    int position = vertical ? x : y;
                    if (reversed) position = size - 1 - position;
                    int band = 0;
                    int edge = widths[0];
                    while (position >= edge && band < count - 1) edge += widths[++band];
                    region[x, y] = band;
                }
            return region;
        }

        /// <summary>
        /// Opens a plain passage from every unreached section into a reached neighbour, for
        /// when no layout attempt managed to connect them.
        /// </summary>
        private void JoinLeftovers(int[][,] regions, int sections, HashSet<int> reached)
        {
            // Sweeps repeat because joining one section can make the cells of a neighbouring
            // section eligible. The loop ends on the first sweep that joins nothing.
            bool joined = true;
            while (joined)
            {
                joined = false;
                for (int floor = 0; floor < FloorCount; floor++)
                    for (int x = 0; x < Size; x++)
                        for (int y = 0; y < Size; y++)
                        {
                            var c = new Vector2Int(x, y);
                            int index = floor * sections + regions[floor][x, y];
                            // Once one cell of a section is joined, its index is reached, so its
                            // other cells are skipped. Each section therefore gets one passage.
                            if (reached.Contains(index) || Untouchable(floor, c)) continue;
                            for (int dir = 0; dir < 4; dir++)
                            {
                                var d = c + Maze.Dirs[dir];
                                // Only neighbours on the same floor are considered. An unreached
                                // section with no reached neighbour on its floor stays unjoined.
                                if (Floors[floor].InBounds(d) && !Untouchable(floor, d) && reached.Contains(floor * sections + regions[floor][d.x, d.y]))
                                {
                                    Floors[floor].SetPassage(c, dir, true);
                                    reached.Add(index);
                                    joined = true;
                                    break;
                                }
                            }
                        }
            }
            // The warning is logged on every call, even if the sweeps joined nothing.
            UnityEngine.Debug.LogWarning("[Labyrinth] Joined a section with a plain passage after many layout attempts.");
        }

        /// Reopens an isolated cell towards a free neighbour in its own region, or leaves it
        /// as a pit when there is none.
        private void Reconnect(int f, Vector2Int p, int[,] region, System.Random rng)
        {
            // A random starting direction, stepped round all four, so that no direction is always
            // tried first.
            int start = rng.Next(4);
            for (int k = 0; k < 4; k++)
            {
                int dir = (start + k) % 4;
                var q = p + Maze.Dirs[dir];
                if (Floors[f].InBounds(q) && region[q.x, q.y] == region[p.x, p.y] && !Untouchable(f, q))
                {
                    Floors[f].SetPassage(p, dir, true);
                    return;
                }
            }
            // With no in-region, free neighbour, the sealed cell is recorded as a pit, which makes
            // it untouchable from then on.
            pits.Add(new Node(p, f));
        }

        /// <summary>Marks dead ends white: one in each section where possible, up to Size per floor.</summary>
        private void PlaceWhiteDeadEnds(int[][,] regions, int sections, System.Random rng)
        {
            for (int f = 0; f < FloorCount; f++)
            {
                var maze = Floors[f];
                var halls = new List<(Vector2Int cell, int dir)>[sections];
                for (int k = 0; k < sections; k++)
                    halls[k] = new List<(Vector2Int, int)>();
                for (int x = 0; x < Size; x++)
                    for (int y = 0; y < Size; y++)
                    {
                        var c = new Vector2Int(x, y);
                        // Lift, pit and reserved cells are never marked, even when they are dead
                        // ends.
                        if (IsLift(f, c) || pits.Contains(new Node(c, f)) || reserved.Contains(new Node(c, f))) continue;
                        if (maze.OpenCount(c) == 1)
                        {
                            int dir = 0;
                            // Finds the single open side of the dead end. The stored direction is
                            // its opposite, the back wall: open side 1 gives (1 + 2) % 4 = 3.
                            for (int d = 0; d < 4; d++) if (maze.IsOpen(c, d)) dir = d;
                            halls[regions[f][x, y]].Add((c, (dir + 2) % 4));
                        }
                    }
                // The budget is Size marks per floor, shared between the per-section picks and the
                // fill below.
                int wanted = Size;
                var rest = new List<(Vector2Int, int)>();
                // First, one random dead end per section that has any. The rest go into a shared
                // pool.
                foreach (var h in halls)
                {
                    if (h.Count == 0) continue;
                    int pick = rng.Next(h.Count);
                    var (p, dir) = h[pick];
                    white.Add((f, new Vector3Int(p.x, p.y, dir)));
                    wanted--;
                    h.RemoveAt(pick);
                    rest.AddRange(h);
                }

                while (wanted > 0 && rest.Count > 0)
                {
                    int pick = rng.Next(rest.Count);
                    var (p, dir) = rest[pick];
                    rest.RemoveAt(pick);
                    // Add returns false for a mark that is already white, such as a crossing end,
                    // so a duplicate does not use up the budget.
                    if (white.Add((f, new Vector3Int(p.x, p.y, dir)))) wanted--;
                }
            }
        }

        /// A random cell away from the centre of the floor, preferably a dead end.
        private static Vector2Int OuterCell(Maze maze, int size, System.Random rng)
        {
            float centre = (size - 1) * 0.5f;
            // Cells are kept only if their larger axis offset from the centre reaches 30% of the
            // size. For size 10 (centre 4.5, keep 3), cell (2, 5) with offset 2.5 is dropped and
            // cell (1, 5) with offset 3.5 is kept.
            float keep = size * 0.3f;
            var dead = new List<Vector2Int>();
            var open = new List<Vector2Int>();
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                {
                    var c = new Vector2Int(x, y);
                    if (Mathf.Max(Mathf.Abs(x - centre), Mathf.Abs(y - centre)) < keep) continue;
                    open.Add(c);
                    if (maze.OpenCount(c) == 1) dead.Add(c);
                }
            var pool = dead.Count > 0 ? dead : open;
            // Dead ends are preferred. An empty pool gives (0, 0).
            return pool.Count > 0 ? pool[rng.Next(pool.Count)] : new Vector2Int(0, 0);
        }

        private static Vector2Int FarDeadEnd(Maze maze, Vector2Int from, System.Random rng)
        {
            var dist = maze.Distances(from);
            int best = 0;
            var deadEnds = new List<(Vector2Int c, int d)>();
            for (int x = 0; x < maze.Width; x++)
                for (int y = 0; y < maze.Height; y++)
                {
                    var c = new Vector2Int(x, y);
                    // Skips the origin, cells with a non-positive distance, and any cell that does
                    // not have exactly one opening.
                    if (c == from || dist[x, y] <= 0 || maze.OpenCount(c) != 1) continue;
                    deadEnds.Add((c, dist[x, y]));
                    best = Mathf.Max(best, dist[x, y]);
                }
            // A looser bar than the multi-floor goal: dead ends within 70% of the farthest one
            // qualify. The fallback is the maze's farthest cell.
            var far = deadEnds.FindAll(e => e.d >= best * 0.7f);
            return far.Count > 0 ? far[rng.Next(far.Count)].c : maze.Farthest(from);
        }

        private bool TryPlaceLift(List<(Vector2Int cell, int lower)> options, int[][,] regions, System.Random rng)
        {
            // Of a few random candidates, the one farthest from the existing lifts is tried;
            // the lift cell is then made a dead end on both floors it joins.
            for (int attempt = 0; attempt < 12 && options.Count > 0; attempt++)
            {
                (Vector2Int cell, int lower) best = default;
                int bestGap = -1, bestIndex = -1;
                // The 24 probes may repeat. With no lifts yet, gap stays int.MaxValue, and the
                // strict > keeps the first valid probe.
                for (int probe = 0; probe < 24; probe++)
                {
                    int index = rng.Next(options.Count);
                    var option = options[index];
                    if (!CanPlaceLift(option.cell, option.lower)) continue;
                    int gap = int.MaxValue;
                    foreach (var l in Lifts) gap = Mathf.Min(gap, Mathf.Abs(l.Cell.x - option.cell.x) + Mathf.Abs(l.Cell.y - option.cell.y));
                    if (gap > bestGap) { bestGap = gap; bestIndex = index; best = option; }
                }
                // No valid probe in 24 draws ends the search, even if options remain.
                if (bestIndex < 0) return false;
                // The chosen option is removed, so a lift that fails to become a dead end is not
                // retried.
                options.RemoveAt(bestIndex);
                int f0 = best.lower, f1 = best.lower + 1;
                if (Floors[f0].MakeDeadEnd(best.cell, regions[f0], rng, c => Untouchable(f0, c))
                    && Floors[f1].MakeDeadEnd(best.cell, regions[f1], rng, c => Untouchable(f1, c)))
                {
                    Lifts.Add((best.cell, best.lower));
                    // Both ends are recorded, which lets Step and LiftTarget work from either
                    // floor.
                    liftTarget[new Node(best.cell, best.lower)] = best.lower + 1;
                    liftTarget[new Node(best.cell, best.lower + 1)] = best.lower;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Covers lifts on this floor, pits and reserved cells: everything a later placement must
        /// leave alone.
        /// </summary>
        private bool Untouchable(int floor, Vector2Int c) => IsLift(floor, c) || pits.Contains(new Node(c, floor)) || reserved.Contains(new Node(c, floor));

        // A lift may not stand on or beside another lift, on an untouchable cell, or next to
        // the start.
        private bool CanPlaceLift(Vector2Int c, int lower)
        {
            if (IsLift(lower, c) || IsLift(lower + 1, c)) return false;
            if (Untouchable(lower, c) || Untouchable(lower + 1, c)) return false;
            foreach (var d in Maze.Dirs)
                if (IsLift(lower, c + d) || IsLift(lower + 1, c + d)) return false;
            // The start is on floor 0, so only lifts joining floors 0 and 1 are kept off it and
            // its four neighbours.
            if (lower == 0 && Mathf.Abs(c.x - Start.x) + Mathf.Abs(c.y - Start.y) <= 1) return false;
            return true;
        }

        public Node Step(Node from, int dir)
        {
            var n = from.Cell + Maze.Dirs[dir];
            // Stepping onto a lift cell moves straight to the other floor at the same cell, so a
            // route never stops on the near end of a lift.
            return LiftTarget(from.Floor, n, out int other) ? new Node(n, other) : new Node(n, from.Floor);
        }

        public int[] Distances(Node from, out int max) => Distances(from, out max, out _);

        /// <summary>
        /// Like Distances, but also counts how many lifts or crossings each node's shortest
        /// route rides.
        /// </summary>
        public int[] Distances(Node from, out int max, out int[] rides)
        {
            // Both arrays are flattened through Index over every floor, and -1 in dist marks an
            // unvisited node.
            rides = new int[FloorCount * Size * Size];
            var dist = new int[FloorCount * Size * Size];
            for (int i = 0; i < dist.Length; i++) dist[i] = -1;
            var queue = new Queue<Node>();
            dist[Index(from)] = 0;
            queue.Enqueue(from);
            max = 0;
            while (queue.Count > 0)
            {
                var n = queue.Dequeue();
                int d = dist[Index(n)];
                max = Mathf.Max(max, d);
                var maze = Floors[n.Floor];
                for (int dir = 0; dir < 4; dir++)
                {
                    // Only open walls are followed. Step then applies any lift at the neighbour.
                    if (!maze.IsOpen(n.Cell, dir)) continue;
                    var m = Step(n, dir);
                    int index = Index(m);
                    if (dist[index] >= 0) continue;
                    dist[index] = d + 1;
                    // A ride is counted when the step changed floor, that is, when it passed
                    // through a lift.
                    rides[index] = rides[Index(n)] + (m.Floor == n.Floor ? 0 : 1);
                    queue.Enqueue(m);
                }
                // A crossing landing also reaches its partner in one step, which counts as a ride.
                if (crossLink.TryGetValue(n, out var across) && dist[Index(across)] < 0)
                {
                    dist[Index(across)] = d + 1;
                    rides[Index(across)] = rides[Index(n)] + 1;
                    queue.Enqueue(across);
                }
            }
            return dist;
        }

        /// <summary>
        /// Row-major per floor: with Size 10, floor 1 and cell (3, 4) give (1 * 10 + 4) * 10 + 3 =
        /// 143.
        /// </summary>
        private int Index(Node n) => (n.Floor * Size + n.Cell.y) * Size + n.Cell.x;

        public int DistanceAt(int[] dist, Node n) => dist[Index(n)];

        /// The first step of a shortest route between two nodes, or -1 if there is no route.
        public int FirstStep(Node from, Node to)
        {
            if (from.Equals(to)) return -1;
            int size = Size * Size;
            var first = new int[FloorCount * size];
            // -2 marks an unvisited node and -1 the origin. Every other entry holds the first
            // direction taken from the origin.
            for (int i = 0; i < first.Length; i++) first[i] = -2;
            var queue = new Queue<Node>();
            first[Index(from)] = -1;
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                var n = queue.Dequeue();
                var maze = Floors[n.Floor];
                for (int dir = 0; dir < 4; dir++)
                {
                    if (!maze.IsOpen(n.Cell, dir)) continue;
                    var m = Step(n, dir);
                    int index = Index(m);
                    if (first[index] != -2) continue;
                    // Neighbours of the origin record their own direction; every later node
                    // inherits the direction from the node it was reached from.
                    first[index] = from.Equals(n) ? dir : first[Index(n)];
                    // Breadth-first order means the first time the target is discovered it is on a
                    // shortest route. The search returns there without finishing.
                    if (m.Equals(to)) return first[index];
                    queue.Enqueue(m);
                }
            }
            // The queue emptied without reaching the target, so there is no route.
            return -1;
        }
    }
}
