/*
 * Holds the status and echoed text returned for an echo request.
 */
namespace IxviRo.EftPos
{
    public struct EchoResponse
    {
        public string status;
        public string echoText;
    }
}
