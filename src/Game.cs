/*
 * Builds the Java process that starts one of two game clients and judges afterwards whether a run
 * ended normally. StartInfo checks the server id, nickname and memory, then assembles JVM options
 * and a classpath under the install root. It joins them into one command line through Quote, with
 * both output streams redirected. GameExitState.Observe takes output lines one at a time,
 * CrashReports lists crash and JVM error files with their write times, and Expected combines what
 * was seen with the exit code and a caller-supplied new-report flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BRITENEX
{
    public sealed class GameProcessException : Exception
    {
        public GameProcessException(string message) : base(message) { }
    }

    public sealed class GameExitState
    {
        /// <summary>
        /// Both flags only ever go from false to true and are never reset, so one instance
        /// describes one run.
        /// </summary>
        bool windowClosed;
        bool fatal;

        public void Observe(string line)
        {
            if (line == null) return;
            // TrimEnd keeps a trailing carriage return or space from defeating the suffix match.
            if (line.TrimEnd().EndsWith("Someone is closing me!", StringComparison.Ordinal)) windowClosed = true;
            if (line.Contains("---- Minecraft Crash Report ----") ||
                line.Contains("Minecraft has crashed!") ||
                line.Contains("A fatal error has been detected by the Java Runtime Environment") ||
                line.Contains("Exception in thread \"Minecraft main thread\"")) fatal = true;
        }

        public bool Expected(int exitCode, bool newCrashReport)
        {
            // Exit code 1 counts as normal only after the close message was seen; exit code 0
            // still fails if a crash marker appeared or a new report exists.
            return !fatal && !newCrashReport && (exitCode == 0 || (exitCode == 1 && windowClosed));
        }

        public static Dictionary<string, DateTime> CrashReports(string root, string id)
        {
            var result = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            // The beta client's files sit under data\.minecraft because StartInfo points its
            // APPDATA there. The root is scanned as well.
            string minecraft = Path.Combine(root, id == "industrial" ? "game" : @"data\.minecraft");
            foreach (string directory in new[] { minecraft, root })
            {
                string crash = Path.Combine(directory, "crash-reports");
                // Paths are keys compared without case, so a file reached twice is stored once
                // with its latest write time.
                if (Directory.Exists(crash)) foreach (string file in Directory.GetFiles(crash, "*.txt")) result[file] = File.GetLastWriteTimeUtc(file);
                if (Directory.Exists(directory)) foreach (string file in Directory.GetFiles(directory, "hs_err_pid*.log")) result[file] = File.GetLastWriteTimeUtc(file);
            }
            return result;
        }
    }

    public static class Game
    {
        /// <summary>
        /// Applies Windows argument quoting: backslashes stay literal unless they come before a
        /// quote or the closing quote, where they are doubled. Example: a\"b becomes "a\\\"b" and
        /// C:\dir\ becomes "C:\dir\\".
        /// </summary>
        public static string Quote(string value)
        {
            var result = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') { slashes++; continue; }
                if (c == '"') result.Append('\\', slashes * 2 + 1).Append(c);
                else result.Append('\\', slashes).Append(c);
                slashes = 0;
            }
            return result.Append('\\', slashes * 2).Append('"').ToString();
        }

        public static ProcessStartInfo StartInfo(string id, string root, string nickname, int memory, string bootstrap = null)
        {
            if (id != "beta" && id != "industrial") throw new ArgumentException("Неизвестный сервер.");
            // The pattern keeps the nickname to a single safe token, since it is passed as a
            // positional program argument.
            if (!Regex.IsMatch(nickname, "^[A-Za-z0-9_]{3,16}$")) throw new ArgumentException("Ник: 3–16 латинских букв, цифр или подчёркиваний.");
            if (memory < 512 || memory > 8192) throw new ArgumentException("Недопустимый объём памяти.");
            string game = id == "beta" ? root : Path.Combine(root, "game");
            string java = Path.Combine(root, id == "beta" ? @"runtime-x64\bin\javaw.exe" : @"java7\bin\javaw.exe");
            // Memory is in megabytes, so 2048 gives -Xmx2048M.
            var arguments = new List<string> { "-Xms256M", "-Xmx" + memory + "M", "-Dfile.encoding=UTF-8" };
            string natives = Path.Combine(root, id == "beta" ? @"bin\natives" : @"game\natives");
            arguments.Add("-Djava.library.path=" + natives);
            arguments.Add("-Dorg.lwjgl.librarypath=" + natives);
            arguments.Add("-Dnet.java.games.input.librarypath=" + natives);
            string cp;
            if (id == "industrial")
            {
                arguments.Add("-XX:PermSize=128M");
                arguments.Add("-XX:MaxPermSize=256M");
                arguments.Add("-Dminecraft.applet.TargetDirectory=" + game);
                // Java expands the lib\* wildcard entry itself, and ';' is the Windows classpath
                // separator.
                cp = string.Join(";", new[] { @"game\minecraft-forge.jar", @"game\minecraft.jar", @"game\lib\*", @"runtime\lib\lwjgl-2.9.0.jar", @"runtime\lib\lwjgl_util-2.9.0.jar", @"runtime\lib\jinput-2.0.5.jar", @"runtime\lib\jutils-1.0.0.jar" }.Select(p => Path.Combine(root, p)));
            }
            else
            {
                arguments.Add("-Duser.home=" + Path.Combine(root, "data"));
                cp = string.Join(";", new[] { @"mods\beta_OptiFine_1.7.3_HD_S_G.zip", @"game\minecraft.jar", @"bin\lwjgl.jar", @"bin\lwjgl_util.jar", @"bin\jinput.jar", @"bin\jutils.jar" }.Select(p => Path.Combine(root, p)));
            }
            // The bootstrap entry goes first on the classpath, and the main class below switches
            // to it whenever it is given.
            if (bootstrap != null) cp = bootstrap + ";" + cp;
            arguments.AddRange(new[] { "-cp", cp, bootstrap == null ? "net.minecraft.client.Minecraft" : "britenex.launcher.ClientBootstrap", nickname, "-" });
            // Both streams are redirected, so the caller must read them or the child can block
            // once a pipe buffer fills.
            var info = new ProcessStartInfo(java, string.Join(" ", arguments.Select(Quote))) { WorkingDirectory = game, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            if (id == "beta") { info.EnvironmentVariables["APPDATA"] = Path.Combine(root, "data"); info.EnvironmentVariables["USERPROFILE"] = Path.Combine(root, "data"); }
            return info;
        }
    }
}
