/*
 * Builds and runs the launcher's main window for a Minecraft modpack managed through a bundled
 * PrismLauncher instance. Layout is split: child controls are placed in the constructor, and
 * `RenderTheme` paints everything else (cards, titles, server pill, status text) from form fields.
 * Actions change those fields and then invalidate only the region that shows them. Performance
 * preferences are read from and written to the instance's game folder through `Engine`, and
 * `currentPrefs` holds the copy shown on screen. `Play` runs the sequence to start the game: check
 * for a running copy, sync the release, settle preferences and nick, verify the menu config, then
 * start PrismLauncher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Management;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Garlebex
{
    public class Window : Form
    {
        private readonly string root;
        private readonly Settings settings;
        private readonly ModernButton play;
        private readonly ModernButton perfBtn;
        private readonly ModernButton login;
        private readonly GradientProgressBar progress;
        private readonly CheckBox chkOffline;
        private readonly TextBox txtOfflineName;
        private readonly Image heroImage;

        /// <summary>
        /// In-memory copy of the preferences that the performance card and the memory buttons
        /// display. It is reloaded from disk by `RefreshPerfUi`, but `SetQuickMemory` sets it
        /// directly.
        /// </summary>
        private PerfPrefs currentPrefs;
        /// <summary>
        /// `statusText` and the `serverPill` fields are read only by `RenderTheme`, so changing
        /// them has no visible effect until the matching region is invalidated.
        /// </summary>
        private string statusText = "Listo";
        private string serverPillText = "● Servidor: mc.servidor-juego.example";
        private bool serverPillOnline = true;
        /// <summary>
        /// False until `CheckServerAsync` finishes. Until then the pill keeps its green colours
        /// even though no check has run yet.
        /// </summary>
        private bool serverPillLive = false;
        private readonly List<ModernButton> mainMemButtons = new List<ModernButton>();
        /// <summary>
        /// Memory sizes in megabytes for the quick buttons, for example 4096 for 4 GB.
        /// `mainMemButtons` is filled in the same order, so index i of both lists refers to the
        /// same size.
        /// </summary>
        private readonly int[] quickMemValues = new int[] { 4096, 6144, 8192, 10240, 12288 };
        private void SetQuickMemory(int memoryMb)
        {
            try
            {
                // Preferences are reloaded from disk rather than taken from `currentPrefs`, so
                // every other saved setting is kept and only memory and the offline fields are
                // replaced.
                PerfPrefs prefs = SafeLoadPerf();
                prefs.memory_mb = memoryMb;
                prefs.offline_mode = chkOffline.Checked;
                prefs.offline_name = txtOfflineName.Text.Trim();
                Engine.SaveAndApplyPerf(GameRoot(), prefs);
                // Memory is also pushed into the PrismLauncher instance defaults, because that is
                // where the launched JVM gets its heap size.
                Engine.EnsurePrismInstanceDefaults(InstanceRoot(), memoryMb);
            }
            catch
            {
                // El botón visual queda aplicado aunque no se pueda guardar en este instante.
            }
            // This runs even when saving failed, so the card and the highlighted button reflect
            // the choice until the next reload from disk.
            currentPrefs.memory_mb = memoryMb;
            SyncQuickMemButtons();
            // This region encloses the performance card at (422,186,420,152) with a margin, so
            // only that card is repainted.
            Invalidate(new Rectangle(416, 180, 434, 166));
        }

        private void SyncQuickMemButtons()
        {
            // A button is highlighted only on an exact match. A value set in the dialog such as
            // 7168 leaves all five buttons unselected.
            for (int i = 0; i < mainMemButtons.Count && i < quickMemValues.Length; i++)
            {
                mainMemButtons[i].IsSelected = (quickMemValues[i] == currentPrefs.memory_mb);
                mainMemButtons[i].Invalidate();
            }
        }
        public Window(string home, Settings config)
        {
            root = home;
            settings = config;

            Text = "Cobblemon Garlebex";
            ClientSize = new Size(880, 504);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            BackColor = Theme.BgDeep;
            ForeColor = Theme.TextPrimary;
            Font = new Font("Segoe UI", 10F);

            // Failure to build the icon is ignored and the form keeps the default icon.
            try { Icon = Theme.CreateAppIcon(); } catch {}

            // Cargar el hero desde el recurso incrustado (más fiable que las rutas de archivo)
            try
            {
                using (Stream hs = Assembly.GetExecutingAssembly().GetManifestResourceStream("HeroKanto.png"))
                {
                    if (hs != null)
                    {
                        // An image from Image.FromStream needs its stream for as long as it lives,
                        // so a copy that does not is kept and the stream can be closed.
                        using (Image loaded = Image.FromStream(hs)) heroImage = new Bitmap(loaded);
                    }
                }
            }
            catch
            {
                // le caigo en el gradiente de fondo provisional
            }

            // Cargamos la información de configuración inicial del cliente de Minecraft
            currentPrefs = SafeLoadPerf();

            // Resolvemos la IP y puerto reales del servidor Cobblemon Garlebex
            Tuple<string, int> targetServer = ResolveDisplayServer();
            // This replaces the placeholder pill text with the resolved host and port before the
            // first paint. `CheckServerAsync` overwrites it later.
            serverPillText = "● Servidor: " + targetServer.Item1 + ":" + targetServer.Item2;

            // ── Bloque inferior: Modo Offline y Cuenta Microsoft ──
            chkOffline = new CheckBox();
            chkOffline.Text = "Modo Offline";
            chkOffline.Checked = currentPrefs.offline_mode;
            chkOffline.Location = new Point(56, 224);
            chkOffline.Size = new Size(190, 24);
            chkOffline.BackColor = Theme.CardBg;

            chkOffline.ForeColor = Theme.TextPrimary;
            chkOffline.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            chkOffline.Cursor = Cursors.Hand;

            txtOfflineName = new TextBox();
            // A blank saved name falls back to "Entrenador", the same default that `Play` uses.
            txtOfflineName.Text = string.IsNullOrWhiteSpace(currentPrefs.offline_name) ? "Entrenador" : currentPrefs.offline_name;
            txtOfflineName.Location = new Point(108, 265);
            txtOfflineName.Size = new Size(210, 20);
            txtOfflineName.BackColor = Theme.CardAltBg;
            txtOfflineName.ForeColor = Theme.GoldSoft;
            txtOfflineName.BorderStyle = BorderStyle.None;
            // `MaxLength` caps what the user can enter at 16 characters, matching the truncation
            // applied in `Play`.
            txtOfflineName.MaxLength = 16;
            txtOfflineName.Font = new Font("Segoe UI", 10F, FontStyle.Bold);

            login = new ModernButton();
            login.Text = "Cuenta Microsoft";
            login.Location = new Point(56, 300);
            login.Size = new Size(164, 28);
            login.BackColor = Theme.CardBg;
            login.ForeColor = Theme.TextPrimary;
            login.AccentBorder = Color.FromArgb(62, 84, 128);
            login.Radius = 7;
            login.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            login.Click += delegate { Account(); };

            perfBtn = new ModernButton();
            perfBtn.Text = "⚙ Opciones de Minecraft";
            perfBtn.Location = new Point(648, 196);
            perfBtn.Size = new Size(178, 27);
            perfBtn.BackColor = Theme.CardBg;
            perfBtn.ForeColor = Theme.GoldSoft;
            perfBtn.AccentBorder = Color.FromArgb(145, 114, 24);
            perfBtn.Radius = 7;
            perfBtn.Font = new Font("Segoe UI", 8.8F, FontStyle.Bold);
            perfBtn.Click += delegate
            {
                try { OpenPerfDialog(false); }
                catch (Exception e) { MessageBox.Show(this, e.Message, "Opciones de Minecraft"); }
            };

            // Fila de los 5 botones rápidos de memoria RAM (4, 6, 8, 10 y 12 GB)
            string[] memLabels = { "4 GB", "6 GB", "8 GB", "10 GB", "12 GB" };
            for (int i = 0; i < quickMemValues.Length; i++)
            {
                // `memVal` is declared inside the loop body, so each click handler captures its
                // own size instead of the final loop value.
                int memVal = quickMemValues[i];
                ModernButton memBtn = new ModernButton();
                memBtn.Text = memLabels[i];
                // The buttons are spaced 57 px apart. The last one (i = 4) starts at x = 770 and
                // ends at 822, inside the card's right edge at 842.
                memBtn.Location = new Point(542 + (i * 57), 234);
                memBtn.Size = new Size(52, 27);
                memBtn.BackColor = Theme.CardBg;
                memBtn.ForeColor = Theme.TextPrimary;
                memBtn.IsSelected = (currentPrefs.memory_mb == memVal);
                memBtn.Radius = 6;
                memBtn.Font = new Font("Segoe UI", 8.6F, FontStyle.Bold);
                memBtn.Click += delegate { SetQuickMemory(memVal); };
                mainMemButtons.Add(memBtn);
                Controls.Add(memBtn);
            }

            progress = new GradientProgressBar();
            progress.Location = new Point(56, 422);
            progress.Size = new Size(478, 13);
            progress.BackColor = Theme.CardBg;
            progress.Minimum = 0;
            progress.Maximum = 100;

            play = new ModernButton();
            play.Text = "▶  JUGAR";
            play.Location = new Point(558, 370);
            play.Size = new Size(268, 68);
            play.BackColor = Theme.CardBg;
            play.IsPrimary = true;
            play.Radius = 11;
            play.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            // The handler awaits `Play`, so the UI thread stays free during the download. `Play`
            // disables the button itself to block a second start.
            play.Click += async delegate { await Play(); };

            Controls.AddRange(new Control[] { chkOffline, txtOfflineName, login, perfBtn, progress, play });
            // The connectivity check starts only once the window is shown, so the first paint is
            // not delayed. Until it finishes, the pill shows the resolved address.
            Shown += async delegate { await CheckServerAsync(targetServer.Item1, targetServer.Item2); };
        }

        /// <summary>
        /// Returns the host and port from the game's `client.json` only when the file exists,
        /// parses, and has a non-blank host and a positive port. In every other case, including an
        /// invalid `instance_id` that makes `GameRoot` throw, it returns the fallback host on port
        /// 25565.
        /// </summary>
        private Tuple<string, int> ResolveDisplayServer()
        {
            try
            {
                string configPath = Path.Combine(GameRoot(), "config", "cobblemon-garlebex", "client.json");
                if (File.Exists(configPath))
                {
                    GateConfig gConf = Engine.Json.Deserialize<GateConfig>(File.ReadAllText(configPath));
                    if (gConf != null && !string.IsNullOrWhiteSpace(gConf.host) && gConf.port > 0)
                    {
                        return Tuple.Create(gConf.host, gConf.port);
                    }
                }
            }
            catch { }
            // Fallback seguro al servidor principal de Cobblemon Garlebex
            return Tuple.Create("mc.servidor-juego.example", 25565);
        }

        /// <summary>
        /// Measures how long a TCP connect takes, racing it against a 2600 ms delay. The pill shows
        /// online with latency, disconnected on timeout or refusal, or just the address on an
        /// exception. Every path sets `serverPillLive`, which switches the pill from its initial
        /// colours to the result colours.
        /// </summary>
        private async Task CheckServerAsync(string host, int port)
        {
            try
            {
                // Medición de latencia y conectividad TCP real para mostrar estado "En línea"
                Stopwatch sw = Stopwatch.StartNew();
                using (TcpClient tcp = new TcpClient())
                {
                    Task connectTask = tcp.ConnectAsync(host, port);
                    Task timeoutTask = Task.Delay(2600);
                    Task finishedTask = await Task.WhenAny(connectTask, timeoutTask);

                    // `Connected` is checked as well, because a connect task can finish without
                    // leaving the socket connected.
                    if (finishedTask == connectTask && tcp.Connected)
                    {
                        sw.Stop();
                        serverPillLive = true;
                        serverPillOnline = true;
                        // The latency is clamped to at least 1, so a connect that takes under 1 ms
                        // reads "1 ms" instead of "0 ms".
                        serverPillText = string.Format("● En línea ({0} ms) · {1}", Math.Max(1, sw.ElapsedMilliseconds), host);
                    }
                    else
                    {
                        serverPillLive = true;
                        serverPillOnline = false;
                        serverPillText = "● Desconectado · " + host + ":" + port;
                    }
                }
            }
            catch
            {
                serverPillLive = true;
                serverPillOnline = false;
                serverPillText = "● " + host + ":" + port;
            }
            // The invalidated area covers the pill drawn at (114,86,260,24).
            Invalidate(new Rectangle(100, 75, 360, 40));
        }

        /// <summary>
        /// Used as the progress callback for `Engine.Sync` and by `Play`. The invalidated rectangle
        /// spans the status card's text, percentage and bar area.
        /// </summary>
        private void SetStatus(string msg, int percent)
        {
            statusText = msg;
            // `percent` must stay within the bar's 0–100 range set in the constructor.
            progress.Value = percent;
            Invalidate(new Rectangle(46, 358, 504, 96));
        }

        private void RefreshPerfUi()
        {
            currentPrefs = SafeLoadPerf();
            SyncQuickMemButtons();
            Invalidate(new Rectangle(416, 180, 434, 166));
        }

        /// <summary>
        /// Paints the whole form background on every paint from the current field values. It
        /// allocates and disposes its own fonts, brushes and pens each time, so nothing graphical
        /// is cached between paints.
        /// </summary>
        public void RenderTheme(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            g.Clear(Theme.BgDeep);

            if (heroImage != null)
            {
                // The image is drawn 540 px tall into a 504 px client area, so the bottom 36 px
                // fall outside the form.
                g.DrawImage(heroImage, new Rectangle(0, 0, 880, 540));

                // La parte superior (logo) queda limpia; progressive fade de
                // abajo hacia arriba para que el texto se lea sin pelear.
                using (LinearGradientBrush fade = new LinearGradientBrush(new Rectangle(-2, -2, 580, 320), Color.FromArgb(200, 8, 12, 22), Color.FromArgb(0, 8, 12, 22), 0F) { WrapMode = WrapMode.TileFlipXY })
                {
                    // This horizontal gradient darkens the left side behind the title (alpha 200)
                    // and fades to transparent around x = 576, leaving the right part of the image
                    // untouched. The brush rectangle starts at −2 so the painted area lies inside
                    // the gradient.
                    g.FillRectangle(fade, 0, 0, 576, 320);
                }

                using (LinearGradientBrush editorial = new LinearGradientBrush(new Rectangle(-2, 120, 884, 196), Color.FromArgb(0, 8, 12, 22), Theme.BgDeep, 90F) { WrapMode = WrapMode.TileFlipXY })
                {
                    // A vertical fade from transparent at the top to `BgDeep` at the bottom, from
                    // y = 122 to 316. The solid fill below starts at 314, overlapping by 2 px so
                    // no seam shows between the two.
                    g.FillRectangle(editorial, 0, 122, 880, 194);
                }

                using (SolidBrush fillBox = new SolidBrush(Theme.BgDeep))
                {
                    g.FillRectangle(fillBox, 0, 314, 880, 192);
                }
            }
            else
            {
                // Fallback provisional: gradiente dinámico que imita el empaque Kanto
                using (LinearGradientBrush backdrop = new LinearGradientBrush(new Rectangle(0, 0, 880, 300), Color.FromArgb(24, 28, 54), Theme.BgDeep, 90F))
                {
                    g.FillRectangle(backdrop, 0, 0, 880, 300);
                }
            }

            // Barra de acento rojo carmesí y dorado superior (misma estética de la web)
            using (SolidBrush redBar = new SolidBrush(Theme.Crimson))
            {
                g.FillRectangle(redBar, 0, 0, ClientSize.Width, 4);
            }
            using (SolidBrush goldBar = new SolidBrush(Theme.Gold))
            {
                g.FillRectangle(goldBar, 0, 4, ClientSize.Width, 1);
            }

            // Escudo y títulos
            Theme.DrawPokeballCrest(g, new Rectangle(38, 36, 60, 60));

            using (Font fontLabel = new Font("Segoe UI", 8.4F, FontStyle.Bold))
            using (Font fontTitle = new Font("Segoe UI", 24F, FontStyle.Bold))
            using (Font fontSec = new Font("Segoe UI", 9F, FontStyle.Bold))
            using (Font fontItem = new Font("Segoe UI", 9.5F))
            using (Font fontItemSmall = new Font("Segoe UI", 8.5F))
            using (Font fontStatus = new Font("Segoe UI", 9.2F, FontStyle.Bold))
            using (SolidBrush clrWhite = new SolidBrush(Theme.TextPrimary))
            using (SolidBrush clrGold = new SolidBrush(Theme.Gold))
            using (SolidBrush clrBodyText = new SolidBrush(Color.FromArgb(210, 224, 244)))
            using (SolidBrush clrMutedText = new SolidBrush(Theme.TextMuted))
            using (SolidBrush clrShadow = new SolidBrush(Color.FromArgb(165, 0, 0, 0)))
            {
                // Título principal con sombra
                g.DrawString("COBBLEMON GARLEBEX", fontTitle, clrShadow, 113, 39);
                // The same title is drawn first 1 px right and 2 px down in translucent black,
                // which produces the shadow under the white text.
                g.DrawString("COBBLEMON GARLEBEX", fontTitle, clrWhite, 112, 37);

                // Pill del servidor: ● Servidor: IP:puerto
                Color pillBg = (serverPillLive && !serverPillOnline) ? Color.FromArgb(212, 46, 32, 12) : Color.FromArgb(212, 10, 42, 32);
                Color pillBorder = (serverPillLive && !serverPillOnline) ? Color.FromArgb(217, 155, 38) : Color.FromArgb(46, 170, 124);
                Color pillTextColor = (serverPillLive && !serverPillOnline) ? Color.FromArgb(253, 210, 110) : Color.FromArgb(110, 231, 183);

                Theme.DrawPill(g, new Rectangle(114, 86, 260, 24), pillBg, pillBorder, serverPillText, pillTextColor, fontLabel);

                // Tarjetas glass de cuenta, memoria y estado (alineadas a la web)
                Rectangle cardAccount = new Rectangle(38, 186, 368, 152);
                Rectangle cardPerf = new Rectangle(422, 186, 420, 152);
                Rectangle cardStatus = new Rectangle(38, 354, 804, 102);
                using (SolidBrush cardFill = new SolidBrush(Theme.CardBg))
                using (Pen cardBorder = new Pen(Theme.CardBorder, 1.1F))
                {
                    Theme.FillRoundRect(g, cardFill, cardAccount, 12);
                    Theme.DrawRoundRect(g, cardBorder, cardAccount, 12);
                    Theme.FillRoundRect(g, cardFill, cardPerf, 12);
                    Theme.DrawRoundRect(g, cardBorder, cardPerf, 12);
                    Theme.FillRoundRect(g, cardFill, cardStatus, 13);
                    Theme.DrawRoundRect(g, cardBorder, cardStatus, 13);
                }

                // Barritas de acento en la cabecera de cada tarjeta
                using (SolidBrush stripeCrimson = new SolidBrush(Theme.Crimson))
                {
                    g.FillRectangle(stripeCrimson, cardAccount.X + 1, cardAccount.Y + 14, 3, 22);
                }
                using (SolidBrush stripeGold = new SolidBrush(Theme.Gold))
                {
                    g.FillRectangle(stripeGold, cardPerf.X + 1, cardPerf.Y + 14, 3, 22);
                }
                using (Pen statusLine = new Pen(Color.FromArgb(40, 255, 255, 255), 1F))
                {
                    g.DrawLine(statusLine, cardStatus.X + 16, cardStatus.Y + 1, cardStatus.Right - 16, cardStatus.Y + 1);
                }

                // Títulos de las secciones
                g.DrawString("CUENTA", fontSec, clrGold, 56, 198);
                // The nick field is only a painted frame. The real `TextBox` at (108,265) sits
                // inside it, to the right of the painted "NICK:" label.
                Rectangle nickField = new Rectangle(56, 258, 326, 32);
                using (SolidBrush nickFill = new SolidBrush(Theme.CardAltBg))
                {
                    Theme.FillRoundRect(g, nickFill, nickField, 7);
                }
                using (Pen nickBorder = new Pen(Color.FromArgb(72, 96, 142), 1F))
                {
                    Theme.DrawRoundRect(g, nickBorder, nickField, 7);
                }
                g.DrawString("NICK:", fontLabel, clrMutedText, 66, 267);

                g.DrawString("MEMORIA Y MINECRAFT", fontSec, clrGold, 440, 198);

                // Valores de configuración de rendimiento actual
                g.DrawString("Memoria RAM:", fontStatus, clrBodyText, 440, 239);

                // 260 or more counts as unlimited. For example, 260 shows "Ilimit." and 144 shows
                // "144".
                string fpsVal = (currentPrefs.max_fps >= 260) ? "Ilimit." : currentPrefs.max_fps.ToString();
                // A GUI scale of 0 means automatic; any other value is shown with an "x", such as
                // "3x".
                string guiVal = (currentPrefs.gui_scale == 0) ? "Auto" : (currentPrefs.gui_scale.ToString() + "x");
                string txtPerf1 = string.Format("Render: {0} chunks   ·   FPS: {1}   ·   GUI: {2}", currentPrefs.render_distance, fpsVal, guiVal);
                string txtPerf2 = string.Format("Distant Horizons: {0}   ·   Shaders: {1}   ·   Texturas: {2}",
                                                 currentPrefs.distant_horizons ? "ON" : "OFF",
                                                 currentPrefs.shaders ? "ON" : "OFF",
                                                 currentPrefs.pokemon_textures ? "ON" : "OFF");

                g.DrawString(txtPerf1, fontItemSmall, clrBodyText, 440, 278);
                g.DrawString(txtPerf2, fontItemSmall, clrMutedText, 440, 304);

                // Mensaje de estado y barra de progreso
                g.DrawString("ESTADO", fontSec, clrGold, 56, 368);
                using (SolidBrush statusFace = new SolidBrush(Color.FromArgb(226, 234, 247)))
                {
                    g.DrawString(statusText, fontItem, statusFace, new RectangleF(56, 388, 478, 30));
                }

                // The percentage is drawn only when the bar value is above 0, so failures and the
                // idle state show no number. It is right-aligned to x = 534, the bar's right edge
                // (56 + 478).
                string pctText = (progress.Value > 0) ? (progress.Value + "%") : "";
                if (!string.IsNullOrEmpty(pctText))
                {
                    using (StringFormat fmRight = new StringFormat { Alignment = StringAlignment.Far })
                    {
                        g.DrawString(pctText, fontSec, clrGold, new RectangleF(458, 368, 76, 18), fmRight);
                    }
                }

                // Pie de página
                using (StringFormat fmCenter = new StringFormat { Alignment = StringAlignment.Center })
                {
                    g.DrawString("Minecraft 1.21.1 · Fabric", fontItemSmall, clrMutedText, new RectangleF(38, 472, 804, 20), fmCenter);
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            RenderTheme(e.Graphics);
        }

        /// <summary>
        /// If `prism_path` is absolute, `Path.Combine` returns it unchanged. Otherwise it is
        /// resolved against `root`, and `GetFullPath` normalises the result.
        /// </summary>
        private string PrismPath()
        {
            return Path.GetFullPath(Path.Combine(root, settings.prism_path));
        }

        // Directorio donde descomprimimos PrismLauncher
        private string PrismRoot()
        {
            return Path.GetDirectoryName(PrismPath());
        }

        private string InstanceRoot()
        {
            // Only letters, digits, underscore and hyphen are accepted, and at least one is
            // required. A null id becomes "" and fails the check. This keeps `instance_id` from
            // adding path separators or ".." to the folder path, and every caller of `GameRoot`
            // depends on the check.
            if (!Regex.IsMatch(settings.instance_id ?? "", @"^[a-zA-Z0-9_-]+$"))
            {
                throw new Exception("Instancia inválida.");
            }
            return Path.Combine(PrismRoot(), "instances", settings.instance_id);
        }

        private string GameRoot()
        {
            return Path.Combine(InstanceRoot(), ".minecraft");
        }

        /// <summary>
        /// Falls back to a fresh `PerfPrefs` on any error, including an invalid instance id. As a
        /// result, the constructor and the refresh paths never throw from loading preferences.
        /// </summary>
        private PerfPrefs SafeLoadPerf()
        {
            try
            {
                return Engine.LoadPerf(GameRoot());
            }
            catch
            {
                return new PerfPrefs(); // valores por defecto
            }
        }

        /// <summary>
        /// Shows the preferences dialog. On OK, it saves and applies the result, updates the
        /// instance memory and reloads the card, then returns true. On cancel it changes nothing
        /// and returns false.
        /// </summary>
        private bool OpenPerfDialog(bool firstRun)
        {
            PerfPrefs p = SafeLoadPerf();
            using (PerformanceDialog dlg = new PerformanceDialog(p, firstRun, GameRoot()))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // The offline fields are taken from the main window, not the dialog, so
                    // confirming the dialog never discards the checkbox or nick the user set here.
                    dlg.Result.offline_mode = chkOffline.Checked;
                    dlg.Result.offline_name = txtOfflineName.Text.Trim();

                    Engine.SaveAndApplyPerf(GameRoot(), dlg.Result);
                    Engine.EnsurePrismInstanceDefaults(InstanceRoot(), dlg.Result.memory_mb);
                    
                    RefreshPerfUi();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Starts PrismLauncher with `-d` pointing at its own folder, followed by the given extra
        /// arguments. It does not wait for the process.
        /// </summary>
        private void Launch(string extra)
        {
            string exe = PrismPath();
            if (!File.Exists(exe))
            {
                throw new Exception("Falta el motor de inicio interno. Revisá la instalación del cliente.");
            }
            // PrismLauncher's defaults are ensured before every start.
            Engine.EnsurePrismSpanishDefaults(PrismRoot());
            // Iniciamos el lanzador PrismLauncher apuntando a su carpeta con los argumentos dados
            Process.Start(new ProcessStartInfo(exe, "-d \"" + PrismRoot() + "\" " + extra)
            {
                UseShellExecute = false,
                WorkingDirectory = PrismRoot(),
                CreateNoWindow = true
            });
        }

        /// <summary>
        /// Starting with empty extra arguments opens PrismLauncher's own window, where the user
        /// manages accounts as the message explains.
        /// </summary>
        private void Account()
        {
            try
            {
                MessageBox.Show(this, "Agregá tu cuenta en Cuentas → Administrar cuentas en la ventana que se abrirá. Después cerrala y pulsá Jugar.", "Cuentas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Launch("");
            }
            catch (Exception e)
            {
                MessageBox.Show(this, e.Message, "No se pudo abrir la gestión de cuenta");
            }
        }

        /// <summary>
        /// Disabling the button for the whole run, and re-enabling it in `finally`, keeps a second
        /// click from starting a parallel sync while `Engine.Sync` is awaited. Every error inside
        /// is reported by the inner catch as a message box plus a failed status.
        /// </summary>
        private async Task Play()
        {
            play.Enabled = false;
            try
            {
                try
                {
                    string instance = InstanceRoot();
                    string game = GameRoot();

                    // Si ya hay un Java corriendo esta instancia, no lanzamos otra
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE Name='java.exe' OR Name='javaw.exe'"))
                    {
                        // `Convert.ToString` turns a missing `CommandLine` (null) into an empty
                        // string, so processes without a visible command line are skipped, not
                        // matched.
                        foreach (ManagementObject proc in searcher.Get())
                        {
                            string commandLine = Convert.ToString(proc["CommandLine"]);
                            // Any java or javaw process whose command line contains this
                            // instance's folder, compared case-insensitively, counts as the game
                            // already running.
                            if (commandLine.IndexOf(instance, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                throw new Exception("El juego ya está abierto. Cerralo antes de iniciar de nuevo.");
                            }
                        }
                    }

                    Uri source = Engine.Source(settings.manifest_url, root);
                    // Sync runs first so the game folder holds the published files before
                    // preferences and `client.json` are read from it below.
                    Release release = await Engine.Sync(source, game, SetStatus);

                    PerfPrefs prefs = Engine.LoadPerf(game);
                    if (!prefs.configured)
                    {
                        // The dialog's return value is not used. Preferences are reloaded either
                        // way, so a cancelled first-run dialog still continues with whatever is on
                        // disk.
                        OpenPerfDialog(true);
                        prefs = Engine.LoadPerf(game);
                    }
                    prefs.offline_mode = chkOffline.Checked;

                    // Keeps only ASCII letters, digits and underscore. For example, "Ash Ketchum!"
                    // becomes "AshKetchum". A name made only of removed characters falls back to
                    // "Entrenador", and the cleaned name is limited to 16 characters.
                    string nick = Regex.Replace(txtOfflineName.Text.Trim(), "[^A-Za-z0-9_]", "");
                    if (string.IsNullOrWhiteSpace(nick))
                    {
                        nick = "Entrenador";
                    }
                    if (nick.Length > 16)
                    {
                        nick = nick.Substring(0, 16);
                    }
                    // The cleaned nick is written back to the text box and saved, so the field
                    // shows the name that will actually be used.
                    txtOfflineName.Text = nick;
                    prefs.offline_name = nick;

                    Engine.SaveAndApplyPerf(game, prefs);
                    RefreshPerfUi();
                    Engine.EnsurePrismPack(instance, release.game);
                    Engine.EnsurePrismInstanceDefaults(instance, prefs.memory_mb);

                    string gatePath = Path.Combine(game, "config", "cobblemon-garlebex", "client.json");
                    if (!File.Exists(gatePath))
                    {
                        throw new Exception("La publicación no incluye la configuración del menú.");
                    }
                    GateConfig gate = Engine.Json.Deserialize<GateConfig>(File.ReadAllText(gatePath));
                    // The menu config must match the synced release exactly in host, port and
                    // release id. A stale or mismatched `client.json` stops the launch here,
                    // before PrismLauncher starts.
                    if (gate == null || gate.host != release.server.host || gate.port != release.server.port || gate.release != release.release_id)
                    {
                        throw new Exception("La configuración del menú no coincide con la versión publicada.");
                    }

                    // `-l` selects the instance. `-o` with the nick is added only in offline mode,
                    // so otherwise PrismLauncher uses its configured account.
                    string launchArgs = "-l \"" + settings.instance_id + "\"" + (prefs.offline_mode ? " -o \"" + nick + "\"" : "");
                    Launch(launchArgs);
                    // Integer division rounds down to whole gigabytes: 6144 MB shows "6 GB", and
                    // 5000 MB would show "4 GB".
                    SetStatus("Iniciando Minecraft (" + (prefs.memory_mb / 1024) + " GB RAM)…", 100);
                }
                catch (Exception ex)
                {
                    SetStatus("No se pudo iniciar el juego.", 0);
                    MessageBox.Show(this, ex.Message, "Cobblemon Garlebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            finally
            {
                play.Enabled = true;
            }
        }
    }
}
