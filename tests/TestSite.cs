/*
 * Test fixture that serves a temporary site folder over loopback HTTP through Site.Serve. Put
 * writes world files, Publish turns them into the site, and Updater reads from it with a
 * trusted-catalog cache in the same folder. Dispose closes the listener before deleting
 * everything.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace BRITENEX
{
    /// <summary>
    /// A temporary folder with the clients' worlds, a site published from them with the stand-in
    /// site and served on 127.0.0.1, and a trusted-catalog cache.
    /// </summary>
    public sealed class TestSite : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "britenex-test-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        readonly HttpListener listener;

        public TestSite()
        {
            // Port 0 lets the system pick a free loopback port. The probe is stopped so the
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The site folder does not exist until Publish, so requests before then get 404.
            listener = Site.Serve(Path.Combine(Folder, "site"), port);
            Url = "http://127.0.0.1:" + port + "/";
        }

        public string Combine(params string[] parts) { return Path.Combine(Folder, Path.Combine(parts)); }

        public void Put(string world, string relative, string content)
        {
            string file = Combine("worlds", world, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }

        public void Publish(string launcher = null) { Site.Publish(Combine("worlds"), Combine("site"), launcher); }

        /// <summary>
        /// Every updater shares the same cache file, so a catalog trusted by one is trusted by the
        /// next.
        /// </summary>
        public Updater Updater() { return new Updater(new WebTransport(Url), null, Combine("trusted-catalog.json")); }

        public void Dispose()
        {
            listener.Close();
            Directory.Delete(Folder, true);
        }
    }
}
