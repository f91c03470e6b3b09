/*
 * Downloads, checks and installs a newer launcher EXE across two processes. The running launcher
 * calls Prepare, which authenticates the signed catalog, stores it in the trust cache, and stages
 * the catalog plus the launcher object in a fresh self-update folder; StartHelper then runs that
 * staged EXE. The helper enters Apply, re-authenticates the staged catalog, checks its own bytes,
 * waits for the old launcher to exit and calls Replace to swap the EXE while keeping a backup.
 * Validate and VerifyFile recheck size, hash and assembly version at each of these steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BRITENEX {
    public class LauncherRelease { public string version, sha256; public long size; }
    public static class LauncherUpdate {
        public static Version Current { get { return typeof(LauncherUpdate).Assembly.GetName().Version; } }
        public static void Validate(LauncherRelease release) {
            Version v;
            if (release == null || !Version.TryParse(release.version, out v) || v.Build < 0 || v.Revision < 0 || v.Major < 1 ||
                !Updater.IsHash(release.sha256) || release.size < 1024 || release.size > 32 * 1024 * 1024)
                throw new InvalidDataException("Некорректное описание обновления лаунчера.");
        }
        public static bool Newer(LauncherRelease release, Version current) {
            if (release == null) return false;
            Validate(release); return new Version(release.version) > current;
        }
        public static void VerifyFile(string path, LauncherRelease release) {
            Validate(release); Updater.CheckNoLinks(path);
            var info = new FileInfo(path);
            if (info.Length != release.size || Updater.Hash(path) != release.sha256) throw new InvalidDataException("Файл обновления лаунчера не прошёл проверку SHA-256.");
            // Ties the file's own assembly version to the catalog's version, so an EXE whose hash
            // matches but whose embedded version differs is rejected.
            if (AssemblyName.GetAssemblyName(path).Version != new Version(release.version)) throw new InvalidDataException("Версия EXE отличается от подписанного описания.");
        }
        public static async Task<string> Prepare(ITransport web, string folder, string publicKey, string cache, Version current, Action<int> report, CancellationToken token) {
            // Проверяем поставщика полным каталогом, но загружаем только подписанный launcher из него.
            var envelope = await web.Read("launcher/catalog.signed.json", 128 * 1024, token);
            var catalog = UpdateTrust.Authenticate(envelope, publicKey, cache);
            if (!Newer(catalog.launcher, current)) throw new InvalidDataException("Новой версии лаунчера нет.");
            // The envelope is cached only after the newer-version check and before any download.
            // Later catalogs with a lower sequence are therefore refused even if this update
            // fails.
            UpdateTrust.Remember(envelope, cache);
            Updater.CheckNoLinks(folder); Directory.CreateDirectory(folder);
            var dir = Path.Combine(folder, "self-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var staged = Path.Combine(dir, "BRITENEX-Launcher.exe");
            try {
                // The envelope is kept next to the staged EXE because Apply, running as that EXE,
                // re-authenticates it from this folder.
                File.WriteAllBytes(Path.Combine(dir, "catalog.signed.json"), envelope);
                await web.Download("launcher/objects/" + catalog.launcher.sha256, staged, catalog.launcher.size, report, token);
                token.ThrowIfCancellationRequested(); VerifyFile(staged, catalog.launcher);
                return staged;
            } catch {
                // Only the two files written here are deleted, and Directory.Delete is
                // non-recursive, so the cleanup itself throws if anything else remains in the
                // folder.
                foreach (var name in new[] { "BRITENEX-Launcher.exe", "catalog.signed.json" }) {
                    var item = Path.Combine(dir, name); Updater.CheckNoLinks(item);
                    if (File.Exists(item)) File.Delete(item);
                }
                Directory.Delete(dir); throw;
            }
        }
        public static void StartHelper(string staged) {
            var current = Assembly.GetExecutingAssembly().Location;
            // Apply reads these as args[1] (process id), args[2] (launcher path) and args[3] (the
            // launcher's hash at this moment).
            var info = new ProcessStartInfo(staged, "--apply-update " + Process.GetCurrentProcess().Id + " " + Game.Quote(current) + " " + Updater.Hash(current)) {
                UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(staged)
            };
            Process.Start(info);
        }
        public static string Replace(string source, string target, LauncherRelease release, string oldHash) {
            source = Path.GetFullPath(source); target = Path.GetFullPath(target);
            if (source.Equals(target, StringComparison.OrdinalIgnoreCase) || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Недопустимое место установки лаунчера.");
            VerifyFile(source, release); Updater.CheckNoLinks(target);
            // oldHash is the hash StartHelper took of the running launcher. A mismatch means the
            // target changed since then.
            if (!Updater.IsHash(oldHash) || Updater.Hash(target) != oldHash) throw new IOException("Лаунчер на диске изменился. Обновление остановлено.");
            // Uses the target's own assembly version, so installing the same or an older version
            // throws.
            if (!Newer(release, AssemblyName.GetAssemblyName(target).Version)) throw new InvalidDataException("Откат версии лаунчера запрещён.");
            // The candidate sits beside the target and is re-verified after copying. The finally
            // block removes it if File.Replace did not consume it.
            var candidate = target + ".update-" + Guid.NewGuid().ToString("N");
            var backup = target + ".backup-" + Guid.NewGuid().ToString("N");
            Updater.CheckNoLinks(candidate); Updater.CheckNoLinks(backup);
            try {
                File.Copy(source, candidate, false); VerifyFile(candidate, release);
                File.Replace(candidate, target, backup);
                // The backup path is returned so Apply can put the old EXE back if the new one
                // fails to start.
                return backup;
            } finally { if (File.Exists(candidate)) File.Delete(candidate); }
        }
        public static int Apply(string[] args) {
            try {
                if (args.Length != 4) throw new ArgumentException("Неверные параметры обновления.");
                var helperPath = Assembly.GetExecutingAssembly().Location;
                var signedPath = Path.Combine(Path.GetDirectoryName(helperPath), "catalog.signed.json");
                Updater.CheckNoLinks(signedPath);
                if (new FileInfo(signedPath).Length > 128 * 1024) throw new InvalidDataException("Каталог слишком большой.");
                var catalog = UpdateTrust.Authenticate(File.ReadAllBytes(signedPath), UpdateTrust.PublicKey(), Path.Combine(Settings.Folder, "trusted-catalog.json"));
                VerifyFile(helperPath, catalog.launcher);
                int parent; if (!int.TryParse(args[1], out parent) || parent <= 0 || parent == Process.GetCurrentProcess().Id) throw new ArgumentException("Неверный процесс лаунчера.");
                try {
                    using (var old = Process.GetProcessById(parent)) {
                        // A still-running parent must be the launcher at args[2]. If it is, the
                        // helper waits up to 30 seconds for it to exit.
                        if (!old.HasExited && !string.Equals(old.MainModule.FileName, Path.GetFullPath(args[2]), StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Процесс лаунчера не совпадает с обновляемым файлом.");
                        if (!old.WaitForExit(30000)) throw new IOException("Закройте лаунчер и повторите обновление.");
                    }
                } catch (ArgumentException) { }
                var backup = Replace(helperPath, args[2], catalog.launcher, args[3]);
                // If the new launcher cannot be started, the backup is moved back over it and the
                // error goes on to the message box.
                try { Process.Start(new ProcessStartInfo(args[2]) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(args[2]) }); }
                catch { File.Replace(backup, args[2], null); throw; }
                return 0;
            } catch (Exception e) {
                System.Windows.Forms.MessageBox.Show("Не удалось обновить лаунчер: " + e.Message + "\n\nМожно скачать свежую версию с сайта. Если папка защищена, перенесите лаунчер в свою папку.", "Обновление BRITENEX", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return 1;
            }
        }
    }
}
