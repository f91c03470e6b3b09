/*
 * Plain data types filled from update JSON: the signed catalog with its servers and launcher
 * release, per-server file manifests, progress reports and a journal of moved paths.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace BRITENEX {
    /// <summary>
    /// sequence orders catalogs; issuedAt and expiresAt are Unix seconds.
    /// </summary>
    public class Catalog { public int schema; public long sequence, issuedAt, expiresAt; public List<ServerInfo> servers; public LauncherRelease launcher; }
    public class ServerInfo { public string id, name, version, manifest, host; public int port; internal bool FromTrustedCatalog; }
    public class FileEntry { public string path, sha256, mode; public long size; }
    public class Manifest { public int schema; public string id, version; public List<FileEntry> files; }
    public class UpdateProgress { public string Message; public long Done, Total; }
    public class MoveEntry { public string path; public bool original; }
    public class Journal { public List<MoveEntry> moves = new List<MoveEntry>(); }
}
