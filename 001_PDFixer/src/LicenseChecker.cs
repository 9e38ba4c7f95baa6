using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PDFixer
{
    /// <summary>
    /// Licentiestatus uit de opgeslagen toestand (HKCU\Software\Evriza PDFixer) en de licentieserver.
    /// Alleen een antwoord van de server maakt een sleutel geldig; zonder sleutel geldt de
    /// proefperiode van 14 dagen vanaf de eerste dag.
    /// </summary>
    internal static class LicenseChecker
    {
        public enum Status { Active, Trial, TrialExpired, Expired, Invalid, LimitReached, Offline, Sandboxed }

        // PDFIXER_LICENSE_URL wijst de licentieserver naar een andere server (de stand-in op deze machine).
        static string ServerUrl
        {
            get { return Environment.GetEnvironmentVariable("PDFIXER_LICENSE_URL") ?? "https://pdfixer.example/licence/"; }
        }
        public const string KoopUrl = "https://pdfixer.example/kopen/";

        const string SLEUTEL = "Software\\Evriza PDFixer";
        // Eigen waardenamen; SettingsTransfer.Reset laat ze staan.
        internal const string W_KEY = "LicenseKey", W_STATUS = "LicenseStatus", W_EXPIRY = "LicenseExpiry",
            W_CHANNEL = "LicenseChannel", W_OFFER = "LicenseOffer", W_CHECKED = "LicenseChecked",
            W_PROEF = "TrialFirstDay";
        static readonly string[] ServerWaarden = { W_STATUS, W_EXPIRY, W_CHANNEL, W_OFFER, W_CHECKED };

        const int PROEF_DAGEN = 14;
        const int OFFLINE_DAGEN = 30;     // zo lang geldt een geaccepteerde sleutel zonder controle
        const int HERINNERING_DAGEN = 7;  // herinnering zodra er niet meer dagen over zijn
        const int HTTP_TIMEOUT_MS = 10000;

        /// <summary>True zodra de server in deze sessie een antwoord gaf op Activate of Check.</summary>
        public static bool Gecontroleerd { get; private set; }
        /// <summary>De fout of weigering van de laatste servervraag; null na een aanvaarding.</summary>
        public static string LaatsteServerfout { get; private set; }

        public static Status CurrentStatus
        {
            get
            {
                if (StoredKey.Length == 0)
                {
                    if (IsSandboxed) return Status.Sandboxed;
                    return TrialDaysLeft > 0 ? Status.Trial : Status.TrialExpired;
                }
                switch (Lees(W_STATUS) ?? "")
                {
                    case "": return Status.Offline; // sleutel nog nooit door de server gecontroleerd
                    case "limit": return Status.LimitReached;
                    case "expired": return Status.Expired;
                    case "active":
                        if (LicenseExpiry < DateTime.UtcNow) return Status.Expired;
                        return DagenSindsControle() > OFFLINE_DAGEN ? Status.Offline : Status.Active;
                    default: return Status.Invalid;
                }
            }
        }

        public static string StoredKey { get { return Lees(W_KEY) ?? ""; } }

        public static int TrialDaysUsed
        {
            get
            {
                string s = Lees(W_PROEF);
                DateTime eerste;
                if (s == null)
                {
                    eerste = DateTime.Today;
                    Schrijf(W_PROEF, eerste.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                }
                else if (!DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out eerste))
                    eerste = DateTime.MinValue;
                return (int)Math.Max(0, (DateTime.Today - eerste).TotalDays);
            }
        }

        public static int TrialDaysLeft { get { return Math.Max(0, PROEF_DAGEN - TrialDaysUsed); } }

        /// <summary>UTC; DateTime.MaxValue: geen einddatum; MinValue: onbekend (geen geaccepteerde sleutel).</summary>
        public static DateTime LicenseExpiry
        {
            get
            {
                string st = Lees(W_STATUS);
                if (StoredKey.Length == 0 || (st != "active" && st != "expired")) return DateTime.MinValue;
                string s = Lees(W_EXPIRY);
                if (string.IsNullOrEmpty(s)) return DateTime.MaxValue;
                DateTime d;
                return DateTime.TryParse(s, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d) ? d : DateTime.MinValue;
            }
        }

        /// <summary>Dagen die een geaccepteerde sleutel nog zonder controle door de server geldt.</summary>
        public static int OfflineDaysLeft { get { return (int)Math.Max(0, OFFLINE_DAGEN - DagenSindsControle()); } }

        public static bool ShowOfflineReminder
        {
            get { return StoredKey.Length > 0 && Lees(W_STATUS) == "active" && OfflineDaysLeft <= HERINNERING_DAGEN; }
        }

        /// <summary>Verkoopkanaal volgens de server; leeg wanneer die er niets over zei.</summary>
        public static string Channel { get { return Lees(W_CHANNEL) ?? ""; } }

        /// <summary>Aanbieding die de server het laatst meegaf; leeg als er geen is.</summary>
        public static string OfferRegel() { return Lees(W_OFFER) ?? ""; }

        /// <summary>
        /// Er loopt geen activeringsactie meer: zonder sleutel geldt alleen de proefperiode, wat
        /// LicenseForm tijdens die proefperiode met de actietekst uitlegt.
        /// </summary>
        public static bool ActivationClosed { get { return CurrentStatus == Status.Trial; } }

        /// <summary>Windows Sandbox draait onder de vaste gebruiker WDAGUtilityAccount.</summary>
        public static bool IsSandboxed
        {
            get { return string.Equals(Environment.UserName, "WDAGUtilityAccount", StringComparison.OrdinalIgnoreCase); }
        }

        public static bool IsRemoteSession
        {
            get { try { return SystemInformation.TerminalServerSession; } catch { return false; } }
        }

        static string _vmType;
        public static bool IsVirtualMachine { get { return VMType.Length > 0; } }

        /// <summary>Soort virtuele machine uit fabrikant en model (WMI); leeg op echte hardware of zonder WMI.</summary>
        public static string VMType
        {
            get
            {
                if (_vmType != null) return _vmType;
                string m = "";
                try { m = FabrikantEnModel().ToLowerInvariant(); } catch { }
                string[,] soorten = { { "vmware", "VMware" }, { "virtualbox", "VirtualBox" }, { "virtual machine", "Hyper-V" },
                    { "qemu", "QEMU" }, { "kvm", "KVM" }, { "xen", "Xen" }, { "parallels", "Parallels" } };
                _vmType = "";
                for (int i = 0; i < soorten.GetLength(0) && _vmType.Length == 0; i++)
                    if (m.Contains(soorten[i, 0])) _vmType = soorten[i, 1];
                return _vmType;
            }
        }

        // Apart, zodat ook het laden van System.Management (dat onder Mono niet werkt) in de catch valt.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string FabrikantEnModel()
        {
            using (var s = new System.Management.ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                foreach (System.Management.ManagementBaseObject o in s.Get())
                    return o["Manufacturer"] + " " + o["Model"];
            return "";
        }

        /// <summary>Bewaart de sleutel en laat de server hem beoordelen; onbereikbaar → Offline.</summary>
        public static Status Activate(string key)
        {
            Schrijf(W_KEY, key);
            foreach (string w in ServerWaarden) Schrijf(w, null); // nieuwe sleutel: nog niet gecontroleerd
            Antwoord a = Vraag("activate", key);
            if (a == null) return Status.Offline;
            Bewaar(a);
            if (CurrentStatus == Status.Active) Telemetry.Activated();
            return CurrentStatus;
        }

        /// <summary>Controleert de opgeslagen sleutel opnieuw bij de server; onbereikbaar → Offline.</summary>
        public static Status Check()
        {
            string key = StoredKey;
            if (key.Length == 0) return CurrentStatus;
            Antwoord a = Vraag("check", key);
            if (a == null) return Status.Offline;
            Bewaar(a);
            return CurrentStatus;
        }

        /// <summary>Meldt de sleutel af bij de server en laat hem lokaal hoe dan ook vallen; true als de server het bevestigde.</summary>
        public static bool Deactivate()
        {
            string key = StoredKey;
            Antwoord a = key.Length > 0 ? Vraag("deactivate", key) : null;
            Schrijf(W_KEY, null);
            foreach (string w in ServerWaarden) Schrijf(w, null);
            return a != null && a.Ok;
        }

        public sealed class LicentieInfo
        {
            public List<string> Managers = new List<string>();
            public int SeatsUsed, SeatLimit;
        }

        /// <summary>Gebruikers en beheerders van een sleutel; null als de server niet antwoordt of weigert.</summary>
        public static LicentieInfo FetchInfo(string key)
        {
            Antwoord a = Vraag("info", key);
            if (a == null || !a.Ok) return null;
            return new LicentieInfo { Managers = a.managers ?? new List<string>(), SeatsUsed = a.seats_used, SeatLimit = a.seat_limit };
        }

#pragma warning disable 649 // gevuld door DataContractJsonSerializer
        [DataContract]
        sealed class Antwoord
        {
            [DataMember(Name = "status")] public string status;
            [DataMember(Name = "expiry")] public string expiry;
            [DataMember(Name = "channel")] public string channel;
            [DataMember(Name = "offer")] public string offer;
            [DataMember(Name = "message")] public string message;
            [DataMember(Name = "managers")] public List<string> managers;
            [DataMember(Name = "seats_used")] public int seats_used;
            [DataMember(Name = "seat_limit")] public int seat_limit;
            public bool Ok;
        }
#pragma warning restore 649

        static void Bewaar(Antwoord a)
        {
            Schrijf(W_STATUS, a.status ?? "");
            Schrijf(W_EXPIRY, a.expiry);
            Schrijf(W_CHANNEL, a.channel);
            Schrijf(W_OFFER, a.offer);
            Schrijf(W_CHECKED, DateTime.UtcNow.ToString("o"));
            Gecontroleerd = true;
        }

        /// <summary>
        /// POST (formulier) key, machine, action en version naar de server; het antwoord is JSON met
        /// status (active, expired, limit, invalid), expiry, channel, offer, message. Ook een weigering
        /// (HTTP 4xx met JSON) is een antwoord; null wanneer er geen leesbaar antwoord kwam.
        /// </summary>
        static Antwoord Vraag(string actie, string key)
        {
            try
            {
                byte[] body = Encoding.UTF8.GetBytes("key=" + Uri.EscapeDataString(key ?? "") + "&machine=" + MachineId()
                    + "&action=" + actie + "&version=" + UpdateChecker.CurrentVersion);
                var req = (HttpWebRequest)WebRequest.Create(ServerUrl);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.UserAgent = "PDFixer/" + UpdateChecker.CurrentVersion;
                req.Timeout = HTTP_TIMEOUT_MS;
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex) when (ex.Response is HttpWebResponse) { resp = (HttpWebResponse)ex.Response; }
                using (resp)
                {
                    Antwoord a;
                    try { a = (Antwoord)new DataContractJsonSerializer(typeof(Antwoord)).ReadObject(resp.GetResponseStream()); }
                    catch (Exception) { throw new WebException("HTTP " + (int)resp.StatusCode + " " + resp.StatusDescription); }
                    a.Ok = (int)resp.StatusCode < 300;
                    LaatsteServerfout = a.Ok ? null : (a.message ?? "HTTP " + (int)resp.StatusCode);
                    return a;
                }
            }
            catch (Exception ex)
            {
                LaatsteServerfout = ex.Message;
                return null;
            }
        }

        static string MachineId()
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)), 0, 8).Replace("-", "");
        }

        static double DagenSindsControle()
        {
            DateTime d;
            if (!DateTime.TryParse(Lees(W_CHECKED), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)) return double.MaxValue;
            return (DateTime.UtcNow - d.ToUniversalTime()).TotalDays;
        }

        static string Lees(string naam)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(SLEUTEL))
                return k == null ? null : k.GetValue(naam) as string;
        }

        static void Schrijf(string naam, string waarde)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SLEUTEL))
            {
                if (waarde == null) k.DeleteValue(naam, false);
                else k.SetValue(naam, waarde);
            }
        }
    }
}
