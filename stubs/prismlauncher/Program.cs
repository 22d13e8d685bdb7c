// Plain stand-in for PrismLauncher, which is not on this machine. It starts no game: it appends the
// arguments it was started with, one line a start, to prismlauncher-stand-in.log in its -d folder
// (else its working folder) and exits 0.
using System;
using System.IO;
using System.Linq;

static class PrismLauncherStandIn
{
    static int Main(string[] args)
    {
        int d = Array.IndexOf(args, "-d");
        string folder = d >= 0 && d + 1 < args.Length ? args[d + 1] : Environment.CurrentDirectory;
        string line = string.Join(" ", args.Select(a => a.StartsWith("-") ? a : "\"" + a + "\""));
        File.AppendAllText(Path.Combine(folder, "prismlauncher-stand-in.log"), line + Environment.NewLine);
        return 0;
    }
}
