namespace TalbeNia.PdfA
{
    /// <summary>Hoe bijlagen naar PDF/A worden omgevormd.</summary>
    public enum PdfABijlagen
    {
        /// <summary>Bijlagen behouden (toegestaan in PDF/A-2 en -3).</summary>
        Behouden,
        /// <summary>Bijlagen verwijderen.</summary>
        Verwijderen,
        /// <summary>Bestand weigeren als er bijlagen zijn.</summary>
        Weigeren
    }
}
