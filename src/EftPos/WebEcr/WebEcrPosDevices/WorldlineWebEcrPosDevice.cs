/*
 * Turns the shared SaleRequest into a WebEcrSaleRequest for the Worldline web ECR and passes it to
 * the base class's ExecuteTransaction, returning that SaleResponse directly. The constructor picks
 * the host and credentials from the demo flag and also turns on the base's UseV21Endpoints. Sale
 * and Refund then build requests from the semicolon-separated AADE fields in providerClearText,
 * which must hold at least seven values in a fixed order.
 */
using System;
using System.Threading;

namespace IxviRo.EftPos.WebEcr.WebEcrPosDevices
{
    public class WorldlineWebEcrPosDevice : BaseWebEcrPosDevice
    {
        /// <summary>
        /// The base constructor runs first, so IsDemo and EftPosSettings are ready; demo mode uses
        /// the test host and fixed test credentials, production uses the Worldline host and the
        /// configured web ECR login.
        /// </summary>
        public WorldlineWebEcrPosDevice(EftPosSettings settings, bool isDemo) : base(settings, isDemo)
        {
            if (IsDemo)
            {
                url = "https://uat.mreceipts.com/api/";
                username = "test.user@integrator.example";
                password = "<WL_DEMO_PASSWORD>";
            }
            else
            {
                //Prods
                url = "https://wl.mreceipts.com/api/";
                username = EftPosSettings.WebEcrUsername;
                password = EftPosSettings.WebEcrPassword;
            }
            // Set in both demo and production; the Pbt and Tora constructors leave this flag
            // unset.
            UseV21Endpoints = true;
        }

        public override SaleResponse Sale(SaleRequest request, CancellationToken ct)
        {
            // Index 0 uid, 1 mark, 2 signature timestamp, 3 net, 4 VAT, 5 total, 6 charged amount;
            // "U;;T;1000;240;1240;1240" yields Amount 1240 and no Mark. Short input throws
            // IndexOutOfRangeException and non-numeric amounts throw FormatException.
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

            // The mark is copied only when the second field is not empty.
            if (!string.IsNullOrEmpty(aadeData[1]))
            {
                saleRequest.ProviderData.Mark = aadeData[1];
            }

            // Preloaded requests carry the flag and a fixed expiration of 1440.
            if (request.isPreloaded)
            {
                saleRequest.PreloadTransaction = true;
                saleRequest.PreloadExpiration = 1440;
            }

            // Commas, dots and the minus sign are removed, so "3,00" becomes 300 and "-0.50"
            // becomes 50.
            if (!string.IsNullOrEmpty(request.tipAmount))
            {
                saleRequest.TipAmount = Convert.ToInt32(request.tipAmount.Replace(",", "").Replace(".", "").Replace("-", ""));
            }


            return ExecuteTransaction(saleRequest, ct, false, false);
        }


        /// <summary>
        /// Same mapping as Sale, with TxnType 1 and InitialTransaction taken from refundReference
        /// to identify the original transaction.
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
