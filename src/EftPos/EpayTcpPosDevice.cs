/*
 * Drives a payment terminal over a single TCP connection using length-prefixed ASCII frames.
 * Initialize opens the socket and stream and must run before any call that sends or receives. Sale
 * and Refund build a slash-separated request from the SaleRequest, send it, and require a matching
 * CONFIRMED frame within two seconds. They then wait up to three minutes for the result frame,
 * parse it into a SaleResponse and send an acknowledgement frame. CheckHealth sends a heartbeat
 * frame and compares the echoed text, and every frame shares the header layout that BuildFrame
 * writes and ReceiveWithDeadline reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using IxviRo.EftPos.WebEcr;

namespace IxviRo.EftPos
{
    /// <summary>
    /// Keeps one connection open between calls and handles traffic strictly as request followed by
    /// reply. Replies are tied to requests only by the checks in EnsureConfirmed and
    /// ParseResultToSaleResponse.
    /// </summary>
    public class EpayTcpPosDevice : EftPosDevice
    {
        private readonly EftPosSettings _settings;
        private readonly bool _isDemo;

        /// <summary>
        /// Replaced by each Initialize call; _stream is taken from this client and stays null until
        /// Initialize first succeeds.
        /// </summary>
        private TcpClient _client;
        private NetworkStream _stream;

        /// <summary>
        /// Limits passed to ReceiveWithDeadline: two seconds for the CONFIRMED and heartbeat
        /// replies, three minutes for the transaction result.
        /// </summary>
        private static readonly TimeSpan ConfirmTimeout = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan ResultTimeout = TimeSpan.FromSeconds(180); // 3'
        private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(2);

        // Defaults
        private const string Direction = "ERP";
        /// <summary>
        /// Written, together with Direction and the variant, into every outgoing header. Received
        /// headers are sliced at fixed offsets of 3, 2 and 2 characters, matching these lengths.
        /// </summary>
        private const string ProtocolVersion = "10";
        /// <summary>
        /// Sent in the R field of each request and acknowledgement, and required back unchanged in
        /// the CONFIRMED frame.
        /// </summary>
        private const string EcrId = "ERPE0000999";

        public EpayTcpPosDevice(EftPosSettings eftPosSettings, bool isDemo) : base(eftPosSettings, isDemo)
        {
            _settings = eftPosSettings;
            _isDemo = isDemo;
        }

        /// <summary>
        /// Closes any earlier client first, so calling this again reconnects rather than leaving
        /// the old socket open. The 180-second read timeout matches ResultTimeout;
        /// ReceiveWithDeadline narrows it per read and restores it afterwards. On a failed connect
        /// the new client is closed and the exception is rethrown to the caller.
        /// </summary>
        public override void Initialize()
        {
            _client?.Close();
            _client = new TcpClient();
            _client.ReceiveTimeout = (int)ResultTimeout.TotalMilliseconds;
            _client.SendTimeout = 5000;
            try
            {
                _client.Connect(_settings.IpAddress, _settings.Port);
            }
            catch
            {
                _client.Close();
                throw;
            }
            _stream = _client.GetStream();
            _stream.ReadTimeout = (int)ResultTimeout.TotalMilliseconds;
            _stream.WriteTimeout = 5000;
        }

        /// <summary>
        /// Sends an X heartbeat carrying the message reduced to printable ASCII and at most 200
        /// characters, then waits up to two seconds for one frame. It returns true only when the
        /// reply body starts with "X/" and its second slash-separated piece equals the sent text.
        /// An empty message sends "X/", and a reply of "X/" passes because both pieces are empty. A
        /// timeout or closed socket throws rather than returning false.
        /// </summary>
        public override bool CheckHealth(string message)
        {
            // X = heartbeat (host echoes X back)
            var echoText = Sanitize(message, 200);
            Send(BuildFrame($"X/{echoText}"));
            var r = ReceiveWithDeadline(ConfirmTimeout);
            if (!r.Body.StartsWith("X/")) return false;
            var parts = r.Body.Split('/');
            return parts.Length >= 2 && parts[1] == echoText;
        }

        /// <summary>
        /// providerClearText is split on ';' and read by position: index 2 supplies the date/time
        /// and index 3 the amount in cents, which is sent exactly as given. Missing optional fields
        /// take defaults: currency 978 (the ISO 4217 numeric code for the euro), exponent 2, and 0
        /// for the operator and receipt numbers.
        /// </summary>
        public override SaleResponse Sale(SaleRequest request)
        {
            string[] split = request.providerClearText?.Split(';');

            var session = MakeSession(request.sessionNo);
            var amountCents = split[3];
            var currency = string.IsNullOrEmpty(request.currency) ? "978" : request.currency;
            var exponent = string.IsNullOrEmpty(request.exponent) ? "2" : request.exponent;
            var dateTime = NormalizeDateTime(split[2]);
            var operNo = string.IsNullOrEmpty(request.operNo) ? "0" : request.operNo;
            var receipt = string.IsNullOrEmpty(request.EcrReceiptNo) ? "0" : request.EcrReceiptNo;
            // Strips '.' and ',' before parsing, so "1.50" becomes 150 and "1,5" becomes 15. Any
            // other non-digit text makes int.Parse throw before anything is sent.
            var tip = int.Parse(request.tipAmount.Replace(".", "").Replace(",", ""));

            // Request fields in order: A marks a sale, followed by session,
            // amount:currency:exponent, date/time, ECR id, operator, receipt and two fixed fields.
            // Each item becomes one slash-separated segment of the body.
            var sale = new List<string>{
                "A",
                $"S{session}",
                $"F{amountCents}:{currency}:{exponent}",
                $"D{dateTime}",
                $"R{EcrId}",
                $"H{operNo}",
                $"T{receipt}",
                "M0",
                "Q"
            };
            // The whole unsplit providerClearText is also forwarded in a V field.
            if (!string.IsNullOrEmpty(request.providerClearText))
                sale.Add("V" + request.providerClearText);

            // The tip goes in the fourth colon-separated slot of the W field, with the other slots
            // fixed at 0 or empty; a tip of 150 gives "W0:0::150:0:0".
            sale.Add($"W0:0::{tip.ToString()}:0:0");

            // Added only when a signature provider is set. providerId is left-padded to three
            // characters, so "7" becomes "007", and a missing id becomes "000".
            if (!string.IsNullOrEmpty(request.aadeSignaturProvider)) { 
                var provider = string.IsNullOrEmpty(request.providerId) ? "000" : request.providerId.PadLeft(3, '0');
                sale.Add($"X{request.aadeSignaturProvider}:{provider}");
            }
            var body = string.Join("/", sale.ToArray());
            Logger.Debug("EpayTcpPosDevice Sending Sale request: " + body);
            Send(BuildFrame(body));

            // 2) CONFIRMED (≤2s)
            var confirm = ReceiveWithDeadline(ConfirmTimeout);
            Logger.Debug("EpayTcpPosDevice Starting confirm: " + confirm.Body);
            // Throws if the CONFIRMED reply does not echo this request, which stops the flow
            // before the three-minute result wait.
            EnsureConfirmed(confirm.Body, session, amountCents, receipt);

            // 3) RESULT (≤180s)
            var result = ReceiveWithDeadline(ResultTimeout);
            Logger.Debug("EpayTcpPosDevice Sale Result: " + result.Body);
            // The request session is passed so that a result belonging to another session is
            // rejected.
            var response = ParseResultToSaleResponse(result.Body, session);

            // 4) ACK deterministic (no payload)
            var ack = $"R/S{response.sessionNo}/{EcrId}/F{amountCents}/T{receipt}";
            // The acknowledgement echoes the session returned in the result, plus the same ECR id,
            // amount and receipt that were sent. No reply to it is read.
            Send(BuildFrame(ack));
            return response;
        }

        /// <summary>
        /// Follows the same send, confirm, result and acknowledge sequence as Sale, but with Z as
        /// the first field. The amount comes from index 6 of the split providerClearText instead of
        /// index 3; the date still comes from index 2.
        /// </summary>
        public override SaleResponse Refund(SaleRequest request)
        {
            string[] split = request.providerClearText?.Split(';');

            var session = MakeSession(request.sessionNo);
            var amountCents = split[6];
            var currency = string.IsNullOrEmpty(request.currency) ? "978" : request.currency;
            var exponent = string.IsNullOrEmpty(request.exponent) ? "2" : request.exponent;
            var dateTime = NormalizeDateTime(split[2]);
            var operNo = string.IsNullOrEmpty(request.operNo) ? "0" : request.operNo;
            var receipt = string.IsNullOrEmpty(request.EcrReceiptNo) ? "0" : request.EcrReceiptNo;
            var tip = int.Parse(request.tipAmount.Replace(".", "").Replace(",", ""));

            var sale = new List<string>{
                "Z",
                $"S{session}",
                $"F{amountCents}:{currency}:{exponent}",
                $"D{dateTime}",
                $"R{EcrId}",
                $"H{operNo}",
                $"T{receipt}",
                "M0",
                "Q"
            };
            if (!string.IsNullOrEmpty(request.providerClearText))
                sale.Add("V" + request.providerClearText);

            sale.Add($"W0:0::{tip.ToString()}:0:0");

            if (!string.IsNullOrEmpty(request.aadeSignaturProvider))
            {
                var provider = string.IsNullOrEmpty(request.providerId) ? "000" : request.providerId.PadLeft(3, '0');
                sale.Add($"X{request.aadeSignaturProvider}:{provider}");
            }
            var body = string.Join("/", sale.ToArray());
             Send(BuildFrame(body));

            // 2) CONFIRMED (≤2s)
            var confirm = ReceiveWithDeadline(ConfirmTimeout);
             EnsureConfirmed(confirm.Body, session, amountCents, receipt);

            // 3) RESULT (≤180s)
            var result = ReceiveWithDeadline(ResultTimeout);
            var response = ParseResultToSaleResponse(result.Body, session);
            // refundReference is copied onto the response only when the request carries one; the
            // parsed result never sets it.
            if (!string.IsNullOrEmpty(request.refundReference))
                response.refundReference = request.refundReference;

            // 4) ACK deterministic (no payload)
            var ack = $"R/S{response.sessionNo}/{EcrId}/F{amountCents}/T{receipt}";
            Send(BuildFrame(ack));

            return response;
        }

        /// <summary>
        /// Reports false without any network traffic.
        /// </summary>
        public override bool RedeemApiKey()
        {
            return false;
        }

        /// <summary>
        /// Returns a new empty list without contacting the terminal.
        /// </summary>
        public override List<IxviRo.EftPos.WebEcr.WebEcrTerminal> GetTerminals()
        {
            return new List<IxviRo.EftPos.WebEcr.WebEcrTerminal>();
        }

        // TCP has no queued/preloaded results.
        public override SaleResponse GetPreloaded(string Reference)
        {
            // Every call throws NotSupportedException, so callers must not route preloaded lookups
            // to this device type.
            throw new NotSupportedException(
                "Θα το υλοποιήσω με ροές RESEND-ONE/RESEND-ALL όταν μου δώσεις τα inputs.");
        }

        // =======================
        // Helpers
        // =======================

        private byte[] BuildFrame(string bodyAscii)
        {
            // Frame layout: two length bytes, high byte first, then direction, variant, version
            // and body as ASCII. The length counts only the payload, not its own two bytes. For
            // example, body "X/hi" gives 3+2+2+4 = 11, so the frame starts 0x00 0x0B and is 13
            // bytes long. Non-ASCII characters are encoded as '?'.
            var dirA = Encoding.ASCII.GetBytes(Direction);
            var variantA = Encoding.ASCII.GetBytes("03"); // message variant
            var versionA = Encoding.ASCII.GetBytes(ProtocolVersion);
            var bodyA = Encoding.ASCII.GetBytes(bodyAscii);

            int payloadLen = dirA.Length + variantA.Length + versionA.Length + bodyA.Length;
            byte[] frame = new byte[2 + payloadLen];
            // Shift and mask split the length big-endian, keeping only its low 16 bits: 300
            // becomes 0x01 then 0x2C.
            frame[0] = (byte)((payloadLen >> 8) & 0xFF);
            frame[1] = (byte)(payloadLen & 0xFF);

            // Each piece is copied directly after the previous one, with offsets starting 2 bytes
            // in, past the length header.
            Buffer.BlockCopy(dirA, 0, frame, 2, dirA.Length);
            Buffer.BlockCopy(variantA, 0, frame, 2 + dirA.Length, variantA.Length);
            Buffer.BlockCopy(versionA, 0, frame, 2 + dirA.Length + variantA.Length, versionA.Length);
            Buffer.BlockCopy(bodyA, 0, frame, 2 + dirA.Length + variantA.Length + versionA.Length, bodyA.Length);
            return frame;
        }

        private void Send(byte[] data)
        {
            // Writes the whole frame in one call under the five-second WriteTimeout set in
            // Initialize.
            _stream.Write(data, 0, data.Length);
            _stream.Flush();
        }

        /// <summary>
        /// Holds one decoded frame: the three header pieces and the body text.
        /// </summary>
        private sealed class ReceiveResult
        {
            public string Dir;
            public string Variant;
            public string Version;
            public string Body;
        }

        /// <summary>
        /// Reads one whole frame: two length bytes, then exactly that many payload bytes. It splits
        /// the first 7 payload bytes into direction (3), variant (2) and version (2) and decodes
        /// the rest as the body. The timeout applies to each underlying Read call, not to the frame
        /// as a whole. The earlier ReadTimeout is restored in finally even when a read throws, and
        /// a payload shorter than 7 bytes makes the GetString calls throw.
        /// </summary>
        private ReceiveResult ReceiveWithDeadline(TimeSpan timeout)
        {
            int original = _stream.ReadTimeout;
            try
            {
                _stream.ReadTimeout = (int)timeout.TotalMilliseconds;

                // read length
                byte[] lenB = ReadExact(2);
                // Rebuilds the big-endian length: bytes 0x00 0x0B give 11.
                int payloadLen = ((lenB[0] & 0xFF) << 8) | (lenB[1] & 0xFF);
                byte[] payload = ReadExact(payloadLen);

                var dir = Encoding.ASCII.GetString(payload, 0, 3);
                var variant = Encoding.ASCII.GetString(payload, 3, 2);
                var version = Encoding.ASCII.GetString(payload, 5, 2);
                var body = Encoding.ASCII.GetString(payload, 7, payloadLen - 7);

                return new ReceiveResult
                {
                    Dir = dir,
                    Variant = variant,
                    Version = version,
                    Body = body
                };
            }
            finally
            {
                _stream.ReadTimeout = original;
            }
        }

        /// <summary>
        /// Loops because a single Read can return fewer bytes than requested. A zero return means
        /// the peer closed the connection, and the method throws. A len of 0 returns an empty array
        /// without reading.
        /// </summary>
        private byte[] ReadExact(int len)
        {
            var buffer = new byte[len];
            int off = 0;
            while (off < len)
            {
                int n = _stream.Read(buffer, off, len - off);
                if (n <= 0) throw new Exception("Socket closed");
                off += n;
            }
            return buffer;
        }

        /// <summary>
        /// Validates the CONFIRMED body against the request. It needs at least five slash-separated
        /// parts, including an R part equal to EcrId and F and T parts whose text before the first
        /// ':' equals the amount and the receipt. The S part must equal the session unless the
        /// session is empty or "POSTXN". MakeSession passes a six-character "POSTXN" through
        /// unchanged, so that value switches the session check off. Any failed check throws.
        /// </summary>
        private void EnsureConfirmed(string confirmBody, string session, string amountCents, string receipt)
        {
            var parts = confirmBody.Split('/');
            if (parts.Length < 5)
                throw new Exception("Invalid CONFIRMED format");

            // Any matching part is enough, and parts are recognised only by their first letter, so
            // their order is not checked.
            var cS = parts.Any(p => p.StartsWith("S") && p.Substring(1) == session);
            Logger.Debug("EpayTcpPosDevice Confirm session expected: " + session + " Confirm result: " + cS.ToString());
            var cF = parts.Any(p => p.StartsWith("F") && p.Substring(1).Split(':')[0] == amountCents);
            Logger.Debug("EpayTcpPosDevice Confirm amount expected: " + amountCents + " Confirm result: " + cF.ToString());
            var cR = parts.Any(p => p.StartsWith("R") && p.Substring(1) == EcrId);
            Logger.Debug("EpayTcpPosDevice Confirm EcrId expected: " + EcrId + " Confirm result: " + cR.ToString());
            var cT = parts.Any(p => p.StartsWith("T") && p.Substring(1).Split(':')[0] == receipt);
            Logger.Debug("EpayTcpPosDevice Confirm receipt expected: " + receipt + " Confirm result: " + cT.ToString());

            var sessionChecked = !string.IsNullOrEmpty(session) && session != "POSTXN";
            if ((sessionChecked && !cS) || !cF || !cR || !cT)
                throw new Exception("CONFIRMED does not match request");
        }

        /// <summary>
        /// Reads the result body by part prefixes. The first S part is the session, and the C part
        /// is the processing code, which becomes procCode (empty when absent), status (null when
        /// absent) and message via MapRspMessage. A session mismatch throws, under the same
        /// empty/"POSTXN" exemption as EnsureConfirmed. Card details come only from a D part;
        /// without one the response carries just the session and code fields.
        /// </summary>
        private SaleResponse ParseResultToSaleResponse(string body, string expectedSession)
        {
            var parts = body.Split('/');

            string sessionNo = GetFirstStartingWith(parts, "S", skip: 0)?.Substring(1);
            string procCode = GetFirstStartingWith(parts, "C", skip: 0)?.Substring(1);

            if (!string.IsNullOrEmpty(expectedSession) && expectedSession != "POSTXN" && sessionNo != expectedSession)
                throw new Exception($"Session mismatch. Expected {expectedSession}, got {sessionNo}");

            var sr = new SaleResponse
            {
                sessionNo = sessionNo,
                procCode = procCode ?? "",
                status = procCode,
                message = MapRspMessage(procCode)
            };

            var dPart = GetFirstStartingWith(parts, "D", skip: 0);
            if (!string.IsNullOrEmpty(dPart))
            {
                // D holds colon-separated positional fields. Safe returns null for any index past
                // the end, so a short D part leaves the later properties null and the tip at 0.
                // Indexes 1, 6 and 7 are not read.
                var d = dPart.Substring(1).Split(':');
                string cardType = Safe(d, 0);
                
                sr.cardType = cardType;
                // isIris is set only when the card type equals the literal here exactly, case
                // included.
                if (cardType == "IRIS") { sr.isIris = true; }
                sr.PAN = Safe(d, 2);
                sr.amount = Safe(d, 3);//amount in total
                sr.amountFinal = Safe(d, 4);//amount in euro and cents
                sr.tipAmount = ToInt(Safe(d, 5));
                sr.bankId = Safe(d, 8);
                sr.TID = Safe(d, 9);
                sr.batchNo = Safe(d, 10);
                sr.RRN = Safe(d, 11);
                sr.STAN = Safe(d, 12);
                sr.authCode = Safe(d, 13);
                sr.timestamp = Safe(d, 14);
                // The second S part, after the session, supplies the transaction id; it is read
                // only when a D part exists.
                var aade_transactionid_part = GetFirstStartingWith(parts, "S", skip: 1);
                if (!string.IsNullOrEmpty(aade_transactionid_part))
                {
                    sr.aadeTransactionId = aade_transactionid_part.Substring(1);
                }
            }

            return sr;
        }

        /// <summary>
        /// Returns the match at position skip among non-empty entries that start with prefix. With
        /// parts ["S000042", "C00", "S777"] and prefix "S", skip 0 gives "S000042" and skip 1 gives
        /// "S777". Returns null when there are fewer matches.
        /// </summary>
        private static string GetFirstStartingWith(string[] arr, string prefix, int skip = 0)
        {
            foreach (var s in arr)
            {
                if (!string.IsNullOrEmpty(s) && s.StartsWith(prefix))
                {
                    if (skip == 0) return s;
                    skip--;
                }
            }
            return null;
        }

        /// <summary>
        /// Bounds-checked read that returns null for a null array or an out-of-range index instead
        /// of throwing.
        /// </summary>
        private static string Safe(string[] arr, int idx)
        {
            if (arr == null) return null;
            if (idx < 0 || idx >= arr.Length) return null;
            return arr[idx];
        }

        /// <summary>
        /// Parses an int, returning 0 for null, empty or non-numeric text.
        /// </summary>
        private static int ToInt(string s)
        {
            int v;
            return int.TryParse(s, out v) ? v : 0;
        }

        /// <summary>
        /// Produces a six-character session. A given value is left-padded with '0' and cut to its
        /// first six characters, so "42" becomes "000042" and "1234567" becomes "123456". Without
        /// one, a random number from 0 to 999998 is formatted to six digits.
        /// </summary>
        private static string MakeSession(string given)
        {
            if (!string.IsNullOrEmpty(given))
            {
                return given.PadLeft(6, '0').Substring(0, 6);
            }
            return new Random().Next(0, 999999).ToString("D6");
        }

        // yyyyMMddHHmmss
        private static string NormalizeDateTime(string s)
        {
            // Any 14-character string passes through unchanged, with no check of its content.
            // Other text is parsed with the current culture and reformatted, and unparseable or
            // empty input falls back to the local current time.
            if (!string.IsNullOrEmpty(s) && s.Length == 14) return s;
            DateTime dt;
            if (DateTime.TryParse(s, out dt)) return dt.ToString("yyyyMMddHHmmss");
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Keeps only the characters 0–9 and returns "0" when nothing remains: "a1b2" gives "12",
        /// while null or "ab" gives "0".
        /// </summary>
        private static string OnlyDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return "0";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= '0' && c <= '9') sb.Append(c);
            }
            var o = sb.ToString();
            if (o.Length == 0) o = "0";
            return o;
        }

        /// <summary>
        /// Keeps printable ASCII, space through '~', then cuts the result to maxLen, so the limit
        /// counts only kept characters. Null or empty input returns an empty string.
        /// </summary>
        private static string Sanitize(string s, int maxLen)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // ASCII subset 0x20..0x7E
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= 0x20 && c <= 0x7E) sb.Append(c);
            }
            var t = sb.ToString();
            if (t.Length > maxLen) return t.Substring(0, maxLen);
            return t;
        }

        /// <summary>
        /// Same code table as the TCP branch of GetResponseMessage; a null code gives "Unknown".
        /// </summary>
        private static string MapRspMessage(string code)
        {
            switch (code)
            {
                case "00": return "Approved";
                case "03": return "User cancel/timeout";
                case "04": return "Declined by terminal";
                case "05": return "Declined by host";
                case "06": return "Communication problem";
                case "09": return "Bank host unreachable";
                case "33": return "Generic decline";
                case "66": return "EFTPOS system error";
                default: return "Unknown";
            }
        }
    }
}
