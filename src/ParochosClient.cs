/*
 * Wraps the provider's JSON API over HttpWebRequest. An instance holds one token and every
 * instance call goes through Api and then Call, so each request gets the current url1 and bearer
 * JWT, with ValidToken refreshing or logging in first when the token is missing or about to lapse.
 * Send and Get return a transmission status, and SendAndWait keeps polling Get while that status
 * says in progress. A separate static SubmitPayment posts one card payment with a caller-supplied
 * url1 and token, and reports failure through a bool and an error string instead of exceptions.
 * The remaining types are the token and the JSON shapes of requests and answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using IxviRo.EftPos;
using IxviRo.Parochos;

namespace IxviRo
{
    /// <summary>
    /// Sends completed card-terminal payments for an invoice that has already been issued to the
    /// provider endpoint given by url1. An instance, built from the ICG config, talks to the
    /// provider's API at the token's url1: invoices, their status, card payments, open tables.
    /// </summary>
    public class ParochosClient
    {
        /// <summary>
        /// Used only by Call for request bodies, so typed requests go out with camelCase names,
        /// e.g. ExternalSystemId becomes externalSystemId and PaymentInfo becomes paymentInfo; the
        /// anonymous bodies are already lower-case.
        /// </summary>
        private static readonly JsonSerializerSettings Camel = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };

        /// <summary>
        /// Supplies the account URL, subscription key and credentials, read only when ValidToken
        /// has to refresh or log in.
        /// </summary>
        private readonly IcgGreciaConfig _config;
        /// <summary>
        /// The token every instance call uses; UseToken and ValidToken both replace it, and it
        /// stays null until one of them runs.
        /// </summary>
        private ParochosToken _token;

        public ParochosClient(IcgGreciaConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Takes the token ICG keeps in TOKENSGRECIA (may be null); the one that expires later is
        /// kept, so a token this client obtained itself is not dropped for an older one.
        /// </summary>
        public void UseToken(ParochosToken token)
        {
            // A null _token is always replaced, even by a null argument, while a null argument
            // never replaces an existing token. Example: if the held token expires at T and the
            // passed one at T minus ten minutes, the held one is kept.
            if (_token == null || (token != null && token.JwtExpiresUtc > _token.JwtExpiresUtc)) _token = token;
        }

        public ParochosTransmissionResponse Get(string externalSystemId)
        {
            // A non-null anonymous body makes Call issue a POST with {"externalSystemId": ...},
            // even though this only reads the status.
            return Transmission(Api("api/get", new { externalSystemId }));
        }

        /// <summary>Polls the provider until the document is no longer in progress, the time is up or
        /// ct is cancelled; returns the last answer.</summary>
        public ParochosTransmissionResponse WaitForCompletion(ParochosTransmissionResponse current, string externalSystemId,
            CancellationToken ct, int timeoutMs = 30000, int pollMs = 500)
        {
            // The deadline is fixed once, and a Get already running when it passes still finishes,
            // so the method can overrun timeoutMs by the length of that last request.
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (current.IsInProgress && DateTime.UtcNow < until)
            {
                // WaitOne returns true only when ct is signalled, so a cancel cuts the pause short
                // and ThrowIfCancellationRequested throws OperationCanceledException; otherwise it
                // sleeps pollMs. With the defaults that allows about 60 polls before the 30 s
                // deadline.
                if (ct.WaitHandle.WaitOne(pollMs)) ct.ThrowIfCancellationRequested();
                current = Get(externalSystemId);
            }
            // An answer still in progress after the deadline is returned as is, so callers must
            // check IsInProgress themselves rather than expect an exception.
            return current;
        }

        public ParochosTransmissionResponse SendAndWait(JObject request, string externalSystemId, CancellationToken ct)
        {
            // The JObject is serialized with its own property names; the camelCase resolver does
            // not rename a JObject's keys.
            var response = Transmission(Api("api/send", request));
            // Only a status-0 answer starts polling; completed and failed answers return at once.
            return response.IsInProgress ? WaitForCompletion(response, externalSystemId, ct) : response;
        }

        public ParochosListDetailsResponse ListDetails(ParochosListDetailsRequest request)
        {
            return JsonConvert.DeserializeObject<ParochosListDetailsResponse>(Api("api/ListDetails", request));
        }

        public ParochosPaymentsResponse GetPayments(string externalSystemId)
        {
            // The id is escaped into the path, and the null body makes Call issue a GET.
            return JsonConvert.DeserializeObject<ParochosPaymentsResponse>(Api("api/GetPayments/" + Uri.EscapeDataString(externalSystemId), null));
        }

        public ParochosSubmitPaymentResponse SubmitPayment(ParochosSubmitPaymentRequest request)
        {
            var raw = Api("api/SubmitPayment", request);
            // RawResponse carries JsonIgnore, so the deserializer leaves it empty and the exact
            // answer text is attached afterwards for callers to log or store.
            var response = JsonConvert.DeserializeObject<ParochosSubmitPaymentResponse>(raw);
            response.RawResponse = raw;
            return response;
        }

        private static ParochosTransmissionResponse Transmission(string raw)
        {
            // Shared by send and get; as in SubmitPayment, the raw text is set after parsing
            // because JsonIgnore keeps the deserializer from filling it.
            var response = JsonConvert.DeserializeObject<ParochosTransmissionResponse>(raw);
            response.RawResponse = raw;
            return response;
        }

        /// <summary>POST with a body, GET without, to url1 with the bearer token.</summary>
        private string Api(string path, object body)
        {
            var token = ValidToken();
            // Trimming slashes before adding one means a url1 with or without a trailing slash
            // yields exactly one slash before the path.
            return Call(token.ApiUrl.TrimEnd('/') + "/" + path, body, token.Jwt);
        }

        /// <summary>
        /// A missing or expiring token is refreshed while its refresh token lasts, otherwise the
        /// client logs in with the config's account.
        /// </summary>
        private ParochosToken ValidToken()
        {
            // A token counts as usable only with a JWT, an API address and more than one minute
            // left, so a request is not sent with a JWT that lapses on the way.
            if (_token != null && !string.IsNullOrWhiteSpace(_token.Jwt) && !string.IsNullOrWhiteSpace(_token.ApiUrl)
                && _token.JwtExpiresUtc > DateTime.UtcNow.AddMinutes(1))
                return _token;

            // A null AccountUrl becomes just "/", and any trailing slashes collapse to one before
            // the endpoint path is appended.
            var account = (_config.AccountUrl ?? string.Empty).TrimEnd('/') + "/";
            ParochosLoginResponse login = null;
            // Refresh also requires a known API address, because the new token inherits it when
            // the answer has no url1.
            if (_token != null && !string.IsNullOrWhiteSpace(_token.RefreshToken) && !string.IsNullOrWhiteSpace(_token.ApiUrl)
                && _token.RefreshExpiresUtc > DateTime.UtcNow)
            {
                // A transport failure here is only logged: login stays null and the code falls
                // through to a full login. Other exceptions, such as a JSON parse error,
                // propagate.
                try { login = JsonConvert.DeserializeObject<ParochosLoginResponse>(Call(account + "api/token/refresh", new { token = _token.Jwt, refreshToken = _token.RefreshToken }, null)); }
                catch (ParochosTransportException ex) { Logger.Debug("Parochos: αποτυχία ανανέωσης token: " + ex.Message); }
            }
            // The login call is not wrapped, so its ParochosTransportException reaches whoever
            // called the API method that needed the token.
            if (login == null)
                login = JsonConvert.DeserializeObject<ParochosLoginResponse>(Call(account + "api/account/loginToSubscription",
                    new { subscriptionKey = _config.SubscriptionKey, email = _config.ApiUser, password = _config.ApiPassword }, null));

            // Expiries are converted with ToUniversalTime so the checks above can compare them
            // with DateTime.UtcNow; IssuedByUs marks the token as one this client obtained.
            _token = new ParochosToken
            {
                Jwt = login.jwt,
                JwtExpiresUtc = login.jwtExpiration.ToUniversalTime(),
                RefreshToken = login.jwtRefreshToken,
                RefreshExpiresUtc = login.jwtRefreshTokenExpiration.ToUniversalTime(),
                // The refresh answer has no url1: the API address stays the one already known.
                ApiUrl = string.IsNullOrWhiteSpace(login.url1) ? _token.ApiUrl : login.url1,
                IssuedByUs = true
            };
            return _token;
        }

        /// <summary>Any failure to get a successful answer (no connection, HTTP error) is a
        /// ParochosTransportException carrying the provider's error body.</summary>
        private static string Call(string url, object body, string jwt)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // A null body selects GET and writes no request stream; any non-null body, even an
            // empty object, makes a POST.
            request.Method = body == null ? "GET" : "POST";
            request.Accept = "application/json";
            // The 60 s limit applies to each exchange; when it runs out HttpWebRequest throws a
            // WebException, which is converted below.
            request.Timeout = 60000;
            // Login and refresh pass a null jwt, so those requests carry no Authorization header.
            if (jwt != null) request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + jwt);
            try
            {
                if (body != null)
                {
                    request.ContentType = "application/json";
                    var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, Camel));
                    using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                }
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException ex)
            {
                var detail = ex.Message;
                // With an HTTP error answer the detail becomes, for example, "HTTP 401 " plus the
                // error body; without a response only the WebException message is kept. The URL is
                // always prefixed. Exceptions other than WebException are not converted.
                if (ex.Response is HttpWebResponse error)
                    using (var reader = new StreamReader(error.GetResponseStream()))
                        detail = "HTTP " + (int)error.StatusCode + " " + reader.ReadToEnd();
                throw new ParochosTransportException(url + ": " + detail);
            }
        }

        /// <summary>
        /// Works without any instance state: no stored token, refresh or login is involved. Returns
        /// true only when the provider's answer has status 1; an HTTP error returns false with the
        /// error body, or the exception message when there is no response, in errorMessage.
        /// </summary>
        public static bool SubmitPayment(string url1, string accessToken, PreloadedPaymentCandidate candidate, SaleResponse saleResponse, out string errorMessage)
        {
            errorMessage = null;

            var payload = new
            {
                branchId = candidate.ExternalSystemId,
                mark = candidate.Mark,
                payments = new[]
                {
                    new
                    {
                        // One payment entry per call; value2 is tipAmount divided by 100, e.g. 150
                        // gives 1.50.
                        typePayment = InvoicePayloadBuilder.AadePos,
                        value = candidate.Amount,
                        value2 = Convert.ToDecimal(saleResponse.tipAmount) / 100m,
                        transactionId = saleResponse.aadeTransactionId,
                        posSignature = candidate.ProvidersSignature,
                        terminalId = candidate.TerminalIdPadded
                    }
                }
            };

            // url1 is joined without a separator, so it must already end with a slash.
            var request = (HttpWebRequest)WebRequest.Create(url1 + "api/submitPayment");
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Headers.Add("X-Version", "3.0");

            // Serialized without the camelCase resolver; the anonymous property names are already
            // the wire names.
            var body = JsonConvert.SerializeObject(payload);
            var bodyBytes = Encoding.UTF8.GetBytes(body);

            using (var stream = request.GetRequestStream())
            {
                stream.Write(bodyBytes, 0, bodyBytes.Length);
            }

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var responseBody = reader.ReadToEnd();

                    dynamic result = JsonConvert.DeserializeObject(responseBody);
                    // Any other status returns false with errorMessage left null; a body without a
                    // numeric status makes the cast throw instead of returning false.
                    return (int)result.status == 1;
                }
            }
            catch (WebException ex)
            {
                var errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse != null)
                {
                    using (var reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        errorMessage = reader.ReadToEnd();
                    }
                }
                else
                {
                    errorMessage = ex.Message;
                }
                return false;
            }
        }
    }

    /// <summary>
    /// Thrown by Call for each failed HTTP exchange; ValidToken catches it only around the refresh
    /// attempt.
    /// </summary>
    public class ParochosTransportException : Exception
    {
        public ParochosTransportException(string message) : base(message) { }
    }

    /// <summary>The API token: JWT, refresh token and the API address (url1) the login gave.</summary>
    public class ParochosToken
    {
        public string Jwt { get; set; }
        /// <summary>
        /// Compared by UseToken and ValidToken; ValidToken stores it converted to UTC.
        /// </summary>
        public DateTime JwtExpiresUtc { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// Once this passes, ValidToken skips the refresh and logs in again.
        /// </summary>
        public DateTime RefreshExpiresUtc { get; set; }
        public string ApiUrl { get; set; }
        /// <summary>False for ICG's token read from TOKENSGRECIA.</summary>
        public bool IssuedByUs { get; set; }
    }

    public class ParochosSigning
    {
        public string Uid { get; set; }
        /// <summary>
        /// Nullable, so an answer without a mark reads as null.
        /// </summary>
        public long? Mark { get; set; }
        public string AuthenticationCode { get; set; }
        public string QrCode { get; set; }
    }

    /// <summary>Answer of send and get: status 0 in progress, 1 completed, 2 failed.</summary>
    public class ParochosTransmissionResponse
    {
        /// <summary>
        /// 0 keeps WaitForCompletion polling; any other value ends it.
        /// </summary>
        public int Status { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorCategory { get; set; }
        public string ErrorMessage { get; set; }
        public ParochosSigning Signing { get; set; }
        [JsonIgnore]
        public string RawResponse { get; set; }

        public bool IsInProgress { get { return Status == 0; } }
        public bool IsCompleted { get { return Status == 1; } }

        public string FormatError()
        {
            // A blank ErrorCode gives just the message; code "E12" with message "bad" gives "[E12]
            // bad".
            return (string.IsNullOrWhiteSpace(ErrorCode) ? string.Empty : "[" + ErrorCode + "] ") + ErrorMessage;
        }
    }

    /// <summary>A card payment the provider holds for a document.</summary>
    public class ParochosPayment
    {
        public string Signature { get; set; }
        public string TransactionId { get; set; }
        public decimal Amount { get; set; }
        public decimal? TipAmount { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// Same convention as the transmission status: only 1 counts as completed.
        /// </summary>
        public bool IsCompleted { get { return Status == 1; } }
    }

    public class ParochosPaymentsResponse
    {
        public List<ParochosPayment> Payments { get; set; }
    }

    public class ParochosListDetailsRequest
    {
        public string CompanyBranchCode { get; set; }
        public int RefNumber { get; set; }
        public string PointOfService { get; set; }
        public int Filter { get; set; }
    }

    public class ParochosListDetailsResponse
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public List<ParochosPointOfService> Data { get; set; }

        public string FormatError() { return ErrorMessage; }
    }

    /// <summary>An open table at the provider and the order forms on it.</summary>
    public class ParochosPointOfService
    {
        public string PointOfService { get; set; }
        /// <summary>
        /// Initialized so a point of service whose answer omits details holds an empty list instead
        /// of null.
        /// </summary>
        public List<ParochosPointOfServiceDetail> Details { get; set; } = new List<ParochosPointOfServiceDetail>();
    }

    public class ParochosPointOfServiceDetail
    {
        public string ExternalSystemId { get; set; }
    }

    public class ParochosSubmitPaymentRequest
    {
        public string ExternalSystemId { get; set; }
        public long Mark { get; set; }
        /// <summary>
        /// Get-only and pre-created: callers add entries to it, and Json.NET fills the existing
        /// list when reading. With the camelCase resolver it is sent as paymentInfo.
        /// </summary>
        public List<ParochosSubmitPaymentInfo> PaymentInfo { get; } = new List<ParochosSubmitPaymentInfo>();
    }

    public class ParochosSubmitPaymentInfo
    {
        public int Type { get; set; }
        public decimal Amount { get; set; }
        public decimal TipAmount { get; set; }
        public string TransactionId { get; set; }
        public string Signature { get; set; }
        public string TerminalId { get; set; }
    }

    public class ParochosSubmitPaymentResponse
    {
        public int Status { get; set; }
        [JsonIgnore]
        public string RawResponse { get; set; }
    }
}
