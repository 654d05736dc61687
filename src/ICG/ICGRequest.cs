/*
 * Carries one request read from an XML file. CreateICGRequest fills each property from the element
 * of the same name, with three naming exceptions, and uses empty strings and zeros for absent
 * elements. Some properties are derived rather than copied: TerminalID can fall back to the tail
 * of SignatureClearText, NetAmount and VatAmount are cent values divided by 100, TimeStamp joins
 * two elements, and RefundReference comes from a nested IdRefund.
 */
using System;

namespace IxviRo.ICG
{
    public class ICGRequest
    {
        public String TipoTx { get; set; }
        public String NumTicket { get; set; }
        public String SerieTicket { get; set; }
        /// <summary>
        /// Filled from the NumTicketOrig element, which is spelled differently from this property.
        /// </summary>
        public String NumTiquetOrig { get; set; }
        public int CodCajera { get; set; }
        public String NomCajera { get; set; }
        public String EsSupervisor { get; set; }
        public decimal Importe { get; set; }
        public decimal  ImporteTotalMinuta { get; set; }
        public int  NumDec { get; set; }
        public String FP { get; set; }
        public String Caja { get; set; }
        public String FechaOp { get; set; }
        public String HoraOp { get; set; }
        public String DescMoneda { get; set; }
        public int CodMoneda { get; set; }
        public String ICGTipoApp { get; set; }
        public String ImpuestosIncluidos { get; set; }
        public int CodCliente { get; set; }
        public decimal  CashBack { get; set; }
        public decimal  TaxAmt { get; set; }
        public decimal  TaxAmt2 { get; set; }
        public decimal  SubTotal { get; set; }
        public decimal Propina { get; set; }
        public String CodTienda { get; set; }
        public String InicialesDelante { get; set; }
        public String SerieAbono { get; set; }
        public int NumeroAbono { get; set; }
        public String Deslizada { get; set; }
        public String Pista1 { get; set; }
        public String Pista2 { get; set; }
        public String Pan { get; set; }
        public String DataCaduca { get; set; }
        public String CVC { get; set; }

        public String CodAutorizacion { get; set; }

        public String IdTransaccion { get; set; }

        public String IdOperacion { get; set; }

        public String IdLote { get; set; }

        public String TerminalOriginador { get; set; }

        public String ComercioOriginador { get; set; }

        public String AceptaPagoParcial { get; set; }

        public String TipoTarjeta { get; set; }

        public String ExtData { get; set; }

        public String FirmaDigital { get; set; }

        public String Comprobantep { get; set; }

        public String ProvidersSignature { get; set; }

        public String SignatureClearText { get; set; }

        public String TimeStamp { get; set; }

        /// <summary>
        /// Filled from the UidReqPayment element.
        /// </summary>
        public String Uid { get; set; }

        /// <summary>
        /// Parsed from NetAmountGrecia and VatAmountGrecia with signs and separators removed, then
        /// divided by 100, so "-3.40" becomes "340" and then 3.40.
        /// </summary>
        public decimal NetAmount { get; set; }
        public decimal VatAmount { get; set; }

        public String Mark { get; set; }

        /// <summary>
        /// Taken from IdTerminalGrecia, or failing that from the last ';' field of
        /// SignatureClearText.
        /// </summary>
        public String TerminalID { get; set; }

        public String RefundReference { get; set; }

        /// <summary>
        /// Stays false unless the IsPreloaded element parses as a Boolean.
        /// </summary>
        public Boolean IsPreloaded { get; set; }


        public ICGRequest()
        {

        }
    }
}
