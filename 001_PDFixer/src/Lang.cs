using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace PDFixer
{
    /// <summary>
    /// De teksttabel van één taal: lang\&lt;code&gt;.txt naast het programma, UTF-8,
    /// regels sleutel=waarde (\n in een waarde wordt een regeleinde, # begint commentaar).
    /// </summary>
    internal static class Lang
    {
        private static Dictionary<string, string> _tabel = new Dictionary<string, string>();

        /// <summary>De code van de actieve taal (b.v. "nl"), null vóór Init.</summary>
        public static string ActiveLang { get; private set; }

        /// <summary>
        /// Laadt de tabel van code. Zonder code de starttaal: Opties/Country, anders de
        /// registerwaarde Language, anders "nl". Ontbreekt de tabel, dan geeft Get overal null.
        /// </summary>
        public static void Init(string code = null)
        {
            if (string.IsNullOrEmpty(code)) code = StartTaal();
            code = code.Trim().ToLowerInvariant();
            var tabel = new Dictionary<string, string>();
            try
            {
                string pad = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang"), code + ".txt");
                if (File.Exists(pad))
                    foreach (string regel in File.ReadAllLines(pad, Encoding.UTF8))
                    {
                        int p = regel.IndexOf('=');
                        if (p <= 0 || regel.TrimStart().StartsWith("#")) continue;
                        tabel[regel.Substring(0, p).Trim()] = regel.Substring(p + 1).Replace("\\n", "\n");
                    }
            }
            catch { }
            _tabel = tabel;
            ActiveLang = code;
        }

        /// <summary>De tekst bij key in de actieve taal, of null wanneer de tabel hem niet heeft.</summary>
        public static string Get(string key)
        {
            string t;
            return key != null && _tabel.TryGetValue(key, out t) ? t : null;
        }

        private static string StartTaal()
        {
            string code = Settings.Get("Opties", "Country", "");
            if (code.Length > 0) return code;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Evriza PDFixer"))
                    code = k != null ? k.GetValue("Language") as string : null;
            }
            catch { }
            return string.IsNullOrEmpty(code) ? "nl" : code;
        }
    }
}
