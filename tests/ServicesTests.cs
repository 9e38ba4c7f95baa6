using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PDFixer.Tests
{
    /// <summary>Settings (settings.ini), RegConfig (beleid in het register) en Lang (teksttabellen).
    /// LOCALAPPDATA volgt onder Mono XDG_DATA_HOME: die wijst hier naar een tijdelijke map.</summary>
    public class ServicesTests : IDisposable
    {
        private const string BELEID = "Software\\Policies\\Evriza PDFixer";
        private readonly string _map = Path.Combine(Path.GetTempPath(), "services-" + Guid.NewGuid().ToString("N"));
        private readonly string _xdgVoor = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _naam = "TestWaarde" + Guid.NewGuid().ToString("N");
        private string Ini { get { return Path.Combine(_map, "PDFixer", "settings.ini"); } }

        public ServicesTests()
        {
            Directory.CreateDirectory(_map);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _map);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdgVoor);
            bool leeg = false;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(BELEID, true))
                if (k != null) { k.DeleteValue(_naam, false); leeg = k.ValueCount == 0 && k.SubKeyCount == 0; }
            if (leeg) Registry.CurrentUser.DeleteSubKey(BELEID, false);
            Lang.Init("nl");
            Directory.Delete(_map, true);
        }

        [Fact]
        public void Settings_SchrijvenEnLezen_PerSectieInSettingsIni()
        {
            Settings.Set("Opties", "Country", "de");
            Settings.Set("UI", "Shell", "1");
            Settings.Set("Opties", "RatingPromptState", "later");
            Settings.Set("Opties", "Country", "fr");

            Assert.Equal("fr", Settings.Get("Opties", "Country", "?"));
            Assert.Equal("later", Settings.Get("Opties", "RatingPromptState", "?"));
            Assert.Equal("1", Settings.Get("UI", "Shell", "2"));
            Assert.Equal("?", Settings.Get("UI", "Country", "?"));
            Assert.Equal("0", Settings.Get("Opslaan", "Pdf20Brotli", "0"));
            string tekst = File.ReadAllText(Ini);
            Assert.Equal(1, tekst.Split(new[] { "Country=" }, StringSplitOptions.None).Length - 1);
            Assert.Equal(1, tekst.Split(new[] { "[Opties]" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void Settings_BestaandBestand_NieuweSleutelInZijnSectieRestBlijft()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Ini));
            File.WriteAllText(Ini, "; uit een export\r\n[Opties]\r\nCountry = en\r\n\r\n[UI]\r\nShell=1\r\n");

            Settings.Set("Opties", "RatingPromptDate", "2024-01-01");

            Assert.Equal("en", Settings.Get("opties", "country", "?"));
            Assert.Equal("2024-01-01", Settings.Get("Opties", "RatingPromptDate", "?"));
            Assert.Equal("1", Settings.Get("UI", "Shell", "2"));
            Assert.Equal(new[] { "; uit een export", "[Opties]", "Country = en", "RatingPromptDate=2024-01-01", "", "[UI]", "Shell=1" },
                File.ReadAllLines(Ini));
        }

        [Theory]
        [InlineData(null, true, true)]
        [InlineData(0, true, false)]
        [InlineData("0", true, false)]
        [InlineData("1", false, true)]
        [InlineData("ja", true, true)]
        public void RegConfig_Schakelaar_DwordOfTekst_AndersStandaard(object waarde, bool standaard, bool verwacht)
        {
            if (waarde != null)
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(BELEID))
                    k.SetValue(_naam, waarde, waarde is int ? RegistryValueKind.DWord : RegistryValueKind.String);

            Assert.Equal(verwacht, RegConfig.ReadSwitch(_naam, standaard));
        }

        [Fact]
        public void RegConfig_Tekst_NullZonderWaarde()
        {
            Assert.Null(RegConfig.ReadString(_naam));
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(BELEID))
                k.SetValue(_naam, "C:\\uitrol\\instellingen.zip");
            Assert.Equal("C:\\uitrol\\instellingen.zip", RegConfig.ReadString(_naam));
        }

        [Fact]
        public void Lang_Tabel_OnbekendeSleutelNullEnRegeleindeUitTabel()
        {
            Lang.Init("en");

            Assert.Equal("en", Lang.ActiveLang);
            Assert.Equal("Keyboard shortcuts", Lang.Get("sc_title"));
            Assert.Contains("\n{0}", Lang.Get("set_export_done"));
            Assert.Null(Lang.Get("geen_bestaande_sleutel"));
        }

        [Fact]
        public void Lang_OntbrekendeTabel_OveralNull()
        {
            Lang.Init("xx");

            Assert.Equal("xx", Lang.ActiveLang);
            Assert.Null(Lang.Get("sc_title"));
        }

        [Fact]
        public void Lang_StarttaalUitInstellingen()
        {
            Settings.Set("Opties", "Country", "de");

            Lang.Init(null);

            Assert.Equal("de", Lang.ActiveLang);
            Assert.Equal("Tastenkürzel", Lang.Get("sc_title"));
        }
    }
}
