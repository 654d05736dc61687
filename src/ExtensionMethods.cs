using System.Globalization;
using Newtonsoft.Json;

namespace IxviRo
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Two decimals with a dot, whatever the machine's culture: 1234.5 gives "1234.50".
        /// </summary>
        public static string ToStringWithDot(this decimal value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads an amount written with a dot for decimals, whatever the machine's culture.
        /// </summary>
        public static decimal ToDecimalWithDot(this string value)
        {
            return decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The reply the TCP server sends back to its client.
        /// </summary>
        public static string Serialize(this TransactionResponce response)
        {
            return JsonConvert.SerializeObject(response);
        }
    }
}
