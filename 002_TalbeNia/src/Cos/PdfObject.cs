/*
 * Models the object types of a PDF file's Cos layer and the two byte codings they need. PdfText
 * turns text-string bytes into .NET strings, and PdfString turns text back into bytes. PdfDict
 * keeps insertion order, so a dictionary lists its keys in the order they were first set.
 * PdfStream.FromPlain fills a stream's Filter and Length from its data and uses Zlib for Flate
 * coding. Zlib.Inflate reads both zlib-wrapped and bare deflate data and tolerates a truncated
 * stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TalbeNia.Cos
{
    /// <summary>Fout bij het lezen of schrijven van een PDF.</summary>
    public sealed class PdfException : Exception
    {
        public PdfException(string message) : base(message) { }
    }

    /// <summary>Tekstcoderingen van het Cos-niveau.</summary>
    public static class PdfText
    {
        /// <summary>ISO-8859-1: elke byte precies één teken, zodat bytes als tekst te doorzoeken zijn.</summary>
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        // PDFDocEncoding wijkt alleen af van Latijn-1 in 0x18..0x1F en 0x80..0xA0.
        private static readonly string DocEncodingHoog =
            "\u2022\u2020\u2021\u2026\u2014\u2013\u0192\u2044\u2039\u203A\u2212\u2030\u201E\u201C\u201D\u2018"
            + "\u2019\u201A\u2122\uFB01\uFB02\u0141\u0152\u0160\u0178\u017D\u0131\u0142\u0153\u0161\u017E\uFFFD\u20AC";
        /// <summary>
        /// Both tables are indexed by the byte minus the start of its range: eight entries for
        /// 0x18..0x1F and thirty-three for 0x80..0xA0.
        /// </summary>
        private static readonly string DocEncodingLaag = "\u02D8\u02C7\u02C6\u02D9\u02DD\u02DB\u02DA\u02DC";

        /// <summary>Tekststring (§7.9.2.2): UTF-16BE met BOM, UTF-8 met BOM, anders PDFDocEncoding.</summary>
        public static string Decode(byte[] b)
        {
            // A BOM decides the coding and is skipped. An empty or one-byte array falls through to
            // the byte-wise PDFDocEncoding path.
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            StringBuilder sb = new StringBuilder(b.Length);
            foreach (byte c in b)
            {
                // Example: byte 0x1A reads DocEncodingLaag[2] and byte 0x85 reads
                // DocEncodingHoog[5]. Every other byte becomes the char with the same code.
                if (c >= 0x18 && c <= 0x1F) sb.Append(DocEncodingLaag[c - 0x18]);
                else if (c >= 0x80 && c <= 0xA0) sb.Append(DocEncodingHoog[c - 0x80]);
                else sb.Append((char)c);
            }
            return sb.ToString();
        }
    }

    public abstract class PdfObject { }

    public sealed class PdfNull : PdfObject
    {
        public static readonly PdfNull Instance = new PdfNull();
        public override string ToString() { return "null"; }
    }

    public sealed class PdfBool : PdfObject
    {
        public readonly bool Value;
        public PdfBool(bool value) { Value = value; }
        public override string ToString() { return Value ? "true" : "false"; }
    }

    public sealed class PdfNumber : PdfObject
    {
        public readonly double Value;
        public PdfNumber(double value) { Value = value; }

        /// <summary>PDF-getal: invariant, gehele getallen zonder decimalen, geen exponent.</summary>
        public override string ToString()
        {
            // Whole numbers below 1e15 in magnitude print through long, so 3.0 gives "3" with no
            // decimal point. Other values keep at most ten decimals, so 0.25 gives "0.25".
            if (Value == Math.Floor(Value) && Math.Abs(Value) < 1e15)
                return ((long)Value).ToString(CultureInfo.InvariantCulture);
            string s = Value.ToString("0.##########", CultureInfo.InvariantCulture);
            // A tiny negative value such as -1e-11 rounds to "-0" under this format, and that is
            // written as "0".
            return s == "-0" ? "0" : s;
        }
    }

    public sealed class PdfRef : PdfObject
    {
        public readonly int Num;
        public readonly int Gen;
        public PdfRef(int num, int gen) { Num = num; Gen = gen; }
        public override string ToString()
        {
            return Num.ToString(CultureInfo.InvariantCulture) + " " + Gen.ToString(CultureInfo.InvariantCulture) + " R";
        }
    }

    public sealed class PdfName : PdfObject
    {
        public readonly string Value;
        public PdfName(string value) { Value = value; }
        public override string ToString() { return "/" + Value; }
    }

    public sealed class PdfString : PdfObject
    {
        public byte[] Bytes;
        /// <summary>Als hexadecimale string gelezen of te schrijven.</summary>
        public bool Hex;
        public PdfString(byte[] bytes, bool hex) { Bytes = bytes; Hex = hex; }
        /// <summary>Tekststring: PDFDocEncoding als dat past, anders UTF-16BE met BOM.</summary>
        public PdfString(string text)
        {
            bool latin = true;
            // Only printable ASCII plus tab, LF and CR count as fitting, and those bytes are the
            // same in Latin-1 and PDFDocEncoding. Any other char switches the whole string to
            // UTF-16BE, so "é" becomes FE FF 00 E9.
            foreach (char c in text) if (c > 0x7E || (c < 0x20 && c != '\t' && c != '\n' && c != '\r')) { latin = false; break; }
            if (latin) Bytes = PdfText.Latin1.GetBytes(text);
            else
            {
                byte[] u = Encoding.BigEndianUnicode.GetBytes(text);
                Bytes = new byte[u.Length + 2];
                Bytes[0] = 0xFE; Bytes[1] = 0xFF;
                Array.Copy(u, 0, Bytes, 2, u.Length);
            }
        }
        /// <summary>
        /// Text is decoded on every read, so a later change to Bytes shows up at once.
        /// </summary>
        public string Text { get { return PdfText.Decode(Bytes); } }
    }

    public sealed class PdfArray : PdfObject
    {
        public readonly List<PdfObject> Items = new List<PdfObject>();
        public int Count { get { return Items.Count; } }
        public PdfObject this[int i] { get { return Items[i]; } set { Items[i] = value; } }
        public void Add(PdfObject o) { Items.Add(o); }
        /// <summary>Het getal op plaats i; 0 als het geen getal is.</summary>
        public double NumAt(int i)
        {
            PdfNumber n = Items[i] as PdfNumber;
            // Any entry that is not a number gives 0, including a PdfRef that points at a number.
            // An index out of range still throws.
            return n != null ? n.Value : 0;
        }
    }

    public sealed class PdfDict : PdfObject
    {
        /// <summary>
        /// A list of pairs instead of a dictionary keeps the key order. Lookups are linear, and Set
        /// never adds a second entry for the same key.
        /// </summary>
        private readonly List<KeyValuePair<string, PdfObject>> _items = new List<KeyValuePair<string, PdfObject>>();

        /// <summary>De sleutels en waarden in volgorde van toevoegen.</summary>
        public IEnumerable<KeyValuePair<string, PdfObject>> Items { get { return _items; } }
        public int Count { get { return _items.Count; } }

        public PdfObject Get(string key)
        {
            // Returns null for a missing key. The value is not resolved, so an indirect value
            // comes back as a PdfRef.
            foreach (KeyValuePair<string, PdfObject> kv in _items) if (kv.Key == key) return kv.Value;
            return null;
        }

        /// <summary>Zet een waarde; een bestaande sleutel houdt zijn plaats, null verwijdert.</summary>
        public void Set(string key, PdfObject value)
        {
            // An existing key is replaced at its own index, and Set(key, null) removes it. A new
            // key with a null value leaves the dictionary unchanged.
            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i].Key != key) continue;
                if (value == null) _items.RemoveAt(i);
                else _items[i] = new KeyValuePair<string, PdfObject>(key, value);
                return;
            }
            if (value != null) _items.Add(new KeyValuePair<string, PdfObject>(key, value));
        }

        public void Remove(string key) { Set(key, null); }
    }

    public sealed class PdfStream : PdfObject
    {
        public readonly PdfDict Dict;
        /// <summary>De bytes zoals in het bestand (gecodeerd met de filters van Dict).</summary>
        public byte[] Raw;
        public PdfStream(PdfDict dict, byte[] raw) { Dict = dict; Raw = raw; }

        /// <summary>Een stream uit ongecodeerde data; met compress Flate-gecodeerd.</summary>
        public static PdfStream FromPlain(PdfDict dict, byte[] data, bool compress)
        {
            // The given dictionary is changed in place. Old DecodeParms would describe a different
            // coding, so they are dropped.
            dict.Remove("DecodeParms");
            if (compress)
            {
                data = Zlib.Deflate(data);
                dict.Set("Filter", new PdfName("FlateDecode"));
            }
            else dict.Remove("Filter");
            // Length is the byte count after compression, which is the same array stored as Raw.
            dict.Set("Length", new PdfNumber(data.Length));
            return new PdfStream(dict, data);
        }
    }

    /// <summary>zlib-omhulsel (RFC 1950) om DeflateStream, zoals FlateDecode het vraagt.</summary>
    public static class Zlib
    {
        public static byte[] Deflate(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            // Writes the two zlib header bytes in front of the bare deflate data that
            // DeflateStream produces.
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            // leaveOpen keeps ms usable after the DeflateStream is disposed, and disposing flushes
            // the last block into ms.
            using (DeflateStream ds = new DeflateStream(ms, CompressionLevel.Optimal, true))
                ds.Write(data, 0, data.Length);
            // Computes the Adler-32 of the uncompressed input and appends it big-endian after the
            // deflate data. For empty input a=1 and b=0, so the trailer is 00 00 00 01.
            uint a = 1, b = 0;
            foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            uint adler = (b << 16) | a;
            ms.WriteByte((byte)(adler >> 24)); ms.WriteByte((byte)(adler >> 16));
            ms.WriteByte((byte)(adler >> 8)); ms.WriteByte((byte)adler);
            return ms.ToArray();
        }

        /// <summary>Inflate; een afgebroken stream levert wat er te lezen viel.</summary>
        public static byte[] Inflate(byte[] data)
        {
            // A zlib header is skipped only when the low nibble of the first byte is 8 and the
            // first two bytes, read big-endian, are divisible by 31. Otherwise the data is read as
            // bare deflate.
            int start = data.Length >= 2 && (data[0] & 0x0F) == 8 && ((data[0] << 8) | data[1]) % 31 == 0 ? 2 : 0;
            MemoryStream uit = new MemoryStream();
            using (DeflateStream ds = new DeflateStream(new MemoryStream(data, start, data.Length - start), CompressionMode.Decompress))
            {
                byte[] buf = new byte[16384];
                // If the data turns corrupt after some output, reading stops and returns what was
                // decoded. If it is corrupt before any output, the result is a PdfException.
                try
                {
                    int n;
                    while ((n = ds.Read(buf, 0, buf.Length)) > 0) uit.Write(buf, 0, n);
                }
                catch (InvalidDataException) { if (uit.Length == 0) throw new PdfException("FlateDecode: ongeldige data"); }
            }
            return uit.ToArray();
        }
    }
}
