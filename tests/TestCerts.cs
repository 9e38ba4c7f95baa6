/*
 * Builds a throwaway RSA test PKI in memory and writes its CRL to disk. A self-signed CA signs two
 * end-entity certificates and an empty CRL. Only the first certificate carries a QC statement and
 * a CRL distribution point that points to localhost on the given port. Each end-entity certificate
 * is wrapped with its private key through PKCS#12, so it can be used to sign.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X509.Qualified;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BcCert = Org.BouncyCastle.X509.X509Certificate;

namespace PDFixer.Tests
{
    /// <summary>
    /// Testcertificaten: een CA, een ondertekenaar met QC-statement (QcCompliance) en een
    /// CRL-distributiepunt op de stand-in, een gewone ondertekenaar; de CRL van de CA staat in root/crl/ca.crl.
    /// </summary>
    internal sealed class TestCerts
    {
        /// <summary>
        /// Filled only by Maak. Both certificates carry their private key.
        /// </summary>
        public X509Certificate2 Gekwalificeerd, Gewoon;
        /// <summary>
        /// DER bytes of the CRL, identical to the file written under root.
        /// </summary>
        public byte[] Crl;

        /// <summary>
        /// poort must be the port of the server that serves root, because it is built into the CRL
        /// URL of the qualified certificate.
        /// </summary>
        public static TestCerts Maak(int poort, string root)
        {
            // The CA key signs both certificates and the CRL. It is not kept, so nothing else can
            // be issued under this CA later.
            AsymmetricCipherKeyPair ca = Sleutel();
            X509Name caNaam = new X509Name("CN=TalbeNia Test CA,O=Tests");
            // Issuer equals subject, so the certificate is self-signed, with serial 1 and a
            // critical CA=true basic constraint.
            BcCert caCert = Cert(caNaam, caNaam, ca.Public, ca.Private, 1, gen =>
                gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true)));

            string crlUrl = "http://127.0.0.1:" + poort + "/crl/ca.crl";
            TestCerts t = new TestCerts();
            // Serial 2. Both extra extensions are non-critical.
            t.Gekwalificeerd = MetSleutel(Ondertekenaar("CN=Q Ondertekenaar,O=Tests", caNaam, ca.Private, 2, gen =>
            {
                gen.AddExtension(X509Extensions.QCStatements, false,
                    new DerSequence(new QCStatement(new DerObjectIdentifier("0.4.0.1862.1.1"))));
                gen.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] {
                    new DistributionPoint(new DistributionPointName(new GeneralNames(
                        new GeneralName(GeneralName.UniformResourceIdentifier, crlUrl))), null, null) }));
            }));
            // Serial 3. The empty action leaves only the key-usage extension.
            t.Gewoon = MetSleutel(Ondertekenaar("CN=Gewone Ondertekenaar,O=Tests", caNaam, ca.Private, 3, gen => { }));

            // No revoked entries are added, so every certificate of this CA checks as not revoked.
            X509V2CrlGenerator crl = new X509V2CrlGenerator();
            crl.SetIssuerDN(caNaam);
            // Dated an hour back so the CRL is already current when it is checked right away.
            crl.SetThisUpdate(DateTime.UtcNow.AddHours(-1));
            crl.SetNextUpdate(DateTime.UtcNow.AddDays(7));
            t.Crl = crl.Generate(new Asn1SignatureFactory("SHA256WithRSA", ca.Private)).GetEncoded();
            // Creating the directory does nothing if it already exists, and the CRL file is
            // overwritten on each run.
            Directory.CreateDirectory(Path.Combine(root, "crl"));
            File.WriteAllBytes(Path.Combine(root, "crl", "ca.crl"), t.Crl);
            return t;
        }

        /// <summary>
        /// Returns the certificate together with the subject's own private key. The critical key
        /// usage is added before the caller's extensions.
        /// </summary>
        private static Tuple<BcCert, AsymmetricKeyParameter> Ondertekenaar(string naam, X509Name uitgever,
            AsymmetricKeyParameter caSleutel, int serie, Action<X509V3CertificateGenerator> ext)
        {
            AsymmetricCipherKeyPair kp = Sleutel();
            BcCert c = Cert(new X509Name(naam), uitgever, kp.Public, caSleutel, serie, gen =>
            {
                gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
                ext(gen);
            });
            return Tuple.Create(c, kp.Private);
        }

        /// <summary>
        /// A fresh 2048-bit key on every call, so certificates differ from run to run.
        /// </summary>
        private static AsymmetricCipherKeyPair Sleutel()
        {
            RsaKeyPairGenerator g = new RsaKeyPairGenerator();
            g.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return g.GenerateKeyPair();
        }

        private static BcCert Cert(X509Name onderwerp, X509Name uitgever, AsymmetricKeyParameter pub,
            AsymmetricKeyParameter ondertekenSleutel, int serie, Action<X509V3CertificateGenerator> ext)
        {
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(BigInteger.ValueOf(serie));
            gen.SetIssuerDN(uitgever);
            gen.SetSubjectDN(onderwerp);
            // Valid from one day back to two years ahead, so validation succeeds immediately.
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(2));
            gen.SetPublicKey(pub);
            // Extensions are added after the base fields and before signing.
            ext(gen);
            return gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", ondertekenSleutel));
        }

        /// <summary>Via PKCS#12 met klassieke 3DES-versleuteling (wat Mono leest) naar X509Certificate2 met sleutel.</summary>
        private static X509Certificate2 MetSleutel(Tuple<BcCert, AsymmetricKeyParameter> c)
        {
            // Both the key bag and the certificate bag use 3DES password-based encryption.
            Pkcs12Store p12 = new Pkcs12StoreBuilder()
                .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            // The chain holds only the end-entity certificate; the CA certificate is not included.
            p12.SetKeyEntry("sleutel", new AsymmetricKeyEntry(c.Item2), new[] { new X509CertificateEntry(c.Item1) });
            MemoryStream ms = new MemoryStream();
            // The password must match the one passed to X509Certificate2 on the next line.
            p12.Save(ms, "test".ToCharArray(), new SecureRandom());
            return new X509Certificate2(ms.ToArray(), "test");
        }
    }
}
