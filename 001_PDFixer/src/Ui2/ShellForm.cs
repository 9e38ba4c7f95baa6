/*
 * Main window of the new interface: a left rail with one button per flyout panel, an info bar, the
 * rendered current page, and a status line with a progress bar for updates. Opening a file reads
 * its bytes, scans them for signatures, converts Brotli streams so the page renderer can read
 * them, renders page 1 and counts the pages. The bytes stay in _pdf, and every later page change
 * re-renders from them. Keys reach Toets through ProcessCmdKey and drive opening, saving and
 * paging. Saving rewrites the file on disk and redraws the same page, and callbacks from other
 * threads return to the UI thread through OpUi.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using TalbeNia;
using TalbeNia.Cos;
using TalbeNia.Signing;

namespace PDFixer.Ui2
{
    /// <summary>Het hoofdvenster: links de rail met een knop per flyout, daarnaast de open
    /// flyout, de infobalk en de huidige pagina; onderaan de voortgang van een update.</summary>
    internal class ShellForm : Form
    {
        /// <summary>
        /// Width of the rail in pixels. Rail buttons are 8 pixels narrower (4 on each side), and
        /// any title wider than that turns the rail labels off.
        /// </summary>
        private const int RailBreedte = 84;
        /// <summary>
        /// Resolution used for every page render, both on open and on page change.
        /// </summary>
        private const double Dpi = 110;

        private readonly Panel _rail = new Panel();
        private readonly PictureBox _beeld = new PictureBox();
        private readonly Label _info = new Label();
        private readonly Label _status = new Label();
        private readonly ProgressBar _voortgang = new ProgressBar();
        /// <summary>Per flyout zijn railknop en de taalsleutel van zijn titel.</summary>
        private readonly List<Tuple<Flyout, Button, string>> _flyouts = new List<Tuple<Flyout, Button, string>>();
        /// <summary>
        /// Whether titles show under the rail icons. It is read from settings at startup, and
        /// RailTeksten forces it off when a title does not fit.
        /// </summary>
        private bool _railTekst;

        private string _pad;
        /// <summary>
        /// _pdf holds the bytes that are rendered, which after Brotli conversion can differ from
        /// the file at _pad. _aantal is 0 when the page count could not be read, which lifts the
        /// upper bound in GaNaar.
        /// </summary>
        private byte[] _pdf;
        private int _pagina, _aantal;

        internal string Pad { get { return _pad; } }
        internal int Pagina { get { return _pagina; } }
        internal string InfoRegel { get { return _info.Text; } }

        public ShellForm()
        {
            Text = "PDFixer";
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The size is capped at 1100×820 and never exceeds the primary screen's working area.
            Size = new Size(Math.Min(1100, wa.Width), Math.Min(820, wa.Height));
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Vlak;
            Font = Theme.Normaal;

            _beeld.Dock = DockStyle.Fill;
            _beeld.SizeMode = PictureBoxSizeMode.Zoom;
            _beeld.BackColor = Color.FromArgb(120, 120, 120);
            _info.Dock = DockStyle.Top;
            _info.Height = 26;
            _info.Padding = new Padding(8, 0, 0, 0);
            _info.TextAlign = ContentAlignment.MiddleLeft;
            _info.BackColor = Color.FromArgb(255, 246, 214);
            _info.ForeColor = Theme.Tekst;
            _info.Visible = false;
            _rail.Dock = DockStyle.Left;
            _rail.Width = RailBreedte;
            _rail.BackColor = Color.FromArgb(232, 232, 232);
            _status.Dock = DockStyle.Bottom;
            _status.Height = 20;
            _status.Visible = false;
            _voortgang.Dock = DockStyle.Bottom;
            _voortgang.Height = 14;
            _voortgang.Visible = false;

            // Only the settings flyout is registered, and each registered flyout takes the next
            // rail slot.
            VoegFlyoutToe(MaakInstellingen(), "set_title");

            // Docken gaat van het laatst toegevoegde naar het eerste: de pagina vult wat overblijft.
            Controls.Add(_beeld);
            Controls.Add(_info);
            // Flyouts are added after the page and info bar but before the rail. They therefore
            // dock left of the page and right of the rail.
            foreach (var f in _flyouts) Controls.Add(f.Item1);
            Controls.Add(_rail);
            Controls.Add(_voortgang);
            Controls.Add(_status);

            // Any stored value other than "0" counts as on, including a missing setting, which
            // defaults to "1".
            _railTekst = Settings.Get("UI", "RailTekst", "1") != "0";
            RailTeksten();
        }

        /// <summary>De instellingen-flyout met zijn handlers. Hij leest zijn teksten en de
        /// licentiestatus bij het bouwen: na een taalwissel (als het event van de keuzelijst
        /// klaar is) en bij elke keer openen wordt hij opnieuw gebouwd.</summary>
        private InstellingenFlyout MaakInstellingen()
        {
            var instellingen = new InstellingenFlyout();
            // The swap is queued rather than called directly, so the old flyout is not disposed
            // while its own handler is still on the stack.
            instellingen.TaalGewijzigd += (s, e) => BeginInvoke((Action)(() => VervangInstellingen()));
            instellingen.RailTekstGewijzigd += (s, aan) =>
            {
                // This saves the user's choice, but RailTeksten can still switch labels off again
                // when a title does not fit. That override is never saved.
                Settings.Set("UI", "RailTekst", aan ? "1" : "0");
                _railTekst = aan;
                RailTeksten();
            };
            instellingen.DiagnoseGevraagd += (s, e) => ToonDiagnose();
            return instellingen;
        }

        /// <summary>Zet een nieuwe instellingen-flyout op de plek van de oude, open of dicht zoals die.</summary>
        private Flyout VervangInstellingen()
        {
            // A settings flyout must be in the list: with none, FindIndex gives -1 and the
            // indexing throws. The constructor always adds one.
            int i = _flyouts.FindIndex(t => t.Item1 is InstellingenFlyout);
            var oud = _flyouts[i];
            Flyout nieuw = MaakInstellingen();
            nieuw.Dock = DockStyle.Left;
            nieuw.Visible = oud.Item1.Visible;
            // The rail button and title key are kept. The button's click and paint handlers look
            // the flyout up through the button, so they now reach the new one.
            _flyouts[i] = Tuple.Create(nieuw, oud.Item2, oud.Item3);
            Controls.Add(nieuw);
            // The new panel takes the old one's z-order position, so the docking order and the
            // layout stay the same.
            Controls.SetChildIndex(nieuw, Controls.GetChildIndex(oud.Item1));
            Controls.Remove(oud.Item1);
            oud.Item1.Dispose();
            // Re-reads the titles into the new flyout and applies the label-fit check to it again.
            RailTeksten();
            return nieuw;
        }

        private void VoegFlyoutToe(Flyout f, string titelSleutel)
        {
            f.Dock = DockStyle.Left;
            f.Visible = false;
            // Buttons stack 64 pixels apart from y=8: the first at 8, the second at 72. Their
            // height is set later by RailTeksten.
            var knop = new FlatKnop { Width = RailBreedte - 8, Left = 4, Top = 8 + _flyouts.Count * 64 };
            knop.FlatAppearance.BorderSize = 0;
            knop.BackColor = _rail.BackColor;
            knop.Paint += TekenRailKnop;
            // The flyout is looked up at click time instead of capturing f, because
            // VervangInstellingen can replace the flyout behind this button.
            knop.Click += (s, e) => WisselFlyout(_flyouts.Find(t => t.Item2 == knop).Item1);
            _rail.Controls.Add(knop);
            _flyouts.Add(Tuple.Create(f, (Button)knop, titelSleutel));
        }

        /// <summary>Leest de titels opnieuw (taal) en toont of verbergt de tekst onder de
        /// railknoppen. Past een titel niet in de rail, dan gaat de tekst uit.</summary>
        private void RailTeksten()
        {
            bool passen = true;
            foreach (var f in _flyouts)
            {
                // The current title is passed as the fallback text for the key, so a missing
                // translation keeps whatever title the flyout already has.
                f.Item1.Titel = InstellingenFlyout.Tekst(f.Item3, f.Item1.Titel);
                f.Item2.AccessibleName = f.Item1.Titel;
                // Example: a title 80 pixels wide in the small font exceeds 84-8 = 76, so labels
                // go off for every button, not just that one.
                if (TextRenderer.MeasureText(f.Item1.Titel, Theme.Klein).Width > RailBreedte - 8) passen = false;
            }
            if (!passen)
            {
                // Zoals de flyout: de instelling gaat uit (zonder bewaren) en wordt inactief.
                _railTekst = false;
                foreach (var f in _flyouts)
                {
                    var instellingen = f.Item1 as InstellingenFlyout;
                    if (instellingen != null) instellingen.RailLabelsPassen = false;
                }
            }
            bool labels = _railTekst;
            foreach (var f in _flyouts)
            {
                // 56 pixels leaves room for the 18-pixel label row below the 30-pixel icon row; 40
                // holds only the icon.
                f.Item2.Height = labels ? 56 : 40;
                // Tag carries the label flag to TekenRailKnop.
                f.Item2.Tag = labels;
                f.Item2.Invalidate();
            }
        }

        private void TekenRailKnop(object sender, PaintEventArgs e)
        {
            var knop = (Button)sender;
            var f = _flyouts.Find(t => t.Item2 == knop).Item1;
            // A Tag that is not a bool, as before the first RailTeksten call, counts as no label.
            bool labels = knop.Tag is bool && (bool)knop.Tag;
            // The open flyout's button is drawn white and the others in the rail colour. This is
            // why WisselFlyout invalidates every button.
            e.Graphics.Clear(f.Visible ? Color.White : _rail.BackColor);
            // A 15-point font is created and disposed on every paint.
            using (Font groot = new Font(Theme.Normaal.FontFamily, 15f))
                TextRenderer.DrawText(e.Graphics, f.Icoon, groot, new Rectangle(0, 4, knop.Width, 30),
                    Theme.Tekst, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (labels)
                TextRenderer.DrawText(e.Graphics, f.Titel, Theme.Klein, new Rectangle(0, 34, knop.Width, 18),
                    Theme.Tekst, TextFormatFlags.HorizontalCenter);
        }

        private void WisselFlyout(Flyout f)
        {
            // Clicking the open flyout's button closes it. Any other button opens its flyout and
            // hides the rest, so at most one flyout is visible.
            bool open = !f.Visible;
            // Opening settings always builds a fresh flyout so its texts and licence state are
            // current. From here on f refers to the new instance.
            if (open && f is InstellingenFlyout) f = VervangInstellingen();
            foreach (var t in _flyouts) { t.Item1.Visible = open && t.Item1 == f; t.Item2.Invalidate(); }
        }

        // ---- document en pagina's ----

        /// <summary>Opent een PDF en toont de eerste pagina; meldt ondertekeningen in de infobalk.</summary>
        public void OpenBestand(string pad)
        {
            Bitmap bmp;
            byte[] data;
            OndertekeningInfo info;
            // All four steps share one try, so a failure in any of them, rendering included,
            // leaves the previous document, path and page as they were.
            try
            {
                data = File.ReadAllBytes(pad);
                // The scan reads the file by its path, not the bytes held in memory.
                info = OndertekeningScan.Onderzoek(pad);
                // The document is rewritten to Flate only when the scan reports Brotli. Otherwise
                // the file's bytes are rendered and kept as read.
                if (info.Brotli) data = ZonderBrotli(data);
                bmp = PdfiumRenderer.RenderPage(data, 1, Dpi);
            }
            catch (Exception ex)
            {
                Ui2Log.Fout("openen", ex);
                Fout(ex.Message);
                return;
            }
            _pad = pad;
            _pdf = data;
            // The pages are counted from the bytes that will be rendered, giving 0 if the page
            // tree cannot be read.
            _aantal = TelPaginas(data);
            ToonPagina(1, bmp);
            Telemetry.PdfOpened();

            ToonOndertekening(info);
        }

        /// <summary>De infobalk: wie ondertekende en of de handtekening nog intact is.</summary>
        private void ToonOndertekening(OndertekeningInfo info)
        {
            // The bar is cleared first so that an unsigned document shows no text left over from
            // the previous file.
            _info.Text = "";
            _info.Visible = info.Aantal > 0;
            if (info.Aantal > 0)
            {
                string regel = string.Format(InstellingenFlyout.Tekst("ui2_sig_by", "Ondertekend door {0}"), info.Ondertekenaar);
                if (info.Getekend.HasValue) regel += ", " + info.Getekend.Value.ToString("d MMM yyyy HH:mm");
                // Intact can be true, false or unknown, and an unknown value adds no verdict to
                // the line.
                if (info.Intact == true) regel += " — " + InstellingenFlyout.Tekst("ui2_sig_ok", "handtekening intact");
                else if (info.Intact == false) regel += " — " + InstellingenFlyout.Tekst("ui2_sig_broken", "document gewijzigd na ondertekening");
                // Only a known-broken signature gets the warning sign; an unknown Intact still
                // shows the check mark.
                _info.Text = (info.Intact == false ? "⚠ " : "✔ ") + regel;
            }
        }

        /// <summary>PDFium kent geen Brotli: voor de weergave worden die streams naar Flate omgezet.</summary>
        private static byte[] ZonderBrotli(byte[] data)
        {
            PdfDocument doc = PdfDocument.Load(data);
            // The rewritten bytes serve only for display and page counting; the file on disk is
            // not touched here.
            return PdfWriter.Write(doc.Objects, doc.Gens, doc.Trailer, doc.Crypto, doc.EncryptObjNum, false);
        }

        /// <summary>Paginatelling uit de paginaboom; 0 als die niet te lezen is.</summary>
        private static int TelPaginas(byte[] data)
        {
            try
            {
                PdfDocument doc = PdfDocument.Load(data);
                // Pages and Count can be indirect references, hence Resolve. A missing key or
                // wrong type throws and ends in the catch below.
                PdfDict pages = (PdfDict)doc.Resolve(doc.Catalog.Get("Pages"));
                // A fractional Count is truncated by the cast to int.
                return (int)((PdfNumber)doc.Resolve(pages.Get("Count"))).Value;
            }
            catch { return 0; }
        }

        private void GaNaar(int pagina)
        {
            // The call is ignored with no document, a page below 1, the page already shown, or a
            // page past a known count. With an unknown count (0) only the renderer bounds the
            // page.
            if (_pdf == null || pagina < 1 || pagina == _pagina || (_aantal > 0 && pagina > _aantal)) return;
            // When the count is unknown, an out-of-range error from the renderer means the page is
            // past the end. Other failures are logged, and the current page stays.
            try { ToonPagina(pagina, PdfiumRenderer.RenderPage(_pdf, pagina, Dpi)); }
            catch (ArgumentOutOfRangeException) { /* voorbij de laatste pagina */ }
            catch (Exception ex) { Ui2Log.Fout("pagina tonen", ex); }
        }

        private void ToonPagina(int pagina, Bitmap bmp)
        {
            // The new image is set before the old one is disposed, so the PictureBox never holds a
            // disposed image.
            Image oud = _beeld.Image;
            _beeld.Image = bmp;
            if (oud != null) oud.Dispose();
            _pagina = pagina;
            // Example: page 3 of 12 in a.pdf gives "a.pdf (3/12) - PDFixer"; with an unknown count
            // the title is "a.pdf (3) - PDFixer".
            Text = Path.GetFileName(_pad) + " (" + pagina + (_aantal > 0 ? "/" + _aantal : "") + ") - PDFixer";
        }

        // ---- toetsen ----

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // These shortcuts are checked before child controls see the key. Unhandled keys fall
            // through to normal processing.
            return Toets(keyData) || base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>De sneltoetsen zoals ShortcutsForm ze noemt; true als de toets verwerkt is.</summary>
        internal bool Toets(Keys toets)
        {
            // Open, save and help work even with no document loaded or with focus in a text field.
            switch (toets)
            {
                case Keys.Control | Keys.O: Openen(); return true;
                case Keys.Control | Keys.S: Opslaan(); return true;
                case Keys.F1: ShortcutsForm.ShowFor(this, null); return true;
            }
            // In een keuzelijst of tekstvak horen de bladertoetsen bij dat veld.
            if (_pdf == null || ActiveControl is ComboBox || ActiveControl is TextBoxBase) return false;
            switch (toets)
            {
                case Keys.PageUp: GaNaar(_pagina - 1); return true;
                case Keys.PageDown: GaNaar(_pagina + 1); return true;
                case Keys.Home: GaNaar(1); return true;
                // With an unknown page count, End calls GaNaar(0), which does nothing.
                case Keys.End: GaNaar(_aantal); return true;
            }
            return false;
        }

        private void Openen()
        {
            using (var od = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf" })
                if (od.ShowDialog(this) == DialogResult.OK) OpenBestand(od.FileName);
        }

        // ---- opslaan ----

        /// <summary>Schrijft het open document terug via PDFLibrary, achter de licentiepoort.</summary>
        internal void Opslaan()
        {
            if (_pad == null) return;
            // When saving is not allowed, the licence window is shown once and the check is
            // repeated. A licence entered there lets this same save continue.
            if (!LicentiePoort.MagOpslaanStil())
            {
                Telemetry.SaveGated();
                Telemetry.LicentieGeopendVia("gate");
                LicentiePoort.ToonLicentieVenster(this);
                if (!LicentiePoort.MagOpslaanStil()) return;
            }
            try
            {
                var lib = new PDFLibrary();
                // The save works from the file at _pad, not from _pdf. A return value of 1 means
                // success, and anything else becomes an IOException carrying the file name.
                if (lib.LoadFromFile(_pad, null) != 1) throw new IOException(Path.GetFileName(_pad));
                // PDF 2.0 Brotli output is opt-in; any stored value but "1" keeps it off.
                lib.OutputPdf20Brotli = Settings.Get("Opslaan", "Pdf20Brotli", "0") == "1";
                if (lib.SaveToFile(_pad) != 1) throw new IOException(Path.GetFileName(_pad));
                // The saved file is read back, and if it was written with Brotli it is converted
                // again so rendering keeps working.
                _pdf = File.ReadAllBytes(_pad);
                if (lib.OutputPdf20Brotli) _pdf = ZonderBrotli(_pdf);
                // Herschreven: een handtekening is nu gebroken, de infobalk toont het bestand zoals het nu is.
                ToonOndertekening(OndertekeningScan.Onderzoek(_pad));
            }
            catch (Exception ex)
            {
                Ui2Log.Fout("opslaan", ex);
                Fout(ex.Message);
                return;
            }
            Telemetry.PdfSaved();
            // _pagina is reset to 0 because GaNaar skips the page already shown. This forces the
            // same page to re-render from the new bytes.
            int p = _pagina;
            _pagina = 0;
            GaNaar(p);
            StoreRating.MaybeAsk(this);
        }

        // ---- update ----

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The completion callback can arrive on another thread, so it goes through OpUi.
            if (Policy.AutoUpdateEnabled)
                UpdateChecker.CheckAsync(() => OpUi(VraagUpdate));
        }

        /// <summary>Vraagt of de gevonden versie nu geïnstalleerd wordt; bij "nu" downloaden
        /// met voortgang, en als de updater klaarstaat sluit PDFixer.</summary>
        internal void VraagUpdate()
        {
            Telemetry.UpdatePromptShown();
            if (MessageBox.Show(this, string.Format(InstellingenFlyout.Tekst("upd_ask",
                        "Er is een nieuwe versie van PDFixer: {0} (je hebt {1}). Nu bijwerken?"),
                        UpdateChecker.LatestVersion, UpdateChecker.CurrentVersion),
                    "PDFixer", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
            {
                Telemetry.UpdateLater();
                return;
            }
            Telemetry.UpdateClicked();
            _status.Visible = _voortgang.Visible = true;
            Voortgang(0);
            // The executable path and process id go to the installer. On success the form closes;
            // on error the progress UI is hidden and the message shown. Each progress value goes
            // to Voortgang, and all three callbacks run on the UI thread.
            UpdateChecker.DownloadAndInstallAsync(Application.ExecutablePath, Process.GetCurrentProcess().Id,
                () => OpUi(Close),
                ex => OpUi(() => { _status.Visible = _voortgang.Visible = false; Fout(ex.Message); }),
                p => OpUi(() => Voortgang(p)));
        }

        /// <summary>0–100 = procent gedownload; -1 = uitpakken; -2 = updater start.</summary>
        private void Voortgang(int p)
        {
            // Negative codes have no percentage, so the bar switches to marquee.
            _voortgang.Style = p < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
            // Values above 100 are clamped. For example, 57 fills the bar to 57 and the status
            // line ends in "57%".
            if (p >= 0) _voortgang.Value = Math.Min(100, p);
            _status.Text = p == -1 ? InstellingenFlyout.Tekst("upd_unpack", "Pakken uit…")
                : p == -2 ? InstellingenFlyout.Tekst("upd_start", "Starten…")
                : InstellingenFlyout.Tekst("upd_download", "Update downloaden…") + " " + p + "%";
        }

        private void OpUi(Action a)
        {
            // BeginInvoke throws InvalidOperationException once the window handle is gone, which
            // happens while closing. In that case the action is dropped.
            try { if (!IsDisposed) BeginInvoke(a); }
            catch (InvalidOperationException) { /* venster gaat dicht */ }
        }

        // ---- diagnose ----

        private void ToonDiagnose()
        {
            // Two log files from the local settings folder are shown in turn. A missing file shows
            // "-" and a read error shows its message in place of the contents.
            string map = SettingsTransfer.LocalDir;
            var sb = new StringBuilder();
            foreach (string naam in new[] { "ui2_debug.txt", "import.log" })
            {
                string pad = Path.Combine(map, naam);
                sb.Append("== ").Append(pad).Append(" ==\n");
                try { sb.Append(File.Exists(pad) ? File.ReadAllText(pad) : "-"); }
                catch (Exception ex) { sb.Append(ex.Message); }
                sb.Append("\n\n");
            }
            using (Form f = new Form())
            {
                f.Text = InstellingenFlyout.Tekst("set_diag", "Diagnosegegevens tonen");
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(640, 420);
                f.ShowInTaskbar = false;
                f.KeyPreview = true;
                // KeyPreview lets Escape close the dialog even while the text box has focus.
                f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) f.Close(); };
                var vak = new TextBox
                {
                    Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                    Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9f),
                    Text = sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n"),
                };
                f.Controls.Add(vak);
                // Puts the caret at the start, so the text is not all selected when the box gets
                // focus.
                f.Shown += (s, e) => vak.Select(0, 0);
                f.ShowDialog(this);
            }
        }

        private void Fout(string wat)
        {
            // Every error shown by this window uses the same message text, with the error filled
            // in.
            MessageBox.Show(this, string.Format(InstellingenFlyout.Tekst("set_transfer_fail", "Dat is niet gelukt: {0}"), wat),
                "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
