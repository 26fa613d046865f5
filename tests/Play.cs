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
