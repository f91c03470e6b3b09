/*
 * Downloads and installs a game client for one of two servers named in a signed catalog, leaving
 * player files alone and undoing a half-applied install. GetCatalog authenticates and checks the
 * catalog and marks its servers, and Update accepts only servers marked that way. Update fetches
 * the manifest named by its hash and checks every listed file on disk. It then downloads the
 * missing ones into a staging folder, four at a time, and moves them into place under a journal.
 * Recover walks that journal backwards to restore backups, and SafePath, Personal and Seed limit
 * which relative paths a manifest may touch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BRITENEX {
    public sealed class Updater {
        private readonly ITransport transport;
        private readonly string trustedPublicKey;
        private readonly string catalogCache;

        /// <summary>
        /// Only 64 lowercase hex characters pass, which is the form Hash returns, so an uppercase
        /// digest is rejected.
        /// </summary>
        public static bool IsHash(string hash) { return hash != null && Regex.IsMatch(hash, "^[a-f0-9]{64}$"); }
        public static string Hash(string path) {
            using (FileStream stream = File.OpenRead(path))
                return Hash(stream);
        }
        /// <summary>
        /// BitConverter yields "AB-CD-…", so the dashes are stripped and the text is lowercased to
        /// match IsHash.
        /// </summary>
        public static string Hash(Stream stream) {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        public static string Hash(byte[] bytes) {
            using (MemoryStream stream = new MemoryStream(bytes))
                return Hash(stream);
        }
        public Updater(ITransport value, string publicKey = null, string cachePath = null) {
            transport = value;
            trustedPublicKey = publicKey ?? UpdateTrust.PublicKey();
            catalogCache = cachePath;
        }
        public async Task<Catalog> GetCatalog(CancellationToken token) {
            // The signed envelope is read with a 128 KiB cap.
            byte[] envelope = await transport.Read("launcher/catalog.signed.json", 128 * 1024, token).ConfigureAwait(false);
            Catalog catalog;
            // Authenticate, the checks and Remember all run under UpdateTrust.CacheGate, so two
            // threads cannot interleave them.
            lock (UpdateTrust.CacheGate) {
                catalog = UpdateTrust.Authenticate(envelope, trustedPublicKey, catalogCache);
                // Exactly two servers with distinct ids "beta" and "industrial" are accepted, each
                // with a hash-form manifest, the fixed host, and port 25565 for beta or 25566 for
                // industrial. Any other shape throws.
                if (catalog == null || catalog.schema != 1 || catalog.servers == null || catalog.servers.Count != 2 ||
                    catalog.servers.Select(s => s.id).Distinct().Count() != 2 ||
                    catalog.servers.Any(s => !((s.id == "beta" || s.id == "industrial") && IsHash(s.manifest) && s.host == "play.game-server.example" && s.port == (s.id == "beta" ? 25565 : 25566))))
                    throw new InvalidDataException("Неподдерживаемый каталог серверов.");
                if (catalog.launcher != null) LauncherUpdate.Validate(catalog.launcher);
                // Update refuses any server without this flag, and the flag is set here only after
                // every check has passed.
                foreach (ServerInfo server in catalog.servers) server.FromTrustedCatalog = true;
                // The envelope is remembered only after validation, so a rejected catalog is never
                // stored.
                UpdateTrust.Remember(envelope, catalogCache);
            }
            return catalog;
        }
        /// <summary>
        /// The loop checks the full path and each ancestor that exists, up to the root. The
        /// separate test covers the case where the path is a file, because DirectoryInfo.Exists is
        /// false for files.
        /// </summary>
        public static void CheckNoLinks(string path) {
            for (DirectoryInfo info = new DirectoryInfo(Path.GetFullPath(path)); info != null; info = info.Parent)
                if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Папка клиента не должна содержать ссылки: " + info.FullName);
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Файл клиента является ссылкой: " + path);
        }
        /// <summary>
        /// Rejects backslashes, drive colons, empty, dot and dot-dot segments, trailing spaces or
        /// dots, reserved device names and the .britenex- prefix, then checks the resolved path is
        /// still under root and has no reparse points along the way.
        /// </summary>
        public static string SafePath(string root, string relative) {
            if (string.IsNullOrWhiteSpace(relative) || relative.Contains("\\") || relative.Contains(":")) throw new InvalidDataException("Недопустимый путь.");
            foreach (string part in relative.Split('/')) if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(" ") || part.EndsWith(".") || part.StartsWith(".britenex-", StringComparison.OrdinalIgnoreCase) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, "^(con|prn|aux|nul|com[1-9]|lpt[1-9])(\\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Недопустимый путь: " + relative);
            // A trailing separator is added so that root "C:\game" cannot admit "C:\game2\x"
            // through the prefix test below.
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string dest = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!dest.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Путь за пределами клиента.");
            CheckNoLinks(dest);
            return dest;
        }
        /// <summary>
        /// Wrapping the path in slashes lets a folder match at any depth, including the start. For
        /// example "saves/w/level.dat" becomes "/saves/w/level.dat/", which contains "/saves/". Any
        /// ".log" file is also personal.
        /// </summary>
        public static bool Personal(string path) {
            string p = "/" + path.ToLowerInvariant() + "/";
            return new[] { "/saves/", "/screenshots/", "/logs/", "/crash-reports/", "/stats/", "/texturepacks/", "/resourcepacks/" }.Any(p.Contains) ||
                Regex.IsMatch(path, "(^|/)(nickname\\.txt|lastlogin|session\\.lock)$", RegexOptions.IgnoreCase) || path.EndsWith(".log", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Seed names are matched as the last path segment at any depth, ignoring case.
        /// </summary>
        public static bool Seed(string path) {
            return Regex.IsMatch(path, "(^|/)(options\\.txt|optionsof\\.txt|servers\\.dat|servers\\.dat_old|InvTweaks\\.cfg|InvTweaksRules\\.txt|InvTweaksTree\\.txt|NEI\\.cfg|NEISubset\\.cfg)$", RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// The limits are 50000 entries, 512 MiB per file and 4 GiB in total. Each path must pass
        /// SafePath, be unique ignoring case and not be personal. A file with a seed name must have
        /// mode "seed".
        /// </summary>
        public static void Validate(Manifest manifest, string id, string root) {
            if (manifest == null || manifest.schema != 1 || manifest.id != id || string.IsNullOrEmpty(manifest.version) || manifest.files == null || manifest.files.Count == 0 || manifest.files.Count > 50000)
                throw new InvalidDataException("Неподдерживаемый манифест клиента.");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (FileEntry file in manifest.files) {
                if (file == null || !IsHash(file.sha256) || file.size < 0 || file.size > 512L*1024*1024 || (file.mode != "managed" && file.mode != "seed")) throw new InvalidDataException("Некорректная запись файла.");
                SafePath(root, file.path);
                if (!seen.Add(file.path) || Personal(file.path) || (Seed(file.path) && file.mode != "seed")) throw new InvalidDataException("Манифест затрагивает личные файлы или содержит дубликат.");
                // The sum cannot overflow a long: 50000 entries of at most 512 MiB each is about
                // 2.7e13.
                total += file.size;
            }
            if (total > 4L * 1024 * 1024 * 1024) throw new InvalidDataException("Сборка слишком большая.");
        }
        /// <summary>
        /// The installed-manifest name carries the ".britenex-" prefix that SafePath rejects, so it
        /// alone is combined directly.
        /// </summary>
        private static string Internal(string root, string relative) {
            return relative == ".britenex-installed.json" ? Path.Combine(root, relative) : SafePath(root, relative);
        }
        /// <summary>
        /// Directory.Delete runs only after CheckTree has passed CheckNoLinks on every file and
        /// folder in the work tree.
        /// </summary>
        private static void CleanWork(string root) {
            string work = Path.Combine(root, ".britenex-work");
            CheckNoLinks(work);
            if (Directory.Exists(work)) { CheckTree(work); Directory.Delete(work, true); }
        }
        private static void CheckTree(string directory) {
            CheckNoLinks(directory);
            foreach (string file in Directory.GetFiles(directory)) CheckNoLinks(file);
            foreach (string child in Directory.GetDirectories(directory)) CheckTree(child);
        }
        /// <summary>
        /// With no journal, any leftover work folder is cleared. Otherwise the moves are undone in
        /// reverse order.
        /// </summary>
        public static void Recover(string root) {
            string work = Path.Combine(root, ".britenex-work");
            string journalPath = Path.Combine(work, "journal.json");
            CheckNoLinks(work); CheckNoLinks(journalPath);
            if (!File.Exists(journalPath)) { CleanWork(root); return; }
            Journal journal = Json.Read<Journal>(journalPath);
            foreach (MoveEntry move in journal.moves.AsEnumerable().Reverse()) {
                string dest = Internal(root, move.path), backup = Internal(Path.Combine(work, "backup"), move.path), staged = Internal(Path.Combine(work, "stage"), move.path);
                CheckNoLinks(dest); CheckNoLinks(backup); CheckNoLinks(staged);
                // If the file existed before and its backup is still present, the backup goes back
                // in place. If it was new, its staged copy is gone and dest exists, then it was
                // already moved in and is deleted. If the staged copy is still there, it never
                // moved and nothing changes.
                if (move.original && File.Exists(backup)) {
                    if (File.Exists(dest)) File.Delete(dest);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)); File.Move(backup, dest);
                } else if (!move.original && !File.Exists(staged) && File.Exists(dest)) File.Delete(dest);
            }
            CleanWork(root);
        }
        /// <summary>
        /// Returns how many files had to be downloaded.
        /// </summary>
        public async Task<int> Update(ServerInfo server, string root, IProgress<UpdateProgress> progress, CancellationToken token) {
            if (server == null || !server.FromTrustedCatalog) throw new InvalidDataException("Сборка не подтверждена подписанным каталогом.");
            // The lock file is opened with FileShare.None and held until the method ends, so a
            // second open of it fails while Update runs.
            Directory.CreateDirectory(root); CheckNoLinks(root); string lockPath = Path.Combine(root, ".britenex-lock"); CheckNoLinks(lockPath);
            using (FileStream instanceLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            // Recovery runs first, inside the lock, to finish any earlier interrupted apply before
            // files are checked.
            Recover(root);
            progress.Report(new UpdateProgress { Message = "Получаем список файлов…" });
            // The manifest is fetched by its hash with a 12 MiB cap. Its bytes are hashed against
            // the catalog value before they are parsed.
            byte[] manifestBytes = await transport.Read("launcher/manifests/" + server.manifest + ".json", 12 * 1024 * 1024, token).ConfigureAwait(false);
            if (Hash(manifestBytes) != server.manifest) throw new InvalidDataException("Контрольная сумма манифеста не совпала.");
            Manifest manifest = Json.Parse<Manifest>(manifestBytes);
            Validate(manifest, server.id, root);
            if (manifest.version != server.version) throw new InvalidDataException("Версия манифеста отличается от подписанного каталога.");
            Manifest current = null; string installedPath = Path.Combine(root, ".britenex-installed.json");
            CheckNoLinks(installedPath);
            // The previously installed manifest is read so that files it owned but the new one
            // drops can be found.
            if (File.Exists(installedPath)) { current = Json.Read<Manifest>(installedPath); Validate(current, server.id, root); }

            List<FileEntry> missing = new List<FileEntry>(); int done = 0;
            foreach (FileEntry file in manifest.files) {
                token.ThrowIfCancellationRequested();
                string dest = SafePath(root, file.path);
                // A seed file counts as present whenever it exists, whatever its content. A
                // managed file needs a matching size and hash, and size is tested first to avoid
                // hashing.
                if (!((file.mode == "seed" && File.Exists(dest)) || (File.Exists(dest) && new FileInfo(dest).Length == file.size && Hash(dest) == file.sha256)))
                    missing.Add(file);
                progress.Report(new UpdateProgress { Message = "Проверяем файлы: " + (++done) + " / " + manifest.files.Count, Done = done, Total = manifest.files.Count });
            }
            HashSet<string> listedPaths = new HashSet<string>(manifest.files.Select(f => f.path), StringComparer.OrdinalIgnoreCase);
            // Removed files are managed entries from the old manifest that are not seed-named, are
            // absent from the new list (ignoring case) and still exist on disk.
            List<FileEntry> removed = current == null ? new List<FileEntry>() : current.files.Where(f => f.mode == "managed" && !Seed(f.path) && !listedPaths.Contains(f.path) && File.Exists(SafePath(root, f.path))).ToList();
            string work = Path.Combine(root, ".britenex-work"); string stage = Path.Combine(work, "stage"), backup = Path.Combine(work, "backup");
            Directory.CreateDirectory(stage);
            long total = missing.Sum(f => f.size), complete = 0;
            try {
            // A failing download cancels this linked source, which stops the others. Cancelling
            // the caller's token stops them too.
            using (CancellationTokenSource failed = CancellationTokenSource.CreateLinkedTokenSource(token)) {
            using (SemaphoreSlim slots = new SemaphoreSlim(4)) {
            Task[] downloads = missing.Select(async file => {
                await slots.WaitAsync(failed.Token).ConfigureAwait(false);
                try {
                    string tmp = SafePath(stage, file.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                    await transport.Download("launcher/objects/" + file.sha256, tmp, file.size, n => {
                        // Callbacks from parallel downloads add to the shared counter atomically.
                        long copied = Interlocked.Add(ref complete, n);
                        progress.Report(new UpdateProgress { Message = "Скачиваем обновление", Done = copied, Total = total });
                    }, failed.Token).ConfigureAwait(false);
                    if (Hash(tmp) != file.sha256) throw new InvalidDataException("Повреждён файл: " + file.path);
                } catch { failed.Cancel(); throw; }
                finally { slots.Release(); }
            }).ToArray();
            await Task.WhenAll(downloads).ConfigureAwait(false);
            }}
            token.ThrowIfCancellationRequested(); progress.Report(new UpdateProgress { Message = "Применяем обновление…", Done = total, Total = total });
            // The new manifest is staged like any other file, so it moves into place as the last
            // journal entry.
            File.WriteAllBytes(Path.Combine(stage, ".britenex-installed.json"), manifestBytes);
            Journal journal = new Journal();
            // "original" is recorded before any move and marks a destination that will be backed
            // up.
            foreach (FileEntry file in missing) journal.moves.Add(new MoveEntry { path = file.path, original = File.Exists(SafePath(root, file.path)) });
            foreach (FileEntry file in removed) journal.moves.Add(new MoveEntry { path = file.path, original = true });
            journal.moves.Add(new MoveEntry { path = ".britenex-installed.json", original = File.Exists(installedPath) });
            // The journal is written before the first move, so a crash mid-apply can be undone by
            // Recover.
            Json.Write(Path.Combine(work, "journal.json"), journal);
            try {
            foreach (MoveEntry move in journal.moves) {
                string dest = Internal(root, move.path), old = Internal(backup, move.path), staged = Internal(stage, move.path);
                // An existing file goes to backup, then the staged copy replaces it. Removed
                // entries have no staged copy, so they end up only in backup and are gone after
                // cleanup.
                CheckNoLinks(dest); if (move.original) { Directory.CreateDirectory(Path.GetDirectoryName(old)); File.Move(dest, old); }
                if (File.Exists(staged)) { Directory.CreateDirectory(Path.GetDirectoryName(dest)); File.Move(staged, dest); }
            }
            } catch { Recover(root); throw; }
            // The journal is deleted before cleanup. A crash after this point leaves only a work
            // folder, which Recover just clears.
            File.Delete(Path.Combine(work, "journal.json")); CleanWork(root);
            return missing.Count;
            } catch {
                // Staging is cleared only when no journal exists. A remaining journal is left for
                // Recover on the next run.
                if (!File.Exists(Path.Combine(work, "journal.json"))) CleanWork(root);
                throw;
            }
            }
        }
    }
}
