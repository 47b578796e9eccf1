/*
 * Decides whether a signed release manifest is accepted and what it means for the running client.
 * TryRead calls TryOpen, which splits the envelope through PatchManifest.TryReadEnvelope and
 * checks the RSA signature with the policy key whose Id the envelope names. TryRead then parses
 * the payload as JSON and checks product, platform, version shape, URL origin, file name, size and
 * hash format in that order, stopping at the first failure. An accepted manifest is compared with
 * the current version by ActionFor and RequiredFor. UpdatePolicy carries every limit these checks
 * use, and Release builds a preset with one origin and one key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Drarozo.Net
{
    /// <summary>A key that signs manifests: RSA, as RSA XML, used with SHA-256 and PKCS#1 v1.5.</summary>
    public sealed class UpdateKey
    {
        public string Id = "";
        public string PublicKeyXml = "";
    }

    public enum UpdateAction { None, Update, Rollback }

    /// <summary>What a manifest must be to be taken: the platform, where files come from, how big, who signs.</summary>
    public sealed class UpdatePolicy
    {
        // The maker's release key isn't in these sources; the build that ships puts it here.
        public const string ReleaseKeyXml = "RELEASE_KEY_PLACEHOLDER";

        /// <summary>
        /// Must equal the manifest's platform field exactly.
        /// </summary>
        public string Platform = "windows";
        /// <summary>
        /// An 8 GiB ceiling on the size a manifest may declare.
        /// </summary>
        public long MaxBytes = 8L * 1024 * 1024 * 1024;
        public string[] Origins = new string[0];
        public UpdateKey[] Keys = new UpdateKey[0];
        /// <summary>
        /// When set, plain http passes OriginAllowed only for loopback hosts; otherwise only https
        /// does.
        /// </summary>
        public bool AllowLoopbackHttp;
        public string ManifestUrl = "";

        public static UpdatePolicy Release()
        {
            return new UpdatePolicy
            {
                Origins = new[] { "https://play.game.example" },
                Keys = new[] { new UpdateKey { Id = "release", PublicKeyXml = ReleaseKeyXml } },
            };
        }
    }

    public static class ClientVersion
    {
        /// <summary>
        /// One to six dot-separated groups of one to nine digits. Nine digits top out at
        /// 999,999,999, which keeps each part inside the int range Parts parses into.
        /// </summary>
        private static readonly Regex Shape = new Regex(@"^[0-9]{1,9}(\.[0-9]{1,9}){0,5}$", RegexOptions.CultureInvariant);

        public static bool Valid(string v) { return v != null && Shape.IsMatch(v); }

        // Dotted numbers, part by part; a missing part counts as 0.
        public static int Compare(string a, string b)
        {
            // Parts compare as numbers, not text: Compare("1.10", "1.9") is 1, and Compare("1.2",
            // "1.2.0") is 0 because the missing part counts as 0.
            int[] x = Parts(a), y = Parts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
                if (p != q) return p < q ? -1 : 1;
            }
            return 0;
        }

        private static int[] Parts(string v)
        {
            if (string.IsNullOrEmpty(v)) return new int[0];
            // A part that isn't plain digits counts as 0, so even an unvalidated string compares
            // without throwing.
            return v.Split('.').Select(p => { int n; return int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : 0; }).ToArray();
        }
    }

    /// <summary>A signed release manifest: which file is the newest build, where it is, how big, its hash.</summary>
    public sealed class UpdateManifest
    {
        public const string Product = "kingpin-legacy";
        private static readonly Regex Hex64 = new Regex(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        public string Version = "";
        public string MinVersion = "";
        public string File = "";
        public string Url = "";
        public long Size;
        public string Sha256 = "";

        public UpdateAction ActionFor(string current)
        {
            int c = ClientVersion.Compare(current, Version);
            // The current version older than the manifest means Update, equal means None, and
            // newer means Rollback.
            return c < 0 ? UpdateAction.Update : c == 0 ? UpdateAction.None : UpdateAction.Rollback;
        }

        public bool RequiredFor(string current)
        {
            // An empty MinVersion makes no version mandatory.
            return MinVersion.Length > 0 && ClientVersion.Compare(current, MinVersion) < 0;
        }

        public static bool Verify(byte[] payload, byte[] sig, UpdateKey key)
        {
            // A key XML that won't load and a signature that won't verify both end as false rather
            // than an exception.
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(key.PublicKeyXml);
                    return rsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception) { return false; }
        }

        // The envelope {"format":1,"key":id,"payload":base64,"sig":base64}: its payload, once one of policy.Keys signed it.
        public static bool TryOpen(string text, UpdatePolicy policy, out byte[] payload, out string error)
        {
            string keyId;
            byte[] sig;
            if (!Kingpin.Launcher.PatchManifest.TryReadEnvelope(text, out keyId, out payload, out sig, out error)) return false;
            // The key is chosen by the envelope's Id. A null array or null entries are skipped,
            // and among duplicate Ids the first wins.
            UpdateKey key = (policy.Keys ?? new UpdateKey[0]).FirstOrDefault(k => k != null && k.Id == keyId);
            if (key == null) { error = "unknown signing key " + keyId; return false; }
            if (!Verify(payload, sig, key)) { error = "bad signature"; return false; }
            return true;
        }

        // The release manifest in a signed envelope.
        public static bool TryRead(string text, UpdatePolicy policy, out UpdateManifest manifest, out string error)
        {
            manifest = null;
            byte[] payload;
            if (!TryOpen(text, policy, out payload, out error)) return false;

            Dictionary<string, object> o;
            // The throwing UTF8Encoding rejects invalid bytes, so a malformed payload is reported
            // as not JSON instead of being decoded with replacement characters.
            try { o = Kingpin.Launcher.Json.Obj(new UTF8Encoding(false, true).GetString(payload)); }
            catch (Exception) { error = "payload isn't JSON"; return false; }
            var m = new UpdateManifest
            {
                Version = Kingpin.Launcher.Json.Str(o, "version"),
                MinVersion = Kingpin.Launcher.Json.Str(o, "min_version"),
                File = Kingpin.Launcher.Json.Str(o, "file"),
                Url = Kingpin.Launcher.Json.Str(o, "url"),
                Size = Kingpin.Launcher.Json.Long(o, "size"),
                Sha256 = Kingpin.Launcher.Json.Str(o, "sha256"),
            };
            string product = Kingpin.Launcher.Json.Str(o, "product"), platform = Kingpin.Launcher.Json.Str(o, "platform");
            if (product != Product) error = "wrong product " + product;
            else if (platform != policy.Platform) error = "wrong platform " + platform;
            else if (!ClientVersion.Valid(m.Version) || (m.MinVersion.Length > 0 && !ClientVersion.Valid(m.MinVersion))) error = "bad version " + m.Version;
            else if (!OriginAllowed(m.Url, policy)) error = "url not allowed " + m.Url;
            else if (m.File.Length == 0 || m.Url.Substring(m.Url.LastIndexOf('/') + 1) != m.File) error = "file isn't the url's name";
            else if (m.Size <= 0 || m.Size > policy.MaxBytes) error = "bad size " + m.Size;
            else if (!Hex64.IsMatch(m.Sha256)) error = "bad sha256";
            if (error.Length > 0) return false;
            manifest = m;
            return true;
        }

        private static bool OriginAllowed(string url, UpdatePolicy policy)
        {
            Uri u;
            // Relative URLs and URLs carrying user info before the host are refused.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || !string.IsNullOrEmpty(u.UserInfo)) return false;
            if (u.Scheme == Uri.UriSchemeHttp && !(policy.AllowLoopbackHttp && u.IsLoopback)) return false;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
            // Scheme, host and any non-default port, compared case-insensitively with each allowed
            // origin after its trailing slashes are trimmed.
            string origin = u.GetLeftPart(UriPartial.Authority);
            return (policy.Origins ?? new string[0]).Any(o => string.Equals(o.TrimEnd('/'), origin, StringComparison.OrdinalIgnoreCase));
        }
    }
}
