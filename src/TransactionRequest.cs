using System;

namespace IxviRo
{
    /// <summary>
    /// Request of the transaction
    /// </summary>
    public class TransactionRequest
    {
        /// <summary>
        /// Type of the transaction
        /// </summary>
        public TransactionType TransactionType { get; set; }

        /// <summary>
        /// Payment Keyword for the current payment
        /// </summary>
        public string PaymentKeyWord { get; set; }

        /// <summary>
        /// Amount
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Clear Message
        /// </summary>
        public string ClearText { get; set; }

        /// <summary>
        /// Signature
        /// </summary>
        public string Signature { get; set; }

        /// <summary>
        /// If the Request is for a refund, this is the reference of the transaction
        /// </summary>
        public string RefundReference { get; set; }
    }
}
