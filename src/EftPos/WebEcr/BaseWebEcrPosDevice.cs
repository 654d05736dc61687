/*
 * Talks to a web ECR card-terminal service over HTTP and turns its replies into SaleResponse
 * objects for the POS code. Login() gets a bearer token, and RedeemApiKey exchanges an
 * authentication code for an API key; both are stored on EftPosSettings together with the chosen
 * terminal, so every later request reads them from there. Most request methods first call
 * RedeemApiKey, which runs Initialize, so a valid login exists before the request goes out. On a
 * 401 or 403 they force one re-login and repeat themselves once. Transactions run either as one
 * blocking txninit call raced against a timeout, or through HttpClient as a POST followed by
 * polling the created intent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxviRo.EftPos.WebEcr
{
    /// <summary>
    /// Holds no transaction state of its own apart from the lazily built HttpClient. The token, API
    /// key and terminal are read from and written to EftPosSettings, so whatever else holds that
    /// settings object sees what this class obtains.
    /// </summary>
    public abstract class BaseWebEcrPosDevice : EftPosDevice
    {
        /// <summary>
        /// url is the base used when EftPosSettings.BaseUrl is null or empty; username and password
        /// form the body of the token request in Login. Nothing in this class assigns these three,
        /// so a subclass must set them before the first request.
        /// </summary>
        protected string url;
        protected string username;
        protected string password;
        /// <summary>
        /// Built on first use by EnsureHttpClient and used only by the async intent methods; every
        /// other request here goes through HttpWebRequest.
        /// </summary>
        private System.Net.Http.HttpClient _httpClient;

        /// <summary>
        /// Whether endpoint paths are prefixed with v2.2.
        /// </summary>
        protected bool UseV21Endpoints = true;
        /// <summary>
        /// Whether to append a trailing slash to endpoint paths.
        /// </summary>
        protected bool AppendSlash = true;

        /// <summary>
        /// Only forwards to the base constructor; url, username and password are left for the
        /// subclass to fill in.
        /// </summary>
        public BaseWebEcrPosDevice(EftPosSettings EftPosSettings, bool IsDemo)
            : base(EftPosSettings, IsDemo)
        {
        }

        /// <summary>
        /// With the prefix on, "terminal" becomes "v2.2/terminal" before BuildInternal adds the
        /// base address and the optional trailing slash.
        /// </summary>
        protected virtual string BuildUrl(string endpoint)
        {
            var v21Prefix = UseV21Endpoints ? $"v2.2/" : "";
            return BuildInternal(v21Prefix + endpoint);
        }

        /// <summary>
        /// Skips the version prefix; Login uses it so the token endpoint sits directly under the
        /// base address.
        /// </summary>
        protected virtual string BuildRawUrl(string endpoint)
        {
            return BuildInternal(endpoint);
        }

        /// <summary>
        /// The row's BaseUrl when set, else the bank's host the device's constructor names.
        /// </summary>
        private string BaseUrl => string.IsNullOrEmpty(EftPosSettings.BaseUrl) ? url : EftPosSettings.BaseUrl;

        /// <summary>
        /// Worked example with a base of h/api, the prefix on and AppendSlash on:
        /// "v2.2/transactionintent?CustomerReference=7" splits into path "v2.2/transactionintent"
        /// and query "?CustomerReference=7", and the result is
        /// "h/api/v2.2/transactionintent/?CustomerReference=7".
        /// </summary>
        private string BuildInternal(string endpoint)
        {
            var baseUrl = BaseUrl.EndsWith("/") ? BaseUrl : BaseUrl + "/";

            // Separate query string (if any) before appending slash
            var queryIndex = endpoint.IndexOf('?');
            // The split happens at the first '?', so everything after it, including any later '?',
            // stays in the query part untouched.
            var path = queryIndex >= 0 ? endpoint.Substring(0, queryIndex) : endpoint;
            var query = queryIndex >= 0 ? endpoint.Substring(queryIndex) : "";

            // The slash is added to the path only, so it lands before the query string and never
            // after it.
            if (AppendSlash && !path.EndsWith("/"))
                path += "/";

            return baseUrl + path + query;
        }

        public override void Initialize()
        {
            // Sets TLS 1.2 for every ServicePointManager connection in the process, before the
            // login request below is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // A cached login that has not expired is reused, so repeated calls cost no network
            // round trip; only a missing or expired token triggers Login.
            if (EftPosSettings.WebEcrLoginResponse == null || EftPosSettings.WebEcrLoginResponse.isAccessExpired())
            {
                EftPosSettings.WebEcrLoginResponse = Login();
            }
        }

        /// <summary>
        /// Posts the username and password as JSON to the unprefixed token endpoint and returns the
        /// parsed body. The caller stores the result on EftPosSettings.
        /// </summary>
        protected virtual WebEcrLoginResponse Login()
        {
            var request = (HttpWebRequest)WebRequest.Create(BuildRawUrl("token"));
            request.Method = "POST";
            request.Accept = "application/json";
            request.ContentType = "application/json";
            request.UserAgent = "Selvatro";

            var loginRequest = new WebEcrLoginRequest
            {
                username = username,
                password = password
            };

            var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(loginRequest));
            using (var stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            // GetResponse throws WebException for error statuses, and this method does not catch
            // it, so a rejected login reaches the caller as that exception.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();

                // This check only sees statuses that GetResponse did not throw for; any other
                // successful code, such as 201 or 204, is turned into an exception here.
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new Exception($"Failed to get access token: {responseString}");

                // The body is not checked further, so a body of "null" yields a null login, which
                // a later read of the access field will dereference.
                return JsonConvert.DeserializeObject<WebEcrLoginResponse>(responseString);
            }
        }

        /// <summary>
        /// True only for 401 and 403; a null status, meaning no HTTP response at all, counts as no
        /// auth error.
        /// </summary>
        private static bool IsAuthError(HttpStatusCode? statusCode)
            => statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.Forbidden;

        /// <summary>
        /// A WebException with no HttpWebResponse, such as a connection failure, gives a null
        /// status and therefore false.
        /// </summary>
        private static bool IsAuthError(WebException ex)
            => IsAuthError((ex.Response as HttpWebResponse)?.StatusCode);

        /// <summary>
        /// Αντικειμενικό login — προσπερνάει isAccessExpired() ώστε να γίνει αληθινό re-login ακόμα
        /// κι αν οι τοπικές ημερομηνίες αποσυγχρονιστούν από τον server.
        /// </summary>
        private void ForceReLogin()
        {
            Logger.Debug("WebEcr: Λήψη 401/403 από τον server. Εξαναγκασμός re-login.");
            // Replaces the shared login on the settings, so the retried request and every later
            // one carry the new access token.
            EftPosSettings.WebEcrLoginResponse = Login();
        }

        /// <summary>
        /// Public entry point that allows one auth retry.
        /// </summary>
        public override bool RedeemApiKey()
        {
            return RedeemApiKey(false);
        }

        /// <summary>
        /// Returns true or throws. The redeem call is made only when no API key is stored yet and
        /// an authentication code is present; otherwise nothing is sent.
        /// </summary>
        private bool RedeemApiKey(bool isRetry)
        {
            // Ensures a login exists, because the Bearer header below reads the access token from
            // it.
            Initialize();

            if (string.IsNullOrEmpty(EftPosSettings.WebEcrApiKey)
                && !string.IsNullOrEmpty(EftPosSettings.WebEcrAuthenticationCode))
            {
                var data = new JObject();
                data["Type"] = "webecr";
                data["Code"] = EftPosSettings.WebEcrAuthenticationCode;

                // Unlike the token call, this goes through BuildUrl and so carries the version
                // prefix.
                var request = (HttpWebRequest)WebRequest.Create(BuildUrl("authorization/redeem"));
                request.Method = "POST";
                request.Headers.Add(HttpRequestHeader.Authorization,
                    "Bearer " + EftPosSettings.WebEcrLoginResponse.access);
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.UserAgent = "Selvatro";

                var content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(content, 0, content.Length);
                }

                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        var responseString = reader.ReadToEnd();
                        var responseData = JsonConvert.DeserializeObject<WebEcrTokenResponse>(responseString);
                        // The returned Id becomes the API key that the terminal, transaction and
                        // intent requests send as X-Api-Key. Because a key is now stored, later
                        // calls skip this block.
                        EftPosSettings.WebEcrApiKey = responseData.Id;
                    }

                    return true;
                }
                catch (WebException ex) when (!isRetry && IsAuthError(ex))
                {
                    // The filter passes only when ex.Response is an HttpWebResponse, so it exists
                    // here; closing it frees its connection before the login and retry open new
                    // ones. The retry runs with isRetry true, so a second 401 or 403 falls to the
                    // next catch and throws.
                    ex.Response.Close();
                    ForceReLogin();
                    return RedeemApiKey(isRetry: true);
                }
                catch (WebException ex)
                {
                    // An HTTP error body becomes the exception text, while a transport failure
                    // with no response uses the exception message instead.
                    var responseMsg = ex.Response != null ? ReadBody(ex.Response) : ex.Message;
                    throw new Exception($"Failed to redeem api key: {responseMsg}");
                }
            }

            // Also reached when there is neither a key nor a code, so true does not prove that a
            // key exists.
            return true;
        }

        public override List<WebEcrTerminal> GetTerminals()
        {
            return GetTerminals(false);
        }

        /// <summary>
        /// Returns the terminals listed by the service; an empty list means the service returned
        /// none.
        /// </summary>
        private List<WebEcrTerminal> GetTerminals(bool isRetry)
        {
            var terminals = new List<WebEcrTerminal>();

            // Goes through the public overload, which runs Initialize and so logs in before the
            // request if needed.
            if (RedeemApiKey())
            {
                var request = (HttpWebRequest)WebRequest.Create(BuildUrl("terminal"));
                request.Method = "GET";
                request.Headers.Add(HttpRequestHeader.Authorization,
                    "Bearer " + EftPosSettings.WebEcrLoginResponse.access);
                request.Headers.Add("X-Api-Key", EftPosSettings.WebEcrApiKey);
                request.UserAgent = "Selvatro";
                request.Accept = "application/json";

                try
                {
                    // ReadBody disposes the response after reading it, which is why it is used
                    // here instead of a using block.
                    var responseString = ReadBody(request.GetResponse());

                    var responseData = JsonConvert.DeserializeObject<WebEcrTerminalsResult>(responseString);
                    // A missing body or a missing results array leaves the list empty instead of
                    // throwing.
                    if (responseData?.results != null)
                        terminals.AddRange(responseData.results);
                }
                catch (WebException ex) when (!isRetry && IsAuthError(ex))
                {
                    ex.Response.Close();
                    ForceReLogin();
                    // A single repeat after a forced re-login; a second auth failure is reported
                    // through the catch below as a thrown Exception.
                    return GetTerminals(isRetry: true);
                }
                catch (WebException ex)
                {
                    var responseMsg = ex.Response != null ? ReadBody(ex.Response) : ex.Message;
                    throw new Exception($"Failed to get terminals: {responseMsg}");
                }
            }

            return terminals;
        }

        // Every provider overrides the two-argument Sale/Refund; callers without a token (the TCP
        // server) reach them through these.
        public override SaleResponse Sale(SaleRequest request) => Sale(request, CancellationToken.None);

        public override SaleResponse Refund(SaleRequest request) => Refund(request, CancellationToken.None);

        /// <summary>
        /// Blocking txninit call that returns a SaleResponse with status "00" for approved, "98"
        /// for a timeout or cancel, "99" for transport, HTTP or parse failures, and otherwise the
        /// service's numeric Result. isBusinessRetry and isAuthRetry each allow at most one
        /// recursive repeat.
        /// </summary>
        protected virtual SaleResponse ExecuteTransaction(WebEcrSaleRequest request, CancellationToken cancellationToken = default, bool isBusinessRetry = false, bool isAuthRetry = false)
        {
            SaleResponse response;
            try
            {
                var json = JsonConvert.SerializeObject(request);
                Logger.Debug("WebEcr Request: " + json);

                // The terminal id comes from EftPosSettings.WebEcrTerminal; if that is null, the
                // NullReferenceException is caught by the outer catch and returned as status "99".
                var httpRequest = (HttpWebRequest)WebRequest.Create(BuildUrl("terminal/" + EftPosSettings.WebEcrTerminal.Id + "/txninit"));
                httpRequest.Method = "POST";
                // This method does not call Initialize or RedeemApiKey, so the login and API key
                // on the settings must already be in place when it is called.
                httpRequest.Headers.Add(HttpRequestHeader.Authorization,
                    "Bearer " + EftPosSettings.WebEcrLoginResponse.access);
                httpRequest.Headers.Add("X-Api-Key", EftPosSettings.WebEcrApiKey);
                httpRequest.ContentType = "application/json";
                httpRequest.Accept = "application/json";
                httpRequest.UserAgent = "Selvatro";

                // Writing the body opens the connection, so a host that cannot be reached fails
                // here, before any timeout logic, and ends in the outer catch as "99".
                using (var connection = new StreamWriter(httpRequest.GetRequestStream()))
                {
                    connection.Write(json);
                }

                string responseString = string.Empty;

                // The wait below decides the timeout, not the request's own 100 seconds.
                httpRequest.Timeout = System.Threading.Timeout.Infinite;
                // Task.Run moves the blocking GetResponse to the thread pool. The token only stops
                // the task from starting if it is already cancelled; it does not interrupt a
                // request that is already in progress.
                var httpResponseTask = Task.Run(() => (HttpWebResponse)httpRequest.GetResponse(), cancellationToken);

                Logger.Debug("Response task started.");

                // request.Timeout is in seconds: 60 gives a 60000 ms wait. A Timeout of 0 makes
                // the delay finish at once, so the call usually ends as a timeout. A negative
                // Timeout gives a negative delay below -1, which Task.Delay rejects, and that
                // lands in the outer catch as "99".
                int timeoutMs = (request.Timeout * 1000);

                // This blocks the calling thread until either the response or the delay finishes;
                // a cancel ends the delay early. If the delay wins, the request is aborted so the
                // pending GetResponse stops holding the connection.
                if (Task.WhenAny(httpResponseTask, Task.Delay(timeoutMs, cancellationToken)).Result != httpResponseTask)
                {
                    httpRequest.Abort();
                    Logger.Debug("WebEcr Response timeout or cancel.");
                    // Both endings return "98"; only the message differs, depending on whether the
                    // token was cancelled.
                    return new SaleResponse
                    {
                        status = "98",
                        procCode = "98",
                        message = cancellationToken.IsCancellationRequested
                            ? "Η συναλλαγή ακυρώθηκε από τον χρήστη."
                            : "Η συναλλαγή δεν ολοκληρώθηκε εντός του καθορισμένου χρονικού ορίου."
                    };
                }

                // The response and a cancel can arrive together; a cancel is not read as a result.
                if (cancellationToken.IsCancellationRequested)
                {
                    // This also covers a token that was cancelled before Task.Run started, because
                    // the task then completes as cancelled and can win WhenAny.
                    httpRequest.Abort();
                    Logger.Debug("WebEcr Response cancelled by user.");
                    return new SaleResponse
                    {
                        status = "98",
                        procCode = "98",
                        message = "Η συναλλαγή ακυρώθηκε από τον χρήστη."
                    };
                }

                try
                {
                    // GetAwaiter().GetResult() rethrows the original WebException rather than an
                    // AggregateException, which is what lets the WebException catch below match.
                    var httpResponse = httpResponseTask.GetAwaiter().GetResult();
                    var statusCode = httpResponse.StatusCode;
                    responseString = ReadBody(httpResponse);
                    Logger.Debug("WebEcr Response: " + responseString);

                    // Error statuses have already thrown by this point, so this only turns non-200
                    // success codes into "99", with the body as the message.
                    if (statusCode != HttpStatusCode.OK)
                    {
                        return new SaleResponse
                        {
                            status = "99",
                            procCode = "99",
                            message = responseString
                        };
                    }

                    // A body of "null" gives a null object, and the property read below then
                    // throws into the generic catch as "99".
                    var webEcrResponse = JsonConvert.DeserializeObject<WebEcrSaleResponse>(responseString);

                    // Approved
                    if (webEcrResponse.Transaction?.Approved ?? false)
                    {
                        // Field values are copied as they are, with numbers turned into strings.
                        // isIris is true only for PaymentType 1, and aadeTransactionId comes from
                        // the top-level TransactionId.
                        response = new SaleResponse
                        {
                            authCode = webEcrResponse.Transaction.AuthCode,
                            TID = webEcrResponse.Transaction.TID,
                            RRN = webEcrResponse.Transaction.RRN,
                            timestamp = webEcrResponse.Transaction.Timestamp,
                            STAN = webEcrResponse.Transaction.STAN.ToString(),
                            bankId = webEcrResponse.Transaction.Acquirer,
                            amount = webEcrResponse.Transaction.Amount.ToString(),
                            cardType = webEcrResponse.Transaction.PosEntryMode.ToString(),
                            PAN = webEcrResponse.Transaction.CardPAN,
                            sessionNo = webEcrResponse.Transaction.BatchNumber.ToString(),
                            tipAmount = webEcrResponse.Transaction.TipAmount,
                            status = "00",
                            procCode = "00",
                            refundReference = webEcrResponse.Transaction.Id,
                            isIris = webEcrResponse.Transaction.PaymentType == 1,
                            aadeTransactionId = webEcrResponse.TransactionId
                        };
                    }
                    // Preloaded transaction
                    else if (request.PreloadTransaction && webEcrResponse.Result == 5)
                    {
                        // For a preload request, Result 5 counts as success without any
                        // transaction details.
                        response = new SaleResponse
                        {
                            status = "00",
                            procCode = "00"
                        };
                    }
                    // Finished without completing
                    else if (webEcrResponse.Status == 3 && webEcrResponse.Result == 4)
                    {
                        // Status 3 with Result 4 is final: it is reported as "4" with its message
                        // and is not retried.
                        response = new SaleResponse
                        {
                            status = webEcrResponse.Result.ToString(),
                            procCode = webEcrResponse.Result.ToString(),
                            message = GetMessage(webEcrResponse.Result)
                        };
                    }
                    // Not completed or unknown — retry once
                    else if ((webEcrResponse.Result == 4 || webEcrResponse.Result == 5) && !isBusinessRetry)
                    {
                        // Trace: the first call gets Status 1 and Result 4, so it repeats with
                        // isBusinessRetry true. If the repeat gets Result 4 again, the else branch
                        // below reports "4". The auth flag is passed on so that an earlier
                        // re-login is not repeated.
                        response = ExecuteTransaction(request, cancellationToken, isBusinessRetry: true, isAuthRetry: isAuthRetry);
                    }
                    // Any other business result (declined, timeout after retry, unknown already retried)
                    else
                    {
                        // Also covers a null Transaction with any Result that is not 4 or 5, for
                        // example a declined Result 2 that gets reported as "2".
                        response = new SaleResponse
                        {
                            status = webEcrResponse.Result.ToString(),
                            procCode = webEcrResponse.Result.ToString(),
                            message = GetMessage(webEcrResponse.Result)
                        };
                    }
                }
                catch (WebException ex)
                {
                    // If caller cancelled, abort immediately
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // A cancel takes priority over parsing the error body, so the caller sees
                        // "98" and not "99" or a business result.
                        httpRequest.Abort();
                        Logger.Debug("WebEcr Response cancelled by user (WebException).");
                        return new SaleResponse
                        {
                            status = "98",
                            procCode = "98",
                            message = "Η συναλλαγή ακυρώθηκε από τον χρήστη."
                        };
                    }

                    // ReadBody disposes the error response, so its body is captured once here and
                    // reused for both the log and the parse.
                    var errorResponse = ex.Response as HttpWebResponse;
                    var errorStatus = errorResponse?.StatusCode;
                    var responseMsg = errorResponse != null ? ReadBody(errorResponse) : ex.Message;
                    Logger.Debug("WebEcr WebException: " + ex.Message);
                    Logger.Debug("WebEcr WebException response: " + responseMsg);

                    // Token expired (401) or Forbidden (403) — force re-login and retry once
                    if (!isAuthRetry && IsAuthError(errorStatus))
                    {
                        // The same request is sent again after re-login with isAuthRetry set.
                        // isBusinessRetry is kept, so the business retry budget is not reset.
                        ForceReLogin();
                        return ExecuteTransaction(request, cancellationToken, isBusinessRetry, isAuthRetry: true);
                    }

                    try
                    {
                        // Error bodies are read as the delayed intent shape. An approved
                        // transaction found there is still treated as a success even though the
                        // HTTP status was an error.
                        var delayedResponse = JsonConvert.DeserializeObject<WebEcrDelayedSaleResponse>(responseMsg);
                        // Only the first transaction is looked at. If TransactionList is missing,
                        // or the body parses to null, the resulting NullReferenceException is
                        // caught below and the body is returned as "99".
                        var transaction = delayedResponse.TransactionList.Transaction.FirstOrDefault();
                        // An empty transaction list in that body is a failure with the body's result.
                        if (transaction != null && transaction.Approved)
                        {
                            // Unlike the success path above, aadeTransactionId here comes from the
                            // transaction's ExactTransactionId, because this body shape has no
                            // top-level field for it.
                            response = new SaleResponse
                            {
                                authCode = transaction.AuthCode,
                                TID = transaction.TID,
                                RRN = transaction.RRN,
                                timestamp = transaction.Timestamp,
                                STAN = transaction.STAN.ToString(),
                                bankId = transaction.Acquirer,
                                amount = transaction.Amount.ToString(),
                                cardType = transaction.PosEntryMode.ToString(),
                                PAN = transaction.CardPAN,
                                tipAmount = transaction.TipAmount,
                                sessionNo = transaction.BatchNumber.ToString(),
                                status = "00",
                                procCode = "00",
                                refundReference = transaction.Id,
                                aadeTransactionId = transaction.ExactTransactionId,
                                isIris = transaction.PaymentType == 1
                            };
                        }
                        else
                        {
                            response = new SaleResponse
                            {
                                status = delayedResponse.Result.ToString(),
                                procCode = delayedResponse.Result.ToString(),
                                message = GetMessage(delayedResponse.Result)
                            };
                        }
                    }
                    catch (Exception jsonEx)
                    {
                        // Any failure while parsing or mapping the error body falls here, and the
                        // raw body becomes the message.
                        Logger.Error(jsonEx);
                        Logger.Debug("WebEcr WebException non-JSON response: " + responseMsg);
                        response = new SaleResponse
                        {
                            status = "99",
                            procCode = "99",
                            message = responseMsg
                        };
                    }
                }
                catch (Exception ex)
                {
                    // Covers failures after the response arrived that are not WebExceptions, such
                    // as malformed JSON in a 200 body.
                    Logger.Error(ex);
                    return new SaleResponse
                    {
                        status = "99",
                        procCode = "99",
                        message = ex.Message
                    };
                }
            }
            catch (Exception ex)
            {
                // Covers everything before the response wait, including request creation, header
                // reads on a null login and writing the body.
                Logger.Error(ex);
                return new SaleResponse
                {
                    status = "99",
                    procCode = "99",
                    message = ex.Message
                };
            }

            // Every branch that does not return early sets response, so it is always assigned
            // here.
            return response;
        }

        /// <summary>
        /// Result codes 1 through 7 each have a fixed message. Any other value, including the 0 and
        /// 99 that the mappers pass for a missing intent, gets the generic unknown-error text.
        /// </summary>
        private string GetMessage(int result)
        {
            switch (result)
            {
                case 1: return "APPROVED";
                case 2: return "Η συναλλαγή απορρίφθηκε από το σύστημα εξουσιοδότησης";
                case 3: return "Η συναλλαγή ακυρώθηκε από τον χρήστη του POS πριν ολοκληρωθεί";
                case 4: return "Η συναλλαγή δεν ολοκληρώθηκε";
                case 5: return "Το αποτέλεσμα της συναλλαγής είναι άγνωστο. Η συσκευή δεν έχει ανταποκριθεί με αποτελέσματα";
                case 6: return "Η συναλλαγή απέτυχε επειδή το POS δεν είναι διαθέσιμο για συναλλαγές αυτήν τη στιγμή (είτε επεξεργάζεται άλλη συναλλαγή είτε βρίσκεται υπό συντήρηση)";
                case 7: return "Η συσκευή POS έχει φτάσει στο όριο συναλλαγών της για το συγκεκριμένο πακέτο. Πρέπει να εκτελέσετε κλείσιμο πακέτου στη συσκευή πριν από τη συνέχιση των συναλλαγών";
                default: return "Άγνωστο σφάλμα";
            }
        }

        /// <summary>
        /// Reads a response body and disposes the response: Mono keeps the connection of an
        /// undisposed response, and once the per-host limit is reached later requests stall.
        /// </summary>
        private static string ReadBody(WebResponse response)
        {
            // The caller must not touch the response afterwards; a WebException's Response passed
            // in here is closed by this call.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Public entry point with one auth retry allowed; returns the raw body of the
        /// pending-transactions call.
        /// </summary>
        public string ResendAll()
        {
            return ResendAll(false);
        }

        /// <summary>
        /// Throws on any failure other than a single 401 or 403, which is retried once.
        /// </summary>
        private string ResendAll(bool isRetry)
        {
            if (RedeemApiKey())
            {
                // Built as the other terminal endpoints are, with their version prefix.
                var request = (HttpWebRequest)WebRequest.Create(BuildUrl("terminal/" + EftPosSettings.WebEcrTerminal.Id + "/getpending"));
                request.Method = "POST";
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + EftPosSettings.WebEcrLoginResponse.access);
                request.Headers.Add("X-Api-Key", EftPosSettings.WebEcrApiKey);
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.UserAgent = "Selvatro";
                // Timeout is in milliseconds, so 1000000 allows about 16.7 minutes before the
                // request is given up.
                request.Timeout = 1000000;

                try
                {
                    // The body is returned unparsed; interpreting it is left to the caller.
                    var responseString = ReadBody(request.GetResponse());
                    Logger.Debug("EPAY ResendAll Response: " + responseString);

                    return responseString;
                }
                catch (WebException ex) when (!isRetry && IsAuthError(ex))
                {
                    ex.Response.Close();
                    ForceReLogin();
                    return ResendAll(isRetry: true);
                }
                catch (WebException ex)
                {
                    var responseMsg = ex.Response != null ? ReadBody(ex.Response) : ex.Message;
                    Logger.Debug("EPAY ResendAll WebException response: " + responseMsg);
                    // Only the body, or the transport message, is kept; the status code is not
                    // part of the thrown Exception.
                    throw new Exception(responseMsg);
                }
            }
            else
            {
                Logger.Debug("EPAY ResendAll Error login");
                throw new Exception("Error login");
            }
        }

        /// <summary>
        /// Ελέγχει αν η λίστα των transaction intents είναι διαθέσιμη στον server.
        /// </summary>
        public bool GetTransactionIntentList()
        {
            return GetTransactionIntentList(false);
        }

        /// <summary>
        /// Reports reachability as a bool instead of throwing: true only for a 200 reply, false for
        /// any handled failure.
        /// </summary>
        private bool GetTransactionIntentList(bool isRetry)
        {
            if (!RedeemApiKey())
                return false;

            var request = (HttpWebRequest)WebRequest.Create(BuildUrl("transactionintent"));
            request.Method = "GET";
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + EftPosSettings.WebEcrLoginResponse.access);
            request.Headers.Add("X-Api-Key", EftPosSettings.WebEcrApiKey);
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.UserAgent = "Selvatro";
            request.Timeout = 1000000;

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    // The body is read to its end and discarded; only the status code decides the
                    // result.
                    stream?.CopyTo(Stream.Null);
                    Logger.Debug("WebEcr GetTransactionIntentList: " + (int)response.StatusCode);
                    // A successful code other than 200, such as 204, returns false.
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (WebException ex) when (!isRetry && IsAuthError(ex))
            {
                ex.Response.Close();
                ForceReLogin();
                return GetTransactionIntentList(isRetry: true);
            }
            catch (WebException ex)
            {
                var errorResponse = ex.Response as HttpWebResponse;
                var responseMsg = errorResponse != null ? ReadBody(ex.Response) : ex.Message;
                Logger.Debug("WebEcr GetTransactionIntentList WebException: " + responseMsg);
                // HTTP errors other than a single auth retry return false after logging the body,
                // unlike the other request methods, which throw.
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        public override SaleResponse GetPreloaded(string Reference)
        {
            return GetPreloaded(Reference, false);
        }

        /// <summary>
        /// Looks up a transaction intent by customer reference and maps only the first match.
        /// Failures come back as statuses "1000" or "9999" rather than as exceptions.
        /// </summary>
        private SaleResponse GetPreloaded(string Reference, bool isRetry)
        {
            if (RedeemApiKey())
            {
                // EftPosSettings.Type must be an exact EftPosType name; otherwise Enum.Parse
                // throws, and this happens outside every try here, so the exception reaches the
                // caller.
                var provider = (EftPosType)Enum.Parse(typeof(EftPosType), EftPosSettings.Type);
                var getPreloadUrl = string.Empty;
                // This provider type is queried by OriginalCustomerReference and parsed with a
                // custom converter; every other type uses CustomerReference and default parsing.
                if (provider == EftPosType.EdpsWebEcr)
                {
                    getPreloadUrl = BuildUrl("transactionintent?OriginalCustomerReference=" + Reference);
                }
                else
                {
                    getPreloadUrl = BuildUrl("transactionintent?CustomerReference=" + Reference);
                }

                var request = (HttpWebRequest)WebRequest.Create(getPreloadUrl);
                request.Method = "GET";
                request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + EftPosSettings.WebEcrLoginResponse.access);
                request.Headers.Add("X-Api-Key", EftPosSettings.WebEcrApiKey);
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.UserAgent = "Selvatro";

                string responseString;
                try
                {
                    responseString = ReadBody(request.GetResponse());
                }
                catch (WebException ex) when (!isRetry && IsAuthError(ex))
                {
                    ex.Response.Close();
                    ForceReLogin();
                    return GetPreloaded(Reference, isRetry: true);
                }
                catch (WebException ex)
                {
                    var responseMsg = ex.Response != null ? ReadBody(ex.Response) : ex.Message;
                    // The status is "1000" and procCode is left unset, so callers must check
                    // status here.
                    return new SaleResponse
                    {
                        status = "1000",
                        message = $"Failed to get preloaded transaction: {responseMsg}"
                    };
                }

                WebEcrPreloadedResponse responseObject = null;
                if (provider == EftPosType.EdpsWebEcr)
                {
                    // The converter is added only for this provider's reply shape; the other
                    // branch uses default Json.NET settings.
                    var preloadSettings = new Newtonsoft.Json.JsonSerializerSettings();
                    preloadSettings.Converters.Add(new WebEcrPreloadedSaleResponseConverter());
                    responseObject = Newtonsoft.Json.JsonConvert.DeserializeObject<WebEcrPreloadedResponse>(responseString, preloadSettings);
                }
                else
                {
                    responseObject = Newtonsoft.Json.JsonConvert.DeserializeObject<WebEcrPreloadedResponse>(responseString);
                }

                // A null body, a missing results list or an empty one all produce status "9999".
                if (responseObject == null || responseObject.results == null || responseObject.results.Count == 0)
                {
                    return new SaleResponse
                    {
                        status = "9999",
                        message = $"No preloaded transactions found"
                    };
                }

                // When several intents match the reference, only the first returned is considered.
                var preloaded = responseObject.results.FirstOrDefault();
                // Only Status 3 together with Result 1 counts as success; any other combination
                // returns the Result code without a message.
                if (preloaded.Status == 3 && preloaded.Result == 1)
                {
                    // An intent without transaction details (e.g. Transaction given only as an id)
                    // falls back to the intent's own amounts.
                    var transaction = preloaded.TransactionList?.Transaction?.FirstOrDefault()
                        ?? new WebEcrPreloadedTransactionSaleResponse { Amount = preloaded.Amount, TipAmount = preloaded.TipAmount };

                    // Amount is divided by 100 here: 1250 becomes 12.5 before ToStringWithDot
                    // formats it, unlike the other mappings in this class, which pass Amount
                    // through ToString unchanged. refundReference and aadeTransactionId come from
                    // the intent, not from the transaction.
                    return new SaleResponse
                    {
                        authCode = transaction.AuthCode,
                        TID = transaction.TID,
                        RRN = transaction.RRN,
                        timestamp = transaction.Timestamp,
                        STAN = transaction.STAN.ToString(),
                        bankId = transaction.Acquirer.ToString(),
                        amount = (Convert.ToDecimal(transaction.Amount) / 100).ToStringWithDot(),
                        PAN = transaction.CardPAN,
                        tipAmount = transaction.TipAmount,
                        sessionNo = transaction.BatchNumber.ToString(),
                        status = "00",
                        procCode = "00",
                        refundReference = preloaded.Id,
                        aadeTransactionId = preloaded.TransactionId
                    };
                }
                else
                {
                    // Status and procCode both carry the raw Result, for example "2", and there is
                    // no message.
                    return new SaleResponse
                    {
                        status = preloaded.Result.ToString(),
                        procCode = preloaded.Result.ToString()
                    };
                }
            }

            return new SaleResponse
            {
                status = "1000",
                message = "Σφάλμα σύνδεσης."
            };
        }

        /// <summary>
        /// Returns true whatever the message, without contacting the service.
        /// </summary>
        public override bool CheckHealth(string Message)
        {
            return true;
        }

        /// <summary>
        /// Async POST + Poll implementation με CancellationToken support.
        /// </summary>
        protected virtual async Task<SaleResponse> ExecuteTransactionAsync(WebEcrSaleRequest request, CancellationToken ct)
        {
            // Creates the intent with a txninit POST, then polls it until it finishes.
            // Cancellation, the 180-second poll limit and poll failures are not caught here, so
            // they propagate to the caller as exceptions.
            EnsureHttpClient();

            // This overwrites Timeout on the caller's request object before it is serialized, so
            // the service receives 0.
            request.Timeout = 0;
            var txnInitUrl = BuildUrl("terminal/" + EftPosSettings.WebEcrTerminal.Id + "/txninit");

            using (var initReq = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, txnInitUrl))
            {
                // No Initialize or RedeemApiKey call is made here, so a login must already be on
                // the settings; the API key header is sent only when one exists.
                initReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", EftPosSettings.WebEcrLoginResponse.access);
                if (!string.IsNullOrEmpty(EftPosSettings.WebEcrApiKey))
                    initReq.Headers.Add("X-Api-Key", EftPosSettings.WebEcrApiKey);

                var json = JsonConvert.SerializeObject(request);
                initReq.Content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json");

                using (var initRes = await _httpClient.SendAsync(initReq, ct).ConfigureAwait(false))
                {
                    var body = await initRes.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!initRes.IsSuccessStatusCode)
                    {
                        // Unlike the blocking path, there is no 401/403 re-login here; any
                        // non-success status returns "99" with the body.
                        return new SaleResponse { status = "99", procCode = "99", message = body };
                    }

                    var postResp = JsonConvert.DeserializeObject<WebEcrSaleResponse>(body);
                    // The intent Id drives the polling URL, so a reply without one cannot be
                    // followed and returns "99".
                    var intentId = postResp?.Id?.ToString();
                    if (string.IsNullOrEmpty(intentId))
                    {
                        return new SaleResponse { status = "99", procCode = "99", message = "Missing intent Id" };
                    }

                    // Immediate vs deferred
                    if (request.PreloadTransaction && postResp.Status == 1 && postResp.Result == 5)
                    {
                        return new SaleResponse { status = "00", procCode = "00" };
                    }

                    // Polling με 500ms intervals
                    var delayedResponse = await PollIntentAsync(intentId, ct, initialDelayMs: 500).ConfigureAwait(false);
                    var saleResponse = MapIntentToSaleResponse(delayedResponse, request);
                    if (!request.PreloadTransaction)
                    {
                        // Only for non-preload requests: a finished intent with Result 4 or 5 is
                        // fetched once more, after a 1000 ms wait, and the second result is what
                        // gets returned.
                        if (delayedResponse.Result == 4 || delayedResponse.Result == 5)
                        {
                            delayedResponse = await PollIntentAsync(intentId, ct, initialDelayMs: 1000).ConfigureAwait(false);
                            saleResponse = MapIntentToSaleResponse(delayedResponse, request);
                        }
                    }
                    return saleResponse;
                }
            }
        }

        /// <summary>
        /// Polling με 500ms intervals και 180s timeout.
        /// </summary>
        protected virtual async Task<WebEcrDelayedSaleResponse> PollIntentAsync(string intentId, CancellationToken ct, int initialDelayMs = 500)
        {
            // Waits initialDelayMs, then GETs the intent every 500 ms until its Status is 3. It
            // throws on cancellation, on a non-success reply, or once 180 seconds have passed.
            EnsureHttpClient();

            if (initialDelayMs > 0)
                await Task.Delay(initialDelayMs, ct).ConfigureAwait(false);

            // The 180-second clock starts after the initial delay, so that delay adds to the total
            // wait.
            var start = DateTime.UtcNow;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // With a 500 ms pause per round and request time on top, this allows at most about
                // 360 polls before the TimeoutException.
                if ((DateTime.UtcNow - start).TotalSeconds > 180)
                    throw new TimeoutException("Η συναλλαγή δεν ολοκληρώθηκε εντός 180 δευτερολέπτων.");

                var pollUrl = BuildUrl("transactionintent/" + intentId);
                using (var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, pollUrl))
                {
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                        "Bearer", EftPosSettings.WebEcrLoginResponse.access);
                    if (!string.IsNullOrEmpty(EftPosSettings.WebEcrApiKey))
                        req.Headers.Add("X-Api-Key", EftPosSettings.WebEcrApiKey);

                    using (var res = await _httpClient.SendAsync(req, ct).ConfigureAwait(false))
                    {
                        var content = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!res.IsSuccessStatusCode)
                        {
                            // A failed poll ends the whole wait immediately; there is no retry and
                            // no re-login here.
                            throw new Exception("Polling failed: " + content);
                        }

                        var delayedResponse = JsonConvert.DeserializeObject<WebEcrDelayedSaleResponse>(content);
                        // A body that parses to null, or any Status other than 3, keeps the loop
                        // going.
                        if (delayedResponse != null && delayedResponse.Status == 3)
                        {
                            return delayedResponse;
                        }

                        await Task.Delay(500, ct).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Μετατροπή απάντησης από txninit (WebEcrSaleResponse) — Approved path.
        /// </summary>
        protected virtual SaleResponse MapIntentToSaleResponse(WebEcrSaleResponse intent, WebEcrSaleRequest body)
        {
            // Approved result
            if (intent != null && intent.Transaction?.Approved == true && intent.Result == 1)
            {
                // Both the Approved flag and Result 1 are required; an approved transaction with
                // any other Result falls to the default mapping.
                var t = intent.Transaction;
                return new SaleResponse
                {
                    authCode = t.AuthCode,
                    TID = t.TID,
                    RRN = t.RRN,
                    timestamp = t.Timestamp,
                    STAN = t.STAN.ToString(),
                    bankId = t.Acquirer,
                    amount = t.Amount.ToString(),
                    cardType = t.PosEntryMode.HasValue ? t.PosEntryMode.ToString() : null,
                    tipAmount = t.TipAmount,
                    PAN = t.CardPAN,
                    sessionNo = t.BatchNumber.ToString(),
                    status = "00",
                    procCode = "00",
                    refundReference = t.Id,
                    aadeTransactionId = intent.TransactionId
                };
            }

            // Preloaded deferred success
            if (body.PreloadTransaction && intent != null && intent.Status == 2 && intent.Result == 5)
            {
                // A preload that the service left at Status 2 with Result 5 counts as success. A
                // null intent falls through to status "99" with GetMessage(0)'s generic text.
                return new SaleResponse { status = "00", procCode = "00" };
            }

            // Default mapping for non-approved results
            return new SaleResponse
            {
                status = (intent?.Result ?? 99).ToString(),
                procCode = (intent?.Result ?? 99).ToString(),
                message = GetMessage(intent?.Result ?? 0)
            };
        }

        /// <summary>
        /// Μετατροπή απάντησης — Approved path.
        /// </summary>
        protected virtual SaleResponse MapIntentToSaleResponse(WebEcrDelayedSaleResponse intent, WebEcrSaleRequest body)
        {
            // Unlike the other overload, intent must not be null here; PollIntentAsync only ever
            // returns a non-null one. Only the first transaction in the list is considered.
            var t = intent.TransactionList?.Transaction?.FirstOrDefault();
            if (t != null && t.Approved && intent.Result == 1)
            {
                // STAN, PosEntryMode and BatchNumber become null rather than empty strings when
                // the service omits them.
                return new SaleResponse
                {
                    authCode = t.AuthCode,
                    TID = t.TID,
                    RRN = t.RRN,
                    timestamp = t.Timestamp,
                    STAN = t.STAN.HasValue ? t.STAN.ToString() : null,
                    bankId = t.Acquirer,
                    amount = t.Amount.ToString(),
                    cardType = t.PosEntryMode.HasValue ? t.PosEntryMode.ToString() : null,
                    PAN = t.CardPAN,
                    tipAmount = t.TipAmount,
                    sessionNo = t.BatchNumber.HasValue ? t.BatchNumber.ToString() : null,
                    status = "00",
                    procCode = "00",
                    refundReference = t.Id,
                    aadeTransactionId = intent.TransactionId
                };
            }

            // The same preload rule as the other overload: Status 2 with Result 5 counts as
            // success without transaction details.
            if (body.PreloadTransaction && intent.Status == 2 && intent.Result == 5)
            {
                return new SaleResponse { status = "00", procCode = "00" };
            }

            // Reports the Result as both status and procCode, for example "2" with the declined
            // message.
            return new SaleResponse
            {
                status = intent.Result.ToString(),
                procCode = intent.Result.ToString(),
                message = GetMessage(intent.Result)
            };
        }

        /// <summary>
        /// Builds the client once per instance and reuses it for every later async call; a second
        /// call returns straight away.
        /// </summary>
        private void EnsureHttpClient()
        {
            if (_httpClient != null)
                return;
            var handler = new System.Net.Http.HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            // An infinite client timeout leaves the cancellation token and the 180-second poll
            // limit as the only limits on the async calls.
            _httpClient = new System.Net.Http.HttpClient(handler)
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            };
            // The default headers supply the User-Agent and Accept, so each request message only
            // adds the Bearer token and the API key.
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Selvatro");
            _httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        }
    }
}
