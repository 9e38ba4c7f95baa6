using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using TalbeNia;
using TalbeNia.Signing;

namespace TalbeNia.Voorbeeld
{
    /// <summary>Voorbeeld van de TalbeNia-bibliotheek: één subcommando per taak, het
    /// resultaat van de bibliotheek zelf wordt getoond. Pagina's tellen vanaf 1, maten in punten.</summary>
    internal static class Program
    {
        /// <summary>
        /// Printed to standard error with exit code 2 when fewer than two arguments are given or
        /// the command is unknown; the positions listed here are the indices Voer reads, with the
        /// command at index 0.
        /// </summary>
        private const string Gebruik = @"gebruik: TalbeNia.Voorbeeld.exe <commando> ...
  render     in.pdf pagina dpi uit.png|uit.jpg
  tekst      in.pdf pagina
  vak        in.pdf pagina links onder rechts boven
  objecten   in.pdf pagina
  attributen in.pdf pagina links rechts basislijn stijg daal
  vervang    in.pdf pagina links rechts basislijn stijg daal oud nieuw uit.pdf
  overlay    in.pdf pagina links rechts basislijn stijg daal nieuw uit.pdf
  verwijder  in.pdf pagina x y soort uit.pdf            (soort: 0 alles, 1 tekst, 2 pad, 3 afbeelding)
  verplaats  in.pdf pagina x y soort dx dy uit.pdf
  afbeelding in.pdf pagina x y beeld.png uit.pdf
  wisvak     in.pdf pagina links onder rechts boven soort uit.pdf
  opslaan    in.pdf uit.pdf [--brotli] [--wachtwoord W]
  onderteken in.pdf uit.pdf (--pfx bestand.pfx [--pfxwachtwoord W] | --winkel onderwerp)
             [--pkcs7] [--tsa URL | --zonder-tsa] [--reden R] [--zichtbaar x1,y1,x2,y2 beeld.png]
  ltv        in.pdf uit.pdf
  scan       in.pdf";

        private static List<string> _a;

