/*
 * Runs the installer window: it loads the window layout, fills every label from the language pack,
 * wires the buttons, and drives the Welcome, Installing and Done pages. When the window loads, it
 * checks the game manifest in the background and shows the download size. StartInstall does the
 * blocking work on a worker thread and sends progress and step text back to the UI thread through
 * the dispatcher. _busy stops overlapping runs, and the shared cancellation token is cancelled
 * when the window closes. In demo mode, a timer fakes the download instead of installing anything.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;

namespace Kingpin.Launcher
{
public sealed class SetupController
{
    private readonly Window _w;
    private readonly Install _install;
    private readonly Music _music = new Music();
    /// <summary>
    /// Cancelled by the window's Closing handler. InstallLatest receives its token, so closing the
    /// window stops a download that is running.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
    /// <summary>
    /// Art names from UiKit.ArtNames, cycled by NextArt through _artIndex.
    /// </summary>
    private readonly string[] _art;
    private int _artIndex;
    private int _lineIndex;
    /// <summary>
    /// Set from the start of StartInstall until the worker finishes, or until the demo timer
    /// completes, so extra Install or Retry clicks are ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Demo mode starts the install by itself shortly after load, and StartInstall runs the
    /// simulated progress in Demo.
    /// </summary>
    private bool _demo;
    private string _version = "";   // latest version, for the demo only
    /// <summary>
    /// Tag taken from the running executable's own file path. StartInstall stores it with the
    /// install.
    /// </summary>
    private readonly string _sourceTag = Attribution.TagFromFileName(
        System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

    private DispatcherTimer _artTimer;
    private DispatcherTimer _lineTimer;
    private Image ArtA, ArtB;
    private Grid Welcome, Installing, Done;
    private TextBlock FolderPath, SizeText, HypeLine, StepText, Percent, Detail, PillText;
    private ProgressBar Bar;
    private Button InstallBtn, RetryBtn, PlayBtn, MusicBtn;
    private CheckBox DesktopBox, SourceBox;

    public SetupController(Install install, bool demo)
    {
        _install = install;
        _demo = demo;
        _w = UiKit.LoadWindow("ui/SetupWindow.xaml");
        _w.Title = Strings.T("setup.installing");
        var root = (FrameworkElement)_w.Content;
        ArtA = UiKit.Find<Image>(root, "ArtA");
        ArtB = UiKit.Find<Image>(root, "ArtB");
        Welcome = UiKit.Find<Grid>(root, "Welcome");
        Installing = UiKit.Find<Grid>(root, "Installing");
        Done = UiKit.Find<Grid>(root, "Done");
        FolderPath = UiKit.Find<TextBlock>(root, "FolderPath");
        SizeText = UiKit.Find<TextBlock>(root, "SizeText");
        HypeLine = UiKit.Find<TextBlock>(root, "HypeLine");
        StepText = UiKit.Find<TextBlock>(root, "StepText");
        Percent = UiKit.Find<TextBlock>(root, "Percent");
        Detail = UiKit.Find<TextBlock>(root, "Detail");
        PillText = UiKit.Find<TextBlock>(root, "PillText");
        Bar = UiKit.Find<ProgressBar>(root, "Bar");
        InstallBtn = UiKit.Find<Button>(root, "InstallBtn");
        RetryBtn = UiKit.Find<Button>(root, "RetryBtn");
        PlayBtn = UiKit.Find<Button>(root, "PlayBtn");
        MusicBtn = UiKit.Find<Button>(root, "MusicBtn");
        DesktopBox = UiKit.Find<CheckBox>(root, "DesktopBox");
        SourceBox = UiKit.Find<CheckBox>(root, "SourceBox");

        UiKit.Chrome(_w, UiKit.Find<FrameworkElement>(root, "TitleBar"), false);
        UiKit.Find<Image>(root, "Emblem").Source = UiKit.Image("img/emblem.png");
        UiKit.Find<Image>(root, "Wordmark").Source = UiKit.Image("img/wordmark.png");
        UiKit.Find<Image>(root, "Wordmark2").Source = UiKit.Image("img/wordmark.png");

        // Every string on this window comes from the loaded language pack.
        E("Tagline").Text = Strings.T("setup.tagline");
        E("Sub").Text = Strings.T("setup.sub");
        E("FolderLabel").Text = Strings.T("setup.folder").ToUpperInvariant();
        E("Agree").Text = Strings.T("setup.agree");
        E("DoneTitle").Text = Strings.T("setup.done");
        E("DoneSub").Text = Strings.T("setup.done.sub");
        PillText.Text = Strings.T("setup.installing").ToUpperInvariant();
        DesktopBox.Content = Strings.T("setup.desktop");
        SourceBox.Content = new TextBlock { Text = Strings.T("setup.source"), TextWrapping = TextWrapping.Wrap };
        SourceBox.ToolTip = Strings.T("setup.source.tip");
        InstallBtn.Content = Strings.T("setup.install");
        PlayBtn.Content = Strings.T("setup.play");
        RetryBtn.Content = Strings.T("btn.retry");
        MusicBtn.ToolTip = Strings.T("music");
        var change = UiKit.Find<Button>(root, "ChangeBtn");
        change.Content = Strings.T("setup.change");
        var terms = UiKit.Find<Button>(root, "TermsBtn");
        terms.Content = Strings.T("setup.terms");
        terms.Click += delegate { UiKit.OpenUrl("https://game-site.example/terms.html"); };
        var privacy = UiKit.Find<Button>(root, "PrivacyBtn");
        privacy.Content = Strings.T("setup.privacy");
        privacy.Click += delegate { UiKit.OpenUrl("https://game-site.example/privacy.html"); };
        var close = UiKit.Find<Button>(root, "DoneCloseBtn");
        close.Content = Strings.T("setup.close");
        close.Click += delegate { _w.Close(); };

        // PickFolder later changes both _install.Root and this label, so the two stay in step.
        FolderPath.Text = _install.Root;
        UiKit.Find<Button>(root, "CloseBtn").Click += delegate { _w.Close(); };
        UiKit.Find<Button>(root, "MinBtn").Click += delegate { _w.WindowState = WindowState.Minimized; };
        // The icon is chosen after Toggle runs, so it shows the new music state.
        MusicBtn.Click += delegate { _music.Toggle(); MusicBtn.Content = _music.On ? "\uE767" : "\uE74F"; };
        change.Click += delegate { PickFolder(); };
        InstallBtn.Click += delegate { StartInstall(); };
        RetryBtn.Click += delegate { StartInstall(); };
        PlayBtn.Click += delegate { PlayNow(); };
        // Cancelling here makes a running install end as OperationCanceledException, which
        // StartInstall handles without showing an error.
        _w.Closing += delegate { _cancel.Cancel(); _music.Stop(); };

        BuildFeatures(UiKit.Find<System.Windows.Controls.Primitives.UniformGrid>(root, "Features"));

        _art = UiKit.ArtNames;
        // Uses the art named "splash" if there is one, otherwise the first name. If the list is
        // empty, it falls back to an empty name.
        ArtA.Source = UiKit.Art(_art.Contains("splash") ? "splash" : (_art.FirstOrDefault() ?? ""));
        UiKit.PushIn(ArtA, 14);

        // Waits for Loaded so the window is on screen first. The demo timer is one-shot: it stops
        // itself on its first tick, 600 ms after load.
        _w.Loaded += delegate
        {
            FetchSize();
            if (_demo)
            {
                var kick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
                kick.Tick += delegate { kick.Stop(); StartInstall(); };
                kick.Start();
            }
        };
    }

    public Window Window { get { return _w; } }

    /// <summary>
    /// Looks the TextBlock up by name under the window content on each call.
    /// </summary>
    private TextBlock E(string name)
    {
        var root = (FrameworkElement)_w.Content;
        return UiKit.Find<TextBlock>(root, name);
    }

    /// <summary>
    /// Adds one card per key, in key order. For "build", the heading comes from "feat.build" and
    /// the body text from "feat.build.t".
    /// </summary>
    private void BuildFeatures(System.Windows.Controls.Primitives.UniformGrid grid)
    {
        string[] keys = { "build", "fight", "rule" };
        foreach (var k in keys)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromArgb(0xB3, 0x11, 0x17, 0x27)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0x8F, 0x6D, 0x2C)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 12, 0),
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = Strings.T("feat." + k),
                Style = (Style)Application.Current.Resources["Head"],
                FontSize = 17,
                Foreground = (Brush)Application.Current.Resources["Gold"],
            });
            stack.Children.Add(new TextBlock
            {
                Text = Strings.T("feat." + k + ".t"),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
                Opacity = 0.9,
            });
            card.Child = stack;
            grid.Children.Add(card);
        }
    }

    /// <summary>
    /// The dialog opens at the parent of the current root. Cancelling, or an empty selection,
    /// leaves the root unchanged.
    /// </summary>
    private void PickFolder()
    {
        using (var dlg = new Forms.FolderBrowserDialog())
        {
            dlg.Description = Strings.T("folder.pick");
            dlg.SelectedPath = Path.GetDirectoryName(_install.Root) ?? "";
            if (dlg.ShowDialog() != Forms.DialogResult.OK || string.IsNullOrEmpty(dlg.SelectedPath)) return;

            string chosen = dlg.SelectedPath;
            // A folder that is missing or has no entries counts as empty and is used exactly as
            // picked.
            bool empty = !Directory.Exists(chosen) || !Directory.EnumerateFileSystemEntries(chosen).Any();
            // A folder that already has content gets a product-named subfolder added, unless its
            // own name already matches the product name (case is ignored and a trailing backslash
            // is trimmed). Picking a non-empty C:\Games gives C:\Games\<ProductName>.
            if (!empty && !Path.GetFileName(chosen.TrimEnd('\\')).Equals(Config.ProductName, StringComparison.OrdinalIgnoreCase))
                chosen = Path.Combine(chosen, Config.ProductName);

            _install.Root = chosen;
            FolderPath.Text = chosen;
        }
    }

    /// <summary>
    /// Runs the manifest check on the thread pool and ignores any exception. The code after the
    /// await runs on the UI thread, so it can set SizeText directly. If no manifest comes back, the
    /// size label and _version stay unchanged.
    /// </summary>
    private async void FetchSize()
    {
        var up = new GameUpdater(_install);
        await Task.Run(delegate { try { up.Check(); } catch (Exception) { } });
        if (up.Manifest != null)
        {
            _version = up.Manifest.Version;
            SizeText.Text = Strings.T("setup.size", Downloader.Size(up.Manifest.Size));
        }
    }

    /// <summary>
    /// Makes only the given page visible and fades it in from 0 to 1 over 0.45 s.
    /// </summary>
    private void ShowPage(Grid page)
    {
        Welcome.Visibility = page == Welcome ? Visibility.Visible : Visibility.Collapsed;
        Installing.Visibility = page == Installing ? Visibility.Visible : Visibility.Collapsed;
        Done.Visibility = page == Done ? Visibility.Visible : Visibility.Collapsed;
        page.Opacity = 0;
        UiKit.Fade(page, 1, 0.45);
    }

    private void StartHype()
    {
        // Retry calls StartInstall again, and this guard stops a second pair of timers from being
        // created.
        if (_artTimer != null) return;

        var lines = Strings.Taglines;
        HypeLine.Text = lines[0];

        _artTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        _artTimer.Tick += delegate { NextArt(); };
        _artTimer.Start();

        _lineTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5.5) };
        // The tagline index wraps: with three lines it goes 0, 1, 2, 0. The text changes only
        // after the 0.35 s fade-out finishes, then fades back in over 0.5 s.
        _lineTimer.Tick += delegate
        {
            _lineIndex = (_lineIndex + 1) % lines.Length;
            var fade = new DoubleAnimation(0, TimeSpan.FromSeconds(0.35));
            fade.Completed += delegate
            {
                HypeLine.Text = lines[_lineIndex];
                UiKit.Fade(HypeLine, 1, 0.5);
            };
            HypeLine.BeginAnimation(UIElement.OpacityProperty, fade);
        };
        _lineTimer.Start();
    }

    /// <summary>
    /// Tracks which of the two stacked images is showing, so NextArt knows which one to fill and
    /// fade in.
    /// </summary>
    private bool _artOnA = true;

    private void NextArt()
    {
        // With fewer than two images there is nothing to cross-fade to.
        if (_art.Length < 2) return;
        _artIndex = (_artIndex + 1) % _art.Length;
        var incoming = _artOnA ? ArtB : ArtA;
        var outgoing = _artOnA ? ArtA : ArtB;
        // Loads the next art into the hidden image, then cross-fades both images over 1.4 s and
        // flips the flag.
        incoming.Source = UiKit.Art(_art[_artIndex]);
        UiKit.PushIn(incoming, 10);
        UiKit.Fade(incoming, 1, 1.4);
        UiKit.Fade(outgoing, 0, 1.4);
        _artOnA = !_artOnA;
    }

    private void OnProgress(Progress p, bool bytes)
    {
        // Called from the worker thread, so UI updates are queued to the dispatcher.
        _w.Dispatcher.BeginInvoke(new Action(delegate
        {
            // The bar value is a fraction: Done 50 of Total 200 gives 0.25. A zero Total gives 0
            // instead of dividing by zero.
            Bar.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
            Percent.Text = UiKit.Percent(p);
            Detail.Text = UiKit.Detail(p, bytes);
        }));
    }

    private void Step(string text)
    {
        _w.Dispatcher.BeginInvoke(new Action(delegate
        {
            StepText.Text = text;
            // Resets the colour to GoldHi, which undoes the Danger colour left by an earlier
            // failed attempt.
            StepText.Foreground = (Brush)Application.Current.Resources["GoldHi"];
        }));
    }

    private async void StartInstall()
    {
        if (_busy) return;
        _busy = true;
        RetryBtn.Visibility = Visibility.Collapsed;
        if (Installing.Visibility != Visibility.Visible) ShowPage(Installing);
        StartHype();

        if (_demo) { Demo(); return; }

        // The checkboxes are read here on the UI thread, before the worker starts.
        bool desktop = DesktopBox.IsChecked == true;
        bool shareSource = SourceBox.IsChecked == true;

        Step(Strings.T("step.swap"));
        Exception failure = null;
        string version = "";
        // In order: install the launcher, record attribution, check the manifest, download if
        // needed, then write the uninstall entry. Any exception skips the later steps.
        await Task.Run(delegate
        {
            try
            {
                Installer.InstallLauncher(_install, desktop, Strings.Language);

                // Remember where this copy came from, then tell the site.
                long attributedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Attribution.Remember(_install, _sourceTag, shareSource, attributedAt);
                // Runs on a separate task that is not awaited, so setup goes on whatever its
                // outcome.
                Task.Run(() => Attribution.Report(_install, attributedAt));

                var updater = new GameUpdater(_install);
                GameState state = updater.Check();
                // A missing manifest means the check failed. The updater's error text is added in
                // parentheses when it is not empty.
                if (updater.Manifest == null)
                    throw new IOException(Strings.T("err.offline")
                        + (updater.Error.Length > 0 ? " (" + updater.Error + ")" : ""));
                if (state != GameState.Ready)
                {
                    // Shared with the progress callback. It is true unless the current step text
                    // starts with the localized unpack text, and OnProgress passes it on to
                    // UiKit.Detail.
                    bool bytes = true;
                    updater.InstallLatest(delegate(string t)
                        {
                            bytes = !t.StartsWith(Strings.T("step.unpack"));
                            Step(t);
                        }, delegate(Progress p) { OnProgress(p, bytes); }, _cancel.Token);
                }
                // Prefers the installed version and falls back to the manifest version, for
                // example when the download was skipped.
                version = updater.Current?.Version ?? updater.Manifest.Version;
                Installer.WriteUninstallEntry(_install, version);
            }
            catch (OperationCanceledException) { failure = new OperationCanceledException(); }
            catch (Exception e) { Log.Error("setup: " + e); failure = e; }
        });
        // Cleared after the await, back on the UI thread, so Retry can start a new run.
        _busy = false;

        if (failure != null)
        {
            // A cancelled run comes from closing the window, so nothing is shown.
            if (failure is OperationCanceledException) return;
            StepText.Text = Strings.T("setup.fail", failure.Message);
            StepText.Foreground = (Brush)Application.Current.Resources["Danger"];
            // Retry calls StartInstall again from the Installing page.
            RetryBtn.Visibility = Visibility.Visible;
            return;
        }
        Log.Info("setup finished: game " + version);
        ShowPage(Done);
    }

    /// <summary>
    /// Fakes a 243 MiB download (254,803,968 bytes) at 900 KiB per 120 ms tick. That is 248,832 /
    /// 900 = 276.48, so 277 ticks and about 33 s. The step text uses the fetched version when
    /// FetchSize found one.
    /// </summary>
    private void Demo()
    {
        long total = (long)(243.0 * 1024 * 1024);
        long done = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        StepText.Text = Strings.T("step.download", _version.Length > 0 ? _version : "0.30.1");
        timer.Tick += delegate
        {
            done = Math.Min(total, done + 900L * 1024);
            // Speed is fixed at 8.4 MiB/s, so the time left starts at about 243 / 8.4 ≈ 28.9 s.
            OnProgress(new Progress { Done = done, Total = total, Speed = 8.4 * 1024 * 1024, SecondsLeft = (total - done) / (8.4 * 1024 * 1024) }, true);
            // Math.Min lands the last tick exactly on total, which ends the demo the same way a
            // real install ends.
            if (done >= total) { timer.Stop(); _busy = false; ShowPage(Done); }
        };
        timer.Start();
    }

    private void PlayNow()
    {
        // Prepares the ticket and starts the game before this window closes.
        Program.PrepareTicket(_install, null);
        Program.StartGame(_install, _w);
        _w.Close();
    }
}
}
