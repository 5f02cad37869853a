using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolarLauncher.Services
{
    /// <summary>
    /// Updates the game client against a manifest.
    ///
    /// A failed file is skipped rather than aborting, four workers download in parallel,
    /// and the hashes are kept between one launch and the next.
    /// </summary>
    public class Updater
    {
        private readonly string m_clientDir;
        private readonly string m_cachePath;
        private readonly HttpClient m_http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

        /// <summary>One client folder, one cache file. Two clients on the same machine
        /// must not share it.</summary>
        public Updater(string clientDir)
        {
            m_clientDir = clientDir;
            // The *full* path is hashed and not the final component alone: otherwise two
            // installations both ending in ".../Dofus/Client" would share a cache.
            using (SHA256 hash = SHA256.Create())
            {
                byte[] digest = hash.ComputeHash(Encoding.UTF8.GetBytes(
                    Path.GetFullPath(clientDir).TrimEnd('/', '\\').ToLowerInvariant()));
                // Twelve hex characters, that is the first six bytes of the digest, name the cache
                // file.
                m_cachePath = Path.Combine(Settings.Folder, "hashes-" + Hex(digest).Substring(0, 12) + ".json");
            }
            m_http.DefaultRequestHeaders.UserAgent.ParseAdd("SolarLauncher/" + Api.Version);
        }

        /// <summary>The manifest entry, as returned by Api.Manifest.</summary>
        private class Entry { public string Path, Sha256; public long Size; }

        /// <summary>What the launcher shows while it checks and downloads.</summary>
        public class Progress
        {
            public string Text;
            /// <summary>Bytes done, and the total. A total of zero while checking.</summary>
            public long Done, Total;
        }

        /// <summary>Updates the files to the manifest.
        ///
        /// Each file comes down as a single request (it is what the manifest hashes); the
        /// files themselves run four at a time.</summary>
        public async Task<int> Run(Dictionary<string, object> manifest, bool repair, IProgress<Progress> progress, CancellationToken cancel)
        {
            string filesUrl = Convert.ToString(manifest["files_url"]).TrimEnd('/');
            var entries = Api.List(manifest["files"]).Cast<Dictionary<string, object>>()
                .Select(d => new Entry { Path = Convert.ToString(d["path"]), Size = Convert.ToInt64(d["size"]), Sha256 = Convert.ToString(d["sha256"]) }).ToList();
            Directory.CreateDirectory(m_clientDir);

            // Repair starts from an empty cache, so every file of the right size is hashed again.
            var cache = repair ? new Dictionary<string, CacheLine>() : LoadCache();
            var todo = new List<Entry>();
            int checkedCount = 0;
            try
            {
                foreach (var e in entries)
                {
                    cancel.ThrowIfCancellationRequested();
                    string full = LocalPath(e.Path);
                    checkedCount++;
                    // Progress during the check is reported every 200 files only, with a total of
                    // zero.
                    if (checkedCount % 200 == 0)
                        progress.Report(new Progress { Text = Localization.F("Update.CheckingCount", checkedCount, entries.Count) });

                    var info = new FileInfo(full);
                    // A missing file or a wrong size needs a download without spending time on a
                    // hash.
                    if (!info.Exists || info.Length != e.Size)
                    { todo.Add(e); continue; }

                    // A file whose size and modification time still match the cache is
                    // not hashed again: the hash recorded last time is used.
                    CacheLine c;
                    if (cache.TryGetValue(e.Path, out c) && c.Size == info.Length && c.Ticks == info.LastWriteTimeUtc.Ticks)
                    { if (!string.Equals(c.Sha256, e.Sha256, StringComparison.OrdinalIgnoreCase)) todo.Add(e); continue; }

                    string sha = await Task.Run(() => Sha256Of(full), cancel);
                    // The line is stored even when the hash is wrong, so an unchanged bad file is
                    // not hashed again next launch.
                    cache[e.Path] = new CacheLine { Size = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Sha256 = sha };
                    if (!string.Equals(sha, e.Sha256, StringComparison.OrdinalIgnoreCase)) todo.Add(e);
                }
            }
            finally { SaveCache(cache); }

            // Nothing to download: the cache was already saved above, so returning here loses no
            // work.
            if (todo.Count == 0) return 0;
            long total = todo.Sum(e => e.Size), done = 0;
            var queue = new ConcurrentQueue<Entry>(todo);
            var failures = new ConcurrentBag<string>();
            var watch = Stopwatch.StartNew();
            try
            {
                // Four workers drain one queue, so a worker that finishes a small file takes the
                // next entry at once.
                await Task.WhenAll(Enumerable.Range(0, 4).Select(async _ =>
                {
                    Entry e;
                    while (queue.TryDequeue(out e))
                    {
                        // Cancellation is rethrown below rather than logged, so it ends every
                        // worker and no file is recorded as failed.
                        cancel.ThrowIfCancellationRequested();
                        try
                        {
                            await Download(filesUrl, e, n =>
                            {
                                // Interlocked because four workers report into the same counter;
                                // now is the running total across all of them.
                                long now = Interlocked.Add(ref done, n);
                                progress.Report(new Progress
                                {
                                    Text = Localization.F("Update.Downloading", now / 1048576, total / 1048576,
                                        now / Math.Max(1.0, watch.Elapsed.TotalSeconds) / 1048576),
                                    Done = now, Total = total,
                                });
                            }, cancel);
                            var written = new FileInfo(LocalPath(e.Path));
                            // The cache records the manifest hash for the new file, since Download
                            // only returns after that hash matched.
                            lock (cache) cache[e.Path] = new CacheLine { Size = written.Length, Ticks = written.LastWriteTimeUtc.Ticks, Sha256 = e.Sha256 };
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            Log.Write("Telechargement de " + e.Path + " : " + ex.Message);
                            failures.Add(e.Path);
                        }
                    }
                }));
            }
            finally { SaveCache(cache); } // the ones that did download are not downloaded again

            if (failures.Count > 0)
                throw new Exception(Localization.F("Update.Failures", failures.Count, failures.First()));
            return todo.Count;
        }

        private async Task Download(string filesUrl, Entry e, Action<long> onBytes, CancellationToken cancel, bool resume = true)
        {
            // Each path segment is escaped on its own so the "/" separators survive while spaces
            // and other characters do not break the URL.
            string url = filesUrl + "/" + string.Join("/", e.Path.Split('/').Select(Uri.EscapeDataString));
            string full = LocalPath(e.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // The download goes to a file of its own until the hash has been checked: a
            // file that fails verification must not take the name of the one it replaces.
            string part = full + ".part";
            // A .part left in place from an earlier launch is reused, as long as the
            // server answers the range request with partial content.
            long have = resume && File.Exists(part) ? new FileInfo(part).Length : 0;
            // A part as long as the whole file or longer cannot be continued, so it is discarded
            // and the request starts at byte zero.
            if (have >= e.Size) have = 0;
            long counted = 0;

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (have > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
            using (var response = await m_http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                response.EnsureSuccessStatusCode();
                // A 200 answer to a range request carries the whole body, so the existing part is
                // ignored and overwritten from the start.
                if (have > 0 && response.StatusCode != HttpStatusCode.PartialContent) have = 0; // server refused the resume

                using (SHA256 sha = SHA256.Create())
                {
                    var buffer = new byte[64 * 1024];
                    int n;
                    if (have > 0)
                    {
                        // Hash the part already there too, so as not to have to read the
                        // file back once it is complete.
                        using (var old = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
                        {
                            long left = have;
                            // Reads at most have bytes, so the hash covers exactly the prefix the
                            // server resumed after, even if the part grew.
                            while (left > 0 && (n = await old.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, left), cancel)) > 0)
                            { sha.TransformBlock(buffer, 0, n, null, 0); left -= n; }
                        }
                        // Counts the resumed bytes once, so the progress bar starts from where the
                        // part left off.
                        onBytes(have); counted += have;
                    }
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                        while ((n = await input.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0)
                        { sha.TransformBlock(buffer, 0, n, null, 0); await output.WriteAsync(buffer, 0, n, cancel); onBytes(n); counted += n; }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    if (!string.Equals(Hex(sha.Hash), e.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        // A part that fails the hash is not kept.
                        File.Delete(part);
                        // Takes back every byte this attempt reported, resumed part included, so
                        // the shared done counter only ever holds verified bytes.
                        onBytes(-counted);
                        // The resume is verified hash and all: if it corrupted the file it
                        // is not trusted a second time, and a whole file is re-downloaded.
                        if (have > 0) { await Download(filesUrl, e, onBytes, cancel, false); return; }
                        throw new Exception(Localization.T("Update.Corrupt"));
                    }
                }
            }
            // File.Move fails if the target exists.
            if (File.Exists(full)) File.Delete(full);
            File.Move(part, full);
        }

        /// <summary>The manifest names the files with "/"; this function turns them into
        /// local paths and refuses anything getting out of the client folder.</summary>
        private string LocalPath(string relative)
        {
            string p = Path.GetFullPath(Path.Combine(m_clientDir, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling such as "Client2" from passing as inside
            // "Client".
            if (!p.StartsWith(Path.GetFullPath(m_clientDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("chemin refusé : " + relative);
            return p;
        }

        /// <summary>SHA-256 of a file, in lowercase hexadecimal.</summary>
        public static string Sha256Of(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024))
                return Hex(sha.ComputeHash(input));
        }
        private static string Hex(byte[] b) { var s = new StringBuilder(b.Length * 2); foreach (byte x in b) s.Append(x.ToString("x2")); return s.ToString(); }

        // --- Hash cache ---

        private class CacheLine { public long Size { get; set; } public long Ticks { get; set; } public string Sha256 { get; set; } }
        private Dictionary<string, CacheLine> LoadCache()
        {
            // Any read or parse error falls through to an empty cache, which only means files get
            // hashed again.
            try { if (File.Exists(m_cachePath)) return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, CacheLine>>(File.ReadAllText(m_cachePath)) ?? new Dictionary<string, CacheLine>(); }
            catch (Exception) { } // a broken cache does not justify failing on launch
            return new Dictionary<string, CacheLine>();
        }
        private void SaveCache(Dictionary<string, CacheLine> cache)
        {
            // Locked with the same object the workers use, so serialization never runs while a
            // worker is adding a line.
            try { Directory.CreateDirectory(Settings.Folder); lock (cache) File.WriteAllText(m_cachePath, new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(cache)); }
            catch (Exception ex) { Log.Write("Cache des empreintes non ecrit : " + ex.Message); }
        }

        /// <summary>Replaces the launcher itself when the manifest offers a more recent
        /// one. Returns true when a new executable has been put in place, which asks
        /// for a restart.</summary>
        public static async Task<bool> SelfUpdate(Dictionary<string, object> manifest, string exe = null, bool restart = true)
        {
            object o;
            // A manifest without a launcher section, or with one of the wrong type, means no
            // self-update.
            if (!manifest.TryGetValue("launcher", out o) || !(o is Dictionary<string, object> launcher)) return false;
            System.Version remote, mine;
            if (!System.Version.TryParse(Convert.ToString(launcher["version"]), out remote) ||
                !System.Version.TryParse(Api.Version, out mine) || remote <= mine) return false;

            exe = exe ?? Process.GetCurrentProcess().MainModule.FileName;
            string dir = Path.GetDirectoryName(exe);
            string tmp = Path.Combine(dir, "SolarLauncher.new.exe");
            byte[] bytes;
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                bytes = await http.GetByteArrayAsync(Convert.ToString(launcher["url"]));
            using (SHA256 sha = SHA256.Create())
                if (!string.Equals(Hex(sha.ComputeHash(bytes)), Convert.ToString(launcher["sha256"]), StringComparison.OrdinalIgnoreCase))
                    throw new Exception(Localization.T("Update.SelfCorrupt"));
            File.WriteAllBytes(tmp, bytes);

            // A running .exe cannot be overwritten, but it can be renamed: the new one
            // then takes the vacated place.
            string old = Path.Combine(dir, "SolarLauncher.old.exe");
            // Clears the previous run's backup, because the rename below fails if its target
            // exists.
            if (File.Exists(old)) File.Delete(old);
            // Order matters: the running file moves away first, and only then can the new one take
            // its name.
            File.Move(exe, old);
            File.Move(tmp, exe);
            Log.Write("Launcher mis a jour : " + mine + " -> " + remote);
            // The caller still has to exit this process; restart false lets a caller launch it
            // some other way.
            if (restart) Process.Start(exe);
            return true;
        }
    }
}
