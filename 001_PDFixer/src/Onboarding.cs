namespace PDFixer
{
    /// <summary>Startscherm-variant van deze installatie.</summary>
    internal static class Onboarding
    {
        /// <summary>De variant zoals opgeslagen in de instellingen (UI/Onboarding); leeg wanneer er geen is.</summary>
        public static string Variant { get { return Settings.Get("UI", "Onboarding", ""); } }
    }
}
