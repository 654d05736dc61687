/*
 * Turns sale and refund requests into WebEcrSaleRequest bodies built from the semicolon-separated
 * providerClearText, then runs them through the inherited ExecuteTransaction. The constructor
 * fixes url, username and password for the base class. Sales start with a time-based
 * CustomerReference and switch to the Uid field when preloaded. Refunds always use the Uid field.
 * Net, VAT and total come from fields 3 to 5, and the amount from field 6.
 */
using System;
using Devices.Notifications.IoC.SelvatroCommands;
using System.Threading;
using Newtonsoft.Json;

namespace IxviRo.EftPos.WebEcr.WebEcrPosDevices
{
    /// <summary>
    /// Android WebECR Credentials.
    /// </summary>
    public class MyPosWebEcrPosDevice : BaseWebEcrPosDevice
    {
        /// <summary>
        /// Reads the IsDemo member set by the base constructor; live mode takes the configured
        /// WebEcr credentials.
        /// </summary>
        public MyPosWebEcrPosDevice(EftPosSettings settings, bool isDemo) : base(settings, isDemo)
        {
            
            if (IsDemo)
            {
                url = "https://uat.mreceipts.com/api/";
                username = "user@vendor.example";
                password = "<DEMO_PASSWORD>";
            }
            else
            {
                url = "https://gbl.mreceipts.com/api/";
                username = EftPosSettings.WebEcrUsername;
                password = EftPosSettings.WebEcrPassword;
            }
        }

        /// <summary>
        /// This needs seven fields with integers in fields 3 to 6, or it throws
        /// IndexOutOfRangeException or FormatException. Example: "U;M;T;800;192;992;992" gives
        /// Amount 992.
        /// </summary>
        public override SelvatroCommands.SaleResponse Sale(SelvatroCommands.SaleRequest request, CancellationToken ct)
        {
            var providerParts = request.providerClearText.Split(';');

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

            // When the second field is empty, Mark is left at its default.
            if (!String.IsNullOrEmpty(providerParts[1]))
                body.ProviderData.Mark = providerParts[1];

            // A preloaded sale drops the ddMMyyyyHHmmss timestamp reference in favour of the Uid
            // field.
            if (request.isPreloaded)
            {
                body.CustomerReference = providerParts[0];
                body.PreloadTransaction = true;
                body.PreloadExpiration = 1440;
            }

            // Commas, dots and minus signs are removed, so "3,20" becomes 320.
            if (!String.IsNullOrEmpty(request.tipAmount))
                body.TipAmount = Convert.ToInt32(request.tipAmount.Replace(",", "").Replace(".", "").Replace("-", ""));

            return ExecuteTransaction(body, ct, false, false);
        }

        /// <summary>
        /// Unlike Sale, CustomerReference is the Uid field from the start, and preloading does not
        /// touch it.
        /// </summary>
        public override SelvatroCommands.SaleResponse Refund(SelvatroCommands.SaleRequest request, CancellationToken ct)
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

            return ExecuteTransaction(body, ct, false, false);
        }
    }
}
