using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using IxviRo.EftPos.WebEcr;

namespace IxviRo.EftPos
{
    /// <summary>
    /// Drives the terminal through the native Mellon ECR library. Requests are handed over as
    /// unmanaged copies of SaleRequest/EchoRequest (ToIntPtr) and the library answers with a
    /// SaleResponse/EchoResponse it allocates, read back and freed by ToSaleResponse/ToEchoResponse.
    /// status "000" means the exchange with the terminal worked, and procCode then holds the card
    /// result; "10" means the terminal could not be reached.
    /// </summary>
    public class MellonEftPosDevice : EftPosDevice
    {
        public MellonEftPosDevice(EftPosSettings EftPosSettings, bool IsDemo) : base(EftPosSettings, IsDemo) { }

        [DllImport("MellonLib.dll", CharSet = CharSet.Ansi)]
        public static extern void EcrInit(string host, int port);

        [DllImport("MellonLib.dll")]
        public static extern IntPtr EcrSale(IntPtr request);

        [DllImport("MellonLib.dll")]
        public static extern IntPtr EcrRefund(IntPtr request);

        [DllImport("MellonLib.dll")]
        public static extern IntPtr EcrEcho(IntPtr request);

        /// <summary>
        /// Points the library at the terminal of the row's IpAddress and Port.
        /// </summary>
        public override void Initialize()
        {
            EcrInit(EftPosSettings.IpAddress, EftPosSettings.Port);
        }

        /// <summary>
        /// True when the terminal sends the message back unchanged.
        /// </summary>
        public override bool CheckHealth(string Message)
        {
            IntPtr request = new EchoRequest { echoText = Message }.ToIntPtr();
            try
            {
                EchoResponse response = EcrEcho(request).ToEchoResponse(true);
                return response.status == "000" && response.echoText == Message;
            }
            finally
            {
                Release(request, typeof(EchoRequest));
            }
        }

        public override SaleResponse Sale(SaleRequest Request)
        {
            return Send(EcrSale, Request);
        }

        /// <summary>
        /// The amount is sent without its sign.
        /// </summary>
        public override SaleResponse Refund(SaleRequest Request)
        {
            Request.amount = Request.amount?.Replace("-", "");
            return Send(EcrRefund, Request);
        }

        private static SaleResponse Send(Func<IntPtr, IntPtr> Function, SaleRequest Request)
        {
            IntPtr request = Request.ToIntPtr();
            try
            {
                SaleResponse response = Function(request).ToSaleResponse(true);
                Logger.Debug("Mellon response " + Newtonsoft.Json.JsonConvert.SerializeObject(response));
                return response;
            }
            finally
            {
                Release(request, typeof(SaleRequest));
            }
        }

        /// <summary>
        /// Frees a block from ToIntPtr together with the strings marshalled into it.
        /// </summary>
        private static void Release(IntPtr Pointer, Type Structure)
        {
            Marshal.DestroyStructure(Pointer, Structure);
            Marshal.FreeHGlobal(Pointer);
        }

        /// <summary>
        /// The library has no lookup of preloaded payments: the entry is answered as not reached,
        /// so it stays open.
        /// </summary>
        public override SaleResponse GetPreloaded(string Reference)
        {
            return new SaleResponse { status = "10" };
        }

        public override bool RedeemApiKey()
        {
            return false;
        }

        public override List<WebEcrTerminal> GetTerminals()
        {
            return new List<WebEcrTerminal>();
        }
    }
}
