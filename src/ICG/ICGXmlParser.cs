/*
 * Translates between XML files and the payment objects. CreateICGRequest reads a request file into
 * an ICGRequest, and WriteICGResponce turns a filled ICGResponse into RESPONSE.txt in a given
 * folder. Each absent element gets a default. The optional later steps (preloaded flag, net, VAT,
 * Propina, timestamp) sit in catch-all blocks, so a bad value there leaves its property at the
 * default instead of failing the request. The success layout places IdRefund under
 * InfoTransaccion/ExtData, the same path the reader scans for RefundReference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace IxviRo.ICG
{
    /// <summary>
    /// Has only static methods and keeps no state between calls.
    /// </summary>
    public class ICGXmlParser
    {

        /// <summary>
        /// Leemos un fichero xml de request y extraemos los datos para mandar al TPV
        /// </summary>
        /// <param name="RequestXmlFileName">fichero request</param>
        /// <returns>ICGRequest con el objeto extraido</returns>
        public static ICGRequest CreateICGRequest(string RequestXmlFileName)
        {
            if (String.IsNullOrEmpty(RequestXmlFileName))
                throw new ArgumentNullException("RequestXmlFileName");

            // Obtenemos el Request con información
            string sRequest = File.ReadAllText(RequestXmlFileName, System.Text.Encoding.Default);
            // XElement.Parse returns the root element, so each Element lookup below sees only its
            // direct children. The InfoTransaccion search further down uses Descendants to reach
            // nested elements.
            XElement xRequest = XElement.Parse(sRequest);

            // Each property follows one pattern: the element's text if present, otherwise an empty
            // string for text fields, "0" through the converter for numbers, or decimal.Zero for
            // Importe. A present but empty integer element such as <CodCajera></CodCajera> still
            // reaches Convert.ToInt32 and throws FormatException. ExtData receives the
            // concatenated text of a direct ExtData child, nested elements included.
            ICGRequest request = new ICGRequest
            {
                TipoTx = (xRequest.Element("TipoTx") != null) ? xRequest.Element("TipoTx").Value : String.Empty,
                NumTicket = (xRequest.Element("NumTicket") != null) ? xRequest.Element("NumTicket").Value : string.Empty,
                SerieTicket = (xRequest.Element("SerieTicket") != null) ? xRequest.Element("SerieTicket").Value : string.Empty,
                NumTiquetOrig = (xRequest.Element("NumTicketOrig") != null) ? xRequest.Element("NumTicketOrig").Value : string.Empty,
                CodCajera = Convert.ToInt32((xRequest.Element("CodCajera") != null) ? xRequest.Element("CodCajera").Value : "0"),
                NomCajera = (xRequest.Element("NomCajera") != null) ? xRequest.Element("NomCajera").Value : string.Empty,
                EsSupervisor = (xRequest.Element("EsSupervisor") != null) ? xRequest.Element("EsSupervisor").Value : string.Empty,
                Importe = (xRequest.Element("Importe") != null) ? xRequest.Element("Importe").Value.ToDecimalWithDot() : decimal.Zero,
                ImporteTotalMinuta = ((xRequest.Element("ImporteTotalMinuta") != null) ? xRequest.Element("ImporteTotalMinuta").Value : "0").ToDecimalWithDot(),
                NumDec = Convert.ToInt32((xRequest.Element("NumDec") != null) ? xRequest.Element("NumDec").Value : "0"),
                FP = (xRequest.Element("FP") != null) ? xRequest.Element("FP").Value : string.Empty,
                Caja = (xRequest.Element("Caja") != null) ? xRequest.Element("Caja").Value : string.Empty,
                FechaOp = (xRequest.Element("FechaOp") != null) ? xRequest.Element("FechaOp").Value : string.Empty,
                HoraOp = (xRequest.Element("HoraOp") != null) ? xRequest.Element("HoraOp").Value : string.Empty,
                DescMoneda = (xRequest.Element("DescMoneda") != null) ? xRequest.Element("DescMoneda").Value : string.Empty,
                CodMoneda = Convert.ToInt32((xRequest.Element("CodMoneda") != null) ? xRequest.Element("CodMoneda").Value : "0"),
                ICGTipoApp = (xRequest.Element("ICGTipoApp") != null) ? xRequest.Element("ICGTipoApp").Value : string.Empty,
                ImpuestosIncluidos = (xRequest.Element("ImpuestosIncluidos") != null) ? xRequest.Element("ImpuestosIncluidos").Value : string.Empty,
                CodCliente = Convert.ToInt32((xRequest.Element("CodCliente") != null) ? xRequest.Element("CodCliente").Value : "0"),
                CashBack = ((xRequest.Element("CashBack") != null) ? xRequest.Element("CashBack").Value : "0").ToDecimalWithDot(),
                TaxAmt = ((xRequest.Element("TaxAmt") != null) ? xRequest.Element("TaxAmt").Value : "0").ToDecimalWithDot(),
                TaxAmt2 = ((xRequest.Element("TaxAmt2") != null) ? xRequest.Element("TaxAmt2").Value : "0").ToDecimalWithDot(),
                SubTotal = ((xRequest.Element("SubTotal") != null) ? xRequest.Element("SubTotal").Value : "0").ToDecimalWithDot(),
                CodTienda = (xRequest.Element("CodTienda") != null) ? xRequest.Element("CodTienda").Value : string.Empty,
                InicialesDelante = (xRequest.Element("InicialesDelante") != null) ? xRequest.Element("InicialesDelante").Value : string.Empty,
                SerieAbono = (xRequest.Element("SerieAbono") != null) ? xRequest.Element("SerieAbono").Value : string.Empty,
                NumeroAbono = Convert.ToInt32((xRequest.Element("NumeroAbono") != null) ? xRequest.Element("NumeroAbono").Value : "0"),
                Deslizada = (xRequest.Element("Deslizada") != null) ? xRequest.Element("Deslizada").Value : string.Empty,
                Pista1 = (xRequest.Element("Pista1") != null) ? xRequest.Element("Pista1").Value : string.Empty,
                Pista2 = (xRequest.Element("Pista2") != null) ? xRequest.Element("Pista2").Value : string.Empty,
                Pan = (xRequest.Element("Pan") != null) ? xRequest.Element("Pan").Value : string.Empty,
                DataCaduca = (xRequest.Element("DataCaduca") != null) ? xRequest.Element("DataCaduca").Value : string.Empty,
                CVC = (xRequest.Element("CVC") != null) ? xRequest.Element("CVC").Value : string.Empty,

                CodAutorizacion = (xRequest.Element("CodAutorizacion") != null) ? xRequest.Element("CodAutorizacion").Value : string.Empty,

                IdTransaccion = (xRequest.Element("IdTransaccion") != null) ? xRequest.Element("IdTransaccion").Value : string.Empty,

                IdOperacion = (xRequest.Element("IdOperacion") != null) ? xRequest.Element("IdOperacion").Value : string.Empty,

                IdLote = (xRequest.Element("IdLote") != null) ? xRequest.Element("IdLote").Value : string.Empty,

                TerminalOriginador = (xRequest.Element("TerminalOriginador") != null) ? xRequest.Element("TerminalOriginador").Value : string.Empty,

                ComercioOriginador = (xRequest.Element("ComercioOriginador") != null) ? xRequest.Element("ComercioOriginador").Value : string.Empty,

                AceptaPagoParcial = (xRequest.Element("AceptaPagoParcial") != null) ? xRequest.Element("AceptaPagoParcial").Value : string.Empty,

                TipoTarjeta = (xRequest.Element("TipoTarjeta") != null) ? xRequest.Element("TipoTarjeta").Value : string.Empty,

                ExtData = (xRequest.Element("ExtData") != null) ? xRequest.Element("ExtData").Value : string.Empty,

                FirmaDigital = (xRequest.Element("FirmaDigital") != null) ? xRequest.Element("FirmaDigital").Value : string.Empty,

                ProvidersSignature = (xRequest.Element("ProvidersSignature") != null) ? xRequest.Element("ProvidersSignature").Value : string.Empty,

                Uid = (xRequest.Element("UidReqPayment") != null) ? xRequest.Element("UidReqPayment").Value : string.Empty,

                TerminalID = (xRequest.Element("IdTerminalGrecia") != null) ? xRequest.Element("IdTerminalGrecia").Value : string.Empty,

                SignatureClearText = (xRequest.Element("SignatureClearText") != null) ? xRequest.Element("SignatureClearText").Value : string.Empty,

            };

            // When IdTerminalGrecia is absent or empty, TerminalID becomes the last ';'-separated
            // field of SignatureClearText, trimmed: "A;B; T7 " gives "T7", and text without ';' is
            // used whole. If the text starts with ';', the first field is empty and TerminalID
            // stays empty.
            if (String.IsNullOrEmpty(request.TerminalID))
            {
                if (!String.IsNullOrEmpty(request.SignatureClearText))
                {
                    var splits = request.SignatureClearText.Split(';');
                    if (splits.Length > 0 && !string.IsNullOrEmpty(splits[0]))
                        request.TerminalID = splits[splits.Length - 1].Trim();
                }
            }

            // Boolean.Parse accepts "true" or "false" in any letter case. Any other value throws,
            // is swallowed here, and leaves IsPreloaded false.
            try
            {
                var isPreloaded = (xRequest.Element("IsPreloaded") != null) ? xRequest.Element("IsPreloaded").Value : string.Empty;
                if (!string.IsNullOrEmpty(isPreloaded))
                    request.IsPreloaded = Boolean.Parse(isPreloaded);
            }
            catch { }

            // Searches the whole tree for InfoTransaccion/ExtData/IdRefund, the nesting
            // WriteSuccessfulResponse writes. If several IdRefund elements exist the last one
            // visited wins; if there are none, RefundReference keeps its initial value.
            var infos = xRequest.Descendants("InfoTransaccion");
            

            foreach (XElement element in infos)
            {
                IEnumerable<XElement> ExtDatas = element.Descendants("ExtData");
                foreach (XElement extData in ExtDatas)
                {
                    IEnumerable<XElement> elements = extData.Descendants("IdRefund");
                    foreach (XElement idRefund in elements)
                    {
                        if (idRefund.Name == "IdRefund")
                        {
                            request.RefundReference = idRefund.Value ?? string.Empty;
                        }
                    }
                }
            }

            // Net and VAT are read as whole cents: signs and both separators are stripped, the
            // digits parsed, and the result divided by 100, so "-12.50" becomes "1250" and then
            // 12.50, and the result is never negative.
            try
            {
                var netAmount = (xRequest.Element("NetAmountGrecia") != null) ? xRequest.Element("NetAmountGrecia").Value.Replace("-", "").Replace(",", "").Replace(".", "") : "0";
                var vatAmount = (xRequest.Element("VatAmountGrecia") != null) ? xRequest.Element("VatAmountGrecia").Value.Replace("-", "").Replace(",", "").Replace(".", "") : "0";
                // Propina is kept as raw text here; an absent element gives an empty string, which
                // the TryParse below rejects.
                var propina = (xRequest.Element("Propina") != null) ? xRequest.Element("Propina").Value : string.Empty;


                // A missing amount is zero; an empty one makes this parse throw, so the tip and
                // TimeStamp are then never set.
                request.NetAmount = decimal.Parse(netAmount, CultureInfo.CurrentCulture);
                request.VatAmount = decimal.Parse(vatAmount, CultureInfo.CurrentCulture);

                // Propina is parsed with a fixed en-US culture and NumberStyles.Any, so a dot is
                // the decimal mark on any machine and "2.50" gives 2.50. If TryParse fails,
                // Propina keeps its default of 0.
                CultureInfo DotCulture = CultureInfo.CreateSpecificCulture("en-US");
                decimal dpropina;
                if (Decimal.TryParse(propina, NumberStyles.Any, DotCulture, out dpropina))
                {
                    request.Propina = dpropina;
                }
               
                // Zero is left as is, which is also the value a missing element produces.
                if ( request.NetAmount > decimal.Zero)
                {
                    request.NetAmount = request.NetAmount / 100;
                }

                if( request.VatAmount > decimal.Zero)
                {
                    request.VatAmount = request.VatAmount / 100;
                }

                // TimeStamp is the plain concatenation of the two elements with no separator; a
                // missing one contributes an empty string, so with only HoraOp present TimeStamp
                // equals HoraOp.
                var TimeStampReqPayment = (xRequest.Element("TimeStampReqPayment") != null) ? xRequest.Element("TimeStampReqPayment").Value : string.Empty;
                var time = (xRequest.Element("HoraOp") != null) ? xRequest.Element("HoraOp").Value : string.Empty;
                request.TimeStamp = TimeStampReqPayment + time;
            }
            catch { }

            // The request is returned even when an optional block stopped part way, so callers
            // cannot tell a swallowed parse error from an absent element.
            return request;
        }

        /// <summary>
        /// Escribe en el fichero de respuesta el resultado de la operacion
        /// </summary>
        /// <param name="ICGResponse">ICGResponse con la informacion de la operacion</param>
        /// <param name="Path">Carpeta donde escribir la respuesta</param>
        public static void WriteICGResponce(ICGResponse ICGResponse, string Path)
        {
            if (String.IsNullOrEmpty(Path))
                throw new ArgumentNullException("Path");


            if (ICGResponse == null)
                throw new ArgumentNullException("ICGResponse");

            // Success needs CodError exactly 0 and RespCode exactly "00". CodError 0 with RespCode
            // "05" or null goes to the failure file.
            if (ICGResponse.CodError == 0 && ICGResponse.RespCode == "00")
            {
                //La operacion termino correctamente (COON EL TPV)

                WriteSuccessfulResponse(ICGResponse, Path);

                // Response is set only after the write returns, so if writing throws, the flag
                // keeps its earlier value.
                ICGResponse.Response = true;
            } else
            {
                WriteFailResponse(ICGResponse, Path);
                ICGResponse.Response = false;
            }





        }

        /// <summary>
        /// Escribe una respuesta de error en el fichero  response
        /// </summary>
        /// <param name="ICGResponse">Object ICGResponse con la información para la respuesta OK</param>
        /// <param name="Path">Carpeta de escritura de la respuesta</param>
        private static void WriteFailResponse(ICGResponse ICGResponse, string Path)
        {
            // XmlTextWriter given a file name creates the file or replaces an earlier response,
            // and the using block closes it even if a write throws.
            using (var writer = new XmlTextWriter($"{Path}\\RESPONSE.txt", Encoding.Default))
            {
                // WriteStartDocument(true) emits the XML declaration with standalone="yes".
                // Formatting is set before any element is written, so the whole body is indented
                // by two spaces.
                writer.WriteStartDocument(true);
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 2;

                writer.WriteStartElement("Info");
                writer.WriteStartElement("Respuesta");
                writer.WriteString("F");
                writer.WriteEndElement();
                writer.WriteStartElement("Error");
                writer.WriteStartElement("CodError");
                writer.WriteString(ICGResponse.CodError.ToString());
                writer.WriteEndElement();
                writer.WriteStartElement("DescError");
                writer.WriteString(ICGResponse.DescError);
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Escribe una respuesta Ok en el fichero  response
        /// </summary>
        /// <param name="ICGResponse">Object ICGResponse con la información para la respuesta OK</param>
        /// <param name="Path">Carpeta de escritura de la respuesta</param>
        private static void WriteSuccessfulResponse(ICGResponse ICGResponse, string Path)
        {

            // Uses the same file name as the failure writer, so whichever runs last for a folder
            // decides the response found there.
            using (var writer = new XmlTextWriter($"{Path}\\RESPONSE.txt", Encoding.Default))
            {
                writer.WriteStartDocument(true);
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 2;
                
                writer.WriteStartElement("Info");
                writer.WriteStartElement("FechaOp");
                writer.WriteString(ICGResponse.FechaOp);
                writer.WriteEndElement();
                writer.WriteStartElement("HoraOp");
                writer.WriteString(ICGResponse.HoraOp);
                writer.WriteEndElement();
                writer.WriteStartElement("CodAutorizacion");
                writer.WriteString(ICGResponse.CodAutorizacion);
                writer.WriteEndElement();
                writer.WriteStartElement("IdTransaccion");
                writer.WriteString(ICGResponse.IdTransaccion);
                writer.WriteEndElement();
                // IsIrisString is used instead of IsIris so the text is lowercase.
                writer.WriteStartElement("IsIris");
                writer.WriteString(ICGResponse.IsIrisString);
                writer.WriteEndElement();
                // TipAmount is an int, so it is written as a whole number with no decimal
                // separator.
                writer.WriteStartElement("TipAmount");
                writer.WriteString(ICGResponse.TipAmount.ToString());
                writer.WriteEndElement();
                writer.WriteStartElement("IdOperacion");
                writer.WriteString(ICGResponse.IdOperacion);
                writer.WriteEndElement();
                writer.WriteStartElement("BinTarjeta");
                writer.WriteString(ICGResponse.BinTarjeta);
                writer.WriteEndElement();
                writer.WriteStartElement("MarcaTarjeta");
                writer.WriteString(ICGResponse.MarcaTarjeta);
                writer.WriteEndElement();
                writer.WriteStartElement("IdRTS");
                writer.WriteString(ICGResponse.IdRTS);
                writer.WriteEndElement();
                writer.WriteStartElement("sDtoPremia");
                writer.WriteString(ICGResponse.sDtoPremia);
                writer.WriteEndElement();
                writer.WriteStartElement("TitularTarjeta");
                writer.WriteString(ICGResponse.TitularTarjeta);
                writer.WriteEndElement();
                writer.WriteStartElement("Respuesta");
                writer.WriteString("T");
                writer.WriteEndElement();
                writer.WriteStartElement("InfoTique");

                // TiquetCliente is left out entirely when ClientTicket is null or empty.
                if (ICGResponse.ClientTicket != null && !String.IsNullOrEmpty(ICGResponse.ClientTicket))
                {
                    writer.WriteStartElement("TiquetCliente");
                    writer.WriteString(ICGResponse.ClientTicket);
                    writer.WriteEndElement();
                }


               
                writer.WriteStartElement("NombreAplicacion");
                writer.WriteString(ICGResponse.NombreAplicacion);
                writer.WriteEndElement();
                writer.WriteStartElement("CentroProcesador");
                writer.WriteString(ICGResponse.CentroProcesador);
                writer.WriteEndElement();
                // ModoVerif and EntryMode are fixed literals; the response's own ModoVerif and
                // EntryMode properties are not consulted.
                writer.WriteStartElement("ModoVerif");
                writer.WriteString("F");
                writer.WriteEndElement();
                writer.WriteStartElement("EntryMode");
                writer.WriteString("M");
                writer.WriteEndElement();
                writer.WriteStartElement("RespMessage");
                writer.WriteString(ICGResponse.RespMessage);
                writer.WriteEndElement();
                writer.WriteEndElement(); //Fin InfoTique
                writer.WriteStartElement("InfoTransaccion");
                writer.WriteStartElement("ExtData");
                // NombreDLL and VersionDLL are written as constants rather than from the response
                // properties of the same names.
                writer.WriteStartElement("NombreDLL");
                writer.WriteString("ICG2TEF");
                writer.WriteEndElement();
                writer.WriteStartElement("VersionDLL");
                writer.WriteString("8411.10");
                writer.WriteEndElement();
                
                // IdRefund is written even when RefundReference is null, giving an empty element.
                // CreateICGRequest reads this same InfoTransaccion/ExtData/IdRefund path back into
                // RefundReference.
                writer.WriteStartElement("IdRefund");
                writer.WriteString(ICGResponse.RefundReference);
                writer.WriteEndElement();
                
                writer.WriteEndElement(); // FIN EXTDATA

                writer.WriteEndElement(); //Fin InfoTransaccion
                writer.WriteEndElement(); //Fin Info
                writer.WriteEndDocument();
            }


        }






    }
}
