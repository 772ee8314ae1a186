/*
 * Fetches text and files over HTTP through a WebClient subclass that applies one timeout to
 * connecting and reading, sends a fixed user agent and accepts gzip or deflate. Downloads are
 * written to a ".part" file beside the target and checked against an optional SHA-1 hex digest.
 * Only then do they replace the target, so the target path only ever receives a complete file.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace Keepsake.Launcher
{
    // HTTP helpers: strings, downloads checked against an optional SHA-1, and file hashes.
    internal static class Net
    {
        private const string UserAgent = "SellaVan-Installer/0.6.0 (sellavan.example)";

        public static string GetString(string url, int timeoutMs)
        {
            using (var c = new Client())
            {
                c.TimeoutMs = timeoutMs;
                c.Encoding = System.Text.Encoding.UTF8;
                return c.DownloadString(url);
            }
        }

        /// <summary>
        /// Uses a two-minute timeout.
        /// </summary>
        public static void Download(string url, string target, string sha1)
        {
            Download(url, target, sha1, 120000);
        }

        public static void Download(string url, string target, string sha1, int timeoutMs)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // MusicPlayer.Trim deletes ".part" files older than an hour, so this suffix matters to
            // the music cache.
            var part = target + ".part";
            using (var c = new Client())
            {
                c.TimeoutMs = timeoutMs;
                c.DownloadFile(url, part);
            }
            // A null or empty digest skips verification.
            if (!string.IsNullOrEmpty(sha1))
            {
                var got = Sha1(part);
                // The comparison ignores case, so an uppercase digest matches the lowercase output
                // of Hex.
                if (!got.Equals(sha1, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(part);
                    throw new IOException("Download of " + Path.GetFileName(target) + " was damaged (checksum mismatch). Try again.");
                }
            }
            // File.Move throws when the destination exists, so the old file is removed first.
            if (File.Exists(target)) { File.Delete(target); }
            File.Move(part, target);
        }

        public static string Sha1(string file)
        {
            using (var fs = File.OpenRead(file))
            using (var sha = SHA1.Create())
            {
                return Hex(sha.ComputeHash(fs));
            }
        }

        public static string Sha1(byte[] data)
        {
            using (var sha = SHA1.Create())
            {
                return Hex(sha.ComputeHash(data));
            }
        }

        private static string Hex(byte[] b)
        {
            var s = new System.Text.StringBuilder(b.Length * 2);
            // "x2" gives two lowercase digits per byte, so 0x0A becomes "0a" and a SHA-1 digest is
            // 40 characters.
            foreach (var x in b) { s.Append(x.ToString("x2")); }
            return s.ToString();
        }

        // WebClient sets no timeout of its own, which could leave an install hung on a bad network.
        private sealed class Client : System.Net.WebClient
        {
            public int TimeoutMs = 30000;

            protected override WebRequest GetWebRequest(Uri address)
            {
                var req = base.GetWebRequest(address);
                // Timeout bounds waiting for the response, and ReadWriteTimeout bounds each read
                // of the body, so a stalled large download also fails.
                req.Timeout = TimeoutMs;
                var http = req as HttpWebRequest;
                if (http != null)
                {
                    http.ReadWriteTimeout = TimeoutMs;
                    http.UserAgent = UserAgent;
                    http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }
                return req;
            }
        }
    }
}
