using System;
using System.IO;
using TalbeNia.Cos;

namespace TalbeNia
{
    /// <summary>
    /// Een PDF laden en volledig herschreven bewaren, desgewenst als PDF 2.0 met Brotli.
    /// Een versleuteld bestand blijft bij bewaren versleuteld met dezelfde handler.
    /// </summary>
    public sealed class PDFLibrary
    {
        private PdfDocument _doc;

        /// <summary>Bij bewaren de streams Brotli-coderen en als PDF 2.0 schrijven.</summary>
        public bool OutputPdf20Brotli { get; set; }

        /// <summary>Leest het bestand (met het wachtwoord als het versleuteld is); 1 = gelukt.</summary>
        public int LoadFromFile(string path, string password)
        {
            _doc = null;
            try { _doc = PdfDocument.Load(File.ReadAllBytes(path), password); }
            catch (Exception) { return 0; }
            return 1;
        }

        /// <summary>Schrijft het geladen document; 1 = gelukt. Bij een fout wordt niets geschreven.</summary>
        public int SaveToFile(string path)
        {
            if (_doc == null) return 0;
            try
            {
                byte[] pdf = PdfWriter.Write(_doc.Objects, _doc.Gens, _doc.Trailer, _doc.Crypto, _doc.EncryptObjNum, OutputPdf20Brotli);
                File.WriteAllBytes(path, pdf);
            }
            catch (Exception) { return 0; }
            return 1;
        }
    }
}
