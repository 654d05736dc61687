/*
 * Base contract for each terminal driver, holding the settings and demo flag given at
 * construction. The CancellationToken overloads forward to the plain Sale and Refund and ignore
 * the token unless a subclass overrides them.
 */
using System.Collections.Generic;
using System.Threading;

namespace IxviRo.EftPos
{
    public abstract class EftPosDevice
    {
        public abstract SaleResponse Sale(SaleRequest Request);
        /// <summary>
        /// A call with only a request binds to the abstract overload, since C# prefers the
        /// candidate that needs no default argument, so this forwarding does not recurse.
        /// </summary>
        public virtual SaleResponse Sale(SaleRequest request, CancellationToken ct = default) => Sale(request);

        public abstract SaleResponse Refund(SaleRequest Request);
        public virtual SaleResponse Refund(SaleRequest request, CancellationToken ct = default) => Refund(request);

        public abstract SaleResponse GetPreloaded(string Reference);
        /// <summary>
        /// Set only by the constructor; the drivers read IpAddress, Port and TerminalPrintReceipt
        /// from it.
        /// </summary>
        public EftPosSettings EftPosSettings { get; private set; }
        public bool IsDemo { get; private set; }


        public EftPosDevice(EftPosSettings EftPosSettings, bool IsDemo)
        {
            this.EftPosSettings = EftPosSettings;
            this.IsDemo = IsDemo;
        }

        public abstract void Initialize();
        public abstract bool CheckHealth(string Message);

        public abstract bool RedeemApiKey();
        public abstract List<WebEcr.WebEcrTerminal> GetTerminals();
    }
}
