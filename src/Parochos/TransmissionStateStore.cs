/*
 * Keeps transmission records, per-terminal status rows and name/value settings in three SQL Server
 * tables, opening a fresh connection for every call. The first Open for a given connection string
 * runs EnsureTables, which creates any missing table or column. Every record write goes through
 * Write, an update-or-insert on the four-part key that compares a before and an after copy to
 * decide whether the admin flags are written. Write and SetUserFlags raise Changed, and any
 * exception from a handler is logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json;

namespace IxviRo.Parochos
{
    /// <summary>
    /// Μόνιμη, διαμοιραζόμενη κατάσταση διαβίβασης, ανά παραστατικό (FO, ΣΕΙΡΑ, ΑΡΙΘΜΟΣ, Ν).
    /// Αποθηκεύεται στη βάση του FrontRest, ώστε όλοι οι τερματικοί να βλέπουν την ίδια κατάσταση.
    /// </summary>
    public class TransmissionStateStore
    {
        /// <summary>
        /// Table names are concatenated into every SQL string. The primary key of Table is (FO,
        /// SERIE, NUMERO, N), matching DocumentKey.
        /// </summary>
        private const string Table = "SELVATRO_PAROCHOS_TRANSMISSIONS";
        private const string StatusTable = "SELVATRO_PAROCHOS_STATUS";
        private const string MetaTable = "SELVATRO_PAROCHOS_META";

        /// <summary>
        /// Called on each Open, so a changed connection string takes effect on the next call.
        /// </summary>
        private readonly Func<string> _connectionStringProvider;
        /// <summary>
        /// The connection string for which EnsureTables last ran; a different string triggers it
        /// again.
        /// </summary>
        private string _preparedFor;

        public TransmissionStateStore(Func<string> connectionStringProvider)
        {
            _connectionStringProvider = connectionStringProvider;
        }

        /// <summary>
        /// Raised only after Write and SetUserFlags; MarkNotified, SetMeta, Prune and WriteStatus
        /// do not raise it.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>Ο υπολογιστής στον οποίο τρέχει αυτή η εγκατάσταση.</summary>
        public static string TerminalName { get { return Environment.MachineName; } }

        /// <summary>Επιστρέφει την εγγραφή του παραστατικού, δημιουργώντας την αν δεν υπάρχει.</summary>
        public TransmissionRecord GetOrCreate(DocumentKey key, DateTime issueDate, decimal total)
        {
            // A new record has UpdatedAt at its default value, so the check below is true and
            // Write inserts it. An existing row is rewritten only when its date or total differ;
            // for example, a stored total of 10.00 called with 12.50 is updated.
            var record = Find(key);
            if (record == null)
            {
                record = new TransmissionRecord
                {
                    Fo = key.Fo,
                    Serie = key.Serie,
                    Numero = key.Numero,
                    N = key.N,
                    Status = TransmissionStatus.Pending
                };
            }
            if (record.IssueDate != issueDate || record.Total != total || record.UpdatedAt == default(DateTime))
            {
                // The copy is taken before the changes, and neither flag changes here. For an
                // existing row, Write therefore leaves FORCESEND and EXCLUDED alone; a new row
                // gets false for both.
                var before = record.Clone();
                record.IssueDate = issueDate;
                record.Total = total;
                Write(before, record);
            }
            // Write does not reload the row, so UpdatedAt on the returned object still holds the
            // value read earlier, or the default for a new row.
            return record;
        }

        public TransmissionRecord Find(DocumentKey key)
        {
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                // SELECT * includes LASTREQUEST and LASTRESPONSE, which is why ReadRecord is asked
                // for the payloads here. The primary key allows at most one matching row.
                command.CommandText = "SELECT * FROM " + Table + " WHERE FO = @Fo AND SERIE = @Serie AND NUMERO = @Numero AND N = @N";
                AddKey(command, key);
                using (var reader = command.ExecuteReader())
                    return reader.Read() ? ReadRecord(reader, true) : null;
            }
        }

        /// <summary>
        /// Επιστρέφει όσες εγγραφές δεν είναι Done, καθώς και τις Done που ενημερώθηκαν
        /// μέσα στις τελευταίες doneDays ημέρες.
        /// </summary>
        public List<TransmissionRecord> Snapshot(int doneDays = 30)
        {
            var result = new List<TransmissionRecord>();
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                // The column list leaves out LASTREQUEST and LASTRESPONSE, so ReadRecord must be
                // called with withPayloads false; reading those columns from this reader would
                // throw.
                command.CommandText =
                    "SELECT FO, SERIE, NUMERO, N, ISSUEDATE, TOTAL, EXTERNALSYSTEMID, STATUS, ATTEMPTS, RECENTSENDS, LASTATTEMPT, NEXTATTEMPT, " +
                    "LASTERROR, NOTES, MARK, ASTAKEAWAY, FORCESEND, EXCLUDED, NOTIFIED, TERMINAL, UPDATEDAT " +
                    "FROM " + Table + " WHERE STATUS <> @Done OR UPDATEDAT >= @Since";
                command.Parameters.AddWithValue("@Done", (int)TransmissionStatus.Done);
                // The cutoff comes from the client clock, while UPDATEDAT is stamped by GETDATE()
                // on the server. With the default of 30, a Done row last updated 31 days ago is
                // left out, but any row that is not Done is returned whatever its age.
                command.Parameters.AddWithValue("@Since", DateTime.Now.AddDays(-doneDays));
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(ReadRecord(reader, false));
            }
            return result;
        }

        /// <summary>Ενημερώνει μία εγγραφή. Η αλλαγή δίνεται ως ενέργεια πάνω στο αντίγραφο ώστε να ενημερώνεται σωστά η UpdatedAt.</summary>
        public void Update(DocumentKey key, Action<TransmissionRecord> change)
        {
            var record = Find(key);
            // With no row, the change action is never invoked and nothing is written.
            if (record == null) return;
            // The copy must be taken before change runs, so Write can tell whether ForceSend or
            // Excluded was altered.
            var before = record.Clone();
            change(record);
            Write(before, record);
        }

        /// <summary>Ορίζει τα διαχειριστικά flags (Αποστολή/Αποκλεισμός) βάσει PK·
        /// όσα δίνονται ως null μένουν ως έχουν.</summary>
        public void SetUserFlags(DocumentKey key, bool? forceSend, bool? excluded, bool clearNextAttempt)
        {
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                // ISNULL keeps the current column when its parameter is NULL. For example,
                // forceSend true, excluded null and clearNextAttempt true set FORCESEND to 1,
                // leave EXCLUDED as it is and null NEXTATTEMPT.
                command.CommandText =
                    "UPDATE " + Table + " SET " +
                    "FORCESEND = ISNULL(@Force, FORCESEND), " +
                    "EXCLUDED = ISNULL(@Excluded, EXCLUDED), " +
                    "NEXTATTEMPT = CASE WHEN @Clear = 1 THEN NULL ELSE NEXTATTEMPT END, " +
                    "UPDATEDAT = GETDATE() " +
                    "WHERE FO = @Fo AND SERIE = @Serie AND NUMERO = @Numero AND N = @N";
                AddKey(command, key);
                // The cast to object lets ?? fall back to DBNull.Value, which the ISNULL above
                // treats as "keep".
                command.Parameters.AddWithValue("@Force", (object)forceSend ?? DBNull.Value);
                command.Parameters.AddWithValue("@Excluded", (object)excluded ?? DBNull.Value);
                command.Parameters.AddWithValue("@Clear", clearNextAttempt ? 1 : 0);
                command.ExecuteNonQuery();
            }
            // Raised even when the key matched no row.
            RaiseChanged();
        }

        public bool HasForceSendRequests()
        {
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                // Returns true as soon as any row is flagged for sending and not excluded.
                command.CommandText = "SELECT CASE WHEN EXISTS (SELECT 1 FROM " + Table + " WHERE FORCESEND = 1 AND EXCLUDED = 0) THEN 1 ELSE 0 END";
                return Convert.ToInt32(command.ExecuteScalar()) == 1;
            }
        }

        /// <summary>Οι εγγραφές σε κατάσταση Χειρογραφικό που δεν έχει ακόμη δηλωθεί.</summary>
        public List<TransmissionRecord> GetUnnotifiedManual()
        {
            var result = new List<TransmissionRecord>();
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                // Returns Manual rows that are not excluded and have no NOTIFIED time, oldest
                // issue date first. The payload columns are fetched but not read.
                command.CommandText = "SELECT * FROM " + Table + " WHERE STATUS = @Manual AND EXCLUDED = 0 AND NOTIFIED IS NULL ORDER BY ISSUEDATE";
                command.Parameters.AddWithValue("@Manual", (int)TransmissionStatus.Manual);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(ReadRecord(reader, false));
            }
            return result;
        }

        /// <summary>Πόσα χειρογραφικά περιμένουν ενέργεια.</summary>
        public int CountOpenManual()
        {
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                // Unlike GetUnnotifiedManual, this also counts rows that were already notified.
                command.CommandText = "SELECT COUNT(*) FROM " + Table + " WHERE STATUS = @Manual AND EXCLUDED = 0";
                command.Parameters.AddWithValue("@Manual", (int)TransmissionStatus.Manual);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>Σημειώνει ότι δηλώθηκαν αυτά τα χειρογραφικά, ώστε να μη ξανα-ειδοποιηθεί.</summary>
        public void MarkNotified(IEnumerable<TransmissionRecord> records, DateTime when)
        {
            // Uses one connection with one command per record and no transaction, so updates
            // already run stay in place if a later one throws.
            using (var connection = Open())
            {
                foreach (var record in records)
                    using (var command = connection.CreateCommand())
                    {
                        // The STATUS and NOTIFIED conditions mean a row that left Manual, or was
                        // already notified, is not touched, so the first timestamp is kept.
                        command.CommandText =
                            "UPDATE " + Table + " SET NOTIFIED = @When WHERE FO = @Fo AND SERIE = @Serie AND NUMERO = @Numero AND N = @N " +
                            "AND STATUS = @Manual AND NOTIFIED IS NULL";
                        AddKey(command, record.Key);
                        command.Parameters.AddWithValue("@When", when);
                        command.Parameters.AddWithValue("@Manual", (int)TransmissionStatus.Manual);
                        command.ExecuteNonQuery();
                    }
            }
        }

        public string GetMeta(string name)
        {
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT VALUE FROM " + MetaTable + " WHERE NAME = @Name";
                command.Parameters.AddWithValue("@Name", name);
                // Returns null both when no row has that name and when its VALUE is NULL.
                return command.ExecuteScalar() as string;
            }
        }

        public void SetMeta(string name, string value)
        {
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                // Update-or-insert in one batch: @@ROWCOUNT of 0 means no row has that name yet. A
                // null value is stored as NULL.
                command.CommandText =
                    "UPDATE " + MetaTable + " SET VALUE = @Value, UPDATEDAT = GETDATE() WHERE NAME = @Name;" +
                    "IF @@ROWCOUNT = 0 INSERT INTO " + MetaTable + " (NAME, VALUE, UPDATEDAT) VALUES (@Name, @Value, GETDATE());";
                command.Parameters.AddWithValue("@Name", name);
                command.Parameters.AddWithValue("@Value", (object)value ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Εκκαθάριση παλιών εγγραφών ώστε ο πίνακας να μένει μικρός.</summary>
        public void Prune(TimeSpan keepDone)
        {
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                // Deletes only Done rows. For example, with keepDone of 90 days, a Done row
                // updated 100 days ago is removed; rows in other states stay however old they are.
                command.CommandText = "DELETE FROM " + Table + " WHERE STATUS = @Done AND UPDATEDAT < @Limit";
                command.Parameters.AddWithValue("@Done", (int)TransmissionStatus.Done);
                command.Parameters.AddWithValue("@Limit", DateTime.Now - keepDone);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Αναφορά κατάστασης αυτής της εγκατάστασης.</summary>
        public void WriteStatus(TransmitterStatus status)
        {
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "UPDATE " + StatusTable + " SET STATUSTEXT = @Text, LASTCYCLE = @LastCycle, STARTDATE = @Start, ISACTIVE = @Active, DRYRUN = @DryRun, VERSION = @Version, UPDATEDAT = GETDATE() WHERE TERMINAL = @Terminal;" +
                    "IF @@ROWCOUNT = 0 INSERT INTO " + StatusTable + " (TERMINAL, STATUSTEXT, LASTCYCLE, STARTDATE, ISACTIVE, DRYRUN, VERSION, UPDATEDAT) VALUES (@Terminal, @Text, @LastCycle, @Start, @Active, @DryRun, @Version, GETDATE());";
                command.Parameters.AddWithValue("@Version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                // The row is keyed by this machine's name; status.Terminal and status.UpdatedAt
                // are not used.
                command.Parameters.AddWithValue("@Terminal", TerminalName);
                // Cut to 1000 characters to fit the NVARCHAR(1000) column. A null becomes an empty
                // string.
                command.Parameters.AddWithValue("@Text", Truncate(status.StatusText, 1000) ?? string.Empty);
                command.Parameters.AddWithValue("@LastCycle", (object)status.LastCycle ?? DBNull.Value);
                command.Parameters.AddWithValue("@Start", (object)status.StartDate ?? DBNull.Value);
                command.Parameters.AddWithValue("@Active", status.IsActive);
                command.Parameters.AddWithValue("@DryRun", status.DryRun);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Ο ενεργός τερματικός, αλλιώς ο πιο πρόσφατα ενημερωμένος.</summary>
        public TransmitterStatus ReadActiveStatus()
        {
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                // ISACTIVE DESC puts active rows first, and among them the most recently updated
                // wins. An empty table returns null.
                command.CommandText = "SELECT TOP 1 * FROM " + StatusTable + " ORDER BY ISACTIVE DESC, UPDATEDAT DESC";
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    return new TransmitterStatus
                    {
                        Terminal = reader["TERMINAL"] as string,
                        StatusText = reader["STATUSTEXT"] as string,
                        LastCycle = reader["LASTCYCLE"] as DateTime?,
                        StartDate = reader["STARTDATE"] as DateTime?,
                        IsActive = (bool)reader["ISACTIVE"],
                        DryRun = (bool)reader["DRYRUN"],
                        UpdatedAt = (DateTime)reader["UPDATEDAT"]
                    };
                }
            }
        }

        // ------------------------------------------------------------------
        private void Write(TransmissionRecord original, TransmissionRecord record)
        {
            // Τα διαχειριστικά flags (Αποστολή/Αποκλεισμός) γράφονται σε υπάρχουσα εγγραφή μόνο
            // όταν άλλαξαν εδώ, ώστε να μην πατηθούν τιμές που ορίστηκαν στο μεταξύ αλλού.
            bool writeFlags = original.ForceSend != record.ForceSend || original.Excluded != record.Excluded;
            // When writeFlags is false, the UPDATE leaves FORCESEND and EXCLUDED out, but the
            // INSERT branch always writes them. When either flag changed, both are written
            // together from this record.
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "UPDATE " + Table + " SET ISSUEDATE = @IssueDate, TOTAL = @Total, EXTERNALSYSTEMID = @Esid, STATUS = @Status, ATTEMPTS = @Attempts, " +
                    "RECENTSENDS = @RecentSends, LASTATTEMPT = @LastAttempt, NEXTATTEMPT = @NextAttempt, LASTERROR = @LastError, NOTES = @Notes, LASTREQUEST = @LastRequest, " +
                    "LASTRESPONSE = @LastResponse, MARK = @Mark, ASTAKEAWAY = @TakeAway, NOTIFIED = @Notified, " +
                    (writeFlags ? "FORCESEND = @Force, EXCLUDED = @Excluded, " : string.Empty) + "TERMINAL = @Terminal, UPDATEDAT = GETDATE() " +
                    "WHERE FO = @Fo AND SERIE = @Serie AND NUMERO = @Numero AND N = @N;" +
                    "IF @@ROWCOUNT = 0 INSERT INTO " + Table + " (FO, SERIE, NUMERO, N, ISSUEDATE, TOTAL, EXTERNALSYSTEMID, STATUS, ATTEMPTS, RECENTSENDS, LASTATTEMPT, NEXTATTEMPT, " +
                    "LASTERROR, NOTES, LASTREQUEST, LASTRESPONSE, MARK, ASTAKEAWAY, FORCESEND, EXCLUDED, NOTIFIED, TERMINAL, UPDATEDAT) VALUES (" +
                    "@Fo, @Serie, @Numero, @N, @IssueDate, @Total, @Esid, @Status, @Attempts, @RecentSends, @LastAttempt, @NextAttempt, @LastError, @Notes, @LastRequest, @LastResponse, @Mark, @TakeAway, @Force, @Excluded, @Notified, @Terminal, GETDATE());";
                AddKey(command, record.Key);
                // A default IssueDate is stored as NULL, and ReadRecord maps NULL back to the
                // default.
                command.Parameters.AddWithValue("@IssueDate", record.IssueDate == default(DateTime) ? (object)DBNull.Value : record.IssueDate);
                command.Parameters.AddWithValue("@Total", record.Total);
                command.Parameters.AddWithValue("@Esid", (object)record.ExternalSystemId ?? DBNull.Value);
                command.Parameters.AddWithValue("@Status", (int)record.Status);
                command.Parameters.AddWithValue("@Attempts", record.Attempts);
                command.Parameters.AddWithValue("@RecentSends", JsonConvert.SerializeObject(record.RecentSends));
                command.Parameters.AddWithValue("@LastAttempt", (object)record.LastAttempt ?? DBNull.Value);
                command.Parameters.AddWithValue("@NextAttempt", (object)record.NextAttempt ?? DBNull.Value);
                command.Parameters.AddWithValue("@LastError", (object)record.LastError ?? DBNull.Value);
                // Only the last 50 notes are stored. For example, 55 notes skip 5 and keep notes
                // 6–55; with 50 or fewer, Math.Max gives 0 and all are kept. The in-memory list is
                // not trimmed.
                command.Parameters.AddWithValue("@Notes", JsonConvert.SerializeObject(record.Notes.Skip(Math.Max(0, record.Notes.Count - 50)).ToList()));
                command.Parameters.AddWithValue("@LastRequest", (object)record.LastRequest ?? DBNull.Value);
                command.Parameters.AddWithValue("@LastResponse", (object)record.LastResponse ?? DBNull.Value);
                command.Parameters.AddWithValue("@Mark", (object)record.Mark ?? DBNull.Value);
                command.Parameters.AddWithValue("@TakeAway", record.AsTakeAway);
                command.Parameters.AddWithValue("@Force", record.ForceSend);
                command.Parameters.AddWithValue("@Excluded", record.Excluded);
                command.Parameters.AddWithValue("@Notified", (object)record.Notified ?? DBNull.Value);
                // TERMINAL always becomes this machine's name, whatever record.Terminal holds.
                command.Parameters.AddWithValue("@Terminal", TerminalName);
                command.ExecuteNonQuery();
            }
            // Raised only after ExecuteNonQuery returns, so handlers see the written row.
            RaiseChanged();
        }

        private static TransmissionRecord ReadRecord(SqlDataReader reader, bool withPayloads)
        {
            var record = new TransmissionRecord
            {
                Fo = Convert.ToInt16(reader["FO"]),
                Serie = ((string)reader["SERIE"]).Trim(),
                Numero = Convert.ToInt32(reader["NUMERO"]),
                N = ((string)reader["N"]).Trim(),
                IssueDate = (reader["ISSUEDATE"] as DateTime?) ?? default(DateTime),
                Total = reader["TOTAL"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["TOTAL"]),
                ExternalSystemId = reader["EXTERNALSYSTEMID"] as string,
                Status = (TransmissionStatus)Convert.ToInt32(reader["STATUS"]),
                Attempts = Convert.ToInt32(reader["ATTEMPTS"]),
                RecentSends = Deserialize<List<DateTime>>(reader["RECENTSENDS"] as string) ?? new List<DateTime>(),
                LastAttempt = reader["LASTATTEMPT"] as DateTime?,
                NextAttempt = reader["NEXTATTEMPT"] as DateTime?,
                LastError = reader["LASTERROR"] as string,
                Notes = Deserialize<List<string>>(reader["NOTES"] as string) ?? new List<string>(),
                Mark = reader["MARK"] as string,
                AsTakeAway = (bool)reader["ASTAKEAWAY"],
                ForceSend = (bool)reader["FORCESEND"],
                Excluded = (bool)reader["EXCLUDED"],
                Notified = reader["NOTIFIED"] as DateTime?,
                Terminal = reader["TERMINAL"] as string,
                UpdatedAt = (DateTime)reader["UPDATEDAT"]
            };
            // Payloads are read only on request, because Snapshot and GetUnnotifiedManual do not
            // need them.
            if (withPayloads)
            {
                record.LastRequest = reader["LASTREQUEST"] as string;
                record.LastResponse = reader["LASTRESPONSE"] as string;
            }
            return record;
        }

        private static T Deserialize<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Any deserialization error is swallowed and returned as null.
            try { return JsonConvert.DeserializeObject<T>(json); } catch { return null; }
        }

        private SqlConnection Open()
        {
            var connectionString = _connectionStringProvider();
            // Every public method goes through here, so each one throws this when the provider
            // gives an empty string.
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException("Δεν είναι διαθέσιμη η σύνδεση με τη βάση του FrontRest.");
            var connection = new SqlConnection(connectionString);
            connection.Open();
            // Runs EnsureTables once per distinct connection string. Switching strings back and
            // forth runs it again, which does no harm because every statement is guarded.
            if (_preparedFor != connectionString)
            {
                EnsureTables(connection);
                _preparedFor = connectionString;
            }
            return connection;
        }

        private static void EnsureTables(SqlConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                // Each statement checks OBJECT_ID or COL_LENGTH first, so running it again changes
                // nothing. VERSION is added separately for a status table created without it.
                command.CommandText =
                    "IF OBJECT_ID('" + Table + "') IS NULL CREATE TABLE " + Table + " ( FO SMALLINT NOT NULL, SERIE NVARCHAR(8) NOT NULL, NUMERO INT NOT NULL, N NVARCHAR(4) NOT NULL, " +
                    "ISSUEDATE DATETIME NULL, TOTAL DECIMAL(18,2) NULL, EXTERNALSYSTEMID NVARCHAR(100) NULL, STATUS INT NOT NULL, ATTEMPTS INT NOT NULL DEFAULT 0, RECENTSENDS NVARCHAR(MAX) NULL, " +
                    "LASTATTEMPT DATETIME NULL, NEXTATTEMPT DATETIME NULL, LASTERROR NVARCHAR(MAX) NULL, NOTES NVARCHAR(MAX) NULL, LASTREQUEST NVARCHAR(MAX) NULL, LASTRESPONSE NVARCHAR(MAX) NULL, " +
                    "MARK NVARCHAR(50) NULL, ASTAKEAWAY BIT NOT NULL DEFAULT 0, FORCESEND BIT NOT NULL DEFAULT 0, EXCLUDED BIT NOT NULL DEFAULT 0, NOTIFIED DATETIME NULL, " +
                    "TERMINAL NVARCHAR(100) NULL, UPDATEDAT DATETIME NOT NULL DEFAULT GETDATE(), CONSTRAINT PK_" + Table + " PRIMARY KEY (FO, SERIE, NUMERO, N));" +
                    "IF OBJECT_ID('" + StatusTable + "') IS NULL CREATE TABLE " + StatusTable + " ( TERMINAL NVARCHAR(100) NOT NULL PRIMARY KEY, STATUSTEXT NVARCHAR(1000) NULL, " +
                    "LASTCYCLE DATETIME NULL, STARTDATE DATETIME NULL, ISACTIVE BIT NOT NULL DEFAULT 0, DRYRUN BIT NOT NULL DEFAULT 0, UPDATEDAT DATETIME NOT NULL DEFAULT GETDATE());" +
                    "IF COL_LENGTH('" + StatusTable + "', 'VERSION') IS NULL ALTER TABLE " + StatusTable + " ADD VERSION NVARCHAR(50) NULL;" +
                    "IF OBJECT_ID('" + MetaTable + "') IS NULL CREATE TABLE " + MetaTable + " (NAME NVARCHAR(100) NOT NULL PRIMARY KEY, VALUE NVARCHAR(MAX) NULL, UPDATEDAT DATETIME NOT NULL DEFAULT GETDATE());";
                command.ExecuteNonQuery();
            }
        }

        private static void AddKey(SqlCommand command, DocumentKey key)
        {
            command.Parameters.AddWithValue("@Fo", key.Fo);
            command.Parameters.AddWithValue("@Serie", key.Serie);
            command.Parameters.AddWithValue("@Numero", key.Numero);
            command.Parameters.AddWithValue("@N", key.N);
        }

        private static string Truncate(string value, int max)
        {
            // A null value is returned unchanged.
            return value != null && value.Length > max ? value.Substring(0, max) : value;
        }

        private void RaiseChanged()
        {
            try
            {
                var handler = Changed;
                // The handler runs synchronously on the calling thread, after the database call
                // has completed.
                if (handler != null) handler(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Logged rather than rethrown, so a failing handler does not make a completed
                // write look failed to the caller.
                Logger.Error(ex);
            }
        }
    }
}
