/*
 * Defines a response whose Transaction is a plain string, while a separate TransactionList carries
 * a count and an array of WebEcrTransactionData records. Unlike WebEcrSaleResponse, its numeric
 * fields are non-nullable, so absent values read as zero.
 */
namespace IxviRo.EftPos.WebEcr
{
    public class TransactionList
    {
        public int TransactionCount { get; set; }
        public WebEcrTransactionData[] Transaction { get; set; }
    }
    public class WebEcrDelayedSaleResponse
    {
        public string Id { get; set; }
        public int Status { get; set; }
        public int Result { get; set; }
        public string TxnType { get; set; }
        public string Amount { get; set; }
        public string TipAmount { get; set; }
        public int CurrencyCode { get; set; }
        public int Instalments { get; set; }
        public string CustomerReference { get; set; }
        public int Terminal { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerPhone { get; set; }
        public string TransactionId { get; set; }
        public string Transaction { get; set; }
        public TransactionList TransactionList { get; set; }
    }
}
