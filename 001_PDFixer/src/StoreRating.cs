/*
 * Decides whether to ask the user for a store rating, shows a small three-button dialog and
 * records the answer. MaybeAsk runs the gate in MagVragen, logs the prompt through Telemetry, gets
 * a Keuze from Vraag, then stores the outcome with Onthoud and, for a rating, opens the store
 * page. The stored state and its UTC timestamp in Settings are what MagVragen reads on later
 * calls.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace PDFixer
{
    internal static class StoreRating
    {
        private const string STORE_ID = "YOUR_STORE_PRODUCT_ID";

        private const int VANAF_AANTAL_OPSLAGEN = 5;
        private const int VANAF_DAGEN = 7;
        private const int LATER_DAGEN = 14;
        private const int TRIAL_MARGE_DAGEN = 3;

        private const string SEC = "Opties";
        private const string K_STAND = "RatingPromptState"; // "" | "later" | "nooit" | "gedaan"
        private const string K_DATUM = "RatingPromptDate"; // ISO-8601 UTC

        /// <summary>
        /// Any exception from the gate, the dialog, telemetry or settings is swallowed, so a
        /// failure means no prompt and possibly no recorded state; callers need no error handling
        /// of their own.
        /// </summary>
        public static void MaybeAsk(IWin32Window eigenaar)
        {
            try
            {
                if (!MagVragen()) return;

                Telemetry.RatingPromptShown(Telemetry.PdfSavedTotal);

                var keuze = Vraag(eigenaar);
                switch (keuze)
                {
                    case Keuze.Beoordelen:
                        Telemetry.RatingPromptClicked();
                        // The state is recorded before the store opens, so the prompt stays
                        // suppressed even if the launch fails.
                        Onthoud("gedaan");
                        OpenStoreBeoordeling();
                        break;
                    case Keuze.Later:
                        Telemetry.RatingPromptLater();
                        Onthoud("later");
                        break;
                    // Covers Keuze.Nooit, the only value Vraag can return besides the two cases
                    // above.
                    default:
                        Telemetry.RatingPromptNever();
                        Onthoud("nooit");
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The first failing check returns false. An environment variable value of "1" skips every
        /// check.
        /// </summary>
        private static bool MagVragen()
        {
            if (Environment.GetEnvironmentVariable("PDFIXER_FORCE_RATING") == "1") return true;
            if (!PackageContext.IsPackaged) return false;
            if (!Policy.TelemetryEnabled) return false;
            if (Telemetry.PdfSavedTotal < VANAF_AANTAL_OPSLAGEN) return false;
            if (Telemetry.DagenSindsInstallatie < VANAF_DAGEN) return false;

            string stand = Settings.Get(SEC, K_STAND, "");
            if (stand == "nooit" || stand == "gedaan") return false;
            DateTime laatste;
            // A "later" answer blocks the prompt for LATER_DAGEN days: a date stored 10 days ago
            // gives 10 < 14 and returns false, while 15 days ago passes on. A missing or
            // unparsable date lets this check pass.
            if (stand == "later" &&
                DateTime.TryParse(Settings.Get(SEC, K_DATUM, ""), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out laatste))
            {
                if ((DateTime.UtcNow - laatste).TotalDays < LATER_DAGEN) return false;
            }

            // Only an active license passes, or a trial with more than TRIAL_MARGE_DAGEN days
            // left: 4 days left passes, 3 does not. Any other status returns false.
            var status = LicenseChecker.CurrentStatus;
            if (status != LicenseChecker.Status.Active)
            {
                if (status == LicenseChecker.Status.Trial &&
                    LicenseChecker.TrialDaysLeft > TRIAL_MARGE_DAGEN) { /* ok */ }
                else return false;
            }

            return true;
        }

        private enum Keuze { Beoordelen, Later, Nooit }

        /// <summary>
        /// Builds the dialog in code at fixed pixel positions with AutoScaleMode.None. It blocks in
        /// ShowDialog and returns the choice captured by the click handlers. Every control is
        /// disposed when the using blocks end.
        /// </summary>
        private static Keuze Vraag(IWin32Window eigenaar)
        {
            string vraag = Lang.Get("rate_ask");
            if (string.IsNullOrEmpty(vraag))
                vraag = "PDF opgeslagen. Als PDFixer je helpt, zou een beoordeling in de Microsoft Store ons enorm helpen.";
            string btnBeoordelen = Val(Lang.Get("rate_btn_rate"), "Beoordelen in Microsoft Store");
            string btnLater = Val(Lang.Get("rate_btn_later"), "Later");
            string btnNooit = Val(Lang.Get("rate_btn_never"), "Niet meer tonen");
            string titel = Val(Lang.Get("rate_title"), "PDFixer beoordelen");

            using (Form f = new Form())
            using (Label lbl = new Label())
            using (PictureBox pb = new PictureBox())
            using (Button btnB = new Button())
            using (Button btnL = new Button())
            using (Button btnN = new Button())
            {
                f.Text = titel;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = f.MaximizeBox = false;
                f.ShowInTaskbar = false;
                f.AutoScaleMode = AutoScaleMode.None;
                f.BackColor = Color.White;
                f.ClientSize = new Size(470, 148);

                Image logo = LaadLogo();
                // A PictureBox does not dispose its image, so the bitmap goes with the box.
                if (logo != null) pb.Disposed += delegate { logo.Dispose(); };
                int textX = 16;
                if (logo != null)
                {
                    pb.Image = logo; pb.SizeMode = PictureBoxSizeMode.Zoom;
                    pb.SetBounds(16, 16, 56, 56); pb.BackColor = Color.Transparent;
                    f.Controls.Add(pb);
                    textX = 86;
                }

                lbl.SetBounds(textX, 16, 454 - textX, 60);
                lbl.Text = vraag;
                f.Controls.Add(lbl);

                // Buttons are placed right to left from x 454, with 8 pixels between them, using
                // each width after its text and AutoSize settings are set. With 80-pixel buttons,
                // Nooit sits at 374, Later at 286 and Beoordelen at 198. TabIndex counts down from
                // 2, so the tab order runs left to right, starting with Beoordelen.
                int knopY = 96, rechterKant = 454, tabIndex = 2;
                foreach (var knop in new[] {
                    Tuple.Create(btnN, btnNooit, Keuze.Nooit),
                    Tuple.Create(btnL, btnLater, Keuze.Later),
                    Tuple.Create(btnB, btnBeoordelen, Keuze.Beoordelen) })
                {
                    Button b = knop.Item1; b.Text = knop.Item2;
                    b.AutoSize = true; b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                    b.MinimumSize = new Size(80, 26); b.TabIndex = tabIndex--;
                    f.Controls.Add(b);
                    b.Left = rechterKant - b.Width; b.Top = knopY;
                    rechterKant = b.Left - 8;
                }

                // Enter triggers the rating button, which also gets the initial focus.
                f.AcceptButton = btnB;
                btnB.Select();

                // Later is the default, so closing the window through the title bar also counts as
                // Later.
                Keuze uitkomst = Keuze.Later;
                btnB.Click += (s, e) => { uitkomst = Keuze.Beoordelen; f.Close(); };
                btnL.Click += (s, e) => { uitkomst = Keuze.Later; f.Close(); };
                btnN.Click += (s, e) => { uitkomst = Keuze.Nooit; f.Close(); };
                f.CancelButton = btnL;           // ESC = later

                f.ShowDialog(eigenaar);
                return uitkomst;
            }
        }

        /// <summary>
        /// The resource stream is copied into a new Bitmap because GDI+ needs the source stream
        /// open for the lifetime of an image from Image.FromStream, and the copy outlives the using
        /// block. A missing resource or a load error returns null, and the dialog then shows no
        /// picture and starts its text at x 16.
        /// </summary>
        private static Image LaadLogo()
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PDFixer.rating_love.png"))
                {
                    if (s == null) return null;
                    using (Image kopie = Image.FromStream(s))
                        return new Bitmap(kopie);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Uses the fallback text when the translated text is null or empty.
        /// </summary>
        private static string Val(string uitTabel, string terugval)
        {
            return string.IsNullOrEmpty(uitTabel) ? terugval : uitTabel;
        }

        /// <summary>
        /// The "o" round-trip format keeps the UTC kind, which MagVragen restores with
        /// RoundtripKind before subtracting the date from UtcNow.
        /// </summary>
        private static void Onthoud(string stand)
        {
            Settings.Set(SEC, K_STAND, stand);
            Settings.Set(SEC, K_DATUM, DateTime.UtcNow.ToString("o"));
        }

        /// <summary>
        /// Tries the store protocol first. If starting it throws, the web page is tried instead,
        /// and a second failure is ignored.
        /// </summary>
        private static void OpenStoreBeoordeling()
        {
            try { Process.Start("ms-windows-store://review/?ProductId=" + STORE_ID); }
            catch { try { Process.Start("https://apps.microsoft.com/detail/" + STORE_ID); } catch { } }
        }
    }
}
