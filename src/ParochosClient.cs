using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using IxviRo.EftPos;

namespace IxviRo
{
    /// <summary>
    /// Sends completed card-terminal payments for an invoice that has already been issued to the
    /// provider endpoint given by url1.
    /// </summary>
    public static class ParochosClient
    {
        /// <summary>
        /// Returns true only when the provider answers with status 1. On an HTTP error,
        /// errorMessage carries the response body or the exception message. A success response with
        /// another status returns false and leaves errorMessage null.
        /// </summary>
        public static bool SubmitPayment(string url1, string accessToken, PreloadedPaymentCandidate c, IxviRo.EftPos.SaleResponse saleResponse, out string errorMessage)
        {
            errorMessage = null;

            var payload = new
            {
                branchId = c.ExternalSystemId,
                mark = c.Mark,
                payments = new[]
                {
                    new
                    {
                        typePayment = 7,
                        value = c.Amount,
                        value2 = Convert.ToDecimal(saleResponse.tipAmount) / 100m,
                        transactionId = saleResponse.aadeTransactionId,
                        posSignature = c.ProvidersSignature,
                        terminalId = c.TerminalIdPadded
                    }
                }
            };

            // url1 is concatenated directly, so it must end with a slash, as the account base URL
            // does.
            var request = (HttpWebRequest)WebRequest.Create(url1 + "api/submitPayment");
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            request.Headers.Add("X-Version", "3.0");

            var body = JsonConvert.SerializeObject(payload);
            var bodyBytes = Encoding.UTF8.GetBytes(body);

            using (var stream = request.GetRequestStream())
            {
                stream.Write(bodyBytes, 0, bodyBytes.Length);
            }

            try
            {
                var response = (HttpWebResponse)request.GetResponse();
                var reader = new StreamReader(response.GetResponseStream());
                var responseBody = reader.ReadToEnd();

                // The status field must be present and numeric, or the cast throws. Only
                // WebException is caught here, so that error reaches the caller.
                dynamic result = JsonConvert.DeserializeObject(responseBody);
                return (int)result.status == 1;
            }
            catch (WebException ex)
            {
                var errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse != null)
                {
                    using (var reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        errorMessage = reader.ReadToEnd();
                    }
                }
                else
                {
                    errorMessage = ex.Message;
                }
                return false;
            }
        }
    }
}
