/*
 * Selects signing certificates from the current user's personal certificate store. It also tells
 * whether a certificate carries the EU qualified-certificate compliance statement, reading that
 * extension with BouncyCastle's ASN.1 parser.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509.Qualified;

namespace TalbeNia.Signing
{
    /// <summary>Ondertekencertificaten uit de persoonlijke opslag van de gebruiker.</summary>
    public static class CertStore
    {
        /// <summary>
        /// De certificaten in CurrentUser\My waarvan het sleutelgebruik ondertekenen toelaat
        /// (digitalSignature of nonRepudiation, of geen key-usage-extensie).
        /// </summary>
        public static List<X509Certificate2> SigningCertificates()
        {
            List<X509Certificate2> lijst = new List<X509Certificate2>();
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // The store is closed in the finally block, even when enumerating the certificates
            // throws.
            store.Open(OpenFlags.ReadOnly);
            try
            {
                foreach (X509Certificate2 c in store.Certificates)
                {
                    X509Extension e = c.Extensions["2.5.29.15"];
                    X509KeyUsageFlags ku = e == null ? X509KeyUsageFlags.DigitalSignature
                        : new X509KeyUsageExtension(e, e.Critical).KeyUsages;
                    if ((ku & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) != 0) lijst.Add(c);
                }
            }
            finally { store.Close(); }
            return lijst;
        }

        /// <summary>
        /// Gekwalificeerd (eIDAS): de QC-statements-extensie (1.3.6.1.5.5.7.1.3) met QcCompliance
        /// (0.4.0.1862.1.1).
        /// </summary>
        public static bool IsQualified(X509Certificate2 cert)
        {
            X509Extension e = cert.Extensions["1.3.6.1.5.5.7.1.3"];
            if (e == null) return false;
            try
            {
                // The extension value is a sequence of QCStatements, and the first one with a
                // matching id returns true. Any parse error or unexpected structure leads to
                // false.
                foreach (Asn1Encodable s in Asn1Sequence.GetInstance(e.RawData))
                    if (QCStatement.GetInstance(s).StatementId.Id == "0.4.0.1862.1.1") return true;
            }
            catch (System.Exception) { /* onleesbare extensie: niet gekwalificeerd */ }
            return false;
        }
    }
}
