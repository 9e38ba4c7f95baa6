/*
 * Keeps one window per user session and executable. A new start first tries to hand its file paths
 * to a running instance over a named pipe, and StuurNaarLopende reports whether that worked. The
 * sender writes a 4-byte length, then the UTF-8 paths joined by newlines, and waits for one reply
 * byte, where 1 means accepted. The running window listens on a background thread, one connection
 * at a time, and posts received paths to its UI thread. There they wait out any modal dialog
 * before the PDFs are opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    /// <summary>Herstart (of dubbelklik) opent normaal een nieuw venster. Dit stuurt het bestand naar
    /// het venster dat al open is, via een benoemde pijp.</summary>
    internal static class EenVenster
    {
        /// <summary>
        /// Set on the UI thread when the window closes and read by the listener thread; volatile so
        /// the loop sees the change without locking. It is checked only between connections,
        /// because WaitForConnection blocks.
        /// </summary>
        private static volatile bool _dicht;

        [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);
        [DllImport("kernel32.dll")] private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out int processId);
        [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

        private static string PijpNaam()
        {
            var gebruiker = Environment.UserDomainName + @"\" + Environment.UserName;
            int sessie = 0;
            try { sessie = System.Diagnostics.Process.GetCurrentProcess().SessionId; } catch { }
            string exe = "PDFixer";
            try { exe = System.Reflection.Assembly.GetEntryAssembly().GetName().Name; } catch { }
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(gebruiker.ToLowerInvariant() + "|" + sessie + "|" + exe));
                return "PDFixer-venster-" + BitConverter.ToString(h, 0, 8).Replace("-", "");
            }
        }

        /// <summary>Stuurt de paden en geeft true als een lopend venster ze heeft ontvangen.</summary>
        internal static bool StuurNaarLopende(IList<string> paden)
        {
            if (paden == null || paden.Count == 0) return false;
            try
            {
                using (var pijp = new NamedPipeClientStream(".", PijpNaam(), PipeDirection.InOut))
                {
                    // Throws TimeoutException after 800 ms when nothing is listening; it is caught
                    // below and returns false without logging.
                    pijp.Connect(800);
                    // sta het lopende venster toe zijn venster naar voren te brengen
                    int serverPid;
                    // The server's process id is read from the pipe handle, and granting it
                    // foreground rights lets SetForegroundWindow in Ontvang take effect in that
                    // process.
                    if (GetNamedPipeServerProcessId(pijp.SafePipeHandle.DangerousGetHandle(), out serverPid))
                        AllowSetForegroundWindow(serverPid);

                    byte[] tekst = Encoding.UTF8.GetBytes(string.Join("\n", paden));
                    // The length prefix uses this machine's byte order, matching
                    // BitConverter.ToInt32 on the listening side, which rejects anything above 1
                    // << 20 bytes.
                    byte[] lengte = BitConverter.GetBytes(tekst.Length);
                    pijp.Write(lengte, 0, lengte.Length);
                    pijp.Write(tekst, 0, tekst.Length);
                    pijp.Flush();

                    // wacht met een time-out: een lopend venster dat hangt in een modale
                    // dialoog leest de pijp dan niet
                    byte[] antwoord = new byte[1];
                    var asyncopdracht = pijp.BeginRead(antwoord, 0, 1, null, null);
                    if (!asyncopdracht.AsyncWaitHandle.WaitOne(3000)) return false; // het lopende venster
                    // Only the single byte 1 means accepted; a 0 reply or an empty read returns
                    // false.
                    return pijp.EndRead(asyncopdracht) == 1 && antwoord[0] == 1; // reageert niet
                }
            }
            catch (TimeoutException) { return false; }
            catch (Exception ex) { Ui2Log.Fout("doorgeven aan lopend venster", ex); return false; }
        }

        /// <summary>
        /// Only one server instance per name can exist, so a second listener for the same name
        /// fails to create its pipe and its thread ends.
        /// </summary>
        internal static void Luister(ShellForm venster)
        {
            venster.FormClosed += delegate { _dicht = true; };

            var draad = new Thread(() =>
            {
                string naam = PijpNaam();
                while (!_dicht && !venster.IsDisposed)
                {
                    NamedPipeServerStream pijp;
                    // If creating the pipe throws, for example because another process already
                    // holds this name, the thread stops listening for good.
                    try { pijp = new NamedPipeServerStream(naam, PipeDirection.InOut, 1); }
                    catch (IOException) { break; }
                    catch (Exception ex) { Ui2Log.Fout("luisteren naar volgende start", ex); break; }

                    try
                    {
                        using (pijp)
                        {
                            // Blocks until a new start connects; the using closes this pipe after
                            // each exchange, and the loop then creates a fresh one.
                            pijp.WaitForConnection();
                            byte[] lengte = new byte[4];
                            if (!Lees(pijp, lengte)) continue;
                            int n = BitConverter.ToInt32(lengte, 0);
                            // Rejects empty or oversized messages (more than 1,048,576 bytes)
                            // before allocating the buffer.
                            if (n <= 0 || n > 1 << 20) continue;
                            byte[] stuk = new byte[n];
                            if (!Lees(pijp, stuk)) continue;
                            var paden = new List<string>();
                            // Blank lines are skipped and each path is trimmed, so "a.pdf\n\n
                            // b.pdf " gives two paths.
                            foreach (string regel in Encoding.UTF8.GetString(stuk).Split('\n'))
                                if (regel.Trim().Length > 0) paden.Add(regel.Trim());

                            bool ontvangen = false;
                            if (paden.Count > 0 && !_dicht && !venster.IsDisposed)
                            {
                                try
                                {
                                    // BeginInvoke only queues Ontvang, so ontvangen means posted,
                                    // not opened; paths that Ontvang later skips still get reply
                                    // 1.
                                    venster.BeginInvoke((Action)delegate { Ontvang(venster, paden); });
                                    ontvangen = true;
                                }
                                catch (InvalidOperationException) { /* venster gaat dicht */ }
                            }

                            // laat de nieuwe start weten: ontvangen, of zelf een venster openen
                            pijp.WriteByte(ontvangen ? (byte)1 : (byte)0);
                            pijp.Flush();
                            // Waits until the client has read the reply byte before the using
                            // closes the pipe.
                            pijp.WaitForPipeDrain();
                        }
                    }
                    catch (IOException) { /* verbinding weg — opnieuw luisteren */ }
                    catch (Exception ex)
                    {
                        Ui2Log.Fout("luisteren naar volgende start", ex);
                        Thread.Sleep(1000);
                    }
                }
            });
            draad.IsBackground = true;
            draad.Name = "PDFixer één venster";
            draad.Start();
        }

        /// <summary>
        /// Loops because one Read may return fewer bytes than asked; returns false if the stream
        /// ends first.
        /// </summary>
        private static bool Lees(Stream s, byte[] buffer)
        {
            int gelezen = 0;
            while (gelezen < buffer.Length)
            {
                int n = s.Read(buffer, gelezen, buffer.Length - gelezen);
                if (n <= 0) return false;
                gelezen += n;
            }
            return true;
        }

        /// <summary>
        /// Runs on the UI thread. While the window is disabled, a 500 ms timer polls until it is
        /// enabled again or disposed, then calls this method again with the same paths.
        /// </summary>
        private static void Ontvang(ShellForm venster, List<string> paden)
        {
            if (venster.IsDisposed) return;

            // een modale dialoog uitstellen tot die dicht is
            if (!IsWindowEnabled(venster.Handle))
            {
                var t = new System.Windows.Forms.Timer { Interval = 500 };
                t.Tick += delegate
                {
                    if (venster.IsDisposed || IsWindowEnabled(venster.Handle))
                    {
                        t.Dispose();
                        Ontvang(venster, paden);
                    }
                };
                t.Start();
                return;
            }

            if (venster.Visible)
            {
                if (venster.WindowState == FormWindowState.Minimized) venster.WindowState = FormWindowState.Normal;
                venster.Activate();
                SetForegroundWindow(venster.Handle);
            }

            // Existing files ending in .pdf (any case) are opened in list order; other paths are
            // skipped without a message.
            foreach (string p in paden)
                if (p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(p))
                    venster.OpenBestand(p);
        }
    }
}
