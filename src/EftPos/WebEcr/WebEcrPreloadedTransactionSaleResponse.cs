/*
 * Holds one card transaction from a preloaded sale as filled by
 * WebEcrPreloadedSaleResponseConverter. Every numeric field is a non-nullable int, so missing
 * values read as 0. Acquirer is an int here, unlike the string in WebEcrTransactionData, and
 * LoyaltyRedemptionAmount is never set by that converter.
 */
namespace IxviRo.EftPos.WebEcr
{
    public class WebEcrPreloadedTransactionSaleResponse
    {
        public string Id { get; set; }
        public int TxnType { get; set; }
        public string Timestamp { get; set; }
        public string VoidTimestamp { get; set; }
        public string CardPAN { get; set; }
        public bool Approved { get; set; }
        public bool Voided { get; set; }
        public int STAN { get; set; }
        public int BatchNumber { get; set; }
        public int Acquirer { get; set; }
        public string TID { get; set; }
        public string MID { get; set; }
        public int Amount { get; set; }
        public int TipAmount { get; set; }
        public int CashbackAmount { get; set; }
        public int LoyaltyRedemptionAmount { get; set; }
        public int Instalments { get; set; }
        public string HostResponseCode { get; set; }
        public string RRN { get; set; }
        public string AuthCode { get; set; }
        public string OriginalRRN { get; set; }
        public string OriginalAuthCode { get; set; }
        public int CurrencyCode { get; set; }
        public string CustomerReference { get; set; }
        /// <summary>
        /// Falls back to the parent sale's TransactionId when the nested object has none.
        /// </summary>
        public string ExactTransactionId { get; set; }
    }
}
