/*
 * Starts the main window and holds helpers shared across the launcher. launcher.json beside the
 * exe is read and rewritten. The manifest is fetched as JSON from the base URL, lines are appended
 * to launcher.log, and files are hashed. Settings are not cached, so each call reads the file
 * again.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Launcher
{
    // Точка входа и общие операции: настройки, манифест, журнал, хеши.
    internal static class Program
    {
        private static string SettingsPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.json"); }
        }

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }

        public static Settings LoadSettings()
        {
            return new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(SettingsPath, Encoding.UTF8));
        }

        public static void SaveLastSync(string version)
        {
            // Reading the file again keeps baseUrl and gameRoot as stored, then the whole file is
            // replaced without a byte-order mark.
            Settings s = LoadSettings();
            s.lastSync = version;
            File.WriteAllText(SettingsPath, new JavaScriptSerializer().Serialize(s), new UTF8Encoding(false));
        }

        public static Manifest FetchManifest(string baseUrl)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Proxy = null;
                wc.Encoding = Encoding.UTF8;
                return new JavaScriptSerializer().Deserialize<Manifest>(wc.DownloadString(baseUrl + "manifest.json"));
            }
        }

        public static void Log(string text)
        {
            // Any failure to write the log is swallowed, so logging cannot make the caller fail.
            try
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }

        public static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
    }
}
