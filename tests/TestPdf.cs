/*
 * Builds minimal test PDFs with one Helvetica text page per string, plus a helper that draws a
 * solid-colour PNG. Object numbers are fixed: 1 is the catalog, 2 the page tree, 3 the font, then
 * a page/contents pair per text starting at 4, and last the info dictionary. For example, two
 * texts give pages 4 and 6, contents 5 and 7, and info 8.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using TalbeNia.Cos;

namespace PDFixer.Tests
{
    /// <summary>Maakt kleine PDF's voor de tests: per pagina één regel Helvetica-tekst.</summary>
    internal static class TestPdf
    {
        /// <summary>Een effen PNG-beeld.</summary>
        public static byte[] Png(int breedte, int hoogte, Color kleur)
        {
            using (var bmp = new Bitmap(breedte, hoogte))
            using (var ms = new MemoryStream())
            {
                // Clear fills every pixel with kleur; the Graphics is disposed before the bitmap
                // is saved.
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(kleur);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        public static byte[] Maak(params string[] paginaTeksten)
        {
            // Sorted by object number, so objects are handed to the writer in ascending order. The
            // generation map stays empty.
            var objs = new SortedDictionary<int, PdfObject>();
            var gens = new Dictionary<int, int>();
            var font = new PdfDict();
            font.Set("Type", new PdfName("Font"));
            font.Set("Subtype", new PdfName("Type1"));
            font.Set("BaseFont", new PdfName("Helvetica"));
            objs[3] = font;
            var kids = new PdfArray();
            int n = 4;
            foreach (string tekst in paginaTeksten)
            {
                // Draws the text in 24-point F1 at x=72, y=700 on a 612×792 page.
                string inhoud = "BT /F1 24 Tf 72 700 Td (" + tekst + ") Tj ET";
                objs[n + 1] = PdfStream.FromPlain(new PdfDict(), Encoding.ASCII.GetBytes(inhoud), true);
                var page = new PdfDict();
                page.Set("Type", new PdfName("Page"));
                // Refers to the page tree, which is only stored as object 2 further down.
                page.Set("Parent", new PdfRef(2, 0));
                var box = new PdfArray();
                foreach (int v in new[] { 0, 0, 612, 792 }) box.Add(new PdfNumber(v));
                page.Set("MediaBox", box);
                var res = new PdfDict();
                var fonts = new PdfDict();
                fonts.Set("F1", new PdfRef(3, 0));
                res.Set("Font", fonts);
                page.Set("Resources", res);
                page.Set("Contents", new PdfRef(n + 1, 0));
                objs[n] = page;
                kids.Add(new PdfRef(n, 0));
                // Steps by two because each page takes one number and its contents stream takes
                // the next.
                n += 2;
            }
            var pages = new PdfDict();
            pages.Set("Type", new PdfName("Pages"));
            pages.Set("Kids", kids);
            // With no texts, Kids is empty, Count is 0 and the info dictionary becomes object 4.
            pages.Set("Count", new PdfNumber(paginaTeksten.Length));
            objs[2] = pages;
            var cat = new PdfDict();
            cat.Set("Type", new PdfName("Catalog"));
            cat.Set("Pages", new PdfRef(2, 0));
            objs[1] = cat;
            var info = new PdfDict();
            info.Set("Title", new PdfString("Proef"));
            objs[n] = info;
            var trailer = new PdfDict();
            trailer.Set("Root", new PdfRef(1, 0));
            trailer.Set("Info", new PdfRef(n, 0));
            return PdfWriter.Write(objs, gens, trailer);
        }
    }
}
