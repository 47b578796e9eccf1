/*
 * Starts the launcher and chooses between three paths: the installed launcher, uninstall, or
 * first-time setup. The choice rests on whether a launcher.ini sits next to the exe and on the
 * command-line switches. When installed, a named mutex allows one launcher per install; a later
 * copy writes its request to a poke file and signals a named event, which a background thread in
 * the first copy waits on. SelfUpdater swaps the running exe for one taken from a verified zip,
 * releases the mutex and starts the successor with --after-self-update. Before the game starts,
 * StartGame writes launcher.txt and has ServerTxt put server.txt back to the official server, and
 * PrepareTicket writes the ticket the game reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Drarozo.Net;
using Microsoft.Win32;

namespace Kingpin.Launcher
{
    /// <summary>
    /// Entry point and single-instance plumbing. One launcher per install: a second copy pokes the
    /// first one and exits. The copy a self-update starts (--after-self-update) waits longer for
    /// its predecessor to let go.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Filled from Main's arguments first thing; the empty array means a read before that sees
        /// no switches rather than null.
        /// </summary>
        public static string[] Args = new string[0];

        /// <summary>
        /// Non-null only while this process holds the install's mutex; a failed take or a release
        /// sets it back to null.
        /// </summary>
        private static Mutex _mutex;
        /// <summary>
        /// The named auto-reset event the poke listener waits on; created only on the installed,
        /// non-uninstall path.
        /// </summary>
        private static EventWaitHandle _poke;
        /// <summary>
        /// Stays null until Main builds it, and TakeSingleInstance treats null as nothing to guard.
        /// </summary>
        private static Install _install;
        /// <summary>
        /// Written into the game directory by PrepareTicket, which deletes any existing one first.
        /// </summary>
        public const string TicketFile = "launcher-ticket.txt";

        [STAThread]
        public static int Main(string[] args)
        {
            Args = args;
            // The launcher's own folder; for an installed launcher the install root is taken as
            // its parent folder.
            string appDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            Config.LoadDevOverride(appDir);

            // The settings decide the language, and strings are bound while the main window builds,
            // so this reads launcher.ini (if there is one) before any window exists.
            string iniPath = Path.Combine(appDir, "launcher.ini");
            // The presence of launcher.ini alone decides between the installed launcher and setup.
            bool installed = File.Exists(iniPath);
            Settings settings = installed ? Settings.Load(iniPath) : new Settings();
            Strings.Use(settings.Get("language", ""));

            // With OnExplicitShutdown, closing a window does not end the app by itself; Shutdown
            // is called from the Closed handler of the window passed to Run.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.DispatcherUnhandledException += (s, e) =>
            {
                // Unhandled UI-thread exceptions are logged and marked handled, so the window
                // keeps running instead of the process dying.
                Log.Error("unhandled: " + e.Exception);
                e.Handled = true;
            };
            // Every window here pulls brushes and styles from the theme's resources, so a theme
            // failure ends the run with exit code 1.
            try { UiKit.LoadTheme(app); }
            catch (Exception ex) { Log.Error("theme: " + ex); MessageBox.Show(ex.Message, Config.ProductName); return 1; }

            Window win;
            if (installed)
            {
                // The install root is the parent of the folder the launcher exe lives in.
                _install = settings.ToInstall(Path.GetDirectoryName(appDir));
                Log.To(_install.LogDir);
                Log.Info("launcher " + Config.LauncherVersion + " start: " + string.Join(" ", args) + (Config.DevMode ? " [DEV]" : ""));
                // Runs before the mutex is taken, so the .old/.new files left by an earlier
                // self-update are removed on every installed start.
                SelfUpdater.CleanUp(appDir);                // a previous run's leftovers, if any
                // --uninstall never touches the mutex, so it can open while a launcher for the
                // same install is running.
                if (Has(args, "--uninstall"))
                    win = UninstallWindow(_install);
                else
                {
                    // A normal start waits 0 ms, so it fails at once if another launcher holds the
                    // mutex; the successor of a self-update waits up to 15000 ms for its
                    // predecessor to release it.
                    if (!TakeSingleInstance(Has(args, "--after-self-update") ? 15000 : 0))
                    {
                        Log.Info("already running: poking the other launcher" + (Has(args, "--update") ? " (update)" : ""));
                        // The --update flag is passed on, so the running launcher is asked to
                        // update rather than only to show itself.
                        Poke(_install, Has(args, "--update"));
                        return 0;
                    }
                    var controller = new LauncherController(_install, settings, Has(args, "--update"), Has(args, "--minimized"));
                    win = controller.Window;
                    win.Tag = controller;
                    // Started only after the controller exists, because each poke is dispatched to
                    // the controller's window.
                    ListenForPokes(_install, controller);
                }
            }
            else
            {
                bool test = Has(args, "--test");
                // Without an ini, the install comes from --root or the default root; --test
                // selects the "test" profile and the test default root.
                _install = new Install
                {
                    Root = ArgValue(args, "--root") ?? Install.DefaultRoot(test),
                    Profile = test ? "test" : "",
                };
                Log.Info("setup " + Config.LauncherVersion + " start: " + string.Join(" ", args) + (Config.DevMode ? " [DEV]" : ""));
                // An installed launcher is started instead of setup; --reinstall and --demo always
                // show setup.
                if (!Has(args, "--reinstall") && !Has(args, "--demo") && StartInstalledLauncher(_install)) return 0;
                // --demo only counts with DEV mode on.
                win = new SetupController(_install, Has(args, "--demo") && Config.DevMode).Window;
            }

            // Closing the window leaves the app, regardless of which window.
            win.Closed += (s, e) => app.Shutdown();
            // Blocks until Shutdown is called; the clean-up below runs only after the UI has
            // ended.
            app.Run(win);
            ReleaseSingleInstance();
            Installer.RunCleanup();
            return 0;
        }

        private static bool Has(string[] args, string name)
        {
            // Case-insensitive exact match: "--Update" counts, "--update=1" does not.
            return args.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        }

        private static string ArgValue(string[] args, string name)
        {
            // The value is the argument right after the switch, e.g. ["--root", "D:\\K"] gives
            // "D:\\K"; a missing switch, or one that comes last, gives null.
            int at = Array.FindIndex(args, x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
            if (at < 0 || at + 1 >= args.Length) return null;
            return args[at + 1];
        }

        public static bool TakeSingleInstance(int waitMs = 0)
        {
            if (_install == null) return true;
            // The mutex name comes from the install, so only launchers of the same install compete
            // for it.
            _mutex = new Mutex(false, _install.MutexName);
            try
            {
                // With waitMs 0, this only tests the mutex and never blocks.
                if (_mutex.WaitOne(waitMs)) return true;
            }
            catch (AbandonedMutexException) { return true; }
            // On failure the handle is dropped, so a later ReleaseSingleInstance has nothing to
            // release.
            _mutex.Dispose();
            _mutex = null;
            return false;
        }

        public static void ReleaseSingleInstance()
        {
            // A failing release is ignored, so the handle is still disposed and the field cleared
            // either way.
            try { _mutex?.ReleaseMutex(); }
            catch (Exception) { }
            _mutex?.Dispose();
            _mutex = null;
        }

        // The poke: a file saying what is wanted ("update" or "show"), then a named event.
        private static string PokeFile(Install i) => Path.Combine(i.LauncherDir, "poke.txt");

        private static void Poke(Install i, bool update)
        {
            try
            {
                // The request file is written before the event is set, so the listener finds it
                // when it wakes.
                File.WriteAllText(PokeFile(i), update ? "update" : "show");
                // OpenExisting throws when no listener has created the event yet; that is only
                // logged, and Main still returns 0.
                using (var poke = EventWaitHandle.OpenExisting(i.MutexName + ".poke"))
                    poke.Set();
            }
            catch (Exception e) { Log.Warn("poke: " + e.Message); }
        }

        private static void ListenForPokes(Install i, LauncherController c)
        {
            // Auto-reset: each Set releases one wait and then resets, so pokes that arrive close
            // together can merge into one wake-up.
            _poke = new EventWaitHandle(false, EventResetMode.AutoReset, i.MutexName + ".poke");
            // A background thread, so this endless loop does not keep the process alive once Main
            // returns.
            new Thread(() =>
            {
                while (_poke.WaitOne())
                {
                    bool update = false;
                    try
                    {
                        // A missing or unreadable file counts as "show"; the file is deleted so
                        // the next poke starts with no leftover request.
                        update = File.Exists(PokeFile(i)) && File.ReadAllText(PokeFile(i)).Trim() == "update";
                        File.Delete(PokeFile(i));
                    }
                    catch (Exception) { }
                    // Poked runs on the window's dispatcher thread, because this listener thread
                    // cannot touch the UI.
                    c.Window.Dispatcher.BeginInvoke(new Action(() => c.Poked(update)));
                }
            }) { IsBackground = true, Name = "poke" }.Start();
        }

        // --------------------------------------------------------------------------------------

        // Open the installed copy and stop.
        private static bool StartInstalledLauncher(Install install)
        {
            try
            {
                // The installed launcher's path is read from the LauncherPath value under the
                // install's key in HKCU.
                using (var key = Registry.CurrentUser.OpenSubKey(install.RegistryKey))
                {
                    var path = key?.GetValue("LauncherPath") as string;
                    // Also needs the launcher.ini next to it.
                    if (string.IsNullOrEmpty(path) || !File.Exists(path) || !File.Exists(Path.Combine(Path.GetDirectoryName(path), "launcher.ini"))) return false;
                    Log.Info("already installed: starting " + path);
                    // Started without the shell, from its own folder, and setup then exits with 0.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) });
                    return true;
                }
            }
            catch (Exception e) { Log.Warn("installed launcher: " + e.Message); return false; }
        }

        // The hand-off: a ticket written next to the game, which the game then reads.
        public static bool PrepareTicket(Install install, Account account)
        {
            string ticket = Path.Combine(install.GameDir, TicketFile);
            // Deleting first means any failure below leaves no ticket file from an earlier run for
            // the game to pick up.
            GameUpdater.TryDelete(ticket);                  // never leave a stale one behind
            try
            {
                // With no account given, the saved session for the install's profile is loaded.
                account = account ?? new Account(Session.DefaultPath(install.Profile));
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (!account.SignedIn)
                {
                    // No account: the install's own ticket.
                    string own = Attribution.TicketForGame(install, now);
                    // No ticket from the install means no hand-off at all, and no file is written.
                    if (own == null) return false;
                    File.WriteAllText(ticket, own);
                    Log.Info("game hand-off: the install's ticket written (which link it came from)");
                    return true;
                }
                // The claim is started and not awaited, so it never delays the hand-off.
                Task.Run(() => Attribution.ClaimSignedIn(install, account, now));
                var fresh = Task.Run(() => account.GameTicket());
                // Waits at most 6 s; a timeout or a null ticket returns false and leaves no file,
                // and a faulted task throws from Result into the catch below.
                if (!fresh.Wait(6000) || fresh.Result == null) return false;
                File.WriteAllText(ticket, fresh.Result);
                Log.Info("game hand-off: ticket written for the game (valid 2 minutes, one use)");
                return true;
            }
            catch (Exception e) { Log.Warn("game hand-off: " + e.Message); return false; }
        }

        public static Process StartGame(Install install, Window owner)
        {
            try
            {
                // launcher.txt holds the launcher's path followed by CRLF, rewritten on every
                // start.
                File.WriteAllText(Path.Combine(install.GameDir, "launcher.txt"), install.LauncherPath + "\r\n");
                ServerTxt.Repair(install.GameDir);          // the game must talk to the official server
                // The game runs from its own directory with the -launcher argument and without the
                // shell.
                var psi = new ProcessStartInfo(install.GameExePath, "-launcher")
                { UseShellExecute = false, WorkingDirectory = install.GameDir };
                var p = Process.Start(psi);
                Log.Info("started the game: " + install.GameExePath + " -launcher");
                return p;
            }
            catch (Exception e)
            {
                Log.Error("couldn't start the game: " + e.Message);
                // The failure is shown over the owner window, and null tells the caller no process
                // started.
                MessageBox.Show(owner, Strings.T("status.failed", e.Message), install.DisplayName);
                return null;
            }
        }

        // Re-quote one argument (path with spaces) for the self-update restart line.
        public static string JoinArgs(string[] args)
        {
            // Drops the marker so it is not repeated on each update, and quotes arguments with
            // spaces, e.g. ["--root", "C:\\My Games", "--after-self-update"] becomes --root
            // "C:\\My Games".
            return string.Join(" ", args.Where(a => a != "--after-self-update").Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
        }

        // Uninstall: refuses while the game is running.
        private static Window UninstallWindow(Install install)
        {
            // These resources come from the theme loaded in Main; the casts below fail if a key is
            // missing.
            var res = Application.Current.Resources;
            var w = new Window
            {
                Title = install.DisplayName, Width = 520, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.None, WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = (System.Windows.Media.Brush)res["Night2"],
                BorderThickness = new Thickness(1), BorderBrush = (System.Windows.Media.Brush)res["GoldDim"],
            };
            var p = new System.Windows.Controls.StackPanel { Margin = new Thickness(30, 26, 30, 24) };

            var titleRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18), Background = System.Windows.Media.Brushes.Transparent };
            titleRow.Children.Add(new System.Windows.Controls.Image { Source = UiKit.Image("img/emblem.png"), Width = 40, Height = 40 });
            var title = new System.Windows.Controls.TextBlock
            { Text = Strings.T("uninstall.title"), Style = (Style)res["Head"], FontSize = 22, VerticalAlignment = VerticalAlignment.Center,
              Margin = new Thickness(12, 0, 0, 0), TextWrapping = TextWrapping.Wrap };
            titleRow.Children.Add(title);
            p.Children.Add(titleRow);

            // Checked by default; the note under it shows Install.SaveDir.
            var keep = new System.Windows.Controls.CheckBox { Content = Strings.T("uninstall.keep"), IsChecked = true, Margin = new Thickness(0, 0, 0, 8) };
            p.Children.Add(keep);
            var note = new System.Windows.Controls.TextBlock
            { Text = Install.SaveDir, FontSize = 11, Foreground = (System.Windows.Media.Brush)res["Muted"], TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(30, 0, 0, 20) };
            p.Children.Add(note);

            // Hidden until a refusal or error needs showing.
            var msg = new System.Windows.Controls.TextBlock
            { FontSize = 14, Foreground = (System.Windows.Media.Brush)res["Danger"], TextWrapping = TextWrapping.Wrap,
              Margin = new Thickness(0, 0, 0, 12), Visibility = Visibility.Collapsed };
            p.Children.Add(msg);

            var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = new System.Windows.Controls.Button { Content = Strings.T("btn.cancel"), Style = (Style)res["LinkButton"], Margin = new Thickness(0, 0, 12, 0), FontSize = 15 };
            var go = new System.Windows.Controls.Button { Content = Strings.T("uninstall.go"), Style = (Style)res["GhostButton"], FontSize = 16 };
            row.Children.Add(cancel); row.Children.Add(go);
            p.Children.Add(row);

            w.Content = p;
            UiKit.Dress(w);

            // The title row drags the borderless window.
            titleRow.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws InvalidOperationException unless the left button is down; that
                // case is swallowed.
                try { w.DragMove(); }
                catch (InvalidOperationException) { }
            };
            cancel.Click += (s, e) => w.Close();
            // Once it has run, the same one button says Close and only closes.
            bool done = false;
            go.Click += (s, e) =>
            {
                if (done) { w.Close(); return; }
                // Refuses while any game process of this install runs, and shows the message
                // instead.
                if (new GameUpdater(install).RunningGames().Length > 0)
                {
                    msg.Text = Strings.T("err.running");
                    msg.Visibility = Visibility.Visible;
                    return;
                }
                try
                {
                    // An indeterminate checkbox (null) counts as not keeping.
                    Installer.Uninstall(install, keep.IsChecked == true);
                    title.Text = Strings.T("uninstall.done");
                    // After success only the title and the single button stay visible, and the
                    // flag makes the next click just close.
                    keep.Visibility = note.Visibility = cancel.Visibility = Visibility.Collapsed;
                    go.Content = Strings.T("setup.close");
                    done = true;
                }
                catch (Exception ex)
                {
                    Log.Error("uninstall: " + ex);
                    // On failure the flag stays false, so the same button can try the uninstall
                    // again.
                    msg.Text = ex.Message;
                    msg.Visibility = Visibility.Visible;
                }
            };
            return w;
        }
    }

    /// <summary>
    /// Launcher self-update: a verified manifest, the new exe taken from the downloaded zip and
    /// swapped in next to the running one, which is renamed out of the way and cleaned up on the
    /// next start.
    /// </summary>
    public static class SelfUpdater
    {
        public const string OldName = "KingpinLauncher.old.exe"; // the version we replaced, startup-cleaned
        public const string NewName = "KingpinLauncher.new.exe";

        /// <summary>
        /// Up to 10 tries 300 ms apart (about 3 s), because the replaced exe can stay locked while
        /// its process is still exiting.
        /// </summary>
        public static void CleanUp(string dir)
        {
            // A file that is still locked gets a few more tries
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    GameUpdater.TryDelete(Path.Combine(dir, NewName));
                    var old = Path.Combine(dir, OldName);
                    if (File.Exists(old)) File.Delete(old);
                    return;
                }
                catch { Thread.Sleep(300); }
            }
        }

        // Returns true when a successor was started (the caller exits) - false means carry on
        // with the version that's here, which is also what an unreachable server looks like.
        public static bool TryUpdate(Install install, string[] args, Action<string> status, CancellationToken cancel)
        {
            try
            {
                // The manifest text is capped at 64 KiB; null comes back with the reason in why,
                // e.g. when the server is unreachable.
                string text = Downloader.GetText(Config.LauncherManifestUrl, 64 * 1024, out string why, true);
                if (text == null)
                {
                    Log.Info("no launcher manifest (" + why + ")");
                    return false;
                }
                // A manifest that fails the launcher policy is refused, and the current version
                // stays.
                if (!UpdateManifest.TryRead(text, Config.LauncherPolicy(), out var m, out string err))
                {
                    Log.Warn("launcher manifest refused: " + err);
                    return false;
                }
                // Only an Update action goes on; every other action keeps this version.
                if (m.ActionFor(Config.LauncherVersion) != UpdateAction.Update)
                {
                    Log.Info("launcher " + Config.LauncherVersion + " is up to date (newest " + m.Version + ")");
                    return false;
                }
                Log.Info("launcher update " + Config.LauncherVersion + " -> " + m.Version);
                status?.Invoke(Strings.T("step.selfupdate", m.Version));

                string currentExe = Process.GetCurrentProcess().MainModule.FileName;
                string dir = Path.GetDirectoryName(currentExe);
                string zipPath = Path.Combine(install.DownloadDir, m.File);
                // The download is checked against the manifest's size and SHA-256; a cancel
                // surfaces as OperationCanceledException and returns false below.
                Downloader.Fetch(m.Url, zipPath, m.Size, m.Sha256, null, cancel);

                string newPath = Path.Combine(dir, NewName);
                string oldPath = Path.Combine(dir, OldName);
                GameUpdater.TryDelete(newPath);
                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    // Matched by full entry name, ignoring case, so the exe has to sit at the
                    // zip's top level.
                    var entry = zip.Entries.FirstOrDefault(x => string.Equals(x.FullName, Config.LauncherExe, StringComparison.OrdinalIgnoreCase))
                                ?? throw new InvalidDataException("the launcher update has no KingpinLauncher.exe");
                    entry.ExtractToFile(newPath, true);
                }
                GameUpdater.TryDelete(zipPath);
                // The old old one goes first (an interrupted previous handoff can be there)
                if (File.Exists(oldPath)) File.Delete(oldPath);
                // Renaming frees the exe's name so the new file can take it.
                File.Move(currentExe, oldPath); // legal while running; the name frees up
                try
                {
                    // Order matters: the new exe takes the name, the mutex is released, and only
                    // then is the successor started; it waits up to 15 s for the mutex.
                    File.Move(newPath, currentExe);
                    Program.ReleaseSingleInstance(); // the successor waits its turn
                    Process.Start(new ProcessStartInfo(currentExe, "--after-self-update " + Program.JoinArgs(args))
                    { UseShellExecute = false, WorkingDirectory = dir });
                }
                catch (Exception e)
                {
                    Log.Error("self-update: couldn't start the new launcher, putting the old one back: " + e.Message);
                    // Rollback: whatever holds the exe name is removed, the old exe is moved back,
                    // and the mutex is taken again without waiting.
                    if (File.Exists(currentExe)) File.Delete(currentExe);
                    File.Move(oldPath, currentExe);
                    Program.TakeSingleInstance();
                    return false;
                }
                Log.Info("self-update: started launcher " + m.Version + "; this one exits");
                // True tells the caller that a successor is running and this process should exit.
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception e) { Log.Warn("self-update failed (keeping " + Config.LauncherVersion + "): " + e.Message); return false; }
        }
    }

    /// <summary>
    /// server.txt, the file that decides which server the game talks to. Anything but the
    /// official server on https/443 is put back to the official one before the game starts.
    /// </summary>
    public static class ServerTxt
    {
        public const string FileName = "server.txt";
        /// <summary>
        /// The host name that server.txt has to name.
        /// </summary>
        public const string OfficialHost = "play.game-server.example";
        public const string Official = "https://" + OfficialHost;

        /// <summary>
        /// Every non-blank, non-# line must be a known key; a line without '=' is read as a host.
        /// For example "scheme=https" alone gives false because no host line is present,
        /// "port=8080" gives false, and an unknown key gives false.
        /// </summary>
        public static bool IsOfficial(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            bool hostIsOfficial = false;
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int eq = line.IndexOf('=');
                string key = eq < 0 ? "host" : line.Substring(0, eq).Trim().ToLowerInvariant();
                string value = eq < 0 ? line : line.Substring(eq + 1).Trim();
                switch (key)
                {
                    // server_key and key lines are accepted with any value.
                    case "server_key":
                        break;
                    case "key":
                        break;
                    case "host":
                    case "server":
                    case "address":
                        string h = value.TrimEnd('/').ToLowerInvariant();
                        if (h != Official && h != Official + ":443" && h != OfficialHost && h != OfficialHost + ":443") return false;
                        hostIsOfficial = true;
                        break;
                    case "scheme":
                        if (!string.Equals(value, "https", StringComparison.OrdinalIgnoreCase)) return false;
                        break;
                    case "port":
                        if (value != "443") return false;
                        break;
                    default:
                        return false;
                }
            }
            return hostIsOfficial;
        }

        // Returns true when server.txt was (re)written.
        public static bool Repair(string gameDir)
        {
            // DEV mode leaves server.txt alone, and a missing game directory gives false.
            if (Config.DevMode || string.IsNullOrEmpty(gameDir) || !Directory.Exists(gameDir)) return false;
            string path = Path.Combine(gameDir, FileName);
            try
            {
                string text = File.Exists(path) ? File.ReadAllText(path) : null;
                // An acceptable file is left untouched and counts as not rewritten.
                if (text != null && IsOfficial(text)) return false;
                // The file is replaced by the official URL and a newline, written as UTF-8 without
                // a byte-order mark.
                File.WriteAllText(path, Official + "\n", new UTF8Encoding(false));
                Log.Info(text == null ? "server.txt written (official server)" : "server.txt named another server: put back to the official one");
                return true;
            }
            catch (Exception e)
            {
                // The error is only logged, and StartGame goes on to start the game.
                Log.Error("server.txt check failed: " + e.Message);
                return false;
            }
        }
    }
}
