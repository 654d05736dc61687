/*
 * Turns a SaleRequest into a WebEcrSaleRequest for sales and refunds and hands it to the base
 * ExecuteTransaction. The constructor picks the endpoint and credentials once, either from fixed
 * demo values or from EftPosSettings, so the instance must be built with the right IsDemo flag.
 * Both operations parse the same semicolon-separated provider text and differ only in TxnType and
 * the refund's InitialTransaction.
 */
using System;
using System.Threading;

namespace IxviRo.EftPos.WebEcr.WebEcrPosDevices
{
    public class AtticaWebEcrPosDevice : BaseWebEcrPosDevice
    {
        public AtticaWebEcrPosDevice(EftPosSettings EftPosSettings, bool IsDemo) : base(EftPosSettings, IsDemo)
        {
            // IsDemo selects the fixed test endpoint and credentials. Otherwise the live endpoint
            // and the WebEcr username and password from the settings are used.
            if (IsDemo)
            {
                this.url = "https://uat.mreceipts.com/api/";
                this.username = "<WEBECR_DEMO_USERNAME>";
                this.password = "<WEBECR_DEMO_PASSWORD>";
            }
            else
            {
                this.url = "https://gbl.mreceipts.com/api/";
                this.username = EftPosSettings.WebEcrUsername;
                this.password = EftPosSettings.WebEcrPassword;
            }
        }

        public override SaleResponse Sale(SaleRequest request, CancellationToken ct)
        {       
            // providerClearText must hold at least seven fields: 0 Uid, 1 Mark, 2 timestamp, 3
            // net, 4 VAT, 5 total, 6 charged amount. Fewer fields throw IndexOutOfRangeException,
            // and a non-numeric amount throws FormatException.
            string[] pdata = request.providerClearText.Split(';');
            var webEcr = new WebEcrSaleRequest()
            {
                TxnType = 0,
                Amount = Convert.ToInt32(pdata[6]),
                CustomerReference = request.sessionNo,
                ProviderData = new ProviderData()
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
            // An empty Mark field leaves the property null, so the ProviderData attribute omits it
            // from the JSON.
            if (!string.IsNullOrEmpty(pdata[1]))
            {
                webEcr.ProviderData.Mark = pdata[1];
            }
            // Only preloaded requests get PreloadTransaction and the fixed PreloadExpiration of
            // 1440; other requests keep false and 0.
            if (request.isPreloaded)
            {
                webEcr.PreloadTransaction = true;
                webEcr.PreloadExpiration = 1440;
            }   
            if (!string.IsNullOrEmpty(request.tipAmount))
            {
                // Commas, dots and minus signs are stripped before conversion, so "12.50" becomes
                // 1250 and "-3,00" becomes 300.
                webEcr.TipAmount = Convert.ToInt32(request.tipAmount.Replace(",", "").Replace(".", "").Replace("-", ""));
            }
            return ExecuteTransaction(webEcr, ct, false, false);
        }

        /// <summary>
        /// Same mapping as Sale, but with TxnType 1 and InitialTransaction taken from
        /// refundReference; the null-ignoring request attribute omits InitialTransaction when it is
        /// null.
        /// </summary>
        public override SaleResponse Refund(SaleRequest request, CancellationToken ct)
        {
            string[] pdata = request.providerClearText.Split(';');
            var webEcr = new WebEcrSaleRequest()
            {
                TxnType = 1,
                Amount = Convert.ToInt32(pdata[6]),
                InitialTransaction = request.refundReference,
                CustomerReference = request.sessionNo,
                ProviderData = new ProviderData()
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
