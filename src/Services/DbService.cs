using System;
using System.Data.SqlClient;

namespace IxviRo.Services
{
    public class DbService
    {
        private SqlConnection _connection;

        /// <summary>
        /// Construct the Connection using the given user and password
        /// </summary>
        /// <param name="dbServer"></param>
        /// <param name="dbName"></param>
        /// <param name="dbUser"></param>
        /// <param name="dbPassword"></param>
        public DbService(string dbServer, string dbName, string dbUser, string dbPassword)
        {
            // With no server name the connection stays null, and both update methods then return
            // -1 without touching the database.
            if (string.IsNullOrWhiteSpace(dbServer)) return;

            string connectionString = "Server=" + dbServer + ";Database=" + dbName + ";User Id=" + dbUser + ";Password=" + dbPassword + ";";
            _connection = new SqlConnection(connectionString);
        }

        /// <summary>
        /// Mise à jour du montant de propina d'un ticket
        /// </summary>
        /// <param name="TipAmount"></param>
        /// <param name="Serie"></param>
        /// <param name="Number"></param>
        /// <returns></returns>
        public int UpdateFrontRestTips(decimal TipAmount, string Serie, string Number)
        {
            if (_connection == null) return -1;

            try
            {
                _connection.Open();

                SqlCommand sqlCommand = _connection.CreateCommand();

                // La requête ne prend pas les variables avec des '@' qu' si en type number
                int TicketNumber = int.Parse(Number);

                sqlCommand.CommandText = "UPDATE TIQUETSCAB WITH (ROWLOCK) SET PROPINA = @NewTipAmount WHERE SERIE = @Serie AND NUMERO = @Number;";
                sqlCommand.Parameters.AddWithValue("@NewTipAmount", TipAmount);
                sqlCommand.Parameters.AddWithValue("@Serie", Serie);
                sqlCommand.Parameters.AddWithValue("@Number", TicketNumber);
                int rowsUpdatedCab = sqlCommand.ExecuteNonQuery();

                // The parameters added for the first statement are reused; only the table changes.
                // The two updates run as separate statements, so the first stays applied if the
                // second fails.
                sqlCommand.CommandText = "UPDATE TIQUETSPAG WITH (ROWLOCK) SET PROPINA = @NewTipAmount WHERE SERIE = @Serie AND NUMERO = @Number;";
                int rowsUpdatedPag = sqlCommand.ExecuteNonQuery();

                // Sum of rows changed in both tables. For example, one header row and two payment
                // rows give 3. A result of 0 means no ticket matched, and -1 means no connection
                // or an error, including a Number that int.Parse rejects.
                return (rowsUpdatedCab + rowsUpdatedPag);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return -1;
            }
            finally
            {
                // The shared connection is closed whatever happens, because the next call opens it
                // again and SqlConnection.Open throws on an already open connection.
                if (_connection.State != System.Data.ConnectionState.Closed)
                {
                    _connection.Close();
                }
            }
        }

        /// <summary>
        /// Writes the tip on the ticket whose GUIDVENTA is given: finds its SERIE and NUMERO, then
        /// updates as UpdateFrontRestTips does. Returns 0 when no ticket has that GUIDVENTA.
        /// </summary>
        public int UpdateFrontRestTipsByGuid(decimal TipAmount, string GuidVenta)
        {
            if (_connection == null) return -1;

            string serie, number;
            try
            {
                _connection.Open();
                SqlCommand sqlCommand = _connection.CreateCommand();
                sqlCommand.CommandText = "SELECT SERIE, NUMERO FROM TIQUETSCAB WHERE GUIDVENTA = @GuidVenta;";
                sqlCommand.Parameters.AddWithValue("@GuidVenta", GuidVenta);
                using (var reader = sqlCommand.ExecuteReader())
                {
                    // Only the first matching row is used. Returning 0 here keeps "not found"
                    // apart from the -1 of an error.
                    if (!reader.Read()) return 0;
                    serie = reader["SERIE"].ToString();
                    number = reader["NUMERO"].ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return -1;
            }
            finally
            {
                _connection.Close();
            }

            // The finally above has already closed the connection, which this call opens again.
            return UpdateFrontRestTips(TipAmount, serie, number);
        }
    }
}
