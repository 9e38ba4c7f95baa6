/*
 * Parses a whole PDF byte array into numbered objects. Load walks the cross-reference chain from
 * the final startxref backwards through /Prev, keeps only the first (newest) entry per object
 * number in _xref, and merges trailers so that the newest value of each key wins. If that chain
 * throws or leads to no catalog, Herstel rebuilds _xref by scanning the bytes for "n g obj"
 * headers and merges every trailer it finds in file order. Objects are then loaded lazily through
 * R and Laad, which share _cache, _stromen and _bezig and decrypt through Crypto once Ontgrendel
 * has built it. Load finally copies every in-use object into Objects and Gens and clears the
 * load-time caches; the nested Lezer parses object syntax from the file or from decoded
 * object-stream data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TalbeNia.Cos
{
    /// <summary>
    /// Een volledig ingelezen PDF-bestand: alle objecten uit de xref-keten (klassieke tabellen,
    /// xref-streams, objectstreams, incrementele updates: de nieuwste definitie wint).
    /// </summary>
    public sealed class PdfDocument
    {
        /// <summary>Alle objecten op nummer; xref- en objectstreams staan er als null in.</summary>
        public SortedDictionary<int, PdfObject> Objects = new SortedDictionary<int, PdfObject>();
        /// <summary>
        /// Generation per object number: for file-positioned objects the gen from the parsed "n g
        /// obj" header (Laad writes it back into the xref entry), for objects inside object streams
        /// always 0.
        /// </summary>
        public Dictionary<int, int> Gens = new Dictionary<int, int>();
        /// <summary>
        /// Merged trailer: while reading the chain the newest section's keys win, while recovering
        /// the entry at the later file position wins.
        /// </summary>
        public PdfDict Trailer;
        public PdfDict Catalog;
        /// <summary>De beveiligingshandler van een versleuteld bestand, anders null.</summary>
        public PdfCrypto Crypto;
        /// <summary>Objectnummer van het /Encrypt-woordenboek; -1 als er geen (indirect) is.</summary>
        public int EncryptObjNum = -1;

        /// <summary>
        /// The complete file; every offset in _xref and _scan indexes into this array.
        /// </summary>
        private readonly byte[] _d;
        // xref: nummer → { soort (0 vrij, 1 op positie, 2 in objectstream), positie of stream, gen of index }
        private readonly Dictionary<int, long[]> _xref = new Dictionary<int, long[]>();
        /// <summary>
        /// Loaded objects by number, including null results so a failed load is not retried;
        /// cleared whenever Crypto changes, because earlier entries were parsed without decryption.
        /// </summary>
        private readonly Dictionary<int, PdfObject> _cache = new Dictionary<int, PdfObject>();
        /// <summary>
        /// Parsed members per object-stream number; an entry is registered before parsing, so a
        /// recursive request for the same stream gets the partly filled dictionary instead of
        /// looping.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, PdfObject>> _stromen = new Dictionary<int, Dictionary<int, PdfObject>>();
        /// <summary>
        /// Numbers currently being loaded; Laad returns null when asked for one of them again,
        /// which breaks cycles such as a stream whose /Length points back to itself.
        /// </summary>
        private readonly HashSet<int> _bezig = new HashSet<int>();
        /// <summary>
        /// Number to byte offset of the last "n g obj" header found by Scan; built once and shared
        /// by Herstel, HerstelStromen and the fallback in Laad.
        /// </summary>
        private Dictionary<int, long> _scan;
        /// <summary>
        /// _hersteld is set once Herstel has run; _metadataOpen is true only when /EncryptMetadata
        /// is explicitly false, so Metadata streams keep their bytes.
        /// </summary>
        private bool _hersteld, _metadataOpen;

        /// <summary>
        /// Only Load creates instances, so the fields are always filled in the order Load needs.
        /// </summary>
        private PdfDocument(byte[] data) { _d = data; }

        /// <summary>
        /// Without a password Ontgrendel uses the empty string.
        /// </summary>
        public static PdfDocument Load(byte[] data) { return Load(data, null); }

        /// <summary>
        /// Leest een PDF; een versleuteld bestand wordt met het wachtwoord ontsleuteld (streams
        /// houden hun filters). Een onleesbaar bestand geeft een PdfException.
        /// </summary>
        public static PdfDocument Load(byte[] data, string password)
        {
            // The "%PDF-" marker may appear anywhere in the data, so leading bytes before it are
            // accepted.
            if (data == null || Zoek(data, "%PDF-", 0) < 0) throw new PdfException("geen PDF-bestand");
            PdfDocument doc = new PdfDocument(data);
            // Any exception while reading the chain switches to full recovery, which discards the
            // partly read xref.
            try { doc.LeesXrefKeten(); }
            catch (Exception) { doc.Herstel(); }
            // Unlocking must follow the xref, since /Encrypt and /ID are loaded through R; it
            // clears the caches so later loads are decrypted.
            doc.Ontgrendel(password);
            // Een keten die wel leesbaar is maar niet naar een catalogus leidt: alsnog het bestand aflopen.
            if (!doc._hersteld && !(doc.R(doc.Trailer.Get("Root")) is PdfDict)) { doc.Herstel(); doc.Ontgrendel(password); }
            // The scan only sees top-level headers, so only after recovery do object-stream
            // members still need their kind-2 entries.
            if (doc._hersteld) doc.HerstelStromen();

            // Every entry is loaded through Laad here, so decryption and object-stream lookup
            // happen for each object.
            foreach (KeyValuePair<int, long[]> kv in doc._xref)
            {
                // Free entries and object 0 are skipped.
                if (kv.Value[0] == 0 || kv.Key == 0) continue;
                // R and Laad look only at Num, so the generation in this reference does not
                // matter.
                PdfObject o = doc.R(new PdfRef(kv.Key, 0));
                PdfStream st = o as PdfStream;
                // Objects that fail to load are left out of Objects, so Resolve gives null for
                // them.
                if (o == null) continue;
                // De inhoud van xref- en objectstreams staat al in de losse objecten; hun nummer blijft bezet.
                doc.Objects[kv.Key] = st != null && (IsType(st.Dict, "XRef") || IsType(st.Dict, "ObjStm")) ? PdfNull.Instance : o;
                // For kind 1 the third field holds the generation, possibly corrected by Laad;
                // kind 2 objects get 0.
                doc.Gens[kv.Key] = kv.Value[0] == 1 ? (int)kv.Value[2] : 0;
            }
            // Resolved through Objects, not the loader, so the catalog is the same instance stored
            // there.
            doc.Catalog = doc.Resolve(doc.Trailer.Get("Root")) as PdfDict;
            if (doc.Catalog == null) throw new PdfException("geen catalogus (/Root) gevonden");
            // Objects now holds everything, so the load-time caches are not needed after Load
            // returns.
            doc._cache.Clear(); doc._stromen.Clear();
            return doc;
        }

        /// <summary>Volgt een verwijzing; een verwijzing naar een onbekend object geeft null.</summary>
        public PdfObject Resolve(PdfObject o)
        {
            // At most 32 hops: a cycle such as 5 → 6 → 5 stops and returns the last PdfRef itself
            // instead of looping forever.
            for (int i = 0; i < 32 && o is PdfRef; i++)
            {
                PdfObject v;
                // Looks only in Objects, so it is meaningful only after Load has filled it; the
                // generation is ignored.
                o = Objects.TryGetValue(((PdfRef)o).Num, out v) ? v : null;
            }
            return o;
        }

        // ---- xref ----

        private void LeesXrefKeten()
        {
            // Offsets already read; a /Prev pointing back to a visited section ends the loop
            // instead of cycling.
            HashSet<long> gezien = new HashSet<long>();
            // The loop stops on a negative offset.
            long off = IncrementalWriter.FindStartxref(_d);
            while (off >= 0 && gezien.Add(off))
            {
                PdfDict tr = LeesSectie(off);
                // The first section read is the newest; older trailers only fill keys it lacks.
                if (Trailer == null) Trailer = tr;
                else foreach (KeyValuePair<string, PdfObject> kv in tr.Items)
                        if (Trailer.Get(kv.Key) == null) Trailer.Set(kv.Key, kv.Value);
                PdfNumber prev = tr.Get("Prev") as PdfNumber;
                // /Prev is a double truncated to long; without /Prev the chain ends.
                off = prev != null ? (long)prev.Value : -1;
            }
        }

        /// <summary>Eén xref-sectie (tabel met trailer, of xref-stream); geeft de trailer.</summary>
        private PdfDict LeesSectie(long off)
        {
            // The document is passed so a stream's indirect /Length can be loaded through R.
            Lezer lz = new Lezer(_d, (int)off, this);
            // Anything other than the keyword "xref" means the offset must point to an xref-stream
            // object, so P is reset and the object parsed.
            if (lz.Woord() != "xref")
            {
                lz.P = (int)off;
                int g;
                // A number of -1 accepts any object number in the header.
                PdfStream xs = lz.Object(-1, out g) as PdfStream;
                if (xs == null || !IsType(xs.Dict, "XRef")) throw new PdfException("geen xref op " + off);
                LeesXrefStroom(xs);
                // Kaal strips the stream keys so the merged trailer does not carry /W, /Filter and
                // the like.
                return Kaal(xs.Dict);
            }
            List<int> vrij = new List<int>();
            // Only the first subsection gets the start-at-1 correction below.
            bool eerste = true;
            // Subsections run until the keyword "trailer"; each is a "start count" header followed
            // by count entries of three words.
            for (string w = lz.Woord(); w != "trailer"; w = lz.Woord())
            {
                int start, aantal;
                if (!int.TryParse(w, out start) || !int.TryParse(lz.Woord(), out aantal)) throw new PdfException("xref-tabel onleesbaar");
                for (int i = 0; i < aantal; i++)
                {
                    long pos; int gen;
                    string a = lz.Woord(), b = lz.Woord(), t = lz.Woord();
                    if (!long.TryParse(a, out pos) || !int.TryParse(b, out gen)) throw new PdfException("xref-regel onleesbaar");
                    // Bekende schrijffout: de eerste subsectie begint bij 1 terwijl de regel van object 0 volgt.
                    if (eerste && i == 0 && start == 1 && t == "f" && gen == 65535) start = 0;
                    // Entry i of a subsection is object start + i: a header "7 3" gives objects 7,
                    // 8 and 9.
                    if (t == "n") Zet(start + i, 1, pos, gen);
                    else if (t == "f") vrij.Add(start + i);
                    else throw new PdfException("xref-regel onleesbaar");
                }
                eerste = false;
            }
            // The dictionary that follows the "trailer" keyword.
            PdfDict tr = lz.Waarde() as PdfDict;
            if (tr == null) throw new PdfException("trailer onleesbaar");
            // Hybride bestand: de xref-stream vult de tabel aan voor hij naar /Prev gaat.
            PdfNumber stm = tr.Get("XRefStm") as PdfNumber;
            if (stm != null)
            {
                try
                {
                    // The /XRefStm offset is read from the same file buffer.
                    lz.P = (int)stm.Value;
                    int g;
                    PdfStream xs = lz.Object(-1, out g) as PdfStream;
                    if (xs != null) LeesXrefStroom(xs);
                }
                catch (Exception) { /* dan alleen de tabel */ }
            }
            // Free entries are recorded last, so an object marked free in the table but listed in
            // the hybrid /XRefStm stream keeps the stream's entry.
            foreach (int n in vrij) Zet(n, 0, 0, 0);
            return tr;
        }

        private void LeesXrefStroom(PdfStream xs)
        {
            // /W gives the byte widths of the three fields of each entry; R is used because values
            // may be indirect.
            PdfArray w = R(xs.Dict.Get("W")) as PdfArray;
            if (w == null || w.Count < 3) throw new PdfException("xref-stream zonder /W");
            int w0 = (int)w.NumAt(0), w1 = (int)w.NumAt(1), w2 = (int)w.NumAt(2);
            // /Index holds pairs of first number and count; without it a single subsection runs
            // from 0 for /Size entries.
            PdfArray index = R(xs.Dict.Get("Index")) as PdfArray;
            if (index == null)
            {
                index = new PdfArray();
                index.Add(new PdfNumber(0));
                index.Add(R(xs.Dict.Get("Size")) as PdfNumber ?? new PdfNumber(0));
            }
            byte[] d = Filters.Decodeer(xs.Dict, xs.Raw, R);
            int p = 0;
            for (int k = 0; k + 1 < index.Count; k += 2)
            {
                int start = (int)index.NumAt(k), n = (int)index.NumAt(k + 1);
                // Stops when fewer bytes remain than one full entry, so truncated data yields
                // fewer entries rather than an index exception.
                for (int i = 0; i < n && p + w0 + w1 + w2 <= d.Length; i++)
                {
                    // A zero width for the first field means every entry is kind 1: with /W [1 2
                    // 1] the bytes 01 00 0F 00 give kind 1, offset 15, gen 0.
                    long t = w0 == 0 ? 1 : Veld(d, ref p, w0);
                    long a = Veld(d, ref p, w1), b = Veld(d, ref p, w2);
                    // For kind 2, a is the object-stream number and b the index inside it; kinds
                    // above 2 are dropped by Zet.
                    Zet(start + i, t, a, b);
                }
            }
        }

        /// <summary>
        /// Reads w bytes as a big-endian unsigned value: 01 2C with w = 2 gives 300; w = 0 gives 0
        /// without reading.
        /// </summary>
        private static long Veld(byte[] d, ref int p, int w)
        {
            long v = 0;
            for (int i = 0; i < w; i++) v = (v << 8) | d[p++];
            return v;
        }

        /// <summary>De nieuwste sectie wordt eerst gelezen, dus een bestaand nummer blijft staan.</summary>
        private void Zet(int num, long soort, long a, long b)
        {
            // Negative numbers and unknown kinds are ignored, and an existing number is never
            // overwritten.
            if (num >= 0 && soort <= 2 && !_xref.ContainsKey(num)) _xref[num] = new long[] { soort, a, b };
        }

        /// <summary>Het woordenboek van een xref-stream als trailer: zonder de stream-sleutels.</summary>
        private static PdfDict Kaal(PdfDict d)
        {
            PdfDict t = new PdfDict();
            foreach (KeyValuePair<string, PdfObject> kv in d.Items)
                if (Array.IndexOf(new[] { "Type", "W", "Index", "Filter", "DecodeParms", "Length", "DL" }, kv.Key) < 0) t.Set(kv.Key, kv.Value);
            return t;
        }

        // ---- herstel: het bestand aflopen naar "n g obj" als de xref niet bruikbaar is ----

        private Dictionary<int, long> Scan()
        {
            // Built only once per document.
            if (_scan != null) return _scan;
            _scan = new Dictionary<int, long>();
            byte[] d = _d;
            // Each occurrence of "obj" must be followed by whitespace, a delimiter or the end of
            // the file.
            for (int i = Zoek(d, "obj", 0); i >= 0; i = Zoek(d, "obj", i + 3))
            {
                if (i + 3 < d.Length && !Lezer.Wit(d[i + 3]) && !Lezer.Scheiding(d[i + 3])) continue;
                int q = i, e;
                while (q > 0 && Lezer.Wit(d[q - 1])) q--;
                // At least one whitespace byte must precede "obj", which rejects "endobj".
                if (q == i) continue;
                e = q;
                while (q > 0 && Cijfer(d[q - 1])) q--;
                if (q == e) continue;
                e = q;
                while (q > 0 && Lezer.Wit(d[q - 1])) q--;
                if (q == e) continue;
                e = q;
                while (q > 0 && Cijfer(d[q - 1])) q--;
                int num;
                // The number must start the file or follow whitespace or a delimiter, so "x12 0
                // obj" is not counted.
                if (q == e || q > 0 && !Lezer.Wit(d[q - 1]) && !Lezer.Scheiding(d[q - 1])) continue;
                // A later header for the same number overwrites the earlier one, so the last
                // definition in the file wins.
                if (int.TryParse(PdfText.Latin1.GetString(d, q, e - q), out num)) _scan[num] = q;   // latere wint
            }
            return _scan;
        }

        private static bool Cijfer(byte c) { return c >= '0' && c <= '9'; }

        private void Herstel()
        {
            // Every scanned object becomes kind 1 at its header offset with gen 0.
            _hersteld = true;
            _xref.Clear(); _cache.Clear(); _stromen.Clear();
            // Crypto is cleared so objects read during recovery are not decrypted; Ontgrendel
            // rebuilds it from the new trailer.
            Crypto = null; EncryptObjNum = -1;
            foreach (KeyValuePair<int, long> kv in Scan()) _xref[kv.Key] = new long[] { 1, kv.Value, 0 };
            // Trailers en xref-streams in bestandsvolgorde samenvoegen: de latere wint per sleutel.
            SortedDictionary<long, PdfDict> trailers = new SortedDictionary<long, PdfDict>();
            // Every "trailer" keyword; unreadable dictionaries after it are ignored.
            for (int i = Zoek(_d, "trailer", 0); i >= 0; i = Zoek(_d, "trailer", i + 7))
            {
                try { PdfDict t = new Lezer(_d, i + 7, this).Waarde() as PdfDict; if (t != null) trailers[i] = t; }
                catch (Exception) { }
            }
            // Xref streams found by the scan also count as trailers, keyed by their offset so file
            // order is kept.
            foreach (KeyValuePair<int, long> kv in _scan)
            {
                PdfStream s = R(new PdfRef(kv.Key, 0)) as PdfStream;
                if (s != null && IsType(s.Dict, "XRef")) trailers[kv.Value] = Kaal(s.Dict);
            }
            Trailer = new PdfDict();
            // The sorted offsets run ascending, so a later trailer's keys overwrite earlier ones.
            foreach (PdfDict t in trailers.Values)
                foreach (KeyValuePair<string, PdfObject> kv in t.Items) Trailer.Set(kv.Key, kv.Value);
            // /Prev and /XRefStm have no meaning after recovery.
            Trailer.Remove("Prev"); Trailer.Remove("XRefStm");
        }

        /// <summary>Na het herstel (en het ontgrendelen): de objecten uit objectstreams, en zo nodig de catalogus zoeken.</summary>
        private void HerstelStromen()
        {
            // Each scanned object stream adds its members as kind-2 entries, unless the scan
            // already found a top-level definition of that number.
            foreach (int n in new List<int>(_scan.Keys))
            {
                PdfStream s = R(new PdfRef(n, 0)) as PdfStream;
                if (s == null || !IsType(s.Dict, "ObjStm")) continue;
                try { foreach (int m in Inhoud(n).Keys) if (!_xref.ContainsKey(m)) _xref[m] = new long[] { 2, n, 0 }; }
                catch (Exception) { /* onleesbare objectstream: overslaan */ }
            }
            // When /Root does not resolve, every object is checked and the last dictionary found
            // with /Type /Catalog becomes /Root.
            if (R(Trailer.Get("Root")) is PdfDict) return;
            foreach (int n in new List<int>(_xref.Keys))
            {
                PdfDict d = R(new PdfRef(n, 0)) as PdfDict;
                if (d != null && IsType(d, "Catalog")) Trailer.Set("Root", new PdfRef(n, 0));
            }
        }

        // ---- objecten laden ----

        /// <summary>Resolve tijdens het laden: haalt het object zo nodig uit het bestand.</summary>
        private PdfObject R(PdfObject o)
        {
            // Non-references are returned unchanged; the reference's generation is ignored.
            PdfRef r = o as PdfRef;
            return r == null ? o : Laad(r.Num);
        }

        private PdfObject Laad(int num)
        {
            PdfObject o;
            long[] e;
            // A cache hit may also be a cached null from an earlier failed load.
            if (_cache.TryGetValue(num, out o)) return o;
            // Unknown, free or already-in-progress numbers give null; the last case breaks
            // reference cycles.
            if (!_xref.TryGetValue(num, out e) || e[0] == 0 || !_bezig.Add(num)) return null;
            try
            {
                if (e[0] == 2)
                {
                    // Members are parsed from the object stream's decrypted data, so they get no
                    // further decryption.
                    Inhoud((int)e[1]).TryGetValue(num, out o);
                }
                else
                {
                    int gen = 0;
                    // Offset 0 or beyond the end counts as invalid; Object returns null when the
                    // header's number differs from num.
                    o = e[1] > 0 && e[1] < _d.Length ? new Lezer(_d, (int)e[1], this).Object(num, out gen) : null;
                    long pos;
                    // Xref-positie klopt niet: het object opzoeken in het bestand.
                    if (o == null && Scan().TryGetValue(num, out pos)) o = new Lezer(_d, (int)pos, this).Object(num, out gen);
                    // The stored generation comes from the header actually parsed and is later
                    // used for Gens and for decryption.
                    e[2] = gen;
                    PdfStream st = o as PdfStream;
                    // The /Encrypt dictionary and xref streams are left as read; everything else
                    // is decrypted with its own number and generation.
                    if (o != null && Crypto != null && num != EncryptObjNum && !(st != null && IsType(st.Dict, "XRef")))
                        Ontsleutel(o, num, gen);
                }
            }
            catch (Exception) { o = null; }
            finally { _bezig.Remove(num); }
            _cache[num] = o;
            return o;
        }

        /// <summary>De objecten in een objectstream (§7.5.7), eenmalig gelezen.</summary>
        private Dictionary<int, PdfObject> Inhoud(int stm)
        {
            Dictionary<int, PdfObject> inhoud;
            if (_stromen.TryGetValue(stm, out inhoud)) return inhoud;
            inhoud = new Dictionary<int, PdfObject>();
            // Registered before parsing, so a nested request for the same stream does not recurse.
            _stromen[stm] = inhoud;
            PdfStream s = Laad(stm) as PdfStream;
            if (s == null) return inhoud;
            byte[] d = Filters.Decodeer(s.Dict, s.Raw, R);
            // /N is the number of members and /First the offset in the decoded data where the
            // first member's value starts.
            PdfNumber n = R(s.Dict.Get("N")) as PdfNumber, first = R(s.Dict.Get("First")) as PdfNumber;
            if (d == null || n == null || first == null) return inhoud;
            Lezer lz = new Lezer(d, 0, this);
            // The header holds N pairs "number offset", relative to /First: with /N 2, /First 10
            // and header "5 0 6 4", object 5 starts at byte 10 and object 6 at byte 14.
            int[] nums = new int[(int)n.Value], offs = new int[nums.Length];
            for (int i = 0; i < nums.Length; i++)
                if (!int.TryParse(lz.Woord(), out nums[i]) || !int.TryParse(lz.Woord(), out offs[i])) throw new PdfException("objectstream onleesbaar");
            for (int i = 0; i < nums.Length; i++)
            {
                // For a duplicated number the first member is kept.
                if (inhoud.ContainsKey(nums[i])) continue;
                lz.P = (int)first.Value + offs[i];
                // An unparseable value becomes PdfNull, so the member still counts as present.
                inhoud[nums[i]] = lz.Waarde() ?? PdfNull.Instance;
            }
            return inhoud;
        }

        // ---- versleuteling ----

        private void Ontgrendel(string password)
        {
            PdfObject e = Trailer.Get("Encrypt");
            // Without /Encrypt, Crypto stays null and nothing is decrypted.
            if (e == null) return;
            PdfRef r = e as PdfRef;
            // A direct encryption dictionary gives -1, so no object number is exempt from
            // decryption.
            EncryptObjNum = r != null ? r.Num : -1;
            PdfDict ed = R(e) as PdfDict;
            if (ed == null) throw new PdfException("versleutelingswoordenboek ontbreekt");
            PdfArray id = R(Trailer.Get("ID")) as PdfArray;
            // The first /ID element feeds PdfCrypto; a missing ID gives an empty byte array.
            PdfString id0 = id != null && id.Count > 0 ? R(id[0]) as PdfString : null;
            Crypto = new PdfCrypto(ed, id0 != null ? id0.Bytes : new byte[0], password ?? "");
            PdfBool meta = R(ed.Get("EncryptMetadata")) as PdfBool;
            // An absent /EncryptMetadata leaves metadata encrypted.
            _metadataOpen = meta != null && !meta.Value;
            // Wat tot nu toe geladen is, was nog niet ontsleuteld.
            _cache.Clear(); _stromen.Clear();
            // The encryption dictionary is re-cached as read, since Laad never decrypts it anyway.
            if (r != null) _cache[r.Num] = ed;
        }

        /// <summary>
        /// Ontsleutelt alle strings en streams van één object (§7.6.2), behalve de /Contents
        /// van een handtekening en, bij EncryptMetadata false, metadata-streams.
        /// </summary>
        private void Ontsleutel(PdfObject o, int num, int gen)
        {
            PdfString s = o as PdfString;
            PdfArray a = o as PdfArray;
            PdfStream st = o as PdfStream;
            PdfDict d = st != null ? st.Dict : o as PdfDict;
            // Nested strings, arrays and dictionaries are decrypted with the number and generation
            // of the enclosing indirect object.
            if (s != null) s.Bytes = Crypto.Decrypt(s.Bytes, num, gen);
            else if (a != null) foreach (PdfObject x in a.Items) Ontsleutel(x, num, gen);
            // A stream's raw bytes are decrypted before its dictionary is walked.
            if (st != null && !(_metadataOpen && IsType(d, "Metadata"))) st.Raw = Crypto.Decrypt(st.Raw, num, gen);
            if (d == null) return;
            // Signature dictionaries are recognised by /Type /Sig, /Type /DocTimeStamp or any
            // /ByteRange key; their /Contents keeps its bytes.
            bool sig = IsType(d, "Sig") || IsType(d, "DocTimeStamp") || d.Get("ByteRange") != null;
            foreach (KeyValuePair<string, PdfObject> kv in d.Items)
                if (!(sig && kv.Key == "Contents")) Ontsleutel(kv.Value, num, gen);
        }

        // ---- hulpjes ----

        private static bool IsType(PdfDict d, string type)
        {
            // A missing or indirect /Type gives false.
            PdfName n = d.Get("Type") as PdfName;
            return n != null && n.Value == type;
        }

        internal static int Zoek(byte[] d, string s, int van)
        {
            // Returns the first match at or after van, with a negative van treated as 0, or -1
            // when there is none.
            for (int i = Math.Max(van, 0); i <= d.Length - s.Length; i++) if (Op(d, i, s)) return i;
            return -1;
        }

        /// <summary>Staat tekst s op positie i?</summary>
        internal static bool Op(byte[] d, int i, string s)
        {
            if (i < 0 || i + s.Length > d.Length) return false;
            // Each byte is compared with the character code, so s should be ASCII text.
            for (int k = 0; k < s.Length; k++) if (d[i + k] != s[k]) return false;
            return true;
        }

        /// <summary>Lexer en parser voor de objectsyntaxis (§7.2, §7.3).</summary>
        private sealed class Lezer
        {
            private readonly byte[] _d;
            private readonly PdfDocument _doc;
            /// <summary>
            /// Current read position; callers move it directly to reposition the parser.
            /// </summary>
            public int P;

            /// <summary>
            /// doc may be null, in which case the reader may only read words, because Stroom needs
            /// doc.R.
            /// </summary>
            public Lezer(byte[] d, int p, PdfDocument doc) { _d = d; P = p; _doc = doc; }

            /// <summary>
            /// The PDF whitespace bytes: NUL, tab, LF, FF, CR and space.
            /// </summary>
            public static bool Wit(byte c) { return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32; }

            public static bool Scheiding(byte c)
            {
                return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%';
            }

            /// <summary>
            /// Skips whitespace and %-comments up to the line end.
            /// </summary>
            private void SlaOver()
            {
                while (P < _d.Length)
                {
                    if (Wit(_d[P])) P++;
                    else if (_d[P] == '%') while (P < _d.Length && _d[P] != 10 && _d[P] != 13) P++;
                    else break;
                }
            }

            /// <summary>Een los woord (getal of sleutelwoord) als tekst.</summary>
            public string Woord()
            {
                SlaOver();
                int s = P;
                while (P < _d.Length && !Wit(_d[P]) && !Scheiding(_d[P])) P++;
                return PdfText.Latin1.GetString(_d, s, P - s);
            }

            /// <summary>"n g obj" met waarde (en stream); null als de kop niet klopt.</summary>
            public PdfObject Object(int num, out int gen)
            {
                int n;
                gen = 0;
                // Requires number, generation and "obj", and when num is non-negative the number
                // must equal it.
                if (!int.TryParse(Woord(), out n) || !int.TryParse(Woord(), out gen) || Woord() != "obj" || num >= 0 && n != num) return null;
                PdfObject v = Waarde();
                PdfDict d = v as PdfDict;
                // Peeks one word after the value; if it is not "stream", P is restored so the
                // caller sees what follows.
                int s = P;
                if (d != null && Woord() == "stream") return Stroom(d);
                P = s;
                // A missing value gives PdfNull, so "n g obj endobj" still yields an object.
                return v ?? PdfNull.Instance;
            }

            private PdfStream Stroom(PdfDict d)
            {
                // The end of line after "stream" may be CRLF, LF or a lone CR.
                if (P < _d.Length && _d[P] == '\r') P++;
                if (P < _d.Length && _d[P] == '\n') P++;
                int start = P, eind = -1;
                // An indirect /Length is loaded through the document's loader, which is where
                // _bezig guards against cycles.
                PdfNumber len = _doc.R(d.Get("Length")) as PdfNumber;
                // /Length is trusted only if "endstream" follows right there: with start 100 and
                // /Length 50, a reader at 150 must read "endstream".
                if (len != null && len.Value >= 0 && start + len.Value <= _d.Length)
                {
                    Lezer t = new Lezer(_d, start + (int)len.Value, null);
                    if (t.Woord() == "endstream") { eind = start + (int)len.Value; P = t.P; }
                }
                if (eind < 0)
                {
                    // /Length klopt niet: tot "endstream", zonder de regelovergang ervoor.
                    eind = Zoek(_d, "endstream", start);
                    if (eind < 0) throw new PdfException("endstream ontbreekt");
                    // P moves past the nine bytes of "endstream".
                    P = eind + 9;
                    if (eind > start && _d[eind - 1] == '\n') eind--;
                    // One LF and then one CR are dropped before "endstream", removing CRLF or a
                    // lone LF or CR.
                    if (eind > start && _d[eind - 1] == '\r') eind--;
                }
                byte[] raw = new byte[eind - start];
                Array.Copy(_d, start, raw, 0, raw.Length);
                return new PdfStream(d, raw);
            }

            /// <summary>Eén waarde; null bij een onbekend sleutelwoord of het einde (P blijft er dan voor).</summary>
            public PdfObject Waarde()
            {
                SlaOver();
                if (P >= _d.Length) return null;
                byte c = _d[P];
                if (c == '/') return Naam();
                if (c == '(') return Letterlijk();
                // "<<" opens a dictionary; a single "<" a hex string.
                if (c == '<') return P + 1 < _d.Length && _d[P + 1] == '<' ? Woordenboek() : Hex();
                if (c == '[')
                {
                    P++;
                    PdfArray a = new PdfArray();
                    while (true)
                    {
                        SlaOver();
                        if (P >= _d.Length) break;
                        if (_d[P] == ']') { P++; break; }
                        PdfObject v = Waarde();
                        // A value that cannot be parsed is skipped only if it is a stray
                        // delimiter, otherwise the array ends there: "[1 ) 2]" gives [1 2].
                        if (v != null) a.Add(v);
                        else if (!SlaStrayOver()) break;
                    }
                    return a;
                }
                // A digit, sign or dot starts a number, which may turn out to be a reference.
                if (c >= '0' && c <= '9' || c == '+' || c == '-' || c == '.') return Getal();
                int s = P;
                string w = Woord();
                if (w == "true") return new PdfBool(true);
                if (w == "false") return new PdfBool(false);
                if (w == "null") return PdfNull.Instance;
                // For an unknown keyword such as "endobj" or "R", P is restored so the caller sees
                // it.
                P = s;
                return null;
            }

            /// <summary>Een los scheidingsteken in een array of woordenboek overslaan.</summary>
            private bool SlaStrayOver()
            {
                // Only ), >, { and } are skipped; any other byte ends the container.
                if (P >= _d.Length || _d[P] != ')' && _d[P] != '>' && _d[P] != '{' && _d[P] != '}') return false;
                P++;
                return true;
            }

            private PdfDict Woordenboek()
            {
                P += 2;
                PdfDict d = new PdfDict();
                while (true)
                {
                    SlaOver();
                    if (P >= _d.Length) break;
                    if (_d[P] == '>' && P + 1 < _d.Length && _d[P + 1] == '>') { P += 2; break; }
                    // A non-name where a key is expected is parsed and discarded, or skipped as a
                    // stray delimiter; otherwise the dictionary ends.
                    if (_d[P] != '/')
                    {
                        if (Waarde() == null && !SlaStrayOver()) break;
                        continue;
                    }
                    string k = Naam().Value;
                    PdfObject v = Waarde();
                    if (v != null) d.Set(k, v);
                    else if (P < _d.Length && _d[P] != '>' && !SlaStrayOver()) break;
                }
                return d;
            }

            private PdfObject Getal()
            {
                // The first byte is always consumed, then digits, dots and signs.
                int s = P++;
                while (P < _d.Length && (_d[P] >= '0' && _d[P] <= '9' || _d[P] == '.' || _d[P] == '-' || _d[P] == '+')) P++;
                string t = PdfText.Latin1.GetString(_d, s, P - s);
                double v;
                // A malformed number such as "1.2.3" becomes 0.
                if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) v = 0;
                int num, gen;
                // Only unsigned integers without a sign can begin a reference.
                if (int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out num))
                {
                    // "n g R": een verwijzing; anders terug naar na het eerste getal.
                    int na = P;
                    string g = Woord();
                    // "12 0 R" gives PdfRef(12, 0); for "12 5" in an array P returns to after 12,
                    // so 5 is parsed next.
                    if (g.Length > 0 && int.TryParse(g, NumberStyles.None, CultureInfo.InvariantCulture, out gen) && Woord() == "R")
                        return new PdfRef(num, gen);
                    P = na;
                }
                return new PdfNumber(v);
            }

            private PdfName Naam()
            {
                P++;
                MemoryStream ms = new MemoryStream();
                while (P < _d.Length && !Wit(_d[P]) && !Scheiding(_d[P]))
                {
                    int h1, h2;
                    // #xx escapes are decoded, so "/A#20B" gives "A B"; a # without two hex digits
                    // is kept as is.
                    if (_d[P] == '#' && P + 2 < _d.Length && (h1 = HexWaarde(_d[P + 1])) >= 0 && (h2 = HexWaarde(_d[P + 2])) >= 0)
                    { ms.WriteByte((byte)(h1 * 16 + h2)); P += 3; }
                    else ms.WriteByte(_d[P++]);
                }
                return new PdfName(PdfText.Latin1.GetString(ms.ToArray()));
            }

            private PdfString Letterlijk()
            {
                P++;
                MemoryStream ms = new MemoryStream();
                // Unescaped nested parentheses stay in the text; the string ends at the ')' that
                // brings the depth to 0.
                int diepte = 1;
                while (P < _d.Length)
                {
                    byte c = _d[P++];
                    if (c == '(') diepte++;
                    else if (c == ')' && --diepte == 0) break;
                    else if (c == '\r')
                    {
                        // Een regelovergang in de string telt als één LF.
                        if (P < _d.Length && _d[P] == '\n') P++;
                        c = 10;
                    }
                    else if (c == '\\' && P < _d.Length)
                    {
                        c = _d[P++];
                        int i = "nrtbf".IndexOf((char)c);
                        if (i >= 0) c = (byte)"\n\r\t\b\f"[i];
                        else if (c >= '0' && c <= '7')
                        {
                            int v = c - '0';
                            // Up to three octal digits; "\101" gives 65, and larger values keep
                            // their low 8 bits, so "\777" gives 255.
                            for (int k = 0; k < 2 && P < _d.Length && _d[P] >= '0' && _d[P] <= '7'; k++) v = v * 8 + _d[P++] - '0';
                            c = (byte)v;
                        }
                        else if (c == '\r' || c == '\n')
                        {
                            // A backslash before an end of line is a continuation and writes
                            // nothing.
                            if (c == '\r' && P < _d.Length && _d[P] == '\n') P++;
                            continue;
                        }
                    }
                    ms.WriteByte(c);
                }
                return new PdfString(ms.ToArray(), false);
            }

            private PdfString Hex()
            {
                P++;
                MemoryStream ms = new MemoryStream();
                int hoog = -1;
                while (P < _d.Length && _d[P] != '>')
                {
                    int h = HexWaarde(_d[P++]);
                    // Non-hex bytes such as whitespace are ignored.
                    if (h < 0) continue;
                    if (hoog < 0) hoog = h;
                    else { ms.WriteByte((byte)(hoog * 16 + h)); hoog = -1; }
                }
                // Skips the closing '>'.
                P++;
                // An odd number of digits is padded with 0: "<ABC>" gives the bytes AB and C0.
                if (hoog >= 0) ms.WriteByte((byte)(hoog * 16));
                return new PdfString(ms.ToArray(), true);
            }

            /// <summary>
            /// Returns -1 for a byte that is not a hex digit.
            /// </summary>
            private static int HexWaarde(byte c)
            {
                if (c >= '0' && c <= '9') return c - '0';
                if (c >= 'a' && c <= 'f') return c - 'a' + 10;
                if (c >= 'A' && c <= 'F') return c - 'A' + 10;
                return -1;
            }
        }
    }
}
