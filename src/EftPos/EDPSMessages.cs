/*
 * JSON shapes for the socket terminal. Sale and refund serialize EDPSSAleRequest, and replies
 * deserialize into EDPSSaleResponse with its nested TransactionData, LoyaltyData and EMVData.
 * Property names serve as the JSON keys as written, since no member carries a rename attribute.
 */
using Newtonsoft.Json;

namespace IxviRo.EftPos
{
    /// <summary>
    /// Null properties are omitted when serializing, so unset strings such as receipt, token or
    /// authId never appear, while the int amounts are always written, 0 included.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class EDPSSAleRequest
    {
        public string msgType { get; set; }
        public string ecrRefNo { get; set; }
        /// <summary>
        /// Defaults to "F"; the devices overwrite it from the print setting.
        /// </summary>
        public string lpr { get; set; } = "F";
        public string receipt { get; set; }
        public string txnType { get; set; }
        public int amount { get; set; }
        public int tipAmount { get; set; }
        public string installments { get; set; }
        public string postdating { get; set; }
        public string instPart { get; set; }
        public string cashier { get; set; }
        public string authId { get; set; }
        public string token { get; set; }
        public string providerId { get; set; }
        public string input { get; set; }
        public string signature { get; set; }
    }

    /// <summary>
    /// Members absent from a reply stay null; the devices read eid, ecrRefNo, txn and emv.tc from
    /// it.
    /// </summary>
    public class EDPSSaleResponse
    {
        public string ecrRefNo { get; set; }
        public string eid { get; set; }
        public TransactionData txn { get; set; }
        public EMVData emv { get; set; }

    }
    public class TransactionData
    {
        public string receipt { get; set; }
        public string rc { get; set; }
        public string batchNo { get; set; }
        public string ts { get; set; }
        /// <summary>
        /// Integer amounts; a key missing from the reply leaves 0.
        /// </summary>
        public int originalAmount { get; set; }
        public int finalAmount { get; set; }
        public int loyaltyAmount { get; set; }
        public int tipAmount { get; set; }
        public string providerId { get; set; }
        public string input { get; set; }
        public string signature { get; set; }
        public string rrno { get; set; }
        public string authId { get; set; }
        public string bid { get; set; }
        public string ota { get; set; }
        public string cardNo { get; set; }
        public string cardHolder { get; set; }
        public string cardType { get; set; }
        public string trm { get; set; }
        public LoyaltyData loy { get; set; }
    }

    public class LoyaltyData
    {
        public string loyScheme { get; set; }
        public string loyRC { get; set; }
        public string awardedPoints { get; set; }
        public string consumedPoints { get; set; }
        public string balance { get; set; }
        public string promoCode { get; set; }
        public string merchantPoints { get; set; }
        public string masterMerchantPoints { get; set; }
        public string adjustedAmount { get; set; }
    }

    public class EMVData
    {
        public string aid { get; set; }

        public string app { get; set; }

        public string tc { get; set; }

    }
}
