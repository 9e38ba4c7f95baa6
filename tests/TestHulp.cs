using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace PDFixer.Tests
{
    /// <summary>Hulpjes die meerdere testklassen delen.</summary>
    internal static class TestHulp
    {
        /// <summary>Draait een hulpprogramma (qpdf, pdftotext): exitcode en uitvoer.</summary>
        public static Tuple<int, string> Draai(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                string s = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return Tuple.Create(p.ExitCode, s);
            }
        }

        /// <summary>Wacht tot klaar() waar is, hoogstens 20 seconden.</summary>
        public static bool Wacht(Func<bool> klaar)
        {
            for (DateTime tot = DateTime.Now.AddSeconds(20); DateTime.Now < tot; Thread.Sleep(100))
                if (klaar()) return true;
            return false;
        }

        /// <summary>Een poort op 127.0.0.1 die nu vrij is, voor de stand-in-server.</summary>
        public static int VrijePoort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int poort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return poort;
        }

        /// <summary>Een teller uit telemetry.json.</summary>
        public static int Teller(string json, string naam)
        {
            return int.Parse(Regex.Match(File.ReadAllText(json), "\"" + naam + "\":(\\d+)").Groups[1].Value);
        }
    }
}
