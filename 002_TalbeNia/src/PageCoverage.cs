using System;

namespace TalbeNia
{
    /// <summary>
    /// Aard van de vulling die de hele pagina bedekt.
    /// </summary>
    [Flags]
    public enum PageCoverage
    {
        None = 0,

        /// <summary>
        /// This is a flags enum, so values combine. For example, 3 means a white fill and a
        /// full-page image.
        /// </summary>
        WhiteFill = 1,

        FullPageImage = 2,
    }
}
