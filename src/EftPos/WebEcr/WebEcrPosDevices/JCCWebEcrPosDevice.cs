/*
 * Sends sales and refunds through the inherited ExecuteTransaction after packing the request's
 * semicolon-separated providerClearText into a WebEcrSaleRequest, and each method builds its own
 * body inline. The constructor sets url, username and password for the base class, choosing a
 * fixed demo account or the configured WebEcr credentials. Both methods use the request's
 * sessionNo as CustomerReference. Only the transaction type and InitialTransaction differ between
 * them.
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
    public class JCCWebEcrPosDevice : BaseWebEcrPosDevice
    {
        /// <summary>
        /// This reads the IsDemo member rather than the isDemo parameter, and relies on the base
        /// constructor having already run.
        /// </summary>
        public JCCWebEcrPosDevice(EftPosSettings settings, bool isDemo) : base(settings, isDemo)
        {
            if(IsDemo)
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
        /// Fields 3 to 6 must be integers and field 6 becomes Amount: "U;M;T;1000;240;1240;1240"
        /// gives Amount 1240. Fewer than seven fields throws IndexOutOfRangeException, and a
        /// non-numeric field or providerId throws FormatException.
        /// </summary>
        public override SelvatroCommands.SaleResponse Sale(SelvatroCommands.SaleRequest request, CancellationToken ct)
        {
            var providerParts = request.providerClearText.Split(';');

            WebEcrSaleRequest body = new WebEcrSaleRequest
            {
                TxnType = 0,
                Amount = Convert.ToInt32(providerParts[6]),
                CustomerReference = request.sessionNo, //AADE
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

            // An empty Mark field is skipped, so the ProviderData default is kept.
            if (!String.IsNullOrEmpty(providerParts[1]))
                body.ProviderData.Mark = providerParts[1];
            
            // Preloading leaves CustomerReference at sessionNo and only sets the flag and the 1440
            // expiration value.
            if (request.isPreloaded)
            {
                body.PreloadTransaction = true;
                body.PreloadExpiration = 1440;
            }

            // Separators and minus signs are removed before conversion, so "1,25" gives 125 and
            // "-1.25" also gives 125.
            if (!String.IsNullOrEmpty(request.tipAmount))
                body.TipAmount = Convert.ToInt32(request.tipAmount.Replace(",", "").Replace(".", "").Replace("-", ""));

            return ExecuteTransaction(body, ct, false, false);
        }

        /// <summary>
        /// This builds the same body as Sale, with TxnType 1 and refundReference passed as
        /// InitialTransaction.
        /// </summary>
        public override SelvatroCommands.SaleResponse Refund(SelvatroCommands.SaleRequest request, CancellationToken ct)
        {
            var providerParts = request.providerClearText.Split(';');

            WebEcrSaleRequest body = new WebEcrSaleRequest
            {
                TxnType = 1,
                Amount = Convert.ToInt32(providerParts[6]),
                InitialTransaction = request.refundReference, //AADE
                CustomerReference = request.sessionNo, //AADE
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
