/*
 * Turns a payment request into the SaleRequest sent to a card terminal, and turns the terminal's
 * SaleResponse back into one of two reply shapes. Both CreateSaleRequest overloads copy the fields
 * every terminal shares, then switch on the terminal type to choose the session number and the
 * amount format: digits without a separator for most types, or the text left as it is for
 * Cardlink. CreateTransactionResponce and CreateICGResponse read the response status and
 * processing code per type to decide success and pick the error text. The class holds no state;
 * each call builds new objects and reads the local clock for timestamps.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json;
using IxviRo.EftPos;
using Newtonsoft.Json.Linq;
using System.Web.Script.Serialization;
using System.Web;
using System.Net.Http;
using IxviRo.ICG;

namespace IxviRo
{
    /// <summary>
    /// Has no fields, so calls made at the same time from separate server connections share nothing
    /// through this class.
    /// </summary>
    public static class EFTPosParser
    {
        /// <summary>
        /// Builds the request from an ICG request: the shared fields come from the initializer, and
        /// the type switch then adds the session number and amounts. A null request throws
        /// ArgumentNullException, and an empty SignatureClearText throws before any request is
        /// returned.
        /// </summary>
        public static SaleRequest CreateSaleRequest(ICGRequest ICGRequest, EftPosType Type)
        {
            if (ICGRequest == null)
            {
                throw new ArgumentNullException("ICGRequest");
            }
            // serie_number joins series and ticket number with one space, so series A and ticket
            // 15 give "A 15"; timestamp is the local time as 14 digits, from the four-digit year
            // down to seconds.
            SaleRequest saleRequest = new EftPos.SaleRequest()
            {
                currency = "978",             
                AFM = string.Empty,
                ecrNo = ICGRequest.Caja,
                EcrReceiptNo = ICGRequest.NumTicket,
                serie_number = ICGRequest.SerieTicket + " " + ICGRequest.NumTicket, //ticket serie + Number 
                exponent = "2",
                operNo = ICGRequest.CodCajera.ToString(),
                timestamp = DateTime.Now.ToString("yyyyMMddHHmmss"),
                VAT1 = string.Empty,
                VAT2 = string.Empty,
                VAT3 = string.Empty,
                VAT4 = string.Empty,
                aadeMark = ICGRequest.Mark,
                aadeProviderUid = ICGRequest.Uid,
                aadeSignaturProvider = ICGRequest.ProvidersSignature,
                terminalId = ICGRequest.TerminalID,
                providerClearText = ICGRequest.SignatureClearText,
                isPreloaded = ICGRequest.IsPreloaded,                
                refundReference = ICGRequest.RefundReference                
            };
            //Propina
            saleRequest.tipAmount = ICGRequest.Propina.ToStringWithDot();
            // With no clear text, the exception message is the ProvidersSignature text when that
            // is not empty, otherwise the fixed text; neither case returns a request.
            if (string.IsNullOrEmpty(ICGRequest.SignatureClearText))
            {
                if (!string.IsNullOrEmpty(ICGRequest.ProvidersSignature))
                {
                    throw new Exception(ICGRequest.ProvidersSignature);
                }
                else
                    throw new Exception("SignatureClearText is empty");
            }
            // The third semicolon-separated field of the clear text is the provider timestamp, so
            // "a;b;c" gives "c"; clear text with fewer than three fields throws
            // IndexOutOfRangeException here.
            saleRequest.aadeProviderTimestamp = ICGRequest.SignatureClearText.Split(';')[2];
            // A type not named in any case below leaves sessionNo, amount and the amount breakdown
            // as the initializer left them.
            switch (Type)
            {
                case EftPosType.Mellon:
                case EftPosType.MellonWebEcr:
                case EftPosType.EpayWebEcr:
                case EftPosType.AtticaWebEcr:
                case EftPosType.PancretaWebEcr:
                case EftPosType.PbtWebEcr:
                case EftPosType.NexiWebEcr:
                case EftPosType.NexiAndroidWebEcr:
                case EftPosType.ToraWebEcr:
                case EftPosType.WorldlineWebEcr:
                case EftPosType.NbgWebEcr:
                case EftPosType.CosmoteWebEcr:
                case EftPosType.JccWebEcr:
                case EftPosType.MyPosWebEcr:
                case EftPosType.EdpsWebEcr:
                case EftPosType.ProCreditWebEcr:
                    {
                        // The session number is the first clear-text field, so "a;b;c" gives "a".
                        saleRequest.sessionNo = ICGRequest.SignatureClearText.Split(';')[0];
                        var stringAmount = ICGRequest.Importe.ToStringWithDot();
                        // The dot is checked before the comma and only the separator found is
                        // removed, so "12.50" becomes "1250"; text with neither separator leaves
                        // amount unset, unlike the EDPS branches further down, which append "00".
                        if (stringAmount.Contains('.'))
                        {
                            saleRequest.amount = stringAmount.Replace(".", "");
                        }
                        else if (stringAmount.Contains(','))
                        {
                            saleRequest.amount = stringAmount.Replace(",", "");
                        }
                        // These three fields drop both separators without checking, so "7.00"
                        // becomes "700", while "7" stays "7".
                        saleRequest.totalAmount = ICGRequest.Importe.ToStringWithDot().Replace(",", "").Replace(".", "");
                        saleRequest.netAmount = ICGRequest.NetAmount.ToStringWithDot().Replace(",", "").Replace(".", "");                            
                        saleRequest.vatAmount = ICGRequest.VatAmount.ToStringWithDot().Replace(",", "").Replace(".", "");
                        break;
                    }
                case EftPosType.INSS:
                    {
                        // A new GUID string is the session for each INSS request; the amounts
                        // follow the same rules as the web ECR group above.
                        saleRequest.sessionNo = Guid.NewGuid().ToString();
                        var stringAmount = ICGRequest.Importe.ToStringWithDot();
                        if (stringAmount.Contains('.'))
                        {
                            saleRequest.amount = stringAmount.Replace(".", "");
                        }
                        else if (stringAmount.Contains(','))
                        {
                            saleRequest.amount = stringAmount.Replace(",", "");
                        }
                        saleRequest.totalAmount = ICGRequest.Importe.ToStringWithDot().Replace(",", "").Replace(".", "");
                        saleRequest.netAmount = ICGRequest.NetAmount.ToStringWithDot().Replace(",", "").Replace(".", "");
                        saleRequest.vatAmount = ICGRequest.VatAmount.ToStringWithDot().Replace(",", "").Replace(".", "");
                        break;
                    }
                case EftPosType.VivaLocal:
                case EftPosType.VivaCloud:
                    {
                        // Viva types also get a GUID session, but this branch sets only amount,
                        // netAmount and vatAmount and leaves totalAmount unset.
                        saleRequest.sessionNo = Guid.NewGuid().ToString();
                        var stringAmount = ICGRequest.Importe.ToStringWithDot();

                        if (stringAmount.Contains('.'))
                        {
                            saleRequest.amount = stringAmount.Replace(".", "");
                        }
                        else if (stringAmount.Contains(','))
                        {
                            saleRequest.amount = stringAmount.Replace(",", "");
                        }                        
                        saleRequest.netAmount = ICGRequest.NetAmount.ToStringWithDot().Replace(",", "").Replace(".", "");
                        saleRequest.vatAmount = ICGRequest.VatAmount.ToStringWithDot().Replace(",", "").Replace(".", "");
                        break;
                    }
                case EftPosType.Cardlink:
                    {
                        // Cardlink uses the fixed session "000000", and every amount keeps its
                        // separator exactly as ToStringWithDot produced it.
                        saleRequest.sessionNo = "000000";
                        saleRequest.amount = ICGRequest.Importe.ToStringWithDot();
                        saleRequest.netAmount = ICGRequest.NetAmount.ToStringWithDot();
                        saleRequest.vatAmount = ICGRequest.VatAmount.ToStringWithDot();
                        saleRequest.totalAmount = ICGRequest.Importe.ToStringWithDot();                        
                        break;
                    }
                case EftPosType.EDPS:
                    {
                        saleRequest.sessionNo = "000000";
                        var stringAmount = ICGRequest.Importe.ToStringWithDot();
                        var amount = string.Empty;
                        // The comma is checked first, and with no separator "00" is appended: "12"
                        // becomes "1200" and "12.50" becomes "1250". Only amount is set for EDPS;
                        // the total, net and VAT fields stay empty.
                        if (stringAmount.Contains(','))
                        {
                            amount = stringAmount.Replace(",", "");
                        }
                        else if (stringAmount.Contains('.'))
                        {
                            amount = stringAmount.Replace(".", "");
                        }
                        else
                        {
                            amount = stringAmount + "00";
                        }

                        saleRequest.amount = amount;
                        break;
                    }
                case EftPosType.EDPSJson:
                case EftPosType.EpayTcp:
                    {
                        // These two types draw the session from GetRandomSession and format the
                        // amount the same way as EDPS.
                        saleRequest.sessionNo = EftPosExtentionMethods.GetRandomSession();
                        var stringAmount = ICGRequest.Importe.ToStringWithDot();
                        var amount = string.Empty;
                        if (stringAmount.Contains(','))
                        {
                            amount = stringAmount.Replace(",", "");
                        }
                        else if (stringAmount.Contains('.'))
                        {
                            amount = stringAmount.Replace(".", "");
                        }
                        else
                        {
                            amount = stringAmount + "00";
                        }
                        saleRequest.amount = amount;
                        break;
                    }
                case EftPosType.Euronet:
                    {
                        saleRequest.sessionNo = "000000";
                        var stringAmount = ICGRequest.Importe.ToStringWithDot();
                        var amount = string.Empty;
                        if (stringAmount.Contains(','))
                        {
                            amount = stringAmount.Replace(",", "");
                        }
                        else if (stringAmount.Contains('.'))
                        {
                            amount = stringAmount.Replace(".", "");
                        }
                        else
                        {
                            amount = stringAmount + "00";
                        }
                        // The second pass removes whichever separator the first pass left behind:
                        // for "1,234.50" the first pass takes the comma, giving "1234.50", and
                        // this pass takes the dot, giving "123450".
                        if (amount.Contains(','))
                        {
                            amount = amount.Replace(",", "");
                        }
                        if (amount.Contains('.'))
                        {
                            amount = amount.Replace(".", "");
                        }
                        saleRequest.amount = amount;                        
                        break;
                    }
            }
            return saleRequest;
        }
        /// <summary>
        /// Builds the request from the TransactionRequest that Server parses out of the pipe
        /// message. ecrNo and operNo are fixed at "1", and the AADE fields and the amount breakdown
        /// are read from fields of ClearText instead of from separate properties.
        /// </summary>
        public static SaleRequest CreateSaleRequest(TransactionRequest TransactionRequest, EftPosType Type)
        {
            if (TransactionRequest == null)
            {
                throw new ArgumentNullException("TransactionRequest");
            }
            // ClearText needs at least eight semicolon-separated fields, because indexes 0 to 7
            // are read below; fewer fields throw IndexOutOfRangeException. The fields map as 0
            // uid, 1 mark, 2 timestamp, 4 net, 5 VAT, 6 total and 7 terminal id, and field 3 is
            // not read.
            var clearTextFields = TransactionRequest.ClearText.Split(';');

            SaleRequest saleRequest = new EftPos.SaleRequest()
            {
                currency = "978",                
                AFM = string.Empty,
                ecrNo = "1",
                EcrReceiptNo = string.Empty,
                exponent = "2",
                operNo = "1",
                timestamp = DateTime.Now.ToString("yyyyMMddHHmmss"),
                VAT1 = string.Empty,
                VAT2 = string.Empty,
                VAT3 = string.Empty,
                VAT4 = string.Empty,
                aadeSignaturProvider = TransactionRequest.Signature,
                aadeProviderUid = clearTextFields[0],              
                aadeProviderTimestamp = clearTextFields[2],
                vatAmount = clearTextFields[5],
                netAmount = clearTextFields[4],
                aadeMark = clearTextFields[1],
                providerClearText = TransactionRequest.ClearText,                
                totalAmount = clearTextFields[6],
                terminalId = clearTextFields[7],
                refundReference = TransactionRequest.RefundReference,
                sessionNo = EftPosExtentionMethods.GetRandomSession()
            };
            // A type with no case here keeps the random session from the initializer and gets no
            // amount, so only the five types listed set amount on this path.
            switch (Type)
            {
                case EftPosType.Mellon:
                    {
                        // Mellon draws a second random session in place of the one set by the
                        // initializer; its amount follows the dot-then-comma rule, and text with
                        // no separator leaves amount unset.
                        saleRequest.sessionNo = EftPosExtentionMethods.GetRandomSession();
                        var stringAmount = TransactionRequest.Amount.ToStringWithDot();
                        if (stringAmount.Contains('.'))
                        {
                            saleRequest.amount = stringAmount.Replace(".", "");
                        }
                        else if (stringAmount.Contains(','))
                        {
                            saleRequest.amount = stringAmount.Replace(",", "");
                        }
                        break;
                    }
                case EftPosType.Cardlink:
                    {
                        saleRequest.sessionNo = "000000";
                        // Cardlink keeps the amount text with its separator and replaces the
                        // random session with "000000".
                        saleRequest.amount = TransactionRequest.Amount.ToStringWithDot();
                        break;
                    }
                case EftPosType.EDPS:
                    {
                        saleRequest.sessionNo = "000000";
                        var stringAmount = TransactionRequest.Amount.ToStringWithDot();
                        var amount = string.Empty;
                        if (stringAmount.Contains(','))
                        {
                            amount = stringAmount.Replace(",", "");
                        }
                        else if (stringAmount.Contains('.'))
                        {
                            amount = stringAmount.Replace(".", "");
                        }
                        else
                        {
                            amount = stringAmount + "00";
                        }

                        saleRequest.amount = amount;
                        break;
                    }
                case EftPosType.EDPSJson:
                    {
                        // The amount becomes whole hundredths: 12.5 gives 1250. Convert.ToInt32
                        // rounds a decimal to the nearest integer with ties to even, so 12.345
                        // gives 1234.5, which becomes 1234; a result beyond the int range throws
                        // OverflowException. EDPSJson keeps the random session from the
                        // initializer.
                        saleRequest.amount = Convert.ToInt32(TransactionRequest.Amount * 100).ToString();
                        break;
                    }
                case EftPosType.Euronet:
                    {
                        saleRequest.sessionNo = "000000";
                        // Logs the decimal amount with the "N" format before it is turned into
                        // digits.
                        Logger.Debug("Request amount: " + TransactionRequest.Amount.ToString("N"));
                        var stringAmount = TransactionRequest.Amount.ToStringWithDot();
                        var amount = string.Empty;
                        if (stringAmount.Contains(','))
                        {
                            amount = stringAmount.Replace(",", "");
                        }
                        else if (stringAmount.Contains('.'))
                        {
                            amount = stringAmount.Replace(".", "");
                        }
                        else
                        {
                            amount = stringAmount + "00";
                        }
                        // The same second pass as in the ICG overload, so an amount holding both a
                        // comma and a dot ends up as digits only.
                        if (amount.Contains(','))
                        {
                            amount = amount.Replace(",", "");
                        }
                        if (amount.Contains('.'))
                        {
                            amount = amount.Replace(".", "");
                        }
                        saleRequest.amount = amount;
                        break;
                    }
            }
            return saleRequest;
        }
        /// <summary>
        /// Maps the terminal response to the reply written back on the socket. TransactionID and
        /// RefundReference are copied for every type, and the switch then sets Success and
        /// ErrorMessage. A null SaleResponse throws NullReferenceException at the first copy.
        /// </summary>
        public static TransactionResponce CreateTransactionResponce(SaleResponse SaleResponse, EftPosType Type)
        {
            TransactionResponce TransactionResponce = new TransactionResponce();
            TransactionResponce.TransactionID = SaleResponse.aadeTransactionId;
            TransactionResponce.RefundReference = SaleResponse.refundReference;
            switch (Type)
            {
                case EftPosType.Mellon:
                    // Mellon needs both status "000" and procCode "00". Status "000" with procCode
                    // "05" fails, and the message then comes from the status lookup, not from the
                    // processing code.
                    if (SaleResponse.status == "000" && SaleResponse.procCode == "00")
                    {
                        TransactionResponce.Success = true;
                        TransactionResponce.ErrorMessage = SaleResponse.procCode.GetResponseMessage(Type);
                    }
                    else
                    {
                        TransactionResponce.Success = false;
                        TransactionResponce.ErrorMessage = SaleResponse.status.GetStatusMessage(Type);
                    }

                    break;
                case EftPosType.Cardlink:
                    // Cardlink is judged on procCode alone and ignores status; ErrorMessage holds
                    // the processing-code text even when the payment succeeds.
                    TransactionResponce.Success = true;
                    TransactionResponce.ErrorMessage = SaleResponse.procCode.GetResponseMessage(Type);
                    if (SaleResponse.procCode != "00")
                    {
                        TransactionResponce.Success = false;
                        TransactionResponce.ErrorMessage = SaleResponse.procCode.GetResponseMessage(Type);
                    }
                    break;
                case EftPosType.EDPS:
                case EftPosType.EDPSJson:
                    {
                        // For EDPS only status "00" succeeds; "10" and any other status fail the
                        // same way, and the message always comes from procCode.
                        if (SaleResponse.status == "00")
                        {
                            TransactionResponce.Success = true;
                            TransactionResponce.ErrorMessage = SaleResponse.procCode.GetResponseMessage(Type);
                        }
                        else if (SaleResponse.status == "10")
                        {
                            TransactionResponce.Success = false;
                            TransactionResponce.ErrorMessage = SaleResponse.procCode.GetResponseMessage(Type);
                        }
                        else
                        {
                            TransactionResponce.Success = false;
                            TransactionResponce.ErrorMessage = SaleResponse.procCode.GetResponseMessage(Type);
                        }
                        break;
                    }
                case EftPosType.Euronet:
                    {
                        // Euronet succeeds only on status "00", with the message taken from
                        // procCode in both branches.
                        if (SaleResponse.status == "00")
                        {
                            TransactionResponce.Success = true;
                            TransactionResponce.ErrorMessage = SaleResponse.procCode.GetResponseMessage(Type);
                        }
                        else
                        {
                            TransactionResponce.Success = false;
                            TransactionResponce.ErrorMessage = SaleResponse.procCode.GetResponseMessage(Type);
                        }
                        break;
                    }
                default:
                    // The other terminals answer "00" for an approved payment, as CreateICGResponse reads them.
                    TransactionResponce.Success = SaleResponse.status == "00";
                    TransactionResponce.ErrorMessage = SaleResponse.message;
                    break;
            }
            return TransactionResponce;
        }
        /// <summary>
        /// Builds the ICG reply. FechaOp and HoraOp are the local date and time when this method
        /// runs, not values from the terminal. EntryMode "M" and IdOperacion "1" are fixed unless a
        /// Viva branch replaces IdOperacion. After the switch, status "1000" overrides the
        /// description for every type.
        /// </summary>
        public static ICGResponse CreateICGResponse(SaleResponse SaleResponse, EftPosType Type)
        {
            ICGResponse ICGResponse = new ICGResponse() { BatchNum = SaleResponse.batchNo ,
                                                          CodAutorizacion = SaleResponse.authCode ,
                                                          FechaOp = DateTime.Now.ToString("yyyyMMdd"),
                                                          EntryMode = "M",
                                                          HoraOp = DateTime.Now.ToString("HHmmss") ,
                                                          IdOperacion = "1" ,
                                                          IdRTS = SaleResponse.STAN ,
                                                          RefundReference = SaleResponse.refundReference,
                                                          TipAmount = SaleResponse.tipAmount,
                                                          IsIris = SaleResponse.isIris
            };
            switch (Type)
            {
                case EftPosType.Mellon:
                    // For Mellon, status "000" means the terminal answered, and procCode is then
                    // reported with its integer value as CodError, so "05" gives 5.
                    // Convert.ToInt32 throws FormatException on non-numeric text. On other
                    // statuses CodError comes from the status, and RespMessage and IdTransaccion
                    // are not set.
                    if (SaleResponse.status == "000")
                    {
                        ICGResponse.RespCode = SaleResponse.procCode;
                        ICGResponse.RespMessage = SaleResponse.procCode.GetResponseMessage(Type);
                        ICGResponse.CodError = Convert.ToInt32(SaleResponse.procCode);
                        ICGResponse.DescError = SaleResponse.procCode.GetResponseMessage(Type);
                        ICGResponse.IdTransaccion = SaleResponse.aadeTransactionId;
                    }
                    else
                    {
                        ICGResponse.RespCode = SaleResponse.status;
                        ICGResponse.CodError = Convert.ToInt32(SaleResponse.status);
                        ICGResponse.DescError = SaleResponse.status.GetStatusMessage(Type);
                    }
                    break;
                case EftPosType.MellonWebEcr:
                case EftPosType.EpayWebEcr:
                case EftPosType.AtticaWebEcr:
                case EftPosType.PancretaWebEcr:
                case EftPosType.PbtWebEcr:
                case EftPosType.NexiWebEcr:
                case EftPosType.NexiAndroidWebEcr:
                case EftPosType.ToraWebEcr:
                case EftPosType.WorldlineWebEcr:
                case EftPosType.NbgWebEcr:
                case EftPosType.CosmoteWebEcr:
                case EftPosType.JccWebEcr:
                case EftPosType.MyPosWebEcr:
                case EftPosType.INSS:
                case EftPosType.EpayTcp:
                case EftPosType.EdpsWebEcr:
                case EftPosType.ProCreditWebEcr:
                    {
                        // These types answer status "00". On other statuses the terminal's own
                        // message is preferred as the description, and the status lookup is used
                        // only when that message is null or empty.
                        if (SaleResponse.status == "00")
                        {
                            ICGResponse.RespCode = SaleResponse.procCode;
                            ICGResponse.RespMessage = SaleResponse.procCode.GetResponseMessage(Type);
                            ICGResponse.CodError = Convert.ToInt32(SaleResponse.procCode);
                            ICGResponse.DescError = SaleResponse.procCode.GetResponseMessage(Type);
                            ICGResponse.IdTransaccion = SaleResponse.aadeTransactionId;
                        }
                        else
                        {
                            ICGResponse.RespCode = SaleResponse.status;
                            ICGResponse.CodError = Convert.ToInt32(SaleResponse.status);
                            if (!string.IsNullOrEmpty(SaleResponse.message))
                            {
                                ICGResponse.DescError = SaleResponse.message;
                            }
                            else
                            {
                                ICGResponse.DescError = SaleResponse.status.GetStatusMessage(Type);
                            }                            
                        }
                        break;
                    }
                case EftPosType.Cardlink:
                    // For Cardlink the transaction id and RespCode are set whatever the outcome.
                    // CodError becomes 10 only when procCode is not "00"; otherwise it keeps the
                    // value the new ICGResponse started with.
                    ICGResponse.IdTransaccion = SaleResponse.aadeTransactionId;
                    ICGResponse.RespCode = SaleResponse.procCode;
                    ICGResponse.RespMessage = SaleResponse.procCode.GetResponseMessage(Type);
                    if (SaleResponse.procCode != "00")
                    {
                        ICGResponse.CodError = 10;
                        ICGResponse.DescError = SaleResponse.procCode.GetResponseMessage(Type);
                    }
                    break;
                case EftPosType.EDPS:
                case EftPosType.EDPSJson:
                    {
                        // When EDPS fails, RespCode carries the status, CodError is fixed at 10,
                        // and the description still comes from procCode.
                        if (SaleResponse.status == "00")
                        {
                            ICGResponse.RespCode = SaleResponse.procCode;
                            ICGResponse.RespMessage = SaleResponse.procCode.GetResponseMessage(Type);
                            ICGResponse.CodError = Convert.ToInt32(SaleResponse.procCode);
                            ICGResponse.DescError = SaleResponse.procCode.GetResponseMessage(Type);
                            ICGResponse.IdTransaccion = SaleResponse.aadeTransactionId;
                        }
                        else
                        {
                            ICGResponse.RespCode = SaleResponse.status;
                            ICGResponse.CodError = 10;
                            ICGResponse.DescError = SaleResponse.procCode.GetResponseMessage(Type);
                        }
                        break;
                    }
                case EftPosType.Euronet:
                    {
                        // Euronet sets no IdTransaccion in either branch; a failure reports
                        // CodError 10.
                        if (SaleResponse.status == "00")
                        {
                            ICGResponse.RespCode = SaleResponse.procCode;
                            ICGResponse.RespMessage = SaleResponse.procCode.GetResponseMessage(Type);
                            ICGResponse.CodError = Convert.ToInt32(SaleResponse.procCode);
                            ICGResponse.DescError = SaleResponse.procCode.GetResponseMessage(Type);
                        }
                        else
                        {
                            ICGResponse.RespCode = SaleResponse.status;
                            ICGResponse.CodError = 10;
                            ICGResponse.DescError = SaleResponse.procCode.GetResponseMessage(Type);
                        }
                        break;
                    }
                case EftPosType.VivaCloud:
                    {
                        // VivaCloud reports the status as RespCode and the raw procCode as
                        // RespMessage, with no lookup. RRN replaces the fixed IdOperacion, bankId
                        // becomes ClientTicket, and status "00" gives CodError 0. A non-numeric
                        // status makes Convert.ToInt32 throw in either branch.
                        if (SaleResponse.status=="00")
                        {
                            ICGResponse.RespCode = SaleResponse.status;
                            ICGResponse.RespMessage = SaleResponse.procCode;
                            ICGResponse.IdTransaccion = SaleResponse.aadeTransactionId;
                            ICGResponse.IdOperacion = SaleResponse.RRN;
                            ICGResponse.CodError = Convert.ToInt32(SaleResponse.status);
                            ICGResponse.DescError = string.Empty;
                            ICGResponse.ClientTicket = SaleResponse.bankId;
                        }
                        else
                        {                            
                            ICGResponse.RespCode = SaleResponse.status;
                            ICGResponse.CodError = Convert.ToInt32(SaleResponse.status);
                            ICGResponse.DescError = SaleResponse.procCode;                            
                        }
                        break;
                    }
                case EftPosType.VivaLocal:
                    {
                        // VivaLocal maps exactly like VivaCloud.
                        if (SaleResponse.status == "00")
                        {
                            ICGResponse.RespCode = SaleResponse.status;
                            ICGResponse.RespMessage = SaleResponse.procCode;
                            ICGResponse.IdTransaccion = SaleResponse.aadeTransactionId;
                            ICGResponse.IdOperacion = SaleResponse.RRN;
                            ICGResponse.CodError = Convert.ToInt32(SaleResponse.status);
                            ICGResponse.DescError = string.Empty;
                            ICGResponse.ClientTicket = SaleResponse.bankId;
                        }
                        else
                        {
                            ICGResponse.RespCode = SaleResponse.status;
                            ICGResponse.CodError = Convert.ToInt32(SaleResponse.status);
                            ICGResponse.DescError = SaleResponse.procCode;
                        }
                        break;
                    }
            }
            // Runs after the switch for any type and replaces only DescError, even with a null
            // message. For Mellon, status "1000" has already set RespCode to "1000" and CodError
            // to 1000.
            if (SaleResponse.status == "1000")
            {
                ICGResponse.DescError = SaleResponse.message;
            }
            return ICGResponse;
        }        
    }
}
