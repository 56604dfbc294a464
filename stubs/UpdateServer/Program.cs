// Stand-in for the update server: serves a site folder over HTTP on 127.0.0.1.
// GET /patch/manifest.json is computed from <site>/patch/files and <site>/patch/release.json;
// any other GET answers the file under <site>, with Range support for resumed downloads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace UpdateServer
{
    public static class Program
    {
        // Arguments: the site folder, and the port (8780 when none is given).
        public static void Main(string[] args)
        {
            string site = Path.GetFullPath(args[0]);
            string port = args.Length > 1 ? args[1] : "8780";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("serving " + site + " on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Answer(site, ctx); });
            }
        }

        private static void Answer(string site, HttpListenerContext ctx)
        {
            HttpListenerResponse resp = ctx.Response;
            try
            {
                string rel = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
                if (rel == "patch/manifest.json")
                {
                    byte[] json = Encoding.UTF8.GetBytes(Manifest(Path.Combine(site, "patch")));
                    resp.ContentType = "application/json; charset=utf-8";
                    resp.OutputStream.Write(json, 0, json.Length);
                    return;
                }
                string path = Path.Combine(site, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path))
                {
                    resp.StatusCode = 404;
                    return;
                }
                using (FileStream fs = File.OpenRead(path))
                {
                    long from = 0;
                    string range = ctx.Request.Headers["Range"];
                    // Only the open-ended form bytes=N- is honoured, with 206 and a Content-Range
                    // from N to the last byte. HTTP also defines bounded, suffix and multi-part
                    // ranges; here those are ignored and the whole file is sent with 200.
                    if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
                    {
                        from = long.Parse(range.Substring(6, range.Length - 7));
                        resp.StatusCode = 206;
                        resp.AddHeader("Content-Range", "bytes " + from + "-" + (fs.Length - 1) + "/" + fs.Length);
                        fs.Position = from;
                    }
                    resp.ContentLength64 = fs.Length - from;
                    fs.CopyTo(resp.OutputStream);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ctx.Request.Url + ": " + ex.Message);
                resp.StatusCode = 500;
            }
            finally
            {
                resp.Close();
            }
        }

        // The manifest: every file under patch/files, and the operator's release data.
        private static string Manifest(string patch)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string releasePath = Path.Combine(patch, "release.json");
            Dictionary<string, object> m = File.Exists(releasePath)
                ? ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(releasePath, Encoding.UTF8))
                : new Dictionary<string, object>();

            Dictionary<string, object> launcher = m.ContainsKey("launcher") ? m["launcher"] as Dictionary<string, object> : null;
            if (launcher != null && launcher.ContainsKey("url"))
            {
                string exe = Path.Combine(patch, Convert.ToString(launcher["url"]).Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(exe)) launcher["sha256"] = Sha256(exe);
            }

            string root = Path.Combine(patch, "files");
            List<object> files = new List<object>();
            if (Directory.Exists(root))
                foreach (string full in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    Dictionary<string, object> f = new Dictionary<string, object>();
                    f["path"] = full.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    f["size"] = new FileInfo(full).Length;
                    f["sha256"] = Sha256(full);
                    files.Add(f);
                }
            m["files"] = files;
            return ser.Serialize(m);
        }

        private static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
    }
}
