/*
 * Holds the game's settings as static fields. They are read from PlayerPrefs once, on first
 * access, and written back on every setter. Every property calls Load first, so callers need no
 * setup order. Each setter then calls Save, which writes all persisted values and raises Changed.
 * BeginTemporary and EndTemporary swap in per-game mode, size, floors and rats, while Save keeps
 * persisting the snapshot taken before them.
 */
using System;
using UnityEngine;

namespace NewLabyrinth
{
    public static class GameSettings
    {
        /// <summary>
        /// Choice lists for menus; every MazeSizes entry lies inside the 5..50 range that Load and
        /// the MazeSize setter clamp to.
        /// </summary>
        public static readonly int[] MazeSizes = { 5, 10, 20, 30, 40, 50 };
        public static readonly int[] RatCounts = { 0, 1, 2, 3, 4, 5, 10, 25, 50, 75, 100 };
        public const int TinySize = 5;
        public const int MaxRats = 100;
        public const int MaxFloors = 5;
        public const string DefaultWall = "res:wall";
        public const string DefaultFloor = "res:floor";
        public const string DefaultCeiling = "res:ceiling";

        /// <summary>
        /// Set by the first Load, so PlayerPrefs are read only once per run.
        /// </summary>
        static bool loaded;
        static GraphicsMode mode;
        static int mazeSize, ratCount;
        static string wallTexture, floorTexture, ceilingTexture;
        static float musicVolume, sfxVolume;
        static GameMode gameMode;
        static int floors;

        static int musicTrack;
        public const int RandomTrack = 0;
        public static int MusicTrack
        {
            get { Load(); return musicTrack; }
            // Clamped to RandomTrack..AudioManager.TrackCount, so -3 is stored as 0.
            set { Load(); musicTrack = Mathf.Clamp(value, RandomTrack, AudioManager.TrackCount); Save(); }
        }

        // temporarily change size/rats/floors/mode without saving them
        static bool temporary;
        /// <summary>
        /// Mode, size, floors and rats from before the first BeginTemporary; Save persists these
        /// instead of the live values while temporary is set.
        /// </summary>
        static (GameMode, int, int, int) saved;
        public static event Action Changed;

        public static void BeginTemporary(GameMode mode, int size, int floorCount, int rats)
        {
            Load();
            // Snapshot only on the first call, so a second BeginTemporary before EndTemporary
            // still restores the original values.
            if (!temporary) saved = (gameMode, mazeSize, floors, ratCount);
            temporary = true;
            gameMode = mode;
            mazeSize = size;
            floors = floorCount;
            ratCount = rats;
            // Raised directly because nothing is saved here.
            Changed?.Invoke();
        }

        public static void EndTemporary()
        {
            // Without a prior BeginTemporary this does nothing and raises no event.
            if (!temporary) return;
            (gameMode, mazeSize, floors, ratCount) = saved;
            temporary = false;
            Changed?.Invoke();
        }

        public static GraphicsMode Mode
        {
            get { Load(); return mode; }
            set { Load(); mode = value; Save(); }
        }

        public static int MazeSize
        {
            get { Load(); return mazeSize; }
            set
            {
                Load();
                mazeSize = Mathf.Clamp(value, TinySize, 50);
                // Horror never keeps the tiny size: 3 in Horror clamps to 5, then becomes 10.
                if (mazeSize == TinySize && gameMode == GameMode.Horror) mazeSize = 10;
                Save();
            }
        }

        public static int RatCount
        {
            get { Load(); return ratCount; }
            set { Load(); ratCount = Mathf.Clamp(value, 0, MaxRats); Save(); }
        }

        public static string WallTexture { get { Load(); return wallTexture; } set { Load(); wallTexture = value; Save(); } }
        public static string FloorTexture { get { Load(); return floorTexture; } set { Load(); floorTexture = value; Save(); } }
        public static string CeilingTexture { get { Load(); return ceilingTexture; } set { Load(); ceilingTexture = value; Save(); } }

