/*
 * Fetches text and files over HTTP for the launcher. GetText reads a small body fully into memory
 * under a byte cap. Fetch streams a release file into a ".part" beside its target, asking for a
 * byte range when a partial file already exists, and renames it only after the on-disk length and
 * HashFile's SHA-256 match the values passed in. Copy does the streaming for Fetch: it enforces
 * the expected size, paces to LimitBytesPerSecond and reports Progress. LimitBytesPerSecond is
 * static and Copy rereads it on every chunk, so one setting governs every transfer, even one
 * already running.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Kingpin.Launcher
{
    /// <summary>
    /// Every download the launcher makes: manifests and news as text, release files into a
    /// ".part" that a later run resumes, kept to the download limit and checked against the
    /// signed size and SHA-256 before they take their name. Only addresses Api.HostAllowed takes.
    /// </summary>
    public static class Downloader
    {
        // 0 = no limit.
        public static long LimitBytesPerSecond;

        /// <summary>
        /// GetText and Fetch both build their requests here, so the timeouts and the refusal to
        /// follow redirects apply to both.
        /// </summary>
        private static HttpWebRequest Request(string url, bool fresh)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            // Redirects aren't followed, so a 3xx comes back as a non-200 status and is refused in
            // GetText and Fetch rather than leading to an address HostAllowed never saw.
            req.AllowAutoRedirect = false;
            // Timeout bounds the wait for the response, and ReadWriteTimeout bounds each read of
            // the body, both at 30 seconds.
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            req.UserAgent = "KingpinLegacyLauncher/" + Config.LauncherVersion;
            if (fresh)
            {
                // Past any proxy or edge cache: a stale manifest would hide an update.
                req.Headers["Cache-Control"] = "no-cache";
                req.Headers["Pragma"] = "no-cache";
            }
            return req;
        }

        /// <summary>The body as UTF-8, or null with the reason in why.</summary>
        public static string GetText(string url, int maxBytes, out string why, bool fresh)
        {
            // why starts empty, so a successful call hands back "" rather than leaving it unset.
            why = "";
            if (!Api.HostAllowed(url)) { why = "address refused"; return null; }
            try
            {
                using (var resp = (HttpWebResponse)Request(url, fresh).GetResponse())
                {
                    if ((int)resp.StatusCode != 200) { why = "HTTP " + (int)resp.StatusCode; return null; }
                    using (Stream s = resp.GetResponseStream())
                    using (var body = new MemoryStream())
                    {
                        var buf = new byte[65536];
                        int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            body.Write(buf, 0, n);
                            // Checked after each write, so the total can pass maxBytes by up to
                            // one read before the call stops; with maxBytes 100000 and full
                            // 65536-byte reads it fails on the second read.
                            if (body.Length > maxBytes) { why = "too big"; return null; }
                        }
                        return Encoding.UTF8.GetString(body.ToArray());
                    }
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                // GetResponse throws for error statuses such as 404; the code is taken from the
                // attached response, which is disposed here. Failures with no response, such as
                // timeouts, fall to the general catch and report the exception's message.
                using (var r = (HttpWebResponse)e.Response) why = "HTTP " + (int)r.StatusCode;
                return null;
            }
            catch (Exception e) { why = e.Message; return null; }
        }

        /// <summary>
        /// Downloads url into path + ".part", resuming a part an earlier run left, and moves it to
        /// path once its size and SHA-256 are the signed ones. A mismatch drops the part and throws.
        /// </summary>
        public static void Fetch(string url, string path, long size, string sha256, Action<Progress> progress, CancellationToken cancel)
        {
            if (!Api.HostAllowed(url)) throw new IOException("download address refused: " + url);
            string part = path + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A part longer than the expected size can't be a prefix of the right file, so it is
            // deleted and the download starts from zero.
            if (have > size) { File.Delete(part); have = 0; }

            // When the part already has the full size, no request is made and the existing part
            // goes straight to verification.
            if (have < size)
            {
                HttpWebRequest req = Request(url, false);
                // Asks only for the bytes from have onward; a 40 MB part of a 100 MB file requests
                // the remaining 60 MB.
                if (have > 0) req.AddRange(have);
                try
                {
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        int status = (int)resp.StatusCode;
                        if (status != 200 && status != 206) throw new IOException("HTTP " + status);
                        // A 200 means the server ignored the range and is sending the whole file,
                        // so have resets and the part is recreated rather than appended to.
                        if (status == 200) have = 0;    // the server started over
                        else Log.Info("resuming " + Path.GetFileName(path) + " at " + Size(have));
                        using (Stream input = resp.GetResponseStream())
                        using (var output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                            Copy(input, output, have, size, progress, cancel);
                    }
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    using (var r = (HttpWebResponse)e.Response) throw new IOException("HTTP " + (int)r.StatusCode + " for " + Path.GetFileName(path), e);
                }
            }

            // Verification also runs when no request was made, so a full-size part with the wrong
            // content is deleted too and the next run starts over.
            if (new FileInfo(part).Length != size || HashFile(part, cancel) != sha256)
            {
                GameUpdater.TryDelete(part);
                throw new InvalidDataException(Path.GetFileName(path) + " doesn't match its signed size and SHA-256");
            }
            // The old file goes first because File.Move won't replace an existing target.
            GameUpdater.TryDelete(path);
            File.Move(part, path);
        }

        private static void Copy(Stream input, Stream output, long have, long size, Action<Progress> progress, CancellationToken cancel)
        {
            var buf = new byte[65536];
            var clock = Stopwatch.StartNew();
            // reported starts at -1000 so the first chunk passes the 200 ms test and is reported
            // at once.
            long got = 0, reported = -1000;
            int n;
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                if ((n = input.Read(buf, 0, buf.Length)) <= 0) break;
                // have + got is the size the part will reach, so a server sending more than the
                // manifest size fails before the excess is written.
                if (have + got + n > size) throw new InvalidDataException("more bytes than the manifest says");
                output.Write(buf, 0, n);
                got += n;

                long limit = LimitBytesPerSecond;
                if (limit > 0)
                {
                    // At limit bytes per second, got bytes should take got*1000/limit ms, and the
                    // loop waits for any surplus. With a limit of 1,000,000 and 655,360 bytes
                    // after 300 ms, due is 355 ms. Each wait is capped at 2 s and ends early on
                    // cancellation.
                    long due = got * 1000 / limit - clock.ElapsedMilliseconds;
                    if (due > 0) cancel.WaitHandle.WaitOne((int)Math.Min(due, 2000));
                }
                // Reports at most every 200 ms, and always on the last chunk so the display
                // reaches the full size.
                if (progress != null && (clock.ElapsedMilliseconds - reported >= 200 || have + got == size))
                {
                    reported = clock.ElapsedMilliseconds;
                    // Speed counts only this session's bytes over its own time; the 0.001 s floor
                    // avoids dividing by zero on an instant first chunk.
                    double speed = got / Math.Max(0.001, clock.Elapsed.TotalSeconds);
                    progress(new Progress { Done = have + got, Total = size, Speed = speed, SecondsLeft = speed > 0 ? (size - have - got) / speed : -1 });
                }
            }
        }

        /// <summary>"243 MB", for the UI.</summary>
        public static string Size(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int u = 0;
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            // Above bytes, values under 10 get one decimal: 5,000,000 bytes is 4.77 MB and shows
            // as "4.8 MB", while 254,803,968 shows as "243 MB".
            return v.ToString(u > 0 && v < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + " " + units[u];
        }

        public static string Hex(byte[] bytes) { return Chunker.Hex(bytes); }

        public static string HashFile(string path, CancellationToken cancel)
        {
            // Reads in 1 MiB blocks and checks for cancellation between blocks; FileShare.Read
            // still lets other readers open the file.
            using (SHA256 sha = SHA256.Create())
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                var buf = new byte[1 << 20];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    sha.TransformBlock(buf, 0, n, null, 0);
                }
                // The empty final block closes the hash after every byte has gone through
                // TransformBlock, so sha.Hash is ready.
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }
    }
}
