/*
 * Talks to a terminal over a TCP socket with JSON messages. Initialize connects, and then Pair,
 * Sale and Refund each send one serialized object and read one reply through RetrieveData on that
 * same connection. RetrieveData polls until data arrives, then keeps reading until the text parses
 * as JSON or its wait budget runs out, using IsWholeJson as the completeness test. Sale and Refund
 * share the request build and the mapping of the reply into a SaleResponse, differing in
 * transaction type, sign handling of the amount and debug logging. CheckHealth, GetTerminals and
 * GetPreloaded throw NotImplementedException.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IxviRo.EDPSService;
using Settings = IxviRo.Properties.Settings;

namespace IxviRo.EftPos
{
    public class EDPSJsonEftPosDevice : EftPosDevice
    {
        /// <summary>
        /// Connected by Initialize, which must run before Pair, Sale or Refund.
        /// </summary>
        private TcpClient _tcpClient;

        public EDPSJsonEftPosDevice(EftPosSettings EftPosSettings, bool IsDemo) : base(EftPosSettings, IsDemo)
        {

        }

        public override bool CheckHealth(string Message)
        {
            throw new NotImplementedException();
        }

        public override void Initialize()
        {
            _tcpClient = new TcpClient();
            _tcpClient.Connect(EftPosSettings.IpAddress, EftPosSettings.Port);
        }

        /// <summary>
        /// Sends a pairing request and returns the tid field of the reply; provider.Id 1 selects
        /// one isProvider code and any other id the other. An empty reply deserializes to null, so
        /// reading tid then throws.
        /// </summary>
        public string Pair(Provider provider)
        {
            dynamic pairing = new JObject();

            pairing.msgType = "PairingRequest";
            if (provider.Id == 1) pairing.isProvider = "019";
            else pairing.isProvider = "004";


            var json = JsonConvert.SerializeObject(pairing);
            Logger.Debug("Edps pairing request: " + json);
            var message = Encoding.Default.GetBytes(json);


            // Sent raw, with no length prefix or delimiter; RetrieveData finds the end of the
            // reply by parsing it as JSON.
            _tcpClient.Client.Send(message);

            var data = RetrieveData();

            Logger.Debug("Edps pairing response: " + data);

            dynamic reply = JsonConvert.DeserializeObject(data);


            return reply.tid;
        }

        /// <summary>
        /// One budget of 600 ticks of 200 ms (120 s in all) covers both the wait for the first byte
        /// and the later waits between segments, so time spent in one is lost to the other.
        /// </summary>
        private string RetrieveData()
        {
            var data = string.Empty;

            NetworkStream stream = _tcpClient.GetStream();

            StringBuilder sb = new StringBuilder();
            byte[] buffer = new byte[1024];
            int bytesRead;


            int timeout = 600;

            while (!stream.DataAvailable && timeout != 0)
            {
                Thread.Sleep(200);
                timeout--;
            }
            // Example: a 1500-byte reply already buffered is read as 1024 and then 476 bytes; the
            // text then parses, so no further wait happens and the loop ends once no data remains.
            while (stream.DataAvailable)
            {
                bytesRead = stream.Read(buffer, 0, buffer.Length);
                if (bytesRead > 0)
                {
                    sb.Append(Encoding.ASCII.GetString(buffer, 0, bytesRead));
                }
                // A reply split over several segments is read on until its JSON is whole.
                while (!stream.DataAvailable && timeout > 0 && !IsWholeJson(sb.ToString()))
                {
                    Thread.Sleep(200);
                    timeout--;
                }
            }

            // Read the response as a string
            if (sb.Length > 0)
            {
                // With no data inside the budget the method returns an empty string, which callers
                // turn into null by deserializing.
                data = sb.ToString();
                sb.Clear();
            }
            // Adds a fixed 100 ms pause to every call, whether or not a reply came.
            Thread.Sleep(100);
            return data;


        }

        /// <summary>
        /// Treats text as whole when JToken.Parse accepts it; a truncated object such as {"a":1
        /// raises JsonReaderException and gives false.
        /// </summary>
        private static bool IsWholeJson(string text)
        {
            try
            {
                JToken.Parse(text);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }

        public override SaleResponse Refund(SaleRequest Request)
        {
            EDPSSAleRequest request = new EDPSSAleRequest();
            // Separators and minus signs are removed before the integer conversion, so "-12.50"
            // sends 1250; values over int.MaxValue throw OverflowException.
            request.amount = Convert.ToInt32(Request.amount.Replace(",", "").Replace(".", "").Replace("-", ""));
            request.msgType = "TransactionRequest";
            // The session number is sent as the ECR reference and comes back as ecrRefNo, which is
            // copied into sessionNo on success.
            request.ecrRefNo = Request.sessionNo;
            request.txnType = TxnType.Refund.ToString();
            request.tipAmount = 0;
            request.installments = "00";
            request.cashier = Request.operNo;

            // lpr is "T" when the terminal should print its own receipt and "F" otherwise.
            if (EftPosSettings.TerminalPrintReceipt)
            {
                request.lpr = "T";
            }
            else
            {
                request.lpr = "F";
            }

            request.providerId = Request.providerId;
            // The provider id, clear text and signature pass through unchanged; null ones are left
            // out of the JSON.
            request.input = Request.providerClearText;
            request.signature = Request.aadeSignaturProvider;

            string req = JsonConvert.SerializeObject(request);
            byte[] message = Encoding.Default.GetBytes(req);
            _tcpClient.Client.Send(message);


            // An empty reply deserializes to null, which the first branch below handles.
            EDPSSaleResponse response = JsonConvert.DeserializeObject<EDPSSaleResponse>(RetrieveData());

            SaleResponse ret = new SaleResponse();

            // No reply within the wait deserializes to null: a failure, as the driver's own "10".
            if (response == null)
            {
                ret.status = "10";
                ret.procCode = "10";
            }
            else if (response.txn.rc == "00" || response.txn.rc == "91")
            {
                // rc "00" and "91" both count as success and are reported as "00"; STAN and bankId
                // both take bid, and amount echoes the request's string rather than a value from
                // the reply.
                ret.authCode = response.txn.authId;
                ret.TID = response.eid;
                ret.RRN = response.txn.rrno;
                ret.timestamp = response.txn.ts;
                ret.STAN = response.txn.bid;
                ret.bankId = response.txn.bid;
                ret.amount = Request.amount;
                ret.cardType = response.txn.cardType;
                ret.PAN = response.txn.cardNo;
                ret.sessionNo = response.ecrRefNo;
                ret.status = "00";
                ret.procCode = "00";
                ret.refundReference = response.txn.receipt;
                ret.aadeTransactionId = response.emv.tc;
            }
            else
            {
                // Any other rc is copied into status and procCode with no other field set.
                ret.status = response.txn.rc;
                ret.procCode = response.txn.rc;
            }

            return ret;
        }

        public override SaleResponse Sale(SaleRequest Request)
        {
            EDPSSAleRequest request = new EDPSSAleRequest();
            // Unlike Refund, a '-' is kept, so "-12.50" becomes -1250 while "12.50" becomes 1250.
            request.amount = Convert.ToInt32(Request.amount.Replace(",", "").Replace(".", ""));
            request.msgType = "TransactionRequest";
            request.ecrRefNo = Request.sessionNo;
            request.txnType = TxnType.Sale.ToString();
            request.tipAmount = 0;
            request.installments = "00";
            request.cashier = Request.operNo;

            if (EftPosSettings.TerminalPrintReceipt)
            {
                request.lpr = "T";
            }
            else
            {
                request.lpr = "F";
            }

            request.providerId = Request.providerId;
            request.input = Request.providerClearText;
            request.signature = Request.aadeSignaturProvider;

            string req = JsonConvert.SerializeObject(request);
            // Sale logs the full request and reply at debug level; Refund logs neither.
            Logger.Debug("Edps sale request: " + req);
            byte[] message = Encoding.Default.GetBytes(req);
            _tcpClient.Client.Send(message);

            var rec = RetrieveData();
            Logger.Debug("Edps sale response: " + rec);
            EDPSSaleResponse response = JsonConvert.DeserializeObject<EDPSSaleResponse>(rec);

            SaleResponse ret = new SaleResponse();

            // No reply within the wait deserializes to null: a failure, as the driver's own "10".
            if (response == null)
            {
                ret.status = "10";
                ret.procCode = "10";
            }
            else if (response.txn.rc == "00" || response.txn.rc == "91")
            {
                ret.authCode = response.txn.authId;
                ret.TID = response.eid;
                ret.RRN = response.txn.rrno;
                ret.timestamp = response.txn.ts;
                ret.STAN = response.txn.bid;
                ret.bankId = response.txn.bid;
                ret.amount = Request.amount;
                ret.cardType = response.txn.cardType;
                ret.PAN = response.txn.cardNo;
                ret.sessionNo = response.ecrRefNo;
                ret.status = "00";
                ret.procCode = "00";
                ret.refundReference = response.txn.receipt;
                ret.aadeTransactionId = response.emv.tc;
            }
            else
            {
                ret.status = response.txn.rc;
                ret.procCode = response.txn.rc;
            }

            return ret;
        }

        public override bool RedeemApiKey()
        {
            return false;
        }

        public override List<WebEcr.WebEcrTerminal> GetTerminals()
        {
            throw new NotImplementedException();
        }

        public override SaleResponse GetPreloaded(string Reference)
        {
            throw new NotImplementedException();
        }
    }
}
