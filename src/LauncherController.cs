/*
 * Drives the launcher window for a single game install: the constructor looks up named elements in
 * the loaded XAML, localises and wires them, and the Loaded handler starts news loading and the
 * startup sequence. StartUp, CheckGame, Work, Play and Watch move a shared GameState through
 * checking, installing, playing and rechecking. ApplyState turns that state into the status line
 * and the main button. Slow calls such as checking, installing, repairing, moving and ticket
 * preparation run on the thread pool, while progress callbacks are marshalled back through Ui. The
 * _busy flag keeps any two of these flows from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Kingpin.Launcher
{
	/// <summary>
	/// The launcher's window: the game's art behind a header, the news stream on the right,
	/// and the install, update or repair work with PLAY as the main action.
	/// </summary>
	public sealed class LauncherController
	{
		public Window Window { get { return _w; } }
		public StoreController Store { get; private set; }

		private readonly Window _w;
		private readonly Install _install;
		private readonly Settings _settings;
		private readonly GameUpdater _updater;
		private readonly bool _forceUpdate, _startMinimized;
		/// <summary>
		/// Token source for the current Work run; the Cancel button and window closing both cancel
		/// it.
		/// </summary>
		private CancellationTokenSource _work;
		private GameState _state = GameState.Checking;
		/// <summary>
		/// _busy is the shared re-entry guard for CheckGame, Work and Play. _bytes records whether
		/// the current step reports byte counts, so UiKit.Detail can format progress as sizes.
		/// </summary>
		private bool _busy, _bytes;
		private List<NewsItem> _news = new List<NewsItem>();
		/// <summary>
		/// The game process being watched, or null when none is; repair, move and Poked refuse to
		/// act while it is set.
		/// </summary>
		private Process _game;

		private readonly Image Art;
		private readonly TextBlock StatusText, Percent, Detail, Versions;
		private readonly TextBlock HeadTag, HeadTitle, HeadBody;
		private readonly TextBlock SetFolder, SetNote, SetAbout;
		private readonly ProgressBar Bar;
		private readonly Button PlayBtn, AnywayBtn, CancelBtn, HeadMore, MaxBtn;
		private readonly StackPanel NewsList;
		private readonly Grid SettingsLayer;
		private readonly Border HeadPill;
		private readonly ComboBox LimitBox, OnPlayBox, LangBox;
		private readonly CheckBox StartupBox, AutoBox;

		public LauncherController(Install install, Settings settings, bool forceUpdate, bool minimized)
		{
			_install = install;
			_settings = settings;
			_forceUpdate = forceUpdate;
			_startMinimized = minimized;

			_updater = new GameUpdater(install) { PatchUpdates = settings.GetBool("patch_updates", true) };
			// The setting is stored in MB/s and converted to bytes per second, so 5 becomes 5 ×
			// 1024 × 1024 = 5,242,880. A value of 0 means unlimited.
			Downloader.LimitBytesPerSecond = settings.GetInt("limit_mbps", 0) * 1024L * 1024L;

			_w = UiKit.LoadWindow("ui/LauncherWindow.xaml");
			_w.Title = install.DisplayName;
			var root = (FrameworkElement)_w.Content;

			Art = UiKit.Find<Image>(root, "Art");
			StatusText = UiKit.Find<TextBlock>(root, "StatusText");
			Percent = UiKit.Find<TextBlock>(root, "Percent");
			Detail = UiKit.Find<TextBlock>(root, "Detail");
			Versions = UiKit.Find<TextBlock>(root, "Versions");
			HeadTag = UiKit.Find<TextBlock>(root, "HeadTag");
			HeadTitle = UiKit.Find<TextBlock>(root, "HeadTitle");
			HeadBody = UiKit.Find<TextBlock>(root, "HeadBody");
			HeadPill = UiKit.Find<Border>(root, "HeadPill");
			HeadMore = UiKit.Find<Button>(root, "HeadMore");
			Bar = UiKit.Find<ProgressBar>(root, "Bar");
			PlayBtn = UiKit.Find<Button>(root, "PlayBtn");
			AnywayBtn = UiKit.Find<Button>(root, "AnywayBtn");
			CancelBtn = UiKit.Find<Button>(root, "CancelBtn");
			MaxBtn = UiKit.Find<Button>(root, "MaxBtn");
			NewsList = UiKit.Find<StackPanel>(root, "NewsList");
			SettingsLayer = UiKit.Find<Grid>(root, "SettingsLayer");
			SetFolder = UiKit.Find<TextBlock>(root, "SetFolder");
			SetNote = UiKit.Find<TextBlock>(root, "SetNote");
			SetAbout = UiKit.Find<TextBlock>(root, "SetAbout");
			LimitBox = UiKit.Find<ComboBox>(root, "LimitBox");
			OnPlayBox = UiKit.Find<ComboBox>(root, "OnPlayBox");
			LangBox = UiKit.Find<ComboBox>(root, "LangBox");
			StartupBox = UiKit.Find<CheckBox>(root, "StartupBox");
			AutoBox = UiKit.Find<CheckBox>(root, "AutoBox");

			UiKit.Chrome(_w, UiKit.Find<FrameworkElement>(root, "TitleBar"), true);
			UiKit.Find<Image>(root, "Emblem").Source = UiKit.Image("img/emblem.png");
			UiKit.Find<Image>(root, "Wordmark").Source = UiKit.Image("img/wordmark.png");
			// Prefers the "splash" art; otherwise it falls back to the first art name UiKit knows.
			Art.Source = UiKit.Art("splash") ?? UiKit.Art(UiKit.ArtNames.FirstOrDefault() ?? "");
			UiKit.PushIn(Art, 40);

			var webBtn = UiKit.Find<Button>(root, "WebBtn");
			webBtn.Content = Strings.T("nav.website").ToUpperInvariant();
			webBtn.Click += (s, e) => UiKit.OpenUrl("https://www.game-site.example/");
			var supportBtn = UiKit.Find<Button>(root, "SupportBtn");
			supportBtn.Content = Strings.T("nav.support").ToUpperInvariant();
			supportBtn.Click += (s, e) => UiKit.OpenUrl("https://www.game-site.example/support.html");
			UiKit.Find<Button>(root, "SettingsBtn").Click += (s, e) => ShowSettings(true);
			UiKit.Find<Button>(root, "MinBtn").Click += (s, e) => _w.WindowState = WindowState.Minimized;
			MaxBtn.Click += (s, e) => _w.WindowState = _w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
			// Swaps the maximise glyph so the button shows the action that matches the current
			// window state.
			_w.StateChanged += (s, e) => MaxBtn.Content = _w.WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
			UiKit.Find<Button>(root, "CloseBtn").Click += (s, e) => _w.Close();
			// Closing the window cancels any running install, repair or move, so the worker sees
			// the token instead of running on after the window is gone.
			_w.Closing += (s, e) => { if (_work != null) _work.Cancel(); };

			UiKit.Find<TextBlock>(root, "NewsTitle").Text = Strings.T("news.title");
			PlayBtn.Click += (s, e) => MainAction();
			AnywayBtn.Content = Strings.T("btn.playanyway");
			// Starts the game without installing the available update. ApplyState only shows this
			// button in the UpdateAvailable state.
			AnywayBtn.Click += (s, e) => Play();
			CancelBtn.Content = Strings.T("btn.cancel");
			CancelBtn.Click += (s, e) => { if (_work != null) _work.Cancel(); };
			HeadMore.Content = Strings.T("news.more") + "  →";

			_w.KeyDown += (s, e) => { if (e.Key == Key.Escape && SettingsLayer.Visibility == Visibility.Visible) ShowSettings(false); };

			BuildSettings(root);
			Store = new StoreController(_w, install);
			// A null headline fills the header with the setup tagline until LoadNews supplies a
			// real item.
			SetHeadline(null);
			UpdateVersions();
			SetButton(Strings.T("btn.wait"), false);
			StatusText.Text = Strings.T("status.checking");
			Bar.Visibility = Visibility.Hidden;

			// Work that touches the window waits for Loaded. News loading runs without being
			// awaited, so it does not hold up the update check.
			_w.Loaded += async (s, e) =>
			{
				if (_startMinimized) _w.WindowState = WindowState.Minimized;
				LoadNews();
				Store.RefreshHeader();
				await StartUp();
			};
		}

		private async Task StartUp()
		{
			// The file is refreshed on every start so the game directory always names the launcher
			// that is running now.
			WriteLauncherPath();
			var running = _updater.RunningGames();
			// If a copy of the game is already running, the launcher only watches it. Self-update
			// and the game check are skipped until the game exits, and Watch's exit handler runs
			// that check.
			if (running.Length > 0) { Watch(running[0]); return; }
			// A true result means another copy of the launcher has taken over. Status text from
			// the self-updater runs on a worker thread, so it is posted through Ui.
			if (await Task.Run(() => SelfUpdater.TryUpdate(_install, Program.Args, t => Ui(() => StatusText.Text = t), CancellationToken.None)))
			{
				// The new copy is running; this one bows out.
				Application.Current.Shutdown();
				return;
			}
			// Started without awaiting, so reporting never delays the game check.
			Task.Run(() => Attribution.Report(_install, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
			// A forced update from the command line wins over the auto_update setting.
			await CheckGame(_forceUpdate || _settings.GetBool("auto_update", true));
		}

		public async Task CheckGame(bool autoUpdate)
		{
			// Returns at once if another flow holds _busy, so an overlapping check, for example
			// from Watch or Poked, is dropped rather than queued.
			if (_busy) return;
			_busy = true;
			SetButton(Strings.T("btn.wait"), false);
			StatusText.Text = Strings.T("status.checking");
			StatusText.Foreground = (Brush)Application.Current.Resources["GoldHi"];
			_state = await Task.Run(() => _updater.Check());
			// _busy is cleared before RunInstall, because Work takes the same guard and would
			// otherwise return without doing anything.
			_busy = false;
			UpdateVersions();
			ApplyState();
			// Auto-update installs whenever something is missing or outdated. The Ready, Offline
			// and failed states just wait for the user.
			if (autoUpdate && (_state == GameState.UpdateAvailable || _state == GameState.UpdateRequired || _state == GameState.NotInstalled))
				await RunInstall();
		}

		/// <summary>
		/// Resets the progress widgets, then maps _state to the status text, its colour and the
		/// main button. Work calls this first and then overwrites the status text with its own
		/// outcome.
		/// </summary>
		private void ApplyState()
		{
			Bar.Visibility = Visibility.Hidden;
			Percent.Text = Detail.Text = "";
			CancelBtn.Visibility = Visibility.Collapsed;
			AnywayBtn.Visibility = Visibility.Collapsed;
			StatusText.Foreground = (Brush)Application.Current.Resources["GoldHi"];
			var m = _updater.Manifest;
			switch (_state)
			{
				case GameState.NotInstalled:
					StatusText.Text = Strings.T("status.notinstalled") + (m != null ? "  ·  " + Downloader.Size(m.Size) : "");
					SetButton(Strings.T("btn.install"), true); break;
				case GameState.UpdateAvailable:
					StatusText.Text = Strings.T("status.update", m.Version) + UpdateSize();
					SetButton(Strings.T("btn.update"), true);
					AnywayBtn.Visibility = Visibility.Visible; break;
				case GameState.UpdateRequired:
					StatusText.Text = Strings.T("status.required", m.Version) + UpdateSize();
					SetButton(Strings.T("btn.update"), true); break;
				case GameState.Ready:
					// With no manifest the game is still playable. An error starting with
					// "manifest refused" selects the "no check" wording, and any other error
					// selects the offline wording.
					StatusText.Text = m != null ? Strings.T("status.ready")
						: (_updater.Error.StartsWith("manifest refused") ? Strings.T("status.nocheck") : Strings.T("status.offline"));
					SetButton(Strings.T("btn.play"), true); break;
				case GameState.Offline:
					StatusText.Text = Strings.T("status.offline_none");
					StatusText.Foreground = (Brush)Application.Current.Resources["Danger"];
					SetButton(Strings.T("btn.retry"), true); break;
				// Covers every remaining state, including a failed check, and shows the updater's
				// error text with a retry button.
				default:
					StatusText.Text = Strings.T("status.failed", _updater.Error);
					StatusText.Foreground = (Brush)Application.Current.Resources["Danger"];
					SetButton(Strings.T("btn.retry"), true); break;
			}
		}

		private string UpdateSize()
		{ return _updater.UpdateBytes > 0 ? "  ·  " + Strings.T("status.updatesize", Downloader.Size(_updater.UpdateBytes)) : ""; }

		private void SetButton(string text, bool enabled) { PlayBtn.Content = text; PlayBtn.IsEnabled = enabled; }

		/// <summary>
		/// PLAY button handler. The button's label was set by ApplyState, and the same switch
		/// decides the action: install or update, play, or re-check for Offline and failures.
		/// </summary>
		private async void MainAction()
		{
			switch (_state)
			{
				case GameState.NotInstalled: case GameState.UpdateAvailable: case GameState.UpdateRequired:
					await RunInstall(); break;
				case GameState.Ready:
					Play(); break;
				default:
					await CheckGame(false); break;
			}
		}

		private async Task RunInstall()
		{
			await Work(c =>
			{
				// InstallLatest runs on a worker thread; Step and OnProgress post their updates
				// back to the window.
				_updater.InstallLatest(Step, OnProgress, c);
				return Strings.T("status.updated", _updater.Current != null ? _updater.Current.Version : "");
			});
		}

		/// <summary>
		/// Runs a long job on the thread pool with progress and cancel UI, then re-checks the game
		/// and shows the outcome. The job returns a success message. Cancellation is recorded as an
		/// empty error and any other exception as its message, so null means success.
		/// </summary>
		private async Task Work(Func<CancellationToken, string> job)
		{
			if (_busy) return;
			_busy = true;
			_work = new CancellationTokenSource();
			SetButton(Strings.T("btn.wait"), false);
			AnywayBtn.Visibility = Visibility.Collapsed;
			CancelBtn.Visibility = Visibility.Visible;
			Bar.Visibility = Visibility.Visible;
			Bar.Value = 0;
			string done = null, error = null;
			var token = _work.Token;
			await Task.Run(() =>
			{
				try { done = job(token); }
				catch (OperationCanceledException) { error = ""; }
				catch (Exception e) { Log.Error(e.ToString()); error = e.Message; }
			});
			_busy = false;
			CancelBtn.Visibility = Visibility.Collapsed;
			// The uninstall entry is rewritten with whatever version is now installed, even after
			// a failed or cancelled job, so the installed-programs record follows the disk.
			if (_updater.Current != null) Installer.WriteUninstallEntry(_install, _updater.Current.Version);
			// The state is always re-derived by a fresh check instead of being assumed from the
			// job's result.
			_state = await Task.Run(() => _updater.Check());
			UpdateVersions();
			ApplyState();
			if (error != null)
			{
				StatusText.Text = error.Length == 0 ? Strings.T("status.cancelled") : Strings.T("status.failed", error);
				StatusText.Foreground = (Brush)Application.Current.Resources[error.Length == 0 ? "Muted" : "Danger"];
			}
			else if (!string.IsNullOrEmpty(done) && _state == GameState.Ready)
			{
				StatusText.Text = done;
				StatusText.Foreground = (Brush)Application.Current.Resources["Ok"];
			}
		}

		private void Step(string text)
		{
			Ui(() =>
			{
				StatusText.Text = text;
				// Compares the step text with the fixed prefix of the localised template before
				// its first placeholder. A template like "Downloading {0}" gives the prefix
				// "Downloading", so download and self-update steps switch the detail line to byte
				// units.
				_bytes = text.StartsWith(Strings.T("step.download").Split('{')[0].Trim()) || text.StartsWith(Strings.T("step.selfupdate").Split('{')[0].Trim());
			});
		}

		private void OnProgress(Progress p)
		{
			Ui(() =>
			{
				// Bar.Value is a fraction of Done over Total, so 30 of 120 gives 0.25. A zero
				// Total shows 0 instead of dividing by zero.
				Bar.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
				Percent.Text = UiKit.Percent(p);
				Detail.Text = UiKit.Detail(p, _bytes);
			});
		}

		/// <summary>
		/// BeginInvoke queues the action on the window's dispatcher without waiting, so worker
		/// threads never block on the UI.
		/// </summary>
		private void Ui(Action a) { _w.Dispatcher.BeginInvoke(a); }

		private void WriteLauncherPath()
		{
			// Only writes when the game directory exists; before the first install there is
			// nowhere to put the file. Failures are logged and never stop startup or play.
			try { if (Directory.Exists(_install.GameDir)) File.WriteAllText(Path.Combine(_install.GameDir, "launcher.txt"), _install.LauncherPath + "\r\n"); }
			catch (Exception e) { Log.Warn("launcher.txt: " + e.Message); }
		}

		/// <summary>
		/// Prepares the account ticket off the UI thread, starts the game, then applies the on_play
		/// setting. "close" exits the launcher, "minimize" hides the window, and "stay" leaves it
		/// as is.
		/// </summary>
		private async void Play()
		{
			if (_busy) return;
			_busy = true;
			SetButton(Strings.T("btn.wait"), false);
			WriteLauncherPath();
			await Task.Run(() => Program.PrepareTicket(_install, Store.Account));
			_busy = false;
			var p = Program.StartGame(_install, _w);
			// A null process means the start failed, so ApplyState restores the PLAY button that
			// was disabled above.
			if (p == null) { ApplyState(); return; }
			var after = _settings.Get("on_play", "minimize");
			if (after == "close") { Application.Current.Shutdown(); return; }
			if (after == "minimize") _w.WindowState = WindowState.Minimized;
			Watch(p);
		}

		/// <summary>
		/// Marks the game as running and rechecks once it exits. _state is forced to Ready so
		/// MainAction cannot start an install while the game holds its files.
		/// </summary>
		private void Watch(Process p)
		{
			_game = p;
			_state = GameState.Ready;
			SetButton(Strings.T("btn.running"), false);
			StatusText.Text = Strings.T("status.running");
			AnywayBtn.Visibility = Visibility.Collapsed;
			try
			{
				p.EnableRaisingEvents = true;
				// Exited is raised off the UI thread, so the handler is marshalled through Ui. It
				// restores the window only if the launcher minimised it, then rechecks with
				// auto-update honoured.
				p.Exited += (s, e) => Ui(async () =>
				{
					Log.Info("the game closed (exit " + SafeExit(p) + ")");
					_game = null;
					if (_w.WindowState == WindowState.Minimized && _settings.Get("on_play", "minimize") == "minimize")
						_w.WindowState = WindowState.Normal;
					await CheckGame(_settings.GetBool("auto_update", true));
				});
				// A process that exited before the handler was attached would never raise Exited,
				// so this case is rechecked here, without auto-update.
				if (p.HasExited) Ui(async () => await CheckGame(false));
			}
			catch (Exception e) { Log.Warn("watching the game: " + e.Message); }
		}

		private static string SafeExit(Process p)
		{
			// ExitCode can throw, for example for a process the launcher did not start, so the log
			// shows "?" instead.
			try { return p.ExitCode.ToString(); } catch (Exception) { return "?"; }
		}

		/// <summary>
		/// Brings the window forward when something outside the window calls in. It rechecks the
		/// game only when no job is running and no game is being watched.
		/// </summary>
		public async void Poked(bool update)
		{
			if (_w.WindowState == WindowState.Minimized) _w.WindowState = WindowState.Normal;
			_w.Activate();
			if (!_busy && _game == null) await CheckGame(update || _settings.GetBool("auto_update", true));
		}

		// ---- news ----

		private void UpdateVersions()
		{
			var game = _updater.Current != null ? _updater.Current.Version : null;
			// The game version is omitted until one is installed. The same text is copied to the
			// About line in settings.
			Versions.Text = (string.IsNullOrEmpty(game) ? "" : Strings.T("ver.game", game) + "   ·   ")
				+ Strings.T("ver.launcher", Config.LauncherVersion) + (Config.DevMode ? "   ·   DEV" : "");
			SetAbout.Text = Versions.Text;
		}

		private async void LoadNews()
		{
			// Loads on the thread pool and rebuilds the list. The first item also becomes the
			// header headline and gets the highlighted card.
			_news = await Task.Run(() => News.Load(_install));
			NewsList.Children.Clear();
			if (_news.Count == 0)
			{
				NewsList.Children.Add(new TextBlock { Text = Strings.T("news.empty"), Foreground = (Brush)Application.Current.Resources["Muted"], TextWrapping = TextWrapping.Wrap });
				return;
			}
			SetHeadline(_news[0]);
			for (var i = 0; i < _news.Count; i++)
				NewsList.Children.Add(NewsCard(_news[i], i == 0));
		}

		/// <summary>
		/// Fills the header from a news item, falling back to the setup texts when there is no item
		/// or a field is null. The pill and "more" button are shown only when the item has a tag or
		/// a URL.
		/// </summary>
		private void SetHeadline(NewsItem n)
		{
			HeadPill.Visibility = n != null && n.Tag.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
			HeadTag.Text = n != null ? n.Tag.ToUpperInvariant() : "";
			HeadTitle.Text = (n != null ? n.Title : null) ?? Strings.T("setup.tagline");
			HeadBody.Text = (n != null ? n.Body : null) ?? Strings.T("setup.sub");
			HeadMore.Visibility = n != null && n.Url.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
			HeadMore.Tag = n != null ? n.Url : null;
			// Removing the handler before adding it keeps repeated calls from attaching
			// OpenHeadline more than once. The URL is read from HeadMore.Tag at click time.
			HeadMore.Click -= OpenHeadline;
			HeadMore.Click += OpenHeadline;
			// The art is swapped and faded in only when the item's image resolves and differs from
			// the current one. This avoids a flicker when the same headline is selected again.
			if (n != null && n.Image.Length > 0 && UiKit.Art(n.Image) != null && Art.Source != UiKit.Art(n.Image))
			{
				Art.Opacity = 0;
				Art.Source = UiKit.Art(n.Image);
				UiKit.Fade(Art, 1, 0.8);
			}
		}

		private void OpenHeadline(object s, RoutedEventArgs e) { UiKit.OpenUrl(HeadMore.Tag as string); }

		/// <summary>
		/// Builds one clickable news card. The first card gets a stronger background and a left
		/// border, hovering brightens the card, and leaving restores the card's own base colour.
		/// </summary>
		private FrameworkElement NewsCard(NewsItem n, bool first)
		{
			var res = Application.Current.Resources;
			var card = new Border
			{
				CornerRadius = new CornerRadius(8),
				Background = new SolidColorBrush(first ? Color.FromArgb(0x55, 0x1A, 0x22, 0x36) : Color.FromArgb(0x33, 0x1A, 0x22, 0x36)),
				BorderBrush = new SolidColorBrush(Color.FromArgb(first ? (byte)0x88 : (byte)0x44, 0x8F, 0x6D, 0x2C)),
				BorderThickness = new Thickness(first ? 1 : 0, 0, 0, 0),
				Padding = new Thickness(14, 11, 14, 12),
				Margin = new Thickness(0, 0, 4, 10),
				Cursor = Cursors.Hand
			};
			var stack = new StackPanel();
			var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
			if (n.Tag.Length > 0) meta.Children.Add(new TextBlock { Text = n.Tag.ToUpperInvariant(), Style = (Style)res["Head"], FontSize = 11, Foreground = (Brush)res["Gold"], Margin = new Thickness(0, 0, 10, 0) });
			if (n.Date.Length > 0) meta.Children.Add(new TextBlock { Text = n.Date, FontSize = 11, Foreground = (Brush)res["Muted"] });
			stack.Children.Add(meta);
			stack.Children.Add(new TextBlock { Text = n.Title, Style = (Style)res["Head"], FontSize = 17, Foreground = (Brush)res["Text"], TextWrapping = TextWrapping.Wrap });
			if (n.Body.Length > 0) stack.Children.Add(new TextBlock { Text = n.Body, FontSize = 13, Foreground = (Brush)res["Muted"], TextWrapping = TextWrapping.Wrap, MaxHeight = 54, TextTrimming = TextTrimming.WordEllipsis, Margin = new Thickness(0, 3, 0, 0) });
			card.Child = stack;
			card.MouseEnter += (s, e) => card.Background = new SolidColorBrush(Color.FromArgb(0x77, 0x1A, 0x22, 0x36));
			card.MouseLeave += (s, e) => card.Background = new SolidColorBrush(first ? Color.FromArgb(0x55, 0x1A, 0x22, 0x36) : Color.FromArgb(0x33, 0x1A, 0x22, 0x36));
			// A single click promotes the card to the header. A double click, which also raises
			// this event with ClickCount 2, opens the item's link as well.
			card.MouseLeftButtonUp += (s, e) =>
			{
				SetHeadline(n);
				if (n.Url.Length > 0 && e.ClickCount == 2) UiKit.OpenUrl(n.Url);
			};
			return card;
		}

		// ---- settings ----

		private static readonly int[] Limits = { 0, 1, 2, 5, 10, 20, 50 };

		private void BuildSettings(FrameworkElement root)
		{
			UiKit.Find<TextBlock>(root, "SetTitle").Text = Strings.T("settings.title");
			UiKit.Find<TextBlock>(root, "SetFolderLabel").Text = Strings.T("settings.folder").ToUpperInvariant();
			UiKit.Find<TextBlock>(root, "SetLimitLabel").Text = Strings.T("settings.limit").ToUpperInvariant();
			UiKit.Find<TextBlock>(root, "SetOnPlayLabel").Text = Strings.T("settings.onplay").ToUpperInvariant();
			UiKit.Find<TextBlock>(root, "SetLangLabel").Text = Strings.T("settings.language").ToUpperInvariant();
			StartupBox.Content = Strings.T("settings.startup");
			AutoBox.Content = Strings.T("settings.autoupdate");

			foreach (var limit in Limits) LimitBox.Items.Add(limit == 0 ? Strings.T("settings.unlimited") : limit + " MB/s");
			// IndexOf returns -1 for a stored value not in the list, so the box shows the first
			// entry, unlimited, while the stored value itself is kept.
			LimitBox.SelectedIndex = Math.Max(0, Array.IndexOf(Limits, _settings.GetInt("limit_mbps", 0)));
			LimitBox.SelectionChanged += (s, e) =>
			{
				// Math.Max guards against SelectedIndex -1 when the selection is cleared. The new
				// limit applies to the Downloader at once, without a restart.
				var v = Limits[Math.Max(0, LimitBox.SelectedIndex)];
				_settings.Set("limit_mbps", v);
				Downloader.LimitBytesPerSecond = v * 1024L * 1024L;
				SaveSettings();
			};
			// Stored keys for the on_play setting, in the same order as the box items. Play and
			// Watch compare against these strings.
			var onPlay = new[] { "minimize", "close", "stay" };
			foreach (var k in onPlay) OnPlayBox.Items.Add(Strings.T("onplay." + k));
			OnPlayBox.SelectedIndex = Math.Max(0, Array.IndexOf(onPlay, _settings.Get("on_play", "minimize")));
			OnPlayBox.SelectionChanged += (s, e) => { _settings.Set("on_play", onPlay[Math.Max(0, OnPlayBox.SelectedIndex)]); SaveSettings(); };
			foreach (var key in Strings.LanguageNames) LangBox.Items.Add(key);
			LangBox.SelectedIndex = Math.Max(0, Array.IndexOf(Strings.Languages, Strings.Language));
			LangBox.SelectionChanged += (s, e) =>
			{
				_settings.Set("language", Strings.Languages[Math.Max(0, LangBox.SelectedIndex)]);
				SaveSettings();
				// The language is only saved here. The note tells the user it applies after a
				// restart.
				SetNote.Text = Strings.T("settings.restart"); SetNote.Visibility = Visibility.Visible;
			};
			// If the startup state cannot be read, the box stays unchecked and no error is shown.
			try { StartupBox.IsChecked = Installer.StartsWithWindows(_install); }
			catch (Exception) { }
			StartupBox.Click += (s, e) => { try { Installer.SetStartWithWindows(_install, StartupBox.IsChecked == true); } catch (Exception ex) { Log.Warn("start with Windows: " + ex.Message); } };
			AutoBox.IsChecked = _settings.GetBool("auto_update", true);
			AutoBox.Click += (s, e) => { _settings.Set("auto_update", AutoBox.IsChecked == true); SaveSettings(); };

			var moveBtn = UiKit.Find<Button>(root, "MoveBtn");
			moveBtn.Content = Strings.T("settings.move");
			moveBtn.Click += (s, e) => MoveGame();
			var repairBtn = UiKit.Find<Button>(root, "RepairBtn");
			repairBtn.Content = Strings.T("settings.repair");
			// Repair uses the same Work flow as install. A positive result is the number of files
			// repaired, a negative one is reported as a full update, and 0 means nothing needed
			// fixing.
			repairBtn.Click += async (s, e) =>
			{
				if (_busy || _game != null) return;
				ShowSettings(false);
				await Work(c =>
				{
					var n = _updater.Repair(Step, OnProgress, c);
					return n != 0 ? (n >= 0 ? Strings.T("status.repaired", n) : Strings.T("status.updated", _updater.Current != null ? _updater.Current.Version : "")) : Strings.T("status.allgood");
				});
			};
			var logsBtn = UiKit.Find<Button>(root, "LogsBtn");
			logsBtn.Content = Strings.T("settings.logs");
			logsBtn.Click += (s, e) => UiKit.OpenFolder(Install.SaveDir);
			var launcherLogsBtn = UiKit.Find<Button>(root, "LauncherLogsBtn");
			launcherLogsBtn.Content = Strings.T("settings.launcherlogs");
			launcherLogsBtn.Click += (s, e) => UiKit.OpenFolder(_install.LogDir);
			var uninstallBtn = UiKit.Find<Button>(root, "UninstallBtn");
			uninstallBtn.Content = Strings.T("settings.uninstall");
			uninstallBtn.Click += (s, e) =>
			{
				// The uninstaller is a new launcher process started with "--uninstall". This one
				// shuts down only if that start succeeded.
				try { Process.Start(new ProcessStartInfo(_install.LauncherPath, "--uninstall") { UseShellExecute = false }); Application.Current.Shutdown(); }
				catch (Exception ex) { Log.Warn("uninstall: " + ex.Message); }
			};
			var doneBtn = UiKit.Find<Button>(root, "SetDone");
			doneBtn.Content = Strings.T("settings.done");
			doneBtn.Click += (s, e) => ShowSettings(false);
		}

		private void SaveSettings()
		{
			// Save failures are only logged, so a change made in the UI stays in effect for this
			// session even if it was not written.
			try { _settings.Save(); } catch (Exception e) { Log.Warn("settings: " + e.Message); }
		}

		public void ShowSettings(bool show)
		{
			// The folder label is refreshed on both show and hide, so it reflects a move that
			// finished while the panel was closed.
			SetFolder.Text = _install.GameDir;
			if (show)
			{
				SettingsLayer.Visibility = Visibility.Visible;
				SettingsLayer.Opacity = 0;
				UiKit.Fade(SettingsLayer, 1, 0.2);
			}
			else SettingsLayer.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Asks for a target folder, then moves the game in a Work job. The install override and
		/// saved game_dir change only after MoveGameTo returns, so a failed or cancelled move
		/// leaves the old location in effect.
		/// </summary>
		private async void MoveGame()
		{
			if (_busy || _game != null) return;
			string target;
			using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = Strings.T("folder.pick"), SelectedPath = Path.GetDirectoryName(_install.GameDir) ?? "" })
			{
				if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrEmpty(dlg.SelectedPath)) return;
				target = dlg.SelectedPath;
				// A folder that already has entries is not used directly; the game goes into a
				// named subfolder inside it.
				if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any()) target = Path.Combine(target, "Kingpin Legacy Game");
			}
			ShowSettings(false);
			await Work(c =>
			{
				_updater.MoveGameTo(target, Step, c);
				_install.GameDirOverride = target;
				_settings.Set("game_dir", target);
				// Saved directly on the worker thread rather than through SaveSettings, so a save
				// failure fails the whole job and is reported as an error.
				_settings.Save();
				WriteLauncherPath();
				return Strings.T("status.ready");
			});
			SetFolder.Text = _install.GameDir;
		}
	}
}
