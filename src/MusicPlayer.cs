using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Media;

namespace Keepsake.Launcher
{
    // Background music for the launcher. No track downloads until Play. A track is saved to
    // disk before it plays, so pausing, skipping and a flaky connection don't interrupt it, and
    // the next one is fetched while the current one plays.
    internal sealed class MusicPlayer
    {
        public sealed class Station
        {
            public string Id, Name, Description;
            public List<Track> Tracks = new List<Track>();
        }

        public sealed class Track
        {
            public string Title, Artist, Album, Url, Page, StationName;
        }

        private static readonly object CacheLock = new object();
        /// <summary>
        /// One lock object per cached file name, so playback and prefetch of the same track never
        /// download it twice at once, while different tracks download in parallel.
        /// </summary>
        private static readonly Dictionary<string, object> FileLocks = new Dictionary<string, object>();

        private readonly MediaPlayer media = new MediaPlayer();
        private List<Track> queue = new List<Track>();
        private ICollection<string> chosen = new List<string>();
        /// <summary>
        /// -1 means no track picked yet, so the first Next lands on index 0.
        /// </summary>
        private int index = -1;
        /// <summary>
        /// Counts download and playback failures together. MediaOpened resets it, and at four,
        /// playback stops instead of skipping on.
        /// </summary>
        private int failuresInARow;
        /// <summary>
        /// The track whose download is in flight. Play checks it so that it doesn't start a second
        /// download of the same track.
        /// </summary>
        private Track loading;
        /// <summary>
        /// The track last handed to the MediaPlayer. Play can only resume when this is still
        /// Current.
        /// </summary>
        private Track opened;

        public MusicPlayer()
        {
            Stations = new List<Station>();
            Credit = "";
            media.MediaEnded += (s, e) => Next();
            media.MediaFailed += (s, e) =>
            {
                Log.Write("Music: could not play " + (Current != null ? Current.Title : "?") + ": " + (e.ErrorException != null ? e.ErrorException.Message : ""));
                // Stops after the fourth failure in a row, so an unreachable server doesn't make
                // it cycle through the whole queue forever.
                if (++failuresInARow < 4) { Next(); }
                else { Playing = false; Fire(); }
            };
            media.MediaOpened += (s, e) => failuresInARow = 0;
        }

        public event Action Changed;

        public List<Station> Stations { get; private set; }

        public string Credit { get; private set; }

        public double Volume
        {
            get { return media.Volume; }
            // Clamped to 0..1, so a setting of 1.5 plays at 1 and -0.2 plays at 0.
            set { media.Volume = Math.Max(0, Math.Min(1, value)); }
        }

        public Track Current { get; private set; }

        public bool Playing { get; private set; }

        public bool HasMusic { get { return queue.Count > 0; } }

        public int Count { get { return queue.Count; } }

        // Reads the station list off the main thread so a dropped connection can't hang it,
        // falling back to the built-in stations when the address can't be read.
        public async Task Load(Manifest m, ICollection<string> chosenStations)
        {
            chosen = chosenStations;
            var url = m.MusicUrl;
            var text = await Task.Run(delegate
            {
                if (!string.IsNullOrEmpty(url))
                {
                    try
                    {
                        return Net.GetString(url, 10000);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Music: " + url + " unavailable (" + ex.Message + "), using the built-in stations.");
                    }
                }
                return BuiltIn();
            });
            // A failed Parse leaves the old list in place. Clearing it here means that when
            // neither list reads, HasMusic turns false instead of keeping stale stations.
            if (!Parse(text) && !Parse(BuiltIn())) { Stations = new List<Station>(); }
            Requeue();
        }

        // The station list compiled into the launcher, used when the server's list can't be had.
        private static string BuiltIn()
        {
            using (var r = Assembly.GetExecutingAssembly().GetManifestResourceStream("music.json"))
            {
                // A missing resource gives an empty string, which Parse rejects like any
                // unreadable list.
                return r == null ? "" : new StreamReader(r).ReadToEnd();
            }
        }

