using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Kingpin.Launcher;
using Xunit;

// Config.DevMode, Api.Base and the manifest addresses are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kingpin.Launcher.Tests
{
    public static class Temp
    {
        /// <summary>
        /// Every folder lives under one directory named after the process id, so runs in separate
        /// processes do not collide and one delete clears the lot.
        /// </summary>
        private static readonly string Top = Path.Combine(Path.GetTempPath(), "kl-tests-" + Process.GetCurrentProcess().Id);

        /// <summary>
        /// Deleting on process exit removes everything made through Dir, including folders still in
        /// use by a failed test.
        /// </summary>
        static Temp() { AppDomain.CurrentDomain.ProcessExit += (s, e) => GameUpdater.DeleteDir(Top); }

        public static string Dir(string name)
        {
            // Eight hex characters of a GUID make repeated names like "session" unique, for
            // example "session-1a2b3c4d".
            string dir = Path.Combine(Top, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static Install NewInstall() { return new Install { Root = Dir("install"), Profile = "test" }; }

        // A game folder as the release has it: the exe and its data folder.
        public static Install WithGame(Install install, string version)
        {
            Directory.CreateDirectory(install.GameDir);
            File.WriteAllText(install.GameExePath, "exe");
            // An empty version writes no Installed record, giving a game folder with an exe but no
            // version.
            if (version.Length > 0) new Installed { Version = version }.Write(install.GameDir);
            return install;
        }
    }

    /// <summary>The stand-in server (stubs/standin.py) with release 0.30.10 published, and DEV mode pointed at it.</summary>
    public sealed class StandIn : IDisposable
    {
        public const string Version = "0.30.10", ZipName = "KingpinLegacy-0.30.10.zip";
        public readonly string Root, Url, ZipPath;
        private readonly Process _server;

        public StandIn()
        {
            string script = FindScript();
            Root = Temp.Dir("standin");
            int port;
            // Listening on port 0 makes the OS choose a free port; the listener is stopped
            // straight away so the server can bind to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;

            string game = Path.Combine(Root, "game");
            Directory.CreateDirectory(Path.Combine(game, "Kingpin Legacy_Data"));
            File.WriteAllText(Path.Combine(game, "Kingpin Legacy.exe"), "the game");
            // 300 KiB of random bytes from a fixed seed of 7 give a release zip of the same
            // content on every run.
            var data = new byte[300 * 1024];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(Path.Combine(game, "Kingpin Legacy_Data", "data.bin"), data);
            string news = Path.Combine(Root, "news.json");
            File.WriteAllText(news, "{\"items\":[{\"date\":\"2026-12-01\",\"tag\":\"Update\",\"title\":\"Harbour opens\",\"title_de\":\"Der Hafen öffnet\",\"url\":\"https://game-site.example/news/1\"}]}");

            Run(script, "publish --root \"" + Root + "\" --server " + Url + " --game \"" + game + "\" --version " + Version
                + " --min-version 0.30.5 --launcher \"" + typeof(Install).Assembly.Location + "\" --launcher-version 1.4.0 --news \"" + news + "\"").WaitForExit();
            ZipPath = Path.Combine(Root, "files", ZipName);
            if (!File.Exists(ZipPath)) throw new InvalidOperationException("the stand-in published nothing");
            _server = Run(script, "serve --root \"" + Root + "\" --port " + port);
            // Tries to connect up to 101 times, 100 ms apart, which is about ten seconds; on the
            // last failure the filter no longer matches and the SocketException propagates.
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) when (i < 100) { System.Threading.Thread.Sleep(100); }
            }
            // Pointing the launcher at the server comes last, once the server answers.
            Config.LoadDevOverride(Root);
        }

        private static string FindScript()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string script = Path.Combine(dir.FullName, "stubs", "standin.py");
                if (File.Exists(script)) return script;
            }
            throw new FileNotFoundException("stubs/standin.py");
        }

        private static Process Run(string script, string args)
        {
            return Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + args) { UseShellExecute = false });
        }

        public string ServerKey { get { return File.ReadAllText(Path.Combine(Root, "server-key.txt")).Trim(); } }

        // The code the real server would email.
        public string CodeFor(string email)
        {
            // The last match is taken, so after several code requests for one email the newest
            // code is used.
            var found = Regex.Matches(File.ReadAllText(Path.Combine(Root, "standin.log")), "sign-in code for " + Regex.Escape(email) + ": ([0-9]{6})");
            return found[found.Count - 1].Groups[1].Value;
        }

        public Account SignIn(string email)
        {
            // Every sign-in gets its own session file in a fresh folder, so accounts never share
            // tokens.
            var account = new Account(Path.Combine(Temp.Dir("session"), "session-test.dat"));
            account.RequestCode(email);
            Assert.True(Json.Bool(account.VerifyCode(email, CodeFor(email)), "ok"));
            return account;
        }

        // Only a test marks an order paid.
        public void Pay(string sessionId)
        {
            var req = (HttpWebRequest)WebRequest.Create(Url + "/stub/orders/" + sessionId + "/paid");
            req.Method = "POST";
            req.ContentLength = 0;
            using (req.GetResponse()) { }
        }

        public void Dispose()
        {
            // Killing a server that has already exited throws, and that error is ignored.
            try { _server.Kill(); } catch (Exception) { }
        }
    }

    [CollectionDefinition("stand-in")]
    public sealed class StandInCollection : ICollectionFixture<StandIn> { }
}
