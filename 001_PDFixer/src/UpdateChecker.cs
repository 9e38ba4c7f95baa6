/*
 * Looks on a download server for a newer release and installs it. CheckAsync reads a small text
 * file whose first line is the version and whose optional second line is the file name, and fills
 * the static LatestVersion, DownloadFilename and DownloadUrl. UpdateAvailable and
 * DownloadAndInstallAsync read those values, so a check has to finish first. An environment
 * variable can supply the latest version without any network access. DownloadAndInstallAsync
 * downloads the ZIP into a fresh folder, writes the embedded PowerShell script and starts it with
 * the current process id. The script waits for that process to end, copies the ZIP contents over
 * the program folder, restarts the exe and removes the download folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PDFixer
{
    internal static class UpdateChecker
    {
        // PDFIXER_UPDATE_URL wijst de downloadmap naar een andere server (de stand-in op deze machine).
        private static string DOWNLOAD_BASE =>
            Environment.GetEnvironmentVariable("PDFIXER_UPDATE_URL") ?? "https://pdfixer.example/download/";
        /// <summary>
        /// The base is read from the environment on every access and falls back to the built-in
        /// address when the variable is unset.
        /// </summary>
        private static string VERSION_URL => DOWNLOAD_BASE + "PDFixer_latest.txt";

        /// <summary>
        /// Three parts of the assembly version (major.minor.build), which is the form IsNewer
        /// compares.
        /// </summary>
        public static readonly string CurrentVersion =
            Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        public static string LatestVersion  { get; private set; } = "";
        public static string DownloadFilename { get; private set; } = "";
        public static string DownloadUrl      { get; private set; } = "";

        /// <summary>
        /// True only for a strictly newer server version; LatestVersion stays empty until a check
        /// has parsed a response.
        /// </summary>
        public static bool UpdateAvailable =>
            !string.IsNullOrEmpty(LatestVersion) && IsNewer(LatestVersion, CurrentVersion);

        /// <summary>
        /// Controleert op nieuwe versie via het statische .txt bestand.
        /// Roept onUpdateFound aan als er een update beschikbaar is.
        /// Updatestorings worden geheim gehouden (catch {}).
        /// </summary>
        public static void CheckAsync(Action onUpdateFound)
        {
            // Test-override via omgevingsvariabele PDFIXER_FAKE_UPDATE.
            // Stel PDFIXER_FAKE_UPDATE in voordat PDFixer start (bijv. "2.0.0") om de
            // update-flow te testen zonder de publieke servers.
            string fake = Environment.GetEnvironmentVariable("PDFIXER_FAKE_UPDATE");
            // The override runs synchronously on the caller's thread, calls onUpdateFound right
            // away and builds the file name from the default pattern.
            if (!string.IsNullOrEmpty(fake))
            {
                LatestVersion     = fake.Trim();
                DownloadFilename  = "PDFixer_portable_v" + LatestVersion + ".zip";
                DownloadUrl       = DOWNLOAD_BASE + DownloadFilename;
                if (UpdateAvailable)
                {
                    onUpdateFound?.Invoke();
                }
                return;
            }

            // The network work runs on a thread-pool thread, so onUpdateFound is invoked there too
            // and UI code has to marshal back itself.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(VERSION_URL);
                    // A 5000 ms timeout stops a slow server from holding a pool thread for long.
                    req.Timeout = 5000;
                    req.UserAgent = "PDFixer/" + CurrentVersion;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        // Trim removes the '\r' left by splitting on '\n':
                        // "2.1.0\r\nPDFixer_2.1.0.zip" gives version 2.1.0 and that file name, and
                        // a blank or missing second line gives "PDFixer_portable_v2.1.0.zip".
                        var lines = reader.ReadToEnd().Split('\n');
                        LatestVersion    = lines[0].Trim();
                        DownloadFilename = lines.Length > 1 && !string.IsNullOrWhiteSpace(lines[1])
                            ? lines[1].Trim()
                            : "PDFixer_portable_v" + LatestVersion + ".zip";
                        DownloadUrl = DOWNLOAD_BASE + DownloadFilename;

                        if (UpdateAvailable)
                            onUpdateFound?.Invoke();
                    }
                }
                catch { } // silent — geen foutmeldingen aan gebruiker
            });
        }

        /// <summary>
        /// Compares part by part as numbers and pads the shorter list with zeros: "2.1" against
        /// "2.0.9" is newer, "2.0" against "2.0.0" is not, and "1.10" beats "1.9".
        /// </summary>
        private static bool IsNewer(string server, string current)
        {
            int[] s = ParseVer(server);
            int[] c = ParseVer(current);
            int n = Math.Max(s.Length, c.Length);
            for (int i = 0; i < n; i++)
            {
                int sp = i < s.Length ? s[i] : 0;
                int cp = i < c.Length ? c[i] : 0;
                if (sp > cp) return true;
                if (sp < cp) return false;
            }
            return false;
        }

        /// <summary>
        /// Parts that are not whole numbers count as 0, so "2.1-beta" becomes [2, 0].
        /// </summary>
        private static int[] ParseVer(string v)
        {
            var parts = v.Trim().Split('.');
            var r = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                int.TryParse(parts[i], out r[i]);
            return r;
        }

        /// <summary>
        /// Downloadt de nieuwe portable ZIP naar een tijdelijke downloadmap en start een
        /// PowerShell-updateproces. Dat proces wacht tot pid is afgesloten, pakt de ZIP uit,
        /// kopieert de inhoud naar de map waar exePath (het lopende PDFixer.exe) vandaan
        /// komt en start daarna de nieuwe versie. Tot slot ruimt het de downloadmap op.
        /// </summary>
        public static void DownloadAndInstallAsync(string exePath, int pid,
            Action onReady, Action<Exception> onError, Action<int> onProgress = null)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Gebruik specifiek %LOCALAPPDATA%\Temp (niet %TEMP%, dat in geïsoleerde
                    // omgevingen anders kan wijzen).
                    string localApp  = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    // Falls back to the user's temp path when Local AppData cannot be resolved.
                    string localTemp = !string.IsNullOrEmpty(localApp)
                        ? Path.Combine(localApp, "Temp")
                        : Path.GetTempPath();
                    Directory.CreateDirectory(localTemp);

                    // Eight hex characters from a new GUID give each update its own folder, which
                    // the script deletes at the end.
                    string updateDir = Path.Combine(localTemp,
                        "PDFixer_upd_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                    Directory.CreateDirectory(updateDir);

                    // The file name comes from the last check, so CheckAsync must have run before
                    // this.
                    string zipPath    = Path.Combine(updateDir, DownloadFilename);
                    string scriptPath = Path.Combine(updateDir, "pdfixer_update.ps1");

                    // Download
                    Exception downloadEx = null;
                    using (var wc = new WebClient())
                    {
                        wc.Headers["User-Agent"] = "PDFixer/" + CurrentVersion;
                        // The download runs asynchronously so progress events reach onProgress,
                        // while this worker thread blocks on the event until the completion
                        // handler stores any error.
                        var done = new ManualResetEventSlim();
                        wc.DownloadProgressChanged += (s, e) => onProgress?.Invoke(e.ProgressPercentage);
                        wc.DownloadFileCompleted   += (s, e) => { downloadEx = e.Error; done.Set(); };
                        wc.DownloadFileAsync(new Uri(DownloadUrl), zipPath);
                        done.Wait();
                    }
                    // A failed or broken-off download leaves no folder or partial archive behind.
                    if (downloadEx != null) { try { Directory.Delete(updateDir, true); } catch { } throw downloadEx; }
                    // Negative values are status codes for the progress bar: -1 after the download
                    // and -2 just before PowerShell starts.
                    onProgress?.Invoke(-1); // toon "Pakken uit…" in de balk

                    // Schrijf PowerShell-updatescript (UTF-8 met BOM).
                    // Met de BOM leest PowerShell 5.1 de Nederlandse accenten correct.
                    File.WriteAllText(scriptPath, UPDATE_SCRIPT, Encoding.UTF8);

                    // Files from the ZIP are copied over this folder, replacing files with the
                    // same name and leaving other files in place.
                    string targetDir = Path.GetDirectoryName(exePath);
                    // Paths are quoted so spaces survive; Bypass lets the script file run whatever
                    // execution policy is set locally.
                    var psi = new ProcessStartInfo
                    {
                        FileName        = "powershell.exe",
                        Arguments       = $"-ExecutionPolicy Bypass -WindowStyle Hidden -NonInteractive -File \"{scriptPath}\" " +
                                          $"-MainPid {pid} -TargetDir \"{targetDir}\" " +
                                          $"-ZipPath \"{zipPath}\" -ExePath \"{exePath}\"",
                        UseShellExecute = false,
                        CreateNoWindow  = true,
                        WindowStyle     = ProcessWindowStyle.Hidden,
                    };
                    // Toon tijdelijk “Starten…” in de balk — PowerShell start kan
                    // 1-3 sec duren (Defender/laden) en anders lijkt het bevroren.
                    onProgress?.Invoke(-2);

                    // The script is started without waiting for it; it waits up to 30 seconds for
                    // pid to exit, so the caller should close the program after onReady.
                    Process.Start(psi);
                    onReady?.Invoke();
                }
                catch (Exception ex)
                {
                    // Download, file and process errors all end up here and are reported on the
                    // pool thread, not the UI thread.
                    onError?.Invoke(ex);
                }
            });
        }

        // ── PowerShell-updatescript ───────────────────────────────────────────────
        // Param $ZipPath = volledig pad naar de gedownloade .zip.
        private const string UPDATE_SCRIPT = @"
param([int]$MainPid, [string]$TargetDir, [string]$ZipPath, [string]$ExePath)

# Gebruik altijd AppData\Local\Temp — ongeacht hoe %TEMP% is ingesteld
$safeTemp = if ($env:LOCALAPPDATA) { Join-Path $env:LOCALAPPDATA 'Temp' } else { $env:TEMP }
if (-not (Test-Path $safeTemp)) { New-Item -ItemType Directory -Path $safeTemp -Force | Out-Null }
$log = Join-Path $safeTemp 'pdfixer_update.log'
function Log($msg) { ""$(Get-Date -f 'HH:mm:ss') $msg"" | Out-File -FilePath $log -Append -Encoding utf8 }

try {
    Log ""Start: PID=$MainPid TargetDir=$TargetDir ZipPath=$ZipPath ExePath=$ExePath""

    try { (Get-Process -Id $MainPid -ErrorAction Stop).WaitForExit(30000) } catch { Log ""WaitForExit: $_"" }
    Start-Sleep -Seconds 1
    Log ""Oud proces gestopt""

    # Weiger update als TargetDir er verdacht uitziet (GUID-achtige naam = ZIP-locatie)
    $dirName = Split-Path $TargetDir -Leaf
    if ($dirName -match '^[0-9a-fA-F]{6,32}$') {
        Log ""TargetDir ziet eruit als tijdelijke ZIP-map — update geannuleerd""
        Add-Type -AssemblyName System.Windows.Forms
        [System.Windows.Forms.MessageBox]::Show(""PDFixer draait vanuit een tijdelijke ZIP-map.`nPak PDFixer.exe eerst uit naar een vaste map."", ""PDFixer Update"")
        exit 1
    }

    # Fallback: als TargetDir niet meer bestaat, lees locatie uit registry
    if (-not (Test-Path -LiteralPath $TargetDir)) {
        Log ""TargetDir bestaat niet, lees registry""
        try {
            $reg = Get-ItemProperty -Path 'HKCU:\Software\Evriza PDFixer' -Name 'ExecutablePath' -ErrorAction Stop
            $regPath = $reg.ExecutablePath
            $regDir  = Split-Path $regPath -Parent
            $regName = Split-Path $regDir  -Leaf
            if ($regName -notmatch '^[0-9a-fA-F]{6,32}$' -and (Test-Path -LiteralPath $regDir)) {
                $ExePath   = $regPath
                $TargetDir = $regDir
                Log ""Registry fallback: $ExePath""
            } else {
                Log ""Registry pad ook ongeldig: $regPath""
                exit 1
            }
        } catch { Log ""Registry lezen mislukt: $_""; exit 1 }
    }

    Log ""Doelmap: $TargetDir""
    New-Item -ItemType Directory -Path $TargetDir -Force -ErrorAction SilentlyContinue | Out-Null

    $tmp = Join-Path $safeTemp (""pdfixer_upd_"" + [Guid]::NewGuid().ToString(""N"").Substring(0,8))
    Log ""Uitpakken naar $tmp""
    Add-Type -AssemblyName System.IO.Compression.FileSystem
    [System.IO.Compression.ZipFile]::ExtractToDirectory($ZipPath, $tmp)

    $items = @(Get-ChildItem -LiteralPath $tmp)
    $src = $tmp
    if ($items.Count -eq 1 -and $items[0].PSIsContainer) { $src = $items[0].FullName }
    Log ""Bronmap: $src""

    Get-ChildItem -LiteralPath $src -Recurse | ForEach-Object {
        $rel     = $_.FullName.Substring($src.Length).TrimStart('\','/')
        $dest    = Join-Path $TargetDir $rel
        if ($_.PSIsContainer) {
            New-Item -ItemType Directory -Path $dest -Force | Out-Null
        } else {
            $destDir = Split-Path $dest -Parent
            if (-not (Test-Path -LiteralPath $destDir)) {
                New-Item -ItemType Directory -Path $destDir -Force | Out-Null
            }
            Copy-Item -LiteralPath $_.FullName -Destination $dest -Force
            Log ""Gekopieerd: $rel""
        }
    }

    Remove-Item -LiteralPath $tmp -Recurse -Force -ErrorAction SilentlyContinue
    Log ""Bestanden gekopieerd, start $ExePath""
    Start-Process -FilePath $ExePath
    Log ""Klaar""

    # Ruim de download-map op via cmd nadat dit script klaar is
    $scriptDir = Split-Path $PSCommandPath -Parent
    Start-Process cmd.exe -ArgumentList (""/c timeout /t 3 /nobreak >nul & rd /s /q `""""  + $scriptDir + ""`"""") -WindowStyle Hidden -ErrorAction SilentlyContinue

} catch {
    Log ""FOUT: $_""
    try { if ($tmp) { Remove-Item -LiteralPath $tmp -Recurse -Force -ErrorAction SilentlyContinue } } catch {}
    Add-Type -AssemblyName System.Windows.Forms
    [System.Windows.Forms.MessageBox]::Show(""Update mislukt:`n$_"", ""PDFixer Update"")
}
";
    }
}
