/*
 * Shared fonts and colours of the new interface, each created once as a static value and used
 * directly by controls such as the rail buttons and FlatKnop.
 */
using System.Drawing;

namespace PDFixer.Ui2
{
    /// <summary>Lettertypen en kleuren van de nieuwe interface.</summary>
    internal static class Theme
    {
        public static readonly Font Vet = new Font("Segoe UI", 9f, FontStyle.Bold);
        public static readonly Font Normaal = new Font("Segoe UI", 9f);
        /// <summary>
        /// The rail measures its titles in this font to decide whether labels fit.
        /// </summary>
        public static readonly Font Klein = new Font("Segoe UI", 8f);

        public static readonly Color Tekst = Color.FromArgb(32, 32, 32);
        public static readonly Color TekstZacht = Color.FromArgb(110, 110, 110);
        public static readonly Color Oranje = Color.FromArgb(205, 110, 0);
        /// <summary>Achtergrond van panelen en flyouts.</summary>
        public static readonly Color Vlak = Color.FromArgb(248, 248, 248);
    }
}
