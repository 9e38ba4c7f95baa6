/*
 * Bundles the program's settings and overlay sets into one ZIP and restores them, either when
 * asked or at startup. Export stores settings.ini unchanged and writes sets.txt, a line-based
 * description where each "[set]" header is followed by naam=, plaatsing=, laag= and omslag= lines.
 * Every file those lines point to is copied once into bibliotheek/ through VoegBestandToe. Import
 * reverses this: it overwrites the local ini, parses sets.txt into LetterheadSetEdit objects,
 * pulls referenced files into the library folder with HaalBestandUit and saves each set through
 * BewaarSet. VerwerkOpstart handles a command-line import (which ends the process), a ZIP staged
 * by ZetImportKlaar and a ZIP named in the registry, logging outcomes to import.log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace PDFixer
{
    /// <summary>
    /// Exporteren en importeren van alle instellingen in één ZIP-bestand:
    /// settings.ini (algemene instellingen) en sets.txt (overlay-sets met lagen en
    /// omslagbladen; de bestanden waarnaar ze verwijzen gaan mee in bibliotheek/).
    /// Een klaargezet bestand (settings.import) wordt bij de volgende start ingelezen;
    /// een uitgerold bestand wordt ingelezen via de register-instelling
    /// ProvisionedSettings.
    /// </summary>
    internal static class SettingsTransfer
    {
        /// <summary>
        /// Per-user folder under Local AppData that holds the ini, the staged import and the log;
        /// code that writes here creates it first, as ZetImportKlaar, Import and Log do.
        /// </summary>
        internal static string LocalDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "PDFixer");
            }
        }

        internal static string IniPath
        {
            get { return Path.Combine(LocalDir, "settings.ini"); }
        }

        /// <summary>
        /// A copy of a ZIP waiting to be imported on the next start; VerwerkOpstart imports it and
        /// then deletes it.
        /// </summary>
        private static string PendingPath
        {
            get { return Path.Combine(LocalDir, "settings.import"); }
        }

        /// <summary>Zet de instellingen in deze installatie terug op schone waarden.</summary>
        public static void Reset(bool ookSets)
        {
            // Sets are deleted one by one with errors swallowed, so one failing set does not stop
            // the rest; the last-used set is then cleared so it cannot name a deleted set.
            if (ookSets)
            {
                foreach (string naam in LetterheadStore.GetSetNames())
                {
                    try { LetterheadWriter.DeleteSet(naam); }
                    catch { }
                }
                try { LetterheadStore.SetLastSet(""); }
                catch { }
            }
            // TryDeleteFile ignores missing files and errors, so a partly clean installation
            // resets without complaint.
            TryDeleteFile(IniPath);
            TryDeleteFile(PendingPath);
            TryDeleteFile(Path.Combine(LocalDir, "ui2_debug.txt"));
            TryDeleteDir(Path.Combine(LocalDir, "temp"));

            // Only these four values are removed; other values under the same key, such as
            // ProvisionedSettingsStamp, survive a reset.
            string[] registerNamen = new string[] { "Language", "QuickSetupShown", "StampImagePath", "StampName" };
            foreach (string naam in registerNamen)
            {
                try
                {
                    // The key is opened writable once per value; when the key does not exist there
                    // is nothing to remove and the value is skipped.
                    using (RegistryKey sleutel = Registry.CurrentUser.OpenSubKey("Software\\Evriza PDFixer", true))
                    {
                        if (sleutel != null)
                        {
                            if (sleutel.GetValue(naam) != null)
                                sleutel.DeleteValue(naam);
                        }
                    }
                }
                catch { }
            }

        }

        /// <summary>Exporteert de instellingen naar een ZIP-bestand op het opgegeven pad.</summary>
        public static void Export(string zipPad)
        {
            // ZipFile.Open in Create mode fails on an existing file, so an old archive is removed
            // first; if that removal fails, the Open call below throws instead.
            try
            {
                if (File.Exists(zipPad))
                    File.Delete(zipPad);
            }
            catch { }

            using (ZipArchive zip = ZipFile.Open(zipPad, ZipArchiveMode.Create))
            {
                // Without a local ini the archive simply has no settings.ini entry, and Import
                // then leaves the target's ini untouched.
                if (File.Exists(IniPath))
                    zip.CreateEntryFromFile(IniPath, "settings.ini");

                StringBuilder sb = new StringBuilder();
                // Maps a source path (case-insensitive) to its entry name and is shared by all
                // sets, so a file used by several sets or layers is stored only once.
                Dictionary<string, string> inZip = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (string naam in LetterheadStore.GetSetNames())
                {
                    LetterheadSet set = LetterheadStore.GetSet(naam);
                    if (set == null) continue;
                    // A set comes out as, for example, "[set]", "naam=Brief", "plaatsing=1",
                    // "laag=0|1-3|bibliotheek/logo.pdf" and "omslag=2|bibliotheek/voor.pdf";
                    // Import parses exactly these keys.
                    sb.AppendLine("[set]");
                    sb.AppendLine("naam=" + set.Name);
                    sb.AppendLine("plaatsing=" + set.FrontBack.ToString());
                    foreach (LetterheadOverlay laag in set.Overlays)
                    {
                        // Only overlays with Soort 0 are written; other kinds are left out of
                        // sets.txt.
                        if (laag.Soort != 0) continue;
                        string bibNaam = VoegBestandToe(zip, inZip, laag.File);
                        // A layer whose file is missing or unreadable gets no name back and is
                        // dropped from the export instead of pointing at nothing.
                        if (bibNaam != null)
                            sb.AppendLine("laag=" + laag.PageOpt.ToString() + "|" + laag.PageRange + "|" + bibNaam);
                    }
                    foreach (LetterheadCover omslag in set.Covers)
                    {
                        string bibNaam = VoegBestandToe(zip, inZip, omslag.File);
                        if (bibNaam != null)
                            sb.AppendLine("omslag=" + omslag.Function.ToString() + "|" + bibNaam);
                    }
                }

                // Written as UTF-8 without a byte order mark; Import reads it with Encoding.UTF8,
                // which handles it either way.
                using (StreamWriter sw = new StreamWriter(zip.CreateEntry("sets.txt").Open(), new UTF8Encoding(false)))
                    sw.Write(sb.ToString());
            }
        }

        /// <summary>
        /// Neemt een bestand over in de bibliotheek van de ZIP. Komt hetzelfde bestand
        /// op verschillende plaatsen voor, of hebben verschillende bestanden dezelfde
        /// naam, dan krijgt het in de bibliotheek zijn eigen naam.
        /// </summary>
        private static string VoegBestandToe(ZipArchive zip, Dictionary<string, string> inZip, string pad)
        {
            // Returns null for an empty path, a missing file or an error while checking, and the
            // caller then skips the layer or cover.
            if (string.IsNullOrEmpty(pad)) return null;
            try { if (!File.Exists(pad)) return null; } catch { return null; }

            string bestaand;
            // A path already stored returns its existing entry name, so no second copy is added.
            if (inZip.TryGetValue(pad, out bestaand))
                return bestaand;

            // Different files with the same name are numbered: a second "logo.pdf" becomes "logo
            // (2).pdf", a third "logo (3).pdf", because the counter is raised before its first
            // use.
            string naam = Path.GetFileName(pad);
            int teller = 1;
            while (inZip.ContainsValue("bibliotheek/" + naam))
            {
                teller++;
                naam = Path.GetFileNameWithoutExtension(pad) + " (" + teller.ToString() + ")" + Path.GetExtension(pad);
            }
            string bibNaam = "bibliotheek/" + naam;
            zip.CreateEntryFromFile(pad, bibNaam);
            // Recorded only after the entry exists; a failing CreateEntryFromFile throws out of
            // Export without leaving a mapping.
            inZip[pad] = bibNaam;
            return bibNaam;
        }

        // ---- importeren ------------------------------------------------

        /// <summary>Kopieert een instellingenbestand zodat het bij de volgende start wordt ingelezen.</summary>
        public static void ZetImportKlaar(string zipPad)
        {
            // Overwrites any earlier staged file, so only the most recently staged ZIP is applied
            // on the next start.
            Directory.CreateDirectory(LocalDir);
            File.Copy(zipPad, PendingPath, true);
        }

        /// <summary>Leest de instellingen in uit het ZIP-bestand op het opgegeven pad.</summary>
        public static void Import(string zipPad)
        {
            // The ini is restored before the sets; an archive without sets.txt restores only the
            // ini and leaves existing sets alone.
            using (ZipArchive zip = ZipFile.OpenRead(zipPad))
            {
                Directory.CreateDirectory(LocalDir);
                ZipArchiveEntry iniEntry = zip.GetEntry("settings.ini");
                if (iniEntry != null)
                    iniEntry.ExtractToFile(IniPath, true);

                ZipArchiveEntry setsEntry = zip.GetEntry("sets.txt");
                if (setsEntry == null)
                    return;

                string tekst;
                using (StreamReader sr = new StreamReader(setsEntry.Open(), Encoding.UTF8))
                    tekst = sr.ReadToEnd();

                // HaalBestandUit extracts into this folder, so it must exist before the first laag
                // or omslag line is read.
                Directory.CreateDirectory(LetterheadImport.LibraryDir);

                // Holds the set being built: lines before the first "[set]" are ignored because
                // edit is still null, each header saves the previous set, and the last one is
                // saved after the loop.
                LetterheadSetEdit edit = null;
                // Splitting on '\n' and trimming '\r' accepts both LF and CRLF line endings.
                foreach (string regelRauw in tekst.Split('\n'))
                {
                    string regel = regelRauw.TrimEnd('\r');
                    if (regel == "[set]")
                    {
                        BewaarSet(edit);
                        edit = new LetterheadSetEdit();
                        continue;
                    }
                    if (edit == null || regel.IndexOf('=') < 0)
                        continue;

                    // Splits at the first '=', so values may themselves contain '='; unknown keys
                    // fall through the switch and are ignored.
                    int p = regel.IndexOf('=');
                    string sleutel = regel.Substring(0, p);
                    string waarde = regel.Substring(p + 1);

                    switch (sleutel)
                    {
                        case "naam":
                            edit.Name = waarde;
                            break;
                        case "plaatsing":
                            int fb;
                            // A non-numeric value leaves FrontBack at whatever LetterheadSetEdit
                            // starts with.
                            if (int.TryParse(waarde, out fb)) edit.FrontBack = fb;
                            break;
                        case "laag":
                        {
                            // Limiting to three parts keeps any '|' inside the file name in d[2]:
                            // "0|1-3|bibliotheek/a.pdf" gives "0", "1-3", "bibliotheek/a.pdf";
                            // fewer parts skip the line, and a non-numeric page option becomes 0.
                            string[] d = waarde.Split(new char[] { '|' }, 3);
                            if (d.Length != 3) break;
                            // The layer is only added when its file could be placed in the
                            // library.
                            string pad = HaalBestandUit(zip, d[2]);
                            if (pad == null) break;
                            LetterheadPaperLayer laag = new LetterheadPaperLayer();
                            int pageOpt; int.TryParse(d[0], out pageOpt); laag.PageOpt = pageOpt;
                            laag.PageRange = d[1];
                            laag.File = pad;
                            edit.Layers.Add(laag);
                            break;
                        }
                        case "omslag":
                        {
                            // Same scheme as laag with two parts: the function number, where
                            // non-numeric becomes 0, and the entry name, which may contain '|'.
                            string[] d = waarde.Split(new char[] { '|' }, 2);
                            if (d.Length != 2) break;
                            string pad = HaalBestandUit(zip, d[1]);
                            if (pad == null) break;
                            LetterheadCoverItem omslag = new LetterheadCoverItem();
                            int functie; int.TryParse(d[0], out functie); omslag.Function = functie;
                            omslag.File = pad;
                            edit.Covers.Add(omslag);
                            break;
                        }
                    }
                }
                BewaarSet(edit);
            }
        }

        /// <summary>
        /// Saves one parsed set. Sets without a name are skipped. When the cleaned name already
        /// exists, that name is passed to SaveSet; otherwise an empty string is passed and, with
        /// 100 or more sets present, the set is logged and skipped. Any failure is rethrown as an
        /// IOException naming the set, which aborts the rest of Import.
        /// </summary>
        private static void BewaarSet(LetterheadSetEdit edit)
        {
            if (edit == null || string.IsNullOrEmpty(edit.Name))
                return;
            try
            {
                string schoon = LetterheadWriter.SafeName(edit.Name);
                string origineel = LetterheadWriter.SetNameExists(schoon) ? schoon : "";
                if (origineel.Length == 0 && LetterheadStore.GetSetNames().Count >= 100)
                {
                    Log("import: set \"" + edit.Name + "\" overgeslagen — maximum van 100 sets bereikt");
                    return;
                }
                LetterheadWriter.SaveSet(edit, origineel);
            }
            catch (Exception ex) { throw new IOException("set \"" + edit.Name + "\" niet bewaard: " + ex.Message, ex); }
        }

        /// <summary>
        /// Neemt een bestand uit de ZIP over in de bibliotheek. ZIP-namen zijn uniek,
        /// maar bij het terugzetten op een installatie kan een bestand met dezelfde
        /// naam al bestaan: dan krijgt het bestand een andere naam, tenzij het al
        /// precies zo in de bibliotheek staat.
        /// </summary>
        private static string HaalBestandUit(ZipArchive zip, string zipNaam)
        {
            // zipNaam is the entry name from sets.txt; if the archive has no such entry the line
            // is skipped.
            ZipArchiveEntry entry = zip.GetEntry(zipNaam);
            if (entry == null) return null;

            string basisNaam = Path.GetFileNameWithoutExtension(zipNaam);
            string ext = Path.GetExtension(zipNaam);
            // Tries "a.pdf", then "a (2).pdf" up to "a (99).pdf": the first free name is
            // extracted, and an existing file with identical bytes is reused; if all 99 are taken
            // by other content, null drops the layer or cover.
            for (int i = 1; i < 100; i++)
            {
                string kandidaat = i == 1 ? basisNaam + ext : basisNaam + " (" + i.ToString() + ")" + ext;
                string pad = Path.Combine(LetterheadImport.LibraryDir, kandidaat);
                if (!File.Exists(pad))
                {
                    entry.ExtractToFile(pad);
                    return pad;
                }
                try
                {
                    // Same size is not enough: only the same content is the same file.
                    if (new FileInfo(pad).Length == entry.Length)
                        using (Stream s = entry.Open())
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // The whole entry is loaded into memory for the byte comparison; any
                            // read error just moves on to the next candidate name.
                            s.CopyTo(ms);
                            if (ms.ToArray().SequenceEqual(File.ReadAllBytes(pad))) return pad;
                        }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Wordt bij elke start aangeroepen: verwerkt een /import=-argument, een
        /// klaargezet instellingenbestand en een uitgerold instellingenbestand.
        /// Geeft true als het programma hierna moet stoppen.
        /// </summary>
        public static bool VerwerkOpstart(string[] args)
        {
            // A null argument array is treated as empty, and null elements as empty strings.
            foreach (string arg in args ?? new string[0])
            {
                string a = arg ?? "";
                if (a.StartsWith("/import=", StringComparison.OrdinalIgnoreCase) ||
                    a.StartsWith("-import=", StringComparison.OrdinalIgnoreCase))
                {
                    // Both prefixes are 8 characters long, so Substring(8) leaves the path;
                    // /import="C:\x.zip" becomes C:\x.zip once the quotes are trimmed.
                    string bestand = a.Substring(8).Trim('"');
                    int code = 0;
                    try { Import(bestand); }
                    catch (Exception ex)
                    {
                        code = 1;
                        Log("import " + bestand + " mislukt: " + ex.Message);
                    }
                    if (code == 0)
                        Log("import " + bestand + " geslaagd");
                    // Exits with 0 on success and 1 on failure; only the first import argument is
                    // handled and no user interface starts.
                    Environment.Exit(code);
                    return true;
                }
            }
            try
            {
                // The staged file is deleted after both success and failure, so a broken ZIP is
                // not retried on every start.
                if (File.Exists(PendingPath))
                {
                    Import(PendingPath);
                    TryDeleteFile(PendingPath);
                    Log("klaargezette import toegepast");
                }
            }
            catch (Exception ex)
            {
                Log("klaargezette import mislukt: " + ex.Message);
                TryDeleteFile(PendingPath);
            }
            // Runs after the staged import, so a provisioned settings.ini is the one left in place
            // when both exist.
            try
            {
                ImporteerProvisioned();
            }
            catch (Exception ex)
            {
                Log("provisioned import mislukt: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Leest het uitgerolde instellingenbestand in (register-instelling
        /// ProvisionedSettings): bij elke start als ProvisionedSettingsAlways aan staat,
        /// anders alleen wanneer het bestand nieuw of gewijzigd is.
        /// </summary>
        private static void ImporteerProvisioned()
        {
            // Nothing happens when the registry names no file or the file is absent.
            string zipPad = RegConfig.ReadString("ProvisionedSettings");
            if (string.IsNullOrEmpty(zipPad) || !File.Exists(zipPad))
                return;
            // In always mode the ZIP is imported on every start and the stamp is neither read nor
            // written.
            if (RegConfig.ReadSwitch("ProvisionedSettingsAlways", false))
            {
                Import(zipPad);
                Log("provisioned import toegepast (altijd-stand): " + zipPad);
                return;
            }
            // The stamp joins the path and the last write time in UTC ticks, so moving the setting
            // to another file or changing the file triggers a new import.
            string stempel = zipPad + "|" + File.GetLastWriteTimeUtc(zipPad).Ticks.ToString();
            using (RegistryKey sleutel = Registry.CurrentUser.CreateSubKey("Software\\Evriza PDFixer"))
            {
                if (sleutel == null)
                    return;
                if (sleutel.GetValue("ProvisionedSettingsStamp") as string == stempel)
                    return;
                // The stamp is written only after Import succeeds; a throwing import leaves the
                // old stamp, so it is tried again on the next start.
                Import(zipPad);
                sleutel.SetValue("ProvisionedSettingsStamp", stempel);
                Log("provisioned import toegepast: " + zipPad);
            }
        }

        /// <summary>
        /// Appends a timestamped line to import.log; every error is swallowed so that logging can
        /// never break startup or an import.
        /// </summary>
        private static void Log(string tekst)
        {
            try
            {
                Directory.CreateDirectory(LocalDir);
                File.AppendAllText(Path.Combine(LocalDir, "import.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + tekst + "\r\n");
            }
            catch { }
        }

        private static void TryDeleteFile(string pad)
        {
            try { if (File.Exists(pad)) File.Delete(pad); } catch { }
        }

        private static void TryDeleteDir(string pad)
        {
            try { if (Directory.Exists(pad)) Directory.Delete(pad, true); } catch { }
        }
    }
}
