namespace PDFixer
{
    /// <summary>
    /// Prijs-, actie- en garantieregel uit de taaltabel (lic_price_line, lic_promo_line,
    /// lic_warranty_line); leeg als de tabel er geen heeft, wat de regel verbergt.
    /// </summary>
    internal static class PrijsInfo
    {
        public static string PrijsRegel() { return Lang.Get("lic_price_line") ?? ""; }
        public static string ActieRegel() { return Lang.Get("lic_promo_line") ?? ""; }
        public static string GarantieRegel() { return Lang.Get("lic_warranty_line") ?? ""; }
    }
}
