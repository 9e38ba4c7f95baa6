using System.Windows.Forms;

namespace PDFixer
{
    /// <summary>Toegang tot de licentie vanuit de interface: mag er opgeslagen worden, en het licentievenster.</summary>
    internal static class LicentiePoort
    {
        /// <summary>True bij een actieve licentie of een lopende proefperiode.</summary>
        public static bool MagOpslaanStil()
        {
            var s = LicenseChecker.CurrentStatus;
            return s == LicenseChecker.Status.Active || s == LicenseChecker.Status.Trial;
        }

        /// <summary>De Store-build regelt de licentie via de Store en heeft geen eigen venster.</summary>
        public static bool HeeftEigenLicentieUi { get { return !PackageContext.IsPackaged; } }

        /// <summary>Toont het licentievenster modaal boven owner.</summary>
        public static void ToonLicentieVenster(IWin32Window owner)
        {
            using (var f = new LicenseForm()) f.ShowDialog(owner);
        }
    }
}
