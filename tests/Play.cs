using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

namespace NewLabyrinth.Tests
{
    // Plays the game as the start does: its scenes, fixed frames, keys and clicks.
    static class Play
    {
        static Play() => Scenes.Register();

        public static float FrameTime => Application.targetFrameRate > 0 ? 1f / Application.targetFrameRate : 1f / 60f;

        /// <summary>A fresh start on the title screen.</summary>
        public static void Title()
        {
            Engine.Reset();
            SceneManager.LoadScene(GameScene.TitleScene);
            Frame(); // loads the scene
            Frame(); // starts it
        }

        public static void Frame() => Engine.Step(FrameTime);

        public static void Wait(float seconds)
        {
            for (float t = 0; t < seconds - 1e-4f; t += FrameTime) Frame();
        }

        /// <summary>Runs frames until done() holds, for at most `seconds`.</summary>
        public static bool Until(Func<bool> done, float seconds)
        {
            for (float t = 0; t < seconds; t += FrameTime)
            {
                if (done()) return true;
                Frame();
            }
            return done();
        }

        public static void Key(Key key)
        {
            Keyboard.current.Press(key);
            Frame();
        }

        public static void Click(string text)
        {
            Assert.True(ScreenReader.Click(text), "nothing to click: " + text + "\n" + ScreenReader.Look());
            Frame();
        }

        public static string Look() => ScreenReader.Look();
        public static string Scene => SceneManager.GetActiveScene().name;
        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

        /// <summary>On the title screen: sets the options through the Options menu, then New Game.</summary>
        public static MazeGame NewGame(GameMode mode, int size = 5, int floors = 1, int rats = 0, GraphicsMode look = GraphicsMode.Modern)
        {
            Title();
            Click("Options");
            Wait(2f);
            for (int i = 0; i < 12 && GameSettings.GameMode != mode; i++) Click("Row Mode");
            for (int i = 0; i < 8 && GameSettings.MazeSize != size; i++) Click("Row Labyrinth Size");
            for (int i = 0; i < 6 && GameSettings.Floors != floors; i++) Click("Row Floors");
            for (int i = 0; i < 12 && GameSettings.RatCount != rats; i++) Click("Row Rats");
            Assert.Equal((mode, size, floors, rats), (GameSettings.GameMode, GameSettings.MazeSize, GameSettings.Floors, GameSettings.RatCount));
            if (look != GameSettings.Mode) Click("Row Graphics");
            Key(UnityEngine.InputSystem.Key.Escape);
            Click("New Game");
            Frame();
            var game = Find<MazeGame>();
            Assert.True(Until(() => game.Running, 6f), "the maze never started");
            return game;
        }

        /// <summary>The squares where objects of that name stand in the level.</summary>
        public static System.Collections.Generic.List<Node> Where(MazeGame game, string name)
        {
            var list = new System.Collections.Generic.List<Node>();
            foreach (var t in game.GetComponentsInChildren<Transform>())
                if (t.name == name)
                {
                    var p = t.position;
                    list.Add(new Node(new Vector2Int(Mathf.FloorToInt(p.x / MazeGame.CellSize), Mathf.FloorToInt(p.z / MazeGame.CellSize)),
                        Mathf.RoundToInt((p.y - 1f) / MazeGame.WallHeight)));
                }
            return list;
        }

        static (Node, int) lastPress;

        /// <summary>One frame, pressing the arrow that queues the turn onto the shortest route to
        /// target for the square whose choice comes next, as GridWalker makes it: a square is
        /// chosen as it is entered (an arc ends on that edge), a straight approach may still turn
        /// late, and a forced bend leaves the queue as it was.</summary>
        public static void Steer(MazeGame game, Node target)
        {
            var p = game.Player;
            var heading = new Vector3(Maze.Dirs[p.Dir].x, 0f, Maze.Dirs[p.Dir].y);
            var toCentre = game.CellCenter(p.Cell, p.Floor) + Vector3.up * MazeGame.EyeHeight - p.transform.position;
            bool approaching = !p.IsTurning && Vector3.Dot(toCentre, heading) > 0.05f;
            // Standing at a centre, not turning: a stop (a lift, a rock's flip) whose choice is under way.
            bool standing = !p.IsTurning && toCentre.sqrMagnitude < 0.0025f;
            if (!game.Running || standing || (p.IsTurning && game.Level.IsLift(p.Floor, p.Cell))
                || (!approaching && !game.Level.Floors[p.Floor].IsOpen(p.Cell, p.Dir))) { Frame(); return; }
            // While walking to a centre the square's own choice is still open; past it, or turning,
            // the next choice is the square ahead's.
            var at = approaching ? p.Node : game.Level.Step(p.Node, p.Dir);
            int want = game.Level.FirstStep(at, target);
            var m = game.Level.Floors[at.Floor];
            int ways = 0;
            foreach (int d in new[] { p.Dir, (p.Dir + 1) % 4, (p.Dir + 3) % 4 }) if (m.IsOpen(at.Cell, d)) ways++;
            int delta = (want - p.Dir + 4) % 4;
            // A square still holding something (a rock) flips the view before its choice is made.
            bool flipped = p.Flipped != (game.HasEventAt(at.Cell, at.Floor) && !at.Equals(target));
            var turn = delta == 0 ? QueuedTurn.Forward : delta == 2 ? QueuedTurn.Back
                : (delta == 1) != flipped ? QueuedTurn.Right : QueuedTurn.Left;
            // One press a square and heading, as a player gives; only where the walker has a choice
            // (a dead end turns back by itself), and Forward only to clear a wrong turn queued.
            bool choice = turn == QueuedTurn.Back ? ways > 0 : ways > 1;
            if (want < 0 || !choice || turn == p.Queued || (turn == QueuedTurn.Forward && p.Queued == QueuedTurn.None)
                || lastPress.Equals((at, p.Dir))) { Frame(); return; }
            lastPress = (at, p.Dir);
            Key(turn == QueuedTurn.Back ? UnityEngine.InputSystem.Key.DownArrow : turn == QueuedTurn.Forward ? UnityEngine.InputSystem.Key.UpArrow
                : turn == QueuedTurn.Left ? UnityEngine.InputSystem.Key.LeftArrow : UnityEngine.InputSystem.Key.RightArrow);
        }

        /// <summary>Steers toward the target (the goal by default) until done() holds.</summary>
        public static bool SteerUntil(MazeGame game, Func<bool> done, float seconds, Func<Node> target = null)
        {
            for (float t = 0; t < seconds; t += FrameTime)
            {
                if (done()) return true;
                Steer(game, target != null ? target() : new Node(game.Level.Goal, game.Level.GoalFloor));
            }
            return done();
        }

        /// <summary>Runs the start itself with the given console input; returns what it printed.</summary>
        public static string Run(string input, string configHome, int timeoutMs = 120000)
        {
            var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "NewLabyrinth3D.dll")}\" --fast")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            info.Environment["XDG_CONFIG_HOME"] = configHome;
            using var p = Process.Start(info);
            var err = p.StandardError.ReadToEndAsync();
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(timeoutMs), "the game did not end");
            Assert.True(p.ExitCode == 0, "exit " + p.ExitCode + ": " + err.Result);
            return output;
        }
    }
}
