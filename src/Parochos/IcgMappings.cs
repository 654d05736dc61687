namespace IxviRo.Parochos
{
    /// <summary>Αντιστοίχιση μιας σειράς με τύπο τιμολογίου και χαρακτηρισμό.</summary>
    public class IcgSeriesMapping
    {
        public string Serie { get; set; }

        // Οι κωδικοί τιμολογίου/χαρακτηρισμού είναι κείμενα (π.χ. "1.1").
        public string InvoiceType { get; set; }
        public string ClassificationType { get; set; }
        public string ClassificationCategory { get; set; }

        /// <summary>
        /// A series counts as mapped once it has an invoice type; the classification fields are not
        /// checked.
        /// </summary>
        public bool IsMapped { get { return !string.IsNullOrWhiteSpace(InvoiceType); } }
    }

    /// <summary>
    /// Αντιστοίχιση τρόπου πληρωμής (FrontRest) με τύπο πληρωμής της ΑΑΔΕ.
    /// </summary>
    public class IcgPaymentMapping
    {
        /// <summary>
        /// CodFormaPago is the FrontRest side of the mapping, and AadeType is the AADE payment type
        /// it maps to.
        /// </summary>
        public int CodFormaPago { get; set; }
        public int AadeType { get; set; }

        public string Description { get; set; }
        public string NspCode { get; set; }
        public string TerminalId { get; set; }

        public bool Preloaded { get; set; }
    }
}
