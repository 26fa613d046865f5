/*
 * Runs the game one maze at a time. Restart stops any running loop, clears the level and starts
 * the Loop coroutine. Each pass of Loop calls BuildLevel to generate the labyrinth and its objects
 * under one level root, grows it out of the ground, then counts time each frame until a flag marks
 * the maze as solved, caught, out of time or trapped. It then reports the result and either stops
 * or sinks the maze and frees it with ClearLevel. Update and the public query methods
 * (OnPlayerArrived, IsBlocked, PortalExit, HasEventAt) read and change the same per-level state,
 * so they are only meaningful between BuildLevel and ClearLevel.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace NewLabyrinth
{
    /// <summary>
    /// The maze assembles out of the ground, a smiley hides at a dead end to
    /// find, and in horror mode a monster follows after a delay.
    /// </summary>
    public partial class MazeGame : MonoBehaviour
    {
        /// <summary>
        /// World units per grid cell; CellCenter multiplies by it, so cell (2,1) on floor 0 is
        /// centred at (7.5, 0, 4.5).
        /// </summary>
        public const float CellSize = 3f;
        /// <summary>
        /// Also the vertical spacing between floors: floor f sits at y = f * 2, and the lift beam
        /// spans two of these.
        /// </summary>
        public const float WallHeight = 2f;
        public const float EyeHeight = 1f;
        /// <summary>
        /// Passed to the floor and ceiling plane builders as the half-size of the opening cut for
        /// each lift.
        /// </summary>
        public const float LiftHoleHalf = 0.8f;
        /// <summary>
        /// Range of the horror-mode lift beacon, for both the retro light and the point light.
        /// </summary>
        private const float LiftBeaconRange = 14f;
        public const double RareWallChance = 0.001;
        /// <summary>
        /// Compared in Update against the distance from the monster to the player's feet, not to
        /// the camera.
        /// </summary>
        public const float CatchDistance = 1.2f;
        /// <summary>
        /// Seconds of running time in horror mode before the first monster spawn attempt.
        /// </summary>
        public const float MonsterDelay = 3f;
        /// <summary>
        /// Seconds between a Tron square being entered and its wall rising; IsBlocked already
        /// reports the square as blocked 1.2 s before that.
        /// </summary>
        public const float TronLockDelay = 4f;
        /// <summary>
        /// Every 10 s of play with shifting on, Shift tries up to ShiftSwaps wall swaps, each with
        /// up to 40 random attempts.
        /// </summary>
        public const float ShiftInterval = 10f;
        public const int ShiftSwaps = 5;
        public const float ShiftAnimTime = 1.1f;
        /// <summary>
        /// EndlessBonus shrinks by this many seconds per solved level; see EndlessBonus for an
        /// example.
        /// </summary>
        public const float EndlessBonusStep = 1f;
        private const float FloorTiling = 1f;
        private const float CeilingTiling = 1f;
        /// <summary>
        /// Caps real point lights from torches across all floors of one level; torchLights is reset
        /// in BuildLevel. Old-school retro lights are not counted.
        /// </summary>
        private const int MaxTorchLights = 200;

        // Tint over the squares visited so far, one tint mesh per floor.
        private static readonly Color TintModern = new Color(0.45f, 1.35f, 0.55f, 0.20f);
        /// <summary>
        /// The old-school tint has a higher alpha than the modern one.
        /// </summary>
        private static readonly Color TintOld = new Color(0.35f, 1.00f, 0.45f, 0.28f);
        // Slightly inset so neighbours keep their distinct colour at the seam.
        private const float TintInset = 0.06f;
        /// <summary>
        /// Shared by the fading trail discs and, brightened on modern graphics, by the raised light
        /// walls.
        /// </summary>
        private static readonly Color TrailColor =
            new Color(0.35f, 0.85f, 0.95f);

        /// <summary>
        /// Indexed by floor, because BuildLevel adds one wrapper per floor in order. SetGrowth
        /// scales these, and UpdateShadowFloor switches their shadows.
        /// </summary>
        private readonly List<Transform> wallRoots = new List<Transform>();
        /// <summary>
        /// Brick and logo filters per floor, in the same order as wallRoots, so RebuildWalls can
        /// swap their meshes after a shift.
        /// </summary>
        private readonly List<(MeshFilter brick, MeshFilter signs)> wallMeshes =
            new List<(MeshFilter, MeshFilter)>();
        /// <summary>
        /// A rock entered by the player is removed from here and destroyed, and flips the player.
        /// </summary>
        private readonly Dictionary<Node, GameObject> rocks = new Dictionary<Node, GameObject>();
        /// <summary>
        /// Each transform with its full-size scale; SetGrowth multiplies the scale by the growth
        /// factor, so everything listed rises and sinks with the maze.
        /// </summary>
        private readonly List<(Transform t, Vector3 big)> growables =
            new List<(Transform, Vector3)>();
        /// <summary>
        /// Materials created through Track; ClearLevel destroys them all and, to avoid a double
        /// pass, destroys only renderer materials that are not in this list.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        // Tron trail: each square ridden is marked; when its countdown runs
        // out, a wall rises there.
        private readonly Dictionary<Node, float> trailPending =
            new Dictionary<Node, float>();
        /// <summary>
        /// One disc per pending square; it is removed and freed when the square's wall rises.
        /// </summary>
        private readonly Dictionary<Node, GameObject> trailMarks =
            new Dictionary<Node, GameObject>();
        /// <summary>
        /// Squares whose wall has risen; IsBlocked always reports these.
        /// </summary>
        private readonly HashSet<Node> trailLocked = new HashSet<Node>();
        /// <summary>
        /// Last square seen for the player; UpdateTrail starts a new trail tile only when this
        /// changes.
        /// </summary>
        private Node trailCurrent;
        /// <summary>
        /// Created lazily on the first raised wall and then shared by every light wall of the
        /// level.
        /// </summary>
        private Material trailWallMat;
        private Mesh trailWallMesh;
        /// <summary>
        /// Uncollected keys by square; collecting the last one opens the door.
        /// </summary>
        private readonly Dictionary<Node, GameObject> keys =
            new Dictionary<Node, GameObject>();
        /// <summary>
        /// Sad smileys by square; touching one removes it and sends the player back to the start.
        /// </summary>
        private readonly Dictionary<Node, GameObject> fakes =
            new Dictionary<Node, GameObject>();
        /// <summary>
        /// Filled only in Cartographer mode by OnPlayerArrived, and cleared by each BuildLevel.
        /// </summary>
        private readonly HashSet<Node> visited = new HashSet<Node>();
        /// <summary>
        /// One tint mesh per floor, with every visited cell of that floor; TintVisited rebuilds the
        /// whole mesh from this list.
        /// </summary>
        private readonly List<(Mesh mesh, List<Vector2Int> cells)> tints =
            new List<(Mesh, List<Vector2Int>)>();
        /// <summary>
        /// size * size * floors, the visit count Cartographer mode needs for a solve; lift-hole
        /// squares count too.
        /// </summary>
        private int totalCells;
        /// <summary>
        /// First open side of the start cell, used to place and re-place the player facing into the
        /// maze.
        /// </summary>
        private int startDir;
        /// <summary>
        /// Drawn once per level; RebuildWalls passes the same wallSalt + floor as the first build,
        /// so the rebuilt walls are given the same salt.
        /// </summary>
        private int wallSalt;
        private Transform levelRoot;
        private Material wallMaterial;
        /// <summary>
        /// The keys-mode door mesh; OpenDoor shrinks and removes it.
        /// </summary>
        private GameObject door;
        /// <summary>
        /// The running shift animation; Shift stops it before starting another, so only one runs at
        /// a time.
        /// </summary>
        private Coroutine shiftAnim;
        private Portal bluePortal;
        private Portal orangePortal;
        private Material tintMaterial;
        /// <summary>
        /// The goal side that keys mode closes and OpenDoor reopens.
        /// </summary>
        private Vector2Int doorCell;
        private int doorDir;
        private Transform startSign;
        /// <summary>
        /// The running Loop coroutine, or null after it has ended.
        /// </summary>
        private Coroutine loop;
        /// <summary>
        /// These four flags end the inner play loop; Loop resets them each maze, once the maze has
        /// grown.
        /// </summary>
        private bool solved;
        private bool caught;
        private bool horror;
        private bool shifting;
        private bool timeUp;
        /// <summary>
        /// Set per level from the game mode; fake smileys are placed only when this is set.
        /// </summary>
        private bool fakeMode;
        /// <summary>
        /// In sonar mode sprites are forced lit and fully glowing, and smileys and lifts get no
        /// lights.
        /// </summary>
        private bool sonarMode;
        private bool trapped;
        /// <summary>
        /// Counts down to the next heartbeat sound while the monster is within eight cells.
        /// </summary>
        private float heartbeatTimer;
        private int torchLights;

        // How many steps away from the player the monster spawns.
        private static int MonsterSpawnDistance(int size)
            => size > 10 ? 15 : 10;
        /// <summary>
        /// Replaced by each BuildLevel; all placement and shifting randomness of that level comes
        /// from it.
        /// </summary>
        private System.Random rng;

        public Labyrinth Level { get; private set; }
        public PlayerController Player { get; private set; }
        public Monster Monster { get; private set; }
        public GraphicsRig Rig { get; private set; }
        /// <summary>
        /// Seconds since the current maze began; Loop passes it to MazeSolved.
        /// </summary>
        public float ElapsedTime { get; private set; }
        /// <summary>
        /// Incremented after each BuildLevel, so the first maze is 1 while its build still sees 0.
        /// </summary>
        public int MazeNumber { get; private set; }
        public bool Running { get; private set; }

        /// <summary>Race against all registered players instead of standing alone.</summary>
        public bool Race { get; private set; }

        /// <summary>No finish line: mazes chain while the timer holds.</summary>
        public bool Endless { get; private set; }

        /// <summary>
        /// Demo play: it turns off input, makes the player wander, forces normal mode and turns off
        /// racing, endless mode, shifting and the monster.
        /// </summary>
        [NonSerialized] public bool Attract;

        /// <summary>Overrides for the maze size and floor count.
        /// 0 = use the saved settings.</summary>
        [NonSerialized] public int SizeOverride;
        /// <summary>
        /// With SizeOverride, this wins over the saved setting when positive.
        /// </summary>
        [NonSerialized] public int FloorsOverride;

        /// <summary>
        /// Size and floor count used for the endless time budget, with the same overrides as
        /// BuildLevel.
        /// </summary>
        private int EndlessSize => SizeOverride > 0 ? SizeOverride : GameSettings.MazeSize;
        private int EndlessFloors => FloorsOverride > 0 ? FloorsOverride : GameSettings.Floors;

        /// <summary>
        /// Time budget for one maze. Sizes up to 5 give 30 s per floor, larger ones 12 * size - 30
        /// s per floor. Example: size 10 with 2 floors gives (120 - 30) * 2 = 180 s; a floor count
        /// below 1 counts as 1.
        /// </summary>
        public static float EndlessBaseTime(int size, int floors)
            => (size <= 5 ? 30f : 12f * size - 30f) * Mathf.Max(1, floors);

        /// <summary>
        /// Set to the base time by Restart and decremented only in endless mode; solved mazes add
        /// their bonuses to it.
        /// </summary>
        public float TimeLeft { get; private set; }
        /// <summary>
        /// Half the base time minus the maze's seconds, never below zero. Example: a 180 s base
        /// gives 90, so solving in 60 s earns 30 s.
        /// </summary>
        public float EndlessSpeedBonus(float levelSeconds)
            => Mathf.Max(0f, EndlessBaseTime(EndlessSize, EndlessFloors) * 0.5f
                             - levelSeconds);
        /// <summary>Endless bonus and speed-bonus of the latest solve, in
        /// truncated seconds (what the HUD announces).</summary>
        public float LastBonus { get; private set; }
        /// <summary>
        /// Floored speed bonus of the latest endless solve; Loop adds it to TimeLeft together with
        /// LastBonus.
        /// </summary>
        public float LastSpeedBonus { get; private set; }
        /// <summary>
        /// The base time minus one step per level after the first, never below zero. Example: a 180
        /// s base at level 5 gives 176 s.
        /// </summary>
        public float EndlessBonus(int level)
            => Mathf.Max(0f, EndlessBaseTime(EndlessSize, EndlessFloors)
                             - EndlessBonusStep * (level - 1));
        /// <summary>Race clock: accumulates across one player's mazes.</summary>
        private float raceClock;

        /// <summary>
        /// Loop fires these events at the start and end of each maze; the others come from pickups,
        /// the door and visited squares.
        /// </summary>
        public event Action MazeStarted;
        public event Action<float> MazeSolved;
        public event Action PlayerCaught;
        public event Action PlayerTrapped;
        /// <summary>
        /// Carries the number of mazes solved before time ran out.
        /// </summary>
        public event Action<int> TimeUp;
        /// <summary>
        /// Carries the seconds added in endless mode, the bonus plus the speed bonus.
        /// </summary>
        public event Action<float> TimeBonus;
        /// <summary>
        /// Carries the keys found and the keys placed.
        /// </summary>
        public event Action<int, int> KeysChanged;
        public event Action DoorOpened;
        public event Action FakeTouched;
        public event Action<Node> CellVisited;
        /// <summary>
        /// Mode flags are read from the settings at every BuildLevel, so a change applies from the
        /// next maze.
        /// </summary>
        public bool KeysMode { get; private set; }
        public bool PortalMode { get; private set; }
        /// <summary>Every ridden square lights up and walls itself off after
        /// a delay.</summary>
        public bool TronMode { get; private set; }
        /// <summary>
        /// Set to SpecialCount by BuildLevel in keys mode; the door opens once KeysFound reaches
        /// it.
        /// </summary>
        public int KeysTotal { get; private set; }
        public int KeysFound { get; private set; }

        /// <summary>Map every square: the maze is solved once all squares
        /// have been visited.</summary>
        public bool Cartographer { get; private set; }
        /// <summary>
        /// Read-only view of the squares mapped so far.
        /// </summary>
        public IReadOnlyCollection<Node> Visited => visited;

        /// <summary>
        /// Example: 45 of 50 cells visited gives 90; zero cells gives 0 rather than dividing by
        /// zero.
        /// </summary>
        public float MappedPercent =>
            totalCells <= 0 ? 0f : 100f * visited.Count / totalCells;

        /// <summary>
        /// Integer arithmetic: size 10 gives 3, size 6 gives 1 (18 / 10), and any size up to 5
        /// gives 1.
        /// </summary>
        public static int SpecialCount(int size)
            => size > 5 ? size * 3 / 10 : 1;

        // The floor whose walls currently cast shadows.
        private int shadowFloor = -1;

        /// <summary>
        /// Does work only when the player's floor changes; ClearLevel resets shadowFloor to -1 so
        /// the first frame of a new level applies it.
        /// </summary>
        private void UpdateShadowFloor()
        {
            if (Level == null || wallRoots.Count == 0) return;
            int current = Player.Floor;
            if (current == shadowFloor) return;
            shadowFloor = current;
            // Only the walls of the player's floor cast shadows.
            for (int i = 0; i < wallRoots.Count; i++)
            {
                if (wallRoots[i] == null) continue;
                // Two-sided casting lets single-sided wall faces still shade both ways.
                var mode = i == current ? ShadowCastingMode.TwoSided
                                        : ShadowCastingMode.Off;
                // The true argument includes inactive children, so door and temporary shift meshes
                // are switched too.
                foreach (var mr in wallRoots[i].GetComponentsInChildren<MeshRenderer>(true))
                    mr.shadowCastingMode = mode;
            }
        }

        /// <summary>
        /// Runs before Start, so Player and Rig exist before Restart first uses them; the rig is
        /// built once and kept across all levels.
        /// </summary>
        private void Awake()
        {
            var rigGo = new GameObject("Player");
            rigGo.transform.SetParent(transform, false);
            Player = rigGo.AddComponent<PlayerController>();
            Player.Init(this);
            Rig = Player.Camera.gameObject.AddComponent<GraphicsRig>();
            Rig.AttachTorch(rigGo.transform);
        }

        /// <summary>
        /// The first maze begins as soon as the object starts.
        /// </summary>
        private void Start() => Restart();

        /// <summary>
        /// Cells are indexed from the lower corner; adding 0.5 centres the point. Example: cell
        /// (0,3) on floor 1 gives (1.5, 2, 10.5).
        /// </summary>
        public Vector3 CellCenter(Vector2Int c, int floor)
            => new Vector3((c.x + 0.5f) * CellSize, floor * WallHeight,
                           (c.y + 0.5f) * CellSize);

        /// <summary>Begin at maze 1.</summary>
        public void Restart()
        {
            // Stops a running loop first, so two loops never build levels at once.
            if (loop != null) StopCoroutine(loop);
            // Loop adds one after building, so the first maze counts as 1; the race clock restarts
            // with the run.
            MazeNumber = 0;
            raceClock = 0f;
            // Racing and endless are fixed here for the whole run; Attract always turns both off.
            Race = NetRace.Racing && !Attract;
            Endless = GameSettings.EndlessMode && !Attract;
            // Sets the first endless budget; outside endless mode it is never counted down.
            TimeLeft = EndlessBaseTime(EndlessSize, EndlessFloors);
            Player.Stop();
            // Frees the previous level before Loop builds a new one.
            ClearLevel();
            loop = StartCoroutine(Loop());
        }

        /// <summary>
        /// Each pass plays one maze: build and grow it, optionally wait for the race start, count
        /// time until one end flag is set, then either report and stop, or, after a solve in a mode
        /// that continues, sink and clear the maze and repeat.
        /// </summary>
        private IEnumerator Loop()
        {
            while (true)
            {
                // BuildLevel runs before MazeNumber++, so a race seed uses the zero-based maze
                // index.
                BuildLevel();
                MazeNumber++;
                Player.AcceptInput = !Attract;
                Player.WanderRandomly = Attract;
                MazeStarted?.Invoke();
                AudioManager.Play(Sfx.Rise);
                // The maze grows from flat to full over 2.2 s before play starts; input is already
                // allowed, but Running is still false.
                yield return Grow(0f, 1f);
                yield return new WaitForSeconds(0.3f);

                // Waits on real time, so every racer leaves at the same shared moment regardless
                // of frame rate.
                if (Race) // wait for the shared start time
                    while (Time.realtimeSinceStartup < NetRace.Instance.StartAt)
                        yield return null;

                // Cleared here, after growth, so a flag left from the previous maze cannot end
                // this one at once.
                solved = caught = timeUp = trapped = false;
                // The start square is the first trail tile, so it also walls off after
                // TronLockDelay.
                trailCurrent = Player.Node;
                if (TronMode) StartTrailTile(trailCurrent);
                ElapsedTime = 0f;
                Running = true;
                Player.Begin();

                // Both timers start fresh each maze, so the monster appears MonsterDelay seconds
                // into each maze.
                float monsterTimer = MonsterDelay;
                float shiftTimer = ShiftInterval;
                while (!solved && !caught && !timeUp && !trapped)
                {
                    ElapsedTime += Time.deltaTime;
                    // ElapsedTime is per maze; raceClock keeps summing across mazes until Restart.
                    raceClock += Time.deltaTime;
                    // The decrement is inside the condition, so TimeLeft only moves in endless
                    // mode.
                    if (Endless && (TimeLeft -= Time.deltaTime) <= 0f)
                    {
                        TimeLeft = 0f;
                        timeUp = true;
                    }
                    // Short-circuit order: the countdown only runs while no monster exists. If
                    // SpawnMonster finds no spot, the timer is already at or below zero and it
                    // retries on the next frame.
                    if (horror && !Attract && Monster == null
                        && (monsterTimer -= Time.deltaTime) <= 0f)
                        SpawnMonster();
                    // The countdown only moves when shifting is on; after each shift it restarts
                    // from ShiftInterval.
                    if (shifting && (shiftTimer -= Time.deltaTime) <= 0f)
                    {
                        shiftTimer = ShiftInterval;
                        Shift();
                    }
                    yield return null;
                }
                // Play has ended; later arrivals and portal input are ignored from here.
                Running = false;
                Player.AcceptInput = false;

                // Out of time. Example: running out during maze 4 gives level 3. Outside a race
                // this can raise the saved endless best.
                if (timeUp)
                {
                    Player.Stop();
                    AudioManager.Play(Sfx.TimeUp);
                    int level = MazeNumber - 1; // solved mazes before this one
                    if (Race) NetRace.Instance.ReportFinish(false, raceClock, level);
                    else if (level > GameSettings.EndlessBest)
                        GameSettings.EndlessBest = level;
                    TimeUp?.Invoke(level);
                    loop = null;
                    yield break;
                }
                // Tron trap: reported to a race as an unfinished run with zero levels.
                if (trapped)
                {
                    Player.Stop();
                    AudioManager.Play(Sfx.TimeUp);
                    if (Race) NetRace.Instance.ReportFinish(false, raceClock, 0);
                    PlayerTrapped?.Invoke();
                    loop = null;
                    yield break;
                }
                // Caught by the monster; the monster is stopped too, so it does not keep moving
                // during the scream.
                if (caught)
                {
                    Player.Stop();
                    if (Monster != null) Monster.Stop();
                    AudioManager.Play(Sfx.Scream);
                    if (Race) NetRace.Instance.ReportFinish(false, raceClock, 0);
                    PlayerCaught?.Invoke();
                    loop = null;
                    yield break;
                }

                // Reached the last cell.
                if (Monster != null) Monster.Stop();
                // Only a solve reaches this point, since every other end flag left the coroutine
                // above.
                AudioManager.Play(Sfx.Win);
                // Bonuses are set before MazeSolved fires, so its handlers can read LastBonus and
                // LastSpeedBonus.
                if (Endless)
                {
                    LastBonus = EndlessBonus(MazeNumber);
                    LastSpeedBonus = Mathf.Floor(EndlessSpeedBonus(ElapsedTime));
                }
                MazeSolved?.Invoke(ElapsedTime);
                // A race without endless mode is a single maze: report the finish and stop.
                if (Race && !Endless)
                {
                    NetRace.Instance.ReportFinish(true, raceClock, 1);
                    loop = null;
                    yield break;
                }
                if (Endless)
                {
                    // Example: bonus 176 s plus speed bonus 30 s adds 206 s to the remaining time.
                    TimeLeft += LastBonus + LastSpeedBonus;
                    TimeBonus?.Invoke(LastBonus + LastSpeedBonus);
                }
                // A short pause before the maze sinks.
                yield return new WaitForSeconds(1.2f);
                // The same growth run in reverse sinks the maze over 2.2 s before it is freed.
                AudioManager.Play(Sfx.Rise);
                yield return Grow(1f, 0f);
                yield return new WaitForSeconds(0.4f);
                // The next pass of the loop builds a fresh level on the cleared root.
                ClearLevel();
            }
        }

        /// <summary>
        /// Runs every frame, even between mazes; trail and monster checks only act while Running is
        /// true.
        /// </summary>
        private void Update()
        {
            UpdateShadowFloor();
            UpdateStartSign();
            if (PortalMode) ReadPortalInput();
            if (TronMode && Running) UpdateTrail();
            // The catch and heartbeat checks need a monster and a running maze.
            if (!Running || Monster == null) return;

            // Feet at ground level, under the eye-height camera.
            Vector3 to = Monster.transform.position
                         - (Player.transform.position - Vector3.up * EyeHeight);
            // The player transform is at eye height, so one EyeHeight is taken off to measure from
            // the feet.
            float dist = to.magnitude;
            // Sets the flag only; Loop notices it on its next step and ends the maze.
            if (dist < CatchDistance)
            {
                caught = true;
            }
            else if (dist < CellSize * 8f)
            {
                // The heartbeat runs only within eight cells (24 units) of the monster.
                heartbeatTimer -= Time.deltaTime;
                if (heartbeatTimer <= 0f)
                {
                    // The interval grows with distance: 0.35 s at contact up to 1.4 s at 24 units;
                    // at 12 units it is 0.875 s.
                    heartbeatTimer = Mathf.Lerp(0.35f, 1.4f, dist / (CellSize * 8f));
                    AudioManager.Play(Sfx.Heartbeat);
                }
            }
        }

        /// <summary>True where the goal smiley (unless mapping), a rock or a
        /// fake smiley sits.</summary>
        public bool HasEventAt(Vector2Int cell, int floor)
            => !Cartographer && floor == Level.GoalFloor && cell == Level.Goal
               || rocks.ContainsKey(new Node(cell, floor))
               || fakes.ContainsKey(new Node(cell, floor));

        /// <summary>Walked onto a square. True if play continues; false when
        /// the maze is over or the player is sent back to the start.</summary>
        public bool OnPlayerArrived(Vector2Int cell, int floor)
        {
            // After a catch no arrival counts, so a late pickup cannot change the result.
            if (caught) return false;
            var node = new Node(cell, floor);
            // In Cartographer mode the goal square is an ordinary square; only a first visit
            // counts toward the total.
            if (Cartographer)
            {
                if (visited.Add(node))
                {
                    CellVisited?.Invoke(node);
                    TintVisited(node);
                    // A solve needs as many distinct visits as totalCells, lift-hole squares
                    // included.
                    if (visited.Count >= totalCells)
                    {
                        solved = true; // the whole map has been walked
                        return false;
                    }
                }
            }
            else if (floor == Level.GoalFloor && cell == Level.Goal)
            {
                // Returning false here skips the pickup checks below, so nothing on the goal
                // square is collected.
                solved = true; // goal reached
                return false;
            }

            // Keys are collected in every mode; the last one starts the door coroutine.
            if (keys.TryGetValue(node, out var key))
            {
                keys.Remove(node);
                RemoveObject(key);
                KeysFound++;
                AudioManager.Play(Sfx.Key);
                KeysChanged?.Invoke(KeysFound, KeysTotal);
                // The comparison is at least, so a KeysTotal of 0 would never be reached through
                // here, since no key exists to collect.
                if (KeysFound >= KeysTotal) StartCoroutine(OpenDoor());
            }
            // A fake smiley ends the move: it returns false, and the player is re-placed after
            // BackToStart's delay.
            if (fakes.TryGetValue(node, out var smiley))
            {
                fakes.Remove(node);
                RemoveObject(smiley);
                AudioManager.Play(Sfx.Laugh);
                FakeTouched?.Invoke(); // sad face: back to the start
                StartCoroutine(BackToStart());
                return false;
            }
            // A rock flips the player and then play continues on this square.
            if (rocks.TryGetValue(node, out var rock))
            {
                rocks.Remove(node);
                RemoveObject(rock);
                Player.ToggleFlip();
                AudioManager.Play(Sfx.Flip);
            }
            return true;
        }

        /// <summary>
        /// One tint mesh per floor, lifted 0.015 above the floor so it draws on top of the ground.
        /// The material is tracked, so ClearLevel frees it.
        /// </summary>
        private void BuildTints(bool old)
        {
            tints.Clear();
            tintMaterial = Track(TextureLibrary.TransparentSpriteMaterial(
                Texture2D.whiteTexture, old, 0.25f));
            // Colour values above 1 make the green brighter than plain white on renderers that
            // allow it.
            tintMaterial.SetColor("_BaseColor", old ? TintOld : TintModern);
            for (int f = 0; f < Level.FloorCount; f++)
            {
                var mesh = new Mesh { name = "Visited" };
                MeshFactory.Renderable($"Visited {f + 1}", levelRoot, mesh,
                                       tintMaterial)
                    .transform.localPosition = Vector3.up * (f * WallHeight + 0.015f);
                tints.Add((mesh, new List<Vector2Int>()));
            }
        }

        // A square over a lift hole is still walkable, but no ground there to tint.
        private bool IsHole(Node n)
            => Level.LiftTarget(n.Floor, n.Cell, out int t) && t < n.Floor;

        /// <summary>
        /// Rebuilds the floor's whole tint mesh from every visited cell each time, so the cost
        /// grows with the number of visited cells. Example: cell (2,1) becomes a quad from x 6.06
        /// to 8.94 and z 3.06 to 5.94.
        /// </summary>
        private void TintVisited(Node n)
        {
            // No mesh for a floor index beyond the tint list, and no tint over a lift hole leading
            // down.
            if (n.Floor >= tints.Count || IsHole(n)) return;
            var (mesh, cells) = tints[n.Floor];
            cells.Add(n.Cell);
            var v = new List<Vector3>(cells.Count * 4);
            var tris = new List<int>(cells.Count * 6);
            foreach (var c in cells)
            {
                float x0 = c.x * CellSize + TintInset, x1 = (c.x + 1) * CellSize - TintInset;
                float z0 = c.y * CellSize + TintInset, z1 = (c.y + 1) * CellSize - TintInset;
                // The base index of this cell's four corners; two triangles share the first and
                // third corners.
                int b = v.Count;
                v.Add(new Vector3(x0, 0, z0)); v.Add(new Vector3(x0, 0, z1));
                v.Add(new Vector3(x1, 0, z1)); v.Add(new Vector3(x1, 0, z0));
                tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            mesh.Clear();
            // 32-bit indices, because 16-bit indices stop at 65,535 vertices, which is 16,384
            // cells at four vertices each.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(v);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The new square gets a separate brighter quad that fades out on top of the tint.
            StartCoroutine(FlashTile(n)); // brighter flash marks the new square
        }

        /// <summary>
        /// Uses its own copy of the tint material, so fading the alpha from 0.55 to 0 over 0.7 s
        /// leaves the shared tint unchanged.
        /// </summary>
        private IEnumerator FlashTile(Node n)
        {
            var mat = new Material(tintMaterial);
            var baseColor = tintMaterial.GetColor("_BaseColor");
            var quad = MeshFactory.Renderable("Flash", levelRoot,
                                              MeshFactory.Quad(CellSize * 0.96f,
                                                               CellSize * 0.96f, 0.5f),
                                              mat);
            quad.transform.position = CellCenter(n.Cell, n.Floor)
                                      + Vector3.up * 0.02f;
            quad.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            const float Lifetime = 0.7f;
            for (float t = 0f; t < Lifetime; t += Time.deltaTime)
            {
                // The quad goes with the level when it is cleared; ClearLevel then frees the
                // copied material as an untracked renderer material.
                if (quad == null) yield break;
                float ease = t / Lifetime;
                mat.SetColor("_BaseColor", new Color(baseColor.r, baseColor.g, baseColor.b,
                                                     Mathf.Lerp(0.55f, 0f, ease)));
                yield return null;
            }
            if (quad != null) RemoveObject(quad);
            Destroy(mat);
        }

        /// <summary>
        /// Counts only in Tron mode during play; Loop then ends the maze as trapped.
        /// </summary>
        public void OnPlayerTrapped()
        {
            if (TronMode && Running) trapped = true;
        }

        /// <summary>A square walled off by the trail, or about to be.</summary>
        public bool IsBlocked(Node n)
            => TronMode && (trailLocked.Contains(n)
                            || (!n.Equals(Player.Node) && trailPending.TryGetValue(n, out float e)
                                && e - Time.time < 1.2f));

        /// <summary>
        /// Starts a tile when the player enters a new square, brightens each pending disc by its
        /// progress, and raises walls on pending squares whose time has come, unless the player is
        /// on them.
        /// </summary>
        private void UpdateTrail()
        {
            var now = Player.Node;
            if (!now.Equals(trailCurrent))
            {
                trailCurrent = now;
                StartTrailTile(now);
            }
            // A lit square brightens as its countdown runs out; it never
            // closes under the player.
            List<Node> due = null;
            foreach (var (n, at) in trailPending)
            {
                if (trailMarks.TryGetValue(n, out var mark) && mark != null)
                {
                    // Progress toward locking: with 2 s of 4 left, fill is 0.5 and alpha is about
                    // 0.135.
                    float fill = 1f - Mathf.Clamp01((at - Time.time) / TronLockDelay);
                    var mat = mark.GetComponent<MeshRenderer>().sharedMaterial;
                    mat.SetColor("_BaseColor", new Color(TrailColor.r, TrailColor.g, TrailColor.b,
                                                         Mathf.Lerp(0.05f, 0.22f, fill)));
                }
                // Due squares are gathered first, because removing from trailPending while
                // enumerating it would throw. The player's current square waits until it is left.
                if (at <= Time.time && !n.Equals(trailCurrent)) (due ??= new List<Node>()).Add(n);
            }
            if (due == null) return;
            foreach (var n in due)
            {
                trailPending.Remove(n);
                trailLocked.Add(n);
                StartCoroutine(RaiseTrailWall(n));
            }
        }

        /// <summary>
        /// A square already pending or locked keeps its original countdown, so stepping back onto
        /// it does not restart the timer.
        /// </summary>
        private void StartTrailTile(Node n)
        {
            if (trailLocked.Contains(n) || trailPending.ContainsKey(n)) return;
            trailPending[n] = Time.time + TronLockDelay;
            trailMarks[n] = TrailMark(n);
        }

        // Dim wake-light disc; brightens toward the wall raising above it.
        private GameObject TrailMark(Node n)
        {
            // Each disc gets its own material so its alpha can change alone; RaiseTrailWall or
            // ClearLevel frees it.
            var mat = TextureLibrary.TransparentSpriteMaterial(Texture2D.whiteTexture,
                                                               GameSettings.IsOldSchool, 0.05f);
            var disc = MeshFactory.Renderable("Trail", levelRoot,
                                              MeshFactory.Quad(CellSize * 0.96f, CellSize * 0.96f, 0.5f),
                                              mat, false);
            disc.transform.position = CellCenter(n.Cell, n.Floor) + Vector3.up * 0.02f;
            disc.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            return disc;
        }

        /// <summary>
        /// Replaces a due square's disc with a translucent light wall that rises over 0.35 s.
        /// </summary>
        private IEnumerator RaiseTrailWall(Node n)
        {
            bool old = GameSettings.IsOldSchool;
            // Unity reports a destroyed object as null, so after ClearLevel frees the tracked
            // material, both the material and the mesh are created again.
            if (trailWallMat == null)
            {
                trailWallMat = Track(TextureLibrary.TransparentSpriteMaterial(
                    Texture2D.whiteTexture, old, 0.2f));
                // Modern graphics take the colour 15% brighter.
                var wc = old ? TrailColor : TrailColor * 1.15f;
                trailWallMat.SetColor("_BaseColor",
                                      new Color(wc.r, wc.g, wc.b, 0.2f)); // translucent GL wall
                trailWallMesh = MeshFactory.Tube(1.45f, WallHeight);
            }
            // The mark may already be gone with the level, so the entry is removed even when the
            // object is null.
            if (trailMarks.TryGetValue(n, out var mark))
            {
                if (mark != null)
                {
                    // Its dynamic material is unique to this mark: free it with
                    // the disc rather than leaking one per marked square.
                    Destroy(mark.GetComponent<MeshRenderer>().sharedMaterial);
                    RemoveObject(mark);
                }
                trailMarks.Remove(n);
            }
            var wall = new GameObject("Light Wall");
            wall.transform.SetParent(levelRoot, false);
            wall.transform.position = CellCenter(n.Cell, n.Floor);
            wall.AddComponent<MeshFilter>().sharedMesh = trailWallMesh;
            var mr = wall.AddComponent<MeshRenderer>();
            mr.sharedMaterial = trailWallMat;
            // Light walls cast no shadows.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            const float Rise = 0.35f; // visibly raising (the 4 s is the delay)
            // Height grows from near zero to full; the 0.001 floor keeps the scale from reaching
            // zero.
            for (float t = 0f; t < Rise; t += Time.deltaTime)
            {
                if (wall == null) yield break;
                wall.transform.localScale = new Vector3(1f, Mathf.Max(0.001f, t / Rise), 1f);
                yield return null;
            }
            if (wall != null) wall.transform.localScale = Vector3.one;
        }

        // A drop hole: a shaft lined with the wall material and a dark bottom.
        private void BuildPit(Transform floorRoot, Vector2Int pit, Material wallMat, bool old)
        {
            // The hole root sits 7 units below the floor, at the cell's centre; the shaft and the
            // dark bottom quad hang from it.
            var pitGo = new GameObject("Hole").transform;
            pitGo.SetParent(floorRoot, false);
            pitGo.localPosition = new Vector3((pit.x + 0.5f) * CellSize, -7f,
                                              (pit.y + 0.5f) * CellSize);
            MeshFactory.Renderable("Shaft", pitGo,
                                   MeshFactory.Tube(1.5f, 7f), wallMat);
            var bottom = Track(TextureLibrary.RockMaterial(old));
            // A rock material darkened almost to black for the bottom of the pit.
            bottom.SetColor("_BaseColor", new Color(0.02f, 0.02f, 0.025f));
            MeshFactory.Renderable("Bottom", pitGo,
                                   MeshFactory.Quad(CellSize, CellSize, 0.5f), bottom)
                .transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        }

        /// <summary>
        /// Ignored outside play, while paused (time scale 0) or without input. Left click, Q or the
        /// left shoulder or trigger fires blue; the right-hand ones fire orange, and both can fire
        /// in one frame.
        /// </summary>
        private void ReadPortalInput()
        {
            if (!Running || Time.timeScale <= 0f || !Player.AcceptInput) return;
            var mouse = Mouse.current;
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            bool blue = (mouse != null && mouse.leftButton.wasPressedThisFrame)
                        || (kb != null && kb.qKey.wasPressedThisFrame)
                        || (pad != null && (pad.leftShoulder.wasPressedThisFrame || pad.leftTrigger.wasPressedThisFrame));
            bool orange = (mouse != null && mouse.rightButton.wasPressedThisFrame)
                          || (kb != null && kb.eKey.wasPressedThisFrame)
                          || (pad != null && (pad.rightShoulder.wasPressedThisFrame || pad.rightTrigger.wasPressedThisFrame));
            if (blue) ThrowPortal(false);
            if (orange) ThrowPortal(true);
        }

        /// <summary>Portal gun: shoots along the facing direction to the first
        /// real wall; only white panels take a portal.</summary>
        public bool ThrowPortal(bool orange)
        {
            // No portals while the player is turning, since the facing direction is still
            // changing.
            if (!PortalMode || Player.IsTurning) { AudioManager.Play(Sfx.PortalFail); return false; }
            int floor = Player.Floor;
            int dir = Player.Dir;
            var maze = Level.Floors[floor];
            var c = Player.Cell;
            // Past see-throughs (white trick blocks) to the first real wall.
            for (int s = 0; s < Level.Size * 2; s++)
            {
                // Moves through open passages and see-through walls, at most twice the maze size
                // in steps, until a real wall is in front.
                if (maze.IsOpen(c, dir) || Level.IsSeeThrough(floor, Maze.WallKey(c, dir))) c += Maze.Dirs[dir];
                else break;
                // Leaving the grid means no wall was hit, so the shot fails.
                if (!maze.InBounds(c)) { AudioManager.Play(Sfx.PortalFail); return false; } // off the edge: no wall
            }
            var shooter = orange ? orangePortal : bluePortal;
            var other = orange ? bluePortal : orangePortal;
            var target = new Node(c, floor);
            // The shot fails if the other portal already sits on this exact wall face.
            bool returning = other.Placed && other.At.Equals(target) && other.Wall == dir;
            if (!Level.IsWhite(floor, c, dir) || returning)
            { AudioManager.Play(Sfx.PortalFail); return false; }  // not a white panel, or the other portal is there
            // The portal goes half a cell from the cell centre toward the wall, at half wall
            // height. Example: centre (4.5, 0, 4.5) with normal (1,0,0) gives (6, 1, 4.5).
            var normal = new Vector3(Maze.Dirs[dir].x, 0f, Maze.Dirs[dir].y);
            shooter.Place(target, dir, CellCenter(c, floor) + normal * (CellSize * 0.5f)
                                              + Vector3.up * (WallHeight * 0.5f));
            AudioManager.Play(Sfx.PortalShoot);
            return true;
        }

        /// <summary>
        /// Looks up the other portal's cell and wall when the given wall face holds one portal;
        /// both portals must be placed. The out values stay zero when it returns false.
        /// </summary>
        public bool PortalExit(int floor, Vector2Int cell, int dir, out int exitFloor,
                               out Vector2Int exitCell, out int exitWall)
        {
            exitFloor = 0;
            exitCell = default;
            exitWall = 0;
            if (!PortalMode || bluePortal == null || !bluePortal.Placed || !orangePortal.Placed) return false;
            var node = new Node(cell, floor);
            Portal mouth = null;
            Portal exit = null;
            // A portal matches only on its own cell and wall direction; any other side of the same
            // cell is a normal wall.
            if (bluePortal.At.Equals(node) && bluePortal.Wall == dir) { mouth = bluePortal; exit = orangePortal; }
            else if (orangePortal.At.Equals(node) && orangePortal.Wall == dir) { mouth = orangePortal; exit = bluePortal; }
            if (mouth == null) return false;
            exitFloor = exit.At.Floor;
            exitCell = exit.At.Cell;
            exitWall = exit.Wall;
            return true;
        }

        /// <summary>
        /// Destroys the meshes under the object before the object itself; materials are left for
        /// the tracked list or ClearLevel.
        /// </summary>
        private void RemoveObject(GameObject go)
        {
            if (go == null) return;
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>())
                if (mf.sharedMesh != null) Destroy(mf.sharedMesh);
            Destroy(go);
        }

        /// <summary>
        /// Waits 0.9 s, then re-places the player at the start facing startDir, unless the maze has
        /// ended meanwhile.
        /// </summary>
        private IEnumerator BackToStart()
        {
            yield return new WaitForSeconds(0.9f);
            if (!Running) yield break;
            Player.Place(Level.Start, 0, startDir);
            Player.Begin();
        }

        /// <summary>
        /// The passage opens at once, before the animation, so the player can pass while the door
        /// mesh shrinks over 1.2 s.
        /// </summary>
        private IEnumerator OpenDoor()
        {
            AudioManager.Play(Sfx.Unlock);
            DoorOpened?.Invoke();
            Level.Floors[Level.GoalFloor].SetPassage(doorCell, doorDir, true);
            // The door may already be gone; the passage is open either way.
            if (door == null) yield break;
            for (float t = 0f; t < 1.2f; t += Time.deltaTime)
            {
                if (door == null) yield break;
                door.transform.localScale =
                    new Vector3(1f, Mathf.Max(0.001f, 1f - t / 1.2f), 1f);
                yield return null;
            }
            RemoveObject(door);
            door = null;
        }

        /// <summary>
        /// Generates and places everything for one maze under a new level root. A race seed adds
        /// MazeNumber * 7919 before Loop increments it: the first maze uses the seed itself and the
        /// second uses the seed plus 7919.
        /// </summary>
        private void BuildLevel()
        {
            // Race mazes use the shared race seed, so every client builds the
            // identical maze. Local play reseeds.
            rng = Race ? new System.Random(NetRace.Instance.Seed + MazeNumber * 7919)
                       : new System.Random();
            // The old-school setting is read once here and passed to every builder below.
            bool old = GameSettings.IsOldSchool;
            horror = GameSettings.HorrorMode;
            shifting = GameSettings.ShiftingMode && !Attract;
            var mode = Attract ? GameMode.Normal : GameSettings.GameMode;
            KeysMode = mode == GameMode.Keys;
            fakeMode = mode == GameMode.FakeSmileys;
            Cartographer = mode == GameMode.Cartographer;
            PortalMode = mode == GameMode.Portal;
            TronMode = mode == GameMode.TronTrail;
            // Trail state from the previous level is dropped; its objects went with the old level
            // root.
            trailPending.Clear(); trailMarks.Clear(); trailLocked.Clear();
            sonarMode = mode == GameMode.Sonar;
            Rig.Attract = Attract;
            keys.Clear();
            fakes.Clear();
            visited.Clear();
            // Counts reset here; keys mode sets KeysTotal again further down.
            KeysTotal = KeysFound = 0;
            door = null;

            int size = SizeOverride > 0 ? SizeOverride : GameSettings.MazeSize;
            int floors = FloorsOverride > 0 ? FloorsOverride : GameSettings.Floors;
            // Portal and Tron modes are passed to the generator, which is given the level's random
            // source.
            Level = Labyrinth.Generate(size, floors, horror, rng, PortalMode, TronMode);
            // Find an opening from the start and remember its direction so a
            // player sent back always comes back facing into the maze.
            var start = Level.Start;
            var startMaze0 = Level.Floors[0];
            startDir = 0;
            // The first open side wins, in direction order; with none open startDir stays 0.
            for (int d = 0; d < 4; d++)
                if (startMaze0.IsOpen(start, d))
                {
                    startDir = d;
                    break;
                }
            totalCells = size * size * floors;

            // Keys mode: the goal's opening is shut by a door until every
            // key has been found.
            var doorKey = new Vector3Int(int.MinValue, 0, 0);
            // Keys mode closes the goal's first open side in the maze data and remembers its wall
            // key. That key is left out of the static walls and built as a separate door mesh.
            if (KeysMode)
            {
                var goalMaze = Level.Floors[Level.GoalFloor];
                for (int d = 0; d < 4; d++)
                    if (goalMaze.IsOpen(Level.Goal, d))
                    {
                        doorCell = Level.Goal;
                        doorDir = d;
                        break;
                    }
                goalMaze.SetPassage(doorCell, doorDir, false);
                doorKey = Maze.WallKey(doorCell, doorDir);
            }

            // Everything of this level is parented here, so ClearLevel can free it with one root.
            levelRoot = new GameObject("Level").transform;
            levelRoot.SetParent(transform, false);
            growables.Clear();
            rocks.Clear();
            wallRoots.Clear();
            wallMeshes.Clear();
            // Drawn after generation, so it comes from the same seeded sequence in a race.
            wallSalt = rng.Next();
            torchLights = 0;

            // Wall, floor, ceiling and logo materials are tracked, so ClearLevel frees them with
            // the level.
            var wallMat = Track(TextureLibrary.SurfaceMaterial(
                TextureLibrary.Surface(GameSettings.WallTexture, GameSettings.DefaultWall), old));
            wallMaterial = wallMat;
            var floorMat = Track(TextureLibrary.SurfaceMaterial(
                TextureLibrary.Surface(GameSettings.FloorTexture, GameSettings.DefaultFloor), old));
            var ceilingMat = Track(TextureLibrary.SurfaceMaterial(
                TextureLibrary.Surface(GameSettings.CeilingTexture, GameSettings.DefaultCeiling), old));
            var openGlMat = Track(TextureLibrary.SurfaceMaterial(
                TextureLibrary.Sprite("openglwall"), old));

            // Cells kept clear of rocks and logos: the goal, the start and its
            // neighbours, every lift's two mouths and every pit.
            var protect = new HashSet<Node> { new Node(Level.Goal, Level.GoalFloor), new Node(start, 0) };
            // The start's neighbours are protected too; out-of-grid neighbours only add unused
            // entries to the set.
            foreach (var d in Maze.Dirs) protect.Add(new Node(start + d, 0));
            foreach (var lift in Level.Lifts)
            {
                protect.Add(new Node(lift.Cell, lift.Lower));
                protect.Add(new Node(lift.Cell, lift.Lower + 1));
            }
            // Pit cells are protected on their own floor so no item sits over a drop.
            for (int pf = 0; pf < floors; pf++)
                foreach (var jump in Level.PitsOn(pf))
                    protect.Add(new Node(jump, pf));

            // The white panel material exists only in portal mode; BuildWalls returns a white mesh
            // only when given the white test.
            var whitePanel = PortalMode ? Track(TextureLibrary.SurfaceMaterial(ProcArt.WhitePanel(), old)) : null;

            // Each floor gets its own root, raised one wall height per floor, holding its floor,
            // ceiling, pits and walls.
            for (int f = 0; f < floors; f++)
            {
                var floorRoot = new GameObject($"Floor {f + 1}").transform;
                floorRoot.SetParent(levelRoot, false);
                floorRoot.localPosition = Vector3.up * (f * WallHeight);

                // A lift whose lower floor is f cuts the ceiling of floor f and the floor of floor
                // f + 1.
                var openings = new HashSet<Vector2Int>();  // lift up from here: ceiling open
                var underfoot = new HashSet<Vector2Int>(); // lift down from here: floor open
                foreach (var lift in Level.Lifts)
                {
                    if (lift.Lower == f) openings.Add(lift.Cell);
                    if (lift.Lower + 1 == f) underfoot.Add(lift.Cell);
                }

                // The floor plane has holes for lifts going down and for this floor's pits.
                MeshFactory.Renderable("Floor", floorRoot,
                    MeshFactory.BuildPlaneWithHoles(size, CellSize, 0f, FloorTiling,
                                                    true, underfoot, LiftHoleHalf, Level.PitsOn(f)),
                    floorMat);
                var pits = Level.PitsOn(f);
                foreach (var pit in pits) BuildPit(floorRoot, pit, wallMat, old);
                MeshFactory.Renderable("Ceiling", floorRoot,
                    MeshFactory.BuildPlaneWithHoles(size, CellSize, WallHeight,
                                                    CeilingTiling, false, openings, LiftHoleHalf),
                    ceilingMat);

                var wrapper = new GameObject("Walls").transform;
                wrapper.SetParent(floorRoot, false);

                // See-through walls are left out of the solid wall mesh, and on the goal floor so
                // is the door wall.
                var skip = new HashSet<Vector3Int>(Level.SeeThroughOn(f));
                if (KeysMode && f == Level.GoalFloor) skip.Add(doorKey);
                var (brick, signs, white) =
                    PortalMode ? MeshFactory.BuildWalls(Level.Floors[f], CellSize, WallHeight,
                                                        wallSalt + f, RareWallChance, skip,
                                                        (c, d) => Level.IsWhite(f, c, d))
                               : MeshFactory.BuildWalls(Level.Floors[f], CellSize, WallHeight,
                                                        wallSalt + f, RareWallChance, skip);
                var brickObj = MeshFactory.Renderable("Brick", wrapper, brick, wallMat, shadow: true);
                var logoObj = MeshFactory.Renderable("OpenGL", wrapper, signs, openGlMat, shadow: true);
                if (white != null) MeshFactory.Renderable("White Panels", wrapper, white, whitePanel, shadow: true);
                // Added in floor order, so wallRoots[f] and wallMeshes[f] belong to floor f.
                wallRoots.Add(wrapper);
                wallMeshes.Add((brickObj.GetComponent<MeshFilter>(),
                                logoObj.GetComponent<MeshFilter>()));
                // The door sits under the goal floor's wall wrapper, so it grows with the walls
                // and follows their shadow switching.
                if (KeysMode && f == Level.GoalFloor)
                {
                    var doorMat = Track(TextureLibrary.SurfaceMaterial(
                        ProcArt.Door(), old));
                    door = MeshFactory.Renderable("Door", wrapper,
                                                  MeshFactory.BuildWallSegments(
                                                      new[] { doorKey }, CellSize, WallHeight),
                                                  doorMat, shadow: true);
                }

                // Hazards: no rocks in portal mode; OpenGL logos always.
                int rocks = Mathf.Max(1, size / 5);
                // Per floor: at least one logo and, outside portal mode, at least one rock.
                // Example: size 12 gives 2 rocks and 1 logo. FreeCell marks each cell as used so
                // items do not share a cell.
                int logos = Mathf.Max(1, size / 10);
                if (!PortalMode) for (int i = 0; i < rocks; i++) BuildRock(FreeCell(protect, size, f), old);
                for (int i = 0; i < logos; i++) BuildLogo(FreeCell(protect, size, f), old);
                // Torches appear only in horror mode and take cells from the same used set.
                if (horror) BuildTorches(size, f, protect, old);
            }

            // The goal smiley; when mapping, the visited squares are tinted instead.
            if (!Cartographer)
                BuildSmiley(new Node(Level.Goal, Level.GoalFloor), old);
            else BuildTints(old);

            // Keys or fake smileys spread over the dead ends.
            if (KeysMode || fakeMode)
            {
                // Distances from the start over all floors decide which dead ends are far enough.
                int[] dist = Level.Distances(new Node(start, 0), out _);
                int special = SpecialCount(size);
                if (KeysMode)
                {
                    KeysTotal = special;
                    // Keys need at least 20% of the farthest distance and fake smileys 50%.
                    // SpreadDeadEnds can return fewer squares than asked when it runs out of
                    // candidates.
                    foreach (var node in SpreadDeadEnds(special, protect, dist, 0.2f))
                        keys[node] = BuildKey(node, old);
                }
                else
                {
                    foreach (var node in SpreadDeadEnds(special, protect, dist, 0.5f))
                        fakes[node] = BuildSmiley(node, old, fake: true);
                }
            }

            // Lifts are built after the items, and rats after the lifts.
            foreach (var lift in Level.Lifts) BuildLift(lift.Cell, lift.Lower, old);

            // Rats wandering the maze (0 => none).
            if (GameSettings.RatCount > 0)
            {
                // All rats share one material and one quad, sized by the sprite's aspect ratio.
                var ratTex = TextureLibrary.Sprite("rat");
                var ratMat = Track(TextureLibrary.SpriteMaterial(ratTex, old, true, 1f));
                var ratMesh = MeshFactory.Quad(0.9f, 0.9f * ratTex.height / ratTex.width, 0f);
                for (int i = 0; i < GameSettings.RatCount; i++)
                {
                    // Cells on a lift or pit are skipped without retrying, so fewer rats than
                    // RatCount may appear.
                    int f = rng.Next(floors);
                    var cell = new Vector2Int(rng.Next(size), rng.Next(size));
                    if (Level.IsLift(f, cell) || Level.IsPit(f, cell)) continue;
                    BuildRat(new Node(cell, f), ratMat, ratMesh, old);
                }
            }

            // Each portal is linked to the other; the nearer clip plane in portal mode keeps close
            // surfaces from being cut off.
            if (PortalMode)
            {
                bluePortal = Portal.Create(levelRoot, Player.Camera, false, old);
                orangePortal = Portal.Create(levelRoot, Player.Camera, true, old);
                bluePortal.Other = orangePortal;
                orangePortal.Other = bluePortal;
                Player.Camera.nearClipPlane = 0.01f;
            }
            else Player.Camera.nearClipPlane = 0.03f;

            // The player starts on floor 0 facing the first open side, with the start sign ahead.
            Player.Place(start, 0, startDir);
            BuildStartSign(start, startDir, old);
            Rig.Apply();
            // Everything starts flat, so Loop's Grow can raise it from zero.
            SetGrowth(0f);
        }

        /// <summary>
        /// Up to 200 random draws for a cell not yet in used; the first hit is added. If all fail,
        /// any random cell is returned, possibly occupied, and it is not added.
        /// </summary>
        private Node FreeCell(HashSet<Node> used, int size, int floor)
        {
            for (int tries = 0; tries < 200; tries++)
            {
                var candidate = new Node(
                    new Vector2Int(rng.Next(size), rng.Next(size)), floor);
                if (used.Add(candidate)) return candidate;
            }
            return new Node(new Vector2Int(rng.Next(size), rng.Next(size)), floor);
        }

        // Picks `count` dead ends that the start reaches, at least minShare of the farthest
        // distance away and each as far as possible from those already picked; short of dead
        // ends, any reachable free square will do. The picks are added to `used`.
        private List<Node> SpreadDeadEnds(int count, HashSet<Node> used, int[] dist, float minShare)
        {
            var ends = new List<Node>();
            var open = new List<Node>();
            int far = 0;
            for (int f = 0; f < Level.FloorCount; f++)
                for (int x = 0; x < Level.Size; x++)
                    for (int y = 0; y < Level.Size; y++)
                    {
                        var node = new Node(new Vector2Int(x, y), f);
                        // A distance of 0 (the start) or below is skipped, as are used cells,
                        // lifts and pits.
                        int d = Level.DistanceAt(dist, node);
                        if (d <= 0 || used.Contains(node) || Level.IsLift(f, node.Cell) || Level.IsPit(f, node.Cell)) continue;
                        // The farthest distance counts over dead ends and open squares alike.
                        far = Mathf.Max(far, d);
                        (Level.Floors[f].OpenCount(node.Cell) == 1 ? ends : open).Add(node);
                    }
            // Example: with the farthest at 40 and minShare 0.5, dead ends closer than 20 steps
            // are dropped.
            ends.RemoveAll(n => Level.DistanceAt(dist, n) < far * minShare);
            var picked = new List<Node>();
            while (picked.Count < count)
            {
                // Dead ends are used first; only when none are left do the other reachable squares
                // serve.
                var pool = ends.Count > 0 ? ends : open;
                if (pool.Count == 0) break;
                // The first pick is random; each later one is the square farthest from every pick.
                int best = rng.Next(pool.Count), bestGap = -1;
                // Later picks maximise the smallest gap to any earlier pick; on a tie the earlier
                // pool entry stays.
                if (picked.Count > 0)
                    for (int i = 0; i < pool.Count; i++)
                    {
                        // Gap is grid distance with each floor of difference counting 4: picked
                        // (0,0) on floor 0 and candidate (3,2) on floor 1 give 3 + 2 + 4 = 9.
                        int gap = int.MaxValue;
                        foreach (var p in picked)
                            gap = Mathf.Min(gap, Mathf.Abs(p.Cell.x - pool[i].Cell.x) + Mathf.Abs(p.Cell.y - pool[i].Cell.y)
                                                 + 4 * Mathf.Abs(p.Floor - pool[i].Floor));
                        if (gap > bestGap) { bestGap = gap; best = i; }
                    }
                picked.Add(pool[best]);
                used.Add(pool[best]);
                // The pick is removed from its pool so it cannot be chosen twice.
                pool.RemoveAt(best);
            }
            return picked;
        }

        /// <summary>
        /// Registers a material for ClearLevel to free and returns it, so creation and tracking fit
        /// in one expression.
        /// </summary>
        private Material Track(Material m)
        {
            materials.Add(m);
            return m;
        }

        /// <summary>
        /// Builds a camera-facing sprite quad whose height keeps the texture's aspect: a 2-wide
        /// logo from a 256 by 128 texture is 1 high. Shadows are cast only for lit sprites on
        /// modern graphics.
        /// </summary>
        private GameObject SpriteObject(string name, Transform parent, Texture2D tex,
                                        float width, float pivotY, bool lit,
                                        float glow, bool old)
        {
            // Sonar mode forces every sprite built here to be lit and at glow 1.
            if (sonarMode) { lit = true; glow = 1f; } // your sonar shows everything
            float height = width * tex.height / tex.width;
            var mat = Track(TextureLibrary.SpriteMaterial(tex, old, lit, glow));
            return MeshFactory.Renderable(name, parent,
                                          MeshFactory.Quad(width, height, pivotY),
                                          mat, shadow: lit && !old);
        }

        /// <summary>
        /// The smiley hangs at eye height over its cell and grows with the maze. Old-school
        /// graphics give it a retro light, modern ones a spinning sprite and a point light,
        /// brighter in horror mode; sonar mode gives no light in either.
        /// </summary>
        private GameObject BuildSmiley(Node at, bool old, bool fake = false)
        {
            var pivot = new GameObject(fake ? "Fake Smiley" : "Smiley").transform;
            pivot.SetParent(levelRoot, false);
            pivot.position = CellCenter(at.Cell, at.Floor) + Vector3.up * EyeHeight;
            var tex = TextureLibrary.Sprite("smiley");
            // A fake smiley uses a sad version of the same texture.
            if (fake) tex = ProcArt.SadSmiley(tex);
            var sprite = SpriteObject("Face", pivot, tex,
                                    width: CellSize / 3f, pivotY: 0.5f,
                                    lit: false, glow: 2.2f, old: old);
            growables.Add((pivot, Vector3.one));
            pivot.gameObject.AddComponent<RollWithCamera>(); // always face the player

            if (old)
            {
                if (!sonarMode) RetroLight.Add(pivot.gameObject,
                    new Color(1.0f, 0.9f, 0.35f), 0.8f, 4f);
                return pivot.gameObject;
            }
            sprite.AddComponent<Spinner>().DegreesPerSecond = new Vector3(0f, 100f, 0f);
            if (sonarMode) return pivot.gameObject;
            var light = new GameObject("Glow").AddComponent<Light>();
            light.transform.SetParent(pivot, false);
            light.type = LightType.Point;
            light.color = new Color(1.0f, 0.85f, 0.2f);
            light.intensity = horror ? 3f : 1.5f;
            light.range = CellSize * 2f;
            light.shadows = LightShadows.None;
            return pivot.gameObject;
        }

        /// <summary>
        /// A key floats 0.85 above the floor, lower than a smiley, with a warm glow light that is
        /// added even in sonar mode.
        /// </summary>
        private GameObject BuildKey(Node at, bool old)
        {
            var pivot = new GameObject("Key").transform;
            pivot.SetParent(levelRoot, false);
            pivot.position = CellCenter(at.Cell, at.Floor) + Vector3.up * 0.85f;
            var sprite = SpriteObject("Key", pivot, ProcArt.Key(),
                                    width: 0.7f, pivotY: 0.5f,
                                    lit: false, glow: 2f, old: old);
            pivot.gameObject.AddComponent<RollWithCamera>(); // always turn to the player
            growables.Add((pivot, Vector3.one));
            if (old)
            {
                RetroLight.Add(pivot.gameObject, new Color(1f, 0.8f, 0.3f), 0.6f, 3f);
                return pivot.gameObject;
            }
            sprite.AddComponent<Spinner>().DegreesPerSecond = new Vector3(0f, 120f, 0f);
            var light = new GameObject("Glow").AddComponent<Light>();
            light.transform.SetParent(pivot, false);
            light.type = LightType.Point;
            light.color = new Color(1f, 0.8f, 0.3f);
            light.intensity = 1.2f;
            light.range = 3.5f;
            light.shadows = LightShadows.None;
            return pivot.gameObject;
        }

        /// <summary>
        /// A logo is only a sprite over its cell; it has no light and is not stored anywhere.
        /// </summary>
        private void BuildLogo(Node at, bool old)
        {
            var pivot = new GameObject("OpenGL Logo").transform;
            pivot.SetParent(levelRoot, false);
            pivot.position = CellCenter(at.Cell, at.Floor) + Vector3.up * 0.8f;
            SpriteObject("Logo", pivot, TextureLibrary.Sprite("opengl"),
                         width: 2f, pivotY: 0.5f,
                         lit: false, glow: 1.6f, old: old);
            pivot.gameObject.AddComponent<RollWithCamera>(); // always turn to the player
            growables.Add((pivot, Vector3.one));
        }

        /// <summary>
        /// Registered in rocks by its node, so OnPlayerArrived can find and remove it. The
        /// icosahedron is widened and flattened, then turned slowly.
        /// </summary>
        private void BuildRock(Node at, bool old)
        {
            var pivot = new GameObject("Rock").transform;
            rocks[at] = pivot.gameObject;
            pivot.SetParent(levelRoot, false);
            pivot.position = CellCenter(at.Cell, at.Floor)
                             + Vector3.up * (CellSize * 0.15f);
            var mesh = MeshFactory.Renderable("Mesh", pivot,
                                              MeshFactory.Icosahedron(CellSize * 0.15f),
                                              Track(TextureLibrary.RockMaterial(old)));
            mesh.transform.localScale = new Vector3(1.15f, 0.85f, 1f);
            mesh.AddComponent<Spinner>().DegreesPerSecond = new Vector3(0f, 35f, 0f);
            growables.Add((pivot, Vector3.one));
        }

        /// <summary>
        /// The beam starts at the lower floor's centre and spans two floor heights, reaching the
        /// floor above; a pad marks the ground. Sonar mode adds no lights, horror mode adds one
        /// beacon at the upper floor's height, and otherwise modern graphics add two glows.
        /// </summary>
        private void BuildLift(Vector2Int cell, int lower, bool old)
        {
            var pivot = new GameObject("Lift").transform;
            pivot.SetParent(levelRoot, false);
            pivot.position = CellCenter(cell, lower);
            var beam = Track(TextureLibrary.TransparentSpriteMaterial(
                Texture2D.whiteTexture, old, 0.22f));
            beam.SetColor("_BaseColor", old ? new Color(1f, 0.85f, 0.3f, 0.3f)
                                            : new Color(2.2f, 1.7f, 0.6f, 0.22f));
            MeshFactory.Renderable("Beam", pivot,
                                   MeshFactory.Tube(CellSize * 0.26f, 2 * WallHeight),
                                   beam);
            var pad = Track(TextureLibrary.TransparentSpriteMaterial(
                Texture2D.whiteTexture, old, 0.5f));
            pad.SetColor("_BaseColor", old ? new Color(1f, 0.85f, 0.3f, 0.55f)
                                           : new Color(3f, 2.3f, 0.8f, 0.45f));
            var padObj = MeshFactory.Renderable("Pad", pivot,
                                    MeshFactory.Quad(1.6f, 1.6f, 0.5f),
                                    pad);
            padObj.transform.localPosition = Vector3.up * 0.01f;
            padObj.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            growables.Add((pivot, Vector3.one));

            if (sonarMode) return;
            if (horror)
            {
                // A beacon marks the lift from afar: a retro light on
                // old-school graphics, otherwise a flickering point light.
                var beacon = new GameObject("Beacon");
                beacon.transform.SetParent(pivot, false);
                beacon.transform.localPosition = Vector3.up * WallHeight;
                if (old)
                {
                    RetroLight.Add(beacon, new Color(1f, 0.82f, 0.4f), 0.9f,
                                   LiftBeaconRange).Priority = true;
                    return;
                }
                var inner = beacon.AddComponent<Light>();
                inner.type = LightType.Point;
                inner.color = new Color(1.0f, 0.8f, 0.4f);
                inner.intensity = 4.5f;
                inner.range = LiftBeaconRange;
                inner.shadows = LightShadows.None;
                var beat = beacon.AddComponent<Flicker>();
                beat.Target = inner;
                beat.Amount = 0.06f;
                return;
            }
            if (old) return;
            // One glow on each floor: 0.3 and 1.7 wall heights put them 0.6 above the lower floor
            // and 1.4 above the upper one.
            foreach (float h in new[] { WallHeight * 0.3f, WallHeight * 1.7f })
            {
                var light = new GameObject("Glow").AddComponent<Light>();
                light.transform.SetParent(pivot, false);
                light.transform.localPosition = Vector3.up * h;
                light.type = LightType.Point;
                light.color = new Color(1f, 0.82f, 0.4f);
                light.intensity = 1.2f;
                light.range = CellSize * 1.5f;
                light.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// The sprite sits under a billboard child, so the Rat component on the pivot can move the
        /// pivot while the child turns to face the camera.
        /// </summary>
        private void BuildRat(Node at, Material mat, Mesh mesh, bool old)
        {
            var pivot = new GameObject("Rat").transform;
            pivot.SetParent(levelRoot, false);
            // The billboard child keeps the sprite facing the camera.
            var face = new GameObject("Billboard").transform;
            face.SetParent(pivot, false);
            face.gameObject.AddComponent<Billboard>();
            var sprite = MeshFactory.Renderable("Sprite", face, mesh, mat, shadow: !old);
            pivot.gameObject.AddComponent<Rat>().Init(this, at, sprite.transform, !old);
            growables.Add((pivot, Vector3.one));
        }

        /// <summary>
        /// Torch count is size squared over 12, kept between 4 and 150: size 10 gives 8, size 50
        /// gives 150. Each takes a free cell and hangs on a closed side picked from a random start;
        /// a cell open on all four sides gets none.
        /// </summary>
        private void BuildTorches(int size, int floor, HashSet<Node> used, bool old)
        {
            var maze = Level.Floors[floor];
            int n = Mathf.Clamp(size * size / 12, 4, 150);
            var flame = MonsterArt.Flame();
            var mat = Track(TextureLibrary.SpriteMaterial(flame, old, false, 4f));
            if (!old) mat.SetColor("_BaseColor",
                                   new Color(4f, 2.4f, 1.1f)); // warm self-glow
            var bracketMat = Track(TextureLibrary.RockMaterial(old));
            bracketMat.SetColor("_BaseColor", new Color(0.12f, 0.1f, 0.08f));
            var flameMesh = MeshFactory.Quad(0.16f, 0.32f, 0f);

            for (int i = 0; i < n; i++)
            {
                var cell = FreeCell(used, size, floor);
                int wall = -1;
                int r0 = rng.Next(4);
                for (int k = 0; k < 4; k++)
                    if (!maze.IsOpen(cell.Cell, (k + r0) % 4)) { wall = (k + r0) % 4; break; }
                if (wall < 0) continue; // no wall to hang it on

                var dir = new Vector3(Maze.Dirs[wall].x, 0f, Maze.Dirs[wall].y);
                var torch = new GameObject("Torch").transform;
                torch.SetParent(levelRoot, false);
                // Just in front of the wall, a little above eye height.
                torch.position = CellCenter(cell.Cell, floor)
                                 + dir * 1.38f
                                 + Vector3.up * 1.35f;
                // The torch is pushed 1.38 toward the wall, then turned to face back into the
                // cell.
                torch.rotation = Quaternion.LookRotation(-dir);
                var bracket = MeshFactory.Renderable("Bracket", torch,
                    MeshFactory.Icosahedron(0.07f), bracketMat);
                bracket.transform.localScale = new Vector3(1f, 1.6f, 1f);
                var fl = MeshFactory.Renderable("Flame", torch, flameMesh, mat);
                fl.transform.localPosition = new Vector3(0f, 0.08f, 0f);
                fl.AddComponent<Billboard>();
                growables.Add((torch, Vector3.one));

                // Old-school torches always get a flickering retro light; real lights stop at
                // MaxTorchLights across all floors.
                if (old)
                    RetroLight.Add(torch.gameObject, new Color(1f, 0.62f, 0.3f), 1.1f, 6.5f, flicker: true);
                else if (torchLights < MaxTorchLights)
                {
                    torchLights++;
                    var light = new GameObject("Light").AddComponent<Light>();
                    light.transform.SetParent(torch, false);
                    light.transform.localPosition = new Vector3(0f, WallHeight * 0.1f, 0.25f);
                    light.type = LightType.Point;
                    light.color = new Color(1f, 0.6f, 0.25f);
                    light.intensity = 2.2f;
                    light.range = 6.5f;
                    light.shadows = LightShadows.None;
                    torch.gameObject.AddComponent<Flicker>().Target = light;
                }
            }
        }

        // ---- Maze shifting: walls swap on a timer, never next to the player
        // or the monster, at a lift or the goal, or across a region boundary. ----

        private bool Protected(int floor, Vector2Int c)
        {
            // A walker guards its own cell and the cell ahead, each with the four cells next to
            // it.
            bool Near(GridWalker w)
            {
                if (w == null || w.Floor != floor) return false;
                var ahead = w.Cell + Maze.Dirs[w.Dir];
                return Mathf.Abs(c.x - w.Cell.x) + Mathf.Abs(c.y - w.Cell.y) <= 1
                    || Mathf.Abs(c.x - ahead.x) + Mathf.Abs(c.y - ahead.y) <= 1;
            }
            // Walls next to lifts, the goal, the player or the monster never change.
            return Level.IsLift(floor, c) // keep the interfloor mouths unchanged
                || (floor == Level.GoalFloor && c == Level.Goal) // nor the goal
                || Near(Player) || Near(Monster);
        }

        /// <summary>
        /// Each swap opens a closed wall between two cells and closes a random unprotected edge on
        /// the path that already joined them. That edge lies on a cycle, so the maze stays
        /// connected. Maze data changes at once; AnimateShift only shows it.
        /// </summary>
        private void Shift()
        {
            var opened = new List<(int floor, Vector3Int key)>();
            var closed = new List<(int floor, Vector3Int key)>();
            var used = new HashSet<(int, Vector3Int)>();

            for (int n = 0; n < ShiftSwaps; n++)
                for (int tries = 0; tries < 40; tries++)
                {
                    // 70% of attempts use the player's floor, so most changes happen where they
                    // can be seen.
                    int f = rng.NextDouble() < 0.7 ? Player.Floor : rng.Next(Level.FloorCount);
                    var maze = Level.Floors[f];
                    var regions = Level.Regions?[f];
                    var a = new Vector2Int(rng.Next(Level.Size), rng.Next(Level.Size));
                    int d = rng.Next(2); // east or north: each candidate wall once
                    var b = a + Maze.Dirs[d];
                    var key = Maze.WallKey(a, d);
                    if (!maze.InBounds(b) || maze.IsOpen(a, d)
                        || used.Contains((f, key)))
                        continue;
                    // Cells in different regions are never joined.
                    if (regions != null && regions[a.x, a.y] != regions[b.x, b.y])
                        continue;
                    if (Protected(f, a) || Protected(f, b)) continue;
                    // Close one wall on the existing path between the two
                    // cells, so the maze stays connected.
                    var path = maze.PathBetween(a, b);
                    // No route, or a route of only two cells, gives no edge to close.
                    if (path == null || path.Count < 3) continue;
                    var bypass = new List<(Vector2Int cell, int d2)>();
                    for (int k = 0; k + 1 < path.Count; k++)
                    {
                        var o = path[k];
                        var next = path[k + 1];
                        if (Protected(f, o) || Protected(f, next)) continue;
                        // The step's direction index, looked up from the offset between
                        // consecutive path cells.
                        int step = Array.IndexOf(Maze.Dirs, next - o);
                        // Walls already changed in this shift are skipped, so no wall flips twice
                        // in one round.
                        if (!used.Contains((f, Maze.WallKey(o, step))))
                            bypass.Add((o, step));
                    }
                    if (bypass.Count == 0) continue;
                    var (c, d2) = bypass[rng.Next(bypass.Count)];
                    maze.SetPassage(a, d, true);
                    maze.SetPassage(c, d2, false);
                    var newKey = Maze.WallKey(c, d2);
                    opened.Add((f, key));
                    closed.Add((f, newKey));
                    used.Add((f, key));
                    used.Add((f, newKey));
                    break;
                }
            // Nothing changed, so there is no animation or sound.
            if (opened.Count == 0) return;

            if (shiftAnim != null) StopCoroutine(shiftAnim);
            shiftAnim = StartCoroutine(AnimateShift(opened, closed));
            AudioManager.Play(Sfx.Shift);
        }

        // Replace one floor's wall meshes in place (no scale: this is the
        // animation's final, static state).
        private void RebuildWalls(int floor, ICollection<Vector3Int> skip)
        {
            // The same salt per floor gives the same wall variation as the first build; the white
            // mesh is not rebuilt.
            var (brick, signs, _) = MeshFactory.BuildWalls(
                Level.Floors[floor], CellSize, WallHeight, wallSalt + floor, RareWallChance, skip);
            // Only the meshes are swapped; the renderers, materials and growth scale stay.
            var (brickFilter, signFilter) = wallMeshes[floor];
            if (brickFilter.sharedMesh != null) Destroy(brickFilter.sharedMesh);
            if (signFilter.sharedMesh != null) Destroy(signFilter.sharedMesh);
            brickFilter.sharedMesh = brick;
            signFilter.sharedMesh = signs;
        }

        /// <summary>
        /// The static walls are rebuilt without the changed segments; temporary meshes sink or rise
        /// over ShiftAnimTime; then the temporaries are freed and the walls rebuilt whole.
        /// </summary>
        private IEnumerator AnimateShift(List<(int floor, Vector3Int key)> opened,
                                         List<(int floor, Vector3Int key)> closed)
        {
            var temps = new List<(Transform t, bool rising)>();
            var floors = new HashSet<int>();
            foreach (var (f, _) in opened) floors.Add(f);
            foreach (var (f, _) in closed) floors.Add(f);

            foreach (int f in floors)
            {
                // Opened walls sink into the floor and closed walls rise, as
                // separate meshes left out of the static walls meanwhile.
                var skipStatic = new HashSet<Vector3Int>();
                var sink = new List<Vector3Int>();
                var rise = new List<Vector3Int>();
                foreach (var (g, key) in opened) if (g == f) { skipStatic.Add(key); sink.Add(key); }
                foreach (var (g, key) in closed) if (g == f) { skipStatic.Add(key); rise.Add(key); }
                RebuildWalls(f, skipStatic);

                if (sink.Count > 0)
                {
                    var tempMesh = MeshFactory.BuildWallSegments(sink, CellSize,
                                                                 WallHeight);
                    var go = MeshFactory.Renderable("Sinking", wallRoots[f],
                                                    tempMesh, wallMaterial,
                                                    shadow: true);
                    temps.Add((go.transform, false));
                }
                if (rise.Count > 0)
                {
                    var tempMesh = MeshFactory.BuildWallSegments(rise, CellSize,
                                                                 WallHeight);
                    var go = MeshFactory.Renderable("Rising", wallRoots[f],
                                                    tempMesh, wallMaterial,
                                                    shadow: true);
                    temps.Add((go.transform, true));
                }
            }

            // e runs from 0 to 1; rising walls scale up with it and sinking ones down, never below
            // 0.001.
            for (float t = 0f; t < ShiftAnimTime; t += Time.deltaTime)
            {
                float e = t / ShiftAnimTime;
                foreach (var (tr, rising) in temps)
                    tr.localScale = new Vector3(1f,
                        Mathf.Max(0.001f, rising ? e : 1f - e), 1f);
                yield return null;
            }

            // Each temporary's mesh is freed with it, since it was built only for the animation.
            foreach (var (tr, _) in temps)
            {
                Destroy(tr.GetComponent<MeshFilter>().sharedMesh);
                Destroy(tr.gameObject);
            }
            // The final rebuild puts every wall of the changed floors back into the static mesh.
            foreach (int f in floors) RebuildWalls(f, null);
            shiftAnim = null;
        }

        private void SpawnMonster()
        {
            // Distances from the player over every floor; the monster spawns
            // in a band around the spawn distance.
            int[] dist = Level.Distances(Player.Node, out int maxDist);
            // Spawns at a random distance from min to min + 1. Example: size 12 with maxDist 40
            // gives 15 or 16 steps. In a maze whose farthest square is 8 steps away, band becomes
            // 8 and max 11, so only the farthest squares qualify.
            int min = MonsterSpawnDistance(Level.Size);
            int band = Mathf.Min(min, maxDist);      // shrink the required distance if the maze is small
            int max = Mathf.Max(band, min + 1);

            var candidates = new List<Node>();
            for (int f = 0; f < Level.FloorCount; f++)
                for (int x = 0; x < Level.Size; x++)
                    for (int y = 0; y < Level.Size; y++)
                    {
                        var node = new Node(new Vector2Int(x, y), f);
                        int d = Level.DistanceAt(dist, node);
                        if (d < band || d > max || Level.IsLift(f, node.Cell)) continue;
                        // Lift squares and the goal are never spawn points.
                        if (f == Level.GoalFloor && node.Cell == Level.Goal) continue;
                        candidates.Add(node);
                    }
            // With no candidate nothing spawns; Loop retries on the next frame.
            if (candidates.Count == 0) return;

            var at = candidates[rng.Next(candidates.Count)];
            var go = new GameObject("Monster");
            go.transform.SetParent(levelRoot, false);
            Monster = go.AddComponent<Monster>();
            Monster.Init(this, Player, GameSettings.IsOldSchool);
            // The monster starts facing a random direction and begins moving at once.
            Monster.Place(at.Cell, at.Floor, rng.Next(4));
            Monster.Begin();
            AudioManager.Play(Sfx.Growl);
        }

        /// <summary>
        /// The sign stands 1.3 from the start cell's centre toward its open side at eye height,
        /// facing along that side; its height follows the texture's aspect.
        /// </summary>
        private void BuildStartSign(Vector2Int cell, int dir, bool old)
        {
            var normal = new Vector3(Maze.Dirs[dir].x, 0f, Maze.Dirs[dir].y);
            var tex = TextureLibrary.Sprite("start");
            float height = CellSize * 0.6f * tex.height / tex.width;
            startSign = new GameObject("Start Sign").transform;
            startSign.SetParent(levelRoot, false);
            startSign.position = CellCenter(cell, 0) + normal * 1.3f
                                 + Vector3.up * EyeHeight;
            startSign.rotation = Quaternion.LookRotation(normal);
            var mat = Track(TextureLibrary.TransparentSpriteMaterial(tex, old, 0.75f));
            MeshFactory.Renderable("Sign", startSign,
                                   MeshFactory.Quad(CellSize * 0.6f, height, 0.5f), mat);
        }

        // Once you've passed the start sign (walked past it, roughly), it goes.
        private void UpdateStartSign()
        {
            // Once removed, the sign is never rebuilt until the next level.
            if (startSign == null) return;
            Vector3 to = Player.transform.position - startSign.position;
            to.y = 0f;
            // Passed means ahead of the sign along its facing by more than 0.05; gone means more
            // than 4.5 units away across the ground.
            bool passed = Vector3.Dot(to, startSign.forward) > 0.05f;
            bool gone = to.magnitude > CellSize * 1.5f;
            if (passed || gone)
            {
                Destroy(startSign.gameObject);
                startSign = null;
            }
        }

        // The whole maze assembles out of the ground (dark to grown at the
        // start, the same reverse at the end).
        private IEnumerator Grow(float from, float to)
        {
            // The factor moves from one end to the other over 2.2 s; the final SetGrowth sets it
            // exactly, since the last frame stops short.
            const float T = 2.2f;
            for (float t = 0f; t < T; t += Time.deltaTime)
            {
                SetGrowth(Mathf.Lerp(from, to, t / T));
                yield return null;
            }
            SetGrowth(to);
        }

        /// <summary>
        /// Walls scale only in height, while items scale uniformly from their stored full size; the
        /// 0.001 floor keeps every scale above zero.
        /// </summary>
        private void SetGrowth(float k)
        {
            k = Mathf.Max(k, 0.001f);
            foreach (var w in wallRoots)
                if (w != null) w.localScale = new Vector3(1f, k, 1f);
            foreach (var (tr, big) in growables)
                if (tr != null) tr.localScale = big * k;
        }

        /// <summary>
        /// Meshes and untracked renderer materials are freed while the hierarchy can still be
        /// walked. Unity runs Destroy at the end of the frame, so the children remain readable
        /// here. Tracked materials are freed last.
        /// </summary>
        private void ClearLevel()
        {
            // The monster object goes with the level root, so only the reference is dropped here.
            Running = false;
            Monster = null;
            if (levelRoot != null)
            {
                // Free the meshes and the untracked materials so rebuilding
                // never leaks them.
                foreach (var mf in levelRoot.GetComponentsInChildren<MeshFilter>(true))
                    if (mf.sharedMesh != null) Destroy(mf.sharedMesh);
                foreach (var mr in levelRoot.GetComponentsInChildren<MeshRenderer>(true))
                    if (mr.sharedMaterial != null && !materials.Contains(mr.sharedMaterial)) Destroy(mr.sharedMaterial);
                Destroy(levelRoot.gameObject);
            }
            // The shift animation is stopped so it does not touch freed meshes.
            if (shiftAnim != null) StopCoroutine(shiftAnim);
            shiftAnim = null;
            levelRoot = null;
            // Forces UpdateShadowFloor to apply shadows again on the next level.
            shadowFloor = -1;
            wallRoots.Clear();
            wallMeshes.Clear();
            startSign = null;
            growables.Clear();
            foreach (var m in materials)
                if (m != null) Destroy(m);
            materials.Clear();
        }

        /// <summary>
        /// Frees the level's meshes and materials when the game object is destroyed.
        /// </summary>
        private void OnDestroy() => ClearLevel();
    }
}
