/*
 * Starts a launcher that does one of three things: it runs a headless sync, saves screenshots of
 * its windows, or shows the main window. Settings load from a JSON file beside the executable, or
 * are defaults when that file is absent. A mutex keyed to the install directory keeps one
 * interactive instance per install. Any exception is appended to an error log, and the process
 * returns 1.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace Garlebex {
public static class Program {
  [STAThread] public static int Main(string[] args) {
    // This setting is process-wide, so every later web request in the launcher uses TLS 1.2.
    ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
    string root=AppDomain.CurrentDomain.BaseDirectory;
    Directory.CreateDirectory(Path.Combine(root,"logs"));
    try{
      string settingsPath=Path.Combine(root,"launcher-settings.json");
      Settings settings=File.Exists(settingsPath)?Engine.Json.Deserialize<Settings>(File.ReadAllText(settingsPath)):new Settings();
      if(args.Length>0&&args[0]=="--sync") {
        if(args.Length!=3) throw new Exception("Uso: --sync <manifest> <directorio-test>");
        Uri source=Engine.Source(args[1],root); string test=Path.GetFullPath(args[2]);
        // Each progress message is appended to a test log, and the percent is ignored. The call
        // blocks until the sync finishes.
        Engine.Sync(source,test,delegate(string message,int percent){ File.AppendAllText(Path.Combine(root,"logs","sync-test.log"),message+Environment.NewLine);}).GetAwaiter().GetResult(); return 0;
      }
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      // The mutex name comes from the install path, so another install can run alongside. A second
      // launch of the same install exits with 0.
      bool first; using(Mutex one=new Mutex(true,"Local\\CobblemonGarlebex-"+root.GetHashCode().ToString("X"),out first)) {
        if(!first) return 0;
        var form=new Window(root,settings);
        if(args.Length>=2&&args[0]=="--preview") {
          // Reading Handle forces the window to be created, so sizes and layout exist before
          // drawing.
          form.Handle.GetType();
          using(Bitmap b=new Bitmap(form.ClientSize.Width,form.ClientSize.Height)){
            using(Graphics g=Graphics.FromImage(b)){ form.RenderTheme(g); }
            foreach(Control c in form.Controls) { c.Handle.GetType(); c.DrawToBitmap(b,c.Bounds); }
            b.Save(Path.GetFullPath(args[1]));
          }
          // A third argument also saves the performance dialog, drawn the same way.
          if(args.Length==3){ using(var d=new PerformanceDialog(new PerfPrefs(),false,null)){ d.Handle.GetType(); using(Bitmap b=new Bitmap(d.ClientSize.Width,d.ClientSize.Height)){ using(Graphics g=Graphics.FromImage(b)){d.RenderTheme(g);} foreach(Control c in d.Controls){c.Handle.GetType();c.DrawToBitmap(b,c.Bounds);} b.Save(Path.GetFullPath(args[2]));}}}
          return 0;
        }
        Application.Run(form);
      }
    } catch(Exception ex){ File.AppendAllText(Path.Combine(root,"logs","launcher-error.log"),DateTime.UtcNow.ToString("o")+" "+ex.Message+Environment.NewLine); return 1;}
    return 0;
  }
}
}
