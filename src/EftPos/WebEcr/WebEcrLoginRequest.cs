namespace IxviRo.EftPos.WebEcr
{
    /// <summary>
    /// Request object for WebEcr Cashier login
    /// </summary>
    public class WebEcrLoginRequest
    {
        /// <summary>
        /// Username
        /// </summary>
        public string username { get; set; }

        /// <summary>
        /// Password
        /// </summary>
        public string password { get; set; }
    }
}
