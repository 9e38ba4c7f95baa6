/*
 * Counts application usage events in a local JSON file and, from time to time, posts the collected
 * counters to a statistics endpoint as a form-encoded POST request. Init must run first: it loads
 * or creates the state, assigns a random install ID and an install date, and sets the enabled flag
 * that every event and upload method checks. Each public event method goes through Bump, which
 * changes the shared state under a lock and saves it at once. An upload sends a snapshot of the
 * state and, only on an OK response, subtracts what it sent, so increments made during the request
 * remain for the next upload.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PDFixer
{
    /// <summary>
    /// Telemetrie: tellen van gebruik en periodiek anoniem versturen.
    /// Uit als het beleid telemetrie uitschakelt.
    /// PERSOONSGEGEVENS:
    ///   - NOOIT: pad, bestandsnaam, inhoud, naam, e-mail, licentiesleutel.
    ///   - Wel een willekeurige, anonieme installatie-ID (GUID), puur om unieke
    ///     gebruikers te tellen. Die ID is niet tot een persoon te herleiden.
    /// Versturen:
    ///   - periodiek op de achtergrond (maximaal één keer per 7 dagen),
    ///   - bij afsluiten van de app (flush).
    /// </summary>
    internal static class Telemetry
    {
        // PDFIXER_STATS_URL wijst het verzenden naar een andere server (de stand-in op deze machine).
        static string ENDPOINT => Environment.GetEnvironmentVariable("PDFIXER_STATS_URL") ?? "https://stats.example/telemetry.php";
        /// <summary>
        /// Sent as the "t" field in the request body that BuildBody produces.
        /// </summary>
        const string TOKEN = "YOUR_TELEMETRY_TOKEN";
        /// <summary>
        /// Age in days of last_upload at which MaybeUploadStale starts an upload; it compares with
        /// &gt;=, so exactly 7 days already counts.
        /// </summary>
        const int UPLOAD_STALE_DAYS = 7;
        /// <summary>
        /// Assigned to HttpWebRequest.Timeout for each upload request.
        /// </summary>
        const int HTTP_TIMEOUT_MS = 8000;
        /// <summary>
        /// Guards _state and the writes to the state file; each read, change and save of _state
        /// takes this lock.
        /// </summary>
        static readonly object _lock = new object();
        /// <summary>
        /// Serializes DoUpload as a whole; _lock is only held briefly inside it, so the network
        /// call never blocks Bump.
        /// </summary>
        static readonly object _uploadLock = new object();
        /// <summary>
        /// Three-part assembly version (major.minor.build); sent as the version field and in the
        /// User-Agent header.
        /// </summary>
        static readonly string Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        /// <summary>
        /// Null until Init gets past the policy check; after that it is the full path of
        /// telemetry.json in the user's local application data folder under PDFixer.
        /// </summary>
        static string _path;
        /// <summary>
        /// In-memory counters that Bump changes, Save writes and DoUpload snapshots; stays null
        /// when Init returns early.
        /// </summary>
        static TelemetryState _state;
        /// <summary>
        /// Becomes true only when Init finishes without an exception; while false, every event and
        /// upload method returns without doing anything.
        /// </summary>
        static bool _enabled;

        /// <summary>
        /// Because this always returns true, the upload methods are gated by _enabled alone.
        /// </summary>
        static bool UploadAllowed
        {
            get
            {
                return true; // PDFixer: geen beveiligde-omgeving/recente-check in PDFixer
            }
        }

        /// <summary>
        /// When policy turns telemetry off, Init returns before any file is touched and _enabled
        /// stays false. Any exception, such as a failed CreateDirectory, also leaves _enabled
        /// false.
        /// </summary>
        public static void Init()
        {
            try
            {
                if (!Policy.TelemetryEnabled) { return; }  // IT-beleid: altijd uit
                _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PDFixer");
                Directory.CreateDirectory(_path);
                // _path first holds the folder so CreateDirectory can run, and is then reassigned
                // to the file path that Load and Save use.
                _path = Path.Combine(_path, "telemetry.json");
                lock (_lock)
                {
                    // A missing, unreadable or unparseable file makes Load return null, so
                    // counting starts again from zero with a new install ID.
                    _state = Load() ?? new TelemetryState();
                    bool nieuw = false;
                    // Format "N" gives 32 hex digits without dashes. The ID is only created when
                    // it is absent, so it stays the same across runs.
                    if (string.IsNullOrEmpty(_state.install_id)) { _state.install_id = Guid.NewGuid().ToString("N"); nieuw = true; }
                    // Round-trip format "o" keeps the UTC kind, which DaysSince and
                    // DagenSindsInstallatie parse back with RoundtripKind.
                    if (string.IsNullOrEmpty(_state.install_date)) { _state.install_date = DateTime.UtcNow.ToString("o"); nieuw = true; }
                    // The file is only written when an ID or date was added, so a normal start
                    // does not rewrite it here.
                    if (nieuw) { Save(); }
                }
                _enabled = true;
            }
            catch { _enabled = false; }
        }

        // keer opgestart (iedere start)
        public static void Launched() { Bump(s => { s.launches++; if (ProefVerlopen()) s.expired_launches++; }); }
        // PDF geopend
        public static void PdfOpened() { Bump(s => { s.pdf_opened++; if (ProefVerlopen()) s.expired_opens++; }); }

        /// <summary>True als de proefperiode verlopen is (voor de verloop-indicator).</summary>
        static bool ProefVerlopen()
        {
            // Called from inside Bump's lambda, so it runs while _lock is held. Any exception from
            // the license lookup ends up in the catch.
            try
            {
                var st = LicenseChecker.CurrentStatus;
                // Any status other than Active, Trial or Sandboxed counts as expired. If the status
                // lookup throws, the event is not counted as expired.
                return st != LicenseChecker.Status.Active && st != LicenseChecker.Status.Trial
                       && st != LicenseChecker.Status.Sandboxed;
            }
            catch { return false; }
        }
        // PDF opgeslagen
        public static void PdfSaved() { Bump(s => { s.pdf_saved++; s.pdf_saved_total++; }); }
        // handtekening toegevoegd
        public static void SignatureAdded() { Bump(s => s.signatures_added++); }
        // afbeelding toegevoegd
        public static void ImageAdded() { Bump(s => s.images_added++); }
        // tekst toegevoegd
        public static void TextAdded() { Bump(s => s.text_added++); }
        // pagina toegevoegd
        public static void PageAdded(int n = 1) { Bump(s => s.pages_added += Math.Max(1, n
           )); }
        // pagina verwijderd
        public static void PageRemoved(int n = 1) { Bump(s => s.pages_removed += Math.Max(1, n
           )); }
        // één pagina verwijderd
        public static void PageRemovedEen() { PageRemoved(1); }
        // licentie geactiveerd
        public static void Activated() { Bump(s => s.activated++); }
        // transparante handtekening gemaakt
        public static void TransparentSignatureMade() { Bump(s => s.trans_sig_made++); }
        // opgeslagen als
        public static void PdfSavedAs() { Bump(s => s.pdf_saved_as++); }
        // voorbeeld-/viewer-venster geopend
        public static void ViewerOpened() { Bump(s => s.viewer_opened++); }
        // licentieformulier geopend
        public static void LicenseFormOpened() { Bump(s => s.license_form_opened++); }
        // kooplink geklikt
        public static void BuyClicked() { Bump(s => { s.buy_clicked++; TelBuyBron(s); }); }
        // Handtekening-tabblad (SignTool) geopend
        public static void SignToolOpened() { Bump(s => s.signtool_opened++); }
        // Webcam-foto gebruikt
        public static void WebcamPhotoUsed() { Bump(s => s.webcam_photo++); }
        // Webcam-fallback gebruikt
        public static void WebcamFallbackUsed() { Bump(s => s.webcam_fallback++); }
        // Witte afdekking toegevoegd
        public static void WhiteoutAdded() { Bump(s => s.whiteout_added++); }
        // Update-meldingsvenster getoond
        public static void UpdatePromptShown() { Bump(s => s.update_prompt_shown++); }

        // Beoordelingsvenster: getoond / geklikt / later / nooit
        public static void RatingPromptShown(int bijAantalOpslagen) { Bump(s => { s.rating_prompt_shown++; s.rating_prompt_at_saves = bijAantalOpslagen; }); }
        /// <summary>
        /// Each response to the rating prompt has its own counter, which HasActivity sums and
        /// Subtract resets. RatingPromptShown instead overwrites rating_prompt_at_saves.
        /// </summary>
        public static void RatingPromptClicked() { Bump(s => s.rating_prompt_clicked++); }
        public static void RatingPromptLater() { Bump(s => s.rating_prompt_later++); }
        public static void RatingPromptNever() { Bump(s => s.rating_prompt_never++); }

        // Klik op kaartje Start-scherm
        public static void StartOpenOwn() { Bump(s => s.start_open_own++); }
        /// <summary>
        /// Start-screen card counters: each click adds one, and a successful upload subtracts what
        /// was sent.
        /// </summary>
        public static void StartOpenExample() { Bump(s => s.start_open_example++); }
        public static void StartOpenRecent() { Bump(s => s.start_open_recent++); }
        public static void StartSigPractice() { Bump(s => s.start_sig_practice++); }
        public static void StartLetterhead() { Bump(s => s.start_letterhead++); }

        // Briefpapier-suggestie: getoond / doorgeklikt
        public static void LhHintShown() { Bump(s => s.lh_hint_shown++); }
        public static void LhHintClicked() { Bump(s => s.lh_hint_clicked++); }

        // Ondertekenen: geopend / gelukt / geen certificaat / zichtbaar
        public static void OndertekenGeopend() { Bump(s => s.sign_opened++); }
        /// <summary>
        /// Finished signings, missing certificates and visible signatures are counted separately
        /// from sign_opened, so all four can be compared per upload.
        /// </summary>
        public static void OndertekenGelukt() { Bump(s => s.sign_done++); }
        public static void OndertekenGeenCert() { Bump(s => s.sign_no_cert++); }
        public static void OndertekenZichtbaar() { Bump(s => s.sign_visible++); }
        // Route van het ondertekenen: de laatst gebruikte route wordt bewaard.
        public static void OndertekenRoute(int route) { Bump(s => s.sign_route = route); }

        // Briefpapier: een wit vlak weggehaald
        public static void WitVlakWeggehaald() { Bump(s => s.lh_whitefix++); }

        // Invulvelden: een plek geplaatst
        public static void InvulveldGeplaatst() { Bump(s => s.field_added++); }

        // Symbool / stempel geplaatst
        public static void SymboolGeplaatst() { Bump(s => s.symbol_added++); }
        public static void StempelGeplaatst() { Bump(s => s.stamp_added++); }

        // OCR gebruikt / briefpapier toegepast / afgedrukt
        public static void OcrGebruikt() { Bump(s => s.ocr_used++); }
        public static void BriefpapierToegepast() { Bump(s => s.lh_applied++); }
        public static void Afgedrukt() { Bump(s => s.printed++); }

        // Watermerk toegevoegd
        public static void WatermerkToegevoegd() { Bump(s => s.watermark_added++); }

        // Scan vermenigvuldigd
        public static void ScanVermenigvuldigd() { Bump(s => s.lh_multiply++); }

        // Editor: woord aangepast / object weggehaald / object verplaatst / beeld omgewisseld
        public static void EditorWoord() { Bump(s => s.edit_word++); }
        public static void EditorObjectWeg() { Bump(s => s.edit_obj_del++); }
        public static void EditorObjectMove() { Bump(s => s.edit_obj_move++); }
        public static void EditorBeeldWissel() { Bump(s => s.edit_img_swap++); }

        // Totaal aantal ooit opgeslagen PDF's.
        public static int PdfSavedTotal
        {
            // Returns 0 before Init or when telemetry is off, because _state is then null.
            // pdf_saved_total is skipped by Subtract, so it keeps growing: after 3 saves and one
            // upload, pdf_saved is 0 and pdf_saved_total is still 3.
            get { try { lock (_lock) { return _state != null ? _state.pdf_saved_total : 0; } } catch { return 0; } }
        }
        // Dagen sinds de installatie.
        public static int DagenSindsInstallatie
        {
            // Whole days, truncated by DaysSince: 36 hours after installation gives 1, and an
            // empty or unparseable date gives 0.
            get { try { lock (_lock) { return _state != null ? DaysSince(_state.install_date) : 0; } } catch { return 0; } }
        }

        /// <summary>Klik bij update-keuze: "Nu bijwerken".</summary>
        public static void UpdateClicked() { Bump(s => s.update_clicked++); }
        /// <summary>Klik bij update-keuze: "Later".</summary>
        public static void UpdateLater() { Bump(s => s.update_later++); }
        /// <summary>Demo geopend.</summary>
        public static void DemoOpened() { Bump(s => s.demo_opened++); }
        /// <summary>Voorbeeldstempel toegevoegd.</summary>
        public static void PresetStampAdded() { Bump(s => s.preset_stamp_added++); }
        /// <summary>Opslaan geblokkeerd zonder licentie.</summary>
        public static void SaveGated() { Bump(s => s.save_gated++); }
        /// <summary>Handtekening-oefenscherm gestart.</summary>
        public static void SigPracticeStarted() { Bump(s => s.sig_practice_started++); }

        /// <summary>Telt via welk pad het licentieformulier geopend werd
        /// (bar, panel, print, gate); de bron wordt ook gebruikt bij een kooplink-klik.</summary>
        public static void LicentieGeopendVia(string bron)
        {
            // The source is stored before Bump, so it is remembered even when telemetry is off. A
            // later BuyClicked uses it, and null is stored as an empty string, which matches no
            // case.
            _licentieBron = bron ?? "";
            Bump(s =>
            {
                // An unknown source adds to none of the lic_open_* counters, but it still replaces
                // the stored source, so a buy click after it counts in no buy_via_* field.
                switch (_licentieBron)
                {
                    case "bar": s.lic_open_bar++; break;
                    case "panel": s.lic_open_panel++; break;
                    case "print": s.lic_open_print++; break;
                    case "gate": s.lic_open_gate++; break;
                    default: break;
                }
            });
        }
        /// <summary>
        /// Runs inside BuyClicked's Bump lambda, under _lock. Example: LicentieGeopendVia("gate")
        /// followed by BuyClicked adds one to buy_clicked and one to buy_via_gate.
        /// </summary>
        private static void TelBuyBron(TelemetryState s)
        {
            switch (_licentieBron)
            {
                case "bar": s.buy_via_bar++; break;
                case "panel": s.buy_via_panel++; break;
                case "print": s.buy_via_print++; break;
                case "gate": s.buy_via_gate++; break;
                default: break;
            }
        }
        /// <summary>
        /// Starts empty, so a buy click made before any source was recorded only adds to
        /// buy_clicked.
        /// </summary>
        static string _licentieBron = "";

        // Een shell gewisseld van welkom-scherm naar klassiek
        public static void ShellNaarKlassiek() { Bump(s => s.shell_to_classic++); }
        // Een shell gewisseld van klassiek naar welkom-scherm
        public static void ShellNaarNieuw() { Bump(s => s.shell_to_new++); }

        /// <summary>
        /// Central path for all event methods. Returns at once when disabled, and swallows any
        /// exception from the lambda or the file write, so telemetry can never break the caller.
        /// </summary>
        static void Bump(Action<TelemetryState> inc)
        {
            if (!_enabled) { return; }
            try
            {
                lock (_lock)
                {
                    inc(_state);
                    // The whole state is written on every event, so counts survive a crash or a
                    // forced exit, at the cost of one file write per event.
                    Save();
                }
            }
            catch { }
        }

        /// <summary>Verzend op de achtergrond (vuur en vergeet).</summary>
        public static void UploadAsync(string reason)
        {
            // Queues DoUpload on a thread-pool thread and returns at once. Overlapping calls wait
            // on _uploadLock instead of sending in parallel.
            if (!_enabled || !UploadAllowed) { return; }
            ThreadPool.QueueUserWorkItem(_ => DoUpload());
        }
        /// <summary>Verzend kort bij afsluiten (flush). Blokkeert max. ~4 seconden.</summary>
        public static void UploadOnExit()
        {
            if (!_enabled || !UploadAllowed) { return; }
            try
            {
                // A background thread does not keep the process alive. If the 4-second Join runs
                // out, the process can end before Subtract and Save, and the counts stay in the
                // file for a later run.
                var th = new Thread(DoUpload) { IsBackground = true };
                th.Start();
                th.Join(4000); // niet langer wachten; niet-verzonden data blijft in het bestand
            }
            catch { }
        }

        /// <summary>Start een verzending als er nog nooit verzonden is of de laatste verzending 7 dagen of langer geleden is.</summary>
        public static void MaybeUploadStale()
        {
            // Reads last_upload under _lock but starts the upload outside it; UploadAsync checks
            // _enabled again before queuing.
            if (!_enabled || !UploadAllowed) { return; }
            try
            {
                bool stale;
                lock (_lock)
                {
                    // A state that has never been uploaded counts as stale at once.
                    if (string.IsNullOrEmpty(_state.last_upload)) { stale = true; }
                    else
                    {
                        DateTime dt;
                        // A timestamp that cannot be parsed also counts as stale. Example: 8.2
                        // days since the last upload gives TotalDays >= 7, so an upload starts;
                        // 6.9 days starts nothing.
                        stale = !DateTime.TryParse(_state.last_upload, null, System.Globalization.DateTimeStyles.RoundtripKind, out dt)
                                || (DateTime.UtcNow - dt).TotalDays >= UPLOAD_STALE_DAYS;
                    }
                }
                if (stale) { UploadAsync("stale"); }
            }
            catch { }
        }

        /// <summary>
        /// Works on a thread-pool thread or the exit thread. A network error, a timeout or a non-OK
        /// status leaves _state and last_upload unchanged, so the same counts are sent on a later
        /// try.
        /// </summary>
        static void DoUpload()
        {
            // One upload at a time: the exit flush waits for a stale upload still in flight and
            // then sees the counts that upload subtracted, so nothing is sent twice.
            lock (_uploadLock)
            try
            {
                TelemetryState snap;
                lock (_lock)
                {
                    // Returns without a request when all summed counters are zero. sign_route,
                    // rating_prompt_at_saves and pdf_saved_total are not in that sum, so on their
                    // own they never cause a send.
                    if (_state == null || !HasActivity(_state)) { return; }
                    // The snapshot is taken under _lock, so the body and the later Subtract use
                    // the same values while Bump keeps changing the live state.
                    snap = Clone(_state);
                }
                // BuildBody also reads other components, such as license status, settings and
                // screen data, outside both locks.
                byte[] body = Encoding.UTF8.GetBytes(BuildBody(snap));
                // ENDPOINT reads the environment variable on every upload, so a change to it takes
                // effect at the next send.
                var req = (HttpWebRequest)WebRequest.Create(ENDPOINT);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.UserAgent = "PDFixer/" + Version;
                req.Timeout = HTTP_TIMEOUT_MS;
                // HttpWebRequest needs ContentLength before GetRequestStream, and the number of
                // bytes written must match it.
                req.ContentLength = body.Length;
                using (var stream = req.GetRequestStream()) { stream.Write(body, 0, body.Length); }
                // GetResponse throws WebException for error status codes, which the outer catch
                // swallows. A success code other than 200 returns before Subtract, so those counts
                // are sent again later.
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK) { return; }
                }
                // Alleen na succes: afgeschreven tellingen verwijderen; concurrent opgehoogde
                // getallen blijven staan (de volgende upload stuurt die apart).
                lock (_lock)
                {
                    // Example: the snapshot had launches 5 and two launches happened during the
                    // request, so cur is 7; after Subtract, 2 remain for the next upload.
                    Subtract(_state, snap);
                    // last_upload is set only here, after success, so failed attempts keep the
                    // state stale and MaybeUploadStale tries again on its next call.
                    _state.last_upload = DateTime.UtcNow.ToString("o");
                    Save();
                }
            }
            catch { }
        }

        /// <summary>
        /// Bump only adds to these counters (page counts by at least 1) and Subtract clamps at
        /// zero, so a positive sum means at least one counter has activity.
        /// </summary>
        static bool HasActivity(TelemetryState s)
        {
            return (s.launches + s.pdf_opened + s.pdf_saved + s.signatures_added + s.images_added +
                s.text_added + s.pages_added + s.pages_removed + s.activated + s.trans_sig_made +
                s.pdf_saved_as + s.viewer_opened + s.license_form_opened + s.buy_clicked +
                s.shell_to_classic + s.shell_to_new + s.expired_launches + s.expired_opens + s.signtool_opened +
                s.webcam_photo + s.webcam_fallback + s.whiteout_added
                + s.update_prompt_shown + s.update_clicked + s.update_later
                + s.demo_opened + s.preset_stamp_added + s.save_gated + s.sig_practice_started
                + s.rating_prompt_shown + s.rating_prompt_clicked + s.rating_prompt_later + s.rating_prompt_never
                + s.start_open_own + s.start_open_example + s.start_open_recent + s.start_sig_practice + s.start_letterhead
                + s.lh_hint_shown + s.lh_hint_clicked
                + s.edit_word + s.edit_obj_del + s.edit_obj_move + s.edit_img_swap
                + s.sign_opened + s.sign_done + s.sign_no_cert + s.sign_visible + s.lh_whitefix
                + s.lh_multiply + s.ocr_used + s.lh_applied + s.printed + s.watermark_added
                + s.field_added + s.symbol_added + s.stamp_added) > 0;
        }

        /// <summary>
        /// Builds an application/x-www-form-urlencoded string of key=value pairs in fixed order,
        /// such as "event=usage_summary&amp;install_id=...". The counters come from the snapshot;
        /// channel, language, screen and license fields are read live at send time.
        /// </summary>
        static string BuildBody(TelemetryState s)
        {
            var b = new StringBuilder();
            Add(b, "t", TOKEN);
            Add(b, "event", "usage_summary");
            // A null install ID is sent as an empty value rather than omitted.
            Add(b, "install_id", s.install_id ?? "");
            Add(b, "version", Version);
            Add(b, "launches", s.launches);
            Add(b, "pdf_opened", s.pdf_opened);
            Add(b, "pdf_saved", s.pdf_saved);
            Add(b, "signatures_added", s.signatures_added);
            Add(b, "images_added", s.images_added);
            Add(b, "text_added", s.text_added);
            Add(b, "pages_added", s.pages_added);
            Add(b, "pages_removed", s.pages_removed);
            Add(b, "activated", s.activated);
            Add(b, "trans_sig_made", s.trans_sig_made);
            Add(b, "pdf_saved_as", s.pdf_saved_as);
            Add(b, "viewer_opened", s.viewer_opened);
            Add(b, "license_form_opened", s.license_form_opened);
            Add(b, "buy_clicked", s.buy_clicked);
            Add(b, "signtool_opened", s.signtool_opened);
            Add(b, "webcam_photo", s.webcam_photo);
            Add(b, "webcam_fallback", s.webcam_fallback);
            Add(b, "whiteout_added", s.whiteout_added);
            Add(b, "update_prompt_shown", s.update_prompt_shown);
            Add(b, "update_clicked", s.update_clicked);
            Add(b, "update_later", s.update_later);
            Add(b, "demo_opened", s.demo_opened);
            Add(b, "preset_stamp_added", s.preset_stamp_added);
            Add(b, "save_gated", s.save_gated);
            Add(b, "sig_practice_started", s.sig_practice_started);
            Add(b, "expired_launches", s.expired_launches);
            Add(b, "expired_opens", s.expired_opens);
            Add(b, "lic_open_bar", s.lic_open_bar);
            Add(b, "lic_open_panel", s.lic_open_panel);
            Add(b, "lic_open_print", s.lic_open_print);
            Add(b, "lic_open_gate", s.lic_open_gate);
            Add(b, "buy_via_bar", s.buy_via_bar);
            Add(b, "buy_via_panel", s.buy_via_panel);
            Add(b, "buy_via_print", s.buy_via_print);
            Add(b, "buy_via_gate", s.buy_via_gate);
            Add(b, "shell_to_classic", s.shell_to_classic);
            Add(b, "shell_to_new", s.shell_to_new);
            // Beoordeling
            Add(b, "rating_prompt_shown", s.rating_prompt_shown);
            Add(b, "rating_prompt_clicked", s.rating_prompt_clicked);
            Add(b, "rating_prompt_later", s.rating_prompt_later);
            Add(b, "rating_prompt_never", s.rating_prompt_never);
            // Sent in full every time, unlike pdf_saved, which only covers the period since the
            // last successful upload.
            Add(b, "pdf_saved_total", s.pdf_saved_total);
            // Start-scherm: welk kaartje
            Add(b, "start_open_own", s.start_open_own);
            Add(b, "start_open_example", s.start_open_example);
            Add(b, "start_open_recent", s.start_open_recent);
            Add(b, "start_sig_practice", s.start_sig_practice);
            Add(b, "start_letterhead", s.start_letterhead);
            // Briefpapier-suggestie getoond/doorgeklikt
            Add(b, "lh_hint_shown", s.lh_hint_shown);
            Add(b, "lh_hint_clicked", s.lh_hint_clicked);
            // Ondertekenen
            Add(b, "sign_opened", s.sign_opened);
            Add(b, "sign_done", s.sign_done);
            Add(b, "sign_no_cert", s.sign_no_cert);
            Add(b, "sign_visible", s.sign_visible);
            // sign_route is the last route passed to OndertekenRoute, not a count, and Subtract
            // leaves it as it is.
            Add(b, "sign_route", s.sign_route);
            Add(b, "lh_whitefix", s.lh_whitefix);
            Add(b, "ocr_used", s.ocr_used);
            Add(b, "lh_applied", s.lh_applied);
            Add(b, "printed", s.printed);
            Add(b, "watermark_added", s.watermark_added);
            Add(b, "lh_multiply", s.lh_multiply);
            Add(b, "field_added", s.field_added);
            Add(b, "symbol_added", s.symbol_added);
            Add(b, "stamp_added", s.stamp_added);
            Add(b, "edit_word", s.edit_word);
            Add(b, "edit_obj_del", s.edit_obj_del);
            Add(b, "edit_obj_move", s.edit_obj_move);
            Add(b, "edit_img_swap", s.edit_img_swap);
            // The number of saves at the last rating prompt; each RatingPromptShown call
            // overwrites it.
            Add(b, "rating_prompt_at_saves", s.rating_prompt_at_saves);
            Add(b, "onboarding_variant", Onboarding.Variant);
            // A non-empty LicenseChecker.Channel wins; otherwise a packaged app reports "msix" and
            // any other reports "zip".
            Add(b, "channel", !string.IsNullOrEmpty(LicenseChecker.Channel) ? LicenseChecker.Channel
                : (PackageContext.IsPackaged ? "msix" : "zip"));
            Add(b, "lang", Lang.ActiveLang ?? "");
            // Always 1 or 2, as decided by HuidigeSchil.
            Add(b, "ui_shell", HuidigeSchil());
            // Best-effort schermdiagnose: schaal en resoluties.
            Add(b, "display_scale", DisplayScalePercent());
            Add(b, "virtual_res", VirtualResolution());
            Add(b, "physical_res", PhysicalResolution());
            // The name of the current license status enum value, e.g. "Trial".
            Add(b, "license_type", LicenseChecker.CurrentStatus.ToString());
            Add(b, "trial_days_used", LicenseChecker.TrialDaysUsed);
            // Computed at send time from the stored install date, so it grows even while the
            // counters are zero.
            Add(b, "days_since_install", DaysSince(s.install_date));
            return b.ToString();
        }

        /// <summary>Actieve interface: 1 of 2 (standaard 2).</summary>
        static int HuidigeSchil()
        {
            // PDFIXER_UI overrides the setting only when it is exactly "1" or "2". Any other
            // stored setting than "1", and any exception, gives 2.
            try
            {
                string e = Environment.GetEnvironmentVariable("PDFIXER_UI");
                if (e == "1") return 1;
                if (e == "2") return 2;
                return Settings.Get("UI", "Shell", "2") == "1" ? 1 : 2;
            }
            catch { return 2; }
        }

        /// <summary>Virtuele (logische) hoofdscherm-resolutie, b.v. 1280x720.</summary>
        static string VirtualResolution()
        {
            try
            {
                // Bounds of the primary screen as this process sees them; any exception gives an
                // empty string.
                var b = Screen.PrimaryScreen.Bounds;
                return b.Width + "x" + b.Height;
            }
            catch { return ""; }
        }

        /// <summary>Fysieke hardware-resolutie, b.v. 1920x1080 (best-effort). Leeg bij falen.</summary>
        static string PhysicalResolution()
        {
            try
            {
                // An empty size gives the same empty string as an exception.
                var ps = LayoutDebug.GetPhysicalScreenSize();
                if (!ps.IsEmpty)
                {
                    return ps.Width + "x" + ps.Height;
                }
            }
            catch { }
            return "";
        }

        /// <summary>Schermschaal in procent (100=geen schaling, 150=150%), uit het register (AppliedDPI).</summary>
        static int DisplayScalePercent()
        {
            try
            {
                // Windows stores the applied DPI here, with 96 DPI meaning 100%. Example: 144
                // gives 144*100/96 = 150, and 120 gives 125.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop\WindowMetrics"))
                {
                    object v = k != null ? k.GetValue("AppliedDPI") : null;
                    if (v is int)
                    {
                        int dpi = (int)v;
                        if (dpi > 0) { return (int)Math.Round(dpi * 100.0 / 96.0); }
                    }
                }
            }
            catch { }
            // A missing key, a value that is not an int, or a DPI of zero or less falls through to
            // 100.
            return 100;
        }

        /// <summary>Dagen tussen een ISO-UTC tijdstempel en nu (0 bij leeg of ongeldig).</summary>
        static int DaysSince(string isoUtc)
        {
            // Days are truncated: 2.9 days gives 2. A timestamp in the future gives 0 through
            // Math.Max, as do empty and unparseable input.
            if (string.IsNullOrEmpty(isoUtc)) { return 0; }
            DateTime dt;
            if (DateTime.TryParse(isoUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out dt))
            {
                return Math.Max(0, (int)(DateTime.UtcNow - dt).TotalDays);
            }
            return 0;
        }

        /// <summary>
        /// Integers go through the string overload, so every pair takes the same separator and
        /// escaping path.
        /// </summary>
        static void Add(StringBuilder sb, string k, int v) { Add(sb, k, v.ToString()); }
        static void Add(StringBuilder sb, string k, string v)
        {
            // An ampersand goes before every pair except the first. Uri.EscapeDataString
            // percent-encodes characters such as '&', '=' and spaces, so "a b" becomes "a%20b" and
            // cannot break the form.
            if (sb.Length > 0) { sb.Append('&'); }
            sb.Append(Uri.EscapeDataString(k)).Append('=').Append(Uri.EscapeDataString(v ?? ""));
        }

        /// <summary>
        /// Copies each field by hand. A TelemetryState field left out here would be sent as 0, and
        /// Subtract would then remove nothing from it.
        /// </summary>
        static TelemetryState Clone(TelemetryState s)
        {
            return new TelemetryState
            {
                install_id = s.install_id, install_date = s.install_date, last_upload = s.last_upload,
                launches = s.launches, pdf_opened = s.pdf_opened, pdf_saved = s.pdf_saved,
                signatures_added = s.signatures_added, images_added = s.images_added, text_added = s.text_added,
                pages_added = s.pages_added, pages_removed = s.pages_removed,
                activated = s.activated, trans_sig_made = s.trans_sig_made, pdf_saved_as = s.pdf_saved_as,
                viewer_opened = s.viewer_opened, license_form_opened = s.license_form_opened, buy_clicked = s.buy_clicked,
                pdf_saved_total = s.pdf_saved_total, signtool_opened = s.signtool_opened,
                webcam_photo = s.webcam_photo, webcam_fallback = s.webcam_fallback, whiteout_added = s.whiteout_added,
                update_prompt_shown = s.update_prompt_shown, update_clicked = s.update_clicked, update_later = s.update_later,
                demo_opened = s.demo_opened, preset_stamp_added = s.preset_stamp_added, save_gated = s.save_gated,
                sig_practice_started = s.sig_practice_started,
                rating_prompt_shown = s.rating_prompt_shown, rating_prompt_clicked = s.rating_prompt_clicked,
                rating_prompt_later = s.rating_prompt_later, rating_prompt_never = s.rating_prompt_never,
                rating_prompt_at_saves = s.rating_prompt_at_saves,
                start_open_own = s.start_open_own, start_open_example = s.start_open_example, start_open_recent = s.start_open_recent,
                start_sig_practice = s.start_sig_practice, start_letterhead = s.start_letterhead,
                lh_hint_shown = s.lh_hint_shown, lh_hint_clicked = s.lh_hint_clicked,
                edit_word = s.edit_word, edit_obj_del = s.edit_obj_del, edit_obj_move = s.edit_obj_move, edit_img_swap = s.edit_img_swap,
                sign_opened = s.sign_opened, sign_done = s.sign_done, sign_no_cert = s.sign_no_cert, sign_visible = s.sign_visible,
                sign_route = s.sign_route,
                lh_whitefix = s.lh_whitefix, lh_multiply = s.lh_multiply, ocr_used = s.ocr_used, lh_applied = s.lh_applied,
                printed = s.printed, watermark_added = s.watermark_added,
                field_added = s.field_added, symbol_added = s.symbol_added, stamp_added = s.stamp_added,
                expired_launches = s.expired_launches, expired_opens = s.expired_opens,
                lic_open_bar = s.lic_open_bar, lic_open_panel = s.lic_open_panel,
                lic_open_print = s.lic_open_print, lic_open_gate = s.lic_open_gate,
                buy_via_bar = s.buy_via_bar, buy_via_panel = s.buy_via_panel,
                buy_via_print = s.buy_via_print, buy_via_gate = s.buy_via_gate,
                shell_to_classic = s.shell_to_classic,
                shell_to_new = s.shell_to_new
            };
        }

        /// <summary>Trekt verstuurde aantallen af; evt. nieuw opgehoogde getallen blijven staan.</summary>
        static void Subtract(TelemetryState cur, TelemetryState sent)
        {
            // Each counter loses what was sent, clamped at zero. Example: cur 7 and sent 5 give 2;
            // if cur were smaller than sent, the result stays 0 instead of going negative.
            cur.launches = Math.Max(0, cur.launches - sent.launches);
            cur.pdf_opened = Math.Max(0, cur.pdf_opened - sent.pdf_opened);
            cur.pdf_saved = Math.Max(0, cur.pdf_saved - sent.pdf_saved);
            cur.signatures_added = Math.Max(0, cur.signatures_added - sent.signatures_added);
            cur.images_added = Math.Max(0, cur.images_added - sent.images_added);
            cur.text_added = Math.Max(0, cur.text_added - sent.text_added);
            cur.pages_added = Math.Max(0, cur.pages_added - sent.pages_added);
            cur.pages_removed = Math.Max(0, cur.pages_removed - sent.pages_removed);
            cur.activated = Math.Max(0, cur.activated - sent.activated);
            cur.trans_sig_made = Math.Max(0, cur.trans_sig_made - sent.trans_sig_made);
            cur.pdf_saved_as = Math.Max(0, cur.pdf_saved_as - sent.pdf_saved_as);
            cur.viewer_opened = Math.Max(0, cur.viewer_opened - sent.viewer_opened);
            cur.license_form_opened = Math.Max(0, cur.license_form_opened - sent.license_form_opened);
            cur.buy_clicked = Math.Max(0, cur.buy_clicked - sent.buy_clicked);
            cur.signtool_opened = Math.Max(0, cur.signtool_opened - sent.signtool_opened);
            cur.webcam_photo = Math.Max(0, cur.webcam_photo - sent.webcam_photo);
            cur.webcam_fallback = Math.Max(0, cur.webcam_fallback - sent.webcam_fallback);
            cur.whiteout_added = Math.Max(0, cur.whiteout_added - sent.whiteout_added);
            cur.update_prompt_shown = Math.Max(0, cur.update_prompt_shown - sent.update_prompt_shown);
            cur.update_clicked = Math.Max(0, cur.update_clicked - sent.update_clicked);
            cur.update_later = Math.Max(0, cur.update_later - sent.update_later);
            cur.demo_opened = Math.Max(0, cur.demo_opened - sent.demo_opened);
            cur.preset_stamp_added = Math.Max(0, cur.preset_stamp_added - sent.preset_stamp_added);
            cur.save_gated = Math.Max(0, cur.save_gated - sent.save_gated);
            cur.sig_practice_started = Math.Max(0, cur.sig_practice_started - sent.sig_practice_started);
            cur.rating_prompt_shown = Math.Max(0, cur.rating_prompt_shown - sent.rating_prompt_shown);
            cur.rating_prompt_clicked = Math.Max(0, cur.rating_prompt_clicked - sent.rating_prompt_clicked);
            cur.rating_prompt_later = Math.Max(0, cur.rating_prompt_later - sent.rating_prompt_later);
            cur.rating_prompt_never = Math.Max(0, cur.rating_prompt_never - sent.rating_prompt_never);
            // rating_prompt_at_saves is geen teller: niet aftrekken.
            cur.start_open_own = Math.Max(0, cur.start_open_own - sent.start_open_own);
            cur.start_open_example = Math.Max(0, cur.start_open_example - sent.start_open_example);
            cur.start_open_recent = Math.Max(0, cur.start_open_recent - sent.start_open_recent);
            cur.start_sig_practice = Math.Max(0, cur.start_sig_practice - sent.start_sig_practice);
            cur.start_letterhead = Math.Max(0, cur.start_letterhead - sent.start_letterhead);
            cur.lh_hint_shown = Math.Max(0, cur.lh_hint_shown - sent.lh_hint_shown);
            cur.lh_hint_clicked = Math.Max(0, cur.lh_hint_clicked - sent.lh_hint_clicked);
            cur.edit_word = Math.Max(0, cur.edit_word - sent.edit_word);
            cur.edit_obj_del = Math.Max(0, cur.edit_obj_del - sent.edit_obj_del);
            cur.edit_obj_move = Math.Max(0, cur.edit_obj_move - sent.edit_obj_move);
            cur.edit_img_swap = Math.Max(0, cur.edit_img_swap - sent.edit_img_swap);
            // The signing counters are reduced here, but sign_route is a stored value and is
            // deliberately not touched.
            cur.sign_opened = Math.Max(0, cur.sign_opened - sent.sign_opened);
            cur.sign_done = Math.Max(0, cur.sign_done - sent.sign_done);
            cur.sign_no_cert = Math.Max(0, cur.sign_no_cert - sent.sign_no_cert);
            cur.sign_visible = Math.Max(0, cur.sign_visible - sent.sign_visible);
            cur.lh_whitefix = Math.Max(0, cur.lh_whitefix - sent.lh_whitefix);
            cur.lh_multiply = Math.Max(0, cur.lh_multiply - sent.lh_multiply);
            cur.ocr_used = Math.Max(0, cur.ocr_used - sent.ocr_used);
            cur.lh_applied = Math.Max(0, cur.lh_applied - sent.lh_applied);
            cur.printed = Math.Max(0, cur.printed - sent.printed);
            cur.watermark_added = Math.Max(0, cur.watermark_added - sent.watermark_added);
            cur.field_added = Math.Max(0, cur.field_added - sent.field_added);
            cur.symbol_added = Math.Max(0, cur.symbol_added - sent.symbol_added);
            cur.stamp_added = Math.Max(0, cur.stamp_added - sent.stamp_added);
            // License-form and buy sources are reduced separately from license_form_opened and
            // buy_clicked, so the split by source and the totals stay consistent per upload.
            cur.lic_open_bar = Math.Max(0, cur.lic_open_bar - sent.lic_open_bar);
            cur.lic_open_panel = Math.Max(0, cur.lic_open_panel - sent.lic_open_panel);
            cur.lic_open_print = Math.Max(0, cur.lic_open_print - sent.lic_open_print);
            cur.lic_open_gate = Math.Max(0, cur.lic_open_gate - sent.lic_open_gate);
            cur.buy_via_bar = Math.Max(0, cur.buy_via_bar - sent.buy_via_bar);
            cur.buy_via_panel = Math.Max(0, cur.buy_via_panel - sent.buy_via_panel);
            cur.buy_via_print = Math.Max(0, cur.buy_via_print - sent.buy_via_print);
            cur.buy_via_gate = Math.Max(0, cur.buy_via_gate - sent.buy_via_gate);
            cur.expired_launches = Math.Max(0, cur.expired_launches - sent.expired_launches);
            cur.expired_opens = Math.Max(0, cur.expired_opens - sent.expired_opens);
            // pdf_saved_total is een totaal: niet aftrekken.
            cur.shell_to_classic = Math.Max(0, cur.shell_to_classic - sent.shell_to_classic);
            cur.shell_to_new = Math.Max(0, cur.shell_to_new - sent.shell_to_new);
        }

        /// <summary>
        /// A missing file and any read or parse error both return null, which Init turns into a
        /// fresh state.
        /// </summary>
        static TelemetryState Load()
        {
            try
            {
                if (!File.Exists(_path)) { return null; }
                using (FileStream f = File.OpenRead(_path))
                {
                    // Members missing from the JSON stay 0 or null after reading; Init then fills
                    // a null install_id or install_date.
                    return (TelemetryState)new DataContractJsonSerializer(typeof(TelemetryState)).ReadObject(f);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes the full state to a .tmp file and then swaps it in, so a crash during the write
        /// leaves the previous file intact. Exceptions are swallowed, and a leftover .tmp is
        /// overwritten by File.Create on the next save.
        /// </summary>
        static void Save()
        {
            try
            {
                string tmp = _path + ".tmp";
                using (FileStream f = File.Create(tmp))
                {
                    new DataContractJsonSerializer(typeof(TelemetryState)).WriteObject(f, _state);
                }
                // File.Replace needs an existing target, so the first save moves the temp file
                // into place instead; no backup copy is kept.
                if (File.Exists(_path)) { File.Replace(tmp, _path, null); } else { File.Move(tmp, _path); }
            }
            catch { }
        }
    }
}
