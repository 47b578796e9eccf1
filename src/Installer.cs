using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace Kingpin.Launcher {
    // Install, shortcuts and Add/Remove Programs entry, plus every piece of the
    // uninstaller. All of it is per-user (HKCU): nothing needs administrator rights,
    // so a test account can install and later remove the game on its own.
    public static class Installer {
        static string StartMenuDir {
            // Combining with an empty string yields the Programs folder itself.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ""); }
        }

        // One place names the shortcut so install, uninstall and "present?" agree.
        static string ShortcutName(Install i) { return i.DisplayName + ".lnk"; }
        public static string StartMenuShortcut(Install i) { return Path.Combine(StartMenuDir, ShortcutName(i)); }
        public static string DesktopShortcut(Install i) {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName(i));
        }

        // Copies this running executable into the launcher folder of this install,
        // writes the settings file, and registers the uninstaller.
        public static Settings InstallLauncher(Install install, bool desktopShortcut, string language) {
            Directory.CreateDirectory(install.LauncherDir);
            Directory.CreateDirectory(install.DownloadDir);

            // When the launcher already runs from its install location there is nothing to copy,
            // and copying a file onto itself would fail.
            string self = Process.GetCurrentProcess().MainModule.FileName;
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(install.LauncherPath),
                    StringComparison.OrdinalIgnoreCase)) {
                CopyWithRetry(self, install.LauncherPath);
                // A test install carries its own dev flag next to the launcher, so the
                // running copy knows it is a test before the game is even fetched.
                if (Config.DevMode && File.Exists(Config.DevFile))
                    File.Copy(Config.DevFile, Path.Combine(install.LauncherDir, "launcher-dev.txt"), true);
            }

            var s = Settings.Load(install.IniPath);
            // root and profile always follow this install. language, on_play and auto_update are
            // filled in only when empty, so a reinstall keeps what the user chose.
            // desktop_shortcut always takes the new choice.
            s.Set("root", install.Root);
            s.Set("profile", install.Profile);
            if (s.Get("language", "").Length == 0) s.Set("language", language);
            if (s.Get("on_play", "").Length == 0) s.Set("on_play", "minimize");
            if (s.Get("auto_update", "").Length == 0) s.Set("auto_update", true);
            s.Set("desktop_shortcut", desktopShortcut);
            s.Save();

            Log.To(install.LogDir);
            Log.Info("launcher " + Config.LauncherVersion + " installed to " + install.LauncherDir
                + (install.IsTest ? " (TEST profile)" : ""));

            MakeShortcut(StartMenuShortcut(install), install.LauncherPath, install.LauncherDir,
                install.DisplayName);
            if (desktopShortcut)
                MakeShortcut(DesktopShortcut(install), install.LauncherPath, install.LauncherDir,
                    install.DisplayName);

            // An empty game version makes the entry show the launcher version until a game is
            // installed.
            WriteUninstallEntry(install, "");

            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(install.RegistryKey)) {
                k.SetValue("InstallRoot", install.Root);
                k.SetValue("LauncherPath", install.LauncherPath);
                k.SetValue("LauncherVersion", Config.LauncherVersion);
            }
            return s;
        }

        static void CopyWithRetry(string from, string to) {
            // The target may still be locked by a launcher that is exiting, so retry a while.
            for (int i = 0; ; i++) {
                try { File.Copy(from, to, true); return; }
                catch (IOException) when (i < 20) { Thread.Sleep(300); }
            }
        }

        public static void WriteUninstallEntry(Install install, string gameVersion) {
            try {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(install.UninstallKey)) {
                    k.SetValue("DisplayName", install.DisplayName);
                    k.SetValue("DisplayIcon", install.LauncherPath + ",0");
                    k.SetValue("DisplayVersion", gameVersion.Length > 0 ? gameVersion : Config.LauncherVersion);
                    k.SetValue("Publisher", Config.Publisher);
                    k.SetValue("InstallLocation", install.Root);
                    k.SetValue("UninstallString", "\"" + install.LauncherPath + "\" --uninstall");
                    k.SetValue("URLInfoAbout", "https://www.game-home.example/");
                    k.SetValue("HelpLink", "https://www.game-home.example/support.html");
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is a DWORD in KiB, so it is clamped to int.MaxValue.
                    long kb = FolderSize(install.Root) / 1024;
                    k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kb), RegistryValueKind.DWord);
                    k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                }
            } catch (Exception ex) { Log.Warn("uninstall entry: " + ex.Message); }
        }

        static long FolderSize(string dir) {
            long n = 0;
            try { foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) n += new FileInfo(f).Length; }
            catch (Exception) { }
            return n;
        }

        // A .lnk via WScript.Shell COM: no extra dependency.
        public static void MakeShortcut(string lnk, string target, string workDir, string description) {
            // Any failure is only logged, so a missing shortcut never stops an install.
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object sc = null;
                try {
                    sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null,
                        shell, new object[] { lnk });
                    Type st = sc.GetType();
                    st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
                    st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
                    st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { description });
                    st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                    st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                } finally {
                    // Both COM objects are released even when one of the calls fails.
                    if (sc != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                }
                Log.Info("shortcut " + lnk);
            } catch (Exception ex) { Log.Warn("shortcut " + lnk + ": " + ex.Message); }
        }

        // "Start with Windows".
        public static void SetStartWithWindows(Install install, bool on) {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
                // The entry starts the launcher with --minimized. Deleting is skipped when the
                // value is absent, because DeleteValue throws otherwise.
                if (on) k.SetValue(install.RunValueName, "\"" + install.LauncherPath + "\" --minimized");
                else if (k.GetValue(install.RunValueName) != null) k.DeleteValue(install.RunValueName);
            }
        }
        public static bool StartsWithWindows(Install install) {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return k != null && k.GetValue(install.RunValueName) != null;
        }

        // ---------- uninstall ----------

        // Removes the game, the shortcut, the Add/Remove entry and this install's own
        // files, and the saves unless they are to be kept.
        public static void Uninstall(Install install, bool keepSaves) {
            Log.Info("uninstall " + install.Root + " (keep saves: " + keepSaves + ")");

            // The game folder, plus any leftovers from an interrupted update or a
            // pre-launcher install at the same place.
            GameUpdater.DeleteDir(install.GameDir);
            GameUpdater.DeleteDir(install.GameDir + ".previous");
            GameUpdater.DeleteDir(install.GameDir + ".new");
            GameUpdater.DeleteDir(Path.Combine(install.Root, "Game"));
            GameUpdater.DeleteDir(install.DownloadDir);

            GameUpdater.TryDelete(StartMenuShortcut(install));
            GameUpdater.TryDelete(DesktopShortcut(install));
            // Each removal catches its own failure, so one error doesn't stop the rest.
            try { SetStartWithWindows(install, false); } catch (Exception) { }

            try { Registry.CurrentUser.DeleteSubKeyTree(install.UninstallKey, false); } catch (Exception) { }
            try { Registry.CurrentUser.DeleteSubKeyTree(install.RegistryKey, false); } catch (Exception) { }

            if (!keepSaves) {
                if (install.IsTest) {
                    Log.Info("test profile: saves are never deleted");
                } else {
                    // Install.SaveDir is static, the same for every install. It and the game's
                    // registry settings are deleted only outside the test profile.
                    GameUpdater.DeleteDir(Install.SaveDir);
                    // The game's own settings in the registry:
                    try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Kingpin Legacy\Kingpin Legacy", false); } catch (Exception) { }
                    Log.Info("deleted the saved game and the game's settings");
                }
            }

            // The launcher cannot delete its own folder while it is running in it, so
            // leave a small command that does once this process has gone.
            string ld = install.LauncherDir.TrimEnd('\\'), root = install.Root.TrimEnd('\\');
            // The ping delays for a few seconds so this process has exited before rmdir runs. The
            // second rmdir has no /s, so the root goes only if it is empty by then.
            CleanupCommand = "/c ping 127.0.0.1 -n 4 >nul & rmdir /s /q \"" + ld + "\" & rmdir \"" + root + "\"";
        }

        public static string CleanupCommand;

        public static void RunCleanup() {
            // Does nothing unless Uninstall has set the command.
            if (CleanupCommand == null) return;
            try {
                // Runs in the temp folder so cmd.exe itself doesn't hold the folder it is
                // removing.
                Process.Start(new ProcessStartInfo("cmd.exe", CleanupCommand) {
                    CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetTempPath()
                });
            } catch (Exception ex) { Log.Warn("cleanup: " + ex.Message); }
        }
    }
}
