/*
 * Signs a PDF by appending a new revision, then embeds a CMS signature over every byte except the
 * reserved signature value. Sign builds a signature dictionary with a placeholder /ByteRange and a
 * zero-filled /Contents, plus a combined field and widget with its appearance stream. It also
 * updates the page and the AcroForm and passes all encoded objects to IncrementalWriter.Append. It
 * then finds the placeholders in the written bytes, fills /ByteRange without changing the file
 * length, and hashes the remaining bytes through Cms, which may call Tijdstempel. Object numbers
 * come from one counter shared with Beeld, so every object must be allocated before Append runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TalbeNia.Cos;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;
using Time = Org.BouncyCastle.Asn1.Cms.Time;

namespace TalbeNia.Signing
{
    /// <summary>
    /// Ondertekent een PDF als incrementele update (ISO 32000-2 §12.8): de oorspronkelijke bytes
    /// blijven vooraan onaangeroerd; handtekeningveld, widget en handtekeningwoordenboek komen erachter.
    /// PAdES (ETSI.CAdES.detached) of adbe.pkcs7.detached, eventueel met RFC 3161-tijdstempel.
    /// </summary>
    public static class PadesSigner
    {
        /// <summary>Plaatshouder in /ByteRange; tien cijfers, ruim genoeg voor elke offset.</summary>
        private const double Plaatshouder = 9999999999;

        public static byte[] Sign(byte[] pdf, X509Certificate2 cert, SignOptions options)
        {
            // De sleutel blijft waar hij is (token): alleen via RSA.SignHash, nooit geëxporteerd.
            RSA rsa = cert.HasPrivateKey ? cert.GetRSAPrivateKey() : null;
            // A certificate without a private key, or whose key is not RSA, stops here before the
            // PDF is parsed.
            if (rsa == null)
                throw new CryptographicException("Sleutelpaar bestaat niet (Key does not exist): het certificaat '"
                    + cert.Subject + "' heeft geen privésleutel.");

            PdfDocument doc = PdfDocument.Load(pdf);
            // The offset of the existing cross-reference section is read from the original bytes
            // before anything is appended.
            long prevOff = IncrementalWriter.FindStartxref(pdf);
            PdfRef rootRef = (PdfRef)doc.Trailer.Get("Root");
            PdfDict catalog = doc.Catalog;
            int next = 1;
            // next starts one above the highest existing object number. With objects 1..40, the
            // signature, field and appearance become 41, 42 and 43.
            foreach (int k in doc.Objects.Keys) if (k >= next) next = k + 1;
            SortedDictionary<int, byte[]> updates = new SortedDictionary<int, byte[]>();
            Dictionary<int, int> gens = new Dictionary<int, int>();

            // teller counts leaf pages across the whole recursive walk, so PageIndex is zero-based
            // in document order.
            int teller = 0;
            PdfRef pageRef = Pagina(doc, doc.Resolve(catalog.Get("Pages")) as PdfDict, options.PageIndex, ref teller);
            if (pageRef == null) throw new PdfException("Pagina " + (options.PageIndex + 1) + " bestaat niet.");
            PdfDict page = (PdfDict)doc.Resolve(pageRef);
            int sigNum = next++, veldNum = next++, apNum = next++;

            DateTime tijd = options.SigningTime ?? DateTime.Now;
            PdfDict sig = new PdfDict();
            sig.Set("Type", new PdfName("Sig"));
            sig.Set("Filter", new PdfName("Adobe.PPKLite"));
            sig.Set("SubFilter", new PdfName(options.Pades ? "ETSI.CAdES.detached" : "adbe.pkcs7.detached"));
            // /ByteRange vóór /Contents, zoals de plaatshouders hieronder worden ingevuld.
            sig.Set("ByteRange", Getallen(0, Plaatshouder, Plaatshouder, Plaatshouder));
            // Reserves EstimatedSize zero bytes, which the CMS later overwrites in place. Marking
            // the string as hex lets its digits be replaced without moving any other byte.
            sig.Set("Contents", new PdfString(new byte[options.EstimatedSize], true));
            sig.Set("M", new PdfString(PdfDatum(tijd)));
            if (options.Reason != null) sig.Set("Reason", new PdfString(options.Reason));
            if (options.Location != null) sig.Set("Location", new PdfString(options.Location));
            if (options.ContactInfo != null) sig.Set("ContactInfo", new PdfString(options.ContactInfo));
            if (options.Name != null) sig.Set("Name", new PdfString(options.Name));
            // Each new or changed object is encoded now and stored by object number, and the
            // SortedDictionary keeps the entries in number order.
            updates[sigNum] = PdfWriter.EncodeValue(sig);

            // AcroForm: rechtstreeks in de catalogus of een eigen object.
            PdfObject afObj = catalog.Get("AcroForm");
            PdfDict af = doc.Resolve(afObj) as PdfDict ?? new PdfDict();
            PdfArray velden = new PdfArray();
            PdfArray oudeVelden = doc.Resolve(af.Get("Fields")) as PdfArray;
            HashSet<string> namen = new HashSet<string>();
            if (oudeVelden != null)
                foreach (PdfObject v in oudeVelden.Items)
                {
                    velden.Add(v);
                    PdfDict vd = doc.Resolve(v) as PdfDict;
                    PdfString t = vd != null ? doc.Resolve(vd.Get("T")) as PdfString : null;
                    if (t != null) namen.Add(t.Text);
                }
            // Existing /T names were collected, so the new field gets the first free
            // HandtekeningN. With Handtekening1 and Handtekening2 present, nr ends at 3.
            int nr = 1;
            while (namen.Contains("Handtekening" + nr)) nr++;

            // Gecombineerd handtekeningveld en widget.
            double[] r = options.VisibleRect ?? new double[4];
            // Without VisibleRect the rectangle is all zeros, which gives a zero-sized widget with
            // an empty appearance.
            PdfDict veld = new PdfDict();
            veld.Set("Type", new PdfName("Annot"));
            veld.Set("Subtype", new PdfName("Widget"));
            veld.Set("FT", new PdfName("Sig"));
            veld.Set("T", new PdfString("Handtekening" + nr));
            // /V points at the signature dictionary, and /P points back at the page found above.
            veld.Set("V", new PdfRef(sigNum, 0));
            veld.Set("P", pageRef);
            veld.Set("Rect", Getallen(r[0], r[1], r[2], r[3]));
            veld.Set("F", new PdfNumber(132));   // Print + Locked
            PdfDict apd = new PdfDict();
            apd.Set("N", new PdfRef(apNum, 0));
            veld.Set("AP", apd);
            updates[veldNum] = PdfWriter.EncodeValue(veld);

            // Weergave: het beeld, met behoud van verhouding in het midden van de rechthoek.
            double w = Math.Abs(r[2] - r[0]), h = Math.Abs(r[3] - r[1]);
            PdfDict ap = new PdfDict();
            ap.Set("Type", new PdfName("XObject"));
            ap.Set("Subtype", new PdfName("Form"));
            // The box uses the absolute width and height, so a rectangle given with swapped
            // corners still yields a positive box.
            ap.Set("BBox", Getallen(0, 0, w, h));
            string inhoud = "";
            if (options.VisibleRect != null && options.VisibleImage != null)
            {
                int bw, bh;
                PdfRef beeld = Beeld(options.VisibleImage, updates, ref next, out bw, out bh);
                // The image is scaled to fit and centred. A 200 by 100 rectangle and a 400 by 100
                // image give schaal 0.5, so the image is drawn 200 by 50 at offset 0, 25.
                double schaal = Math.Min(w / bw, h / bh), dw = bw * schaal, dh = bh * schaal;
                inhoud = string.Format(CultureInfo.InvariantCulture, "q {0:0.###} 0 0 {1:0.###} {2:0.###} {3:0.###} cm /Im1 Do Q",
                    dw, dh, (w - dw) / 2, (h - dh) / 2);
                PdfDict xo = new PdfDict();
                xo.Set("Im1", beeld);
                PdfDict res = new PdfDict();
                res.Set("XObject", xo);
                ap.Set("Resources", res);
            }
            // An empty content stream is stored uncompressed, and only a non-empty one is
            // Flate-coded.
            updates[apNum] = PdfWriter.EncodeValue(PdfStream.FromPlain(ap, PdfText.Latin1.GetBytes(inhoud), inhoud.Length > 0));

            PdfArray annots = new PdfArray();
            PdfArray oudeAnnots = doc.Resolve(page.Get("Annots")) as PdfArray;
            // Existing annotations, inline or indirect, are copied before the widget is added. The
            // page object itself is then rewritten under its own number with an inline /Annots.
            if (oudeAnnots != null) annots.Items.AddRange(oudeAnnots.Items);
            annots.Add(new PdfRef(veldNum, 0));
            page.Set("Annots", annots);
            updates[pageRef.Num] = PdfWriter.EncodeValue(page);
            // gens holds the generation of each existing object that is rewritten. New objects are
            // referenced with generation 0.
            gens[pageRef.Num] = pageRef.Gen;

            velden.Add(new PdfRef(veldNum, 0));
            af.Set("Fields", velden);
            af.Set("SigFlags", new PdfNumber(3));
            // An indirect AcroForm is rewritten as its own object. An inline or missing one is set
            // in the catalog, and the catalog is rewritten instead.
            PdfRef afRef = afObj as PdfRef;
            if (afRef != null)
            {
                updates[afRef.Num] = PdfWriter.EncodeValue(af);
                gens[afRef.Num] = afRef.Gen;
            }
            else
            {
                catalog.Set("AcroForm", af);
                updates[rootRef.Num] = PdfWriter.EncodeValue(catalog);
                gens[rootRef.Num] = rootRef.Gen;
            }

            SortedDictionary<int, long> offsets;
            byte[] uit = IncrementalWriter.Append(pdf, updates, gens, rootRef.Num, prevOff, next, doc.Trailer, out offsets);

            // Plaatshouders invullen: /ByteRange over alles behalve de /Contents-hexstring (<…>).
            string tekst = PdfText.Latin1.GetString(uit);
            // Searching from the signature object's offset skips any /ByteRange or /Contents in
            // the original bytes. The brackets found after each key mark the edges of the two
            // placeholders.
            int b0 = tekst.IndexOf('[', tekst.IndexOf("/ByteRange", (int)offsets[sigNum], StringComparison.Ordinal));
            int b1 = tekst.IndexOf(']', b0);
            int c0 = tekst.IndexOf('<', tekst.IndexOf("/Contents", (int)offsets[sigNum], StringComparison.Ordinal));
            int c1 = tekst.IndexOf('>', c0);
            // Example: c0 = 1000, c1 = 9000 and a file length of 12000 give "[0 1000 9001 2999".
            // PadRight fills this to b1 - b0 chars, so with the closing bracket the array keeps
            // its old width and no offset shifts.
            string bereik = string.Format(CultureInfo.InvariantCulture, "[0 {0} {1} {2}", c0, c1 + 1, uit.Length - c1 - 1);
            bereik = bereik.PadRight(b1 - b0) + "]";
            PdfText.Latin1.GetBytes(bereik, 0, bereik.Length, uit, b0);

            // The signed bytes are the whole file minus the hex string and its angle brackets,
            // which are exactly the two ranges written into /ByteRange.
            byte[] getekend = new byte[c0 + uit.Length - c1 - 1];
            Array.Copy(uit, 0, getekend, 0, c0);
            Array.Copy(uit, c1 + 1, getekend, c0, uit.Length - c1 - 1);
            byte[] cms = Cms(getekend, cert, rsa, options, tijd);
            // This check is reached only after the CMS, including any timestamp, has been built.
            if (cms.Length > options.EstimatedSize)
                throw new PdfException("De handtekening (" + cms.Length + " bytes) past niet in de gereserveerde "
                    + options.EstimatedSize + " bytes (EstimatedSize).");
            // Two hex digits per byte are written right after '<'. Any reserved digits beyond them
            // keep whatever was written there before.
            string hex = BitConverter.ToString(cms).Replace("-", "");
            PdfText.Latin1.GetBytes(hex, 0, hex.Length, uit, c0 + 1);
            return uit;
        }

        /// <summary>De pagina met volgnummer index (vanaf 0) in de paginaboom.</summary>
        private static PdfRef Pagina(PdfDocument doc, PdfDict knoop, int index, ref int teller)
        {
            // A node without a /Kids array ends the search on this branch with null.
            PdfArray kids = knoop != null ? doc.Resolve(knoop.Get("Kids")) as PdfArray : null;
            if (kids == null) return null;
            foreach (PdfObject k in kids.Items)
            {
                PdfDict d = doc.Resolve(k) as PdfDict;
                if (d == null) continue;
                // A node with /Kids is descended into, and any other dictionary counts as one
                // page. For a match, the Kids entry itself is returned, not the resolved page.
                if (d.Get("Kids") != null)
                {
                    PdfRef gevonden = Pagina(doc, d, index, ref teller);
                    if (gevonden != null) return gevonden;
                }
                else if (teller++ == index) return k as PdfRef;
            }
            return null;
        }

        /// <summary>
        /// CMS SignedData (detached) over de ondertekende bytes: signed attributes, ondertekend via
        /// de eigen RSA-sleutel van het certificaat; bij Timestamp het tijdstempeltoken als unsigned attribute.
        /// </summary>
        private static byte[] Cms(byte[] inhoud, X509Certificate2 cert, RSA rsa, SignOptions o, DateTime tijd)
        {
            // The certificate is parsed with BouncyCastle to get the issuer and serial number for
            // the signing-certificate attribute and the signer identifier.
            X509CertificateStructure bc = X509CertificateStructure.GetInstance(cert.RawData);
            Asn1EncodableVector attrs = new Asn1EncodableVector();
            attrs.Add(new Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)));
            // PAdES verbiedt signing-time (de tijd staat in /M); PKCS#7 draagt hem wel.
            if (!o.Pades) attrs.Add(new Attribute(CmsAttributes.SigningTime, new DerSet(new Time(tijd.ToUniversalTime()))));
            attrs.Add(new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(Sha256(inhoud)))));
            // The signing-certificate-v2 attribute binds the signature to this exact certificate
            // through the SHA-256 of its DER bytes plus its issuer and serial number.
            if (o.Pades)
                attrs.Add(new Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(
                    new SigningCertificateV2(new EssCertIDv2(Sha256(cert.RawData),
                        new IssuerSerial(new GeneralNames(new GeneralName(bc.Issuer)), bc.SerialNumber))))));
            // messageDigest holds the SHA-256 of the signed PDF bytes. The RSA signature covers
            // the DER encoding of this attribute set, not the content directly.
            DerSet signed = new DerSet(attrs);
            byte[] waarde = rsa.SignHash(Sha256(signed.GetEncoded(Asn1Encodable.Der)),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            Asn1Set unsigned = null;
            // The timestamp covers the signature value, so it can only be requested after
            // SignHash.
            if (o.Timestamp)
                unsigned = new DerSet(new Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken,
                    new DerSet(Tijdstempel(o.TsaUrl, waarde))));
            AlgorithmIdentifier sha256 = new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, DerNull.Instance);
            SignerInfo si = new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(bc.Issuer, bc.SerialNumber.Value)),
                sha256, signed, new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance),
                new DerOctetString(waarde), unsigned);

            // De keten zoals Windows/Mono hem vindt, zodat een controleur de tussenliggende CA's heeft.
            Asn1EncodableVector certs = new Asn1EncodableVector(X509CertificateStructure.GetInstance(cert.RawData));
            // The chain is built without revocation checks. The signer certificate is skipped by
            // thumbprint because it is already first in certs, and any failure leaves only that
            // certificate.
            try
            {
                X509Chain keten = new X509Chain();
                keten.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                keten.Build(cert);
                foreach (X509ChainElement e in keten.ChainElements)
                    if (e.Certificate.Thumbprint != cert.Thumbprint)
                        certs.Add(X509CertificateStructure.GetInstance(e.Certificate.RawData));
            }
            catch (Exception) { /* alleen het eigen certificaat */ }

            // A ContentInfo with null content makes the SignedData detached, so the PDF bytes
            // themselves are not embedded.
            SignedData sd = new SignedData(new DerSet(sha256), new ContentInfo(CmsObjectIdentifiers.Data, null),
                new DerSet(certs), null, new DerSet(si));
            return new ContentInfo(CmsObjectIdentifiers.SignedData, sd).GetEncoded(Asn1Encodable.Der);
        }

        /// <summary>RFC 3161-tijdstempel over de hash van de handtekeningwaarde.</summary>
        private static Asn1Encodable Tijdstempel(string url, byte[] handtekening)
        {
            TimeStampRequestGenerator gen = new TimeStampRequestGenerator();
            // The request asks for the TSA certificate in the token. The random 64-bit nonce lets
            // Validate match the reply to this request.
            gen.SetCertReq(true);
            TimeStampRequest req = gen.Generate(TspAlgorithms.Sha256, Sha256(handtekening),
                new Org.BouncyCastle.Math.BigInteger(64, new SecureRandom()));
            byte[] vraag = req.GetEncoded(), antwoord;
            try
            {
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.ContentType = "application/timestamp-query";
                // The request times out after 30 seconds.
                http.Timeout = 30000;
                http.ContentLength = vraag.Length;
                using (Stream s = http.GetRequestStream()) s.Write(vraag, 0, vraag.Length);
                using (WebResponse resp = http.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    antwoord = ms.ToArray();
                }
            }
            catch (WebException ex)
            {
                // The exception is rethrown with the server address added, keeping the original
                // status and response.
                throw new WebException("De tijdstempelserver (" + url + ") antwoordt niet: " + ex.Message, ex, ex.Status, ex.Response);
            }
            TimeStampResponse tsr = new TimeStampResponse(antwoord);
            // A null token means the server refused the request, and its status text goes into the
            // message.
            if (tsr.TimeStampToken == null)
                throw new PdfException("De tijdstempelserver (" + url + ") weigerde: " + tsr.GetStatusString());
            tsr.Validate(req);
            // Only the token's ContentInfo is returned, for Cms to wrap as the value of the
            // unsigned attribute.
            return tsr.TimeStampToken.ToCmsSignedData().ContentInfo;
        }

        /// <summary>Het beeldbestand als RGB-/Image-XObject (Flate), met /SMask bij doorzichtigheid.</summary>
        private static PdfRef Beeld(byte[] bestand, SortedDictionary<int, byte[]> updates, ref int next, out int bw, out int bh)
        {
            byte[] px;
            int stride;
            // Any format the bitmap decoder reads is redrawn into a 32-bit ARGB bitmap, so the
            // pixel loop always sees one fixed layout.
            using (Bitmap bron = new Bitmap(new MemoryStream(bestand)))
            using (Bitmap bmp = new Bitmap(bron.Width, bron.Height, PixelFormat.Format32bppArgb))
            {
                bw = bmp.Width; bh = bmp.Height;
                using (Graphics g = Graphics.FromImage(bmp)) g.DrawImage(bron, 0, 0, bw, bh);
                BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bw, bh), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                // The stride can be larger than width times four, so rows are addressed by stride
                // and copied whole.
                stride = bd.Stride;
                px = new byte[stride * bh];
                Marshal.Copy(bd.Scan0, px, 0, px.Length);
                bmp.UnlockBits(bd);
            }
            byte[] rgb = new byte[bw * bh * 3], alfa = new byte[bw * bh];
            bool doorzichtig = false;
            for (int y = 0; y < bh; y++)
                for (int x = 0; x < bw; x++)
                {
                    // In memory each pixel is blue, green, red, alpha. rgb and alfa are packed
                    // without row padding, at three bytes and one byte per pixel.
                    int p = y * stride + x * 4, i = y * bw + x;   // BGRA
                    rgb[i * 3] = px[p + 2]; rgb[i * 3 + 1] = px[p + 1]; rgb[i * 3 + 2] = px[p];
                    alfa[i] = px[p + 3];
                    if (alfa[i] != 255) doorzichtig = true;
                }
            PdfDict img = BeeldDict(bw, bh, "DeviceRGB");
            // A soft mask is added only when some pixel is not fully opaque. The mask is allocated
            // first, so it gets the lower object number.
            if (doorzichtig)
            {
                int maskNum = next++;
                updates[maskNum] = PdfWriter.EncodeValue(PdfStream.FromPlain(BeeldDict(bw, bh, "DeviceGray"), alfa, true));
                img.Set("SMask", new PdfRef(maskNum, 0));
            }
            int num = next++;
            updates[num] = PdfWriter.EncodeValue(PdfStream.FromPlain(img, rgb, true));
            return new PdfRef(num, 0);
        }

        private static PdfDict BeeldDict(int w, int h, string kleurruimte)
        {
            PdfDict d = new PdfDict();
            d.Set("Type", new PdfName("XObject"));
            d.Set("Subtype", new PdfName("Image"));
            d.Set("Width", new PdfNumber(w));
            d.Set("Height", new PdfNumber(h));
            d.Set("ColorSpace", new PdfName(kleurruimte));
            d.Set("BitsPerComponent", new PdfNumber(8));
            return d;
        }

        /// <summary>
        /// Builds an array of numbers, used for /Rect, /BBox and the /ByteRange placeholder.
        /// </summary>
        private static PdfArray Getallen(params double[] v)
        {
            PdfArray a = new PdfArray();
            foreach (double x in v) a.Add(new PdfNumber(x));
            return a;
        }

        /// <summary>D:JJJJMMDDuummss+hh'mm' (of Z bij UTC).</summary>
        private static string PdfDatum(DateTime t)
        {
            // A DateTime of unspecified kind is taken as local time by DateTimeOffset.
            DateTimeOffset d = new DateTimeOffset(t);
            TimeSpan o = d.Offset.Duration();
            // An offset of minus five and a half hours gives -05'30', and a zero offset gives Z.
            string zone = d.Offset == TimeSpan.Zero ? "Z"
                : (d.Offset < TimeSpan.Zero ? "-" : "+") + o.Hours.ToString("00") + "'" + o.Minutes.ToString("00") + "'";
            return "D:" + d.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + zone;
        }

        private static byte[] Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(data);
        }
    }
}
