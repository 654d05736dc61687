/*
 * A settable property holder with an empty constructor for one preloaded transaction. It pairs
 * identifiers and signature text that match ICGRequest's Uid, TerminalID, SignatureClearText, Mark
 * and RefundReference with a COMPLETED flag and decimal AMOUNT and TIPAMOUNT.
 */
using System;

namespace IxviRo.ICG
{
    public class ICGPreloadedTransaction
    {
        public String EXTERNALSYSTEMID { get; set; }
        public String PROVIDERSSIGNATURE { get; set; }
        public String UIDREQPAYMENT { get; set; }
        public String IDTERMINAL { get; set; }
        public String TIMESTAMPREQPAYMENT { get; set; }
        public String SIGNATURECLEARTEXT { get; set; }
        public String MARK { get; set; }
        public Boolean COMPLETED { get; set; }
        public String TRANSACTIONID { get; set; }
        public String REFUNDREFERENCE { get; set; }
        public decimal AMOUNT { get; set; }
        public decimal TIPAMOUNT { get; set; }


        public ICGPreloadedTransaction()
        {

        }
    }
}
