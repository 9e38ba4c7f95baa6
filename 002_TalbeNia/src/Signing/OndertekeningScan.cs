/*
 * Gathers signature details from a PDF file for display, filling a plain OndertekeningInfo result.
 * Onderzoek reads the file and sets the PDF 2.0 and Brotli flags by raw byte scans. It then lets
 * OnderzoekHandtekeningen load the document, count signature dictionaries and pick the one whose
 * ByteRange reaches furthest into the file. For that signature the method copies name, reason and
 * date from the dictionary and rebuilds the signed bytes from ByteRange. It then trims the
 * container with KnipDer and verifies it through BouncyCastle, which overwrites names and dates
 * with certificate data. Failures end the scan quietly and return what was filled so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TalbeNia.Cos;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Utilities.Collections;

namespace TalbeNia.Signing
{
    /// <summary>
    /// Opzoekwerk voor de infobalk: wat voor ondertekeningen draagt dit PDF-bestand, en
    /// bleef de zwaarste daarvan intact? Faalt op elk afwijkend object of elke afwijkende
    /// structuur stilzwijgend - een onleesbare handtekening levert gewoon een lege info op,
    /// geen crash.
    /// </summary>
    public sealed class OndertekeningInfo
    {
        /// <summary>
        /// Counts every object carrying an array ByteRange and a string Contents, leaving out
        /// DocTimeStamp dictionaries.
        /// </summary>
        public int Aantal;
        public string Ondertekenaar = "";
        public string Reden = "";
        public DateTime? Getekend;
        public bool Tijdstempel;
        /// <summary>null = niet vast te stellen.</summary>
        public bool? Intact;

        /// <summary>
        /// Pdf20 comes from the header bytes. Brotli is true when "/BrotliDecode" occurs anywhere
        /// in the raw bytes.
        /// </summary>
        public bool Pdf20;
        public bool Brotli;

        /// <summary>
        /// These certificate fields are filled only when verification reaches a certificate
        /// matching the first signer.
        /// </summary>
        public string Onderwerp = "";
        public string Uitgever = "";
        public DateTime? GeldigVan;
        public DateTime? GeldigTot;
        /// <summary>
        /// Serienummer is hex from BigInteger.ToString(16), uppercased, so leading zero bytes do
        /// not appear.
        /// </summary>
        public string Serienummer = "";
        public string Algoritme = "";
    }

    public static class OndertekeningScan
    {
        /// <summary>
        /// Never throws. An unreadable file returns an empty info, and the two flags are set before
        /// parsing so they survive a parse failure.
        /// </summary>
        public static OndertekeningInfo Onderzoek(string pad)
        {
            OndertekeningInfo info = new OndertekeningInfo();
            byte[] data;
            try { data = File.ReadAllBytes(pad); }
            catch (Exception) { return info; }

            info.Pdf20 = KopIsPdf20(data);
            info.Brotli = Bevat(data, "/BrotliDecode");

            try { OnderzoekHandtekeningen(data, info); }
            catch (Exception) { /* onleesbaar pdf / onbekende filter: lege handtekening-info */ }
            return info;
        }

        private static bool KopIsPdf20(byte[] d)
        {
            // Looks for "%PDF-" within the first 1024 offsets and decides on the next byte alone:
            // "%PDF-2.0" gives true and "%PDF-1.7" gives false. The bound d.Length - 7 keeps d[p +
            // 5] inside the array, and files under 7 bytes skip the loop.
            for (int i = Math.Min(d.Length - 7, 1024), p = 0; p <= i; p++)
                if (d[p] == '%' && d[p + 1] == 'P' && d[p + 2] == 'D' && d[p + 3] == 'F'
                    && d[p + 4] == '-') return d[p + 5] == '2';   // precies 2.n = pdf 2.0
            return false;
        }

        /// <summary>
        /// Byte-by-byte search that returns at the first full match; it is used on the whole file,
        /// including stream data.
        /// </summary>
        private static bool Bevat(byte[] d, string ascii)
        {
            byte[] n = System.Text.Encoding.ASCII.GetBytes(ascii);
            int last = d.Length - n.Length;
            for (int p = 0; p <= last; p++)
            {
                if (d[p] != n[0]) continue;
                int k = 1;
                for (; k < n.Length && d[p + k] == n[k]; k++) { }
                if (k == n.Length) return true;
            }
            return false;
        }

        private static void OnderzoekHandtekeningen(byte[] data, OndertekeningInfo info)
        {
            PdfDocument doc = PdfDocument.Load(data);
            PdfDict sig = null;
            double beste = -1;
            foreach (KeyValuePair<int, PdfObject> kv in doc.Objects)
            {
                PdfDict d = kv.Value as PdfDict;
                // An object whose stream dictionary carries the keys also counts as a signature
                // candidate.
                if (d == null)
                {
                    PdfStream st = kv.Value as PdfStream;
                    if (st != null) d = st.Dict;
                    if (d == null) continue;
                }
                PdfArray br = doc.Resolve(d.Get("ByteRange")) as PdfArray;
                if (br == null) continue;
                if (!(doc.Resolve(d.Get("Contents")) is PdfString)) continue;
                PdfName type = doc.Resolve(d.Get("Type")) as PdfName;
                if (type != null && type.Value == "DocTimeStamp") continue;   // §12.8.5
                info.Aantal++;
                // The score is where the second signed range ends. [0, 1000, 9000, 500] scores
                // 9500, so the signature covering the most of the file wins. Ties keep the first
                // one seen, and since beste starts at -1, a signature scoring 0 is still chosen
                // when it is the only one.
                double score = br.Count == 4 ? br.NumAt(2) + br.NumAt(3) : 0;
                if (score > beste) { beste = score; sig = d; }
            }
            if (sig == null) return;

            PdfString name = doc.Resolve(sig.Get("Name")) as PdfString;
            if (name != null) info.Ondertekenaar = name.Text;
            PdfString reason = doc.Resolve(sig.Get("Reason")) as PdfString;
            if (reason != null) info.Reden = reason.Text;
            PdfString mdt = doc.Resolve(sig.Get("M")) as PdfString;
            // This date can be replaced later by the CMS signing-time attribute.
            if (mdt != null) info.Getekend = LeesPdfDatum(mdt.Text);

            // Integriteit: hertellen wat de tekenaar ondertekende, door de ByteRange over
            // het bestand te leggen - nooit op basis van de /Contents-waarde zelf, die
            // door een bewerker achteraf zo zijn geknutseld kan zijn dat hij klopt.
            PdfArray range = (PdfArray)doc.Resolve(sig.Get("ByteRange"));
            PdfString hexC = (PdfString)doc.Resolve(sig.Get("Contents"));
            // A ByteRange without four entries leaves Intact null, meaning undetermined.
            if (range.Count != 4) return;
            long a0 = (long)range.NumAt(0), a1 = (long)range.NumAt(1), a2 = (long)range.NumAt(2), a3 = (long)range.NumAt(3);
            // The first range must start at 0, the second must not start before the first ends,
            // the end must lie within the file, and at least one byte must be covered. With a
            // 10000-byte file, [0, 1000, 9000, 1000] passes and hashes 2000 bytes, while [0, 1000,
            // 9000, 1001] marks the file not intact.
            if (a0 != 0 || a1 < 0 || a2 < a1 || a3 < 0 || a2 + a3 > data.Length || a1 + a3 <= 0)
            { info.Intact = false; return; }
            byte[] gehasht = new byte[a1 + a3];
            Array.Copy(data, a0, gehasht, 0, a1);
            Array.Copy(data, a2, gehasht, a1, a3);

            // When the container cannot be trimmed, Intact stays null.
            byte[] der = KnipDer(hexC.Bytes);
            if (der == null) return;
            try
            {
                // The rebuilt bytes are supplied as the detached content, so verification compares
                // the container's digest against the file as it stands now.
                CmsSignedData sd = new CmsSignedData(new CmsProcessableByteArray(gehasht), der);
                foreach (SignerInformation si in sd.GetSignerInfos().GetSigners())
                {
                    // Only the first certificate matching the signer ID is used; the break below
                    // stops after it.
                    foreach (Org.BouncyCastle.X509.X509Certificate c in sd.GetCertificates().EnumerateMatches(si.SignerID))
                    {
                        // The certificate details below are filled whatever Verify returns.
                        info.Intact = si.Verify(c);
                        IList<string> cn = c.SubjectDN.GetValueList(X509Name.CN);
                        if (cn.Count > 0) info.Ondertekenaar = cn[0];
                        info.Onderwerp = c.SubjectDN.ToString();
                        IList<string> an = c.IssuerDN.GetValueList(X509Name.CN);
                        info.Uitgever = an.Count > 0 ? an[0] : c.IssuerDN.ToString();
                        info.GeldigVan = c.NotBefore.ToLocalTime();
                        info.GeldigTot = c.NotAfter.ToLocalTime();
                        info.Serienummer = c.SerialNumber.ToString(16).ToUpperInvariant();
                        info.Algoritme = DigestNaam(si.DigestAlgOid);
                        // signing-time mag de /M van het woordenboek overstemmen
                        Org.BouncyCastle.Asn1.Cms.Attribute st = si.SignedAttributes != null
                            ? si.SignedAttributes[Org.BouncyCastle.Asn1.Cms.CmsAttributes.SigningTime] : null;
                        if (st != null)
                        {
                            Org.BouncyCastle.Asn1.Cms.Time t = Org.BouncyCastle.Asn1.Cms.Time.GetInstance(
                                st.AttrValues[0]);
                            info.Getekend = t.ToDateTime().ToLocalTime();
                        }
                        break;
                    }
                    // tijdstempel: signature-time-stamp-token
                    if (si.UnsignedAttributes != null && si.UnsignedAttributes[
                            PkcsObjectIdentifiers.IdAASignatureTimeStampToken] != null)
                        info.Tijdstempel = true;
                    // Only the first signer is examined; the timestamp flag is checked even when
                    // no certificate matched.
                    break;
                }
            }
            // BouncyCastle meldt een afwijkende message-digest met een exceptie in plaats van false.
            catch (CmsException ex) when (ex.Message.StartsWith("message-digest attribute value does not match")) { info.Intact = false; }
            catch (Exception) { info.Intact = null; }
        }

        /// <summary>De CEN-padding buiten het DER-object worden geknipt.</summary>
        private static byte[] KnipDer(byte[] raw)
        {
            // Requires a SEQUENCE tag and at least 4 bytes, and accepts long-form lengths of 1 to
            // 4 octets. With 8192 bytes starting 30 82 1A 2B, the result is the first 6703 bytes.
            // An exception from the indefinite-length path propagates to Onderzoek's catch.
            if (raw == null || raw.Length < 4 || raw[0] != 0x30) return null;
            int b = raw[1];
            long totaal;
            if (b < 0x80) totaal = 2 + b;
            else if (b == 0x80) totaal = LtvExtender.DerObjectLength(raw);   // onbepaalde lengte (BER)
            else
            {
                int n = b & 0x7F;
                if (n < 1 || n > 4 || 2 + n > raw.Length) return null;
                long len = 0;
                for (int i = 0; i < n; i++) len = (len << 8) | raw[2 + i];
                totaal = 2 + n + len;
            }
            if (totaal <= 0 || totaal > raw.Length) return null;
            byte[] d = new byte[totaal];
            Array.Copy(raw, d, totaal);
            return d;
        }

        private static string DigestNaam(string oid)
        {
            // Unknown OIDs are returned in their dotted form, and a null OID becomes an empty
            // string.
            switch (oid)
            {
                case "2.16.840.1.101.3.4.2.1": return "SHA-256";
                case "2.16.840.1.101.3.4.2.2": return "SHA-384";
                case "2.16.840.1.101.3.4.2.3": return "SHA-512";
                case "1.3.14.3.2.26": return "SHA-1";
                default: return oid ?? "";
            }
        }

        /// <summary>D:20260527151100+02'00' - seconden en tijdzone worden genegeerd.</summary>
        private static DateTime? LeesPdfDatum(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s)) return null;
                if (s.StartsWith("D:")) s = s.Substring(2);
                // At least eight characters after the optional "D:" are needed. Hour and minute
                // are optional, a missing one counts as 0, and the result has unspecified kind. A
                // non-numeric field or an impossible date returns null through the catch.
                if (s.Length < 8) return null;
                int jaar = int.Parse(s.Substring(0, 4));
                int mnd = s.Length >= 6 ? int.Parse(s.Substring(4, 2)) : 1;
                int dag = s.Length >= 8 ? int.Parse(s.Substring(6, 2)) : 1;
                int uur = s.Length >= 10 ? int.Parse(s.Substring(8, 2)) : 0;
                int min = s.Length >= 12 ? int.Parse(s.Substring(10, 2)) : 0;
                return new DateTime(jaar, mnd, dag, uur, min, 0);
            }
            catch (Exception) { return null; }
        }
    }
}
