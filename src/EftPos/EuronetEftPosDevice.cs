/*
 * Sends card sales and refunds to a terminal through the SerialInterface library and turns the
 * reply into a SaleResponse. Sale and Refund both funnel into Transaction. Transaction fills a
 * RequestClass with the amount, a random reference and fixed serial settings, sends it with
 * eftPOS_Request and copies the reply fields across. No state is kept between calls, since each
 * transaction builds its own request, reply and interface objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.ServiceModel;
using Newtonsoft.Json;
using IxviRo.EftPos.WebEcr;

namespace IxviRo.EftPos
{
    class EuronetEftPosDevice : EftPosDevice
    {
        public EuronetEftPosDevice(EftPosSettings EftPosSettings, bool IsDemo) : base(EftPosSettings, IsDemo)
        {
        }

        /// <summary>
        /// Reports false whatever Message holds.
        /// </summary>
        public override bool CheckHealth(string Message)
        {
            return false;
        }

        public override SaleResponse GetPreloaded(string Reference)
        {
            throw new NotImplementedException();
        }

        public override List<WebEcrTerminal> GetTerminals()
        {
            throw new NotImplementedException();
        }

        public override void Initialize()
        {

        }

        /// <summary>
        /// Reports false.
        /// </summary>
        public override bool RedeemApiKey()
        {
            return false;
        }

        public override SaleResponse Refund(SaleRequest Request)
        {
            // Strips every minus sign, so "-1250" is sent as "1250". The caller's Request is
            // changed too, which makes the returned Response.amount unsigned as well.
            Request.amount = Request.amount.Replace("-", "");
            return Transaction(Request, EuronetTransactionType.REFUND_ONLINE);
        }

        public override SaleResponse Sale(SaleRequest Request)
        {
            return Transaction(Request, EuronetTransactionType.SALE_OnlineOfflineInstallments);
        }

        private SaleResponse Transaction(SaleRequest Request, string TransactionType)
        {
            SerialInterface.RequestClass EuronetRq = new SerialInterface.RequestClass();

            // Request.amount must be whole-number text, since Convert.ToInt32 throws a
            // FormatException on input such as "12.50". For example, "1250" is sent as
            // "000000001250".
            EuronetRq.SetOriginalTransactionAmount(Convert.ToInt32(Request.amount).ToString("000000000000")); // Required 12 bytes. In case of cashback the amount must include the cashback amount
            EuronetRq.SetTransactionType(TransactionType);

            Random random = new Random();
            // Next excludes its upper bound, so the reference runs from 1 to 8999, and PadLeft
            // turns 42 into "00000042".
            int randomNumber = random.Next(1, 9000);

            String externalReference = randomNumber.ToString().PadLeft(8, '0');
            EuronetRq.SetExternalReferenceNumber(externalReference);

            EuronetRq.SetTipAmount("000000000000"); // Required 12 bytes
            EuronetRq.SetInstallments("0000");
            EuronetRq.SetSchemeType(SchemeType.FinancialTransaction); // Required 1 byte        
            EuronetRq.SetPrintReceipt("Y"); // Required 1 byte

            EuronetRq.SetAskForCard("1"); // Required 1 byte
            EuronetRq.SetComPort("COM1");
            EuronetRq.SetBaudRate(19200);
            EuronetRq.SetPort(Convert.ToInt32("0000"));

            EuronetRq.SetTimerA(5);
            EuronetRq.SetTimerC(70);

            SerialInterface.ReplyClass EuronetRep = new SerialInterface.ReplyClass();

            SerialInterface.SerialInterfaceClass EuronetClass = new SerialInterface.SerialInterfaceClass();
            // eftPOS_Request fills EuronetRep in place and returns an int. A nonzero result
            // becomes status "10" below, while zero takes the terminal's own response code.
            int intRes = EuronetClass.eftPOS_Request(EuronetRq, EuronetRep);

            SaleResponse Response = new SaleResponse();

            if (intRes != 0)
            {
                Response.status = "10";
            }
            else
            {
                Response.status = EuronetRep.GetResponseCode();
            }

            Logger.Info(intRes.ToString());

            // The amounts echo the request rather than the reply. The remaining fields are read
            // from EuronetRep on both the success and the nonzero-result paths.
            Response.amount = Request.amount;
            Response.amountFinal = Request.amount;
            Response.authCode = EuronetRep.GetAuthorizationID();
            Response.bankId = EuronetRep.GetAcquiringBankID();
            Response.batchNo = EuronetRep.GetBatchNumber();
            Response.cardType = EuronetRep.GetCardName();
            Response.PAN = EuronetRep.GetPAN();
            Response.procCode = EuronetRep.GetResponseCode();

            return Response;
        }
    }
}
