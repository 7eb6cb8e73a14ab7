using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace MultiDeskWinForms
{
    /// <summary>
    /// Borderless, top-most splash that runs uninstall and payload extraction on a
    /// BackgroundWorker, then closes itself; the caller should read StartupError after it closes.
    /// </summary>
    internal sealed class SplashForm : Form
    {
        private readonly Timer fadeInTimer;
        private readonly Timer closeTimer;
        private readonly Timer loadingTimer;
        private readonly BackgroundWorker extractionWorker;
        private readonly Image splashImage;
        private DateTime splashStartedAt;
        private bool extractionComplete;
        private int loadingProgress;

        public Exception StartupError { get; private set; }

        public SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(8, 10, 15);
            ClientSize = new Size(520, 520);
            TopMost = true;
            // Starts invisible; the fade adds 0.08 every 30 ms, so it is fully opaque after 13
            // ticks, about 390 ms.
            Opacity = 0;
            DoubleBuffered = true;
            splashImage = LoadSplashImage();

            fadeInTimer = new Timer();
            fadeInTimer.Interval = 30;
            fadeInTimer.Tick += FadeInTimerTick;

            closeTimer = new Timer();
            closeTimer.Interval = 2200;
            closeTimer.Tick += CloseTimerTick;

            loadingTimer = new Timer();
            loadingTimer.Interval = 24;
            loadingTimer.Tick += LoadingTimerTick;

            extractionWorker = new BackgroundWorker();
            extractionWorker.WorkerReportsProgress = true;
            extractionWorker.DoWork += ExtractionWorkerDoWork;
            extractionWorker.ProgressChanged += ExtractionWorkerProgressChanged;
            extractionWorker.RunWorkerCompleted += ExtractionWorkerRunWorkerCompleted;
            Shown += SplashFormShown;
        }

        private void SplashFormShown(object sender, EventArgs e)
        {
            splashStartedAt = DateTime.UtcNow;
            fadeInTimer.Start();
            loadingTimer.Start();
            closeTimer.Start();
            extractionWorker.RunWorkerAsync();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ApplyRoundedWindow();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ApplyRoundedWindow();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            var bounds = ClientRectangle;
            // Shrunk by one pixel so the 1.2 px border drawn on this path stays inside the window
            // region.
            bounds.Inflate(-1, -1);
            using (var roundedPath = CreateRoundedRectangle(bounds, 30))
            {
                graphics.SetClip(roundedPath);
                if (splashImage != null)
                {
                    graphics.DrawImage(splashImage, CoverImageRectangle(splashImage, bounds));
                }
                else
                {
                    using (var gradient = new LinearGradientBrush(bounds, Color.FromArgb(18, 21, 30), Color.FromArgb(8, 10, 15), 90f))
                    {
                        graphics.FillPath(gradient, roundedPath);
                    }
                }

                DrawLoading(graphics);

                graphics.ResetClip();
                using (var border = new Pen(Color.FromArgb(100, 120, 190, 255), 1.2f))
                {
                    graphics.DrawPath(border, roundedPath);
                }
            }
        }

        private void DrawLoading(Graphics graphics)
        {
            const int barWidth = 250;
            const int barHeight = 8;
            var x = (ClientSize.Width - barWidth) / 2;
            var y = ClientSize.Height - 76;
            var outer = new Rectangle(x, y, barWidth, barHeight);
            var glow = new Rectangle(x - 18, y - 18, barWidth + 36, barHeight + 36);
            using (var glowPath = CreateRoundedRectangle(glow, 22))
            using (var glowBrush = new PathGradientBrush(glowPath))
            {
                glowBrush.CenterColor = Color.FromArgb(95, 0, 195, 255);
                glowBrush.SurroundColors = new[] { Color.FromArgb(0, 0, 195, 255) };
                graphics.FillPath(glowBrush, glowPath);
            }

            using (var trackPath = CreateRoundedRectangle(outer, 4))
            using (var track = new SolidBrush(Color.FromArgb(120, 7, 12, 24)))
                graphics.FillPath(track, trackPath);

            // At least 18 px so the radius-4 path (diameter 8) always fits and a sliver shows at
            // 0%; e.g. 50% gives 125 px of 250.
            var fillWidth = Math.Max(18, (int)Math.Round(barWidth * (loadingProgress / 100.0)));
            var fill = new Rectangle(x, y, Math.Min(barWidth, fillWidth), barHeight);
            using (var fillPath = CreateRoundedRectangle(fill, 4))
            using (var gradientBrush = new LinearGradientBrush(fill, Color.FromArgb(0, 255, 210), Color.FromArgb(128, 88, 255), 0f))
                graphics.FillPath(gradientBrush, fillPath);

            for (var i = 0; i < 3; i++)
            {
                var dotSize = 6;
                var gap = 16;
                var dotX = (ClientSize.Width - (dotSize * 3 + gap * 2)) / 2 + i * (dotSize + gap);
                var dotY = y + 22;
                // Each dot is offset 22 steps in phase. Alpha runs from 70 at phase 0 or 100 up to
                // 220 at phase 50; e.g. phase 28 gives 70 + 150 * 0.56 = 154.
                var phase = (loadingProgress + i * 22) % 100;
                var alpha = 70 + (int)(150.0 * (1.0 - Math.Abs(phase - 50) / 50.0));
                using (var dot = new SolidBrush(Color.FromArgb(alpha, 180, 235, 255)))
                    graphics.FillEllipse(dot, dotX, dotY, dotSize, dotSize);
            }
        }

        private void ApplyRoundedWindow()
        {
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
            {
                return;
            }

            // Width/Height equal ClientSize here because the form has no border; corners are cut
            // with the same radius 30 used for painting.
            var path = CreateRoundedRectangle(new Rectangle(0, 0, Width, Height), 30);
            Region = new Region(path);
            path.Dispose();
        }

        private static Image LoadSplashImage()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var stream = assembly.GetManifestResourceStream("MultiDeskWinForms.splash.png");
            if (stream != null)
            {
                // The stream is not disposed because GDI+ reads from it for as long as the image
                // lives.
                return Image.FromStream(stream);
            }

            var fallbackPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "splash.png");
            if (File.Exists(fallbackPath))
            {
                return Image.FromFile(fallbackPath);
            }

            return null;
        }

        private static Rectangle CoverImageRectangle(Image image, Rectangle target)
        {
            // Takes the larger ratio so the image covers the target and the clip crops the
            // overflow; e.g. 1000x500 into 518x518 gives scale 1.036, 1036x518 at x = -258.
            var scale = Math.Max(target.Width / (double)image.Width, target.Height / (double)image.Height);
            var width = (int)Math.Ceiling(image.Width * scale);
            var height = (int)Math.Ceiling(image.Height * scale);
            var x = target.Left + (target.Width - width) / 2;
            var y = target.Top + (target.Height - height) / 2;
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// The diameter must not exceed the width or height of bounds, or the arcs overlap; corners
        /// are added clockwise from the top left.
        /// </summary>
        private static GraphicsPath CreateRoundedRectangle(Rectangle bounds, int radius)
        {
            var diameter = radius * 2;
            var path = new GraphicsPath();
            var arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }

        private void LoadingTimerTick(object sender, EventArgs e)
        {
            // Creeps only to 96 so the bar never looks finished before the worker completes; from
            // 0 that takes about 2.3 s at 24 ms per tick.
            if (!extractionComplete && loadingProgress < 96)
            {
                loadingProgress = Math.Min(96, loadingProgress + 1);
            }
            Invalidate();
        }

        private void FadeInTimerTick(object sender, EventArgs e)
        {
            if (Opacity < 1.0)
            {
                Opacity = Math.Min(1.0, Opacity + 0.08);
                return;
            }
            fadeInTimer.Stop();
        }

        private void CloseTimerTick(object sender, EventArgs e)
        {
            // On error, close at the next tick without waiting for the minimum display time.
            if (StartupError != null)
            {
                closeTimer.Stop();
                loadingTimer.Stop();
                Close();
                return;
            }

            // Closing is checked only when this timer ticks, so the splash stays up for at least
            // one 2200 ms interval.
            if (!extractionComplete || (DateTime.UtcNow - splashStartedAt).TotalMilliseconds < 1400)
            {
                return;
            }

            closeTimer.Stop();
            loadingTimer.Stop();
            Close();
        }

        private void ExtractionWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            worker.ReportProgress(4);
            AnyDeskRemoval.Uninstall();
            worker.ReportProgress(18);
            // Maps extraction's 0–100 onto 18–100; e.g. 50 gives 18 + 4100 / 100 = 59. Multiplying
            // before dividing keeps integer precision.
            AppPaths.EnsurePayloadExtracted(value => worker.ReportProgress(18 + (value * 82 / 100)));
        }

        private void ExtractionWorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Max stops worker reports from moving the bar back behind the timer's creep.
            loadingProgress = Math.Max(loadingProgress, e.ProgressPercentage);
            Invalidate();
        }

        private void ExtractionWorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                StartupError = e.Error;
            }
            // Set to 100 even on error, so the close check also sees extraction as finished.
            loadingProgress = 100;
            extractionComplete = true;
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                fadeInTimer.Dispose();
                closeTimer.Dispose();
                loadingTimer.Dispose();
                extractionWorker.Dispose();
                if (splashImage != null)
                {
                    splashImage.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
