using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Kingpin.Launcher;
using Microsoft.Win32;
using Xunit;

namespace Kingpin.Launcher.Tests
{
    /// <summary>
    /// Covers the launcher's own install record, the registry keys it writes and the server.txt
    /// check; these tests need no server.
    /// </summary>
    public class InstallTests
    {
        [Fact]
        public void The_installed_launcher_reads_its_install_back_follows_a_move_and_uninstalls()
        {
            Install install = Temp.NewInstall();
            Installer.InstallLauncher(install, false, "de");
            // The test expects the root stored in launcher.ini to come back unchanged, whatever
            // argument ToInstall is given.
            Install back = Settings.Load(install.IniPath).ToInstall("elsewhere");
            Assert.Equal(install.Root, back.Root);
            Assert.Equal("test", back.Profile);
            Assert.Equal(install.GameDir, back.GameDir);
            Assert.Equal("de", Settings.Load(install.IniPath).Get("language", ""));
            Assert.True(File.Exists(install.LauncherPath));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(install.RegistryKey))
                Assert.Equal(install.LauncherPath, k.GetValue("LauncherPath"));

            // Settings > Move: the game goes, and launcher.ini says where.
            Temp.WithGame(back, "0.30.10");
            string moved = Path.Combine(install.Root, "Moved");
            // The game is moved first and launcher.ini is updated by hand afterwards, so the
            // reload below only finds the game if the ini change was saved.
            new GameUpdater(back).MoveGameTo(moved, s => { }, CancellationToken.None);
            Settings ini = Settings.Load(install.IniPath);
            ini.Set("game_dir", moved);
            ini.Save();
            Install after = Settings.Load(install.IniPath).ToInstall("elsewhere");
            Assert.Equal(moved, after.GameDir);
            Assert.Equal("0.30.10", Installed.Read(after.GameDir).Version);

            // Uninstalling must remove the moved game folder as well, which the test learns only
            // from the updated install, and must drop both registry keys.
            Installer.Uninstall(after, true);
            Assert.False(Directory.Exists(moved));
            Assert.Null(Registry.CurrentUser.OpenSubKey(install.RegistryKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(install.UninstallKey));
            // The launcher folder cannot simply be deleted here, so the test only checks that the
            // cleanup command left behind names it.
            Assert.Contains(install.LauncherDir, Installer.CleanupCommand);
        }

        [Fact]
        public void Only_the_official_server_on_https_443_passes_server_txt()
        {
            Assert.True(ServerTxt.IsOfficial("https://play.game-server.example\n"));
            // The key=value form is accepted with a leading comment line and extra keys, as long
            // as host, scheme and port agree on https and 443.
            Assert.True(ServerTxt.IsOfficial("# the official one\nhost=play.game-server.example:443\nscheme=https\nport=443\nserver_key=abc"));
            Assert.False(ServerTxt.IsOfficial("http://play.game-server.example"));
            // A bare host line with any port other than 443 fails, and so does a proxy line or a
            // scheme line with no host.
            Assert.False(ServerTxt.IsOfficial("host=play.game-server.example\nport=7350"));
            Assert.False(ServerTxt.IsOfficial("host=play.game-server.example\nproxy=elsewhere.example"));
            Assert.False(ServerTxt.IsOfficial("scheme=https"));
            Assert.False(ServerTxt.IsOfficial(""));
        }
    }

    /// <summary>
    /// Checks first-open attribution records and the tag taken from the installer's file name, with
    /// no server involved.
    /// </summary>
    public class AttributionTests
    {
        [Fact]
        public void A_refused_first_open_sends_nothing_and_stays_refused()
        {
            Install install = Temp.NewInstall();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Attribution.Remember(install, "yt", false, now);
            // The second call answers yes, but the first stored answer must not be overwritten.
            Attribution.Remember(install, "yt", true, now);       // the first answer stands
            Settings source = Settings.Load(Path.Combine(install.LauncherDir, Attribution.FileName));
            // The refusal is stored as off=1 and no open id is ever issued, so reporting and
            // ticket creation both have nothing to work with.
            Assert.Equal("1", source.Get("off", ""));
            Assert.Equal("", source.Get("oid", ""));
            Assert.False(Attribution.Report(install, now));
            Assert.Null(Attribution.TicketForGame(install, now));
        }

