using System;
using System.Collections.Generic;

namespace IxviRo.EftPos
{
    /// <summary>
    /// Placeholder so that the factory compiles: this device is not written yet.
    /// </summary>
    public class VivaLocalPosDevice : EftPosDevice
    {
        public VivaLocalPosDevice(EftPosSettings EftPosSettings, bool IsDemo) : base(EftPosSettings, IsDemo) { }

        private static NotSupportedException NotWritten() => new NotSupportedException("VivaLocalPosDevice is not written yet.");

        public override void Initialize() => throw NotWritten();
        public override bool CheckHealth(string Message) => throw NotWritten();
        public override SaleResponse Sale(SaleRequest Request) => throw NotWritten();
        public override SaleResponse Refund(SaleRequest Request) => throw NotWritten();
        public override SaleResponse GetPreloaded(string Reference) => throw NotWritten();
        public override bool RedeemApiKey() => throw NotWritten();
        public override List<WebEcr.WebEcrTerminal> GetTerminals() => throw NotWritten();
    }
}
