/*
 * Provides the shared helpers the payment-terminal layer relies on: copying marshalled response
 * structs out of unmanaged memory and back, turning terminal status and response codes into
 * readable text, and building a device object from settings. The code tables are keyed first by
 * EftPosType and then by the raw code string, so the same code can mean different things for
 * different device families. Any type or code without a case falls through to a fixed fallback
 * string. EftPosFactory parses the configured type name and returns the matching EftPosDevice
 * subclass, or null when the type has no case.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace IxviRo.EftPos
{
    /// <summary>
    /// Static so that its members can be called as extension methods on IntPtr, object and string.
    /// </summary>
    public static class EftPosExtentionMethods
    {
        #region Memory pointer Extension
        /// <summary>
        /// Copies the unmanaged SaleResponse layout at Pointer into a new managed SaleResponse via
        /// PtrToStructure. The copy is taken before any freeing, so the returned object stays valid
        /// after the memory is released. Pass true for ReleaseSourceMemory only when the block came
        /// from AllocHGlobal, as ToIntPtr does. After that the pointer must not be read or freed
        /// again.
        /// </summary>
        public static SaleResponse ToSaleResponse(this IntPtr Pointer, bool ReleaseSourceMemory)
        {
            SaleResponse result = (SaleResponse)Marshal.PtrToStructure(Pointer, typeof(SaleResponse));
            if (ReleaseSourceMemory)
            {
                Marshal.FreeHGlobal(Pointer);
            }
            return result;
        }
        /// <summary>
        /// Same copy-then-optionally-free sequence as ToSaleResponse, for the EchoResponse layout;
        /// the same AllocHGlobal requirement applies when freeing.
        /// </summary>
        public static EchoResponse ToEchoResponse(this IntPtr Pointer, bool ReleaseSourceMemory)
        {
            EchoResponse result = (EchoResponse)Marshal.PtrToStructure(Pointer, typeof(EchoResponse));
            if (ReleaseSourceMemory)
            {
                Marshal.FreeHGlobal(Pointer);
            }
            return result;
        }
        /// <summary>
        /// Allocates unmanaged memory sized by Marshal.SizeOf for the object's runtime type and
        /// marshals the object into it. The caller owns the returned block and must release it with
        /// Marshal.FreeHGlobal, for example through ToSaleResponse or ToEchoResponse with
        /// ReleaseSourceMemory set. A value-type argument is boxed on the way in.
        /// </summary>
        public static IntPtr ToIntPtr(this object Structure)
        {
            var pointer = Marshal.AllocHGlobal(Marshal.SizeOf(Structure));
            // Passes false because the block is freshly allocated and holds no earlier structure
            // whose referenced memory would need freeing first.
            Marshal.StructureToPtr(Structure, pointer, false);
            return pointer;
        }
        #endregion

        #region String Extension
        /// <summary>
        /// Maps a status code to text in two steps: the device type picks the table, then the
        /// exact, case-sensitive code string picks the entry. A null StatusCode matches no case and
        /// lands in the inner default. For example, "1" with any of the listed web-ECR types gives
        /// "APPROVED". "00" with those same types gives "Unkown Response Code" here, even though
        /// GetResponseMessage maps it to "APPROVED".
        /// </summary>
        public static string GetStatusMessage(this string StatusCode, EftPosType Type)
        {
            switch (Type)
            {
                // Two-character codes, letters included; e.g. "Z2" gives HOST_CONNECT_TIMEOUT.
                // Here this table serves a single type, whereas GetResponseMessage uses the same
                // table for two stacked types.
                case EftPosType.EDPSJson:

                    switch (StatusCode)
                    {
                        case "00":
                            return "OK";
                        case "05":
                            return "GENERIC_ERROR";
                        case "57":
                            return "TXN_NOT_PERMITTED";
                        case "58":
                            return "TXN_VALIDATION_FAILED";
                        case "59":
                            return "TXN_SIGNED_AMOUNT_ERROR";
                        case "60":
                            return "TXN_SIGNATURE_EXISTS";
                        case "61":
                            return "TXN_ECRREFNO_INVALID";
                        case "62":
                            return "TXN_SYNC_REQUIRED";
                        case "63":
                            return "PAIRING_REQUIRED";
                        case "64":
                            return "TXN_TIP_EXCEEDS_AMOUNT";
                        case "76":
                            return "TXN_NOT_FOUND";
                        case "C1":
                            return "CARD_NOT_ENTERED";
                        case "C2":
                            return "CARD_DECLINED";
                        case "C3":
                            return "CARD_EXPIRED";
                        case "C4":
                            return "TXN_ABORTED";
                        case "Z1":
                            return "HOST_CONNECT_FAILED";
                        case "Z2":
                            return "HOST_CONNECT_TIMEOUT";
                        case "Z3":
                            return "HOST_REPLY_TIMEOUT";
                        case "Z7":
                            return "ICC_REJECTED_ARPC";
                        case "Z9":
                            return "BATCH_EMPTY";
                        case "ZE":
                            return "HOST_COMM_FAILED";
                        case "P1":
                            return "PRINTER_FAILURE";
                        case "BZ":
                            return "TERMINAL_BUSY";
                        case "XX":
                            return "GENERIC_ECR_ERROR";
                        default:
                            return "UKNOWN ERROR";
                    }
                // Three-digit protocol status codes plus a two-digit "10" entry, so "10" and "010"
                // give different results: "010" falls to the default.
                case EftPosType.Mellon:
                    switch (StatusCode)
                    {
                        case "000":
                            return "Successful exchange of data";
                        case "001":
                            return "Protocol not supported";
                        case "002":
                            return "Duplicate request received";
                        case "003":
                            return "Transaction failed due to internal error in POS";
                        case "004":
                            return "Invalid currency";
                        case "10":
                            return "Eft Pos connection failed";
                        case "100":
                            return "Terminal problem";
                        case "301":
                            return "Invalid response type";
                        case "320":
                            return "Wrong number of response fields";
                        case "330":
                            return "Missing field";
                        default:
                            return "Unkown Status Code";
                    }
                // Every code yields the same fixed text for this type; the code itself is not
                // inspected.
                case EftPosType.Cardlink:
                    return "Cardlink";
                // The stacked labels share one table of single-digit outcome codes. Types not
                // listed here fall to the outer default, even if they appear in
                // GetResponseMessage's web-ECR group.
                case EftPosType.MellonWebEcr:
                case EftPosType.EpayWebEcr:
                case EftPosType.AtticaWebEcr:
                case EftPosType.PancretaWebEcr:
                case EftPosType.PbtWebEcr:
                case EftPosType.NexiWebEcr:
                case EftPosType.ToraWebEcr:
                case EftPosType.EdpsWebEcr:


                    switch (StatusCode)
                    {
                        case "1":
                            return "APPROVED";
                        case "2":
                            return "DECLINED";
                        case "3":
                            return "CANCELLED";
                        case "4":
                            return "FAILED";
                        case "5":
                            return "UNKNOWN";
                        case "6":
                            return "BUSY";
                        case "7":
                            return "MAX_TRANSACTIONS";
                        default:
                            return "Unkown Response Code";
                    }

                // Reached for any type without a case above, including several types that
                // GetResponseMessage does handle.
                default:
                    return "Unkown Model Type";
            }
        }
        /// <summary>
        /// Maps a transaction response code to text by selecting the table by device type, then
        /// matching the exact code string. Unmatched codes return a per-table fallback, and
        /// unmatched types return "Unkown Model Type". The fallback strings differ in spelling
        /// between tables, so callers comparing the result against a fixed text must match the
        /// table in use.
        /// </summary>
        public static string GetResponseMessage(this string ResponseCode,EftPosType Type)
        {
            switch (Type)
            {
                case EftPosType.EDPS:
                case EftPosType.EDPSJson:
                    // Same two-character table as the first branch of GetStatusMessage, shared
                    // here by both stacked types.
                    switch (ResponseCode)
                    {
                        case "00":
                            return "OK";
                        case "05":
                            return "GENERIC_ERROR";
                        case "57":
                            return "TXN_NOT_PERMITTED";
                        case "58":
                            return "TXN_VALIDATION_FAILED";
                        case "59":
                            return "TXN_SIGNED_AMOUNT_ERROR";
                        case "60":
                            return "TXN_SIGNATURE_EXISTS";
                        case "61":
                            return "TXN_ECRREFNO_INVALID";
                        case "62":
                            return "TXN_SYNC_REQUIRED";
                        case "63":
                            return "PAIRING_REQUIRED";
                        case "64":
                            return "TXN_TIP_EXCEEDS_AMOUNT";
                        case "76":
                            return "TXN_NOT_FOUND";
                        case "C1":
                            return "CARD_NOT_ENTERED";
                        case "C2":
                            return "CARD_DECLINED";
                        case "C3":
                            return "CARD_EXPIRED";
                        case "C4":
                            return "TXN_ABORTED";
                        case "Z1":
                            return "HOST_CONNECT_FAILED";
                        case "Z2":
                            return "HOST_CONNECT_TIMEOUT";
                        case "Z3":
                            return "HOST_REPLY_TIMEOUT";
                        case "Z7":
                            return "ICC_REJECTED_ARPC";
                        case "Z9":
                            return "BATCH_EMPTY";
                        case "ZE":
                            return "HOST_COMM_FAILED";
                        case "P1":
                            return "PRINTER_FAILURE";
                        case "BZ":
                            return "TERMINAL_BUSY";
                        case "XX":
                            return "GENERIC_ECR_ERROR";
                        default:
                            return "UKNOWN ERROR";
                    }
                case EftPosType.Mellon:
                    // Two-digit response codes. Approval is "00" here, not the three-digit "000"
                    // used by the status table for this type.
                    switch (ResponseCode)
                    {
                        case "00":
                            return "Success, transaction approved, transaction data follow";
                        case "10":
                            return "Eft Pos connection failed";
                        case "33":
                            return "Transaction declined or interrupted for any reason (terminal/host rejection, communication problems etc)";
                        case "66":
                            return "Transaction failed due to internal error in POS";
                        default:
                            return "Unkown Response Code";
                    }
                case EftPosType.Cardlink:
                    // Two-character codes mixing digits and letters. The Y1–Y3 and Z1–Z3 entries
                    // cover chip-card offline and referral outcomes, so "Z1" here means an offline
                    // decline, while in the first table it means a host connection failure.
                    switch (ResponseCode)
                    {

                        case "00":
                            return "Approved";
                        case "10":
                            return "Eft Pos connection failed";
                        case "51":
                            return "Declined By Host";
                        case "DC":
                            return "Declined by Card (EMV)";
                        case "UD":
                            return "Unsupported Card";
                        case "UC":
                            return "User Cancelled";
                        case "LC":
                            return "Lost Carrier (Communication Error)";
                        case "TO":
                            return "Time Out (Communication Error)";
                        case "CE":
                            return "Communication Error (Other)";
                        case "ND":
                            return "Not Delivered";
                        case "NA":
                            return "Host Not Available";
                        case "IM":
                            return "Invalid MAC received from host";
                        case "JF":
                            return "Journal Full – batch is need to be settled";
                        case "UN":
                            return "Error – Wrong Transaction";
                        case "IS":
                            return "Invalid Sequence Number";
                        case "ID":
                            return "Invalid Transaction Data (Void)";
                        case "IB":
                            return "Invalid Batch Number";
                        case "EC":
                            return "Expired Card";
                        case "WC":
                            return "Wrong Card (Invalid card used for Void)";
                        case "VT":
                            return "Transaction already voided (Void)";
                        case "XC":
                            return "Transaction is approved however EMV Fail appears on 2nd GenAC, auto - reversal is generated (EMV)";
                        case "RC":
                            return "Error occurred during chip card reading or card was removed before whole chip checking performed.";
                        case "CL":
                            return "Connection Lost. Sends when DLL received at least one hold on from POS but after timeout no other message has been received from POS";
                        case "Y1":
                            return "Offline approved. Special response code for the interaction with the chip card.";
                        case "Y2":
                            return "Approval (after card-initiated referral). Special response code for the interaction with the chip card.";
                        case "Y3":
                            return "Unable to go online, offline approved. Special response code for the interaction with the chip card.";
                        case "Z1":
                            return "Offline declined. Special response code for the interaction with the chip card.";
                        case "Z2":
                            return "Decline (after card-initiated referral). Special response code for the interaction with the chip card.";
                        case "Z3":
                            return "Unable to go online, offline declined. Special response code for the interaction with the chip card.";
                        case "EA":
                            return "Unknown authorization code";
                        case "NT":
                            return "No Transaction found in journal to provide transaction details code";


                        default:
                            return "Unknown Response Code";
                    }
                case EftPosType.Euronet:
                    // "01" and "02" map to the same referral text. Matching is exact, so codes
                    // must arrive with their leading zeros.
                    switch (ResponseCode)
                    {

                        case "00":
                            return "Approved";
                        case "01":
                            return "PLEASE CALL BANK (for voice referral)";
                        case "02":
                            return "PLEASE CALL BANK (for voice referral)";
                        case "03":
                            return "DO NOT HONOR (Problem with the TID/MID of the bank - Call Euronet)";
                        case "80":
                            return "INVALID TRANSACTION (Batch number does not match - Call Euronet)";
                        case "89":
                            return "DO NOT HONOR (Locked / Non-activated MID/TID - Call Euronet)";
                        case "95":
                            return "DO NOT HONOR (Batch not balanced - Call Euronet)";
                        case "A1":
                            return "THE CARD IS NOT ALPHA BONUS ELIGIBLE";
                        case "Ι1":
                            return "INSTALLMENTS NOT SUPPORTED";
                        case "Ι2":
                            return "INSTALLMENT AMOUNT BELOW MIN. ALLOWED";
                        case "N7":
                            return "INVALID TRANSACTION (Problem in CVV2)";
                        case "98":
                            return "USER CANCEL";
                        default:
                            return "Unkown Response Code";
                    }
                case EftPosType.MellonWebEcr:
                case EftPosType.EpayWebEcr:
                case EftPosType.AtticaWebEcr:
                case EftPosType.PancretaWebEcr:
                case EftPosType.PbtWebEcr:
                case EftPosType.NexiWebEcr:
                case EftPosType.ToraWebEcr:
                case EftPosType.INSS:
                case EftPosType.EdpsWebEcr:
                case EftPosType.WorldlineWebEcr:
                case EftPosType.NbgWebEcr:
                case EftPosType.CosmoteWebEcr:
                case EftPosType.JccWebEcr:
                case EftPosType.MyPosWebEcr:
                case EftPosType.NexiAndroidWebEcr:
                case EftPosType.ProCreditWebEcr:

                    // "00" is accepted alongside "1" as approval, so both a two-digit success code
                    // and the single-digit outcome code produce "APPROVED". The remaining codes
                    // run from 2 through 7.
                    switch (ResponseCode)
                    {
                        case "00":
                        case "1":
                            return "APPROVED";
                        case "2":
                            return "DECLINED";
                        case "3":
                            return "CANCELLED";
                        case "4":
                            return "FAILED";
                        case "5":
                            return "UNKNOWN";
                        case "6":
                            return "BUSY";
                        case "7":
                            return "MAX_TRANSACTIONS";
                        default:
                            return "Unkown Response Code";
                    }
                case EftPosType.EpayTcp:
                    // Matches the table that MapRspMessage uses in the TCP device class, so a
                    // message built there and a lookup made here agree. Unknown codes give plain
                    // "Unknown", unlike the other fallbacks.
                    switch (ResponseCode)
                    {
                        case "00": return "Approved";
                        case "03": return "User cancel/timeout";
                        case "04": return "Declined by terminal";
                        case "05": return "Declined by host";
                        case "06": return "Communication problem";
                        case "09": return "Bank host unreachable";
                        case "33": return "Generic decline";
                        case "66": return "EFTPOS system error";
                        default: return "Unknown";
                    }
                default:
                    return "Unkown Model Type";
            }
        }
        /// <summary>
        /// Returns a fresh random number from 0 to 999998 (the upper bound of Next is exclusive) as
        /// plain text with no zero padding. So 42 comes back as "42", not the six-digit "000042"
        /// form that MakeSession produces.
        /// </summary>
        public static string GetRandomSession()
        {
            return new Random().Next(0, 999999).ToString();
        }
        #endregion
    }
    /// <summary>
    /// Builds the device implementation that matches the configured device type.
    /// </summary>
    public static class EftPosFactory
    {
        /// <summary>
        /// Converts the name in EftPosSettings.Type to an EftPosType with Enum.Parse, which is
        /// case-sensitive and throws ArgumentException when the text names no member; a numeric
        /// string is also accepted. Each listed type returns a new device built from the same
        /// settings and demo flag. Any other parsed value reaches the default, so the method
        /// returns null and callers must check for null before use.
        /// </summary>
        public static EftPosDevice CreateEftPosDevice(EftPosSettings EftPosSettings, bool IsDemo)
        {
            switch ((EftPosType)Enum.Parse(typeof(EftPosType),EftPosSettings.Type))
            {
                case EftPosType.Cardlink:
                    return new CardlinkEftPosDevice(EftPosSettings,IsDemo);

                case EftPosType.Mellon:
                    return new MellonEftPosDevice(EftPosSettings,IsDemo);

                case EftPosType.EDPS:
                    return new EDPSEftPosDevice(EftPosSettings, IsDemo);

                case EftPosType.Euronet:
                    return new EuronetEftPosDevice(EftPosSettings, IsDemo);

                case EftPosType.VivaLocal:
                    return new VivaLocalPosDevice(EftPosSettings, IsDemo);

                case EftPosType.VivaCloud:
                    return new VivaCloudPosDevice(EftPosSettings, IsDemo);

                case EftPosType.MellonWebEcr:
                    return new WebEcr.WebEcrPosDevices.MellonWebEcrPosDevice(EftPosSettings, IsDemo);


                case EftPosType.EpayWebEcr:
                    return new WebEcr.WebEcrPosDevices.EpayWebEcrPosDevice(EftPosSettings, IsDemo);


                case EftPosType.AtticaWebEcr:
                    return new WebEcr.WebEcrPosDevices.AtticaWebEcrPosDevice(EftPosSettings, IsDemo);

                case EftPosType.PancretaWebEcr:
                    return new WebEcr.WebEcrPosDevices.PancretaWebEcrPosDevice(EftPosSettings, IsDemo);
                case EftPosType.PbtWebEcr:
                    return new WebEcr.WebEcrPosDevices.PbtWebEcrPosDevice(EftPosSettings, IsDemo);

                case EftPosType.NexiWebEcr:
                    return new WebEcr.WebEcrPosDevices.NexiWebEcrPosDevice(EftPosSettings, IsDemo);
                case EftPosType.ToraWebEcr:

                    return new WebEcr.WebEcrPosDevices.ToraWebEcrPosDevice(EftPosSettings, IsDemo);
                case EftPosType.EDPSJson:
                    return new EDPSJsonEftPosDevice(EftPosSettings, IsDemo);
                case EftPosType.WorldlineWebEcr:
                    return new IxviRo.EftPos.WebEcr.WebEcrPosDevices.WorldlineWebEcrPosDevice(EftPosSettings, IsDemo);
                case EftPosType.NbgWebEcr:
                    return new IxviRo.EftPos.WebEcr.WebEcrPosDevices.NBGWebEcrPosDevice(EftPosSettings, IsDemo);
                case EftPosType.CosmoteWebEcr:
                    return new IxviRo.EftPos.WebEcr.WebEcrPosDevices.CosmoteWebEcrPosDevice(EftPosSettings, IsDemo);
                case EftPosType.JccWebEcr:
                    return new IxviRo.EftPos.WebEcr.WebEcrPosDevices.JCCWebEcrPosDevice(EftPosSettings, IsDemo);
                case EftPosType.MyPosWebEcr:
                    return new IxviRo.EftPos.WebEcr.WebEcrPosDevices.MyPosWebEcrPosDevice(EftPosSettings, IsDemo);
                case EftPosType.NexiAndroidWebEcr:
                    return new IxviRo.EftPos.WebEcr.WebEcrPosDevices.NexiAndroidWebEcrPosDevice(EftPosSettings, IsDemo);
                case EftPosType.INSS:
                    return new INSSPosDevice(EftPosSettings, IsDemo);
                case EftPosType.EpayTcp:
                    return new EpayTcpPosDevice(EftPosSettings, IsDemo);
                case EftPosType.ProCreditWebEcr:
                    return new IxviRo.EftPos.WebEcr.WebEcrPosDevices.ProCreditWebEcrPosDevice(EftPosSettings, IsDemo);

                case EftPosType.EdpsWebEcr:
                    return new IxviRo.EftPos.WebEcr.WebEcrPosDevices.EdpsWebEcrPosDevice(EftPosSettings, IsDemo);

                // Types without a case, including numeric values that match no member, break out
                // here so that the method ends with null.
                default:
                    break;
            }
            return null;
        }
    }
}
