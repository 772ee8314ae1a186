using System;
using System.IO;

namespace Keepsake.Launcher {
    // Writes launcher.log in the game folder. The log is cleared once it
    // grows past 512 KB.
    internal static class Log {
        // A single lock keeps lines whole when several threads write.
        private static readonly object Gate = new object();

        public static string File {
            get { return Path.Combine(Setup.GameDir, "launcher.log"); }
        }

        public static void Write(string message) {
            try {
                lock (Gate) {
                    // Created before the size check so the first write on a new install has a
                    // folder to append into.
                    Directory.CreateDirectory(Setup.GameDir);
                    var fi = new FileInfo(File);
                    // Past 512 KB (524,288 bytes) the whole file is dropped and the next line
                    // starts a new one.
                    if (fi.Exists && fi.Length > 512 * 1024) fi.Delete();
                    System.IO.File.AppendAllText(File, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
                }
            } catch (Exception) { /* logging must never break a launch */ }
        }
    }
}
