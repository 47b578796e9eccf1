/*
 * Runs the launcher's account and store panels. It looks up named elements in the window, wires
 * the tab, sign-in and account handlers, and builds every dialog into one shared dialog body.
 * Sign-in is a two-step email-code exchange. The store fetches a catalogue over the account's RPC
 * call, keeps it in _cat, and renders token, subscription and pack cards from that one reply. A
 * money purchase calls a checkout RPC and opens the returned URL only if its host passes
 * PaymentUrlAllowed. It then polls the order on a worker thread under the token source in _poll,
 * which also stops Escape from closing the dialog. Network calls run through Task.Run, and their
 * results are applied back on the UI thread after each await.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Kingpin.Launcher
{
    /// <summary>Controls the sign-in panel and the store panel, and owns the Stripe
    /// flow: create a checkout, open it in the player's browser and poll the store
    /// server for the result.</summary>
    public sealed class StoreController
    {
        readonly Window _w;
        readonly FrameworkElement _root;
        readonly Account _account;
        readonly Grid HomePage, StorePage, DialogLayer;
        readonly StackPanel StoreList, DialogBody;
        readonly TextBlock StoreBalance, AccName, AccHq, AccTokens;
        readonly Border AccountChip;
        readonly Button TabPlay, TabStore, SignInBtn;
        /// <summary>
        /// The last catalogue reply. LoadStore and the age confirmation set it. RenderStore, the
        /// cards, BuyDialog and SubscribeDialog all read flags and consent texts from it, so it
        /// must hold a reply before RenderStore runs.
        /// </summary>
        Dictionary<string, object> _cat;
        /// <summary>
        /// True while the store tab is visible. Sign-in, sign-out, checkout results and retry ticks
        /// reload the store only when this is set.
        /// </summary>
        bool _storeShown;
        /// <summary>
        /// Non-null only while Pending waits on an order. CloseDialog cancels it, and the Escape
        /// handler refuses to close the dialog while it is set.
        /// </summary>
        CancellationTokenSource _poll;

        /// <summary>
        /// Every brush, style and font below is looked up by key here, so keys such as "Muted",
        /// "GoldHi" and "PlayButton" must exist among the application resources.
        /// </summary>
        ResourceDictionary R
        {
            get { return Application.Current.Resources; }
        }

        /// <summary>
        /// Resolves every named element from the window's content, so that content must already be
        /// loaded. It then sets the localised labels, wires the handlers and starts on the Play tab
        /// with the chip matching the saved session.
        /// </summary>
        public StoreController(Window w, Install install)
        {
            _w = w;
            // The element lookups below search from this root, so the window's Content must be a
            // FrameworkElement holding all the named parts.
            _root = (FrameworkElement)w.Content;
            // The session file comes from the install's profile, so each profile keeps its own
            // sign-in.
            _account = new Account(Session.DefaultPath(install.Profile));
            HomePage = UiKit.Find<Grid>(_root, "HomePage");
            StorePage = UiKit.Find<Grid>(_root, "StorePage");
            DialogLayer = UiKit.Find<Grid>(_root, "DialogLayer");
            StoreList = UiKit.Find<StackPanel>(_root, "StoreList");
            DialogBody = UiKit.Find<StackPanel>(_root, "DialogBody");
            StoreBalance = UiKit.Find<TextBlock>(_root, "StoreBalance");
            AccName = UiKit.Find<TextBlock>(_root, "AccName");
            AccHq = UiKit.Find<TextBlock>(_root, "AccHq");
            AccTokens = UiKit.Find<TextBlock>(_root, "AccTokens");
            AccountChip = UiKit.Find<Border>(_root, "AccountChip");
            TabPlay = UiKit.Find<Button>(_root, "TabPlay");
            TabStore = UiKit.Find<Button>(_root, "TabStore");
            SignInBtn = UiKit.Find<Button>(_root, "SignInBtn");
            UiKit.Find<TextBlock>(_root, "StoreTitle").Text = Strings.T("store.title");
            TabPlay.Content = Strings.T("tab.play");
            TabStore.Content = Strings.T("tab.store");
            SignInBtn.Content = Strings.T("acct.signin");
            TabPlay.Click += delegate { ShowStore(false); };
            TabStore.Click += delegate { ShowStore(true); };
            SignInBtn.Click += delegate { SignInDialog(); };
            AccountChip.MouseLeftButtonUp += delegate { AccountDialog(); };
            // Escape closes a dialog only when no order poll is running. While checkout is
            // pending, the player leaves through the dialog's own cancel button or the result
            // screen.
            _w.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.Key == Key.Escape && DialogLayer.Visibility == Visibility.Visible && _poll == null)
                    CloseDialog();
            };
            // Showing the home page first sets both tab colours. UpdateChip then chooses between
            // the sign-in button and the account chip from local session state, without a network
            // call.
            ShowStore(false);
            UpdateChip();
        }

        /// <summary>
        /// Hands out the single Account this controller built, so other callers share the same
        /// session rather than opening their own.
        /// </summary>
        public Account Account
        {
            get { return _account; }
        }

        /// <summary>Switch the visible tab. Showing the store declares nothing about
        /// age; that comes only from the store's age step, where the player ticks a
        /// box and confirms.</summary>
        public void ShowStore(bool store)
        {
            // Every switch to the store tab fades it in and refetches the catalogue. Switching to
            // Play only swaps visibility and colours.
            _storeShown = store;
            HomePage.Visibility = store ? Visibility.Collapsed : Visibility.Visible;
            StorePage.Visibility = store ? Visibility.Visible : Visibility.Collapsed;
            TabPlay.Foreground = (Brush)R[store ? "Muted" : "GoldHi"];
            TabStore.Foreground = (Brush)R[store ? "GoldHi" : "Muted"];
            if (store)
            {
                // Opacity is reset to 0 first, so the fade runs from transparent on each visit
                // rather than from wherever a previous fade stopped.
                StorePage.Opacity = 0;
                UiKit.Fade(StorePage, 1, 0.25);
                LoadStore();
            }
        }

        // ---------------------------------------------------------------- chip

        void UpdateChip()
        {
            // Depends only on local state. Signing out also blanks the balance strip, so a
            // previous player's balance does not stay on screen.
            bool on = _account.SignedIn;
            SignInBtn.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            AccountChip.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (!on) StoreBalance.Text = "";
        }

        /// <summary>Fills the account chip and the balance strip from the game server.</summary>
        public async Task RefreshHeader()
        {
            // Makes two calls on worker threads: Confirm plus the catalogue for name and tokens,
            // then profile_get for this user's hq. An ApiError from either is only logged, and
            // UpdateChip runs in every case that reaches the end.
            if (!_account.SignedIn) { UpdateChip(); return; }
            try
            {
                var r = await Task.Run(delegate
                {
                    // A failed Confirm returns null, which the caller treats as having nothing to
                    // show rather than as an error.
                    if (!_account.Confirm()) return null;
                    return _account.Call("beta_web_catalogue", null);
                });
                if (r == null) { UpdateChip(); return; }
                ApplyCatalogueHeader(r);
                string uid = _account.UserId;
                // profile_get takes an array of ids and answers with profiles keyed by id, so the
                // value is read from profiles then uid, then hq.
                var hq = Json.Sub(Json.Sub(
                    await Task.Run(delegate { return _account.Call("profile_get", new Dictionary<string, object> { { "ids", new[] { uid } } }); }),
                    "profiles"), uid);
                long h = Json.Long(hq, "hq");
                // A missing or zero hq clears the line. For example, hq 12 shows the acct.hq text
                // filled with 12.
                AccHq.Text = h > 0 ? Strings.T("acct.hq", h) : "";
            }
            catch (ApiError e) { Log.Info("header: " + e.Message); }
            UpdateChip();
        }

        /// <summary>
        /// Shared by RefreshHeader and RenderStore, so the chip and the balance strip always come
        /// from the same reply. For example, tokens 12500 shows as "12,500" in both places.
        /// </summary>
        void ApplyCatalogueHeader(Dictionary<string, object> r)
        {
            var acct = Json.Sub(r, "account");
            AccName.Text = Json.Str(acct, "name");
            long t = Json.Long(r, "tokens");
            AccTokens.Text = N(t);
            StoreBalance.Text = Strings.T("store.balance", N(t));
        }

        // ------------------------------------------------------------- dialog

        /// <summary>Fade the dialog in.</summary>
        void OpenDialog()
        {
            // Clearing the body means only one dialog exists at a time. Opening any dialog
            // replaces whatever was shown, including the pending-order screen when Result takes
            // over.
            DialogBody.Children.Clear();
            DialogLayer.Visibility = Visibility.Visible;
            DialogLayer.Opacity = 0;
            UiKit.Fade(DialogLayer, 1, 0.2);
        }

        void CloseDialog()
        {
            // Cancelling the token lets OrderPoller.Wait stop early. Nulling the field re-enables
            // Escape and keeps a later close from cancelling a finished source.
            if (_poll != null) _poll.Cancel();
            _poll = null;
            DialogLayer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Title, Line, Label and the other small builders append to DialogBody unless given
        /// another panel. They return the element so a caller can change its text or wire its click
        /// later.
        /// </summary>
        TextBlock Title(string t)
        {
            return Add(new TextBlock
            {
                Text = t, Style = (Style)R["Head"], FontSize = 24, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });
        }

        /// <summary>
        /// The brush argument is a resource key, not a colour. Callers pass "Danger", "Teal",
        /// "Muted" and similar.
        /// </summary>
        TextBlock Line(string t, string brush = "Text", double size = 14, Panel to = null)
        {
            return Add(new TextBlock
            {
                Text = t, FontSize = size, Foreground = (Brush)R[brush],
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
            }, to);
        }

        TextBlock Label(string t)
        {
            return Add(new TextBlock
            {
                Text = t, FontSize = 12, Foreground = (Brush)R["Muted"], Margin = new Thickness(0, 4, 0, 5)
            });
        }

        /// <summary>
        /// Returns the same element, keeping its own type, so calls such as Btn(...).Click += chain
        /// directly.
        /// </summary>
        T Add<T>(T e, Panel to = null) where T : UIElement
        {
            (to ?? DialogBody).Children.Add(e);
            return e;
        }

        /// <summary>
        /// Code mode uses a larger heading font and caps input at 9 characters. The sign-in step
        /// keeps only the digits and needs exactly 6. The email box is capped at 254 characters,
        /// the usual upper bound for an address.
        /// </summary>
        TextBox Input(bool code = false)
        {
            return Add(new TextBox
            {
                FontSize = code ? 22 : 16,
                Padding = new Thickness(10, 7, 10, 7),
                Background = new SolidColorBrush(Color.FromArgb(0x66, 0x1A, 0x22, 0x36)),
                Foreground = (Brush)R["Text"],
                CaretBrush = (Brush)R["GoldHi"],
                BorderBrush = (Brush)R["Line"],
                Margin = new Thickness(0, 0, 0, 12),
                FontFamily = code ? (FontFamily)R["HeadFont"] : (FontFamily)R["Body"],
                MaxLength = code ? 9 : 254,
            });
        }

        /// <summary>
        /// Only the "PlayButton" style gets a fixed 46-pixel height and side padding. The right
        /// margin of 10 spaces the buttons apart when several share a Row.
        /// </summary>
        Button Btn(string text, string style, Panel to = null, double size = 16)
        {
            var b = new Button
            {
                Content = text, Style = (Style)R[style], FontSize = size,
                Margin = new Thickness(0, 0, 10, 0)
            };
            if (style == "PlayButton") { b.Height = 46; b.Padding = new Thickness(18, 0, 18, 0); }
            return Add(b, to);
        }

        StackPanel Row(Panel to = null)
        {
            // A horizontal strip used to put a dialog's action buttons side by side.
            return Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) }, to);
        }

        // ---------------------------------------------------- request a code

        public void SignInDialog()
        {
            // Both steps share one button, go. While codeStep is false it sends a code; once a
            // code has gone out it verifies one. The step flag, resend button and countdown live
            // in local closures, so each opening of the dialog starts fresh.
            OpenDialog();
            Title(Strings.T("signin.title"));
            Line(Strings.T("signin.sub"), "Muted");
            Label(Strings.T("signin.email"));
            var email = Input();
            var codeLabel = Label(Strings.T("signin.code"));
            var code = Input(true);
            // The code label and box stay hidden until a code has actually been sent.
            codeLabel.Visibility = code.Visibility = Visibility.Collapsed;
            var msg = Line("", "Danger");
            var row = Row();
            var go = Btn(Strings.T("signin.send"), "PlayButton", row, 18);
            Btn(Strings.T("btn.cancel"), "LinkButton", row).Click += delegate { CloseDialog(); };
            bool codeStep = false;
            // Counts the resend cooldown down by one each second once a code has been sent.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            int wait = 0;
            Button resend = null;
            timer.Tick += delegate
            {
                // Ticks that arrive before the resend button exists do nothing.
                if (resend == null) return;
                wait--;
                // With wait at 30, the first tick leaves 29 and shows the signin.wait text with
                // 29. At 0 the button is enabled, its label goes back to resend, and the timer
                // stops.
                resend.IsEnabled = wait <= 0;
                resend.Content = wait > 0 ? Strings.T("signin.wait", wait) : Strings.T("signin.resend");
                if (wait <= 0) timer.Stop();
            };
            // Declared as null first so the resend handler inside the lambda can call send itself.
            Func<Task> send = null;
            send = async delegate
            {
                string em = email.Text.Trim();
                if (!em.Contains("@") || em.Length < 5) { msg.Text = Strings.T("signin.bademail"); return; }
                go.IsEnabled = false;
                msg.Text = "";
                try
                {
                    var r = await Task.Run(delegate { return _account.RequestCode(em); });
                    // A reply with ok false shows the server's message and leaves the dialog on
                    // the email step.
                    if (!Json.Bool(r, "ok")) { msg.Text = Json.Str(r, "message"); return; }
                    codeStep = true;
                    msg.Foreground = (Brush)R["Teal"];
                    msg.Text = Strings.T("signin.sent", Account.Mask(em));
                    codeLabel.Visibility = code.Visibility = Visibility.Visible;
                    email.IsEnabled = false;
                    go.Content = Strings.T("signin.go");
                    // The resend button is created once, on the first successful send. It clears
                    // codeStep and runs send again, which sets the step back only if the new
                    // request succeeds.
                    if (resend == null)
                    {
                        resend = Btn(Strings.T("signin.resend"), "LinkButton", row, 14);
                        resend.Click += async delegate { codeStep = false; await send(); };
                    }
                    // The cooldown is never shorter than 30 seconds. A server value of 45 gives
                    // 45, while 10 or 0 gives 30.
                    wait = (int)Math.Max(30, Json.Long(r, "resend_in_s"));
                    resend.IsEnabled = false;
                    timer.Start();
                    code.Focus();
                }
                catch (ApiError e) { msg.Foreground = (Brush)R["Danger"]; msg.Text = e.Message; }
                finally { go.IsEnabled = true; }
            };
            Func<Task> signin = async delegate
            {
                string em = email.Text;
                // Only the digits the player typed count, and there must be exactly six.
                string c = Account.Digits(code.Text);
                if (c.Length != 6) { msg.Foreground = (Brush)R["Danger"]; msg.Text = Strings.T("signin.badcode"); return; }
                go.IsEnabled = false;
                try
                {
                    var r = await Task.Run(delegate { return _account.VerifyCode(em, c); });
                    if (!Json.Bool(r, "ok")) { msg.Foreground = (Brush)R["Danger"]; msg.Text = Json.Str(r, "message"); return; }
                    // The countdown is stopped before the dialog closes, so it does not keep
                    // ticking against a dialog that is gone.
                    timer.Stop();
                    CloseDialog();
                    // The header is refreshed first, then the store is reloaded if it is on
                    // screen, so balances and the age step match the new account.
                    await RefreshHeader();
                    if (_storeShown) LoadStore();
                }
                catch (ApiError e) { msg.Foreground = (Brush)R["Danger"]; msg.Text = e.Message; }
                finally { go.IsEnabled = true; }
            };
            // The one button runs whichever step is current.
            go.Click += async delegate { if (codeStep) await signin(); else await send(); };
            // Enter in either box raises the same Click as the go button, so keyboard and mouse
            // follow one path.
            email.KeyDown += delegate (object s, KeyEventArgs e) { if (e.Key == Key.Return) go.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
            code.KeyDown += delegate (object s, KeyEventArgs e) { if (e.Key == Key.Return) go.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
            email.Focus();
        }

        // ---------------------------------------------------- account dialog

        void AccountDialog()
        {
            // Shows the name already on the chip and the signed-in email. Sign-out runs on a
            // worker thread, then the chip is reset and the store reloads into its signed-out
            // prompt if visible.
            OpenDialog();
            Title(AccName.Text);
            Line(Strings.T("acct.as", _account.Email), "Muted");
            var row = Row();
            var outBtn = Btn(Strings.T("acct.signout"), "DangerButton", row, 15);
            Btn(Strings.T("buy.close"), "LinkButton", row, 14).Click += delegate { CloseDialog(); };
            outBtn.Click += async delegate
            {
                // Disabled straight away so a second press cannot start another sign-out.
                outBtn.IsEnabled = false;
                await Task.Run(delegate { _account.SignOut(); });
                CloseDialog();
                UpdateChip();
                if (_storeShown) LoadStore();
            };
        }

        // ---------------------------------------------------------- the store

        async void LoadStore()
        {
            // Signed out, it shows a prompt with its own sign-in button. Signed in, it shows a
            // loading line, fetches the catalogue into _cat and renders it. An ApiError replaces
            // the list with an error line.
            StoreList.Children.Clear();
            if (!_account.SignedIn)
            {
                Line(Strings.T("store.signin"), "Text", 17, StoreList);
                Btn(Strings.T("acct.signin"), "PlayButton", StoreList, 20).HorizontalAlignment = HorizontalAlignment.Left;
                ((Button)StoreList.Children[StoreList.Children.Count - 1]).Click += delegate { SignInDialog(); };
                return;
            }
            Line(Strings.T("store.loading"), "Muted", 14, StoreList);
            try
            {
                _cat = await Task.Run(delegate { return _account.Call("beta_web_catalogue", null); });
                RenderStore();
            }
            catch (ApiError e)
            {
                StoreList.Children.Clear();
                Line(Strings.T("store.error", e.Message), "Danger", 15, StoreList);
            }
        }

        /// <summary>
        /// The retry timer for a catalogue that reports packs_down. There is at most one, because
        /// RenderStore stops the old timer before deciding whether to start another.
        /// </summary>
        DispatcherTimer _downTimer;

        /// <summary>
        /// Draws the list in a fixed order: header and chip, closed notice, payback banner, the age
        /// step or age message, then tokens, subscriptions and packs. Items whose buy_with is
        /// neither "money" nor "tokens" appear in no section.
        /// </summary>
        void RenderStore()
        {
            StoreList.Children.Clear();
            var r = _cat;
            // Each render stops the previous timer, so repeated renders never leave several timers
            // running.
            if (_downTimer != null) _downTimer.Stop();
            // While the catalogue reports packs_down, the store is refetched every 60 seconds.
            if (Json.Bool(r, "packs_down"))
            {
                _downTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                _downTimer.Tick += delegate
                {
                    // quietly re-ask: the store fills back in the moment the platform answers
                    if (DialogLayer.Visibility == Visibility.Visible) return;
                    // A tick that meets an open dialog returns before this stop, so the timer
                    // keeps running and tries again next minute. Otherwise it stops, and the
                    // reload's render starts a new timer only if packs are still down.
                    _downTimer.Stop();
                    if (_storeShown) LoadStore();
                };
                _downTimer.Start();
            }
            ApplyCatalogueHeader(r);
            UpdateChip();
            var age = Json.Sub(r, "age");
            // Band 0 shows the age confirmation and band 1 shows the server's age message. Any
            // other value shows neither.
            long band = Json.Long(age, "band");

            // With payments_on false a notice is shown. TokenCard and PlanCard also read this flag
            // to disable their buy buttons.
            if (!Json.Bool(r, "payments_on")) Line(Strings.T("store.closed"), "Teal", 14, StoreList);

            PaybackBanner();

            if (band == 0) AgeStep();
            else if (band == 1) Line(Json.Str(age, "message"), "Danger", 14, StoreList);

            var items = Json.List(r, "items");

            Section(Strings.T("store.tokens"));
            var tGrid = Grid3();
            foreach (var it in items.Where(i => Json.Str(i, "buy_with") == "money")) tGrid.Children.Add(TokenCard(it));

            var mine = Json.List(r, "subs");
            Section(Strings.T("store.subs"));
            var pGrid = Grid3();
            foreach (var p in Json.List(r, "plans"))
            {
                // A plan counts as owned when a subscription's plan equals the plan's id and that
                // subscription is live. The first match is used, and null gives the subscribe
                // button.
                Dictionary<string, object> sub = mine.FirstOrDefault(x => Json.Str(x, "plan") == Json.Str(p, "id") && Json.Bool(x, "live"));
                pGrid.Children.Add(PlanCard(p, sub));
            }

            Section(Strings.T("store.packs"));
            var kGrid = Grid3();
            foreach (var it in items.Where(i => Json.Str(i, "buy_with") == "tokens"))
                kGrid.Children.Add(PackCard(it));
        }

        /// <summary>Whole Tokens a price point pays back. The catalogue sends the
        /// figure ready-worked as "payback_tokens"; a Token pack falls back to twice
        /// its own face value.</summary>
        public static long PaybackTokens(Dictionary<string, object> it, int qty = 1)
        {
            // A null item pays back nothing. For example, payback_tokens 500 with qty 3 gives
            // 1,500. A tokens-kind pack without that field, carrying 1,000 tokens, gives 2,000
            // each. A negative figure becomes 0, and a qty below 1 counts as 1.
            if (it == null) return 0;
            long each = it.ContainsKey("payback_tokens") ? Json.Long(it, "payback_tokens")
                : (Json.Str(it, "kind") == "tokens" ? 2 * Json.Long(it, "tokens") : 0);
            return Math.Max(0, each) * Math.Max(1, qty);
        }

        /// <summary>
        /// Invariant "N0" groups thousands with commas and drops decimals whatever the user's
        /// culture. For example, 1234567 becomes "1,234,567".
        /// </summary>
        static string N(long n)
        {
            return n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The payback promise, kept apart from the product cards, with a
        /// link to the page that explains it.</summary>
        void PaybackBanner()
        {
            // Laid out in a DockPanel: the badge docks left and the explain link docks right. The
            // text block is added last, so it fills the space between them.
            Brush teal = (Brush)R["Teal"];
            var band = new Border
            {
                CornerRadius = new CornerRadius(8), BorderBrush = teal,
                BorderThickness = new Thickness(1), Padding = new Thickness(16, 10, 16, 10),
                Margin = new Thickness(0, 4, 12, 8),
                Background = new SolidColorBrush(Color.FromArgb(0x1A, 0x4F, 0xD1, 0xC5))
            };
            var row = new DockPanel();
            var badge = new TextBlock
            {
                Text = "2×", Style = (Style)R["Head"], FontSize = 30,
                Foreground = teal, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };
            DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);
            var how = new Button
            {
                Content = Strings.T("store.payback.how"), Style = (Style)R["LinkButton"],
                FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            // The link opens the configured payback page through UiKit rather than in this window.
            how.Click += delegate { UiKit.OpenUrl(Config.PaybackPage); };
            DockPanel.SetDock(how, Dock.Right);
            row.Children.Add(how);
            var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            words.Children.Add(new TextBlock
            {
                Text = Strings.T("store.payback.banner"), Style = (Style)R["Head"],
                FontSize = 16, Foreground = (Brush)R["Text"],
                TextWrapping = TextWrapping.Wrap
            });
            words.Children.Add(new TextBlock
            {
                Text = Strings.T("store.payback.terms"),
                FontSize = 12, Foreground = (Brush)R["Muted"],
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
            });
            // Added last because a DockPanel gives its final child all the remaining room.
            row.Children.Add(words);
            band.Child = row;
            StoreList.Children.Add(band);
        }

        /// <summary>
        /// A gold heading added straight to the store list, above the panel that Grid3 creates
        /// next.
        /// </summary>
        void Section(string t)
        {
            StoreList.Children.Add(new TextBlock
            {
                Text = t, Style = (Style)R["Head"], FontSize = 15, Foreground = (Brush)R["Gold"],
                Margin = new Thickness(2, 14, 0, 8)
            });
        }

        WrapPanel Grid3()
        {
            // Appended to the list at creation, so it sits under the heading just added. Cards,
            // fixed at 252 wide, wrap onto new rows as the window narrows.
            var w = new WrapPanel { Orientation = Orientation.Horizontal };
            StoreList.Children.Add(w);
            return w;
        }

        /// <summary>
        /// The confirm button stays disabled until the box is ticked and turns off again if it is
        /// unticked. An ok reply becomes the new catalogue and is rendered, which replaces this
        /// box. A refusal or ApiError adds a red line inside the box.
        /// </summary>
        void AgeStep()
        {
            var box = new Border
            {
                CornerRadius = new CornerRadius(8), BorderBrush = (Brush)R["Gold"], BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 4, 0, 8),
                Background = new SolidColorBrush(Color.FromArgb(0x33, 0xD9, 0xA6, 0x48))
            };
            var sp = new StackPanel();
            box.Child = sp;
            sp.Children.Add(new TextBlock { Text = Strings.T("store.age.title"), Style = (Style)R["Head"], FontSize = 18 });
            sp.Children.Add(new TextBlock
            {
                Text = Strings.T("store.age.text"), FontSize = 13, Foreground = (Brush)R["Muted"],
                Margin = new Thickness(0, 2, 0, 8)
            });
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var tick = new CheckBox { Content = Strings.T("store.age.box"), Margin = new Thickness(0, 0, 16, 0) };
            var go = new Button { Content = Strings.T("store.age.go"), Style = (Style)R["GhostButton"], IsEnabled = false };
            tick.Checked += delegate { go.IsEnabled = true; };
            tick.Unchecked += delegate { go.IsEnabled = false; };
            go.Click += async delegate
            {
                go.IsEnabled = false;
                try
                {
                    var r = await Task.Run(delegate { return _account.Call("beta_web_set_adult", new Dictionary<string, object> { { "confirm", true } }); });
                    // The reply must be a whole catalogue, because it replaces _cat and is drawn
                    // in full.
                    if (Json.Bool(r, "ok")) { _cat = r; RenderStore(); }
                    else sp.Children.Add(new TextBlock { Text = Json.Str(r, "message"), Foreground = (Brush)R["Danger"], TextWrapping = TextWrapping.Wrap });
                }
                catch (ApiError e) { sp.Children.Add(new TextBlock { Text = e.Message, Foreground = (Brush)R["Danger"] }); }
            };
            row.Children.Add(tick);
            row.Children.Add(go);
            sp.Children.Add(row);
            StoreList.Children.Add(box);
        }

        /// <summary>
        /// Every product card is built here: fixed width, a 118-high art strip with a gradient
        /// behind, and a padded body handed back through body for the caller to fill.
        /// </summary>
        Border Card(string artKey, out StackPanel body)
        {
            var card = new Border
            {
                Width = 252, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 12, 12),
                ClipToBounds = true,
                Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x11, 0x17, 0x27)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0x8F, 0x6D, 0x2C)),
                BorderThickness = new Thickness(1),
            };
            var stack = new StackPanel();
            var art = new Grid() { Height = 118 };
            var img = PackArt(artKey);
            art.Background = new LinearGradientBrush(
                Color.FromRgb(0x2A, 0x20, 0x10),
                Color.FromRgb(0x0A, 0x0E, 0x1A), 90);
            // With no pack image, a smaller semi-transparent emblem is centred in the art strip
            // instead.
            if (img != null)
                art.Children.Add(new Image { Source = img, Stretch = Stretch.UniformToFill });
            else
                art.Children.Add(new Image { Source = UiKit.Image("img/emblem.png"), Width = 74, Height = 74, Opacity = 0.85 });
            stack.Children.Add(art);
            body = new StackPanel();
            body.Margin = new Thickness(14, 10, 14, 14);
            stack.Children.Add(body);
            card.Child = stack;
            return card;
        }

        /// <summary>packs/&lt;key&gt;.png when the catalogue names one; null keeps
        /// the generic emblem.</summary>
        static System.Windows.Media.Imaging.BitmapImage PackArt(string key)
        {
            // An empty or missing key gives null, which Card answers with the emblem.
            return string.IsNullOrEmpty(key) ? null : UiKit.Image("packs/" + key + ".png");
        }

        /// <summary>
        /// Wrapping card title in the heading style. It returns the TextBlock in case a caller
        /// needs it.
        /// </summary>
        TextBlock CardTitle(StackPanel b, string t)
        {
            var tx = new TextBlock
            {
                Text = t, Style = (Style)R["Head"], FontSize = 18,
                Foreground = (Brush)R["Text"], TextWrapping = TextWrapping.Wrap
            };
            b.Children.Add(tx);
            return tx;
        }

        TextBlock CardLine(StackPanel b, string t, string brush = "Muted", double size = 13)
        {
            var tx = new TextBlock
            {
                Text = t, FontSize = size,
                Foreground = (Brush)R[brush], TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0)
            };
            b.Children.Add(tx);
            return tx;
        }

        /// <summary>
        /// A disabled button shows its blocked reason in red beneath it, but only when the
        /// catalogue gives one. An enabled button never shows the reason.
        /// </summary>
        Button CardButton(StackPanel b, string text, bool enabled, string blocked, string style = "PlayButton")
        {
            var btn = new Button
            {
                Content = text, Style = (Style)R[style], FontSize = 17, Height = 40,
                Margin = new Thickness(0, 10, 0, 0), IsEnabled = enabled
            };
            b.Children.Add(btn);
            if (!enabled && !string.IsNullOrEmpty(blocked)) CardLine(b, blocked, "Danger", 12);
            return btn;
        }

        /// <summary>
        /// A token pack bought with money. Its button works only when the item is available and the
        /// catalogue has payments_on. Pressing it opens BuyDialog for this item.
        /// </summary>
        FrameworkElement TokenCard(Dictionary<string, object> it)
        {
            StackPanel b;
            var card = Card(Json.Str(it, "art_key"), out b);
            CardTitle(b, Json.Str(it, "name"));
            long t = Json.Long(it, "tokens");
            long bonus = Json.Long(it, "bonus_pct");
            CardLine(b, Strings.T("store.balance", N(t)), "GoldHi", 15);
            // The bonus line appears only for a positive bonus_pct.
            if (bonus > 0) CardLine(b, Strings.T("store.bonus", bonus), "Ok", 12);
            long pb = PaybackTokens(it);
            if (pb > 0) CardLine(b, Strings.T("store.payback.card", N(pb)), "Teal", 12);
            bool can = Json.Bool(it, "available") && Json.Bool(_cat, "payments_on");
            var btn = CardButton(b, Strings.T("store.buy", Json.Str(it, "price_label")), can, Json.Str(it, "blocked"));
            btn.Click += delegate { BuyDialog(it); };
            return card;
        }

        /// <summary>
        /// With an owned subscription the card shows its status, a manage button and a cancel or
        /// resume button. Without one it shows a subscribe button governed by available and
        /// payments_on.
        /// </summary>
        FrameworkElement PlanCard(Dictionary<string, object> p, Dictionary<string, object> mine)
        {
            StackPanel b;
            var card = Card(Json.Str(p, "art_key"), out b);
            CardTitle(b, Json.Str(p, "name"));
            CardLine(b, Json.Str(p, "price_label") + " / " + Json.Str(p, "period"), "GoldHi", 15);
            long pb = PaybackTokens(p);
            if (pb > 0) CardLine(b, Strings.T("store.payback.each", N(pb)), "Teal", 12);
            foreach (string line in Json.Strings(p, "contents")) CardLine(b, "• " + line, "Muted");

            if (mine != null)
            {
                // renews_at is in Unix seconds. A zero value leaves the date blank in the status
                // line.
                string ends = Date(Json.Long(mine, "renews_at"));
                bool ending = Json.Bool(mine, "cancel_at_end");
                CardLine(b, ending ? Strings.T("store.sub.ending", ends) : Strings.T("store.sub.active", ends),
                    ending ? "Danger" : "Ok", 13);
                var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                var manage = new Button
                {
                    Content = Strings.T("store.sub.manage"), Style = (Style)R["GhostButton"],
                    FontSize = 13, Margin = new Thickness(0, 0, 8, 6)
                };
                // The billing portal link goes through the same host check as a checkout link
                // before anything opens.
                manage.Click += async delegate { await OpenFromRpc("beta_web_portal", null); };
                buttons.Children.Add(manage);
                var change = new Button
                {
                    Content = ending ? Strings.T("store.sub.resume") : Strings.T("store.sub.cancel"),
                    Style = (Style)R[ending ? "GhostButton" : "DangerButton"], FontSize = 13, Margin = new Thickness(0, 0, 8, 6)
                };
                // Resuming happens at once. Cancelling first asks for confirmation in
                // CancelDialog.
                change.Click += delegate
                {
                    if (ending) SubChange("beta_web_sub_resume", mine);
                    else CancelDialog(p, mine);
                };
                buttons.Children.Add(change);
                b.Children.Add(buttons);
            }
            else
            {
                bool can = Json.Bool(p, "available") && Json.Bool(_cat, "payments_on");
                var btn = CardButton(b, Strings.T("store.sub.subscribe", Json.Str(p, "price_label")), can, Json.Str(p, "blocked"));
                btn.Click += delegate { SubscribeDialog(p); };
            }
            return card;
        }

        /// <summary>
        /// A pack bought with Tokens. It shows price, an approximate money value, any offer, the
        /// random and hq notes, a weekly limit for resource packs, and a contents preview.
        /// </summary>
        FrameworkElement PackCard(Dictionary<string, object> it)
        {
            StackPanel b;
            var card = Card(Json.Str(it, "art_key"), out b);
            CardTitle(b, Json.Str(it, "name"));
            long price = Json.Long(it, "token_price");
            long usual = Json.Long(it, "usual_token_price");
            // A positive usual_token_price marks the pack as on offer and adds the offer lines.
            if (usual > 0)
            {
                CardLine(b, Strings.T("store.offer"), "GoldHi", 12);
                string why = Json.Str(it, "offer_reason");
                if (why.Length > 0) CardLine(b, why, "Muted", 12);
            }
            // For example, a price of 1500 with approx_pence 1250 reads "1,500 Tokens" followed by
            // the store.about text with "£12.50".
            CardLine(b, N(price) + " Tokens   " + Strings.T("store.about", Pounds(Json.Long(it, "approx_pence"))), "GoldHi", 14);
            if (usual > 0)
                CardLine(b, Strings.T("store.usually", N(usual),
                    DateTimeOffset.FromUnixTimeSeconds(Json.Long(it, "offer_ends_at")).ToLocalTime().ToString("dddd d MMMM", System.Globalization.CultureInfo.CurrentUICulture)), "Muted", 12);

            string value = Json.Str(it, "value_label");
            if (value.Length > 0) CardLine(b, value, "Ok", 12);

            bool random = Json.Bool(it, "random");
            if (random) CardLine(b, Strings.T("store.random"), "Teal", 12);
            if (Json.Bool(it, "scales_with_hq"))
            {
                long hq = Json.Long(it, "hq");
                CardLine(b, hq > 0 ? Strings.T("store.hq", hq.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    : Strings.T("store.scales"), "Teal", 12);
            }
            // The weekly limit line appears only for resource_pack items with a positive limit.
            if (Json.Str(it, "kind") == "resource_pack" && Json.Long(it, "weekly_limit") > 0)
                CardLine(b, Strings.T("store.week", Json.Long(it, "weekly_limit").ToString(System.Globalization.CultureInfo.InvariantCulture)), "Muted", 12);

            // contents: three lines on a plain pack, six on a random one
            List<string> contents = Json.Strings(it, "contents");
            // Shows 3 lines of contents, or 6 for a random pack. For example, a random pack with 8
            // lines shows 6 and adds the more button.
            foreach (string line in contents.Take(random ? 6 : 3)) CardLine(b, "• " + line, "Muted", 12);
            if (contents.Count > (random ? 6 : 3))
            {
                var more = new Button { Content = Strings.T("store.more"), Style = (Style)R["LinkButton"], FontSize = 12, Padding = new Thickness(0, 2, 0, 0) };
                more.Click += delegate
                {
                    // The more button reuses the shared dialog to list every line.
                    OpenDialog();
                    Title(Json.Str(it, "name"));
                    foreach (string line in contents) Line("• " + line, "Text", 13);
                    Btn(Strings.T("buy.close"), "GhostButton").Click += delegate { CloseDialog(); };
                };
                b.Children.Add(more);
            }

            // Spending has its own availability flag and blocked text, separate from the money
            // flags the other cards use.
            var btn = CardButton(b, Strings.T("store.use", N(price)),
                Json.Bool(it, "token_available"), Json.Str(it, "token_blocked"));
            btn.Click += delegate { SpendDialog(it); };
            return card;
        }

        static string Pounds(long pence)
        {
            // Whole pence divided by 100 with two decimals: 1999 gives "£19.99" and 5 gives
            // "£0.05".
            return "£" + (pence / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        static string Date(long unix)
        {
            // Zero or negative times give an empty string rather than a date at the Unix epoch.
            return unix > 0 ? DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentUICulture) : "";
        }

        // ------------------------------------------------------------ buying

        void BuyDialog(Dictionary<string, object> it)
        {
            // The stepper appears only when max_quantity is above 1, and max is never below 1. The
            // handlers reach total, payRef and pbLine through captured variables that are assigned
            // before any click can arrive.
            OpenDialog();
            Title(Json.Str(it, "name"));
            long unit = Json.Long(it, "price_pence");
            int max = (int)Math.Max(1, Json.Long(it, "max_quantity"));
            int qty = 1;
            TextBlock total = null, pbLine = null;
            Button payRef = null;
            if (max > 1)
            {
                Label(Strings.T("buy.qty"));
                var row = Row();
                var minus = Btn("−", "GhostButton", row, 18);
                var v = Add(new TextBlock { Text = "1", Style = (Style)R["Head"], FontSize = 22, Width = 44, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, row);
                var plus = Btn("+", "GhostButton", row, 18);
                // Each press clamps qty to the range 1 to max and updates the count, total, pay
                // label and payback line together. For example, unit 499 at qty 3 shows £14.97.
                minus.Click += delegate { qty = Math.Max(1, qty - 1); v.Text = qty.ToString(); total.Text = Strings.T("buy.total", Pounds(unit * qty)); payRef.Content = Strings.T("buy.pay", Pounds(unit * qty)); SetPayback(pbLine, it, unit, qty); };
                plus.Click += delegate { qty = Math.Min(max, qty + 1); v.Text = qty.ToString(); total.Text = Strings.T("buy.total", Pounds(unit * qty)); payRef.Content = Strings.T("buy.pay", Pounds(unit * qty)); SetPayback(pbLine, it, unit, qty); };
                // An optional quantity-cap note from the catalogue is shown under the stepper when
                // it is non-empty.
                string cap = Json.Str(Json.Sub(_cat, "quantity_cap"), "text");
                if (cap.Length > 0) Line(cap, "Muted", 11);
            }
            total = Line(Strings.T("buy.total", Pounds(unit)), "GoldHi", 18);
            // The payback line exists only when the item pays back. Otherwise pbLine stays null
            // and SetPayback skips it.
            if (PaybackTokens(it) > 0) { pbLine = Line("", "Teal", 13); SetPayback(pbLine, it, unit, qty); }
            // every I-agree box must be ticked before the pay button goes live
            var boxes = ConsentBoxes(Json.Str(Json.Sub(_cat, "consent"), "text"), false);
            Line(Strings.T("buy.paynote"), "Muted", 12);
            var msg = Line("", "Danger");
            var row2 = Row();
            var pay = Btn(Strings.T("buy.pay", Pounds(unit)), "PlayButton", row2, 17);
            payRef = pay;
            Btn(Strings.T("btn.cancel"), "LinkButton", row2).Click += delegate { CloseDialog(); };
            // From here on the pay button's enabled state follows the boxes.
            NeedAll(boxes, pay);

            pay.Click += async delegate
            {
                // Disabled before the call, so a double press cannot start two checkouts. Checkout
                // enables it again on any failure. The quantity sent is qty at the moment of the
                // press.
                pay.IsEnabled = false;
                await Checkout("beta_web_checkout", new Dictionary<string, object>
                {
                    { "item", Json.Str(it, "id") }, { "quantity", qty }
                }, msg, pay);
            };
        }

        /// <summary>The I-agree boxes of a purchase, each one unticked until the
        /// player ticks it. The delivery text comes from the catalogue; an empty
        /// text gives no box.</summary>
        List<CheckBox> ConsentBoxes(string delivery, bool sub)
        {
            // Boxes come in a fixed order: age, delivery, refunds, then the beta text (the
            // subscription variant when sub is set). Any empty text adds no box. A terms link
            // follows, and the boxes are returned for NeedAll.
            var boxes = new List<CheckBox>();
            Action<string> Box = delegate(string text)
            {
                if (string.IsNullOrEmpty(text)) return;
                boxes.Add(Add(new CheckBox { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = (Brush)R["Text"], MaxWidth = 460 },
                    Margin = new Thickness(0, 0, 0, 8) }));
            };
            Box(Strings.T("buy.c.age"));
            Box(delivery);
            Box(Strings.T("buy.c.refunds"));
            Box(Strings.T(sub ? "buy.c.beta.sub" : "buy.c.beta"));
            var terms = Add(new Button { Content = Strings.T("buy.terms"), Style = (Style)R["LinkButton"], FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10) });
            terms.Click += delegate { UiKit.OpenUrl(Config.TermsPage); };
            return boxes;
        }

        static void NeedAll(List<CheckBox> boxes, Button go)
        {
            // The button is enabled only when AllTicked holds, so a dialog with no boxes keeps its
            // button disabled.
            Action check = delegate { go.IsEnabled = AllTicked(boxes.Select(delegate(CheckBox b) { return b.IsChecked == true; })); };
            foreach (var b in boxes) { b.Checked += delegate { check(); }; b.Unchecked += delegate { check(); }; }
            // Run once at the start so the button begins disabled while every box is unticked.
            check();
        }

        /// <summary>Every box ticked = at least one box, all true.</summary>
        public static bool AllTicked(IEnumerable<bool> ticks)
        {
            // Stops at the first false. An empty list gives false, [true, false] gives false and
            // [true, true] gives true.
            bool seen = false;
            foreach (bool t in ticks)
            {
                if (!t) return false;
                seen = true;
            }
            return seen;
        }

        static void SetPayback(TextBlock line, Dictionary<string, object> it, long unit, int qty)
        {
            // A null line is skipped. For example, unit 499 at qty 2 with payback_tokens 500 fills
            // in "£9.98" and "1,000".
            if (line != null) line.Text = Strings.T("buy.payback", Pounds(unit * qty), N(PaybackTokens(it, qty)));
        }

        /// <summary>
        /// Builds the same consent flow as BuyDialog, using the subscription consent text and the
        /// sub variant of the beta box. It then sends the plan id through Checkout.
        /// </summary>
        void SubscribeDialog(Dictionary<string, object> p)
        {
            OpenDialog();
            Title(Strings.T("buy.sub.title", Json.Str(p, "name")));
            Line(Json.Str(p, "price_label") + " / " + Json.Str(p, "period"), "GoldHi", 18);
            if (PaybackTokens(p) > 0) Line(Strings.T("buy.payback.each", Json.Str(p, "price_label"), N(PaybackTokens(p))), "Teal", 13);
            foreach (string line in Json.Strings(p, "contents")) Line("• " + line, "Text", 13);
            Line(Strings.T("buy.sub.renews"), "Muted", 12);
            var boxes = ConsentBoxes(Json.Str(Json.Sub(_cat, "sub_consent"), "text"), true);
            Line(Strings.T("buy.paynote"), "Muted", 12);
            var msg = Line("", "Danger");
            var row = Row();
            var go = Btn(Strings.T("buy.sub.go"), "PlayButton", row, 17);
            Btn(Strings.T("btn.cancel"), "LinkButton", row).Click += delegate { CloseDialog(); };
            NeedAll(boxes, go);
            go.Click += async delegate
            {
                go.IsEnabled = false;
                await Checkout("beta_web_subscribe", new Dictionary<string, object> { { "plan", Json.Str(p, "id") } }, msg, go);
            };
        }

        /// <summary>
        /// Requests a checkout on a worker thread. An ApiError, an ok-false reply or a refused link
        /// puts a message up and re-enables the button. Otherwise the link opens in the browser and
        /// Pending waits on the session id, leaving the button disabled.
        /// </summary>
        async Task Checkout(string rpc, Dictionary<string, object> body, TextBlock msg, Button again)
        {
            Dictionary<string, object> r;
            try { r = await Task.Run(delegate { return _account.Call(rpc, body); }); }
            catch (ApiError e) { msg.Text = e.Message; again.IsEnabled = true; return; }
            if (!Json.Bool(r, "ok")) { msg.Text = Json.Str(r, "message"); again.IsEnabled = true; return; }
            string url = Json.Str(r, "url");
            string sid = Json.Str(r, "session_id");
            if (!PaymentUrlAllowed(url))
            {
                // A link to any other host is refused rather than opened.
                msg.Text = Strings.T("buy.badlink");
                Log.Warn("checkout link refused (host)");
                again.IsEnabled = true;
                return;
            }
            OpenBrowser(url);
            Log.Info("checkout opened in the browser (" + rpc + ")");
            // Pending replaces this dialog with the waiting screen.
            await Pending(url, sid);
        }

        /// <summary>Stripe Checkout opens in the player's browser; this window waits
        /// for the store server to record the result. The browser press is never the
        /// confirmation.</summary>
        async Task Pending(string url, string sid)
        {
            // Polls on a worker thread until OrderPoller.Wait returns. The reopen button opens the
            // same link again. A "cancelled" result closes quietly. Any other result is shown,
            // then the header and, if visible, the store are refreshed.
            OpenDialog();
            Title(Strings.T("buy.pending"));
            Line(Strings.T("buy.pending.t"), "Muted");
            Add(new ProgressBar { Style = (Style)R["GoldBar"], IsIndeterminate = true, Height = 6, Margin = new Thickness(0, 4, 0, 16) });
            var row = Row();
            Btn(Strings.T("buy.reopen"), "GhostButton", row, 14).Click += delegate { OpenBrowser(url); };
            var cancel = Btn(Strings.T("buy.cancelorder"), "LinkButton", row, 14);
            // A new token source for each wait. CloseDialog and the Escape handler both rely on
            // this field being set only while polling.
            _poll = new CancellationTokenSource();
            CancellationToken tok = _poll.Token;
            cancel.Click += async delegate
            {
                // The local poll is cancelled first so waiting can end. The server is then asked
                // to cancel the session, and an ApiError from that request is ignored.
                if (_poll != null) _poll.Cancel();
                try { await Task.Run(delegate { return _account.Call("beta_web_cancel", new Dictionary<string, object> { { "session_id", sid } }); }); }
                catch (ApiError) { }
            };

            // The poller asks for the order through this delegate, which makes one beta_web_order
            // call per session id.
            var poller = new OrderPoller { Order = delegate(string id) { return _account.Call("beta_web_order", new Dictionary<string, object> { { "session_id", id } }); } };
            OrderResult res = await Task.Run(delegate { return poller.Wait(sid, tok, null); });
            // Cleared once the wait returns, so Escape works again on the result screen.
            _poll = null;
            Log.Info("checkout finished: " + res.Status);
            if (res.Status == "cancelled") { CloseDialog(); return; }
            Result(res);
            await RefreshHeader();
            if (_storeShown) LoadStore();
        }

        /// <summary>
        /// Paid orders show an icon glyph, the delivered title, the quantity and name, and any
        /// payback. Otherwise the title follows the status: refunded, timeout and expired have
        /// their own texts, and anything else shows the refused title.
        /// </summary>
        void Result(OrderResult res)
        {
            OpenDialog();
            if (res.Paid)
            {
                Add(new TextBlock { Text = "\uE73E", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 40, Foreground = (Brush)R["Ok"], Margin = new Thickness(0, 0, 0, 8) });
                Title(Strings.T("buy.delivered"));
                Line(res.Quantity + " × " + res.Name, "GoldHi", 18);
                if (res.PaybackTokens > 0) Line(Strings.T("buy.payback.done", N(res.PaybackTokens)), "Teal", 14);
            }
            else
            {
                Title(res.Status == "refunded" ? Strings.T("buy.refunded") : res.Status == "timeout" ? Strings.T("buy.pending") : res.Status == "expired" ? Strings.T("buy.cancelorder") : Strings.T("buy.refused", ""));
                // Expired and timeout use local wording. Every other unpaid status shows the
                // server's message.
                Line(res.Status == "expired" ? Strings.T("buy.expired") : res.Status == "timeout" ? Strings.T("buy.timeout") : res.Message, "Muted", 14);
            }
            Btn(Strings.T("buy.close"), "PlayButton", null, 18).Click += delegate { CloseDialog(); };
        }

        // -------------------------------------------------------- spending

        void SpendDialog(Dictionary<string, object> it)
        {
            // The transaction id is made once each time the dialog opens, so a retry after a
            // failure sends the same txn. The expected price sent is the one shown on the card.
            // Success shows a paid result for one item and reloads the store.
            OpenDialog();
            long price = Json.Long(it, "token_price");
            Title(Strings.T("buy.spend.title", N(price), Json.Str(it, "name")));
            foreach (string line in Json.Strings(it, "contents")) Line("• " + line, "Text", 13);
            var msg = Line("", "Danger");
            var row = Row();
            var go = Btn(Strings.T("store.use", N(price)), "PlayButton", row, 17);
            Btn(Strings.T("btn.cancel"), "LinkButton", row).Click += delegate { CloseDialog(); };
            // The GUID's "N" format is 32 hex digits with no hyphens, added after a fixed prefix.
            string txn = "launcher-" + Guid.NewGuid().ToString("N");
            go.Click += async delegate
            {
                go.IsEnabled = false;
                try
                {
                    var r = await Task.Run(delegate { return _account.Call("beta_web_spend", new Dictionary<string, object> { { "item", Json.Str(it, "id") }, { "txn", txn }, { "expect", price } }); });
                    if (!Json.Bool(r, "ok")) { msg.Text = Json.Str(r, "message"); go.IsEnabled = true; return; }
                    Result(new OrderResult { Status = "paid", Name = Json.Str(it, "name"), Quantity = 1 });
                    await RefreshHeader();
                    LoadStore();
                }
                catch (ApiError e) { msg.Text = e.Message; go.IsEnabled = true; }
            };
        }

        /// <summary>
        /// A confirmation step showing when the current period renews. Only its red button calls
        /// the cancel RPC.
        /// </summary>
        void CancelDialog(Dictionary<string, object> p, Dictionary<string, object> mine)
        {
            OpenDialog();
            Title(Strings.T("buy.cancel.title", Json.Str(p, "name")));
            Line(Strings.T("buy.cancel.t", Date(Json.Long(mine, "renews_at"))), "Muted");
            var row = Row();
            Btn(Strings.T("store.sub.cancel"), "DangerButton", row, 15).Click += delegate { SubChange("beta_web_sub_cancel", mine); };
            Btn(Strings.T("buy.close"), "LinkButton", row, 14).Click += delegate { CloseDialog(); };
        }

        /// <summary>
        /// Sends the subscription's id to either the cancel or the resume RPC. Then it closes
        /// whatever dialog is open and reloads the store.
        /// </summary>
        async void SubChange(string rpc, Dictionary<string, object> mine)
        {
            // Best effort: a failure is logged, and the store is reloaded either way.
            try { await Task.Run(delegate { return _account.Call(rpc, new Dictionary<string, object> { { "sub_id", Json.Str(mine, "id") } }); }); }
            catch (ApiError e) { Log.Warn(rpc + ": " + e.Message); }
            CloseDialog();
            LoadStore();
        }

        /// <summary>
        /// Opens the link only when the reply is ok and its URL passes the host check. Otherwise
        /// nothing is shown to the player, and an ApiError is only logged.
        /// </summary>
        async Task OpenFromRpc(string rpc, object body)
        {
            try
            {
                var r = await Task.Run(delegate { return _account.Call(rpc, body); });
                string url = Json.Str(r, "url");
                if (Json.Bool(r, "ok") && PaymentUrlAllowed(url)) OpenBrowser(url);
            }
            catch (ApiError e) { Log.Warn(rpc + ": " + e.Message); }
        }

        /// <summary>A checkout/portal URL is https on the default port, on
        /// game.example (or a subdomain) or checkout.stripe.com/billing.stripe.com,
        /// with no user info. In dev mode a loopback http or https url is accepted
        /// too, so the flow can be walked against a local test server.</summary>
        public static bool PaymentUrlAllowed(string url)
        {
            Uri u;
            // Relative or unparseable URLs fail here, and so does any URL carrying user info.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || !string.IsNullOrEmpty(u.UserInfo)) return false;
            // Both https and the default port are required, so a link with an explicit other port
            // fails even on an allowed host.
            if (u.Scheme == Uri.UriSchemeHttps && u.IsDefaultPort)
            {
                // Hosts are lower-cased for comparison. The subdomain test needs the leading dot,
                // so a host that only ends in the same letters does not match.
                string h = u.Host.ToLowerInvariant();
                if (h == "checkout.stripe.com" || h == "billing.stripe.com" ||
                    h == "game.example" || h.EndsWith(".game.example"))
                    return true;
            }
            // The loopback exception applies only in dev mode, and only for http or https.
            return Config.DevMode && u.IsLoopback && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
        }

        static void OpenBrowser(string url)
        {
            // Shell execution hands the URL to the system's default handler. A failure is logged
            // and never thrown to the caller.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e) { Log.Warn("browser: " + e.Message); }
        }
    }
}
