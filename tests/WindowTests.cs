/*
 * Exercises the launcher window and its options dialog through their real WinForms controls. One
 * test renders both to PNG through Program.Main's --preview mode and samples pixels. The others
 * create a Window over a temporary root with default Settings, click buttons found by caption, and
 * then check the JSON, options.txt, mod config files and instance.cfg written under the game
 * folder and its parent. The last test points client.json at a listening and a closed loopback
 * port and reads the window's private server-pill fields once its check finishes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static Garlebex.Tests.Support;

namespace Garlebex.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Joins the game folder with the given path parts and returns the file's text; a file that
        /// was never written makes the read throw.
        /// </summary>
        static string Read(string game, params string[] path)
        {
            return File.ReadAllText(Path.Combine(new[] { game }.Concat(path).ToArray()));
        }

        [Fact]
        public void PreviewWritesTheWindowAndTheDialog()
        {
            string dir = TempDir(), main = Path.Combine(dir, "main.png"), dialog = Path.Combine(dir, "dialog.png");
            // Main runs inside OnUi and must return 0, after which both PNG paths have to open as
            // bitmaps.
            OnUi(() => Assert.Equal(0, Program.Main(new[] { "--preview", main, dialog })));
            using (var window = new Bitmap(main))
            using (var options = new Bitmap(dialog))
            {
                Assert.Equal(new Size(880, 504), window.Size);
                // JUGAR and Guardar are controls drawn over the theme: their crimson fill shows.
                Color play = window.GetPixel(600, 404), save = options.GetPixel(380, 432);
                Assert.True(play.R > 150 && play.G < 80, play.ToString());
                Assert.True(save.R > 150 && save.G < 80, save.ToString());
            }
        }

        [Fact]
        public void QuickMemoryButtonSavesAndAppliesWithTheOfflineNick()
        {
            string root = TempDir(), game = GameRoot(root);
            Run(() => new Window(root, new Settings()), async window =>
            {
                Find<CheckBox>(window, "Modo Offline").Checked = true;
                // The nick is entered with surrounding spaces, and the saved offline_name is
                // expected trimmed to Misty.
                window.Controls.OfType<TextBox>().Single().Text = " Misty ";
                // Pressing 12 GB must select it and deselect 8 GB, so the quick-memory buttons act
                // as a single choice; 12 GB is stored as 12 × 1024 = 12288 MB.
                Find<ModernButton>(window, "12 GB").PerformClick();
                Assert.True(Find<ModernButton>(window, "12 GB").IsSelected);
                Assert.False(Find<ModernButton>(window, "8 GB").IsSelected);
                await Task.Yield();
            });
            string perf = Read(game, "config", "cobblemon-garlebex", "performance.json");
            Assert.Contains("\"configured\":true", perf);
            Assert.Contains("\"memory_mb\":12288", perf);
            Assert.Contains("\"offline_mode\":true", perf);
            Assert.Contains("\"offline_name\":\"Misty\"", perf);
            // One click is expected to apply more than memory: render distance 12, Distant
            // Horizons in DEFAULT mode, shaders on, and MaxMemAlloc in the instance.cfg one folder
            // above the game folder.
            Assert.Contains("renderDistance:12", Read(game, "options.txt"));
            Assert.Contains("rendererMode = \"DEFAULT\"", Read(game, "config", "DistantHorizons.toml"));
            Assert.Contains("enableShaders=true", Read(game, "config", "iris.properties"));
            Assert.Contains("MaxMemAlloc=12288", Read(Path.GetDirectoryName(game), "instance.cfg"));
        }

        [Fact]
        public void OptionsDialogCancelsOrSavesTheEditedPrefs()
        {
            string root = TempDir(), game = GameRoot(root);
            Run(() => new Window(root, new Settings()), async window =>
            {
                var options = Find<ModernButton>(window, "⚙ Opciones de Minecraft");
                // WhenOpen is set up before the click so its handler is already waiting when the
                // dialog appears; awaiting the task makes sure the handler ran before the next
                // assertion.
                Task cancel = WhenOpen(f => f is PerformanceDialog, d => Find<ModernButton>(d, "Cancelar").PerformClick());
                options.PerformClick();
                await cancel;
                // Cancelling must write nothing, so the performance file still does not exist.
                Assert.False(File.Exists(Engine.PerfPath(game)));

                Task save = WhenOpen(f => f is PerformanceDialog, d =>
                {
                    // The boxes are found by Name, and SelectedItem is given boxed ints, so the
                    // selection only takes if the list holds equal int items such as 16384.
                    d.Controls.OfType<ComboBox>().Single(c => c.Name == "memory_mb").SelectedItem = 16384;
                    d.Controls.OfType<ComboBox>().Single(c => c.Name == "max_fps").SelectedItem = 260;
                    Find<CheckBox>(d, "Shaders").Checked = false;
                    Find<ModernButton>(d, "Guardar").PerformClick();
                });
                options.PerformClick();
                await save;
            });
            // Saving writes the chosen values to performance.json and carries them into
            // iris.properties, options.txt and instance.cfg.
            string perf = File.ReadAllText(Engine.PerfPath(game));
            Assert.Contains("\"memory_mb\":16384", perf);
            Assert.Contains("\"max_fps\":260", perf);
            Assert.Contains("\"shaders\":false", perf);
            Assert.Contains("enableShaders=false", Read(game, "config", "iris.properties"));
            Assert.Contains("maxFps:260", Read(game, "options.txt"));
            Assert.Contains("MaxMemAlloc=16384", Read(Path.GetDirectoryName(game), "instance.cfg"));
        }

        [Fact]
        public void ServerPillShowsTheServerOfClientJsonOnlineOrDisconnected()
        {
            // Binding to port 0 lets the OS pick a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int open = ((IPEndPoint)listener.LocalEndpoint).Port, shut = ((IPEndPoint)closed.LocalEndpoint).Port;
            // The second listener is stopped at once, so shut names a port that nothing listens
            // on, while the first listener stays open.
            closed.Stop();
            try
            {
                foreach (int port in new[] { open, shut })
                {
                    string root = TempDir(), config = Path.Combine(GameRoot(root), "config", "cobblemon-garlebex");
                    Directory.CreateDirectory(config);
                    File.WriteAllText(Path.Combine(config, "client.json"), Engine.Json.Serialize(new GateConfig { host = "127.0.0.1", port = port }));
                    string pill = null;
                    Run(() => new Window(root, new Settings()), async window =>
                    {
                        // The test treats serverPillLive turning true as the end of the server
                        // check and only then reads the pill text.
                        await Until(() => (bool)Private(window, "serverPillLive"), "the server check");
                        pill = (string)Private(window, "serverPillText");
                    });
                    if (port == open) Assert.Matches(@"^● En línea \(\d+ ms\) · 127\.0\.0\.1$", pill);
                    else Assert.Equal("● Desconectado · 127.0.0.1:" + shut, pill);
                }
            }
            finally
            {
                // The open listener is stopped in finally, so its port is released even when an
                // assertion fails.
                listener.Stop();
            }
        }
    }
}
