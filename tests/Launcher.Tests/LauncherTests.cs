/*
 * Runs MainForm on its own STA thread against the UpdateServer program, which is started
 * in-process on a free port, and checks the window's texts, colours, files and log. The
 * constructor builds the site. Serve writes launcher.json and starts the server, and Show opens
 * the form and waits for it to appear. Helpers read or click controls through Invoke, and Dispose
 * closes the form and deletes the folder. Parallel runs are off because launcher.json and
 * launcher.log are shared files in the output folder.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests
{
    // Drives the launcher's window against the update server stand-in over a temporary site.
    public sealed class LauncherTests : IDisposable
    {
        /// <summary>
        /// The launcher's base directory is this same folder, because MainForm runs in-process, so
        /// its launcher.json and launcher.log live here.
        /// </summary>
        private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        private readonly int _port;
        private MainForm _form;
        private Thread _ui;

        public LauncherTests()
        {
            Write("site/patch/release.json", "{\"version\":\"3\",\"news\":\"Новости недели\",\"gameExe\":\"system/l2.exe\"}");
            Write("site/patch/files/data.txt", "game data");
            Directory.CreateDirectory(Path.Combine(_dir, "site/patch/files/system"));
            // This l2.exe must be a real program built into the output folder, because the Play
            // test reads the l2.log it leaves.
            File.Copy(Path.Combine(Here, "l2.exe"), Path.Combine(_dir, "site/patch/files/system/l2.exe"));
            Write("site/api/status.json", "{\"online\": 7, \"login\": \"up\", \"game\": \"down\"}");
            // Clears the previous test's log so Log() sees only this test's lines.
            File.Delete(Path.Combine(Here, "launcher.log"));
            // Binding port 0 lets the OS choose a free port; the port is read and released for the
            // server.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        public void Dispose()
        {
            // Close has to run on the UI thread; closing ends Application.Run, so the thread can
            // then be joined.
            if (_form != null && !_form.IsDisposed) _form.Invoke(new Action(_form.Close));
            if (_ui != null) _ui.Join(10000);
            // An IOException, such as a file still held open, leaves the folder behind instead of
            // failing the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private string Client(string rel) { return Path.Combine(_dir, "client", rel); }

        private void Write(string rel, string text)
        {
            string path = Path.Combine(_dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // Writes launcher.json and starts the stand-in server (unless none).
        private void Serve(string lastSync = "", bool server = true, string patch = "patch")
        {
            // patch picks the site folder: "evil" serves site/evil/manifest.json as a plain file,
            // because only patch/manifest.json is computed.
            Settings settings = new Settings { baseUrl = "http://127.0.0.1:" + _port + "/" + patch + "/", gameRoot = Client(""), lastSync = lastSync };
            File.WriteAllText(Path.Combine(Here, "launcher.json"), new JavaScriptSerializer().Serialize(settings));
            if (!server) return;
            // The server's Main never returns, so it runs on a background thread, and each test
            // gets its own server on its own port.
            new Thread(() => UpdateServer.Program.Main(new[] { Path.Combine(_dir, "site"), _port.ToString() })) { IsBackground = true }.Start();
            // Polls up to 100 times at 100 ms, about 10 s, until a TCP connection succeeds; if it
            // never does, the failure shows up later in the test.
            for (int i = 0; i < 100; i++)
                try { new TcpClient("127.0.0.1", _port).Close(); break; } catch (SocketException) { Thread.Sleep(100); }
        }

        private void Show(string lastSync = "", bool server = true, string patch = "patch")
        {
            Serve(lastSync, server, patch);
            ManualResetEvent shown = new ManualResetEvent(false);
            // The test thread blocks in waits, so the form needs its own STA message loop; all
            // later access goes through Invoke.
            _ui = new Thread(() =>
            {
                _form = new MainForm();
                _form.Shown += delegate { shown.Set(); };
                Application.Run(_form);
            });
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
            Assert.True(shown.WaitOne(20000));
        }

        private T OnUi<T>(Func<T> f) { return (T)_form.Invoke(f); }

        private string Texts()
        {
            // Only the form's direct children are read, so text inside nested containers is not
            // seen.
            return OnUi(() => string.Join("\n", _form.Controls.Cast<Control>().Select(c => c.Text)));
        }

        private void WaitFor(string text)
        {
            // Polls for up to about 30 s, then asserts, so a failure lists the texts that were
            // found.
            for (int i = 0; i < 300 && !Texts().Contains(text); i++) Thread.Sleep(100);
            Assert.Contains(text, Texts());
        }

        private Control Find(string text) { return OnUi(() => _form.Controls.Cast<Control>().First(c => c.Text == text)); }

        // Clicks the button once it is enabled again, as a user would.
        private void Click(string text)
        {
            Control b = Find(text);
            // After about 10 s it clicks anyway; PerformClick does nothing on a disabled button,
            // so the later assertion fails.
            for (int i = 0; i < 100 && !OnUi(() => b.Enabled); i++) Thread.Sleep(100);
            _form.Invoke(new Action(((Button)b).PerformClick));
        }

        private static string Log() { return File.ReadAllText(Path.Combine(Here, "launcher.log")); }

        [Fact]
        public void StartOpensTheWindowWithTickingCountdownAndRisingSparks()
        {
            Show(server: false);
            WaitFor("Нет связи с сервером обновлений.");
            Assert.Equal(new Size(900, 560), OnUi(() => _form.ClientSize));
            Assert.Equal(FormBorderStyle.None, _form.FormBorderStyle);
            // Finds the countdown by its "д " marker; two seconds later that exact text must be
            // gone, which shows the timer ticks.
            string countdown = Texts().Split('\n').First(t => t.Contains("д "));
            Thread.Sleep(2000);
            Assert.DoesNotContain(countdown, Texts());
            // Reads MainForm's private _embers list by reflection; renaming _embers or Alpha
            // breaks this test.
            IList embers = (IList)typeof(MainForm).GetField("_embers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
            object ember = OnUi(() => embers[0]);
            Assert.True((float)ember.GetType().GetField("Alpha").GetValue(ember) > 0);
            Click("ВЫХОД");
            Assert.True(_ui.Join(10000));
        }

        [Fact]
        public void LoadOnShowShowsVersionAndNews()
        {
            Show();
            WaitFor("версия клиента: 3  ·  лаунчер: 2.1.0");
            WaitFor("Новости недели");
            WaitFor("Готово. Можно играть.");
        }

        // A server that takes the request and does not answer yet: the window is shown and answers meanwhile.
        [Fact]
        public void LoadOnShowLeavesTheWindowAnsweringWhileTheServerIsSlow()
        {
            // The listener accepts nothing, so the launcher's request hangs. Texts() succeeding
            // through Invoke proves the UI thread still answers. Stopping the listener makes the
            // request fail, which must bring the error text.
            TcpListener slow = new TcpListener(IPAddress.Loopback, _port);
            slow.Start();
            Show(server: false);
            Assert.DoesNotContain("Нет связи с сервером обновлений.", Texts());
            slow.Stop();
            WaitFor("Нет связи с сервером обновлений.");
        }

        [Fact]
        public void UpdateOnStartDownloadsRemovesStrayFilesKeepsUserFilesAndSavesLastSync()
        {
            Write("client/stray.dat", "old");
            Write("client/system/option.ini", "mine");
            Write("client/game.log", "log");
            Show();
            // Of the three local files only stray.dat may go; option.ini and game.log must stay.
            WaitFor("Готово. Можно играть., вычищено лишнего: 1 файлов");
            Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "site/patch/files/system/l2.exe")), File.ReadAllBytes(Client("system/l2.exe")));
            Assert.Equal("game data", File.ReadAllText(Client("data.txt")));
            Assert.False(File.Exists(Client("stray.dat")));
            Assert.True(File.Exists(Client("system/option.ini")) && File.Exists(Client("game.log")));
            Assert.Equal("3", Program.LoadSettings().lastSync);
        }

        [Fact]
        public void CheckFilesRepairsWhatTheQuickCheckLeaves()
        {
            Directory.CreateDirectory(Client("system"));
            Write("client/data.txt", "game DATA");
            File.Copy(Path.Combine(_dir, "site/patch/files/system/l2.exe"), Client("system/l2.exe"));
            // "game DATA" has the same 9-byte size as "game data" but a different hash. With
            // lastSync already 3, the check on start is expected to leave it, and only ПРОВЕРИТЬ
            // ФАЙЛЫ restores it.
            Show(lastSync: "3");
            WaitFor("Клиент в порядке: 2 файлов, обновлений нет.");
            Assert.Equal("game DATA", File.ReadAllText(Client("data.txt")));
            Click("ПРОВЕРИТЬ ФАЙЛЫ");
            WaitFor("Готово. Можно играть.");
            Assert.Equal("game data", File.ReadAllText(Client("data.txt")));
        }

        [Fact]
        public void PlayStartsTheClientInItsFolderAndCloses()
        {
            Show();
            WaitFor("Готово. Можно играть.");
            Click("ИГРАТЬ");
            Assert.True(_ui.Join(10000));
            for (int i = 0; i < 100 && !File.Exists(Client("system/l2.log")); i++) Thread.Sleep(100);
            // GameClient writes its working folder into l2.log beside itself, so this proves the
            // launcher started it in client/system.
            Assert.Equal("started in " + Client("system"), File.ReadAllText(Client("system/l2.log")).Trim());
        }

        [Fact]
        public void NoServerSaysSoLogsItAndPlayFindsNoClient()
        {
            Show(server: false);
            WaitFor("Нет связи с сервером обновлений.");
            Assert.Contains("load failed: System.Net.WebException", Log());
            Click("ИГРАТЬ");
            // No manifest was read, yet the expected path is system/l2.exe under the client
            // folder.
            WaitFor("Клиент не найден: " + Client("system/l2.exe"));
        }

        [Fact]
        public void ServerStatusColoursTheChips()
        {
            Show();
            // status.json reports login up and game down, and the chips' colours must differ to
            // match.
            WaitFor("ОНЛАЙН 7");
            Assert.Equal(Color.FromArgb(90, 214, 141), OnUi(() => Find("● ЛОГИН").ForeColor));
            Assert.Equal(Color.FromArgb(255, 95, 95), OnUi(() => Find("● МИР").ForeColor));
            WaitFor("Готово. Можно играть.");
        }

        // Runs the launcher's own exe: the new launcher is downloaded beside it and its hash checked;
        // the restart script that follows needs Windows' cmd.exe.
        [Fact]
        public void SelfUpdateDownloadsTheNewLauncherBesideTheExe()
        {
            // Replaces the constructor's release.json; the server fills in sha256 from the served
            // file, so the downloaded launcher passes the hash check.
            Write("site/patch/release.json", "{\"version\":\"3\",\"launcher\":{\"version\":\"2.2.0\",\"url\":\"launcher/Launcher.exe\"}}");
            Write("site/patch/launcher/Launcher.exe", "new launcher");
            // The launcher runs as a separate process from the output folder and reads the
            // launcher.json written here.
            Serve();
            string exe = Path.Combine(Here, "Launcher.exe"), cmd = Path.Combine(Here, "launcher-update.cmd");
            Process launcher = Process.Start(exe);
            try
            {
                for (int i = 0; i < 300 && !File.Exists(cmd); i++) Thread.Sleep(100);
                Assert.Equal("new launcher", File.ReadAllText(exe + ".new"));
                Assert.Contains("move /y \"" + exe + ".new\" \"" + exe + "\"", File.ReadAllText(cmd));
            }
            finally
            {
                // Kills the launcher if it has not exited within 3 s, then removes what it left so
                // later tests start without these files.
                if (!launcher.WaitForExit(3000)) launcher.Kill();
                foreach (string f in new[] { exe + ".new", cmd, Path.Combine(Here, "launcher-update.marker") })
                    File.Delete(f);
            }
        }

        [Fact]
        public void PartFileIsResumedWithARangeRequestAndRetriedWhenItsHashFails()
        {
            // Four wrong bytes in the .part file are resumed with a range from byte 4. The joined
            // file fails the hash, attempt 1 is logged, and the retry gives the right content.
            Write("client/data.txt.part", "XXXX");
            Show();
            WaitFor("Готово. Можно играть.");
            Assert.Contains("download attempt 1 failed for data.txt: хеш не совпал", Log());
            Assert.Equal("game data", File.ReadAllText(Client("data.txt")));
        }

        [Fact]
        public void ManifestEntryOutsideTheGameFolderIsSkipped()
        {
            Write("site/evil/manifest.json", "{\"version\":\"3\",\"files\":[{\"path\":\"../outside.txt\",\"size\":1,\"sha256\":\"00\"}]}");
            Show(patch: "evil");
            WaitFor("Клиент в порядке: 1 файлов, обновлений нет.");
            Assert.Contains("skipped entry outside game root: ../outside.txt", Log());
            // Following ../outside.txt from the client folder would have written this file into
            // _dir.
            Assert.False(File.Exists(Path.Combine(_dir, "outside.txt")));
        }
    }
}
