/*
 * Holds the settings for one signing call: signature dictionary texts, the page and optional
 * visible appearance, the reserved container size, and the PAdES and timestamp switches.
 */
using System;

namespace TalbeNia.Signing
{
    public sealed class SignOptions
    {
        public string Reason;
        public string Location;
        public string ContactInfo;
        public int PageIndex;
        public double[] VisibleRect;
        public byte[] VisibleImage;
        public int EstimatedSize = 24000;
        public bool Pades = true;
        public DateTime? SigningTime;
        public bool Timestamp = true;
        public string TsaUrl = "http://tsa.certum.pl";
        public string Name;
    }
}
