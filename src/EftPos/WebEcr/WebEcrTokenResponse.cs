/*
 * Carries only two strings, Id and Type, and no other state.
 */
namespace IxviRo.EftPos.WebEcr
{
    public class WebEcrTokenResponse
    {
        public string Id { get; set; }
        public string Type { get; set; }
    }
}
