using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace Kingpin.Launcher
{
    /// <summary>One post on the changelog page.</summary>
    public sealed class NewsItem
    {
        public string Date = "";
        public string Tag = "";
        public string Title = "";
        public string Body = "";
        public string Url = "";   // an absolute https URL, or ""
        public string Image = "";
    }

    /// <summary>
    /// The changelog panel. It is fetched from the site, the last good copy is cached on
    /// disk, and entries are language-matched by key suffix. A post's link is kept only if
    /// it is https on the site's own domain; anything else becomes "".
    /// </summary>
    public static class News
    {
        /// <summary>
        /// Parse stops adding posts once the list holds this many, so later entries in the feed are
        /// never read.
        /// </summary>
        public const int MaxItems = 8;

        /// <summary>Fresh copy if there is one, else the one off disk, else an empty list.</summary>
        public static List<NewsItem> Load(Install install)
        {
            string cacheFile = Path.Combine(install.LauncherDir, "news-cache.json");
            string text, why;
            text = Downloader.GetText(Config.NewsUrl, 256 * 1024, out why, true);
            List<NewsItem> fresh = null;
            if (text != null) {
                fresh = Parse(text);
                // The cache is rewritten only when the fresh text gives at least one titled post,
                // so an empty or broken reply never replaces the last good copy. A failed write is
                // ignored and the fresh list is still returned.
                if (fresh != null && fresh.Count > 0) {
                    try { File.WriteAllText(cacheFile, text, new System.Text.UTF8Encoding(false)); } catch (Exception) { }
                }
            } else Log.Info("no news (" + why + ")");
            // This is reached when the fetch failed or the reply held no usable post. The cached
            // copy then goes through the same Parse rules.
            if (fresh == null || fresh.Count == 0) {
                if (File.Exists(cacheFile)) {
                    try { fresh = Parse(File.ReadAllText(cacheFile)); } catch (Exception) { }
                }
            }
            return fresh ?? new List<NewsItem>();
        }

        public static List<NewsItem> Parse(string json)
        {
            List<NewsItem> list = new List<NewsItem>();
            try {
                Dictionary<string, object> root = new JavaScriptSerializer
                    { MaxJsonLength = 512 * 1024, RecursionLimit = 8 }.DeserializeObject(json) as Dictionary<string, object>;
                object items;
                // Anything other than a JSON object with an "items" key gives an empty list, not
                // an error.
                if (root == null || !root.TryGetValue("items", out items)) return list;
                System.Collections.IEnumerable arr = items as System.Collections.IEnumerable;
                if (arr == null) return list;
                // Each field tries the "_" + language key first and falls back to the plain key,
                // then to "".
                string lang = Strings.Language;
                foreach (object o in arr) {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    NewsItem n = new NewsItem {
                        Date  = Clip(Str(d, "date", ""), 20),
                        Tag   = Clip(Str(d, "tag_" + lang, Str(d, "tag", "")), 24),
                        Title = Clip(Str(d, "title_" + lang, Str(d, "title", "")), 90),
                        Body  = Clip(Str(d, "body_" + lang, Str(d, "body", "")), 400),
                        Url   = SafeUrl(Str(d, "url", "")),
                        Image = Clip(Str(d, "image", ""), 40)
                    };
                    // A post without a title is dropped and does not count toward MaxItems.
                    if (n.Title.Length == 0) continue;
                    list.Add(n);
                    if (list.Count >= MaxItems) break;
                }
            } catch (Exception ex) {
                // Posts added before the exception are still returned.
                Log.Warn("news: " + ex.Message);
            }
            return list;
        }

        static string Str(Dictionary<string, object> d, string key, string def = "")
        {
            object v;
            // Only non-blank strings count. Numbers, nulls and whitespace-only values give the
            // default, and the result comes back trimmed.
            return d.TryGetValue(key, out v) && v is string && ((string)v).Trim().Length > 0
                ? ((string)v).Trim() : def;
        }

        /// <summary>Drop control characters other than newlines, and clip to max with an ellipsis.</summary>
        static string Clip(string s, int max)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            foreach (char c in s)
                if (c >= 32 || c == '\n') b.Append(c);
            s = b.ToString();
            if (s.Length <= max) return s;
            // The result never exceeds max characters. For example, max 20 on a 25-character
            // string keeps 19 characters, trims trailing spaces and adds the ellipsis.
            return s.Substring(0, max - 1).TrimEnd() + "…";
        }

        /// <summary>The only link that survives the round trip: https, and one of our own domains.</summary>
        public static string SafeUrl(string url)
        {
            Uri u;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u)) return "";
            // A link carrying user info before the host is refused along with every non-https
            // scheme.
            if (u.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(u.UserInfo)) return "";
            string h = u.Host.ToLowerInvariant();
            // The host must be the domain itself or a subdomain of it. The leading dot stops a
            // host that merely ends in the same letters from matching.
            if (h != "game-site.example" && !h.EndsWith(".game-site.example")) return "";
            // The normalized form is returned, not the input text.
            return u.AbsoluteUri;
        }
    }
}
