/*
 * Drives a payment terminal through the native EcrDll.dll library. The class declares the
 * library's exported functions and keeps every request value and response buffer as a public field
 * on the instance. Each operation maps a SaleRequest onto one native call, then maps the buffers
 * read back into a SaleResponse. Initialize has to run first: it stores the terminal host and port
 * in static fields and passes them, with a log folder, to fullInit10. Sale (or SalePreloaded),
 * Refund and GetPreloaded then each fill request fields, call clearFields to allocate space-padded
 * response buffers, make one native call inside a try that logs any exception, and call destroy
 * before returning. The fields are never reset as a whole, so a field that one operation leaves
 * alone still holds whatever an earlier operation on the same instance put there.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Text;
using IxviRo.EftPos.WebEcr;

namespace IxviRo.EftPos
{
    /// <summary>
    /// Implements the EftPosDevice operations by calling the native library directly. The health
    /// check, API-key redemption and terminal listing are answered here without contacting the
    /// terminal at all.
    /// </summary>
    public class CardlinkEftPosDevice : EftPosDevice
    {
        /// <summary>
        /// Holds no settings of its own: EftPosSettings and IsDemo go to the base class, and
        /// Initialize later reads IpAddress and Port through the inherited EftPosSettings member.
        /// </summary>
        public CardlinkEftPosDevice(EftPosSettings EftPosSettings, bool IsDemo) : base(EftPosSettings, IsDemo) { }

        /// <summary>
        /// Every import in this class uses CharSet.Ansi, so .NET converts the text of each
        /// StringBuilder to single-byte characters in the system ANSI code page. Characters that
        /// code page cannot hold do not reach the library unchanged. With no MarshalAs attribute,
        /// the Boolean results of the functions below are marshalled as four-byte Win32 BOOL
        /// values, and any non-zero value reads as true. init10 takes the host, the port and a
        /// flag; Initialize uses fullInit10 instead.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern void init10(ref StringBuilder host, int port, bool flag);

        /// <summary>
        /// This is the initialisation Initialize calls. It takes the terminal host and port, a flag
        /// that Initialize always passes as true, and the folder for the library's log files. It
        /// has to run before any transaction function, because none of those take a host or port of
        /// their own.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern void fullInit10(ref StringBuilder host, int port, bool flag, ref StringBuilder logDir);

        /// <summary>
        /// Serial-line form of initialisation. The port is given as text, together with speed,
        /// parity, stop bits and byte size, a flag and a log folder.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern void comInit10(ref StringBuilder port, int speed, int parity, int stopBits, int byteSize, bool flag,
           ref StringBuilder logDir);



        /// <summary>
        /// Card sale, and the function Sale calls. Input parameters come first; where the signature
        /// asks for it, a text value is followed by an int holding its length, which the callers
        /// set from the builder's Length just before the call. The parameters from sessionIdResp
        /// onward are response slots, and clearFields sizes the matching fields before every call.
        /// The Boolean result decides whether Sale reports the terminal's response code or "10".
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean sale10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder amount, int amountLen, ref StringBuilder msgOpt,
        ref StringBuilder roomNumber, ref StringBuilder checkoutDate, ref StringBuilder agreementNum,
        ref StringBuilder agreementDate, ref StringBuilder organizationCode, ref StringBuilder tlvData, int tlvDataLen,
        ref StringBuilder go4moreProducts, ref StringBuilder thirdPartyTaxId, int thirdPartyTaxIdLen, ref StringBuilder documentIdentifier,
        int documentIdentifierLen, ref StringBuilder uniqueEntryNumber, int uniqueEntryNumberLen, ref StringBuilder signatureDataTime,
        ref StringBuilder payableAmount, int payableAmountLen, ref StringBuilder netValue, int netValueLen, ref StringBuilder vat,
        int vatLen, ref StringBuilder totalDocumentValue, int totalDocumentValueLen, ref StringBuilder posId, int posIdLen, ref StringBuilder mac,
        ref StringBuilder foodService, ref StringBuilder providerId, int providerIdLen, ref StringBuilder taxFree, ref StringBuilder airlineOrVessel,
        ref StringBuilder signature, int signatureLen, ref StringBuilder ecrToken, int ecrTokenLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder amountResp, ref StringBuilder msgOptResp, ref StringBuilder tipAmountResp, ref StringBuilder foreignAmountResp,
        ref StringBuilder foreignCurrencyCodeResp, ref StringBuilder exchangeRateInclMarkupResp,
        ref StringBuilder dccMarkupPercentageResp, ref StringBuilder dccExchangeDateOfRatetResp, ref StringBuilder eftTidResp,
        ref StringBuilder tlvDataResp, ref StringBuilder go4moreProductsResp, ref StringBuilder uniquePaymentIdResp,
        ref StringBuilder payableAmountResp, ref StringBuilder transactionDateTimeResp, ref StringBuilder respUniquePaymentIdEcr);

        /// <summary>
        /// Loyalty form of the sale. Compared with sale10 it also takes checkinDate, cashierNum,
        /// tillNum, invoiceNum and invoiceNumCum on the way in. It returns extra slots: bankId,
        /// aquirerName, the instalment counts, earned, balance, discount, redemption,
        /// bonusPoolBlock, and merchant and card details such as mid, sn, AID and TC. Sale uses
        /// sale10, not this function.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean loyaltySale10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder amount, int amountLen, ref StringBuilder msgOpt,
        ref StringBuilder roomNumber, ref StringBuilder checkinDate, ref StringBuilder checkoutDate, ref StringBuilder agreementNum,
        ref StringBuilder agreementDate, ref StringBuilder cashierNum, ref StringBuilder tillNum, ref StringBuilder invoiceNum, ref StringBuilder invoiceNumCum,
        ref StringBuilder orgCategory, ref StringBuilder tlvData,
        int tlvDataLen, ref StringBuilder go4moreProducts, ref StringBuilder thirdPartyTaxId, int thirdPartyTaxIdLen, ref StringBuilder documentIdentifier,
        int documentIdentifierLen, ref StringBuilder uniqueEntryNumber, int uniqueEntryNumberLen, ref StringBuilder signatureDataTime,
        ref StringBuilder payableAmount, int payableAmountLen, ref StringBuilder netValue, int netValueLen, ref StringBuilder vat,
        int vatLen, ref StringBuilder totalDocumentValue, int totalDocumentValueLen, ref StringBuilder posId, int posIdLen, ref StringBuilder mac,
        ref StringBuilder foodService, ref StringBuilder providerId, int providerIdLen, ref StringBuilder taxFree, ref StringBuilder airlineOrVessel,
        ref StringBuilder signature, int signatureLen, ref StringBuilder ecrToken, int ecrTokenLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder amountResp, ref StringBuilder msgOptResp, ref StringBuilder tipAmountResp, ref StringBuilder foreignAmountResp,
        ref StringBuilder foreignCurrencyCodeResp, ref StringBuilder exchangeRateInclMarkupResp,
        ref StringBuilder dccMarkupPercentageResp, ref StringBuilder dccExchangeDateOfRatetResp, ref StringBuilder bankId,
        ref StringBuilder aquirerName, ref StringBuilder numOfInstallmentsResp, ref StringBuilder numOfPostdateInstallments, ref StringBuilder earned,
        ref StringBuilder balance, ref StringBuilder discount, ref StringBuilder redemption, ref StringBuilder bonusPoolBlock,
        ref StringBuilder eftTidResp, ref StringBuilder mid, ref StringBuilder sn, ref StringBuilder merchantName,
        ref StringBuilder address, ref StringBuilder city, ref StringBuilder phone, ref StringBuilder applicationName,
        ref StringBuilder cardExpiryDate, ref StringBuilder posApplicationVersion, ref StringBuilder paymentSpecs,
        ref StringBuilder AID, ref StringBuilder TC, ref StringBuilder transactionType, ref StringBuilder tlvDataResp, ref StringBuilder go4moreProductsResp, ref StringBuilder uniquePaymentIdResp,
        ref StringBuilder payableAmountResp, ref StringBuilder transactionDateTimeResp, ref StringBuilder respUniquePaymentIdEcr);

        /// <summary>
        /// Sale that carries the card data in the request itself (pan, expirationDate, cvv2, token)
        /// and has no msgType, msgCode or amount length. Besides the loyalty-style response slots,
        /// it returns tokenResp.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean saleWithCardData10(ref StringBuilder sessionId, ref StringBuilder uniqueTxnId, ref StringBuilder amount, ref StringBuilder msgOpt,
        ref StringBuilder roomNumber, ref StringBuilder checkinDate, ref StringBuilder checkoutDate, ref StringBuilder agreementNum,
        ref StringBuilder agreementDate, ref StringBuilder cashierNum, ref StringBuilder tillNum, ref StringBuilder invoiceNum, ref StringBuilder invoiceNumCum,
        ref StringBuilder pan, ref StringBuilder expirationDate, ref StringBuilder cvv2, ref StringBuilder token, ref StringBuilder tlvData,
        int tlvDataLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder amountResp, ref StringBuilder msgOptResp, ref StringBuilder tipAmountResp, ref StringBuilder foreignAmountResp,
        ref StringBuilder foreignCurrencyCodeResp, ref StringBuilder exchangeRateInclMarkupResp, ref StringBuilder dccMarkupPercentageResp,
        ref StringBuilder dccExchangeDateOfRatetResp, ref StringBuilder bankId, ref StringBuilder aquirerName, ref StringBuilder numOfInstallmentsResp,
        ref StringBuilder numOfPostdateInstallments, ref StringBuilder earned, ref StringBuilder balance, ref StringBuilder discount, ref StringBuilder redemption,
        ref StringBuilder bonusPoolBlock,
        ref StringBuilder eftTidResp, ref StringBuilder mid, ref StringBuilder sn, ref StringBuilder merchantName,
        ref StringBuilder address, ref StringBuilder city, ref StringBuilder phone, ref StringBuilder applicationName,
        ref StringBuilder cardExpiryDate, ref StringBuilder posApplicationVersion, ref StringBuilder paymentSpecs,
        ref StringBuilder AID, ref StringBuilder TC, ref StringBuilder transactionType, ref StringBuilder tokenResp, ref StringBuilder tlvDataResp);

        /// <summary>
        /// Refund with the same input list as sale10, with orgCategory in the slot sale10 calls
        /// organizationCode. Its response list lacks tipAmountResp, dccMarkupPercentageResp and
        /// dccExchangeDateOfRatetResp. Refund in this class calls Void10, not this function.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean refund10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder amount, int amountLen, ref StringBuilder msgOpt,
        ref StringBuilder roomNumber, ref StringBuilder checkoutDate, ref StringBuilder agreementNum,
        ref StringBuilder agreementDate, ref StringBuilder orgCategory, ref StringBuilder tlvData, int tlvDataLen,
        ref StringBuilder go4moreProducts, ref StringBuilder thirdPartyTaxId, int thirdPartyTaxIdLen, ref StringBuilder documentIdentifier,
        int documentIdentifierLen, ref StringBuilder uniqueEntryNumber, int uniqueEntryNumberLen, ref StringBuilder signatureDataTime,
        ref StringBuilder payableAmount, int payableAmountLen, ref StringBuilder netValue, int netValueLen, ref StringBuilder vat,
        int vatLen, ref StringBuilder totalDocumentValue, int totalDocumentValueLen, ref StringBuilder posId, int posIdLen, ref StringBuilder mac,
        ref StringBuilder foodService, ref StringBuilder providerId, int providerIdLen, ref StringBuilder taxFree, ref StringBuilder airlineOrVessel,
        ref StringBuilder signature, int signatureLen, ref StringBuilder ecrToken, int ecrTokenLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder amountResp, ref StringBuilder msgOptResp, ref StringBuilder foreignAmountResp,
        ref StringBuilder foreignCurrencyCodeResp, ref StringBuilder exchangeRateInclMarkupResp, ref StringBuilder eftTidResp,
        ref StringBuilder tlvDataResp, ref StringBuilder go4moreProductsResp, ref StringBuilder uniquePaymentIdResp,
        ref StringBuilder payableAmountResp, ref StringBuilder transactionDateTimeResp, ref StringBuilder respUniquePaymentIdEcr);

        /// <summary>
        /// Loyalty form of refund10. It adds the check-in, cashier, till and invoice inputs and the
        /// same extended response slots as loyaltySale10, ending with the payment-id and date-time
        /// slots.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean loyaltyRefund10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder amount, int amountLen, ref StringBuilder msgOpt,
        ref StringBuilder roomNumber, ref StringBuilder checkinDate, ref StringBuilder checkoutDate , ref StringBuilder agreementNum,
        ref StringBuilder agreementDate, ref StringBuilder cashierNum, ref StringBuilder tillNum, ref StringBuilder invoiceNum, ref StringBuilder invoiceNumCum,
        ref StringBuilder tlvData,
        int tlvDataLen, ref StringBuilder go4moreProducts, ref StringBuilder thirdPartyTaxId, int thirdPartyTaxIdLen, ref StringBuilder documentIdentifier,
        int documentIdentifierLen, ref StringBuilder uniqueEntryNumber, int uniqueEntryNumberLen, ref StringBuilder signatureDataTime,
        ref StringBuilder payableAmount, int payableAmountLen, ref StringBuilder netValue, int netValueLen, ref StringBuilder vat,
        int vatLen, ref StringBuilder totalDocumentValue, int totalDocumentValueLen, ref StringBuilder posId, int posIdLen, ref StringBuilder mac,
        ref StringBuilder foodService, ref StringBuilder providerId, int providerIdLen, ref StringBuilder taxFree, ref StringBuilder airlineOrVessel,
        ref StringBuilder signature, int signatureLen, ref StringBuilder ecrToken, int ecrTokenLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder amountResp, ref StringBuilder msgOptResp, ref StringBuilder foreignAmountResp, ref StringBuilder foreignCurrencyCodeResp,
        ref StringBuilder exchangeRateInclMarkupResp, ref StringBuilder bankId,
        ref StringBuilder aquirerName, ref StringBuilder numOfInstallmentsResp, ref StringBuilder numOfPostdateInstallments,
        ref StringBuilder earned,
        ref StringBuilder balance, ref StringBuilder discount, ref StringBuilder redemption, ref StringBuilder bonusPoolBlock,
        ref StringBuilder eftTidResp, ref StringBuilder mid, ref StringBuilder sn, ref StringBuilder merchantName,
        ref StringBuilder address, ref StringBuilder city, ref StringBuilder phone, ref StringBuilder applicationName,
        ref StringBuilder cardExpiryDate, ref StringBuilder posApplicationVersion, ref StringBuilder paymentSpecs,
        ref StringBuilder AID, ref StringBuilder TC, ref StringBuilder transactionType, ref StringBuilder tlvDataResp, ref StringBuilder go4moreProductsResp, ref StringBuilder uniquePaymentIdResp,
        ref StringBuilder payableAmountResp, ref StringBuilder transactionDateTimeResp, ref StringBuilder respUniquePaymentIdEcr);

        /// <summary>
        /// Refund that carries pan, expirationDate, cvv2 and token in the request. Its shape
        /// matches saleWithCardData10 except that tipAmountResp and the two DCC rate slots are
        /// absent.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean refundWithCardData10(ref StringBuilder sessionId, ref StringBuilder uniqueTxnId, ref StringBuilder amount,
        ref StringBuilder msgOpt, ref StringBuilder roomNumber, ref StringBuilder checkinDate, ref StringBuilder checkoutDate,
        ref StringBuilder agreementNum,
        ref StringBuilder agreementDate, ref StringBuilder cashierNum, ref StringBuilder tillNum, ref StringBuilder invoiceNum,
        ref StringBuilder invoiceNumCum,
        ref StringBuilder pan, ref StringBuilder expirationDate, ref StringBuilder cvv2, ref StringBuilder token, ref StringBuilder tlvData,
        int tlvDataLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder amountResp, ref StringBuilder msgOptResp, ref StringBuilder foreignAmountResp, ref StringBuilder foreignCurrencyCodeResp,
        ref StringBuilder exchangeRateInclMarkupResp, ref StringBuilder bankId, ref StringBuilder aquirerName, ref StringBuilder numOfInstallmentsResp,
        ref StringBuilder numOfPostdateInstallments, ref StringBuilder earned, ref StringBuilder balance, ref StringBuilder discount,
        ref StringBuilder redemption, ref StringBuilder bonusPoolBlock,
        ref StringBuilder eftTidResp, ref StringBuilder mid, ref StringBuilder sn, ref StringBuilder merchantName,
        ref StringBuilder address, ref StringBuilder city, ref StringBuilder phone, ref StringBuilder applicationName,
        ref StringBuilder cardExpiryDate, ref StringBuilder posApplicationVersion, ref StringBuilder paymentSpecs,
        ref StringBuilder AID, ref StringBuilder TC, ref StringBuilder transactionType, ref StringBuilder tokenResp, ref StringBuilder tlvDataResp);

        /// <summary>
        /// Reversal keyed by refNum, and the function Refund calls. Unlike sale10 it takes no
        /// length for amount or tlvData. Its response list has no cardTypeResp, accNumResp,
        /// authCodeResp or batchNumResp, so after Refund those fields still hold the spaces
        /// clearFields put in them. Refund then copies those spaces into the response.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean Void10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder amount, ref StringBuilder refNum, 
        ref StringBuilder pan, ref StringBuilder expirationDate, 
        ref StringBuilder cvv2cvc2, ref StringBuilder token, ref StringBuilder orgCategory, ref StringBuilder tlvData, 
        ref StringBuilder go4moreProducts, ref StringBuilder thirdPartyTaxId, int thirdPartyTaxIdLen, ref StringBuilder documentIdentifier,
        int documentIdentifierLen, ref StringBuilder uniqueEntryNumber, int uniqueEntryNumberLen, ref StringBuilder signatureDataTime,
        ref StringBuilder payableAmount, int payableAmountLen, ref StringBuilder netValue, int netValueLen, ref StringBuilder vat,
        int vatLen, ref StringBuilder totalDocumentValue, int totalDocumentValueLen, ref StringBuilder posId, int posIdLen, ref StringBuilder mac,
        ref StringBuilder foodService, ref StringBuilder providerId, int providerIdLen, ref StringBuilder taxFree, ref StringBuilder airlineOrVessel,
        ref StringBuilder signature, int signatureLen, ref StringBuilder ecrToken, int ecrTokenLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder refNumResp,
        ref StringBuilder eftTidResp, ref StringBuilder tokenResp, ref StringBuilder tlvDataResp, ref StringBuilder go4moreProductsResp,
        ref StringBuilder uniquePaymentIdResp, ref StringBuilder payableAmountResp, ref StringBuilder transactionDateTimeResp,
        ref StringBuilder respUniquePaymentIdEcr);

        /// <summary>
        /// Reversal like Void10 without the go4moreProducts parameters. It returns card type,
        /// account, auth code and batch number slots, but no amount or DCC slots.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean fullVoid10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder amount, ref StringBuilder refNum,
        ref StringBuilder pan, ref StringBuilder expirationDate,
        ref StringBuilder cvv2cvc2, ref StringBuilder token, ref StringBuilder orgCategory, ref StringBuilder tlvData,
        ref StringBuilder thirdPartyTaxId, int thirdPartyTaxIdLen, ref StringBuilder documentIdentifier,
        int documentIdentifierLen, ref StringBuilder uniqueEntryNumber, int uniqueEntryNumberLen, ref StringBuilder signatureDataTime,
        ref StringBuilder payableAmount, int payableAmountLen, ref StringBuilder netValue, int netValueLen, ref StringBuilder vat,
        int vatLen, ref StringBuilder totalDocumentValue, int totalDocumentValueLen, ref StringBuilder posId, int posIdLen, ref StringBuilder mac,
        ref StringBuilder foodService, ref StringBuilder providerId, int providerIdLen, ref StringBuilder taxFree, ref StringBuilder airlineOrVessel,
        ref StringBuilder signature, int signatureLen, ref StringBuilder ecrToken, int ecrTokenLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder eftTidResp, ref StringBuilder tokenResp, ref StringBuilder tlvDataResp,
        ref StringBuilder uniquePaymentIdResp, ref StringBuilder payableAmountResp, ref StringBuilder transactionDateTimeResp, 
        ref StringBuilder respUniquePaymentIdEcr);

        /// <summary>
        /// Loyalty form of the reversal. It takes amount with its length, and msgOpt after
        /// orgCategory. It returns the loyalty, merchant and card-detail slots of loyaltySale10,
        /// but no amount slot.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean loyaltyVoid10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder amount, int amountLen, ref StringBuilder refNum, 
        ref StringBuilder orgCategory, ref StringBuilder msgOpt,
        ref StringBuilder tlvData, int tlvDataLen, ref StringBuilder go4moreProducts, ref StringBuilder thirdPartyTaxId, int thirdPartyTaxIdLen, ref StringBuilder documentIdentifier,
        int documentIdentifierLen, ref StringBuilder uniqueEntryNumber, int uniqueEntryNumberLen, ref StringBuilder signatureDataTime,
        ref StringBuilder payableAmount, int payableAmountLen, ref StringBuilder netValue, int netValueLen, ref StringBuilder vat,
        int vatLen, ref StringBuilder totalDocumentValue, int totalDocumentValueLen, ref StringBuilder posId, int posIdLen, ref StringBuilder mac,
        ref StringBuilder foodService, ref StringBuilder providerId, int providerIdLen, ref StringBuilder taxFree, ref StringBuilder airlineOrVessel,
        ref StringBuilder signature, int signatureLen, ref StringBuilder ecrToken, int ecrTokenLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder msgOptResp, ref StringBuilder bankId,
        ref StringBuilder aquirerName, ref StringBuilder numOfInstallmentsResp, ref StringBuilder numOfPostdateInstallments,
        ref StringBuilder earned,
        ref StringBuilder balance, ref StringBuilder discount, ref StringBuilder redemption, ref StringBuilder bonusPoolBlock,
        ref StringBuilder eftTidResp, ref StringBuilder mid, ref StringBuilder sn, ref StringBuilder merchantName,
        ref StringBuilder address, ref StringBuilder city, ref StringBuilder phone, ref StringBuilder applicationName,
        ref StringBuilder cardExpiryDate, ref StringBuilder posApplicationVersion, ref StringBuilder paymentSpecs,
        ref StringBuilder AID, ref StringBuilder TC, ref StringBuilder transactionType, 
        ref StringBuilder tlvDataResp, ref StringBuilder go4moreProductsResp, ref StringBuilder uniquePaymentIdResp,
        ref StringBuilder payableAmountResp, ref StringBuilder transactionDateTimeResp, 
        ref StringBuilder respUniquePaymentIdEcr);

        /// <summary>
        /// Reversal with card data in the request. It starts with msgCode (there is no msgType) and
        /// returns the loyalty-style slots plus tokenResp and tlvDataResp.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean voidWithCardData10(ref StringBuilder sessionId, ref StringBuilder msgCode, ref StringBuilder uniqueTxnId,
        ref StringBuilder amount, ref StringBuilder refNum, ref StringBuilder msgOpt, ref StringBuilder pan, ref StringBuilder expirationDate,
        ref StringBuilder cvv2, ref StringBuilder token, ref StringBuilder tlvData, int tlvDataLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder respCodeResp,
        ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp, ref StringBuilder accNumResp, ref StringBuilder refNumResp,
        ref StringBuilder authCodeResp, ref StringBuilder batchNumResp, ref StringBuilder msgOptResp,
        ref StringBuilder bankId, ref StringBuilder aquirerName, ref StringBuilder numOfInstallmentsResp, ref StringBuilder numOfPostdateInstallments,
        ref StringBuilder earned, ref StringBuilder balance, ref StringBuilder discount, ref StringBuilder redemption, ref StringBuilder bonusPoolBlock,
        ref StringBuilder eftTidResp, ref StringBuilder mid, ref StringBuilder sn, ref StringBuilder merchantName,
        ref StringBuilder address, ref StringBuilder city, ref StringBuilder phone, ref StringBuilder applicationName,
        ref StringBuilder cardExpiryDate, ref StringBuilder posApplicationVersion, ref StringBuilder paymentSpecs,
        ref StringBuilder AID, ref StringBuilder TC, ref StringBuilder transactionType,
        ref StringBuilder tokenResp, ref StringBuilder tlvDataResp);

        /// <summary>
        /// Asks the terminal for merchant details. clearFields gives the returned buffers
        /// merchantNameResp, addressResp, postalCodeResp, townResp, vatRegNoResp, mccResp and
        /// eftTidResp widths of 24, 30, 10, 24, 9, 4 and 12 characters.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean merchantInfo10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp, 
        ref StringBuilder merchantNameResp, ref StringBuilder addressResp, ref StringBuilder postalCodeResp,
        ref StringBuilder townResp, ref StringBuilder vatRegNoResp, ref StringBuilder mccResp, ref StringBuilder eftTidResp);

        /// <summary>
        /// Pre-authorisation with the same input list as sale10's first part, up to tlvData and
        /// uniqueIntegratorId. It returns the basic card, amount and DCC slots, eftTidResp and
        /// tlvDataResp.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean normalPreAuthorization10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder amount, int amountLen, ref StringBuilder msgOpt,
        ref StringBuilder roomNumber, ref StringBuilder checkoutDate, ref StringBuilder agreementNum,
        ref StringBuilder agreementDate, ref StringBuilder tlvData, int tlvDataLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder amountResp, ref StringBuilder msgOptResp, ref StringBuilder foreignAmountResp, ref StringBuilder foreignCurrencyCodeResp,
        ref StringBuilder exchangeRateInclMarkupResp, ref StringBuilder dccMarkupPercentageResp, ref StringBuilder dccExchangeDateOfRatetResp,
        ref StringBuilder eftTidResp, ref StringBuilder tlvDataResp);

        /// <summary>
        /// Has the same parameter list, in the same order, as normalPreAuthorization10, so any call
        /// written for one fits the other.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean oneTapPreAuthorization10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder amount, int amountLen, ref StringBuilder msgOpt,
        ref StringBuilder roomNumber, ref StringBuilder checkoutDate, ref StringBuilder agreementNum,
        ref StringBuilder agreementDate, ref StringBuilder tlvData, int tlvDataLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder amountResp, ref StringBuilder msgOptResp, ref StringBuilder foreignAmountResp, ref StringBuilder foreignCurrencyCodeResp,
        ref StringBuilder exchangeRateInclMarkupResp, ref StringBuilder dccMarkupPercentageResp, ref StringBuilder dccExchangeDateOfRatetResp,
        ref StringBuilder eftTidResp, ref StringBuilder tlvDataResp);

        /// <summary>
        /// Completes an earlier pre-authorisation, identified by refNum and authCode. The amount
        /// goes in without a length. The card data, fiscal-document fields and extended loyalty and
        /// merchant response slots follow, ending with the payment-id slots.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean preAuthCompletion10(ref StringBuilder sessionId, ref StringBuilder uniqueTxnId,
        ref StringBuilder refNum, ref StringBuilder authCode,
        ref StringBuilder amount,
        ref StringBuilder msgOpt, ref StringBuilder roomNumber, ref StringBuilder checkinDate,
        ref StringBuilder checkoutDate, ref StringBuilder agreementNum, ref StringBuilder agreementDate,
        ref StringBuilder cashierNum, ref StringBuilder tillNum, ref StringBuilder invoiceNum, ref StringBuilder invoiceNumCum,
        ref StringBuilder pan, ref StringBuilder expirationDate, ref StringBuilder cvv2, ref StringBuilder token,
        ref StringBuilder orgCategory,
        ref StringBuilder tlvData,
        int tlvDataLen, ref StringBuilder thirdPartyTaxId, int thirdPartyTaxIdLen, ref StringBuilder documentIdentifier,
        int documentIdentifierLen, ref StringBuilder uniqueEntryNumber, int uniqueEntryNumberLen, ref StringBuilder signatureDataTime,
        ref StringBuilder payableAmount, int payableAmountLen, ref StringBuilder netValue, int netValueLen, ref StringBuilder vat,
        int vatLen, ref StringBuilder totalDocumentValue, int totalDocumentValueLen, ref StringBuilder posId, int posIdLen, ref StringBuilder mac,
        ref StringBuilder foodService, ref StringBuilder providerId, int providerIdLen, ref StringBuilder taxFree, ref StringBuilder airlineOrVessel,
        ref StringBuilder signature, int signatureLen, ref StringBuilder ecrToken, int ecrTokenLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder amountResp, ref StringBuilder msgOptResp, ref StringBuilder foreignAmountResp, ref StringBuilder foreignCurrencyCodeResp,
        ref StringBuilder exchangeRateInclMarkupResp, ref StringBuilder dccMarkupPercentageResp, ref StringBuilder dccExchangeDateOfRatetResp,
        ref StringBuilder bankId, ref StringBuilder aquirerName, ref StringBuilder numOfInstallmentsResp, ref StringBuilder numOfPostdateInstallments,
        ref StringBuilder earned, ref StringBuilder balance, ref StringBuilder discount, ref StringBuilder redemption, ref StringBuilder bonusPoolBlock,
        ref StringBuilder eftTidResp, ref StringBuilder mid, ref StringBuilder sn, ref StringBuilder merchantName,
        ref StringBuilder address, ref StringBuilder city, ref StringBuilder phone, ref StringBuilder applicationName,
        ref StringBuilder cardExpiryDate, ref StringBuilder posApplicationVersion, ref StringBuilder paymentSpecs,
        ref StringBuilder AID, ref StringBuilder TC, ref StringBuilder transactionType,
        ref StringBuilder tokenResp, ref StringBuilder tlvDataResp, ref StringBuilder uniquePaymentIdResp, ref StringBuilder payableAmountResp, ref StringBuilder transactionDateTimeResp,
        ref StringBuilder respUniquePaymentIdEcr);

        /// <summary>
        /// Has the same parameter list as preAuthCompletion10.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean oneTapPreAuthCompletion10(ref StringBuilder sessionId, ref StringBuilder uniqueTxnId,
        ref StringBuilder refNum, ref StringBuilder authCode,
        ref StringBuilder amount,
        ref StringBuilder msgOpt, ref StringBuilder roomNumber, ref StringBuilder checkinDate,
        ref StringBuilder checkoutDate, ref StringBuilder agreementNum, ref StringBuilder agreementDate,
        ref StringBuilder cashierNum, ref StringBuilder tillNum, ref StringBuilder invoiceNum, ref StringBuilder invoiceNumCum,
        ref StringBuilder pan, ref StringBuilder expirationDate, ref StringBuilder cvv2, ref StringBuilder token,
        ref StringBuilder orgCategory,
        ref StringBuilder tlvData,
        int tlvDataLen, ref StringBuilder thirdPartyTaxId, int thirdPartyTaxIdLen, ref StringBuilder documentIdentifier,
        int documentIdentifierLen, ref StringBuilder uniqueEntryNumber, int uniqueEntryNumberLen, ref StringBuilder signatureDataTime,
        ref StringBuilder payableAmount, int payableAmountLen, ref StringBuilder netValue, int netValueLen, ref StringBuilder vat,
        int vatLen, ref StringBuilder totalDocumentValue, int totalDocumentValueLen, ref StringBuilder posId, int posIdLen, ref StringBuilder mac,
        ref StringBuilder foodService, ref StringBuilder providerId, int providerIdLen, ref StringBuilder taxFree, ref StringBuilder airlineOrVessel,
        ref StringBuilder signature, int signatureLen, ref StringBuilder ecrToken, int ecrTokenLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder amountResp, ref StringBuilder msgOptResp, ref StringBuilder foreignAmountResp, ref StringBuilder foreignCurrencyCodeResp,
        ref StringBuilder exchangeRateInclMarkupResp, ref StringBuilder dccMarkupPercentageResp, ref StringBuilder dccExchangeDateOfRatetResp,
        ref StringBuilder bankId, ref StringBuilder aquirerName, ref StringBuilder numOfInstallmentsResp, ref StringBuilder numOfPostdateInstallments,
        ref StringBuilder earned, ref StringBuilder balance, ref StringBuilder discount, ref StringBuilder redemption, ref StringBuilder bonusPoolBlock,
        ref StringBuilder eftTidResp, ref StringBuilder mid, ref StringBuilder sn, ref StringBuilder merchantName,
        ref StringBuilder address, ref StringBuilder city, ref StringBuilder phone, ref StringBuilder applicationName,
        ref StringBuilder cardExpiryDate, ref StringBuilder posApplicationVersion, ref StringBuilder paymentSpecs,
        ref StringBuilder AID, ref StringBuilder TC, ref StringBuilder transactionType,
        ref StringBuilder tokenResp, ref StringBuilder tlvDataResp, ref StringBuilder uniquePaymentIdResp, ref StringBuilder payableAmountResp, ref StringBuilder transactionDateTimeResp,
        ref StringBuilder respUniquePaymentIdEcr);

        /// <summary>
        /// Loyalty pre-authorisation. It takes the check-in, cashier, till and invoice inputs and
        /// returns the extended loyalty and merchant slots. Its only TLV output is tlvDataResp,
        /// with no token slot.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean loyaltyPreAuthorization10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder amount, int amountLen, ref StringBuilder msgOpt,
        ref StringBuilder roomNumber, ref StringBuilder checkinDate, ref StringBuilder checkoutDate, ref StringBuilder agreementNum,
        ref StringBuilder agreementDate, ref StringBuilder cashierNum, ref StringBuilder tillNum, ref StringBuilder invoiceNum, ref StringBuilder invoiceNumCum,
        ref StringBuilder tlvData,
        int tlvDataLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder amountResp, ref StringBuilder msgOptResp, ref StringBuilder foreignAmountResp, ref StringBuilder foreignCurrencyCodeResp,
        ref StringBuilder exchangeRateInclMarkupResp, ref StringBuilder dccMarkupPercentageResp, ref StringBuilder dccExchangeDateOfRatetResp,
        ref StringBuilder bankId, ref StringBuilder aquirerName, ref StringBuilder numOfInstallmentsResp, ref StringBuilder numOfPostdateInstallments,
        ref StringBuilder earned, ref StringBuilder balance, ref StringBuilder discount, ref StringBuilder redemption, ref StringBuilder bonusPoolBlock,
        ref StringBuilder eftTidResp, ref StringBuilder mid, ref StringBuilder sn, ref StringBuilder merchantName,
        ref StringBuilder address, ref StringBuilder city, ref StringBuilder phone, ref StringBuilder applicationName,
        ref StringBuilder cardExpiryDate, ref StringBuilder posApplicationVersion, ref StringBuilder paymentSpecs,
        ref StringBuilder AID, ref StringBuilder TC, ref StringBuilder transactionType,
        ref StringBuilder tlvDataResp);

        /// <summary>
        /// Pre-authorisation with pan, expirationDate, cvv2 and token in the request and no msgType
        /// or msgCode. It returns the extended slots plus tokenResp.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean preAuthorizationWithCardData10(ref StringBuilder sessionId, ref StringBuilder uniqueTxnId,
        ref StringBuilder amount, ref StringBuilder msgOpt, ref StringBuilder roomNumber, ref StringBuilder checkinDate,
        ref StringBuilder checkoutDate, ref StringBuilder agreementNum, ref StringBuilder agreementDate, ref StringBuilder cashierNum,
        ref StringBuilder tillNum, ref StringBuilder invoiceNum, ref StringBuilder invoiceNumCum, ref StringBuilder pan,
        ref StringBuilder expirationDate, ref StringBuilder cvv2, ref StringBuilder token,
        ref StringBuilder tlvData,
        int tlvDataLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder amountResp, ref StringBuilder msgOptResp, ref StringBuilder foreignAmountResp, ref StringBuilder foreignCurrencyCodeResp,
        ref StringBuilder exchangeRateInclMarkupResp, ref StringBuilder dccMarkupPercentageResp, ref StringBuilder dccExchangeDateOfRatetResp,
        ref StringBuilder bankId, ref StringBuilder aquirerName, ref StringBuilder numOfInstallmentsResp,
        ref StringBuilder numOfPostdateInstallments, ref StringBuilder earned,
        ref StringBuilder balance, ref StringBuilder discount, ref StringBuilder redemption,
        ref StringBuilder bonusPoolBlock,
        ref StringBuilder eftTidResp, ref StringBuilder mid, ref StringBuilder sn, ref StringBuilder merchantName,
        ref StringBuilder address, ref StringBuilder city, ref StringBuilder phone, ref StringBuilder applicationName,
        ref StringBuilder cardExpiryDate, ref StringBuilder posApplicationVersion, ref StringBuilder paymentSpecs,
        ref StringBuilder AID, ref StringBuilder TC, ref StringBuilder transactionType,
        ref StringBuilder tokenResp, ref StringBuilder tlvDataResp);

        /// <summary>
        /// Pre-authorisation that also takes ecrRefNum and billerTid. It returns ecrRefNumResp and
        /// eftRefNumResp, which clearFields sizes at 6 and 12 characters.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean smartPreAuthorization10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder amount, int amountLen, ref StringBuilder msgOpt,
        ref StringBuilder ecrRefNum, ref StringBuilder billerTid, ref StringBuilder tlvData, int tlvDataLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder amountResp, ref StringBuilder msgOptResp, ref StringBuilder foreignAmountResp, ref StringBuilder foreignCurrencyCodeResp,
        ref StringBuilder exchangeRateInclMarkupResp, ref StringBuilder dccMarkupPercentageResp, ref StringBuilder dccExchangeDateOfRatetResp, ref StringBuilder ecrRefNumResp,
        ref StringBuilder eftRefNumResp, ref StringBuilder eftTidResp, ref StringBuilder tlvDataResp);

        /// <summary>
        /// Card-data form of smartPreAuthorization10. It adds pan, expirationDate, cvv2 and token
        /// on the way in and tokenResp on the way out.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean smartPreAuthorizationWithCardData10(ref StringBuilder sessionId, ref StringBuilder uniqueTxnId,
        ref StringBuilder amount, ref StringBuilder msgOpt, ref StringBuilder ecrRefNum, ref StringBuilder billerTid, ref StringBuilder pan,
        ref StringBuilder expirationDate, ref StringBuilder cvv2, ref StringBuilder token, ref StringBuilder tlvData, int tlvDataLen,
        ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder amountResp, ref StringBuilder msgOptResp, ref StringBuilder foreignAmountResp, ref StringBuilder foreignCurrencyCodeResp,
        ref StringBuilder exchangeRateInclMarkupResp, ref StringBuilder dccMarkupPercentageResp, ref StringBuilder dccExchangeDateOfRatetResp, ref StringBuilder ecrRefNumResp,
        ref StringBuilder eftRefNumResp, ref StringBuilder eftTidResp, ref StringBuilder tokenResp, ref StringBuilder tlvDataResp);

        /// <summary>
        /// Reconciliation for batchNum. It returns batchNumResp, batchNetAmountResp and
        /// batchOrigAmountResp (13 characters each in clearFields), and batchTotalCounterResp (4
        /// characters).
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean reconciliation10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder batchNum,
        ref StringBuilder orgCategory, ref StringBuilder tlvData, int tlvDataLen, ref StringBuilder uniqueIntegratorId, int uniqueIntegratorIdLen,
        ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder batchNumResp,
        ref StringBuilder batchNetAmountResp, ref StringBuilder batchOrigAmountResp, ref StringBuilder batchTotalCounterResp,
        ref StringBuilder eftTidResp, ref StringBuilder tlvDataResp);

        /// <summary>
        /// Reconciliation that also takes a reconciliationMode and echoes it in
        /// reconciliationModeResp, which is one character wide. It adds batchTotalsResp, the widest
        /// reconciliation buffer at 1004 characters.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean fullReconciliation10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder batchNum,
        ref StringBuilder reconciliationMode,
        ref StringBuilder orgCategory, ref StringBuilder tlvData, int tlvDataLen, ref StringBuilder uniqueIntegratorId, int uniqueIntegratorIdLen,
        ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder batchNumResp, ref StringBuilder reconciliationModeResp,
        ref StringBuilder batchNetAmountResp, ref StringBuilder batchOrigAmountResp, ref StringBuilder batchTotalCounterResp, ref StringBuilder batchTotalsResp,
        ref StringBuilder eftTidResp, ref StringBuilder tlvDataResp);

        /// <summary>
        /// Sends printDataReq to the terminal. It returns printResultResp (2 characters in
        /// clearFields) along with the echoed session, type, code and option slots.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean printData10(ref StringBuilder sessionId, ref StringBuilder msgType, ref StringBuilder msgCode,
        ref StringBuilder msgOpt, ref StringBuilder printDataReq, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder msgOptResp, ref StringBuilder respCodeResp, ref StringBuilder printResultResp, ref StringBuilder eftTidResp);

        /// <summary>
        /// Looks up one earlier transaction, and the function GetPreloaded calls. Several names
        /// that look like inputs elsewhere (roomNumber, checkinDate, checkoutDate, agreementNum,
        /// agreementDate, cashierNum, tillNum, invoiceNum) sit here among the response slots after
        /// amountResp. That is why clearFields also pads those fields to fixed widths.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean getTransactionDetails10(ref StringBuilder sessionId, ref StringBuilder msgType, 
        ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder refNum, ref StringBuilder token, ref StringBuilder orgCategory,
        ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder ecrId, ref StringBuilder signature, int signatureLen, ref StringBuilder ecrToken,
        int ecrTokenLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
        ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp, ref StringBuilder batchNumResp,
        ref StringBuilder amountResp, ref StringBuilder roomNumber, ref StringBuilder checkinDate,
        ref StringBuilder checkoutDate, ref StringBuilder agreementNum, ref StringBuilder agreementDate,
        ref StringBuilder cashierNum, ref StringBuilder tillNum, ref StringBuilder invoiceNum,  ref StringBuilder msgOptResp,
        ref StringBuilder tipAmountResp, ref StringBuilder ecrRefNumResp, ref StringBuilder eftRefNumResp, ref StringBuilder foreignAmountResp,
        ref StringBuilder foreignCurrencyCodeResp, ref StringBuilder exchangeRateInclMarkupResp, ref StringBuilder dccMarkupPercentageResp,
        ref StringBuilder dccExchangeDateOfRatetResp, ref StringBuilder bankId, ref StringBuilder aquirerName, ref StringBuilder numOfInstallmentsResp,
        ref StringBuilder numOfPostdateInstallments, ref StringBuilder earned, ref StringBuilder balance, ref StringBuilder discount,
        ref StringBuilder redemption, ref StringBuilder bonusPoolBlock,
        ref StringBuilder eftTidResp, ref StringBuilder mid, ref StringBuilder sn, ref StringBuilder merchantName,
        ref StringBuilder address, ref StringBuilder city, ref StringBuilder phone, ref StringBuilder applicationName,
        ref StringBuilder cardExpiryDate, ref StringBuilder posApplicationVersion, ref StringBuilder paymentSpecs,
        ref StringBuilder AID, ref StringBuilder TC, ref StringBuilder transactionType,
        ref StringBuilder tokenResp, ref StringBuilder ecrIdResp, ref StringBuilder uniquePaymentIdResp,
        ref StringBuilder signatureResp, ref StringBuilder ecrTokenResp);

        /// <summary>
        /// Card check that returns verificationCodeResp, which is four characters wide in
        /// clearFields.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean verificationLoyaltyCard10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp,
        ref StringBuilder msgCodeResp, ref StringBuilder verificationCodeResp);

        /// <summary>
        /// Registers a receipt, and the function SalePreloaded calls. Most text inputs come with a
        /// length. Only sessionIdResp, msgTypeResp, msgCodeResp and respCodeResp come back, so no
        /// card, amount or payment-id slot is passed.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean registerReceipt10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder amount,
        int amountLen, ref StringBuilder transactionDateTime, ref StringBuilder ecrId, ref StringBuilder operationNumber,
        int operationNumberLen, ref StringBuilder receiptNumber, int receiptNumberLen, ref StringBuilder customData,
        int customDataLen, ref StringBuilder mac,
        ref StringBuilder ecrToken, int ecrTokenLen, ref StringBuilder foodService, ref StringBuilder documentIdentifier,
        int documentIdentifierLen, ref StringBuilder signatureDataTime,
        ref StringBuilder payableAmount, int payableAmountLen, ref StringBuilder netValue, int netValueLen, ref StringBuilder vat,
        int vatLen, ref StringBuilder totalDocumentValue, int totalDocumentValueLen, ref StringBuilder posId, int posIdLen,
        ref StringBuilder providerId, int providerIdLen, ref StringBuilder signature, int signatureLen, ref StringBuilder uniqueEntryNumber,
        int uniqueEntryNumberLen,
        ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp, ref StringBuilder respCodeResp);

        /// <summary>
        /// Resends one transaction, identified by originalSessinId. It returns the amount, payment
        /// ids, response code and message, auth code, resendStatusResp, date-time, signature and
        /// token slots.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean resendOne10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder amount, int amountLen, ref StringBuilder ecrId, ref StringBuilder originalSessinId,
        ref StringBuilder mac,
        ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder amountResp, ref StringBuilder ecrIdResp, ref StringBuilder uniquePaymentIdResp, ref StringBuilder respCodeResp, 
        ref StringBuilder respMessageResp, ref StringBuilder authCodeResp, ref StringBuilder resendStatusResp, ref StringBuilder respTransactionDateTime,
        ref StringBuilder respSignature, ref StringBuilder respEcrToken, ref StringBuilder respUniquePaymentIdEcr);

        /// <summary>
        /// Opens a resend run from a dateTime. It returns totalTransactionCountResp (6 characters
        /// in clearFields) and resendStatusResp (2 characters).
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean startResendAll10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder dateTime, ref StringBuilder ecrId, ref StringBuilder mac,
        ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder totalTransactionCountResp, ref StringBuilder resendStatusResp);

        /// <summary>
        /// Resends the next transaction of a run, identified by resendSessionId. It returns the
        /// same slots as resendOne10.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean resendNext10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder ecrId, ref StringBuilder mac, ref StringBuilder resendSessionId,
        ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder amountResp, ref StringBuilder ecrIdResp, ref StringBuilder uniquePaymentIdResp, ref StringBuilder respCodeResp,
        ref StringBuilder respMessageResp, ref StringBuilder authCodeResp,
        ref StringBuilder resendStatusResp, ref StringBuilder respTransactionDateTime,
        ref StringBuilder respSignature, ref StringBuilder respEcrToken, ref StringBuilder respUniquePaymentIdEcr);


        /// <summary>
        /// Closes a resend run for resendSessionId. It returns only ecrIdResp and resendStatusResp
        /// beyond the echoed session, type and code.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean finishResendAll10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder ecrId, ref StringBuilder mac, ref StringBuilder resendSessionId,
        ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder ecrIdResp, ref StringBuilder resendStatusResp);

        /// <summary>
        /// Sends text with its length, plus ecrId and echoInit. It returns textResp, tidResp and
        /// appVersionResp, which clearFields sizes at 200, 8 and 10 characters.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean echo10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder text, int textLen, ref StringBuilder ecrId,
        ref StringBuilder echoInit,
        ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder textResp,
        ref StringBuilder tidResp, ref StringBuilder appVersionResp, ref StringBuilder respCodeResp);

        /// <summary>
        /// Sends a named command with a parameter value, each with its length. It returns ecrIdResp
        /// and respCodeResp.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean control10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder ecrId, ref StringBuilder commandName,
        int commandNameLen, ref StringBuilder parameterValue, int parameterValueLen, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp,
        ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp, ref StringBuilder ecrIdResp, ref StringBuilder respCodeResp);

        /// <summary>
        /// Cancels with nothing but the session, type, code and integrator id. respCodeResp is the
        /// only result slot beyond the echoes.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean cancel10(ref StringBuilder sessionId, ref StringBuilder msgType,
        ref StringBuilder msgCode, ref StringBuilder uniqueIntegratorId,
        int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
        ref StringBuilder respCodeResp);

        /// <summary>
        /// Basket functions return an int rather than a Boolean. price is a float, which holds
        /// about seven significant digits, so an amount such as 0.1 reaches the library only
        /// approximately.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern int addBarcode10(ref StringBuilder barcode, int quantity, ref StringBuilder productDecriptor,
            short productCategory, float price);
        /// <summary>
        /// Changes the quantity of the basket record with this barcode.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern int editRecord10(ref StringBuilder barcode, int quantity);
        /// <summary>
        /// Removes the basket record with this barcode.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern int removeBarcode10(ref StringBuilder barcode);
        /// <summary>
        /// The library exports this function as initBasketFuncional10; EntryPoint binds that export
        /// to the differently spelled C# name, so callers use initBasketFuncionality10. It takes a
        /// host and port of its own, plus a path, size and timeout.
        /// </summary>
        [DllImport("EcrDll.dll", EntryPoint = "initBasketFuncional10", CharSet = CharSet.Ansi)]
        public static extern int initBasketFuncionality10(ref StringBuilder host, int port,
        ref StringBuilder path, int size, int timeout);
        /// <summary>
        /// Voids a basket by its transaction id and returns an int status.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern int voidBasket10(ref StringBuilder uniqTrxnId);

        /// <summary>
        /// The return is marked UnmanagedType.I1, so this one function's Boolean is read as a
        /// single byte, unlike the four-byte BOOL that the unmarked Boolean imports use.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern Boolean uploadFiles10(ref StringBuilder sessionId, ref StringBuilder msgType,
            ref StringBuilder msgCode, ref StringBuilder uniqueTxnId, ref StringBuilder amount, int amountLen,
            ref StringBuilder msgOpt, ref StringBuilder roomNumber, ref StringBuilder checkoutDate,
            ref StringBuilder agreementNum, ref StringBuilder agreementDate, ref StringBuilder uniqueIntegratorId,
            int uniqueIntegratorIdLen, ref StringBuilder sessionIdResp, ref StringBuilder msgTypeResp, ref StringBuilder msgCodeResp,
            ref StringBuilder respCodeResp, ref StringBuilder respMessageResp, ref StringBuilder cardTypeResp,
            ref StringBuilder accNumResp, ref StringBuilder refNumResp, ref StringBuilder authCodeResp,
            ref StringBuilder batchNumResp, ref StringBuilder amountResp, ref StringBuilder msgOptResp,
            ref StringBuilder tipAmountResp, ref StringBuilder foreignAmountResp, ref StringBuilder foreignCurrencyCodeResp,
            ref StringBuilder exchangeRateInclMarkupResp, ref StringBuilder dccMarkupPercentageResp, 
            ref StringBuilder dccExchangeDateOfRatetResp, ref StringBuilder eftTidResp);

        /// <summary>
        /// Called by each operation in this class after its response is built, closing what the
        /// native side holds for the call.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern void destroy();

        /// <summary>
        /// Passes one text line to the library's logging.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean logFunc(ref StringBuilder str);

        /// <summary>
        /// The fleet and taxi-club functions share one shape: a request string and a result
        /// builder, with a Boolean outcome. The Start, Middle and End names mark the parts of one
        /// sale.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean saleFleetStart10(ref StringBuilder str, ref StringBuilder result);
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean saleFleetMiddle10(ref StringBuilder str, ref StringBuilder result);
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean saleFleetEnd10(ref StringBuilder str, ref StringBuilder result);
        /// <summary>
        /// Fleet reversal and its closing step, with the same request and result shape.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean voidFleet10(ref StringBuilder str, ref StringBuilder result);
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean voidFleetEnd10(ref StringBuilder str, ref StringBuilder result);
        /// <summary>
        /// Fleet reconciliation with the shared request and result shape.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean reconciliationFleet10(ref StringBuilder str, ref StringBuilder result);
        /// <summary>
        /// Reads a card, with the shared request and result shape.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean readCard10(ref StringBuilder str, ref StringBuilder result);
        /// <summary>
        /// Price changes for fleet and taxi-club, each taking a request string and returning a
        /// result.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean priceChange10(ref StringBuilder str, ref StringBuilder result);
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean priceChangeTaxiClub10(ref StringBuilder str, ref StringBuilder result);
        /// <summary>
        /// Taxi-club sale in Start, Middle and End parts, followed by its reversal pair and
        /// reconciliation, all with the same request and result shape.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean saleTaxiClubStart10(ref StringBuilder str, ref StringBuilder result);
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean saleTaxiClubMiddle10(ref StringBuilder str, ref StringBuilder result);
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean saleTaxiClubEnd10(ref StringBuilder str, ref StringBuilder result);
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean voidTaxiClub10(ref StringBuilder str, ref StringBuilder result);
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean voidTaxiClubEnd10(ref StringBuilder str, ref StringBuilder result);
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern Boolean reconciliationTaxiClub10(ref StringBuilder str, ref StringBuilder result);
        /// <summary>
        /// Sets a new hold-on timeout in the library and returns an int status.
        /// </summary>
        [DllImport("EcrDll.dll", CharSet = CharSet.Ansi)]
        public static extern int changeHoldonTimeout10(int newTimeoutValue);

        /// <summary>
        /// Request fields. Each operation rebuilds the ones it needs before its call. Any request
        /// field an operation does not assign keeps the value an earlier call on this instance gave
        /// it, or stays null, and is passed to the native call as it is.
        /// </summary>
        public StringBuilder sessionId;
        public StringBuilder msgType;
        public StringBuilder msgCode;
        /// <summary>
        /// Sale, Refund and SalePreloaded fill this with generateUniquId's 32-digit id;
        /// GetPreloaded sets it to the caller's Reference instead.
        /// </summary>
        public StringBuilder uniqueTxnId;
        /// <summary>
        /// Kept as the text the request supplied; Refund strips any minus sign first, and amountLen
        /// is set from its Length right after every assignment.
        /// </summary>
        public StringBuilder amount;
        public StringBuilder msgOpt;
        public StringBuilder roomNumber;
        public StringBuilder checkinDate;
        public StringBuilder checkoutDate;
        public StringBuilder agreementNum;
        /// <summary>
        /// Refund fills this from the request's refundReference, and GetPreloaded from its
        /// Reference.
        /// </summary>
        public StringBuilder refNum;
        public StringBuilder authCode;
        public StringBuilder agreementDate;
        public StringBuilder ecrRefNum;
        public StringBuilder billerTid;
        public StringBuilder batchNum;
        public StringBuilder printDataReq;
        public StringBuilder reconciliationMode;
        /// <summary>
        /// More request fields. logDir is set by Initialize; cashierNum, tillNum and invoiceNum are
        /// also reset to spaces by clearFields because getTransactionDetails10 uses them as
        /// response slots. The rest are set per operation or left as they are.
        /// </summary>
        public StringBuilder cashierNum, tillNum, invoiceNum, invoiceNumCum, pan, expirationDate, cvv2, token,
            orgCategory, tlvData, go4moreProducts, thirdPartyTaxId, documentIdentifier, uniqueEntryNumber, signatureDataTime,
            payableAmount, netValue, vat, totalDocumentValue, posId, mac, foodService, providerId, transactionDateTime,
            ecrId, operationNumber, receiptNumber, customData, originalSessinId, dateTime, resendSessionId, text,
            commandName, parameterValue, lastSessionId, taxFree, airlineOrVessel, signature, ecrToken, echoInit,
            uniqueIntegratorId, logDir;
        /// <summary>
        /// Always set from amount.Length right after amount is assigned.
        /// </summary>
        public int amountLen;

        /// <summary>
        /// Lengths passed beside their text values. An int field has the default value 0, so any
        /// length an operation does not set goes to the library as 0, or as whatever an earlier
        /// call on this instance stored.
        /// </summary>
        public int tlvDataLen, thirdPartyTaxIdLen, documentIdentifierLen, uniqueEntryNumberLen,
            payableAmountLen, netValueLen, vatLen, totalDocumentValueLen, posIdLen, textLen, operationNumberLen, receiptNumberLen,
            customDataLen, commandNameLen, parameterValueLen, signatureLen, ecrTokenLen, providerIdLen,
            uniqueIntegratorIdLen;


        /// <summary>
        /// Response slots. clearFields replaces each one with a new builder of a fixed number of
        /// spaces before every native call, and the result mapping reads them back with ToString. A
        /// slot the call leaves untouched therefore reads as its padding, for example six spaces
        /// for authCodeResp.
        /// </summary>
        public StringBuilder sessionIdResp, msgTypeResp, msgCodeResp, respCodeResp, respMessageResp,
        cardTypeResp, accNumResp, refNumResp,
        authCodeResp, batchNumResp, amountResp, msgOptResp, tipAmountResp, foreignAmountResp,
        foreignCurrencyCodeResp, exchangeRateInclMarkupResp, dccMarkupPercentageResp,
        dccExchangeDateOfRatetResp, eftTidResp, merchantNameResp, addressResp, postalCodeResp, townResp,
        vatRegNoResp, mccResp, ecrRefNumResp, eftRefNumResp, numOfInstallmentsResp, printResultResp;
        /// <summary>
        /// Reconciliation slots. clearFields sizes batchNetAmountResp and batchOrigAmountResp at 13
        /// characters, batchTotalCounterResp at 4, reconciliationModeResp at 1 and batchTotalsResp
        /// at 1004.
        /// </summary>
        public StringBuilder firstInstallmentDateResp, discountRateForInstallmentsResp, batchNetAmountResp, batchOrigAmountResp,
        batchTotalCounterResp, reconciliationModeResp, batchTotalsResp;

        /// <summary>
        /// Response slots without the Resp suffix. They are passed in the bankId, aquirerName,
        /// earned, balance, discount, redemption and bonusPoolBlock positions, and bankId also
        /// feeds the bankId of every SaleResponse.
        /// </summary>
        public StringBuilder bankId, aquirerName, numOfPostdateInstallments, earned, balance, discount, redemption,
        bonusPoolBlock;
        /// <summary>
        /// GetPreloaded passes these in the mid, sn, city, phone, applicationName, cardExpiryDate,
        /// posApplicationVersion and paymentSpecs positions of getTransactionDetails10. There,
        /// merchantNameResp and addressResp fill the merchantName and address positions instead of
        /// addtionalMerchantNameResp and additionalAddressResp.
        /// </summary>
        public StringBuilder midResp, snResp, addtionalMerchantNameResp, additionalAddressResp, cityResp, phoneResp,
        applicationNameResp, cardExpiryDateResp, posTerminalVersionResp, paymentSpecsResp;
        /// <summary>
        /// AID, TC and transactionType are response slots too (20, 16 and 20 characters), as are
        /// tokenResp (60), tlvDataResp (1000) and verificationCodeResp (4).
        /// </summary>
        public StringBuilder AID, TC, transactionType, tokenResp, tlvDataResp, verificationCodeResp;
        /// <summary>
        /// uniquePaymentIdResp becomes aadeTransactionId in every response, and clearFields sizes
        /// it at 24 characters.
        /// </summary>
        public StringBuilder go4moreProductsResp, uniquePaymentIdResp, payableAmountResp, transactionDateTimeResp;

        //Resend
        public StringBuilder resendStatusResp, ecrIdResp, totalTransactionCountResp;

        //General
        public StringBuilder textResp, tidResp, appVersionResp;
        /// <summary>
        /// uniquePaymentIdEcrResp and ecrTokenResp are 999 characters wide and signatureResp is
        /// 256; Sale and Refund pass uniquePaymentIdEcrResp as the last argument.
        /// </summary>
        public StringBuilder uniquePaymentIdEcrResp, ecrTokenResp, signatureResp;

        /// <summary>
        /// Static, so every instance shares one host and port, and the last Initialize on any
        /// instance decides the values.
        /// </summary>
        static StringBuilder host;
        static int port;

        /// <summary>
        /// Has to run before any operation; it takes the address from the settings and hands it to
        /// the library once.
        /// </summary>
        public override void Initialize()
        {
            // The host is kept as a StringBuilder because the import takes it by reference.
            host = new StringBuilder(EftPosSettings.IpAddress);
            port = EftPosSettings.Port;
            // The native log folder is C:\CardlinkLog\ on Windows; where there is no drive C (Mono on
            // Linux) it is CardlinkLog in the temporary folder. It does not come from the settings.
            logDir = new StringBuilder(Path.DirectorySeparatorChar == '\\' ? "C:\\CardlinkLog\\" : Path.Combine(Path.GetTempPath(), "CardlinkLog/"));
            // fullInit10 receives the host and port just stored, the flag set to true, and the log
            // folder. The operations below pass no address of their own.
            fullInit10(ref host, port, true, ref logDir);
        }

        /// <summary>
        /// Answers false for any Message without contacting the terminal, so health checks through
        /// this device never report success.
        /// </summary>
        public override bool CheckHealth(string Message)
        {
            return false;
        }

        /// <summary>
        /// Reverses an earlier card payment through Void10, with msgType "200" and msgCode "02".
        /// The reversal's refNum comes from the request's refundReference, which Sale stores from
        /// the terminal's refNumResp, so a refund request has to carry the reference from the
        /// original sale's response. The response shape follows Sale's.
        /// </summary>
        public override SaleResponse Refund(SaleRequest Request)
        {
            // sessionId is the fixed "000000" and is copied unchanged into the response's RRN.
            sessionId = new StringBuilder("000000");
            msgType = new System.Text.StringBuilder("200");
            msgCode = new System.Text.StringBuilder("02");
            // Any minus sign is dropped, so "-12.50" is sent as "12.50". A null amount throws
            // here, before the try, so the exception leaves Refund without destroy being called.
            amount = new System.Text.StringBuilder(Request.amount.Replace("-",""));
            amountLen = amount.Length;
            msgOpt = new System.Text.StringBuilder("0000");

            // The clear text is split on semicolons. Parts 2 to 6 are read below, so fewer than
            // seven parts throws IndexOutOfRangeException outside the try, and a null text throws
            // NullReferenceException.
            string[] providerParts = Request.providerClearText.Split(';');

            // Unlike Sale, the document identifier comes from aadeProviderUid rather than the
            // first split part.
            documentIdentifier = new StringBuilder(Request.aadeProviderUid);
            documentIdentifierLen = documentIdentifier.Length;
            // For "a;b;c;d;e;f;g" this gives signatureDataTime "c", payableAmount "g", netValue
            // "d", vat "e" and totalDocumentValue "f". Each value's length is taken from the
            // builder just made.
            signatureDataTime = new StringBuilder(providerParts[2]);
            payableAmount = new StringBuilder(providerParts[6]);
            payableAmountLen = payableAmount.Length;
            netValue = new StringBuilder(providerParts[3]);
            netValueLen = netValue.Length;
            vat = new StringBuilder(providerParts[4]);
            vatLen = vat.Length;
            totalDocumentValue = new StringBuilder(providerParts[5]);
            totalDocumentValueLen = totalDocumentValue.Length;
            // int.Parse both checks and normalises the id: "0042" becomes "42". A non-numeric id
            // throws FormatException and a null one ArgumentNullException, both outside the try.
            providerId = new StringBuilder(int.Parse(Request.providerId).ToString());
            providerIdLen = providerId.Length;
            //EFT Fields
            refNum = new StringBuilder(Request.refundReference);
            signature = new StringBuilder(Request.aadeSignaturProvider);
            signatureLen = signature.Length;
            posId = new StringBuilder(Request.terminalId);
            posIdLen = posId.Length;
            // generateUniquId sets uniqueTxnId and clearFields does not touch it, so those two may
            // run in either order. The sessionIdResp assignment must come after clearFields,
            // though, or clearFields would overwrite it.
            generateUniquId();
            clearFields();
            // This replaces the six-space buffer clearFields just made with an empty builder of
            // capacity 1, and this builder is the one Void10 receives.
            sessionIdResp = new StringBuilder(1);


            // Stays false if Void10 throws, which turns the outcome into procCode "10".
            bool success = false;

            try
            {
                // Fields this method does not set, such as pan, token, tlvData, mac and ecrToken,
                // go in as null or with their earlier values. Their lengths go in as 0 or with
                // their earlier values.
                success = Void10(ref sessionId, ref msgType, ref msgCode, ref uniqueTxnId, ref amount, ref refNum,
                    ref pan, ref expirationDate, ref cvv2, ref token, ref orgCategory, ref tlvData, ref go4moreProducts,
                    ref thirdPartyTaxId, thirdPartyTaxIdLen, ref documentIdentifier,
                    documentIdentifierLen, ref uniqueEntryNumber, uniqueEntryNumberLen, ref signatureDataTime, ref payableAmount,
                    payableAmountLen, ref netValue, netValueLen, ref vat, vatLen, ref totalDocumentValue, totalDocumentValueLen,
                    ref posId, posIdLen, ref mac, ref foodService, ref providerId, providerIdLen, ref taxFree, ref airlineOrVessel,
                    ref signature, signatureLen, ref ecrToken, ecrTokenLen, ref uniqueIntegratorId, uniqueIntegratorIdLen,
                    ref sessionIdResp, ref msgTypeResp, ref msgCodeResp, ref respCodeResp, ref respMessageResp,
                    ref refNumResp, ref eftTidResp, ref tokenResp, ref tlvDataResp, ref go4moreProductsResp,
                    ref uniquePaymentIdResp, ref payableAmountResp, ref transactionDateTimeResp, ref uniquePaymentIdEcrResp);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, and a response is still built from the
                // buffers as they stand.
                Logger.Error(ex);
            }

            // STAN and sessionNo both come from sessionIdResp, and RRN from the request's
            // sessionId. PAN reads the pan field, which this method never sets. The status is
            // "000" whatever the outcome; only procCode carries it.
            SaleResponse result = new()
            {
                amount = amount?.ToString() ?? string.Empty,
                amountFinal = amount?.ToString() ?? string.Empty,
                authCode = authCodeResp?.ToString() ?? string.Empty,
                bankId = bankId?.ToString() ?? string.Empty,
                PAN = pan?.ToString() ?? string.Empty,
                STAN = sessionIdResp?.ToString() ?? string.Empty,
                batchNo = batchNumResp?.ToString() ?? string.Empty,
                cardType = cardTypeResp?.ToString() ?? string.Empty,
                RRN = sessionId?.ToString() ?? string.Empty,
                sessionNo = sessionIdResp?.ToString() ?? string.Empty,
                aadeTransactionId = uniquePaymentIdResp?.ToString() ?? string.Empty,
                status = "000",
                TID = eftTidResp?.ToString() ?? string.Empty,
                timestamp = DateTime.Now.ToString()
            };

            // A true result reports the terminal's respCodeResp as procCode; false or a caught
            // exception reports "10".
            if (success)
                result.procCode = respCodeResp?.ToString() ?? string.Empty;
            else
                result.procCode = "10";

            // destroy runs after the response is built on both outcomes, but not when an exception
            // escapes before the try.
            destroy();

            return result;
        }

        /// <summary>
        /// Card sale. A preloaded request goes to SalePreloaded; otherwise the request is mapped
        /// onto sale10 with msgType "200" and msgCode "00". The response carries the terminal's
        /// refNumResp as refundReference, and that value is what Refund later needs.
        /// </summary>
        public override SaleResponse Sale(SaleRequest Request)
        {
            Logger.Debug("Cardlink sale request starting...");

            // The preloaded path returns SalePreloaded's response as it is, so the request
            // logging, the payment-id prefix rule and refundReference below do not apply to it.
            if (Request.isPreloaded)
            {
                return SalePreloaded(Request);
            }
            
            // The same fixed session id "000000" as the other operations, later reported as RRN.
            sessionId = new StringBuilder("000000");
            msgType = new StringBuilder("200");
            msgCode = new StringBuilder("00");
            amount = new StringBuilder(Request.amount);
            amountLen = amount.Length;
            msgOpt = new StringBuilder("0000");

            // Part 0 is the document identifier; parts 2 to 6 fill the fields below in the same
            // way as Refund. Seven parts are needed; fewer, or a null text, throws outside any try
            // and escapes Sale.
            string[] providerParts = Request.providerClearText.Split(';');

            documentIdentifier = new StringBuilder(providerParts[0]);
            documentIdentifierLen = documentIdentifier.Length;
            signatureDataTime = new StringBuilder(providerParts[2]);
            payableAmount = new StringBuilder(providerParts[6]);
            payableAmountLen = payableAmount.Length;
            netValue = new StringBuilder(providerParts[3]);
            netValueLen = netValue.Length;
            vat = new StringBuilder(providerParts[4]);
            vatLen = vat.Length;
            totalDocumentValue = new StringBuilder(providerParts[5]);
            totalDocumentValueLen = totalDocumentValue.Length;
            // "0042" becomes "42"; a non-numeric or null id throws here, before the native call.
            providerId = new StringBuilder(int.Parse(Request.providerId).ToString());
            providerIdLen = providerId.Length;
            //EFT Fields
            signature = new StringBuilder(Request.aadeSignaturProvider);
            signatureLen = signature.Length;
            posId = new StringBuilder(Request.terminalId);
            posIdLen = posId.Length;
            // Each sale gets a fresh 32-digit uniqueTxnId, which also appears in the request log
            // line below.
            generateUniquId();
            clearFields();
            // Assigned after clearFields so that this empty builder, not the padded one, is what
            // sale10 receives.
            sessionIdResp = new StringBuilder(1);

            try
            {
                // Serialising the request is wrapped in a try with an empty catch, so a
                // serialisation error cannot stop the sale; uniqueTxnId is written first so the
                // log line can be matched to the terminal's records.
                string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(Request);
                Logger.Debug($"Cardlink sale request: Unique Txn id: {uniqueTxnId} - {jsonString}");
            }
            catch { }

            bool success = false;
            SaleResponse result;

            try
            {
                // orgCategory fills sale10's organizationCode slot. Inputs this method never sets,
                // such as roomNumber, tlvData, thirdPartyTaxId, mac and ecrToken, go in as
                // whatever the fields hold, and their length ints as 0 or their earlier values.
                // roomNumber, checkoutDate, agreementNum and agreementDate hold the spaces
                // clearFields just wrote.
                success = sale10(ref sessionId, ref msgType, ref msgCode, ref uniqueTxnId, ref amount, amountLen, ref msgOpt, 
                    ref roomNumber, ref checkoutDate, ref agreementNum, ref agreementDate, ref orgCategory,
                    ref tlvData, tlvDataLen, ref go4moreProducts, ref thirdPartyTaxId, thirdPartyTaxIdLen, ref documentIdentifier,
                    documentIdentifierLen, ref uniqueEntryNumber, uniqueEntryNumberLen, ref signatureDataTime, ref payableAmount,
                    payableAmountLen, ref netValue, netValueLen, ref vat, vatLen, ref totalDocumentValue, totalDocumentValueLen,
                    ref posId, posIdLen, ref mac, ref foodService, ref providerId, providerIdLen, ref taxFree, ref airlineOrVessel,
                    ref signature, signatureLen, ref ecrToken, ecrTokenLen, ref uniqueIntegratorId, uniqueIntegratorIdLen,
                    ref sessionIdResp, ref msgTypeResp, ref msgCodeResp, ref respCodeResp, ref respMessageResp,
                    ref cardTypeResp, ref accNumResp, ref refNumResp, ref authCodeResp, ref batchNumResp, ref amountResp,
                    ref msgOptResp, ref tipAmountResp, ref foreignAmountResp, ref foreignCurrencyCodeResp,
                    ref exchangeRateInclMarkupResp, ref dccMarkupPercentageResp, ref dccExchangeDateOfRatetResp, ref eftTidResp,
                    ref tlvDataResp, ref go4moreProductsResp, ref uniquePaymentIdResp, ref payableAmountResp, ref transactionDateTimeResp,
                    ref uniquePaymentIdEcrResp);
            }
            catch (Exception ex)
            {
                // A throw from the native call, including a missing library or export, is logged
                // here. The sale then continues with success still false.
                Logger.Error(ex);
            }

            Logger.Debug("Cardlink sale result boolean: " + success.ToString());

            // Built from the response buffers whatever the outcome, so a failed call yields
            // padding or earlier values in these fields, not empty strings.
            result = new()
            {
                amount = amount?.ToString() ?? string.Empty,
                amountFinal = amount?.ToString() ?? string.Empty,
                authCode = authCodeResp?.ToString() ?? string.Empty,
                bankId = bankId?.ToString() ?? string.Empty,
                PAN = pan?.ToString() ?? string.Empty,
                STAN = sessionIdResp?.ToString() ?? string.Empty,
                batchNo = batchNumResp?.ToString() ?? string.Empty,
                cardType = cardTypeResp?.ToString() ?? string.Empty,
                RRN = sessionId?.ToString() ?? string.Empty,
                sessionNo = sessionIdResp?.ToString() ?? string.Empty,
                aadeTransactionId = uniquePaymentIdResp?.ToString() ?? string.Empty
            };

            // Any payment id that begins with neither "tr1" nor "tr2" gets the "tr2;" prefix, an
            // empty id included, so an empty response comes back as "tr2;". An id such as "tr1…"
            // or "tr2…" is passed through unchanged.
            if (!result.aadeTransactionId.StartsWith("tr1") && !result.aadeTransactionId.StartsWith("tr2"))
            {
                result.aadeTransactionId = "tr2;" + result.aadeTransactionId;
            }

            // This is the reference a later Refund must send back in its request's
            // refundReference.
            result.refundReference = refNumResp?.ToString() ?? string.Empty;
            // "000" on every outcome; callers have to read procCode to learn whether the sale was
            // approved.
            result.status = "000";
            result.TID = eftTidResp?.ToString() ?? string.Empty;
            result.timestamp = DateTime.Now.ToString();

            // The terminal's code when sale10 returned true, otherwise "10".
            if (success)
                result.procCode = respCodeResp?.ToString() ?? string.Empty;
            else
                result.procCode = "10";

            // destroy runs on both outcomes once the response has been built.
            destroy();

            try
            {
                // Wrapped like the request log, so a serialisation failure cannot lose the
                // response.
                Logger.Debug("Cardlink sale response " + Newtonsoft.Json.JsonConvert.SerializeObject(result));
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Registers a receipt for a preloaded sale through registerReceipt10, with msgType "600"
        /// and msgCode "40". The terminal's answer carries only session, type, code and response
        /// code.
        /// </summary>
        private SaleResponse SalePreloaded(SaleRequest Request)
        {
            sessionId = new StringBuilder("000000");
            msgType = new StringBuilder("600");
            msgCode = new StringBuilder("40");
            amount = new StringBuilder(Request.amount);
            amountLen = amount.Length;
            msgOpt = new StringBuilder("0000");

            // Parts 0, 2, 3, 4 and 5 are read here, so six parts are enough. Fewer, or a null
            // text, throws before the try.
            string[] providerParts = Request.providerClearText.Split(';');

            documentIdentifier = new StringBuilder(providerParts[0]);
            documentIdentifierLen = documentIdentifier.Length;
            signatureDataTime = new StringBuilder(providerParts[2]);
            // Local time as fourteen digits: four-digit year, then month, day, hour, minute and
            // second, two digits each.
            transactionDateTime = new StringBuilder(DateTime.Now.ToString("yyyyMMddHHmmss"));
            // Here payableAmount and totalDocumentValue both come from part 5. For "a;b;c;d;e;f"
            // both are "f", netValue is "d" and vat is "e".
            payableAmount = new StringBuilder(providerParts[5]);
            payableAmountLen = payableAmount.Length;
            netValue = new StringBuilder(providerParts[3]);
            netValueLen = netValue.Length;
            vat = new StringBuilder(providerParts[4]);
            vatLen = vat.Length;
            totalDocumentValue = new StringBuilder(providerParts[5]);
            totalDocumentValueLen = totalDocumentValue.Length;
            providerId = new StringBuilder(int.Parse(Request.providerId).ToString());
            providerIdLen = providerId.Length;
            //EFT Fields
            signature = new StringBuilder(Request.aadeSignaturProvider);
            signatureLen = signature.Length;
            posId = new StringBuilder(Request.terminalId);
            posIdLen = posId.Length;
            // The receipt number comes from the request's EcrReceiptNo, with its length beside it.
            receiptNumber = new StringBuilder(Request.EcrReceiptNo);
            receiptNumberLen = receiptNumber.Length;
            generateUniquId();
            clearFields();
            // Assigned after clearFields so that registerReceipt10 receives this empty builder.
            sessionIdResp = new StringBuilder(1);

            bool success = false;

            try
            {
                // Only sessionIdResp, msgTypeResp, msgCodeResp and respCodeResp are passed as
                // response slots. ecrId, operationNumber, customData, mac, ecrToken, foodService
                // and uniqueEntryNumber go in as the fields hold them, with their length ints.
                success = registerReceipt10(ref sessionId, ref msgType, ref msgCode, ref amount, amountLen, ref transactionDateTime,
                    ref ecrId, ref operationNumber, operationNumberLen, ref receiptNumber, receiptNumberLen, ref customData, customDataLen,
                    ref mac, ref ecrToken, ecrTokenLen, ref foodService, ref documentIdentifier, documentIdentifierLen, ref signatureDataTime,
                    ref payableAmount, payableAmountLen, ref netValue, netValueLen, ref vat, vatLen, ref totalDocumentValue, totalDocumentValueLen,
                    ref posId, posIdLen, ref providerId, providerIdLen, ref signature, signatureLen, ref uniqueEntryNumber, uniqueEntryNumberLen,
                    ref uniqueIntegratorId, uniqueIntegratorIdLen, ref sessionIdResp, ref msgTypeResp, ref msgCodeResp, ref respCodeResp);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            // registerReceipt10 receives none of these slots except sessionIdResp and
            // respCodeResp. authCode therefore reads six spaces and aadeTransactionId 24 spaces,
            // straight from clearFields, and no "tr2;" prefix is added here.
            SaleResponse result = new()
            {
                amount = amount?.ToString() ?? string.Empty,
                amountFinal = amount?.ToString() ?? string.Empty,
                authCode = authCodeResp?.ToString() ?? string.Empty,
                bankId = bankId?.ToString() ?? string.Empty,
                PAN = pan?.ToString() ?? string.Empty,
                STAN = sessionIdResp?.ToString() ?? string.Empty,
                batchNo = batchNumResp?.ToString() ?? string.Empty,
                cardType = cardTypeResp?.ToString() ?? string.Empty,
                RRN = sessionId?.ToString() ?? string.Empty,
                sessionNo = sessionIdResp?.ToString() ?? string.Empty,
                aadeTransactionId = uniquePaymentIdResp?.ToString() ?? string.Empty,
                refundReference = refNumResp?.ToString() ?? string.Empty,
                status = "000",
                TID = eftTidResp?.ToString() ?? string.Empty,
                timestamp = DateTime.Now.ToString()
            };

            // The terminal's code when registerReceipt10 returned true, otherwise "10".
            if (success)
                result.procCode = respCodeResp?.ToString() ?? string.Empty;
            else
                result.procCode = "10";

            // destroy runs on both outcomes once the response exists.
            destroy();

            try
            {
                Logger.Debug("Cardlink sale response " + Newtonsoft.Json.JsonConvert.SerializeObject(result));
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Builds the 32-character transaction id. It starts with the current UTC tick count in
        /// decimal, then appends random decimal digits until the text reaches 32 characters. A tick
        /// count of 18 digits, for example, gets 14 random digits appended. The result goes into
        /// uniqueTxnId.
        /// </summary>
        private void generateUniquId()
		{
            string ticksString = DateTime.UtcNow.Ticks.ToString();
            // A new Random is created on every call.
            Random random = new Random();
            while (ticksString.Length < 32)
			{
                // Next(0, 10) yields one digit from 0 to 9, so each pass adds exactly one
                // character and the loop ends at exactly 32.
                ticksString += random.Next(0, 10);
			}
            ticksString = ticksString.PadLeft(32, '0');
            uniqueTxnId = new StringBuilder(ticksString);
        }

       /// <summary>
       /// Gives each response slot a new builder filled with a fixed number of spaces, its width.
       /// Each operation calls it before its native call, so values from the previous call do not
       /// carry over into these slots. It also resets roomNumber, checkinDate, checkoutDate,
       /// agreementNum, agreementDate, cashierNum, tillNum and invoiceNum, which
       /// getTransactionDetails10 uses as response slots but sale10 takes as inputs.
       /// </summary>
       private void clearFields()
        {
            // Each of the four operations replaces this buffer right after clearFields returns.
            sessionIdResp = new System.Text.StringBuilder(new string(' ', 6));
            msgTypeResp = new System.Text.StringBuilder(new string(' ', 3));
            msgCodeResp = new System.Text.StringBuilder(new string(' ', 2));
            respCodeResp = new System.Text.StringBuilder(new string(' ', 2));
            respMessageResp = new System.Text.StringBuilder(new string(' ', 60));
            cardTypeResp = new System.Text.StringBuilder(new string(' ', 16));
            accNumResp = new System.Text.StringBuilder(new string(' ', 23));
            refNumResp = new System.Text.StringBuilder(new string(' ', 6));
            authCodeResp = new System.Text.StringBuilder(new string(' ', 6));
            batchNumResp = new System.Text.StringBuilder(new string(' ', 6));
            amountResp = new System.Text.StringBuilder(new string(' ', 13));
            msgOptResp = new System.Text.StringBuilder(new string(' ', 4));
            tipAmountResp = new System.Text.StringBuilder(new string(' ', 10));
            foreignAmountResp = new System.Text.StringBuilder(new string(' ', 13));
            foreignCurrencyCodeResp = new System.Text.StringBuilder(new string(' ', 3));
            exchangeRateInclMarkupResp = new System.Text.StringBuilder(new string(' ', 9));
            dccMarkupPercentageResp = new System.Text.StringBuilder(new string(' ', 8));
            dccExchangeDateOfRatetResp = new System.Text.StringBuilder(new string(' ', 4));
            merchantNameResp = new System.Text.StringBuilder(new string(' ', 24));
            addressResp = new System.Text.StringBuilder(new string(' ', 30));
            postalCodeResp = new System.Text.StringBuilder(new string(' ', 10));
            townResp = new System.Text.StringBuilder(new string(' ', 24));
            vatRegNoResp = new System.Text.StringBuilder(new string(' ', 9));
            mccResp = new System.Text.StringBuilder(new string(' ', 4));
            ecrRefNumResp = new System.Text.StringBuilder(new string(' ', 6));
            eftRefNumResp = new System.Text.StringBuilder(new string(' ', 12));
            batchNetAmountResp = new System.Text.StringBuilder(new string(' ', 13));
            batchOrigAmountResp = new System.Text.StringBuilder(new string(' ', 13));
            batchTotalCounterResp = new System.Text.StringBuilder(new string(' ', 4));
            // 1004 characters, like bonusPoolBlock; tlvDataResp is 1000 and the two ECR buffers
            // are 999.
            batchTotalsResp = new System.Text.StringBuilder(new string(' ', 1004));
            reconciliationModeResp = new System.Text.StringBuilder(new string(' ', 1));
            printResultResp = new System.Text.StringBuilder(new string(' ', 2));
            numOfInstallmentsResp = new System.Text.StringBuilder(new string(' ', 2));
            numOfPostdateInstallments = new System.Text.StringBuilder(new string(' ', 4));
            eftTidResp = new System.Text.StringBuilder(new string(' ', 12));
            bankId = new System.Text.StringBuilder(new string(' ', 3));
            aquirerName = new System.Text.StringBuilder(new string(' ', 10));
            earned = new System.Text.StringBuilder(new string(' ', 6));
            balance = new System.Text.StringBuilder(new string(' ', 13));
            discount = new System.Text.StringBuilder(new string(' ', 13));
            redemption = new System.Text.StringBuilder(new string(' ', 13));
            bonusPoolBlock = new System.Text.StringBuilder(new string(' ', 1004));
            midResp = new System.Text.StringBuilder(new string(' ', 12));
            snResp = new System.Text.StringBuilder(new string(' ', 12));
            addtionalMerchantNameResp = new System.Text.StringBuilder(new string(' ', 40));
            additionalAddressResp = new System.Text.StringBuilder(new string(' ', 40));
            cityResp = new System.Text.StringBuilder(new string(' ', 40));
            phoneResp = new System.Text.StringBuilder(new string(' ', 25));
            applicationNameResp = new System.Text.StringBuilder(new string(' ', 16));
            cardExpiryDateResp = new System.Text.StringBuilder(new string(' ', 4));
            posTerminalVersionResp = new System.Text.StringBuilder(new string(' ', 9));
            paymentSpecsResp = new System.Text.StringBuilder(new string(' ', 3));
            AID = new System.Text.StringBuilder(new string(' ', 20));
            TC = new System.Text.StringBuilder(new string(' ', 16));
            transactionType = new System.Text.StringBuilder(new string(' ', 20));
            tokenResp = new System.Text.StringBuilder(new string(' ', 60));
            tlvDataResp = new System.Text.StringBuilder(new string(' ', 1000));
            go4moreProductsResp = new System.Text.StringBuilder(new string(' ', 300));
            verificationCodeResp = new System.Text.StringBuilder(new string(' ', 4));
            // Sale reads this slot into aadeTransactionId. If the terminal leaves it as it is, the
            // value is 24 spaces, which starts with neither prefix, so Sale returns "tr2;"
            // followed by those spaces.
            uniquePaymentIdResp = new System.Text.StringBuilder(new string(' ', 24));
            payableAmountResp = new System.Text.StringBuilder(new string(' ', 13));
            transactionDateTimeResp = new System.Text.StringBuilder(new string(' ', 14));
            uniquePaymentIdEcrResp = new System.Text.StringBuilder(new string(' ', 999));
            ecrTokenResp = new System.Text.StringBuilder(new string(' ', 999));
            signatureResp = new System.Text.StringBuilder(new string(' ', 256));
            resendStatusResp = new System.Text.StringBuilder(new string(' ', 2));
            ecrIdResp = new System.Text.StringBuilder(new string(' ', 11));
            totalTransactionCountResp = new System.Text.StringBuilder(new string(' ', 6));
            textResp = new System.Text.StringBuilder(new string(' ', 200));
            tidResp = new System.Text.StringBuilder(new string(' ', 8));
            appVersionResp = new System.Text.StringBuilder(new string(' ', 10));
            // When Sale passes these to sale10 as inputs, they go in as these spaces: 4 for
            // roomNumber, 6 for each date, 8 for agreementNum.
            roomNumber = new System.Text.StringBuilder(new string(' ', 4));
            checkinDate = new System.Text.StringBuilder(new string(' ', 6));
            checkoutDate = new System.Text.StringBuilder(new string(' ', 6));
            agreementNum = new System.Text.StringBuilder(new string(' ', 8));
            agreementDate = new System.Text.StringBuilder(new string(' ', 6));
            cashierNum = new System.Text.StringBuilder(new string(' ', 4));
            tillNum = new System.Text.StringBuilder(new string(' ', 4));
            invoiceNum = new System.Text.StringBuilder(new string(' ', 6));
        }

        /// <summary>
        /// Returns false without any action; this device has no API key to redeem.
        /// </summary>
        public override bool RedeemApiKey()
        {
            return false;
        }

        /// <summary>
        /// Returns a new empty list on each call, since this device talks to one configured
        /// terminal rather than a terminal list.
        /// </summary>
        public override System.Collections.Generic.List<WebEcrTerminal> GetTerminals()
        {
            return new System.Collections.Generic.List<WebEcrTerminal>();
        }

        /// <summary>
        /// Looks up an earlier transaction by Reference through getTransactionDetails10, with
        /// msgType "600" and msgCode "20". The lookup details are mapped into a SaleResponse, with
        /// the status equal to procCode instead of Sale's fixed "000".
        /// </summary>
        public override SaleResponse GetPreloaded(string Reference)
        {
            sessionId = new StringBuilder("000000");
            msgType = new StringBuilder("600");
            msgCode = new StringBuilder("20");
            // The same Reference goes in as both refNum and uniqueTxnId, so the lookup can match
            // on either.
            refNum = new StringBuilder(Reference);
            uniqueTxnId = new StringBuilder(Reference);
            // clearFields does not touch the request fields set below, so they can follow it. The
            // sessionIdResp assignment after it replaces the padded buffer.
            clearFields();
            sessionIdResp = new StringBuilder(1);
            // Token, category, integrator id, ecrId, signature and ecrToken are sent as empty
            // strings with length 0 rather than as null. These values stay on the instance for
            // later operations.
            token = new StringBuilder("");
            orgCategory = new StringBuilder("");
            uniqueIntegratorId = new StringBuilder("");
            uniqueIntegratorIdLen = uniqueIntegratorId.Length;
            ecrId = new StringBuilder("");
            signature = new StringBuilder("");
            signatureLen = signature.Length;
            ecrToken = new StringBuilder("");
            ecrTokenLen = ecrToken.Length;

            bool success = false;

            try
            {
                // merchantNameResp and addressResp are passed in the merchantName and address
                // positions. pan is not passed at all, so the response's PAN is whatever the field
                // already held.
                success = getTransactionDetails10(ref sessionId, ref msgType, ref msgCode, ref uniqueTxnId, ref refNum, ref token, ref orgCategory,
                    ref uniqueIntegratorId, uniqueIntegratorIdLen, ref ecrId, ref signature, signatureLen, ref ecrToken, ecrTokenLen,
                    ref sessionIdResp, ref msgTypeResp, ref msgCodeResp, ref respCodeResp, ref respMessageResp,
                    ref cardTypeResp, ref accNumResp, ref refNumResp, ref authCodeResp, ref batchNumResp,
                    ref amountResp, ref roomNumber, ref checkinDate, ref checkoutDate, ref agreementNum, ref agreementDate,
                    ref cashierNum, ref tillNum, ref invoiceNum, ref msgOptResp, ref tipAmountResp, ref ecrRefNumResp,
                    ref eftRefNumResp, ref foreignAmountResp, ref foreignCurrencyCodeResp, ref exchangeRateInclMarkupResp,
                    ref dccMarkupPercentageResp, ref dccExchangeDateOfRatetResp, ref bankId, ref aquirerName,
                    ref numOfInstallmentsResp, ref numOfPostdateInstallments, ref earned, ref balance, ref discount, ref redemption,
                    ref bonusPoolBlock, ref eftTidResp, ref midResp, ref snResp, ref merchantNameResp, ref addressResp,
                    ref cityResp, ref phoneResp, ref applicationNameResp, ref cardExpiryDateResp, ref posTerminalVersionResp,
                    ref paymentSpecsResp, ref AID, ref TC, ref transactionType, ref tokenResp, ref ecrIdResp, ref uniquePaymentIdResp,
                    ref signatureResp, ref ecrTokenResp);
            }
            catch (Exception ex)
            {
                // The exception is logged and the result is built anyway, with procCode "10".
                Logger.Error(ex);
            }

            // amount is the one the terminal reports for the looked-up transaction.
            SaleResponse result = new()
            {
                amount = amountResp?.ToString() ?? string.Empty,
                amountFinal = amountResp?.ToString() ?? string.Empty,
                authCode = authCodeResp?.ToString() ?? string.Empty,
                bankId = bankId?.ToString() ?? string.Empty,
                PAN = pan?.ToString() ?? string.Empty,
                STAN = sessionIdResp?.ToString() ?? string.Empty,
                batchNo = batchNumResp?.ToString() ?? string.Empty,
                cardType = cardTypeResp?.ToString() ?? string.Empty,
                RRN = sessionId?.ToString() ?? string.Empty,
                sessionNo = sessionIdResp?.ToString() ?? string.Empty,
                aadeTransactionId = uniquePaymentIdResp?.ToString() ?? string.Empty,
                refundReference = refNumResp?.ToString() ?? string.Empty,
                TID = eftTidResp?.ToString() ?? string.Empty,
                timestamp = DateTime.Now.ToString()
            };

            // procCode follows the same rule as the other operations: the terminal's code on true,
            // otherwise "10". The preloaded readers take the status as that code ("00" approved).
            if (success)
                result.procCode = respCodeResp?.ToString() ?? string.Empty;
            else
                result.procCode = "10";
            result.status = result.procCode;

            // destroy runs on both outcomes once the response exists.
            destroy();

            try
            {
                // A serialisation failure here is swallowed, so the response is still returned.
                Logger.Debug("Cardlink sale response " + Newtonsoft.Json.JsonConvert.SerializeObject(result));
            }
            catch { }

            return result;
        }

    }
}
