/*
 * Signs generated PDFs and checks the results. SigningFixture makes the test certificates and
 * starts a local timestamp and CRL server on a fixed port, sharing one temp folder. All tests in
 * the class share the fixture. Each test signs with PadesSigner and reads the result back with
 * OndertekeningScan. Some also check the file with the external pdfsig and pdfinfo tools or render
 * it. The tests cover timestamps, tampering, a second signature, LTV data, signatures in another
 * encoding, a visible signature and the failure paths.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using TalbeNia;
using TalbeNia.Cos;
using TalbeNia.Signing;
using Xunit;

namespace PDFixer.Tests
{
    /// <summary>De stand-in-server (TSA en CRL's) op een eigen poort met een tijdelijke map, en de testcertificaten.</summary>
    public sealed class SigningFixture : IDisposable
    {
        /// <summary>
        /// A fixed port, passed both to TestCerts.Maak and to the server.
        /// </summary>
        public const int Poort = 8796;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "signing-" + Guid.NewGuid().ToString("N"));
        internal readonly TestCerts Certs;
        private readonly IDisposable _server;

        public SigningFixture()
        {
            Certs = TestCerts.Maak(Poort, Root);
            _server = StubServer.Server.Start(Poort, Root);
        }

        public void Dispose()
        {
            _server.Dispose();
            // Deleting Root removes the certificates and server files together.
            Directory.Delete(Root, true);
        }
    }

    /// <summary>Ondertekenen (PadesSigner), LTV (LtvExtender) en nazien (OndertekeningScan).</summary>
    public class SigningTests : IClassFixture<SigningFixture>, IDisposable
    {
        private readonly SigningFixture _f;
        private readonly string _map = Path.Combine(Path.GetTempPath(), "signtest-" + Guid.NewGuid().ToString("N"));

        public SigningTests(SigningFixture f) { _f = f; Directory.CreateDirectory(_map); }
        public void Dispose() { Directory.Delete(_map, true); }

        private SignOptions Opties(bool pades = true)
        {
            // The TSA URL uses the fixture's port; tests that need no timestamp set Timestamp to
            // false.
            return new SignOptions { Pades = pades, Reason = "Akkoord", TsaUrl = "http://127.0.0.1:" + SigningFixture.Poort + "/" };
        }

        private OndertekeningInfo Onderzoek(byte[] pdf)
        {
            string pad = Path.Combine(_map, Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(pad, pdf);
            return OndertekeningScan.Onderzoek(pad);
        }

        [Theory]
        [InlineData(true, "ETSI.CAdES.detached")]
        [InlineData(false, "adbe.pkcs7.detached")]
        public void MetTijdstempel_Ondertekend_IntactEnGeldigVolgensPdfsig(bool pades, string subFilter)
        {
            byte[] pdf = TestPdf.Maak("te ondertekenen");
            byte[] getekend = PadesSigner.Sign(pdf, _f.Certs.Gekwalificeerd, Opties(pades));

            // The signature is appended as an update, so the signed file starts with the original
            // bytes unchanged.
            Assert.Equal(pdf, getekend.Take(pdf.Length).ToArray());
            OndertekeningInfo info = Onderzoek(getekend);
            Assert.Equal(1, info.Aantal);
            Assert.True(info.Intact);
            Assert.True(info.Tijdstempel);
            Assert.Equal("Q Ondertekenaar", info.Ondertekenaar);
            Assert.Equal("Akkoord", info.Reden);
            Assert.Equal("SHA-256", info.Algoritme);

            string pad = Path.Combine(_map, "getekend.pdf");
            File.WriteAllBytes(pad, getekend);
            // pdfsig must be on the PATH. Standard output is read fully before WaitForExit, so a
            // full pipe cannot block the child.
            var p = Process.Start(new ProcessStartInfo("pdfsig", "\"" + pad + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string uit = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Contains("Signature is Valid", uit);
            Assert.Contains(subFilter, uit);
        }

        [Fact]
        public void EenByteGewijzigdInBereik_NietIntact()
        {
            var opties = Opties();
            opties.Timestamp = false;
            byte[] getekend = PadesSigner.Sign(TestPdf.Maak("x"), _f.Certs.Gewoon, opties);
            getekend[11] ^= 1;   // in de binaire commentaarregel na %PDF-1.7: ondertekend, maar het bestand blijft leesbaar
            OndertekeningInfo info = Onderzoek(getekend);
            Assert.Equal(1, info.Aantal);
            // One flipped bit inside the signed byte range is enough to fail the check, while the
            // count stays 1.
            Assert.False(info.Intact);
        }

        [Fact]
        public void NogmaalsOndertekend_TweeHandtekeningen_LaatsteIntact()
        {
            var opties = Opties();
            opties.Timestamp = false;
            byte[] een = PadesSigner.Sign(TestPdf.Maak("x"), _f.Certs.Gewoon, opties);
            // Signing the signed file adds a second signature; the latest, by the qualified
            // certificate, is the one reported.
            byte[] twee = PadesSigner.Sign(een, _f.Certs.Gekwalificeerd, opties);

            OndertekeningInfo info = Onderzoek(twee);
            Assert.Equal(2, info.Aantal);
            Assert.True(info.Intact);
            Assert.Equal("Q Ondertekenaar", info.Ondertekenaar);
        }

        [Fact]
        public void Ltv_DssMetCertificatenEnCrlVanDeServer_HandtekeningBlijftIntact()
        {
            byte[] getekend = PadesSigner.Sign(TestPdf.Maak("x"), _f.Certs.Gekwalificeerd, Opties());
            byte[] lt = LtvExtender.AddValidationInfo(getekend);

            PdfDocument doc = PdfDocument.Load(lt);
            PdfDict dss = (PdfDict)doc.Resolve(doc.Catalog.Get("DSS"));
            Assert.Equal(2, ((PdfArray)dss.Get("Certs")).Count);   // ondertekenaar en TSA
            PdfArray crls = (PdfArray)dss.Get("CRLs");
            Assert.Single(crls.Items);
            // Resolve follows the indirect reference to the CRL stream.
            PdfStream crl = (PdfStream)doc.Resolve(crls[0]);
            // The stream is stored compressed; once inflated it must equal the CRL the fixture
            // made.
            Assert.Equal(_f.Certs.Crl, Zlib.Inflate(crl.Raw));
            Assert.True(Onderzoek(lt).Intact);
            // De nieuwste trailer houdt /Info van de vorige (§7.5.6), na ondertekenen en na LTV.
            foreach (byte[] uitvoer in new[] { getekend, lt })
            {
                string pad = Path.Combine(_map, Guid.NewGuid().ToString("N") + ".pdf");
                File.WriteAllBytes(pad, uitvoer);
                // Every trailer must keep /Info, so pdfinfo still reports the title after both
                // updates.
                Assert.Matches("Title: +Proef", TestHulp.Draai("pdfinfo", "\"" + pad + "\"").Item2);
            }
        }

        /// <summary>Zoals andere tekenaars het schrijven: de CMS in BER met onbepaalde lengte (0x80), en
        /// /Contents vóór /ByteRange in het handtekeningwoordenboek.</summary>
        [Fact]
        public void Ltv_BerZonderLengteEnContentsVoorByteRange_HandtekeningGevonden()
        {
            byte[] getekend = PadesSigner.Sign(TestPdf.Maak("x"), _f.Certs.Gekwalificeerd, Opties());
            string s = PdfText.Latin1.GetString(getekend);
            // br is the last /ByteRange, belonging to the newest signature; h0 to h1 is the hex
            // between < and > of the /Contents after it.
            int br = s.LastIndexOf("/ByteRange"), c0 = s.IndexOf("/Contents", br), h0 = s.IndexOf('<', c0) + 1, h1 = s.IndexOf('>', h0);
            // Hex to bytes. The zero padding comes along, but Asn1InputStream reads only the first
            // object.
            byte[] der = Enumerable.Range(0, (h1 - h0) / 2).Select(i => Convert.ToByte(s.Substring(h0 + 2 * i, 2), 16)).ToArray();
            var ci = Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(new Asn1InputStream(der).ReadObject());
            // Re-encoded as BER with indefinite length, which the next assert checks through the
            // length byte 0x80.
            byte[] ber = new BerSequence(ci.ContentType, new BerTaggedObject(0, ci.Content)).GetEncoded(Asn1Encodable.Ber);
            Assert.Equal(0x80, ber[1]);
            // Padded with '0' to the old hex length, so the byte range offsets still fit.
            s = s.Substring(0, h0) + BitConverter.ToString(ber).Replace("-", "").PadRight(h1 - h0, '0') + s.Substring(h1);
            Assert.True(Onderzoek(PdfText.Latin1.GetBytes(s)).Intact);

            // b1 is the closing ] of the ByteRange array.
            int b1 = s.IndexOf(']', br);
            // Moves "/Contents <…>" ahead of "/ByteRange […]" by swapping the two texts; the test
            // then only checks that LTV still finds both certificates.
            s = s.Substring(0, br) + s.Substring(c0, h1 + 1 - c0) + " " + s.Substring(br, b1 + 1 - br) + s.Substring(h1 + 1);
            PdfDocument doc = PdfDocument.Load(LtvExtender.AddValidationInfo(PdfText.Latin1.GetBytes(s)));
            PdfDict dss = (PdfDict)doc.Resolve(doc.Catalog.Get("DSS"));
            Assert.Equal(2, ((PdfArray)dss.Get("Certs")).Count);
        }

        [Fact]
        public void ZichtbareHandtekening_BeeldInDeRechthoek()
        {
            byte[] png = TestPdf.Png(40, 20, Color.Red);
            var opties = Opties();
            opties.Timestamp = false;
            // The rectangle in PDF points: x from 100 to 300, y from 100 to 200.
            opties.VisibleRect = new double[] { 100, 100, 300, 200 };
            opties.VisibleImage = png;
            byte[] getekend = PadesSigner.Sign(TestPdf.Maak("x"), _f.Certs.Gewoon, opties);

            Assert.True(Onderzoek(getekend).Intact);
            // Rendered at 72 dpi, so one pixel equals one point.
            using (Bitmap pagina = PdfiumRenderer.RenderPage(getekend, 1, 72))
            {
                // Row 792 − y turns PDF's bottom-up y into top-down bitmap rows for a 792-point
                // page. At x 200, y 150 lies inside the rectangle and y 250 above it.
                Color binnen = pagina.GetPixel(200, 792 - 150), buiten = pagina.GetPixel(200, 792 - 250);
                Assert.Equal(Color.Red.ToArgb(), binnen.ToArgb());
                Assert.Equal(Color.White.ToArgb(), buiten.ToArgb());
            }
        }

        [Fact]
        public void FoutPaden_ZonderSleutelOfTsaOfRuimte()
        {
            byte[] pdf = TestPdf.Maak("x");
            // Built from the raw certificate bytes only, so it carries no private key.
            var zonderSleutel = new X509Certificate2(_f.Certs.Gewoon.RawData);
            var ex = Assert.Throws<CryptographicException>(() => PadesSigner.Sign(pdf, zonderSleutel, Opties()));
            Assert.Contains("Key does not exist", ex.Message);   // SignTestForm: "De USB-token is niet gevonden."

            var geenTsa = Opties();
            geenTsa.TsaUrl = "http://127.0.0.1:9/";
            // The TSA URL points at port 9 on localhost, where the test expects the timestamp
            // request to fail with a WebException.
            Assert.Throws<WebException>(() => PadesSigner.Sign(pdf, _f.Certs.Gewoon, geenTsa));

            var krap = Opties();
            // 500 bytes of reserved room is too small for the signature, so PdfException is
            // expected.
            krap.EstimatedSize = 500;
            Assert.Throws<PdfException>(() => PadesSigner.Sign(pdf, _f.Certs.Gewoon, krap));
        }

        [Fact]
        public void IsQualified_AlleenMetQcCompliance()
        {
            Assert.True(CertStore.IsQualified(_f.Certs.Gekwalificeerd));
            // The plain certificate must not count as qualified.
            Assert.False(CertStore.IsQualified(_f.Certs.Gewoon));
        }
    }
}
