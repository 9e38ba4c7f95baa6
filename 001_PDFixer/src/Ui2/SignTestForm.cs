/*
 * Test dialog that signs a PDF with a certificate taken from CertStore. LaadCertificaten rebuilds
 * the list view and the parallel _lijst, optionally keeping only qualified certificates. The sign
 * button is enabled only while a row is selected and the path names an existing file. Onderteken
 * reads the PDF, can first re-save it as PDF 2.0 with Brotli, signs it with PadesSigner, can add
 * LTV data, and writes the result next to the source as name_signed.pdf. Failures are sorted into
 * cancelled, token missing, and other, and each case gets its own message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using TalbeNia;
using TalbeNia.Signing;

namespace PDFixer.Ui2
{
    /// <summary>Proefscherm: een gekwalificeerd certificaat uit de persoonlijke opslag kiezen en
    /// daarmee een PDF ondertekenen (PAdES). Bedoeld om de Certum-token te testen.</summary>
    internal sealed class SignTestForm : Form
    {
        /// <summary>
        /// Row i shows _lijst[i]; Onderteken relies on this to map the selected index back to a
        /// certificate.
        /// </summary>
        private readonly ListView _certs = new ListView();
        private readonly CheckBox _alleenQC = new CheckBox();
        private readonly TextBox _pad = new TextBox();
        private readonly CheckBox _pades = new CheckBox();
        private readonly CheckBox _tijdstempel = new CheckBox();
        private readonly CheckBox _ltv = new CheckBox();
        private readonly CheckBox _brotli = new CheckBox();
        private readonly Label _status = new Label();
        private readonly Button _onderteken = new Button();

        /// <summary>
        /// Replaced on every successful reload, in the same order as the rows added to _certs.
        /// </summary>
        private List<X509Certificate2> _lijst = new List<X509Certificate2>();

        /// <summary>
        /// beginPad pre-fills the path box. Controls use fixed bounds, and their anchors let the
        /// list, path box and status stretch when the form is widened.
        /// </summary>
        public SignTestForm(string beginPad = null)
        {
            Text = "Digitale ondertekening testen (PAdES)";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(680, 500);
            Size = new Size(720, 540);
            Font = new Font("Segoe UI", 9F);

            var kop = new Label { Text = "Ondertekencertificaat (steek de token in en klik Vernieuwen):", Bounds = new Rectangle(14, 12, 560, 18), AutoSize = false };
            Controls.Add(kop);

            _certs.View = View.Details;
            _certs.FullRowSelect = true;
            _certs.MultiSelect = false;
            _certs.HideSelection = false;
            _certs.Bounds = new Rectangle(14, 34, 676, 170);
            _certs.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _certs.Columns.Add("Uitgegeven aan", 220);
            _certs.Columns.Add("Uitgever", 200);
            _certs.Columns.Add("Geldig tot", 90);
            _certs.Columns.Add("Sleutel", 60);
            _certs.SelectedIndexChanged += delegate { WerkKnopBij(); };
            Controls.Add(_certs);

            var vernieuw = new Button { Text = "Vernieuwen", Bounds = new Rectangle(14, 212, 100, 26) };
            vernieuw.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            vernieuw.Click += delegate { LaadCertificaten(); };
            Controls.Add(vernieuw);

            _alleenQC.Text = "Alleen gekwalificeerde certificaten (eIDAS-token)";
            _alleenQC.Checked = true;
            _alleenQC.Bounds = new Rectangle(126, 214, 400, 22);
            _alleenQC.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // Toggling the filter reads the store again instead of filtering the current list.
            _alleenQC.CheckedChanged += delegate { LaadCertificaten(); };
            Controls.Add(_alleenQC);

            var padlabel = new Label { Text = "PDF om te ondertekenen:", Bounds = new Rectangle(14, 252, 200, 18) };
            padlabel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(padlabel);

            _pad.Bounds = new Rectangle(14, 272, 560, 24);
            _pad.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _pad.Text = beginPad ?? "";
            // Every edit re-checks whether the file exists, so the button follows the path as it
            // is typed.
            _pad.TextChanged += delegate { WerkKnopBij(); };
            Controls.Add(_pad);

            var blader = new Button { Text = "Bladeren…", Bounds = new Rectangle(590, 271, 100, 26) };
            blader.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            blader.Click += delegate { Bladeren(); };
            Controls.Add(blader);

            _pades.Text = "PAdES (ETSI.CAdES.detached met ESS) — uit: adbe.pkcs7.detached";
            _pades.Checked = true;
            _pades.Bounds = new Rectangle(14, 304, 560, 22);
            _pades.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(_pades);

            _tijdstempel.Text = "Tijdstempel toevoegen (PAdES-T via Certum-TSA, internet nodig)";
            _tijdstempel.Checked = true;
            _tijdstempel.Bounds = new Rectangle(14, 328, 560, 22);
            _tijdstempel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(_tijdstempel);

            _ltv.Text = "LTV: validatie-informatie insluiten (PAdES-LT, certs + CRL's, internet nodig)";
            _ltv.Checked = true;
            _ltv.Bounds = new Rectangle(14, 352, 600, 22);
            _ltv.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(_ltv);

            _brotli.Text = "Opslaan als PDF 2.0 (Brotli-compressie, bèta) — leesbaar in PDF-XChange 10.6+ en Fabreasy";
            _brotli.Checked = false;
            _brotli.Bounds = new Rectangle(14, 376, 660, 22);
            _brotli.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(_brotli);

            _onderteken.Text = "Onderteken…";
            _onderteken.Bounds = new Rectangle(14, 406, 160, 32);
            _onderteken.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _onderteken.Click += delegate { Onderteken(); };
            Controls.Add(_onderteken);

            _status.Bounds = new Rectangle(14, 448, 676, 60);
            _status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _status.ForeColor = Color.DimGray;
            Controls.Add(_status);

            // Fills the list first so that WerkKnopBij sees the initial selection.
            LaadCertificaten();
            WerkKnopBij();
        }

        private void LaadCertificaten()
        {
            // Rows are cleared before the store is read, so after a load error the list stays
            // empty and the status shows the exception message.
            _certs.Items.Clear();
            List<X509Certificate2> gevonden;
            try
            {
                gevonden = CertStore.SigningCertificates();
            }
            catch (Exception ex)
            {
                _status.Text = "Certificaten laden mislukt: " + ex.Message;
                return;
            }

            // With the filter off every certificate found is kept; with it on, only those for
            // which CertStore.IsQualified returns true.
            _lijst = new List<X509Certificate2>();
            foreach (var c in gevonden)
                if (!_alleenQC.Checked || CertStore.IsQualified(c))
                    _lijst.Add(c);

            foreach (var c in _lijst)
            {
                // Falls back to the full Subject or Issuer string when the simple name is empty or
                // cannot be read.
                string onderwerp = Veilig(() => c.GetNameInfo(X509NameType.SimpleName, false), c.Subject);
                string uitgever = Veilig(() => c.GetNameInfo(X509NameType.SimpleName, true), c.Issuer);
                var rij = new ListViewItem(onderwerp);
                rij.SubItems.Add(uitgever);
                // Shown as year-month-day, for example 2027-03-31.
                rij.SubItems.Add(c.NotAfter.ToString("yyyy-MM-dd"));
                // Shows whether the certificate has a private key.
                rij.SubItems.Add(c.HasPrivateKey ? "ja" : "nee");
                _certs.Items.Add(rij);
            }

            // Selecting the first row raises SelectedIndexChanged, which updates the button.
            if (_certs.Items.Count > 0) _certs.Items[0].Selected = true;

            // Three messages: a count, a hint to insert the token or clear the filter when
            // filtering found nothing, or a plain none-found.
            if (_lijst.Count > 0)
                _status.Text = _lijst.Count + " certificaat(en) gevonden.";
            else if (_alleenQC.Checked)
                _status.Text = "Geen gekwalificeerd certificaat gevonden. Steek de USB-token in en klik Vernieuwen, of vink 'Alleen gekwalificeerde' uit om alle certificaten te tonen.";
            else
                _status.Text = "Geen ondertekencertificaten gevonden.";

            WerkKnopBij();
        }

        private void Bladeren()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "PDF-bestanden (*.pdf)|*.pdf|Alle bestanden|*.*";
                // Starts in the folder of the current path; GetDirectoryName can throw on invalid
                // path characters, and then the dialog's default folder is kept.
                if (!string.IsNullOrEmpty(_pad.Text))
                {
                    try { dlg.InitialDirectory = Path.GetDirectoryName(_pad.Text); }
                    catch { /* negeren */ }
                }
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _pad.Text = dlg.FileName;
            }
        }

        private void WerkKnopBij()
        {
            // Whitespace is tested on the raw text but existence on the trimmed text, the same
            // trimmed form Onderteken uses.
            _onderteken.Enabled = _certs.SelectedIndices.Count > 0
                && !string.IsNullOrWhiteSpace(_pad.Text)
                && File.Exists(_pad.Text.Trim());
        }

        private void Onderteken()
        {
            // -1 when nothing is selected; the bounds check also covers a row with no matching
            // _lijst entry.
            int i = _certs.SelectedIndices.Count > 0 ? _certs.SelectedIndices[0] : -1;
            if (i < 0 || i >= _lijst.Count) return;

            var cert = _lijst[i];
            string pad = _pad.Text.Trim();
            // naam achter de bestandsnaam zetten, zodat het origineel onaangetast blijft
            string uit = Path.Combine(Path.GetDirectoryName(pad),
                Path.GetFileNameWithoutExtension(pad) + "_signed.pdf");

            // Disabled during the work; the finally block re-evaluates it through WerkKnopBij.
            _onderteken.Enabled = false;
            _status.ForeColor = Color.DimGray;
            _status.Text = "Bezig met ondertekenen… voer de PIN in wanneer de token daarom vraagt.";
            // Lets the status text paint before the blocking calls, which may wait for a PIN
            // prompt.
            Application.DoEvents();

            try
            {
                var origineel = File.ReadAllBytes(pad);
                if (_brotli.Checked)
                {
                    // Brotli-compressie zit aan de bewaarkant: eerst de PDF bewaren met die
                    // optie, dan pas ondertekenen (want bewaren na ondertekenen breekt een
                    // handtekening)
                    _status.Text = "Omzetten naar PDF 2.0 (Brotli)…";
                    Application.DoEvents();

                    // The code treats a return value of 1 from LoadFromFile and SaveToFile as
                    // success and throws on anything else.
                    var pdflib = new PDFLibrary();
                    if (pdflib.LoadFromFile(pad, "") != 1)
                        throw new Exception("Kan het PDF-bestand niet openen voor de Brotli-omzetting.");

                    pdflib.OutputPdf20Brotli = true;
                    // A fixed temp file name, so each run overwrites the previous one; failing to
                    // delete it is ignored.
                    string opgeslagen = Path.Combine(Path.GetTempPath(),
                        "pdfixer-brotli-sign.pdf");
                    if (pdflib.SaveToFile(opgeslagen) != 1)
                        throw new Exception("Omzetten naar PDF 2.0 (Brotli) is niet gelukt.");
                    // From here on, the converted bytes are signed and written; the source file on
                    // disk is left unchanged.
                    origineel = File.ReadAllBytes(opgeslagen);
                    try { File.Delete(opgeslagen); } catch { /* ruimen is best-effort */ }

                    _status.Text = "Bezig met ondertekenen… voer de PIN in wanneer de token daarom vraagt.";
                    Application.DoEvents();
                }
                // Name is null when the certificate's simple name is empty or unreadable, through
                // Veilig's fallback.
                var opties = new SignOptions
                {
                    Pades = _pades.Checked,
                    Timestamp = _tijdstempel.Checked,
                    Reason = "Ondertekend met TalbeNia Creator (test)",
                    Name = Veilig(() => cert.GetNameInfo(X509NameType.SimpleName, false), null),
                };

                // Signs the in-memory bytes with the selected certificate; only the returned bytes
                // are written to disk.
                var ondertekend = PadesSigner.Sign(origineel, cert, opties);

                string soort = "PAdES-B";
                // The label only reflects the options chosen. If LTV succeeds a timestamped
                // signature becomes PAdES-LT, one without a timestamp gets ", LTV".
                if (_tijdstempel.Checked) soort = "PAdES-T";
                // The label builds up from the options. For example, timestamp plus Brotli gives
                // "PAdES-T, PDF 2.0 Brotli", and after LTV succeeds it becomes "PAdES-LT, PDF 2.0
                // Brotli". Without a timestamp and with Brotli plus LTV it reads "PAdES-B, PDF 2.0
                // Brotli, LTV".
                if (_brotli.Checked) soort += ", PDF 2.0 Brotli";

                if (_ltv.Checked)
                {
                    _status.Text = "Validatie-informatie (LTV) ophalen…";
                    Application.DoEvents();
                    try
                    {
                        // The result replaces ondertekend only on success; on failure the signed
                        // bytes without LTV are still written and the label stays unchanged.
                        ondertekend = LtvExtender.AddValidationInfo(ondertekend);
                        soort = _tijdstempel.Checked ? soort.Replace("PAdES-T", "PAdES-LT") : soort + ", LTV";
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "Ondertekenen lukte, maar LTV-informatie ophalen mislukte:\n" + ex.Message + "\n\nHet bestand wordt zonder LTV opgeslagen.", "LTV");
                    }
                }

                File.WriteAllBytes(uit, ondertekend);

                _status.ForeColor = Color.ForestGreen;
                _status.Text = "Gelukt (" + soort + "). Opgeslagen als: " + uit;

                if (MessageBox.Show(this, "Ondertekend bestand opgeslagen als:\n" + uit + "\n\nOpenen om te controleren?",
                        "Ondertekenen gelukt", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    // Opens the signed file with its shell association; an error here only shows a
                    // message and does not change the success status.
                    try { Process.Start(new ProcessStartInfo(uit) { UseShellExecute = true }); }
                    catch (Exception ex) { MessageBox.Show(this, "Openen mislukte: " + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                // Classifies the failure by its HRESULT or, as a fallback, by Dutch or English
                // message text; cancellation is tested before a missing token.
                int hr = System.Runtime.InteropServices.Marshal.GetHRForException(ex);
                bool geannuleerd = hr == -2146434962 /* 0x8010006E */ ||
                    ex.Message.IndexOf("geannuleerd", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ex.Message.IndexOf("cancelled", StringComparison.OrdinalIgnoreCase) >= 0;
                bool tokenAfwezig = hr == -2146893811 /* 0x8009000D */ ||
                    ex.Message.IndexOf("Sleutelpaar bestaat niet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ex.Message.IndexOf("Key does not exist", StringComparison.OrdinalIgnoreCase) >= 0;

                // Cancelling shows only a grey status line, with no dialog and no log entry.
                if (geannuleerd)
                {
                    _status.ForeColor = Color.DimGray;
                    _status.Text = "Ondertekenen geannuleerd.";
                }
                else if (tokenAfwezig)
                {
                    // De privésleutel van het certificaat staat op de USB-token, en die is
                    // niet beschikbaar.
                    _status.ForeColor = Color.Firebrick;
                    _status.Text = "De USB-token is niet gevonden.";
                    MessageBox.Show(this, "De privésleutel van dit certificaat staat op de USB-token (Certum-\nsmartcard), en die is nu niet beschikbaar.\n\nSteek de token in (of start SimplySign), klik op Vernieuwen en\nprobeer het opnieuw.",
                        "USB-token niet gevonden", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    _status.ForeColor = Color.Firebrick;
                    _status.Text = "Ondertekenen mislukt: " + ex.Message;
                    MessageBox.Show(this, "Ondertekenen is niet gelukt.\n\n" + ex.Message + "\n\nTechnische details staan in het logboek (Instellingen > Diagnose).",
                        "Ondertekenen mislukt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Only unclassified failures are logged; the first two cases are treated as
                    // user situations.
                    try { Ui2Log.Fout("ondertekenen", ex); } catch { /* logboek mag de weg niet blokkeren */ }
                }
            }
            finally
            {
                // Runs on every path out, so the button comes back whenever a row is still
                // selected and the file still exists.
                WerkKnopBij();
            }
        }

        /// <summary>
        /// Returns terugval when f throws or returns null or empty, so callers always get either a
        /// real name or their chosen fallback, which may itself be null.
        /// </summary>
        private static string Veilig(Func<string> f, string terugval)
        {
            try { string s = f(); return string.IsNullOrEmpty(s) ? terugval : s; }
            catch { return terugval; }
        }
    }
}
