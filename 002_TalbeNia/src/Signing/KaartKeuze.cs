/*
 * Two choices after a search: search again, or continue without it.
 */
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using TalbeNia.Cos;

namespace TalbeNia.Signing
{
    public enum KaartKeuze
    {
        OpnieuwZoeken,
        DoorgaanZonder
    }
}
