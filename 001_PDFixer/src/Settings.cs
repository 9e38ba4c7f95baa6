using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PDFixer
{
    /// <summary>
    /// Algemene instellingen in %LOCALAPPDATA%\PDFixer\settings.ini (het bestand dat
    /// SettingsTransfer exporteert, importeert en bij een reset wist): [sectie] en sleutel=waarde.
    /// </summary>
    internal static class Settings
    {
        private static readonly object _lock = new object();

        /// <summary>De waarde van sleutel in sectie; def wanneer die er niet is of het bestand onleesbaar is.</summary>
        public static string Get(string section, string key, string def)
        {
            try
            {
                lock (_lock)
                {
                    List<string> regels = Lees();
                    int i = Zoek(regels, section, key);
                    if (i >= 0) { string r = regels[i]; return r.Substring(r.IndexOf('=') + 1).Trim(); }
                }
            }
            catch { }
            return def;
        }

        /// <summary>Schrijft sleutel=waarde in sectie; de overige regels blijven zoals ze waren.
        /// Lukt schrijven niet, dan blijft het stil (zoals WritePrivateProfileString).</summary>
        public static void Set(string section, string key, string value)
        {
            try
            {
                lock (_lock)
                {
                    List<string> regels = Lees();
                    string nieuw = key + "=" + (value ?? "");
                    int i = Zoek(regels, section, key);
                    int kop = regels.FindIndex(r => IsSectie(r, section));
                    if (i >= 0) regels[i] = nieuw;
                    else if (kop < 0) { regels.Add("[" + section + "]"); regels.Add(nieuw); }
                    else
                    {
                        // Achter de laatste niet-lege regel van de sectie.
                        int na = kop + 1;
                        for (int j = kop + 1; j < regels.Count && !IsKop(regels[j]); j++)
                            if (regels[j].Trim().Length > 0) na = j + 1;
                        regels.Insert(na, nieuw);
                    }
                    string pad = SettingsTransfer.IniPath;
                    Directory.CreateDirectory(Path.GetDirectoryName(pad));
                    File.WriteAllText(pad, string.Join("\r\n", regels) + "\r\n", new UTF8Encoding(false));
                }
            }
            catch { }
        }

        private static List<string> Lees()
        {
            string pad = SettingsTransfer.IniPath;
            return File.Exists(pad) ? new List<string>(File.ReadAllLines(pad, Encoding.UTF8)) : new List<string>();
        }

        /// <summary>Regelnummer van sleutel binnen sectie (hoofdletterongevoelig, zoals Windows-INI), of -1.</summary>
        private static int Zoek(List<string> regels, string section, string key)
        {
            bool binnen = false;
            for (int i = 0; i < regels.Count; i++)
            {
                string r = regels[i].Trim();
                if (IsKop(r)) { binnen = IsSectie(r, section); continue; }
                int p = r.IndexOf('=');
                if (binnen && p > 0 && string.Equals(r.Substring(0, p).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        private static bool IsKop(string r)
        {
            r = r.Trim();
            return r.StartsWith("[") && r.EndsWith("]");
        }

        private static bool IsSectie(string r, string section)
        {
            r = r.Trim();
            return IsKop(r) && string.Equals(r.Substring(1, r.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
        }
    }
}
