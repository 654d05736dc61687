/*
 * Models a restaurant ticket as read from the front-of-house system: a trimmed composite key, its
 * lines, VAT totals, payments, order forms, preloaded card requests and transmission state.
 * Payments combine a signature stored on the row with fields parsed from a JSON blob, and the
 * ticket derives from these whether a card payment or attempt happened. The ticket also builds
 * identifier strings from its key, open date and the production tickets its lines came from.
 * PointOfService gives "room - table" with the room name trimmed, for example " Terrace " and
 * table 4 become "Terrace - 4", and gives null when the room name is blank.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxviRo.Parochos
{
    /// <summary>Identifies one ticket of the restaurant system.</summary>
    public struct DocumentKey : IEquatable<DocumentKey>
    {
        public short Fo;
        public string Serie;
        public int Numero;
        public string N;

        /// <summary>
        /// Null Serie or N becomes an empty string and both are trimmed, so "A " and "A" produce
        /// equal keys.
        /// </summary>
        public DocumentKey(short fo, string serie, int numero, string n)
        {
            Fo = fo;
            Serie = (serie ?? string.Empty).Trim();
            Numero = numero;
            N = (n ?? string.Empty).Trim();
        }

        /// <summary>
        /// All four fields are compared ordinally and case-sensitively.
        /// </summary>
        public bool Equals(DocumentKey other) =>
            Fo == other.Fo && Numero == other.Numero && Serie == other.Serie && N == other.N;

        public override bool Equals(object obj) => obj is DocumentKey key && Equals(key);
        /// <summary>
        /// N is left out of the hash, which keeps it consistent with Equals because every hashed
        /// field is also compared. Fo is shifted 16 bits so it does not cancel against small
        /// numbers: Fo 1 and Numero 5 contribute 65536 ^ 5 = 65541 before Serie's hash is XORed in.
        /// </summary>
        public override int GetHashCode() => (Serie ?? string.Empty).GetHashCode() ^ Numero ^ (Fo << 16);
        /// <summary>
        /// Fo and N are omitted, so unequal keys can print the same text.
        /// </summary>
        public override string ToString() => $"{Serie}/{Numero}";
    }

    /// <summary>One line of a ticket.</summary>
    public class FrontRestLine
    {
        public int NumLinea { get; set; }
        public string Descripcion { get; set; }
        public decimal Unidades { get; set; }
        public decimal Total { get; set; }
        public decimal Iva { get; set; }
        public decimal Dto { get; set; }
        public string Tipo { get; set; }
        /// <summary>The production ticket the line originates from.</summary>
        public string OrderTicketSerie { get; set; }
        /// <summary>
        /// A line yields an order-ticket prefix only when OrderTicketSerie is non-blank and this
        /// number is above zero.
        /// </summary>
        public int OrderTicketNumero { get; set; }
    }

    public class FrontRestVatTotal
    {
        public decimal Iva { get; set; }
        public decimal BaseImponible { get; set; }
        public decimal TotIva { get; set; }
        public decimal DtoComerc { get; set; }
    }

    public class FrontRestPayment
    {
        public int NumLinea { get; set; }
        public int CodFormaPago { get; set; }
        public decimal Importe { get; set; }
        public decimal Cambio { get; set; }
        public decimal Propina { get; set; }

        /// <summary>Signature stored with the payment row.</summary>
        public string ReqpSignature { get; set; }
        /// <summary>signatureProvider from the JSON of TRANSACTIONDATA (see <see cref="ParseTransactionData"/>).</summary>
        public string DataSignature { get; set; }
        public string DataTransactionId { get; set; }
        public decimal? DataTipAmount { get; set; }
        public bool IsIris { get; set; }

        /// <summary>
        /// DataSignature wins unless it is null or whitespace, in which case ReqpSignature is used,
        /// which may itself be null. HasCardEvidence is true when this result or DataTransactionId
        /// is non-blank.
        /// </summary>
        public string Signature
        {
            get => string.IsNullOrWhiteSpace(DataSignature) ? ReqpSignature : DataSignature;
        }

        /// <summary>True when a card payment actually happened (signature or transaction id).</summary>
        public bool HasCardEvidence => !string.IsNullOrWhiteSpace(Signature) || !string.IsNullOrWhiteSpace(DataTransactionId);

        public void ParseTransactionData(string json)
        {
            // Null or blank input leaves every Data field and IsIris unchanged.
            if (string.IsNullOrWhiteSpace(json)) return;
            try
            {
                // Invalid JSON, or a root that is not an object, throws here and is caught below.
                var parsed = JObject.Parse(json);
                // Missing keys cast to null. A value of the wrong type throws, and any fields
                // assigned before it keep their new values.
                DataSignature = (string)parsed["signatureProvider"];
                DataTransactionId = (string)parsed["transactionId"];
                DataTipAmount = (decimal?)parsed["tipAmount"];
                // IsIris is false when the key is absent or null.
                IsIris = (bool?)parsed["isIris"] ?? false;
            }
            catch (Exception ex)
            {
                // Failures are only logged at debug level and are not passed to the caller.
                Logger.Debug($"Parochos: μη αναγνώσιμο TRANSACTIONDATA: {ex.Message}");
            }
        }

        public static string CleanReqpSignature(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Only the text before the first '|' is kept. For example, "  AB12 |x" becomes "AB12",
            // while "|x" and blank input both give null.
            var cleaned = value.IndexOf('|') >= 0 ? value.Substring(0, value.IndexOf('|')) : value;
            return cleaned.Trim().Length > 0 ? cleaned.Trim() : null;
        }
    }

    /// <summary>A ticket that is still awaiting transmission.</summary>
    public class PendingDocument
    {
        public DocumentKey Key { get; set; }
        public DateTime IssueDate { get; set; }
        public decimal TotalNeto { get; set; }
        public int? Estado1 { get; set; }
        public int? Estado2 { get; set; }
        public string Error { get; set; }
    }

    /// <summary>Proof of a card transaction attempt for one ticket.</summary>
    public class FrontRestPreloadedRequest
    {
        public string ExternalSystemId { get; set; }
        public string Signature { get; set; }
        public bool? Completed { get; set; }
    }

    public class FrontRestOrderForm
    {
        public string ExternalSystemId { get; set; }
        public int? Estado { get; set; }
        public string Mark { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// Requires Estado to be exactly 0 and Mark to be non-blank, so a null Estado is never
        /// counted as transmitted.
        /// </summary>
        public bool IsTransmitted => Estado == 0 && !string.IsNullOrWhiteSpace(Mark);
    }

    public class FrontRestTransmissionState
    {
        public bool Exists { get; set; }
        public int Estado1 { get; set; }
        public int Estado2 { get; set; }
        public string Mark { get; set; }
        public string Error { get; set; }
        public string PrimerError { get; set; }
    }

    /// <summary>A complete restaurant ticket.</summary>
    public class FrontRestDocument
    {
        public DocumentKey Key { get; set; }
        public DateTime IssueDate { get; set; }
        public DateTime? OpenDate { get; set; }
        public decimal TotalNeto { get; set; }
        public string GuidVenta { get; set; }
        public int Sala { get; set; }
        public int Mesa { get; set; }
        public string SalaNombre { get; set; }
        public int CodCliente { get; set; }
        public int Caja { get; set; }

        /// <summary>
        /// The lists and State start non-null, so a new document can be counted and enumerated at
        /// once, and HasCardAttempt can read State.Error without a null check.
        /// </summary>
        public List<FrontRestLine> Lines { get; set; } = new List<FrontRestLine>();
        public List<FrontRestVatTotal> VatTotals { get; set; } = new List<FrontRestVatTotal>();
        public List<FrontRestPayment> Payments { get; set; } = new List<FrontRestPayment>();
        public List<FrontRestOrderForm> OrderForms { get; set; } = new List<FrontRestOrderForm>();
        public List<FrontRestPreloadedRequest> PreloadedRequests { get; set; } = new List<FrontRestPreloadedRequest>();
        public FrontRestTransmissionState State { get; set; } = new FrontRestTransmissionState();

        /// <summary>
        /// The projection is lazy: each enumeration reflects the current OrderForms, and null ids
        /// are included as they are.
        /// </summary>
        public IEnumerable<string> OrderFormIds => OrderForms.Select(o => o.ExternalSystemId);

        /// <summary>Proof that a card payment attempt reached the payment provider:
        /// a request row, or the provider name ("ΥΠΑΗΕΣ") in an error message.</summary>
        public bool HasCardAttempt => PreloadedRequests.Count > 0 || MentionsProviderSignature(State.Error) || MentionsProviderSignature(State.PrimerError);

        /// <summary>
        /// Null or empty text gives false. Otherwise this is a case-insensitive ordinal substring
        /// search. Distinct prefixes such as "B__12_" come from lines with serie "B" and number 12,
        /// and the serie is not trimmed there.
        /// </summary>
        private static bool MentionsProviderSignature(string text) =>
            !string.IsNullOrEmpty(text) && text.IndexOf("ΥΠΑΗΕΣ", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Room name and table number ("room - table").</summary>
        public string PointOfService => string.IsNullOrWhiteSpace(SalaNombre) ? null : $"{SalaNombre.Trim()} - {Mesa}";

        /// <summary>One prefix per distinct production ticket of the lines.</summary>
        public IEnumerable<string> OrderTicketPrefixes() => Lines
            .Where(l => !string.IsNullOrWhiteSpace(l.OrderTicketSerie) && l.OrderTicketNumero > 0)
            .Select(l => $"{l.OrderTicketSerie}__{l.OrderTicketNumero}_")
            .Distinct();

        /// <summary>External system ids in the older format Serie_Numero_yyyyMMdd'T'HHmmss.</summary>
        public IEnumerable<string> LegacyExternalSystemIds()
        {
            // Yields nothing when OpenDate is null. Otherwise it yields one id of Serie, Numero
            // and the open date, with the 'T' written literally between the date and the time.
            if (OpenDate.HasValue)
                yield return $"{Key.Serie}_{Key.Numero}_{OpenDate.Value:yyyyMMdd'T'HHmmss}";
        }
    }
}
