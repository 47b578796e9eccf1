/*
 * Loads the launcher's views, images and sound from resources embedded in its own assembly and
 * gives its windows shared behaviour. LoadTheme and LoadWindow parse XAML streams, and Find
 * fetches a named control, throwing if the view lacks it. Chrome turns a borderless window's title
 * bar into a drag and maximize handle. Image decodes a resource into a frozen bitmap, and Art
 * caches those by base name under a lock so repeated lookups share one instance. The remaining
 * helpers format Progress for display, start animations and open links or folders; Music plays one
 * looping track.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;

namespace Kingpin.Launcher
{
    /// <summary>
    /// The windows' toolkit. The launcher is one exe, so the views, images, art and music are
    /// embedded resources of it ("ui/LauncherWindow.xaml", "img/emblem.png", "art/splash.png").
    /// </summary>
    public static class UiKit
    {
        private static readonly Assembly Exe = typeof(UiKit).Assembly;
        private static readonly Dictionary<string, BitmapImage> ArtCache = new Dictionary<string, BitmapImage>(StringComparer.Ordinal);

        public static Stream Resource(string name) { return Exe.GetManifestResourceStream(name); }

        private static object LoadXaml(string path)
        {
            // A missing resource throws with its path rather than passing null to XamlReader.
            using (Stream s = Resource(path) ?? throw new FileNotFoundException("the launcher has no view " + path))
                return XamlReader.Load(s);
        }

        public static void LoadTheme(Application app)
        {
            // Merged into the application's resources so the views and Dress can look up theme
            // keys such as "Body" and "Text".
            app.Resources.MergedDictionaries.Add((ResourceDictionary)LoadXaml("ui/Theme.xaml"));
        }

        public static Window LoadWindow(string path) { return (Window)LoadXaml(path); }

        public static T Find<T>(FrameworkElement root, string name) where T : class
        {
            // FindName searches the view's namescope; the logical-tree walk is the fallback for
            // names it doesn't register.
            var found = (root.FindName(name) ?? LogicalTreeHelper.FindLogicalNode(root, name)) as T;
            return found ?? throw new InvalidOperationException("the view has no " + typeof(T).Name + " named " + name);
        }

        // The borderless window: the title bar drags it, and the edges resize it when resizable.
        public static void Chrome(Window window, FrameworkElement titleBar, bool resizable)
        {
            window.ResizeMode = resizable ? ResizeMode.CanResize : ResizeMode.NoResize;
            // A zero caption height leaves no system caption, which is why the handler below does
            // the dragging; the 6-pixel resize border exists only when resizable.
            WindowChrome.SetWindowChrome(window, new WindowChrome
            {
                CaptionHeight = 0, GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
                ResizeBorderThickness = new Thickness(resizable ? 6 : 0),
            });
            titleBar.MouseLeftButtonDown += (s, e) =>
            {
                // A press on a clickable part of the bar that isn't a Button (the account chip) stays its own.
                for (var d = e.OriginalSource as Visual; d != null && d != titleBar; d = VisualTreeHelper.GetParent(d) as Visual)
                    if (d is FrameworkElement f && f.Cursor == Cursors.Hand) return;
                // A double click maximizes or restores a resizable window, and any other press
                // drags it. DragMove throws InvalidOperationException when the left button is no
                // longer down, and that is ignored.
                if (e.ClickCount == 2 && resizable)
                    window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                else
                    try { window.DragMove(); } catch (InvalidOperationException) { }
            };
        }

        /// <summary>An embedded image, or null when the exe holds none by that name.</summary>
        public static BitmapImage Image(string path)
        {
            using (Stream s = Resource(path))
            {
                if (s == null) return null;
                var b = new BitmapImage();
                b.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the stream can close when the
                // using block ends; Freeze then lets other threads use the bitmap.
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.StreamSource = s;
                b.EndInit();
                b.Freeze();
                return b;
            }
        }

        public static string[] ArtNames
        {
            get
            {
                // Drops "art/" and the extension, so "art/splash.png" lists as "splash", without
                // duplicates and in ordinal order.
                return Exe.GetManifestResourceNames().Where(n => n.StartsWith("art/", StringComparison.Ordinal))
                    .Select(n => Path.GetFileNameWithoutExtension(n.Substring(4))).Distinct().OrderBy(n => n, StringComparer.Ordinal).ToArray();
            }
        }

        /// <summary>Game art by name; the same instance each time, so callers can compare it.</summary>
        public static BitmapImage Art(string name)
        {
            lock (ArtCache)
            {
                BitmapImage b;
                // A null name is keyed as "".
                if (ArtCache.TryGetValue(name ?? "", out b)) return b;
                string res = Exe.GetManifestResourceNames().FirstOrDefault(n => n.StartsWith("art/", StringComparison.Ordinal)
                    && Path.GetFileNameWithoutExtension(n.Substring(4)) == name);
                b = res == null ? null : Image(res);
                // Misses are cached as null too, so a name with no resource isn't searched again;
                // when two resources share a base name, the first listed wins.
                ArtCache[name ?? ""] = b;
                return b;
            }
        }

        // A slow zoom into the picture.
        public static void PushIn(System.Windows.Controls.Image image, double seconds)
        {
            var scale = new ScaleTransform(1, 1);
            image.RenderTransformOrigin = new Point(0.5, 0.5);
            image.RenderTransform = scale;
            // Scales from 1 to 1.08 about the centre; running the same animation on both axes
            // keeps the aspect ratio.
            var zoom = new DoubleAnimation(1, 1.08, TimeSpan.FromSeconds(seconds)) { EasingFunction = new SineEase() };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, zoom);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, zoom);
        }

        public static void Fade(UIElement element, double to, double seconds)
        {
            // With no start value, the fade begins at the current opacity.
            element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(to, TimeSpan.FromSeconds(seconds)));
        }

        public static void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            // The shell opens the link with its default handler; failures are only logged.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e) { Log.Warn("open " + url + ": " + e.Message); }
        }

        public static void OpenFolder(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                // The folder is created first so Explorer has something to open, and the path is
                // quoted so spaces survive.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
            }
            catch (Exception e) { Log.Warn("open " + dir + ": " + e.Message); }
        }

        public static string Percent(Progress p)
        {
            // Integer division truncates: 120 of 243 shows "49%".
            return p.Total > 0 ? (p.Done * 100 / p.Total).ToString(CultureInfo.InvariantCulture) + "%" : "";
        }

        // "120 MB of 243 MB  ·  8.4 MB/s  ·  0:15 left"; speed and time left only for downloads.
        public static string Detail(Progress p, bool bytes)
        {
            if (p.Total <= 0) return "";
            string text = Strings.T("prog.of", Downloader.Size(p.Done), Downloader.Size(p.Total));
            // Speed is bytes per second formatted through Size: 8,808,038 shows as "8.4 MB".
            if (bytes && p.Speed > 0) text += "  ·  " + Strings.T("prog.speed", Downloader.Size((long)p.Speed));
            // A SecondsLeft of -1 means unknown, which Copy reports when the speed is 0.
            if (bytes && p.SecondsLeft >= 0)
            {
                // Rounded up so the last fraction of a second still shows as 0:01; from one hour
                // on, hours appear, so 3725 s reads "1:02:05".
                TimeSpan left = TimeSpan.FromSeconds(Math.Ceiling(p.SecondsLeft));
                text += "  ·  " + Strings.T("prog.left", left.ToString(left.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.InvariantCulture));
            }
            return text;
        }

        // The theme on a window built in code.
        public static void Dress(Window window)
        {
            var res = Application.Current.Resources;
            window.FontFamily = (FontFamily)res["Body"];
            window.Foreground = (Brush)res["Text"];
            // Layout rounding and display text mode keep the code-built window's lines and text on
            // whole pixels, matching the themed views.
            window.UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);
        }
    }

    /// <summary>The setup window's music: the embedded track on a loop, off until the button turns it on.</summary>
    public sealed class Music
    {
        public const string Track = "music/theme.wav";
        private SoundPlayer _player;

        /// <summary>
        /// Becomes true only once playback has started.
        /// </summary>
        public bool On { get; private set; }

        public void Toggle()
        {
            if (On) { Stop(); return; }
            try
            {
                Stream s = UiKit.Resource(Track);
                // A missing track leaves On false, so the button stays off.
                if (s == null) return;
                _player = new SoundPlayer(s);
                _player.PlayLooping();
                On = true;
            }
            catch (Exception e) { Log.Warn("music: " + e.Message); }
        }

        public void Stop()
        {
            // The player is disposed, so the next Toggle builds a fresh one from a new resource
            // stream.
            if (_player != null) { _player.Stop(); _player.Dispose(); _player = null; }
            On = false;
        }
    }
}
