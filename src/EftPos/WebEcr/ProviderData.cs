/*
 * Holds the provider block sent inside WebEcrSaleRequest. The Json.NET attribute drops null
 * strings such as an unset Mark, while the integer amounts are always written.
 */
using Newtonsoft.Json;

namespace IxviRo.EftPos.WebEcr
{
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ProviderData
    {
        public string Uid { get; set; }
        public string Mark { get; set; }
        public string SignatureTimestamp { get; set; }
        public int NetAmount { get; set; }
        public int VatAmount { get; set; }
        public int TotalAmount { get; set; }
        public int ProviderId { get; set; }
        public string Signature { get; set; }
    }
}
