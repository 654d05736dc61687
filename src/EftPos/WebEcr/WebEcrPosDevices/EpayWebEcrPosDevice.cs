/*
 * Builds sale and refund bodies from the request's semicolon-separated providerClearText and runs
 * them through the inherited ExecuteTransaction, returning its response. The constructor sets url,
 * username and password for the base class, and it also changes the process-wide TLS setting. Here
 * net, VAT and total come from fields 3 to 5 and the amount from field 6, which differs from a
 * layout that puts the amount first.
 */
using System;
using System.Net;
using System.Threading;
using Devices.Notifications.IoC.SelvatroCommands;
using Newtonsoft.Json;

namespace IxviRo.EftPos.WebEcr.WebEcrPosDevices
{
    public class EpayWebEcrPosDevice : BaseWebEcrPosDevice
    {
        public EpayWebEcrPosDevice(EftPosSettings settings, bool isDemo) : base(settings, isDemo)
        {
            // ServicePointManager.SecurityProtocol is static. This assignment therefore limits
            // every later connection made through it in the process to TLS 1.2, not only this
            // device's, and it replaces whatever protocols were set before.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            if (IsDemo)
            {
                url = "https://webecr-test.epayworldwide.com/";
                username = "vendor_account";
                password = "<EPAY_DEMO_PASSWORD>";
            }
            else
            {
                url = "https://webecr.epayworldwide.com:11007/";
                username = EftPosSettings.WebEcrUsername;
                password = EftPosSettings.WebEcrPassword;
            }
            // It follows the branch, so the flag is false in both demo and live mode.
            UseV21Endpoints = false;
        }

        /// <summary>
        /// The clear text needs at least seven fields, or an IndexOutOfRangeException is thrown.
        /// Non-numeric numbers or providerId throw FormatException. Example:
        /// "U;M;T;1000;240;1240;1240" gives NetAmount 1000, VatAmount 240, TotalAmount 1240 and
        /// Amount 1240.
        /// </summary>
        private WebEcrSaleRequest BuildSaleBody(SelvatroCommands.SaleRequest request)
        {
            var providerParts = request.providerClearText.Split(';');

            // The default CustomerReference is the local time formatted ddMMyyyyHHmmss (14
            // digits). It is swapped for the Uid field only when the sale is preloaded.
            WebEcrSaleRequest body = new WebEcrSaleRequest
            {
                TxnType = 0,
                Amount = Convert.ToInt32(providerParts[6]),
                CustomerReference = DateTime.Now.ToString("ddMMyyyyHHmmss"), //AADE
                ProviderData = new ProviderData
                {
                    NetAmount = Convert.ToInt32(providerParts[3]),
                    VatAmount = Convert.ToInt32(providerParts[4]),
                    TotalAmount = Convert.ToInt32(providerParts[5]),
                    SignatureTimestamp = providerParts[2], //AADE
                    Signature = request.aadeSignaturProvider, //AADE
                    Uid = providerParts[0], //AADE
                    ProviderId = int.Parse(request.providerId)
                }
            };

            // Mark is sent only when the second field has text; otherwise it keeps the
            // ProviderData default.
            if (!String.IsNullOrEmpty(providerParts[1]))
                body.ProviderData.Mark = providerParts[1];

            if (request.isPreloaded)
            {
                body.CustomerReference = providerParts[0];
                body.PreloadTransaction = true;
                body.PreloadExpiration = 1440;
            }

            // The tip is parsed after dropping every comma, dot and minus sign: "4.00" becomes
            // 400. A null or empty tip leaves TipAmount unset.
            if (!String.IsNullOrEmpty(request.tipAmount))
                body.TipAmount = Convert.ToInt32(request.tipAmount.Replace(",", "").Replace(".", "").Replace("-", ""));

            return body;
        }

        /// <summary>
        /// Unlike the sale, CustomerReference is always the Uid field and InitialTransaction
        /// carries refundReference. Preloading only adds the flag and the 1440 expiration value.
        /// </summary>
        private WebEcrSaleRequest BuildRefundBody(SelvatroCommands.SaleRequest request)
        {
            var providerParts = request.providerClearText.Split(';');

            WebEcrSaleRequest body = new WebEcrSaleRequest
            {
                TxnType = 1,
                Amount = Convert.ToInt32(providerParts[6]),
                InitialTransaction = request.refundReference, //AADE
                CustomerReference = providerParts[0], //AADE
                ProviderData = new ProviderData
                {
                    NetAmount = Convert.ToInt32(providerParts[3]),
                    VatAmount = Convert.ToInt32(providerParts[4]),
                    TotalAmount = Convert.ToInt32(providerParts[5]),
                    SignatureTimestamp = providerParts[2], //AADE
                    Signature = request.aadeSignaturProvider, //AADE
                    Uid = providerParts[0], //AADE
                    ProviderId = int.Parse(request.providerId)
                }
            };

            if (!String.IsNullOrEmpty(providerParts[1]))
                body.ProviderData.Mark = providerParts[1];

            if (request.isPreloaded)
            {
                body.PreloadTransaction = true;
                body.PreloadExpiration = 1440;
            }

            if (!String.IsNullOrEmpty(request.tipAmount))
                body.TipAmount = Convert.ToInt32(request.tipAmount.Replace(",", "").Replace(".", "").Replace("-", ""));

            return body;
        }

        /// <summary>
        /// Both flags passed to ExecuteTransaction are false for sales and refunds alike.
        /// </summary>
        public override SelvatroCommands.SaleResponse Sale(SelvatroCommands.SaleRequest request, CancellationToken ct)
        {
            var body = BuildSaleBody(request);
            return ExecuteTransaction(
                body,
                ct,
                false,
                false
            );
        }

        public override SelvatroCommands.SaleResponse Refund(SelvatroCommands.SaleRequest request, CancellationToken ct)
        {
            var body = BuildRefundBody(request);
            return ExecuteTransaction(body, ct, false, false);
        }
    }
}
