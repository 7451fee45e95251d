/*
 * Loads images for Image controls through an attached Source property, checking a 50-entry
 * in-memory LRU first, then files in a per-user cache folder, and only then downloading. While a
 * load runs, the control shows a frozen rectangle sized from pixel dimensions remembered in a JSON
 * file, so layout does not jump; without a remembered size the message is flagged as loading
 * instead. Concurrent requests for one URL share a single task through the in-flight map, which is
 * cleared when that load ends. Prefetch and seeding use the same path, so what they load lands in
 * both caches for later bindings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ElneRo.Models;
using ElneRo.Services;

namespace ElneRo.Behaviors
{
    public static class CachedImage
    {
        private static readonly string CacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tellator", "img-cache");

        /// <summary>
        /// Images decode to this pixel width with height scaled to keep the aspect ratio, so memory
        /// per bitmap stays bounded whatever the source size.
        /// </summary>
        private const int DecodeWidth = 560;

        private static readonly object _memLock = new();
        /// <summary>
        /// _lru keeps entries most recent first and _mem maps each URL to its node, so a hit moves
        /// to the front in constant time; both change only under _memLock.
        /// </summary>
        private static readonly LinkedList<(string Url, BitmapImage Bmp)> _lru = new();
        private static readonly Dictionary<string, LinkedListNode<(string Url, BitmapImage Bmp)>> _mem = new();
        private const int MemCacheMax = 50;

        private static readonly ConcurrentDictionary<string, Lazy<Task<BitmapImage>>> _inflight = new();

        private static readonly string SizesPath = Path.Combine(CacheDir, "sizes.json");
        /// <summary>
        /// Keyed by file name rather than full URL, holding the decoded bitmap's [width, height].
        /// Static initializers run in textual order, so SizesPath must stay declared above this
        /// line for LoadSizes to read it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int[]> _sizes = LoadSizes();
        /// <summary>
        /// 1 while a delayed save of the sizes file is pending, 0 otherwise; swapped atomically so
        /// a burst of new sizes produces one write.
        /// </summary>
        private static int _sizesSaveQueued;

        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached("Source", typeof(string), typeof(CachedImage),
                new PropertyMetadata(null, OnSourceChanged));

        public static string GetSource(Image img) => (string)img.GetValue(SourceProperty);
        public static void SetSource(Image img, string v) => img.SetValue(SourceProperty, v);

        private static async void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Image img) return;
            var msg = img.DataContext as MemoMessage;
            var url = e.NewValue as string;
            // Cleared first so the previous URL's image is not left visible while the new one
            // loads.
            img.Source = null;
            if (string.IsNullOrEmpty(url)) { if (msg != null) msg.IsImageLoading = false; return; }

            if (TryGetMem(url, out var memHit))
            {
                img.Source = memHit;
                if (msg != null) msg.IsImageLoading = false;
                return;
            }

            var placeholder = TryGetPlaceholder(url);
            img.Source = placeholder;
            // A placeholder already gives the control its final size, so the loading flag is set
            // only when there is none.
            if (msg != null) msg.IsImageLoading = placeholder == null;

            try
            {
                var bmp = await LoadAsync(url);
                // The property may have changed during the await; a later call then owns the
                // control and this result is dropped, though it stays cached.
                if (GetSource(img) != url) return;
                img.Source = bmp;
                if (msg != null) msg.IsImageLoading = false;
            }
            catch
            {
                if (GetSource(img) == url) img.Source = null;
                if (msg != null) msg.IsImageLoading = false;
            }
        }

        public static Task PrefetchAsync(IEnumerable<string> urls) =>
            Parallel.ForEachAsync(urls.Where(u => !string.IsNullOrEmpty(u)).Distinct(),
                new ParallelOptions { MaxDegreeOfParallelism = 4 },
                async (url, _) => { try { await LoadAsync(url); } catch { /* one image failing must not stop the rest */ } });

        public static async Task SeedAsync(string url, byte[] bytes)
        {
            if (string.IsNullOrEmpty(url)) return;
            try { await LoadAsync(url, bytes); } catch { /* seeding is an optimisation */ }
        }

        /// <summary>
        /// Supplied bytes replace the download only if this call creates the in-flight entry; a
        /// load already running for the URL ignores them.
        /// </summary>
        private static Task<BitmapImage> LoadAsync(string url, byte[]? known = null)
        {
            if (TryGetMem(url, out var hit))
                return Task.FromResult(hit!);

            // GetOrAdd may run the factory more than once; Lazy makes sure only one load actually starts.
            return _inflight.GetOrAdd(url, u => new Lazy<Task<BitmapImage>>(() => LoadSharedAsync(u, known))).Value;
        }

        /// <summary>
        /// Removing the entry in finally, on success or failure, lets a later call retry a failed
        /// URL instead of reusing a faulted task.
        /// </summary>
        private static async Task<BitmapImage> LoadSharedAsync(string url, byte[]? known)
        {
            try { return await LoadCoreAsync(url, known); }
            finally { _inflight.TryRemove(url, out _); }
        }

        private static async Task<BitmapImage> LoadCoreAsync(string url, byte[]? known)
        {
            // Checked again because another load may have finished between the caller's check and
            // this load starting.
            if (TryGetMem(url, out var memHit))
                return memHit!;

            Directory.CreateDirectory(CacheDir);
            var name = Path.GetFileName(url);
            var cachePath = Path.Combine(CacheDir, name);
            var thumbPath = Path.Combine(CacheDir, "thumbnails", name);
            // A saved thumbnail stands in for a missing full image, unless bytes were supplied,
            // which are then written as the full image.
            if (known == null && !File.Exists(cachePath) && File.Exists(thumbPath))
                cachePath = thumbPath;

            if (!File.Exists(cachePath))
            {
                var bytes = known;
                if (bytes == null)
                {
                    var (downloaded, isThumb) = await R2UploadService.DownloadAsync(url, true);
                    bytes = downloaded;
                    // A downloaded thumbnail is stored under thumbnails so it is never taken for
                    // the full image.
                    if (isThumb)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(thumbPath)!);
                        cachePath = thumbPath;
                    }
                }
                // Writing a uniquely named temp file and then moving it means no reader sees a
                // half-written file; if another load already placed the file, Move throws and this
                // copy is deleted.
                var tmp = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                await File.WriteAllBytesAsync(tmp, bytes);
                try { File.Move(tmp, cachePath, overwrite: false); }
                catch (IOException) { File.Delete(tmp); }
            }

            // Decoding runs off the UI thread; the freeze in Decode is what lets the UI thread use
            // the bitmap afterwards.
            var bmp = await Task.Run(() => Decode(cachePath));
            PutMem(url, bmp);
            RememberSize(url, bmp);
            return bmp;
        }

        private static ImageSource? TryGetPlaceholder(string url)
        {
            // Returns null unless the entry holds exactly two positive numbers; a stored [560,
            // 420] yields a 560×420 rectangle.
            if (!_sizes.TryGetValue(Path.GetFileName(url), out var s) || s?.Length != 2 || s[0] <= 0 || s[1] <= 0) return null;
            var fallback = Application.Current?.TryFindResource("PanelSoftBrush") as Brush ?? Brushes.Transparent;
            // An unfrozen resource brush is cloned before freezing so the shared resource itself
            // is not frozen.
            var brush = fallback.IsFrozen ? fallback : fallback.Clone();
            if (!brush.IsFrozen) brush.Freeze();
            var d = new DrawingImage(new GeometryDrawing(brush, null, new RectangleGeometry(new Rect(0, 0, s[0], s[1]))));
            d.Freeze();
            return d;
        }

        private static ConcurrentDictionary<string, int[]> LoadSizes()
        {
            try
            {
                if (File.Exists(SizesPath))
                    return new ConcurrentDictionary<string, int[]>(JsonSerializer.Deserialize<Dictionary<string, int[]>>(File.ReadAllText(SizesPath)) ?? new Dictionary<string, int[]>());
            }
            catch { }
            // Any read or parse failure falls back to an empty map, which only costs placeholders
            // until sizes are learned again.
            return new ConcurrentDictionary<string, int[]>();
        }

        private static void RememberSize(string url, BitmapSource bmp)
        {
            var file = Path.GetFileName(url);
            if (_sizes.TryGetValue(file, out var cur) && cur?.Length == 2 && cur[0] == bmp.PixelWidth && cur[1] == bmp.PixelHeight) return;
            _sizes[file] = new[] { bmp.PixelWidth, bmp.PixelHeight };
            // Only the first change in a burst schedules a save; changes within the two-second
            // delay are written by that same save.
            if (Interlocked.Exchange(ref _sizesSaveQueued, 1) != 0) return;
            _ = Task.Delay(2000).ContinueWith(_ =>
            {
                // Reset before writing, so a size added during the write schedules another save
                // instead of being missed.
                Interlocked.Exchange(ref _sizesSaveQueued, 0);
                try
                {
                    Directory.CreateDirectory(CacheDir);
                    // Temp file then replace keeps the old sizes file intact if writing fails.
                    var tmp = SizesPath + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(_sizes));
                    File.Move(tmp, SizesPath, overwrite: true);
                }
                catch { }
            }, TaskScheduler.Default);
        }

        private static bool TryGetMem(string url, out BitmapImage? bmp)
        {
            lock (_memLock)
            {
                if (_mem.TryGetValue(url, out var node))
                {
                    _lru.Remove(node); _lru.AddFirst(node);
                    bmp = node.Value.Bmp;
                    return true;
                }
            }
            bmp = null;
            return false;
        }

        private static void PutMem(string url, BitmapImage bmp)
        {
            lock (_memLock)
            {
                if (_mem.TryGetValue(url, out var existing)) _lru.Remove(existing);
                _mem[url] = _lru.AddFirst((url, bmp));
                // Evicts from the tail; with MemCacheMax at 50, the 51st entry pushes out the one
                // untouched longest.
                while (_lru.Count > MemCacheMax)
                {
                    var last = _lru.Last!;
                    _lru.RemoveLast(); _mem.Remove(last.Value.Url);
                }
            }
        }

        private static BitmapImage Decode(string path)
        {
            var b = new BitmapImage();
            b.BeginInit();
            // OnLoad reads the whole file during EndInit, so no file handle stays open on the
            // cache file.
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            b.DecodePixelWidth = DecodeWidth;
            b.UriSource = new Uri(path);
            b.EndInit();
            b.Freeze();
            return b;
        }
    }
}
