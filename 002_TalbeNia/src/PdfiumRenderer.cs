/*
 * Renders one page of a PDF held in a byte array to a 32-bit GDI+ bitmap through the native PDFium
 * library, and saves such bitmaps to disk. Beschikbaar finds and loads pdfium.dll once per process
 * and caches the result in static state behind a lock. RenderPage calls it first, opens the
 * document and page, has PDFium paint straight into the bitmap's locked pixel buffer, and then
 * overlays form fields via TekenFormulierlaag. The pixel size follows from the page size in points
 * and the requested DPI. BewaarBitmap chooses the image format from the file extension and falls
 * back to JPEG.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace TalbeNia
{
    /// <summary>
    /// Renderert PDF-pagina's naar bitmap via PDFium (pdfium.dll naast de exe; p/invoke).
    /// Pagina-formaat in punten (1 pt = 1/72 inch), resolutie via DPI. Beide ondersteund,
    /// onafhankelijk (hoog formaat / lage resolutie).
    /// </summary>
    public static class PdfiumRenderer
    {
        private const int FPDFBitmap_BGRA = 4;     // byte-volgorde in geheugen: B,G,R,A
        private const int FPDF_ANNOT = 0x01;        // annotaties tekenen
        /// <summary>
        /// Guards _initialized and _loadError, so the DLL search and FPDF_InitLibrary run at most
        /// once even when several threads render at the same time.
        /// </summary>
        private static readonly object InitLock = new object();
        private static bool _initialized;
        /// <summary>
        /// Set by the first failed search, after which later calls return this text without
        /// searching again; nothing here clears it.
        /// </summary>
        private static string _loadError;

        /// <summary>
        /// Loading pdfium.dll by full path puts it into the process, so the pdfium.dll imports
        /// below resolve to that already loaded module.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_InitLibrary();
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string password);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDF_LoadPage(IntPtr doc, int pageIndex);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_ClosePage(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY,
            int sizeX, int sizeY, int rotate, int flags);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDFBitmap_Destroy(IntPtr bitmap);

        // Formuliervelden (AcroForms): FPDF_LoadPage levert annotaties, maar de WEERGAVE
        // van formuliervelden gaat via het form-fill environment (FPDF_FFLDraw).
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDFDOC_InitFormFillEnvironment(IntPtr doc, IntPtr formInfo);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDFDOC_ExitFormFillEnvironment(IntPtr formHandle);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_FFLDraw(IntPtr formHandle, IntPtr bitmap, IntPtr page,
            int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

        /// <summary>PDFium beschikbaar? pdfium.dll in de map van de assembly (bv. bin\x64 of
        /// bin\x86) of als pad in de omgevingsvariabele TALBENIAIUM.</summary>
        public static bool Beschikbaar(out string reden)
        {
            lock (InitLock)
            {
                // A cached success or failure returns at once; only the first call does the
                // search.
                if (_initialized) { reden = null; return true; }
                if (_loadError != null) { reden = _loadError; return false; }

                // pdfium.dll is bitness-gebonden: laad de variant die bij het proces hoort.
                string bitness = IntPtr.Size == 8 ? "x64" : "x86";
                string dir = Path.GetDirectoryName(typeof(PdfiumRenderer).Assembly.Location) ?? ".";
                // Candidates are tried in this order: the environment variable, the assembly
                // folder, a bitness subfolder, then pdfium folders at the same level and one or
                // two levels up. The first one that loads wins.
                string[] kandidaten =
                {
                    Environment.GetEnvironmentVariable("TALBENIAIUM"),
                    Path.Combine(dir, "pdfium.dll"),
                    Path.Combine(dir, bitness, "pdfium.dll"),
                    Path.Combine(dir, "pdfium", bitness, "bin", "pdfium.dll"),
                    Path.Combine(dir, "..", "pdfium", bitness, "bin", "pdfium.dll"),
                    Path.Combine(dir, "..", "..", "pdfium", bitness, "bin", "pdfium.dll"),
                };
                foreach (string k in kandidaten)
                {
                    // An unset environment variable gives null, which is skipped here.
                    if (string.IsNullOrEmpty(k) || !File.Exists(k)) continue;
                    // A file that exists but fails to load is skipped, and the next candidate is
                    // tried.
                    if (LoadLibrary(Path.GetFullPath(k)) != IntPtr.Zero)
                    {
                        FPDF_InitLibrary();
                        _initialized = true;
                        reden = null;
                        return true;
                    }
                }
                // Reached only when every candidate is missing or fails to load.
                _loadError = "pdfium.dll (" + bitness + ") niet gevonden of niet laadbaar";
                reden = _loadError;
                return false;
            }
        }

        /// <summary>Rendert pagina <paramref name="pageNumber"/> (1-gebaseerd) op <paramref name="dpi"/>.</summary>
        public static Bitmap RenderPage(byte[] pdf, int pageNumber, double dpi)
        {
            string reden;
            if (!Beschikbaar(out reden))
                throw new InvalidOperationException(reden);

            // PDFium reads the document from this memory for as long as the document is open. The
            // array is pinned so the GC cannot move it, and it is freed only after
            // FPDF_CloseDocument has run.
            GCHandle pin = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            try
            {
                IntPtr doc = FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), pdf.Length, null);
                if (doc == IntPtr.Zero)
                    throw new InvalidOperationException("PDFium kan het document niet lezen");
                try
                {
                    // pageNumber is 1-based and PDFium is 0-based, so page 1 of a 3-page document
                    // becomes index 0 and 4 is rejected.
                    if (pageNumber < 1 || pageNumber > FPDF_GetPageCount(doc))
                        throw new ArgumentOutOfRangeException("pageNumber");
                    IntPtr page = FPDF_LoadPage(doc, pageNumber - 1);
                    if (page == IntPtr.Zero)
                        throw new InvalidOperationException("PDFium kan de pagina niet laden");
                    try
                    {
                        // ceil met kleine marge: floating point mag geen pixel kosten
                        int wpx = Math.Max(1, (int)Math.Ceiling(FPDF_GetPageWidthF(page) * dpi / 72.0 - 0.0001));
                        int hpx = Math.Max(1, (int)Math.Ceiling(FPDF_GetPageHeightF(page) * dpi / 72.0 - 0.0001));

                        // Format32bppArgb stores pixels as B,G,R,A in memory, the same layout as
                        // FPDFBitmap_BGRA, so no conversion is needed.
                        Bitmap bmp = new Bitmap(wpx, hpx, PixelFormat.Format32bppArgb);
                        BitmapData bd = bmp.LockBits(new Rectangle(0, 0, wpx, hpx),
                            ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                        try
                        {
                            // The PDFium bitmap wraps the GDI+ buffer through Scan0 and Stride, so
                            // rendering writes directly into bmp with no copy.
                            IntPtr pdfBmp = FPDFBitmap_CreateEx(wpx, hpx, FPDFBitmap_BGRA, bd.Scan0, bd.Stride);
                            if (pdfBmp == IntPtr.Zero)
                                throw new InvalidOperationException("PDFium-bitmap mislukt");
                            FPDFBitmap_FillRect(pdfBmp, 0, 0, wpx, hpx, 0xFFFFFFFF); // witte achtergrond
                            // Rendering starts at the origin, fills the whole bitmap and uses no
                            // rotation.
                            FPDF_RenderPageBitmap(pdfBmp, page, 0, 0, wpx, hpx, 0, FPDF_ANNOT);

                            // Formuliervelden (AcroForms) bovenop de pagina tekenen.
                            TekenFormulierlaag(doc, page, pdfBmp, wpx, hpx);

                            // The wrapper is destroyed while the buffer is still locked, because
                            // it points into that buffer.
                            FPDFBitmap_Destroy(pdfBmp);
                        }
                        finally { bmp.UnlockBits(bd); }
                        // The caller owns and must dispose the returned bitmap. The page, the
                        // document and the pin are released by the finally blocks on the way out.
                        return bmp;
                    }
                    finally { FPDF_ClosePage(page); }
                }
                finally { FPDF_CloseDocument(doc); }
            }
            finally { pin.Free(); }
        }

        /// <summary>Tekent de AcroForms-velden bóven de al gerenderde pagina. Fouten worden
        /// genegeerd: een PDF zonder (bruikbare) formulierlaag blijft gewoon renderen.</summary>
        private static void TekenFormulierlaag(IntPtr doc, IntPtr page, IntPtr bitmap, int wpx, int hpx)
        {
            // Starting at zero lets the finally block tell which resources were actually obtained.
            IntPtr info = IntPtr.Zero;
            IntPtr form = IntPtr.Zero;
            try
            {
                // FPDF_FORMFILLINFO: 256 nul-bytes (alle callbacks NULL), met version = 2.
                info = Marshal.AllocHGlobal(256);
                // AllocHGlobal does not zero memory, so the bytes are cleared by hand to leave
                // every callback field NULL.
                for (int i = 0; i < 256; i++) Marshal.WriteByte(info, i, 0);
                Marshal.WriteInt32(info, 0, 2);
                form = FPDFDOC_InitFormFillEnvironment(doc, info);
                // A zero handle means no usable form environment, and the page is left as already
                // rendered.
                if (form == IntPtr.Zero) return;
                FPDF_FFLDraw(form, bitmap, page, 0, 0, wpx, hpx, 0, FPDF_ANNOT);
            }
            catch (Exception) { /* zie hierboven */ }
            finally
            {
                // The environment is exited before the info block it was created with is freed.
                if (form != IntPtr.Zero)
                    try { FPDFDOC_ExitFormFillEnvironment(form); } catch (Exception) { }
                if (info != IntPtr.Zero) Marshal.FreeHGlobal(info);
            }
        }

        public static void BewaarBitmap(Bitmap bmp, string fileName, int jpegQuality)
        {
            // A missing extension becomes an empty string, which matches none of the formats and
            // goes to JPEG.
            string ext = (Path.GetExtension(fileName) ?? "").ToLowerInvariant();
            if (ext == ".png") { bmp.Save(fileName, ImageFormat.Png); return; }
            if (ext == ".bmp") { bmp.Save(fileName, ImageFormat.Bmp); return; }
            if (ext == ".tif" || ext == ".tiff") { bmp.Save(fileName, ImageFormat.Tiff); return; }
            if (ext == ".gif") { bmp.Save(fileName, ImageFormat.Gif); return; }

            ImageCodecInfo jpg = null;
            // The loop keeps the last encoder whose format matches JPEG.
            foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                if (c.FormatID == ImageFormat.Jpeg.Guid) jpg = c;
            // Without an encoder object the quality setting cannot be passed, so the default JPEG
            // settings are used.
            if (jpg == null) { bmp.Save(fileName, ImageFormat.Jpeg); return; }
            using (EncoderParameters eps = new EncoderParameters(1))
            {
                // Quality is clamped to 1–100, so 0 becomes 1 and 150 becomes 100.
                eps.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Max(1, Math.Min(100, jpegQuality)));
                bmp.Save(fileName, jpg, eps);
            }
        }
    }
}
