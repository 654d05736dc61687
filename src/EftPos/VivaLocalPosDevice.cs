using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxviRo.EftPos
{
    /// <summary>
    /// Drives a Viva terminal through Viva's Local Terminal API, on the terminal's own address in
    /// the shop's network (the row's IpAddress:Port, or its BaseUrl when set), without
    /// authentication: a sale or refund request answered PROCESSING, then the session read until its
    /// state is final. Amounts, AADE data and the result's fields are those of the Cloud API.
    /// </summary>
    public class VivaLocalPosDevice : EftPosDevice
    {
        public VivaLocalPosDevice(EftPosSettings EftPosSettings, bool IsDemo) : base(EftPosSettings, IsDemo) { }

        private string Terminal => !string.IsNullOrEmpty(EftPosSettings.BaseUrl)
            ? EftPosSettings.BaseUrl.TrimEnd('/')
            : $"http://{EftPosSettings.IpAddress}:{EftPosSettings.Port}";

        public override void Initialize() { }

        /// <summary>
        /// Any answer of the terminal's API counts, even "session not found" for a made-up session.
        /// </summary>
        public override bool CheckHealth(string Message)
        {
            using (var http = new HttpClient())
            {
                return http.GetAsync(Terminal + "/pos/v1/sessions/" + Guid.NewGuid()).GetAwaiter().GetResult() != null;
            }
        }

        public override SaleResponse Sale(SaleRequest Request) => Sale(Request, CancellationToken.None);

        public override SaleResponse Refund(SaleRequest Request) => Refund(Request, CancellationToken.None);

        public override SaleResponse Sale(SaleRequest request, CancellationToken ct)
        {
            return Run("sale", VivaCloudPosDevice.Body(request), request, ct);
        }

        /// <summary>
        /// A referenced refund: the sale's transaction id went back to the POS as its refund reference.
        /// </summary>
        public override SaleResponse Refund(SaleRequest request, CancellationToken ct)
        {
            var body = VivaCloudPosDevice.Body(request);
            body["transactionId"] = request.refundReference;
            return Run("refund", body, request, ct);
        }

        public override bool RedeemApiKey()
        {
            return false;
        }

        public override List<WebEcr.WebEcrTerminal> GetTerminals()
        {
            return new List<WebEcr.WebEcrTerminal>();
        }

        public override SaleResponse GetPreloaded(string Reference)
        {
            throw new NotSupportedException("Viva: preloaded payments are not read back.");
        }

        /// <summary>
        /// Any state but PROCESSING is final; one without a result (busy, session not found, server
        /// error) throws with the state as the reason.
        /// </summary>
        private SaleResponse Run(string action, JObject body, SaleRequest request, CancellationToken ct)
        {
            using (var http = new HttpClient())
            {
                Logger.Debug("VivaLocalPosDevice " + action + ": " + body.ToString(Formatting.None));
                var session = JObject.Parse(VivaCloudPosDevice.Send(http.PostAsync(Terminal + "/pos/v1/" + action, VivaCloudPosDevice.Json(body))));
                var deadline = DateTime.Now + VivaCloudPosDevice.ResultTimeout;
                while ((string)session["state"] == "PROCESSING")
                {
                    VivaCloudPosDevice.Wait(deadline, ct);
                    session = JObject.Parse(VivaCloudPosDevice.Send(http.GetAsync(Terminal + "/pos/v1/sessions/" + request.sessionNo)));
                }
                Logger.Debug("VivaLocalPosDevice session: " + session.ToString(Formatting.None));
                var result = session["payloadData"]?["saleResponse"];
                if (result == null)
                {
                    throw new Exception("Viva: " + session["state"]);
                }
                result["sessionId"] = session["sessionId"];
                return VivaCloudPosDevice.ToSaleResponse(result, (bool)result["isSuccess"], (string)result["transactionId"]);
            }
        }
    }
}
