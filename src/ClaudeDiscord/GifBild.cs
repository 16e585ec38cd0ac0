/*
 * Loads an image from a URL into a square WPF Image and plays every frame of an animated GIF in a
 * loop. Setzen first checks a cache shared by all instances. On a miss, Holen downloads and
 * decodes the image, on the thread pool unless the --bild argument is given, and Zeigen shows it
 * on the UI thread. Holen scales every frame to a square bitmap, reads each frame's delay and
 * stores the film in the cache. A DispatcherTimer then calls Weiter, which steps to the next frame
 * and sets that frame's delay as the next interval.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;

// GIF endlos: WPF spielt nur die erste Stufe, die Bilder holen wir deshalb selbst.
namespace ClaudeDiscord
{
    public class GifBild : System.Windows.Controls.Image
    {
        /// <summary>
        /// The cache is shared by all instances and keyed by URL and size. It holds at most six films,
        /// and the one stored longest ago is dropped first.
        /// </summary>
        private static readonly Dictionary<string, Film> Speicher = new Dictionary<string, Film>();
        /// <summary>
        /// Cache keys in the order they were stored; the entry at index 0 is the next one evicted.
        /// </summary>
        private static readonly List<string> Reihenfolge = new List<string>();
        /// <summary>
        /// Keys currently being downloaded, so a second request for the same URL and size does not
        /// queue another download.
        /// </summary>
        private static readonly HashSet<string> Laedt = new HashSet<string>();
        /// <summary>
        /// Guards Speicher, Reihenfolge and Laedt, which both the UI thread and pool threads touch.
        /// </summary>
        private static readonly object Sperre = new object();
        // Probelauf: Bilder im selben Moment holen, sonst schießt er es fertig bevor es da ist
        private static readonly bool Sofort = System.Array.IndexOf(Environment.GetCommandLineArgs(), "--bild") >= 0;
        /// <summary>
        /// One decoded animation: Bilder holds the frames, and Dauer holds each frame's display
        /// time in milliseconds at the same index.
        /// </summary>
        private class Film { public BitmapSource[] Bilder; public int[] Dauer; }
        /// <summary>
        /// Edge length in pixels of the square every frame is scaled to; it is also part of the
        /// cache key.
        /// </summary>
        private readonly int Pixel;
        /// <summary>
        /// Ticks on the UI thread; its Interval is set to the duration of the frame currently
        /// shown.
        /// </summary>
        private readonly DispatcherTimer Uhr = new DispatcherTimer();
        /// <summary>
        /// Last URL passed to Setzen; the background callback compares against it to drop results
        /// for a URL no longer wanted.
        /// </summary>
        private string Url;
        private Film F;
        private int Nr;

        public GifBild(int pixel)
        {
            Pixel = pixel;
            Stretch = Stretch.UniformToFill;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
            Uhr.Tick += delegate { Weiter(); };
            // Playback pauses while the control is unloaded and resumes at the current frame when
            // it is loaded again; single-frame images never start the timer.
            Unloaded += delegate { Uhr.Stop(); };
            Loaded += delegate { if (F != null && F.Bilder.Length > 1) Uhr.Start(); };
        }

        public void Setzen(string url)
        {
            // Passing the current URL again keeps the animation running instead of restarting it.
            if (url == Url) return;
            Url = url;
            // The old image is cleared before loading, so it does not stay visible while the new
            // one loads.
            Uhr.Stop();
            F = null;
            Source = null;
            // Null only clears the control.
            if (url == null) return;
            Film schon;
            lock (Sperre) { Speicher.TryGetValue(url + "|" + Pixel, out schon); }
            if (schon != null) { Zeigen(schon); return; }
            if (Sofort)
            {
                schon = Holen(url, Pixel);
                if (schon != null) Zeigen(schon);
                return;
            }
            // Add returns false when this key is already being downloaded, and then no second
            // download is queued.
            lock (Sperre) { if (!Laedt.Add(url + "|" + Pixel)) return; }
            ThreadPool.QueueUserWorkItem(delegate
            {
                Film f = Holen(url, Pixel);
                // The key is removed whether or not Holen succeeded, so a URL that failed can be
                // requested again later.
                lock (Sperre) { Laedt.Remove(url + "|" + Pixel); }
                // Zeigen has to run on the UI thread; the Url check discards the film if Setzen
                // received a different URL meanwhile.
                Dispatcher.BeginInvoke((Action)delegate { if (f != null && Url == url) Zeigen(f); });
            });
        }

        private void Zeigen(Film f)
        {
            // Every new film starts at frame 0.
            F = f; Nr = 0;
            Source = f.Bilder[0];
            if (f.Bilder.Length > 1) { Uhr.Interval = TimeSpan.FromMilliseconds(f.Dauer[0]); Uhr.Start(); }
        }

        private void Weiter()
        {
            if (F == null) { Uhr.Stop(); return; }
            // Wraps after the last frame; with 3 frames, Nr runs 0, 1, 2, 0.
            Nr = (Nr + 1) % F.Bilder.Length;
            Source = F.Bilder[Nr];
            // The interval is the time this frame stays on screen before the next tick.
            Uhr.Interval = TimeSpan.FromMilliseconds(F.Dauer[Nr]);
        }

        /// <summary>
        /// Downloads url and decodes every frame at pixel by pixel. Any exception, such as a
        /// network or decode error, makes it return null. Successful results are stored in the
        /// cache.
        /// </summary>
        private static Film Holen(string url, int pixel)
        {
            try
            {
                byte[] roh;
                using (System.Net.WebClient wc = new System.Net.WebClient()) roh = wc.DownloadData(url);
                Film f = new Film();
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(roh))
                using (System.Drawing.Image bild = System.Drawing.Image.FromStream(ms))
                {
                    // Frames are counted and selected along the image's first frame dimension.
                    System.Drawing.Imaging.FrameDimension dim = new System.Drawing.Imaging.FrameDimension(bild.FrameDimensionsList[0]);
                    int n = bild.GetFrameCount(dim);
                    f.Bilder = new BitmapSource[n]; f.Dauer = new int[n];
                    byte[] laufzeit = null;
                    // When the property is absent, the catch leaves laufzeit null, and every frame
                    // gets 100 ms.
                    try { laufzeit = bild.GetPropertyItem(0x5100).Value; } catch { }
                    for (int k = 0; k < n; k++)
                    {
                        bild.SelectActiveFrame(dim, k);
                        // The delay for frame k is the 32-bit value at byte offset 4*k, times 10;
                        // a value of 5 gives 50 ms. A missing entry gives 100 ms.
                        int dauer = (laufzeit != null && laufzeit.Length >= 4 * (k + 1)) ? BitConverter.ToInt32(laufzeit, 4 * k) * 10 : 100;
                        // Delays below 20 ms, including 0, become 100 ms; a stored 1 gives 10 ms,
                        // which is replaced.
                        f.Dauer[k] = dauer < 20 ? 100 : dauer;
                        using (System.Drawing.Bitmap klein = new System.Drawing.Bitmap(pixel, pixel, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                        {
                            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(klein))
                            {
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                // The whole frame is drawn into the square, so images that are not
                                // square are stretched.
                                g.DrawImage(bild, 0, 0, pixel, pixel);
                            }
                            // The pixels are locked in the same 32-bit ARGB layout the bitmap was
                            // created with; in memory its bytes run B, G, R, A, which matches
                            // Bgra32.
                            System.Drawing.Imaging.BitmapData dat = klein.LockBits(new System.Drawing.Rectangle(0, 0, pixel, pixel), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            // The buffer size is one stride per row times pixel rows, and the
                            // pixels are read here before UnlockBits releases them.
                            BitmapSource b = BitmapSource.Create(pixel, pixel, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, dat.Scan0, dat.Stride * pixel, dat.Stride);
                            klein.UnlockBits(dat);
                            // Freezing lets the bitmap, built on a pool thread, be used on the UI
                            // thread.
                            b.Freeze();
                            f.Bilder[k] = b;
                        }
                    }
                }
                lock (Sperre)
                {
                    string schluessel = url + "|" + pixel;
                    // Storing a key again moves it to the end of Reihenfolge.
                    Speicher[schluessel] = f; Reihenfolge.Remove(schluessel); Reihenfolge.Add(schluessel);
                    // When a seventh distinct key is stored, the key stored first is removed from
                    // both collections.
                    while (Reihenfolge.Count > 6) { Speicher.Remove(Reihenfolge[0]); Reihenfolge.RemoveAt(0); }
                }
                return f;
            }
            catch { return null; }
        }
    }
}