        [Fact]
        public void The_link_tag_comes_only_from_a_tagged_installer_name()
        {
            // The tag after the underscore is lowercased, and the " (2)" suffix before .exe is
            // dropped, giving "yt.abcdef".
            Assert.Equal("yt.abcdef", Attribution.TagFromFileName(@"C:\Users\x\Downloads\KingpinLegacySetup-1.4.0_YT.abcdef (2).exe"));
            Assert.Equal("", Attribution.TagFromFileName("KingpinLegacySetup-1.4.0.exe"));
            // A tag that starts with a dash, or one that is overlong, yields an empty tag instead
            // of a trimmed one.
            Assert.Equal("", Attribution.TagFromFileName("KingpinLegacySetup-1.4.0_-bad.exe"));
            Assert.Equal("", Attribution.TagFromFileName("KingpinLegacySetup-1.4.0_averyveryverylongname.abcdef.exe"));
        }
    }

    /// <summary>
    /// Runs against the shared StandIn server, which the collection starts once for every test in
    /// it.
    /// </summary>
    [Collection("stand-in")]
    public class AccountTests
    {
        private readonly StandIn _standIn;

        public AccountTests(StandIn standIn) { _standIn = standIn; }

        /// <summary>
        /// Eight hex characters of a new GUID keep each test's account separate on the shared
        /// server.
        /// </summary>
        private static string Email() { return "boss-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com"; }

        [Fact]
        public void Signs_in_with_the_emailed_code_hands_the_game_a_ticket_and_signs_out()
        {
            string email = Email(), path = Path.Combine(Temp.Dir("session"), "session-test.dat");
            var account = new Account(path);
            Assert.True(Json.Bool(account.RequestCode(email), "ok"));
            string code = _standIn.CodeFor(email);
            // Changing only the first digit turns a right code into a wrong one of the same
            // length: "123456" becomes "923456", and "912345" becomes "012345".
            Assert.False(Json.Bool(account.VerifyCode(email, (code[0] == '9' ? "0" : "9") + code.Substring(1)), "ok"));
            Assert.False(account.SignedIn);
            Assert.True(Json.Bool(account.VerifyCode(email, code), "ok"));

            var again = new Account(path);                             // the sign-in outlives a restart
            Assert.Equal(email, again.Email);
            Assert.True(again.Confirm());
            long start = again.Now();
            // 7200 seconds is two hours past sign-in; Now is replaced so token expiry is tested
            // without waiting.
            again.Now = () => start + 7200;                            // the access token has run out: refreshed
            Assert.True(again.Confirm());
            // 90 days is 7,776,000 seconds, which the test treats as past the refresh token's life
            // as well.
            again.Now = () => start + 90L * 86400;                     // so has the refresh: the device signs in again
            Assert.True(again.Confirm());

            Install install = Temp.WithGame(Temp.NewInstall(), "0.30.10");
            string ticketFile = Path.Combine(install.GameDir, Program.TicketFile);
            Assert.True(Program.PrepareTicket(install, again));
            string ticket = File.ReadAllText(ticketFile);
            Assert.True(Account.ValidTicket(ticket));
            // A signed-in player's ticket must be an account ticket, not the first-open kind made
            // by Attribution.
            Assert.DoesNotContain("lt1.fo-", ticket);

            again.SignOut();
            Assert.False(again.SignedIn);
            Assert.False(File.Exists(path));
            // The first Account object still holds its old tokens, so this shows sign-out revoked
            // them on the server and not just in the local file.
            Assert.False(account.Confirm());                           // the device is unlinked on the server too
            // PrepareTicket also removes the ticket written earlier, so the game cannot pick up a
            // stale one.
            Assert.False(Program.PrepareTicket(install, again));       // nobody signed in, no first-open ticket
            Assert.False(File.Exists(ticketFile));
        }

        [Fact]
        public void First_open_is_counted_handed_to_the_game_and_claimed_by_a_signed_in_account()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Install install = Temp.WithGame(Temp.NewInstall(), "0.30.10");
            Attribution.Remember(install, "yt.abcdef", true, now);
            Assert.True(Attribution.Report(install, now));
            string oid = Settings.Load(Path.Combine(install.LauncherDir, Attribution.FileName)).Get("oid", "");
            string ticket = Attribution.TicketForGame(install, now);
            // The first-open ticket embeds the open id stored by Report, followed by a dot and the
            // rest of the ticket.
            Assert.StartsWith("lt1.fo-" + oid + ".", ticket);

