/*
 * Installs, updates, repairs and relocates the game folder from a signed-off remote manifest.
 * Check reads the installed version and the manifest and turns them into a GameState, filling
 * Manifest, Current and UpdateBytes; the install, repair and move methods then rely on that state,
 * so Check must run first. Installs first try a patch: download only the missing blobs and
 * assemble a new copy. If that fails before the swap, they fall back to the full zip. Either path
 * builds a staged copy beside the game folder, writes the version record and a hashed file list
 * into it, waits for the game to exit and swaps folders. Verify and Repair later use that file
 * list to find and replace damaged files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Kingpin.Launcher
{
	/// <summary>
	/// The game updater: reads what's installed, checks the game manifest,
	/// and installs or updates the game by a patch or the full download.
	/// </summary>
	public sealed class GameUpdater
	{
		/// <summary>
		/// Supplies every path used here: GameDir, DownloadDir, GameExePath and the Root used for
		/// free-space checks.
		/// </summary>
		public readonly Install Install;

		/// <summary>
		/// Null until Check reads a manifest, and reset to null when the manifest can't be fetched
		/// or is refused; install methods throw without it.
		/// </summary>
		public Drarozo.Net.UpdateManifest Manifest { get; private set; }
		/// <summary>
		/// Null when nothing readable is installed in GameDir; refreshed after each successful
		/// install or patch.
		/// </summary>
		public Installed Current { get; private set; }
		public bool LastWasPatch { get; private set; }
		public long LastDownloadBytes { get; private set; }
		public string Error { get; private set; } = "";
		/// <summary>
		/// Stays -1 until a manifest is read; then starts at the full zip size and is lowered by
		/// EstimatePatch if a patch would download less.
		/// </summary>
		public long UpdateBytes { get; private set; } = -1L;
		/// <summary>
		/// When false, both the size estimate and PatchLatest skip patching and go straight to the
		/// full download.
		/// </summary>
		public bool PatchUpdates = true;

		/// <summary>
		/// Files carried over from the old folder into the staged copy by Swap, and left out of the
		/// file list so Verify never flags local edits to them.
		/// </summary>
		public static readonly string[] KeepFiles = new[] { ServerTxt.FileName, "update-dev.txt", "launcher.txt" };

		private string BlobDir
		{
			get { return Path.Combine(Install.DownloadDir, "blobs"); }
		}

		public GameUpdater(Install install)
		{
			Install = install;
		}

		// ---------------------------------------------------------- checks

		public GameState Check()
		{
			// Current is read before the network call, so an existing install can still report
			// Ready when offline.
			Error = "";
			Current = Installed.Read(Install.GameDir);
			string error;
			string text = Downloader.GetText(Config.GameManifestUrl, 64 * 1024, out error, true);
			if (text == null)
			{
				Log.Warn("no game manifest (" + error + ")");
				Manifest = null;
				Error = error;
				// Without a manifest, an existing install stays playable (Ready); a fresh machine
				// gets Offline here, or Failed below when the manifest is refused.
				return Current != null ? GameState.Ready : GameState.Offline;
			}

			Drarozo.Net.UpdateManifest manifest;
			string why;
			if (!Drarozo.Net.UpdateManifest.TryRead(text, Config.GamePolicy(), out manifest, out why))
			{
				Log.Warn("game manifest refused: " + why);
				Manifest = null;
				Error = "manifest refused: " + why;
				return Current != null ? GameState.Ready : GameState.Failed;
			}

			Manifest = manifest;
			UpdateBytes = manifest.Size;
			if (Current == null)
				return GameState.NotInstalled;

			var action = manifest.ActionFor(Current.Version);
			Log.Info("game " + (Current.Version.Length > 0 ? Current.Version : "?") + ", newest " + manifest.Version + ": "
				+ action.ToString() + (manifest.RequiredFor(Current.Version) ? " (required)" : ""));
			// An empty installed version can't be compared, so it is treated as needing an update
			// regardless of the action.
			if (Current.Version.Length == 0)
				return GameState.UpdateRequired;
			if (action == Drarozo.Net.UpdateAction.None)
				return GameState.Ready;

			EstimatePatch(manifest);
			// Only a non-required forward update is optional; a required update or a rollback
			// forces UpdateRequired.
			if (!manifest.RequiredFor(Current.Version) && action != Drarozo.Net.UpdateAction.Rollback)
				return GameState.UpdateAvailable;
			return GameState.UpdateRequired;
		}

		private void EstimatePatch(Drarozo.Net.UpdateManifest manifest)
		{
			if (!PatchUpdates)
				return;
			try
			{
				PatchManifest patch;
				string patchUrl, why;
				if (!Patcher.TryFetch(manifest, Config.GamePolicy(), out patch, out patchUrl, out why))
				{
					Log.Info("update size: " + why + "; the full download");
					return;
				}
				// A dry plan without rehashing, progress or cancellation, used only to size the
				// update; any error just leaves UpdateBytes at the zip size.
				PatchPlan plan = Patcher.Plan(Install.GameDir, manifest, patch, patchUrl, BlobDir, false, null, CancellationToken.None);
				long bytes = plan.DownloadBytes;
				// Example: a 900 MB zip and a plan needing 120 MB of blobs leave UpdateBytes at
				// 120 MB; a plan of 950 MB keeps 900 MB.
				if (bytes < manifest.Size)
					UpdateBytes = bytes;
				Log.Info("update size: " + Downloader.Size(UpdateBytes) + " (" + plan.Summary() + ")");
			}
			catch (Exception e)
			{
				Log.Warn("update size unknown: " + e.Message);
			}
		}

		// ---------------------------------------------------------- install

		public void InstallLatest(Action<string> status, Action<Progress> progress, CancellationToken cancel)
		{
			InstallLatest(status, progress, cancel, false);
		}

		private bool PatchLatest(Action<string> status, Action<Progress> progress, CancellationToken cancel, bool rehash)
		{
			// Checked before the early return so callers without a manifest always get an
			// exception, even with patching off.
			var manifest = Manifest ?? throw new InvalidOperationException("no manifest");
			Directory.CreateDirectory(Install.DownloadDir);
			LastWasPatch = false;
			// Patching needs a working install to assemble from, so without a version record or
			// the game executable it defers to the full download.
			if (!PatchUpdates || Current == null || !File.Exists(Install.GameExePath))
				return false;

			// Set by TryPatch just before Swap. After that point the game folder may be
			// half-moved, so errors propagate instead of being retried as a full download.
			bool swapping = false;
			try
			{
				return TryPatch(manifest, status, progress, cancel, rehash, () => { swapping = true; });
			}
			catch (OperationCanceledException)
			{
				// Cancellation is never turned into a fallback; it reaches the caller as-is.
				throw;
			}
			catch (Exception e) when (!swapping)
			{
				Log.Warn("patch update failed, using the full download instead: " + e.Message);
				// Clears the partial staged copy and blobs so the full download starts from a
				// clean state.
				DeleteDir(Install.GameDir + ".new");
				DeleteDir(BlobDir);
				return false;
			}
		}

		private void InstallLatest(Action<string> status, Action<Progress> progress, CancellationToken cancel, bool rehash)
		{
			if (PatchLatest(status, progress, cancel, rehash))
				return;

			var manifest = Manifest ?? throw new InvalidOperationException("no manifest");
			// Needs more than three times the zip size free, e.g. a 2 GB zip requires over 6 GB on
			// the install root's drive.
			if (!HasRoom(Install.Root, manifest.Size * 3L))
				throw new IOException(Strings.T("err.space", Downloader.Size(manifest.Size * 3L)));

			// Keeps the current zip and its .part file so an interrupted download can continue,
			// and removes other stale files.
			CleanDownloads(manifest.File);
			string zip = Path.Combine(Install.DownloadDir, manifest.File);
			status(Strings.T("step.download", manifest.Version));
			Log.Info("downloading " + manifest.Url + " (" + Downloader.Size(manifest.Size) + ")");
			// Fetch is given the expected size and SHA-256, which it uses to verify the download.
			Downloader.Fetch(manifest.Url, zip, manifest.Size, manifest.Sha256, progress, cancel);
			Log.Info("download verified (sha256 " + manifest.Sha256 + ")");

			status(Strings.T("step.unpack"));
			string stage = Install.GameDir + ".new";
			DeleteDir(stage);
			var files = Unpack(zip, stage, null, progress, cancel);
			// The version record and file list are written into the staged copy before the swap,
			// so they appear together with the new files.
			new Installed { Version = manifest.Version, File = manifest.File, Sha256 = manifest.Sha256 }.Write(stage);
			WriteFileList(stage, files);

			status(Strings.T("step.swap"));
			WaitForGameToClose(cancel);
			Swap(stage);
			ServerTxt.Repair(Install.GameDir);
			// Seeds the patcher's cache with the freshly computed hashes so the next patch plan
			// needn't rehash everything.
			Patcher.CacheInstalled(Install.GameDir, files);
			TryDelete(zip);
			DeleteDir(BlobDir);
			Current = Installed.Read(Install.GameDir);
			LastDownloadBytes = manifest.Size;
			Log.Info("installed " + manifest.Version + " in " + Install.GameDir);
		}

		private bool TryPatch(Drarozo.Net.UpdateManifest manifest, Action<string> status, Action<Progress> progress,
			CancellationToken cancel, bool rehash, Action swapping)
		{
			PatchManifest patch;
			string patchUrl, why;
			if (!Patcher.TryFetch(manifest, Config.GamePolicy(), out patch, out patchUrl, out why))
			{
				Log.Info("no patch: " + why + "; full download");
				return false;
			}

			status(Strings.T("step.verify"));
			// With rehash true the plan rehashes local files instead of trusting cached hashes;
			// Repair uses this to catch corrupted files.
			PatchPlan plan = Patcher.Plan(Install.GameDir, manifest, patch, patchUrl, BlobDir, rehash, progress, cancel);
			Log.Info("patch " + (Current?.Version ?? "?") + " -> " + manifest.Version + ": " + plan.Summary());
			long download = plan.DownloadBytes;
			// A patch is only worth using when it downloads strictly less than the zip.
			if (download >= manifest.Size)
			{
				Log.Info("the patch isn't smaller than the zip: full download");
				return false;
			}

			// Room for the assembled copy plus every blob in both its raw and gzipped form, with a
			// 64 MiB margin.
			long needed = patch.TotalSize() + plan.Download.Values.Sum(b => b.Size + b.GzSize) + 64L * 1024 * 1024;
			if (!HasRoom(Install.Root, needed))
				throw new IOException(Strings.T("err.space", Downloader.Size(needed)));

			// drop blobs left over from another patch
			if (Directory.Exists(BlobDir))
			{
				foreach (string path in Directory.GetFiles(BlobDir))
				{
					string name = Path.GetFileName(path);
					// Blob files are named by hash plus ".gz" or ".gz.part", e.g. "abc.gz.part"
					// becomes "abc"; any hash the new patch doesn't reference is deleted.
					if (name.EndsWith(".gz.part"))
						name = name.Substring(0, name.Length - 8);
					else if (name.EndsWith(".gz"))
						name = name.Substring(0, name.Length - 3);
					if (!patch.Files.Any(x => x.Blobs.Any(b => b.Sha256 == name)))
						TryDelete(path);
				}
			}

			status(Strings.T("step.download", manifest.Version));
			Log.Info("downloading " + plan.Download.Count + " blob(s), " + Downloader.Size(download));
			Patcher.Download(plan, BlobDir, progress, cancel);

			status(Strings.T("step.unpack"));
			string stage = Install.GameDir + ".new";
			DeleteDir(stage);
			var files = Patcher.Assemble(plan, Install.GameDir, BlobDir, stage, progress, cancel);
			// The assembled copy must contain the game executable and data folder before it can
			// replace the live install.
			if (!File.Exists(Path.Combine(stage, Config.GameExe)) || !Directory.Exists(Path.Combine(stage, Config.GameData)))
				throw new InvalidDataException("the patched copy doesn't contain Kingpin Legacy.exe and its Kingpin Legacy_Data folder");
			new Installed { Version = manifest.Version, File = manifest.File, Sha256 = manifest.Sha256 }.Write(stage);
			WriteFileList(stage, files);

			status(Strings.T("step.swap"));
			WaitForGameToClose(cancel);
			// Marks the point of no return for PatchLatest's fallback.
			swapping();
			Swap(stage);
			ServerTxt.Repair(Install.GameDir);
			Patcher.CacheInstalled(Install.GameDir, files);
			DeleteDir(BlobDir);
			Current = Installed.Read(Install.GameDir);
			LastWasPatch = true;
			LastDownloadBytes = download;
			Log.Info("patched to " + manifest.Version + " in " + Install.GameDir + " (downloaded " + Downloader.Size(download)
				+ " instead of " + Downloader.Size(manifest.Size) + ")");
			return true;
		}

		public static Dictionary<string, string> Unpack(string zip, string dir, HashSet<string> only, Action<Progress> progress, CancellationToken cancel)
		{
			// Maps each written relative path to "<sha256 hex> <length>", the value format
			// WriteFileList stores.
			var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// A trailing backslash on the root keeps the prefix check below from accepting a
			// sibling folder whose name merely starts the same.
			string root = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
			Directory.CreateDirectory(root);
			using (ZipArchive archive = ZipFile.OpenRead(zip))
			{
				// A full unpack (only == null) must contain the executable and a file under the
				// data folder; partial repairs skip this check.
				if (only == null)
				{
					bool hasExe = archive.Entries.Any(e => e.FullName.Replace('\\', '/') == Config.GameExe);
					bool hasData = archive.Entries.Any(e => e.FullName.Replace('\\', '/').StartsWith(Config.GameData + "/", StringComparison.Ordinal));
					if (!hasExe || !hasData)
						throw new InvalidDataException("the update doesn't contain Kingpin Legacy.exe and its Kingpin Legacy_Data folder");
				}

				// Progress total is the uncompressed size of all entries; skipped entries still
				// advance done so the bar reaches the total.
				long total = archive.Entries.Sum(e => e.Length);
				long done = 0L;
				var buffer = new byte[1 << 20];
				foreach (ZipArchiveEntry entry in archive.Entries)
				{
					cancel.ThrowIfCancellationRequested();
					string name = entry.FullName.Replace('/', '\\');
					// Directory entries (empty or ending in a separator) are skipped; folders are
					// created from file paths instead.
					if (name.Length == 0 || name.EndsWith("\\"))
						continue;
					string target = Path.GetFullPath(Path.Combine(root, name));
					// Rejects entries that resolve outside the target folder, such as "..\\x", or
					// that contain a drive colon.
					if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || name.Contains(":"))
						throw new InvalidDataException("unsafe path in the update: " + entry.FullName);
					if (only != null && !only.Contains(name))
					{
						done += entry.Length;
						continue;
					}

					Directory.CreateDirectory(Path.GetDirectoryName(target));
					using (SHA256 sha = SHA256.Create())
					using (Stream input = entry.Open())
					using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
					{
						int read;
						while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
						{
							output.Write(buffer, 0, read);
							// Hashes while copying so each file is read only once;
							// TransformFinalBlock with zero bytes finalises the hash.
							sha.TransformBlock(buffer, 0, read, null, 0);
							done += read;
						}
						sha.TransformFinalBlock(buffer, 0, 0);
						// Later entries with the same name, compared case-insensitively, overwrite
						// earlier ones.
						files[name] = Downloader.Hex(sha.Hash) + " " + entry.Length;
					}
					if (progress != null)
						progress(new Progress { Done = done, Total = total, Speed = -1d, SecondsLeft = -1d });
				}
			}
			return files;
		}

		private static void WriteFileList(string dir, Dictionary<string, string> files)
		{
			var list = new StringBuilder();
			// Each line reads "<64-char hash> <size> <relative path>", sorted case-insensitively,
			// which is the layout Verify parses.
			foreach (var file in files.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
			{
				if (!KeepFiles.Contains(file.Key, StringComparer.OrdinalIgnoreCase))
					list.Append(file.Value).Append(' ').Append(file.Key).Append("\r\n");
			}
			// Written as UTF-8 without a byte-order mark so the first line starts directly with
			// the hash.
			File.WriteAllText(Path.Combine(dir, ".kl-files.txt"), list.ToString(), new UTF8Encoding(false));
		}

		private void Swap(string stage)
		{
			string game = Install.GameDir;
			string previous = game + ".previous";
			// Copied before the move so the kept files land in the new folder even though the old
			// one becomes .previous.
			if (Directory.Exists(game))
			{
				foreach (string keep in KeepFiles)
				{
					string path = Path.Combine(game, keep);
					if (File.Exists(path))
						File.Copy(path, Path.Combine(stage, keep), true);
				}
			}
			// Clears the last backup so the old folder can be moved to that name.
			DeleteDir(previous);

			bool moved = false;
			try
			{
				if (Directory.Exists(game))
				{
					MoveDir(game, previous);
					moved = true;
				}
				MoveDir(stage, game);
			}
			catch (Exception e)
			{
				Log.Error("swap failed, putting the old version back: " + e.Message);
				// Rolls back only if the old folder was moved out and nothing took its place; if
				// that also fails the old files stay in .previous.
				if (moved && !Directory.Exists(game))
				{
					try
					{
						MoveDir(previous, game);
					}
					catch (Exception rollback)
					{
						Log.Error("ROLLBACK FAILED: " + rollback.Message + " (old version is in " + previous + ")");
					}
				}
				throw;
			}
			// Runs only after a successful swap.
			DeleteDir(Path.Combine(game, "_update"));
		}

		// ---------------------------------------------------------- repair

		public List<string> Verify(Action<Progress> progress, CancellationToken cancel)
		{
			string listFile = Path.Combine(Install.GameDir, ".kl-files.txt");
			// Null means "no file list", which callers treat differently from an empty list of
			// damaged files.
			if (!File.Exists(listFile))
				return null;

			// A valid line is at least 64 hex characters, two spaces, a size and a name, so
			// shorter lines are dropped.
			var lines = File.ReadAllLines(listFile).Where(l => l.Length > 70).ToList();
			var damaged = new List<string>();
			long total = 0L;
			long done = 0L;
			var entries = new List<Tuple<string, string, long>>();
			foreach (string line in lines)
			{
				int first = line.IndexOf(' ');
				int second = line.IndexOf(' ', first + 1);
				long size;
				// Lines whose first space isn't at position 64 or whose size doesn't parse are
				// ignored, not reported as damaged.
				if (first == 64 && second >= 0 && long.TryParse(line.Substring(first + 1, second - first - 1), out size))
				{
					entries.Add(Tuple.Create(line.Substring(second + 1), line.Substring(0, 64), size));
					total += size;
				}
			}

			foreach (var entry in entries)
			{
				cancel.ThrowIfCancellationRequested();
				string path = Path.Combine(Install.GameDir, entry.Item1);
				// Size is compared before hashing, so a wrong-sized file is flagged without
				// reading it; hashes are compared as exact strings.
				if (!File.Exists(path) || new FileInfo(path).Length != entry.Item3 || Downloader.HashFile(path, cancel) != entry.Item2)
					damaged.Add(entry.Item1);
				done += entry.Item3;
				if (progress != null)
					progress(new Progress { Done = done, Total = total, Speed = -1d, SecondsLeft = -1d });
			}

			Log.Info("verify: " + entries.Count + " files, " + damaged.Count + " damaged or missing"
				+ (damaged.Count > 0 ? " (" + string.Join(", ", damaged.Take(5)) + ")" : ""));
			return damaged;
		}

		/// <summary>
		/// Returns 0 when nothing is damaged, -1 after a full reinstall, otherwise the number of
		/// files fixed.
		/// </summary>
		public int Repair(Action<string> status, Action<Progress> progress, CancellationToken cancel)
		{
			status(Strings.T("step.verify"));
			List<string> damaged = Verify(progress, cancel);
			if (damaged != null && damaged.Count == 0)
				return 0;

			// Refreshes Manifest and Current; without a manifest nothing can be repaired.
			Check();
			var manifest = Manifest ?? throw new IOException(Strings.T("err.offline"));

			// without a file list or on another version, reinstall
			if (damaged == null || Current == null || Drarozo.Net.ClientVersion.Compare(Current.Version, manifest.Version) != 0)
			{
				InstallLatest(status, progress, cancel, true);
				return -1;
			}

			// A rehashing patch replaces just the damaged files when it is cheaper than the zip.
			if (PatchLatest(status, progress, cancel, true))
			{
				List<string> still = Verify(null, cancel);
				if (still != null && still.Count > 0)
					throw new IOException("still damaged after repair: " + string.Join(", ", still.Take(3)));
				Log.Info("repaired " + damaged.Count + " file(s) with a patch (" + Downloader.Size(LastDownloadBytes) + ")");
				return damaged.Count;
			}

			string zip = Path.Combine(Install.DownloadDir, manifest.File);
			status(Strings.T("step.download", manifest.Version));
			Downloader.Fetch(manifest.Url, zip, manifest.Size, manifest.Sha256, progress, cancel);
			status(Strings.T("step.repair", damaged.Count));
			WaitForGameToClose(cancel);
			// Unpacks only the damaged paths straight into the live folder, after the game has
			// closed.
			var repaired = Unpack(zip, Install.GameDir, new HashSet<string>(damaged, StringComparer.OrdinalIgnoreCase), progress, cancel);
			TryDelete(zip);
			List<string> left = Verify(null, cancel);
			if (left != null && left.Count > 0)
				throw new IOException("still damaged after repair: " + string.Join(", ", left.Take(3)));
			Log.Info("repaired " + repaired.Count + " file(s)");
			return repaired.Count;
		}

		// ---------------------------------------------------------- moving

		public void MoveGameTo(string newDir, Action<string> status, CancellationToken cancel)
		{
			newDir = Path.GetFullPath(newDir);
			string oldDir = Install.GameDir;
			// Moving to the same folder (ignoring case and a trailing backslash) does nothing.
			if (string.Equals(oldDir.TrimEnd('\\'), newDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
				return;
			if (Directory.Exists(newDir) && Directory.EnumerateFileSystemEntries(newDir).Any())
				throw new IOException(Strings.T("err.notempty"));

			WaitForGameToClose(cancel);
			status(Strings.T("step.move"));
			Directory.CreateDirectory(Path.GetDirectoryName(newDir));
			// Directory.Move needs the target not to exist; the folder is known to be empty at
			// this point.
			if (Directory.Exists(newDir))
				Directory.Delete(newDir);
			// A move works only within one volume, so different drive roots fall back to copy and
			// delete.
			if (string.Equals(Path.GetPathRoot(oldDir), Path.GetPathRoot(newDir), StringComparison.OrdinalIgnoreCase))
			{
				MoveDir(oldDir, newDir);
			}
			else
			{
				CopyDir(oldDir, newDir, cancel);
				DeleteDir(oldDir);
			}
			// The backup from the last swap stays at the old location, so it is removed.
			DeleteDir(oldDir + ".previous");
			Log.Info("moved the game " + oldDir + " -> " + newDir);
		}

		private static void CopyDir(string from, string to, CancellationToken cancel)
		{
			Directory.CreateDirectory(to);
			foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
				Directory.CreateDirectory(to + dir.Substring(from.Length));
			foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
			{
				cancel.ThrowIfCancellationRequested();
				File.Copy(file, to + file.Substring(from.Length), true);
			}
		}

		// ---------------------------------------------------------- the running game

		public Process[] RunningGames()
		{
			var running = new List<Process>();
			string root = Path.GetFullPath(Install.GameDir).TrimEnd('\\') + "\\";
			// Matches processes by the executable's name, then keeps only those started from this
			// game folder; callers must dispose the returned processes.
			foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Config.GameExe)))
			{
				try
				{
					if (process.MainModule.FileName.StartsWith(root, StringComparison.OrdinalIgnoreCase))
						running.Add(process);
					else
						process.Dispose();
				}
				catch (Exception)
				{
					// Reading MainModule can throw, for example on access denial; such processes
					// are skipped.
					process.Dispose();
				}
			}
			return running.ToArray();
		}

		private void WaitForGameToClose(CancellationToken cancel)
		{
			for (int tries = 0; ; tries++)
			{
				Process[] running = RunningGames();
				if (running.Length == 0)
					return;
				foreach (Process process in running)
					process.Dispose();
				if (tries == 0)
					Log.Info("waiting for the game to close before swapping files");
				// Polls every half second, so the error comes after about 601 waits, roughly five
				// minutes.
				if (tries > 600)
					throw new IOException(Strings.T("err.running"));
				// Waiting on the cancel handle ends the pause at once when cancellation is
				// requested.
				cancel.WaitHandle.WaitOne(500);
				cancel.ThrowIfCancellationRequested();
			}
		}

		// ---------------------------------------------------------- files

		private void CleanDownloads(string keep)
		{
			try
			{
				foreach (string path in Directory.GetFiles(Install.DownloadDir))
				{
					string name = Path.GetFileName(path);
					// Files whose name starts with the launcher prefix are kept.
					if (name != keep && name != keep + ".part" && !name.StartsWith("KingpinLauncher", StringComparison.OrdinalIgnoreCase))
						TryDelete(path);
				}
			}
			catch (Exception)
			{
			}
		}

		public static void MoveDir(string from, string to)
		{
			for (int tries = 0; ; tries++)
			{
				try
				{
					Directory.Move(from, to);
					return;
				}
				catch (IOException) when (tries < 60)
				{
					Thread.Sleep(500);
				}
				catch (UnauthorizedAccessException) when (tries < 60)
				{
					Thread.Sleep(500);
				}
			}
		}

		public static void DeleteDir(string dir)
		{
			// Up to 20 attempts; if the folder still exists afterwards it returns without an
			// error.
			for (int tries = 0; tries < 20 && Directory.Exists(dir); tries++)
			{
				try
				{
					foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
						File.SetAttributes(file, FileAttributes.Normal);
					Directory.Delete(dir, true);
				}
				catch (Exception)
				{
					Thread.Sleep(300);
				}
			}
		}

		public static void TryDelete(string f)
		{
			try
			{
				if (File.Exists(f))
					File.Delete(f);
			}
			catch (Exception)
			{
			}
		}

		private static bool HasRoom(string dir, long bytes)
		{
			try
			{
				// Requires strictly more free space than asked; if the drive can't be queried it
				// assumes there is room.
				return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace > bytes;
			}
			catch (Exception)
			{
				return true;
			}
		}
	}
}
