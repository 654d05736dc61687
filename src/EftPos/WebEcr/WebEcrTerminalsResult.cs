/*
 * Holds a page of WebEcrTerminal entries in the same count, next, previous layout.
 */
namespace IxviRo.EftPos.WebEcr
{
    public class WebEcrTerminalsResult
    {
        public int count { get; set; }
        public string next { get; set; }
        public string previous { get; set; }
        public WebEcrTerminal[] results { get; set; }
    }
}
