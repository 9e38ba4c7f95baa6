using System;
using System.Drawing;
using System.Windows.Forms;

namespace PDFixer
{
    /// <summary>Schermgegevens voor de diagnose.</summary>
    internal static class LayoutDebug
    {
        /// <summary>Het hoofdscherm in fysieke pixels (grenzen maal schermschaal); Size.Empty wanneer onbekend.</summary>
        public static Size GetPhysicalScreenSize()
        {
            try
            {
                Rectangle b = Screen.PrimaryScreen.Bounds;
                float schaal;
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) schaal = g.DpiX / 96f;
                if (b.Width <= 0 || b.Height <= 0 || schaal <= 0) return Size.Empty;
                return new Size((int)Math.Round(b.Width * schaal), (int)Math.Round(b.Height * schaal));
            }
            catch { return Size.Empty; }
        }
    }
}
