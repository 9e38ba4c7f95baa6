using Microsoft.Win32;

namespace PDFixer
{
    /// <summary>
    /// Beleidswaarden van de beheerder uit het register (Software\Policies\Evriza PDFixer):
    /// eerst voor de hele machine, dan voor de gebruiker.
    /// </summary>
    internal static class RegConfig
    {
        private const string SLEUTEL = "Software\\Policies\\Evriza PDFixer";

        /// <summary>Een schakelaar: DWORD (0 = uit) of de tekst "0"/"1"; def wanneer hij ontbreekt.</summary>
        public static bool ReadSwitch(string name, bool def)
        {
            object v = Lees(name);
            if (v is int) return (int)v != 0;
            if (v is long) return (long)v != 0;
            string s = (v as string ?? "").Trim();
            if (s == "1") return true;
            if (s == "0") return false;
            return def;
        }

        /// <summary>Een tekstwaarde, of null wanneer die er niet is.</summary>
        public static string ReadString(string name)
        {
            object v = Lees(name);
            return v == null ? null : v.ToString();
        }

        private static object Lees(string name)
        {
            foreach (RegistryKey basis in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using (RegistryKey k = basis.OpenSubKey(SLEUTEL))
                    {
                        object v = k != null ? k.GetValue(name) : null;
                        if (v != null) return v;
                    }
                }
                catch { }
            }
            return null;
        }
    }
}
