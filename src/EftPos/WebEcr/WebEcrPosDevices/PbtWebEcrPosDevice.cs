/*
 * Turns the shared SaleRequest into a WebEcrSaleRequest for the Pbt web ECR and passes it to the
 * base class's ExecuteTransaction, returning that SaleResponse directly. The constructor fixes
 * url, username and password once from the demo flag, and every Sale or Refund call then goes
 * through the base with them. Both methods read the AADE values from the semicolon-separated
 * providerClearText, so that string must hold at least seven fields in a fixed order.
 */
using System;
using System.Threading;

namespace IxviRo.EftPos.WebEcr.WebEcrPosDevices
{
    public class PbtWebEcrPosDevice : BaseWebEcrPosDevice
    {
        /// <summary>
        /// Runs after the base constructor, so IsDemo and EftPosSettings are already set; demo mode
        /// uses the test host with fixed demo credentials, otherwise the production host with the
        /// configured web ECR login.
        /// </summary>
        public PbtWebEcrPosDevice(EftPosSettings settings, bool isDemo) : base(settings, isDemo)
        {
            if (IsDemo)
            {
                url = "https://uat.mreceipts.com/api/";
                username = "demo.user@shop.example";
                password = "<DEMO_PASSWORD>";
            }
            else
            {
                url = "https://gbl.mreceipts.com/api/";
                username = EftPosSettings.WebEcrUsername;
                password = EftPosSettings.WebEcrPassword;
            }
        }

        public override SaleResponse Sale(SaleRequest request, CancellationToken ct)
        {
            // By index: 0 uid, 1 mark, 2 signature timestamp, 3 net, 4 VAT, 5 total, 6 charged
            // amount; "U;M;T;1000;240;1240;1240" gives Net 1000, Vat 240, Total 1240 and Amount
            // 1240. Fewer than seven fields throws IndexOutOfRangeException, and a non-numeric
            // amount throws FormatException.
            string[] aadeData = request.providerClearText.Split(';');
            var saleRequest = new WebEcrSaleRequest
            {
                TxnType = 0,
                Amount = Convert.ToInt32(aadeData[6]),
                CustomerReference = request.sessionNo,
                ProviderData = new ProviderData
                {
                    NetAmount = Convert.ToInt32(aadeData[3]),
                    VatAmount = Convert.ToInt32(aadeData[4]),
                    TotalAmount = Convert.ToInt32(aadeData[5]),
                    SignatureTimestamp = aadeData[2],
                    Signature = request.aadeSignaturProvider,
                    Uid = aadeData[0],
                    ProviderId = int.Parse(request.providerId),
                },
            };

            // An empty mark field is not copied, so Mark is only set when the text carries one.
            if (!string.IsNullOrEmpty(aadeData[1]))
            {
                saleRequest.ProviderData.Mark = aadeData[1];
            }

            // Only preloaded requests get the preload flag and the fixed expiration of 1440.
            if (request.isPreloaded)
            {
                saleRequest.PreloadTransaction = true;
                saleRequest.PreloadExpiration = 1440;
            }

            // Commas, dots and the minus sign are removed before conversion, so "1,50" and "-1.50"
            // both become 150, while "1,5" becomes 15.
            if (!string.IsNullOrEmpty(request.tipAmount))
            {
                saleRequest.TipAmount = Convert.ToInt32(request.tipAmount.Replace(",", "").Replace(".", "").Replace("-", ""));
            }

            return ExecuteTransaction(saleRequest, ct, false, false);
        }


        /// <summary>
        /// Same mapping as Sale, but with TxnType 1 and InitialTransaction taken from
        /// refundReference to point at the earlier transaction.
        /// </summary>
        public override SaleResponse Refund(SaleRequest request, CancellationToken ct)
        {
            string[] aadeData = request.providerClearText.Split(';');
            var saleRequest = new WebEcrSaleRequest
            {
                TxnType = 1,
                Amount = Convert.ToInt32(aadeData[6]),
                InitialTransaction = request.refundReference,
                CustomerReference = request.sessionNo,
                ProviderData = new ProviderData
                {
                    NetAmount = Convert.ToInt32(aadeData[3]),
                    VatAmount = Convert.ToInt32(aadeData[4]),
                    TotalAmount = Convert.ToInt32(aadeData[5]),
                    SignatureTimestamp = aadeData[2],
                    Signature = request.aadeSignaturProvider,
                    Uid = aadeData[0],
                    ProviderId = int.Parse(request.providerId),
                },
            };

            if (!string.IsNullOrEmpty(aadeData[1]))
            {
                saleRequest.ProviderData.Mark = aadeData[1];
            }

            if (request.isPreloaded)
            {
                saleRequest.PreloadTransaction = true;
                saleRequest.PreloadExpiration = 1440;
            }

            if (!string.IsNullOrEmpty(request.tipAmount))
            {
                saleRequest.TipAmount = Convert.ToInt32(request.tipAmount.Replace(",", "").Replace(".", "").Replace("-", ""));
            }

            return ExecuteTransaction(saleRequest, ct, false, false);
        }
    }
}
