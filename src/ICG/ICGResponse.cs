/*
 * Holds the outcome of one payment operation so it can be written back as XML. WriteICGResponce
 * uses CodError and RespCode to choose between the success and failure layouts, then stores that
 * choice in Response. The success layout copies a subset of the string fields plus ClientTicket,
 * RefundReference, TipAmount and IsIrisString. The failure layout uses only CodError and
 * DescError.
 */
using System;

namespace IxviRo.ICG
{
    public class ICGResponse
    {
        public String Fp { get; set; }

        public String FechaOp { get; set; }

        public String HoraOp { get; set; }

        public Boolean Deslizada { get; set; }

        public String Pista1 { get; set; }

        public String Pista2 { get; set; }

        public String Pan { get; set; }

        public String DataCaduca { get; set; }

        public String CVC { get; set; }

        public String CodAutorizacion { get; set; }

        public String IdTransaccion { get; set; }

        public String CentroAutorizador { get; set; }

        public String IdOperacion { get; set; }

        public Boolean EstadoOnLine { get; set; }

        public String BinTarjeta { get; set; }

        public String MarcaTarjeta { get; set; }

        public String IdRTS { get; set; }

        public String sDtoPremia { get; set; }

        public String TitularTarjeta { get; set; }

        public decimal ImpAutorizado { get; set; }

        public String NumRegistro { get; set; }

        /// <summary>
        /// Only the exact value "00", together with CodError 0, leads to the success file.
        /// </summary>
        public String RespCode { get; set; }

        public String TiquetCliente { get; set; }

        public String TiquetComercio { get; set; }

        public String IdAplicacion { get; set; }

        public String NombreAplicacion { get; set; }

        public String CentroProcesador { get; set; }

        public String ModoAuth { get; set; }
        public String ModoVerif { get; set; }
        public String EntryMode { get; set; }
        public String RespMessage { get; set; }
        public String TransTypeCD { get; set; }
        public String Zip { get; set; }
        public String Street { get; set; }
        public String AVSresponse { get; set; }
        public String CVresponse { get; set; }
        public String BatchNum { get; set; }
        public String TaxAmt2 { get; set; }
        public String Loto1 { get; set; }
        public String Loto2 { get; set; }

        /// <summary>
        /// Set by WriteICGResponce after the file is written: true for the success layout, false
        /// for the failure one.
        /// </summary>
        public Boolean Response { get; set; }

        public String NombreDLL { get; set; }

        public String VersionDLL { get; set; }

        public String Texto { get; set; }

        public String Imagen { get; set; }

        public String ReciboCliente { get; set; }

        public String ReciboComercio { get; set; }

        /// <summary>
        /// Any nonzero value selects the failure layout, whatever RespCode holds.
        /// </summary>
        public int CodError { get; set; }

        public String DescError { get; set; }

        /// <summary>
        /// Written as TiquetCliente only when it is not null or empty.
        /// </summary>
        public String ClientTicket { get; set; }

        public String RefundReference { get; set; }

        public int TipAmount { get; set; }

        public bool IsIris { get; set; }

        /// <summary>
        /// Gives lowercase text for the XML output, where Boolean.ToString would give "True" or
        /// "False".
        /// </summary>
        public String IsIrisString
        {
            get
            {
                return !this.IsIris ? "false" : "true";
            }
        }

        public ICGResponse()
        {

        }
    }
}
