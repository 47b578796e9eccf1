/*
 * Describes one install on disk and the small files that record its state. Install derives every
 * folder, file, mutex and registry name from Root, Profile and an optional game-folder override,
 * so changing one of those moves all the names built from it. Settings reads and writes key=value
 * files: Installed uses it for the version record beside the game exe, and ToInstall turns saved
 * values back into an Install. Log appends to a file under a lock once To has named a folder, and
 * drops every line until then.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Kingpin.Launcher
{
    public enum GameState { Checking, NotInstalled, UpdateAvailable, UpdateRequired, Ready, Offline, Failed }

    /// <summary>How far a download, unpack or check has come. Speed and SecondsLeft are -1 when unknown.</summary>
    public sealed class Progress
    {
        /// <summary>
        /// Done and Total share one unit, so Done * 100 / Total gives the percent UiKit shows.
        /// </summary>
        public long Done;
        public long Total;
        public double Speed;
        public double SecondsLeft;
    }

    /// <summary>
    /// One install on disk: Root\Launcher holds the launcher, its settings and its logs,
    /// Root\Kingpin Legacy the game (unless it was moved), Root\Downloads the downloads.
    /// Per user, no administrator rights; the test profile lives apart from the real one.
    /// </summary>
    public sealed class Install
    {
        public string Root = "";
        public string Profile = "";
        public string GameDirOverride;

        /// <summary>
        /// Only the exact profile "test" counts; any other value, "" included, is a normal install.
        /// </summary>
        public bool IsTest { get { return Profile == "test"; } }
        public string DisplayName { get { return Config.ProductName + (IsTest ? " (Test)" : ""); } }

        public string LauncherDir { get { return Path.Combine(Root, "Launcher"); } }
        public string LauncherPath { get { return Path.Combine(LauncherDir, Config.LauncherExe); } }
        public string IniPath { get { return Path.Combine(LauncherDir, "launcher.ini"); } }
        public string LogDir { get { return Path.Combine(LauncherDir, "logs"); } }
        public string DownloadDir { get { return Path.Combine(Root, "Downloads"); } }
        public string GameDir
        {
            // An empty override counts as none, so the game falls back to the product folder under
            // Root.
            get { return string.IsNullOrEmpty(GameDirOverride) ? Path.Combine(Root, Config.ProductName) : GameDirOverride; }
        }
        public string GameExePath { get { return Path.Combine(GameDir, Config.GameExe); } }

        // One launcher per install: the root and the profile both make it another one.
        public string MutexName
        {
            get
            {
                using (var sha = SHA256.Create())
                {
                    // Root is made absolute, stripped of trailing backslashes and lowercased
                    // before hashing, so "C:\Games\" and "c:\games" give one name. The profile
                    // after "|" gives a test install at the same root a different name.
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(Root).TrimEnd('\\').ToLowerInvariant() + "|" + Profile));
                    // Keeps the first 16 characters of the hex digest.
                    return "KingpinLauncher-" + Downloader.Hex(h).Substring(0, 16);
                }
            }
        }

        public string RegistryKey { get { return @"Software\" + DisplayName + " Launcher"; } }
        /// <summary>
        /// The test profile gets its own Uninstall entry, so removing one install leaves the
        /// other's entry alone.
        /// </summary>
        public string UninstallKey { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\KingpinLegacy" + (IsTest ? "Test" : ""); } }
        public string RunValueName { get { return DisplayName; } }

        // Where Unity keeps this game's saves and Player.log.
        public static string SaveDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "AppData", "LocalLow", Config.Publisher, Config.ProductName);
            }
        }

        public static string DefaultRoot(bool test)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", Config.ProductName + (test ? " Test" : ""));
        }
    }

    /// <summary>A key=value file: launcher.ini, source.ini and the game folder's version record.</summary>
    public sealed class Settings
    {
        /// <summary>
        /// The ordinal comparer makes keys case-sensitive.
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);
        private string _path;

        public static Settings Load(string path)
        {
            var s = new Settings { _path = path };
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    // A line needs a key before "=", and lines starting with "#" are skipped. Keys
                    // and values are trimmed, and a repeated key keeps its last value; "a = b=c"
                    // gives key "a" and value "b=c".
                    if (eq > 0 && !line.StartsWith("#")) s._values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            return s;
        }

        public string Get(string key, string def)
        {
            string v;
            return _values.TryGetValue(key, out v) ? v : def;
        }

        public bool GetBool(string key, bool def)
        {
            string v = Get(key, "");
            // Only "1" reads as true; any other non-empty value, "true" included, reads as false.
            return v.Length == 0 ? def : v == "1";
        }

        public int GetInt(string key, int def)
        {
            int v;
            // A missing or non-numeric value gives def.
            return int.TryParse(Get(key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        /// <summary>
        /// Carriage returns are dropped and newlines become spaces so a value can't spill onto a
        /// second line of the file; null is stored as "".
        /// </summary>
        public void Set(string key, string value) { _values[key] = (value ?? "").Replace("\r", "").Replace("\n", " "); }
        public void Set(string key, bool value) { Set(key, value ? "1" : "0"); }
        public void Set(string key, int value) { Set(key, value.ToString(CultureInfo.InvariantCulture)); }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            // The whole file is rewritten from the dictionary, so comment lines that Load skipped
            // aren't kept.
            File.WriteAllLines(_path, _values.Select(kv => kv.Key + "=" + kv.Value), new UTF8Encoding(false));
        }

        // What Installer and MoveGame wrote back into an install.
        public Install ToInstall(string defaultRoot)
        {
            string dir = Get("game_dir", "");
            // Root falls back to defaultRoot when no "root" is saved, and an empty "game_dir"
            // means no override.
            return new Install { Root = Get("root", defaultRoot), Profile = Get("profile", ""), GameDirOverride = dir.Length > 0 ? dir : null };
        }
    }

    /// <summary>The version record in the game folder. Its .kl- name keeps it a launcher file.</summary>
    public sealed class Installed
    {
        public const string FileName = ".kl-version.txt";

        public string Version = "";
        public string File = "";
        public string Sha256 = "";

        // null: no game here; Version "": a game the launcher didn't install.
        public static Installed Read(string gameDir)
        {
            // The game exe decides whether a game is there; an exe with no record yields an
            // Installed whose fields are all "".
            if (!System.IO.File.Exists(Path.Combine(gameDir, Config.GameExe))) return null;
            Settings s = Settings.Load(Path.Combine(gameDir, FileName));
            return new Installed { Version = s.Get("version", ""), File = s.Get("file", ""), Sha256 = s.Get("sha256", "") };
        }

        public void Write(string dir)
        {
            // Loading first keeps any other keys in the record through the rewrite.
            Settings s = Settings.Load(Path.Combine(dir, FileName));
            s.Set("version", Version);
            s.Set("file", File);
            s.Set("sha256", Sha256);
            s.Save();
        }
    }

    /// <summary>The launcher's log: timestamped lines in launcher.log, once To has named the folder.</summary>
    public static class Log
    {
        private static readonly object Gate = new object();
        private static string _file;

        public static void To(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                // Write reads _file under the same lock, so a line never goes out while the path
                // is being set.
                lock (Gate) _file = Path.Combine(dir, "launcher.log");
            }
            catch (Exception) { }
        }

        public static void Info(string text) { Write("INFO", text); }
        public static void Warn(string text) { Write("WARN", text); }
        public static void Error(string text) { Write("ERROR", text); }

        private static void Write(string level, string text)
        {
            lock (Gate)
            {
                // Until To succeeds, every line is dropped.
                if (_file == null) return;
                try
                {
                    // Write errors are swallowed so logging never throws into its caller.
                    System.IO.File.AppendAllText(_file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        + " " + level + " " + text + "\r\n", new UTF8Encoding(false));
                }
                catch (Exception) { }
            }
        }
    }
}
