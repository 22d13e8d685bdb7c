/*
 * Drives the launcher's --sync command end to end through Program.Main, with a manifest written
 * into a temporary publish folder and a fresh .minecraft folder as the target. Each test checks
 * exit codes, the files left in the game folder, the managed-state record and the last line of the
 * log the command wrote. The first test installs one release and then replaces it. The second
 * installs a release, then feeds several bad updates, each of which must exit with 1 and leave the
 * game folder exactly as it was.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Garlebex.Tests.Support;

namespace Garlebex.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// The log folder is resolved against the test process's base directory, not the game
        /// folder, so LastLine reads what Program.Main wrote during this run.
        /// </summary>
        static readonly string Logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");

        static int Sync(string manifest, string game)
        {
            return Program.Main(new[] { "--sync", manifest, game });
        }

        /// <summary>
        /// Returns only the final line, so each assertion checks the message of the most recent
        /// sync; an empty log would make Last throw.
        /// </summary>
        static string LastLine(string log)
        {
            return File.ReadAllLines(Path.Combine(Logs, log)).Last();
        }

        [Fact]
        public void InstallsAReleaseThenAnUpdateDropsTheRetiredFile()
        {
            string publish = TempDir(), game = Path.Combine(TempDir(), ".minecraft");
            Assert.Equal(0, Sync(Write(publish, Pack(publish, "r1", 25565, "mods/extra.jar", "resourcepacks/ui.zip")), game));
            Assert.Equal("mods/extra.jar of r1", File.ReadAllText(Path.Combine(game, "mods", "extra.jar")));
            Assert.Contains("r1", File.ReadAllText(Path.Combine(game, "config", "cobblemon-garlebex", "client.json")));
            Assert.Equal("Versión r1 lista.", LastLine("sync-test.log"));

            // r2 lists only ui.zip, so extra.jar becomes a retired file the sync must delete, and
            // no .garlebex-stage-* folder may remain once the run ends.
            Assert.Equal(0, Sync(Write(publish, Pack(publish, "r2", 25565, "resourcepacks/ui.zip")), game));
            Assert.False(File.Exists(Path.Combine(game, "mods", "extra.jar")));
            Assert.Equal("resourcepacks/ui.zip of r2", File.ReadAllText(Path.Combine(game, "resourcepacks", "ui.zip")));
            Assert.Contains("\"release_id\":\"r2\"", File.ReadAllText(Path.Combine(game, "garlebex-managed.json")));
            Assert.Empty(Directory.GetDirectories(game, ".garlebex-stage-*"));
        }

        [Fact]
        public void RefusesABadUpdateAndMovesNothing()
        {
            string publish = TempDir(), game = Path.Combine(TempDir(), ".minecraft");
            Assert.Equal(0, Sync(Write(publish, Pack(publish, "r1", 25565, "mods/extra.jar")), game));

            // Each case writes its manifest first, then applies prepare to the game folder, and
            // only then takes the snapshot, so the prepared change is already in the baseline and
            // any difference afterwards is a change made by the refused sync.
            Action<string, Func<Release>, Action> refused = (error, release, prepare) =>
            {
                string manifest = Write(publish, release());
                prepare();
                string before = Snapshot(game);
                Assert.Equal(1, Sync(manifest, game));
                Assert.Contains(error, LastLine("launcher-error.log"));
                Assert.Equal(before, Snapshot(game));
            };
            Action nothing = delegate { };

            refused("Entrada de actualización inválida.", () => Pack(publish, "r2", 25565, "options.txt"), nothing);
            // Raising the declared size of files[2] by one byte makes the download disagree with
            // the manifest; the next case keeps the size but swaps in a hash that does not match.
            refused("Descarga incompleta.", () => { var r = Pack(publish, "r2", 25565, "mods/new.jar"); r.files[2].size += 1; return r; }, nothing);
            refused("Descarga incompleta o dañada: mods/new.jar", () => { var r = Pack(publish, "r2", 25565, "mods/new.jar"); r.files[2].sha256 = new string('0', 64); return r; }, nothing);
            refused("Hay un mod ajeno al pack: foreign.jar", () => Pack(publish, "r2", 25565, "mods/extra.jar"),
                () => File.WriteAllText(Path.Combine(game, "mods", "foreign.jar"), "x"));
            // The foreign jar is removed before the later cases so each of them is refused only
            // for its own reason.
            File.Delete(Path.Combine(game, "mods", "foreign.jar"));
            refused("Un archivo retirado fue modificado: mods/extra.jar", () => Pack(publish, "r2", 25565),
                () => File.AppendAllText(Path.Combine(game, "mods", "extra.jar"), " edited"));
            // A linked folder would let an update write outside the instance.
            string outside = TempDir();
            refused("No se actualiza sobre enlaces de directorio.", () => Pack(publish, "r2", 25565, "mods/extra.jar", "shaderpacks/s.zip"),
                () => System.Diagnostics.Process.Start("ln", "-s \"" + outside + "\" \"" + Path.Combine(game, "shaderpacks") + "\"").WaitForExit());
            // Nothing reached the linked folder, and after every refused update the managed record
            // still names r1.
            Assert.Empty(Directory.GetFiles(outside));
            Assert.Contains("\"release_id\":\"r1\"", File.ReadAllText(Path.Combine(game, "garlebex-managed.json")));
        }
    }
}
