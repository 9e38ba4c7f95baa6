/*
 * Implements the PDF standard security handler for one document. The constructor picks RC4 or AES
 * from V and the crypt filters, then derives the file key. For R5 and up this uses SHA-based
 * hashes with the salts stored in /U and /O. Earlier revisions use the MD5 and RC4 scheme, trying
 * the password as the user password and then as the owner password, which recovers the user
 * password from /O. Key and method are fixed after construction. Encrypt and Decrypt then derive a
 * key per object number and generation (except for AESV3) for each string or stream.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TalbeNia.Cos
{
    /// <summary>
    /// De standaard-beveiligingshandler (ISO 32000 §7.6.4) voor één document: leidt de
    /// bestandssleutel af uit het versleutelingsobject, de eerste /ID-string en een
    /// wachtwoord (gebruiker of eigenaar), en ver- en ontsleutelt strings en streams per object.
    /// </summary>
    public sealed class PdfCrypto
    {
        /// <summary>
        /// Geen means strings and streams pass through unchanged.
        /// </summary>
        private enum Methode { Geen, RC4, AESV2, AESV3 }

        /// <summary>
        /// Fixed 32 bytes used to pad passwords to 32 bytes and in the user-password check.
        /// </summary>
        private static readonly byte[] Opvulling =
        {
            0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
            0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
        };

        /// <summary>
        /// The file key: 5 to 16 bytes for RC4 and AESV2, 32 bytes for AES-256.
        /// </summary>
        private readonly byte[] _sleutel;
        private readonly Methode _methode;

        /// <summary>Werpt PdfException bij een onjuist wachtwoord of een onbekende handler.</summary>
        public PdfCrypto(PdfDict encrypt, byte[] id0, string password)
        {
            // A missing Filter also fails here, with an empty name in the message.
            if (Naam(encrypt, "Filter") != "Standard")
                throw new PdfException("onbekende beveiligingshandler: " + Naam(encrypt, "Filter"));
            // A missing V gives 0, which is rejected below; a missing R gives 2.
            int v = Getal(encrypt, "V", 0), r = Getal(encrypt, "R", 2);
            byte[] o = Bytes(encrypt, "O"), u = Bytes(encrypt, "U");
            if (o == null || u == null) throw new PdfException("versleutelingsobject zonder /O of /U");
            // A null password counts as empty and a null ID as zero bytes, so the hashes below
            // still run.
            password = password ?? "";
            id0 = id0 ?? new byte[0];
            PdfBool em = encrypt.Get("EncryptMetadata") as PdfBool;
            // EncryptMetadata defaults to true; only an explicit false changes the R4 key
            // derivation.
            bool metadata = em == null || em.Value;

            if (v == 4 || v == 5)
            {
                // Eén methode voor strings en streams: die van /StmF, anders /StrF.
                _methode = Filtermethode(encrypt, Naam(encrypt, "StmF") ?? "Identity");
                // If StmF is Identity or yields no encryption, StrF decides. If both give none,
                // nothing is encrypted or decrypted.
                if (_methode == Methode.Geen) _methode = Filtermethode(encrypt, Naam(encrypt, "StrF") ?? "Identity");
            }
            else if (v == 1 || v == 2) _methode = Methode.RC4;
            else throw new PdfException("niet-ondersteunde versleuteling V " + v);

            if (r >= 5)
            {
                byte[] pw = Encoding.UTF8.GetBytes(password);
                // Only the first 127 UTF-8 bytes of the password count.
                if (pw.Length > 127) Array.Resize(ref pw, 127);
                _sleutel = SleutelAes256(pw, o, u, Bytes(encrypt, "OE"), Bytes(encrypt, "UE"), r);
                if (_sleutel == null) throw new PdfException("onjuist wachtwoord");
                return;
            }
            // Key length in bytes: always 5 for R2 and 16 for V4, otherwise Length/8 clamped to
            // 5..16. Length 128 gives 16, and a missing Length gives 40/8 = 5.
            int n = r == 2 ? 5 : v == 4 ? 16 : Math.Min(16, Math.Max(5, Getal(encrypt, "Length", 40) / 8));
            int p = Getal(encrypt, "P", 0);
            // The older revisions take the password as Latin-1 bytes.
            byte[] gebruiker = PdfText.Latin1.GetBytes(password);
            _sleutel = Probeer(gebruiker, o, u, p, id0, r, n, metadata);
            if (_sleutel != null) return;
            // Eigenaarswachtwoord (algoritme 7): daarmee /O ontsleutelen geeft het gebruikerswachtwoord.
            byte[] k = Md5(Opgevuld(gebruiker));
            // For R3 and up the hash is repeated 50 more times, matching the file key derivation.
            if (r >= 3) for (int i = 0; i < 50; i++) k = Md5(k);
            Array.Resize(ref k, n);
            byte[] x = (byte[])o.Clone();
            // R2 undoes /O with one RC4 pass. R3 and up use 20 passes in reverse, with the key XOR
            // i for i = 19 down to 0. The result is the padded user password, which Probeer then
            // tests.
            if (r == 2) x = Rc4(k, x);
            else for (int i = 19; i >= 0; i--) x = Rc4(Xor(k, i), x);
            _sleutel = Probeer(x, o, u, p, id0, r, n, metadata);
            if (_sleutel == null) throw new PdfException("onjuist wachtwoord");
        }

        public byte[] Encrypt(byte[] data, int objNum, int gen)
        {
            if (_methode == Methode.Geen) return data;
            byte[] k = ObjectSleutel(objNum, gen);
            // RC4 is its own inverse, so Encrypt and Decrypt share this call.
            if (_methode == Methode.RC4) return Rc4(k, data);
            // AES output is a fresh random 16-byte IV followed by the PKCS7-padded CBC ciphertext,
            // so the result is 17 to 32 bytes longer than the input.
            byte[] iv = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
            byte[] c = Aes(k, iv, data, true, PaddingMode.PKCS7);
            byte[] uit = new byte[16 + c.Length];
            Array.Copy(iv, uit, 16);
            Array.Copy(c, 0, uit, 16, c.Length);
            return uit;
        }

        public byte[] Decrypt(byte[] data, int objNum, int gen)
        {
            if (_methode == Methode.Geen) return data;
            byte[] k = ObjectSleutel(objNum, gen);
            if (_methode == Methode.RC4) return Rc4(k, data);
            // AES: de eerste 16 bytes zijn de IV; een onvolledig laatste blok valt weg.
            if (data.Length < 32) return new byte[0];
            byte[] iv = new byte[16];
            Array.Copy(data, iv, 16);
            // The ciphertext is rounded down to whole blocks: 16+40 bytes keeps 32.
            byte[] c = new byte[(data.Length - 16) / 16 * 16];
            Array.Copy(data, 16, c, 0, c.Length);
            byte[] d = Aes(k, iv, c, false, PaddingMode.None);
            // Padding is removed by hand: the last byte gives the count, so 0x04 drops four bytes.
            // The other padding bytes are not checked.
            int pad = d[d.Length - 1];
            // Ongeldige opvulling laten staan in plaats van te falen.
            if (pad < 1 || pad > 16) return d;
            Array.Resize(ref d, d.Length - pad);
            return d;
        }

        /// <summary>Sleutel per object (algoritme 1); AESV3 gebruikt de bestandssleutel zelf.</summary>
        private byte[] ObjectSleutel(int num, int gen)
        {
            if (_methode == Methode.AESV3) return _sleutel;
            int n = _sleutel.Length;
            byte[] b = new byte[n + (_methode == Methode.AESV2 ? 9 : 5)];
            Array.Copy(_sleutel, b, n);
            // The low 3 bytes of the object number and the low 2 bytes of the generation follow
            // the file key, least significant first.
            b[n] = (byte)num; b[n + 1] = (byte)(num >> 8); b[n + 2] = (byte)(num >> 16);
            b[n + 3] = (byte)gen; b[n + 4] = (byte)(gen >> 8);
            if (_methode == Methode.AESV2) { b[n + 5] = 0x73; b[n + 6] = 0x41; b[n + 7] = 0x6C; b[n + 8] = 0x54; } // "sAlT"
            byte[] h = Md5(b);
            // The key length is n+5, capped at 16: a 5-byte file key gives 10 and a 16-byte key
            // gives 16.
            Array.Resize(ref h, Math.Min(n + 5, 16));
            return h;
        }

        /// <summary>Bestandssleutel (algoritme 2) als pw het gebruikerswachtwoord is, anders null (algoritme 6).</summary>
        private static byte[] Probeer(byte[] pw, byte[] o, byte[] u, int p, byte[] id0, int r, int n, bool metadata)
        {
            using (MD5 md5 = MD5.Create())
            {
                // The hash input is the password padded or cut to 32 bytes, then /O, then /P as 4
                // bytes least significant first, then the first ID string.
                md5.TransformBlock(Opgevuld(pw), 0, 32, null, 0);
                md5.TransformBlock(o, 0, o.Length, null, 0);
                md5.TransformBlock(new[] { (byte)p, (byte)(p >> 8), (byte)(p >> 16), (byte)(p >> 24) }, 0, 4, null, 0);
                md5.TransformBlock(id0, 0, id0.Length, null, 0);
                if (r >= 4 && !metadata) md5.TransformBlock(new byte[] { 255, 255, 255, 255 }, 0, 4, null, 0);
                md5.TransformFinalBlock(new byte[0], 0, 0);
                byte[] k = md5.Hash;
                // For R3 and up, the first n bytes are rehashed 50 times, truncated to n before
                // each round.
                if (r >= 3) for (int i = 0; i < 50; i++) { Array.Resize(ref k, n); k = Md5(k); }
                Array.Resize(ref k, n);
                byte[] verwacht;
                int lengte = 32;
                // For R2, /U must equal the padding under RC4 with the candidate key, and all 32
                // bytes are compared.
                if (r == 2) verwacht = Rc4(k, Opvulling);
                else
                {
                    // Algoritme 5: MD5 van opvulling en ID, 20 keer RC4; alleen 16 bytes tellen.
                    byte[] b = new byte[32 + id0.Length];
                    Array.Copy(Opvulling, b, 32);
                    Array.Copy(id0, 0, b, 32, id0.Length);
                    verwacht = Md5(b);
                    for (int i = 0; i < 20; i++) verwacht = Rc4(Xor(k, i), verwacht);
                    lengte = 16;
                }
                // A /U that is too short counts as a wrong password rather than an error.
                if (u.Length < lengte) return null;
                for (int i = 0; i < lengte; i++) if (verwacht[i] != u[i]) return null;
                return k;
            }
        }

        /// <summary>AES-256-bestandssleutel (algoritme 2.A) voor R5/R6, null bij een onjuist wachtwoord.</summary>
        private static byte[] SleutelAes256(byte[] pw, byte[] o, byte[] u, byte[] oe, byte[] ue, int r)
        {
            // A malformed /O or /U throws instead of returning null, so it is not reported as a
            // wrong password.
            if (o.Length < 48 || u.Length < 48) throw new PdfException("ongeldige /O of /U voor AES-256");
            // Only the first 48 bytes of /U enter the owner hashes. On a user match, the key-salt
            // hash decrypts the first 32 bytes of /UE (CBC, zero IV, no padding) into the file
            // key.
            byte[] u48 = Deel(u, 0, 48);
            // Eerst als gebruiker (validatiezout U[32..40], sleutelzout U[40..48]), dan als eigenaar met U erbij.
            if (Gelijk(Hash2B(pw, Deel(u, 32, 8), new byte[0], r), u, 32) && ue != null && ue.Length >= 32)
                return Aes(Hash2B(pw, Deel(u, 40, 8), new byte[0], r), new byte[16], Deel(ue, 0, 32), false, PaddingMode.None);
            // The owner path mirrors the user path with the /O salts and /OE, with u48 as extra
            // hash input.
            if (Gelijk(Hash2B(pw, Deel(o, 32, 8), u48, r), o, 32) && oe != null && oe.Length >= 32)
                return Aes(Hash2B(pw, Deel(o, 40, 8), u48, r), new byte[16], Deel(oe, 0, 32), false, PaddingMode.None);
            // Null when both checks fail, or when the matching check has no /UE or /OE of at least
            // 32 bytes.
            return null;
        }

        /// <summary>Hash van algoritme 2.B (R6); R5 gebruikt gewoon SHA-256.</summary>
        private static byte[] Hash2B(byte[] pw, byte[] zout, byte[] udata, int r)
        {
            byte[] k;
            using (SHA256 sha = SHA256.Create()) k = sha.ComputeHash(Samen(pw, zout, udata));
            if (r == 5) return k;
            // At least 64 rounds run, then rounds continue while the last byte of the latest e
            // exceeds round-32. The || short-circuits, so e is first read only after round 0 has
            // set it.
            byte[] e = null;
            for (int ronde = 0; ronde < 64 || e[e.Length - 1] > ronde - 32; ronde++)
            {
                byte[] k1 = Samen(pw, k, udata);
                // K1 is the password, the current hash and the user data, repeated 64 times.
                byte[] reeks = new byte[k1.Length * 64];
                for (int i = 0; i < 64; i++) Array.Copy(k1, 0, reeks, i * k1.Length, k1.Length);
                // AES-128 CBC, with the first 16 bytes of k as key and the next 16 as IV.
                e = Aes(Deel(k, 0, 16), Deel(k, 16, 16), reeks, true, PaddingMode.None);
                int som = 0;
                for (int i = 0; i < 16; i++) som += e[i];
                // The sum of the first 16 bytes modulo 3 equals the 16-byte number modulo 3,
                // because 256 leaves remainder 1. k can become 32, 48 or 64 bytes, so the result
                // is cut to 32.
                HashAlgorithm h = som % 3 == 0 ? (HashAlgorithm)SHA256.Create() : som % 3 == 1 ? (HashAlgorithm)SHA384.Create() : SHA512.Create();
                using (h) k = h.ComputeHash(e);
            }
            return Deel(k, 0, 32);
        }

        private static Methode Filtermethode(PdfDict encrypt, string naam)
        {
            if (naam == "Identity") return Methode.Geen;
            PdfDict cf = encrypt.Get("CF") as PdfDict;
            PdfDict f = cf != null ? cf.Get(naam) as PdfDict : null;
            string cfm = f != null ? Naam(f, "CFM") : null;
            if (cfm == "V2") return Methode.RC4;
            if (cfm == "AESV2") return Methode.AESV2;
            if (cfm == "AESV3") return Methode.AESV3;
            // A missing CF entry, filter dictionary or CFM counts as no encryption. An unknown CFM
            // throws.
            if (cfm == null || cfm == "None") return Methode.Geen;
            throw new PdfException("niet-ondersteunde cryptfilter " + cfm);
        }

        /// <summary>RC4: versleutelen en ontsleutelen zijn dezelfde bewerking.</summary>
        private static byte[] Rc4(byte[] sleutel, byte[] data)
        {
            byte[] s = new byte[256];
            for (int i = 0; i < 256; i++) s[i] = (byte)i;
            // RC4 key scheduling over a 256-byte state, with the key repeated as needed.
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + s[i] + sleutel[i % sleutel.Length]) & 255;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
            }
            byte[] uit = new byte[data.Length];
            for (int n = 0, i = 0, j = 0; n < data.Length; n++)
            {
                i = (i + 1) & 255; j = (j + s[i]) & 255;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
                uit[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 255]);
            }
            return uit;
        }

        private static byte[] Aes(byte[] sleutel, byte[] iv, byte[] data, bool versleutel, PaddingMode pad)
        {
            using (Aes aes = System.Security.Cryptography.Aes.Create())
            {
                // CBC with the caller's padding mode. Decrypt asks for none and strips the padding
                // itself.
                aes.Mode = CipherMode.CBC; aes.Padding = pad; aes.Key = sleutel; aes.IV = iv;
                using (ICryptoTransform t = versleutel ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    return t.TransformFinalBlock(data, 0, data.Length);
            }
        }

        private static byte[] Md5(byte[] b) { using (MD5 m = MD5.Create()) return m.ComputeHash(b); }

        private static byte[] Opgevuld(byte[] pw)
        {
            byte[] b = new byte[32];
            // Example: a 5-byte password keeps its 5 bytes followed by the first 27 padding bytes.
            // A password of 32 bytes or more is cut to 32.
            int n = Math.Min(32, pw.Length);
            Array.Copy(pw, b, n);
            Array.Copy(Opvulling, 0, b, n, 32 - n);
            return b;
        }

        private static byte[] Xor(byte[] k, int i)
        {
            byte[] x = new byte[k.Length];
            // Used by the 20-pass RC4 schemes: pass i uses every key byte XOR i.
            for (int j = 0; j < k.Length; j++) x[j] = (byte)(k[j] ^ i);
            return x;
        }

        private static byte[] Deel(byte[] b, int start, int n) { byte[] d = new byte[n]; Array.Copy(b, start, d, 0, n); return d; }

        private static byte[] Samen(byte[] a, byte[] b, byte[] c)
        {
            byte[] d = new byte[a.Length + b.Length + c.Length];
            Array.Copy(a, d, a.Length); Array.Copy(b, 0, d, a.Length, b.Length); Array.Copy(c, 0, d, a.Length + b.Length, c.Length);
            return d;
        }

        /// <summary>
        /// Compares only the first n bytes, so both arrays need at least n.
        /// </summary>
        private static bool Gelijk(byte[] a, byte[] b, int n)
        {
            for (int i = 0; i < n; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static string Naam(PdfDict d, string key) { PdfName n = d.Get(key) as PdfName; return n != null ? n.Value : null; }
        /// <summary>
        /// A missing key, or a value of another type, gives the default.
        /// </summary>
        private static int Getal(PdfDict d, string key, int def) { PdfNumber n = d.Get(key) as PdfNumber; return n != null ? (int)(long)n.Value : def; }
        private static byte[] Bytes(PdfDict d, string key) { PdfString s = d.Get(key) as PdfString; return s != null ? s.Bytes : null; }
    }
}
