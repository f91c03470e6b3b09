/*
 * Holds launcher preferences with their defaults and persists them through Json as settings.json
 * in a per-user local application data folder.
 */
using System;
using System.IO;

namespace BRITENEX
{
    public class Settings
    {
        public string Nickname = "";
        public string Server = "industrial";
        public string InstallRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRITENEX", "clients");
        public int MemoryMB = 2048;
        public bool MinimizeOnLaunch = true;

        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRITENEX", "launcher"); }
        }

        public static Settings Load()
        {
            // Any failure while reading or parsing falls back to full defaults.
            try
            {
                Settings saved = Json.Read<Settings>(Path.Combine(Folder, "settings.json")) ?? new Settings();
                // A blank or relative install root discards every saved field, not just that one.
                if (string.IsNullOrWhiteSpace(saved.InstallRoot) || !Path.IsPathRooted(saved.InstallRoot)) return new Settings();
                // Clamps to the 512–8192 range that StartInfo enforces, so a saved 16000 becomes
                // 8192.
                saved.MemoryMB = Math.Max(512, Math.Min(8192, saved.MemoryMB));
                return saved;
            }
            catch { return new Settings(); }
        }

        public void Save()
        {
            // Creates the folder first so the write cannot fail on a fresh profile; this is a
            // no-op if it already exists.
            Directory.CreateDirectory(Folder);
            Json.Write(Path.Combine(Folder, "settings.json"), this);
        }
    }
}
