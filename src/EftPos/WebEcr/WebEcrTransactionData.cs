/*
 * Holds one card transaction as returned in WebEcrSaleResponse.Transaction and in the
 * TransactionList array. Most numbers are nullable, so an absent field stays null. Amount,
 * TipAmount and PaymentType are plain ints and read as 0 when absent, and Approved and Voided
 * default to false. STAN and BatchNumber use long and Acquirer is a string, unlike the int fields
 * of WebEcrPreloadedTransactionSaleResponse.
 */
namespace IxviRo.EftPos.WebEcr
{
    public class WebEcrTransactionData
    {
        public string Id { get; set; }
        public int? TxnType { get; set; }
        public string Timestamp { get; set; }
        public string VoidTimestamp { get; set; }
        public string CardPAN { get; set; }
        public bool Approved { get; set; }
        public bool Voided { get; set; }
        public long? STAN { get; set; }
        public long? BatchNumber { get; set; }
        public string Acquirer { get; set; }
        public string TID { get; set; }
        public string MID { get; set; }
        public int Amount { get; set; }
        public int TipAmount { get; set; }
        public int? CashbackAmount { get; set; }
        public int? LoyaltyRedemptionAmount { get; set; }
        public int? Instalments { get; set; }
        public int? PosEntryMode { get; set; }
        public string Cryptogram { get; set; }
        public string HostResponseCode { get; set; }
        public string RRN { get; set; }
        public string AuthCode { get; set; }
        public int? CurrencyCode { get; set; }
        public string ExactTransactionId { get; set; }
        public int PaymentType { get; set; }
    }
}
