using System;
using System.IO;

namespace PDFixer.Ui2
{
    /// <summary>Foutenlogboek van de interface: %LOCALAPPDATA%\PDFixer\ui2_debug.txt.</summary>
    internal static class Ui2Log
    {
        private static readonly object _lock = new object();

        /// <summary>Voegt een regel toe met tijd, wat er misging en de fout (soort en melding); gooit nooit.</summary>
        public static void Fout(string wat, Exception ex)
        {
            try
            {
                string map = SettingsTransfer.LocalDir;
                string regel = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + wat + ": "
                    + (ex == null ? "" : ex.GetType().Name + ": " + (ex.Message ?? "").Replace("\r", " ").Replace("\n", " ")) + "\r\n";
                lock (_lock)
                {
                    Directory.CreateDirectory(map);
                    File.AppendAllText(Path.Combine(map, "ui2_debug.txt"), regel);
                }
            }
            catch { }
        }
    }
}
