namespace IxviRo
{
    /// <summary>
    /// Μία εκκρεμούσα preloaded πληρωμή από τον πίνακα TIQUETSPRELOADED_GRECIA,
    /// επιλύσιμη έναντι του FrontRes ώστε να συμπληρωθεί το πεδίο MARK.
    /// </summary>
    public class PreloadedPaymentCandidate
    {
        public string ExternalSystemId { get; set; }
        public string IdTerminalRaw { get; set; }
        public string UidReqPayment { get; set; }
        public string ProvidersSignature { get; set; }
        public long Mark { get; set; }          // F.CLAVEPRIVADA
        public decimal Amount { get; set; }     // C.TOTALNETO

        /// <summary>
        /// Pads the raw terminal ID to 8 digits, for example 1234 becomes 00001234.
        /// </summary>
        public string TerminalIdPadded => IdTerminalRaw.PadLeft(8, '0');
    }
}
