namespace IxviRo
{
    /// <summary>
    /// Response of the transaction = the answer
    /// </summary>
    public class TransactionResponce
    {
        /// <summary>
        /// Whether the transaction succeeded
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Identifier of the transaction
        /// </summary>
        public string TransactionID { get; set; } = string.Empty;

        /// <summary>
        /// Error message
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// If the Request is for a refund, this is the reference of the transaction
        /// </summary>
        public string RefundReference { get; set; } = string.Empty;
    }
}
