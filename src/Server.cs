/*
 * Listens on the loopback address for payment requests from the local POS. It accepts one
 * connection at a time asynchronously and reads a single receive of up to 1024 bytes. The text is
 * split on '|' into a TransactionRequest, and terminal settings are chosen by keyword.
 * EFTPosParser then builds the SaleRequest, the device runs Sale or Refund, and the serialized
 * TransactionResponce is sent back before the socket closes. A progress form is shown while the
 * device is working.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Globalization;
using System.Threading;
using IxviRo.EftPos;
using IxviRo.Parochos;

namespace IxviRo
{
    public class Server
    {
        /// <summary>
        /// The one listening socket; it stays open for the life of the object, and every accept is
        /// started on it.
        /// </summary>
        private Socket _sockerServer;
        private Settings _settings;
        public Server(Settings Settings)
        {
            _settings = Settings;
            _sockerServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Payments are asked for by the POS of this machine only: other stations run their own.
            _sockerServer.Bind(new IPEndPoint(IPAddress.Loopback, _settings.ServerPort));
            // Up to 50 connections can wait in the queue while one is being accepted.
            _sockerServer.Listen(50);
            // Starts the first accept; AcceptCallback starts the next one in its finally block, so
            // an accept stays pending even when EndAccept throws.
            _sockerServer.BeginAccept(new AsyncCallback(AcceptCallback), null);
        }
        private void AcceptCallback(IAsyncResult AR)
        {
            try
            {
                //It is essential to do this, for some reason its not the same on all PC's
                System.Threading.Thread.Sleep(100);
                Socket accepted = _sockerServer.EndAccept(AR);
                Logger.Info("Client connected: " + accepted.RemoteEndPoint.ToString());
                // Each connection reads into its own buffer.
                var buffer = new byte[1024];
                // The accepted socket travels as the async state, and ReceiveCallback reads it
                // back from there.
                accepted.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, ar => ReceiveCallback(ar, buffer), accepted);
            }
            catch (Exception Ex)
            {
                Logger.Error(Ex);
            }
            finally
            {
                _sockerServer.BeginAccept(new AsyncCallback(AcceptCallback), null);
            }
        }
        private void ReceiveCallback(IAsyncResult AR, byte[] buffer)
        {
            try
            {
                var socket = (Socket)AR.AsyncState;
                // EndReceive returns 0 when the client closes without sending; the empty text then
                // makes ResponseToClient return at once. Only this first receive is read, so text
                // past 1024 bytes or sent in a later packet is not processed.
                int received = socket.EndReceive(AR);
                var Data = new byte[received];
                Array.Copy(buffer, Data, received);
                // Encoding.Default decodes the request and also encodes every reply below, so both
                // directions use one encoding.
                string Text = Encoding.Default.GetString(Data);
                Logger.Info("Received message: " + Text);                
                // End is called in the finally block, so each Begin is paired with an End even
                // when handling fails.
                EftActivity.Begin();
                try
                {
                    ResponseToClient(Text, socket);
                }
                catch
                {
                    
                }
                finally
                {
                    EftActivity.End();
                    socket.Close();
                }
            }
            catch (Exception Ex)
            {
                Logger.Error(Ex);
            }
        }
        private void ResponseToClient(string Message, Socket Socket)
        {
            // Nothing is sent back for an empty message; the finally block in ReceiveCallback
            // still closes the socket.
            if (string.IsNullOrEmpty(Message))
            {
                return;
            }
            frmProgressBar frm = null;
            var cts = new CancellationTokenSource();
            try
            {
                // Field layout: 0 is the transaction type number, 1 the payment keyword, 2 the
                // amount, 3 the clear text, 4 the signature and 5 an optional refund reference. A
                // message with fewer than five fields throws IndexOutOfRangeException, which the
                // catch below reports to the client.
                var fields = Message.Split('|');
                var paymentKeyword = fields[1];    
                Logger.Info(paymentKeyword + " " + fields[2]);
                decimal amount = 0; 
                bool parsed = false;
                try
                {

                    // Invariant culture means a dot is the decimal separator and commas are group
                    // separators, so "1,234.50" parses as 1234.50.
                    parsed = decimal.TryParse(fields[2], NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
                    Logger.Info("Parse string amount to decimal: " + parsed.ToString());
                    
                }
                catch (Exception Ex)
                {
                    Logger.Info(amount.ToString());
                    Logger.Error(Ex);
                }                
                if (!parsed)
                {
                    throw new FormatException("Μη έγκυρο ποσό: " + fields[2]);
                }
                Logger.Info(amount.ToString());
                Logger.Info("Έναρξη δημιουργίας Transaction request");
                TransactionRequest Request = new TransactionRequest();
                Request.PaymentKeyWord = paymentKeyword;
                Request.Amount = amount;
                Request.ClearText = fields[3];
                Request.Signature = fields[4];
                Request.RefundReference = fields.Length > 5 ? fields[5] : string.Empty;
                // A number that names no TransactionType still converts; the device call below
                // then runs neither Sale nor Refund.
                Request.TransactionType = (TransactionType)Convert.ToInt32(fields[0]);
                Logger.Debug("TransactionRequest.Amount: " + Request.Amount.ToString());
                frm = frmMain.ShowProgress(_settings, cts);
                frmMain.UpdateProgress(frm, "Ανάγνωση ρυθμίσεων...");
                Logger.Info("Ανάγνωση ρυθμίσεων");
                // Null means no terminal is configured; the client gets a failure reply and the
                // method returns early after closing the progress form.
                var EftPosSettings = GetPosSettings(Request);
                if (EftPosSettings == null)
                {
                    Logger.Info("Δεν βρέθηκε εγκατεστημένο τερματικό Pos");
                    var error = new TransactionResponce()
                    {
                        Success = false,
                        ErrorMessage = "Δεν βρέθηκε εγκατεστημένο τερματικό Pos."
                    };
                    frmMain.CloseProgress(frm);
                    Socket.Send(Encoding.Default.GetBytes(error.Serialize()));
                    return;
                }
                frmMain.UpdateProgress(frm, "Προετοιμασία συναλλαγής...");
                Logger.Info("Προετοιμασία συναλλαγής...");
                // Enum.Parse throws ArgumentException when the configured type text names no
                // EftPosType, and the catch reports it.
                SaleRequest saleRequest = EFTPosParser.CreateSaleRequest(Request, (EftPosType)Enum.Parse(typeof(EftPosType), EftPosSettings.Type));
                saleRequest.providerId = _settings.Provider?.ProviderId;
                saleRequest.vivaProviderId = _settings.Provider?.VivaProviderId;
                // The message carries no tip.
                saleRequest.tipAmount = 0m.ToStringWithDot();
                Logger.Info("Δημιουργία υπηρεσίας τερματικού...");
                Logger.Info("Ip:" + EftPosSettings.IpAddress + " - Port:" + EftPosSettings.Port.ToString() + " - Type:" + EftPosSettings.Type + " - LogLevel:" + EftPosSettings.LogLevel);

                var EftDevice = EftPosFactory.CreateEftPosDevice(EftPosSettings, _settings.IsDemo);
                if (EftDevice == null)
                {
                    throw new Exception("Ο τύπος τερματικού " + EftPosSettings.Type + " δεν υποστηρίζεται.");
                }
                frmMain.UpdateProgress(frm, "Επικοινωνία με τερματικό σε εξέλιξη...");
                EftDevice.Initialize();
                SaleResponse response = default(SaleResponse);
                // When the type is neither Sale nor Refund, response stays null and
                // CreateTransactionResponce throws, so the client gets a failure reply.
                if (Request.TransactionType == TransactionType.Sale)
                {
                    response = EftDevice.Sale(saleRequest, cts.Token);
                }
                else if (Request.TransactionType == TransactionType.Refund)
                {
                    response = EftDevice.Refund(saleRequest, cts.Token);
                }

                // Settings are saved only after a device call that returned; a throwing call skips
                // this save.
                _settings.Save();
                frmMain.UpdateProgress(frm, "Ανάγνωση δεδομένων απο τερματικό...");
                var TransactionResponce = EFTPosParser.CreateTransactionResponce(response, (EftPosType)Enum.Parse(typeof(EftPosType), EftPosSettings.Type));
                Logger.Info("Ολοκλήρωση διαδικασίας...");
                Logger.Info(TransactionResponce.Serialize());
                Socket.Send(Encoding.Default.GetBytes(TransactionResponce.Serialize()));
            }
            catch (Exception Ex)
            {
                Logger.Error(Ex);
                // The client is answered with the failure instead of being left waiting.
                try
                {
                    Socket.Send(Encoding.Default.GetBytes(new TransactionResponce() { Success = false, ErrorMessage = Ex.Message }.Serialize()));
                }
                catch (SocketException) { }
            }
            // Closes the progress form after both the success and the failure paths; the early
            // return above closes it itself.
            frmMain.CloseProgress(frm);
        }

        /// <summary>
        /// Picks the terminal with an exact, case-sensitive keyword match, then the first one
        /// marked Default, then the first in the list. The result is null for an empty list, or
        /// when an exception is thrown and logged here.
        /// </summary>
        private EftPosSettings GetPosSettings(TransactionRequest Request)
        {
            EftPosSettings result = null;
            var keyword = Request.PaymentKeyWord;
            try
            {
                result = _settings.EftPosSettings.Where(a => string.Equals(a.Keyword, keyword)).FirstOrDefault();
                if (result == null)
                {
                    result = _settings.EftPosSettings.Where(a => a.Default == true).FirstOrDefault();
                }
                if (result == null)
                {
                    result = _settings.EftPosSettings.FirstOrDefault();
                }
            }
            catch(Exception Ex)
            {
                Logger.Error(Ex);
            }
            return result;         
        }
    }
}
