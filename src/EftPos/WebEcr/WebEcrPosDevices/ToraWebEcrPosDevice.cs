/*
 * Turns the shared SaleRequest into a WebEcrSaleRequest for the Tora web ECR and passes it to the
 * base class's ExecuteTransaction, returning that SaleResponse directly. The constructor fixes
 * url, username and password once from the demo flag, and every Sale or Refund call then goes
 * through the base with them. Both methods depend on providerClearText holding at least seven
 * semicolon-separated AADE fields in a fixed order.
 */
using System;
using System.Threading;

namespace IxviRo.EftPos.WebEcr.WebEcrPosDevices
{
    public class ToraWebEcrPosDevice : BaseWebEcrPosDevice
    {
        /// <summary>
        /// IsDemo and EftPosSettings come from the base constructor, which runs first; demo mode
        /// uses the test host and fixed demo credentials, production uses the configured web ECR
        /// username and password.
        /// </summary>
        public ToraWebEcrPosDevice(EftPosSettings settings, bool isDemo) : base(settings, isDemo)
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
            // Index 0 uid, 1 mark, 2 signature timestamp, 3 net, 4 VAT, 5 total, 6 charged amount;
            // for "U;M;T;500;120;620;620" Amount is 620 and Net 500. A short string throws
            // IndexOutOfRangeException, and non-digit amounts throw FormatException.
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

            // Mark stays unset when the second field is empty.
            if (!string.IsNullOrEmpty(aadeData[1]))
            {
                saleRequest.ProviderData.Mark = aadeData[1];
            }

            // Preloaded requests get the preload flag and a fixed expiration of 1440; other
            // requests set neither.
            if (request.isPreloaded)
            {
                saleRequest.PreloadTransaction = true;
                saleRequest.PreloadExpiration = 1440;
            }

            // Separators and sign are stripped, so "2.00" and "-2,00" both give 200, while "2.0"
            // gives 20.
            if (!string.IsNullOrEmpty(request.tipAmount))
            {
                saleRequest.TipAmount = Convert.ToInt32(request.tipAmount.Replace(",", "").Replace(".", "").Replace("-", ""));
            }


            return ExecuteTransaction(saleRequest, ct, false, false);
        }


        /// <summary>
        /// Differs from Sale only in TxnType 1 and in InitialTransaction, taken from
        /// refundReference to name the transaction being refunded.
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
