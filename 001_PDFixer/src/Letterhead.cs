using System.Collections.Generic;
using System.IO;

namespace PDFixer
{
    /// <summary>Een briefpapierset zoals hij in de gedeelde map staat: lagen en omslagbladen.</summary>
    internal class LetterheadSet
    {
        public string Name;
        /// <summary>Plaatsing op voor- en achterzijde.</summary>
        public int FrontBack;
        public List<LetterheadOverlay> Overlays = new List<LetterheadOverlay>();
        public List<LetterheadCover> Covers = new List<LetterheadCover>();
    }

    /// <summary>
    /// Een laag van een set: een bestand uit de bibliotheek op de pagina's die PageOpt
    /// (en bij een paginabereik PageRange) aanwijzen. Soort 0 is een papierlaag.
    /// </summary>
    internal class LetterheadOverlay
    {
        public int Soort;
        public int PageOpt;
        public string PageRange;
        public string File;
    }

    /// <summary>Een papierlaag: een laag van soort 0.</summary>
    internal class LetterheadPaperLayer : LetterheadOverlay { }

    /// <summary>Een omslagblad van een set; Function zegt waar het komt.</summary>
    internal class LetterheadCover
    {
        public int Function;
        public string File;
    }

    internal class LetterheadCoverItem : LetterheadCover { }

    /// <summary>Een set zoals hij wordt opgeslagen met LetterheadWriter.SaveSet.</summary>
    internal class LetterheadSetEdit
    {
        public string Name;
        public int FrontBack;
        public List<LetterheadPaperLayer> Layers = new List<LetterheadPaperLayer>();
        public List<LetterheadCoverItem> Covers = new List<LetterheadCoverItem>();
    }

    internal static class LetterheadImport
    {
        /// <summary>De bibliotheek: de map met de bestanden waarnaar de sets verwijzen.</summary>
        public static string LibraryDir
        {
            get { return Path.Combine(LetterheadStore.Dir, "bibliotheek"); }
        }
    }
}
