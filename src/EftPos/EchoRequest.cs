/*
 * Holds the text sent in an echo request.
 */
namespace IxviRo.EftPos
{
    public struct EchoRequest
    {
        public string echoText;
    }
}
