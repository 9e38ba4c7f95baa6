/*
 * Turns a scanned signature bitmap into ink on a transparent background. SignatureSettings carries
 * the brightness threshold (Luminosity.Value), an optional tint colour and the number of
 * thickening passes; Default uses threshold 115, no colour and no thickening. MakeTransparent
 * first lets GDI+ clear pure white, then edits pixels in place through LockBits. Pixels above the
 * threshold are cleared, those just below it fade, and the rest are tinted or darkened with a
 * precomputed ink curve. Dilate then grows the strokes one pixel per pass. The input bitmap itself
 * is changed and returned.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PDFixer
{
    class SignEffect
    {
        public int Min { get; set; }
        public int Max { get; set; }
        public int Value { get; set; }
        public bool Selected { get; set; }
    }

    class SignatureSettings
    {
        public SignEffect Luminosity { get; set; }
        public Color Color { get; set; }
        public bool IsColorSelected { get; set; }
        public int Thickness { get; set; } // pixels (0 = geen verdikking)

        public static SignatureSettings Default
        {
            get
            {
                return new SignatureSettings()
                {
                    Luminosity = new SignEffect() { Min = 0, Max = 265, Value = 115, Selected = false },
                    IsColorSelected = false,
                    Thickness = 0
                };
            }
        }
    }

    static class SignatureEngine
    {
        // Inktcurve voor de handtekening: maakt grijze pixels donkerder (gamma 1.7),
        // zodat de lijnen meer op pen-inkt lijken.
        private static readonly byte[] _inkCurve = BuildInkCurve();

        /// <summary>
        /// Built once as a lookup table; black and white map to themselves, and a mid grey of 128
        /// gives 255 × (128/255)^1.7 ≈ 79.
        /// </summary>
        private static byte[] BuildInkCurve()
        {
            byte[] c = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                c[i] = (byte)Math.Round(255.0 * Math.Pow(i / 255.0, 1.7));
            }
            return c;
        }

        /// <summary>
        /// Maakt de achtergrond van een gescande handtekening transparant, direct op de
        /// bitmap data (unsafe code).
        ///
        /// Logica per pixel (helderheid = gewogen grijswaarde):
        /// - Gray > Luminosity.Value → volledig transparant (alpha=0)
        /// - Gray tussen Value - max(8, Value/16) en Value → dekking loopt af
        /// - Overige pixels blijven zichtbaar; met kleurkeuze krijgen ze die kleur,
        ///   anders worden ze via de inktcurve donkerder gemaakt.
        /// Daarna wordt de lijn Thickness keer verdikt.
        /// </summary>
        public static unsafe Bitmap MakeTransparent(Bitmap src, SignatureSettings settings)
        {
            // Stap 1: klap wit → transparant (wat niet wit is, blijft zichtbaar)
            src.MakeTransparent(Color.White);

            // Tussen semiWhite en Value wordt de dekking geleidelijk verlaagd;
            // daarboven wordt de pixel transparant.
            int white = settings.Luminosity.Value;
            // The fade band is max(8, white/16) wide: the default 115 gives 115/16 = 7, so 8 and
            // semiWhite 107; 265 gives 16 and 249; small thresholds clamp at 0.
            int semiWhite = white - Math.Max(8, white / 16);
            if (semiWhite < 0) semiWhite = 0;

            // Lock bits voor directe pixel-level manipulatie
            var bd = src.LockBits(
                new Rectangle(0, 0, src.Width, src.Height),
                ImageLockMode.ReadWrite,
                src.PixelFormat
            );

            // The loop steps through bytes, so the row width is counted in bytes rather than
            // pixels.
            int bytesPerPixel = Image.GetPixelFormatSize(src.PixelFormat) / 8;
            int height = bd.Height;
            int widthBytes = bd.Width * bytesPerPixel;
            byte* scan0 = (byte*)bd.Scan0;

            for (int y = 0; y < height; y++)
            {
                // Rows start at multiples of Stride rather than width × bytesPerPixel, because
                // GDI+ may pad each row.
                byte* row = scan0 + y * bd.Stride;
                for (int x = 0; x < widthBytes; x += bytesPerPixel)
                {
                    // BGRA layout (na MakeTransparent is de bitmap 32bpp ARGB)
                    byte b = row[x];
                    byte g = row[x + 1];
                    byte r = row[x + 2];
                    byte a = row[x + 3];

                    // Bereken de waargenomen helderheid van het origineel.
                    int gray = (int)Math.Sqrt(r * r * 0.241 + g * g * 0.691 + b * b * 0.068);

                    // The weights add up to 1.0, so gray never exceeds 255; a threshold above 255
                    // clears nothing here.
                    if (gray > white)
                    {
                        // Volledig transparant
                        r = 255; g = 255; b = 255; a = 0;
                    }
                    else
                    {
                        // With white 115 and semiWhite 107, gray 111 and alpha 255 give 255 × 4 /
                        // 8 = 127; the white > semiWhite check avoids dividing by zero when the
                        // threshold is 0.
                        if (gray > semiWhite && white > semiWhite)
                            a = (byte)(a * (white - gray) / (white - semiWhite));

                        if (settings.IsColorSelected)
                        {
                            r = settings.Color.R;
                            g = settings.Color.G;
                            b = settings.Color.B;
                            // The colour's own alpha scales the remaining opacity; alpha 200 with
                            // Color.A 128 gives 200 × 128 / 255 = 100.
                            a = (byte)(a * settings.Color.A / 255);
                        }
                        else
                        {
                            // Each channel is darkened separately with the same curve, so a blue
                            // pen stays blue but deeper.
                            r = _inkCurve[r];
                            g = _inkCurve[g];
                            b = _inkCurve[b];
                        }
                    }

                    row[x] = b;
                    row[x + 1] = g;
                    row[x + 2] = r;
                    row[x + 3] = a;
                }
            }

            // The bits must be unlocked before Dilate locks the same bitmap again.
            src.UnlockBits(bd);

            // Stap 3: verdikking
            for (int i = 0; i < settings.Thickness; i++)
            {
                Dilate(src);
            }

            return src;
        }

        /// <summary>
        /// Each pixel takes the colour and alpha of the most opaque pixel in its 3×3 neighbourhood.
        /// Reads come from a snapshot, so a single pass widens strokes by exactly one pixel.
        /// Bitmaps that are not 4 bytes per pixel are left unchanged.
        /// </summary>
        private static unsafe void Dilate(Bitmap src)
        {
            var bd = src.LockBits(
                new Rectangle(0, 0, src.Width, src.Height),
                ImageLockMode.ReadWrite,
                src.PixelFormat
            );
            try
            {
                int bpp = Image.GetPixelFormatSize(src.PixelFormat) / 8;
                if (bpp != 4) return;
   
                int w = bd.Width;
                int h = bd.Height;
                int stride = bd.Stride;
   
                byte[] scan = new byte[stride * h];
                // The snapshot includes row padding, so indexes computed with stride are valid in
                // both scan and scan0.
                Marshal.Copy(bd.Scan0, scan, 0, scan.Length);
                byte* scan0 = (byte*)bd.Scan0;
   
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int i = (y * stride) + (x * bpp);
                        byte best = scan[i + 3];
                        int bestIdx = i;
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            int yy = y + dy;
                            if (yy < 0 || yy >= h) continue;
                            for (int dx = -1; dx <= 1; dx++)
                            {
                                int xx = x + dx;
                                if (xx < 0 || xx >= w) continue;
                                int j = (yy * stride) + (xx * bpp);
                                if (scan[j + 3] > best)
                                {
                                    best = scan[j + 3];
                                    bestIdx = j;
                                }
                            }
                        }
                        // The pixel is written only when a neighbour is strictly more opaque; on
                        // equal alpha it keeps its own colour.
                        if (bestIdx != i)
                        {
                            scan0[i] = scan[bestIdx];
                            scan0[i + 1] = scan[bestIdx + 1];
                            scan0[i + 2] = scan[bestIdx + 2];
                            scan0[i + 3] = best;
                        }
                    }
                }
            }
            finally
            {
                src.UnlockBits(bd);
            }
        }
    }
}
