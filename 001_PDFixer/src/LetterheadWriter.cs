using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PDFixer
{
    /// <summary>Slaat briefpapiersets op in de gedeelde map en verwijdert ze.</summary>
    internal static class LetterheadWriter
    {
        /// <summary>
        /// Maakt van een setnaam een bestandsnaam die Windows accepteert: geen tekens als
        /// \ / : * ? " &lt; &gt; |, geen punt of spatie aan het eind, geen apparaatnaam (CON, NUL …).
        /// </summary>
        public static string SafeName(string naam)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in (naam ?? "").Trim())
                sb.Append(c < ' ' || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c);
            string schoon = sb.ToString().TrimEnd('.', ' ');
            if (schoon.Length == 0)
                return "set";
            if (Regex.IsMatch(schoon, @"^(CON|PRN|AUX|NUL|COM\d|LPT\d)(\.|$)", RegexOptions.IgnoreCase))
                schoon = "_" + schoon;
            return schoon;
        }

        public static bool SetNameExists(string naam)
        {
            return File.Exists(LetterheadStore.SetPath(naam));
        }

        /// <summary>
        /// Slaat een set op onder zijn (schone) naam. Met originalName vervangt hij de set
        /// met die naam; heet de set nu anders, dan verdwijnt de oude.
        /// </summary>
        public static void SaveSet(LetterheadSetEdit edit, string originalName)
        {
            string naam = SafeName(edit.Name);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("naam=" + naam);
            sb.AppendLine("plaatsing=" + edit.FrontBack.ToString());
            foreach (LetterheadPaperLayer laag in edit.Layers)
            {
                string regel = laag.PageOpt.ToString() + "|" + laag.PageRange + "|" + laag.File;
                sb.AppendLine(laag.Soort == 0 ? "laag=" + regel : "overlay=" + laag.Soort.ToString() + "|" + regel);
            }
            foreach (LetterheadCoverItem omslag in edit.Covers)
                sb.AppendLine("omslag=" + omslag.Function.ToString() + "|" + omslag.File);

            // Eerst de oude weg: op Windows is "set" → "Set" hetzelfde bestand.
            if (!string.IsNullOrEmpty(originalName) && !string.Equals(originalName, naam, StringComparison.Ordinal))
                DeleteSet(originalName);
            Directory.CreateDirectory(LetterheadStore.SetsDir);
            File.WriteAllText(LetterheadStore.SetPath(naam), sb.ToString(), new UTF8Encoding(false));
        }

        public static void DeleteSet(string naam)
        {
            string pad = LetterheadStore.SetPath(naam);
            if (File.Exists(pad))
                File.Delete(pad);
        }
    }
}
