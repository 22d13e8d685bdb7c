using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static Garlebex.Tests.Support;

namespace Garlebex.Tests
{
    public class PlayTests
    {
        // A launcher folder with the PrismLauncher stand-in where prism_path points, a release
        // published beside it and, where asked, prefs the player already saved.
        static Settings Install(string root, int gatePort, bool configured)
        {
            string prism = Path.Combine(root, "runtime", "prism");
            Directory.CreateDirectory(prism);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "prism", "prismlauncher.exe"), Path.Combine(prism, "prismlauncher.exe"));
            string publish = Path.Combine(root, "publish");
            Directory.CreateDirectory(publish);
            Write(publish, Pack(publish, "r1", gatePort));
            if (configured) Engine.SaveAndApplyPerf(GameRoot(root), new PerfPrefs { memory_mb = 6144 });
            return new Settings();
        }

        static string[] Launches(string root)
        {
            string log = Path.Combine(root, "runtime", "prism", "prismlauncher-stand-in.log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        static bool MessageBoxOpen(Form f)
        {
            return !(f is Window) && !(f is PerformanceDialog);
        }

        static async Task Play(Window window)
        {
            var play = Find<ModernButton>(window, "▶  JUGAR");
            play.PerformClick();
            await Until(() => play.Enabled, "JUGAR to finish");
        }

        [Fact]
        public void JugarSyncsTheInstanceAndStartsItOnlineOrOffline()
        {
            string root = TempDir(), prism = Path.Combine(root, "runtime", "prism"), instance = Path.Combine(prism, "instances", "cobblemon-garlebex");
            Settings settings = Install(root, 25565, true);
            Run(() => new Window(root, settings), async window =>
            {
                await Play(window);
                Assert.Equal("Iniciando Minecraft (6 GB RAM)…", Private(window, "statusText"));
                await Until(() => Launches(root).Length == 1, "the first launch");

                Find<CheckBox>(window, "Modo Offline").Checked = true;
                window.Controls.OfType<TextBox>().Single().Text = " Ash Ketchum! ";
                await Play(window);
                Assert.Equal("AshKetchum", window.Controls.OfType<TextBox>().Single().Text);
                await Until(() => Launches(root).Length == 2, "the second launch");
            });
            Assert.Equal(new[] { "-d \"" + prism + "\" -l \"cobblemon-garlebex\"", "-d \"" + prism + "\" -l \"cobblemon-garlebex\" -o \"AshKetchum\"" }, Launches(root));
            Assert.True(File.Exists(Path.Combine(instance, ".minecraft", "mods", "cobblemon-garlebex-gate-1.0.jar")));
            Assert.Contains("{\"uid\":\"net.fabricmc.fabric-loader\",\"version\":\"0.16.5\"}", File.ReadAllText(Path.Combine(instance, "mmc-pack.json")));
            Assert.Contains("MaxMemAlloc=6144", File.ReadAllText(Path.Combine(instance, "instance.cfg")));
            Assert.Contains("lang:es_mx", File.ReadAllText(Path.Combine(instance, ".minecraft", "options.txt")));
        }

        [Fact]
        public void JugarRefusesAMenuOfAnotherServerOrAGameAlreadyOpen()
        {
            string mismatched = TempDir();
            Settings settings = Install(mismatched, 25566, true);
            Run(() => new Window(mismatched, settings), async window =>
            {
                Task close = WhenOpen(MessageBoxOpen, f => f.Close());
                await Play(window);
                await close;
                Assert.Equal("No se pudo iniciar el juego.", Private(window, "statusText"));
            });
            // The release was synced and the instance prepared; only the launch was refused.
            Assert.True(File.Exists(Path.Combine(mismatched, "runtime", "prism", "instances", "cobblemon-garlebex", "mmc-pack.json")));
            Assert.Empty(Launches(mismatched));

            string running = TempDir();
            settings = Install(running, 25565, true);
            string java = Path.Combine(running, "runtime", "prism", "instances", "cobblemon-garlebex", "bin", "java.exe");
            using (Process game = Process.Start("bash", "-c 'exec -a \"" + java + "\" sleep 60'"))
            {
                try
                {
                    Assert.True(System.Threading.SpinWait.SpinUntil(() => File.ReadAllText("/proc/" + game.Id + "/cmdline").StartsWith(java), 10000));
                    Run(() => new Window(running, settings), async window =>
                    {
                        Task close = WhenOpen(MessageBoxOpen, f => f.Close());
                        await Play(window);
                        await close;
                        Assert.Equal("No se pudo iniciar el juego.", Private(window, "statusText"));
                    });
                }
                finally
                {
                    game.Kill();
                }
            }
            Assert.False(Directory.Exists(Path.Combine(GameRoot(running), "mods")));
            Assert.Empty(Launches(running));
        }

        [Fact]
        public void AccountShowsItsMessageThenStartsPrismWithItsFolderOnly()
        {
            string root = TempDir(), prism = Path.Combine(root, "runtime", "prism");
            Settings settings = Install(root, 25565, false);
            Run(() => new Window(root, settings), async window =>
            {
                Task close = WhenOpen(MessageBoxOpen, f => f.Close());
                Find<ModernButton>(window, "Cuenta Microsoft").PerformClick();
                await close;
                await Until(() => Launches(root).Length == 1, "the launch");
            });
            Assert.Equal(new[] { "-d \"" + prism + "\"" }, Launches(root));
            string cfg = File.ReadAllText(Path.Combine(prism, "prismlauncher.cfg"));
            Assert.Contains("Language=es_UY", cfg);
            Assert.Contains("CloseAfterLaunch=true", cfg);
        }
    }
}
