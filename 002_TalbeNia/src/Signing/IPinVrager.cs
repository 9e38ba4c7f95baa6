namespace TalbeNia.Signing
{
    /// <summary>Levert de PIN voor een PKCS#11-token.</summary>
    public interface IPinVrager
    {
        /// <summary>Geeft de PIN terug.</summary>
        byte[] Vraag(Pkcs11Token token, Pkcs11Certificaat cert);

        /// <summary>Toont een korte melding aan de gebruiker.</summary>
        void Melding(string tekst, string titel);
    }
}