            // The session file at this path does not exist, so nobody is signed in and the
            // first-open ticket is written out instead.
            Assert.True(Program.PrepareTicket(install, new Account(Path.Combine(Temp.Dir("session"), "none.dat"))));
            Assert.Equal(ticket, File.ReadAllText(Path.Combine(install.GameDir, Program.TicketFile)));

            // Claiming marks the record claimed=1, after which no further first-open ticket is
            // handed out.
            Attribution.ClaimSignedIn(install, _standIn.SignIn(Email()), now);
            Assert.Equal("1", Settings.Load(Path.Combine(install.LauncherDir, Attribution.FileName)).Get("claimed", ""));
            Assert.Null(Attribution.TicketForGame(install, now));

            // An install first opened fifteen days ago and never counted sends nothing any more.
            Install late = Temp.NewInstall();
            // 15 × 86400 = 1,296,000 seconds before now; a first open that old is never reported
            // and gets no ticket.
            Attribution.Remember(late, "yt", true, now - 15 * 86400);
            Assert.False(Attribution.Report(late, now));
            Assert.Null(Attribution.TicketForGame(late, now));
        }

        [Fact]
        public void An_order_stays_unpaid_until_the_test_pays_it_and_the_poller_follows_it()
        {
            Account account = _standIn.SignIn(Email());
            var buy = new Dictionary<string, object> { { "item", "tokens_500" }, { "quantity", 2 } };
            // Checkout is refused until the account has confirmed adulthood through the next call.
            Assert.False(Json.Bool(account.Call("beta_web_checkout", buy), "ok"));    // no age yet
            Assert.True(Json.Bool(account.Call("beta_web_set_adult", new Dictionary<string, object> { { "confirm", true } }), "ok"));
            Dictionary<string, object> r = account.Call("beta_web_checkout", buy);

            string sid = Json.Str(r, "session_id");
            var seen = new List<string>();
            var poller = new OrderPoller
            {
                Order = id => account.Call("beta_web_order", new Dictionary<string, object> { { "session_id", id } }),
                FastMs = 100, SlowMs = 100,
            };
            // The callback receives every status the poller sees and pays the order on the third
            // one, so the fourth poll must report it paid.
            OrderResult result = poller.Wait(sid, CancellationToken.None, s => { seen.Add(s); if (seen.Count == 3) _standIn.Pay(sid); });
            Assert.Equal(new[] { "open", "open", "open", "paid" }, seen);
            Assert.True(result.Paid);
            Assert.Equal(2, result.Quantity);
            // Two packs of the item are bought; the test expects 2000 payback tokens in the result
            // and a catalogue balance of 1000 tokens.
            Assert.Equal(2000, result.PaybackTokens);
            Assert.Equal(1000, Json.Long(account.Call("beta_web_catalogue", null), "tokens"));
        }
    }

    /// <summary>
    /// Drives OrderPoller with scripted server answers and a simulated clock, so none of its waits
    /// take real time.
    /// </summary>
    public class OrderPollerTests
    {
        [Fact]
        public void The_poller_ends_on_a_refusal_a_timeout_a_cancel_and_repeated_server_errors()
        {
            long clock = 0;
            Func<Func<string, Dictionary<string, object>>, OrderPoller> poller =
                order => new OrderPoller { Order = order, Sleep = ms => clock += ms, NowMs = () => clock };
            OrderResult r = poller(id => Json.Obj("{\"ok\":false,\"message\":\"no such order\"}")).Wait("x", CancellationToken.None);
            Assert.Equal("error", r.Status);
            Assert.Equal("no such order", r.Message);
            // An order that stays open forever ends as "timeout" once the simulated clock passes
            // the poller's limit.
            Assert.Equal("timeout", poller(id => Json.Obj("{\"ok\":true,\"order\":{\"status\":\"open\"}}")).Wait("x", CancellationToken.None).Status);
            Assert.Equal("cancelled", poller(id => null).Wait("x", new CancellationToken(true)).Status);

            int calls = 0;
            // A 503 is treated as passing: the poller retries, and after ten failed calls it gives
            // up with an "error" result.
            r = poller(id => { calls++; throw new ApiError("busy", 503, 14); }).Wait("x", CancellationToken.None);
            Assert.Equal("error", r.Status);
            Assert.Equal(10, calls);
            // A 404 is not retried but thrown straight to the caller.
            Assert.Throws<ApiError>(() => poller(id => { throw new ApiError("gone", 404, 5); }).Wait("x", CancellationToken.None));
        }
    }
}
