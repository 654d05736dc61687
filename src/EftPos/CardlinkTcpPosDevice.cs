/*
 * Drives a card terminal over a raw TCP socket with pipe-separated text messages, each prefixed by
 * a four-digit length. Initialize opens the socket and reads a greeting, which
 * CardlinkConnectionResponce splits into type, code and session. Sale runs only when that
 * greeting's type is "810": it builds a CardlinkSaleRequest carrying the session and provider
 * data, writes it, and maps the reply, parsed by CardlinkSaleResponce, into a SaleResponse.
 * ReceiveMessage reads both replies and polls the stream rather than blocking. Refund,
 * GetTerminals and GetPreloaded throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace IxviRo.EftPos
{
    public class CardlinkTcpPosDevice : EftPosDevice
    {

        /// <summary>
        /// Opened by Initialize and reused by Sale; Initialize closes any earlier one before
        /// connecting again.
        /// </summary>
        private TcpClient _tcpClient;
        /// <summary>
        /// Greeting parsed at Initialize, from which Sale reads MessageType and SessionID, so Sale
        /// needs a completed Initialize or it throws NullReferenceException before reaching its try
        /// block.
        /// </summary>
        private CardlinkConnectionResponce _connectionResponce;

        public CardlinkTcpPosDevice(EftPosSettings EftPosSettings, bool IsDemo) : base(EftPosSettings, IsDemo)
        {
        }

        public override bool CheckHealth(string Message)
        {
            // Reports healthy without touching the socket or the greeting.
            return true;
        }

        public override void Initialize()
        {
            _tcpClient?.Close();
            // This TcpClient constructor connects at once, so an unreachable address throws a
            // SocketException from here.
            _tcpClient = new TcpClient(EftPosSettings.IpAddress, EftPosSettings.Port);
            // The terminal speaks first; an empty result means nothing arrived in the polling
            // window or the greeting began with one of the two prefixes ReceiveMessage blanks.
            string connectionResponceMessage = ReceiveMessage();
            if (string.IsNullOrEmpty(connectionResponceMessage))
            {
                _tcpClient.Close();
                throw new Exception("Connection error");
            }
            _connectionResponce = new CardlinkConnectionResponce(connectionResponceMessage);
        }

        /// <summary>
        /// Polls instead of blocking: one 500 ms pause, then up to 61 rounds that either read all
        /// available bytes or sleep 500 ms, so silence costs about 31 s before an empty string
        /// returns. Example: with header "0120", a first read of 80 bytes leaves received at 80 and
        /// polling goes on; a second read of 40 brings it to 120 and ends the loop. A header that
        /// does not parse as a number stops after the first read.
        /// </summary>
        private string ReceiveMessage()
        {
            NetworkStream ns = _tcpClient.GetStream();
            int maxLoop = 60;
            string EftResponceMessage = string.Empty;
            int received = 0;
            System.Threading.Thread.Sleep(500);
            for (int i = 0; i <= maxLoop; i++)
            {
                if (ns.DataAvailable)
                {
                    // Sized to what the socket reports as available at this moment, so one read
                    // takes one burst.
                    byte[] message = new byte[_tcpClient.Client.Available];
                    int read = ns.Read(message, 0, message.Length);
                    // received counts bytes and is compared with the header value, so the header
                    // is taken as a byte count that includes its own four digits.
                    received += read;
                    EftResponceMessage = EftResponceMessage + Encoding.Default.GetString(message, 0, read);
                    // The first four digits give the message's length in bytes; the rest of a
                    // longer message comes in later segments.
                    if (EftResponceMessage.Length >= 4 && (!int.TryParse(EftResponceMessage.Substring(0, 4), out int length) || received >= length))
                        break;
                }
                else
                    System.Threading.Thread.Sleep(500);
            }

            // Replies starting with these two length prefixes become an empty string, which
            // Initialize treats as a connection error.
            if (EftResponceMessage.StartsWith("0027") || EftResponceMessage.StartsWith("0018"))
                EftResponceMessage = "";
            return EftResponceMessage;
        }

        public override SaleResponse Refund(SaleRequest Request)
        {
            throw new NotImplementedException();
        }

        public override SaleResponse Sale(SaleRequest Request)
        {
            var ret = new SaleResponse();

            // Any other greeting type, including the "No response" placeholder, skips the sale and
            // returns the fresh SaleResponse untouched.
            if (_connectionResponce.MessageType != null && _connectionResponce.MessageType == "810")
            {
                try
                {
                    CardlinkProviderData provider = new CardlinkProviderData();

                    provider.SignatureTimestamp = Request.aadeProviderTimestamp;
                    // Parsing and reformatting drops leading zeros, so "019" becomes "19"; a
                    // non-numeric id throws and lands in the catch.
                    provider.ProviderId = int.Parse(Request.providerId).ToString();
                    provider.Uid = Request.aadeProviderUid;
                    // Amounts become integers by stripping '.' and ',': "12.40" gives 1240 and
                    // "1,240.00" gives 124000, so the result is in hundredths only when the input
                    // has exactly two decimals.
                    provider.VatAmount = int.Parse(Request.vatAmount.Replace(".", "").Replace(",", ""));
                    provider.TotalAmount = int.Parse(Request.totalAmount.Replace(".", "").Replace(",", ""));
                    provider.Signature = Request.aadeSignaturProvider;
                    provider.NetAmount = int.Parse(Request.netAmount.Replace(".", "").Replace(",", ""));
                    provider.Mark = Request.aadeMark;

                    // Request.amount is sent as given, while the net, VAT and total strings are
                    // reformatted inside CardlinkSaleRequest; provider.Mark is set but the
                    // request's ToString never writes it.
                    var saleMessage = new CardlinkSaleRequest(_connectionResponce.SessionID, Request.amount, provider, Request.netAmount, Request.vatAmount, Request.totalAmount, Request.terminalId).ToString();
                    // Code page 28591 is single-byte, so the byte count equals the character count
                    // that ToString put into the length header.
                    byte[] data = System.Text.Encoding.GetEncoding(28591).GetBytes(saleMessage);
                    _tcpClient.GetStream().Write(data, 0, data.Length);

                    // Reads the reply on the same socket with the same polling; an empty reply has
                    // no '|' and leaves every parsed field null.
                    CardlinkSaleResponce responce = new CardlinkSaleResponce(ReceiveMessage());

                    ret.authCode = responce.AuthorizationCode;
                    ret.aadeTransactionId = responce.AadeTransactionID;
                    ret.amount = responce.Amount;
                    ret.batchNo = responce.BatchNumber;
                    ret.TID = responce.Tid;
                    ret.RRN = responce.Rrn;
                    ret.PAN = responce.CardNumber;
                    ret.cardType = responce.CardType;
                    // status takes the terminal's response text, or an exception message when the
                    // reply had too few fields, while procCode takes the response code.
                    ret.status = responce.ResponceCodeMessage;
                    ret.STAN = responce.TransactionID;
                    ret.procCode = responce.ResponceCode;

                }
                catch (Exception)
                {
                    // A failure while parsing amounts, writing or reading yields procCode "10"
                    // with no other field of ret set.
                    ret.procCode = "10";
                }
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

    /// <summary>
    /// Splits the greeting on '|' and keeps fields 1 to 3; field 0 is the length prefix.
    /// </summary>
    public class CardlinkConnectionResponce
    {
        public string MessageType { get; set; }
        public string MessageCode { get; set; }
        public string SessionID { get; set; }
        public CardlinkConnectionResponce(string EftResponceMessage)
        {
            if (EftResponceMessage.Contains("|"))
            {
                string[] ArrayMessage = EftResponceMessage.Split('|');

                // A greeting that contains '|' but has fewer than four fields throws
                // IndexOutOfRangeException out of the constructor and so out of Initialize.
                MessageType = ArrayMessage[1];
                MessageCode = ArrayMessage[2];
                SessionID = ArrayMessage[3];
            }
            else
            {
                // Placeholders for a reply without any '|'; they never equal "810", so Sale then
                // sends nothing.
                MessageType = "No response";
                MessageCode = "No response";
                SessionID = "Empty";
            }
        }
    }

    /// <summary>
    /// Filled by Sale from the request; its three integer amounts are not written by
    /// CardlinkSaleRequest.ToString, which uses its own string copies instead.
    /// </summary>
    public class CardlinkProviderData
    {
        public string Uid { get; set; }
        public string Mark { get; set; }
        public string SignatureTimestamp { get; set; }
        public int NetAmount { get; set; }
        public int VatAmount { get; set; }
        public int TotalAmount { get; set; }
        public string ProviderId { get; set; }
        public string Signature { get; set; }



    }

    /// <summary>
    /// Builds the outgoing sale line; the members with initializers keep those fixed values unless
    /// a caller changes them.
    /// </summary>
    public class CardlinkSaleRequest
    {
        public int Length { get; set; }
        public string MessageType { get; set; } = "200";
        public string MessageCode { get; set; } = "00";
        public string SessionID { get; set; }
        public string UniqueTxnID { get; set; }
        public string Amount { get; set; }
        public string MessageOptions { get; set; } = "0000";
        public CardlinkProviderData ProviderData { get; set; }
        public string uniqueIntegratorId { get; set; } = "";
        public string NetValue { get; set; }
        public string VatValue { get; set; }
        public string TotalValue { get; set; }

        private string date { get; set; }

        public string TerminalID { get; set; }




        public CardlinkSaleRequest(string SessionID, string Amount, CardlinkProviderData providerData, string NetValue, string VatValue, string TotalValue, string TerminalID)
        {
            this.SessionID = SessionID;
            // A fresh non-negative Random value, left-padded with zeros to 32 characters: 123456
            // becomes twenty-six zeros followed by 123456.
            this.UniqueTxnID = this.GetUniqueID().ToString().PadLeft(32, '0');
            this.Amount = Amount;
            // Separators go first and leading zeros after: "0.50" becomes "050" and then "50", and
            // "0.00" becomes an empty field.
            this.NetValue = NetValue.Replace(",", "").Replace(".", "").TrimStart('0');
            this.VatValue = VatValue.Replace(",", "").Replace(".", "").TrimStart('0');
            this.TotalValue = TotalValue.Replace(",", "").Replace(".", "").TrimStart('0');
            this.ProviderData = providerData;
            this.TerminalID = TerminalID;
            // The signature timestamp travels as the date field; it must be non-null, as must Uid,
            // ProviderId and Signature, or ToString throws NullReferenceException.
            this.date = ProviderData.SignatureTimestamp;
        }

        public override string ToString()
        {
            // Sums the length of every written field, counting TotalValue twice because it is sent
            // twice, plus the fixed 30 and 4; uniqueIntegratorId is neither counted nor sent.
            Length =  SessionID.Length + MessageType.Length + MessageCode.Length + UniqueTxnID.Length + Amount.Length + MessageOptions.Length  + ProviderData.Uid.Length + date.Length + TotalValue.Length + NetValue.Length + VatValue.Length + TotalValue.Length + ProviderData.ProviderId.Length + ProviderData.Signature.Length + TerminalID.Length + 30 + 4;
            // The length is left-padded to four digits, so 187 becomes "0187"; the runs of empty
            // fields between values fix each value's position in the line.
            return Length.ToString().PadLeft(4, '0') + "|" + SessionID + "|" + MessageType + "|" + MessageCode + "|" + UniqueTxnID + "|" + Amount + "|" + MessageOptions + "|||||||||" + ProviderData.Uid + "||" + date + "|" + TotalValue + "|" + NetValue + "|" + VatValue + "|" + TotalValue + "|" + TerminalID + "|||" + ProviderData.ProviderId + "|||" + ProviderData.Signature + "|";
        }

        private int GetUniqueID()
        {
            // A new Random on each call; Next returns a value from 0 up to int.MaxValue - 1.
            Random random = new Random();
            return random.Next();
        }

    }

    /// <summary>
    /// Maps a '|'-separated reply to named fields by fixed positions; when the reply has no '|',
    /// every field stays null.
    /// </summary>
    public class CardlinkSaleResponce
    {
        public string SessionID { get; set; }
        public string MessageType { get; set; }
        public string MessageCode { get; set; }
        public string ResponceCode { get; set; }
        public string ResponceCodeMessage { get; set; }
        public string CardType { get; set;}
        public string CardNumber { get; set; }
        public string ReferenceNumber { get; set; }
        public string AuthorizationCode { get; set; }
        public string BatchNumber { get; set; }
        public string Amount { get; set; }
        public string MessageOptions { get; set; }

        public string ExpiryDate { get; set;}

        public string Mid { get; set; }

        public string Tid { get; set; }

        public string Rrn { get; set; }

        public string TransactionID { get; set; }

        public string AadeTransactionID { get; set; }

        public string Tc { get; set; }

        public CardlinkSaleResponce(string EftMessageResponce)
        {
            if (EftMessageResponce.Contains("|"))
            {
                string[] ArrayMessage = EftMessageResponce.Split('|');
                // If the reply is shorter than a needed index, fields read before the failing one
                // keep their values, later ones stay null, and ResponceCodeMessage holds the
                // exception text.
                try
                {
                    ExpiryDate = "";
                    SessionID = ArrayMessage[1];
                    MessageType = ArrayMessage[2];
                    MessageCode = ArrayMessage[3];
                    ResponceCode = ArrayMessage[4];
                    ResponceCodeMessage = ArrayMessage[5];
                    CardType = ArrayMessage[6];
                    CardNumber = ArrayMessage[7];
                    Rrn = ArrayMessage[8];
                    AuthorizationCode = ArrayMessage[9];
                    BatchNumber = ArrayMessage[10];
                    Amount = ArrayMessage[11];
                    // Leading zeros are trimmed from Tid, so "00012345" becomes "12345".
                    Tid = ArrayMessage[17].TrimStart('0');
                    Mid = ArrayMessage[18];
                    Tc = ArrayMessage[28];
                    AadeTransactionID = ArrayMessage[45];
                } catch (Exception ex)
                {
                    ResponceCodeMessage = ex.Message;
                }

            }
        }

        /// <summary>
        /// Same mapping for a second reply layout whose positions differ from Tid onward (15, 17,
        /// 25, 42 instead of 17, 18, 28, 45); the Refund flag is never read, and passing either
        /// bool selects this layout.
        /// </summary>
        public CardlinkSaleResponce(string EftMessageResponce, bool Refund)
        {
            if (EftMessageResponce.Contains("|"))
            {
                string[] ArrayMessage = EftMessageResponce.Split('|');
                try
                {
                    ExpiryDate = "";
                    SessionID = ArrayMessage[1];
                    MessageType = ArrayMessage[2];
                    MessageCode = ArrayMessage[3];
                    ResponceCode = ArrayMessage[4];
                    ResponceCodeMessage = ArrayMessage[5];
                    CardType = ArrayMessage[6];
                    CardNumber = ArrayMessage[7];
                    Rrn = ArrayMessage[8];
                    AuthorizationCode = ArrayMessage[9];
                    BatchNumber = ArrayMessage[10];
                    Amount = ArrayMessage[11];
                    Tid = ArrayMessage[15].TrimStart('0');
                    Mid = ArrayMessage[17];
                    Tc = ArrayMessage[25];
                    AadeTransactionID = ArrayMessage[42];
                }
                catch (Exception ex)
                {
                    ResponceCodeMessage = ex.Message;
                }
            }


        }
    }
}
