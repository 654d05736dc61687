using IxviRo.EftPos;
using IxviRo.EftPos.WebEcr;

namespace IxviRo
{
    /// <summary>
    /// One terminal row of Settings.EftPosSettings. Plain get/set properties, so that both
    /// JavaScriptSerializer (Settings.json) and Json.NET (SettingsServer) round-trip it.
    /// </summary>
    public class EftPosSettings
    {
        public string Keyword { get; set; }

        /// <summary>
        /// An EftPosType name, parsed case-sensitively by the factory.
        /// </summary>
        public string Type { get; set; }

        public string IpAddress { get; set; }

        public int Port { get; set; }

        public string LogLevel { get; set; }

        public bool Default { get; set; }

        public string TerminalId { get; set; }

        public bool TerminalPrintReceipt { get; set; }

        public string WebEcrAuthenticationCode { get; set; }

        public string WebEcrApiKey { get; set; }

        /// <summary>
        /// The live account of the terminal's cloud API (Web ECR, INSS); demo runs use the code's own.
        /// </summary>
        public string WebEcrUsername { get; set; }

        public string WebEcrPassword { get; set; }

        public WebEcrLoginResponse WebEcrLoginResponse { get; set; }

        public WebEcrTerminal WebEcrTerminal { get; set; }

        public INSSLoginResponse INSSLoginResponse { get; set; }

        /// <summary>
        /// When set, replaces the base address the device's code names; empty keeps the code's own.
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// The merchant's POS API credentials for Viva's Cloud Terminal API (OAuth client credentials).
        /// </summary>
        public string VivaClientId { get; set; }

        public string VivaClientSecret { get; set; }
    }
}
