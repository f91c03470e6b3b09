// Stand-in for the BRITENEX site (owl-server.example), which can't be had here.
// "publish" turns a folder with one folder a world (beta, industrial) into a site folder: objects,
// manifests and a catalog signed with site-key.xml, the private half of src/update-public-key.xml;
// given a launcher EXE, the catalog offers it as the launcher release.
// "serve" serves a site folder's files as they are on disk over HTTP on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BRITENEX
{
    public static class Site
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 3 && args.Length <= 4 && args[0] == "publish") { Publish(args[1], args[2], args.Length == 4 ? args[3] : null); return 0; }
            if (args.Length == 3 && args[0] == "serve")
            {
                using (Serve(args[1], int.Parse(args[2]))) { Console.WriteLine("Site " + args[1] + " on http://127.0.0.1:" + args[2] + "/"); Thread.Sleep(Timeout.Infinite); }
            }
            Console.Error.WriteLine("site publish <worlds> <site> [launcher.exe] | site serve <site> <port>");
            return 2;
        }

        public static void Publish(string worlds, string site, string launcher)
        {
            var servers = new List<ServerInfo>();
            foreach (string id in new[] { "beta", "industrial" })
            {
                string root = Path.GetFullPath(Path.Combine(worlds, id));
                var files = new List<FileEntry>();
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    string relative = file.Substring(root.Length + 1).Replace('\\', '/');
                    files.Add(new FileEntry { path = relative, sha256 = Store(site, file), size = new FileInfo(file).Length, mode = Updater.Seed(relative) ? "seed" : "managed" });
                }
                // The version follows the file list, so it changes whenever a file does.
                var manifest = new Manifest { schema = 1, id = id, version = Updater.Hash(Bytes(files)).Substring(0, 12), files = files };
                Updater.Validate(manifest, id, root);
                byte[] bytes = Bytes(manifest);
                string hash = Updater.Hash(bytes);
                Write(Path.Combine(site, "launcher", "manifests", hash + ".json"), bytes);
                servers.Add(new ServerInfo { id = id, name = id, version = manifest.version, manifest = hash, host = "play.game-server.example", port = id == "beta" ? 25565 : 25566 });
            }
            long now = UpdateTrust.UnixTime(), sequence = now;
            string signed = Path.Combine(site, "launcher", "catalog.signed.json");
            if (File.Exists(signed)) sequence = Math.Max(now, UpdateTrust.Verify(File.ReadAllBytes(signed), UpdateTrust.PublicKey(), false).sequence + 1);
            var catalog = new Catalog { schema = 1, sequence = sequence, issuedAt = now, expiresAt = now + 30 * 86400, servers = servers };
            if (launcher != null)
                catalog.launcher = new LauncherRelease { version = AssemblyName.GetAssemblyName(launcher).Version.ToString(), sha256 = Store(site, launcher), size = new FileInfo(launcher).Length };
            Write(signed, Sign(Bytes(catalog)));
        }

        /// <summary>
        /// Wraps a catalog payload in the signed envelope that UpdateTrust.Verify reads.
        /// </summary>
        public static byte[] Sign(byte[] payload)
        {
            using (var rsa = new RSACryptoServiceProvider())
            using (var key = new StreamReader(typeof(Site).Assembly.GetManifestResourceStream("site-key.xml")))
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key.ReadToEnd());
                byte[] signature = rsa.SignData(payload, "SHA256");
                return Bytes(new CatalogEnvelope { schema = 1, algorithm = "RSA-SHA256", payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
            }
        }

        public static HttpListener Serve(string site, int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(delegate { Answer(context, site); });
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(HttpListenerContext context, string site)
        {
            using (HttpListenerResponse response = context.Response)
            {
                string path = Path.Combine(site, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                if (!File.Exists(path)) { response.StatusCode = 404; return; }
                byte[] bytes = File.ReadAllBytes(path);
                response.ContentLength64 = bytes.Length;
                try { response.OutputStream.Write(bytes, 0, bytes.Length); }
                catch (HttpListenerException) { }
            }
        }

        static string Store(string site, string file)
        {
            byte[] bytes = File.ReadAllBytes(file);
            string hash = Updater.Hash(bytes);
            Write(Path.Combine(site, "launcher", "objects", hash), bytes);
            return hash;
        }

        static void Write(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }

        static byte[] Bytes(object value)
        {
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value));
        }
    }
}
