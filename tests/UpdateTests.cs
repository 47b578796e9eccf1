/*
 * Checks the launcher's update path: signed manifest reading and its refusal messages, per-file
 * patch manifests, DEV-mode configuration, the game's update state, news caching, and downloads
 * with resume, hash checks, address checks and a speed limit. ManifestTests signs payloads with an
 * RSA key made in the process and feeds them through UpdateManifest.TryRead and Patcher.TryRead
 * under a policy that trusts only that key. ReleaseTests use the shared StandIn server and
 * temporarily repoint process-wide settings such as Config.GameManifestUrl, Config.NewsUrl and
 * Downloader.LimitBytesPerSecond at addresses that fail, putting them back in finally blocks so
 * later tests see the server again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Drarozo.Net;
using Kingpin.Launcher;
using Xunit;

namespace Kingpin.Launcher.Tests
{
    // Signed manifests, read with a key made here.
    public class ManifestTests
    {
        /// <summary>
        /// A 2048-bit key is generated for each test process; only its public half is handed to the
        /// policy.
        /// </summary>
        private static readonly RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider(2048);
        private static readonly UpdateKey Key = new UpdateKey { Id = "t1", PublicKeyXml = Rsa.ToXmlString(false) };

        /// <summary>
        /// Wraps a payload in the signed envelope: format 1, a key id, the payload bytes in base64
        /// and an RSA SHA-256 PKCS#1 signature over those same bytes.
        /// </summary>
        private static string Envelope(string payload, string keyId = "t1")
        {
            byte[] p = Encoding.UTF8.GetBytes(payload);
            return Json.Write(new Dictionary<string, object>
            {
                { "format", 1 }, { "key", keyId }, { "payload", Convert.ToBase64String(p) },
                { "sig", Convert.ToBase64String(Rsa.SignData(p, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) }
            });
        }

        private static UpdatePolicy Policy()
        {
            // The release policy is taken as it is except for its keys, so origin, size and format
            // rules stay the release ones.
            UpdatePolicy p = UpdatePolicy.Release();
            p.Keys = new[] { Key };
            return p;
        }

        private static Dictionary<string, object> Good()
        {
            return new Dictionary<string, object>
            {
                { "product", "kingpin-legacy" }, { "platform", "windows" }, { "version", "0.30.10" },
                { "file", "KingpinLegacy-0.30.10.zip" }, { "url", "https://play.game.example/files/KingpinLegacy-0.30.10.zip" },
                { "size", 1000 }, { "sha256", new string('a', 64) }, { "min_version", "0.30.5" }
            };
        }

        /// <summary>
        /// Returns null when the changed manifest is accepted and the reason text when it is
        /// refused; the optional action adjusts the policy before reading.
        /// </summary>
        private static string Refusal(Action<Dictionary<string, object>> change, Action<UpdatePolicy> policy = null, string keyId = "t1")
        {
            var m = Good();
            change(m);
            UpdatePolicy p = Policy();
            policy?.Invoke(p);
            UpdateManifest read;
            string error;
            return UpdateManifest.TryRead(Envelope(Json.Write(m), keyId), p, out read, out error) ? null : error;
        }

        [Fact]
        public void A_signed_release_manifest_is_read()
        {
            UpdateManifest m;
            string error;
            Assert.True(UpdateManifest.TryRead(Envelope(Json.Write(Good())), Policy(), out m, out error), error);
            Assert.Equal("0.30.10", m.Version);
            Assert.Equal(1000, m.Size);
        }

        [Fact]
        public void Manifests_are_refused_with_the_reason()
        {
            // The payload is replaced by one with size 9000 while the old signature stays, so only
            // the signature check can reject it.
            string bigger = Envelope(Json.Write(Good())).Replace(Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(Good()))),
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(Good()).Replace("1000", "9000"))));
            UpdateManifest m;
            string error;
            Assert.False(UpdateManifest.TryRead(bigger, Policy(), out m, out error));
            Assert.Equal("bad signature", error);

            // A key id the policy doesn't list is refused before anything in the payload is
            // examined.
            Assert.StartsWith("unknown signing key", Refusal(x => { }, null, "someone"));
            Assert.StartsWith("wrong product", Refusal(x => x["product"] = "another-game"));
            Assert.StartsWith("wrong platform", Refusal(x => x["platform"] = "windows-launcher"));
            Assert.StartsWith("url not allowed", Refusal(x => x["url"] = "https://cdn.other.example/files/KingpinLegacy-0.30.10.zip"));
            // The allowed host over plain http is refused just like a foreign host.
            Assert.StartsWith("url not allowed", Refusal(x => x["url"] = "http://play.game.example/files/KingpinLegacy-0.30.10.zip"));
            Action<Dictionary<string, object>> loopback = x => x["url"] = "http://127.0.0.1:8080/files/KingpinLegacy-0.30.10.zip";
            // Listing a loopback http origin is not enough; the policy also has to set
            // AllowLoopbackHttp.
            Assert.StartsWith("url not allowed", Refusal(loopback, p => p.Origins = new[] { "http://127.0.0.1:8080" }));
            Assert.Null(Refusal(loopback, p => { p.Origins = new[] { "http://127.0.0.1:8080" }; p.AllowLoopbackHttp = true; }));
            Assert.StartsWith("bad size", Refusal(x => x["size"] = 0));
            // With MaxBytes at 1000, a size of 1000 passes (Good) and 1001 is refused; zero is
            // refused too.
            Assert.StartsWith("bad size", Refusal(x => x["size"] = 1001, p => p.MaxBytes = 1000));
            // Uppercase hex is refused even though it is 64 characters long.
            Assert.StartsWith("bad sha256", Refusal(x => x["sha256"] = new string('A', 64)));
            Assert.StartsWith("file isn't the url's name", Refusal(x => x["file"] = "Other.zip"));
            Assert.StartsWith("bad version", Refusal(x => x["version"] = "0.30.x"));
        }

        /// <summary>
        /// Builds a one-blob patch entry whose raw and gzip sizes and hashes match the text
        /// exactly.
        /// </summary>
        private static PatchFile GameFile(string path, string text)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text);
            var gz = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed, and
            // disposing flushes the last compressed bytes before Length is read.
            using (var z = new GZipStream(gz, CompressionMode.Compress, true)) z.Write(raw, 0, raw.Length);
            string sha = Chunker.Sha(raw, 0, raw.Length);
            return new PatchFile
            {
                Path = path, Size = raw.Length, Sha256 = sha,
                Blobs = { new PatchBlob { Sha256 = sha, Size = raw.Length, GzSize = gz.Length, GzSha256 = Chunker.Sha(gz.ToArray(), 0, (int)gz.Length) } }
            };
        }

        [Fact]
        public void A_signed_file_manifest_must_be_for_this_release_and_leave_player_files_alone()
        {
            var pm = new PatchManifest { Version = "0.30.10", Zip = "KingpinLegacy-0.30.10.zip", ZipSha256 = new string('b', 64) };
            pm.Files.Add(GameFile("Kingpin Legacy.exe", "exe"));
            pm.Files.Add(GameFile("Kingpin Legacy_Data/level0", "level"));
            var m = new UpdateManifest { Version = "0.30.10", File = pm.Zip, Sha256 = pm.ZipSha256 };
            PatchManifest read;
            string why;
            Assert.True(Patcher.TryRead(Envelope(pm.ToJson()), Policy(), m, out read, out why), why);
            Assert.Equal(2, read.Files.Count);

            // The file manifest itself still says 0.30.10; changing only the release manifest's
            // version has to cause the refusal.
            m.Version = "0.30.11";
            Assert.False(Patcher.TryRead(Envelope(pm.ToJson()), Policy(), m, out read, out why));
            Assert.StartsWith("file manifest is for another release", why);

            m.Version = "0.30.10";
            // Adding server.txt makes the whole file manifest fail, even though every other entry
            // is valid.
            pm.Files.Add(GameFile("server.txt", "https://elsewhere.example"));
            Assert.False(Patcher.TryRead(Envelope(pm.ToJson()), Policy(), m, out read, out why));
            Assert.Equal("file manifest names a player file", why);
        }
    }

    [Collection("stand-in")]
    public class ReleaseTests
    {
        private readonly StandIn _standIn;
        /// <summary>
        /// The tests expect nothing to be reachable at this loopback address, so requests to it
        /// fail.
        /// </summary>
        private static readonly string DeadUrl = "http://127.0.0.1:9/files/";

        public ReleaseTests(StandIn standIn) { _standIn = standIn; }

        [Fact]
        public void Dev_mode_comes_from_launcher_dev_txt_beside_the_exe()
        {
            // Loading from a folder with no dev file leaves the settings the StandIn constructor
            // applied.
            Config.LoadDevOverride(Temp.Dir("no-dev"));     // no file there: nothing changes
            Assert.True(Config.DevMode);
            Assert.Equal(Path.Combine(_standIn.Root, "launcher-dev.txt"), Config.DevFile);
            Assert.Equal(_standIn.Url, Api.Base);
            Assert.Equal(_standIn.ServerKey, Api.ServerKey);
            Assert.Equal(_standIn.Url + "/files/manifest-windows.json", Config.GameManifestUrl);
            Assert.Equal(_standIn.Url + "/files/news.json", Config.NewsUrl);
            UpdatePolicy p = Config.LauncherPolicy();
            Assert.Equal(new[] { _standIn.Url }, p.Origins);
            Assert.Equal("dev", p.Keys.Single().Id);
            Assert.True(Api.HostAllowed(_standIn.Url + "/v2/rpc/x"));
            Assert.False(Api.HostAllowed("http://files.other.example/x"));

            // The launcher's own release: read through its policy, and 1.4.0 is the newest.
            string why;
            UpdateManifest m;
            // The launcher manifest is fetched with a 64 KiB cap and has to pass the DEV policy,
            // which trusts only the "dev" key and the server's origin.
            Assert.True(UpdateManifest.TryRead(Downloader.GetText(Config.LauncherManifestUrl, 65536, out why, true), p, out m, out why), why);
            Assert.Equal(UpdateAction.None, m.ActionFor(Config.LauncherVersion));
        }

        [Fact]
        public void Check_decides_from_the_published_release_and_what_is_installed()
        {
            // Builds a fresh install holding a game of the given version and returns what Check
            // makes of it against the published 0.30.10 with a minimum of 0.30.5.
            Func<string, GameState> with = v => new GameUpdater(Temp.WithGame(Temp.NewInstall(), v)) { PatchUpdates = false }.Check();
            var none = new GameUpdater(Temp.NewInstall());
            Assert.Equal(GameState.NotInstalled, none.Check());
            // With nothing installed, the bytes to fetch are the whole published zip.
            Assert.Equal(new FileInfo(_standIn.ZipPath).Length, none.UpdateBytes);
            Assert.Equal(GameState.UpdateAvailable, with("0.30.9"));     // 0.30.10 is the newer
            Assert.Equal(GameState.Ready, with("0.30.10.0"));            // a missing part counts as 0
            Assert.Equal(GameState.UpdateRequired, with("0.30.4"));      // under the minimum
            Assert.Equal(GameState.UpdateRequired, with("0.31"));        // newer than published: rollback
            Assert.Equal(GameState.UpdateRequired, with(""));            // a game with no record

            string url = Config.GameManifestUrl;
            try
            {
                // With the manifest unreachable, a fresh install is Offline but an installed game
                // stays Ready and can still be played.
                Config.GameManifestUrl = DeadUrl + "manifest-windows.json";
                Assert.Equal(GameState.Offline, new GameUpdater(Temp.NewInstall()).Check());
                Assert.Equal(GameState.Ready, with("0.30.9"));
                // A manifest that is signed but refused is a failure, not Offline, and the reason
                // is kept in Error.
                Config.GameManifestUrl = Config.LauncherManifestUrl;     // signed, but for another platform
                var refused = new GameUpdater(Temp.NewInstall());
                Assert.Equal(GameState.Failed, refused.Check());
                Assert.StartsWith("manifest refused: wrong platform", refused.Error);
            }
            finally { Config.GameManifestUrl = url; }
        }

        [Fact]
        public void News_comes_fresh_then_from_its_cache_when_the_server_is_gone()
        {
            Install install = Temp.NewInstall();
            Directory.CreateDirectory(install.LauncherDir);
            Assert.Equal("Harbour opens", News.Load(install).Single().Title);
            string url = Config.NewsUrl;
            try
            {
                Config.NewsUrl = DeadUrl + "news.json";
                // The first load above must have written the cache into the launcher folder; this
                // second load reads it back.
                Assert.Equal("Harbour opens", News.Load(install).Single().Title);
            }
            finally { Config.NewsUrl = url; }
        }

        private string ZipUrl { get { return _standIn.Url + "/files/" + StandIn.ZipName; } }

        [Fact]
        public void Fetch_resumes_a_part_and_drops_one_that_does_not_add_up()
        {
            byte[] zip = File.ReadAllBytes(_standIn.ZipPath);
            string sha = Downloader.HashFile(_standIn.ZipPath, CancellationToken.None);
            string path = Path.Combine(Temp.Dir("dl"), StandIn.ZipName), part = path + ".part";

            // The bytes already there are kept and only the rest is asked for, so a wrong start spoils the whole.
            File.WriteAllBytes(part, new byte[1000]);
            Assert.Throws<InvalidDataException>(() => Downloader.Fetch(ZipUrl, path, zip.Length, sha, null, CancellationToken.None));
            Assert.False(File.Exists(part));

            // The first 100,000 real bytes are kept, so progress starts counting after them and
            // ends at the full length.
            File.WriteAllBytes(part, zip.Take(100000).ToArray());
            var seen = new List<Progress>();
            Downloader.Fetch(ZipUrl, path, zip.Length, sha, seen.Add, CancellationToken.None);
            Assert.Equal(zip, File.ReadAllBytes(path));
            Assert.False(File.Exists(part));
            Assert.All(seen, p => Assert.True(p.Done > 100000));
            Assert.Equal(zip.Length, seen.Last().Done);
        }

        [Fact]
        public void Fetch_refuses_a_wrong_sha256_and_an_address_the_launcher_may_not_use()
        {
            string path = Path.Combine(Temp.Dir("dl"), StandIn.ZipName);
            long size = new FileInfo(_standIn.ZipPath).Length;
            // A wrong hash leaves neither the target nor the part file behind.
            Assert.Throws<InvalidDataException>(() => Downloader.Fetch(ZipUrl, path, size, new string('0', 64), null, CancellationToken.None));
            Assert.False(File.Exists(path));
            Assert.False(File.Exists(path + ".part"));

            // An address outside the allowed hosts fails with an IOException before any part file
            // is created.
            Assert.Throws<IOException>(() => Downloader.Fetch("https://files.other.example/" + StandIn.ZipName, path, size, new string('0', 64), null, CancellationToken.None));
            Assert.False(File.Exists(path + ".part"));
            string why;
            Assert.Null(Downloader.GetText("https://files.other.example/news.json", 1000, out why, true));
            Assert.Equal("address refused", why);
            // A 10-byte cap is smaller than the news file, so the read stops with "too big".
            Assert.Null(Downloader.GetText(Config.NewsUrl, 10, out why, true));
            Assert.Equal("too big", why);
            Assert.Null(Downloader.GetText(_standIn.Url + "/files/nothing.json", 1000, out why, true));
            Assert.Equal("HTTP 404", why);
        }

        [Fact]
        public void Fetch_keeps_to_the_download_limit()
        {
            long size = new FileInfo(_standIn.ZipPath).Length;
            string sha = Downloader.HashFile(_standIn.ZipPath, CancellationToken.None);
            Downloader.LimitBytesPerSecond = 200 * 1024;
            try
            {
                var clock = Stopwatch.StartNew();
                Downloader.Fetch(ZipUrl, Path.Combine(Temp.Dir("dl"), StandIn.ZipName), size, sha, null, CancellationToken.None);
                // At 204,800 bytes per second the fetch has to take at least 0.8 × size ÷ 204,800
                // seconds; the 0.8 factor leaves room for timing slack.
                Assert.True(clock.Elapsed.TotalSeconds >= 0.8 * size / (200 * 1024), clock.Elapsed.ToString());
            }
            finally { Downloader.LimitBytesPerSecond = 0; }
        }
    }
}
