/*
 * Keeps the launcher signed in to the game server and passes that session on to the game. Account
 * holds a Session loaded from a per-user protected file. It gets access tokens through Api in a
 * fixed order (cached token, then refresh, then a fresh device login) and wraps RPC calls with one
 * retry after an authorization failure. Api sends every request as a JSON POST, refuses hosts
 * other than the release server (or loopback in development mode), and turns HTTP and transport
 * failures into ApiError; a Status of 0 marks a network failure. Json lookups fall back to "", 0,
 * false or null instead of throwing, and OrderPoller polls an order until it settles, times out or
 * is cancelled. Attribution keeps a per-install settings file, reports it once within fourteen
 * days and hands the resulting ticket to the game or to a signed-in account, while Config supplies
 * the addresses and update policies that a launcher-dev.txt file can redirect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Kingpin.Launcher
{
    // A signed-in account: exactly one at a time; it stays put across
    // restarts until its owner signs out.
    public sealed class Account
    {
        /// <summary>
        /// Path of the protected session file. Save writes here, and both Session.Load and
        /// SignOutLocal pass this same path on for deletion when the sign-in is dropped.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// Null until RequestCode creates one, and again after sign-out. A non-null session only
        /// counts as signed in once VerifyCode has stored an email.
        /// </summary>
        public Session Session { get; private set; }

        /// <summary>
        /// Guards token changes and replacement of Session. It is held across the network calls in
        /// Token, so concurrent callers wait and then find the token the first caller fetched,
        /// instead of each one refreshing.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>
        /// Clock in Unix seconds, replaceable so expiry handling can be driven with a fixed time.
        /// </summary>
        public Func<long> Now = () => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public Account(string sessionPath)
        {
            _path = sessionPath;
            // Load returns null for a missing file, and also for an unreadable one, which it
            // deletes first, so a new Account may start signed out.
            Session = Session.Load(sessionPath);
        }

        public bool SignedIn { get { return Session != null && Session.SignedIn; } }
        /// <summary>
        /// Empty strings rather than null when there is no session, so callers can display them
        /// directly.
        /// </summary>
        public string Email { get { return Session?.Email ?? ""; } }
        /// <summary>
        /// The user id comes from the uid claim of the access token; it is "" until a token has
        /// been decoded.
        /// </summary>
        public string UserId { get { return Session?.Tokens.UserId ?? ""; } }

        /// <summary>
        /// Session variables sent with every device login and refresh: the platform tag and the
        /// launcher version.
        /// </summary>
        public static Dictionary<string, string> Vars()
        {
            return new Dictionary<string, string>
            {
                { "lm_pf", "launcher" },
                { "lm_lv", Config.LauncherVersion }
            };
        }

        private void Save()
        {
            // A failed write is only logged. The new tokens stay usable in memory for this run,
            // but the next start will not find them.
            try { Session.Save(_path); }
            catch (Exception ex) { Log.Warn("saving the sign-in: " + ex.Message); }
        }

        // An access token good for the next minute or two. Auth is per
        // device, so an expired token is simply fetched again with the
        // launcher's own device id.
        public string Token()
        {
            lock (_gate)
            {
                // A device id is required because the last fallback logs in with it. Without one
                // the caller gets an ApiError whose status 401 makes Unauthorised true.
                if (Session == null || Session.DeviceId.Length == 0)
                    throw new ApiError("not signed in", 401, 16);
                // Each expiry must lie more than 60 seconds ahead. With now = 1000, a token
                // expiring at 1061 is reused; one expiring at 1060 is not, and the refresh path is
                // tried instead.
                long now = Now();
                if (Session.Tokens.Token.Length > 0 && Session.Tokens.TokenExp > now + 60)
                    return Session.Tokens.Token;
                if (Session.Tokens.Refresh.Length > 0 && Session.Tokens.RefreshExp > now + 60)
                {
                    try
                    {
                        // The reply replaces both tokens at once. Tokens.From throws if no access
                        // token came back, and that ApiError has a non-zero status, so it is
                        // handled as a refusal below.
                        Session.Tokens = Api.RefreshSession(Session.Tokens.Refresh, Vars());
                        Save();
                        Log.Info("sign-in: session refreshed");
                        return Session.Tokens.Token;
                    }
                    catch (ApiError ex) when (!ex.Network)
                    {
                        // Only ApiErrors with a non-zero status reach this point. A network
                        // failure (status 0) is not caught and propagates out of Token without
                        // attempting the device login.
                        Log.Info("sign-in: refresh refused (" + ex.Status + "), logging in again");
                    }
                }
                // A device login needs no refresh token, so it also covers a missing, expired or
                // refused refresh token. A failure here propagates to the caller.
                Session.Tokens = Api.AuthenticateDevice(Session.DeviceId, Vars());
                Save();
                Log.Info("sign-in: logged in again with the launcher's device id");
                return Session.Tokens.Token;
            }
        }

        public Dictionary<string, object> Call(string rpc, object body)
        {
            // A null body becomes "{}", a string is sent as it is, and any other object is
            // serialised to JSON.
            string json = body == null ? "{}" : (body as string ?? Json.Write(body));
            try
            {
                // Token() runs before the request is built, so a refresh or a fresh login can
                // happen as part of any call.
                return Json.Obj(Api.Rpc(Token(), rpc, json));
            }
            catch (ApiError ex) when (ex.Unauthorised && Session != null)
            {
                // Our cached token went stale: forget it, ask once more.
                lock (_gate) { Session.Tokens = new Tokens(); }
                // Clearing Tokens leaves both Token and Refresh empty, so this Token() call skips
                // the cache and the refresh and logs in with the device id. A second failure
                // propagates to the caller.
                return Json.Obj(Api.Rpc(Token(), rpc, json));
            }
        }

        // Step one of the sign-in: the server emails a code to the address
        // typed here; step two comes back with that code.
        public Dictionary<string, object> RequestCode(string email)
        {
            lock (_gate)
            {
                // On first use or after sign-out, a new session with a random device id is
                // created. It is not signed in yet because Email is still empty.
                if (Session == null || Session.DeviceId.Length == 0)
                    Session = new Session { DeviceId = Session.NewDeviceId() };
                // Call needs a bearer token, so an anonymous device login is made before the code
                // is requested.
                if (Session.Tokens.Token.Length == 0)
                    Session.Tokens = Api.AuthenticateDevice(Session.DeviceId, Vars());
                // The new device id is written to disk before the code request, so VerifyCode can
                // still use it after a restart between the two steps.
                Save();
            }
            Log.Info("sign-in: code requested");
            return Call("beta_request_code",
                new Dictionary<string, object> { { "email", (email ?? "").Trim() } });
        }

        public Dictionary<string, object> VerifyCode(string email, string code)
        {
            // Digits keeps only 0-9, so "123 456" or "123-456" is sent as "123456". The device id
            // tells the server which device to link to the address.
            Dictionary<string, object> result = Call("beta_verify_code",
                new Dictionary<string, object>
                {
                    { "email", (email ?? "").Trim() },
                    { "code", Digits(code) },
                    { "device_id", Session.DeviceId }
                });
            // When the code is refused, the server's reply is returned unchanged and the session
            // stays as it was, signed out.
            if (!Json.Bool(result, "ok")) return result;

            lock (_gate)
            {
                // Re-authenticate so the token carries the now-linked
                // account; that is the token the game gets handed.
                Session.Tokens = Api.AuthenticateDevice(Session.DeviceId, Vars());
                // The server's address is preferred; otherwise the typed address is stored masked.
                // Either way a non-empty Email is what makes SignedIn true from now on.
                Session.Email = Json.Str(result, "email").Length > 0
                    ? Json.Str(result, "email") : Mask(email);
                Save();
            }
            Log.Info("sign-in: signed in");
            return result;
        }

        // Whether the server still accepts the session; if not, the local
        // sign-in is forgotten.
        public bool Confirm()
        {
            // No network call is made without a local sign-in.
            if (!SignedIn) return false;
            // Only a boolean true keeps the sign-in; a missing or non-boolean signed_in also
            // clears it. An exception from Call, such as a network failure, propagates and leaves
            // the local sign-in untouched.
            if (Json.Bool(Call("beta_status", null), "signed_in")) return true;
            Log.Info("sign-in: the server says this launcher isn't signed in any more");
            SignOutLocal();
            return false;
        }

        // One-time hand-off ticket passed to the game on launch; null when
        // there is no working session (game runs anonymous). Failures are
        // logged but not shown — the game still opens.
        public string GameTicket()
        {
            if (!SignedIn) return null;
            try
            {
                Dictionary<string, object> r = Call("launcher_game_ticket", null);
                string ticket = Json.Str(r, "ticket");
                // The reply needs ok set to true and a ticket that passes ValidTicket; failing
                // either one returns null and logs the server's reason.
                if (!Json.Bool(r, "ok") || !ValidTicket(ticket))
                {
                    Log.Info("game hand-off: no ticket (" + Json.Str(r, "reason") + ")");
                    return null;
                }
                return ticket;
            }
            catch (Exception ex)
            {
                // Only the HTTP status or the exception's type name goes into the log, never the
                // exception message.
                Log.Info("game hand-off: no ticket (" +
                         (ex is ApiError ? "HTTP " + ((ApiError)ex).Status : ex.GetType().Name) + ")");
                return null;
            }
        }

        // The ticket is passed on a command line, so anything outside its
        // alphabet is dropped rather than handed over.
        public static bool ValidTicket(string t)
        {
            // For example, "lt1.ab-cd.ef" passes, while "lt1.ab_cd" fails on the underscore.
            // Anything longer than 160 characters fails whatever its content.
            if (string.IsNullOrEmpty(t) || !t.StartsWith("lt1.") || t.Length > 160) return false;
            foreach (char c in t)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
                      c == '-' || c == '.')) return false;
            return true;
        }

        // Forgets the account on the server and here: the device is
        // unlinked, the session logged out and the stored sign-in deleted.
        public void SignOut()
        {
            // Captured before SignOutLocal clears Session. Token() below may put fresh tokens into
            // this same object, and Logout then reads them from s.
            Session s = Session;
            // Without a cached access token the server steps are skipped and only local state is
            // cleared.
            if (s != null && s.Tokens.Token.Length > 0)
            {
                // Token() may refresh or log in again before the unlink, because the cached token
                // can be expired. Any failure is logged and sign-out carries on.
                try { Api.UnlinkDevice(Token(), s.DeviceId); }
                catch (Exception ex) { Log.Info("sign-out: unlink skipped (" + ex.Message + ")"); }
                // Logout reads s.Tokens after the unlink, so it sends whatever Token() just
                // stored. Its failures are ignored.
                try { Api.Logout(s.Tokens.Token, s.Tokens.Refresh); }
                catch (Exception) { /* the token expires on its own */ }
            }

            // This runs whatever happened on the server, so the launcher always ends signed out
            // locally.
            SignOutLocal();
            Log.Info("sign-out: done");
        }

        private void SignOutLocal()
        {
            // Session is cleared under the lock, so a concurrent Token() sees either the old
            // session or none. The file path is then handed to GameUpdater.TryDelete.
            lock (_gate) { Session = null; }
            GameUpdater.TryDelete(_path);
        }

        public static string Digits(string code)
        {
            var sb = new StringBuilder();
            // Only ASCII digits are kept; a null code gives "".
            foreach (char c in code ?? "") if (c >= '0' && c <= '9') sb.Append(c);
            return sb.ToString();
        }

        // "p******@example.com" — for the line under the sign-in box;
        // anything already short or without an @ comes back unchanged.
        public static string Mask(string email)
        {
            email = (email ?? "").Trim();
            int at = email.IndexOf('@');
            // "abcdefgh@host" has its '@' at index 8 and becomes "a", six stars, then "@host";
            // "abc@host" becomes "a**@host". With the '@' at index 0 or 1, or with no '@', the
            // trimmed input is returned as it is.
            return at > 1
                ? email.Substring(0, 1) + new string('*', Math.Min(6, at - 1)) + email.Substring(at)
                : email;
        }
    }

    /// <summary>
    /// The outcome of OrderPoller.Wait. Status holds the server's final order status, or one of
    /// "cancelled", "error" or "timeout" set by the poller, and only "paid" makes Paid true.
    /// </summary>
    public sealed class OrderResult
    {
        public string Status = "";
        public string Name = "";
        public string Message = "";
        public string Item = "";
        /// <summary>
        /// Wait clamps server values below 1 up to 1.
        /// </summary>
        public int Quantity = 1;
        public long PaybackTokens;
        public bool Paid { get { return Status == "paid"; } }
    }

    // Polls a pending order until it settles: every few seconds at first,
    // slower after, for up to forty minutes.
    public sealed class OrderPoller
    {
        /// <summary>
        /// Fetches the order reply for a session id and must be set before Wait is called. The
        /// ApiErrors it throws decide whether Wait retries or gives up.
        /// </summary>
        public Func<string, Dictionary<string, object>> Order;
        /// <summary>
        /// Sleep and NowMs can be replaced so the timing can be driven without real waits.
        /// </summary>
        public Action<int> Sleep = ms => Thread.Sleep(ms);
        public Func<long> NowMs = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        /// <summary>
        /// Three-second polls for the first two minutes, six-second polls after that.
        /// </summary>
        public int FastMs = 3000, SlowMs = 6000, FastForMs = 120000;
        /// <summary>
        /// Forty minutes is 2,400,000 ms.
        /// </summary>
        public long MaxMs = 40L * 60 * 1000;

        public OrderResult Wait(string sessionId, CancellationToken cancel,
                                Action<string> status = null)
        {
            long started = NowMs();
            // Counts consecutive transient failures; any reply that arrives resets it to zero.
            int transient = 0;
            while (true)
            {
                // Cancellation is checked before each request as well as during the sleep.
                if (cancel.IsCancellationRequested)
                    return new OrderResult { Status = "cancelled" };
                try
                {
                    Dictionary<string, object> r = Order(sessionId);
                    transient = 0;
                    // A reply without ok set to true ends polling as an error carrying the
                    // server's message.
                    if (!Json.Bool(r, "ok"))
                        return new OrderResult { Status = "error", Message = Json.Str(r, "message") };
                    // A missing order gives null, and Json.Str on null returns "". A reply without
                    // an order is therefore treated like an open one, and polling continues.
                    Dictionary<string, object> o = Json.Sub(r, "order");
                    string s = Json.Str(o, "status");
                    if (status != null) status(s);
                    // Any non-empty status other than "open" counts as final, whatever its value,
                    // and is passed through as it is.
                    if (s != "open" && s.Length > 0)
                        return new OrderResult
                        {
                            Status = s,
                            Name = Json.Str(o, "name"),
                            Item = Json.Str(o, "item"),
                            Message = Json.Str(o, "message"),
                            Quantity = (int)Math.Max(1, Json.Long(o, "quantity")),
                            PaybackTokens = Json.Long(o, "payback_tokens")
                        };
                }
                catch (ApiError ex) when (ex.Network || ex.Status >= 500 || ex.Status == 429)
                {
                    // Network failures, 5xx responses and 429 are retried, and the tenth one in a
                    // row ends polling with an error. Other ApiErrors, and exceptions of other
                    // types, are not caught and propagate out of Wait.
                    if (++transient >= 10)
                        return new OrderResult { Status = "error", Message = ex.Message };
                }
                // The deadline is checked after each attempt and before the sleep, so one more
                // request can still go out up to about one interval past MaxMs before timeout is
                // returned.
                long elapsed = NowMs() - started;
                if (elapsed >= MaxMs) return new OrderResult { Status = "timeout" };
                // At 119,000 ms elapsed the next wait is 3,000 ms; at 120,000 ms it becomes 6,000
                // ms.
                long interval = elapsed < FastForMs ? FastMs : SlowMs;
                // Sleeping in 250 ms slices ends the wait within about a quarter second of
                // cancellation. A 3,000 ms interval takes twelve slices, and an interval that is
                // not a multiple of 250 rounds up to the next slice.
                for (int slept = 0; slept < interval && !cancel.IsCancellationRequested; slept += 250)
                    Sleep(250);
            }
        }
    }

    /// <summary>
    /// Thrown by Api and Account for HTTP errors and transport failures alike. Status is the HTTP
    /// status, or 0 when no response arrived, and Code comes from the reply body or is set by the
    /// code that throws.
    /// </summary>
    public sealed class ApiError : Exception
    {
        public readonly int Status;
        public readonly int Code;

        public ApiError(string message, int status, int code)
            : base(message) { Status = status; Code = code; }

        /// <summary>
        /// Either an HTTP 401 or a reply code of 16 counts as an authorization failure.
        /// Account.Call answers it by dropping the cached tokens and trying once more.
        /// </summary>
        public bool Unauthorised { get { return Status == 401 || Code == 16; } }

        // SendFailed: nothing got through, retry. Anything else is an answer.
        public bool Network { get { return Status == 0; } }
    }

    // Nakama's {token, refresh_token} pair.
    public sealed class Tokens
    {
        /// <summary>
        /// An empty string means there is no token; Account checks Length rather than null.
        /// </summary>
        public string Token = "";
        public string Refresh = "";
        /// <summary>
        /// Unix seconds taken from the exp claims. The value is 0 when a claim is missing or
        /// unreadable, and Account.Token treats 0 as expired.
        /// </summary>
        public long TokenExp;
        public long RefreshExp;
        public string UserId = "";

        public static Tokens From(string json)
        {
            var o = Json.Obj(json);
            var t = new Tokens
            {
                Token = Json.Str(o, "token"),
                Refresh = Json.Str(o, "refresh_token"),
            };
            // This error has status 500, so it is not a Network error. Account.Token therefore
            // treats a refresh reply without a token as a refusal and falls back to a device
            // login.
            if (t.Token.Length == 0) throw new ApiError("no token in the login reply", 500, 13);
            var claims = Claims(t.Token);
            t.TokenExp = Json.Long(claims, "exp");
            t.UserId = Json.Str(claims, "uid");
            // Without a refresh token RefreshExp stays 0. Account.Token then skips the refresh and
            // logs in with the device id once the access token is about to expire.
            if (t.Refresh.Length > 0) t.RefreshExp = Json.Long(Claims(t.Refresh), "exp");
            return t;
        }

        /// <summary>
        /// Reads the claims from the middle segment of a JWT. Input that is not exactly three
        /// dot-separated parts, or whose middle part is not valid base64, gives an empty
        /// dictionary.
        /// </summary>
        public static Dictionary<string, object> Claims(string jwt)
        {
            string[] parts = (jwt ?? "").Split('.');
            if (parts.Length != 3) return new Dictionary<string, object>();
            // Maps the base64url alphabet back to standard base64 before padding.
            string pad = parts[1].Replace('-', '+').Replace('_', '/');
            // A 22-character segment gets (4 - 22 % 4) % 4 = 2 '=' characters to reach 24. A
            // length already divisible by 4 gets (4 - 0) % 4 = 0.
            pad = pad.PadRight(pad.Length + (4 - pad.Length % 4) % 4, '=');
            try { return Json.Obj(Encoding.UTF8.GetString(Convert.FromBase64String(pad))); }
            catch (FormatException) { return new Dictionary<string, object>(); }
        }
    }

    public sealed class Api
    {
        /// <summary>
        /// Its host must match the literal host that HostAllowed checks; if the two differ, Send
        /// refuses every request.
        /// </summary>
        public const string ReleaseBase = "https://play.game.example";
        public const string ReleaseServerKey = "SERVER_KEY_PLACEHOLDER";

        /// <summary>
        /// Both are mutable so LoadDevOverride can point the launcher at a development server.
        /// </summary>
        public static string Base = ReleaseBase;
        public static string ServerKey = ReleaseServerKey;

        // Where the launcher may talk to at all: the release server, and
        // loopback while running in development mode.
        public static bool HostAllowed(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            // In any mode, only https on the default port to the exact release host passes.
            if (u.Scheme == Uri.UriSchemeHttps && u.Host == "play.game.example" && u.IsDefaultPort)
                return true;
            // Loopback over http or https is allowed only when DevMode is on.
            return Config.DevMode && u.IsLoopback && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
        }

        // A JSON POST with a bearer or server-key header; one retry on 429.
        private static string Send(string path, string body, string bearer,
                                   bool retried = false, bool anonymous = false)
        {
            // Trailing slashes are trimmed from Base so the "/v2/..." paths never produce a double
            // slash.
            string url = Base.TrimEnd('/') + path;
            // Checked on every request because Base can change at run time. The refusal has status
            // 0, so it counts as Network: OrderPoller retries it, and FirstOpen rethrows it
            // instead of turning it into a not-ok reply.
            if (!HostAllowed(url)) throw new ApiError("server address refused", 0, 0);
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            // Redirects are not followed, so a request cannot be sent on to a host that
            // HostAllowed has not checked.
            req.AllowAutoRedirect = false;
            // Timeout covers getting the request stream and the response; ReadWriteTimeout covers
            // reading and writing the streams. Both are set to twenty seconds.
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            req.UserAgent = "KingpinLegacyLauncher/" + Config.LauncherVersion;
            req.ContentType = "application/json";
            req.Accept = "application/json";
            // Anonymous requests carry no header. With a bearer token the header is "Bearer
            // <token>". Otherwise it is Basic auth with ServerKey as the user name and an empty
            // password, that is, base64 of the key followed by ":".
            if (!anonymous)
                req.Headers["Authorization"] = bearer != null ? "Bearer " + bearer
                    : "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(ServerKey + ":"));
            // A null body is sent as "{}".
            byte[] payload = Encoding.UTF8.GetBytes(body ?? "{}");
            try
            {
                using (Stream s = req.GetRequestStream()) s.Write(payload, 0, payload.Length);
                using (var resp = (HttpWebResponse)req.GetResponse()) return Read(resp);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                var resp = (HttpWebResponse)ex.Response;
                int status = (int)resp.StatusCode;
                string bodyText;
                using (resp) bodyText = Read(resp);
                // A 429 is retried once after two seconds. The retry passes retried = true, so a
                // second 429 is raised like any other status.
                if (status == 429 && !retried)
                {
                    Thread.Sleep(2000);
                    return Send(path, body, bearer, true, anonymous);
                }
                // The error text comes from "message", then "error", and the code from "code". An
                // unparsable body leaves msg empty and code 0, so the exception reads "HTTP 502"
                // or similar.
                string msg = ""; int code = 0;
                try
                {
                    var err = Json.Obj(bodyText);
                    msg = Json.Str(err, "message");
                    if (msg.Length == 0) msg = Json.Str(err, "error");
                    code = (int)Json.Long(err, "code");
                }
                catch (Exception) { /* not JSON, e.g. a proxy error page */ }
                throw new ApiError(msg.Length > 0 ? msg : "HTTP " + status, status, code);
            }
            catch (WebException ex)
            {
                // Timeouts, DNS failures and refused connections carry no HTTP response and all
                // end here with status 0.
                throw new ApiError(ex.Message, 0, 14); // status 0 => SendFailed, retryable
            }
        }

        private static string Read(HttpWebResponse r)
        {
            using (Stream s = r.GetResponseStream())
            using (var reader = new StreamReader(s, Encoding.UTF8))
            {
                // Reads at most 1 << 18 = 262,144 characters; a longer reply is cut off at that
                // point.
                var buf = new char[1 << 18];
                int n = reader.ReadBlock(buf, 0, buf.Length);
                return new string(buf, 0, n);
            }
        }

        public static Tokens AuthenticateDevice(string deviceId, Dictionary<string, string> vars)
        {
            // create=true lets the server make an account for a device id it has not seen before.
            // The bearer is null, so the request goes out with the server-key Basic header.
            string json = Send("/v2/account/authenticate/device?create=true", Json.Write(new Dictionary<string, object>
            {
                { "id", deviceId }, { "vars", vars }
            }), null);
            return Tokens.From(json);
        }

        public static Tokens RefreshSession(string refresh, Dictionary<string, string> vars)
        {
            // Like the device login, this is sent with the server-key header, not with a bearer
            // token.
            string json = Send("/v2/account/session/refresh", Json.Write(new Dictionary<string, object>
            {
                { "token", refresh }, { "vars", vars }
            }), null);
            return Tokens.From(json);
        }

        public static string Rpc(string token, string id, string json)
        {
            // The RPC id is percent-escaped into the path, and the body is sent as given under the
            // caller's bearer token.
            return Send("/v2/rpc/" + Uri.EscapeDataString(id) + "?unwrap", json ?? "{}", token);
        }

        // The install's first-open report, sent without any authorization
        // header. A refusal (a 4xx other than 429) comes back as a not-ok
        // reply; network failures, throttling and server errors throw.
        public static string FirstOpen(string json)
        {
            try { return Send("/t/open", json, null, false, true); }
            catch (ApiError ex) when (!ex.Network && ex.Status != 429 && ex.Status < 500)
            {
                // The synthesised reply has ok set to false and the status as reason, which
                // Attribution.Report logs before returning false.
                return Json.Write(new Dictionary<string, object>
                    { { "ok", false }, { "reason", "HTTP " + ex.Status } });
            }
        }

        public static void UnlinkDevice(string token, string deviceId)
        {
            // Sent with the current access token as bearer, so it needs a token that is still
            // valid; Account.SignOut calls Token() first.
            Send("/v2/account/unlink/device",
                Json.Write(new Dictionary<string, object> { { "id", deviceId } }), token);
        }

        // Ends this session on the server.
        public static void Logout(string token, string refresh)
        {
            // Both tokens go in the body, with the access token also used as bearer.
            Send("/v2/session/logout", Json.Write(new Dictionary<string, object>
                { { "token", token }, { "refresh_token", refresh } }), token);
        }
    }

    public static class Json
    {
        /// <summary>
        /// One shared serializer. Text over 4 MiB (4,194,304 characters) or nested deeper than 32
        /// levels makes it throw.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer S =
            new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = 4 * 1024 * 1024,
                RecursionLimit = 32
            };

        public static Dictionary<string, object> Obj(string json)
        {
            // A top-level value that is not an object, such as an array or null, gives an empty
            // dictionary. Malformed text still throws from the serializer.
            return S.DeserializeObject(json) as Dictionary<string, object>
                ?? new Dictionary<string, object>();
        }
        public static string Write(object o) { return S.Serialize(o); }

        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            // A missing key or null value gives "". Other values are formatted with the invariant
            // culture, so 1.5 reads "1.5" under any locale.
            return d != null && d.TryGetValue(k, out v) && v != null
                ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }
        public static long Long(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            // A missing, null or unconvertible value gives 0. A numeric string such as "42"
            // converts to 42.
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }
        public static bool Bool(Dictionary<string, object> d, string k)
        {
            object v;
            // Only a real JSON true counts; the string "true" or the number 1 gives false.
            return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
        }
        public static Dictionary<string, object> Sub(Dictionary<string, object> d, string k)
        {
            object v;
            // Returns null for a missing key or a value that is not an object. Str, Long and Bool
            // accept that null and return their defaults, so chained lookups do not throw.
            return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }
        public static List<Dictionary<string, object>> List(Dictionary<string, object> d, string k)
        {
            var r = new List<Dictionary<string, object>>();
            object v;
            // Strings are excluded because a string is itself enumerable as characters. Elements
            // that are not objects are skipped.
            if (d != null && d.TryGetValue(k, out v) && v is System.Collections.IEnumerable && !(v is string))
                foreach (object o in (System.Collections.IEnumerable)v)
                    if (o is Dictionary<string, object>) r.Add((Dictionary<string, object>)o);
            return r;
        }
        public static List<string> Strings(Dictionary<string, object> d, string k)
        {
            var r = new List<string>();
            object v;
            if (d != null && d.TryGetValue(k, out v) && v is System.Collections.IEnumerable && !(v is string))
                foreach (object o in (System.Collections.IEnumerable)v)
                    if (o != null) r.Add(Convert.ToString(o));
            return r;
        }
    }

    // The signed-in account, on disk: the device id, the tokens and the
    // address shown back. Protected to this Windows user.
    public sealed class Session
    {
        public string DeviceId = "";
        public string Email = "";
        public Tokens Tokens = new Tokens();

        /// <summary>
        /// Signed in means an email is stored, not that a token is valid. A session with tokens but
        /// no email is a device login whose code was never verified.
        /// </summary>
        public bool SignedIn { get { return Email.Length > 0; } }

        public static string DefaultPath(string profile)
        {
            // An empty profile gives session.dat and profile "beta" gives session-beta.dat, both
            // in the product's launcher folder under local application data.
            return Path.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Config.ProductName + " Launcher"),
                "session" + (profile.Length > 0 ? "-" + profile : "") + ".dat");
        }

        /// <summary>
        /// Extra bytes mixed into the protection. Unprotect must pass the same bytes, so changing
        /// this text makes every existing session file unreadable, and Load then deletes it.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(
            "KingpinLegacyLauncher.session.v1");

        public byte[] Protect()
        {
            // Only the device id, the email and the two token strings are stored; expiries and the
            // user id are rebuilt from the token claims on load. Unprotect never reads the "v"
            // entry.
            var o = new Dictionary<string, object>
            {
                { "v", 1 }, { "device", DeviceId }, { "email", Email },
                { "token", Tokens.Token }, { "refresh", Tokens.Refresh }
            };
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(o)), Entropy,
                                         DataProtectionScope.CurrentUser);
        }

        public static Session Unprotect(byte[] blob)
        {
            // With CurrentUser scope, a file copied to another Windows account or machine throws
            // here, and Load catches that.
            var o = Json.Obj(Encoding.UTF8.GetString(
                ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser)));
            var s = new Session { DeviceId = Json.Str(o, "device"), Email = Json.Str(o, "email") };
            string tok = Json.Str(o, "token");
            // Without a stored access token the session keeps an empty Tokens, so Account.Token
            // goes straight to a device login.
            if (tok.Length > 0)
            {
                s.Tokens = new Tokens { Token = tok, Refresh = Json.Str(o, "refresh") };
                var c = Tokens.Claims(tok);
                s.Tokens.TokenExp = Json.Long(c, "exp");
                s.Tokens.UserId = Json.Str(c, "uid");
                if (s.Tokens.Refresh.Length > 0)
                    s.Tokens.RefreshExp = Json.Long(Tokens.Claims(s.Tokens.Refresh), "exp");
            }
            return s;
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The bytes go to a .tmp file first and only then take the real file's place, so an
            // interrupted write leaves the previous session file intact.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, Protect());
            // File.Replace needs an existing destination, so the first save moves the temp file
            // into place instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        // A copied or tampered blob that will not open is forgotten rather
        // than fought over: the account signs in again, nothing else breaks.
        public static Session Load(string path)
        {
            // A missing file is not an error, just no sign-in.
            if (!File.Exists(path)) return null;
            try { return Unprotect(File.ReadAllBytes(path)); }
            catch (Exception ex)
            {
                Log.Warn("stored sign-in unreadable, forgetting it (" + ex.GetType().Name + ")");
                // The unreadable file is deleted, so later starts do not try to open it again.
                GameUpdater.TryDelete(path);
                return null;
            }
        }

        // A fresh per-machine device id.
        public static string NewDeviceId()
        {
            // Twenty bytes from the system's cryptographic generator, passed through
            // Downloader.Hex and prefixed with "klauncher-".
            var buf = new byte[20];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(buf);
            return "klauncher-" + Downloader.Hex(buf);
        }
    }

    // Install attribution: a random id and the link tag the installer was
    // named with, reported once on first open unless the player refused.
    // The ticket that comes back is handed to the game and can be claimed
    // by a signed-in account.
    public static class Attribution
    {
        /// <summary>
        /// Serialises reads and writes of the settings file in this process. The network calls in
        /// Report and ClaimSignedIn run outside it, and the file is reloaded before anything is
        /// written.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// "KingpinLegacySetup-1.4.0_spring.exe" gives "spring", and so does a duplicate download
        /// named "KingpinLegacySetup-1.4.0_spring (2).exe". Matching ignores case, and the capture
        /// is lowercased before ValidTag narrows it further.
        /// </summary>
        private static readonly Regex TaggedName = new Regex(
            @"^KingpinLegacySetup-[0-9][0-9.]*_([a-z0-9][a-z0-9.-]{0,39})(?: ?\([0-9]{1,3}\))?\.exe$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Lowercase letters, digits and hyphens, starting and ending with a letter or digit and at
        /// most 24 characters long. An optional suffix may follow: a dot and exactly six characters
        /// from a-z or 2-7.
        /// </summary>
        private static readonly Regex TagShape = new Regex(
            @"^[a-z0-9](?:[a-z0-9-]{0,22}[a-z0-9])?(?:\.[a-z2-7]{6})?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Fourteen days is 1,209,600 seconds in Fresh.
        /// </summary>
        public const int TicketDays = 14;
        public const string FileName = "source.ini";

        // The link segment on its own, in the server's alphabet.
        public static bool ValidTag(string tag)
        {
            // The longest tag TagShape allows is 24 + 1 + 6 = 31 characters. "spring-sale.abcdef"
            // has its dot at index 11 and passes, while a 20-character name with a suffix matches
            // TagShape but fails the dot test.
            if (string.IsNullOrEmpty(tag) || tag.Length > 31 || !TagShape.IsMatch(tag)) return false;
            int dot = tag.IndexOf('.');
            return dot < 0 || dot <= 16; // the name before the suffix is at most sixteen characters
        }

        // The tag an installer's file name carries; "" for any other name.
        public static string TagFromFileName(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            // Both separator kinds are normalised so the last path segment is found either way.
            string name = path.Replace('\\', '/');
            name = name.Substring(name.LastIndexOf('/') + 1);
            Match m = TaggedName.Match(name);
            if (!m.Success) return "";
            string tag = m.Groups[1].Value.ToLowerInvariant();
            return ValidTag(tag) ? tag : "";
        }

        /// <summary>
        /// The settings file sits in the install's launcher directory, so each install keeps its
        /// own attribution.
        /// </summary>
        private static string FilePath(Install install) { return Path.Combine(install.LauncherDir, FileName); }

        private static Settings Load(Install install) { return Settings.Load(FilePath(install)); }

        private static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        // First run writes the file: the random id and the link the copy was
        // chosen from — or neither, when the player has said no.
        public static void Remember(Install install, string tag, bool allowed, long now)
        {
            lock (Gate)
            {
                Settings f = Load(install);
                // Remember takes effect at most once per install. An existing oid or off flag
                // returns without writing, so a later call can neither change the tag nor undo the
                // player's refusal.
                if (f.Get("oid", "").Length > 0 || f.Get("off", "") == "1") return;
                if (!allowed)
                    f.Set("off", true);
                else
                {
                    // Sixteen random bytes. Report later requires the stored oid to be exactly 32
                    // characters long.
                    var raw = new byte[16];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
                    f.Set("oid", Downloader.Hex(raw));
                    // An invalid tag is stored as "", so the report still goes out without a link.
                    f.Set("tag", ValidTag(tag) ? tag : "");
                    // Fresh measures the fourteen-day window from this stamp, in the caller's Unix
                    // seconds.
                    f.Set("at", now.ToString(CultureInfo.InvariantCulture));
                }
                f.Save();
                Log.Info(allowed
                    ? "first open: install noted" + (ValidTag(tag) ? " (link " + tag + ")" : " (no link code)")
                    : "first open: the player said no; nothing is sent");
            }
        }

        // Within fourteen days of the first open, and not stamped more than
        // a day in the future.
        private static bool Fresh(Settings s, long now)
        {
            long at;
            // With at = 1,000,000, now = 2,209,600 is exactly 1,209,600 s later and still fresh;
            // one second later it is not. A stamp more than 86,400 s after now, or a missing or
            // unparsable one, is not fresh.
            return long.TryParse(s.Get("at", ""), NumberStyles.Integer,
                       CultureInfo.InvariantCulture, out at)
                   && now - at <= TicketDays * 86400L && !(at > now + 86400);
        }

        public static bool Report(Install install, long now)
        {
            Settings f;
            lock (Gate) f = Load(install);
            // Nothing is sent after a refusal, for an oid of the wrong length, or once the server
            // has reported the install as linked.
            if (f.Get("off", "") == "1" || f.Get("oid", "").Length != 32 || f.Get("linked", "") == "1")
                return false;
            // A stored ticket means an earlier report succeeded, so true is returned without
            // contacting the server.
            if (f.Get("ticket", "").Length > 0) return true;
            if (!Fresh(f, now)) return false;   // an install forever offline sends nothing
            try
            {
                // Sent through FirstOpen without an Authorization header; only the oid, tag,
                // launcher version and OS version are included.
                Dictionary<string, object> r = Json.Obj(Api.FirstOpen(Json.Write(new Dictionary<string, object>
                    {
                        { "oid", f.Get("oid", "") },
                        { "tag", f.Get("tag", "") },
                        { "lv", Config.LauncherVersion },
                        { "os", Environment.OSVersion.Version.ToString() }
                    })));
                string ticket = Json.Str(r, "ticket");
                lock (Gate)
                {
                    // Reloaded inside the lock, so anything written by another caller during the
                    // request is kept.
                    f = Load(install);
                    // A linked reply takes precedence. Once the flag is set, Report and
                    // TicketForGame both stop at their first check.
                    if (Json.Bool(r, "linked")) f.Set("linked", true);
                    else if (Json.Bool(r, "ok") && ticket.StartsWith("lt1.fo-" + f.Get("oid", "") + ".", StringComparison.Ordinal)
                             && Account.ValidTicket(ticket))
                        f.Set("ticket", ticket);
                    else
                    {
                        // A ticket is saved only if ok is true, it starts with "lt1.fo-" followed
                        // by this install's oid and a dot, and it passes Account.ValidTicket. Any
                        // other reply is logged, and nothing is saved, so a later call can try
                        // again while the stamp is fresh.
                        Log.Info("first open: not counted (" + Json.Str(r, "reason") + ")");
                        return false;
                    }
                    f.Save();
                }
                Log.Info("first open: counted");
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, from the request or from the file, is logged and returns false with
                // nothing written, so a later start can report again.
                Log.Info("first open: not sent yet (" +
                         (ex is ApiError ? "HTTP " + ((ApiError)ex).Status : ex.GetType().Name) + ")");
                return false;
            }
        }

        // The first-open ticket to hand the game: only while it is
        // unclaimed, unlinked and fresh.
        public static string TicketForGame(Install install, long now)
        {
            Settings f;
            lock (Gate) f = Load(install);
            string ticket = f.Get("ticket", "");
            // A refusal, a linked or claimed install, or an expired stamp each withhold the
            // ticket, even when one is stored.
            if (ticket.Length == 0 || f.Get("off", "") == "1" || f.Get("linked", "") == "1"
                || f.Get("claimed", "") == "1" || !Fresh(f, now))
                return null;
            // The stored value is checked against the ticket alphabet and prefix on every read;
            // the oid inside it is only compared in Report.
            if (!Account.ValidTicket(ticket) || !ticket.StartsWith("lt1.fo-", StringComparison.Ordinal))
                return null;
            return ticket;
        }

        // Claims the waiting ticket for the signed-in account; the claim is
        // recorded once the server accepts it.
        public static void ClaimSignedIn(Install install, Account account, long now)
        {
            // Without a signed-in account there is nothing to claim for, and the call returns at
            // once.
            if (account == null || !account.SignedIn) return;
            string ticket = TicketForGame(install, now);
            if (ticket == null) return;
            try
            {
                // Sent through Account.Call, so the account's token authorises it and an expired
                // token is renewed first.
                Dictionary<string, object> r = account.Call("launcher_source",
                    new Dictionary<string, object> { { "ticket", ticket } });
                // When the server declines, nothing is recorded; the ticket stays unclaimed, and a
                // later call sends it again.
                if (!Json.Bool(r, "ok"))
                {
                    Log.Info("first open: the signed-in account didn't take it (" + Json.Str(r, "reason") + ")");
                    return;
                }
                lock (Gate)
                {
                    Settings f = Load(install);
                    // Once claimed is set, TicketForGame returns null, so the game is no longer
                    // handed this ticket either.
                    f.Set("claimed", true);
                    f.Save();
                }
                Log.Info("first open: sent for the signed-in account" + (Json.Bool(r, "linked") ? " (a new account)" : ""));
            }
            catch (Exception ex)
            {
                Log.Info("first open: not sent for the account yet (" +
                         (ex is ApiError ? "HTTP " + ((ApiError)ex).Status : ex.GetType().Name) + ")");
            }
        }
    }

    public static class Config
    {
        /// <summary>
        /// Reported in the session variables, the User-Agent header and the first-open report.
        /// </summary>
        public const string LauncherVersion = "1.4.0";
        public const string ProductName = "Kingpin Legacy";
        public const string Publisher = "Kingpin Legacy";
        /// <summary>
        /// The game's executable and data folder names are built from ProductName.
        /// </summary>
        public const string GameExe = ProductName + ".exe";
        public const string GameData = ProductName + "_Data";
        public const string LauncherExe = "KingpinLauncher.exe";
        public const string Website = "https://game.example/";
        public const string SupportPage = "https://game.example/support.html";
        public const string TermsPage = "https://game.example/terms.html";
        public const string PaybackPage = "https://game.example/beta.html#payback";
        public const string PrivacyPage = "https://game.example/privacy.html";
        /// <summary>
        /// Base of the default manifest and news addresses; a dev server replaces all three.
        /// </summary>
        public const string ReleaseFiles = "https://play.game.example/files/";

        // The release channel the launcher itself is published under.
        public const string LauncherPlatform = "windows-launcher";

        // Development builds only.
        public static bool DevMode { get; private set; }
        /// <summary>
        /// Set only by LoadDevOverride. In release runs they stay null, so ApplyDev leaves the
        /// release origins and keys in place.
        /// </summary>
        private static string[] _devOrigins;
        private static Drarozo.Net.UpdateKey[] _devKeys;

        // Manifest and news addresses.
        public static string GameManifestUrl = ReleaseFiles + "manifest-windows.json";
        public static string LauncherManifestUrl = ReleaseFiles + "manifest-launcher.json";
        public static string NewsUrl = ReleaseFiles + "news.json";

        // A transport-free policy per update job.
        public static Drarozo.Net.UpdatePolicy GamePolicy()
        {
            // Release defaults come first, then the dev override. ManifestUrl is assigned last, so
            // ApplyDev can never replace it.
            Drarozo.Net.UpdatePolicy p = Drarozo.Net.UpdatePolicy.Release();
            ApplyDev(p);
            p.ManifestUrl = GameManifestUrl;
            return p;
        }

        public static Drarozo.Net.UpdatePolicy LauncherPolicy()
        {
            Drarozo.Net.UpdatePolicy p = Drarozo.Net.UpdatePolicy.Release();
            p.Platform = LauncherPlatform;
            // 64 MiB is 67,108,864 bytes. Platform and MaxBytes are set before ApplyDev, which
            // does not touch either of them.
            p.MaxBytes = 64L * 1024 * 1024;
            ApplyDev(p);
            p.ManifestUrl = LauncherManifestUrl;
            return p;
        }

        private static void ApplyDev(Drarozo.Net.UpdatePolicy p)
        {
            // Outside DevMode the release policy is left exactly as built.
            if (!DevMode)
                return;
            // Origins and keys are replaced only when the dev file supplied them; loopback http is
            // switched on for every dev run.
            if (_devOrigins != null && _devOrigins.Length > 0)
                p.Origins = _devOrigins;
            if (_devKeys != null && _devKeys.Length > 0)
                p.Keys = _devKeys;
            p.AllowLoopbackHttp = true;
        }

        public static string DevFile { get; private set; } = "";
        // launcher-dev.txt beside the exe: server=http://127.0.0.1:PORT, server_key=..., key=ID <RSAKeyValue>...
        public static void LoadDevOverride(string exeDir)
        {
            // Must run before GamePolicy, LauncherPolicy or any Api call, because those read these
            // static fields when they are called.
            string path = Path.Combine(exeDir, "launcher-dev.txt");
            if (!File.Exists(path)) return;
            // The file's presence alone turns on DevMode, even if it sets nothing.
            DevMode = true;
            DevFile = path;
            Settings dev = Settings.Load(path);
            // A trailing slash is trimmed so "/files/..." can be appended directly.
            // Api.HostAllowed still refuses any dev server that is not loopback.
            string server = dev.Get("server", "").TrimEnd('/');
            if (server.Length > 0)
            {
                // The API base, the three download addresses and the allowed update origin all
                // switch to the same server.
                Api.Base = server;
                GameManifestUrl = server + "/files/manifest-windows.json";
                LauncherManifestUrl = server + "/files/manifest-launcher.json";
                NewsUrl = server + "/files/news.json";
                _devOrigins = new[] { server };
            }
            // Replaces the key used in the Basic header for device login and refresh.
            if (dev.Get("server_key", "").Length > 0) Api.ServerKey = dev.Get("server_key", "");
            // The value is split at the first space only, so "ID <RSAKeyValue>..." yields the id
            // and the whole XML. A value without a space leaves the dev keys unset.
            string[] key = dev.Get("key", "").Split(new[] { ' ' }, 2);
            if (key.Length == 2) _devKeys = new[] { new Drarozo.Net.UpdateKey { Id = key[0], PublicKeyXml = key[1] } };
        }
    }
}
