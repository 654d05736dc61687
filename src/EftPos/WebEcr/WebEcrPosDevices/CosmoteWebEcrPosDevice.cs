/*
 * Builds WebEcr sale and refund requests from a SaleRequest and passes them to the base
 * ExecuteTransaction with both flags false. Endpoint and credentials are chosen at construction
 * from the base IsDemo flag. Sale and Refund parse the semicolon-separated provider text the same
 * way; Refund adds TxnType 1 and the refund reference as InitialTransaction.
 */
using System;
using System.Threading;

namespace IxviRo.EftPos.WebEcr.WebEcrPosDevices
{
    public class CosmoteWebEcrPosDevice : BaseWebEcrPosDevice
    {
        // Constructor
        public CosmoteWebEcrPosDevice(EftPosSettings settings, bool isDemo)
            : base(settings, isDemo)
        {
            // Initialize API credentials
            if (this.IsDemo)
            {
                // Demo mode uses fixed test credentials. Live mode reads WebEcrUsername and
                // WebEcrPassword from EftPosSettings and uses a different endpoint from the demo
                // one.
                this.url = "https://uat.mreceipts.com/api/";
                this.username = "<WEBECR_DEMO_USERNAME>";
                this.password = "<WEBECR_DEMO_PASSWORD>";
            }
            else
            {
                this.url = "https://www.mreceipts.com/api/";
                this.username = EftPosSettings.WebEcrUsername;
                this.password = EftPosSettings.WebEcrPassword;
            }
        }

        public override SaleResponse Sale(SaleRequest request, CancellationToken ct)
        {
            // Field order in providerClearText is 0 Uid, 1 Mark, 2 signature timestamp, 3 net, 4
            // VAT, 5 total, 6 charged amount. For example, "U1;;T;100;24;124;124" gives Amount 124
            // and no Mark; a non-numeric providerId makes int.Parse throw.
            string[] pdata = request.providerClearText.Split(';');
            var webEcr = new WebEcrSaleRequest
            {
                TxnType = 0,
                Amount = Convert.ToInt32(pdata[6]),
                CustomerReference = request.sessionNo,
                ProviderData = new ProviderData
                {
                    NetAmount = Convert.ToInt32(pdata[3]),
                    VatAmount = Convert.ToInt32(pdata[4]),
                    TotalAmount = Convert.ToInt32(pdata[5]),
                    SignatureTimestamp = pdata[2],
                    Signature = request.aadeSignaturProvider,
                    Uid = pdata[0],
                    ProviderId = int.Parse(request.providerId)
                }
            };
            // Mark is set only when non-empty, so an empty field keeps it null and out of the
            // serialized body.
            if (!string.IsNullOrEmpty(pdata[1]))
            {
                webEcr.ProviderData.Mark = pdata[1];
            }
            // Preload flags are set only for preloaded requests, and 1440 is sent as given.
            if (request.isPreloaded)
            {
                webEcr.PreloadTransaction = true;
                webEcr.PreloadExpiration = 1440;
            }
            if (!string.IsNullOrEmpty(request.tipAmount))
            {
                // Commas, dots and minus signs are stripped before conversion, so "5,20" yields
                // 520. An empty or non-numeric result after stripping throws FormatException.
                webEcr.TipAmount = Convert.ToInt32(request.tipAmount.Replace(",", "").Replace(".", "").Replace("-", ""));
            }
            return ExecuteTransaction(webEcr, ct, false, false);
        }

        /// <summary>
        /// Differs from Sale only in TxnType 1 and InitialTransaction, which is left out of the
        /// JSON when refundReference is null.
        /// </summary>
        public override SaleResponse Refund(SaleRequest request, CancellationToken ct)
        {
            string[] pdata = request.providerClearText.Split(';');
            var webEcr = new WebEcrSaleRequest
            {
                TxnType = 1,
                Amount = Convert.ToInt32(pdata[6]),
                InitialTransaction = request.refundReference,
                CustomerReference = request.sessionNo,
                ProviderData = new ProviderData
                {
                    NetAmount = Convert.ToInt32(pdata[3]),
                    VatAmount = Convert.ToInt32(pdata[4]),
                    TotalAmount = Convert.ToInt32(pdata[5]),
                    SignatureTimestamp = pdata[2],
                    Signature = request.aadeSignaturProvider,
                    Uid = pdata[0],
                    ProviderId = int.Parse(request.providerId)
                }
            };
            if (!string.IsNullOrEmpty(pdata[1]))
            {
                webEcr.ProviderData.Mark = pdata[1];
            }
            if (request.isPreloaded)
            {
                webEcr.PreloadTransaction = true;
                webEcr.PreloadExpiration = 1440;
            }
            if (!string.IsNullOrEmpty(request.tipAmount))
            {
                webEcr.TipAmount = Convert.ToInt32(request.tipAmount.Replace(",", "").Replace(".", "").Replace("-", ""));
            }

            return ExecuteTransaction(webEcr, ct, false, false);
        }
    }
}
