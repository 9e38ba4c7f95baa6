/*
 * Runs the main window's background jobs end to end against a local StubServer on a free port,
 * inside a private profile folder. The constructor points XDG_DATA_HOME at that folder, reserves
 * the port, sets Lang to Dutch and initialises Telemetry. Omgeving and Register each record the
 * first value they replace for a variable or registry name. Dispose puts those values back in
 * reverse order, deletes the policy key if it is left empty, resets Lang and removes the folder.
 * Tests that wait on events or conditions use timeouts, so a job that never finishes fails its
 * assertion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using PDFixer.Ui2;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace PDFixer.Tests
{
    /// <summary>
    /// De jobs die het hoofdvenster start: update, telemetrie, de beoordelingsvraag na het opslaan,
    /// het sneltoetsenoverzicht en het uitgerolde instellingenbestand. %LOCALAPPDATA% (XDG_DATA_HOME)
    /// wijst naar een tijdelijke map; omgevingsvariabelen en registerwaarden worden na elke test teruggezet.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The per-user application key and its policy key under HKCU. Tests write to both only
        /// through Register.
        /// </summary>
        const string SLEUTEL = "Software\\Evriza PDFixer", BELEID = "Software\\Policies\\Evriza PDFixer";
        readonly string _map = Path.Combine(Path.GetTempPath(), "job-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Environment values from before the test, keyed by name. A null entry means the variable
        /// was unset, and SetEnvironmentVariable with null removes it again.
        /// </summary>
        readonly Dictionary<string, string> _omgeving = new Dictionary<string, string>();
        /// <summary>
        /// Key, value name and prior value (null when absent), in the order each name was first
        /// touched.
        /// </summary>
        readonly List<Tuple<string, string, object>> _register = new List<Tuple<string, string, object>>();
        readonly int _poort;

        public JobTests()
        {
            Directory.CreateDirectory(_map);
            Omgeving("XDG_DATA_HOME", Path.Combine(_map, "profiel"));
            _poort = TestHulp.VrijePoort();
            Lang.Init("nl");
            Telemetry.Init();
        }

        public void Dispose()
        {
            // Zet with a null prior value deletes the value, so names that a test created
            // disappear.
            for (int i = _register.Count - 1; i >= 0; i--)
                Zet(_register[i].Item1, _register[i].Item2, _register[i].Item3);
            // OpenSubKey gives null when the key does not exist. The policy key is deleted only
            // when it holds no values and no subkeys, so a key that already had content is kept.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(BELEID))
                if (k != null && k.ValueCount == 0 && k.SubKeyCount == 0) Registry.CurrentUser.DeleteSubKey(BELEID, false);
            foreach (var v in _omgeving) Environment.SetEnvironmentVariable(v.Key, v.Value);
            Lang.Init("nl");
            // Any failure while deleting the folder is swallowed, so cleanup never throws out of
            // Dispose.
            try { Directory.Delete(_map, true); } catch { }
        }

        private void Omgeving(string naam, string waarde)
        {
            // Only the first call for a name records the original. A test that sets XDG_DATA_HOME
            // again still gets back the value from before the constructor.
            if (!_omgeving.ContainsKey(naam)) _omgeving[naam] = Environment.GetEnvironmentVariable(naam);
            Environment.SetEnvironmentVariable(naam, waarde);
        }

        /// <summary>Zet een registerwaarde (null wist hem); de oude komt in Dispose terug.</summary>
        private void Register(string sleutel, string naam, object waarde)
        {
            // CreateSubKey opens or creates the key. The prior value is read before any change and
            // recorded once per key and name.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(sleutel))
                if (!_register.Any(r => r.Item1 == sleutel && r.Item2 == naam))
                    _register.Add(Tuple.Create(sleutel, naam, k.GetValue(naam)));
            Zet(sleutel, naam, waarde);
        }

        private static void Zet(string sleutel, string naam, object waarde)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(sleutel))
            {
                // DeleteValue with false does not throw when the value is absent. Flush writes the
                // change out before the code under test reads it.
                if (waarde == null) k.DeleteValue(naam, false); else k.SetValue(naam, waarde);
                k.Flush();
            }
        }

        /// <summary>De map met de stand-in powershell.exe, onder stubs/ van dit project (boven de testassembly).</summary>
        private static string StubBin()
        {
            // Walks up from the test assembly's folder until it finds a parent that contains a
            // stubs folder.
            string d = Path.GetDirectoryName(typeof(JobTests).Assembly.Location);
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            string ps = Directory.GetFiles(Path.Combine(d, "stubs"), "powershell.exe", SearchOption.AllDirectories).FirstOrDefault();
            // Searches stubs recursively for the first powershell.exe. If there is none, the throw
            // expression raises FileNotFoundException; otherwise the file's folder is returned.
            return Path.GetDirectoryName(ps ?? throw new FileNotFoundException("stubs/**/powershell.exe"));
        }

        [Fact]
        public void Update_NieuwereVersie_WordtGevonden_GedownloadEnAanDeUpdaterGegeven()
        {
            string root = Path.Combine(_map, "stub"), download = Path.Combine(root, "download");
            string log = Path.Combine(_map, "powershell.log"), versie = Path.Combine(download, "PDFixer_latest.txt");
            Directory.CreateDirectory(download);
            // Putting the stubs folder first on PATH makes that powershell.exe win over any other
            // on the path.
            Omgeving("PATH", StubBin() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Omgeving("PDFIXER_POWERSHELL_LOG", log);
            Omgeving("PDFIXER_UPDATE_URL", "http://127.0.0.1:" + _poort + "/download/");
            Omgeving("PDFIXER_FAKE_UPDATE", null);
            // 50,000 random bytes from fixed seed 8 give a payload whose exact copy can be
            // compared after download.
            byte[] zip = new byte[50000];
            new Random(8).NextBytes(zip);
            File.WriteAllBytes(Path.Combine(download, "PDFixer_nieuw.zip"), zip);
            var v = new Version(UpdateChecker.CurrentVersion);
            var gevonden = new ManualResetEventSlim();
            var klaar = new ManualResetEventSlim();
            Exception fout = null;
            // The server serves root, so files in download are reachable at the /download/ URL
            // given in PDFIXER_UPDATE_URL.
            using (StubServer.Server.Start(_poort, root))
            {
                // Dezelfde versie als de lopende wordt gelezen maar niet aangeboden.
                File.WriteAllText(versie, UpdateChecker.CurrentVersion + "\nPDFixer_nieuw.zip\n");
                UpdateChecker.CheckAsync(gevonden.Set);
                // Polling until LatestVersion equals the running version proves the file was read.
                // Wait(500) returning false proves the callback did not fire.
                Assert.True(TestHulp.Wacht(() => UpdateChecker.LatestVersion == UpdateChecker.CurrentVersion));
                Assert.False(gevonden.Wait(500));

                // Per deel vergeleken, niet als tekst: 3.14.0 is nieuwer dan 3.4.0.
                File.WriteAllText(versie, v.Major + "." + (v.Minor + 10) + ".0\nPDFixer_nieuw.zip\n");
                UpdateChecker.CheckAsync(gevonden.Set);
                Assert.True(gevonden.Wait(10000));

                // 4242 is passed as the main process id and must appear as -MainPid in the log.
                // Both callbacks set klaar, and the error callback also keeps the exception for
                // Assert.Null.
                UpdateChecker.DownloadAndInstallAsync(Path.Combine(_map, "app", "PDFixer.exe"), 4242,
                    klaar.Set, e => { fout = e; klaar.Set(); });
                Assert.True(klaar.Wait(20000));
            }
            Assert.Null(fout);
            // The download must land exactly once somewhere under the profile's Temp folder, with
            // its bytes unchanged.
            string zipPad = Directory.GetFiles(Path.Combine(_map, "profiel", "Temp"), "PDFixer_nieuw.zip", SearchOption.AllDirectories).Single();
            Assert.Equal(zip, File.ReadAllBytes(zipPad));
            // The log is written by the powershell.exe from stubs. Waiting for the extraction line
            // ensures the launch is logged in full before its arguments are checked.
            Assert.True(TestHulp.Wacht(() => File.Exists(log) && File.ReadAllText(log).Contains("ExtractToDirectory($ZipPath")));
            string tekst = File.ReadAllText(log);
            Assert.Contains("-MainPid 4242 ", tekst);
            Assert.Contains("-ZipPath " + zipPad + " ", tekst);
            // The updater script is expected next to the downloaded zip.
            Assert.Contains("-File " + Path.Combine(Path.GetDirectoryName(zipPad), "pdfixer_update.ps1") + " ", tekst);
        }

        /// <summary>De stand-in voor de statistiekserver draait tijdens stap; geeft de ontvangen bodies.</summary>
        private string[] Ontvangen(Action stap)
        {
            // Points PDFIXER_STATS_URL at the local port and runs stap while the server listens.
            // Each file the server wrote into received is one body, and a missing folder means
            // nothing arrived.
            string root = Path.Combine(_map, "stub");
            Omgeving("PDFIXER_STATS_URL", "http://127.0.0.1:" + _poort + "/stats/telemetry.php");
            using (StubServer.Server.Start(_poort, root))
                stap();
            string map = Path.Combine(root, "received");
            return Directory.Exists(map) ? Directory.GetFiles(map).Select(File.ReadAllText).ToArray() : new string[0];
        }

        [Fact]
        public void Telemetrie_TeltDeStart_VerstuurtDeSamenvatting_EnSchrijftHetVerzondeneAf()
        {
            // A fresh profile, so telemetry.json does not exist yet. Init runs again after
            // XDG_DATA_HOME changes so that it uses this folder.
            string profiel = Path.Combine(_map, "start"), json = Path.Combine(profiel, "PDFixer", "telemetry.json");
            Omgeving("XDG_DATA_HOME", profiel);
            // Clearing the Telemetry policy value leaves collection on; the next test sets it to 0
            // to turn it off.
            Register(BELEID, "Telemetry", null);
            Telemetry.Init();
            Telemetry.Launched();
            Assert.Equal(1, TestHulp.Teller(json, "launches"));

            // After the upload, the launches counter is expected back at 0 and last_upload holds a
            // timestamp that starts with a four-digit year.
            string[] ontvangen = Ontvangen(Telemetry.UploadOnExit);

            Assert.Contains("event=usage_summary", Assert.Single(ontvangen));
            Assert.Contains("&launches=1&", ontvangen[0]);
            Assert.Equal(0, TestHulp.Teller(json, "launches"));
            Assert.Matches("\"last_upload\":\"\\d{4}-", File.ReadAllText(json));
        }

        /// <summary>Een eigen AppDomain: Telemetry begint daar zo leeg als bij een nieuwe start van het programma.</summary>
        [Fact]
        public void Telemetrie_BeleidUit_SchrijftEnVerstuurtNiets()
        {
            string profiel = Path.Combine(_map, "start");
            Omgeving("XDG_DATA_HOME", profiel);
            Register(BELEID, "Telemetry", 0);
            // The new domain reuses the current setup information, so it loads the same assemblies
            // but starts with its own static state.
            AppDomain start = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // DoCallBack runs the static StartEnSluit inside the other domain while the server
                // listens. The domain is unloaded even if an assertion fails.
                Assert.Empty(Ontvangen(() => start.DoCallBack(StartEnSluit)));
            }
            finally { AppDomain.Unload(start); }
            // No PDFixer folder in the profile shows that nothing was written either.
            Assert.False(Directory.Exists(Path.Combine(profiel, "PDFixer")));
        }

        private static void StartEnSluit()
        {
            Telemetry.Init();
            Telemetry.Launched();
            Telemetry.UploadOnExit();
        }

        [Theory]
        [InlineData("1", "later")]
        [InlineData(null, "")]
        public void Beoordeling_NaOpslaan_AlleenGevraagdMetForceRating_AntwoordBewaard(string forceer, string stand)
        {
            // A null value removes PDFIXER_FORCE_RATING, and this is the only difference between
            // the two cases.
            Omgeving("PDFIXER_FORCE_RATING", forceer);
            // Een installatie van acht dagen met vijf opslagen, in de proef: alleen het pakket ontbreekt.
            File.WriteAllText(Path.Combine(_map, "profiel", "PDFixer", "telemetry.json"), "{\"install_id\":\"x\",\"install_date\":\""
                + DateTime.UtcNow.AddDays(-8).ToString("o") + "\",\"pdf_saved_total\":5}");
            // Init rereads the telemetry.json written just above.
            Telemetry.Init();
            Register(SLEUTEL, LicenseChecker.W_KEY, null);
            Register(SLEUTEL, LicenseChecker.W_PROEF, DateTime.Today.AddDays(-8).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            bool getoond = false;
            // A WinForms timer ticks on this thread's message loop every 200 ms. While MaybeAsk
            // has its window open, the timer can find it by the localised title and press the
            // later button.
            using (var klok = new Timer { Interval = 200 })
            {
                klok.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Text == Lang.Get("rate_title")).ToList())
                    {
                        getoond = true;
                        f.Controls.OfType<Button>().Single(b => b.Text == Lang.Get("rate_btn_later")).PerformClick();
                    }
                };
                klok.Start();
                StoreRating.MaybeAsk(null);
            }
            // The prompt must appear only when forced. Pressing later stores "later"; without the
            // prompt RatingPromptState stays empty.
            Assert.Equal(forceer != null, getoond);
            Assert.Equal(stand, Settings.Get("Opties", "RatingPromptState", ""));
        }

        [Fact]
        public void F1_ToontDeSneltoetsen_InDeGekozenTaal()
        {
            // Switches Lang to English for this test; Dispose resets it to Dutch.
            Lang.Init("en");
            string titel = null;
            var teksten = new List<string>();
            using (var venster = new ShellForm())
            using (var klok = new Timer { Interval = 200 })
            {
                klok.Tick += (s, e) =>
                {
                    // Each open ShortcutsForm gives up its title and the texts of its top-level
                    // controls, then is closed so that Toets can return.
                    foreach (ShortcutsForm f in Application.OpenForms.OfType<ShortcutsForm>().ToList())
                    {
                        titel = f.Text;
                        teksten.AddRange(f.Controls.Cast<Control>().Select(c => c.Text));
                        f.Close();
                    }
                };
                klok.Start();
                // Toets must report that F1 was handled.
                Assert.True(venster.Toets(Keys.F1));
            }
            Assert.Equal("Keyboard shortcuts", titel);
            Assert.Contains("Previous / next page", teksten);
            Assert.Contains("Close", teksten);
        }

        /// <summary>Het uitgerolde bestand (beleid ProvisionedSettings) wordt één keer toegepast, opnieuw
        /// wanneer het gewijzigd is, en bij elke start met ProvisionedSettingsAlways.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Opstart_PastUitgerolInstellingenbestandToe_EenKeerOfAltijd(bool altijd)
        {
            // The zip holds one sets.txt that defines a letterhead set named Kantoor. Clearing the
            // stamp makes the first start treat the file as new.
            string zip = Path.Combine(_map, "uitgerold.zip");
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var sw = new StreamWriter(z.CreateEntry("sets.txt").Open()))
                sw.Write("[set]\nnaam=Kantoor\n");
            Register(SLEUTEL, "ProvisionedSettingsStamp", null);
            Register(BELEID, "ProvisionedSettings", zip);
            Register(BELEID, "ProvisionedSettingsAlways", altijd ? (object)1 : null);

            // With no arguments VerwerkOpstart must return false and still apply the file.
            Assert.False(SettingsTransfer.VerwerkOpstart(new string[0]));
            Assert.NotNull(LetterheadStore.GetSet("Kantoor"));

            // After the set is deleted, a second start recreates it only when
            // ProvisionedSettingsAlways is 1; otherwise the unchanged file is skipped.
            LetterheadWriter.DeleteSet("Kantoor");
            SettingsTransfer.VerwerkOpstart(new string[0]);
            Assert.Equal(altijd, LetterheadStore.GetSet("Kantoor") != null);

            // Moving the file's write time one minute ahead marks it as changed, so the once-only
            // case applies it again.
            File.SetLastWriteTimeUtc(zip, DateTime.UtcNow.AddMinutes(1));
            SettingsTransfer.VerwerkOpstart(new string[0]);
            Assert.NotNull(LetterheadStore.GetSet("Kantoor"));
        }
    }
}
