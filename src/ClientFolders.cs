/*
 * Copies the "beta" and "industrial" client folders from one install root into another. It rejects
 * roots that are equal or nested, then locks each client that exists in the source through an
 * exclusive lock file and calls Updater.Recover on it. Each locked client is copied, with a hash
 * check per file, into a randomly named work folder inside the destination. Only after every copy
 * succeeds are the copies moved into place. On failure, folders already moved are moved back into
 * the work folder. In all cases the locks are released and the work folder is link-checked and
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BRITENEX
{
    public static class ClientFolders
    {
        // Copy both clients into a hidden sibling and then move them into place.
        public static void Copy(string sourceRoot, string targetRoot, string settingsFolder = null)
        {
            // The settings folder is only passed on to PlayerStats.IsLinked when deciding whether
            // to skip the stats directory.
            settingsFolder = settingsFolder ?? Settings.Folder;
            // Both paths end with exactly one separator, so the prefix tests below cannot match a
            // sibling such as "C:\A" against "C:\AB".
            string source = Path.GetFullPath(sourceRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string destination = Path.GetFullPath(targetRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Rejects equal or nested roots in either direction: source "C:\Games\" and
            // destination "C:\Games\New\" fails the second test, and the reverse pair fails the
            // third.
            if (source.Equals(destination, StringComparison.OrdinalIgnoreCase)
                || destination.StartsWith(source, StringComparison.OrdinalIgnoreCase)
                || source.StartsWith(destination, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Выберите отдельную папку, вне текущей папки клиентов.");
            Updater.CheckNoLinks(source);
            Updater.CheckNoLinks(destination);
            Directory.CreateDirectory(destination);
            // The work folder sits inside the destination, so the later Directory.Move calls are
            // renames within one volume rather than cross-volume moves, which Directory.Move
            // cannot do.
            string work = Path.Combine(destination, ".britenex-migration-" + Guid.NewGuid().ToString("N"));
            var locks = new List<FileStream>();
            var committed = new List<string>();
            // Only clients that exist in the source are handled; with none present, the
            // destination is created and nothing else happens.
            string[] present = new[] { "beta", "industrial" }.Where(id => Directory.Exists(Path.Combine(source, id))).ToArray();
            try
            {
                foreach (string id in present)
                {
                    // A file or folder already named like the client blocks the whole copy before
                    // anything is written for it.
                    if (Directory.Exists(Path.Combine(destination, id)) || File.Exists(Path.Combine(destination, id)))
                        throw new IOException("В новой папке уже есть " + id + ". Выберите пустую папку для копирования.");
                    string folder = Path.Combine(source, id);
                    Updater.CheckNoLinks(folder); string lockPath = Path.Combine(folder, ".britenex-lock");
                    Updater.CheckNoLinks(lockPath);
                    // FileShare.None keeps other openers of the same lock file out until the
                    // finally block disposes these streams.
                    locks.Add(new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
                    Updater.Recover(folder);
                }
                // The stats path is made absolute so it can be compared with the absolute folder
                // paths that CopyTree walks.
                foreach (string id in present) CopyTree(Path.Combine(source, id), Path.Combine(work, id), Path.GetFullPath(Path.Combine(source, id, PlayerStats.Relative(id))), id, settingsFolder);
                // Moves start only after every client copied cleanly, so a failed copy leaves no
                // client in the destination.
                foreach (string id in present)
                {
                    Directory.Move(Path.Combine(work, id), Path.Combine(destination, id));
                    committed.Add(id);
                }
            }
            catch
            {
                // Rollback runs in reverse commit order and returns moved clients to the work
                // folder, where the finally block deletes them; the source is never modified.
                foreach (string id in committed.AsEnumerable().Reverse())
                    Directory.Move(Path.Combine(destination, id), Path.Combine(work, id));
                throw;
            }
            finally
            {
                foreach (FileStream clientLock in locks) clientLock.Dispose();
                // Every entry of the work tree is passed through Updater.CheckNoLinks before the
                // recursive delete runs.
                if (Directory.Exists(work)) { CheckTree(work); Directory.Delete(work, true); }
            }
        }
        /// <summary>
        /// Walks the tree depth-first, checking the folder, then each file, then each subfolder.
        /// </summary>
        static void CheckTree(string path)
        {
            Updater.CheckNoLinks(path);
            foreach (string file in Directory.GetFiles(path)) Updater.CheckNoLinks(file);
            foreach (string folder in Directory.GetDirectories(path)) CheckTree(folder);
        }
        /// <summary>
        /// Copies one client tree recursively. It skips the lock file, any ".britenex-work" folder,
        /// and the stats folder when PlayerStats reports it as linked. Each copy refuses to
        /// overwrite and must hash equal to its original.
        /// </summary>
        static void CopyTree(string source, string target, string statsPath, string id, string settingsFolder)
        {
            Updater.CheckNoLinks(source);
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                Updater.CheckNoLinks(file);
                if (Path.GetFileName(file) == ".britenex-lock") continue;
                string copy = Path.Combine(target, Path.GetFileName(file));
                File.Copy(file, copy, false);
                // Any mismatch between the original and copy hashes aborts the whole Copy call
                // through its rollback.
                if (Updater.Hash(file) != Updater.Hash(copy))
                    throw new IOException("Ошибка проверки копии: " + file);
            }
            foreach (string folder in Directory.GetDirectories(source))
            {
                if (Path.GetFileName(folder) == ".britenex-work") continue;
                // Stats are one shared directory. Do not flatten that
                // link into per-client copies.
                if (string.Equals(folder, statsPath, StringComparison.OrdinalIgnoreCase)
                    && PlayerStats.IsLinked(folder, settingsFolder, id)) continue;
                CopyTree(folder, Path.Combine(target, Path.GetFileName(folder)), statsPath, id, settingsFolder);
            }
        }
    }
}
