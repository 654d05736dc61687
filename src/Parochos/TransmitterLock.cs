using System;
using System.Data;
using System.Data.SqlClient;

namespace IxviRo.Parochos
{
    /// <summary>
    /// Κλείδωμα ανά βάση ώστε μόνο ένα στο δίκτυο να τρέχει μηχανισμό.
    /// Η κλειδαριά ανήκει στη ΣΥΝΕΔΡΙΑ της συγκεκριμένης βάσης και όχι τοπικά, ώστε
    /// τερματικοί που δείχνουν σε άλλη βάση να μην επηρεάζονται. Επειδή ανήκει στη
    /// σύνδεση, η κλειδαριά απελευθερώνεται αυτόματα αν πέσει ο μηχανισμός.
    /// </summary>
    public sealed class TransmitterLock : IDisposable
    {
        /// <summary>
        /// The lock name is shared by every installation; it makes them exclusive only against the
        /// same database.
        /// </summary>
        private const string Resource = "IxviRo.ParochosTransmitter";

        private readonly string _connectionString;
        private SqlConnection _connection;

        public TransmitterLock(string connectionString)
        {
            // Δεν θέλουμε σύνδεση από το pool: χρειαζόμαστε συνεδρία μακράς ζωής.
            _connectionString = new SqlConnectionStringBuilder(connectionString) { Pooling = false }.ConnectionString;
        }

        /// <summary>
        /// Returns true if this instance already holds the lock or has just taken it. It never
        /// throws; any error is logged and returns false.
        /// </summary>
        public bool TryAcquire()
        {
            try
            {
                if (IsHeld()) return true;
                // Drops a dead or lockless session before opening a new one, so one instance never
                // keeps two connections.
                Release();
                _connection = new SqlConnection(_connectionString);
                _connection.Open();
                using (var command = _connection.CreateCommand())
                {
                    command.CommandText = "sp_getapplock";
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@Resource", Resource);
                    command.Parameters.AddWithValue("@LockMode", "Exclusive");
                    command.Parameters.AddWithValue("@LockOwner", "Session");
                    // A timeout of 0 returns at once instead of waiting for another holder.
                    command.Parameters.AddWithValue("@LockTimeout", 0);
                    var result = command.Parameters.Add("@Result", SqlDbType.Int);
                    result.Direction = ParameterDirection.ReturnValue;
                    command.ExecuteNonQuery();
                    // -1 = χρονικό όριο (κάποιος άλλος είναι ο μηχανισμός)
                    if ((int)result.Value >= 0) return true;
                }
                Release();
                return false;
            }
            catch (Exception ex)
            {
                Logger.Debug("Parochos: αποτυχία κλειδώματος διαβίβασης: " + ex.Message);
                Release();
                return false;
            }
        }

        /// <summary>
        /// The lock is held only while this session still reports Exclusive mode. Any query failure
        /// counts as not held.
        /// </summary>
        private bool IsHeld()
        {
            if (_connection == null || _connection.State != ConnectionState.Open) return false;
            try
            {
                using (var command = _connection.CreateCommand())
                {
                    command.CommandText = "SELECT APPLOCK_MODE('public', @Resource, 'Session')";
                    command.Parameters.AddWithValue("@Resource", Resource);
                    return string.Equals(command.ExecuteScalar() as string, "Exclusive", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Closing the non-pooled connection ends the session, and with it the lock.
        /// </summary>
        public void Release()
        {
            if (_connection == null) return;
            try { _connection.Dispose(); } catch { }
            _connection = null;
        }

        public void Dispose() { Release(); }
    }
}
