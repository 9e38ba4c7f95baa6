/*
 * Tests export, import, reset and start-up handling of settings together with the letterhead sets.
 * Each test works in a fresh data folder under a temp root. The constructor points XDG_DATA_HOME
 * at folder "a", and Winkel can later switch to an empty folder to act as a second installation.
 * MaakExport builds source files and two sets in the current folder and exports them to a zip.
 * Beschrijf prints the stored sets with file contents in place of paths, so sets in two different
 * folders can be compared by content. Dispose restores the variable and deletes the temp root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace PDFixer.Tests
{
    /// <summary>
    /// SettingsTransfer met de briefpapiersets (LetterheadStore/LetterheadWriter). %LOCALAPPDATA%
    /// wijst naar een tijdelijke map: Mono leest XDG_DATA_HOME bij elke aanroep opnieuw.
    /// </summary>
    public class SettingsTransferTests : IDisposable
    {
        /// <summary>
        /// Unique for each test, because xUnit builds a new instance for every test; all data
        /// folders, source files and zips live under it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "st_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// May be null; Dispose writes it back as is, which removes the variable again when it was
        /// unset before the test.
        /// </summary>
        private readonly string _oudXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public SettingsTransferTests()
        {
            Winkel("a");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oudXdg);
            // Errors while deleting are swallowed, so a file still held open cannot fail a test
            // whose asserts already passed.
            try { Directory.Delete(_root, true); } catch { }
        }

        /// <summary>Een nieuwe, lege %LOCALAPPDATA%.</summary>
        private string Winkel(string naam)
        {
            string d = Path.Combine(_root, naam);
            Directory.CreateDirectory(d);
            // From here on, LocalApplicationData resolves under d, so LocalDir and the letterhead
            // store follow the new folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", d);
            return d;
        }

        private static string LocalDir
        {
            // A property rather than a cached field, so it follows XDG_DATA_HOME after Winkel has
            // switched folders.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PDFixer"); }
        }

        private string Bestand(string rel, string inhoud)
        {
            // Source files sit under "bron", outside every data folder, so they stay reachable
            // after Winkel switches to another folder.
            string pad = Path.Combine(_root, "bron", rel);
            Directory.CreateDirectory(Path.GetDirectoryName(pad));
            File.WriteAllText(pad, inhoud);
            return pad;
        }

        private static LetterheadPaperLayer Laag(int pageOpt, string bereik, string pad, int soort = 0)
        {
            return new LetterheadPaperLayer { PageOpt = pageOpt, PageRange = bereik, File = pad, Soort = soort };
        }

        private static LetterheadCoverItem Omslag(int functie, string pad)
        {
            return new LetterheadCoverItem { Function = functie, File = pad };
        }

        /// <summary>
        /// Twee sets en settings.ini, geëxporteerd: het ene logo.pdf komt drie keer voor, een ander
        /// logo.pdf één keer. metOverslaan: ook een laag van soort 3 en een laag zonder bestand.
        /// </summary>
        private string MaakExport(bool metOverslaan = false)
        {
            // The contents differ in length (AAA, BB, C), so entries can be told apart by content;
            // the two logo.pdf files share a name but live in different folders.
            string logoA = Bestand("a/logo.pdf", "AAA"), logoB = Bestand("b/logo.pdf", "BB"), blad = Bestand("a/blad.pdf", "C");
            Directory.CreateDirectory(LocalDir);
            // A settings.ini with known content, which the import test expects back byte for byte
            // in the new folder.
            File.WriteAllText(Path.Combine(LocalDir, "settings.ini"), "[Opties]\r\nCountry=en\r\n");
            var kantoor = new LetterheadSetEdit { Name = "Kantoor", FrontBack = 1 };
            kantoor.Layers.Add(Laag(0, "", logoA));
            // logoB is met after logoA, so in the export it gets the name "logo (2).pdf", as the
            // export test asserts.
            kantoor.Layers.Add(Laag(2, "2-5", logoB));
            kantoor.Covers.Add(Omslag(1, blad));
            var prive = new LetterheadSetEdit { Name = "Privé", FrontBack = 2 };
            prive.Layers.Add(Laag(1, "", logoA));
            // This is the third use of logoA, now as a cover; the zip must still hold only one
            // copy of it.
            prive.Covers.Add(Omslag(2, logoA));
            if (metOverslaan)
            {
                // A layer of kind 3 and a path that does not exist; both are expected to be left
                // out of sets.txt.
                kantoor.Layers.Add(Laag(1, "", logoB, soort: 3));
                prive.Layers.Add(Laag(1, "", Path.Combine(_root, "weg.pdf")));
            }
            LetterheadWriter.SaveSet(kantoor, "");
            LetterheadWriter.SaveSet(prive, "");

            string zip = Path.Combine(_root, "export.zip");
            // Export reads the sets and settings.ini from the current data folder, so it must run
            // before any switch to another folder.
            SettingsTransfer.Export(zip);
            return zip;
        }

        /// <summary>De sets als tekst, met de inhoud van hun bestanden in plaats van het pad.</summary>
        private static string Beschrijf()
        {
            var sb = new StringBuilder();
            // Sets are listed in the order GetSetNames returns, so two descriptions only match if
            // that order is the same after import.
            foreach (string naam in LetterheadStore.GetSetNames())
            {
                LetterheadSet set = LetterheadStore.GetSet(naam);
                sb.Append(set.Name + " " + set.FrontBack + ":");
                foreach (LetterheadOverlay l in set.Overlays)
                    sb.Append(" laag " + l.Soort + "/" + l.PageOpt + "/" + l.PageRange + "/" + File.ReadAllText(l.File));
                foreach (LetterheadCover c in set.Covers)
                    sb.Append(" omslag " + c.Function + "/" + File.ReadAllText(c.File));
                sb.Append("\n");
            }
            return sb.ToString();
        }

        [Fact]
        public void Export_NeemtElkBestandEenKeerMee_MetEigenNaamBijGelijkeNamen()
        {
            string zip = MaakExport(metOverslaan: true);

            using (ZipArchive z = ZipFile.OpenRead(zip))
            {
                // Five references (logoA three times, logoB once, blad once) give three library
                // files. The ordinal sort puts "logo (2).pdf" before "logo.pdf", because a space
                // sorts before '.'.
                Assert.Equal(new[] { "bibliotheek/blad.pdf", "bibliotheek/logo (2).pdf", "bibliotheek/logo.pdf", "sets.txt", "settings.ini" },
                    z.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
                string sets = new StreamReader(z.GetEntry("sets.txt").Open()).ReadToEnd();
                // Alleen papierlagen (soort 0) met een bestaand bestand gaan mee.
                Assert.Equal(
                    "[set]\r\nnaam=Kantoor\r\nplaatsing=1\r\nlaag=0||bibliotheek/logo.pdf\r\nlaag=2|2-5|bibliotheek/logo (2).pdf\r\nomslag=1|bibliotheek/blad.pdf\r\n" +
                    "[set]\r\nnaam=Privé\r\nplaatsing=2\r\nlaag=1||bibliotheek/logo.pdf\r\nomslag=2|bibliotheek/logo.pdf\r\n",
                    sets.Replace(Environment.NewLine, "\r\n"));
                // "BB" shows that the suffixed entry holds the second folder's file and not
                // another copy of logoA.
                Assert.Equal("BB", new StreamReader(z.GetEntry("bibliotheek/logo (2).pdf").Open()).ReadToEnd());
            }
        }

        [Fact]
        public void Import_InLegeWinkel_GeeftDezelfdeSets_NogmaalsGeenDubbele()
        {
            string zip = MaakExport();
            string verwacht = Beschrijf();

            // An empty folder "b" acts as the second installation; the zip and the source files
            // stay where they are under the root.
            Winkel("b");
            // Een ander bestand met dezelfde naam staat al in de bibliotheek: dat blijft.
            Directory.CreateDirectory(LetterheadImport.LibraryDir);
            File.WriteAllText(Path.Combine(LetterheadImport.LibraryDir, "blad.pdf"), "anders");
            // A blad.pdf with other content already sits in the library, so import must not
            // overwrite it and has to store the imported cover under another name.
            SettingsTransfer.Import(zip);

            Assert.Equal(verwacht, Beschrijf());
            Assert.Equal("[Opties]\r\nCountry=en\r\n", File.ReadAllText(Path.Combine(LocalDir, "settings.ini")));
            Assert.Equal("anders", File.ReadAllText(Path.Combine(LetterheadImport.LibraryDir, "blad.pdf")));
            int bestanden = Directory.GetFiles(LetterheadImport.LibraryDir).Length;
            // Four files: the existing blad.pdf stays beside the three files from the zip.
            Assert.Equal(4, bestanden);

            // A second import of the same zip must reuse the files already present, giving the
            // same sets and the same file count.
            SettingsTransfer.Import(zip);
            Assert.Equal(verwacht, Beschrijf());
            Assert.Equal(bestanden, Directory.GetFiles(LetterheadImport.LibraryDir).Length);
        }

        [Fact]
        public void Import_BijHonderdSets_SlaatNieuweOver_VervangtBestaande()
        {
            // Fills the store to 100 sets, named "set 000" to "set 099".
            for (int i = 0; i < 100; i++)
                LetterheadWriter.SaveSet(new LetterheadSetEdit { Name = "set " + i.ToString("000") }, "");
            // Lines end in a bare \n, and the zip holds only sets.txt, with no library files or
            // settings.ini.
            string zip = Zip("[set]\nnaam=nieuw\n[set]\nnaam=set 005\nplaatsing=2\n");

            SettingsTransfer.Import(zip);

            // At the limit, the new name is skipped but the existing "set 005" is still replaced.
            // The count stays 100, and plaatsing=2 becomes FrontBack 2.
            Assert.Equal(100, LetterheadStore.GetSetNames().Count);
            Assert.Null(LetterheadStore.GetSet("nieuw"));
            Assert.Equal(2, LetterheadStore.GetSet("set 005").FrontBack);
            Assert.Contains("maximum van 100 sets", File.ReadAllText(Path.Combine(LocalDir, "import.log")));
        }

        private string Zip(string sets)
        {
            string zip = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".zip");
            // The writer is disposed before the archive, so the entry is flushed before the zip is
            // closed.
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (StreamWriter sw = new StreamWriter(z.CreateEntry("sets.txt").Open()))
                sw.Write(sets);
            return zip;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Reset_VerwijdertSetsAlleenAlsGevraagd(bool ookSets)
        {
            LetterheadWriter.SaveSet(new LetterheadSetEdit { Name = "Kantoor" }, "");
            Directory.CreateDirectory(LocalDir);
            File.WriteAllText(Path.Combine(LocalDir, "settings.ini"), "[Opties]\r\n");
            // Reset wist ook waarden in HKCU\Software\Evriza PDFixer: die van deze machine terugzetten.
            var bewaard = new Dictionary<string, object>();
            // Reset clears the current user's values under this key, so they are saved first; a
            // missing key gives null and nothing is saved.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Evriza PDFixer"))
                if (k != null)
                    foreach (string n in k.GetValueNames()) bewaard[n] = k.GetValue(n);
            try
            {
                // The try/finally puts the saved values back even when Reset throws; values are
                // only written back when there were any.
                SettingsTransfer.Reset(ookSets);
            }
            finally
            {
                if (bewaard.Count > 0)
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\Evriza PDFixer"))
                        foreach (var w in bewaard) k.SetValue(w.Key, w.Value);
            }

            Assert.False(File.Exists(Path.Combine(LocalDir, "settings.ini")));
            // settings.ini is gone in both cases; the one saved set survives only when ookSets is
            // false.
            Assert.Equal(ookSets ? 0 : 1, LetterheadStore.GetSetNames().Count);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Opstart_PastKlaargezetteImportToe(bool echteZip)
        {
            // In the false case the file is plain text with a .zip name, so opening it as an
            // archive fails.
            string zip = echteZip ? Zip("[set]\nnaam=Kantoor\n") : Bestand("kapot.zip", "geen zip");
            // Queues the zip for the next start; the assert below expects a settings.import file
            // in LocalDir to hold the queued import.
            SettingsTransfer.ZetImportKlaar(zip);

            // With no arguments, VerwerkOpstart returns false in both cases, whether the queued
            // import worked or not.
            Assert.False(SettingsTransfer.VerwerkOpstart(new string[0]));

            // The queue file is removed after success and after failure alike, so a broken zip is
            // not tried again at every start.
            Assert.False(File.Exists(Path.Combine(LocalDir, "settings.import")));
            Assert.Equal(echteZip, LetterheadStore.GetSet("Kantoor") != null);
            Assert.Contains(echteZip ? "klaargezette import toegepast" : "klaargezette import mislukt",
                File.ReadAllText(Path.Combine(LocalDir, "import.log")));
        }

        /// <summary>/import= stopt het programma met 0 of 1: daarom in een eigen proces.</summary>
        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 1)]
        public void ImportArgument_EindigtMetCode(bool echteZip, int code)
        {
            // MaakExport writes in folder "a"; Winkel then moves both this process and the child
            // to the empty folder "b".
            string zip = echteZip ? MaakExport() : Bestand("kapot.zip", "geen zip");
            string xdg = Winkel("b");
            // The assembly that holds SettingsTransfer is started under mono with the /import=
            // argument, because that argument ends the process with an exit code.
            var psi = new ProcessStartInfo("mono", "\"" + typeof(SettingsTransfer).Assembly.Location + "\" \"/import=" + zip + "\"")
            { UseShellExecute = false };
            // The child reads folder "b" from its own environment. This process points there too,
            // so the log and the sets checked below are the child's.
            psi.EnvironmentVariables["XDG_DATA_HOME"] = xdg;
            using (Process p = Process.Start(psi))
            {
                // WaitForExit returns false if the child is still running after 60 seconds.
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(code, p.ExitCode);
            }
            Assert.Contains(echteZip ? "geslaagd" : "mislukt", File.ReadAllText(Path.Combine(LocalDir, "import.log")));
            // After success there are the two sets from MaakExport; after failure the empty folder
            // "b" stays empty.
            Assert.Equal(echteZip ? 2 : 0, LetterheadStore.GetSetNames().Count);
        }
    }
}
