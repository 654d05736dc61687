/*
 * Sends sales and refunds through the inherited ExecuteTransaction after building a
 * WebEcrSaleRequest from the request's semicolon-separated providerClearText. The constructor
 * supplies url, username and password to the base class, picking fixed demo values or the
 * configured WebEcr credentials. Both methods use sessionNo as CustomerReference, fields 3 to 5
 * for net, VAT and total, and field 6 for the amount. Preloading only adds a flag and a fixed
 * expiration.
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
    public class ProCreditWebEcrPosDevice : BaseWebEcrPosDevice
    {        
        /// <summary>
        /// Reads the IsDemo member, which the base constructor has already set from isDemo.
        /// </summary>
        public ProCreditWebEcrPosDevice(EftPosSettings settings, bool isDemo) : base(settings, isDemo)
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
        /// "U;M;T;1000;240;1240;1240" produces Amount 1240, NetAmount 1000, VatAmount 240 and
        /// TotalAmount 1240. A clear text with fewer than seven fields, or with non-numeric figures
        /// or providerId, throws here.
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

            // The Mark is only copied when field 1 has text.
            if (!String.IsNullOrEmpty(providerParts[1]))
                body.ProviderData.Mark = providerParts[1];
            
            // A preloaded sale keeps sessionNo as CustomerReference.
            if (request.isPreloaded)
            {
                body.PreloadTransaction = true;
                body.PreloadExpiration = 1440;
            }

            // "6,00" becomes 600 because commas, dots and minus signs are removed before
            // conversion.
            if (!String.IsNullOrEmpty(request.tipAmount))
                body.TipAmount = Convert.ToInt32(request.tipAmount.Replace(",", "").Replace(".", "").Replace("-", ""));

            return ExecuteTransaction(
                body,
                ct,
                false,
                false
            );
        }

        /// <summary>
        /// The refund mirrors Sale apart from TxnType 1 and refundReference as InitialTransaction.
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

            // The two flags are false here too, so sale and refund reach ExecuteTransaction the
            // same way.
            return ExecuteTransaction(
                body,
                ct,
                false,
                false
            );
        }
    }
}
