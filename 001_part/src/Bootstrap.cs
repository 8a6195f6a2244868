/*
 * Relaunches DWG2R.exe from a folder beside this executable, forwarding every argument re-quoted
 * so the child parses it back unchanged, then returns the child's exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

class Bootstrap {
    internal static string Quote(string arg) {
        StringBuilder s = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in arg) {
            // Backslashes are only counted here, because how many to emit depends on whether a
            // quote follows them.
            if (c == '\\') { backslashes++; continue; }
            else if (c == '"') { s.Append('\\', backslashes * 2 + 1); s.Append(c); }
            else { s.Append('\\', backslashes); s.Append(c); }
            backslashes = 0;
        }
        // Trailing backslashes are doubled so the closing quote stays unescaped, e.g. C:\dir\
        // becomes "C:\dir\\".
        s.Append('\\', backslashes * 2);
        return s.Append('"').ToString();
    }
    static int Main(string[] args) {
        string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                  "DWG2Recomp-v04.4");
        using (Process p = Process.Start(new ProcessStartInfo(
                Path.Combine(dir, "DWG2R.exe"),
                string.Join(" ", Array.ConvertAll(args, Quote)))
        { WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true })) {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