        public static float MusicVolume { get { Load(); return musicVolume; } set { Load(); musicVolume = Mathf.Clamp01(value); Save(); } }
        public static float SfxVolume { get { Load(); return sfxVolume; } set { Load(); sfxVolume = Mathf.Clamp01(value); Save(); } }

        public static int Floors
        {
            get { Load(); return floors; }
            set { Load(); floors = Mathf.Clamp(value, 1, MaxFloors); Save(); }
        }

        public static GameMode GameMode
        {
            get { Load(); return gameMode; }
            set
            {
                Load();
                gameMode = value;
                // Switching to Horror with a size-5 maze raises it to 10, matching the MazeSize
                // setter.
                if (gameMode == GameMode.Horror && mazeSize == TinySize) mazeSize = 10;
                Save();
            }
        }
        public static bool HorrorMode => GameMode == GameMode.Horror;
        public static bool ShiftingMode => GameMode == GameMode.Shifting;
        public static bool SonarMode => GameMode == GameMode.Sonar;
        public static bool EndlessMode => GameMode == GameMode.Endless;
        public static int EndlessBest
        {
            // Goes straight through PlayerPrefs without Load; it reads 0 when unset.
            get => PlayerPrefs.GetInt("nl3d.endlessBest");
            set { PlayerPrefs.SetInt("nl3d.endlessBest", value); PlayerPrefs.Save(); }
        }
        public static bool IsOldSchool => Mode == GraphicsMode.OldSchool;

        static void Load()
        {
            if (loaded) return;
            loaded = true;
            mode = GraphicsMode.Modern; // always modern at launch
            // Saved values are clamped again, so a stored size of 99 loads as 50.
            mazeSize = Mathf.Clamp(PlayerPrefs.GetInt("nl3d.mazeSize", 10), TinySize, 50);
            ratCount = Mathf.Clamp(PlayerPrefs.GetInt("nl3d.ratCount", 1), 0, MaxRats);
            wallTexture = PlayerPrefs.GetString("nl3d.wallTex", DefaultWall);
            floorTexture = PlayerPrefs.GetString("nl3d.floorTex", DefaultFloor);
            ceilingTexture = PlayerPrefs.GetString("nl3d.ceilingTex", DefaultCeiling);
            musicVolume = PlayerPrefs.GetFloat("nl3d.musicVolume", 1f);
            sfxVolume = PlayerPrefs.GetFloat("nl3d.sfxVolume", 0.85f);
            gameMode = GameMode.Normal; // rule variants are chosen per game, never saved
            floors = Mathf.Clamp(PlayerPrefs.GetInt("nl3d.floors", 1), 1, MaxFloors);
            musicTrack = Mathf.Clamp(PlayerPrefs.GetInt("nl3d.musicTrack", AudioManager.TitleTrack), RandomTrack, AudioManager.TrackCount);
        }

        static void Save()
        {
            // While temporary, the pre-BeginTemporary size, rats and floors are written, so
            // per-game values never reach PlayerPrefs.
            PlayerPrefs.SetInt("nl3d.mazeSize", temporary ? saved.Item2 : mazeSize);
            PlayerPrefs.SetInt("nl3d.ratCount", temporary ? saved.Item4 : ratCount);
            PlayerPrefs.SetString("nl3d.wallTex", wallTexture);
            PlayerPrefs.SetString("nl3d.floorTex", floorTexture);
            PlayerPrefs.SetString("nl3d.ceilingTex", ceilingTexture);
            PlayerPrefs.SetFloat("nl3d.musicVolume", musicVolume);
            PlayerPrefs.SetFloat("nl3d.sfxVolume", sfxVolume);
            PlayerPrefs.SetInt("nl3d.floors", temporary ? saved.Item3 : floors);
            PlayerPrefs.SetInt("nl3d.musicTrack", musicTrack);
            PlayerPrefs.Save();
            // Every setter ends here, so Changed fires on each set, even when the value did not
            // change.
            Changed?.Invoke();
        }
    }
}
