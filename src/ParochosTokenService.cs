/*
 * Keeps one provider JWT per user in the TOKENSGRECIA table and hands it out together with its
 * url1. GetValidToken reads the row for the configured user and returns the stored token while it
 * has more than two minutes left; otherwise it calls Login with the configured key and
 * credentials. Login posts them to a fixed account endpoint, then upserts the JWT, refresh token,
 * both expiries and url1 into that same row, so the next GetValidToken call finds them. Failures
 * surface as exceptions, and no refresh is attempted here.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace IxviRo
{
    /// <summary>
    /// Result of Parochos account authentication.
    /// </summary>
    public class ParochosAuthResult
    {
        public string AccessToken { get; set; }
        public string Url1 { get; set; }
    }

    /// <summary>
    /// Response from the Parochos loginToSubscription endpoint.
    /// </summary>
    public class ParochosLoginResponse
    {
        /// <summary>
        /// Names match the JSON fields exactly. ParochosClient.ValidToken parses both login and
        /// refresh answers into this shape and treats a blank url1 as keeping the previous address.
        /// </summary>
        public string jwt { get; set; }
        public DateTime jwtExpiration { get; set; }
        public string jwtRefreshToken { get; set; }
        public DateTime jwtRefreshTokenExpiration { get; set; }
        public string url1 { get; set; }
    }

    /// <summary>
    /// Manages Parochos.gr JWT tokens with DB caching and auto-login.
    /// </summary>
    public class ParochosTokenService
    {
        /// <summary>
        /// Login always goes to this fixed address; the relative path below relies on its trailing
        /// slash.
        /// </summary>
        private const string ParochosAccountBaseUrl = "https://account.parochos.gr/";

        /// <summary>
        /// Provides the database connection details and the username, password and subscription key
        /// used for login.
        /// </summary>
        private readonly Settings _settings;

        public ParochosTokenService(Settings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Returns a valid access token, auto-logging in if needed.
        /// </summary>
        public ParochosAuthResult GetValidToken()
        {
            // These stay null and MinValue when no row matches, which makes the check below fall
            // through to Login.
            string cachedToken = null;
            string cachedUrl1 = null;
            DateTime cachedExpiry = DateTime.MinValue;

            using (var conn = new SqlConnection(ConnectionHelper.BuildConnectionString(_settings)))
            {
                conn.Open();

                using (var cmd = new SqlCommand(@"
                SELECT TOKEN, CADUCIDADTOKEN, URL
                FROM TOKENSGRECIA
                WHERE USERNAME = @Username;", conn))
                {
                    // The lookup key is ParochosUsername, the same value Login receives as email
                    // and stores as USERNAME, so the row a login writes is the one read next time.
                    cmd.Parameters.AddWithValue("@Username", _settings.ParochosUsername);

                    using (var reader = cmd.ExecuteReader())
                    {
                        // Only the first row is read; UpsertTokensGrecia updates an existing row
                        // for a username instead of adding another.
                        if (reader.Read())
                        {
                            cachedToken = reader["TOKEN"].ToString();
                            cachedExpiry = Convert.ToDateTime(reader["CADUCIDADTOKEN"]);
                            cachedUrl1 = reader["URL"].ToString();
                        }
                    }
                }
            }

            // Two-minute margin against local DateTime.Now: a token expiring at time T is reused
            // only before T minus two minutes and replaced from then on.
            if (cachedToken != null && DateTime.Now < cachedExpiry.AddMinutes(-2))
            {
                return new ParochosAuthResult { AccessToken = cachedToken, Url1 = cachedUrl1 };
            }

            // Always a full login; the stored refresh token is not read here.
            return Login(_settings.ParochosSubscriptionKey, _settings.ParochosUsername, _settings.ParochosPassword);
        }

        /// <summary>
        /// Logs into Parochos.gr and caches the JWT + URL1 in DB.
        /// </summary>
        public ParochosAuthResult Login(string subscriptionKey, string email, string password)
        {
            var request = (HttpWebRequest)WebRequest.Create(ParochosAccountBaseUrl + "api/account/loginToSubscription");
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = "application/json";

            // The body fields are key, email and password, serialized as written with no naming
            // resolver.
            var body = JsonConvert.SerializeObject(new { key = subscriptionKey, email, password });
            var bodyBytes = Encoding.UTF8.GetBytes(body);

            using (var stream = request.GetRequestStream())
            {
                stream.Write(bodyBytes, 0, bodyBytes.Length);
            }

            HttpStatusCode status;
            string responseBody;

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    status = response.StatusCode;
                    responseBody = reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // An HTTP error answer becomes a general Exception carrying the provider's body; a
                // WebException without a response, such as a timeout, is rethrown unchanged.
                var errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse != null)
                {
                    using (var reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        responseBody = reader.ReadToEnd();
                    }
                    throw new Exception($"Parochos login failed: {responseBody}");
                }
                throw;
            }

            // Catches success codes other than 200, e.g. 201 or 204, for which GetResponse does
            // not throw.
            if (status != HttpStatusCode.OK)
                throw new Exception($"Parochos login failed: {responseBody}");

            var loginResult = JsonConvert.DeserializeObject<ParochosLoginResponse>(responseBody);
            var token = loginResult.jwt;
            var refreshToken = loginResult.jwtRefreshToken;
            var tokenExpiry = loginResult.jwtExpiration;
            var refreshExpiry = loginResult.jwtRefreshTokenExpiration;
            var url1 = loginResult.url1;

            // The row is written only after a 200 answer has been parsed, so a failed login leaves
            // the previously cached token in place.
            using (var conn = new SqlConnection(ConnectionHelper.BuildConnectionString(_settings)))
            {
                conn.Open();
                UpsertTokensGrecia(conn, email, token, tokenExpiry, refreshToken, refreshExpiry, url1);
            }

            return new ParochosAuthResult { AccessToken = token, Url1 = url1 };
        }

        private void UpsertTokensGrecia(SqlConnection conn, string username, string token,
            DateTime tokenExpiry, string refreshToken, DateTime refreshExpiry, string url1)
        {
            // IF EXISTS with UPDATE or INSERT in one batch keeps one row per username, and both
            // branches write the same six columns from the same parameters.
            using (var cmd = new SqlCommand(@"
                IF EXISTS (SELECT 1 FROM TOKENSGRECIA WHERE USERNAME = @Username)
                    UPDATE TOKENSGRECIA
                    SET TOKEN = @Token, CADUCIDADTOKEN = @Expiry,
                        REFRESHTOKEN = @RefreshToken, CADUCIDADRTOKEN = @RefreshExpiry, URL = @Url1
                    WHERE USERNAME = @Username
                ELSE
                    INSERT INTO TOKENSGRECIA (USERNAME, TOKEN, CADUCIDADTOKEN, REFRESHTOKEN, CADUCIDADRTOKEN, URL)
                    VALUES (@Username, @Token, @Expiry, @RefreshToken, @RefreshExpiry, @Url1);", conn))
            {
                cmd.Parameters.AddWithValue("@Username", username);
                cmd.Parameters.AddWithValue("@Token", token);
                cmd.Parameters.AddWithValue("@Expiry", tokenExpiry);
                cmd.Parameters.AddWithValue("@RefreshToken", refreshToken);
                cmd.Parameters.AddWithValue("@RefreshExpiry", refreshExpiry);
                cmd.Parameters.AddWithValue("@Url1", url1);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
