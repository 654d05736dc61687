using System;

namespace IxviRo.EftPos
{
    //Code: Sets the type of transaction
    //1, Sale
    //2, Refund
    //4, Void
    //6, Preauth
    //7, Post Auth
    //8, OfflineSale
    //9, PreloadedSale

    public enum TxnType
    {
        /// <summary>
        /// Acquisition of goods and/ or authorization (default option)
        /// </summary>
        Sale = 1,
        /// <summary>
        /// Funds transfer to cardholder’s account
        /// </summary>
        Refund = 2,
        /// <summary>
        /// Abort of transaction and no funds transfer
        /// </summary>
        Void = 4,
        /// <summary>
        /// Pre-authorization
        /// </summary>
        Preauth = 6,
        /// <summary>
        /// Post-authorization (continuation of Pre-authorization transaction)
        /// </summary>
        Postauth = 7,
        /// <summary>
        /// Offline sale
        /// </summary>
        OfflineSale = 8,
        /// <summary>
        /// Preloaded sale
        /// </summary>
        PreloadedSale = 9
    }
}
