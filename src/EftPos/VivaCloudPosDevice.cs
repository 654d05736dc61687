using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxviRo.EftPos
{
    /// <summary>
    /// Drives a Viva terminal through Viva's Cloud Terminal API: a token from the accounts server for
    /// the row's POS API credentials (OAuth client credentials), a sale or refund request naming the
    /// row's terminal and the request's session id, then that session read until the terminal has
    /// finished with it. The row's BaseUrl, when set, replaces both the accounts and the API address.
    /// </summary>
    public class VivaCloudPosDevice : EftPosDevice
    {
        /// <summary>
        /// Upper bound for the whole cardholder interaction, as for the TCP terminals.
        /// </summary>
        internal static readonly TimeSpan ResultTimeout = TimeSpan.FromSeconds(180);

        public VivaCloudPosDevice(EftPosSettings EftPosSettings, bool IsDemo) : base(EftPosSettings, IsDemo) { }

        private string Address(string live, string demo)
        {
            return !string.IsNullOrEmpty(EftPosSettings.BaseUrl) ? EftPosSettings.BaseUrl.TrimEnd('/') : IsDemo ? demo : live;
        }

        public override void Initialize() { }

        /// <summary>
        /// Only valid credentials get a token, so getting one checks the row; wrong ones throw.
        /// </summary>
        public override bool CheckHealth(string Message)
        {
            return !string.IsNullOrEmpty(GetToken());
        }

        public override SaleResponse Sale(SaleRequest Request) => Sale(Request, CancellationToken.None);

        public override SaleResponse Refund(SaleRequest Request) => Refund(Request, CancellationToken.None);

        public override SaleResponse Sale(SaleRequest request, CancellationToken ct)
        {
            return Run("transactions:sale", Body(request), request, ct);
        }

        /// <summary>
        /// A referenced refund: the sale's session id went back to the POS as its refund reference.
        /// </summary>
        public override SaleResponse Refund(SaleRequest request, CancellationToken ct)
        {
            var body = Body(request);
            body["parentSessionId"] = request.refundReference;
            return Run("transactions:refund", body, request, ct);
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
        /// The session is answered with 200 once the terminal has finished; until then it is polled.
        /// </summary>
        private SaleResponse Run(string action, JObject body, SaleRequest request, CancellationToken ct)
        {
            body["terminalId"] = EftPosSettings.TerminalId;
            body["cashRegisterId"] = request.ecrNo;
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GetToken());
                var api = Address("https://api.vivapayments.com", "https://demo-api.vivapayments.com") + "/ecr/v1/";
                Logger.Debug("VivaCloudPosDevice " + action + ": " + body.ToString(Formatting.None));
                Send(http.PostAsync(api + action, Json(body)));
                var deadline = DateTime.Now + ResultTimeout;
                while (true)
                {
                    var reply = http.GetAsync(api + "sessions/" + request.sessionNo).GetAwaiter().GetResult();
                    if (reply.StatusCode == HttpStatusCode.OK)
                    {
                        var session = JObject.Parse(reply.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                        Logger.Debug("VivaCloudPosDevice session: " + session.ToString(Formatting.None));
                        return ToSaleResponse(session, (bool)session["success"], request.sessionNo);
                    }
                    Wait(deadline, ct);
                }
            }
        }

        private string GetToken()
        {
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(EftPosSettings.VivaClientId + ":" + EftPosSettings.VivaClientSecret)));
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "grant_type", "client_credentials" } });
                var url = Address("https://accounts.vivapayments.com", "https://demo-accounts.vivapayments.com") + "/connect/token";
                return (string)JObject.Parse(Send(http.PostAsync(url, form)))["access_token"];
            }
        }

        /// <summary>
        /// The fields both Viva interfaces share: amounts in cents (a refund's amount comes negative),
        /// and the AADE provider data, whose clear text is the signed text itself.
        /// </summary>
        internal static JObject Body(SaleRequest request)
        {
            return new JObject
            {
                ["sessionId"] = request.sessionNo,
                ["amount"] = Math.Abs(long.Parse(request.amount)),
                ["tipAmount"] = int.Parse(request.tipAmount.Replace(".", "").Replace(",", "")),
                ["currencyCode"] = request.currency,
                ["aadeProviderId"] = int.Parse(request.vivaProviderId),
                ["aadeProviderSignatureData"] = request.providerClearText,
                ["aadeProviderSignature"] = request.aadeSignaturProvider
            };
        }

        internal static StringContent Json(JObject body)
        {
            return new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Returns the reply's text; an HTTP error throws with its status and text as the reason.
        /// </summary>
        internal static string Send(Task<HttpResponseMessage> call)
        {
            var reply = call.GetAwaiter().GetResult();
            var text = reply.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!reply.IsSuccessStatusCode)
            {
                throw new Exception("Viva: " + (int)reply.StatusCode + " " + text);
            }
            return text;
        }

        internal static void Wait(DateTime deadline, CancellationToken ct)
        {
            if (DateTime.Now > deadline)
            {
                throw new TimeoutException("Viva: the terminal gave no result in time.");
            }
            ct.WaitHandle.WaitOne(1000);
            ct.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// A session's result as CreateICGResponse reads it: "00" approved, otherwise Viva's event id;
        /// procCode holds the message. Viva returns no receipt text, so the customer's lines in bankId
        /// are made from the card data of the result.
        /// </summary>
        internal static SaleResponse ToSaleResponse(JToken result, bool success, string refundReference)
        {
            return new SaleResponse
            {
                sessionNo = (string)result["sessionId"],
                status = success ? "00" : (string)result["eventId"],
                procCode = (string)result["message"],
                message = (string)result["message"],
                aadeTransactionId = (string)result["aadeTransactionId"],
                RRN = (string)result["retrievalReferenceNumber"],
                STAN = (string)result["referenceNumber"],
                authCode = (string)result["authorizationId"],
                TID = (string)result["tid"],
                PAN = (string)result["primaryAccountNumberMasked"],
                cardType = (string)result["applicationLabel"],
                amount = (string)result["amount"],
                tipAmount = (int?)result["tipAmount"] ?? 0,
                refundReference = refundReference,
                bankId = success ? $"{result["applicationLabel"]} {result["primaryAccountNumberMasked"]}\r\nTID {result["tid"]} AUTH {result["authorizationId"]} RRN {result["retrievalReferenceNumber"]}" : null
            };
        }
    }
}
