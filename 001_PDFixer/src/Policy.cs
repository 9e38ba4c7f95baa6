/*
 * Exposes four feature switches as read-only properties; each getter calls RegConfig.ReadSwitch
 * with its key and true on every access, so nothing is cached here.
 */
using System.Windows.Forms;

namespace PDFixer
{
    internal static class Policy
    {
        public static bool AutoUpdateEnabled { get { return RegConfig.ReadSwitch("AutoUpdate", true); } }
        public static bool BuyButtonEnabled { get { return RegConfig.ReadSwitch("BuyButton", true); } }
        public static bool TelemetryEnabled { get { return RegConfig.ReadSwitch("Telemetry", true); } }
        public static bool LetterheadPanelEnabled { get { return RegConfig.ReadSwitch("LetterheadPanel", true); } }
    }
}
