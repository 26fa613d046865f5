/*
 * Each test instance writes a tiny PNG and a text file to its own temp folder. TextureLibrary must
 * load the image with its pixels and name, and refuse the text file. The Options Wall Texture row
 * opens a file dialog that reads a path from standard input, so ClickAndAnswer feeds it a line
 * through a libc pipe. Dispose puts back the default wall and deletes the folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace NewLabyrinth.Tests
{
    // Textures: a chosen image file loads; the rows cycle the built-ins and the chosen file.
    public class TextureTests : IDisposable
    {
        // 3x2: red, green, blue over white, black and a faint blue-grey.
        const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAYAAACddGYaAAAAGklEQVR42mP4z8DwHwwZ/gNJIGAAsrhE5DQAoUELWpCoMfoAAAAASUVORK5CYII=";
        readonly string dir = Path.Combine(Path.GetTempPath(), "nl3d-tex-" + Guid.NewGuid());
        readonly string image, text;

        public TextureTests()
        {
            Directory.CreateDirectory(dir);
            image = Path.Combine(dir, "mybricks.png");
            File.WriteAllBytes(image, Convert.FromBase64String(Png));
            text = Path.Combine(dir, "notes.txt");
            File.WriteAllText(text, "not an image");
        }

        public void Dispose()
        {
            GameSettings.WallTexture = GameSettings.DefaultWall;
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// These libc calls work only where a C library named libc exposes POSIX descriptors, as on
        /// Linux.
        /// </summary>
        [DllImport("libc")] static extern int pipe(int[] fds);
        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int to);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern nint write(int fd, byte[] buffer, nint count);

        // Clicks `control` while the file dialog stand-in, which reads standard input, gets `line`.
        static void ClickAndAnswer(string control, string line)
        {
            var fds = new int[2];
            Assert.Equal(0, pipe(fds));
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            // The write end is closed right after writing, so the dialog sees end of input after
            // the single line.
            write(fds[1], bytes, bytes.Length);
            close(fds[1]);
            // fd 0 is saved with dup, then replaced by the pipe's read end. The extra copy in
            // fds[0] is closed because fd 0 now holds it.
            int saved = dup(0);
            dup2(fds[0], 0);
            close(fds[0]);
            // finally puts the real standard input back even if the click throws.
            try { Play.Click(control); }
            finally { dup2(saved, 0); close(saved); }
        }

        [Fact]
        public void SurfaceLoadsAnImageFileAndRefusesOneThatIsNoImage()
        {
            var tex = TextureLibrary.Surface(TextureLibrary.FileKey(image), null);
            Assert.Equal((3, 2), (tex.width, tex.height));
            // Unity counts texture rows from the bottom, so the image's top row, starting with
            // red, is y = 1.
            Assert.Equal((Color32)Color.red, (Color32)tex.GetPixel(0, 1));
            Assert.Equal((Color32)Color.white, (Color32)tex.GetPixel(0, 0));
            Assert.Equal(new Color32(10, 20, 30, 40), (Color32)tex.GetPixel(2, 0));
            Assert.Equal("mybricks.png", TextureLibrary.Label(TextureLibrary.FileKey(image)));

            // A file that isn't an image gives null with no fallback, and the fallback's built-in
            // texture, named "wall", when DefaultWall is passed.
            Assert.Null(TextureLibrary.Surface(TextureLibrary.FileKey(text), null));
            Assert.Equal("wall", TextureLibrary.Surface(TextureLibrary.FileKey(text), GameSettings.DefaultWall).name);
        }

        [Fact]
        public void TextureRowCyclesTheBuiltInsAndTheChosenFileAndTheNextMazeWearsIt()
        {
            Play.Title();
            Play.Click("Options");
            Play.Wait(2f);
            ClickAndAnswer("Row Wall Texture", image);
            Assert.Equal(TextureLibrary.FileKey(image), GameSettings.WallTexture);
            Assert.Contains("> [WALL TEXTURE]  [‹]  [MYBRICKS.PNG]", Play.Look());
            // LeftArrow from the chosen file moves to the built-in openglwall, and RightArrow from
            // there reaches DefaultWall.
            Play.Key(Key.LeftArrow);
            Assert.Equal("res:openglwall", GameSettings.WallTexture);
            Play.Key(Key.RightArrow);
            Assert.Equal(GameSettings.DefaultWall, GameSettings.WallTexture);

            ClickAndAnswer("Row Wall Texture", text);
            // A text file or an empty answer leaves the default wall in place.
            Assert.Equal(GameSettings.DefaultWall, GameSettings.WallTexture);
            ClickAndAnswer("Row Wall Texture", "");
            Assert.Equal(GameSettings.DefaultWall, GameSettings.WallTexture);

            ClickAndAnswer("Row Wall Texture", image);
            Play.Key(Key.Escape);
            Play.Click("New Game");
            Play.Frame();
            var game = Play.Find<MazeGame>();
            Assert.True(Play.Until(() => game.Running, 6f));
            // The next maze's Brick renderer carries the chosen file as its base map, named after
            // the file.
            var brick = Array.Find(game.GetComponentsInChildren<MeshRenderer>(), r => r.name == "Brick");
            Assert.Equal("mybricks.png", brick.sharedMaterial.GetTexture("_BaseMap").name);
            Assert.Empty(Engine.Errors);
        }
    }
}
