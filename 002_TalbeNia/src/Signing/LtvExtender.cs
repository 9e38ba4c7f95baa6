/*
 * Adds long-term validation data to an already signed PDF by appending an incremental update
 * instead of rewriting the file. AddValidationInfo takes the CMS container of the last /ByteRange
 * signature in the raw bytes. It gathers the container's certificates and those inside any
 * signature timestamp tokens, then downloads CRLs from the HTTP distribution points of each
 * certificate that is not self-issued. AppendDss turns the DER blobs into new stream objects and
 * builds a VRI dictionary keyed by the SHA-1 hex of the container, plus a DSS dictionary and a
 * rewritten catalog, then appends them after the original bytes. DerObjectLength is shared with
 * the signature scanner for trimming padding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using TalbeNia.Cos;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace TalbeNia.Signing
{
    /// <summary>
    /// PAdES-LTV via een DSS-incrementele update (ISO 32000-2 §12.8.4.3): certificaten,
    /// CRL's en een VRI-entry per ondertekening worden toegevoegd zonder het bestaande
    /// bestand te schrijven.
    /// </summary>
    public static class LtvExtender
    {
        /// <summary>
        /// The result comes from IncrementalWriter.Append over the original bytes. Certificates are
        /// collected first and CRLs second, and both lists keep insertion order, which later fixes
        /// the object numbering. A failed CRL download only drops that one CRL; the method still
        /// produces output.
        /// </summary>
        public static byte[] AddValidationInfo(byte[] signedPdf)
        {
            byte[] contentsRaw;
            // The same trimmed DER array is both parsed here and returned through contentsRaw, so
            // the VRI key is hashed from exactly the bytes that were parsed.
            CmsSignedData sd = new CmsSignedData(ExtractSignatureContents(signedPdf, out contentsRaw));
            List<X509Certificate> certs = new List<X509Certificate>();
            // EnumerateMatches(null) yields every certificate in the store; AddCerts drops any
            // already in the list.
            AddCerts(certs, sd.GetCertificates().EnumerateMatches(null));
            foreach (SignerInformation si in sd.GetSignerInfos().GetSigners()) CollectTimestampCerts(si, certs);

            List<byte[]> crls = new List<byte[]>();
            // Each URL is fetched at most once across all certificates, so a CRL shared by several
            // certificates is downloaded and stored once.
            HashSet<string> fetched = new HashSet<string>();
            foreach (X509Certificate c in certs)
            {
                // Self-issued certificates, judged by an issuer DN equivalent to the subject DN,
                // get no CRL lookup.
                if (c.IssuerDN.Equivalent(c.SubjectDN)) continue;
                foreach (string url in CrlUrls(c))
                {
                    // HashSet.Add returns false for a URL already seen, which skips the duplicate
                    // fetch.
                    if (!fetched.Add(url)) continue;
                    try { crls.Add(HttpGet(url)); }
                    catch (Exception) { /* netwerkfout: dit exemplaar krijgt dan weliswaar geen CRL maar het resultaat blijft geldig */ }
                }
            }

            List<byte[]> certDers = new List<byte[]>();
            foreach (X509Certificate c in certs) certDers.Add(c.GetEncoded());
            // The key is the uppercase hex SHA-1 of the trimmed DER, not of the padded hex text in
            // the file. Twenty hash bytes give 40 characters.
            string vriKey = Sha1Hex(contentsRaw);
            return AppendDss(signedPdf, certDers, crls, vriKey);
        }

        /// <summary>
        /// Membership is tested with Equals against every entry already in dst. This keeps
        /// first-seen order and removes duplicates, so the cost grows with the product of both list
        /// sizes.
        /// </summary>
        private static void AddCerts(List<X509Certificate> dst, IEnumerable<X509Certificate> src)
        {
            foreach (X509Certificate c in src)
            {
                bool seen = false;
                foreach (X509Certificate e in dst) if (e.Equals(c)) { seen = true; break; }
                if (!seen) dst.Add(c);
            }
        }

        /// <summary>
        /// Each value of the unsigned signature-time-stamp-token attribute is itself a CMS
        /// SignedData. It is parsed as a timestamp token so that its embedded certificates join
        /// dst. A value that fails to parse is skipped silently, and later values are still tried.
        /// </summary>
        private static void CollectTimestampCerts(SignerInformation si, List<X509Certificate> dst)
        {
            AttributeTable unsigned = si.UnsignedAttributes;
            if (unsigned == null) return;
            Org.BouncyCastle.Asn1.Cms.Attribute a = unsigned[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
            if (a == null) return;
            foreach (Asn1Encodable v in a.AttrValues)
            {
                try
                {
                    Org.BouncyCastle.Tsp.TimeStampToken tst =
                        new Org.BouncyCastle.Tsp.TimeStampToken(new CmsSignedData(v.GetEncoded()));
                    AddCerts(dst, tst.GetCertificates().EnumerateMatches(null));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Only full-name distribution points with URI general names are read. Relative names and
        /// other name kinds are skipped, and the "http" prefix test also admits "https". A parse
        /// failure part-way returns whatever URLs were gathered before it.
        /// </summary>
        private static IEnumerable<string> CrlUrls(X509Certificate c)
        {
            List<string> urls = new List<string>();
            try
            {
                Asn1OctetString ext = c.GetExtensionValue(X509Extensions.CrlDistributionPoints);
                if (ext == null) return urls;
                // GetExtensionValue returns an octet string whose contents are the DER of the
                // distribution point list, hence the second parse.
                CrlDistPoint cdp = CrlDistPoint.GetInstance(Asn1Object.FromByteArray(
                    ext.GetOctets()));
                foreach (DistributionPoint dp in cdp.GetDistributionPoints())
                {
                    DistributionPointName dpn = dp.DistributionPointName;
                    if (dpn == null || dpn.Type != DistributionPointName.FullName) continue;
                    foreach (GeneralName gn in GeneralNames.GetInstance(dpn.Name).GetNames())
                    {
                        if (gn.TagNo != GeneralName.UniformResourceIdentifier) continue;
                        string url = DerIA5String.GetInstance(gn.Name).GetString();
                        if (url.StartsWith("http")) urls.Add(url);
                    }
                }
            }
            catch (Exception) { }
            return urls;
        }

        /// <summary>
        /// New objects are numbered from one past the highest existing number, in this order:
        /// certificate streams, CRL streams, VRI, VRI map, DSS. Only the catalog keeps its existing
        /// number. Example: highest object 41, two certificates and one CRL give streams 42–44, VRI
        /// 45, map 46 and DSS 47. In that case next ends at 48 and is passed to
        /// IncrementalWriter.Append.
        /// </summary>
        private static byte[] AppendDss(byte[] original, List<byte[]> certDers, List<byte[]> crlDers, string vriKey)
        {
            PdfDocument doc = PdfDocument.Load(original);
            // The original startxref offset is handed to the writer so the appended section can
            // chain back to the existing cross-reference data.
            long prevOff = IncrementalWriter.FindStartxref(original);
            int rootNum = ((PdfRef)doc.Trailer.Get("Root")).Num;
            PdfDict catalog = doc.Catalog;

            int next = 1;
            // Scans every key rather than assuming the dictionary is ordered.
            foreach (int k in doc.Objects.Keys) if (k >= next) next = k + 1;
            SortedDictionary<int, byte[]> updates = new SortedDictionary<int, byte[]>();
            Dictionary<int, int> gens = new Dictionary<int, int>();
            List<KeyValuePair<int, byte[]>> streams = new List<KeyValuePair<int, byte[]>>();

            PdfArray certRefs = new PdfArray();
            foreach (byte[] der in certDers)
            {
                int n = next++;
                streams.Add(new KeyValuePair<int, byte[]>(n, StreamObject(der)));
                certRefs.Add(new PdfRef(n, 0));
            }
            PdfArray crlRefs = new PdfArray();
            foreach (byte[] crl in crlDers)
            {
                int n = next++;
                streams.Add(new KeyValuePair<int, byte[]>(n, StreamObject(crl)));
                crlRefs.Add(new PdfRef(n, 0));
            }

            // VRI-entry (§12.8.4.3 tabel 261): sleutel = hex-SHA1 van de /Contents-waarde
            PdfDict vri = new PdfDict();
            // Empty arrays are left out so neither VRI nor DSS carries an empty Cert/CRL entry.
            // The same PdfArray instances are reused in DSS, so both list identical references.
            if (certRefs.Count > 0) vri.Set("Cert", certRefs);
            if (crlRefs.Count > 0) vri.Set("CRL", crlRefs);
            int vriNum = next++;
            updates[vriNum] = PdfWriter.EncodeValue(vri);
            gens[vriNum] = 0;

            PdfDict vriMap = new PdfDict();
            vriMap.Set(vriKey, new PdfRef(vriNum, 0));
            int vriMapNum = next++;
            updates[vriMapNum] = PdfWriter.EncodeValue(vriMap);
            gens[vriMapNum] = 0;

            PdfDict dss = new PdfDict();
            if (certRefs.Count > 0) dss.Set("Certs", certRefs);
            if (crlRefs.Count > 0) dss.Set("CRLs", crlRefs);
            dss.Set("VRI", new PdfRef(vriMapNum, 0));
            int dssNum = next++;
            updates[dssNum] = PdfWriter.EncodeValue(dss);
            gens[dssNum] = 0;

            catalog.Set("DSS", new PdfRef(dssNum, 0));
            // The catalog object loaded from the document is changed in place and re-encoded under
            // the root's own number. Its generation is taken from doc.Gens, or 0 when none is
            // recorded.
            updates[rootNum] = PdfWriter.EncodeValue(catalog);
            gens[rootNum] = doc.Gens.TryGetValue(rootNum, out int rg) ? rg : 0;

            // The certificate and CRL streams come first, then the dictionaries, in number order.
            SortedDictionary<int, long> offsets;
            return IncrementalWriter.Append(original, streams.Concat(updates), gens, rootNum, prevOff, next,
                doc.Trailer, out offsets);
        }

        private static byte[] StreamObject(byte[] der)
        {
            // Wraps the raw DER bytes as a stream with an otherwise empty dictionary.
            return PdfWriter.EncodeValue(PdfStream.FromPlain(new PdfDict(), der, true));
        }

        /// <summary>
        /// Hex-string na /Contents (ongeacht regelafbreking/witruimte) → ruwe DER.
        /// </summary>
        private static byte[] ExtractSignatureContents(byte[] pdf, out byte[] contentsRaw)
        {
            // Latin-1 maps each byte to exactly one char, so string indices below equal byte
            // offsets in the file.
            string s = PdfText.Latin1.GetString(pdf);
            // LastIndexOf picks the signature whose /ByteRange appears last in the file text.
            int br = s.LastIndexOf("/ByteRange");
            if (br < 0) throw new PdfException("Geen handtekening (/ByteRange) gevonden");
            // The hex string is the first '<' after the signature dictionary's /Contents: the one
            // before /ByteRange when no "endobj" lies between them, else the next one after it. If
            // the markers are missing, the index can be -1 and Substring throws.
            int voor = s.LastIndexOf("/Contents", br);
            int ct = voor >= 0 && s.IndexOf("endobj", voor, br - voor) < 0 ? voor : s.IndexOf("/Contents", br);
            int open = s.IndexOf('<', ct);
            int close = s.IndexOf('>', open);
            string hex = s.Substring(open + 1, close - open - 1);
            // Two hex digits make one byte; an odd final digit is dropped by the integer division.
            byte[] der = new byte[hex.Length / 2];
            for (int i = 0; i < der.Length; i++) der[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            // De container bevat gewoon CEN-padding na de DER; CMS-parser weigert "snoeren", dus knippen.
            int len = DerObjectLength(der);
            byte[] exact = new byte[len];
            Array.Copy(der, exact, len);
            contentsRaw = exact;
            return exact;
        }

        /// <summary>
        /// Returns the total encoded length of the first TLV in d, reading the length octets at
        /// d[1] after a one-byte tag. Short form: 30 45 gives 2 + 0x45 = 71. Long form: 30 82 1A 2B
        /// gives n = 2, len = 0x1A2B = 6699, and a total of 6703. Arrays shorter than 2 bytes
        /// return their own length.
        /// </summary>
        internal static int DerObjectLength(byte[] d)
        {
            if (d.Length < 2) return d.Length;
            int b = d[1];
            if (b < 0x80) return 2 + b;
            // Onbepaalde lengte (BER, 0x80): de parser leest tot en met het einde-van-inhoud, en
            // daar staat de stroom dan.
            if (b == 0x80) { MemoryStream ms = new MemoryStream(d); new Asn1InputStream(ms).ReadObject(); return (int)ms.Position; }
            int n = b & 0x7F, len = 0;
            for (int i = 0; i < n; i++) len = (len << 8) | d[2 + i];
            return 2 + n + len;
        }

        /// <summary>
        /// Produces uppercase hex with no separators, matching the form used as the VRI name.
        /// </summary>
        private static string Sha1Hex(byte[] data)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(data);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                foreach (byte x in h) sb.Append(x.ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Synchronous GET with a 30-second Timeout, in milliseconds. The whole body is buffered. A
        /// non-success status surfaces as a WebException from GetResponse, which AddValidationInfo
        /// catches.
        /// </summary>
        private static byte[] HttpGet(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 30000;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
