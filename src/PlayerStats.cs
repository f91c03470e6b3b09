/*
 * Keeps a game's stats folder persistent by turning the folder inside the game tree into a
 * junction that points at player-data\<id>\stats under the launcher folder. Open takes an
 * exclusive lock file and copies existing stats into that storage with Import. It then moves the
 * old folder aside, creates the junction with Link and confirms it through IsLinked and
 * JunctionTarget. The returned lock stream stays held for as long as the caller keeps it open.
 * GameBootstrap separately extracts an embedded jar into a file named by its content hash.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BRITENEX {
    public static class PlayerStats {
        const uint MountPoint = 0xA0000003u, GetReparse = 0x000900A8u, SetReparse = 0x000900A4u;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle handle, uint code, byte[] input, int inputSize, byte[] output, int outputSize, out int returned, IntPtr overlapped);

        public static string Relative(string id) {
            if (id == "industrial") return @"game\stats";
            if (id == "beta") return @"data\.minecraft\stats";
            throw new ArgumentException("Неизвестный сервер.");
        }
        public static string Storage(string folder, string id) {
            // Called only for its exception, so an unknown id fails before any path is built.
            Relative(id);
            return Path.Combine(Path.GetFullPath(folder), "player-data", id, "stats");
        }
        static SafeFileHandle Handle(string path, bool write) {
            const uint OpenExisting = 3u, AttributeFlags = 0x02200000u;
            var h = CreateFile(path, write ? 0x40000000u : 0u, 0x00000007u, IntPtr.Zero, OpenExisting, AttributeFlags, IntPtr.Zero);
            if (h.IsInvalid) { h.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error()); }
            return h;
        }
        static string JunctionTarget(string path) {
            var buffer = new byte[16 * 1024];
            int returned;
            using (var h = Handle(path, false))
                if (!DeviceIoControl(h, GetReparse, null, 0, buffer, buffer.Length, out returned, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Only mount-point reparse data is accepted; any other reparse tag throws.
            if (returned < 16 || BitConverter.ToUInt32(buffer, 0) != MountPoint) throw new IOException("Неизвестная ссылка статистики.");
            // Offsets are taken relative to the path buffer, which begins at byte 16, so the
            // substitute name is read from 16 + offset.
            int substituteOffset = BitConverter.ToUInt16(buffer, 8), substituteLength = BitConverter.ToUInt16(buffer, 10);
            // Checks bounds against the bytes actually returned, so a malformed offset or length
            // cannot read past the reply.
            if (16 + substituteOffset + substituteLength > returned) throw new IOException("Повреждённая ссылка статистики.");
            string target = Encoding.Unicode.GetString(buffer, 16 + substituteOffset, substituteLength);
            if (!target.StartsWith(@"\??\", StringComparison.Ordinal)) throw new IOException("Неизвестный путь статистики.");
            // Drops the \??\ prefix, giving a normal path such as C:\Games\player-data\beta\stats
            // that can be compared with Storage.
            return target.Substring(4);
        }
        public static bool IsLinked(string path, string folder, string id) {
            // Plain folders, missing paths and junctions pointing anywhere else all return false
            // rather than throwing.
            if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) return false;
            var current = JunctionTarget(path).TrimEnd('\\');
            var expected = Storage(folder, id).TrimEnd('\\');
            return string.Equals(current, expected, StringComparison.OrdinalIgnoreCase);
        }
        static void Link(string path, string target) {
            if (target.StartsWith(@"\\", StringComparison.Ordinal)) throw new IOException("Для статистики требуется локальная папка Windows.");
            var substitute = Encoding.Unicode.GetBytes(@"\??\" + target);
            var print = Encoding.Unicode.GetBytes(target);
            // Builds a mount-point reparse buffer: a 16-byte header, then the substitute name with
            // a two-byte null, then the print name with its null. For target C:\x the substitute
            // \??\C:\x is 16 bytes and the print name 8 bytes. That gives 44 bytes, a data length
            // of 36 after the 8-byte tag header, and a print offset of 18. The substitute offset
            // at byte 8 stays zero from array initialization.
            var data = new byte[16 + substitute.Length + 2 + print.Length + 2];
            Array.Copy(BitConverter.GetBytes(MountPoint), 0, data, 0, 4);
            Array.Copy(BitConverter.GetBytes((ushort)(data.Length - 8)), 0, data, 4, 2);
            Array.Copy(BitConverter.GetBytes((ushort)substitute.Length), 0, data, 10, 2);
            Array.Copy(BitConverter.GetBytes((ushort)(substitute.Length + 2)), 0, data, 12, 2);
            Array.Copy(BitConverter.GetBytes((ushort)print.Length), 0, data, 14, 2);
            Array.Copy(substitute, 0, data, 16, substitute.Length);
            Array.Copy(print, 0, data, 18 + substitute.Length, print.Length);
            // The reparse point is set on a newly created directory. If setting it fails, that
            // directory is removed non-recursively.
            Directory.CreateDirectory(path);
            try {
                int returned;
                using (var h = Handle(path, true)) if (!DeviceIoControl(h, SetReparse, data, data.Length, null, 0, out returned, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
            } catch { Directory.Delete(path, false); throw; }
        }
        static void Import(string source, string target) {
            Updater.CheckNoLinks(source); Updater.CheckNoLinks(target);
            Directory.CreateDirectory(target);
            // Files already present in the target win and are skipped, so repeated imports never
            // overwrite stored stats. Each copy goes to a temporary name, is compared by hash and
            // only then renamed into place.
            foreach (var file in Directory.GetFiles(source)) {
                Updater.CheckNoLinks(file);
                var dst = Path.Combine(target, Path.GetFileName(file)); Updater.CheckNoLinks(dst);
                if (File.Exists(dst)) continue;
                var temp = Path.Combine(target, ".import-" + Guid.NewGuid().ToString("N"));
                try {
                    File.Copy(file, temp); if (Updater.Hash(file) != Updater.Hash(temp)) throw new IOException("Ошибка переноса статистики.");
                    File.Move(temp, dst);
                } finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            foreach (var dir in Directory.GetDirectories(source)) Import(dir, Path.Combine(target, Path.GetFileName(dir)));
        }
        public static FileStream Open(string folder, string id, string root) {
            var storage = Storage(folder, id);
            var path = Path.Combine(Path.GetFullPath(root), Relative(id));
            Updater.CheckNoLinks(storage);
            Directory.CreateDirectory(storage);
            // The lock file sits in player-data\<id> and is opened with FileShare.None, so a
            // second Open for the same server fails while the returned stream is held.
            var lockPath = Path.Combine(Path.GetDirectoryName(storage), ".stats-lock");
            Updater.CheckNoLinks(lockPath);
            var lockStream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try {
                Updater.CheckNoLinks(Path.GetDirectoryName(path));
                if (IsLinked(path, folder, id)) return lockStream;
                Updater.CheckNoLinks(path);
                string backup = null;
                if (Directory.Exists(path)) {
                    Import(path, storage);
                    // The old folder is renamed rather than deleted, after its files were copied
                    // into storage, so nothing is lost if linking fails.
                    backup = path + ".before-britenex-" + Guid.NewGuid().ToString("N");
                    Directory.Move(path, backup);
                }
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)); Link(path, storage);
                    if (!IsLinked(path, folder, id)) throw new IOException("Не удалось подключить постоянную статистику.");
                } catch {
                    // The backup is restored only when nothing occupies the path, as after Link
                    // removes its directory on failure.
                    if (backup != null && !Directory.Exists(path) && !File.Exists(path)) Directory.Move(backup, path);
                    throw;
                }
                return lockStream;
            } catch { lockStream.Dispose(); throw; }
        }
    }
    public static class GameBootstrap {
        public static string Prepare(string folder) {
            byte[] bytes;
            // The whole embedded jar is read so its hash can name the extracted file; identical
            // bytes always map to the same path.
            using (var stream = typeof(GameBootstrap).Assembly.GetManifestResourceStream("game-bootstrap.jar")) {
                if (stream == null) throw new InvalidDataException("В лаунчере отсутствует модуль значка игры.");
                using (var m = new MemoryStream()) { stream.CopyTo(m); bytes = m.ToArray(); }
            }
            var hash = Updater.Hash(bytes);
            var dir = Path.Combine(folder, "bootstrap"); Updater.CheckNoLinks(dir); Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, hash + ".jar"); Updater.CheckNoLinks(path);
            // A file that is already present with matching content is reused. Otherwise the jar is
            // written through a temporary file, which either replaces a mismatched copy or is
            // moved into place.
            if (File.Exists(path) && Updater.Hash(path) == hash) return path;
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllBytes(temp, bytes);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                return path;
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
