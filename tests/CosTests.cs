/*
 * Tests the COS layer of TalbeNia against the external qpdf tool. Each test builds a small PDF
 * with TestPdf.Maak, often has qpdf rewrite, linearize or encrypt it, loads it with
 * PdfDocument.Load and compares the page texts that Teksten reads from the decoded content. Files
 * written back by PdfWriter, IncrementalWriter or PDFLibrary are checked with qpdf --check and by
 * loading them again. Each test works in its own temporary folder, which the constructor creates
 * and Dispose deletes with its contents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TalbeNia;
using TalbeNia.Cos;
using TalbeNia.Signing;
using Xunit;

namespace PDFixer.Tests
{
    /// <summary>Het Cos-niveau: PdfDocument.Load, PdfWriter, IncrementalWriter, Filters en PDFLibrary.</summary>
    public class CosTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder, and the
        /// Guid keeps repeated or parallel runs apart.
        /// </summary>
        private readonly string _map = Path.Combine(Path.GetTempPath(), "cos-" + Guid.NewGuid().ToString("N"));

        public CosTests() { Directory.CreateDirectory(_map); }
        public void Dispose() { Directory.Delete(_map, true); }

        [Theory]
        [InlineData("--qdf", "\nxref\n")]                                  // klassieke tabel, indirecte /Length
        [InlineData("--object-streams=generate", "/Predictor 12")]       // xref-stream met PNG-voorspeller, objectstreams
        [InlineData("--linearize", "/Prev")]                             // twee secties via /Prev
        public void QpdfBestand_LadenEnHerschrijven_GeeftZelfdePaginas(string opties, string kenmerk)
        {
            string bron = Qpdf(opties, TestPdf.Maak("een", "twee", "drie"));
            // Confirms that qpdf really produced the structure this case is meant to exercise
            // before PdfDocument reads it.
            Assert.Contains(kenmerk, PdfText.Latin1.GetString(File.ReadAllBytes(bron)));

            PdfDocument doc = PdfDocument.Load(File.ReadAllBytes(bron));
            Assert.Equal(new[] { "een", "twee", "drie" }, Teksten(doc));
            foreach (PdfObject o in doc.Objects.Values)
                Assert.False(o is PdfStream && ((PdfStream)o).Dict.Get("Type") is PdfName t && (t.Value == "XRef" || t.Value == "ObjStm"));
            // Ook de nummers van xref- en objectstreams blijven bezet (LtvExtender nummert erboven).
            Assert.Equal(((PdfNumber)doc.Trailer.Get("Size")).Value - 1, doc.Objects.Keys.Max());

            // By PDF syntax, a bare end-of-line inside a literal string reads back as a line feed.
            // Unless the writer escapes the CR or writes the string in hex, the last assertion
            // would see a line feed instead of a\rb.
            doc.Catalog.Set("Lang", new PdfString(PdfText.Latin1.GetBytes("a\rb"), false));   // een CR in een letterlijke string
            string uit = Pad("uit.pdf");
            File.WriteAllBytes(uit, PdfWriter.Write(doc.Objects, doc.Gens, doc.Trailer));
            Assert.Equal(0, TestHulp.Draai("qpdf", "--check \"" + uit + "\"").Item1);
            PdfDocument terug = PdfDocument.Load(File.ReadAllBytes(uit));
            Assert.Equal(new[] { "een", "twee", "drie" }, Teksten(terug));
            Assert.Equal("a\rb", PdfText.Latin1.GetString(((PdfString)terug.Catalog.Get("Lang")).Bytes));
        }

        [Fact]
        public void IncrementeleUpdate_NieuwsteDefinitieWint()
        {
            // Basis met xref-stream en objectstreams; de update is een klassieke sectie met /Prev.
            byte[] basis = File.ReadAllBytes(Qpdf("--object-streams=generate", TestPdf.Maak("oud", "blijft")));
            PdfDocument doc = PdfDocument.Load(basis);
            PdfRef pagina = (PdfRef)((PdfArray)doc.Resolve(((PdfDict)doc.Resolve(doc.Catalog.Get("Pages"))).Get("Kids")))[0];
            PdfDict p1 = (PdfDict)doc.Resolve(pagina);
            // The first free object number equals Size, so the new content stream takes that
            // number and page 1's Contents is pointed at it.
            int nieuw = (int)((PdfNumber)doc.Trailer.Get("Size")).Value;
            p1.Set("Contents", new PdfRef(nieuw, 0));

            var ms = new MemoryStream();
            ms.Write(basis, 0, basis.Length);
            var offsets = new SortedDictionary<int, long>();
            // Each offset is taken before its object is written, so its xref entry points at the
            // start of N 0 obj.
            offsets[nieuw] = ms.Position;
            IncrementalWriter.WriteObject(ms, nieuw, 0, PdfWriter.EncodeValue(PdfStream.FromPlain(new PdfDict(),
                Encoding.ASCII.GetBytes("BT /F1 24 Tf 72 700 Td (nieuw) Tj ET"), true)));
            offsets[pagina.Num] = ms.Position;
            IncrementalWriter.WriteObject(ms, pagina.Num, 0, PdfWriter.EncodeValue(p1));
            long xref = ms.Position;
            // The new section receives the base file's startxref value, nieuw + 1 as its size
            // (covering the one new number), and the base trailer, whose ID the check below
            // expects to survive.
            IncrementalWriter.WriteXref(ms, offsets, new Dictionary<int, int>(), ((PdfRef)doc.Trailer.Get("Root")).Num,
                IncrementalWriter.FindStartxref(basis), nieuw + 1, xref, doc.Trailer);
            byte[] update = ms.ToArray();

            string uit = Pad("update.pdf");
            File.WriteAllBytes(uit, update);
            Assert.Equal(0, TestHulp.Draai("qpdf", "--check \"" + uit + "\"").Item1);
            Assert.Equal(xref, IncrementalWriter.FindStartxref(update));
            PdfDocument na = PdfDocument.Load(update);
            // Page 1 shows the replacement because the later definition of its page object wins;
            // page 2 still comes from the base file's object streams.
            Assert.Equal(new[] { "nieuw", "blijft" }, Teksten(na));
            Assert.NotNull(na.Trailer.Get("ID"));
        }

        [Theory]
        [InlineData("lengte")]      // /Length te groot: tot endstream lezen
        [InlineData("verschoven")]  // xref-posities vanaf object 5 mis: die objecten opzoeken
        [InlineData("startxref")]   // xref onbruikbaar: het hele bestand aflopen
        public void BeschadigdeXrefOfLengte_WordtTolerantGelezen(string soort)
        {
            string s = PdfText.Latin1.GetString(TestPdf.Maak("een", "twee"));
            // Only the first /Length is replaced (count 1), and 9999 runs past endstream, so the
            // reader has to stop at endstream.
            if (soort == "lengte") s = new Regex(@"/Length \d+").Replace(s, "/Length 9999", 1);
            if (soort == "verschoven")
            {
                // Inserting a line before object 5 shifts every later byte, so the xref offsets
                // for objects 5 and up no longer point at them.
                s = s.Insert(s.IndexOf("5 0 obj"), "% zomaar een regel commentaar\n");
                // The xref moved as well, so startxref is rebuilt: LastIndexOf("\nxref\n") + 1 is
                // the offset of the xref keyword itself.
                s = s.Substring(0, s.LastIndexOf("startxref")) + "startxref\n" + (s.LastIndexOf("\nxref\n") + 1) + "\n%%EOF\n";
            }
            // Here startxref points at an offset where no xref starts, so the reader has to
            // rebuild the objects by scanning the whole file.
            if (soort == "startxref") s = s.Substring(0, s.LastIndexOf("startxref")) + "startxref\n12\n%%EOF\n";
            Assert.Equal(new[] { "een", "twee" }, Teksten(PdfDocument.Load(PdfText.Latin1.GetBytes(s))));
        }

        [Theory]
        [InlineData("--object-streams=disable")]
        [InlineData("--object-streams=generate")]   // de objectstream is ontsleuteld, zijn objecten niet nog eens
        public void VersleuteldBestand_StringsEnStreamsOntsleuteld(string opties)
        {
            PdfDocument plat = PdfDocument.Load(TestPdf.Maak("geheim"));
            var info = new PdfDict();
            // An Info title with parentheses and accented letters checks the decryption and text
            // decoding of a string that lies outside the page content.
            info.Set("Title", new PdfString("Titel (één)"));
            plat.Objects[50] = info;
            plat.Trailer.Set("Info", new PdfRef(50, 0));
            // In qpdf's --encrypt syntax the first two words are the user and owner passwords and
            // 128 is the key length; the -- closes the encryption options. The file is then opened
            // with the user password.
            string bron = Qpdf("--allow-weak-crypto " + opties + " --encrypt gebruiker eigenaar 128 --use-aes=y --",
                PdfWriter.Write(plat.Objects, plat.Gens, plat.Trailer));

            PdfDocument doc = PdfDocument.Load(File.ReadAllBytes(bron), "gebruiker");
            Assert.NotNull(doc.Crypto);
            Assert.Equal(new[] { "geheim" }, Teksten(doc));
            Assert.Equal("Titel (één)", ((PdfString)doc.Resolve(((PdfDict)doc.Resolve(doc.Trailer.Get("Info"))).Get("Title"))).Text);
        }

        [Fact]
        public void Brotli_OpslaanAlsPdf20EnTerugNaarFlate()
        {
            // Een extra stream met PNG-voorspeller (rij-type 2 "Up"): NaarBrotli moet die ongedaan maken.
            PdfDocument doc = PdfDocument.Load(TestPdf.Maak("een", "twee"));
            var parms = new PdfDict();
            parms.Set("Predictor", new PdfNumber(12));
            parms.Set("Columns", new PdfNumber(3));
            var sd = new PdfDict();
            sd.Set("Filter", new PdfName("FlateDecode"));
            sd.Set("DecodeParms", parms);
            // With Columns 3 and the default of one colour at 8 bits, each row is a type byte plus
            // 3 data bytes: 2|1 2 3 and 2|1 1 1. Type 2 adds the byte above, which is zero for the
            // first row, giving 1 2 3 and then 2 3 4, the six bytes expected below.
            doc.Objects[40] = new PdfStream(sd, Zlib.Deflate(new byte[] { 2, 1, 2, 3, 2, 1, 1, 1 }));
            string bron = Pad("bron.pdf"), br = Pad("brotli.pdf"), terug = Pad("terug.pdf");
            File.WriteAllBytes(bron, PdfWriter.Write(doc.Objects, doc.Gens, doc.Trailer));

            var lib = new PDFLibrary();
            Assert.Equal(1, lib.LoadFromFile(bron, ""));
            lib.OutputPdf20Brotli = true;
            Assert.Equal(1, lib.SaveToFile(br));
            OndertekeningInfo info = OndertekeningScan.Onderzoek(br);
            Assert.True(info.Pdf20 && info.Brotli);
            PdfDocument bd = PdfDocument.Load(File.ReadAllBytes(br));
            Assert.Equal(new[] { "een", "twee" }, Teksten(bd));
            PdfStream st = (PdfStream)bd.Objects[40];
            // After conversion DecodeParms is gone, so the predictor must already have been
            // undone; decoding still yields the same six bytes.
            Assert.Null(st.Dict.Get("DecodeParms"));
            Assert.Equal(new byte[] { 1, 2, 3, 2, 3, 4 }, Filters.Decodeer(st.Dict, st.Raw, bd.Resolve));

            lib = new PDFLibrary();
            // A null password is accepted too. Saving without OutputPdf20Brotli has to give a PDF
            // 1.7 header and no BrotliDecode filter.
            Assert.Equal(1, lib.LoadFromFile(br, null));
            Assert.Equal(1, lib.SaveToFile(terug));
            string tekst = PdfText.Latin1.GetString(File.ReadAllBytes(terug));
            Assert.StartsWith("%PDF-1.7", tekst);
            Assert.DoesNotContain("/BrotliDecode", tekst);
            Assert.Equal(0, TestHulp.Draai("qpdf", "--check \"" + terug + "\"").Item1);
            Assert.Equal(new[] { "een", "twee" }, Teksten(PdfDocument.Load(File.ReadAllBytes(terug))));
        }

        [Theory]
        [InlineData("ontbreekt")]
        [InlineData("rommel")]
        [InlineData("afgekapt")]
        public void OnleesbaarBestand_GeeftGeenEenEnSchrijftNiets(string soort)
        {
            string bron = Pad("in.pdf"), uit = Pad("uit.pdf");
            if (soort == "rommel") File.WriteAllBytes(bron, Encoding.ASCII.GetBytes("dit is geen pdf\n"));
            if (soort == "afgekapt") File.WriteAllBytes(bron, Encoding.ASCII.GetBytes("%PDF-1.7\n1 0 obj\n<< /Type /Cat"));
            // The missing-file case skips this check because File.ReadAllBytes would throw before
            // PdfDocument.Load is reached; garbage and a truncated object must throw PdfException.
            if (soort != "ontbreekt") Assert.Throws<PdfException>(() => PdfDocument.Load(File.ReadAllBytes(bron)));

            var lib = new PDFLibrary();
            Assert.NotEqual(1, lib.LoadFromFile(bron, ""));
            // After a failed load, SaveToFile must also report something other than 1 and must not
            // create the output file.
            Assert.NotEqual(1, lib.SaveToFile(uit));
            Assert.False(File.Exists(uit));
        }

        private string Pad(string naam) { return Path.Combine(_map, naam); }

        /// <summary>Laat qpdf de bytes herschrijven met de opties; geeft het pad van het resultaat.</summary>
        private string Qpdf(string opties, byte[] pdf)
        {
            // The input name is reused and overwritten on each call, while every output gets a
            // fresh name, so one test can keep several qpdf results.
            string bron = Pad("qin.pdf"), uit = Pad("q" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(bron, pdf);
            var r = TestHulp.Draai("qpdf", opties + " \"" + bron + "\" \"" + uit + "\"");
            Assert.True(r.Item1 == 0, r.Item2);
            return uit;
        }

        /// <summary>De tekst van elke pagina, uit "(…) Tj" in de gedecodeerde inhoud.</summary>
        private static string[] Teksten(PdfDocument doc)
        {
            var l = new List<string>();
            // Only the direct Kids of the root Pages node are walked, and each page's Contents is
            // cast to a single stream.
            foreach (PdfObject k in ((PdfArray)doc.Resolve(((PdfDict)doc.Resolve(doc.Catalog.Get("Pages"))).Get("Kids"))).Items)
            {
                PdfStream c = (PdfStream)doc.Resolve(((PdfDict)doc.Resolve(k)).Get("Contents"));
                // The capture runs from the first ( to the last ) followed by Tj on that line. For
                // BT /F1 24 Tf 72 700 Td (nieuw) Tj ET this gives nieuw, and no match gives an
                // empty string.
                l.Add(Regex.Match(PdfText.Latin1.GetString(Filters.Decodeer(c.Dict, c.Raw, doc.Resolve)), @"\((.*)\)\s*Tj").Groups[1].Value);
            }
            return l.ToArray();
        }
    }
}
