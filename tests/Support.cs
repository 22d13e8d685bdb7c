using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Garlebex;
using Xunit;

// The windows share one display and the program's log folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garlebex.Tests
{
    static class Support
    {
        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "garlebex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Writes each file of a release under dir and returns the release that describes them;
        // Write puts its manifest.json beside them.
        public static Release Pack(string dir, string id, int gatePort, params string[] paths)
        {
            var files = new List<Entry>();
            foreach (string path in new[] { "mods/cobblemon-garlebex-gate-1.0.jar", "config/cobblemon-garlebex/client.json" }.Concat(paths))
            {
                string content = path.EndsWith(".json") ? Engine.Json.Serialize(new GateConfig { host = "127.0.0.1", port = gatePort, release = id }) : path + " of " + id;
                string full = Path.Combine(dir, path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllText(full, content);
                files.Add(new Entry { path = path, url = path, size = new FileInfo(full).Length, sha256 = Engine.Hash(full) });
            }
            return new Release
            {
                schema_version = 1, release_id = id, files = files.ToArray(),
                game = new Game { minecraft = "1.21.1", loader = "fabric", loader_version = "0.16.5", java_major = 21 },
                server = new Server { host = "127.0.0.1", port = 25565 }
            };
        }

        public static string Write(string dir, Release release)
        {
            string manifest = Path.Combine(dir, "manifest.json");
            File.WriteAllText(manifest, Engine.Json.Serialize(release));
            return manifest;
        }

        // Every file under dir with its hash, to see that a refused update moved nothing.
        public static string Snapshot(string dir)
        {
            var sb = new StringBuilder();
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                sb.AppendLine(f.Substring(dir.Length) + " " + Engine.Hash(f));
            }
            return sb.ToString();
        }

        // Mono's WinForms posts every await continuation to the thread that made its first
        // control, so all that touches a window runs on this one thread.
        static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        static Support()
        {
            var thread = new Thread(() => { foreach (Action work in UiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void OnUi(Action action)
        {
            Exception failure = null;
            var done = new ManualResetEventSlim();
            UiWork.Add(() =>
            {
                try { action(); }
                catch (Exception e) { failure = e; }
                done.Set();
            });
            Assert.True(done.Wait(120000), "the window did not close");
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // Shows a new form, runs the script once it is shown, then closes it with any window left
        // open; a failure of the script fails the test.
        public static void Run<T>(Func<T> create, Func<T, Task> script) where T : Form
        {
            Exception failure = null;
            OnUi(() =>
            {
                T form = create();
                form.Shown += async delegate
                {
                    try { await script(form); }
                    catch (Exception e) { failure = e; }
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) f.Close();
                    form.Close();
                };
                Application.Run(form);
            });
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        public static async Task Until(Func<bool> condition, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > 30000) throw new TimeoutException("waited for " + what);
                await Task.Delay(50);
            }
        }

        // Waits for a modal window besides the given ones, then hands it to act, which closes it.
        public static async Task WhenOpen(Func<Form, bool> match, Action<Form> act)
        {
            await Until(() => Application.OpenForms.Cast<Form>().Any(match), "a modal window");
            act(Application.OpenForms.Cast<Form>().First(match));
        }

        public static T Find<T>(Control parent, string text) where T : Control
        {
            return parent.Controls.OfType<T>().Single(c => c.Text == text);
        }

        public static object Private(object target, string field)
        {
            return target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static string GameRoot(string root)
        {
            return Path.Combine(root, "runtime", "prism", "instances", "cobblemon-garlebex", ".minecraft");
        }
    }
}
