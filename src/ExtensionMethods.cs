using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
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
        /// Reads a file the POS may still be writing: the watcher reports it as soon as it is
        /// created, so a read that fails or finds nothing is retried for a few seconds.
        /// </summary>
        public static T ReadWhileWritten<T>(this string fileName, Func<string, T> read) where T : class
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    var result = read(fileName);
                    if (result != null || attempt >= 20)
                    {
                        return result;
                    }
                }
                catch (Exception ex) when ((ex is IOException || ex is XmlException || ex is JsonException) && attempt < 20)
                {
                }
                Thread.Sleep(250);
            }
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
