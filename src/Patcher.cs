/*
 * Updates an installed game piece by piece rather than from the whole release zip. TryFetch and
 * TryRead load the signed file manifest that sits next to the zip and bind it to that release.
 * Plan walks the game folder, using the hash record to skip rehashing, and sorts files into
 * unchanged and changed. It also maps every reusable piece by hash and lists the pieces still to
 * fetch. Download fills the blob store from that list, and Assemble rebuilds the full tree in a
 * stage folder from installed pieces or stored blobs. CacheInstalled turns the "hash size" map
 * that Assemble returns into the next hash record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Drarozo.Net;

namespace Kingpin.Launcher
{
    /// <summary>One file the game should end up with, and the blobs that make it.</summary>
    public sealed class PatchFile
    {
        /// <summary>
        /// Uses '/' separators; the code turns it into a backslash path under the game or stage
        /// root.
        /// </summary>
        public string Path = "";
        public long Size;
        public string Sha256 = "";
        /// <summary>
        /// Assemble writes these pieces in list order, so their concatenation must equal the whole
        /// file.
        /// </summary>
        public List<PatchBlob> Blobs = new List<PatchBlob>();
    }

    /// <summary>
    /// Sha256 names the piece everywhere: it is the key in the plan's dictionaries and the blob
    /// store file name. The Gz fields only check the compressed download.
    /// </summary>
    public sealed class PatchBlob
    {
        public string Sha256 = "";   // of the whole piece
        public long Size;             // of the whole piece
        public string GzSha256 = "";  // of the download
        public long GzSize;           // of the download
    }

    /// <summary>
    /// What a piece-by-piece update has to do: the files that are already right, the files
    /// to rebuild, the pieces to download, the pieces that can be reused from the installed
    /// copy, and the files on disk that the build no longer has.
    /// </summary>
    public sealed class PatchPlan
    {
        public UpdateManifest Zip;
        public PatchManifest Files;
        public string BaseUrl = "";                 // where the .zip lives; blobs/ is next to it
        public readonly List<PatchFile> Same = new List<PatchFile>();
        public readonly List<PatchFile> Changed = new List<PatchFile>();
        /// <summary>
        /// Keyed by piece hash, so a piece shared by several changed files is fetched once.
        /// </summary>
        public readonly Dictionary<string, PatchBlob> Download = new Dictionary<string, PatchBlob>(StringComparer.Ordinal);
        /// <summary>
        /// Piece hash to a byte range of the installed game holding the same bytes; the first range
        /// found for a hash is kept.
        /// </summary>
        public readonly Dictionary<string, LocalPiece> Local = new Dictionary<string, LocalPiece>(StringComparer.Ordinal);
        public readonly List<string> Removed = new List<string>();   // on disk, not in the build
        /// <summary>
        /// Sums compressed sizes, the same unit Download counts as progress.
        /// </summary>
        public long DownloadBytes { get { return Download.Values.Sum(b => b.GzSize); } }
        public long ChangedBytes { get { return Changed.Sum(f => f.Size); } }
        public string Summary()
        {
            return Same.Count + " file(s) unchanged, " + Changed.Count + " to update (" + Downloader.Size(ChangedBytes) + "), "
                 + Removed.Count + " removed; download " + Download.Count + " blob(s), " + Downloader.Size(DownloadBytes)
                 + " (" + Local.Count + " piece(s) reused from the installed copy)";
        }
    }

    /// <summary>
    /// Length is an int because ReadPiece reads the whole range into one array.
    /// </summary>
    public sealed class LocalPiece
    {
        public string File = "";
        public long Offset;
        public int Length;
    }

    public static class Patcher
    {
        /// <summary>How many blobs download at once.</summary>
        public static int Parallel = 4;

        /// <summary>
        /// The base is m.Url up to and including its last '/': "a/b/game.zip" gives "a/b/". A URL
        /// with no '/' gives an empty base.
        /// </summary>
        public static string ManifestUrlFor(UpdateManifest m, out string baseUrl)
        {
            baseUrl = m.Url.Substring(0, m.Url.LastIndexOf('/') + 1);
            string name = PatchManifest.NameFor(m.File);
            return name.Length == 0 ? "" : baseUrl + name;
        }

        /// <summary>
        /// baseUrl is set even when the fetch fails; an empty manifest name fails before any
        /// download.
        /// </summary>
        public static bool TryFetch(UpdateManifest m, UpdatePolicy policy, out PatchManifest pm, out string baseUrl, out string why)
        {
            pm = null;
            string url = ManifestUrlFor(m, out baseUrl);
            if (url.Length == 0) { why = "no file manifest name"; return false; }
            string text, whyHttp;
            text = Downloader.GetText(url, PatchManifest.MaxChars, out whyHttp, false);
            if (text == null) { why = "no file manifest (" + whyHttp + ")"; return false; }
            return TryRead(text, policy, m, out pm, out why);
        }

        /// <summary>Open a signed file manifest, and check who signed it.</summary>
        public static bool TryRead(string text, UpdatePolicy policy, UpdateManifest m, out PatchManifest pm, out string why)
        {
            pm = null;
            byte[] payload;
            // Checks the signature against the policy and hands back the signed payload bytes.
            if (!UpdateManifest.TryOpen(text, policy, out payload, out why)) return false;
            string json;
            // The throwing UTF-8 decoder rejects invalid byte sequences with an exception that
            // derives from ArgumentException.
            try { json = new System.Text.UTF8Encoding(false, true).GetString(payload); }
            catch (ArgumentException) { why = "payload isn't UTF-8"; return false; }
            if (!PatchManifest.TryParse(json, out pm, out why)) return false;
            // Version, zip name and zip hash must all equal the release manifest's, so a validly
            // signed manifest of another release is refused.
            if (pm.Version != m.Version || pm.Zip != m.File || pm.ZipSha256 != m.Sha256) {
                why = "file manifest is for another release (" + pm.Version + ")"; pm = null; return false;
            }
            // A manifest must name the game executable and at least one file under the data
            // folder.
            bool hasExe = pm.Files.Any(f => f.Path == Config.GameExe);
            bool hasData = pm.Files.Any(f => f.Path.StartsWith(Config.GameData + "/", StringComparison.Ordinal));
            if (!hasExe || !hasData) {
                why = "file manifest doesn't hold Kingpin Legacy.exe and Kingpin Legacy_Data"; pm = null; return false;
            }
            // Entries naming kept player files or ".kl-" files are refused, so assembly never
            // replaces them.
            if (pm.Files.Any(f => GameUpdater.KeepFiles.Contains(f.Path, StringComparer.OrdinalIgnoreCase)
                               || f.Path.StartsWith(".kl-", StringComparison.OrdinalIgnoreCase))) {
                why = "file manifest names a player file"; pm = null; return false;
            }
            return true;
        }

        /// <summary>A manifest path under root; anything that would land outside it is refused.</summary>
        static string Local(string root, string rel)
        {
            // GetFullPath resolves ".." segments before the prefix test. Root ends in '\', so for
            // root "C:\Game\" a path that resolves to "C:\Game2\x" is refused.
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', '\\')));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("unsafe path " + rel);
            return full;
        }

        static string Root(string dir)
        {
            // Normalises the folder and guarantees exactly one trailing backslash, which Local and
            // Plan's relative-path slicing both rely on.
            return Path.GetFullPath(dir).TrimEnd('\\') + "\\";
        }

        /// <summary>
        /// Decide what is already here and what still has to be downloaded. The game folder is
        /// walked once; a file whose size and write time match the record left by the previous
        /// pass is taken at its word, anything else is rehashed in full.
        /// </summary>
        public static PatchPlan Plan(string gameDir, UpdateManifest m, PatchManifest pm, string baseUrl,
                                     string blobDir, bool rehash, Action<Progress> progress, CancellationToken cancel)
        {
            PatchPlan plan = new PatchPlan { Zip = m, Files = pm, BaseUrl = baseUrl };
            string root = Root(gameDir);
            // With rehash set, the cache starts empty, so every file of the right size is hashed
            // in full.
            Dictionary<string, CacheEntry> cache = rehash ? new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase)
                                                          : ReadCache(gameDir);
            bool cacheChanged = false;
            // Progress advances by each manifest file's size, whether it was hashed, taken from
            // the cache or missing.
            long total = pm.TotalSize(), done = 0;
            // Holds backslash paths compared case-insensitively, the form used when matching files
            // found on disk.
            var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (PatchFile f in pm.Files) {
                cancel.ThrowIfCancellationRequested();
                expected.Add(f.Path.Replace('/', '\\'));
                string path = Local(root, f.Path);
                string have = null;
                FileInfo fi = new FileInfo(path);
                // Only a file of the manifest size is hashed; a missing or differently sized file
                // leaves have null and lands in Changed.
                if (fi.Exists && fi.Length == f.Size) {
                    string key = f.Path.Replace('/', '\\');
                    CacheEntry c;
                    // A record counts only if both size and UTC write ticks still match the file.
                    if (cache.TryGetValue(key, out c) && c.Size == fi.Length && c.Ticks == fi.LastWriteTimeUtc.Ticks)
                        have = c.Sha256;
                    else {
                        have = Downloader.HashFile(path, cancel);
                        // The new entry is kept in memory and written once, after the loop.
                        cache[key] = new CacheEntry { Sha256 = have, Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks };
                        cacheChanged = true;
                    }
                }
                done += f.Size;
                if (progress != null) progress(new Progress { Done = done, Total = total, Speed = -1, SecondsLeft = -1 });
                // Plain ordinal string comparison, so the manifest's hex must be in the same form
                // HashFile produces.
                if (have == f.Sha256) {
                    plan.Same.Add(f);
                    // a file that is already right serves the assembly as a piece too
                    if (f.Blobs.Count == 1 && f.Size <= int.MaxValue)
                        plan.Local[f.Sha256] = new LocalPiece { File = path, Offset = 0, Length = (int)f.Size };
                    continue;
                }
                plan.Changed.Add(f);
                // For a changed multi-piece file still on disk, the old content is split and each
                // piece's hash and position recorded, so pieces unchanged in the new build are
                // read back rather than downloaded. This also runs when the file's size differs.
                if (f.Blobs.Count > 1 && fi.Exists)
                {
                    // Read-only access with read sharing lets other readers keep the file open
                    // while it is split.
                    using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20)) {
                        long covered;
                        Chunker.Split(s, (buf, off, n, at) => {
                            cancel.ThrowIfCancellationRequested();
                            string sha = Chunker.Sha(buf, off, n);
                            if (!plan.Local.ContainsKey(sha)) plan.Local[sha] = new LocalPiece { File = path, Offset = at, Length = n };
                        }, out covered);
                    }
                }
            }
            // Entries for files that are no longer in the manifest stay in the record.
            if (cacheChanged) WriteCache(gameDir, cache);

            // Figure out what to fetch: one copy of each distinct piece, and only where the
            // assembly can't be served from disk or the blob store.
            foreach (PatchFile f in plan.Changed)
                foreach (PatchBlob b in f.Blobs) {
                    // Pieces servable from disk or already queued are skipped, which keeps one
                    // download per distinct piece.
                    if (plan.Local.ContainsKey(b.Sha256) || plan.Download.ContainsKey(b.Sha256)) continue;
                    // HaveBlob only compares size; ReadPiece rehashes the stored blob when it is
                    // used.
                    if (HaveBlob(blobDir, b)) continue;
                    plan.Download[b.Sha256] = b;
                }

            // Leftovers from older builds: files on disk that the build doesn't name, bar player files.
            if (Directory.Exists(gameDir))
                foreach (string path in Directory.GetFiles(gameDir, "*", SearchOption.AllDirectories)) {
                    // The path relative to the root, in the same backslash form as the entries of
                    // expected.
                    string rel = path.Substring(root.Length);
                    // The hash record and other ".kl-" files, as well as kept player files, are
                    // never listed. Plan only lists leftovers and deletes nothing.
                    if (expected.Contains(rel) || rel.StartsWith(".kl-", StringComparison.OrdinalIgnoreCase)
                        || GameUpdater.KeepFiles.Contains(rel, StringComparer.OrdinalIgnoreCase)) continue;
                    plan.Removed.Add(rel);
                }

            return plan;
        }

        /// <summary>
        /// Each blob is stored under its unpacked hash as a bare file name.
        /// </summary>
        static string BlobPath(string blobDir, string sha) { return Path.Combine(blobDir, sha); }

        static bool HaveBlob(string blobDir, PatchBlob b)
        {
            FileInfo fi = new FileInfo(BlobPath(blobDir, b.Sha256));
            // Size alone decides here; contents are verified when the blob is read.
            return fi.Exists && fi.Length == b.Size;
        }

        public static void Download(PatchPlan plan, string blobDir, Action<Progress> progress, CancellationToken cancel)
        {
            Directory.CreateDirectory(blobDir);
            // Largest compressed blobs are dequeued first.
            Queue<PatchBlob> queue = new Queue<PatchBlob>(plan.Download.Values.OrderByDescending(b => b.GzSize));
            long total = plan.DownloadBytes, done = 0;
            // Nothing to fetch: report a finished zero-byte transfer and start no threads.
            if (queue.Count == 0) { if (progress != null) progress(new Progress { Done = 0, Total = 0, Speed = -1, SecondsLeft = 0 }); return; }
            object gate = new object();
            Exception failed = null;
            Stopwatch clock = Stopwatch.StartNew();
            // Starting at -1000 lets the first report pass the 150 ms throttle at once.
            long lastReport = -1000;

            Action<bool> report = force => {
                long now = clock.ElapsedMilliseconds;
                // Limits reports to one per 150 ms unless forced.
                if (!force && now - Interlocked.Read(ref lastReport) < 150) return;
                Interlocked.Exchange(ref lastReport, now);
                long d = Interlocked.Read(ref done);
                // Average speed over the whole run, with at least 0.5 s as the divisor. For
                // example, 1 MB after 0.1 s reads as 2 MB/s rather than 10.
                double speed = d / Math.Max(0.5, clock.Elapsed.TotalSeconds);
                if (progress != null) progress(new Progress { Done = d, Total = total,
                    Speed = speed, SecondsLeft = speed > 1 ? (total - d) / speed : -1 });
            };

            // The linked source lets one worker's failure cancel the others' transfers without
            // touching the caller's token.
            using (CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                // Any byte-rate limit forces a single worker. Otherwise the count is min(Parallel,
                // blobs), at least 1; for example 4 and 2 give 2 threads.
                int n = Downloader.LimitBytesPerSecond > 0 ? 1 : Math.Max(1, Math.Min(Parallel, queue.Count));
                List<Thread> workers = Enumerable.Range(0, n).Select(_ => new Thread(() => {
                    for (;;) {
                        PatchBlob b;
                        // Dequeued under the lock, and no new blob is taken once any worker has
                        // failed.
                        lock (gate) { if (failed != null || queue.Count == 0) break; b = queue.Dequeue(); }
                        // The bytes of this blob already added to done, so each progress callback
                        // adds only its delta.
                        long seen = 0;
                        try {
                            string path = BlobPath(blobDir, b.Sha256), gz = path + ".gz";
                            Downloader.Fetch(plan.BaseUrl + "blobs/" + PatchManifest.BlobName(b.Sha256), gz, b.GzSize, b.GzSha256,
                                p => { long d = p.Done - seen; seen = p.Done; Interlocked.Add(ref done, d); report(false); },
                                stop.Token);
                            // Tops done up to the exact compressed size. If the last callback said
                            // 900 of 1000, this adds 100.
                            Interlocked.Add(ref done, b.GzSize - seen);
                            // Unpacking verifies the blob before the .gz is dropped; on a mismatch
                            // Unpack deletes both files itself.
                            Unpack(gz, path, b, stop.Token);
                            GameUpdater.TryDelete(gz);
                            report(false);
                        } catch (Exception ex) {
                            // Only the first error is kept; the cancellations it causes in other
                            // workers are not recorded over it.
                            lock (gate) { if (failed == null) failed = ex; }
                            try { stop.Cancel(); } catch (ObjectDisposedException) { }
                            break;
                        }
                    }
                }) { IsBackground = true, Name = "patch-download" }).ToList();
                workers.ForEach(t => t.Start()); workers.ForEach(t => t.Join());
                // A cancel from the caller wins over any worker error.
                cancel.ThrowIfCancellationRequested();
                // A cancellation the caller didn't ask for becomes an IOException, so it isn't
                // mistaken for the user stopping.
                if (failed is OperationCanceledException && !cancel.IsCancellationRequested) failed = new IOException("download stopped");
                if (failed != null) throw failed is OperationCanceledException ? failed
                    : new IOException("blob download failed: " + failed.Message, failed);
                // A final forced report, so the last numbers shown are the completed totals.
                report(true);
            }
        }

        /// <summary>Unpack one blob to its own file, checking it against its signed size and hash.</summary>
        static void Unpack(string gz, string raw, PatchBlob b, CancellationToken cancel)
        {
            // Output goes to a .tmp file first; the blob path is only filled after verification.
            string tmp = raw + ".tmp";
            using (SHA256 sha = SHA256.Create()) {
                long n = 0;
                using (GZipStream z = new GZipStream(new FileStream(gz, FileMode.Open, FileAccess.Read, FileShare.Read), CompressionMode.Decompress))
                using (FileStream o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    byte[] buf = new byte[1 << 20];
                    int k;
                    while ((k = z.Read(buf, 0, buf.Length)) > 0) {
                        cancel.ThrowIfCancellationRequested();
                        n += k;
                        // Stops at the first byte beyond the promised size, so an oversized stream
                        // can't fill the disk. n then exceeds Size and the check below fails.
                        if (n > b.Size) break;        // more bytes than the manifest promised - already wrong
                        o.Write(buf, 0, k);
                        sha.TransformBlock(buf, 0, k, null, 0);
                    }
                    sha.TransformFinalBlock(buf, 0, 0);
                }
                // On a size or hash mismatch both the partial output and the download are deleted,
                // so a later plan fetches the blob again.
                if (n != b.Size || Downloader.Hex(sha.Hash) != b.Sha256) {
                    GameUpdater.TryDelete(tmp); GameUpdater.TryDelete(gz);
                    throw new InvalidDataException("blob " + b.Sha256.Substring(0, 12) + " doesn't unpack to its signed bytes");
                }
            }
            // File.Move won't replace an existing file, so any earlier copy is removed first.
            GameUpdater.TryDelete(raw);       // a damaged blob from an interrupted run
            File.Move(tmp, raw);
        }

        /// <summary>
        /// Build the whole new tree in the stage folder. Unchanged files are copied from the game;
        /// changed ones are put together piece by piece, from the installed copy where it still
        /// matches and from the blob store otherwise, and checked against the manifest. Returns
        /// each file's hash and size.
        /// </summary>
        public static Dictionary<string, string> Assemble(PatchPlan plan, string gameDir, string blobDir, string stage,
                                                          Action<Progress> progress, CancellationToken cancel)
        {
            // Backslash path to "hash size", the form CacheInstalled parses.
            Dictionary<string, string> kept = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string root = Root(gameDir), froot = Root(stage);
            Directory.CreateDirectory(froot);
            long total = plan.Files.TotalSize(), done = 0;
            // Unchanged files add their whole size in one tick; changed ones advance piece by
            // piece.
            Action<long> tick = r => { done += r; if (progress != null) progress(new Progress { Done = done, Total = total, Speed = -1, SecondsLeft = -1 }); };

            // Matched by object identity; the plan's Changed entries are the same PatchFile
            // objects as the manifest's Files.
            HashSet<PatchFile> changed = new HashSet<PatchFile>(plan.Changed);
            foreach (PatchFile f in plan.Files.Files) {
                cancel.ThrowIfCancellationRequested();
                string key = f.Path.Replace('/', '\\');
                string path = Local(froot, f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (!changed.Contains(f)) {
                    // The copy won't overwrite, so the stage must not already hold the file. Only
                    // the size is rechecked; the hash comes from Plan's verification.
                    File.Copy(Local(root, f.Path), path, false);
                    if (new FileInfo(path).Length != f.Size) throw new IOException("copy of " + key + " has the wrong size");
                    kept[key] = f.Sha256 + " " + f.Size.ToString(CultureInfo.InvariantCulture); tick(f.Size);
                    continue;
                }
                using (SHA256 sha = SHA256.Create())
                using (FileStream o = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20)) {
                    foreach (PatchBlob b in f.Blobs) {
                        byte[] piece = ReadPiece(plan, blobDir, b);
                        o.Write(piece, 0, piece.Length);
                        sha.TransformBlock(piece, 0, piece.Length, null, 0);
                        tick(piece.Length);
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    // The whole assembled file must match the manifest's size and hash, whichever
                    // source each piece came from.
                    if (o.Length != f.Size || Downloader.Hex(sha.Hash) != f.Sha256)
                        throw new InvalidDataException(key + " doesn't match the signed file manifest after patching");
                }
                kept[key] = f.Sha256 + " " + f.Size.ToString(CultureInfo.InvariantCulture);
            }
            return kept;
        }

        static byte[] ReadPiece(PatchPlan plan, string blobDir, PatchBlob b)
        {
            // Each piece is read whole into one array, so larger pieces are refused.
            if (b.Size > int.MaxValue) throw new InvalidDataException("blob too big");
            LocalPiece lp;
            // The installed range is reread and rehashed, since the file may have changed after
            // Plan. A short read, a hash mismatch or an IOException falls back to the blob store
            // with a warning.
            if (plan.Local.TryGetValue(b.Sha256, out lp) && lp.Length == b.Size) {
                try {
                    byte[] buf = new byte[lp.Length];
                    using (FileStream s = new FileStream(lp.File, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                        s.Position = lp.Offset;
                        int o = 0, k;
                        while (o < buf.Length && (k = s.Read(buf, o, buf.Length - o)) > 0) o += k;
                        if (o == buf.Length && Chunker.Sha(buf, 0, buf.Length) == b.Sha256) return buf;
                    }
                } catch (IOException) { }
                Log.Warn("installed piece of " + Path.GetFileName(lp.File) + " changed; using the downloaded blob");
            }
            string path = BlobPath(blobDir, b.Sha256);
            if (!File.Exists(path)) throw new InvalidDataException("blob " + b.Sha256.Substring(0, 12) + " is missing");
            byte[] raw = File.ReadAllBytes(path);
            // A damaged blob is deleted, so the next plan's size check finds it missing and queues
            // a fresh download.
            if (raw.Length != b.Size || Chunker.Sha(raw, 0, raw.Length) != b.Sha256) {
                GameUpdater.TryDelete(path);
                throw new InvalidDataException("blob " + b.Sha256.Substring(0, 12) + " is damaged");
            }
            return raw;
        }

        /// <summary>
        /// Ticks holds the file's LastWriteTimeUtc ticks at the time it was hashed.
        /// </summary>
        public struct CacheEntry { public string Sha256; public long Size; public long Ticks; }

        /// <summary>The game folder's hash record.</summary>
        public const string HashCacheName = ".kl-hashes.txt";

        /// <summary>
        /// Each line reads "hash size ticks path". The split is capped at four parts so paths may
        /// hold spaces. Malformed lines are skipped, and any read error yields an empty record,
        /// which forces full rehashing.
        /// </summary>
        public static Dictionary<string, CacheEntry> ReadCache(string gameDir)
        {
            Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            try {
                string file = Path.Combine(gameDir, HashCacheName);
                if (!File.Exists(file)) return cache;
                foreach (string line in File.ReadAllLines(file)) {
                    string[] p = line.Split(new[] { ' ' }, 4);
                    long n, t;
                    if (p.Length == 4 && p[0].Length == 64 && long.TryParse(p[1], out n) && long.TryParse(p[2], out t))
                        cache[p[3]] = new CacheEntry { Sha256 = p[0], Size = n, Ticks = t };
                }
            } catch (Exception ex) { Log.Warn("hash cache unreadable: " + ex.Message); cache.Clear(); }
            return cache;
        }

        public static void WriteCache(string gameDir, Dictionary<string, CacheEntry> cache)
        {
            try {
                StringBuilder text = new StringBuilder();
                // Sorted by path for stable output, and written with CRLF line ends.
                foreach (KeyValuePair<string, CacheEntry> kv in cache.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                    text.Append(kv.Value.Sha256).Append(' ').Append(kv.Value.Size).Append(' ').Append(kv.Value.Ticks)
                        .Append(' ').Append(kv.Key).Append("\r\n");
                // Written to a temp file, then moved into place; the old file is deleted first
                // because Move won't replace it. A failure is only logged.
                string file = Path.Combine(gameDir, HashCacheName), tmp = file + ".tmp";
                File.WriteAllText(tmp, text.ToString(), new System.Text.UTF8Encoding(false));
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
            } catch (Exception ex) { Log.Warn("hash cache not written: " + ex.Message); }
        }

        /// <summary>
        /// Record the hashes of a freshly installed tree, together with each file's current size
        /// and write time, so the next plan can take them at their word.
        /// </summary>
        public static void CacheInstalled(string gameDir, IDictionary<string, string> files)
        {
            // Built from scratch, so entries from the previous record are dropped.
            Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> kv in files) {
                FileInfo fi = new FileInfo(Path.Combine(gameDir, kv.Key));
                // The value must be "hash size" with a 64-character hash, so the space sits at
                // index 64.
                int sep = kv.Value.IndexOf(' ');
                long size;
                // Files absent from gameDir or of another size get no entry. Ticks are read now,
                // so the files must already be in their final place.
                if (fi.Exists && sep == 64 && long.TryParse(kv.Value.Substring(65), out size) && fi.Length == size)
                    cache[kv.Key] = new CacheEntry { Sha256 = kv.Value.Substring(0, 64), Size = size, Ticks = fi.LastWriteTimeUtc.Ticks };
            }
            // Replaces the record on disk with exactly these entries.
            WriteCache(gameDir, cache);
        }
    }
}
