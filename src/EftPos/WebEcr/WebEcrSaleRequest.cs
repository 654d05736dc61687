/*
 * Defines the JSON body for a WebEcr sale or refund. Null strings and a null ProviderData are
 * dropped, while integers such as a zero TipAmount are still sent, and CurrencyCode and Timeout
 * carry preset defaults.
 */
using Newtonsoft.Json;

namespace IxviRo.EftPos.WebEcr
{
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class WebEcrSaleRequest
    {
        public int TxnType { get; set; }
        public int Amount { get; set; }
        public int CurrencyCode { get; set; } = 978;
        public int TipAmount { get; set; }
        public string CustomerReference { get; set; }
        public string InitialTransaction { get; set; }
        public int Timeout { get; set; } = 180;
        public bool PreloadTransaction { get; set; }
        public int PreloadExpiration { get; set; }
        public ProviderData ProviderData { get; set; }
    }
}
