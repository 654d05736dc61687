/*
 * Describes one terminal entry. TerminalType is nullable so a missing value stays null, and Locked
 * and IsEnabled default to false.
 */
namespace IxviRo.EftPos.WebEcr
{
    public class WebEcrTerminal
    {
        public string Id { get; set; }
        public string TerminalID { get; set; }
        public string Merchant { get; set; }
        public string Acquirer { get; set; }
        public string FriendlyName { get; set; }
        public int? TerminalType { get; set; }
        public bool Locked { get; set; }
        public bool IsEnabled { get; set; }
    }
}
