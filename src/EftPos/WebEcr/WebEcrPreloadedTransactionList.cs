/*
 * Holds a transaction count and list; the converter fills it with exactly one entry.
 */
using System.Collections.Generic;

namespace IxviRo.EftPos.WebEcr
{
    public class WebEcrPreloadedTransactionList
    {
        public int TransactionCount { get; set; }
        public List<WebEcrPreloadedTransactionSaleResponse> Transaction { get; set; }
    }
}