        private static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine(Gebruik); return 2; }
            _a = new List<string>(args);
            // Any exception ends as one line on standard error and exit code 1. That includes a
            // missing positional argument (an index out of range), a number that does not parse,
            // and an error thrown by the library.
            try { return Voer(args[0]); }
            catch (Exception ex) { Console.Error.WriteLine("fout: " + ex.Message); return 1; }
        }

        private static int Voer(string cmd)
        {
            string pad = _a[1];
            switch (cmd)
            {
                case "render":
                    using (var bmp = PdfiumRenderer.RenderPage(File.ReadAllBytes(pad), I(2), D(3)))
                    {
                        PdfiumRenderer.BewaarBitmap(bmp, _a[4], 90);
                        Console.WriteLine(bmp.Width + "x" + bmp.Height + " -> " + _a[4]);
                    }
                    return 0;
                case "tekst":
                    Console.WriteLine(PdfiumEditor.PaginaTekst(File.ReadAllBytes(pad), I(2)));
                    return 0;
                case "vak":
                    Console.WriteLine(PdfiumEditor.TekstInVak(File.ReadAllBytes(pad), I(2), D(3), D(4), D(5), D(6)));
                    return 0;
                case "objecten":
                    // The format prints the box with at most two decimals and a dot, so 72.456
                    // shows as 72.46 and 700 shows as 700.
                    foreach (PaginaObject o in PdfiumEditor.Objecten(File.ReadAllBytes(pad), I(2)))
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} soort {1} [{2:0.##} {3:0.##} {4:0.##} {5:0.##}] {6}",
                            o.Index, o.Soort, o.Links, o.Onder, o.Rechts, o.Boven, o.Tekst));
                    return 0;
                case "attributen":
                    WoordAttributen w = PdfiumEditor.LeesAttributen(File.ReadAllBytes(pad), I(2), D(3), D(4), D(5), D(6), D(7));
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "korps {0:0.##} kleur {1},{2},{3} familie '{4}' vet {5} schuin {6}",
                        w.Korps, w.R, w.G, w.B, w.Familie, w.Vet, w.Schuin));
                    return 0;
                case "vervang":
                    // The five numbers at indices 3 to 7 are followed by the old word at 8, the
                    // new word at 9 and the output path at 10. Toon decides whether anything is
                    // written.
                    return Toon(PdfiumEditor.VervangWoord(File.ReadAllBytes(pad), I(2), D(3), D(4), D(5), D(6), D(7), _a[8], _a[9]), _a[10]);
                case "overlay":
                    return Toon(PdfiumEditor.VervangWoordOverlay(File.ReadAllBytes(pad), I(2), D(3), D(4), D(5), D(6), D(7), _a[8]), _a[9]);
                case "verwijder":
                    return Toon(PdfiumEditor.VerwijderObjectOp(File.ReadAllBytes(pad), I(2), D(3), D(4), I(5)), _a[6]);
                case "verplaats":
                    return Toon(PdfiumEditor.VerplaatsObjectOp(File.ReadAllBytes(pad), I(2), D(3), D(4), I(5), D(6), D(7)), _a[8]);
                case "afbeelding":
                    return Toon(PdfiumEditor.VervangAfbeeldingOp(File.ReadAllBytes(pad), I(2), D(3), D(4), File.ReadAllBytes(_a[5])), _a[6]);
                case "wisvak":
                    return Toon(PdfiumEditor.VerwijderObjectenInVak(File.ReadAllBytes(pad), I(2), D(3), D(4), D(5), D(6), I(7)), _a[8]);
                case "opslaan":
                {
                    var lib = new PDFLibrary();
                    // LoadFromFile reports success as 1; when --wachtwoord is absent, an empty
                    // string is passed rather than null.
                    int geladen = lib.LoadFromFile(pad, Optie("--wachtwoord") ?? "");
                    Console.WriteLine("LoadFromFile: " + geladen);
                    if (geladen != 1) return 1;
                    lib.OutputPdf20Brotli = _a.Contains("--brotli");
                    int bewaard = lib.SaveToFile(_a[2]);
                    Console.WriteLine("SaveToFile: " + bewaard);
                    return bewaard == 1 ? 0 : 1;
                }
                case "onderteken":
                {
                    byte[] pdf = File.ReadAllBytes(pad);
                    X509Certificate2 cert = Certificaat();
                    if (cert == null) { Console.Error.WriteLine("geen certificaat (--pfx of --winkel)"); return 1; }
                    // PAdES is the default and --pkcs7 turns it off; the name placed in the
                    // signature is the certificate's simple name.
                    var opties = new SignOptions { Pades = !_a.Contains("--pkcs7"), Reason = Optie("--reden"),
                        Name = cert.GetNameInfo(X509NameType.SimpleName, false) };
                    // --zonder-tsa and --tsa are applied independently. When neither is given,
                    // Timestamp and TsaUrl keep the defaults of SignOptions.
                    if (_a.Contains("--zonder-tsa")) opties.Timestamp = false;
                    if (Optie("--tsa") != null) opties.TsaUrl = Optie("--tsa");
                    string rect = Optie("--zichtbaar");
                    if (rect != null)
                    {
                        // --zichtbaar takes two values: first the rectangle as comma-separated
                        // numbers with a dot for decimals, so 50,50,250,120 gives {50, 50, 250,
                        // 120}, and then the image path, read at IndexOf + 2.
                        opties.VisibleRect = Array.ConvertAll(rect.Split(','), s => double.Parse(s, CultureInfo.InvariantCulture));
                        opties.VisibleImage = File.ReadAllBytes(_a[_a.IndexOf("--zichtbaar") + 2]);
                    }
                    // The output at index 2 is written only after Sign returns, so an exception
                    // from signing leaves no output file.
                    File.WriteAllBytes(_a[2], PadesSigner.Sign(pdf, cert, opties));
                    Console.WriteLine("ondertekend door " + cert.Subject + " -> " + _a[2]);
                    return 0;
                }
                case "ltv":
                    File.WriteAllBytes(_a[2], LtvExtender.AddValidationInfo(File.ReadAllBytes(pad)));
                    Console.WriteLine("LTV toegevoegd -> " + _a[2]);
                    return 0;
                case "scan":
                {
                    // Onderzoek takes the path rather than the bytes; an Intact of null prints as
                    // onbekend.
                    OndertekeningInfo i = OndertekeningScan.Onderzoek(pad);
                    Console.WriteLine("Aantal " + i.Aantal + ", Ondertekenaar '" + i.Ondertekenaar + "', Reden '" + i.Reden
                        + "', Getekend " + i.Getekend + ", Tijdstempel " + i.Tijdstempel + ", Intact " + (i.Intact?.ToString() ?? "onbekend"));
                    Console.WriteLine("Pdf20 " + i.Pdf20 + ", Brotli " + i.Brotli + ", Onderwerp '" + i.Onderwerp + "', Uitgever '" + i.Uitgever
                        + "', Geldig " + i.GeldigVan + " - " + i.GeldigTot + ", Serienummer " + i.Serienummer + ", Algoritme " + i.Algoritme);
                    return 0;
                }
                default:
                    Console.Error.WriteLine(Gebruik);
                    return 2;
            }
        }

        /// <summary>Gelukt/Wijze/Fout van de bibliotheek tonen; het bewerkte document wegschrijven.</summary>
        private static int Toon(TekstBewerkResultaat r, string uit)
        {
            Console.WriteLine("Gelukt " + r.Gelukt + ", Wijze " + (r.Wijze ?? "-") + ", Fout " + (r.Fout ?? "-"));
            if (!r.Gelukt) return 1;
            File.WriteAllBytes(uit, r.Pdf);
            Console.WriteLine("-> " + uit);
            return 0;
        }

        /// <summary>Uit een .pfx-bestand, of het eerste tekencertificaat uit de winkel waarvan het onderwerp de tekst bevat.</summary>
        private static X509Certificate2 Certificaat()
        {
            // --pfx takes precedence over --winkel, and the pfx password defaults to an empty
            // string.
            if (Optie("--pfx") != null) return new X509Certificate2(Optie("--pfx"), Optie("--pfxwachtwoord") ?? "");
            // A store certificate matches when its Subject contains the --winkel text, ignoring
            // case, and the first match in the order SigningCertificates yields is taken. Without
            // --winkel nothing matches and null is returned.
            foreach (X509Certificate2 c in CertStore.SigningCertificates())
                if (Optie("--winkel") != null && c.Subject.IndexOf(Optie("--winkel"), StringComparison.OrdinalIgnoreCase) >= 0) return c;
            return null;
        }

        private static string Optie(string naam)
        {
            int i = _a.IndexOf(naam);
            // Returns the argument after the first occurrence of the name, or null when the name
            // is absent or is the last argument; a trailing --reden, for example, gives null.
            return i >= 0 && i + 1 < _a.Count ? _a[i + 1] : null;
        }

        /// <summary>
        /// Both parse with the invariant culture, so decimals need a dot whatever the system
        /// locale: 72.5 works, while 72,5 throws and ends in exit code 1.
        /// </summary>
        private static int I(int i) { return int.Parse(_a[i], CultureInfo.InvariantCulture); }
        private static double D(int i) { return double.Parse(_a[i], CultureInfo.InvariantCulture); }
    }
}
