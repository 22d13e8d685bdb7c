/*
 * Installs and maintains a game instance from a published JSON release manifest, then writes the
 * player's performance and launcher settings into the instance's config files. Sync drives the
 * update: Read fetches the manifest, Validate checks it and every path through Managed and Full,
 * Download fills a staging folder, and a rollback folder lets the final file swap be undone. Every
 * transfer goes through CheckTransport and the shared Http client and serializer. The settings
 * half cleans preferences with NormalizePrefs, and SaveAndApplyPerf spreads them across
 * options.txt, two mod configs and, when present, the launcher instance files. Each file is merged
 * line by line, so unrelated user entries are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Garlebex {
public static class Engine {
 /// <summary>
 /// UTF-8 without a byte order mark, used for every file this class writes; the readers strip a
 /// leading U+FEFF themselves.
 /// </summary>
 public static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
 /// <summary>
 /// 8 MiB JSON limit, matching the byte cap Sync passes to Read for the manifest.
 /// </summary>
 public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8388608 };
 /// <summary>
 /// One client shared by Read and Download, with a 15 minute request timeout.
 /// </summary>
 public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
 /// <summary>
 /// Streams the file through SHA-256 and returns 64 lowercase hex characters, the form every
 /// manifest hash is lowercased to before comparison.
 /// </summary>
 public static string Hash(string path) { using (var a = File.OpenRead(path)) using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(a)).Replace("-", "").ToLowerInvariant(); }
 /// <summary>
 /// Maps a manifest path like "mods/a.jar" to an absolute path under root, throwing instead of
 /// returning anything outside it. The text is rejected first if it has backslashes, colons, a
 /// leading slash, or any empty, "." or ".." segment. The resolved path must then start with root
 /// plus a trailing separator, so root "C:\g" does not accept "C:\g2\x". Finally it throws if any
 /// existing parent directory up to and including root, or the target file, is a reparse point such
 /// as a symlink or junction.
 /// </summary>
 public static string Full(string root, string relative) { if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.Contains(':') || relative.StartsWith("/") || relative.Split('/').Any(p => p == ".." || p == "." || p.Length == 0)) throw new Exception("Ruta de actualización inválida."); var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))); if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new Exception("Ruta fuera de la instancia."); var checkedDir = Path.GetDirectoryName(full); while (checkedDir != null && checkedDir.StartsWith(rootFull.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) { if (Directory.Exists(checkedDir) && (File.GetAttributes(checkedDir) & FileAttributes.ReparsePoint) != 0) throw new Exception("No se actualiza sobre enlaces de directorio."); checkedDir = Path.GetDirectoryName(checkedDir); } if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new Exception("No se actualiza sobre un enlace."); return full; }
 /// <summary>
 /// Only these relative paths may appear in a manifest or in the saved state: a .jar directly in
 /// mods/, a .zip directly in resourcepacks/ or shaderpacks/ (exactly one slash, so
 /// "mods/sub/x.jar" fails), or the single client.json under config. Folder prefixes are
 /// case-sensitive; extensions are not.
 /// </summary>
 public static bool Managed(string path) => path != null && ((path.StartsWith("mods/", StringComparison.Ordinal) && path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) && path.Count(c => c == '/') == 1) || path == "config/cobblemon-garlebex/client.json" || (path.StartsWith("resourcepacks/", StringComparison.Ordinal) && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && path.Count(c => c == '/') == 1) || (path.StartsWith("shaderpacks/", StringComparison.Ordinal) && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && path.Count(c => c == '/') == 1));
 /// <summary>
 /// An absolute URI is used as given after the transport check; anything else is treated as a path
 /// relative to root and turned into a file URI.
 /// </summary>
 public static Uri Source(string value, string root) { Uri u; if (Uri.TryCreate(value, UriKind.Absolute, out u)) { CheckTransport(u); return u; } return new Uri(Path.GetFullPath(Path.Combine(root, value.Replace('/', Path.DirectorySeparatorChar)))); }
 /// <summary>
 /// Accepts file URIs, any https URI, and http only when the host is loopback; everything else
 /// throws.
 /// </summary>
 public static void CheckTransport(Uri uri) { if (!uri.IsFile && uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)) throw new Exception("Las actualizaciones públicas necesitan HTTPS. HTTP solo se admite en localhost."); }
 /// <summary>
 /// Returns the whole resource as bytes and refuses anything over limit; for a file, the size is
 /// checked before any bytes are read.
 /// </summary>
 public static async Task<byte[]> Read(Uri uri, int limit) { CheckTransport(uri); if (uri.IsFile) { var fi = new FileInfo(uri.LocalPath); if (fi.Length > limit) throw new Exception("Archivo demasiado grande."); return File.ReadAllBytes(uri.LocalPath); }
  // The URI is checked again on the response because it reflects any redirect the handler
  // followed. A missing Content-Length makes the nullable comparison false, so in that case the
  // running total in the loop is what enforces the limit.
  using (var r = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead)) { r.EnsureSuccessStatusCode(); CheckTransport(r.RequestMessage.RequestUri); if (r.Content.Headers.ContentLength > limit) throw new Exception("Archivo demasiado grande."); using (var s = await r.Content.ReadAsStreamAsync()) using (var m = new MemoryStream()) { var b = new byte[65536]; int c; while ((c = await s.ReadAsync(b, 0, b.Length)) > 0) { if (m.Length + c > limit) throw new Exception("Archivo demasiado grande."); m.Write(b, 0, c); } return m.ToArray(); } } }
 /// <summary>
 /// Writes one manifest entry to target from a file or HTTP source, then reads it back to confirm
 /// both the exact byte size and the entry's SHA-256. Any mismatch throws and leaves the partial
 /// file behind; Sync clears it when it deletes the staging folder.
 /// </summary>
 public static async Task Download(Uri uri, string target, Entry e) { CheckTransport(uri); Directory.CreateDirectory(Path.GetDirectoryName(target)); if (uri.IsFile) { using (var i = File.OpenRead(uri.LocalPath)) using (var o = File.Create(target)) { await Copy(i, o, e.size); } } else { using (var r = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead)) { r.EnsureSuccessStatusCode(); CheckTransport(r.RequestMessage.RequestUri); using (var s = await r.Content.ReadAsStreamAsync()) using (var o = File.Create(target)) { await Copy(s, o, e.size); } } } if (new FileInfo(target).Length != e.size || Hash(target) != e.sha256.ToLowerInvariant()) throw new Exception("Descarga incompleta o dañada: " + e.path); }
 /// <summary>
 /// Copies in 128 KiB chunks and enforces an exact length: it throws as soon as the running total
 /// passes size, and again at end of stream if fewer bytes arrived. With size 100, a 150-byte
 /// source fails on the chunk that takes the total past 100; a 90-byte source fails after the loop.
 /// </summary>
 static async Task Copy(Stream input, Stream output, long size) { var b = new byte[131072]; long total = 0; int c; while ((c = await input.ReadAsync(b, 0, b.Length)) > 0) { total += c; if (total > size) throw new Exception("La descarga excede el tamaño esperado."); await output.WriteAsync(b, 0, c); } if (total != size) throw new Exception("Descarga incompleta."); }
 /// <summary>
 /// Rejects a release unless it has schema 1, a release_id of 1 to 100 characters, 1 to 1500 files,
 /// and game and server sections. The checks below dereference r.game and r.server, so these null
 /// tests must come first.
 /// </summary>
 public static void Validate(Release r, string root) { if (r == null || r.schema_version != 1 || string.IsNullOrWhiteSpace(r.release_id) || r.release_id.Length > 100 || r.files == null || r.files.Length < 1 || r.files.Length > 1500 || r.game == null || r.server == null) throw new Exception("Manifiesto no compatible.");
 // The game section must name the fabric loader and Java 21, with versions made only of digits and
 // dots; a null version is tested as "" and so fails.
 if (r.game.loader != "fabric" || r.game.java_major != 21 || !Regex.IsMatch(r.game.minecraft ?? "", "^[0-9.]+$") || !Regex.IsMatch(r.game.loader_version ?? "", "^[0-9.]+$")) throw new Exception("Versión de juego no compatible con este launcher.");
 // The host may hold only letters, digits, dots and hyphens, and the port must be 1–65535.
 if (!Regex.IsMatch(r.server.host ?? "", "^[A-Za-z0-9.-]+$") || r.server.port < 1 || r.server.port > 65535) throw new Exception("Dirección del servidor inválida.");
 // Each entry needs a Managed path not seen before (compared ignoring case), a size from 1 byte to
 // 512 MiB, a 64-hex-digit hash and a URL. Full is called only for its exceptions, proving the
 // path resolves inside root. Sizes are summed in a long for the total check below.
 var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0; foreach (var f in r.files) { if (f == null || !Managed(f.path) || !paths.Add(f.path) || f.size < 1 || f.size > 536870912 || !Regex.IsMatch(f.sha256 ?? "", "^[a-fA-F0-9]{64}$") || string.IsNullOrWhiteSpace(f.url)) throw new Exception("Entrada de actualización inválida."); Full(root, f.path); total += f.size; }
 // At least one entry must be a jar directly in mods/ whose name matches the gate pattern.
 if (!r.files.Any(f => Regex.IsMatch(f.path, "^mods/cobblemon-garlebex-gate-[A-Za-z0-9._-]+[.]jar$"))) throw new Exception("La versión publicada no incluye el menú dedicado al servidor.");
 // The whole release may total at most 4 GiB.
 if (total > 4294967296) throw new Exception("Actualización demasiado grande."); }
 /// <summary>
 /// Brings gameRoot in line with the manifest and returns the release. Progress goes to 2, then
 /// 5–20 while hashing, 20–85 while downloading, and 100 at the end. Nothing in the instance
 /// changes until every download has been verified in staging. Only then are old files moved aside
 /// and new ones moved in, and a failure in that step undoes it.
 /// </summary>
 public static async Task<Release> Sync(Uri manifest, string gameRoot, Action<string,int> progress) { progress("Buscando la versión publicada…", 2);
  // The manifest is capped at 8 MiB and validated against gameRoot before the folder is created or
  // touched.
  var r = Json.Deserialize<Release>(Encoding.UTF8.GetString(await Read(manifest, 8388608))); Validate(r, gameRoot); Directory.CreateDirectory(gameRoot); var lockPath = Path.Combine(gameRoot, "garlebex-update.lock");
  // The lock file is opened with FileShare.None and held for the rest of the update, so a second
  // Sync on the same root fails to open it instead of running alongside.
  using (var guard = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
   // An entry counts as missing if the file is absent or differs in size or hash; size is compared
   // first, so a hash is computed only when sizes agree. Progress example: with 3 of 10 checked, 5
   // + 45 / 10 gives 9.
   var missing = new List<Entry>(); int checkedCount = 0; foreach (var e in r.files) { var d = Full(gameRoot, e.path); if (!File.Exists(d) || new FileInfo(d).Length != e.size || Hash(d) != e.sha256.ToLowerInvariant()) missing.Add(e); checkedCount++; progress("Comprobando archivos…", 5 + checkedCount * 15 / r.files.Length); }
   // keep is set only when a rollback cannot be restored, so the finally block does not delete the
   // stage folder and the backups inside it.
   var stage = Path.Combine(gameRoot, ".garlebex-stage-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage); var keep = false;
   try {
    // Entry URLs resolve against the manifest URI: "mods/a.jar" next to a remote manifest becomes
    // a sibling URL, and an absolute URL is used as is. A remote manifest may not resolve to a
    // file URI. Progress example: the third of four downloads (n = 2) gives 20 + 130 / 4 = 52.
    int n = 0; foreach (var e in missing) { progress("Actualizando " + Path.GetFileName(e.path), 20 + n * 65 / Math.Max(1,missing.Count)); var u = new Uri(manifest, e.url); if (!manifest.IsFile && u.IsFile) throw new Exception("Un manifiesto remoto no puede leer archivos locales."); await Download(u, Full(stage, e.path), e); n++; }
    // The state file lists the files of the last installed release; without it nothing is treated
    // as retired.
    var statePath = Path.Combine(gameRoot, "garlebex-managed.json"); State previous = null; if (File.Exists(statePath)) previous = Json.Deserialize<State>(File.ReadAllText(statePath));
    // The removal list holds every path being replaced, plus each path from the previous release
    // that is Managed, absent from the new one and still on disk. A retired file whose hash no
    // longer matches the recorded one stops the update, so a local edit is not thrown away.
    var remove = new List<string>(missing.Select(e => e.path)); var newer = new HashSet<string>(r.files.Select(e => e.path), StringComparer.OrdinalIgnoreCase); if (previous != null && previous.files != null) foreach (var old in previous.files) if (Managed(old.path) && !newer.Contains(old.path)) { var p = Full(gameRoot, old.path); if (File.Exists(p)) { if (Hash(p) != old.sha256.ToLowerInvariant()) throw new Exception("Un archivo retirado fue modificado: " + old.path + ". Conservá una copia antes de continuar."); remove.Add(old.path); } }
    var modsDir = Path.Combine(gameRoot, "mods");
    // Any jar directly in mods/ that is neither in the new release nor queued for removal stops
    // the update, so after the swap mods/ holds only the release's jars.
    if (Directory.Exists(modsDir)) { foreach (var jar in Directory.GetFiles(modsDir, "*.jar")) { var rel = "mods/" + Path.GetFileName(jar); if (!newer.Contains(rel) && !remove.Contains(rel)) throw new Exception("Hay un mod ajeno al pack: " + Path.GetFileName(jar) + ". Movelo fuera de esta instancia para continuar."); } }
    // Old files are moved, not deleted, into stage/rollback under the same relative path; moved
    // records exactly which ones to put back.
    var rollback = Path.Combine(stage, "rollback"); var moved = new List<string>(); var installed = new List<string>(); try { foreach (var rel in remove) { var old = Full(gameRoot, rel); if (File.Exists(old)) { var bak = Full(rollback, rel); Directory.CreateDirectory(Path.GetDirectoryName(bak)); File.Move(old, bak); moved.Add(rel); } }
     // Staged files are moved into place, and installed records them so a failure deletes only the
     // new copies.
     foreach (var e in missing) { var current = Full(gameRoot, e.path); Directory.CreateDirectory(Path.GetDirectoryName(current)); File.Move(Full(stage, e.path), current); installed.Add(e.path); }
     // The state is written to a .tmp file and then swapped in. File.Replace is used only when a
     // state file already exists, because it needs an existing destination.
     var state = new State { release_id = r.release_id, files = r.files }; var tmp = statePath + ".tmp"; File.WriteAllText(tmp, Json.Serialize(state), Utf8NoBom); if (File.Exists(statePath)) File.Replace(tmp, statePath, null); else File.Move(tmp, statePath);
    } catch { try { foreach (var rel in installed) { var f = Full(gameRoot, rel); if (File.Exists(f)) File.Delete(f); } foreach (var rel in moved) File.Move(Full(rollback, rel), Full(gameRoot, rel)); } catch (Exception restore) { keep = true; throw new Exception("Se conservó la copia de recuperación en " + rollback, restore); } throw; }
   } finally { if (!keep && Directory.Exists(stage)) Directory.Delete(stage, true); }
  }
  // Reached only after the lock is released and the staging folder removed.
  progress("Versión " + r.release_id + " lista.", 100); return r;
 }
 /// <summary>
 /// Launcher-owned preferences file, kept separate from the game's options.txt.
 /// </summary>
 public static string PerfPath(string gameRoot) => Path.Combine(gameRoot, "config", "cobblemon-garlebex", "performance.json");
 public static string OptionsPath(string gameRoot) => Path.Combine(gameRoot, "options.txt");

 /// <summary>
 /// Supplies defaults for a null object and resets any out-of-range value to a fixed default, not
 /// to the nearest bound: memory_mb 1024 becomes 8192, not 2048. It changes and returns the same
 /// instance.
 /// </summary>
 static PerfPrefs NormalizePrefs(PerfPrefs p) {
  if (p == null) p = new PerfPrefs();
  if (p.memory_mb < 2048 || p.memory_mb > 32768) p.memory_mb = 8192;
  if (p.render_distance < 2 || p.render_distance > 32) p.render_distance = 12;
  if (p.max_fps < 30 || p.max_fps > 260) p.max_fps = 120;
  if (p.gui_scale < 0 || p.gui_scale > 6) p.gui_scale = 2;
  if (string.IsNullOrWhiteSpace(p.offline_name)) p.offline_name = "Entrenador";
  return p;
 }

 /// <summary>
 /// Reads the saved preferences, then lets the game's own options.txt override render distance, FPS
 /// cap, GUI scale, fullscreen and vsync. A file that cannot be read or parsed is ignored and the
 /// values so far stay.
 /// </summary>
 public static PerfPrefs LoadPerf(string gameRoot) {
  var path = PerfPath(gameRoot);
  var p = new PerfPrefs();
  if (File.Exists(path)) { try { p = Json.Deserialize<PerfPrefs>(File.ReadAllText(path, Encoding.UTF8)) ?? new PerfPrefs(); } catch { } }
  // Cleaned here so a missing or broken JSON file still gives a complete object before the
  // options.txt values are applied.
  p = NormalizePrefs(p);
  var opt = OptionsPath(gameRoot);
  if (File.Exists(opt)) {
   try {
    foreach (var raw in File.ReadAllLines(opt, Encoding.UTF8)) {
     var l = raw.TrimStart('\uFEFF');
     // Lines have the form "key:value"; a line with no colon or one starting with a colon is
     // skipped.
     var idx = l.IndexOf(':'); if (idx <= 0) continue;
     var key = l.Substring(0, idx);
     var val = l.Substring(idx + 1).Trim();
     int n; if (key == "renderDistance" && int.TryParse(val, out n)) p.render_distance = n;
     else if (key == "maxFps" && int.TryParse(val, out n)) p.max_fps = n;
     else if (key == "guiScale" && int.TryParse(val, out n)) p.gui_scale = n;
     else if (key == "fullscreen" && bool.TryParse(val, out var b)) p.fullscreen = b;
     else if (key == "enableVsync" && bool.TryParse(val, out b)) p.vsync = b;
    }
   } catch {}
  }
  // This second pass resets out-of-range values taken from options.txt; for example,
  // renderDistance:48 becomes 12.
  return NormalizePrefs(p);
 }

 /// <summary>
 /// Sets key to valueLiteral in TOML text. The multiline pattern matches the key on any line, in
 /// any section, and keeps its indentation and spacing, so "  numberOfThreads = 4" becomes "
 /// numberOfThreads = 2". With no match, the key goes on a tab-indented line right after the
 /// section header, or a new section is appended at the end.
 /// </summary>
 static string UpsertTomlKey(string content, string section, string key, string valueLiteral) {
  var pattern = "(?m)^([ \\t]*" + Regex.Escape(key) + "[ \\t]*=[ \\t]*).*$";
  if (Regex.IsMatch(content, pattern)) return Regex.Replace(content, pattern, "${1}" + valueLiteral);
  var header = "[" + section + "]";
  if (content.Contains(header)) return content.Replace(header, header + "\n\t" + key + " = " + valueLiteral);
  return content.TrimEnd() + "\n\n" + header + "\n" + key + " = " + valueLiteral + "\n";
 }

 /// <summary>
 /// Replaces the first line starting with "key:" (case-sensitive), or appends one.
 /// </summary>
 static void UpsertOptionLine(List<string> lines, string key, string value) {
  var prefix = key + ":";
  var idx = lines.FindIndex(l => l.StartsWith(prefix, StringComparison.Ordinal));
  if (idx >= 0) lines[idx] = prefix + value; else lines.Add(prefix + value);
 }

 /// <summary>
 /// Merges preferences into options.txt and keeps unrelated lines. The version line, lang and the
 /// two onboarding flags are added only when missing; performance keys are always overwritten.
 /// </summary>
 public static void EnsureOptionsFile(string gameRoot, PerfPrefs prefs) {
  prefs = NormalizePrefs(prefs);
  var path = OptionsPath(gameRoot);
  Directory.CreateDirectory(gameRoot);
  var lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path, Encoding.UTF8)) : new List<string>();
  if (lines.Count > 0) lines[0] = lines[0].TrimStart('\uFEFF');
  if (!lines.Any(l => l.StartsWith("version:", StringComparison.Ordinal))) lines.Insert(0, "version:3955");
  if (!lines.Any(l => l.StartsWith("lang:", StringComparison.Ordinal))) lines.Add("lang:es_mx");
  if (!lines.Any(l => l.StartsWith("onboardAccessibility:", StringComparison.Ordinal))) lines.Add("onboardAccessibility:false");
  if (!lines.Any(l => l.StartsWith("skipMultiplayerWarning:", StringComparison.Ordinal))) lines.Add("skipMultiplayerWarning:true");
  UpsertOptionLine(lines, "renderDistance", prefs.render_distance.ToString());
  // Simulation distance follows render distance up to 12: render 8 gives 8, and render 16 gives
  // 12.
  UpsertOptionLine(lines, "simulationDistance", Math.Min(12, prefs.render_distance).ToString());
  UpsertOptionLine(lines, "maxFps", prefs.max_fps.ToString());
  UpsertOptionLine(lines, "fullscreen", prefs.fullscreen ? "true" : "false");
  UpsertOptionLine(lines, "enableVsync", prefs.vsync ? "true" : "false");
  UpsertOptionLine(lines, "guiScale", prefs.gui_scale.ToString());
  var cr = "\"file/Cobblemon Interface v1.6.0.zip\"";
  var rp = lines.FindIndex(l => l.StartsWith("resourcePacks:", StringComparison.Ordinal));
  // With no resourcePacks line, a full list is written, and it includes the interface pack only
  // when pokemon_textures is set.
  if (rp < 0) lines.Add(prefs.pokemon_textures ? ("resourcePacks:[\"vanilla\",\"fabric\"," + cr + "]") : "resourcePacks:[\"vanilla\",\"fabric\"]");
  else {
   var v = lines[rp];
   if (prefs.pokemon_textures) {
    // Appends the pack before the closing bracket, with a comma unless the list is empty, so
    // ["vanilla"] becomes ["vanilla","file/…zip"]. A line that does not end in ] is left
    // unchanged.
    if (!v.Contains("Cobblemon Interface v1.6.0.zip") && v.EndsWith("]")) lines[rp] = v.Substring(0, v.Length - 1) + (v.EndsWith("[]") ? "" : ",") + cr + "]";
   } else {
    // Removes the entry together with a neighbouring comma, whether it sits in the middle, last,
    // or alone.
    v = v.Replace("," + cr, "").Replace(cr + ",", "").Replace(cr, "");
    lines[rp] = v;
   }
  }
  // Layout de keybinds v2: se aplica una sola vez por instancia;
  // marca persistida en config/cobblemon-garlebex/.
  var keybindMarker = Path.Combine(gameRoot, "config", "cobblemon-garlebex", "keybinds-v2.applied");
  // The keybinds are overwritten only while the marker file is absent, so later changes by the
  // player survive. A failed marker write is ignored, and the layout is applied again on the next
  // call.
  if (!File.Exists(keybindMarker)) {
   var desired = new Dictionary<string, string> {
    {"key_key.socialInteractions", "key.keyboard.unknown"},
    {"key_key.saveToolbarActivator", "key.keyboard.unknown"},
    {"key_key.loadToolbarActivator", "key.keyboard.unknown"},
    {"key_key.cobblemon.throwpartypokemon", "key.keyboard.r"},
    {"key_key.cobblemon.summary", "key.keyboard.g"},
    {"key_key.cobblemon.pokedex", "key.keyboard.p"},
    {"key_key.cobblemon.pokenavigator", "key.keyboard.j"},
    {"key_key.cobblemon.hideparty", "key.keyboard.o"},
    {"key_gui.xaero_open_map", "key.keyboard.m"},
    {"key_gui.xaero_new_waypoint", "key.keyboard.b"},
    {"key_gui.xaero_waypoints_key", "key.keyboard.u"},
    {"key_gui.xaero_enlarge_map", "key.keyboard.z"},
    {"key_gui.xaero_minimap_settings", "key.keyboard.y"},
    {"key_key.heracles.open_quests", "key.keyboard.k"},
    {"key_key.lumymon.access_pc", "key.keyboard.n"},
    {"key_key.mega_showdown.mega_evo", "key.keyboard.c"},
    {"key_key.mega_showdown.ultra_key", "key.keyboard.backslash"},
    {"key_accessories.key.open_accessories_screen", "key.keyboard.h"},
    {"key_key.voice_chat", "key.keyboard.v"},
    {"key_key.push_to_talk", "key.keyboard.caps.lock"},
    {"key_key.mute_microphone", "key.keyboard.comma"},
    {"key_key.voice_chat_group", "key.keyboard.period"},
    {"key_key.hide_icons", "key.keyboard.unknown"},
    {"key_iris.keybind.reload", "key.keyboard.f8"},
    {"key_iris.keybind.shaderPackSelection", "key.keyboard.f9"},
    {"key_iris.keybind.toggleShaders", "key.keyboard.f10"},
   };
   foreach (var kv in desired) UpsertOptionLine(lines, kv.Key, kv.Value);
   try {
    Directory.CreateDirectory(Path.GetDirectoryName(keybindMarker));
    File.WriteAllText(keybindMarker, "1", Utf8NoBom);
   } catch { }
  }
  // The file is always rewritten without a BOM, even when nothing changed.
  File.WriteAllLines(path, lines.ToArray(), Utf8NoBom);
 }
 /// <summary>
 /// Saves preferences with configured set, then applies them in turn to the LOD renderer TOML, the
 /// shader properties file and options.txt. When gameRoot's parent holds instance.cfg, it also sets
 /// the launcher instance memory.
 /// </summary>
 public static void SaveAndApplyPerf(string gameRoot, PerfPrefs prefs) {
  prefs = NormalizePrefs(prefs); prefs.configured = true;
  var path = PerfPath(gameRoot); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, Json.Serialize(prefs), Utf8NoBom);
  var dh = Path.Combine(gameRoot, "config", "DistantHorizons.toml"); Directory.CreateDirectory(Path.GetDirectoryName(dh));
  var renderer = prefs.distant_horizons ? "DEFAULT" : "DISABLED";
  // A new file starts from a full template; for an existing file, the four upserts below enforce
  // the same values.
  var content = File.Exists(dh) ? File.ReadAllText(dh, Encoding.UTF8).TrimStart('\uFEFF') : "_version = 5\n\n[common.multiThreading]\nnumberOfThreads = 2\nthreadRunTimeRatio = \"0.5\"\n\n[client.advanced.debugging]\nrendererMode = \"" + renderer + "\"\n\n[client.advanced.graphics.quality]\nlodChunkRenderDistanceRadius = 64\n";
  content = UpsertTomlKey(content, "client.advanced.debugging", "rendererMode", "\"" + renderer + "\"");
  content = UpsertTomlKey(content, "client.advanced.graphics.quality", "lodChunkRenderDistanceRadius", "64");
  content = UpsertTomlKey(content, "common.multiThreading", "numberOfThreads", "2");
  content = UpsertTomlKey(content, "common.multiThreading", "threadRunTimeRatio", "\"0.5\"");
  File.WriteAllText(dh, content, Utf8NoBom);
  var iris = Path.Combine(gameRoot, "config", "iris.properties");
  var irisLines = File.Exists(iris) ? new List<string>(File.ReadAllLines(iris, Encoding.UTF8)) : new List<string>();
  if (irisLines.Count > 0) irisLines[0] = irisLines[0].TrimStart('\uFEFF');
  // enableShaders is always replaced with the preference; an existing shaderPack choice is kept,
  // and a default is added only when there is none.
  irisLines.RemoveAll(l => l.StartsWith("enableShaders=", StringComparison.Ordinal));
  irisLines.Add("enableShaders=" + (prefs.shaders ? "true" : "false"));
  if (!irisLines.Any(l => l.StartsWith("shaderPack=", StringComparison.Ordinal))) irisLines.Add("shaderPack=ComplementaryReimagined_r5.9.3.zip");
  File.WriteAllLines(iris, irisLines.ToArray(), Utf8NoBom);
  EnsureOptionsFile(gameRoot, prefs);
  var parent = Path.GetDirectoryName(gameRoot);
  // gameRoot's parent is treated as the launcher instance folder only when instance.cfg exists
  // there.
  if (!string.IsNullOrEmpty(parent) && File.Exists(Path.Combine(parent, "instance.cfg"))) EnsurePrismInstanceDefaults(parent, prefs.memory_mb);
 }
 /// <summary>
 /// Merges defaults into the [General] section of an INI file, and a missing file starts as just
 /// that header. An existing key is replaced only when shouldOverwrite(key, currentValue) returns
 /// true. Missing keys are inserted right after the header, so several inserted in one call end up
 /// in reverse order.
 /// </summary>
 public static void UpsertIniGeneral(string iniPath, IDictionary<string, string> defaults, Func<string, string, bool> shouldOverwrite) {
  var lines = File.Exists(iniPath) ? new List<string>(File.ReadAllLines(iniPath, Encoding.UTF8)) : new List<string> { "[General]" };
  if (lines.Count > 0) lines[0] = lines[0].TrimStart('\uFEFF');
  if (!lines.Any(l => l.Trim() == "[General]")) lines.Insert(0, "[General]");
  foreach (var kv in defaults) {
   var idx = lines.FindIndex(l => l.StartsWith(kv.Key + "=", StringComparison.Ordinal));
   if (idx >= 0) { var current = lines[idx].Substring(kv.Key.Length + 1); if (shouldOverwrite(kv.Key, current)) lines[idx] = kv.Key + "=" + kv.Value; }
   else { var g = lines.FindIndex(l => l.Trim() == "[General]"); lines.Insert(g + 1, kv.Key + "=" + kv.Value); }
  }
  Directory.CreateDirectory(Path.GetDirectoryName(iniPath));
  File.WriteAllLines(iniPath, lines.ToArray(), Utf8NoBom);
 }
 /// <summary>
 /// Launcher-wide settings: keys in forced are always overwritten, Language only when blank, and
 /// the rest only when absent, so the player's other choices stay.
 /// </summary>
 public static void EnsurePrismSpanishDefaults(string prismRoot) {
  var defaults = new Dictionary<string, string> {
   {"ApplicationTheme","dark"},{"ConfigVersion","1.3"},{"IconTheme","pe_colored"},{"Language","es_UY"},
   {"AutomaticJavaDownload","true"},{"AutomaticJavaSwitch","true"},{"UserAskedAboutAutomaticJavaDownload","true"},{"IgnoreJavaWizard","true"},
   {"ShowConsole","false"},{"ShowConsoleOnError","false"},{"AutoCloseConsole","true"},{"CloseAfterLaunch","true"},{"QuitAfterGameStop","true"},{"LastHostname",Environment.MachineName}
  };
  var forced = new HashSet<string>(new[]{"LastHostname","CloseAfterLaunch","QuitAfterGameStop","AutoCloseConsole","ShowConsole","ShowConsoleOnError","IgnoreJavaWizard"}, StringComparer.Ordinal);
  UpsertIniGeneral(Path.Combine(prismRoot, "prismlauncher.cfg"), defaults, (k,v) => forced.Contains(k) || (k == "Language" && string.IsNullOrWhiteSpace(v)));
 }
 /// <summary>
 /// Instance memory is always overwritten from memoryMb, with out-of-range values reset to 8192.
 /// Java arguments are overwritten unless the instance already overrides them with non-empty
 /// arguments.
 /// </summary>
 public static void EnsurePrismInstanceDefaults(string instanceRoot, int memoryMb = 8192) {
  if (memoryMb < 2048 || memoryMb > 32768) memoryMb = 8192;
  var path = Path.Combine(instanceRoot, "instance.cfg");
  string oldOverride = "", oldArgs = "";
  if (File.Exists(path)) foreach (var raw in File.ReadAllLines(path, Encoding.UTF8)) { var line = raw.TrimStart('\uFEFF'); if (line.StartsWith("OverrideJavaArgs=", StringComparison.Ordinal)) oldOverride = line.Substring("OverrideJavaArgs=".Length).Trim(); else if (line.StartsWith("JvmArgs=", StringComparison.Ordinal)) oldArgs = line.Substring("JvmArgs=".Length).Trim(); }
  bool keepCustomArgs = string.Equals(oldOverride, "true", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(oldArgs);
  // The minimum heap is half the maximum, capped at 2048: 3000 gives 1500, and 8192 gives 2048.
  var defaults = new Dictionary<string, string> { {"OverrideMemory","true"},{"MinMemAlloc",Math.Min(2048, memoryMb / 2).ToString()},{"MaxMemAlloc",memoryMb.ToString()},{"OverrideJavaArgs","true"},{"JvmArgs","-XX:+UseZGC -XX:+ZGenerational"} };
  UpsertIniGeneral(path, defaults, (k,v) => k == "OverrideMemory" || k == "MinMemAlloc" || k == "MaxMemAlloc" || (!keepCustomArgs && (k == "OverrideJavaArgs" || k == "JvmArgs")));
 }
 /// <summary>
 /// Leaves mmc-pack.json alone when it already names the four component ids and both release
 /// versions. Otherwise, or if reading fails, it writes a fresh component list for the release's
 /// game and loader versions.
 /// </summary>
 public static void EnsurePrismPack(string instanceRoot, Game game) {
  var path = Path.Combine(instanceRoot, "mmc-pack.json");
  if (File.Exists(path)) {
   try {
    var current = File.ReadAllText(path, Encoding.UTF8);
    // These are plain substring checks, so a version only has to appear somewhere in the text, not
    // beside its own component.
    var hasMinecraft = current.Contains("\"net.minecraft\"") && current.Contains("\"" + game.minecraft + "\"");
    var hasFabric = current.Contains("\"net.fabricmc.fabric-loader\"") && current.Contains("\"" + game.loader_version + "\"");
    var hasLwjgl = current.Contains("\"org.lwjgl3\"");
    var hasIntermediary = current.Contains("\"net.fabricmc.intermediary\"");
    if (hasMinecraft && hasFabric && hasLwjgl && hasIntermediary) return;
   } catch { }
  }
  var pack = new { formatVersion = 1, components = new object[] {
   new { uid = "org.lwjgl3", version = "3.3.3", important = true, dependencyOnly = true },
   new { uid = "net.minecraft", version = game.minecraft, important = true },
   new { uid = "net.fabricmc.intermediary", version = game.minecraft, important = true, dependencyOnly = true },
   new { uid = "net.fabricmc.fabric-loader", version = game.loader_version }
  }};
  File.WriteAllText(path, Json.Serialize(pack), Utf8NoBom);
 }
}
}
