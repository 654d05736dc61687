// Stand-in for the vendor's Euronet serial library, which can't be had here. It acts as the
// terminal on COM1: eftPOS_Request computes the reply from the request it is given.
// Rule: approved ("00") unless the amount's cents are 51, which is declined with "03";
// any other port than COM1 answers -1 (no terminal there).
using System;

namespace SerialInterface
{
    public class RequestClass
    {
        internal string Amount, TransactionType, Reference, Tip, ComPort;
        public void SetOriginalTransactionAmount(string value) { Amount = value; }
        public void SetTransactionType(string value) { TransactionType = value; }
        public void SetExternalReferenceNumber(string value) { Reference = value; }
        public void SetTipAmount(string value) { Tip = value; }
        public void SetInstallments(string value) { }
        public void SetSchemeType(string value) { }
        public void SetPrintReceipt(string value) { }
        public void SetAskForCard(string value) { }
        public void SetComPort(string value) { ComPort = value; }
        public void SetBaudRate(int value) { }
        public void SetPort(int value) { }
        public void SetTimerA(int value) { }
        public void SetTimerC(int value) { }
    }

    public class ReplyClass
    {
        internal string ResponseCode = "", AuthorizationId = "", BankId = "", Batch = "", CardName = "", Pan = "";
        public string GetResponseCode() => ResponseCode;
        public string GetAuthorizationID() => AuthorizationId;
        public string GetAcquiringBankID() => BankId;
        public string GetBatchNumber() => Batch;
        public string GetCardName() => CardName;
        public string GetPAN() => Pan;
    }

    public class SerialInterfaceClass
    {
        private static int _batch = 1;

        public int eftPOS_Request(RequestClass request, ReplyClass reply)
        {
            if (request.ComPort != "COM1")
                return -1;
            long cents = long.Parse(request.Amount) + long.Parse(request.Tip ?? "0");
            reply.ResponseCode = long.Parse(request.Amount) % 100 == 51 ? "03" : "00";
            reply.AuthorizationId = reply.ResponseCode == "00" ? (request.TransactionType + request.Reference.Substring(2) + (cents % 100).ToString("00")).PadLeft(6, '0') : "";
            reply.BankId = "EURONET";
            reply.Batch = _batch.ToString("000000");
            reply.CardName = "VISA";
            reply.Pan = "4111********1111";
            return 0;
        }
    }
}
