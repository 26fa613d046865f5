// The start: registers the two scenes, loads Title and runs the frames, reading one command a
// line from standard input (see README). Input is read a byte at a time, never ahead, since
// the file dialog stand-in reads the line after the click that opened it.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using NewLabyrinth;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

/// <summary>The build's scene table: each scene is one object holding its script.</summary>
public static class Scenes
{
    public static void Register()
    {
        Engine.RegisterScene(GameScene.TitleScene, () => new GameObject("Title").AddComponent<TitleScreen>());
        Engine.RegisterScene(TitleScreen.GameScene, () => new GameObject("Game").AddComponent<GameScene>());
    }
}

static class Program
{
    static bool fast;
    static readonly Stopwatch clock = Stopwatch.StartNew();
    static double due;
    static readonly Stream input = Console.OpenStandardInput(1);

    static int Main(string[] args)
    {
        fast = Array.IndexOf(args, "--fast") >= 0;
        Scenes.Register();
        SceneManager.LoadScene(GameScene.TitleScene);
        due = clock.Elapsed.TotalSeconds;
        Frame();

        string line;
        while (!Engine.QuitRequested && (line = ReadLine()) != null)
        {
            due = clock.Elapsed.TotalSeconds;
            string[] parts = line.Trim().Split(' ', 2);
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0].ToLowerInvariant())
            {
                case "":
                    break;
                case "wait":
                    if (!double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)) { Console.WriteLine("wait takes seconds"); break; }
                    for (double t = 0; t < seconds - 1e-6 && !Engine.QuitRequested; ) t += Frame();
                    break;
                case "key":
                    if (!Enum.TryParse(arg, true, out Key key) || key == Key.None) { Console.WriteLine("unknown key: " + arg); break; }
                    Keyboard.current.Press(key);
                    Frame();
                    break;
                case "click":
                    if (ScreenReader.Click(arg)) Frame();
                    else Console.WriteLine("nothing to click: " + arg);
                    break;
                case "type":
                    if (!ScreenReader.Type(arg)) Console.WriteLine("no input field is selected");
                    break;
                case "look":
                    Console.WriteLine(ScreenReader.Look());
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    Console.WriteLine("unknown command: " + parts[0] + " (wait S, key NAME, click TEXT, type TEXT, look, quit)");
                    break;
            }
        }
        // The end of the input closes the game as closing its window would.
        Engine.Quit();
        return 0;
    }

    // One frame of 1/targetFrameRate seconds (1/60 when unset), paced to real time unless --fast.
    static float Frame()
    {
        float dt = Application.targetFrameRate > 0 ? 1f / Application.targetFrameRate : 1f / 60f;
        due += dt;
        if (!fast)
        {
            double wait = due - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        Engine.Step(dt);
        return dt;
    }

    static string ReadLine()
    {
        var bytes = new MemoryStream();
        var one = new byte[1];
        while (true)
        {
            int n = input.Read(one, 0, 1);
            if (n <= 0) return bytes.Length > 0 ? Encoding.UTF8.GetString(bytes.ToArray()) : null;
            if (one[0] == '\n') return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
            bytes.WriteByte(one[0]);
        }
    }
}
