/*
 * Wraps a paged list of WebEcrPreloadedSaleResponse items together with count, next and previous.
 */
using System.Collections.Generic;

namespace IxviRo.EftPos.WebEcr
{
    public class WebEcrPreloadedResponse
    {
        public int count { get; set; }
        public string next { get; set; }
        public string previous { get; set; }
        public List<WebEcrPreloadedSaleResponse> results { get; set; }
    }
}
