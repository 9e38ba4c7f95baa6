/*
 * Serialises a sorted map of numbered PDF objects into one complete file held in memory. Run
 * writes the header and then each object body in ascending number, noting the byte offset of each.
 * It then writes a classic cross-reference table, with consecutive numbers grouped into
 * subsections, followed by a trailer and startxref. WriteValue recurses through arrays,
 * dictionaries and streams. The number and generation of the object being written are kept in
 * fields, so string and stream encryption can key on them. Streams may be re-encoded to or from
 * Brotli before their Length is set.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TalbeNia.Cos
{
    /// <summary>
    /// Serialiseert een bijgewerkt Cos-object-graaf als volledig herschreven PDF
    /// (klassieke xref-tabel).
    /// </summary>
    public sealed class PdfWriter
    {
        /// <summary>
        /// Single output buffer; its Position gives the byte offsets that the xref table records,
        /// and ToArray returns the finished bytes.
        /// </summary>
        private readonly MemoryStream _s = new MemoryStream();
        private PdfCrypto _crypto;
        /// <summary>
        /// -1 exempts no object; otherwise the object with this number is written unencrypted.
        /// </summary>
        private int _encryptObjNum = -1;
        /// <summary>
        /// Number and generation of the object body being written; Run resets _wNum to -1 after the
        /// bodies so the trailer is never encrypted.
        /// </summary>
        private int _wNum;
        private int _wGen;
        /// <summary>
        /// Used by ResolveRef when stream filters need indirect values; stays null under
        /// EncodeValue, so references there resolve to null.
        /// </summary>
        private SortedDictionary<int, PdfObject> _objects;
        private bool _brotli;

        public static byte[] Write(SortedDictionary<int, PdfObject> objects,
            Dictionary<int, int> gens, PdfDict trailer)
        {
            // No crypto handler, no exempt object and no Brotli, so strings and streams are
            // written as they are.
            return Write(objects, gens, trailer, null, -1, false);
        }

        /// <summary>
        /// Zelfde als de gewone Write, maar met een beveiligingshandler: strings en
        /// streams worden versleuteld weggeschreven met het versleutelingsobject. Het
        /// versleutelingsobject zelf blijft onversleuteld. Met brotli worden de streams
        /// gecodeerd met het Brotli-filter (PDF 2.0).
        /// </summary>
        public static byte[] Write(SortedDictionary<int, PdfObject> objects,
            Dictionary<int, int> gens, PdfDict trailer,
            PdfCrypto crypto, int encryptObjNum, bool brotli)
        {
            PdfWriter w = new PdfWriter();
            w._crypto = crypto;
            w._encryptObjNum = encryptObjNum;
            w._brotli = brotli;
            return w.Run(objects, gens, trailer);
        }

        /// <summary>
        /// Serialiseert één waarde.
        /// </summary>
        public static byte[] EncodeValue(PdfObject o)
        {
            PdfWriter w = new PdfWriter();
            w.WriteValue(o);
            return w._s.ToArray();
        }

        private byte[] Run(SortedDictionary<int, PdfObject> objects, Dictionary<int, int> gens,
            PdfDict trailer)
        {
            _objects = objects;
            // Brotli output is marked PDF 2.0, because the Brotli filter belongs to that version.
            if (_brotli) Ascii("%PDF-2.0\n"); else Ascii("%PDF-1.7\n");
            // A comment line of four high bytes after the header marks the file as holding binary
            // data.
            _s.Write(new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' }, 0, 6);

            SortedDictionary<int, long> offsets = new SortedDictionary<int, long>();
            foreach (KeyValuePair<int, PdfObject> kv in objects)
            {
                // The offset is taken before "n g obj", which is exactly where an xref entry must
                // point.
                offsets[kv.Key] = _s.Position;
                int gen;
                // An object with no recorded generation is written with generation 0.
                if (!gens.TryGetValue(kv.Key, out gen)) gen = 0;
                _wNum = kv.Key; _wGen = gen;
                Ascii(kv.Key.ToString(CultureInfo.InvariantCulture) + " "
                    + gen.ToString(CultureInfo.InvariantCulture) + " obj\n");
                WriteValue(kv.Value);
                Ascii("\nendobj\n");
            }
            _wNum = -1;

            long xrefPos = _s.Position;
            int size = 0;
            // Size is the highest object number plus one; objects 1, 2 and 5 give Size 6.
            foreach (int n in offsets.Keys) if (n >= size) size = n + 1;

            Ascii("xref\n");
            List<KeyValuePair<int, string>> entries = new List<KeyValuePair<int, string>>();
            // Object 0 heads the free list with generation 65535; every entry, this one included,
            // is exactly 20 bytes (10-digit offset, 5-digit generation, type, space, LF).
            entries.Add(new KeyValuePair<int, string>(0, "0000000000 65535 f \n"));
            foreach (KeyValuePair<int, long> kv in offsets)
            {
                int gen;
                if (!gens.TryGetValue(kv.Key, out gen)) gen = 0;
                entries.Add(new KeyValuePair<int, string>(kv.Key,
                    kv.Value.ToString("D10", CultureInfo.InvariantCulture) + " "
                    + gen.ToString("D5", CultureInfo.InvariantCulture) + " n \n"));
            }
            // Opeenvolgende nummers samenvoegen tot subsecties.
            int idx = 0;
            // Runs of consecutive keys become one subsection each; keys 0, 1, 2, 5, 6 give headers
            // "0 3" and "5 2".
            while (idx < entries.Count)
            {
                int idx2 = idx;
                // This relies on entries being ascending, which holds because offsets is a
                // SortedDictionary and entry 0 comes first.
                while (idx2 + 1 < entries.Count && entries[idx2 + 1].Key == entries[idx2].Key + 1)
                    idx2++;
                Ascii(entries[idx].Key.ToString(CultureInfo.InvariantCulture) + " "
                    + (idx2 - idx + 1).ToString(CultureInfo.InvariantCulture) + "\n");
                for (int j = idx; j <= idx2; j++) Ascii(entries[j].Value);
                idx = idx2 + 1;
            }

            PdfDict td = new PdfDict();
            foreach (KeyValuePair<string, PdfObject> kv in trailer.Items)
            {
                // Prev and XRefStm would point into an older cross-reference section that the
                // rewritten file no longer has; Size is recomputed below.
                if (kv.Key == "Prev" || kv.Key == "XRefStm" || kv.Key == "Size") continue;
                td.Set(kv.Key, kv.Value);
            }
            td.Set("Size", new PdfNumber(size));
            Ascii("trailer\n");
            WriteValue(td);
            // startxref points at the "xref" keyword captured before the table was written.
            Ascii("\nstartxref\n" + xrefPos.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
            return _s.ToArray();
        }

        private void WriteValue(PdfObject o)
        {
            // A C# null is written as PDF null.
            if (o == null || o is PdfNull) { Ascii("null"); return; }
            if (o is PdfBool) { Ascii(((PdfBool)o).Value ? "true" : "false"); return; }
            // Numbers and references depend on their own ToString for correct PDF syntax.
            if (o is PdfNumber) { Ascii(o.ToString()); return; }
            if (o is PdfRef) { Ascii(o.ToString()); return; }
            if (o is PdfName) { WriteName((PdfName)o); return; }
            if (o is PdfString) { WriteString((PdfString)o); return; }
            if (o is PdfArray)
            {
                Ascii("[");
                PdfArray a = (PdfArray)o;
                for (int i = 0; i < a.Count; i++)
                {
                    if (i > 0) Ascii(" ");
                    WriteValue(a[i]);
                }
                Ascii("]");
                return;
            }
            if (o is PdfDict) { WriteDict((PdfDict)o); return; }
            if (o is PdfStream)
            {
                PdfStream st = (PdfStream)o;
                byte[] data = st.Raw;
                // The converted bytes are stored back into st.Raw, so the caller's object graph
                // changes too.
                if (_brotli)
                {
                    data = Filters.NaarBrotli(st.Dict, st.Raw, delegate(PdfObject x)
                    {
                        return ResolveRef(x);
                    });
                    st.Raw = data;
                }
                else if (Filters.BevatBrotli(st.Dict, delegate(PdfObject x) { return ResolveRef(x); }))
                {
                    data = Filters.TranscodeerBrotli(st.Dict, data, delegate(PdfObject x)
                    {
                        return ResolveRef(x);
                    });
                    st.Raw = data;
                }
                // Encryption comes after the filter step and only affects the written bytes;
                // st.Raw keeps the unencrypted data.
                if (Encrypting()) data = _crypto.Encrypt(data, _wNum, _wGen);
                // Length must count the bytes actually written between stream and endstream, so it
                // is set from the possibly encrypted data.
                st.Dict.Set("Length", new PdfNumber(data.Length));
                WriteDict(st.Dict);
                Ascii("\nstream\n");
                _s.Write(data, 0, data.Length);
                Ascii("\nendstream");
                return;
            }
            // Any other object type stops serialisation with a PdfException.
            throw new PdfException("onbekend objecttype bij schrijven: " + o.GetType().Name);
        }

        private void WriteDict(PdfDict d)
        {
            Ascii("<<");
            bool first = true;
            foreach (KeyValuePair<string, PdfObject> kv in d.Items)
            {
                if (!first) Ascii(" ");
                first = false;
                // Keys go through WriteName so they get the same escaping as name values.
                WriteName(new PdfName(kv.Key));
                Ascii(" ");
                WriteValue(kv.Value);
            }
            Ascii(">>");
        }

        private void WriteName(PdfName n)
        {
            _s.WriteByte((byte)'/');
            string v = n.Value;
            for (int i = 0; i < v.Length; i++)
            {
                byte b = (byte)v[i];
                // Whitespace, delimiters, '#' and bytes of 127 and above become #XX; for example
                // "A B" is written /A#20B.
                if (b <= 32 || b == '#' || b >= 127 || b == '(' || b == ')' || b == '<' || b == '>' || b == '[' || b == ']' || b == '{' || b == '}' || b == '/' || b == '%')
                    Ascii("#" + b.ToString("X2", CultureInfo.InvariantCulture));
                else _s.WriteByte(b);
            }
        }

        private void WriteString(PdfString s)
        {
            byte[] b = s.Bytes;
            bool hex = s.Hex;
            // Ciphertext is arbitrary bytes, so an encrypted string is always written in hex.
            if (Encrypting()) { b = _crypto.Encrypt(b, _wNum, _wGen); hex = true; }
            // Onafdrukbare inhoud als hexadecimale string.
            bool onafdrukbaar = false;
            foreach (byte c in b)
            {
                // Any control byte other than tab, LF or CR forces hex output.
                if (c < 32 && c != 9 && c != 10 && c != 13) { onafdrukbaar = true; break; }
            }
            // For example, bytes 0x01 0x41 are written <0141>.
            if (onafdrukbaar || hex)
            {
                Ascii("<");
                foreach (byte c in b) Ascii(c.ToString("X2", CultureInfo.InvariantCulture));
                Ascii(">");
                return;
            }
            _s.WriteByte((byte)'(');
            foreach (byte c in b)
            {
                // Parentheses and backslash are escaped so the literal string ends at the right
                // place; a CR as \r, because a reader turns a raw CR into LF.
                if (c == '(' || c == ')' || c == '\\' || c == '\r') _s.WriteByte((byte)'\\');
                _s.WriteByte(c == '\r' ? (byte)'r' : c);
            }
            _s.WriteByte((byte)')');
        }

        private bool Encrypting()
        {
            // Encryption applies only with a handler, inside an object body, and never to the
            // encryption dictionary object itself.
            return _crypto != null && _wNum >= 0 && _wNum != _encryptObjNum;
        }

        private PdfObject ResolveRef(PdfObject o)
        {
            PdfRef r = o as PdfRef;
            // Non-references pass through unchanged, and a reference to an absent object yields
            // null.
            if (r == null) return o;
            PdfObject v;
            return _objects != null && _objects.TryGetValue(r.Num, out v) ? v : null;
        }

        /// <summary>Schrijft tekst uitsluitend als Latijn-1 (alle steuntekens zijn ASCII).</summary>
        private void Ascii(string s)
        {
            foreach (char c in s) _s.WriteByte((byte)c);
        }
    }
}
