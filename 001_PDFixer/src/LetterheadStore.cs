using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PDFixer
{
    /// <summary>
    /// Leest de briefpapiersets. Ze staan in één map die PDFixer deelt met Evriza PDF Creator
    /// (%LOCALAPPDATA%\Evriza\Briefpapier): elke set een tekstbestand in sets\ met regels
    /// sleutel=waarde zoals in sets.txt van een instellingenexport, de bibliotheek ernaast.
    /// </summary>
    internal static class LetterheadStore
    {
        public static string Dir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "Evriza", "Briefpapier");
            }
        }

        internal static string SetsDir
        {
            get { return Path.Combine(Dir, "sets"); }
        }

        internal static string SetPath(string naam)
        {
            return Path.Combine(SetsDir, naam + ".txt");
        }

        /// <summary>De namen van alle sets, op alfabet.</summary>
        public static List<string> GetSetNames()
        {
            List<string> namen = new List<string>();
            if (Directory.Exists(SetsDir))
                foreach (string pad in Directory.GetFiles(SetsDir, "*.txt"))
                    namen.Add(Path.GetFileNameWithoutExtension(pad));
            namen.Sort(StringComparer.CurrentCultureIgnoreCase);
            return namen;
        }

        /// <summary>Leest een set; null als er geen set met die naam is.</summary>
        public static LetterheadSet GetSet(string naam)
        {
            string pad = SetPath(naam);
            if (!File.Exists(pad))
                return null;

            LetterheadSet set = new LetterheadSet();
            set.Name = naam;
            foreach (string regel in File.ReadAllLines(pad, Encoding.UTF8))
            {
                int p = regel.IndexOf('=');
                if (p < 0) continue;
                string waarde = regel.Substring(p + 1);
                string[] d;
                switch (regel.Substring(0, p))
                {
                    case "naam":
                        set.Name = waarde;
                        break;
                    case "plaatsing":
                        int.TryParse(waarde, out set.FrontBack);
                        break;
                    case "laag":
                        // Papierlaag: paginakeuze|bereik|bestand; een andere soort staat er met
                        // zijn soort voor (overlay=soort|paginakeuze|bereik|bestand).
                        d = waarde.Split(new char[] { '|' }, 3);
                        if (d.Length == 3) set.Overlays.Add(Laag(0, d[0], d[1], d[2]));
                        break;
                    case "overlay":
                        d = waarde.Split(new char[] { '|' }, 4);
                        int soort;
                        if (d.Length == 4 && int.TryParse(d[0], out soort))
                            set.Overlays.Add(Laag(soort, d[1], d[2], d[3]));
                        break;
                    case "omslag":
                        d = waarde.Split(new char[] { '|' }, 2);
                        if (d.Length != 2) break;
                        LetterheadCover omslag = new LetterheadCover();
                        int.TryParse(d[0], out omslag.Function);
                        omslag.File = d[1];
                        set.Covers.Add(omslag);
                        break;
                }
            }
            return set;
        }

        private static LetterheadOverlay Laag(int soort, string pageOpt, string bereik, string bestand)
        {
            LetterheadOverlay laag = new LetterheadOverlay();
            laag.Soort = soort;
            int.TryParse(pageOpt, out laag.PageOpt);
            laag.PageRange = bereik;
            laag.File = bestand;
            return laag;
        }

        /// <summary>Onthoudt welke set het laatst gekozen is ("" = geen).</summary>
        public static void SetLastSet(string naam)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "laatste.txt"), naam ?? "");
        }
    }
}
