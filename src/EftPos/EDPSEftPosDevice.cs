/*
 * Drives a terminal through the TerminalOperationsClient service client. Initialize creates the
 * client and fetches PosStaticData, which CheckHealth later tests. Sale and Refund both go through
 * DoTransaction and differ only in the transaction type. GetPreloaded and GetTerminals throw
 * NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.ServiceModel;
using IxviRo.EDPSService;

namespace IxviRo.EftPos
{
    public class EDPSEftPosDevice : EftPosDevice
    {
        private TerminalOperationsClient _client;
        private PosStaticData _posData;

        public EDPSEftPosDevice(EftPosSettings EftPosSettings, bool IsDemo) : base(EftPosSettings, IsDemo)
        {

        }

        public override bool CheckHealth(string Message)
        {
            // Before Initialize _posData is null, so this returns false without touching _client;
            // otherwise it also requires a successful TestCommunication round trip.
            return _posData != null && _posData.IsError == false && _client.TestCommunication();
        }

        public override SaleResponse GetPreloaded(string Reference)
        {
            throw new NotImplementedException();
        }

        public override List<WebEcr.WebEcrTerminal> GetTerminals()
        {
            throw new NotImplementedException();
        }

        public override void Initialize()
        {
            _client = new TerminalOperationsClient();


            try
            {
                _posData = _client.Initialize();
            }
            catch (EndpointNotFoundException)
            {
                // Mono's message here is only "System error.".
                throw new Exception("Το τερματικό δεν είναι προσβάσιμο στη διεύθυνση " + _client.Endpoint.Address.Uri);
            }
            // A reply flagged IsError throws here, but _posData stays set, so CheckHealth keeps
            // returning false afterwards.
            if (_posData.IsError)
                throw new Exception("Πρόβλημα στην επικοινωνία με το τερματικό!");
        }

        public override bool RedeemApiKey()
        {
            return false;
        }

        public override SaleResponse Refund(SaleRequest Request)
        {
            return DoTransaction(Request, EDPSService.TransactionType.Refund);
        }

        public override SaleResponse Sale(SaleRequest Request)
        {
            return DoTransaction(Request, EDPSService.TransactionType.Sale);
        }

        /// <summary>
        /// The request has no member for the provider's signature or clear text: of the AADE
        /// fields only the payment's UID travels, as the ECR reference number.
        /// </summary>
        private SaleResponse DoTransaction(SaleRequest Request, EDPSService.TransactionType Type)
        {
            // The amount is parsed as a whole integer after removing '-', so "-1250" sends 1250
            // and only the type marks a refund; a string containing '.' or ',' throws
            // FormatException. Service faults and parse errors propagate to the caller.
            var data = _client.DoTransaction(new FinancialRequest
            {
                MessageType = MessageType.FinancialTransaction,
                TransactionType = Type,
                Amount = Convert.ToInt64(Request.amount.Replace("-", "")),
                Cashier = Request.operNo,
                ECRReferenceNumber = Request.aadeProviderUid,
                ReceiptNumber = Request.EcrReceiptNo,
                UseTerminalPrinter = EftPosSettings.TerminalPrintReceipt
            });

            SaleResponse ret = new SaleResponse();
            // The service's ResponseCode serves as both status and procCode, and its Cryptogram
            // fills aadeTransactionId.
            ret.status = data.ResponseCode;
            ret.procCode = ret.status;
            ret.authCode = data.AuthId;
            ret.batchNo = data.BatchNumber.ToString();
            ret.STAN = data.STANumber;
            ret.refundReference = data.ReceiptNumber;
            ret.aadeTransactionId = data.Cryptogram;
            return ret;
        }

    }
}
