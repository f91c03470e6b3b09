// Stand-in for the clients' Java runtime: javaw.exe in runtime-x64\bin (beta) and java7\bin
// (industrial). It hands the launcher's command on to this machine's java: the class path's ';'
// becomes ':', '\' becomes '/', and -XX:+IgnoreUnrecognizedVMOptions lets Java 17 pass over Java 7's
// PermSize options. The game's output and exit code come back to the launcher.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

static class Javaw
{
    static int Main(string[] args)
    {
        var arguments = new List<string> { "-XX:+IgnoreUnrecognizedVMOptions" };
        for (int i = 0; i < args.Length; i++)
        {
            string argument = args[i].Replace('\\', '/');
            arguments.Add(i > 0 && args[i - 1] == "-cp" ? argument.Replace(';', ':') : argument);
        }
        var info = new ProcessStartInfo("java", string.Join(" ", arguments.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""))) { UseShellExecute = false };
        using (Process java = Process.Start(info))
        {
            java.WaitForExit();
            return java.ExitCode;
        }
    }
}
