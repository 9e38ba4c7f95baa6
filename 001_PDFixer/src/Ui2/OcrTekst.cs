/*
 * Declares shared UI types: two certificate routes, the editor's tool kinds, and OcrWoord, one
 * recognised word with its position, baseline, width and size.
 */
using System.IO.Compression;
using TalbeNia;
using TalbeNia.Signing;

namespace PDFixer.Ui2
{
    internal enum CertRoute { Kaart, Windows }

    internal enum Gereedschap
    {
        Handtekening,
        Tekst,
        Afbeelding,
        Invulveld,
        Symbool,
        Stempel,
        Verbergen,
        Watermerk,
        Briefpapier,
        Ocr,
    }

    /// <summary>Herkende tekst met positie op de pagina.</summary>
    internal struct OcrWoord
    {
        public string Tekst;
        public double X;
        public double Basislijn;
        public double Breedte;
        public double Grootte;
    }
}