        // A station list that can't be read is ignored, never fatal: the music is a bonus and
        // the install must work without it.
        private bool Parse(string text)
        {
            try
            {
                var j = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
                var o = j.Deserialize<Dictionary<string, object>>(text);
                var list = o != null && o.ContainsKey("stations") ? o["stations"] as System.Collections.ArrayList : null;
                if (list == null) { return false; }
                var stations = new List<Station>();
                foreach (var raw in list.OfType<Dictionary<string, object>>())
                {
                    var st = new Station { Id = Str(raw, "id"), Name = Str(raw, "name"), Description = Str(raw, "description") };
                    var tracks = raw.ContainsKey("tracks") ? raw["tracks"] as System.Collections.ArrayList : null;
                    if (tracks != null)
                    {
                        // Only https tracks are kept.
                        st.Tracks = tracks.OfType<Dictionary<string, object>>().Where(t => Str(t, "url").StartsWith("https://")).Select(t => new Track { Title = Str(t, "title"), Artist = Str(t, "artist"), Album = Str(t, "album"), Url = Str(t, "url"), Page = Str(t, "page"), StationName = st.Name }).ToList();
                    }
                    // Stations without an id, or left with no https tracks, are dropped.
                    if (st.Id.Length > 0 && st.Tracks.Count > 0) { stations.Add(st); }
                }
                // Returning false leaves the previous Stations and Credit untouched.
                if (stations.Count == 0) { return false; }
                Stations = stations;
                Credit = Str(o, "credit");
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("Music: bad station list: " + ex.Message);
                return false;
            }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        public void SetStations(ICollection<string> chosenStations)
        {
            chosen = chosenStations;
            Requeue();
        }

        // Shuffled in one place, so Previous is the same order read backwards.
        private void Requeue()
        {
            var rng = new Random();
            // An empty choice means every station.
            var keep = Stations.Where(s => chosen.Count == 0 || chosen.Contains(s.Id)).ToList();
            // When none of the chosen ids exist, the first station plays so there is still music.
            if (keep.Count == 0) { keep = Stations.Take(1).ToList(); }
            queue = keep.SelectMany(s => s.Tracks).OrderBy(t => rng.Next()).ToList();
            // Tracks are found by reference, so after a reload the old Current isn't in the new
            // queue and index becomes -1.
            index = Current != null ? queue.IndexOf(Current) : -1;
            // Index is -1 here, so Next starts the new queue from its first track.
            if (Current != null && index < 0 && Playing) { Next(); }
            Fire();
        }

        public void Play()
        {
            if (queue.Count == 0) { return; }
            if (Current == null) { Next(); return; }
            // While the track is still downloading no second download starts: the saved play
            // intent decides whether it plays when it gets there.
            if (ReferenceEquals(loading, Current))
            {
                Playing = true;
                Fire();
                return;
            }
            // A track that isn't open, or that stopped after repeated failures, is fetched again.
            if (!ReferenceEquals(opened, Current) || failuresInARow >= 4)
            {
                failuresInARow = 0;
                Start(Current);
                return;
            }
            media.Play();
            Playing = true;
            Fire();
        }

        public void Pause()
        {
            media.Pause();
            Playing = false;
            Fire();
        }

        public void Toggle()
        {
            if (Playing) { Pause(); } else { Play(); }
        }

        public async void Next()
        {
            if (queue.Count == 0) { return; }
            // Wraps around: with 5 tracks, index 4 goes to 0.
            index = (index + 1) % queue.Count;
            await Start(queue[index]);
        }

        public async void Previous()
        {
            if (queue.Count == 0) { return; }
            // Adding Count keeps the value non-negative: with 5 tracks, index 0 goes back to 4.
            index = (index - 1 + queue.Count) % queue.Count;
            await Start(queue[index]);
        }

        // MediaPlayer plays from the cached file on disk, never straight off the network.
        private async Task Start(Track t)
        {
            Current = t;
            Playing = true;
            loading = t;
            Fire();
            var url = t.Url;
            // Downloads off the UI thread, because the MediaPlayer and the Changed handlers stay
            // on the calling thread.
            var local = await Task.Run(delegate { return Cache(url); });
            // The user may have skipped during the download. The stale result is then dropped, so
            // a slow track can't override a later choice.
            if (ReferenceEquals(loading, t)) { loading = null; }
            if (!ReferenceEquals(Current, t)) { return; }
            if (local == null)
            {
                // Skips to the next track, giving up after four failures in a row.
                if (++failuresInARow < 4) { Next(); }
                else { Playing = false; Fire(); }
                return;
            }
            media.Open(new Uri(local));
            opened = t;
            // Pause during the download clears Playing, so the file is opened but waits.
            if (Playing) { media.Play(); }
            if (queue.Count > 1)
            {
                // Prefetches the following track. Its result is ignored, and a failure is only
                // logged.
                var next = queue[(index + 1) % queue.Count].Url;
                Task.Run(delegate { return Cache(next); });
            }
        }

        private static string CacheDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SellaVan", "music"); }
        }

