/*
 * Runs card sales, refunds and terminal listing against the INSS web API using JSON over
 * HttpWebRequest. Initialize logs in only when EftPosSettings holds no INSSLoginResponse or its
 * token has expired, and GetTerminals and Process call it first so each request carries the cached
 * access_token. Sale and Refund both go through Process, which posts an INNSSaleRequest to
 * "process". Process then maps the INNSSaleResponse to a SaleResponse with status "00" on approval
 * or "99" otherwise. The classes after the device are the JSON shapes of these requests and
 * replies.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using IxviRo.EftPos.WebEcr;

namespace IxviRo.EftPos
{
    public class INSSPosDevice : EftPosDevice
    {
        private EftPosSettings _eftPosSettings;
        private string username;
        private string password;
        private string afm;
        private string url = "https://apierp.inss.com.gr:8001/api/";
        private bool _isDemo;

        public INSSPosDevice(EftPosSettings EftPosSettings, bool IsDemo) : base(EftPosSettings, IsDemo)
        {
            _eftPosSettings = EftPosSettings;
            _isDemo = IsDemo;
            // A non-empty BaseUrl replaces the built-in address. Endpoint names such as "login"
            // and "process" are appended directly, so the value needs a trailing slash.
            if (!string.IsNullOrEmpty(EftPosSettings.BaseUrl)) url = EftPosSettings.BaseUrl;

            // Demo and live use different accounts: the live one comes from the row, as the VAT
            // number always does.
            if (IsDemo == true)
            {
                username = "demo.user@demo.example";
                password = "<DEMO_PASSWORD>";
                afm = EftPosSettings.WebEcrAuthenticationCode;
            }
            else
            {
                username = EftPosSettings.WebEcrUsername;
                password = EftPosSettings.WebEcrPassword;
                afm = EftPosSettings.WebEcrAuthenticationCode;
            }
        }

        /// <summary>
        /// Reports true whatever Message holds.
        /// </summary>
        public override bool CheckHealth(string Message)
        {
            return true;
        }

        public override SaleResponse GetPreloaded(string Reference)
        {
            throw new NotImplementedException();
        }

        public override List<WebEcrTerminal> GetTerminals()
        {
            // Makes sure a token is cached before the Authorization header below reads it.
            Initialize();
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url + "getAllTerminals");
            httpWebRequest.Method = "GET";
            // The token is sent as-is, with no scheme prefix in front of it.
            httpWebRequest.Headers.Add("Authorization", EftPosSettings.INSSLoginResponse.access_token);
            httpWebRequest.ContentType = "application/json";                        
            // GetResponse throws a WebException on an error status. Because of that, the OK check
            // only catches other non-200 replies, which then reach the throw at the end.
            var httpResponse = httpWebRequest.GetResponse() as HttpWebResponse;
            
            if (httpResponse.StatusCode == HttpStatusCode.OK)
            {
                using (var stream = httpResponse.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        string responseContent = reader.ReadToEnd();
                        INSSTerminalList INSSTerminalList = JsonConvert.DeserializeObject<INSSTerminalList>(responseContent);

                        List<WebEcrTerminal> Terminals = new List<WebEcrTerminal>();

                        foreach(INSSTerminal INSSTerminal in INSSTerminalList.terminals)
                        {
                            WebEcrTerminal NewTerminal = new WebEcrTerminal();
                            NewTerminal.IsEnabled = true;
                            // The tid fills FriendlyName, TerminalID and Id, mid becomes Merchant,
                            // and bank is not carried over.
                            NewTerminal.FriendlyName = INSSTerminal.tid;
                            NewTerminal.Merchant = INSSTerminal.mid;
                            NewTerminal.TerminalID = INSSTerminal.tid;
                            NewTerminal.Id = INSSTerminal.tid;

                            Terminals.Add(NewTerminal);
                        }
                        return Terminals;
                    }
                }
            }

            throw new Exception($"Error getting terminals: {httpResponse.StatusDescription}");
        }

        public override void Initialize()
        {
            // A full Login is repeated whenever a refresh is needed, and refresh_token is never
            // sent. The new response replaces the cached one on EftPosSettings.
            if(EftPosSettings.INSSLoginResponse == null || EftPosSettings.INSSLoginResponse.needTokenRefresh == true)
            {
                EftPosSettings.INSSLoginResponse = Login();
            }            
        }

        private INSSLoginResponse Login()
        {
            // The INSSLoginRequest initializer adds timeout = 30 to this body.
            var loginRequest = new INSSLoginRequest
            {
                username = username,
                password = password,
                vatNumber = afm
            };

            var httpWebRequest = (HttpWebRequest)WebRequest.Create($"{url}login");
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json";

            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                string json = JsonConvert.SerializeObject(loginRequest);
                streamWriter.Write(json);
                streamWriter.Flush();
                streamWriter.Close();
            }

            var httpResponse = httpWebRequest.GetResponse() as HttpWebResponse;
            if (httpResponse.StatusCode == HttpStatusCode.OK)
            {
                using (var stream = httpResponse.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        string responseContent = reader.ReadToEnd();
                        // Unless the JSON carries a LoginDateTime, the property initializer stamps
                        // the parse time, and needTokenRefresh measures expiry from that time.
                        return JsonConvert.DeserializeObject<INSSLoginResponse>(responseContent);
                    }
                }
            }

            throw new Exception($"Error logging in: {httpResponse.StatusDescription}");
        }

        public override bool RedeemApiKey()
        {
            return true;
        }

        // A refund is the same process call with TransType.Refund and the amount unsigned.
        public override SaleResponse Refund(SaleRequest Request)
        {
            // This changes the caller's Request.amount as well as the amount that gets sent.
            Request.amount = Request.amount.Replace("-", "");
            return Process(Request, TransType.Refund);
        }

        public override SaleResponse Sale(SaleRequest Request) => Process(Request, TransType.Purchase);

        private SaleResponse Process(SaleRequest Request, TransType transType)
        {
            // Initialize runs outside the try block, so a login failure reaches the caller as
            // thrown rather than being logged and wrapped below.
            Initialize();

            try
            {
                // Amount and PurchaseAmount both carry Request.amount. The AADE signature text and
                // signature pass through unchanged, and the terminal is always asked to print.
                var saleRequset = new INNSSaleRequest()
                {
                    SessionID = Request.sessionNo,
                    Amount = Request.amount,
                    SignatureInput = Request.providerClearText,
                    Signature = Request.aadeSignaturProvider,
                    PurchaseAmount = Request.amount,
                    isNeedPrint = true,
                    TransType = transType,
                    TID = Request.terminalId                    
                };

                // A tip is sent only with a purchase, when it parses as a positive decimal. An
                // empty value, "0" or non-numeric text leaves the purchase plain.
                if(transType == TransType.Purchase && !string.IsNullOrEmpty(Request.tipAmount) && decimal.TryParse(Request.tipAmount, out decimal tipAmount) && tipAmount > 0)
                {
                    // For example, a tipAmount of "1.50" switches the type to PurchaseWithTip and
                    // sends the tip text unchanged. Amount still holds Request.amount.
                    saleRequset.TransType = TransType.PurchaseWithTip;
                    saleRequset.TipAmount = Request.tipAmount;
                }

                // The mode comes from the base class's IsDemo property, not from _isDemo.
                if(this.IsDemo == true)
                {
                    saleRequset.status = "demo";
                }
                else
                {
                    saleRequset.status = "live";
                }

                var httpWebRequest = (HttpWebRequest)WebRequest.Create($"{url}process");
                httpWebRequest.Method = "POST";
                httpWebRequest.Headers.Add("Authorization", EftPosSettings.INSSLoginResponse.access_token);

                httpWebRequest.ContentType = "application/json";

                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(saleRequset);
                    // The whole request body, including the signature fields, is written to the
                    // debug log.
                    Logger.Debug($"INSS Sale Request: {json}");                    
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                var httpResponse = httpWebRequest.GetResponse() as HttpWebResponse;
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    using (var stream = httpResponse.GetResponseStream())
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            string responseContent = reader.ReadToEnd();
                            INNSSaleResponse saleResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<INNSSaleResponse>(responseContent);
                                                        
                            Logger.Debug($"INSS Sale Response: {responseContent}");

                            // Approval needs both TransStatus true and a ResponseCode of exactly
                            // "000". If ResponseCode is null, Equals throws a
                            // NullReferenceException, which the catch below turns into an "Error
                            // in Sale" exception.
                            if (saleResponse.TransStatus == true && saleResponse.ResponseCode.Equals("000"))
                            {
                                // On approval, status and procCode are set to "00" regardless of
                                // the server's code. ReferenceNumber fills both RRN and
                                // refundReference, and isIris is true only when the reply's
                                // TransType is PurchaseWithIris. The timestamp is local time when
                                // the reply was parsed.
                                return new SaleResponse
                                {
                                    sessionNo = saleResponse.SessionID,
                                    procCode = "00",
                                    status = "00",
                                    amount = saleResponse.Amount,
                                    amountFinal = saleResponse.PurchaseAmount,
                                    PAN = saleResponse.CardNo,
                                    bankId = saleResponse.MerchantId,
                                    batchNo = saleResponse.BatchNumber,
                                    STAN = saleResponse.SequenceNumber,
                                    RRN = saleResponse.ReferenceNumber,
                                    authCode = saleResponse.ApprovalCode,
                                    TID = saleResponse.TerminalId,
                                    timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                    aadeTransactionId = saleResponse.transactionId,
                                    refundReference = saleResponse.ReferenceNumber,
                                    message = saleResponse.Msg,
                                    isIris = saleResponse.TransType == TransType.PurchaseWithIris ? true : false
                                };
                            }
                            else
                            {
                                // On a decline, status becomes "99", procCode keeps the server's
                                // ResponseCode and message takes ErrorMsg. No aadeTransactionId or
                                // isIris is set here.
                                return new SaleResponse
                                {
                                    sessionNo = saleResponse.SessionID,
                                    status = "99",
                                    procCode = saleResponse.ResponseCode,
                                    amount = saleResponse.Amount,
                                    amountFinal = saleResponse.PurchaseAmount,
                                    PAN = saleResponse.CardNo,
                                    bankId = saleResponse.MerchantId,
                                    batchNo = saleResponse.BatchNumber,
                                    STAN = saleResponse.SequenceNumber,
                                    RRN = saleResponse.ReferenceNumber,
                                    authCode = saleResponse.ApprovalCode,
                                    TID = saleResponse.TerminalId,
                                    timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                    message = saleResponse.ErrorMsg,
                                };
                            }
                        }
                    }
                }

                throw new Exception($"Error processing transaction: {httpResponse.StatusDescription}");
            }
            catch(Exception ex)
            {
                // Every failure is logged and then rethrown as a plain Exception prefixed "Error
                // in Sale: ", including refund failures and the status error thrown just above.
                // The original exception is not attached as an inner exception, so its type and
                // stack trace are lost to callers.
                Logger.Error(ex);
                throw new Exception($"Error in Sale: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// JSON body for the "process" call. TransType defaults to Purchase, but Process always sets
    /// it, and status is set to "demo" or "live".
    /// </summary>
    public class INNSSaleRequest
    {
        public string SessionID { get; set; }
        public string Amount { get; set; }
        public string PurchaseAmount { get; set; }
        public string TipAmount { get; set; }
        public TransType TransType { get; set; } = TransType.Purchase;
        public string SignatureInput { get; set; }
        public string Signature { get; set; }
        public bool isNeedPrint { get; set; }
        public string TID { get; set; }
        public string status { get; set; }
    }

    /// <summary>
    /// Reply to "process". Process treats only TransStatus true with ResponseCode "000" as
    /// approved, and otherwise reads ErrorMsg instead of Msg.
    /// </summary>
    public class INNSSaleResponse
    {
        public bool TransStatus { get; set; }
        public string ResponseCode { get; set; }
        public string SessionID { get; set; }
        public string Amount { get; set; }
        public string PurchaseAmount { get; set; }
        public TransType TransType { get; set; }
        public string CardNo { get; set; }
        public string MerchantId { get; set; }
        public string TerminalId { get; set; }
        public string BatchNumber { get; set; }
        public string SequenceNumber { get; set; }
        public string ReferenceNumber { get; set; }
        public string ApprovalCode { get; set; }
        public string transactionId { get; set; }
        public string Msg { get; set; }
        public string ErrorMsg { get; set; }
    }

    /// <summary>
    /// One entry of the "getAllTerminals" reply. GetTerminals copies only tid and mid from it.
    /// </summary>
    public class INSSTerminal
    {
        public string bank { get; set; }
        public string tid { get; set; }
        public string mid { get; set; }
    }

    /// <summary>
    /// Shape of the "getAllTerminals" reply. GetTerminals reads only terminals and ignores
    /// vatNumber and totalTerminals.
    /// </summary>
    public class INSSTerminalList
    {
        public string vatNumber { get; set; }
        public int totalTerminals { get; set; }
        public List<INSSTerminal> terminals { get; set; }
    }

    /// <summary>
    /// JSON body for the "login" call. The AFM value from settings is sent as vatNumber.
    /// </summary>
    public class INSSLoginRequest
    {
        public string username { get; set; }
        public string password { get; set; }
        public string vatNumber { get; set; }
        public int timeout { get; set; } = 30;
    }    

    public class INSSLoginResponse
    {
        public string access_token { get; set; }
        public int access_token_expires_in { get; set; }
        public string refresh_token { get; set; }
        public int refresh_token_expires_in { get; set; }        
        /// <summary>
        /// Recomputed on every read, so no stored flag needs resetting. For example, with
        /// access_token_expires_in = 3600 and a login at 10:00:00, it stays false until just after
        /// 11:00:00 and then true. With an expiry of 0 it turns true as soon as the clock moves
        /// past the login time.
        /// </summary>
        public bool needTokenRefresh 
        { 
            get
            {
                if (DateTime.Now > LoginDateTime.AddSeconds(access_token_expires_in))
                {
                    return true;
                }
                return false;                
            } 
        }
        /// <summary>
        /// Defaults to the moment the object is created, which for a deserialized login reply is
        /// parse time.
        /// </summary>
        public DateTime LoginDateTime { get; set; } = DateTime.Now;
    }    
}
