/*
 * Maps a sale or refund request onto a WebEcrSaleRequest body and passes it to the inherited
 * ExecuteTransaction, returning its response unchanged. The constructor sets url, username and
 * password, which the base class uses, so it runs before any transaction. Both private builders
 * read the request's semicolon-separated providerClearText. In this class the amount comes from
 * field 3, and net, VAT and total come from fields 4 to 6.
 */
using System;
using System.Threading;

namespace IxviRo.EftPos.WebEcr.WebEcrPosDevices
{
    public class EdpsWebEcrPosDevice : BaseWebEcrPosDevice
    {
        /// <summary>
        /// EftPosSettings and IsDemo here are the constructor parameters. Live mode therefore takes
        /// its credentials from the passed-in settings, and demo mode ignores them.
        /// </summary>
        public EdpsWebEcrPosDevice(EftPosSettings EftPosSettings, bool IsDemo) : base(EftPosSettings, IsDemo)
        {
            if (IsDemo)
            {
                url = "https://webapi-uat.ecr.novidea.gr/";
                username = "info@vendor.example";
                password = "<EDPS_PASSWORD>";
            }
            else
            {
                url = "https://webapi.ecr.novidea.gr/";
                username = EftPosSettings.WebEcrUsername;
                password = EftPosSettings.WebEcrPassword;
            }
            // Both base-class flags are set after the branch, so they are false in demo and live
            // mode alike.
            UseV21Endpoints = false;
            AppendSlash = false;
        }

        /// <summary>
        /// The clear text needs at least seven fields, or an IndexOutOfRangeException is thrown. A
        /// non-numeric amount or providerId throws FormatException. Example:
        /// "U;M;T;1240;1000;240;1240" gives Amount 1240, NetAmount 1000, VatAmount 240 and
        /// TotalAmount 1240.
        /// </summary>
        private WebEcrSaleRequest BuildSaleBody(SelvatroCommands.SaleRequest request)
        {
            var providerParts = request.providerClearText.Split(';');

            // CustomerReference starts as the local time in 14 digits, from day down to seconds,
            // so two sales in the same second share it.
            WebEcrSaleRequest body = new WebEcrSaleRequest
            {
                TxnType = 0,
                Amount = Convert.ToInt32(providerParts[3]),
                CustomerReference = DateTime.Now.ToString("ddMMyyyyHHmmss"), //AADE
                ProviderData = new ProviderData
                {
                    NetAmount = Convert.ToInt32(providerParts[4]),
                    VatAmount = Convert.ToInt32(providerParts[5]),
                    TotalAmount = Convert.ToInt32(providerParts[6]),
                    SignatureTimestamp = providerParts[2], //AADE
                    Signature = request.aadeSignaturProvider, //AADE
                    Uid = providerParts[0], //AADE
                    ProviderId = int.Parse(request.providerId)
                }
            };

            // An empty second field leaves Mark at the ProviderData default instead of sending an
            // empty string.
            if (!String.IsNullOrEmpty(providerParts[1]))
                body.ProviderData.Mark = providerParts[1];

            // Only a preloaded sale replaces the time-based reference with the Uid field.
            if (request.isPreloaded)
            {
                body.CustomerReference = providerParts[0];
                body.PreloadTransaction = true;
                body.PreloadExpiration = 1440;
            }

            // Commas, dots and minus signs are stripped before parsing, so "2,50" and "2.50" both
            // give 250 and "-3.00" gives 300.
            if (!String.IsNullOrEmpty(request.tipAmount))
                body.TipAmount = Convert.ToInt32(request.tipAmount.Replace(",", "").Replace(".", "").Replace("-", ""));

            return body;
        }

        /// <summary>
        /// Layout and failure cases match BuildSaleBody. The differences are TxnType 1,
        /// refundReference as InitialTransaction, and the Uid field as CustomerReference whether or
        /// not the refund is preloaded.
        /// </summary>
        private WebEcrSaleRequest BuildRefundBody(SelvatroCommands.SaleRequest request)
        {
            var providerParts = request.providerClearText.Split(';');

            WebEcrSaleRequest body = new WebEcrSaleRequest
            {
                TxnType = 1,
                Amount = Convert.ToInt32(providerParts[3]),
                InitialTransaction = request.refundReference, //AADE
                CustomerReference = providerParts[0], //AADE
                ProviderData = new ProviderData
                {
                    NetAmount = Convert.ToInt32(providerParts[4]),
                    VatAmount = Convert.ToInt32(providerParts[5]),
                    TotalAmount = Convert.ToInt32(providerParts[6]),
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
        /// The body is built before ExecuteTransaction is reached, so malformed provider text
        /// throws here and nothing is sent.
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
