/*
 * Tests the main window in the test process: opening a file, the page keys, the info line about
 * signatures, saving behind the licence check, and the settings flyout. Two further tests start
 * the program twice as real processes. The constructor points XDG_DATA_HOME at a temp folder, then
 * saves and deletes the registry values named in Namen. It also sets the language to Dutch, so
 * text asserts match. Dispose puts everything back. Events are counted in the telemetry file under
 * the temp folder, which Teller reads.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using PDFixer.Ui2;
using TalbeNia.Signing;
using Xunit;

namespace PDFixer.Tests
{
    /// <summary>
    /// Het hoofdvenster (ShellForm): openen, bladeren, infobalk, opslaan achter de licentiepoort,
    /// de flyout-instelling en de overdracht door een tweede start. %LOCALAPPDATA% (XDG_DATA_HOME)
    /// wijst naar een tijdelijke map; de proefperiode in het register wordt na elke test teruggezet.
    /// </summary>
    public class ShellTests : IDisposable
    {
        const string SLEUTEL = "Software\\Evriza PDFixer";
        /// <summary>
        /// These values are read and reset as a group; _voor keeps each old value at the same
        /// index.
        /// </summary>
        static readonly string[] Namen = { LicenseChecker.W_KEY, LicenseChecker.W_PROEF, "Language" };
        readonly object[] _voor;
        readonly string _xdgVoor = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly string _map = Path.Combine(Path.GetTempPath(), "shell-" + Guid.NewGuid().ToString("N"));

        public ShellTests()
        {
            Directory.CreateDirectory(_map);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _map);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SLEUTEL))
            {
                // GetValue returns null for an absent value, and Dispose then deletes the value
                // instead of writing it.
                _voor = Namen.Select(n => k.GetValue(n)).ToArray();
                // Deleting the values gives every test a fresh licence and trial state; false
                // means a missing value raises no error.
                foreach (string n in Namen) k.DeleteValue(n, false);
            }
            // Dutch texts, so asserts such as the "Tekst bij de knoppen" checkbox find their
            // control.
            Lang.Init("nl");
            // Called after the XDG switch, so telemetry.json lands under _map, where Teller reads
            // it.
            Telemetry.Init();
        }

        public void Dispose()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SLEUTEL))
                for (int i = 0; i < Namen.Length; i++)
                    if (_voor[i] == null) k.DeleteValue(Namen[i], false); else k.SetValue(Namen[i], _voor[i]);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdgVoor);
            try { Directory.Delete(_map, true); } catch { }
        }

        private string Pdf(byte[] inhoud)
        {
            string pad = Path.Combine(_map, Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(pad, inhoud);
            return pad;
        }

        private int Teller(string naam)
        {
            // The count of one named event in this test's telemetry file.
            return TestHulp.Teller(Path.Combine(_map, "PDFixer", "telemetry.json"), naam);
        }

        [Fact]
        public void OpenBestand_ToontEerstePagina_EnTeltDeOpening()
        {
            string pad = Pdf(TestPdf.Maak("een", "twee"));
            using (var venster = new ShellForm())
            {
                venster.OpenBestand(pad);
                Assert.Equal(pad, venster.Pad);
                Assert.Equal(1, venster.Pagina);
                // The title holds the file name and page/total, here "(1/2)" for the two-page PDF.
                Assert.StartsWith(Path.GetFileName(pad) + " (1/2)", venster.Text);
                Assert.Equal(1, Teller("pdf_opened"));
                // An unsigned file leaves the info line empty.
                Assert.Equal("", venster.InfoRegel);
            }
        }

        [Fact]
        public void Bladertoetsen_GaanNaarDePagina_EnBlijvenBinnenHetDocument()
        {
            using (var venster = new ShellForm())
            {
                venster.OpenBestand(Pdf(TestPdf.Maak("1", "2", "3")));
                // PageUp on page 1 is still reported as handled (true) but stays on page 1.
                Assert.True(venster.Toets(Keys.PageUp));
                Assert.Equal(1, venster.Pagina);
                venster.Toets(Keys.PageDown);
                Assert.Equal(2, venster.Pagina);
                venster.Toets(Keys.End);
                Assert.Equal(3, venster.Pagina);
                // PageDown on the last page stays at 3.
                venster.Toets(Keys.PageDown);
                Assert.Equal(3, venster.Pagina);
                venster.Toets(Keys.Home);
                Assert.Equal(1, venster.Pagina);
            }
        }

        [Fact]
        public void OndertekendePdf_InfobalkNoemtDeOndertekenaar_NaOpslaanGewijzigd()
        {
            TestCerts certs = TestCerts.Maak(1, _map);
            // Signed without a timestamp, so no server is needed.
            byte[] getekend = PadesSigner.Sign(TestPdf.Maak("x"), certs.Gewoon,
                new SignOptions { Pades = true, Timestamp = false, Reason = "Akkoord" });
            using (var venster = new ShellForm())
            {
                venster.OpenBestand(Pdf(getekend));
                Assert.Contains("Gewone Ondertekenaar", venster.InfoRegel);
                Assert.Contains("handtekening intact", venster.InfoRegel);
                // Saving writes the file again after signing, so the info line now reports a
                // change after the signature.
                venster.Opslaan();
                Assert.Contains("document gewijzigd na ondertekening", venster.InfoRegel);
            }
        }

        [Theory]
        [InlineData(false, "%PDF-1.7")]
        [InlineData(true, "%PDF-2.0")]
        public void Opslaan_InDeProef_HerschrijftHetBestand_VolgensDeInstelling(bool brotli, string kop)
        {
            // Een andere kop dan PdfWriter schrijft (zelfde lengte: de xref blijft kloppen).
            byte[] bron = TestPdf.Maak("a", "b");
            // The 1.4 header shows that saving really rewrote the file, since either setting
            // writes a different header.
            Encoding.ASCII.GetBytes("%PDF-1.4").CopyTo(bron, 0);
            string pad = Pdf(bron);
            // Pdf20Brotli picks the output header: "0" gives %PDF-1.7 and "1" gives %PDF-2.0, per
            // the test data.
            Settings.Set("Opslaan", "Pdf20Brotli", brotli ? "1" : "0");
            using (var venster = new ShellForm())
            {
                venster.OpenBestand(pad);
                venster.Toets(Keys.PageDown);
                venster.Opslaan();
                // Saving keeps the page the user was on.
                Assert.Equal(2, venster.Pagina);
            }
            string geschreven = Encoding.ASCII.GetString(File.ReadAllBytes(pad), 0, 8);
            Assert.Equal(kop, geschreven);
            Assert.Equal(1, Teller("pdf_saved"));
        }

        [Fact]
        public void Opslaan_ProefVoorbij_OpentHetLicentievenster_EnLaatHetBestandStaan()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SLEUTEL))
                k.SetValue(LicenseChecker.W_PROEF, DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            byte[] bron = TestPdf.Maak("a");
            string pad = Pdf(bron);
            bool getoond = false;
            using (var venster = new ShellForm())
            using (var klok = new Timer { Interval = 200 })
            {
                venster.OpenBestand(pad);
                klok.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.OfType<LicenseForm>().ToList()) { getoond = true; f.Close(); }
                };
                klok.Start();
                venster.Opslaan();
            }
            Assert.True(getoond);
            // The bytes are unchanged, so nothing was written.
            Assert.Equal(bron, File.ReadAllBytes(pad));
            Assert.Equal(1, Teller("save_gated"));
            Assert.Equal(1, Teller("lic_open_gate"));
            // When saving is blocked, save_gated and lic_open_gate are counted, never pdf_saved.
            Assert.Equal(0, Teller("pdf_saved"));
        }

        [Fact]
        public void Flyout_TekstBijDeKnoppenUit_WordtBewaard()
        {
            using (var venster = new ShellForm())
            {
                CheckBox vak = Alle(venster).OfType<CheckBox>().First(c => c.Text == "Tekst bij de knoppen");
                Assert.True(vak.Checked);
                vak.Checked = false;
                // Unchecking writes "0" to UI/RailTekst at once; without a write, the default "1"
                // would be returned.
                Assert.Equal("0", Settings.Get("UI", "RailTekst", "1"));
            }
        }

        [Fact]
        public void Flyout_NaTaalwissel_OpnieuwGebouwdInDeNieuweTaal()
        {
            using (var venster = new ShellForm())
            {
                venster.Show();
                // Opens the settings flyout.
                Alle(venster).OfType<Button>().First(k => k.AccessibleName == "Instellingen").PerformClick();
                // The single combo box is the language choice; setting its item switches the
                // language.
                Alle(venster).OfType<ComboBox>().Single().SelectedItem = "EN";
                // Lets pending messages run, so the rebuild after the language change happens
                // before the asserts.
                Application.DoEvents();
                Assert.Equal("en", Lang.ActiveLang);
                // Still one combo box, so the flyout was rebuilt rather than added a second time.
                Assert.Single(Alle(venster).OfType<ComboBox>());
                // The English checkbox sits in a panel two levels up that is visible, so the
                // rebuilt flyout stays open.
                Assert.True(Alle(venster).OfType<CheckBox>().Single(c => c.Text == "Text on the buttons").Parent.Parent.Visible);
            }
        }

        private static System.Collections.Generic.IEnumerable<Control> Alle(Control c)
        {
            // Walks the tree depth-first, each control before its children.
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control d in Alle(k)) yield return d;
            }
        }

        /// <summary>Twee echte starts van PDFixer.exe. Een eigen USER geeft een eigen pijpnaam, zodat
        /// geen ander lopend PDFixer meedoet; een eigen HOME houdt het register apart.</summary>
        [Fact]
        public void TweedeStart_GeeftHetBestandAanHetOpenVenster_EnStopt()
        {
            string a = Pdf(TestPdf.Maak("a")), b = Pdf(TestPdf.Maak("b"));
            Process eerste = Start(a);
            try
            {
                // The first start counts pdf_opened once in the telemetry file both processes
                // share through XDG_DATA_HOME.
                Assert.True(TestHulp.Wacht(() => Geopend() == 1));
                Process tweede = Start(b);
                // The second start hands file b to the first window and exits with 0 within 20
                // seconds.
                Assert.True(tweede.WaitForExit(20000));
                Assert.Equal(0, tweede.ExitCode);
                // The count reaches 2 through the first process, which keeps running.
                Assert.True(TestHulp.Wacht(() => Geopend() == 2));
                Assert.False(eerste.HasExited);
            }
            finally { if (!eerste.HasExited) eerste.Kill(); }
        }

        /// <summary>Een venster dat dichtgaat antwoordt met byte 0: de nieuwe start opent dan zelf een venster.</summary>
        [Fact]
        public void TweedeStart_VensterGaatDicht_GeeftGeenOntvangstTerug()
        {
            var venster = new ShellForm();
            // Listening starts before the window closes, so the answer comes from the listener of
            // a closing window.
            EenVenster.Luister(venster);
            venster.Show();
            venster.Close();
            // An answer of byte 0 makes StuurNaarLopende return false.
            Assert.False(EenVenster.StuurNaarLopende(new[] { Pdf(TestPdf.Maak("a")) }));
        }

        private Process Start(string pdf)
        {
            var psi = new ProcessStartInfo("mono", "\"" + typeof(ShellForm).Assembly.Location + "\" \"" + pdf + "\"")
            { UseShellExecute = false };
            // The user name is built from the unique folder name, so each test run has its own
            // user.
            psi.EnvironmentVariables["USER"] = "shelltest" + Path.GetFileName(_map);
            psi.EnvironmentVariables["HOME"] = _map;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = _map;
            // The three service URLs are replaced with a local address, so the child uses no
            // outside host for them.
            foreach (string v in new[] { "PDFIXER_UPDATE_URL", "PDFIXER_STATS_URL", "PDFIXER_LICENSE_URL" })
                psi.EnvironmentVariables[v] = "http://127.0.0.1:9/";
            return Process.Start(psi);
        }

        private int Geopend()
        {
            // Returns -1 when reading throws, for example before the file exists, so Wacht keeps
            // polling instead of failing.
            try { return Teller("pdf_opened"); } catch (Exception) { return -1; }
        }
    }
}
