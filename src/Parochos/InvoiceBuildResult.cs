/*
 * Holds a built request with its errors and notes; CanSend is true only when a request exists and
 * no errors were recorded.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IxviRo.Parochos
{
    public class InvoiceBuildResult
    {
        public JObject Request { get; set; }

        public bool CanSend
        {
            get { return Request != null && Errors.Count == 0; }
        }

        public List<string> Errors { get; } = new List<string>();

        public List<string> Notes { get; } = new List<string>();
    }
}
