namespace TalbeNia
{
    /// <summary>Uitkomst van een bewerking met PdfiumEditor.</summary>
    public sealed class TekstBewerkResultaat
    {
        public bool Gelukt;
        /// <summary>Het bewerkte document; null als het mislukte.</summary>
        public byte[] Pdf;
        public string Fout;
        /// <summary>Hoe het lukte: "inplace", "herzet-origineel", "overlay", "verwijderd", …</summary>
        public string Wijze;
    }

    /// <summary>Gevraagde opmaak voor een vervangen woord.</summary>
    public sealed class TekstAttributen
    {
        /// <summary>0 = niet opgegeven.</summary>
        public float Korps;
        /// <summary>R onder 0 = geen kleur opgegeven.</summary>
        public int R = -1, G = -1, B = -1;
        /// <summary>0 = uit, 1 = aan, anders ongewijzigd.</summary>
        public int Vet = -1, Schuin = -1;

        public bool WijzigtStijl { get { return Vet == 0 || Vet == 1 || Schuin == 0 || Schuin == 1; } }
        public bool Leeg { get { return Korps <= 0 && R < 0 && !WijzigtStijl; } }
    }

    /// <summary>Eén object op de pagina, in de volgorde van PDFium (hoger = later getekend).</summary>
    public sealed class PaginaObject
    {
        public int Index;
        /// <summary>PDFium-objectsoort: 1 tekst, 2 pad, 3 afbeelding, 4 shading, 5 form.</summary>
        public int Soort;
        public float Links, Onder, Rechts, Boven;
        public string Tekst = "";
    }

    /// <summary>Opmaak van het eerste tekstobject in een woordvak.</summary>
    public sealed class WoordAttributen
    {
        public float Korps;
        public int R, G, B;
        public string Familie = "";
        public bool Vet, Schuin;
    }
}
