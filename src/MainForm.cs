/*
 * Builds a borderless launcher window that shows server status, a weekly countdown and news, keeps
 * a game folder in line with a downloaded manifest, and starts the game. When the form is shown, a
 * pool thread loads settings and the manifest into shared fields. It may then replace the launcher
 * itself and close; otherwise it calls StartWork on the UI thread, which runs VerifyAndPatch on
 * another pool thread. VerifyAndPatch queues missing or mismatched files, downloads each through
 * Download and DownloadOnce into a .part file, then lets Cleanup delete files the manifest does
 * not list. Background threads touch controls only through Ui, and two timers drive the countdown,
 * the drifting embers and a 30-second status poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Timer = System.Windows.Forms.Timer;

namespace Launcher
{
    // Кастомное окно: без системной рамки, свой фон с эмблемой и искрами.
    internal sealed class MainForm : Form
    {
        private readonly Label _status = new Label();
        private readonly Label _news = new Label();
        private readonly Label _version = new Label();
        private readonly GlowBar _bar = new GlowBar();
        private readonly GoldButton _play = new GoldButton();
        private readonly GoldButton _check = new GoldButton();
        private readonly GoldButton _close = new GoldButton();
        private readonly Label _minimize = new Label();
        private readonly Label _exit = new Label();
        /// <summary>
        /// Created in the constructor rather than at declaration; the three chips are recoloured by
        /// LoadStatus and _cd is rewritten by UpdateCountdown.
        /// </summary>
        private Label _chipLogin, _chipGame, _chipOnline, _cd, _stage, _pct, _logLine;
        private readonly List<Ember> _embers = new List<Ember>();
        /// <summary>
        /// A struct, so StepEmbers must copy each one out of the list, change it and store it back;
        /// PaintChrome reads the copies as they are.
        /// </summary>
        private struct Ember { public float X, Y, Size, Speed, Alpha, Phase; }
        private Timer _tick, _statusTimer;
        private bool _dragging;
        /// <summary>
        /// Cursor offset inside the form at mouse-down, in client coordinates.
        /// </summary>
        private Point _dragStart;

        // Рабочие поля
        private Settings _settings;
        /// <summary>
        /// Set by LoadAndCheck on a pool thread and read later by TrySelfUpdate, VerifyAndPatch,
        /// Cleanup and LaunchGame; null until the manifest has loaded.
        /// </summary>
        private Manifest _manifest;
        /// <summary>
        /// Volatile because StartWork sets it on the UI thread while the worker's finally block
        /// clears it on a pool thread; it keeps a second verify run from starting while one is in
        /// progress.
        /// </summary>
        private volatile bool _busy;

        public MainForm()
        {
            Text = "Своя Культура · dratalin";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(900, 560);
            DoubleBuffered = true;
            BackColor = Color.FromArgb(6, 7, 12);
            ForeColor = Color.FromArgb(236, 229, 211);
            Font = new Font("Segoe UI", 9f);

            // Uses the icon embedded in the running executable; if extraction fails the default
            // form icon stays, and PaintChrome's watermark and the game-window branding also come
            // from this Icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Paint += PaintChrome;

            // Перетаскивание за фон
            MouseDown += delegate(object s, MouseEventArgs e) { _dragging = true; _dragStart = e.Location; };
            // Subtracting the mouse-down offset from the cursor's screen position keeps the
            // grabbed point under the cursor; only the bare form background starts a drag, since
            // child controls receive their own mouse events.
            MouseMove += delegate(object s, MouseEventArgs e)
            {
                if (_dragging)
                {
                    Point p = PointToScreen(e.Location);
                    Location = new Point(p.X - _dragStart.X, p.Y - _dragStart.Y);
                }
            };
            MouseUp += delegate { _dragging = false; };

            // Брендовый заголовок
            Label brand = new Label();
            brand.Text = "СВОЯ КУЛЬТУРА";
            brand.Font = new Font("Segoe UI Semibold", 26f, FontStyle.Bold);
            brand.ForeColor = Color.FromArgb(243, 220, 154);
            brand.BackColor = Color.Transparent;
            brand.SetBounds(44, 30, 480, 44);
            Controls.Add(brand);

            Label tagline = new Label();
            tagline.Text = "SK X30 MULTIPROF  ·  LINEAGE II HIGH FIVE";
            tagline.Font = new Font("Consolas", 9.5f);
            tagline.ForeColor = Color.FromArgb(154, 160, 180);
            tagline.BackColor = Color.Transparent;
            tagline.SetBounds(47, 76, 480, 20);
            Controls.Add(tagline);

            // Панель состояния игрового мира
            _chipLogin = MakeChip("ЛОГИН", 47, 112);
            _chipGame = MakeChip("МИР", 190, 112);
            _chipOnline = MakeChip("ОНЛАЙН —", 300, 112);
            // Публичный статус сервера (онлайн, статус логина и игрового мира), обновляется каждые 30 секунд.

            Label cdHead = new Label();
            cdHead.Text = "ОСАДЫ ЗАМКОВ · ВОСКРЕСЕНЬЕ";
            cdHead.Font = new Font("Consolas", 8.5f, FontStyle.Bold);
            cdHead.ForeColor = Color.FromArgb(212, 175, 90);
            cdHead.BackColor = Color.Transparent;
            cdHead.SetBounds(47, 158, 420, 16);
            Controls.Add(cdHead);

            _cd = new Label();
            _cd.Text = "—";
            _cd.Font = new Font("Consolas", 18f, FontStyle.Bold);
            _cd.ForeColor = Color.FromArgb(236, 229, 211);
            _cd.BackColor = Color.Transparent;
            _cd.SetBounds(47, 176, 420, 30);
            Controls.Add(_cd);

            Label newsHead = new Label();
            newsHead.Text = "НОВОСТИ  ·  TAIL -F";
            newsHead.Font = new Font("Consolas", 8.5f, FontStyle.Bold);
            newsHead.ForeColor = Color.FromArgb(154, 160, 180);
            newsHead.BackColor = Color.Transparent;
            newsHead.SetBounds(47, 224, 420, 16);
            Controls.Add(newsHead);

            _news.SetBounds(47, 244, 440, 150);
            _news.Font = new Font("Segoe UI", 9.5f);
            _news.ForeColor = Color.FromArgb(154, 160, 180);
            _news.BackColor = Color.Transparent;
            Controls.Add(_news);

            // Правая панель — обновление и запуск
            _version.SetBounds(534, 40, 322, 60);
            _version.ForeColor = Color.FromArgb(120, 130, 150);
            _version.Font = new Font("Consolas", 8.5f);
            _version.BackColor = Color.Transparent;
            Controls.Add(_version);

            _stage = new Label();
            _stage.SetBounds(534, 116, 240, 18);
            _stage.Font = new Font("Consolas", 8.5f, FontStyle.Bold);
            _stage.ForeColor = Color.FromArgb(212, 175, 90);
            _stage.BackColor = Color.Transparent;
            Controls.Add(_stage);

            _pct = new Label();
            _pct.SetBounds(794, 104, 60, 34);
            _pct.Font = new Font("Segoe UI Semibold", 18f, FontStyle.Bold);
            _pct.ForeColor = Color.FromArgb(243, 220, 154);
            _pct.TextAlign = ContentAlignment.MiddleRight;
            _pct.BackColor = Color.Transparent;
            Controls.Add(_pct);

            _bar.SetBounds(534, 140, 322, 12);
            Controls.Add(_bar);

            _status.SetBounds(534, 164, 322, 40);
            _status.Font = new Font("Segoe UI", 9f);
            _status.ForeColor = Color.FromArgb(200, 208, 224);
            _status.BackColor = Color.Transparent;
            Controls.Add(_status);

            StyleButton(_play, "ИГРАТЬ", true);
            _play.SetBounds(534, 214, 322, 58);
            // StartWork disables Play and Check while files are verified or downloaded, so neither
            // can be pressed mid-run.
            _play.Click += delegate { LaunchGame(); };
            Controls.Add(_play);

            StyleButton(_check, "ПРОВЕРИТЬ ФАЙЛЫ", false);
            _check.SetBounds(534, 284, 200, 46);
            // A manual check always passes true, forcing a SHA-256 comparison of every file whose
            // size already matches.
            _check.Click += delegate { StartWork(true); };
            Controls.Add(_check);

            StyleButton(_close, "ВЫХОД", false);
            _close.SetBounds(744, 284, 112, 46);
            _close.Click += delegate { Close(); };
            Controls.Add(_close);

            // Ссылки внизу
            AddLink("САЙТ", 534, 344, 60, "https://dratalin.example/l2/");
            AddLink("TELEGRAM", 600, 344, 90, "https://t.me/example_channel");
            AddLink("РЕГИСТРАЦИЯ", 696, 344, 120, "https://dratalin.example/l2/#start");

            Label note = new Label();
            note.Text = "аккаунт создаётся при первом входе в игру";
            note.Font = new Font("Consolas", 7.5f);
            note.ForeColor = Color.FromArgb(120, 110, 90);
            note.BackColor = Color.Transparent;
            note.TextAlign = ContentAlignment.MiddleCenter;
            note.SetBounds(534, 364, 322, 16);
            Controls.Add(note);

            _logLine = new Label();
            _logLine.SetBounds(44, 420, 812, 18);
            _logLine.Font = new Font("Consolas", 8f);
            _logLine.ForeColor = Color.FromArgb(120, 130, 150);
            _logLine.BackColor = Color.Transparent;
            Controls.Add(_logLine);

            // Кнопки управления окном
            _minimize.Text = "—";
            _minimize.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            _minimize.ForeColor = Color.FromArgb(154, 160, 180);
            _minimize.BackColor = Color.Transparent;
            _minimize.TextAlign = ContentAlignment.MiddleCenter;
            _minimize.SetBounds(800, 14, 40, 28);
            _minimize.Cursor = Cursors.Hand;
            _minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            Controls.Add(_minimize);

            _exit.Text = "✕";
            _exit.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            _exit.ForeColor = Color.FromArgb(154, 160, 180);
            _exit.BackColor = Color.Transparent;
            _exit.TextAlign = ContentAlignment.MiddleCenter;
            _exit.SetBounds(842, 14, 40, 28);
            _exit.Cursor = Cursors.Hand;
            _exit.Click += delegate { Close(); };
            Controls.Add(_exit);

            // Each ember starts at Y = -11 with zero speed, so on the first tick it is still below
            // -10 and StepEmbers immediately gives it a random position at the bottom and a random
            // size, speed and alpha.
            for (int i = 0; i < 26; i++) _embers.Add(new Ember { Y = -11 });
            _tick = new Timer();
            // One 900 ms tick both refreshes the countdown and moves the embers; UpdateCountdown's
            // Invalidate only queues a repaint, so the positions set by StepEmbers right after it
            // are the ones painted.
            _tick.Interval = 900;
            _tick.Tick += delegate { UpdateCountdown(); StepEmbers(); };

            _statusTimer = new Timer();
            _statusTimer.Interval = 30000;
            _statusTimer.Tick += delegate { LoadStatus(); };
            _statusTimer.Start();
            _tick.Start();
            // Called once directly so the countdown shows before the first tick fires.
            UpdateCountdown();

            // Manifest loading runs on a pool thread so the window stays responsive; LoadStatus
            // queues its own pool work, so the first status poll happens at show time instead of
            // 30 seconds later.
            Shown += delegate { ThreadPool.QueueUserWorkItem(delegate { LoadAndCheck(); }); LoadStatus(); };
        }

        /// <summary>
        /// Chips start green; LoadStatus later turns the login and world chips red when the status
        /// says that service is not up.
        /// </summary>
        private Label MakeChip(string text, int x, int y)
        {
            Label l = new Label();
            l.Text = "● " + text;
            l.Font = new Font("Consolas", 8.5f, FontStyle.Bold);
            l.ForeColor = Color.FromArgb(90, 214, 141);
            l.BackColor = Color.FromArgb(12, 14, 22);
            l.TextAlign = ContentAlignment.MiddleCenter;
            l.SetBounds(x, y, 130, 26);
            Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Counts down to 16:00 local time on the next Sunday. On a Wednesday (DayOfWeek 3)
        /// daysToSunday is (0 - 3 + 7) % 7 = 4; on a Sunday it is 0, and at 17:00 that target has
        /// passed, so seven days are added. Whole days come from TotalDays and the rest from the
        /// TimeSpan parts; any failure is ignored and the form is still repainted.
        /// </summary>
        private void UpdateCountdown()
        {
            try
            {
                DateTime now = DateTime.Now;
                int daysToSunday = ((int)DayOfWeek.Sunday - (int)now.DayOfWeek + 7) % 7;
                DateTime siege = now.Date.AddDays(daysToSunday).AddHours(16);
                if (siege <= now) siege = siege.AddDays(7);
                TimeSpan t = siege - now;
                _cd.Text = string.Format("{0}д {1:00}:{2:00}:{3:00}", (int)t.TotalDays, t.Hours, t.Minutes, t.Seconds);
            }
            catch { }
            // Repaints the whole form so the ember positions are redrawn; this is the animation's
            // only repaint trigger.
            Invalidate();
        }

        /// <summary>
        /// Each ember rises by its speed and sways sideways by sin(Phase) × 0.4 pixels; once above
        /// Y = -10 it respawns 10 pixels below the bottom edge at a random X across the width, with
        /// size 0.6–2.8, speed 0.3–1.4 and alpha 0.12–0.52.
        /// </summary>
        private void StepEmbers()
        {
            Random r = new Random();
            for (int i = 0; i < _embers.Count; i++)
            {
                Ember e = _embers[i];
                e.Y -= e.Speed;
                e.X += (float)Math.Sin(e.Phase) * 0.4f;
                e.Phase += 0.05f;
                if (e.Y < -10)
                {
                    e.X = (float)r.NextDouble() * Width;
                    e.Y = Height + 10;
                    e.Size = (float)(0.6 + r.NextDouble() * 2.2);
                    e.Speed = (float)(0.3 + r.NextDouble() * 1.1);
                    e.Alpha = (float)(0.12 + r.NextDouble() * 0.4);
                }
                // Writes the modified copy back; without this the changes to the struct would be
                // lost.
                _embers[i] = e;
            }
        }

        /// <summary>
        /// The status endpoint is derived from the patch URL: /patch/ becomes /api/, a trailing
        /// slash is ensured and status.json is appended. Login and world count as up only for the
        /// exact string "up"; a missing key means down and a missing count means 0. Any network or
        /// parse failure is swallowed and the chips keep their previous look.
        /// </summary>
        private void LoadStatus()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Settings are reloaded on every poll instead of read from _settings, so
                    // polling does not depend on LoadAndCheck having finished.
                    Settings s = Program.LoadSettings();
                    WebClient wc = new WebClient();
                    wc.Proxy = null;
                    string baseUrl = s.baseUrl.Replace("/patch/", "/api/");
                    if (!baseUrl.EndsWith("/")) baseUrl += "/";
                    string json = wc.DownloadString(baseUrl + "status.json");
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    Dictionary<string, object> d = ser.Deserialize<Dictionary<string, object>>(json);
                    int online = d.ContainsKey("online") ? Convert.ToInt32(d["online"]) : 0;
                    bool loginUp = d.ContainsKey("login") && Convert.ToString(d["login"]) == "up";
                    bool gameUp = d.ContainsKey("game") && Convert.ToString(d["game"]) == "up";
                    // Values are computed on the pool thread and only the control updates are
                    // marshalled to the UI thread.
                    Ui(delegate
                    {
                        _chipLogin.Text = "● ЛОГИН";
                        _chipLogin.ForeColor = loginUp ? Color.FromArgb(90, 214, 141) : Color.FromArgb(255, 95, 95);
                        _chipGame.Text = "● МИР";
                        _chipGame.ForeColor = gameUp ? Color.FromArgb(90, 214, 141) : Color.FromArgb(255, 95, 95);
                        _chipOnline.Text = "ОНЛАЙН " + online;
                        _chipOnline.ForeColor = Color.FromArgb(243, 220, 154);
                    });
                }
                catch { }
            });
        }

        private void AddLink(string text, int x, int y, int w, string url)
        {
            LinkLabel l = new LinkLabel();
            l.Text = text;
            l.Font = new Font("Consolas", 8f);
            l.LinkColor = Color.FromArgb(201, 164, 76);
            l.ActiveLinkColor = Color.FromArgb(243, 220, 154);
            l.VisitedLinkColor = Color.FromArgb(201, 164, 76);
            l.LinkBehavior = LinkBehavior.HoverUnderline;
            l.BackColor = Color.Transparent;
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.SetBounds(x, y, w, 18);
            l.LinkClicked += delegate
            {
                // Process.Start with a URL hands it to the shell's default handler; any failure is
                // ignored.
                try { Process.Start(url); } catch { }
            };
            Controls.Add(l);
        }

        /// <summary>
        /// Paints back to front: vertical gradient, embers, a gold outer border with a darker inner
        /// one, the column and footer dividers matching the layout at x = 510 and y = 412, then the
        /// faded emblem in the bottom-right corner.
        /// </summary>
        private void PaintChrome(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Rectangle full = ClientRectangle;
            using (LinearGradientBrush bb = new LinearGradientBrush(full,
                Color.FromArgb(14, 18, 32), Color.FromArgb(4, 5, 10), 90f))
                g.FillRectangle(bb, full);

            foreach (Ember em in _embers)
                using (SolidBrush sb = new SolidBrush(Color.FromArgb((int)(em.Alpha * 255), 232, 196, 120)))
                    g.FillEllipse(sb, em.X, em.Y, em.Size, em.Size);

            using (Pen goldEdge = new Pen(Color.FromArgb(212, 175, 90), 1f))
                g.DrawRectangle(goldEdge, 0, 0, full.Width - 1, full.Height - 1);
            using (Pen innerEdge = new Pen(Color.FromArgb(58, 48, 28), 1f))
                g.DrawRectangle(innerEdge, 1, 1, full.Width - 3, full.Height - 3);

            using (Pen divider = new Pen(Color.FromArgb(40, 34, 22), 1f))
            {
                g.DrawLine(divider, 510, 30, 510, full.Height - 40);
                g.DrawLine(divider, 44, 412, full.Width - 44, 412);
            }

            // Прозрачный силуэт эмблемы в углу
            try
            {
                using (Bitmap logo = Icon.ToBitmap())
                using (ImageAttributes ia = new ImageAttributes())
                {
                    ColorMatrix cm = new ColorMatrix();
                    // Matrix33 scales the alpha channel, so the icon is drawn at 8% of its
                    // opacity; the rest of the default matrix stays identity.
                    cm.Matrix33 = 0.08f;
                    ia.SetColorMatrix(cm);
                    // A 220×220 box whose right edge sits 40 pixels and bottom edge 30 pixels
                    // inside the window; on the 900×560 client its corner is at (640, 310).
                    Rectangle rc = new Rectangle(full.Width - 260, full.Height - 250, 220, 220);
                    g.DrawImage(logo, rc, 0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, ia);
                }
            }
            catch { }
        }

        private static void StyleButton(GoldButton b, string text, bool primary)
        {
            b.Text = text;
            b.Primary = primary;
        }

        // ---------------- Работа с обновлением ----------------

        private void Ui(Action action)
        {
            // BeginInvoke queues the action without waiting, so a caller cannot rely on the
            // control being updated on return, and the closure has to capture values that will not
            // change afterwards.
            if (InvokeRequired) BeginInvoke(action); else action();
        }

        private void SetStatus(string text)
        {
            Ui(delegate { _status.Text = text; });
        }

        /// <summary>
        /// Runs on a pool thread. A fetch or parse failure is logged and shown in the status label
        /// and no verification starts; the buttons stay enabled because StartWork was never called.
        /// </summary>
        private void LoadAndCheck()
        {
            try
            {
                _settings = Program.LoadSettings();
                _manifest = Program.FetchManifest(_settings.baseUrl);
                Ui(delegate
                {
                    _version.Text = "версия клиента: " + (_manifest.version ?? "—") + "  ·  лаунчер: 2.1.0";
                    _news.Text = _manifest.news ?? "";
                });

                // When a launcher update has been scheduled the form is closing, so no file work
                // is started.
                if (TrySelfUpdate()) return;

                // A full hash check runs only when the manifest version differs from the version
                // saved after the last successful sync; otherwise the check compares sizes only.
                bool needsCheck = _manifest.version != _settings.lastSync;
                // StartWork reads _busy and toggles buttons, so it is invoked on the UI thread.
                Ui(delegate { StartWork(needsCheck); });
            }
            catch (Exception ex)
            {
                Program.Log("load failed: " + ex);
                SetStatus("Нет связи с сервером обновлений.\n" + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when a replacement has been downloaded, verified and handed to a
        /// helper script, after which the form closes. It skips the update when the manifest names
        /// no launcher, when the offered version equals the built-in one, or when the running
        /// file's SHA-256 already equals the published hash.
        /// </summary>
        private bool TrySelfUpdate()
        {
            LauncherInfo li = _manifest == null ? null : _manifest.launcher;
            if (li == null || string.IsNullOrEmpty(li.version) || string.IsNullOrEmpty(li.url))
                return false;
            if (string.Equals(li.version, "2.1.0", StringComparison.OrdinalIgnoreCase))
                return false;

            string exe = System.Reflection.Assembly.GetEntryAssembly().Location;
            if (string.Equals(Program.Sha256(exe), li.sha256, StringComparison.OrdinalIgnoreCase))
                return false;

            // Не обновляем лаунчер чаще одного раза в 10 минут (защита от цикла при сбое замены).
            string marker = Path.Combine(Path.GetDirectoryName(exe), "launcher-update.marker");
            // A marker written under ten minutes ago skips the update and startup continues with
            // the current launcher.
            if (File.Exists(marker) && (DateTime.Now - File.GetLastWriteTime(marker)).TotalMinutes < 10)
            {
                Program.Log("self update skipped: recent attempt marker");
                return false;
            }
            // The marker is written before downloading, so even a failed download or a hash
            // mismatch starts the ten-minute wait; a failed write is ignored and does not stop the
            // update.
            try { File.WriteAllText(marker, DateTime.Now.ToString("o")); } catch { }

            string newPath = exe + ".new";
            SetStatus("Обновление лаунчера до " + li.version + "…");
            Program.Log("self update 2.1.0 -> " + li.version);
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "dratalin-launcher");
                // The URL is the configured base URL joined directly to the manifest's launcher
                // path, and the file lands next to the running exe as <exe>.new.
                wc.DownloadFile(_settings.baseUrl + li.url, newPath);
            }
            // A mismatching download is deleted and the current launcher keeps running; download
            // errors are not caught here and reach LoadAndCheck's handler.
            if (!string.Equals(Program.Sha256(newPath), li.sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(newPath);
                Program.Log("self update hash mismatch, ignored");
                return false;
            }

            string bat = Path.Combine(Path.GetDirectoryName(exe), "launcher-update.cmd");
            // The script waits two seconds so this process can exit and release its exe, moves the
            // .new file over it, starts the new launcher and then deletes itself through %~f0, its
            // own full path; it is written as UTF-8 without a byte-order mark.
            File.WriteAllText(bat,
                "@echo off\r\n" +
                "timeout /t 2 /nobreak >nul\r\n" +
                "move /y \"" + newPath + "\" \"" + exe + "\" >nul\r\n" +
                "start \"\" \"" + exe + "\"\r\n" +
                "del \"%~f0\"\r\n",
                new System.Text.UTF8Encoding(false));
            ProcessStartInfo psi = new ProcessStartInfo(bat);
            psi.WorkingDirectory = Path.GetDirectoryName(exe);
            psi.UseShellExecute = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(psi);
            Program.Log("self update scheduled, exiting");
            // Close is marshalled to the UI thread; returning true stops LoadAndCheck from
            // starting verification.
            Ui(Close);
            return true;
        }

        /// <summary>
        /// Guarded by _busy so repeated clicks or the automatic start cannot run two verifications
        /// at once; the buttons stay disabled until the worker's finally block runs, whether
        /// VerifyAndPatch succeeded or threw.
        /// </summary>
        private void StartWork(bool forceVerify)
        {
            if (_busy) return;
            _busy = true;
            _play.Enabled = false;
            _check.Enabled = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { VerifyAndPatch(forceVerify); }
                catch (Exception ex) { SetStatus("Ошибка обновления: " + ex.Message); }
                finally
                {
                    _busy = false;
                    Ui(delegate { _play.Enabled = true; _check.Enabled = true; });
                }
            });
        }

        /// <summary>
        /// A relative gameRoot is resolved against the launcher's base directory, and GetFullPath
        /// normalises segments such as "..". Reads _settings, so settings must already be loaded.
        /// </summary>
        private string Root
        {
            get
            {
                string r = _settings.gameRoot;
                if (!Path.IsPathRooted(r))
                    r = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, r);
                return Path.GetFullPath(r);
            }
        }

        /// <summary>
        /// Runs on a pool thread. The first pass picks entries to download with the bar driven by
        /// file count; the second downloads them with the bar driven by bytes. Cleanup and saving
        /// the manifest version as the last sync happen only after every queued file arrived,
        /// because a Download failure throws out of this method and a disk-space shortfall returns
        /// early.
        /// </summary>
        private void VerifyAndPatch(bool forceVerify)
        {
            if (_manifest == null) { SetStatus("Манифест не загружен."); return; }

            List<FileEntry> queue = new List<FileEntry>();
            int total = _manifest.files.Count;
            for (int i = 0; i < total; i++)
            {
                FileEntry f = _manifest.files[i];
                string local = LocalPath(f.path);
                bool ok = false;
                // An entry that resolves outside the game root counts as present and is never
                // downloaded. A missing file or one of a different length is queued; a file of the
                // right length is accepted without hashing unless forceVerify is set.
                if (local == null)
                {
                    Program.Log("skipped entry outside game root: " + f.path);
                    ok = true;
                }
                else if (File.Exists(local))
                {
                    FileInfo fi = new FileInfo(local);
                    if (fi.Length == f.size)
                    {
                        ok = !forceVerify || string.Equals(Program.Sha256(local), f.sha256, StringComparison.OrdinalIgnoreCase);
                    }
                }
                if (!ok) queue.Add(f);

                // Copied into a fresh local so each queued UI update shows its own count rather
                // than the loop variable's later value. With 250 files, after the 100th the bar
                // shows 100 × 100 / 250 = 40.
                int done = i + 1;
                Ui(delegate { _bar.Value = (int)(done * 100L / Math.Max(1, total)); });
            }

            if (queue.Count == 0)
            {
                int rc;
                long rb;
                Cleanup(out rc, out rb);
                string cs = rc > 0 ? ", вычищено лишнего: " + rc + " файлов (" + (rb / 1048576L) + " МБ)" : "";
                Program.SaveLastSync(_manifest.version);
                // With nothing queued, no disk check or download happens; the cleanup note is
                // appended only when at least one file was removed.
                SetStatus("Клиент в порядке: " + total + " файлов, обновлений нет" + cs + ".");
                Ui(delegate { _bar.Value = 100; });
                return;
            }

            long needBytes = 0;
            foreach (FileEntry f in queue) needBytes += f.size;
            DriveInfo di = new DriveInfo(Path.GetPathRoot(Root));
            // Requires the queued bytes plus a 50 MB margin on the drive holding the game root;
            // sizes in the messages are whole megabytes, truncated.
            if (di.AvailableFreeSpace < needBytes + 50L * 1024 * 1024)
            {
                SetStatus("Мало места на диске: нужно " + (needBytes / 1048576) + " МБ, свободно " + (di.AvailableFreeSpace / 1048576) + " МБ.");
                return;
            }

            SetStatus("Обновление: " + queue.Count + " файлов, " + (needBytes / 1048576) + " МБ");
            Ui(delegate { _bar.Value = 0; });

            long fetched = 0;
            foreach (FileEntry f in queue)
            {
                string local = LocalPath(f.path);
                // LocalPath cannot be null here, since entries outside the root were never queued;
                // missing parent folders are created first.
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                // fetched sums the sizes of finished files, so the bar and byte counter continue
                // across files instead of restarting for each one.
                Download(f, local, fetched, needBytes);
                fetched += f.size;
            }

            int removed;
            long removedBytes;
            Cleanup(out removed, out removedBytes);
            string cleaned = removed > 0 ? ", вычищено лишнего: " + removed + " файлов (" + (removedBytes / 1048576L) + " МБ)" : "";
            Program.SaveLastSync(_manifest.version);
            SetStatus("Готово. Можно играть." + cleaned);
            Ui(delegate { _bar.Value = 100; });
        }

        // Полный путь файла из манифеста внутри папки игры; null, если путь выходит за её пределы.
        private string LocalPath(string rel)
        {
            // Appending the separator keeps a sibling folder from passing the prefix test: with
            // root C:\Game\, "../GameX/a.dat" resolves to C:\GameX\a.dat, which does not start
            // with C:\Game\ and yields null.
            string root = Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        // Пути, которые лаунчер никогда не трогает: логи, скриншоты, ваши настройки.
        private static bool KeepPath(string rel)
        {
            // Paths are normalised to lower case with forward slashes, so the rules match
            // regardless of separators or case. Prefix rules such as screenshot/ or names starting
            // with launcher.json apply from the game root, while the extension rules match at any
            // depth.
            string r = rel.Replace('\\', '/').ToLowerInvariant();
            if (r.EndsWith(".log") || r.EndsWith(".dmp") || r.EndsWith(".part") || r.EndsWith(".tmp")) return true;
            if (r.StartsWith("screenshot/") || r.StartsWith("replay/") || r.StartsWith("log/")) return true;
            if (r.StartsWith("launcher.json") || r.StartsWith("launcher.log") || r.StartsWith("launcher-update.marker")) return true;
            // Пользовательские настройки игры — не перетираем
            if (r == "system/option.ini" || r == "system/user.ini" || r == "system/running.ini") return true;
            if (r == "своя культура.exe") return true;
            // Ярлыки на рабочем столе/в меню — пользовательские, не трогаем
            if (r.EndsWith(".lnk") || r.EndsWith(".url")) return true;
            return false;
        }

        /// <summary>
        /// Deletes every file under the game root that the manifest does not list and KeepPath does
        /// not protect, then removes empty directories. Keep rules are overridden for names ending
        /// in .bak, .orig, .new or .off, so "screenshot/a.bak" is deleted although screenshot/ is
        /// kept. Files that cannot be deleted are skipped, removed counts only files actually
        /// deleted, and any other failure ends the cleanup silently.
        /// </summary>
        private void Cleanup(out int removed, out long removedBytes)
        {
            removed = 0;
            removedBytes = 0L;
            try
            {
                HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (FileEntry f in _manifest.files)
                    expected.Add(f.path.Replace('\\', '/').ToLowerInvariant());

                string rootFull = Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (string full in Directory.GetFiles(Root, "*", SearchOption.AllDirectories))
                {
                    // The key is the full path minus the root prefix, lower-cased with forward
                    // slashes, matching how manifest paths are stored in expected.
                    string rel = full.Substring(rootFull.Length).Replace('\\', '/');
                    string key = rel.ToLowerInvariant();
                    if (expected.Contains(key)) continue;
                    if (KeepPath(rel) && !key.EndsWith(".bak") && !key.EndsWith(".orig") && !key.EndsWith(".new") && !key.EndsWith(".off")) continue;
                    try
                    {
                        removedBytes += new FileInfo(full).Length;
                        File.Delete(full);
                        removed++;
                    }
                    catch { /* занят процессом — чистка не критична */ }
                }

                foreach (string dir in Directory.GetDirectories(Root, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // Only directories holding no files or subfolders at the moment of the
                        // check are removed.
                        if (Directory.GetFileSystemEntries(dir).Length == 0)
                            Directory.Delete(dir);
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Скачивание: до 3 попыток, после сбоя недокачанный файл удаляется.
        private void Download(FileEntry f, string local, long fetchedBefore, long totalBytes)
        {
            // After a failed attempt other than the last, the .part file is deleted so the next
            // try starts fresh, with a 700 ms pause; the third failure is rethrown and leaves its
            // .part file, which DownloadOnce resumes from on a later run.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    DownloadOnce(f, local, fetchedBefore, totalBytes);
                    return;
                }
                catch (Exception ex)
                {
                    Program.Log("download attempt " + (attempt + 1) + " failed for " + f.path + ": " + ex.Message);
                    if (attempt == 2) throw;
                    try
                    {
                        string tmp = local + ".part";
                        if (File.Exists(tmp)) File.Delete(tmp);
                    }
                    catch { }
                    Thread.Sleep(700);
                }
            }
        }

        private void DownloadOnce(FileEntry f, string local, long fetchedBefore, long totalBytes)
        {
            // The escaped manifest path is appended under files/ of the base URL, which is
            // concatenated as is with no separator inserted.
            string url = _settings.baseUrl + "files/" + Uri.EscapeUriString(f.path);
            string tmp = local + ".part";

            // An existing .part file is resumed from its length; one longer than the expected size
            // cannot be a prefix of the file and is discarded.
            long resumeAt = File.Exists(tmp) ? new FileInfo(tmp).Length : 0L;
            if (resumeAt > f.size)
            {
                File.Delete(tmp);
                resumeAt = 0L;
            }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "dratalin-launcher";
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            if (resumeAt > 0) req.AddRange(resumeAt);

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream src = resp.GetResponseStream())
            {
                // Appending happens only when the server answers 206 to the range request; any
                // other success status means the whole file is coming, so the .part file is
                // recreated and the count restarts at zero.
                bool partial = resumeAt > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                long written = partial ? resumeAt : 0L;

                using (FileStream dst = new FileStream(tmp, partial ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    byte[] buf = new byte[81920];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        written += n;
                        // Progress string and total are fresh locals per chunk, so every queued UI
                        // update shows its own chunk's values. With 40 MB fetched before, 5 MB
                        // written and 100 MB total it reads 45 / 100 and the bar shows 45.
                        long shown = fetchedBefore + written;
                        string status = "Загрузка " + f.path + "  " + (shown / 1048576L) + " / " + (totalBytes / 1048576L) + " МБ";
                        Ui(delegate
                        {
                            _status.Text = status;
                            _bar.Value = (int)Math.Min(100L, shown * 100L / Math.Max(1L, totalBytes));
                        });
                    }
                }
            }

            // A size mismatch leaves the .part file, a hash mismatch deletes it; the existing
            // target is deleted and replaced only after both checks pass.
            if (new FileInfo(tmp).Length != f.size)
                throw new IOException("размер не совпал: " + f.path);
            string got = Program.Sha256(tmp);
            if (!string.Equals(got, f.sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tmp);
                throw new IOException("хеш не совпал: " + f.path);
            }
            if (File.Exists(local)) File.Delete(local);
            File.Move(tmp, local);
        }

        /// <summary>
        /// The executable comes from the manifest's gameExe with forward slashes converted,
        /// relative to Root, falling back to system\l2.exe. The process starts in the executable's
        /// own folder, window branding begins, and the launcher closes.
        /// </summary>
        private void LaunchGame()
        {
            string exe = Path.Combine(Root, _manifest != null && !string.IsNullOrEmpty(_manifest.gameExe)
                ? _manifest.gameExe.Replace('/', Path.DirectorySeparatorChar)
                : Path.Combine("system", "l2.exe"));
            if (!File.Exists(exe))
            {
                SetStatus("Клиент не найден: " + exe + "\nСначала «Проверить файлы».");
                return;
            }
            ProcessStartInfo psi = new ProcessStartInfo(exe);
            psi.WorkingDirectory = Path.GetDirectoryName(exe);
            Process.Start(psi);
            BrandGameWindow();
            Close();
        }

        // После запуска клиента около двух минут подменяем заголовок и иконки его окна на наши.
        private void BrandGameWindow()
        {
            // The icon is captured on the UI thread before the form closes; the new thread is a
            // foreground thread, so the process stays alive for the whole loop after the launcher
            // window is gone.
            Icon brand = Icon;
            new Thread(delegate()
            {
                // Every pass re-applies the title and icons to each running process of that name
                // that has a main window, so a window that appears late or resets its title is
                // branded again on the next pass.
                for (int i = 0; i < 240; i++)
                {
                    try
                    {
                        foreach (Process p in Process.GetProcessesByName("L2.bin"))
                        using (p)
                        {
                            IntPtr h = p.MainWindowHandle;
                            if (h == IntPtr.Zero) continue;
                            NativeMethods.SetWindowText(h, "Своя Культура · SK X30 MULTIPROF");
                            if (brand != null)
                            {
                                // The same message is sent with wParam 1 and then 0, passing the
                                // form icon's handle both times.
                                NativeMethods.SendMessage(h, 0x0080, (IntPtr)1, brand.Handle);
                                NativeMethods.SendMessage(h, 0x0080, (IntPtr)0, brand.Handle);
                            }
                        }
                    }
                    catch { }
                    Thread.Sleep(500);
                }
            }).Start();
        }
    }
}
