using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TalbeNia.Cos
{
    /// <summary>
    /// Bouwstenen van een incrementele update (§7.5.6): objecten en een klassieke xref-sectie
    /// achter de bestaande bytes, die zelf onaangeroerd blijven.
    /// </summary>
    public static class IncrementalWriter
    {
        /// <summary>Het getal na het laatste "startxref": de positie van de nieuwste xref-sectie.</summary>
        public static long FindStartxref(byte[] pdf)
        {
            // Van achteren zoeken: het laatste startxref hoort bij de nieuwste update.
            int i = pdf.Length - 9;
            while (i >= 0 && !PdfDocument.Op(pdf, i, "startxref")) i--;
            if (i < 0) throw new PdfException("startxref ontbreekt");
            for (i += 9; i < pdf.Length && (pdf[i] == ' ' || pdf[i] == '\r' || pdf[i] == '\n' || pdf[i] == '\t'); i++) { }
            int b = i;
            while (i < pdf.Length && pdf[i] >= '0' && pdf[i] <= '9') i++;
            long off;
            if (!long.TryParse(PdfText.Latin1.GetString(pdf, b, i - b), NumberStyles.None, CultureInfo.InvariantCulture, out off))
                throw new PdfException("startxref zonder positie");
            return off;
        }

        /// <summary>Schrijft "n g obj", de gecodeerde waarde en "endobj".</summary>
        public static void WriteObject(Stream s, int num, int gen, byte[] body)
        {
            Ascii(s, num.ToString(CultureInfo.InvariantCulture) + " " + gen.ToString(CultureInfo.InvariantCulture) + " obj\n");
            s.Write(body, 0, body.Length);
            Ascii(s, "\nendobj\n");
        }

        /// <summary>
        /// De hele update: de bestaande bytes (zo nodig met een regeleinde erachter), de objecten in
        /// de gegeven volgorde en de xref-sectie. offsets geeft waar elk object begint.
        /// </summary>
        public static byte[] Append(byte[] pdf, IEnumerable<KeyValuePair<int, byte[]>> objecten, Dictionary<int, int> gens,
            int rootNum, long prevOff, int size, PdfDict vorigeTrailer, out SortedDictionary<int, long> offsets)
        {
            MemoryStream ms = new MemoryStream();
            ms.Write(pdf, 0, pdf.Length);
            if (pdf.Length == 0 || pdf[pdf.Length - 1] != '\n') ms.WriteByte((byte)'\n');
            offsets = new SortedDictionary<int, long>();
            foreach (KeyValuePair<int, byte[]> o in objecten)
            {
                // De xref-positie wijst naar de regel "n g obj", dus vóór het schrijven genomen.
                offsets[o.Key] = ms.Position;
                WriteObject(ms, o.Key, Gen(gens, o.Key), o.Value);
            }
            WriteXref(ms, offsets, gens, rootNum, prevOff, size, ms.Position, vorigeTrailer);
            return ms.ToArray();
        }

        /// <summary>
        /// Schrijft de xref-sectie van de update (één subsectie per reeks opeenvolgende nummers),
        /// de trailer en startxref met %%EOF. De trailer houdt alle sleutels van de vorige trailer
        /// (Info, ID, Encrypt…) behalve Prev en XRefStm (§7.5.6), met nieuwe Size, Root en Prev.
        /// </summary>
        public static void WriteXref(Stream s, SortedDictionary<int, long> offsets, Dictionary<int, int> gens,
            int rootNum, long prevOff, int size, long xrefOff, PdfDict vorigeTrailer)
        {
            Ascii(s, "xref\n");
            List<int> nums = new List<int>(offsets.Keys);
            for (int i = 0; i < nums.Count; )
            {
                int j = i;
                while (j + 1 < nums.Count && nums[j + 1] == nums[j] + 1) j++;
                Ascii(s, nums[i].ToString(CultureInfo.InvariantCulture) + " " + (j - i + 1).ToString(CultureInfo.InvariantCulture) + "\n");
                for (; i <= j; i++)
                    Ascii(s, offsets[nums[i]].ToString("D10", CultureInfo.InvariantCulture) + " "
                        + Gen(gens, nums[i]).ToString("D5", CultureInfo.InvariantCulture) + " n \n");
            }
            PdfDict tr = new PdfDict();
            foreach (KeyValuePair<string, PdfObject> kv in vorigeTrailer.Items) tr.Set(kv.Key, kv.Value);
            tr.Remove("Prev"); tr.Remove("XRefStm");
            tr.Set("Size", new PdfNumber(size));
            tr.Set("Root", new PdfRef(rootNum, Gen(gens, rootNum)));
            if (prevOff >= 0) tr.Set("Prev", new PdfNumber(prevOff));
            Ascii(s, "trailer\n");
            byte[] t = PdfWriter.EncodeValue(tr);
            s.Write(t, 0, t.Length);
            Ascii(s, "\nstartxref\n" + xrefOff.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
        }

        private static int Gen(Dictionary<int, int> gens, int num)
        {
            int g;
            return gens != null && gens.TryGetValue(num, out g) ? g : 0;
        }

        private static void Ascii(Stream s, string t)
        {
            foreach (char c in t) s.WriteByte((byte)c);
        }
    }
}
