/*
 * Loads PDFs that qpdf has encrypted at several strengths, then checks how PDFLibrary handles
 * them. Each test first builds a plain two-page PDF with TestPdf and encrypts it with the user
 * password "gebruiker". The round-trip theory saves the file again. qpdf must then find that it
 * still needs a password and that it passes a check with the same password, and pdftotext must
 * return the text of both pages. Files go into a temporary folder made per test and deleted with
 * its contents in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using TalbeNia;
using Xunit;

namespace PDFixer.Tests
{
    /// <summary>Versleutelde PDF's (door qpdf gemaakt) laden met hun wachtwoord en versleuteld opslaan.</summary>
    public class CryptoTests : IDisposable
    {
        private readonly string _map = Path.Combine(Path.GetTempPath(), "crypto-" + Guid.NewGuid().ToString("N"));

        public CryptoTests() { Directory.CreateDirectory(_map); }
        public void Dispose() { Directory.Delete(_map, true); }

        [Theory]
        [InlineData("40")]
        [InlineData("128 --use-aes=n")]
        [InlineData("128 --use-aes=y")]
        [InlineData("256")]
        public void VersleuteldBestand_LadenEnOpslaan_BlijftVersleuteldMetZelfdeWachtwoord(string sterkte)
        {
            string bron = Versleuteld(sterkte), uit = Path.Combine(_map, "uit.pdf");
            var lib = new PDFLibrary();
            Assert.Equal(1, lib.LoadFromFile(bron, "gebruiker"));
            Assert.Equal(1, lib.SaveToFile(uit));

            // qpdf --requires-password exits with 0 only when the file is encrypted and needs a
            // password to open.
            Assert.Equal(0, TestHulp.Draai("qpdf", "--requires-password \"" + uit + "\"").Item1);
            Assert.Equal(0, TestHulp.Draai("qpdf", "--password=gebruiker --check \"" + uit + "\"").Item1);
            var tekst = TestHulp.Draai("pdftotext", "-upw gebruiker \"" + uit + "\" -");
            Assert.Equal(0, tekst.Item1);
            Assert.Contains("geheime tekst", tekst.Item2);
            Assert.Contains("pagina twee", tekst.Item2);
        }

        [Theory]
        [InlineData("128 --use-aes=n")]
        [InlineData("256")]
        public void OnjuistWachtwoord_LadenMislukt(string sterkte)
        {
            // Only "gebruiker" opens the file, so "fout" must give any result other than 1.
            Assert.NotEqual(1, new PDFLibrary().LoadFromFile(Versleuteld(sterkte), "fout"));
        }

        private string Versleuteld(string sterkte)
        {
            string plat = Path.Combine(_map, "in.pdf"), bron = Path.Combine(_map, "versleuteld.pdf");
            File.WriteAllBytes(plat, TestPdf.Maak("geheime tekst", "pagina twee"));
            // --allow-weak-crypto lets qpdf write the 40-bit and RC4 128-bit variants. The
            // strength is passed unquoted, so extra flags such as --use-aes travel with it.
            var r = TestHulp.Draai("qpdf", "--allow-weak-crypto --encrypt gebruiker eigenaar " + sterkte + " -- \"" + plat + "\" \"" + bron + "\"");
            Assert.True(r.Item1 == 0, r.Item2);
            return bron;
        }
    }
}
