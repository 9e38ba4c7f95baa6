/*
 * Builds a settings panel by stacking controls from top to bottom with a running y offset. Then
 * Laad fills them from stored settings while the _bezig flag is set, so these changes made by the
 * code do not fire the change handlers. User changes go different ways: Brotli is written to
 * Settings, the button-text choice is passed on through RailTekstGewijzigd, and a new language is
 * saved, initialised through Lang and announced through TaalGewijzigd. Feedback, export, import
 * and reset each run in their own helper. Import and reset end in Application.Restart. All texts
 * come from Tekst, which falls back to a built-in Dutch string.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PDFixer.Ui2
{
    /// <summary>Instellingen-flyout: taal, knoptekst, PDF 2.0, licentie, feedback,
    /// export/import en reset.</summary>
    internal class InstellingenFlyout : Flyout
    {
        /// <summary>De talen waarin PDFixer klaarstaat.</summary>
        private static readonly string[] TaalCodes =
            { "nl", "en", "de", "fr", "es", "it", "pt", "pl", "sv", "ru", "ja", "zh", "ar", "tr" };

        /// <summary>
        /// Raised only after the new code has been saved and Lang.Init has run, so handlers already
        /// see the new language.
        /// </summary>
        public event EventHandler TaalGewijzigd;
        /// <summary>
        /// The flyout shows no diagnostics itself; the diagnostics button only raises this event
        /// for the owner to handle.
        /// </summary>
        public event EventHandler DiagnoseGevraagd;
        /// <summary>
        /// Carries the new Checked state. Laad reads UI/RailTekst, but this class never writes it,
        /// so the change leaves only through this event.
        /// </summary>
        public event EventHandler<bool> RailTekstGewijzigd;

        /// <summary>False wanneer 'tekst bij de knoppen' in deze taal niet past:
        /// de instelling gaat dan uit en wordt inactief.</summary>
        public bool RailLabelsPassen
        {
            // Only false has an effect; passing true leaves the checkbox's checked and enabled
            // state as it is.
            set
            {
                if (!value)
                {
                    // With _bezig set, the CheckedChanged handler returns at once, so this forced
                    // uncheck raises no RailTekstGewijzigd and shows no saved notice; finally
                    // clears the flag even if a setter throws.
                    _bezig = true;
                    try { _railTekst.Checked = false; _railTekst.Enabled = false; }
                    finally { _bezig = false; }
                }
            }
        }

        private readonly ComboBox _taal = new ComboBox();
        private readonly Label _licentie = new Label();
        private readonly CheckBox _railTekst = new CheckBox();
        private readonly CheckBox _brotli = new CheckBox();
        /// <summary>
        /// Stays null when LicentiePoort.HeeftEigenLicentieUi is false; Laad checks for null before
        /// changing its text.
        /// </summary>
        private FlatKnop _licKnop;
        /// <summary>
        /// Guard flag: true while the code itself sets control values, so the change handlers
        /// ignore those changes.
        /// </summary>
        private bool _bezig;

        public InstellingenFlyout() : base(Tekst("set_title", "Instellingen"), "⚙")
        {
            // Top of the next control; each block adds its own height plus a small gap, e.g. 16
            // for the label plus 2 gives the 18 below.
            int y = 4;
            int w = InhoudBreedte;

            // --- Taal ---
            Inhoud.Controls.Add(new Label
            {
                Text = Tekst("set_language", "Taal"),
                Font = Theme.Vet, ForeColor = Theme.Tekst,
                Bounds = new Rectangle(0, y, w, 16),
            });
            y += 18;
            _taal.DropDownStyle = ComboBoxStyle.DropDownList;
            _taal.Font = Theme.Normaal;
            _taal.SetBounds(0, y, w, 22);
            // Attached before Laad fills the list; Laad selects the current language under _bezig,
            // so TaalGekozen returns early instead of saving and announcing a language that did
            // not change.
            _taal.SelectedIndexChanged += (s, e) => TaalGekozen();
            Inhoud.Controls.Add(_taal);
            y += 30;

            // --- Tekst bij de knoppen ---
            _railTekst.Text = Tekst("ui2_rail_labels", "Tekst bij de knoppen");
            _railTekst.Font = Theme.Normaal;
            _railTekst.SetBounds(0, y, w, 20);
            _railTekst.CheckedChanged += (s, e) =>
            {
                // Ignores the changes made by Laad and by the RailLabelsPassen setter.
                if (_bezig) return;
                if (RailTekstGewijzigd != null) RailTekstGewijzigd(this, _railTekst.Checked);
                MeldOpgeslagen();
            };
            Inhoud.Controls.Add(_railTekst);
            y += 26;

            _brotli.Text = Tekst("set_pdf20_brotli",
                "Opslaan als PDF 2.0 (Brotli-compressie)");
            _brotli.Font = Theme.Normaal;
            _brotli.TextAlign = ContentAlignment.TopLeft;
            _brotli.CheckAlign = ContentAlignment.TopLeft;
            _brotli.SetBounds(0, y, w, 36);
            _brotli.CheckedChanged += (s, e) =>
            {
                if (_bezig) return;
                // Stored as "1" or "0"; Laad treats only an exact "1" as on.
                Settings.Set("Opslaan", "Pdf20Brotli", _brotli.Checked ? "1" : "0");
                MeldOpgeslagen();
                // The format warning appears only when the option is switched on, after it has
                // been saved; switching it off is silent.
                if (_brotli.Checked)
                {
                    string wat = Tekst("set_pdf20_brotli_warn",
                        "Let op: dit is een nieuw PDF 2.0-formaat. PDF-XChange (10.6 en nieuwer) " +
                        "en Evriza kunnen het openen; Adobe Acrobat op dit moment nog niet. " +
                        "Gebruik het alleen als je weet dat de ontvanger het kan lezen.");
                    MessageBox.Show(this, wat, "PDFixer",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            };
            Inhoud.Controls.Add(_brotli);
            // 36 for the two-line checkbox plus a 6-pixel gap.
            y += 42;

            // --- Licentie ---
            _licentie.Font = Theme.Normaal;
            _licentie.ForeColor = Theme.Tekst;
            _licentie.SetBounds(0, y, w, 34);
            Inhoud.Controls.Add(_licentie);
            y += 38;

            // The trial-stamp note, price and offer lines appear only when the licence status is
            // not Active.
            if (LicenseChecker.CurrentStatus != LicenseChecker.Status.Active)
            {
                // Zonder actieve licentie: uitleg over het proefversiestempel.
                if (!LicentiePoort.MagOpslaanStil())
                {
                    Inhoud.Controls.Add(new Label
                    {
                        Text = Tekst("ui2_set_trialmark",
                            "Bewerkte documenten krijgen bij opslaan, afdrukken en bekijken " +
                            "een proefversie-stempel."),
                        Font = Theme.Klein, ForeColor = Theme.TekstZacht,
                        Bounds = new Rectangle(0, y, w, 40),
                    });
                    y += 44;
                }

                // Prijs van een licentie en een eventuele lopende aanbieding.
                string prijsRegel = PrijsInfo.PrijsRegel();
                // An empty price line adds no label and does not move y, so no blank gap remains;
                // the offer line below works the same way.
                if (prijsRegel.Length > 0)
                {
                    Inhoud.Controls.Add(new Label
                    {
                        Text = prijsRegel,
                        Font = Theme.Klein, ForeColor = Theme.Tekst,
                        Bounds = new Rectangle(0, y, w, 44),
                    });
                    y += 48;
                }
                string aanbieding = PrijsInfo.ActieRegel();
                if (aanbieding.Length > 0)
                {
                    Inhoud.Controls.Add(new Label
                    {
                        Text = aanbieding,
                        Font = Theme.Klein, ForeColor = Theme.Oranje,
                        Bounds = new Rectangle(0, y, w, 40),
                    });
                    y += 44;
                }
            }

            // Licentieknop alleen wanneer deze build een eigen licentievenster heeft.
            if (LicentiePoort.HeeftEigenLicentieUi)
            {
                // Starting text only; Laad replaces it with the manage text once the licence has
                // been checked and is Active.
                FlatKnop licKnop = new FlatKnop
                {
                    Text = (Policy.BuyButtonEnabled
                        ? Tekst("set_license", "Licentie invoeren of kopen")
                        : Tekst("set_license_enter", "Licentie invoeren")),
                    Primair = true,
                };
                _licKnop = licKnop;
                licKnop.SetBounds(0, y, w, 26);
                licKnop.Click += (s, e) =>
                {
                    // A telemetry failure is swallowed so the licence window still opens.
                    try { Telemetry.LicentieGeopendVia("panel"); } catch { }
                    LicentiePoort.ToonLicentieVenster(FindForm());
                };
                Inhoud.Controls.Add(licKnop);
                y += 30;
            }

            // Feedback aan de maker — altijd beschikbaar, ongeacht de licentiestatus.
            FlatKnop fbKnop = new FlatKnop { Text = Tekst("set_feedback", "Feedback aan de maker") };
            fbKnop.SetBounds(0, y, w, 24);
            fbKnop.Click += (s, e) => GeefFeedback();
            Inhoud.Controls.Add(fbKnop);
            y += 28;

            // Beoordeling in de Microsoft Store — alleen in de Store-build.
            if (PackageContext.IsPackaged)
            {
                FlatKnop bKnop = new FlatKnop { Text = Tekst("set_review", "PDFixer beoordelen") };
                bKnop.SetBounds(0, y, w, 24);
                bKnop.Click += (s, e) => Beoordeel();
                Inhoud.Controls.Add(bKnop);
                y += 28;
            }

            // --- Instellingen exporteren / importeren ---
            FlatKnop exportKnop = new FlatKnop { Text = Tekst("set_export", "Instellingen exporteren…") };
            exportKnop.SetBounds(0, y, w, 24);
            exportKnop.Click += (s, e) => Exporteer();
            Inhoud.Controls.Add(exportKnop);
            y += 28;
            FlatKnop importKnop = new FlatKnop { Text = Tekst("set_import", "Instellingen importeren…") };
            importKnop.SetBounds(0, y, w, 24);
            importKnop.Click += (s, e) => Importeer();
            Inhoud.Controls.Add(importKnop);
            y += 28;
            // --- Reset ---
            FlatKnop resetKnop = new FlatKnop { Text = Tekst("set_reset", "Instellingen resetten…") };
            resetKnop.SetBounds(0, y, w, 24);
            resetKnop.Click += (s, e) => ResetVraag();
            Inhoud.Controls.Add(resetKnop);
            // 30 rather than 28 leaves a slightly larger gap after the reset button.
            y += 30;

            // Diagnosegegevens: de eigenaar van de flyout toont ze.
            FlatKnop diag = new FlatKnop { Text = Tekst("set_diag", "Diagnosegegevens tonen") };
            diag.SetBounds(0, y, w, 24);
            diag.Click += (s, e) =>
            {
                if (DiagnoseGevraagd != null) DiagnoseGevraagd(this, EventArgs.Empty);
            };
            Inhoud.Controls.Add(diag);
            y += 28;

            // Open-source-licenties van de meegeleverde onderdelen.
            FlatKnop oss = new FlatKnop { Text = Tekst("set_oss_lic", "Licenties van derden") };
            oss.SetBounds(0, y, w, 24);
            oss.Click += (s, e) => ToonOssLicenties();
            Inhoud.Controls.Add(oss);
            y += 30;

            // Productnaam + versie onderaan, klikbaar om te kopiëren.
            Label versie = new Label
            {
                Text = ProductNaamMetVersie(),
                Font = Theme.Klein,
                ForeColor = Theme.TekstZacht,
                Cursor = Cursors.Hand,
                Bounds = new Rectangle(0, y, w, 16),
            };
            // A failed clipboard write is swallowed, so a click then does nothing.
            versie.Click += (s, e) => { try { Clipboard.SetText(versie.Text); } catch { } };
            Inhoud.Controls.Add(versie);

            // Runs last because it sets values on controls created above, including _licKnop.
            Laad();
        }

        /// <summary>Alle licenties van derden die meegeleverd worden.</summary>
        private void ToonOssLicenties()
        {
            // The using block disposes the dialog once ShowDialog returns.
            using (Form f = new Form())
            {
                f.Text = Tekst("set_oss_lic", "Licenties van derden");
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false; f.ShowInTaskbar = false;
                f.ClientSize = new Size(560, 420);
                f.BackColor = Theme.Vlak;

                TextBox vak = new TextBox
                {
                    Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                    BorderStyle = BorderStyle.None, BackColor = Theme.Vlak,
                    Font = new Font("Consolas", 9.0f),
                    Text = Tekst("oss_lic_intro",
                        "PDFixer levert de volgende opensource-onderdelen mee:") +
                        "\r\n\r\n" +
                        "- Tesseract OCR + taaldata (tessdata_fast) - Apache License 2.0\r\n" +
                        "  https://github.com/tesseract-ocr/tesseract\r\n" +
                        "- Tesseract .NET-wrapper (Charles Weld) - Apache License 2.0\r\n" +
                        "  https://github.com/charlesw/tesseract\r\n" +
                        "- Leptonica - BSD 2-Clause\r\n" +
                        "  http://leptonica.org\r\n" +
                        "- PDFium - BSD 3-Clause\r\n" +
                        "  https://pdfium.googlesource.com/pdfium/\r\n" +
                        "- BouncyCastle.Cryptography - MIT\r\n" +
                        "  https://www.bouncycastle.org/\r\n" +
                        "- BrotliSharpLib - MIT\r\n" +
                        "  https://github.com/master131/BrotliSharpLib\r\n" +
                        "- System.Runtime.CompilerServices.Unsafe - MIT (.NET Foundation)\r\n" +
                        "\r\n" +
                        "Apache 2.0:  https://www.apache.org/licenses/LICENSE-2.0\r\n" +
                        "MIT:         https://opensource.org/licenses/MIT\r\n" +
                        "BSD:         https://opensource.org/licenses/BSD-3-Clause",
                };
                vak.SetBounds(16, 16, 528, 350);
                f.Controls.Add(vak);

                Button ok = new Button();
                ok.Text = "OK";
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(459, 378, 85, 28);
                f.Controls.Add(ok);
                // OK is both the accept and the cancel button, so Enter and Esc both close the
                // dialog.
                f.AcceptButton = ok;
                f.CancelButton = ok;
                // Geen selectie bij openen: de tekst zou anders geselecteerd starten.
                f.Shown += (s, e) => { vak.SelectionStart = 0; vak.SelectionLength = 0; ok.Focus(); };
                // Modal and owned by the form that holds this flyout.
                f.ShowDialog(FindForm());
            }
        }

        // --- Feedback / versie / herkomst ---
        //
        // Het adres komt uit de assembly-metadata (FeedbackUrl); ontbreekt het, dan
        // gaat de knop naar de helppagina. Bij een mailto-adres gaan onderwerp en
        // herkomstgegevens mee, desgewenst met een klaargezet exportbestand.
        private void GeefFeedback()
        {
            // The whole path runs in one try; any failure, including one in export or
            // Process.Start, is only logged.
            try
            {
                string adres = FeedbackAdres();
                // Case-insensitive, so a "MAILTO:" prefix also counts as mail.
                bool mail = adres.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);

                string bijlage = null;
                // The attachment question is asked only for a mailto address; any other address
                // opens without questions.
                if (mail && MessageBox.Show(FindForm(),
                        Tekst("set_fb_attach",
                            "Wil je een exportbestand van je instellingen en briefpapiersets " +
                            "meesturen? Daarmee kan de maker jouw melding naspelen met precies " +
                            "jouw instellingen — dat scheelt heen-en-weer vragen en versnelt de " +
                            "oplossing. Er zit geen licentie of wachtwoord in."),
                        "PDFixer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // A fixed name in the temp folder, the same name that the hint text in the
                    // mail refers to.
                    bijlage = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                        "PDFixer-instellingen.zip");
                    SettingsTransfer.Export(bijlage);
                }

                if (mail)
                {
                    // The body starts with the Herkomst block; if an export was made, the
                    // drag-and-drop hint goes above it on its own line.
                    string body = Herkomst();
                    if (bijlage != null)
                        body = Tekst("set_fb_attach_hint",
                            "Sleep het klaargezette bestand PDFixer-instellingen.zip " +
                            "(zie het geopende verkennervenster) als bijlage in deze mail.")
                            + Environment.NewLine + body;
                    // Adds a query with "?" or, if the address already has one, with "&";
                    // EscapeDataString turns spaces into %20 and line breaks into %0D%0A, so the
                    // body survives as a single URI.
                    adres += (adres.Contains("?") ? "&" : "?") +
                        "subject=" + Uri.EscapeDataString("PDFixer - feedback") +
                        "&body=" + Uri.EscapeDataString(body);
                }
                // The mail or web address is opened through Process.Start; the Explorer window
                // below is opened only after that call succeeds.
                System.Diagnostics.Process.Start(adres);
                // The /select switch opens the temp folder with the export file highlighted, so
                // the user can drag it into the mail.
                if (bijlage != null)
                    System.Diagnostics.Process.Start("explorer.exe",
                        "/select,\"" + bijlage + "\"");
            }
            catch (Exception ex) { Ui2Log.Fout("feedback", ex); }
        }

        private void Beoordeel()
        {
            try { System.Diagnostics.Process.Start("ms-windows-store://review/?ProductId=YOUR_PRODUCT_ID"); }
            catch (Exception ex) { Ui2Log.Fout("beoordelen", ex); }
        }

        /// <summary>
        /// Scans the assembly's AssemblyMetadata attributes; the first one with key FeedbackUrl and
        /// a non-empty value wins. No match, or a reflection error, returns the fixed help-page
        /// address.
        /// </summary>
        private static string FeedbackAdres()
        {
            try
            {
                foreach (System.Reflection.AssemblyMetadataAttribute a in
                    System.Reflection.Assembly.GetExecutingAssembly()
                        .GetCustomAttributes(typeof(
                            System.Reflection.AssemblyMetadataAttribute), false))
                    if (a.Key == "FeedbackUrl" && !string.IsNullOrEmpty(a.Value))
                        return a.Value;
            }
            catch { }
            return "https://help.example/pdfixer-help";
        }

        private static string ProductNaamMetVersie()
        {
            try
            {
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return "Evriza PDFixer " + v.Major + "." + v.Minor + "." + v.Build;
            }
            catch { return "Evriza PDFixer"; }
        }

        /// <summary>Herkomst onderaan het mailtje: versie, installatievorm, licentiestatus,
        /// taal en Windows — geen documentpaden of inhoud.</summary>
        private static string Herkomst()
        {
            // Starts with two blank lines and a dashed separator so the block sits below whatever
            // the user types. Each line is built in its own try, so one failing source does not
            // stop the rest.
            string nl = Environment.NewLine;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(nl).Append(nl).Append("- - -").Append(nl);
            try
            {
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                sb.Append("Versie: ").Append(v.Major).Append('.').Append(v.Minor).Append('.')
                    .Append(v.Build).Append(nl);
            }
            catch { }
            try
            {
                sb.Append("Installatie: ")
                    .Append(PackageContext.IsPackaged ? "Store" : "zip").Append(nl);
            }
            catch { }
            try { sb.Append("Licentie: ").Append(LicentieOmschrijving()).Append(nl); } catch { }
            try
            {
                // Reports the stored Opties/Country value, or "?" when none is stored, rather than
                // Lang.ActiveLang.
                sb.Append("Taal: ")
                    .Append(Settings.Get("Opties", "Country", "?")).Append(nl);
            }
            catch { }
            try { sb.Append("Windows: ").Append(WindowsOmschrijving()).Append(nl); } catch { }
            return sb.ToString();
        }

        private static string LicentieOmschrijving()
        {
            // Maps each status to a Dutch phrase; any value not listed gives "onbekend".
            LicenseChecker.Status s = LicenseChecker.CurrentStatus;
            string kort;
            switch (s)
            {
                case LicenseChecker.Status.Active:       kort = "actief"; break;
                case LicenseChecker.Status.Trial:
                    kort = "proefperiode, nog " + LicenseChecker.TrialDaysLeft + " dagen";
                    break;
                case LicenseChecker.Status.TrialExpired: kort = "proefperiode verlopen"; break;
                case LicenseChecker.Status.Invalid:      kort = "geen geldige licentie"; break;
                case LicenseChecker.Status.LimitReached: kort = "maximum aantal pc's bereikt"; break;
                case LicenseChecker.Status.Offline:      kort = "niet te controleren (offline)"; break;
                case LicenseChecker.Status.Sandboxed:    kort = "sandbox/vm gedetecteerd"; break;
                default:                                 kort = "onbekend"; break;
            }
            // The raw enum name is added in brackets, e.g. Trial with 12 days left gives
            // "proefperiode, nog 12 dagen (Trial)".
            return kort + " (" + s + ")";
        }

        /// <summary>Windows-naam uit het register (ProductName + DisplayVersion + build).
        /// Windows 11 meldt zich daar nog als "Windows 10"; vanaf build 22000 wordt dat
        /// deel vervangen.</summary>
        private static string WindowsOmschrijving()
        {
            try
            {
                // Read-only open under HKLM; a null key falls through to the Environment.OSVersion
                // fallback.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    if (key != null)
                    {
                        string product = key.GetValue("ProductName") as string ?? "";
                        string disp = key.GetValue("DisplayVersion") as string ?? "";
                        string build = key.GetValue("CurrentBuildNumber") as string ?? "";
                        // TryParse leaves b at 0 when the build is missing or not numeric, so the
                        // rename below cannot trigger then.
                        int b; int.TryParse(build, out b);
                        if (b >= 22000 && product.StartsWith("Windows 10"))
                            product = "Windows 11" + product.Substring("Windows 10".Length);
                        string naam = (product + " " + disp).Trim();
                        if (build.Length > 0) naam += " (build " + build + ")";
                        // If all three values were empty, the name is blank and the OS version
                        // number is used instead.
                        if (naam.Trim().Length > 0) return naam;
                    }
                }
            }
            catch { }
            return Environment.OSVersion.Version.ToString();
        }

        private void Exporteer()
        {
            try
            {
                using (SaveFileDialog sd = new SaveFileDialog
                {
                    Filter = Tekst("set_transfer_filter", "PDFixer-instellingen") + " (*.zip)|*.zip",
                    FileName = "PDFixer-instellingen.zip",
                })
                {
                    // Cancelling the dialog returns quietly, without export or message.
                    if (sd.ShowDialog(FindForm()) != DialogResult.OK) return;
                    // Any export error goes to TransferFout; the success message appears only when
                    // Export returns.
                    SettingsTransfer.Export(sd.FileName);
                    MessageBox.Show(FindForm(),
                        string.Format(Tekst("set_export_done",
                            "Instellingen en briefpapiersets geëxporteerd naar:\n{0}"), sd.FileName),
                        "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex) { TransferFout(ex); }
        }

        private void Importeer()
        {
            try
            {
                using (OpenFileDialog od = new OpenFileDialog
                {
                    Filter = Tekst("set_transfer_filter", "PDFixer-instellingen") + " (*.zip)|*.zip",
                })
                {
                    if (od.ShowDialog(FindForm()) != DialogResult.OK) return;
                    // The user must confirm after choosing a file; Cancel leaves everything
                    // untouched.
                    if (MessageBox.Show(FindForm(),
                            Tekst("set_import_confirm",
                                "Dit vervangt je instellingen en vult de briefpapiersets aan met " +
                                "die uit het bestand. Je licentie of proefperiode blijft behouden." +
                                "\n\nPDFixer start daarna opnieuw."),
                            "PDFixer", MessageBoxButtons.OKCancel, MessageBoxIcon.Question)
                        != DialogResult.OK) return;
                    // This method only hands the chosen file to SettingsTransfer.ZetImportKlaar
                    // and restarts right away; it applies no settings itself.
                    SettingsTransfer.ZetImportKlaar(od.FileName);
                    Application.Restart();
                }
            }
            catch (Exception ex) { TransferFout(ex); }
        }

        private void ResetVraag()
        {
            try
            {
                bool ookSets;
                // Returns at once when the dialog is cancelled; otherwise ookSets holds the user's
                // choice about the letterhead sets.
                if (!ResetDialog.Vraag(FindForm(), out ookSets)) return;
                SettingsTransfer.Reset(ookSets);
                // Restarts straight after the reset, so the panel never shows the old values
                // again.
                Application.Restart();
            }
            catch (Exception ex) { TransferFout(ex); }
        }

        /// <summary>De reset-vraag: mét keuze of de briefpapiersets ook mee gaan.
        /// Geen MessageBox met "extra" of dubbel-negatief — twee heldere knoppen.</summary>
        private sealed class ResetDialog : Form
        {
            /// <summary>
            /// ookSets is true only when the dialog was confirmed with the box checked; a cancel
            /// always gives false.
            /// </summary>
            public static bool Vraag(IWin32Window owner, out bool ookSets)
            {
                using (ResetDialog f = new ResetDialog())
                {
                    // The checkbox is read inside the using block, before the dialog is disposed.
                    bool ok = f.ShowDialog(owner) == DialogResult.OK;
                    ookSets = ok && f._sets.Checked;
                    return ok;
                }
            }

            private readonly CheckBox _sets = new CheckBox();

            private ResetDialog()
            {
                Text = Tekst("set_reset_title", "Instellingen resetten");
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(410, 196);

                Label tekst = new Label();
                tekst.Text = Tekst("set_reset_text",
                    "Alle instellingen gaan terug naar de beginstand en PDFixer start opnieuw. " +
                    "Je licentie of proefperiode blijft behouden.");
                tekst.Bounds = new Rectangle(12, 10, 386, 52);

                _sets.Text = Tekst("set_reset_sets",
                    "Ook de briefpapiersets verwijderen (die verdwijnen dan óók uit " +
                    "Evriza PDF Creator op deze pc)");
                _sets.Bounds = new Rectangle(12, 66, 386, 52);
                _sets.CheckAlign = ContentAlignment.TopLeft;
                _sets.TextAlign = ContentAlignment.TopLeft;

                Button ok = new Button();
                ok.Text = Tekst("set_reset_do", "Resetten en opnieuw starten");
                ok.DialogResult = DialogResult.OK;
                ok.Bounds = new Rectangle(12, 130, 230, 28);

                Button annuleer = new Button();
                annuleer.Text = Tekst("lh_cancel", "Annuleren");
                annuleer.DialogResult = DialogResult.Cancel;
                annuleer.Bounds = new Rectangle(250, 130, 148, 28);

                // Enter triggers the reset button and Esc triggers cancel, through AcceptButton
                // and CancelButton.
                Controls.AddRange(new Control[] { tekst, _sets, ok, annuleer });
                AcceptButton = ok;
                CancelButton = annuleer;
            }
        }

        /// <summary>
        /// Shared error path for export, import and reset: shows the exception message inside the
        /// translated sentence.
        /// </summary>
        private void TransferFout(Exception ex)
        {
            MessageBox.Show(FindForm(),
                string.Format(Tekst("set_transfer_fail", "Dat is niet gelukt: {0}"), ex.Message),
                "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Returns the Lang.Get text unless it is null, empty or throws; in those cases the
        /// built-in fallback is used. Static, so the base constructor call and the nested
        /// ResetDialog can use it.
        /// </summary>
        internal static string Tekst(string sleutel, string terugval)
        {
            try { string t = Lang.Get(sleutel); if (!string.IsNullOrEmpty(t)) return t; }
            catch { }
            return terugval;
        }

        private void Laad()
        {
            // Set before any control value changes, so none of the handlers save or raise events
            // during loading.
            _bezig = true;
            try
            {
                // Defaults differ: the button text counts as on unless the value is exactly "0",
                // while Brotli counts as on only for exactly "1".
                _railTekst.Checked = Settings.Get("UI", "RailTekst", "1") != "0";
                _brotli.Checked = Settings.Get("Opslaan", "Pdf20Brotli", "0") == "1";

                // Rebuilt on each load; codes are shown in upper case, e.g. "de" becomes "DE".
                _taal.Items.Clear();
                foreach (string c in TaalCodes) _taal.Items.Add(c.ToUpperInvariant());
                // With no active language "NL" is chosen; an active code not in the list falls
                // back to the first entry.
                string huidig = (Lang.ActiveLang ?? "nl").ToUpperInvariant();
                if (_taal.Items.Contains(huidig)) _taal.SelectedItem = huidig;
                else if (_taal.Items.Count > 0) _taal.SelectedIndex = 0;

                _licentie.Text = LicentieRegel();
                // The manage text appears only when the licence has been checked and is Active;
                // otherwise the text depends on whether buying is enabled.
                if (_licKnop != null)
                    _licKnop.Text = LicenseChecker.Gecontroleerd &&
                        LicenseChecker.CurrentStatus == LicenseChecker.Status.Active
                        ? Tekst("set_license_manage", "Licentie beheren")
                        : (Policy.BuyButtonEnabled
                            ? Tekst("set_license", "Licentie invoeren of kopen")
                            : Tekst("set_license_enter", "Licentie invoeren"));
            }
            catch (Exception ex) { Ui2Log.Fout("instellingen laden", ex); }
            finally { _bezig = false; }
        }

        /// <summary>
        /// Any exception gives an empty string, so the licence label is left blank rather than
        /// failing the load.
        /// </summary>
        private static string LicentieRegel()
        {
            // Active -> licentie actief; Trial -> resterende dagen;
            // alle overige statussen -> geen actieve licentie, opslaan geblokkeerd.
            try
            {
                switch (LicenseChecker.CurrentStatus)
                {
                    case LicenseChecker.Status.Active:
                        return Tekst("set_lic_active", "Licentie actief.");
                    case LicenseChecker.Status.Trial:
                        // With TrialDaysLeft at 5 the default text reads "Proefperiode: nog 5
                        // dagen."
                        return string.Format(Tekst("set_lic_trial",
                            "Proefperiode: nog {0} dagen."), LicenseChecker.TrialDaysLeft);
                    default:
                        return Tekst("set_lic_none",
                            "Geen actieve licentie — opslaan is geblokkeerd.");
                }
            }
            catch { return ""; }
        }

        private void TaalGekozen()
        {
            // Ignores the selection that Laad sets and an empty selection.
            if (_bezig || _taal.SelectedItem == null) return;
            try
            {
                // Turns the shown code back into lower case, e.g. "FR" becomes "fr".
                string code = _taal.SelectedItem.ToString().ToLowerInvariant();
                // Choosing the language already active saves nothing and raises no event.
                if (code == (Lang.ActiveLang ?? "").ToLowerInvariant()) return;
                Settings.Set("Opties", "Country", code);
                // De taal ook in het register vastleggen.
                try
                {
                    // CreateSubKey opens the key under HKCU or creates it; any registry failure is
                    // ignored, and the Settings value is already saved by then.
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\Evriza PDFixer"))
                    {
                        if (k != null) k.SetValue("Language", code);
                    }
                }
                catch { }
                // Lang is switched before the event, so listeners that reload texts get the new
                // language.
                Lang.Init(code);
                if (TaalGewijzigd != null) TaalGewijzigd(this, EventArgs.Empty);
            }
            catch (Exception ex) { Ui2Log.Fout("taalwissel", ex); }
        }
    }
}