        private static object FileLock(string name)
        {
            lock (CacheLock)
            {
                object l;
                if (!FileLocks.TryGetValue(name, out l)) { FileLocks[name] = l = new object(); }
                return l;
            }
        }

        // Downloads one track to its cached path, or returns null when it can't be had.
        private static string Cache(string url)
        {
            try
            {
                var name = new string(Path.GetFileName(new Uri(url).AbsolutePath).Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_').ToArray());
                // The name starts with the URL's hash, so tracks whose URLs end in the same file
                // name don't share a file. A URL whose path doesn't give a clean .mp3 name is
                // stored under the hash alone.
                name = Math.Abs(url.GetHashCode()) + (name.EndsWith(".mp3") ? "-" + name : ".mp3");
                lock (FileLock(name))
                {
                    Directory.CreateDirectory(CacheDir);
                    var path = Path.Combine(CacheDir, name);
                    // A zero-length file counts as missing and is fetched again.
                    if (!File.Exists(path) || new FileInfo(path).Length == 0)
                    {
                        Net.Download(url, path, null, 30000);
                        // Trim runs under the shared lock, so two downloads finishing together
                        // don't trim at the same time.
                        lock (CacheLock) { Trim(); }
                    }
                    // Refreshed on every use, because Trim keeps files in order of this time.
                    File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
                    return path;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Music: download failed: " + ex.Message);
                return null;
            }
        }

        // Keeps the cache under 300 MB, dropping the least recently played tracks first.
        private static void Trim()
        {
            // Half-written downloads go only once they're an hour old, in case another launcher
            // is still writing them.
            foreach (var f in new DirectoryInfo(CacheDir).GetFiles("*.part"))
            {
                if (f.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-1))
                {
                    try { f.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            // Newest first, so the running total reaches the limit on the oldest files.
            var files = new DirectoryInfo(CacheDir).GetFiles("*.mp3").OrderByDescending(f => f.LastAccessTimeUtc).ToList();
            long total = 0;
            foreach (var f in files)
            {
                total += f.Length;
                // Once the total passes the limit, this file and every older one go. For files of
                // 200, 90 and 20 MB, the 20 MB one is deleted at 310 MB.
                if (total > 300L * 1024 * 1024) { try { f.Delete(); } catch (IOException) { } }
            }
        }

        public void Stop()
        {
            media.Stop();
            media.Close();
            // Closed, so Play opens the track again instead of resuming it.
            opened = null;
            Playing = false;
        }

        private void Fire()
        {
            // Copied first, so an unsubscribe between the check and the call can't leave a null.
            var h = Changed;
            if (h != null) { h(); }
        }
    }
}
