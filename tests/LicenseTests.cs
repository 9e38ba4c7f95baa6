/*
 * Checks LicenseChecker's status rules against a local StubServer that refuses every key, using a
 * fresh port and temporary folder per test. The constructor saves and then deletes each licence
 * value listed in Namen. It also saves the BuyButton policy and PDFIXER_LICENSE_URL, and points
 * that URL at the local port. Dispose restores all of them and deletes values that did not exist
 * before. Trial days come from the first-day date in W_PROEF, and tests that never start the
 * server see it as unreachable.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PDFixer.Tests
{
    /// <summary>
    /// De statusregels van LicenseChecker tegen de stand-in van de licentieserver (weigert alles).
    /// De registerwaarden die de licentie gebruikt worden bewaard en na elke test teruggezet.
    /// </summary>
    public class LicenseTests : IDisposable
    {
        const string SLEUTEL = "Software\\Evriza PDFixer", BELEID = "Software\\Policies\\Evriza PDFixer";
        /// <summary>
        /// Every registry value the licence reads; _voor keeps their prior values at the same
        /// index.
        /// </summary>
        static readonly string[] Namen = { LicenseChecker.W_KEY, LicenseChecker.W_STATUS, LicenseChecker.W_EXPIRY,
            LicenseChecker.W_CHANNEL, LicenseChecker.W_OFFER, LicenseChecker.W_CHECKED, LicenseChecker.W_PROEF };
        readonly object[] _voor;
        readonly object _buyVoor;
        readonly string _urlVoor = Environment.GetEnvironmentVariable("PDFIXER_LICENSE_URL");
        readonly string _root = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
        readonly int _poort;

        public LicenseTests()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SLEUTEL))
            {
                // Values are read before deletion, so each test starts as a new installation with
                // no key and no trial date.
                _voor = Namen.Select(n => k.GetValue(n)).ToArray();
                foreach (string n in Namen) k.DeleteValue(n, false);
            }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(BELEID)) _buyVoor = k.GetValue("BuyButton");
            _poort = TestHulp.VrijePoort();
            Directory.CreateDirectory(_root);
            // The URL must name _poort before any test runs, because the server is started on that
            // port only inside some tests.
            Environment.SetEnvironmentVariable("PDFIXER_LICENSE_URL", "http://127.0.0.1:" + _poort + "/licence/");
        }

        public void Dispose()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SLEUTEL))
                for (int i = 0; i < Namen.Length; i++)
                    if (_voor[i] == null) k.DeleteValue(Namen[i], false); else k.SetValue(Namen[i], _voor[i]);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(BELEID))
                if (_buyVoor == null) k.DeleteValue("BuyButton", false); else k.SetValue("BuyButton", _buyVoor);
            Environment.SetEnvironmentVariable("PDFIXER_LICENSE_URL", _urlVoor);
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Writes the first trial day as yyyy-MM-dd, dagenTerug days before today. For example, 3
        /// gives 3 days used and 11 left of 14.
        /// </summary>
        static void ZetEersteDag(int dagenTerug)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SLEUTEL))
                k.SetValue(LicenseChecker.W_PROEF, DateTime.Today.AddDays(-dagenTerug).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Licentievenster_NieuweInstallatie_Proef14Dagen_KoopknopVolgensBeleid(bool kopen)
        {
            // BuyButton is written as a DWord, 1 or 0, and decides whether a visible buy button
            // exists.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(BELEID)) k.SetValue("BuyButton", kopen ? 1 : 0, RegistryValueKind.DWord);
            Lang.Init("nl");
            using (var f = new LicenseForm())
            {
                f.Show();
                // With no W_PROEF value, the status must be Trial with 14 days left and silent
                // saving allowed.
                Assert.Equal(LicenseChecker.Status.Trial, LicenseChecker.CurrentStatus);
                Assert.Equal(14, LicenseChecker.TrialDaysLeft);
                // The first child of the form's first control holds the status text, which must
                // mention the 14 days.
                Assert.Contains("14", f.Controls[0].Controls[0].Text);
                Assert.Equal(kopen, f.Controls.OfType<Button>().Any(b => b.Visible && b.Text == Lang.Get("lic_form_buy")));
                Assert.DoesNotContain(f.Controls.OfType<Button>(), b => b.Visible && b.Text == Lang.Get("lic_form_retry"));
                Assert.True(LicentiePoort.MagOpslaanStil());
                f.Close();
            }
        }

        [Theory]
        [InlineData(13, true, 1)]
        [InlineData(14, false, 0)]
        public void Proefperiode_LooptVeertienDagenVanafDeEersteDag(int dagenTerug, bool proef, int over)
        {
            ZetEersteDag(dagenTerug);
            Assert.Equal(proef ? LicenseChecker.Status.Trial : LicenseChecker.Status.TrialExpired, LicenseChecker.CurrentStatus);
            Assert.Equal(over, LicenseChecker.TrialDaysLeft);
            Assert.Equal(dagenTerug, LicenseChecker.TrialDaysUsed);
            Assert.Equal(proef, LicentiePoort.MagOpslaanStil());
        }

        [Fact]
        public void Activeren_StandInWeigert_Invalid_DeactiverenGeeftProefTerug()
        {
            ZetEersteDag(3);
            using (StubServer.Server.Start(_poort, _root))
            {
                // A refused activation still stores the key. It sets Invalid, keeps the server's
                // message, leaves the expiry at MinValue and blocks silent saving.
                Assert.Equal(LicenseChecker.Status.Invalid, LicenseChecker.Activate("PFX-ABCDE-12345-FGHIJ"));
                Assert.Equal(LicenseChecker.Status.Invalid, LicenseChecker.CurrentStatus);
                Assert.Equal("PFX-ABCDE-12345-FGHIJ", LicenseChecker.StoredKey);
                Assert.Contains("refused by stand-in", LicenseChecker.LaatsteServerfout);
                Assert.Equal(DateTime.MinValue, LicenseChecker.LicenseExpiry);
                Assert.False(LicentiePoort.MagOpslaanStil());
                Assert.Null(LicenseChecker.FetchInfo("PFX-ABCDE-12345-FGHIJ"));

                // Deactivate reports false against the refusing server, yet afterwards the stored
                // key is empty and the status falls back to Trial with 11 of 14 days left.
                Assert.False(LicenseChecker.Deactivate());
            }
            Assert.Equal("", LicenseChecker.StoredKey);
            Assert.Equal(LicenseChecker.Status.Trial, LicenseChecker.CurrentStatus);
            Assert.Equal(11, LicenseChecker.TrialDaysLeft);
        }

        [Fact]
        public void Activeren_ServerOnbereikbaar_Offline_OpnieuwProberenVraagtDeServer()
        {
            // Nothing listens on the port, so Activate and Check give Offline, FetchInfo gives
            // null, and a non-empty error message is kept.
            Assert.Equal(LicenseChecker.Status.Offline, LicenseChecker.Activate("PFX-ABCDE-12345-FGHIJ"));
            Assert.False(string.IsNullOrEmpty(LicenseChecker.LaatsteServerfout));
            Assert.Equal(LicenseChecker.Status.Offline, LicenseChecker.CurrentStatus);
            Assert.False(LicentiePoort.MagOpslaanStil());
            Assert.Null(LicenseChecker.FetchInfo("PFX-ABCDE-12345-FGHIJ"));
            Assert.Equal(LicenseChecker.Status.Offline, LicenseChecker.Check());

            // Once the server listens, Check reaches it, and the refusal replaces the stored
            // Offline status with Invalid.
            using (StubServer.Server.Start(_poort, _root))
                Assert.Equal(LicenseChecker.Status.Invalid, LicenseChecker.Check());
            Assert.Equal(LicenseChecker.Status.Invalid, LicenseChecker.CurrentStatus);
        }
    }
}
