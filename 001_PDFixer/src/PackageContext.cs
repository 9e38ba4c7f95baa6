using System;

namespace PDFixer
{
    /// <summary>Of PDFixer uit een MSIX-pakket draait (de Store-build).</summary>
    internal static class PackageContext
    {
        private static readonly Lazy<bool> _pakket = new Lazy<bool>(() =>
        {
            // Een MSIX-pakket wordt geïnstalleerd onder ...\WindowsApps\<pakketnaam>\.
            try { return AppDomain.CurrentDomain.BaseDirectory.IndexOf("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase) >= 0; }
            catch { return false; }
        });

        public static bool IsPackaged { get { return _pakket.Value; } }
    }
}
