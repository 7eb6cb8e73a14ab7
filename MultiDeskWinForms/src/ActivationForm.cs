using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace MultiDeskWinForms
{
    internal sealed class ActivationForm : Form
    {
        private readonly TextBox licenseTextBox;
        private readonly Button activateButton;
        private readonly Label statusLabel;
        private readonly Label renewalCountdownLabel;
        private readonly Image backgroundImage;
        private readonly Timer retryTimer;
        private readonly Timer renewalTimer;
        private readonly bool renewalMode;
        private DateTime renewalDeadline;
        private int retrySecondsRemaining;

        public ActivationForm() : this(false, 0)
        {
        }

        /// <summary>
        /// renewalSeconds is used only when renewalMode is true. Its countdown label is shown only
        /// in that mode.
        /// </summary>
        public ActivationForm(bool renewalMode, int renewalSeconds)
        {
            this.renewalMode = renewalMode;
            Text = renewalMode ? "Renovar MultiDesk" : "Ativar MultiDesk";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 420);
            BackColor = Color.FromArgb(12, 14, 17);
            DoubleBuffered = true;
            backgroundImage = LoadActivationBackground();
            TryLoadIcon();
            retryTimer = new Timer();
            retryTimer.Interval = 1000;
            retryTimer.Tick += RetryTimerTick;
            renewalTimer = new Timer();
            renewalTimer.Interval = 1000;
            renewalTimer.Tick += RenewalTimerTick;

            Panel card = new Panel();
            card.BackColor = Color.FromArgb(185, 7, 11, 18);
            card.Size = new Size(438, 252);
            // Centres the card horizontally: (560 - 438) / 2 = 61.
            card.Location = new Point((ClientSize.Width - card.Width) / 2, 148);
            card.Paint += (sender, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle rect = card.ClientRectangle;
                // Shrinking by one pixel keeps the 1.2-pixel pen from being cut off at the card's
                // edges.
                rect.Inflate(-1, -1);
                using (GraphicsPath path = CreateRoundedRectangle(rect, 18))
                using (Pen pen = new Pen(Color.FromArgb(92, 120, 150), 1.2f))
                    e.Graphics.DrawPath(pen, path);
            };
            Controls.Add(card);

            Label title = new Label();
            title.Text = renewalMode ? "Renovar MultiDesk" : "Ativar MultiDesk";
            title.Font = new Font("Segoe UI", 22, FontStyle.Bold);
            title.ForeColor = Color.White;
            title.TextAlign = ContentAlignment.MiddleCenter;
            title.BackColor = Color.Transparent;
            title.SetBounds(18, 18, 402, 40);
            card.Controls.Add(title);

            Label subtitle = new Label();
            subtitle.Text = renewalMode ? "Sua licença venceu. Informe uma nova chave" : "Informe sua chave para liberar este computador";
            subtitle.Font = new Font("Segoe UI", 9, FontStyle.Regular);
            subtitle.ForeColor = Color.FromArgb(196, 208, 222);
            subtitle.TextAlign = ContentAlignment.MiddleCenter;
            subtitle.BackColor = Color.Transparent;
            subtitle.SetBounds(18, 58, 402, 24);
            card.Controls.Add(subtitle);

            licenseTextBox = new TextBox();
            licenseTextBox.Font = new Font("Segoe UI", 14, FontStyle.Bold);
            licenseTextBox.CharacterCasing = CharacterCasing.Upper;
            licenseTextBox.BorderStyle = BorderStyle.FixedSingle;
            licenseTextBox.TextAlign = HorizontalAlignment.Center;
            licenseTextBox.SetBounds(38, 98, 362, 34);
            card.Controls.Add(licenseTextBox);

            activateButton = new Button();
            activateButton.Text = renewalMode ? "Renovar licença" : "Ativar licença";
            activateButton.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            activateButton.ForeColor = Color.FromArgb(4, 12, 16);
            activateButton.BackColor = Color.FromArgb(45, 230, 190);
            activateButton.FlatStyle = FlatStyle.Flat;
            activateButton.FlatAppearance.BorderSize = 0;
            activateButton.Cursor = Cursors.Hand;
            activateButton.SetBounds(119, 148, 200, 44);
            activateButton.Click += ActivateButtonClick;
            card.Controls.Add(activateButton);

            statusLabel = new Label();
            statusLabel.ForeColor = Color.FromArgb(255, 224, 138);
            statusLabel.TextAlign = ContentAlignment.MiddleCenter;
            statusLabel.BackColor = Color.Transparent;
            statusLabel.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            statusLabel.SetBounds(22, 195, 394, 38);
            card.Controls.Add(statusLabel);

            renewalCountdownLabel = new Label();
            renewalCountdownLabel.ForeColor = Color.FromArgb(155, 235, 255);
            renewalCountdownLabel.TextAlign = ContentAlignment.MiddleCenter;
            renewalCountdownLabel.BackColor = Color.Transparent;
            renewalCountdownLabel.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            renewalCountdownLabel.SetBounds(22, 228, 394, 20);
            renewalCountdownLabel.Visible = renewalMode;
            card.Controls.Add(renewalCountdownLabel);

            Button close = new Button();
            close.Text = "X";
            close.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            close.ForeColor = Color.White;
            close.BackColor = Color.FromArgb(80, 12, 18, 26);
            close.FlatStyle = FlatStyle.Flat;
            close.FlatAppearance.BorderSize = 0;
            close.Size = new Size(34, 30);
            close.Location = new Point(ClientSize.Width - 48, 14);
            close.Cursor = Cursors.Hand;
            close.Click += (sender, e) =>
            {
                Close();
            };
            Controls.Add(close);

            // Clips the borderless form to 22-pixel rounded corners. This must follow the
            // ClientSize assignment because it reads Width and Height.
            Region = new Region(CreateRoundedRectangle(new Rectangle(0, 0, Width, Height), 22));

            if (renewalMode)
            {
                // At least one second. A renewalSeconds of 0 or less gives a 1-second window, and
                // the form closes on the first tick after it.
                renewalDeadline = DateTime.Now.AddSeconds(Math.Max(1, renewalSeconds));
                SetActivationStatus("Digite a nova licença para continuar usando o MultiDesk.", Color.FromArgb(255, 224, 138));
                UpdateRenewalCountdownText();
                renewalTimer.Start();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            if (backgroundImage != null)
            {
                g.DrawImage(backgroundImage, CoverImageRectangle(backgroundImage, ClientRectangle));
            }
            else
            {
                g.Clear(BackColor);
            }

            // Layer order matters: background, then a uniform dark tint, then a vertical gradient
            // that is darkest at the top where the title is drawn.
            using (SolidBrush overlay = new SolidBrush(Color.FromArgb(118, 4, 8, 14)))
                g.FillRectangle(overlay, ClientRectangle);

            using (LinearGradientBrush gradient = new LinearGradientBrush(
                ClientRectangle,
                Color.FromArgb(185, 3, 6, 12),
                Color.FromArgb(30, 3, 6, 12),
                90f))
            {
                g.FillRectangle(gradient, ClientRectangle);
            }

            using (Font title = new Font("Segoe UI", 30, FontStyle.Bold))
            {
                TextRenderer.DrawText(
                    g,
                    "MultiDesk",
                    title,
                    new Rectangle(0, 72, ClientSize.Width, 48),
                    Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            using (Pen line = new Pen(Color.FromArgb(45, 230, 190), 4))
            {
                // A 120-pixel accent line centred under the title: x runs from 220 to 340 at a
                // width of 560.
                g.DrawLine(line, (ClientSize.Width - 120) / 2, 128, (ClientSize.Width + 120) / 2, 128);
            }

            using (Pen border = new Pen(Color.FromArgb(90, 120, 190, 255), 1.4f))
            using (GraphicsPath path = CreateRoundedRectangle(new Rectangle(0, 0, Width - 1, Height - 1), 22))
            {
                g.DrawPath(border, path);
            }
        }

        private async void ActivateButtonClick(object sender, EventArgs e)
        {
            // An empty or whitespace-only key is rejected locally without contacting the server.
            // The text box upper-cases input, so the key is sent in upper case.
            string chave = licenseTextBox.Text.Trim();
            if (chave.Length == 0)
            {
                SetActivationStatus("Informe a chave de licença.", Color.FromArgb(255, 232, 150));
                return;
            }

            // Disabled during the await to prevent a second submission while the first is pending.
            activateButton.Enabled = false;
            SetActivationStatus("Validando licença no servidor...", Color.FromArgb(155, 235, 255));
            try
            {
                LicenseResult result = await LicenseManager.ActivateAsync(chave);
                if (result.Success)
                {
                    // OK is the only result set on success. Callers should treat anything else as
                    // not activated.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // A RetryAfterSeconds value starts the countdown even when Status is not
                    // "rate_limited".
                    if (string.Equals(result.Status, "rate_limited", StringComparison.OrdinalIgnoreCase) || result.RetryAfterSeconds.HasValue)
                    {
                        // A "rate_limited" status without RetryAfterSeconds waits 60 seconds.
                        int retrySeconds = result.RetryAfterSeconds.HasValue ? result.RetryAfterSeconds.Value : 60;
                        StartRetryCountdown(retrySeconds);
                        return;
                    }
                    SetActivationStatus(BuildFailureMessage(result), Color.FromArgb(255, 170, 180));
                }
            }
            catch (Exception ex)
            {
                AppLog.Write(ex);
                SetActivationStatus("Não foi possível ativar. Verifique a internet.", Color.FromArgb(255, 160, 170));
            }
            finally
            {
                // Runs after the early return for a rate limit too. A running countdown leaves
                // retrySecondsRemaining above zero, so the button stays disabled until
                // RetryTimerTick re-enables it.
                if (retrySecondsRemaining <= 0)
                    activateButton.Enabled = true;
            }
        }

        private void SetActivationStatus(string text, Color color)
        {
            statusLabel.Text = text;
            statusLabel.ForeColor = color;
        }

        private string BuildFailureMessage(LicenseResult result)
        {
            string message = string.IsNullOrWhiteSpace(result.Message) ? "Não foi possível ativar a licença." : result.Message;
            if (result.AttemptsRemaining.HasValue)
            {
                // The limit defaults to 3 when the server omits it. For example, one attempt left
                // gives " Restam 1 de 3 tentativas."
                int limit = result.AttemptsLimit ?? 3;
                message += " Restam " + result.AttemptsRemaining.Value + " de " + limit + " tentativas.";
            }
            return message;
        }

        private void StartRetryCountdown(int seconds)
        {
            // Clamps the wait to 1..60 seconds. A server value of 90 waits 60, and 0 or a negative
            // value waits 1.
            retrySecondsRemaining = Math.Min(60, Math.Max(1, seconds));
            activateButton.Enabled = false;
            licenseTextBox.Enabled = false;
            UpdateRetryCountdownText();
            // Restarting the timer resets its interval, so the first decrement comes a full second
            // after the text is shown, even if a countdown was already running.
            retryTimer.Stop();
            retryTimer.Start();
        }

        private void RetryTimerTick(object sender, EventArgs e)
        {
            retrySecondsRemaining--;
            if (retrySecondsRemaining <= 0)
            {
                retryTimer.Stop();
                // Resets from a possible negative value to zero, so the check in
                // ActivateButtonClick's finally block sees no countdown running.
                retrySecondsRemaining = 0;
                licenseTextBox.Enabled = true;
                activateButton.Enabled = true;
                SetActivationStatus("Você pode tentar novamente. Limite: 3 tentativas.", Color.FromArgb(155, 235, 255));
                return;
            }
            UpdateRetryCountdownText();
        }

        private void UpdateRetryCountdownText()
        {
            SetActivationStatus("Limite de 3 tentativas excedido.\r\nTente novamente em " + retrySecondsRemaining + "s.", Color.FromArgb(255, 210, 120));
        }

        private void RenewalTimerTick(object sender, EventArgs e)
        {
            // Compares against the wall-clock deadline rather than counting ticks, so late ticks
            // never extend the window. Cancel tells the caller that time ran out, not that
            // activation succeeded.
            if (DateTime.Now >= renewalDeadline)
            {
                renewalTimer.Stop();
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }
            UpdateRenewalCountdownText();
        }

        private void UpdateRenewalCountdownText()
        {
            if (renewalCountdownLabel == null)
                return;
            TimeSpan remaining = renewalDeadline - DateTime.Now;
            if (remaining < TimeSpan.Zero)
                remaining = TimeSpan.Zero;
            // Minutes come from the truncated TotalMinutes with no hours field. For example, 125 s
            // shows "02:05" and 3725 s shows "62:05".
            renewalCountdownLabel.Text = "Tempo para renovar: " + ((int)remaining.TotalMinutes).ToString("00") + ":" + remaining.Seconds.ToString("00");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (retryTimer != null)
                {
                    retryTimer.Stop();
                    retryTimer.Dispose();
                }
                if (renewalTimer != null)
                {
                    renewalTimer.Stop();
                    renewalTimer.Dispose();
                }
                if (backgroundImage != null)
                    backgroundImage.Dispose();
            }
            base.Dispose(disposing);
        }

        private void TryLoadIcon()
        {
            try
            {
                Icon iconFromExe = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (iconFromExe != null)
                {
                    // The form keeps its own clone and the extracted icon is released. If
                    // extraction throws or returns null, the icon file from AppPaths is tried
                    // instead. If both fail, the default icon stays.
                    Icon = (Icon)iconFromExe.Clone();
                    iconFromExe.Dispose();
                    return;
                }
            }
            catch
            {
            }

            string iconPath = AppPaths.ResolveIcon();
            if (!File.Exists(iconPath))
                return;

            try
            {
                using (FileStream stream = File.OpenRead(iconPath))
                    Icon = new Icon(stream);
            }
            catch
            {
            }
        }

        private static Image LoadActivationBackground()
        {
            // The stream is kept open because Image.FromStream needs it for the image's whole
            // lifetime. The image is disposed in Dispose. Without the resource the form paints
            // BackColor instead.
            Stream embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("MultiDeskWinForms.splash.png");
            if (embedded != null)
                return Image.FromStream(embedded);
            return null;
        }

        private static Rectangle CoverImageRectangle(Image image, Rectangle target)
        {
            // Cover scaling uses the larger ratio so the image fills the target and the overflow
            // is cropped evenly. For example, a 1000x500 image in 560x420 gives scale max(0.56,
            // 0.84) = 0.84, so it is drawn at 840x420 with x = -140.
            double scale = Math.Max((double)target.Width / image.Width, (double)target.Height / image.Height);
            // Rounding up keeps rounding from leaving a one-pixel gap at the edges.
            int width = (int)Math.Ceiling(image.Width * scale);
            int height = (int)Math.Ceiling(image.Height * scale);
            int x = target.Left + (target.Width - width) / 2;
            int y = target.Top + (target.Height - height) / 2;
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Traces the arcs clockwise from the top-left corner. The radius must be at most half the
        /// shorter side. The caller owns the returned path.
        /// </summary>
        private static GraphicsPath CreateRoundedRectangle(Rectangle bounds, int radius)
        {
            int diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();
            Rectangle arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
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
    }
}
