/*
 * Shared value types for the EFT/POS layer: the supported terminal kinds, the request and response
 * passed to devices, and transaction and log codes. It also holds string code tables for payment
 * schemes and Euronet transaction types. The web ECR devices read SaleRequest fields to build
 * their own requests and return a SaleResponse.
 */
namespace IxviRo.EftPos
{
    /// <summary>
    /// Every member has an explicit number, so a stored or configured value keeps its meaning only
    /// while existing numbers are not changed or reused.
    /// </summary>
    public enum EftPosType
    {
        Cardlink = 0,
        Mellon = 1,
        EDPS = 2,
        Euronet = 3,
        VivaLocal = 4,
        VivaCloud = 5,
        MellonWebEcr = 6,
        EpayWebEcr = 7,
        AtticaWebEcr = 8,
        PancretaWebEcr = 9,
        PbtWebEcr = 10,
        NexiWebEcr = 11,
        NexiAndroidWebEcr = 12,
        ToraWebEcr = 13,
        EDPSJson = 14,
        WorldlineWebEcr = 15,
        NbgWebEcr = 16,
        CosmoteWebEcr = 17,
        JccWebEcr = 18,
        MyPosWebEcr = 19,
        INSS = 20,
        EpayTcp = 21,
        ProCreditWebEcr = 22,
        EdpsWebEcr = 23
    }

    /// <summary>
    /// Most fields are strings; the web ECR devices take their amounts from providerClearText and
    /// tipAmount, not from amount.
    /// </summary>
    public struct SaleRequest
    {
        public string sessionNo;
        public string amount;
        public string currency;
        public string exponent;
        public string ecrNo;
        public string operNo;
        public string EcrReceiptNo;
        public string timestamp;
        public string VAT1;
        public string VAT2;
        public string VAT3;
        public string VAT4;
        public string AFM;
        public string aadeSignaturProvider;
        public string aadeProviderUid;
        public string aadeMark;
        public string aadeProviderTimestamp;
        public string netAmount;
        public string vatAmount;
        public string totalAmount;
        public string terminalId;
        /// <summary>
        /// Semicolon-separated AADE fields that the web ECR devices read by index: 0 uid, 1 mark, 2
        /// signature timestamp, 3 net, 4 VAT, 5 total, 6 charged amount.
        /// </summary>
        public string providerClearText;
        public string refundReference;
        public string tipAmount;
        /// <summary>
        /// The web ECR devices parse this with int.Parse, so it must be a decimal integer and not
        /// null.
        /// </summary>
        public string providerId;
        public string vivaProviderId;
        /// <summary>
        /// When true, the web ECR devices mark the transaction as preloaded with a fixed
        /// expiration.
        /// </summary>
        public bool isPreloaded;
        public string serie_number;
    }

    public struct SaleResponse
    {
        public string sessionNo;
        public string status;
        public string procCode;
        public string cardType;
        public string amount;
        public string amountFinal;
        public string PAN;
        public string bankId;
        public string batchNo;
        public string STAN;
        public string RRN;
        public string authCode;
        public string TID;
        public string timestamp;
        public string aadeTransactionId;
        public string refundReference;
        public string message;
        /// <summary>
        /// An int here, while the tip in SaleRequest is a string.
        /// </summary>
        public int tipAmount;
        public bool isIris;

    }

    /// <summary>
    /// Values are explicit and not contiguous, so casting an integer in a gap, such as 4, yields an
    /// unnamed value rather than failing.
    /// </summary>
    public enum TransType
    {
        Handshake = 1,
        Purchase = 2,
        PurchaseWithTip = 3,
        Reversal = 5,
        Refund = 10,
        MOTO = 11,
        TransactionsList = 13,
        PurchaseWithGreekInstallments = 16,
        PurchaseWithIris = 17,
        ResendAll = 1001,
        Regreceipt = 1002,
        ResendOne = 1004,
        GetALLTransactions = 1005,
    }

    /// <summary>
    /// Lower values are more severe, so a test such as level &lt;= LogLevel.Info selects Error,
    /// Warn and Info.
    /// </summary>
    public enum LogLevel
    {
        Error = 0,
        Warn = 1,
        Info = 2,
        Debug = 3
    }

    /// <summary>
    /// String constants rather than an enum, so callers compare them by string equality.
    /// </summary>
    internal static class SchemeType
    {
        internal const string FinancialTransaction = "0";
        internal const string Eurobank_Loyalty_transaction = "1";
        internal const string Citibank_Loyalty_transaction = "2";
        internal const string Alphabank_Loyalty_transaction = "3";
    }

    /// <summary>
    /// One-character codes, digits first and then letters.
    /// </summary>
    internal static class EuronetTransactionType
    {
        internal const string BATCH_CLOSE = "0";
        internal const string SALE_OnlineOfflineInstallments = "1";
        internal const string PREAUTHORIZATION = "2";
        internal const string CASH_ADVANCE = "3";
        internal const string VOID = "4";
        internal const string MAIL_TELEPHONE_ORDER = "5";
        internal const string TIP_ADJUSTMENT = "6";
        internal const string PAYMENT = "7";
        internal const string SALE_COMPLETION_offline = "8";
        internal const string REFUND_ONLINE = "9";
        internal const string REFUND_OFFLINE = "Α";
        internal const string BALANCE_INQUIRY = "B";
        internal const string REDEMPTION = "C";
        internal const string COMMUNICATION_TEST = "D";
    }
}
