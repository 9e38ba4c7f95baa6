/*
 * Edits one page of a PDF held in a byte array through PDFium's native API. It can replace a word,
 * move, delete or swap the picture of page objects, and read page text, object lists and text
 * attributes. Each public operation pins the input bytes, loads the document and one page, and
 * works on that page's objects. It then regenerates the page content and serializes the whole
 * document to a new array through Opslaan, closing text page, page and document in reverse order
 * in finally blocks. Word replacement first rewrites the single text object holding the word,
 * otherwise HerzetWoord removes or covers the word box, draws a new text object and lets
 * SchuifRegelRest shift the rest of the line. Fonts are taken from the original document, then a
 * Windows TrueType file, then a standard PDF font, and the route taken is reported in
 * TekstBewerkResultaat.Wijze.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace TalbeNia
{
    /// <summary>
    /// Bewerken op objectniveau via PDFium (pdfium.dll): tekst vervangen,
    /// objecten verplaatsen, verwijderen of een afbeelding vervangen.
    /// </summary>
    public static class PdfiumEditor
    {
        /// <summary>
        /// All imports share the cdecl convention used by the pdfium.dll exports.
        /// </summary>
        private const CallingConvention CC = CallingConvention.Cdecl;

        /// <summary>
        /// PDFium reads the document straight from this buffer while it is open, which is why every
        /// caller keeps the byte array pinned until after FPDF_CloseDocument.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string password);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern void FPDF_ClosePage(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFPage_CountObjects(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);
        /// <summary>
        /// Returns PDFium's object kind; this code uses 1 for text, 2 for paths and 3 for images.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFPageObj_GetType(IntPtr obj);
        /// <summary>
        /// Returns nonzero when removal succeeded; the removed object then belongs to the caller
        /// and must be destroyed with FPDFPageObj_Destroy.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFPage_RemoveObject(IntPtr page, IntPtr obj);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern void FPDFPageObj_Destroy(IntPtr obj);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern void FPDFPage_InsertObject(IntPtr page, IntPtr obj);
        /// <summary>
        /// Must run after object changes on a page, otherwise the saved copy keeps the old content
        /// stream.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFPage_GenerateContent(IntPtr page);
        /// <summary>
        /// Bounds in page points with y growing upward; a return of 0 means none are available, and
        /// callers skip such objects.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFPageObj_GetBounds(IntPtr obj,
            out float l, out float b, out float r, out float t);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern void FPDFText_ClosePage(IntPtr textPage);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFText_CountChars(IntPtr textPage);
        /// <summary>
        /// Writes UTF-16 code units plus a terminating NUL; the return value counts that NUL.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFText_GetText(IntPtr textPage, int start, int count,
            [Out] ushort[] result);
        /// <summary>
        /// With a null buffer and zero length it returns the needed size in bytes, including the
        /// two-byte terminator.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern uint FPDFTextObj_GetText(IntPtr obj, IntPtr textPage,
            [Out] ushort[] buffer, uint length);
        /// <summary>
        /// Render mode 3 is invisible text, which this code treats as an OCR text layer.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFTextObj_GetTextRenderMode(IntPtr obj);
        /// <summary>
        /// Takes left, top, right, bottom in page points and fills the buffer with the characters
        /// inside that rectangle.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFText_GetBoundedText(IntPtr textPage,
            double left, double top, double right, double bottom,
            [Out] ushort[] buffer, int buflen);
        /// <summary>
        /// Unicode marshalling hands PDFium the UTF-16 string it expects for object text; a nonzero
        /// return means success.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CC, CharSet = CharSet.Unicode)]
        private static extern int FPDFText_SetText(IntPtr obj, string text);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFTextObj_GetFontSize(IntPtr obj, out float size);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFPageObj_GetMatrix(IntPtr obj, out FS_MATRIX m);
        /// <summary>
        /// Mirrors PDFium's FS_MATRIX: a point (x, y) maps to (a·x + c·y + e, b·x + d·y + f).
        /// </summary>
        private struct FS_MATRIX { public float a, b, c, d, e, f; }
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern IntPtr FPDFTextObj_GetFont(IntPtr obj);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFPageObj_GetFillColor(IntPtr obj,
            out uint r, out uint g, out uint b, out uint a);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFPageObj_SetFillColor(IntPtr obj,
            uint r, uint g, uint b, uint a);
        /// <summary>
        /// Returns the byte length including the trailing NUL; a first call with a null buffer only
        /// sizes the array.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern UIntPtr FPDFFont_GetFamilyName(IntPtr font,
            [Out] byte[] buffer, UIntPtr length);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern uint FPDFFont_GetFontName(IntPtr font,
            [Out] byte[] buffer, uint length);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFFont_GetFlags(IntPtr font);
        /// <summary>
        /// Expects the name of a standard PDF font as an ANSI string, such as the names
        /// StandaardFontVoor returns.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CC, CharSet = CharSet.Ansi)]
        private static extern IntPtr FPDFText_LoadStandardFont(IntPtr doc, string font);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern IntPtr FPDFText_LoadFont(IntPtr doc, IntPtr data,
            uint size, int fontType, int cid);
        /// <summary>
        /// PDFium takes an array of pages whose caches it clears; passing one page by reference
        /// acts as a one-element array.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFImageObj_SetBitmap(ref IntPtr pages, int count,
            IntPtr imageObj, IntPtr bitmap);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern IntPtr FPDFPageObj_NewImageObj(IntPtr doc);
        /// <summary>
        /// With a non-null firstScan PDFium uses the caller's pixel buffer instead of allocating
        /// one, so the bitmap must be destroyed before that buffer is released.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern IntPtr FPDFBitmap_CreateEx(int width, int height,
            int format, IntPtr firstScan, int stride);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern void FPDFFont_Close(IntPtr font);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern IntPtr FPDFPageObj_CreateTextObj(IntPtr doc, IntPtr font, float size);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern void FPDFPageObj_Transform(IntPtr obj,
            double a, double b, double c, double d, double e, double f);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern IntPtr FPDFPageObj_CreateNewRect(float x, float y, float w, float h);
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFPath_SetDrawMode(IntPtr path, int fillMode, int stroke);
        /// <summary>
        /// Managed mirror of PDFium's FPDF_FILEWRITE: a version int followed by the WriteBlock
        /// callback, laid out sequentially so the native side finds the function pointer right
        /// after the int.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class FileWrite
        {
            /// <summary>
            /// PDFium expects version 1 for this structure.
            /// </summary>
            public int version = 1;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public WriteBlockDelegate WriteBlock;
        }
        /// <summary>
        /// Called by PDFium for each block of the saved file; returning nonzero tells it the block
        /// was taken.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int WriteBlockDelegate(IntPtr pThis, IntPtr pData, uint size);
        /// <summary>
        /// Writes the whole document through the callback in fileWrite; Opslaan passes flags 0.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDF_SaveAsCopy(IntPtr doc,
            [In] FileWrite fileWrite, uint flags);

        /// <summary>Breedte en hoogte van de pagina in punten.</summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern float FPDF_GetPageWidthF(IntPtr page);
        /// <summary>
        /// Used here to recognise page-filling background paths in VerwijderObjectenInVak.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern float FPDF_GetPageHeightF(IntPtr page);

        /// <summary>Werkelijke korps = korps × schaal uit object-matrix.
        /// FPDFTextObj_GetFontSize geeft bij transformaties vaak het basiskorps
        /// terug.</summary>
        private static float EffectieveKorps(IntPtr tekstObj, float terugval)
        {
            // terugval is returned when PDFium reports no size or one of 0.01 or less.
            float korps;
            if (FPDFTextObj_GetFontSize(tekstObj, out korps) == 0 || korps <= 0.01f)
                return terugval;
            // A pdfium.dll without FPDFPageObj_GetMatrix throws EntryPointNotFoundException, and
            // the base size is then used unchanged.
            try
            {
                FS_MATRIX m;
                if (FPDFPageObj_GetMatrix(tekstObj, out m) != 0)
                {
                    // schaal = wortel(b²+d²) — dekt ook roterende tekst
                    double schaal = Math.Sqrt(m.b * m.b + m.d * m.d);
                    // Example: size 6 with b = 0 and d = 2 gives scale 2 and 12 points; text
                    // turned 90 degrees with b = 1 and d = 0 keeps scale 1. A scale of 0.01 or
                    // less leaves the base size.
                    if (schaal > 0.01) return (float)(korps * schaal);
                }
            }
            catch (EntryPointNotFoundException) { }
            return korps;
        }

        /// <summary>
        /// Shorthand without attributes, which leaves the in-place route of VervangWoordKern open.
        /// </summary>
        public static TekstBewerkResultaat VervangWoord(byte[] pdf, int pagina1,
            double links, double rechts, double basislijn, double stijg, double daal,
            string oudWoord, string nieuwWoord)
        { return VervangWoord(pdf, pagina1, links, rechts, basislijn, stijg, daal,
                              oudWoord, nieuwWoord, null); }

        /// <summary>Met attributen (korps, kleur, vet/schuin); lege attributen tellen
        /// als geen. Is het nieuwe woord na in-place of herzet met het originele font
        /// niet in het vak te lezen, dan de overlaywijze.</summary>
        public static TekstBewerkResultaat VervangWoord(byte[] pdf, int pagina1,
            double links, double rechts, double basislijn, double stijg, double daal,
            string oudWoord, string nieuwWoord, TekstAttributen attrs)
        {
            // Any attrs object disables the in-place route, so attributes that set nothing are
            // dropped to keep that route available.
            if (attrs != null && attrs.Leeg) attrs = null;
            // Coordinates are page points: links and rechts bound the word horizontally, basislijn
            // is its baseline, stijg the height above it and daal the depth, negative below it.
            var r = VervangWoordKern(pdf, pagina1, links, rechts, basislijn, stijg, daal,
                                     oudWoord, nieuwWoord, attrs);
            // INPLACE zet de tekst soms met glyphs die het font niet heeft (leeg ogend
            // resultaat). Staat het nieuwe woord dan niet in het vak, dan de overlaywijze.
            if (r.Gelukt && nieuwWoord != null && nieuwWoord.Trim().Length > 0
                && (r.Wijze == "inplace" || r.Wijze == "herzet-origineel"))
            {
                // Without a positive stijg 10 points is assumed, the same default the word box
                // uses elsewhere.
                double hoog = stijg > 0 ? stijg : 10;
                // The check box is widened to fit the new word at 0.75 of the height per character
                // plus margins; for links 50, rechts 80, basislijn 100, stijg 10, daal -3 and a
                // five-letter word it spans x 48 to 91.5 and y 95 to 112.
                string gezien = TekstInVak(r.Pdf, pagina1, links - 2,
                    basislijn + (daal < 0 ? daal : -2) - 2,
                    links + Math.Max(rechts - links, 0.75 * hoog * nieuwWoord.Length) + 4,
                    basislijn + hoog + 2);
                // Ordinal search in the text PDFium extracts from the edited result decides
                // whether the new word really shows.
                if (gezien.IndexOf(nieuwWoord, StringComparison.Ordinal) < 0)
                {
                    // The overlay starts again from the original bytes, so the first edit is
                    // discarded.
                    var overlay = VervangWoordOverlay(pdf, pagina1, links, rechts, basislijn,
                                                      stijg, daal, nieuwWoord, attrs);
                    // When the overlay fails as well, the first result is returned as it was.
                    if (overlay.Gelukt) { overlay.Wijze += " (glyphs ontbraken)"; return overlay; }
                }
            }
            return r;
        }

        /// <summary>
        /// Works on a private copy of the document: pin, load, check the page, then either edit one
        /// text object in place or hand the page to HerzetWoord. Every exit passes the finally
        /// blocks, which close text page, page and document and unpin the bytes in that order.
        /// </summary>
        private static TekstBewerkResultaat VervangWoordKern(byte[] pdf, int pagina1,
            double links, double rechts, double basislijn, double stijg, double daal,
            string oudWoord, string nieuwWoord, TekstAttributen attrs)
        {
            var res = new TekstBewerkResultaat();
            string fout;
            // When PdfiumRenderer.Beschikbaar returns false, its out message becomes the error and
            // nothing is loaded.
            if (!PdfiumRenderer.Beschikbaar(out fout)) { res.Fout = fout; return res; }
            if (pdf == null || pdf.Length == 0 || string.IsNullOrEmpty(oudWoord))
            { res.Fout = "geen document of geen woord"; return res; }
            // A null new word is handled as an empty one, so the old word is deleted.
            if (nieuwWoord == null) nieuwWoord = "";

            // Pinned because PDFium reads from this memory until FPDF_CloseDocument; hPdf.Free
            // runs last, after the document is closed.
            GCHandle hPdf = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            try
            {
                IntPtr doc = FPDF_LoadMemDocument(hPdf.AddrOfPinnedObject(), pdf.Length, null);
                if (doc == IntPtr.Zero) { res.Fout = "document niet leesbaar"; return res; }
                try
                {
                    // pagina1 is one-based while PDFium counts from 0, hence pagina1 - 1 when
                    // loading.
                    if (pagina1 < 1 || pagina1 > FPDF_GetPageCount(doc))
                    { res.Fout = "pagina buiten bereik"; return res; }
                    IntPtr page = FPDF_LoadPage(doc, pagina1 - 1);
                    if (page == IntPtr.Zero) { res.Fout = "pagina niet laadbaar"; return res; }
                    IntPtr textPage = IntPtr.Zero;
                    try
                    {
                        // The text page is needed to read object text; it is closed before the
                        // page in the finally block.
                        textPage = FPDFText_LoadPage(page);
                        // woordvenster (iets ruimer, tekst kan raken)
                        double vakOnder = basislijn + (daal < 0 ? daal : -0.2 * (stijg > 0 ? stijg : 10));
                        double vakBoven = basislijn + (stijg > 0 ? stijg : 10);

                        // snelpad: het tekstobject waarin het woord precies één keer los
                        // staat inplace bewerken. attrs → geen in-place.
                        int nObj = attrs == null ? FPDFPage_CountObjects(page) : 0;
                        IntPtr snelObj = IntPtr.Zero;
                        string snelTekst = null;
                        for (int i = 0; i < nObj; i++)
                        {
                            IntPtr o = FPDFPage_GetObject(page, i);
                            if (FPDFPageObj_GetType(o) != 1) continue;
                            float l, b, rr, t;
                            if (FPDFPageObj_GetBounds(o, out l, out b, out rr, out t) == 0) continue;
                            // Objects must overlap the word box within 1 point on each side; the
                            // first whose text holds oudWoord exactly once as a standalone word is
                            // chosen.
                            if (rr < links - 1 || l > rechts + 1 || t < vakOnder - 1 || b > vakBoven + 1) continue;
                            string txt = TekstVanObject(o, textPage);
                            if (txt != null && LosWoordIndex(txt, oudWoord) >= 0)
                            { snelObj = o; snelTekst = txt; break; }
                        }

                        if (snelObj != IntPtr.Zero)
                        {
                            bool ocr = false;
                            // Invisible text would change nothing on screen, so the call reports
                            // "ocr" and leaves the document alone; a missing entry point counts as
                            // visible text.
                            try { ocr = FPDFTextObj_GetTextRenderMode(snelObj) == 3; }
                            catch (EntryPointNotFoundException) { }
                            if (ocr) { res.Fout = "ocr"; return res; }

                            int idx = LosWoordIndex(snelTekst, oudWoord);
                            // Example: snelTekst "Totaal 120 euro", oudWoord "120" and nieuwWoord
                            // "1250" give idx 7 and "Totaal 1250 euro".
                            string nieuw = snelTekst.Substring(0, idx) + nieuwWoord
                                         + snelTekst.Substring(idx + oudWoord.Length);
                            float l0, b0, r0, t0;
                            // The bounds before the change give the old right edge r0, needed to
                            // measure how far the object grew or shrank.
                            bool hadBounds = FPDFPageObj_GetBounds(snelObj, out l0, out b0, out r0, out t0) != 0;
                            if (FPDFText_SetText(snelObj, nieuw) != 0)
                            {
                                // geen vloeiende tekst: de rest van het regelvak mee laten lopen
                                float l1, b1, r1, t1;
                                // The shift is the real width change r1 - r0, read from the
                                // object's bounds after PDFium set the new text; objects starting
                                // left of r0 are not moved.
                                if (hadBounds && FPDFPageObj_GetBounds(snelObj, out l1, out b1, out r1, out t1) != 0)
                                {
                                    // 10 points is the fallback size, which sets the gap
                                    // SchuifRegelRest still treats as connected.
                                    float kp = EffectieveKorps(snelObj, 10f);
                                    SchuifRegelRest(page, snelObj, r0, vakOnder, vakBoven, r1 - r0, kp);
                                }
                                // Nonzero means the content stream was rebuilt; only then is the
                                // document saved.
                                if (FPDFPage_GenerateContent(page) != 0)
                                {
                                    res.Pdf = Opslaan(doc);
                                    if (res.Pdf != null) { res.Gelukt = true; res.Wijze = "inplace"; }
                                    else res.Fout = "opslaan mislukt";
                                    return res;
                                }
                                res.Fout = "inhoud hergenereren mislukt";
                                return res;
                            }
                            // FPDFText_SetText faalde: de herzetroute gebruiken
                            res = HerzetWoord(doc, page, textPage, links, rechts, basislijn,
                                              vakOnder, vakBoven, nieuwWoord, true, attrs);
                            return res;
                        }
                        // No object holds the word exactly once as a standalone word, or
                        // attributes were given, so the word box is rebuilt from scratch.
                        res = HerzetWoord(doc, page, textPage, links, rechts, basislijn,
                                          vakOnder, vakBoven, nieuwWoord, true, attrs);
                        return res;
                    }
                    finally
                    {
                        // Closed in reverse order of opening: text page, then page.
                        if (textPage != IntPtr.Zero) FPDFText_ClosePage(textPage);
                        FPDF_ClosePage(page);
                    }
                }
                finally { FPDF_CloseDocument(doc); }
            }
            catch (Exception ex) { res.Fout = ex.Message; return res; }
            finally { hPdf.Free(); }
        }

        /// <summary>
        /// Vervang een woord zonder het bestaande tekstobject in-place te wijzigen:
        /// de tekstobjecten in het woordvak weghalen (of het vak wit afdekken) en
        /// het nieuwe woord eroverheen tekenen.
        /// </summary>
        public static TekstBewerkResultaat VervangWoordOverlay(byte[] pdf, int pagina1,
            double links, double rechts, double basislijn, double stijg, double daal,
            string nieuwWoord)
        { return VervangWoordOverlay(pdf, pagina1, links, rechts, basislijn, stijg, daal,
                                     nieuwWoord, null); }

        /// <summary>
        /// Same loading sequence as VervangWoordKern, but always through HerzetWoord with
        /// origineelFont false, so the route "herzet-origineel" is never taken here. Its box
        /// reaches only 2 points below the baseline when daal is not negative.
        /// </summary>
        public static TekstBewerkResultaat VervangWoordOverlay(byte[] pdf, int pagina1,
            double links, double rechts, double basislijn, double stijg, double daal,
            string nieuwWoord, TekstAttributen attrs)
        {
            var res = new TekstBewerkResultaat();
            string fout;
            if (!PdfiumRenderer.Beschikbaar(out fout)) { res.Fout = fout; return res; }

            GCHandle hPdf = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            try
            {
                IntPtr doc = FPDF_LoadMemDocument(hPdf.AddrOfPinnedObject(), pdf.Length, null);
                if (doc == IntPtr.Zero) { res.Fout = "document niet leesbaar"; return res; }
                try
                {
                    // An index PDFium cannot load, such as 0 or one past the last page, gives
                    // "pagina niet laadbaar".
                    IntPtr page = FPDF_LoadPage(doc, pagina1 - 1);
                    if (page == IntPtr.Zero) { res.Fout = "pagina niet laadbaar"; return res; }
                    IntPtr textPage = IntPtr.Zero;
                    try
                    {
                        textPage = FPDFText_LoadPage(page);
                        double vakOnder = basislijn + (daal < 0 ? daal : -2);
                        double vakBoven = basislijn + (stijg > 0 ? stijg : 10);
                        return HerzetWoord(doc, page, textPage, links, rechts, basislijn,
                                           vakOnder, vakBoven, nieuwWoord, false, attrs);
                    }
                    finally
                    {
                        if (textPage != IntPtr.Zero) FPDFText_ClosePage(textPage);
                        FPDF_ClosePage(page);
                    }
                }
                finally { FPDF_CloseDocument(doc); }
            }
            catch (Exception ex) { res.Fout = ex.Message; return res; }
            finally { hPdf.Free(); }
        }

        /// <summary>
        /// De tekstobjecten in het vak weghalen en het nieuwe woord vanaf de linkerkant
        /// van het vak tekenen (grondlijn op basislijn). Bij expliciete attributen: die
        /// winnen, en wijzigen zij de stijl, dan een systeem- of standaardfont.
        /// </summary>
        private static TekstBewerkResultaat HerzetWoord(IntPtr doc, IntPtr page,
                IntPtr textPage, double links, double rechts, double basislijn,
                double vakOnder, double vakBoven, string nieuwWoord, bool origineelFont,
                TekstAttributen attrs)
        {
            if (attrs != null && attrs.WijzigtStijl) origineelFont = false; // attributen winnen
            // The route name in pad ends up in res.Wijze and tells the caller which font was used.
            var res = new TekstBewerkResultaat();
            // Width of the word box, used to judge which objects are word-sized and to size the
            // white cover.
            double vakBreedte = rechts - links;

            // tekstobjecten in het overschrijfvak gaan weg; het eerste daarvan levert
            // font en opmaak, anders het eerste tekstobject dat het vak raakt.
            var ruimen = new List<IntPtr>();
            // Defaults when no text object touches the box: 11 points, opaque black and an empty
            // family name, which finds no system font and leads to Helvetica.
            float korps = 11f;
            uint fr = 0, fg = 0, fb = 0, fa = 255;
            string fontNaam = "";
            int nObj = FPDFPage_CountObjects(page);
            IntPtr bronFont = IntPtr.Zero, tekstObjHulp = IntPtr.Zero;
            for (int i = 0; i < nObj; i++)
            {
                IntPtr o = FPDFPage_GetObject(page, i);
                if (FPDFPageObj_GetType(o) != 1 /* FPDF_PAGEOBJ_TEXT */) continue;
                float l, b, r, t;
                if (FPDFPageObj_GetBounds(o, out l, out b, out r, out t) == 0) continue;
                // Only objects overlapping the box vertically within 1 point are considered.
                if (t < vakOnder - 1 || b > vakBoven + 1) continue;
                if (tekstObjHulp == IntPtr.Zero && r > links - 1 && l < rechts + 1)
                    tekstObjHulp = o;   // tekstobject in deze zone: de opmaak-maatstaf
                double midden = (l + r) / 2;
                // An object is removed only when its horizontal centre lies inside the box
                // (0.5-point slack) and it is at most 1.25 times the box width plus 2 points wide;
                // with a 30-point box anything wider than 39.5 points stays, so a line-wide object
                // is left in place.
                if (midden < links - 0.5 || midden > rechts + 0.5) continue;
                if (r - l > vakBreedte * 1.25 + 2) continue; // breder dan het woord: niet opruimen
                ruimen.Add(o);
                // The font of the first removed object is kept: a handle held by that object, so
                // the removed objects are destroyed only after the new text object exists.
                if (bronFont == IntPtr.Zero) { bronFont = FPDFTextObj_GetFont(o); tekstObjHulp = o; }
            }
            // Size, colour and family come from the first removed object if there is one, else
            // from the first object touching the box; a fill alpha of 0 becomes 255 so the new
            // word is not transparent.
            if (tekstObjHulp != IntPtr.Zero)
            {
                korps = EffectieveKorps(tekstObjHulp, korps);
                uint r0, g0, b0, a0;
                if (FPDFPageObj_GetFillColor(tekstObjHulp, out r0, out g0, out b0, out a0) != 0)
                { fr = r0; fg = g0; fb = b0; fa = a0 == 0 ? 255u : a0; }
                fontNaam = FontFamilie(tekstObjHulp);
                // When nothing is removed, the touching object's font is still borrowed for the
                // original-font route, which then draws over a white cover.
                if (bronFont == IntPtr.Zero && origineelFont) bronFont = FPDFTextObj_GetFont(tekstObjHulp);
            }

            // alleen onzichtbare (OCR-)tekst in het vak: niet bewerken
            if (ruimen.Count > 0)
            {
                // Refusal needs every object to be removed to have render mode 3; any visible one,
                // or a pdfium.dll without the render-mode call, lets the edit go on.
                bool alleOcr = true;
                foreach (IntPtr o in ruimen)
                    { try { if (FPDFTextObj_GetTextRenderMode(o) != 3) { alleOcr = false; break; } }
                      catch (EntryPointNotFoundException) { alleOcr = false; break; } }
                if (alleOcr) { res.Fout = "ocr"; return res; }
            }

            string pad;
            var weg = new List<IntPtr>();
            if (ruimen.Count > 0)
            {
                // Only objects PDFium actually removed go into weg; they stay alive until the
                // finally block, because bronFont may belong to one of them.
                foreach (IntPtr o in ruimen)
                    if (FPDFPage_RemoveObject(page, o) != 0) weg.Add(o);
                // With objects removed, the route depends only on whether a borrowed font is
                // available.
                pad = origineelFont && bronFont != IntPtr.Zero ? "herzet-origineel" : "herzet-standaard";
            }
            else if (origineelFont && bronFont != IntPtr.Zero)
            {
                pad = "herzet-origineel";
                // Nothing to remove but a font to reuse: the old word is hidden under a white
                // rectangle 0.5 points larger on every side than the box.
                if (!VoegWitteDekking(doc, page, links - 0.5, vakOnder - 0.5,
                                      vakBreedte + 1, vakBoven - vakOnder + 1))
                { res.Fout = "afdekvlak mislukt"; return res; }
            }
            else
            {
                // niets te wissen: witte afdekking zodat de ruimte leeg is
                if (!VoegWitteDekking(doc, page, links - 0.5, vakOnder - 0.5,
                                      vakBreedte + 1, vakBoven - vakOnder + 1))
                { res.Fout = "afdekvlak mislukt"; return res; }
                pad = "overlay";
            }

            // expliciete attributen gaan voor de overgenomen opmaak
            if (attrs != null)
            {
                // An attribute R below 0 means no colour; G and B below 0 are clamped to 0 and the
                // colour is made opaque.
                if (attrs.Korps > 0) korps = attrs.Korps;
                if (attrs.R >= 0) { fr = (uint)attrs.R; fg = (uint)Math.Max(0, attrs.G); fb = (uint)Math.Max(0, attrs.B); fa = 255; }
                // Changing bold or italic rewrites the family name, which then steers the choice
                // of system or standard font.
                if (attrs.WijzigtStijl) fontNaam = MetStijl(fontNaam, attrs.Vet, attrs.Schuin);
            }

            // tekst tekenen: eerst het originele font, anders systeemfont, anders standaardfont
            IntPtr standFont = IntPtr.Zero;
            try
            {
                // An empty new word draws nothing; with objects removed, the rest of the line is
                // pulled left by links - rechts, so a 30-point box closes a 30-point gap.
                if (nieuwWoord.Length > 0)
                {
                    IntPtr font;
                    if (pad == "herzet-origineel")
                    {
                        font = bronFont;
                    }
                    else
                    {
                        // A system font is loaded from a Windows font file; when none matches the
                        // family, the standard PDF font from StandaardFontVoor is used and the
                        // route name stays as it was.
                        standFont = LaadSysteemFont(doc, fontNaam, nieuwWoord);
                        if (standFont != IntPtr.Zero) pad = pad == "overlay" ? "overlay-systeemfont" : "herzet-systeemfont";
                        else standFont = FPDFText_LoadStandardFont(doc, StandaardFontVoor(fontNaam));
                        if (standFont == IntPtr.Zero) { res.Fout = "standaardfont niet laadbaar"; return res; }
                        font = standFont;
                    }
                    // The size is already the effective size from the source object's matrix, so
                    // the new object needs only a translation.
                    IntPtr obj = FPDFPageObj_CreateTextObj(doc, font, korps);
                    if (obj == IntPtr.Zero) { res.Fout = "tekstobject mislukt"; return res; }
                    // The new object is not yet on the page and is still owned here, so it is
                    // destroyed on failure.
                    if (FPDFText_SetText(obj, nieuwWoord) == 0)
                    {
                        FPDFPageObj_Destroy(obj);
                        res.Fout = "teksttoewijzing mislukt";
                        return res;
                    }
                    FPDFPageObj_SetFillColor(obj, fr, fg, fb, fa);
                    // A pure translation puts the text origin at the left edge of the box on the
                    // baseline.
                    FPDFPageObj_Transform(obj, 1, 0, 0, 1, links, basislijn);
                    // After insertion the page owns the object.
                    FPDFPage_InsertObject(page, obj);

                    // De tekst die RECHTS volgde schuift mee met de echte
                    // breedteverandering van het vervangwoord.
                    float okL, okB, okR, okT;
                    // Only when objects were removed is the rest of the line shifted, by the new
                    // right edge minus the old box edge: a word ending at 90 in a box ending at 80
                    // moves the following text 10 points right. The new object itself is excluded.
                    if (ruimen.Count > 0 && FPDFPageObj_GetBounds(obj, out okL, out okB, out okR, out okT) != 0)
                        SchuifRegelRest(page, obj, rechts, vakOnder, vakBoven, okR - (float)rechts, korps);
                }
                else if (ruimen.Count > 0)
                {
                    // leeg vervangwoord: de rest van de regel sluit aan op links
                    SchuifRegelRest(page, IntPtr.Zero, rechts, vakOnder, vakBoven, (float)(links - rechts), korps);
                }

                // Content is regenerated once, after all removals, insertions and shifts.
                if (FPDFPage_GenerateContent(page) == 0)
                { res.Fout = "inhoud hergenereren mislukt"; return res; }

                res.Pdf = Opslaan(doc);
                if (res.Pdf != null) { res.Gelukt = true; res.Wijze = pad; }
                else { res.Fout = "opslaan mislukt"; }
                return res;
            }
            finally
            {
                // Removed objects are destroyed only here, after saving, because bronFont may
                // belong to one of them; a loaded system or standard font is closed too, and any
                // error from that call is ignored.
                foreach (IntPtr o in weg) FPDFPageObj_Destroy(o);
                if (standFont != IntPtr.Zero)
                {
                    try { FPDFFont_Close(standFont); }
                    catch { }
                }
            }
        }

        // ---- objecten per pagina (selecteren / verplaatsen / verwijderen) ----

        /// <summary>Alle paginaobjecten met type en begrenzing.</summary>
        public static List<PaginaObject> Objecten(byte[] pdf, int pagina1)
        {
            // Returns an empty or partial list instead of an error: an unavailable library, load
            // or page failures and any exception all end with what has been collected so far.
            var lijst = new List<PaginaObject>();
            string fout;
            if (!PdfiumRenderer.Beschikbaar(out fout) || pdf == null) return lijst;
            GCHandle hPdf = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            try
            {
                IntPtr doc = FPDF_LoadMemDocument(hPdf.AddrOfPinnedObject(), pdf.Length, null);
                if (doc == IntPtr.Zero) return lijst;
                try
                {
                    IntPtr page = FPDF_LoadPage(doc, pagina1 - 1);
                    if (page == IntPtr.Zero) return lijst;
                    IntPtr textPage = IntPtr.Zero;
                    try
                    {
                        textPage = FPDFText_LoadPage(page);
                        int n = FPDFPage_CountObjects(page);
                        for (int i = 0; i < n; i++)
                        {
                            IntPtr o = FPDFPage_GetObject(page, i);
                            // Index is the object's position in PDFium's list, which is also its
                            // paint order; Soort is PDFium's raw type number.
                            PaginaObject po = new PaginaObject { Index = i, Soort = FPDFPageObj_GetType(o) };
                            float l, b, r, t;
                            // Bounds are filled in only when PDFium has them.
                            if (FPDFPageObj_GetBounds(o, out l, out b, out r, out t) != 0)
                            { po.Links = l; po.Onder = b; po.Rechts = r; po.Boven = t; }
                            if (po.Soort == 1) // tekstobject: ook de tekst meegeven
                                po.Tekst = TekstVanObject(o, textPage) ?? "";
                            lijst.Add(po);
                        }
                    }
                    finally
                    {
                        if (textPage != IntPtr.Zero) FPDFText_ClosePage(textPage);
                        FPDF_ClosePage(page);
                    }
                }
                finally { FPDF_CloseDocument(doc); }
            }
            catch { }
            finally { hPdf.Free(); }
            return lijst;
        }

        /// <summary>Bovenste object op een punt verwijderen (filter: soort; 0 = alles). Content hergenereren.</summary>
        public static TekstBewerkResultaat VerwijderObjectOp(byte[] pdf, int pagina1, double x, double y, int soort)
        {
            TekstBewerkResultaat res = new TekstBewerkResultaat();
            string fout;
            if (!PdfiumRenderer.Beschikbaar(out fout)) { res.Fout = fout; return res; }
            GCHandle hPdf = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            try
            {
                IntPtr doc = FPDF_LoadMemDocument(hPdf.AddrOfPinnedObject(), pdf.Length, null);
                if (doc == IntPtr.Zero) { res.Fout = "document niet leesbaar"; return res; }
                try
                {
                    IntPtr page = FPDF_LoadPage(doc, pagina1 - 1);
                    if (page == IntPtr.Zero) { res.Fout = "pagina niet laadbaar"; return res; }
                    try
                    {
                        IntPtr hit = IntPtr.Zero;
                        int n = FPDFPage_CountObjects(page);
                        // Walks from the last object down because later objects are painted on
                        // top, so the first hit is the topmost object containing the point; soort
                        // 0 accepts any type.
                        for (int i = n - 1; i >= 0; i--)
                        {
                            IntPtr o = FPDFPage_GetObject(page, i);
                            int t = FPDFPageObj_GetType(o);
                            if (soort != 0 && t != soort) continue;
                            float l, b, r, tt;
                            if (FPDFPageObj_GetBounds(o, out l, out b, out r, out tt) == 0) continue;
                            // Containment is inclusive on all four edges, in page points.
                            if (x >= l && x <= r && y >= b && y <= tt) { hit = o; break; }
                        }
                        if (hit == IntPtr.Zero) { res.Fout = "geen object op dit punt"; return res; }
                        // If removal is refused nothing changes; after a successful removal the
                        // page no longer owns the object, so it is destroyed here.
                        if (FPDFPage_RemoveObject(page, hit) == 0) { res.Fout = "verwijderen geweigerd"; return res; }
                        FPDFPageObj_Destroy(hit);
                        if (FPDFPage_GenerateContent(page) == 0) { res.Fout = "inhoud hergenereren mislukt"; return res; }
                        res.Pdf = Opslaan(doc);
                        if (res.Pdf != null) { res.Gelukt = true; res.Wijze = "verwijderd"; }
                        else res.Fout = "opslaan mislukt";
                        return res;
                    }
                    finally { FPDF_ClosePage(page); }
                }
                finally { FPDF_CloseDocument(doc); }
            }
            catch (Exception ex) { res.Fout = ex.Message; return res; }
            finally { hPdf.Free(); }
        }

        /// <summary>Bovenste object op een punt verplaatsen (dx,dy in punten).</summary>
        public static TekstBewerkResultaat VerplaatsObjectOp(byte[] pdf, int pagina1,
            double x, double y, int soort, double dx, double dy)
        {
            TekstBewerkResultaat res = new TekstBewerkResultaat();
            string fout;
            if (!PdfiumRenderer.Beschikbaar(out fout)) { res.Fout = fout; return res; }
            GCHandle hPdf = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            try
            {
                IntPtr doc = FPDF_LoadMemDocument(hPdf.AddrOfPinnedObject(), pdf.Length, null);
                if (doc == IntPtr.Zero) { res.Fout = "document niet leesbaar"; return res; }
                try
                {
                    IntPtr page = FPDF_LoadPage(doc, pagina1 - 1);
                    if (page == IntPtr.Zero) { res.Fout = "pagina niet laadbaar"; return res; }
                    try
                    {
                        // Same topmost-first search as VerwijderObjectOp, through
                        // BovensteObjectOp.
                        IntPtr hit = BovensteObjectOp(page, x, y, soort);
                        if (hit == IntPtr.Zero) { res.Fout = "geen object op dit punt"; return res; }
                        // Translation in page points; a positive dy moves the object up, since PDF
                        // y grows upward.
                        FPDFPageObj_Transform(hit, 1, 0, 0, 1, dx, dy);
                        if (FPDFPage_GenerateContent(page) == 0) { res.Fout = "inhoud hergenereren mislukt"; return res; }
                        res.Pdf = Opslaan(doc);
                        if (res.Pdf != null) { res.Gelukt = true; res.Wijze = "verplaatst"; }
                        else res.Fout = "opslaan mislukt";
                        return res;
                    }
                    finally { FPDF_ClosePage(page); }
                }
                finally { FPDF_CloseDocument(doc); }
            }
            catch (Exception ex) { res.Fout = ex.Message; return res; }
            finally { hPdf.Free(); }
        }

        /// <summary>Afbeeldingsobject op het punt vervangen door een nieuw beeld
        /// (bytes van een afbeeldingsbestand), als 32-bits BGRA-bitmap aan
        /// pdfium gegeven.</summary>
        public static TekstBewerkResultaat VervangAfbeeldingOp(byte[] pdf, int pagina1,
            double x, double y, byte[] beeld)
        {
            TekstBewerkResultaat res = new TekstBewerkResultaat();
            string fout;
            if (!PdfiumRenderer.Beschikbaar(out fout)) { res.Fout = fout; return res; }
            // The image is checked before the document is loaded; a null or empty array fails with
            // "geen beeld".
            if (beeld == null || beeld.Length == 0) { res.Fout = "geen beeld"; return res; }
            GCHandle hPdf = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            try
            {
                IntPtr doc = FPDF_LoadMemDocument(hPdf.AddrOfPinnedObject(), pdf.Length, null);
                if (doc == IntPtr.Zero) { res.Fout = "document niet leesbaar"; return res; }
                try
                {
                    IntPtr page = FPDF_LoadPage(doc, pagina1 - 1);
                    if (page == IntPtr.Zero) { res.Fout = "pagina niet laadbaar"; return res; }
                    try
                    {
                        // Only image objects (type 3) are candidates, topmost first.
                        IntPtr hit = BovensteObjectOp(page, x, y, 3);
                        if (hit == IntPtr.Zero) { res.Fout = "geen afbeelding op dit punt"; return res; }
                        using (MemoryStream ms = new MemoryStream(beeld))
                        using (Image img = Image.FromStream(ms))
                        using (Bitmap bmp = new Bitmap(img.Width, img.Height,
                                        System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                        {
                            using (Graphics gr = Graphics.FromImage(bmp))
                                gr.DrawImage(img, 0, 0, bmp.Width, bmp.Height);
                            System.Drawing.Imaging.BitmapData bd = bmp.LockBits(
                                new Rectangle(0, 0, bmp.Width, bmp.Height),
                                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            try
                            {
                                // The PDFium bitmap points at the locked GDI+ pixels and uses
                                // bd.Stride, so any row padding is read correctly.
                                IntPtr fpdfBitmap = FPDFBitmap_CreateEx(bmp.Width, bmp.Height, 4, bd.Scan0, bd.Stride);
                                if (fpdfBitmap == IntPtr.Zero) { res.Fout = "beeldbuffer mislukt"; return res; }
                                // The object's matrix is not touched, so the new picture takes the
                                // old one's placement and size on the page.
                                int werkt = FPDFImageObj_SetBitmap(ref page, 1, hit, fpdfBitmap);
                                // Destroyed before UnlockBits in the finally block, so the PDFium
                                // bitmap never outlives the pixel buffer it points at.
                                FPDFBitmap_Destroy(fpdfBitmap);
                                if (werkt == 0) { res.Fout = "beeld toewijzen mislukt"; return res; }
                            }
                            finally { bmp.UnlockBits(bd); }
                        }
                        if (FPDFPage_GenerateContent(page) == 0) { res.Fout = "inhoud hergenereren mislukt"; return res; }
                        res.Pdf = Opslaan(doc);
                        if (res.Pdf != null) { res.Gelukt = true; res.Wijze = "afbeelding vervangen"; }
                        else res.Fout = "opslaan mislukt";
                        return res;
                    }
                    finally { FPDF_ClosePage(page); }
                }
                finally { FPDF_CloseDocument(doc); }
            }
            catch (Exception ex) { res.Fout = ex.Message; return res; }
            finally { hPdf.Free(); }
        }

        /// <summary>De tekstobjecten rechts van vanafX op dezelfde regel over delta
        /// verschuiven, zolang zij op elkaar aansluiten.</summary>
        private static void SchuifRegelRest(IntPtr page, IntPtr behalve, double vanafX,
            double vakOnder, double vakBoven, float delta, float korps)
        {
            // Width changes under half a point are left alone.
            if (Math.Abs(delta) < 0.5) return;
            // grootste gat dat nog als aansluitend geldt
            double dichtbij = Math.Max(18, 3 * (korps > 1 ? korps : 10));
            var rest = new List<KeyValuePair<double, IntPtr>>();
            // alleen tekst op dezelfde rij meeschuiven
            int nObj = FPDFPage_CountObjects(page);
            for (int i = 0; i < nObj; i++)
            {
                IntPtr o = FPDFPage_GetObject(page, i);
                // behalve excludes the replacement object itself; IntPtr.Zero excludes nothing.
                if (o == behalve || FPDFPageObj_GetType(o) != 1) continue;
                float l, b, r, t;
                if (FPDFPageObj_GetBounds(o, out l, out b, out r, out t) == 0) continue;
                // Same vertical tolerance as the word box: 1 point above and below.
                if (t < vakOnder - 1 || b > vakBoven + 1) continue;
                if (l < vanafX - 1) continue; // Links van het vak nooit aanraken.
                rest.Add(new KeyValuePair<double, IntPtr>(l, o));
            }
            // Sorting by left edge lets the chain be followed from the word outward.
            rest.Sort(delegate(KeyValuePair<double, IntPtr> a, KeyValuePair<double, IntPtr> b2)
                      { return a.Key.CompareTo(b2.Key); });
            double keten = vanafX; // aansluiting op het vervangwoord (of overschrijfvak)
            foreach (KeyValuePair<double, IntPtr> e in rest)
            {
                float l, b, r, t;
                if (FPDFPageObj_GetBounds(e.Value, out l, out b, out r, out t) == 0) continue;
                // Example: vanafX 80 and objects at 82–100, 105–130 and 200–220 with a 30-point
                // limit: the first two move and stretch the chain to 130, the third lies 70 points
                // off and ends the walk.
                if (l - keten > dichtbij) break; // open eind: rest van deze regel blijft staan
                // The chain continues from the object's right edge as it was before its own shift,
                // because its bounds were read first.
                keten = r; // vervolgens alleen direct aansluitende rest (zelfde rij)
                FPDFPageObj_Transform(e.Value, 1, 0, 0, 1, delta, 0);
            }
        }

        /// <summary>Een wit vlak tekenen in het vak waar tekst stond, via een
        /// witte bitmap die tot het vak geschaald wordt.</summary>
        private static bool VoegWitteDekking(IntPtr doc, IntPtr page,
            double links, double onder, double breedte, double hoogte)
        {
            // The new image object belongs to this method until it is inserted, so each failure
            // destroys it.
            IntPtr img = FPDFPageObj_NewImageObj(doc);
            if (img == IntPtr.Zero) return false;
            // A tiny 4 by 4 white bitmap is enough because the image object is stretched by its
            // matrix.
            using (Bitmap bmp = new Bitmap(4, 4, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.Clear(Color.White);
                System.Drawing.Imaging.BitmapData bd = bmp.LockBits(
                    new Rectangle(0, 0, 4, 4),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    IntPtr bitmap = FPDFBitmap_CreateEx(4, 4, 4 /* BGRA */, bd.Scan0, bd.Stride);
                    if (bitmap == IntPtr.Zero) { FPDFPageObj_Destroy(img); return false; }
                    int ok = FPDFImageObj_SetBitmap(ref page, 1, img, bitmap);
                    FPDFBitmap_Destroy(bitmap);
                    if (ok == 0) { FPDFPageObj_Destroy(img); return false; }
                }
                finally { bmp.UnlockBits(bd); }
            }
            // An image object is drawn into the unit square, so scaling by breedte and hoogte and
            // moving to (links, onder) makes it cover exactly that rectangle.
            FPDFPageObj_Transform(img, breedte, 0, 0, hoogte, links, onder);
            // Inserted last, so it is painted above the existing text.
            FPDFPage_InsertObject(page, img);
            return true;
        }

        /// <summary>Bovenste object dat het punt bevat (filter: soort; 0 = alles).</summary>
        private static IntPtr BovensteObjectOp(IntPtr page, double x, double y, int soort)
        {
            int n = FPDFPage_CountObjects(page);
            // Last index first, because the highest index is painted last and is topmost;
            // IntPtr.Zero means nothing of the wanted kind contains the point.
            for (int i = n - 1; i >= 0; i--)
            {
                IntPtr o = FPDFPage_GetObject(page, i);
                int t = FPDFPageObj_GetType(o);
                if (soort != 0 && t != soort) continue;
                float l, b, r, tt;
                if (FPDFPageObj_GetBounds(o, out l, out b, out r, out tt) == 0) continue;
                if (x >= l && x <= r && y >= b && y <= tt) return o;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Objecten waarvan het midden in de selectie ligt verwijderen (filter: soort;
        /// 0 = alles). Alleen tekst, paden en afbeeldingen; een paginavullend pad
        /// (achtergrond) blijft staan.
        /// </summary>
        public static TekstBewerkResultaat VerwijderObjectenInVak(byte[] pdf, int pagina1,
            double links, double onder, double rechts, double boven, int soort)
        {
            TekstBewerkResultaat res = new TekstBewerkResultaat();
            string fout;
            if (!PdfiumRenderer.Beschikbaar(out fout)) { res.Fout = fout; return res; }
            GCHandle hPdf = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            try
            {
                IntPtr doc = FPDF_LoadMemDocument(hPdf.AddrOfPinnedObject(), pdf.Length, null);
                if (doc == IntPtr.Zero) { res.Fout = "document niet leesbaar"; return res; }
                try
                {
                    IntPtr page = FPDF_LoadPage(doc, pagina1 - 1);
                    if (page == IntPtr.Zero) { res.Fout = "pagina niet laadbaar"; return res; }
                    try
                    {
                        double paginaBreedte = 0, paginaHoogte = 0;
                        // Without the page-size calls the width stays 0, which turns off the
                        // background-path check.
                        try { paginaBreedte = FPDF_GetPageWidthF(page); paginaHoogte = FPDF_GetPageHeightF(page); }
                        catch { }
                        var keuze = new List<IntPtr>();
                        int n = FPDFPage_CountObjects(page);
                        for (int i = 0; i < n; i++)
                        {
                            IntPtr o = FPDFPage_GetObject(page, i);
                            int t = FPDFPageObj_GetType(o);
                            if (soort != 0 && t != soort) continue;
                            // alleen tekst, paden en afbeeldingen
                            if (t < 1 || t > 3) continue;
                            float l, b, r, tt;
                            if (FPDFPageObj_GetBounds(o, out l, out b, out r, out tt) == 0) continue;
                            double mx = (l + r) / 2, my = (b + tt) / 2;
                            // Only the centre must lie in the selection, so objects partly outside
                            // it can still go.
                            if (mx < links || mx > rechts || my < onder || my > boven) continue;
                            // paginavullend pad (achtergrond) blijft staan
                            if (t == 2 && paginaBreedte > 0 && (r - l) > paginaBreedte * 0.9 && (tt - b) > paginaHoogte * 0.9) continue;
                            keuze.Add(o);
                        }
                        if (keuze.Count == 0) { res.Fout = "niets in de selectie"; return res; }
                        // Objects are collected first and removed afterwards, so removal does not
                        // shift the indices the loop walks.
                        foreach (IntPtr o in keuze)
                            { if (FPDFPage_RemoveObject(page, o) != 0) FPDFPageObj_Destroy(o); }
                        if (FPDFPage_GenerateContent(page) == 0) { res.Fout = "inhoud hergenereren mislukt"; return res; }
                        res.Pdf = Opslaan(doc);
                        // The count in Wijze is the number of selected objects.
                        if (res.Pdf != null) { res.Gelukt = true; res.Wijze = "verwijderd:" + keuze.Count; }
                        else res.Fout = "opslaan mislukt";
                        return res;
                    }
                    finally { FPDF_ClosePage(page); }
                }
                finally { FPDF_CloseDocument(doc); }
            }
            catch (Exception ex) { res.Fout = ex.Message; return res; }
            finally { hPdf.Free(); }
        }

        // ---- de tekst van een pagina via PDFium ----

        public static string PaginaTekst(byte[] pdf, int pagina1)
        {
            string fout;
            if (!PdfiumRenderer.Beschikbaar(out fout) || pdf == null) return "";
            GCHandle hPdf = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            try
            {
                IntPtr doc = FPDF_LoadMemDocument(hPdf.AddrOfPinnedObject(), pdf.Length, null);
                if (doc == IntPtr.Zero) return "";
                try
                {
                    IntPtr page = FPDF_LoadPage(doc, pagina1 - 1);
                    if (page == IntPtr.Zero) return "";
                    try
                    {
                        IntPtr textPage = FPDFText_LoadPage(page);
                        if (textPage == IntPtr.Zero) return "";
                        try
                        {
                            int aantal = FPDFText_CountChars(textPage);
                            if (aantal <= 0) return "";
                            // One extra slot for the terminating NUL that FPDFText_GetText writes.
                            ushort[] buf = new ushort[aantal + 1];
                            int gezien = FPDFText_GetText(textPage, 0, aantal, buf);
                            System.Text.StringBuilder sb = new System.Text.StringBuilder(aantal);
                            // gezien counts that NUL, so the loop stops one short of it; a return
                            // of 0 or 1 yields an empty string.
                            for (int i = 0; i < gezien - 1; i++) sb.Append((char)buf[i]);
                            return sb.ToString();
                        }
                        finally { FPDFText_ClosePage(textPage); }
                    }
                    finally { FPDF_ClosePage(page); }
                }
                finally { FPDF_CloseDocument(doc); }
            }
            catch { return ""; }
            finally { hPdf.Free(); }
        }

        /// <summary>Tekst van een tekstobject (UTF-16-buffer van pdfium).</summary>
        private static string TekstVanObject(IntPtr obj, IntPtr textPage)
        {
            // Returns null only when a call throws, and an empty string when the object holds no
            // text.
            try
            {
                // The first call only asks for the size in bytes, including the two-byte
                // terminator.
                uint benodigd = FPDFTextObj_GetText(obj, textPage, null, 0);
                if (benodigd <= 2) return ""; // alleen het afsluitende nul-teken
                // The array is sized by the byte count, so it is twice as long as needed; the loop
                // stops at the returned length, which is in bytes: gezien / 2 characters.
                ushort[] buf = new ushort[benodigd];
                uint gezien = FPDFTextObj_GetText(obj, textPage, buf, benodigd);
                System.Text.StringBuilder sb = new System.Text.StringBuilder((int)gezien);
                // Example: a five-character text reports 12 bytes, so t runs from 0 to 4.
                for (uint t = 0; t + 1 < gezien / 2; t++) sb.Append((char)buf[t]);
                return sb.ToString();
            }
            catch { return null; }
        }

        /// <summary>Fontnaam met de gevraagde stijl (0 = uit, 1 = aan, anders
        /// ongewijzigd): de bestaande vet-/schuin-woorden gaan er eerst uit.</summary>
        private static string MetStijl(string familie, int vet, int schuin)
        {
            // Padding with spaces and trimming afterwards removes the spaces left behind where
            // words were cut out.
            string s = " " + familie + " ";
            // Words are removed wherever they occur in the name, in any letter case, and only when
            // the flag is 0 or 1.
            if (vet == 0 || vet == 1)
                foreach (string w in new[] { "bold", "black", "heavy", "semibold" })
                    s = Regex.Replace(s, w, "", RegexOptions.IgnoreCase);
            if (schuin == 0 || schuin == 1)
                foreach (string w in new[] { "italic", "oblique" })
                    s = Regex.Replace(s, w, "", RegexOptions.IgnoreCase);
            s = s.Trim();
            // Example: "Arial Bold Italic" with vet 0 and schuin 1 loses both words, is trimmed to
            // "Arial" and becomes "Arial italic"; with vet 2 it would become "Arial Bold italic".
            if (vet == 1) s += " bold";
            if (schuin == 1) s += " italic";
            return s;
        }

        /// <summary>
        /// Attributen (vet/schuin/korps/kleur/familie) van het eerste tekstobject
        /// in het woordvak — voor het blok Attributen. Leeg als de PDF niet te
        /// openen is.
        /// </summary>
        public static WoordAttributen LeesAttributen(byte[] pdf, int pagina1,
            double links, double rechts, double basislijn, double stijg, double daal)
        {
            // Fields keep the defaults of a new WoordAttributen when the PDF, the page or a
            // matching object is missing or any call throws.
            WoordAttributen w = new WoordAttributen();
            string fout;
            if (!PdfiumRenderer.Beschikbaar(out fout) || pdf == null) return w;
            GCHandle hPdf = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            try
            {
                IntPtr doc = FPDF_LoadMemDocument(hPdf.AddrOfPinnedObject(), pdf.Length, null);
                if (doc == IntPtr.Zero) return w;
                try
                {
                    IntPtr page = FPDF_LoadPage(doc, pagina1 - 1);
                    if (page == IntPtr.Zero) return w;
                    try
                    {
                        // Same box as the overlay: 2 points below the baseline unless a negative
                        // daal is given, 10 points above unless a positive stijg is given.
                        double vakOnder = basislijn + (daal < 0 ? daal : -2);
                        double vakBoven = basislijn + (stijg > 0 ? stijg : 10);
                        int n = FPDFPage_CountObjects(page);
                        for (int i = 0; i < n; i++)
                        {
                            IntPtr o = FPDFPage_GetObject(page, i);
                            if (FPDFPageObj_GetType(o) != 1) continue;
                            float l, b, r, t;
                            if (FPDFPageObj_GetBounds(o, out l, out b, out r, out t) == 0) continue;
                            if (r < links - 1 || l > rechts + 1 || t < vakOnder - 1 || b > vakBoven + 1) continue;
                            // eerste object in het vak: neem zijn attributen
                            w.Korps = EffectieveKorps(o, w.Korps);
                            uint fr, fg, fb, fa;
                            if (FPDFPageObj_GetFillColor(o, out fr, out fg, out fb, out fa) != 0)
                            { w.R = (int)fr; w.G = (int)fg; w.B = (int)fb; }
                            w.Familie = FontFamilie(o);
                            string f = w.Familie.ToLowerInvariant();
                            // Bold and italic are read from substrings of the family name, not
                            // from font flags.
                            w.Vet = f.Contains("bold") || f.Contains("black") || f.Contains("heavy");
                            w.Schuin = f.Contains("italic") || f.Contains("oblique");
                            break;
                        }
                    }
                    finally { FPDF_ClosePage(page); }
                }
                finally { FPDF_CloseDocument(doc); }
            }
            catch { }
            finally { hPdf.Free(); }
            return w;
        }

        /// <summary>Positie van het gezochte woord in de tekst, als los woord en
        /// precies één keer; anders -1.</summary>
        private static int LosWoordIndex(string tekst, string woord)
        {
            if (string.IsNullOrEmpty(tekst) || string.IsNullOrEmpty(woord)) return -1;
            int idx = -1;
            int zoek = 0;
            // Moving on by one character after each hit also finds overlapping occurrences.
            while ((zoek = tekst.IndexOf(woord, zoek, StringComparison.Ordinal)) >= 0)
            {
                // A hit counts only if no letter or digit touches it on either side.
                bool voor = zoek == 0 || !char.IsLetterOrDigit(tekst[zoek - 1]);
                int na = zoek + woord.Length;
                bool achter = na >= tekst.Length || !char.IsLetterOrDigit(tekst[na]);
                if (voor && achter)
                {
                    if (idx >= 0) return -1; // meer dan een keer: niet eenduidig
                    idx = zoek;
                }
                zoek++;
            }
            // Example: in "de kat en de hond", "kat" gives 3, "de" gives -1 because it stands
            // alone twice, and "ka" gives -1 because "t" follows it.
            return idx;
        }

        /// <summary>Tekst van alles dat (nog) in een bepaald vlak van de pagina ligt
        /// — voor de eindcontrole of de bewerking het bedoelde vak raakt.</summary>
        public static string TekstInVak(byte[] pdf, int pagina1, double links, double onder,
                                        double rechts, double boven)
        {
            string fout;
            if (!PdfiumRenderer.Beschikbaar(out fout) || pdf == null) return "";
            GCHandle hPdf = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            try
            {
                IntPtr doc = FPDF_LoadMemDocument(hPdf.AddrOfPinnedObject(), pdf.Length, null);
                if (doc == IntPtr.Zero) return "";
                try
                {
                    IntPtr page = FPDF_LoadPage(doc, pagina1 - 1);
                    if (page == IntPtr.Zero) return "";
                    try
                    {
                        IntPtr textPage = FPDFText_LoadPage(page);
                        if (textPage == IntPtr.Zero) return "";
                        try
                        {
                            // At most 512 UTF-16 units are read; longer text inside the rectangle
                            // is cut off.
                            ushort[] buf = new ushort[512];
                            // PDFium takes the rectangle as left, top, right, bottom, so boven is
                            // passed before onder.
                            int gezien = FPDFText_GetBoundedText(textPage, links, boven, rechts, onder, buf, buf.Length);
                            System.Text.StringBuilder sb = new System.Text.StringBuilder(Math.Max(0, gezien));
                            // Copying stops at the count PDFium returns or at the first NUL,
                            // whichever comes first.
                            for (int i = 0; i < gezien && buf[i] != 0; i++) sb.Append((char)buf[i]);
                            return sb.ToString();
                        }
                        finally { FPDFText_ClosePage(textPage); }
                    }
                    finally { FPDF_ClosePage(page); }
                }
                finally { FPDF_CloseDocument(doc); }
            }
            catch { return ""; }
            finally { hPdf.Free(); }
        }

        /// <summary>Typografische familie (en lettersoort) van een tekstobject
        /// (bv. "DINEngschrift-Std"), via de pdfium-familienaam, anders de fontnaam.</summary>
        private static string FontFamilie(IntPtr tekstObj)
        {
            try
            {
                IntPtr font = FPDFTextObj_GetFont(tekstObj);
                if (font == IntPtr.Zero) return "";
                try
                {
                    // Both name calls return a byte length including a trailing NUL, so a length
                    // of 1 or less means no name and the last byte is dropped when decoding.
                    UIntPtr n = FPDFFont_GetFamilyName(font, null, UIntPtr.Zero);
                    if (n.ToUInt32() > 1)
                    {
                        byte[] b = new byte[(int)n.ToUInt32()];
                        FPDFFont_GetFamilyName(font, b, n);
                        return System.Text.Encoding.UTF8.GetString(b, 0, b.Length - 1);
                    }
                }
                catch (EntryPointNotFoundException) { }
                // Reached when the family name is empty or the call is absent from pdfium.dll; the
                // font name is tried next.
                try
                {
                    uint n = FPDFFont_GetFontName(font, null, 0);
                    if (n > 1)
                    {
                        byte[] b = new byte[(int)n];
                        FPDFFont_GetFontName(font, b, n);
                        return System.Text.Encoding.UTF8.GetString(b, 0, b.Length - 1);
                    }
                }
                catch (EntryPointNotFoundException) { }
            }
            catch { }
            // An empty name or any other exception gives an empty string.
            return "";
        }

        /// <summary>
        /// Returns a font handle the caller closes with FPDFFont_Close, or IntPtr.Zero when no
        /// matching file exists or loading throws.
        /// </summary>
        private static IntPtr LaadSysteemFont(IntPtr doc, string familie, string tekst)
        {
            string pad = SysteemFontPad(familie);
            if (pad == null) return IntPtr.Zero;
            try
            {
                byte[] data = File.ReadAllBytes(pad);
                // The file bytes stay pinned only for the duration of FPDFText_LoadFont.
                GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
                try
                {
                    // Example: "Café" keeps every character at 255 or below and loads as a simple
                    // font (cid 0); "€" is U+20AC and forces a CID font; empty text keeps the CID
                    // default.
                    int cid = 1; // standaard: CID-font (unicode)
                    if (!string.IsNullOrEmpty(tekst))
                    {
                        // alleen tekens tot 255: een eenvoudig font volstaat
                        cid = 0;
                        foreach (char ch in tekst) if (ch > 255) { cid = 1; break; }
                    }
                    return FPDFText_LoadFont(doc, h.AddrOfPinnedObject(), (uint)data.Length, 2 /* TrueType */, cid);
                }
                finally { h.Free(); }
            }
            catch { return IntPtr.Zero; }
        }

        /// <summary>Systeemfont (volledig pad) behorend bij een typografische familie/stijl, of null.</summary>
        public static string SysteemFontPad(string familie)
        {
            string s = (familie ?? "").ToLowerInvariant();
            int plus = s.IndexOf('+');
            // A '+' as the very last character leaves the name as it is.
            if (plus >= 0 && plus + 1 < s.Length) s = s.Substring(plus + 1); // ABCDEF+Calibri
            bool vet = s.Contains("bold") || s.Contains("black") || s.Contains("heavy") || s.Contains("semibold");
            bool schuin = s.Contains("italic") || s.Contains("oblique");
            string[] stel = null;
            // The first family in this order that appears in the name decides the file set.
            if (s.Contains("calibri")) stel = new[] { "calibri", "calibrib", "calibrii", "calibriz" };
            else if (s.Contains("arial"))  stel = new[] { "arial", "arialbd", "ariali", "arialbi" };
            else if (s.Contains("times"))  stel = new[] { "times", "timesbd", "timesi", "timesbi" };
            else if (s.Contains("courier")) stel = new[] { "cour", "courbd", "couri", "courbi" };
            else if (s.Contains("georgia")) stel = new[] { "georgia", "georgiab", "georgiai", "georgiaz" };
            else if (s.Contains("verdana")) stel = new[] { "verdana", "verdanab", "verdanai", "verdanaz" };
            else if (s.Contains("tahoma"))  stel = new[] { "tahoma", "tahomabd", "tahoma", "tahomabd" }; // geen schuine variant
            else if (s.Contains("segoe"))   stel = new[] { "segoeui", "segoeuib", "segoeuii", "segoeuiz" };
            else if (s.Contains("trebuchet")) stel = new[] { "trebuc", "trebucbd", "trebucit", "trebucbi" };
            else if (s.Contains("comic"))   stel = new[] { "comic", "comicbd", "comici", "comicz" };
            else if (s.Contains("impact"))  stel = new[] { "impact", "impact", "impact", "impact" }; // impact heeft slechts één sterkte
            // Index into the four file names: 0 regular, 1 bold, 2 italic, 3 bold italic;
            // "ABCDEF+Arial-BoldItalic" becomes "arial-bolditalic", sets both flags and picks
            // "arialbi".
            int soort = (vet ? 1 : 0) + (schuin ? 2 : 0);
            if (stel == null) return null;
            string bestand = stel[soort];
            try
            {
                string mapFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                // When the Fonts special folder is empty, the Fonts folder under the Windows
                // folder is used.
                if (string.IsNullOrEmpty(mapFonts))
                    mapFonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
                string p = Path.Combine(mapFonts, bestand + ".ttf");
                if (File.Exists(p)) return p;
                p = Path.Combine(mapFonts, stel[0] + ".ttf"); // anders het regulier
                return File.Exists(p) ? p : null;
            }
            catch { return null; }
        }

        /// <summary>Standaard-PDF-lettertype bij een typografische familienaam.</summary>
        public static string StandaardFontVoor(string familie)
        {
            // Serif-like names map to the Times group and monospaced names to Courier, checked in
            // that order; every other name, an empty one included, maps to Helvetica. All results
            // are standard PDF font names for FPDFText_LoadStandardFont.
            string s = (familie ?? "").ToLowerInvariant();
            bool vet = s.Contains("bold") || s.Contains("black") || s.Contains("heavy");
            bool schuin = s.Contains("italic") || s.Contains("oblique");
            if (s.Contains("times") || s.Contains("serif")
                || s.Contains("georgia") || s.Contains("cambria"))
            {
                if (vet && schuin) return "Times-BoldItalic";
                if (vet) return "Times-Bold";
                if (schuin) return "Times-Italic";
                return "Times-Roman";
            }
            if (s.Contains("courier") || s.Contains("consolas") || s.Contains("mono"))
            {
                if (vet && schuin) return "Courier-BoldOblique";
                if (vet) return "Courier-Bold";
                if (schuin) return "Courier-Oblique";
                return "Courier";
            }
            if (vet && schuin) return "Helvetica-BoldOblique";
            if (vet) return "Helvetica-Bold";
            if (schuin) return "Helvetica-Oblique";
            return "Helvetica";
        }

        private static byte[] Opslaan(IntPtr doc)
        {
            // Collects the serialized document in memory; returns null when saving fails or yields
            // no bytes.
            using (MemoryStream ms = new MemoryStream())
            {
                WriteBlockDelegate cb = delegate(IntPtr pThis, IntPtr pData, uint size)
                {
                    // Each block is copied out of native memory into the stream before the
                    // callback returns.
                    if (size > 0)
                    {
                        byte[] chunk = new byte[size];
                        Marshal.Copy(pData, chunk, 0, (int)size);
                        ms.Write(chunk, 0, chunk.Length);
                    }
                    // Returning 1 tells PDFium the block was written, so the save goes on.
                    return 1;
                };
                // fw is marshalled for the call, and the delegate inside it becomes a native
                // function pointer.
                FileWrite fw = new FileWrite { WriteBlock = cb };
                int ok = FPDF_SaveAsCopy(doc, fw, 0);
                // Keeps the delegate alive until FPDF_SaveAsCopy has returned, so the garbage
                // collector cannot reclaim it while native code still holds its function pointer.
                GC.KeepAlive(cb);
                return ok != 0 && ms.Length > 0 ? ms.ToArray() : null;
            }
        }
    }
}
