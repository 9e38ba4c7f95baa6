namespace TalbeNia.Bewerken
{
    /// <summary>Eén code: waarde, offset en lengte.</summary>
    public struct Code
    {
        /// <summary>
        /// Code is a struct with public fields, so each assignment makes a separate copy; changing
        /// a copy leaves the stored entry unchanged.
        /// </summary>
        public int Waarde;
        public int Offset;
        public int Lengte;
    }

    /// <summary>Operand-soorten voor de PDF-interpreter.</summary>
    public enum OperandSoort
    {
        /// <summary>Getal.</summary>
        Getal,
        /// <summary>Tekenreeks.</summary>
        Tekst,
        /// <summary>Naam.</summary>
        Naam,
        /// <summary>Array.</summary>
        Array,
        /// <summary>Object-dictionary.</summary>
        Dict,
        /// <summary>Booleaanse waarde.</summary>
        Bool,
        /// <summary>Null.</summary>
        Null
    }
}
