/*
 * Holds the SQL for the preloaded payment table. One query lists pending payments joined to their
 * ticket and signature rows, and two updates close a payment by its external id. Every method
 * opens its own connection, using the string ConnectionHelper builds from the Grecia config and
 * the settings.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using IxviRo.EftPos;
using IxviRo.Parochos;

namespace IxviRo
{
    /// <summary>
    /// SQL access for the TIQUETSPRELOADED_GRECIA table used by the
    /// preloaded payment flow.
    /// </summary>
    public static class PreloadedRepository
    {
        /// <summary>
        /// Returns pending rows whose ticket has a positive net total and a signature row with
        /// ESTADO1 of 1 or 3, newest request first. An id that occurs more than once when the
        /// preloaded table is joined to TIQUETSCAB is left out. This covers both duplicate
        /// preloaded rows and duplicate tickets, so each candidate maps to a single ticket.
        /// </summary>
        private const string CandidatesSql = @"
            SELECT
                P.EXTERNALSYSTEMID, P.IDTERMINAL, P.UIDREQPAYMENT, P.PROVIDERSSIGNATURE,
                F.CLAVEPRIVADA AS MARK, C.TOTALNETO AS Amount
            FROM TIQUETSPRELOADED_GRECIA P
            JOIN TIQUETSCAB   C ON C.GUIDVENTA = P.EXTERNALSYSTEMID
            JOIN TIQUETSFIRMA F ON F.FO = C.FO AND F.SERIE = C.SERIE AND F.NUMERO = C.NUMERO AND F.N = C.N
            WHERE P.COMPLETED IS NULL
              AND F.ESTADO1 IN (1, 3)
              AND C.TOTALNETO > 0
              AND P.EXTERNALSYSTEMID NOT IN (
                    SELECT P2.EXTERNALSYSTEMID
                    FROM TIQUETSPRELOADED_GRECIA P2
                    JOIN TIQUETSCAB C2 ON C2.GUIDVENTA = P2.EXTERNALSYSTEMID
                    GROUP BY P2.EXTERNALSYSTEMID
                    HAVING COUNT(*) > 1
                  )
            ORDER BY P.TIMESTAMPREQPAYMENT DESC;
            ";

        /// <summary>
        /// Πληρωμές με όλα τα στοιχεία έτοιμα αλλά χωρίς MARK (Εκκρεμεί Εγγραφή).
        /// </summary>
        public static List<PreloadedPaymentCandidate> GetUnassociatedCandidates(Settings settings)
        {
            var list = new List<PreloadedPaymentCandidate>();

            using (var con = new SqlConnection(ConnectionHelper.BuildConnectionString(settings)))
            using (var cmd = new SqlCommand(CandidatesSql, con))
            {
                con.Open();
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // NULL text columns become empty strings through DBNull.ToString. A NULL
                        // MARK or Amount makes Convert throw, and the whole read fails.
                        list.Add(new PreloadedPaymentCandidate
                        {
                            ExternalSystemId = rd["EXTERNALSYSTEMID"].ToString(),
                            IdTerminalRaw = rd["IDTERMINAL"].ToString(),
                            UidReqPayment = rd["UIDREQPAYMENT"].ToString(),
                            ProvidersSignature = rd["PROVIDERSSIGNATURE"].ToString(),
                            Mark = Convert.ToInt64(rd["MARK"]),
                            Amount = Convert.ToDecimal(rd["Amount"])
                        });
                    }
                }
            }

            // An empty list means no row met the query's filters.
            return list;
        }

        public static void MarkCompleted(Settings settings, string externalSystemId, bool submitted)
        {
            // Used when the terminal has no transaction: only COMPLETED and ENVIADO change, and
            // every row with this id is updated.
            const string sql = @"
                UPDATE TIQUETSPRELOADED_GRECIA
                SET COMPLETED = 1, ENVIADO = @Submitted
                WHERE EXTERNALSYSTEMID = @Id;";

            using (var con = new SqlConnection(ConnectionHelper.BuildConnectionString(settings)))
            using (var cmd = new SqlCommand(sql, con))
            {
                cmd.Parameters.AddWithValue("@Submitted", submitted ? 1 : 0);
                cmd.Parameters.AddWithValue("@Id", externalSystemId);
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Ενημέρωση εγγραφής μετά την απάντηση του terminal.
        /// </summary>
        public static void UpdateAfterTerminalResponse(Settings settings, string externalSystemId, SaleResponse saleResponse, bool submitted)
        {
            const string sql = @"
                UPDATE TIQUETSPRELOADED_GRECIA
                SET COMPLETED = 1,
                    TRANSACTIONID = @TransactionId,
                    REFUNDREFERENCE = @RefundReference,
                    AMOUNT = @Amount,
                    TIPAMOUNT = @TipAmount,
                    ENVIADO = @Submitted
                WHERE EXTERNALSYSTEMID = @Id;";

            // en-US parsing makes a dot the decimal separator, so an amount of "12.50" is stored
            // as 12.50.
            IFormatProvider culture = new CultureInfo("en-US", true);

            using (var con = new SqlConnection(ConnectionHelper.BuildConnectionString(settings)))
            using (var cmd = new SqlCommand(sql, con))
            {
                // Null references are replaced with DBNull so these parameters are sent as SQL
                // NULL rather than left without a value.
                cmd.Parameters.AddWithValue("@TransactionId", (object)saleResponse.aadeTransactionId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@RefundReference", (object)saleResponse.refundReference ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Amount", decimal.Parse(saleResponse.amount, culture));
                // The tip is divided by 100, so 250 becomes 2.50, as in the submitted payment.
                cmd.Parameters.AddWithValue("@TipAmount", Convert.ToDecimal(saleResponse.tipAmount) / 100);
                cmd.Parameters.AddWithValue("@Submitted", submitted ? 1 : 0);
                cmd.Parameters.AddWithValue("@Id", externalSystemId);
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }

    internal static class ConnectionHelper
    {
        public static string BuildConnectionString(Settings settings)
        {
            // The Grecia config is loaded again on every call, so each connection string is built
            // from a fresh Load.
            return FrontRestRepository
                .BuildConnectionString(IcgGreciaConfig.Load(), settings);
        }
    }
}
