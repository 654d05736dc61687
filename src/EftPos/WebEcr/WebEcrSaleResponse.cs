/*
 * Describes a sale answer whose numbers are nullable, so fields missing from the reply stay null
 * rather than 0, and which nests a WebEcrTransactionData. WebEcrResponseHepler reads only its
 * Result when building failure messages.
 */
namespace IxviRo.EftPos.WebEcr
{
    public class WebEcrSaleResponse
    {
        public string Id { get; set; }
        public int Status { get; set; }
        public int Result { get; set; }
        public string TxnType { get; set; }
        public string Amount { get; set; }
        public string TipAmount { get; set; }
        public int? CurrencyCode { get; set; }
        public int? Instalments { get; set; }
        public string CustomerReference { get; set; }
        public int? Terminal { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerPhone { get; set; }
        public string TransactionId { get; set; }
        public WebEcrTransactionData Transaction { get; set; }
    }
}
