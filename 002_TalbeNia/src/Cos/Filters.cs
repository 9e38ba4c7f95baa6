/*
 * Decodes stream data through its chain of PDF filters and re-encodes streams to Brotli or back to
 * Flate. Decodeer applies the Filter names in array order with the matching DecodeParms and undoes
 * predictors after Flate, Brotli or LZW; an image codec stops it with null. NaarBrotli and
 * TranscodeerBrotli build on Decodeer and, besides returning new bytes, change Filter and
 * DecodeParms in the dictionary they receive, so the caller must store the returned bytes with
 * that same dictionary. The resolve callback turns indirect references into objects at each
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrotliSharpLib;

namespace TalbeNia.Cos
{
    /// <summary>
    /// Streamfilters (§7.4): alles decoderen, en streams omzetten naar BrotliDecode (PDF 2.0)
    /// en terug naar FlateDecode.
    /// </summary>
    public static class Filters
    {
        /// <summary>
        /// Filter names, short forms included, whose data stays encoded.
        /// </summary>
        private static readonly string[] Beeldcodecs = { "DCTDecode", "DCT", "JPXDecode", "JBIG2Decode", "CCITTFaxDecode", "CCF" };

        // Brotli-kwaliteit: 11 is in beheerde code te traag voor grote streams.
        private const int Kwaliteit = 9;

        /// <summary>
        /// Decodeert alle filters van een stream (met de voorspellers uit DecodeParms). Zit er een
        /// beeldcodec tussen (DCT, JPX, JBIG2, CCITT), dan null: die data blijft gecodeerd. Een
        /// onbekend filter geeft een PdfException.
        /// </summary>
        public static byte[] Decodeer(PdfDict dict, byte[] raw, Func<PdfObject, PdfObject> resolve)
        {
            List<string> namen = Namen(dict, resolve);
            for (int i = 0; i < namen.Count; i++)
            {
                // A codec anywhere in the chain returns null even when earlier filters were
                // already undone. For example, [FlateDecode DCTDecode] stops at the second name.
                if (Array.IndexOf(Beeldcodecs, namen[i]) >= 0) return null;
                // Parameters are looked up by position i, so each filter gets its own entry from a
                // DecodeParms array.
                PdfDict p = Parms(dict, i, resolve);
                switch (namen[i])
                {
                    case "FlateDecode": case "Fl": raw = Voorspeller(Zlib.Inflate(raw), p, resolve); break;
                    case "BrotliDecode": raw = Voorspeller(Brotli.DecompressBuffer(raw, 0, raw.Length), p, resolve); break;
                    // EarlyChange defaults to 1 when absent.
                    case "LZWDecode": case "LZW": raw = Voorspeller(Lzw(raw, Int(p, "EarlyChange", 1, resolve)), p, resolve); break;
                    case "ASCIIHexDecode": case "AHx": raw = AsciiHex(raw); break;
                    case "ASCII85Decode": case "A85": raw = Ascii85(raw); break;
                    case "RunLengthDecode": case "RL": raw = RunLength(raw); break;
                    case "Crypt": break;   // al ontsleuteld bij het laden
                    default: throw new PdfException("onbekend filter: " + namen[i]);
                }
            }
            return raw;
        }

        /// <summary>Bevatten de filters van de stream BrotliDecode?</summary>
        public static bool BevatBrotli(PdfDict dict, Func<PdfObject, PdfObject> resolve)
        {
            return Namen(dict, resolve).Contains("BrotliDecode");
        }

        /// <summary>
        /// Codeert de stream opnieuw met alleen BrotliDecode en past Filter en DecodeParms aan.
        /// Streams met een beeldcodec of een filter dat niet te decoderen is blijven ongewijzigd.
        /// </summary>
        public static byte[] NaarBrotli(PdfDict dict, byte[] raw, Func<PdfObject, PdfObject> resolve)
        {
            List<string> namen = Namen(dict, resolve);
            // A stream whose only filter is BrotliDecode is returned unchanged. A chain with
            // Brotli plus other filters is decoded and recompressed.
            if (namen.Count == 1 && namen[0] == "BrotliDecode") return raw;
            byte[] data;
            // Any decoding failure, such as an unknown filter or bad data, leaves both the bytes
            // and the dictionary unchanged.
            try { data = Decodeer(dict, raw, resolve); }
            catch (Exception) { return raw; }
            if (data == null) return raw;
            // The dictionary is changed only once decoding has succeeded. The parameters are
            // dropped because the decoded data no longer carries a predictor.
            dict.Set("Filter", new PdfName("BrotliDecode"));
            dict.Remove("DecodeParms");
            dict.Remove("DP");
            // Quality comes from Kwaliteit, and 22 is the Brotli window size in bits.
            return Brotli.CompressBuffer(data, 0, data.Length, Kwaliteit, 22);
        }

        /// <summary>
        /// Zet BrotliDecode om naar FlateDecode, zodat elke lezer het bestand opent. Staat Brotli
        /// vooraan, dan wordt alleen die laag vervangen (de voorspeller in DecodeParms geldt voor
        /// Flate net zo); anders wordt alles gedecodeerd en Flate-gecodeerd.
        /// </summary>
        public static byte[] TranscodeerBrotli(PdfDict dict, byte[] raw, Func<PdfObject, PdfObject> resolve)
        {
            List<string> namen = Namen(dict, resolve);
            if (namen.Count > 0 && namen[0] == "BrotliDecode")
            {
                PdfArray a = resolve(dict.Get("Filter")) as PdfArray;
                // Only the first array entry changes, so later filters and their parameters still
                // apply. For example, [BrotliDecode ASCII85Decode] becomes [FlateDecode
                // ASCII85Decode].
                if (a != null) a[0] = new PdfName("FlateDecode");
                else dict.Set("Filter", new PdfName("FlateDecode"));
                // The Brotli layer is decompressed without its predictor, and the predicted bytes
                // are deflated as they are.
                return Zlib.Deflate(Brotli.DecompressBuffer(raw, 0, raw.Length));
            }
            // Every other chain, with Brotli later in the array or absent, is fully decoded.
            // Unknown filters throw to the caller here, since this path has no catch.
            byte[] data = Decodeer(dict, raw, resolve);
            // Streams with an image codec are returned as they are.
            if (data == null) return raw;
            dict.Remove("DecodeParms");
            dict.Remove("DP");
            dict.Set("Filter", new PdfName("FlateDecode"));
            return Zlib.Deflate(data);
        }

        private static List<string> Namen(PdfDict d, Func<PdfObject, PdfObject> r)
        {
            List<string> l = new List<string>();
            // A missing Filter, or one that is neither a name nor an array, gives an empty list.
            // Array entries that do not resolve to names are skipped.
            PdfObject f = r(d.Get("Filter"));
            if (f is PdfName) l.Add(((PdfName)f).Value);
            else if (f is PdfArray)
                foreach (PdfObject x in ((PdfArray)f).Items) { PdfName n = r(x) as PdfName; if (n != null) l.Add(n.Value); }
            return l;
        }

        /// <summary>DecodeParms van filter i: uit een array het i-de, een los woordenboek geldt voor alle.</summary>
        private static PdfDict Parms(PdfDict d, int i, Func<PdfObject, PdfObject> r)
        {
            // DecodeParms takes precedence over the short DP. A null array entry, or an array
            // shorter than the filter list, gives no parameters for that filter.
            PdfObject p = r(d.Get("DecodeParms")) ?? r(d.Get("DP"));
            PdfArray a = p as PdfArray;
            if (a != null) p = i < a.Count ? r(a[i]) : null;
            return p as PdfDict;
        }

        private static int Int(PdfDict d, string k, int standaard, Func<PdfObject, PdfObject> r)
        {
            PdfNumber n = d == null ? null : r(d.Get(k)) as PdfNumber;
            // A missing dictionary, a missing key or a non-number gives the default; fractions are
            // truncated.
            return n != null ? (int)n.Value : standaard;
        }

        /// <summary>TIFF- (2) en PNG-voorspellers (10..15) ongedaan maken (§7.4.4.4).</summary>
        private static byte[] Voorspeller(byte[] d, PdfDict p, Func<PdfObject, PdfObject> r)
        {
            // Predictor 1, or none, means no prediction.
            int pred = Int(p, "Predictor", 1, r);
            if (pred < 2) return d;
            int kleuren = Int(p, "Colors", 1, r), bpc = Int(p, "BitsPerComponent", 8, r), kol = Int(p, "Columns", 1, r);
            // bpp is bytes per pixel (at least 1) and rij is bytes per row, rounded up. Colors 3,
            // 8 bits and Columns 100 give bpp 3 and rij 300; Colors 1, 1 bit and Columns 10 give
            // bpp 1 and rij 2.
            int bpp = Math.Max(1, kleuren * bpc / 8), rij = (kleuren * bpc * kol + 7) / 8;
            if (pred == 2)
            {
                if (bpc != 8) throw new PdfException("TIFF-voorspeller alleen voor 8 bits");
                // Each byte after the first pixel of its row adds the byte one pixel to its left.
                // This works in place from left to right, so that neighbour is already decoded.
                for (int i = 0; i < d.Length; i++) if (i % rij >= bpp) d[i] += d[i - bpp];
                return d;
            }
            MemoryStream uit = new MemoryStream();
            byte[] vorig = new byte[rij], cur = new byte[rij];
            // Each PNG row is one type byte followed by rij data bytes, and the per-row type
            // decides the filter rather than the Predictor value. A short final row is decoded for
            // the bytes it has.
            for (int q = 0; q + 1 < d.Length; q += rij + 1)
            {
                int soort = d[q], n = Math.Min(rij, d.Length - q - 1);
                for (int i = 0; i < n; i++)
                {
                    // a is left, b is above and c is above-left. The first row sees zeros above
                    // because vorig starts zero-filled.
                    int a = i >= bpp ? cur[i - bpp] : 0, b = vorig[i], c = i >= bpp ? vorig[i - bpp] : 0, x = d[q + 1 + i];
                    if (soort == 1) x += a;
                    else if (soort == 2) x += b;
                    else if (soort == 3) x += (a + b) / 2;
                    else if (soort == 4)
                    {
                        // Paeth: picks whichever of a, b or c is nearest to a+b-c, preferring a,
                        // then b, on ties.
                        int pp = a + b - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c);
                        x += pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                    }
                    // The byte cast performs the modulo-256 add. Type 0 and unknown types copy the
                    // byte unchanged.
                    cur[i] = (byte)x;
                }
                uit.Write(cur, 0, n);
                // Swapping the buffers makes this row the previous one without copying.
                byte[] t = vorig; vorig = cur; cur = t;
            }
            return uit.ToArray();
        }

        private static byte[] AsciiHex(byte[] d)
        {
            MemoryStream uit = new MemoryStream();
            int hoog = -1;
            foreach (byte c in d)
            {
                // '>' ends the data; whitespace and any other non-hex byte is skipped.
                if (c == '>') break;
                int h = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
                if (h < 0) continue;
                if (hoog < 0) hoog = h;
                else { uit.WriteByte((byte)(hoog * 16 + h)); hoog = -1; }
            }
            // An odd final digit is treated as followed by 0, so "7>" yields 0x70.
            if (hoog >= 0) uit.WriteByte((byte)(hoog * 16));
            return uit.ToArray();
        }

        private static byte[] Ascii85(byte[] d)
        {
            MemoryStream uit = new MemoryStream();
            long groep = 0;
            int n = 0;
            // Skips a leading "<~" and stops at the first '~' of the end marker.
            for (int i = d.Length >= 2 && d[0] == '<' && d[1] == '~' ? 2 : 0; i < d.Length && d[i] != '~'; i++)
            {
                byte c = d[i];
                // 'z' means four zero bytes only at a group boundary. Elsewhere it falls outside
                // '!'..'u' and is skipped.
                if (c == 'z' && n == 0) { uit.Write(new byte[4], 0, 4); continue; }
                if (c < '!' || c > 'u') continue;
                // Each character is a base-85 digit counted from '!'. Five digits make one 32-bit
                // group, which is written big-endian.
                groep = groep * 85 + (c - '!');
                if (++n < 5) continue;
                for (int k = 3; k >= 0; k--) uit.WriteByte((byte)(groep >> (8 * k)));
                groep = 0; n = 0;
            }
            if (n > 1)
            {
                // Een onvolledige laatste groep aanvullen met 'u' en n-1 bytes houden.
                for (int k = n; k < 5; k++) groep = groep * 85 + 84;
                // Example: a final group of 3 characters is padded with two 'u's, and the top 2
                // bytes are written (k = 3 and 2). A single leftover character writes nothing.
                for (int k = 3; k >= 5 - n; k--) uit.WriteByte((byte)(groep >> (8 * k)));
            }
            return uit.ToArray();
        }

        private static byte[] RunLength(byte[] d)
        {
            MemoryStream uit = new MemoryStream();
            // A length byte of 128 ends the data.
            for (int i = 0; i < d.Length && d[i] != 128; )
            {
                int len = d[i++];
                // Lengths 0–127 copy the next len+1 bytes literally, cut short at the end of
                // input. Lengths 129–255 repeat the next byte 257-len times; 254, for example,
                // gives 3 copies.
                if (len < 128) { int n = Math.Min(len + 1, d.Length - i); uit.Write(d, i, n); i += n; }
                else if (i < d.Length) { for (int k = 0; k < 257 - len; k++) uit.WriteByte(d[i]); i++; }
            }
            return uit.ToArray();
        }

        private static byte[] Lzw(byte[] d, int early)
        {
            MemoryStream uit = new MemoryStream();
            List<byte[]> tabel = new List<byte[]>();
            byte[] vorig = null;
            // Codes are taken most-significant bit first from a bit buffer. The code width starts
            // at 9 bits and grows to at most 12.
            int bits = 9, buf = 0, nb = 0;
            for (int i = 0; i < d.Length; i++)
            {
                buf = (buf << 8) | d[i];
                nb += 8;
                while (nb >= bits)
                {
                    int code = (buf >> (nb - bits)) & ((1 << bits) - 1);
                    nb -= bits;
                    buf &= (1 << nb) - 1;
                    // Code 257 ends the data.
                    if (code == 257) return uit.ToArray();
                    // Code 256, or an empty table at the start, resets the table to its 258
                    // initial entries: 256 single bytes plus the two control codes. The first code
                    // after a reset adds no entry.
                    if (code == 256 || tabel.Count == 0)
                    {
                        tabel.Clear();
                        for (int k = 0; k < 258; k++) tabel.Add(new byte[] { (byte)k });
                        bits = 9; vorig = null;
                        if (code == 256) continue;
                    }
                    byte[] w;
                    // An existing code yields its string, and the code about to be defined yields
                    // the previous string plus its own first byte. Any other code ends decoding
                    // with what has been output so far.
                    if (code < tabel.Count) w = tabel[code];
                    else if (code == tabel.Count && vorig != null) w = Plus(vorig, vorig[0]);
                    else return uit.ToArray();
                    uit.Write(w, 0, w.Length);
                    if (vorig != null) tabel.Add(Plus(vorig, w[0]));
                    vorig = w;
                    // With EarlyChange 1 the width grows one code early: at 9 bits when the table
                    // reaches 511 entries instead of 512.
                    if (tabel.Count + early >= (1 << bits) && bits < 12) bits++;
                }
            }
            return uit.ToArray();
        }

        private static byte[] Plus(byte[] a, byte b)
        {
            byte[] r = new byte[a.Length + 1];
            Array.Copy(a, r, a.Length);
            r[a.Length] = b;
            return r;
        }
    }
}
