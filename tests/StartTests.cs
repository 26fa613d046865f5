/*
 * These tests drive the game the way a player would, through Play: clicking named controls,
 * pressing keys, waiting game time and reading the screen text with Look. They cover the title
 * menu over the moving attract maze, New Game, the pause menu, every Options row, switching the
 * graphics look, the supporter link, and settings read back by a fresh run. Tests that change
 * GameSettings restore them in finally blocks, since one engine serves every test in turn. Most
 * tests end by checking that Engine.Errors stayed empty.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace NewLabyrinth.Tests
{
    // The start's jobs: the title, New Game, the pause menu, Options, the link and Quit.
    public class StartTests
    {
        [Fact]
        public void TitleShowsItsMenuOverTheWalkingAttractMaze()
        {
            Play.Title();
            Play.Wait(2f);
            string look = Play.Look();
            foreach (var item in new[] { "NEW GAME", "ONLINE", "OPTIONS", "QUIT GAME" }) Assert.Contains(item, look);
            // The title runs a MazeGame in attract mode. The camera moving between two waits shows
            // that the attract run is playing.
            Assert.True(Play.Find<MazeGame>().Attract);
            var at = Camera.main.transform.position;
            Play.Wait(2f);
            Assert.NotEqual(at, Camera.main.transform.position);

            // Arrows pick up the focus and walk the menu; a click opens a page.
            Play.Key(Key.DownArrow);
            Play.Key(Key.DownArrow);
            // The first DownArrow puts the focus on NEW GAME, as the link test below shows, and
            // the second moves it to ONLINE.
            Assert.Contains("> [ONLINE]", Play.Look());
            Play.Key(Key.Enter);
            Play.Wait(0.5f);
            Assert.Contains("HOST ADDRESS", Play.Look());
            // Escape closes the online page so the Options button is reachable again.
            Play.Key(Key.Escape);
            Play.Click("Options");
            Play.Wait(2f);
            Assert.Contains("LABYRINTH SIZE", Play.Look());
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void NewGameLoadsTheGameAndMazeOneStarts()
        {
            Play.Title();
            Play.Click("New Game");
            Play.Frame();
            Assert.Equal("Game", Play.Scene);
            var game = Play.Find<MazeGame>();
            Assert.False(game.Attract);
            // The game is not Running at once, so the test waits up to 5 s before reading the maze
            // number.
            Assert.True(Play.Until(() => game.Running, 5f));
            Assert.Contains("MAZE 1", Play.Look());
            var at = game.Player.transform.position;
            Play.Wait(1f);
            // The player moves within a second of game time with no key pressed.
            Assert.NotEqual(at, game.Player.transform.position);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void EscapePausesAndThePauseMenuDoesWhatItSays()
        {
            Play.Title();
            Play.Click("New Game");
            Play.Frame();
            var game = Play.Find<MazeGame>();
            Assert.True(Play.Until(() => game.Running, 5f));

            Play.Key(Key.Escape);
            // Escape sets timeScale to 0, so Play.Wait passes no game time and the player stays
            // exactly where it was.
            Assert.Equal(0f, Time.timeScale);
            Assert.Contains("> [RESUME]", Play.Look());
            var at = game.Player.transform.position;
            Play.Wait(1f);
            Assert.Equal(at, game.Player.transform.position);

            Play.Click("Resume");
            Assert.Equal(1f, Time.timeScale);
            Assert.DoesNotContain("PAUSED", Play.Look());

            var first = game.Level;
            Play.Key(Key.Escape);
            Play.Click("New Maze");
            // New Maze builds a new Level but keeps the maze count at 1 and unpauses.
            Assert.NotSame(first, game.Level);
            Assert.Equal(1, game.MazeNumber);
            Assert.Equal(1f, Time.timeScale);

            Play.Key(Key.Escape);
            Play.Click("Main Menu");
            Assert.Equal("Title", Play.Scene);
            // Main Menu also restores timeScale, so the title doesn't start frozen.
            Assert.Equal(1f, Time.timeScale);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void EveryOptionsRowChangesItsSettingAndOnlyMazeChangesRestartTheAttract()
        {
            Play.Title();
            var attract = Play.Find<MazeGame>();
            Play.Wait(1f);
            // GameMode is not in this tuple, so finally resets it on its own.
            var saved = (GameSettings.MazeSize, GameSettings.Floors, GameSettings.RatCount, GameSettings.MusicTrack,
                GameSettings.WallTexture, GameSettings.FloorTexture, GameSettings.CeilingTexture, GameSettings.MusicVolume, GameSettings.SfxVolume);
            try
            {
                Play.Click("Options");
                Play.Wait(2f);
                var level = attract.Level;
                // The click focuses the Music row. Each LeftArrow step lowers the volume by 0.05,
                // compared to 3 decimal places.
                Play.Click("Row Music");
                Play.Key(Key.LeftArrow);
                Assert.Equal(saved.MusicVolume - 0.05f, GameSettings.MusicVolume, 3);
                Play.Key(Key.DownArrow);
                Play.Key(Key.LeftArrow);
                Assert.Equal(saved.SfxVolume - 0.05f, GameSettings.SfxVolume, 3);
                Play.Key(Key.Escape);
                Assert.False(Play.Find<OptionsMenu>() != null, "Escape leaves Options open");
                // Volume changes leave the attract maze alone, so the same Level object is still
                // in place.
                Assert.Same(level, attract.Level);

                Play.Click("Options");
                Play.Wait(2f);
                Play.Click("Row Mode");
                // One click moves the mode one step on, from Normal to Horror.
                Assert.Equal(GameMode.Horror, GameSettings.GameMode);
                Play.Click("Row Labyrinth Size");
                Assert.NotEqual(saved.MazeSize, GameSettings.MazeSize);
                Play.Click("Row Floors");
                // Floors cycle through 1 to 5: 2 becomes 3, and 5 wraps to 1.
                Assert.Equal(saved.Floors % 5 + 1, GameSettings.Floors);
                Play.Click("Row Music Track");
                Assert.NotEqual(saved.MusicTrack, GameSettings.MusicTrack);
                Play.Click("Row Rats");
                Assert.NotEqual(saved.RatCount, GameSettings.RatCount);
                Assert.Contains("MONSTER", Play.Look());
                // The arrows step past the Rats row to the three texture rows in turn.
                Play.Key(Key.DownArrow);
                Play.Key(Key.RightArrow);
                Assert.NotEqual(saved.WallTexture, GameSettings.WallTexture);
                Play.Key(Key.DownArrow);
                Play.Key(Key.RightArrow);
                Assert.NotEqual(saved.FloorTexture, GameSettings.FloorTexture);
                Play.Key(Key.DownArrow);
                Play.Key(Key.RightArrow);
                Assert.NotEqual(saved.CeilingTexture, GameSettings.CeilingTexture);
                // The setting is already written to PlayerPrefs before Options closes.
                Assert.Equal(GameSettings.MazeSize, PlayerPrefs.GetInt("nl3d.mazeSize"));
                Play.Key(Key.Escape);
                // Changes that shape the maze make the attract run build a new Level when Options
                // closes.
                Assert.NotSame(level, attract.Level);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                GameSettings.GameMode = GameMode.Normal;
                (GameSettings.MazeSize, GameSettings.Floors, GameSettings.RatCount, GameSettings.MusicTrack,
                    GameSettings.WallTexture, GameSettings.FloorTexture, GameSettings.CeilingTexture, GameSettings.MusicVolume, GameSettings.SfxVolume) = saved;
            }
        }

        [Fact]
        public void SwitchingTheLookRebuildsTheMenusInTheOtherLayout()
        {
            Play.Title();
            try
            {
                Play.Click("Options");
                Play.Wait(2f);
                Play.Click("Row Graphics");
                // Clicking the Graphics row switches to the old school look, and the menus are
                // rebuilt in its mixed-case layout.
                Assert.True(GameSettings.IsOldSchool);
                Play.Wait(0.5f);
                string look = Play.Look();
                Assert.Contains("> Graphics  [<]  Old School  >", look);
                Assert.Contains("Labyrinth Size", look);
                Play.Key(Key.Escape);
                // The old school title spells its items in mixed case, unlike the modern "QUIT
                // GAME".
                Assert.Contains("Quit Game", Play.Look());

                // Back to the modern look while Options is open: the title hides at once, and its
                // heading still comes to rest where it was placed once shown.
                Play.Click("Options");
                Play.Wait(1f);
                Play.Key(Key.Enter);
                Assert.False(GameSettings.IsOldSchool);
                Play.Key(Key.Escape);
            }
            finally { GameSettings.Mode = GraphicsMode.Modern; }
            Play.Wait(2f);
            Assert.Contains("QUIT GAME", Play.Look());
            var heading = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None).Single(t => t.text == "New Labyrinth 3D");
            // The heading must sit at its modern position after the switch back, not where the old
            // school layout left it.
            Assert.Equal(new Vector2(0, 230), heading.rectTransform.anchoredPosition);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void TheSupporterLinkOpensItsAddress()
        {
            Play.Title();
            Play.Wait(2f);
            Play.Click("Ko-fi");
            // The click only records the address in Engine.OpenedUrls.
            Assert.Equal(new[] { "https://ko-fi.com/example-maker" }, Engine.OpenedUrls);
            // The link takes no keyboard focus: an arrow brings the menu back, and Enter starts a maze.
            Play.Key(Key.DownArrow);
            Play.Frame();
            Assert.Contains("> [NEW GAME]", Play.Look());
            Play.Key(Key.Enter);
            Assert.True(Play.Until(() => Play.Scene == "Game", 5f));
            // Enter started a game without opening the link a second time.
            Assert.Single(Engine.OpenedUrls);
        }

        [Fact]
        public void SettingsAreReadBackAtTheNextStartAndQuitEndsTheGame()
        {
            string config = Path.Combine(Path.GetTempPath(), "nl3d-restart-" + System.Guid.NewGuid());
            try
            {
                // Each Run starts the game anew with config as its settings folder. The first run
                // changes size, floors and rats, sets a texture, lowers the music one step, and
                // quits.
                Play.Run("wait 1\nclick Options\nwait 2\nclick Row Labyrinth Size\nclick Row Floors\nclick Row Rats\n" +
                         "key DownArrow\nkey RightArrow\nkey DownArrow\nkey DownArrow\nkey DownArrow\nkey LeftArrow\nkey Escape\n" +
                         "wait 2\nclick Quit Game\nlook\n", config);
                // A second run with the same folder must show the values from the first.
                string look = Play.Run("wait 1\nclick Options\nwait 2\nlook\n", config);
                Assert.Contains("LABYRINTH SIZE  ‹  20 × 20  ›", look);
                Assert.Contains("FLOORS  ‹  2  ›", look);
                Assert.Contains("RATS  ‹  2  ›", look);
                Assert.Contains("WALL TEXTURE  ‹  WOOD  ›", look);
                Assert.Contains("MUSIC  95", look);
                // The mode row was never touched, so it reads back as Normal.
                Assert.Contains("MODE  ‹  NORMAL  ›", look);

                string quit = Play.Run("wait 1\nclick Quit Game\nlook\n", config);
                // The final look finds no camera, showing that Quit Game closed the game before
                // the script ended.
                Assert.DoesNotContain("camera", quit);
            }
            finally { if (Directory.Exists(config)) Directory.Delete(config, true); }
        }
    }
}
