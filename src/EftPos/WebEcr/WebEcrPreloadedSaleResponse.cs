/*
 * Defines the preloaded sale record and a Json.NET converter that fills it by hand from a JObject
 * instead of using default binding. The converter accepts alternate key spellings and defaults
 * missing numbers and flags to 0 or false. It accepts Transaction either as a nested object or as
 * a bare id string. A nested object becomes a WebEcrPreloadedTransactionList holding that single
 * transaction, so callers read TransactionList the same way whichever shape arrived.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxviRo.EftPos.WebEcr
{
    public class WebEcrPreloadedSaleResponse
    {
        public string Id { get; set; }
        public int Status { get; set; }
        public int Result { get; set; }
        public int TxnType { get; set; }
        public bool Void { get; set; }
        public int Amount { get; set; }
        public int TipAmount { get; set; }
        public int CurrencyCode { get; set; }
        public int Instalments { get; set; }
        public string CustomerReference { get; set; }
        public string Terminal { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerPhone { get; set; }
        public string Transaction { get; set; }
        public WebEcrPreloadedTransactionList TransactionList { get; set; }
        public string TransactionId { get; set; }
        public string Timestamp { get; set; }
    }

    public class WebEcrPreloadedSaleResponseConverter : JsonConverter<WebEcrPreloadedSaleResponse>
    {
        /// <summary>
        /// Loads the whole object first so keys can be probed in any order and under several names.
        /// JObject key lookup is case-sensitive, which is why both "id" and "Id" are tried.
        /// </summary>
        public override WebEcrPreloadedSaleResponse ReadJson(JsonReader reader, Type objectType, WebEcrPreloadedSaleResponse existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var jo = JObject.Load(reader);
            var item = new WebEcrPreloadedSaleResponse();
            item.Id = jo["id"]?.ToString() ?? jo["Id"]?.ToString();
            // Each present key is cast directly, and an absent key leaves the default; for
            // example, an object without TipAmount yields TipAmount 0.
            item.Status = jo["Status"] != null ? (int)jo["Status"] : 0;
            item.Result = jo["Result"] != null ? (int)jo["Result"] : 0;
            item.TxnType = jo["TxnType"] != null ? (int)jo["TxnType"] : 0;
            item.Void = jo["Void"] != null ? (bool)jo["Void"] : false;
            item.Amount = jo["Amount"] != null ? (int)jo["Amount"] : 0;
            item.TipAmount = jo["TipAmount"] != null ? (int)jo["TipAmount"] : 0;
            item.CurrencyCode = jo["CurrencyCode"] != null ? (int)jo["CurrencyCode"] : 0;
            // Installments is preferred over Instalments when both are present, and neither key
            // gives 0.
            item.Instalments = jo["Installments"] != null ? (int)jo["Installments"] : (jo["Instalments"] != null ? (int)jo["Instalments"] : 0);
            item.CustomerReference = jo["CustomerReference"]?.ToString();
            item.Terminal = jo["Terminal"]?.ToString();
            item.CustomerEmail = jo["CustomerEmail"]?.ToString();
            item.CustomerPhone = jo["CustomerPhone"]?.ToString();
            item.TransactionId = jo["TransactionId"]?.ToString();
            // CreatedAt takes precedence over Timestamp when both keys exist.
            item.Timestamp = jo["CreatedAt"]?.ToString() ?? jo["Timestamp"]?.ToString();

            var tokenTransaction = jo["Transaction"];
            if (tokenTransaction != null && tokenTransaction.Type == JTokenType.Object)
            {
                var ts = (JObject)tokenTransaction;
                // ExactTransactionId falls back to the outer TransactionId read above, so that
                // assignment must stay before this block. LoyaltyRedemptionAmount is never read
                // here and stays 0.
                var t = new WebEcrPreloadedTransactionSaleResponse
                {
                    Id = ts["Id"]?.ToString(),
                    TxnType = ts["TxnType"] != null ? (int)ts["TxnType"] : 0,
                    Timestamp = ts["Timestamp"]?.ToString(),
                    VoidTimestamp = ts["VoidTimestamp"]?.ToString(),
                    CardPAN = ts["CardPAN"]?.ToString(),
                    Approved = ts["Approved"] != null ? (bool)ts["Approved"] : false,
                    Voided = ts["Voided"] != null ? (bool)ts["Voided"] : false,
                    STAN = ts["STAN"] != null ? (int)ts["STAN"] : 0,
                    BatchNumber = ts["BatchNumber"] != null ? (int)ts["BatchNumber"] : 0,
                    TID = ts["TID"]?.ToString(),
                    MID = ts["MID"]?.ToString(),
                    Amount = ts["Amount"] != null ? (int)ts["Amount"] : 0,
                    TipAmount = ts["TipAmount"] != null ? (int)ts["TipAmount"] : 0,
                    CashbackAmount = ts["CashbackAmount"] != null ? (int)ts["CashbackAmount"] : 0,
                    Instalments = ts["Installments"] != null ? (int)ts["Installments"] : (ts["Instalments"] != null ? (int)ts["Instalments"] : 0),
                    HostResponseCode = ts["HostResponseCode"]?.ToString(),
                    RRN = ts["RRN"]?.ToString(),
                    AuthCode = ts["AuthCode"]?.ToString(),
                    OriginalRRN = ts["OriginalRRN"]?.ToString(),
                    OriginalAuthCode = ts["OriginalAuthCode"]?.ToString(),
                    CurrencyCode = ts["CurrencyCode"] != null ? (int)ts["CurrencyCode"] : 0,
                    CustomerReference = ts["CustomerReference"]?.ToString(),
                    ExactTransactionId = ts["ExactTransactionId"]?.ToString() ?? item.TransactionId,
                };
                // Acquirer is read only when it is a JSON integer; a string or missing value
                // leaves 0.
                if (ts["Acquirer"] != null && ts["Acquirer"].Type == JTokenType.Integer)
                    t.Acquirer = (int)ts["Acquirer"];

                // Transaction keeps only the nested Id, while the full record goes into a one-item
                // list with TransactionCount 1.
                item.Transaction = t.Id;
                item.TransactionList = new WebEcrPreloadedTransactionList
                {
                    TransactionCount = 1,
                    Transaction = new List<WebEcrPreloadedTransactionSaleResponse> { t }
                };
            }
            else if (tokenTransaction != null && tokenTransaction.Type == JTokenType.String)
            {
                // A bare string is taken as the transaction id and TransactionList stays null. A
                // null, an array or any other token type leaves both unset.
                item.Transaction = tokenTransaction.ToString();
            }

            return item;
        }

        public override void WriteJson(JsonWriter writer, WebEcrPreloadedSaleResponse value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
