using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Kingpin.Launcher
{
    // ---------------------------------------------------------------
    // The patch manifest.  What the launcher asks for is this: the list of files in
    // the current game folder, the hash they should have, and the pieces any that are
    // missing or different come from.  It travels inside a signed envelope, so nothing
    // about where the files are stored has to be trusted.
    // ---------------------------------------------------------------
    public sealed class PatchManifest
    {
        public const string PlatformName = "windows-files";
        public const string Suffix = ".files.json";
        /// <summary>
        /// Envelope text is limited to 16 Mi characters, and a manifest to 100000 files.
        /// </summary>
        public const int MaxChars = 16 * 1024 * 1024;
        public const int MaxFiles = 100000;

        public string Product = "kingpin-legacy";
        public string Platform = PlatformName;
        public string Version = "";
        public string Zip = ""; // name of the archive the file name will come from
        public string ZipSha256 = "";
        public long Issued;
        public List<PatchFile> Files = new List<PatchFile>();

        // ------------------------------------------------------------------
        // Serialising, deliberately by hand rather than with a serializer.  The signature
        // is over the exact bytes, so the text has to be the same everywhere it is read,
        // and two different libraries will not return it the same way.
        // ------------------------------------------------------------------
        public string ToJson()
        {
            StringBuilder b = new StringBuilder(64 * 1024);
            b.Append("{\"product\":").Append(Q(Product)).Append(",\"platform\":").Append(Q(Platform)).Append(",\"format\":1");
            b.Append(",\"version\":").Append(Q(Version)).Append(",\"zip\":").Append(Q(Zip)).Append(",\"zip_sha256\":").Append(Q(ZipSha256));
            // Numbers use the invariant culture so no locale can change the signed text.
            b.Append(",\"issued\":").Append(Issued.ToString(CultureInfo.InvariantCulture)).Append(",\"files\":[");
            for (int i = 0; i < Files.Count; i++)
            {
                PatchFile f = Files[i];
                if (i != 0) b.Append(',');
                // Each file starts on a new line; its blobs stay on that line.
                b.Append("\n{\"path\":").Append(Q(f.Path)).Append(",\"size\":").Append(f.Size.ToString(CultureInfo.InvariantCulture));
                b.Append(",\"sha256\":").Append(Q(f.Sha256)).Append(",\"blobs\":[");
                for (int j = 0; j < f.Blobs.Count; j++)
                {
                    PatchBlob bl = f.Blobs[j];
                    if (j != 0) b.Append(',');
                    b.Append("{\"sha256\":").Append(Q(bl.Sha256)).Append(",\"size\":").Append(bl.Size.ToString(CultureInfo.InvariantCulture));
                    b.Append(",\"gz\":").Append(bl.GzSize.ToString(CultureInfo.InvariantCulture)).Append(",\"gz_sha256\":").Append(Q(bl.GzSha256)).Append('}');
                }
                b.Append("]}");
            }
            b.Append("\n]}");
            return b.ToString();
        }

        // JSON strings here are paths and hashes, but the bytes of a user's folder are
        // not entirely under anyone's control, so escape properly rather than assume.
        private static string Q(string s)
        {
            StringBuilder b = new StringBuilder(s.Length + 2);
            b.Append('"');
            foreach (char c in s)
            {
                if (c == '"') b.Append("\\\"");
                else if (c == '\\') b.Append("\\\\");
                else if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }

        public static bool TryParse(string json, out PatchManifest manifest, out string error)
        {
            manifest = null; error = "";
            object root;
            try { root = new JsonReader(json).ReadRoot(); }
            catch (FormatException ex) { error = "bad json: " + ex.Message; return false; }
            Dictionary<string, object> obj = root as Dictionary<string, object>;
            if (obj == null) { error = "not an object"; return false; }

            PatchManifest m = new PatchManifest();
            // S gives "" and L gives -1 for a missing or wrongly typed field. An absent field
            // therefore fails the checks below rather than throwing.
            m.Product = S(obj, "product"); m.Platform = S(obj, "platform"); m.Version = S(obj, "version");
            m.Zip = S(obj, "zip"); m.ZipSha256 = S(obj, "zip_sha256");
            m.Issued = L(obj, "issued");

            if (m.Product != "kingpin-legacy") { error = "wrong product " + m.Product; return false; }
            if (m.Platform != PlatformName) { error = "wrong platform " + m.Platform; return false; }
            // The format number is checked but not stored; ToJson always writes 1.
            if (L(obj, "format") != 1) { error = "unknown format"; return false; }
            if (!ZipName.IsMatch(m.Zip) || !Hex64.IsMatch(m.ZipSha256)) { error = "bad zip fields"; return false; }

            object filesObj; List<object> rawFiles;
            rawFiles = obj.TryGetValue("files", out filesObj) ? filesObj as List<object> : null;
            // An empty list and one longer than MaxFiles both fail as "no files".
            if (rawFiles == null || rawFiles.Count == 0 || rawFiles.Count > MaxFiles) { error = "no files"; return false; }

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object o in rawFiles)
            {
                Dictionary<string, object> fo = o as Dictionary<string, object>;
                if (fo == null) { error = "bad file entry"; return false; }
                PatchFile f = new PatchFile();
                f.Path = S(fo, "path"); f.Size = L(fo, "size"); f.Sha256 = S(fo, "sha256");
                string problem = PathProblem(f.Path);
                if (problem != null) { error = "unsafe path " + f.Path + " (" + problem + ")"; return false; }
                // Windows will not tell paths apart that differ only in case, so two of
                // them in one manifest are a mistake and not one to guess about.
                if (!seen.Add(f.Path)) { error = "duplicate path " + f.Path; return false; }
                // A negative size also covers a missing one, since L returns -1.
                if (f.Size < 0 || !Hex64.IsMatch(f.Sha256)) { error = "bad file fields " + f.Path; return false; }

                object blobsObj; List<object> rawBlobs;
                rawBlobs = fo.TryGetValue("blobs", out blobsObj) ? blobsObj as List<object> : null;
                // An empty blob list is allowed, but it then has to add up to a size of 0. That is
                // how an empty file appears.
                if (rawBlobs == null) { error = "no blobs " + f.Path; return false; }
                long acc = 0;
                foreach (object bo in rawBlobs)
                {
                    Dictionary<string, object> bb = bo as Dictionary<string, object>;
                    if (bb == null) { error = "bad blob entry"; return false; }
                    PatchBlob bl = new PatchBlob();
                    bl.Sha256 = S(bb, "sha256"); bl.Size = L(bb, "size");
                    // Example for the bound below: a 1 MiB piece may be stored as at most 1 MiB +
                    // 128 KiB + 64 KiB of gzip.
                    bl.GzSize = L(bb, "gz"); bl.GzSha256 = S(bb, "gz_sha256");
                    // Enough gzip overhead to hold an incompressible piece without letting
                    // a manifest claim it is allowed to be stored at any size it likes.
                    if (!Hex64.IsMatch(bl.Sha256) || !Hex64.IsMatch(bl.GzSha256) || bl.Size <= 0 || bl.GzSize <= 0
                        || bl.GzSize > bl.Size + bl.Size / 8 + 64 * 1024)
                    { error = "bad blob fields in " + f.Path; return false; }
                    acc += bl.Size;
                    f.Blobs.Add(bl);
                }
                // Only raw sizes are summed. The whole-file hash of a file made of several blobs
                // isn't checked here.
                if (acc != f.Size) { error = "blobs don't add up for " + f.Path; return false; }
                // A file made of one piece is that piece, so both hashes must be equal.
                if (f.Blobs.Count == 1 && f.Blobs[0].Sha256 != f.Sha256) { error = "single blob hash differs for " + f.Path; return false; }
                m.Files.Add(f);
            }
            manifest = m;
            return true;
        }

        // ------------------------------------------------------------------
        // A manifest that has a signature:
        // {"format":1,"key":"k1","payload":"<manifest json, base64>","sig":"<signature, base64>"}
        // ------------------------------------------------------------------
        public static bool TryReadEnvelope(string text, out string keyId, out byte[] payload, out byte[] sig, out string error)
        {
            keyId = ""; payload = null; sig = null; error = "";
            // The size limit is checked before any parsing.
            if (string.IsNullOrEmpty(text) || text.Length > MaxChars) { error = "empty or too big"; return false; }
            object root;
            try { root = new JsonReader(text).ReadRoot(); }
            catch (FormatException ex) { error = "bad json: " + ex.Message; return false; }
            Dictionary<string, object> obj = root as Dictionary<string, object>;
            if (obj == null || L(obj, "format") != 1) { error = "unknown format"; return false; }
            keyId = S(obj, "key");
            try { payload = Convert.FromBase64String(S(obj, "payload")); sig = Convert.FromBase64String(S(obj, "sig")); }
            catch (FormatException) { error = "bad base64"; return false; }
            // The signature is only decoded here, not checked.
            if (keyId.Length == 0 || payload.Length == 0 || sig.Length == 0) { error = "no key, payload or signature"; return false; }
            return true;
        }

        // One definition of "this path belongs inside the folder".  The launcher uses it
        // so a manifest cannot write outside the folder; the builder uses it so it never
        // builds a manifest it would then refuse.
        public static string PathProblem(string p)
        {
            // Paths are relative and use forward slashes only, up to 400 characters.
            if (string.IsNullOrEmpty(p) || p.Length > 400) return "length";
            if (p.IndexOf('\\') >= 0 || p.IndexOf(':') >= 0 || p.StartsWith("/", StringComparison.Ordinal)) return "separator";
            foreach (char c in p)
                if (c < 0x20 || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|') return "character";
            foreach (string part in p.Split('/'))
            {
                // An empty part rejects "a//b" and a trailing slash. "." and ".." would step out
                // of their folder.
                if (part.Length == 0 || part == "." || part == "..") return "part";
                // These are not what they look like to Windows.
                if (part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal)) return "part end";
            }
            return null;
        }

        private static readonly Regex Hex64 = new Regex(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
        private static readonly Regex ZipName = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._\-]{0,150}\.zip$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Missing or wrongly typed values read as "" or -1, which every check in TryParse treats
        /// as invalid.
        /// </summary>
        private static string S(Dictionary<string, object> o, string k) { object v; return o.TryGetValue(k, out v) && v is string ? (string)v : ""; }
        private static long L(Dictionary<string, object> o, string k) { object v; return o.TryGetValue(k, out v) && v is long ? (long)v : -1; }

        public static string NameFor(string zipName)
        {
            // Example: "game.zip" gives "game.files.json". A name not ending in .zip gives an
            // empty name.
            if (zipName == null || !zipName.EndsWith(".zip", StringComparison.Ordinal)) return "";
            return zipName.Substring(0, zipName.Length - 4) + Suffix;
        }
        /// <summary>
        /// A blob is named by the hash of its raw piece, not of the gzip.
        /// </summary>
        public static string BlobName(string sha256) { return sha256 + ".gz"; }
        public long TotalSize()
        {
            long s = 0; foreach (PatchFile f in Files) s += f.Size; return s;
        }

        // ---------------------------------------------------------------
        // A strict little JSON reader.  The shape is fixed and the input is one this
        // project wrote, at both ends, so this accepts exactly what ToJson produces and
        // a little more, and refuses anything else rather than guessing.
        // ---------------------------------------------------------------
        private sealed class JsonReader
        {
            private readonly string _s;
            private int _i, _depth;

            public JsonReader(string s) { _s = s ?? ""; }

            public object ReadRoot()
            {
                // Only whitespace may follow the root value.
                object v = Value(); Ws();
                if (_i != _s.Length) throw new FormatException("text after the end at " + _i);
                return v;
            }

            private void Ws()
            {
                while (_i < _s.Length && (_s[_i] == ' ' || _s[_i] == '\n' || _s[_i] == '\r' || _s[_i] == '\t')) _i++;
            }
            private char Peek() { Ws(); if (_i >= _s.Length) throw new FormatException("unexpected end"); return _s[_i]; }

            private object Value()
            {
                char c = Peek();
                if (c == '{') return Obj();
                if (c == '[') return Arr();
                if (c == '"') return Str();
                if (c == '-' || (c >= '0' && c <= '9')) return Num();
                // Lit tests only the letters, so "trueX" is accepted here and fails afterwards at
                // the X.
                if (Lit("true")) return true;
                if (Lit("false")) return false;
                if (Lit("null")) return null;
                throw new FormatException("unexpected '" + c + "' at " + _i);
            }
            private bool Lit(string w)
            {
                // CompareOrdinal compares only what is left when the text is shorter, so a word
                // cut off at the end doesn't match.
                if (string.CompareOrdinal(_s, _i, w, 0, w.Length) != 0) return false;
                _i += w.Length; return true;
            }

            private Dictionary<string, object> Obj()
            {
                // Nesting deeper than 16 objects or arrays is refused, which bounds the recursion.
                if (++_depth > 16) throw new FormatException("too deep");
                Dictionary<string, object> o = new Dictionary<string, object>(StringComparer.Ordinal);
                _i++;
                if (Peek() == '}') { _i++; _depth--; return o; }
                while (true)
                {
                    if (Peek() != '"') throw new FormatException("expected a key at " + _i);
                    string k = Str();
                    if (Peek() != ':') throw new FormatException("expected ':' at " + _i);
                    _i++;
                    // A repeated key keeps its last value.
                    o[k] = Value();
                    char c = Peek(); _i++;
                    if (c == '}') break;
                    // A trailing comma before '}' fails, because the loop then expects a key.
                    if (c != ',') throw new FormatException("expected ',' at " + _i);
                }
                _depth--;
                return o;
            }

            private List<object> Arr()
            {
                if (++_depth > 16) throw new FormatException("too deep");
                List<object> a = new List<object>();
                _i++;
                if (Peek() == ']') { _i++; _depth--; return a; }
                while (true)
                {
                    a.Add(Value());
                    char c = Peek(); _i++;
                    if (c == ']') break;
                    if (c != ',') throw new FormatException("expected ',' at " + _i);
                }
                _depth--;
                return a;
            }

            private string Str()
            {
                _i++;
                StringBuilder b = new StringBuilder();
                while (true)
                {
                    if (_i >= _s.Length) throw new FormatException("unterminated string");
                    char c = _s[_i++];
                    if (c == '"') return b.ToString();
                    // Raw control characters must arrive escaped.
                    if (c < 0x20) throw new FormatException("control character in a string");
                    if (c != '\\') { b.Append(c); continue; }
                    if (_i >= _s.Length) throw new FormatException("bad escape");
                    c = _s[_i++];
                    switch (c)
                    {
                        case '"': case '\\': case '/': b.Append(c); break;
                        case 'n': b.Append('\n'); break;
                        case 'r': b.Append('\r'); break;
                        case 't': b.Append('\t'); break;
                        case 'b': b.Append('\b'); break;
                        case 'f': b.Append('\f'); break;
                        case 'u':
                            if (_i + 4 > _s.Length) throw new FormatException("bad escape");
                            b.Append((char)int.Parse(_s.Substring(_i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            _i += 4; break;
                        default: throw new FormatException("bad escape");
                    }
                }
            }

            // Whole numbers only, and only ones that fit in a long: sizes are what come
            // through here.
            private object Num()
            {
                int start = _i;
                // A lone '-' leaves no digits and fails the parse below. Leading zeros are
                // accepted.
                if (_s[_i] == '-') _i++;
                while (_i < _s.Length && _s[_i] >= '0' && _s[_i] <= '9') _i++;
                // Fractions and exponents are refused; only whole numbers come through.
                if (_i < _s.Length && (_s[_i] == '.' || _s[_i] == 'e' || _s[_i] == 'E')) throw new FormatException("only whole numbers");
                long n;
                if (!long.TryParse(_s.Substring(start, _i - start), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n))
                    throw new FormatException("bad number");
                return n;
            }
        }
    }

    // ---------------------------------------------------------------
    // Splits a file at content-defined boundaries: a rolling gear hash cut where the
    // masked bits of it are zero, between 512 KiB and 4 MiB.  Content addressing needs
    // the same boundaries every time the same bytes go through, so the whole
    // definition is written down here rather than borrowed from a library whose defaults
    // could change under it.
    // ---------------------------------------------------------------
    public static class Chunker
    {
        // Files larger than this are split into pieces; smaller ones are stored whole.
        public const long ChunkThreshold = 8L * 1024 * 1024;
        public const int MinChunk = 512 * 1024;
        public const int MaxChunk = 4 * 1024 * 1024;
        private const ulong Mask = 0xFFFFFC0000000000UL;

        private static readonly ulong[] Gear = MakeGear();

        // SplitMix64: the table the hash is mixed through, chosen so it carries no
        // structure of its own and reproduces on any other implementation.
        private static ulong[] MakeGear()
        {
            ulong[] t = new ulong[256];
            ulong v = 0x4B7BBAC2A3A6C561UL;
            for (int i = 0; i < 256; i++)
            {
                v += 0x9E3779B97F4A7C15UL;
                ulong x = v;
                x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
                x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
                t[i] = x ^ (x >> 31);
            }
            return t;
        }

        // Where the next piece ends, after at least MinChunk.  Returns the length of the
        // piece, at most MaxChunk, and at least MinChunk unless that is all there is.
        public static int Cut(byte[] b, int off, int n)
        {
            // A piece ends somewhere between MinChunk and MaxChunk. With 512 KiB or less left, all
            // of it becomes the last piece. Example: when 600 KiB are left, the search runs from
            // 512 KiB to 600 KiB.
            if (n <= MinChunk) return n;
            int end = n < MaxChunk ? n : MaxChunk;
            // The hash starts at zero at MinChunk and shifts one bit per byte. Once 64 bytes past
            // MinChunk, a cut therefore depends only on the last 64 bytes read.
            ulong h = 0;
            for (int i = MinChunk; i < end; i++)
            {
                h = (h << 1) + Gear[b[off + i]];
                if ((h & Mask) == 0) return i + 1;
            }
            // When no boundary is found, the piece is cut at MaxChunk or at the end of the data.
            return end;
        }

        // Reads a stream and reports its pieces in order.  Returns the length and the
        // whole file's hash, because a caller that wants both otherwise reads it twice.
        public delegate void ChunkSink(byte[] buf, int offset, int length, long fileOffset);

        public static string Split(Stream s, ChunkSink sink, out long length)
        {
            // The buffer is twice MaxChunk, so after the leftover is moved down there is always
            // room to read a full window.
            byte[] buf = new byte[8 << 20];
            int start = 0, end = 0;
            bool eof = false;
            long total = 0;
            using (SHA256 whole = SHA256.Create())
            {
                while (true)
                {
                    // The buffer is refilled only while less than MaxChunk is in hand. Cut
                    // therefore always sees a full window unless the file has ended; otherwise the
                    // cuts would depend on how Read happened to split the data.
                    if (!eof && end - start < MaxChunk)
                    {
                        // A Read is allowed to return fewer bytes than it was given and
                        // mean nothing by it, so this has to keep reading until there is
                        // enough in hand to cut, or until there is nothing left to give.
                        if (start > 0) { Buffer.BlockCopy(buf, start, buf, 0, end - start); end -= start; start = 0; }
                        while (end < buf.Length)
                        {
                            int got = s.Read(buf, end, buf.Length - end);
                            if (got <= 0) { eof = true; break; }
                            // The whole-file hash is fed as bytes arrive, in file order.
                            whole.TransformBlock(buf, end, got, null, 0);
                            end += got; total += got;
                        }
                    }
                    int avail = end - start;
                    // An empty stream gives no pieces, a length of 0 and the hash of no bytes.
                    if (avail == 0) break;
                    int cut = Cut(buf, start, avail);
                    // total - avail is where the piece starts in the file. Example: with 8 MiB
                    // read and 3 MiB not yet consumed, the piece starts at 5 MiB.
                    sink(buf, start, cut, total - avail);
                    start += cut;
                }
                whole.TransformFinalBlock(buf, 0, 0);
                length = total;
                return Hex(whole.Hash);
            }
        }

        public static string Hex(byte[] b)
        {
            StringBuilder s = new StringBuilder(b.Length * 2);
            foreach (byte x in b) s.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return s.ToString();
        }

        public static string Sha(byte[] b, int off, int len)
        {
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(b, off, len));
        }
    }

    // ---------------------------------------------------------------
    // Building a patch: hash the folder, store a gzip of every piece that is not already
    // stored, and write the manifest.  Run it once after the archives are packed, from
    // the folder that was packed.
    // ---------------------------------------------------------------
    public sealed class PatchBuilder
    {
        /// <summary>
        /// Pieces already stored in this build, keyed by raw hash. A piece that occurs in several
        /// files is stored and counted once.
        /// </summary>
        public readonly Dictionary<string, PatchBlob> Blobs = new Dictionary<string, PatchBlob>(StringComparer.Ordinal);
        public readonly List<string> NewBlobs = new List<string>();
        public long NewGzBytes, AllGzBytes;
        public long ChunkedFiles;
        public string BuildFolder = "";
        public string Skip = "";
        public string BlobStore = "";

        public PatchManifest Build(string version, string zipName, string zipSha256)
        {
            PatchManifest m = new PatchManifest();
            m.Version = version;
            m.Zip = zipName; m.ZipSha256 = zipSha256;
            m.Issued = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            Directory.CreateDirectory(BlobStore);
            string root = Path.GetFullPath(BuildFolder).TrimEnd('\\') + @"\";
            // Skip is matched against the relative path with backslashes, ignoring case.
            Regex skip = Skip.Length > 0 ? new Regex(Skip, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) : null;

            List<string> files = new List<string>(Directory.GetFiles(root, "*", SearchOption.AllDirectories));
            // Sorted so that the same folder gives byte-for-byte the same manifest, and
            // with it the same signature, every time it is built.
            files.Sort(StringComparer.Ordinal);
            foreach (string path in files)
            {
                string rel = path.Substring(root.Length);
                if (skip != null && skip.IsMatch(rel)) continue;
                string p = rel.Replace('\\', '/');
                string problem = PatchManifest.PathProblem(p);
                // A file the launcher would refuse stops the build, rather than producing a
                // manifest that no launcher would read.
                if (problem != null) throw new InvalidDataException("can't publish " + rel + " (" + problem + ")");

                PatchFile f = new PatchFile();
                f.Path = p;
                // Split the big ones into pieces rather than shipping a whole large file
                // every time a part of it changes.
                if (new FileInfo(path).Length > Chunker.ChunkThreshold)
                {
                    ChunkedFiles++;
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                    {
                        long len;
                        f.Sha256 = Chunker.Split(fs, delegate(byte[] buf, int off, int n, long at)
                        {
                            f.Blobs.Add(Store(buf, off, n));
                        }, out len);
                        f.Size = len;
                    }
                }
                else
                {
                    byte[] raw = File.ReadAllBytes(path);
                    f.Size = raw.Length;
                    f.Sha256 = Chunker.Sha(raw, 0, raw.Length);
                    // An empty file gets no blob, which TryParse accepts as blobs adding up to 0.
                    if (raw.Length > 0) f.Blobs.Add(Store(raw, 0, raw.Length));
                }
                m.Files.Add(f);
            }

            foreach (PatchBlob b in Blobs.Values) AllGzBytes += b.GzSize;
            return m;
        }

        // A blob already in the store is reused only if it decompresses to exactly the
        // piece it is named for; otherwise it is written again.
        private PatchBlob Store(byte[] buf, int off, int n)
        {
            string sha = Chunker.Sha(buf, off, n);
            PatchBlob done;
            if (Blobs.TryGetValue(sha, out done)) return done;
            string gz = Path.Combine(BlobStore, PatchManifest.BlobName(sha));
            // An existing blob is reused only after it decompresses to exactly n bytes with this
            // hash.
            if (!File.Exists(gz) || !GzHolds(gz, sha, n))
            {
                // The gzip is written to .tmp and then renamed, so the final name never holds a
                // half-written file.
                string tmp = gz + ".tmp";
                using (FileStream o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (GZipStream gzip = new GZipStream(o, CompressionLevel.Optimal))
                    gzip.Write(buf, off, n);
                if (File.Exists(gz)) File.Delete(gz);
                File.Move(tmp, gz);
                NewBlobs.Add(sha);
            }
            PatchBlob b = new PatchBlob();
            b.Sha256 = sha; b.Size = n;
            // GzSize and GzSha256 describe the file as it lies in the store, whichever build wrote
            // it.
            b.GzSize = new FileInfo(gz).Length; b.GzSha256 = FileSha(gz);
            if (NewBlobs.Contains(sha)) NewGzBytes += b.GzSize;
            Blobs[sha] = b;
            return b;
        }

        public static bool GzHolds(string gzPath, string sha, long size)
        {
            // Any read or gzip error counts as not holding the piece, so Store writes the blob
            // again.
            try
            {
                using (FileStream fs = new FileStream(gzPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
                using (SHA256 sh = SHA256.Create())
                {
                    byte[] buf = new byte[1 << 20];
                    long total = 0;
                    int got;
                    while ((got = gz.Read(buf, 0, buf.Length)) > 0)
                    {
                        sh.TransformBlock(buf, 0, got, null, 0);
                        total += got;
                        // Stops as soon as the output grows past the expected size, so a bad file
                        // can't inflate without bound.
                        if (total > size) return false;
                    }
                    sh.TransformFinalBlock(buf, 0, 0);
                    return total == size && Chunker.Hex(sh.Hash) == sha;
                }
            }
            catch (Exception) { return false; }
        }

        public static string FileSha(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                return Chunker.Hex(sha.ComputeHash(fs));
        }
    }
}
