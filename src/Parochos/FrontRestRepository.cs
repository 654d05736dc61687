/*
 * Reads receipts from the point-of-sale database, together with their lines, VAT totals, payments,
 * order forms and preloaded registrations, and writes transmission outcomes back to TIQUETSFIRMA.
 * Each public method opens its own connection from the stored connection string and disposes it
 * before returning. LoadDocument keeps its connection open for two follow-up lookups. Every
 * statement identifies a receipt by the four key parts that AddKeyParameters binds as @Fo, @Serie,
 * @Numero and @N. WriteSuccess and WriteFailure insert the TIQUETSFIRMA row when it is absent, and
 * otherwise update it only while no mark is stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;

namespace IxviRo.Parochos
{
    // Database access for the Grecia (Parochos) flow. Every statement here is parameterised.
    public class FrontRestRepository
    {
        private readonly string _connectionString;

        public FrontRestRepository(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Each part has its own priority. The server comes from settings first and falls back to
        /// config, while the database name and the user prefer config over settings. The password
        /// comes only from settings, and null becomes empty. For example, a whitespace
        /// settings.DbServer falls back to the trimmed config.DbServer, and when both are blank
        /// DataSource is empty.
        /// </summary>
        public static string BuildConnectionString(IcgGreciaConfig config, Settings settings)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = FirstNonEmpty(settings.DbServer, config.DbServer);
            builder.InitialCatalog = FirstNonEmpty(config.DbName, settings.DbName); builder.UserID = FirstNonEmpty(config.DbUser, settings.DbUsername);
            builder.Password = settings.DbPassword ?? string.Empty;
            builder.ConnectTimeout = 15;
            builder.ApplicationName = "IxviRo.Parochos";
            return builder.ConnectionString;
        }

        /// <summary>
        /// Returns a connection that is already open, and the caller owns and must dispose it. A
        /// failure to open surfaces as an exception from Open.
        /// </summary>
        public SqlConnection OpenConnection()
        {
            SqlConnection connection = new SqlConnection(_connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Orders the user's rows by token expiry, descending, and keeps the first, so when several
        /// rows exist only the one with the latest expiry is returned. Returns null when the user
        /// has no row. A null user is searched as the empty string. IssuedByUs is always false for
        /// tokens read here.
        /// </summary>
        public ParochosToken ReadLatestToken(string apiUser)
        {
            using (SqlConnection cn = OpenConnection())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT TOP 1 TOKEN, CADUCIDADTOKEN, REFRESHTOKEN, CADUCIDADRTOKEN, URL FROM TOKENSGRECIA WITH (NOLOCK) " +
                    "WHERE USERNAME = @User ORDER BY CADUCIDADTOKEN DESC";
                cmd.Parameters.AddWithValue("@User", apiUser ?? string.Empty);
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                        return null;

                    return new ParochosToken
                    {
                        Jwt = r["TOKEN"] as string,
                        JwtExpiresUtc = ReadLocalAsUtc(r["CADUCIDADTOKEN"]),
                        RefreshToken = r["REFRESHTOKEN"] as string,
                        RefreshExpiresUtc = ReadLocalAsUtc(r["CADUCIDADRTOKEN"]),
                        ApiUrl = r["URL"] as string,
                        IssuedByUs = false
                    };
                }
            }
        }

        /// <summary>
        /// Sends five SELECTs in one batch and reads the result sets in order: header, lines, VAT
        /// totals, payments, transmission state. Returns null as soon as no header matches the key.
        /// The NextResult calls must stay in the same order as the SELECTs, because each loop reads
        /// whichever set is current.
        /// </summary>
        public FrontRestDocument LoadDocument(DocumentKey key)
        {
            using (SqlConnection cn = OpenConnection())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT C.FECHAREAL, C.FECHAINI, C.TOTALNETO, C.GUIDVENTA, C.SALA, C.MESA, C.CODCLIENTE, C.CAJA, S.NOMBRE AS SALANOMBRE " +
                    "FROM TIQUETSCAB C WITH (NOLOCK) LEFT JOIN SALAS S WITH (NOLOCK) ON S.SALA = C.SALA " +
                    "WHERE C.FO = @Fo AND C.SERIE = @Serie AND C.NUMERO = @Numero AND C.N = @N;" +

                    "SELECT NUMLINEA, DESCRIPCION, UNIDADES, TOTAL, IVA, DTO, TIPO, SORDERTIQUET, NORDERTIQUET FROM TIQUETSLIN WITH (NOLOCK) " +
                    "WHERE FO = @Fo AND SERIE = @Serie AND NUMERO = @Numero AND N = @N ORDER BY NUMLINEA;" +

                    "SELECT IVA, BASEIMPONIBLE, TOTIVA, DTOCOMERC FROM TIQUETSTOT WITH (NOLOCK) " +
                    "WHERE FO = @Fo AND SERIE = @Serie AND NUMERO = @Numero AND N = @N ORDER BY NUMLINEA;" +

                    "SELECT NUMLINEA, CODFORMAPAGO, IMPORTE, CAMBIO, PROPINA, REQP_SIGNATURE, CAST(TRANSACTIONDATA AS nvarchar(max)) AS TRANSACTIONDATA " +
                    "FROM TIQUETSPAG WITH (NOLOCK) WHERE FO = @Fo AND SERIE = @Serie AND NUMERO = @Numero AND N = @N ORDER BY NUMLINEA;" +

                    "SELECT ESTADO1, ESTADO2, CLAVEPRIVADA, ERROR, PRIMER_ERROR FROM TIQUETSFIRMA WITH (NOLOCK) " +
                    "WHERE FO = @Fo AND SERIE = @Serie AND NUMERO = @Numero AND N = @N;";

                AddKeyParameters(cmd, key);

                FrontRestDocument doc;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                        return null;

                    doc = new FrontRestDocument
                    {
                        Key = key,
                        IssueDate = r["FECHAREAL"] as DateTime? ?? DateTime.MinValue,
                        OpenDate = r["FECHAINI"] as DateTime?,
                        TotalNeto = ToDecimal(r["TOTALNETO"]),
                        GuidVenta = (r["GUIDVENTA"] as string ?? string.Empty).Trim(),
                        Sala = ToInt(r["SALA"]),
                        Mesa = ToInt(r["MESA"]),
                        CodCliente = ToInt(r["CODCLIENTE"]),
                        SalaNombre = r["SALANOMBRE"] as string
                    };
                    int caja;
                    // CAJA is read as text and parsed. A NULL turns into an empty string through
                    // Convert.ToString, and that value or any non-integer falls back to the key's
                    // Fo. For example, ' 7 ' gives 7, and 'A1' gives key.Fo.
                    doc.Caja = int.TryParse(Convert.ToString(r["CAJA"]).Trim(), out caja) ? caja : key.Fo;

                    // Lines come in NUMLINEA order. Text columns are trimmed and empty when NULL,
                    // and NULL numbers become 0.
                    r.NextResult();
                    while (r.Read())
                        doc.Lines.Add(new FrontRestLine
                        {
                            NumLinea = ToInt(r["NUMLINEA"]),
                            Descripcion = (r["DESCRIPCION"] as string ?? string.Empty).Trim(),
                            Unidades = ToDecimal(r["UNIDADES"]),
                            Total = ToDecimal(r["TOTAL"]),
                            Iva = ToDecimal(r["IVA"]),
                            Dto = ToDecimal(r["DTO"]),
                            Tipo = (r["TIPO"] as string ?? string.Empty).Trim(),
                            OrderTicketSerie = (r["SORDERTIQUET"] as string ?? string.Empty).Trim(),
                            OrderTicketNumero = ToInt(r["NORDERTIQUET"])
                        });

                    r.NextResult();
                    while (r.Read())
                        doc.VatTotals.Add(new FrontRestVatTotal
                        {
                            Iva = ToDecimal(r["IVA"]),
                            BaseImponible = ToDecimal(r["BASEIMPONIBLE"]),
                            TotIva = ToDecimal(r["TOTIVA"]),
                            DtoComerc = ToDecimal(r["DTOCOMERC"])
                        });

                    r.NextResult();
                    while (r.Read())
                    {
                        FrontRestPayment p = new FrontRestPayment
                        {
                            NumLinea = ToInt(r["NUMLINEA"]),
                            CodFormaPago = ToInt(r["CODFORMAPAGO"]),
                            Importe = ToDecimal(r["IMPORTE"]),
                            Cambio = ToDecimal(r["CAMBIO"]),
                            Propina = ToDecimal(r["PROPINA"]),
                            ReqpSignature = FrontRestPayment.CleanReqpSignature(r["REQP_SIGNATURE"] as string)
                        };
                        // FrontRestPayment parses the transaction text before the payment is
                        // added, so each payment in the list already holds its parsed data.
                        p.ParseTransactionData(r["TRANSACTIONDATA"] as string);
                        doc.Payments.Add(p);
                    }

                    // State is assigned only when a TIQUETSFIRMA row exists, and otherwise keeps
                    // the value FrontRestDocument starts with.
                    r.NextResult();
                    if (r.Read())
                        doc.State = new FrontRestTransmissionState
                        {
                            Exists = true,
                            Estado1 = ToInt(r["ESTADO1"]),
                            Estado2 = ToInt(r["ESTADO2"]),
                            Mark = (r["CLAVEPRIVADA"] as string ?? string.Empty).Trim(),
                            Error = r["ERROR"] as string,
                            PrimerError = r["PRIMER_ERROR"] as string
                        };
                }

                // These lookups run after the reader is disposed. They depend on fields filled
                // above: Caja and the lines' order-ticket prefixes for order forms, and GuidVenta
                // and the payments' signatures for preloaded requests.
                LoadOrderForms(cn, doc);
                LoadPreloadedRequests(cn, doc);
                return doc;
            }
        }

        private static void LoadOrderForms(SqlConnection connection, FrontRestDocument document)
        {
            using (SqlCommand cmd = connection.CreateCommand())
            {
                StringBuilder sql = new StringBuilder("SELECT E.EXTERNALSYSTEMID, E.ESTADO, E.MARK, E.ERROR FROM TIQUETS_EXTERNALSYSTEMID E WITH (NOLOCK) ");
                sql.Append("WHERE E.FO = @Caja AND ISNULL(E.EXTERNALSYSTEMID, '') <> '' ");
                sql.Append("AND ((E.SERIE = @Serie AND E.NUMERO = @Numero AND E.N = @N)");
                int p = 0;
                foreach (string prefixValue in document.OrderTicketPrefixes())
                {
                    string name = "@P" + p++;
                    sql.Append(" OR LEFT(E.EXTERNALSYSTEMID, LEN(" + name + ")) = " + name);
                    cmd.Parameters.AddWithValue(name, prefixValue);
                }
                // This closes the group opened by the key match, so it must follow the prefix
                // loop.
                sql.Append(")");
                cmd.CommandText = sql.ToString();
                AddKeyParameters(cmd, document.Key);
                cmd.Parameters.AddWithValue("@Caja", document.Caja);

                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // The direct cast relies on the WHERE clause excluding NULL ids. Ids are
                        // trimmed before the duplicate check, so a repeated id keeps only the
                        // first row read.
                        string id = ((string)r["EXTERNALSYSTEMID"]).Trim();
                        if (document.OrderForms.Exists(o => o.ExternalSystemId == id))
                            continue;
                        document.OrderForms.Add(new FrontRestOrderForm
                        {
                            ExternalSystemId = id,
                            Estado = r["ESTADO"] as int?,
                            Mark = (r["MARK"] as string ?? string.Empty).Trim(),
                            Error = r["ERROR"] as string
                        });
                    }
                }
            }
        }

        // Earliest issue date among the receipts that carry a mark. Null when no mark has ever
        // been assigned.
        public DateTime? GetFirstMarkDate()
        {
            using (SqlConnection cn = OpenConnection())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                // A receipt counts as marked when ESTADO1 is 1 or 3 and CLAVEPRIVADA is not empty.
                cmd.CommandText =
                    "SELECT MIN(C.FECHAREAL) FROM TIQUETSFIRMA F WITH (NOLOCK) JOIN TIQUETSCAB C WITH (NOLOCK) " +
                    "ON C.FO = F.FO AND C.SERIE = F.SERIE AND C.NUMERO = F.NUMERO AND C.N = F.N " +
                    "WHERE F.ESTADO1 IN (1, 3) AND ISNULL(F.CLAVEPRIVADA, '') <> '' AND C.FECHAREAL IS NOT NULL";
                // MIN over no rows yields DBNull, and the as-cast turns it into null.
                return cmd.ExecuteScalar() as DateTime?;
            }
        }

        // Every receipt issued in the given range that still awaits a transmission.
        public List<PendingDocument> GetPendingDocuments(DateTime issuedFrom, DateTime issuedBefore)
        {
            List<PendingDocument> result = new List<PendingDocument>();
            using (SqlConnection cn = OpenConnection())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                // A receipt is pending when it has no mark and either has no TIQUETSFIRMA row
                // (F.FO IS NULL) or has an ESTADO1 that is NULL, 0 or -5. Since -5 is the value
                // WriteFailure stores, failed receipts show up here again. The range is half-open:
                // it includes issuedFrom and excludes issuedBefore.
                cmd.CommandText =
                    "SELECT C.FO, C.SERIE, C.NUMERO, C.N, C.FECHAREAL, C.TOTALNETO, F.ESTADO1, F.ESTADO2, F.ERROR " +
                    "FROM TIQUETSCAB C WITH (NOLOCK) LEFT JOIN TIQUETSFIRMA F WITH (NOLOCK) " +
                    "ON F.FO = C.FO AND F.SERIE = C.SERIE AND F.NUMERO = C.NUMERO AND F.N = C.N " +
                    "WHERE C.FECHAREAL >= @From AND C.FECHAREAL < @Before " +
                    "AND ISNULL(F.CLAVEPRIVADA, '') = '' AND (F.FO IS NULL OR ISNULL(F.ESTADO1, 0) IN (0, -5)) " +
                    "ORDER BY C.FECHAREAL";
                cmd.Parameters.AddWithValue("@From", issuedFrom);
                cmd.Parameters.AddWithValue("@Before", issuedBefore);
                // Allows 60 seconds instead of the default 30-second command timeout.
                cmd.CommandTimeout = 60;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        result.Add(new PendingDocument
                        {
                            Key = new DocumentKey(Convert.ToInt16(r["FO"]), (string)r["SERIE"], Convert.ToInt32(r["NUMERO"]), (string)r["N"]),
                            IssueDate = (DateTime)r["FECHAREAL"],
                            TotalNeto = ToDecimal(r["TOTALNETO"]),
                            Estado1 = r["ESTADO1"] as int?,
                            Estado2 = r["ESTADO2"] as int?,
                            Error = r["ERROR"] as string
                        });
                }
            }
            return result;
        }

        /// <summary>
        /// Sets GUIDVENTA only while it is NULL or empty, then reads it back in the same batch. The
        /// result is the value the row actually holds: the given guid on first assignment, or the
        /// guid already stored otherwise. ExecuteScalar takes the SELECT's value because the UPDATE
        /// returns no result set. When no row matches the key it returns the empty string.
        /// </summary>
        public string AssignGuidVenta(DocumentKey key, string guid)
        {
            using (SqlConnection cn = OpenConnection())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText =
                    "UPDATE TIQUETSCAB SET GUIDVENTA = @Guid WHERE FO = @Fo AND SERIE = @Serie AND NUMERO = @Numero AND N = @N AND ISNULL(GUIDVENTA, '') = '';" +
                    "SELECT GUIDVENTA FROM TIQUETSCAB WHERE FO = @Fo AND SERIE = @Serie AND NUMERO = @Numero AND N = @N;";
                AddKeyParameters(cmd, key);
                cmd.Parameters.AddWithValue("@Guid", guid);
                return (cmd.ExecuteScalar() as string ?? string.Empty).Trim();
            }
        }

        // Records the mark. The UPDATE is guarded on an empty CLAVEPRIVADA, so an already-closed
        // receipt can never receive a second, conflicting mark.
        public bool WriteSuccess(DocumentKey key, ParochosSigning signing)
        {
            using (SqlConnection cn = OpenConnection())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                // On an existing row the UPDATE sets ESTADO1 to 1 and ESTADO2 to 0. It stores the
                // Uid in FIRMA, the mark in CLAVEPRIVADA, the authentication code in ATCUD and the
                // QR code in ERROR. VERSIONFIRMA becomes 'GRECIA' only when it is blank. Without a
                // row, one is inserted with the same values.
                cmd.CommandText =
                    "IF EXISTS (SELECT 1 FROM TIQUETSFIRMA WHERE FO = @Fo AND SERIE = @Serie AND NUMERO = @Numero AND N = @N) " +
                    "  UPDATE TIQUETSFIRMA SET ESTADO1 = 1, ESTADO2 = 0, FIRMA = @Uid, CLAVEPRIVADA = @Mark, ATCUD = @Auth, ERROR = @Qr, " +
                    "         VERSIONFIRMA = CASE WHEN ISNULL(VERSIONFIRMA, '') = '' THEN 'GRECIA' ELSE VERSIONFIRMA END " +
                    "  WHERE FO = @Fo AND SERIE = @Serie AND NUMERO = @Numero AND N = @N AND ISNULL(CLAVEPRIVADA, '') = '' ELSE " +
                    "  INSERT INTO TIQUETSFIRMA (FO, SERIE, NUMERO, N, VERSIONFIRMA, FIRMA, CLAVEPRIVADA, ATCUD, ERROR, ESTADO1, ESTADO2) " +
                    "  VALUES (@Fo, @Serie, @Numero, @N, 'GRECIA', @Uid, @Mark, @Auth, @Qr, 1, 0);";
                AddKeyParameters(cmd, key);
                // Each text value is cut to the width used for its column, and null is stored as
                // empty.
                cmd.Parameters.AddWithValue("@Uid", Truncate(signing.Uid, 500));
                // The mark is formatted with the invariant culture, and a missing mark is stored
                // as the empty string.
                cmd.Parameters.AddWithValue("@Mark", signing.Mark.HasValue ? signing.Mark.Value.ToString(CultureInfo.InvariantCulture) : string.Empty);
                cmd.Parameters.AddWithValue("@Auth", Truncate(signing.AuthenticationCode, 120));
                cmd.Parameters.AddWithValue("@Qr", Truncate(signing.QrCode, 1000));
                // Returns true when a row was inserted or updated, and false when the guard left
                // an already-marked row unchanged.
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Records a failed transmission as ESTADO1 -5 with the given ESTADO2, and ERROR always
        /// takes the new text. PRIMER_ERROR keeps the earliest error: an existing PRIMER_ERROR
        /// stays, otherwise the previous ERROR moves into it, otherwise the new error is used. For
        /// example, a row with ERROR 'timeout' and no PRIMER_ERROR that fails again with 'rejected'
        /// ends with PRIMER_ERROR 'timeout' and ERROR 'rejected'. Rows that carry a mark or have
        /// ESTADO1 1 or 3 are left unchanged, and the method then returns false.
        /// </summary>
        public bool WriteFailure(DocumentKey key, int estado2, string error)
        {
            // Truncate also turns null into the empty string, so the error parameter is never
            // null.
            error = Truncate(error, 1000);
            using (SqlConnection cn = OpenConnection())
            using (SqlCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText =
                    "IF EXISTS (SELECT 1 FROM TIQUETSFIRMA WHERE FO = @Fo AND SERIE = @Serie AND NUMERO = @Numero AND N = @N) " +
                    "  UPDATE TIQUETSFIRMA SET ESTADO1 = -5, ESTADO2 = @Estado2, " +
                    "         PRIMER_ERROR = CASE WHEN ISNULL(PRIMER_ERROR, '') <> '' THEN PRIMER_ERROR WHEN ISNULL(ERROR, '') <> '' THEN ERROR ELSE @Error END, " +
                    "         ERROR = @Error, " +
                    "         VERSIONFIRMA = CASE WHEN ISNULL(VERSIONFIRMA, '') = '' THEN 'GRECIA' ELSE VERSIONFIRMA END " +
                    "  WHERE FO = @Fo AND SERIE = @Serie AND NUMERO = @Numero AND N = @N AND ISNULL(CLAVEPRIVADA, '') = '' AND ISNULL(ESTADO1, 0) NOT IN (1, 3) ELSE " +
                    "  INSERT INTO TIQUETSFIRMA (FO, SERIE, NUMERO, N, VERSIONFIRMA, ERROR, PRIMER_ERROR, ESTADO1, ESTADO2) " +
                    "  VALUES (@Fo, @Serie, @Numero, @N, 'GRECIA', @Error, @Error, -5, @Estado2);";
                AddKeyParameters(cmd, key);
                cmd.Parameters.AddWithValue("@Estado2", estado2);
                cmd.Parameters.AddWithValue("@Error", error ?? string.Empty);
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        // Preloaded registrations are looked up by external id (the GUIDVENTA or a legacy id)
        // and by provider signature.
        private static void LoadPreloadedRequests(SqlConnection connection, FrontRestDocument document)
        {
            List<string> criteria = new List<string>();
            if (!string.IsNullOrWhiteSpace(document.GuidVenta)) criteria.Add(document.GuidVenta);
            criteria.AddRange(document.LegacyExternalSystemIds());
            // Signatures are deduplicated, while ids are used as collected.
            List<string> signatures = document.Payments.Select(p => p.Signature).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
            // With neither ids nor signatures there is nothing to match, and returning here also
            // avoids a WHERE clause with no predicates.
            if (criteria.Count == 0 && signatures.Count == 0)
                return;

            using (SqlCommand cmd = connection.CreateCommand())
            {
                List<string> predicates = new List<string>();
                for (int i = 0; i < criteria.Count; i++)
                {
                    predicates.Add("EXTERNALSYSTEMID = @I" + i);
                    cmd.Parameters.AddWithValue("@I" + i, criteria[i]);
                }
                for (int i = 0; i < signatures.Count; i++)
                {
                    predicates.Add("PROVIDERSSIGNATURE = @S" + i);
                    cmd.Parameters.AddWithValue("@S" + i, signatures[i]);
                }
                cmd.CommandText = "SELECT EXTERNALSYSTEMID, PROVIDERSSIGNATURE, COMPLETED FROM TIQUETSPRELOADED_GRECIA WITH (NOLOCK) WHERE " + string.Join(" OR ", predicates);

                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        document.PreloadedRequests.Add(new FrontRestPreloadedRequest
                        {
                            ExternalSystemId = (r["EXTERNALSYSTEMID"] as string ?? string.Empty).Trim(),
                            Signature = (r["PROVIDERSSIGNATURE"] as string ?? string.Empty).Trim(),
                            Completed = r["COMPLETED"] as bool?
                        });
            }
        }

        // Overflowing an nvarchar write fails the whole statement, so values are cut to the
        // column width instead of losing the write.
        private static string Truncate(string value, int maxLength)
        {
            // Null becomes the empty string, and an empty value is returned as it is.
            if (string.IsNullOrEmpty(value))
                return value ?? string.Empty;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        private static void AddKeyParameters(SqlCommand command, DocumentKey key)
        {
            command.Parameters.AddWithValue("@Fo", key.Fo);
            command.Parameters.AddWithValue("@Serie", key.Serie);
            command.Parameters.AddWithValue("@Numero", key.Numero);
            command.Parameters.AddWithValue("@N", key.N);
        }

        /// <summary>
        /// NULL reads as zero, so a missing amount looks the same as a stored zero.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            return value == null || value == DBNull.Value ? decimal.Zero : Convert.ToDecimal(value);
        }

        private static int ToInt(object value)
        {
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// The stored value is treated as local time whatever its Kind, then converted to UTC. NULL
        /// becomes DateTime.MinValue.
        /// </summary>
        private static DateTime ReadLocalAsUtc(object value)
        {
            if (value == null || value == DBNull.Value)
                return DateTime.MinValue;
            return DateTime.SpecifyKind((DateTime)value, DateTimeKind.Local).ToUniversalTime();
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, or the empty string
        /// when all are blank. The order of the arguments sets the priority.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            return string.Empty;
        }
    }
}
