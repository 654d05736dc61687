/*
 * Encodes text as two uppercase hex digits per character and decodes it back. Each character code
 * is shifted by the code of the key character at the same position (cycling through the key) and
 * wrapped modulo 256. The two methods are inverses only for character codes 0–255, because Encrypt
 * drops anything above one byte.
 */
using System;
using System.Text;

namespace IxviRo.Parochos
{
    /// <summary>
    /// Κρυπτογράφηση κειμένων σε δεκαεξαδική μορφή, όπως τα αποθηκεύει το ICG.
    /// </summary>
    public static class IcgCipher
    {
        private const string Key = "NORMALKEY";

        public static string Decrypt(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return string.Empty;
            hex = hex.Trim();
            if (hex.Length % 2 != 0)
                throw new FormatException("Μη έγκυρο κρυπτογραφημένο κείμενο ICG (μονός αριθμός χαρακτήρων).");
            var builder = new StringBuilder(hex.Length / 2);
            for (int i = 0; i < hex.Length / 2; i++)
            {
                var code = Convert.ToInt32(hex.Substring(i * 2, 2), 16);
                // Convert.ToInt32 throws FormatException on a non-hex pair. Adding 256 keeps the
                // value non-negative before the modulo. For example, "8F" at position 0 is 143;
                // 143 minus 78 ('N') plus 256 is 321, and 321 mod 256 is 65, which gives 'A'.
                builder.Append((char)((code - Key[i % Key.Length] + 256) % 256));
            }
            return builder.ToString();
        }

        public static string Encrypt(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return string.Empty;
            var builder = new StringBuilder(plain.Length * 2);
            for (int i = 0; i < plain.Length; i++)
            {
                // 'A' (65) at position 0 plus 'N' (78) gives 143, written as "8F".
                builder.Append(((plain[i] + Key[i % Key.Length]) % 256).ToString("X2"));
            }
            return builder.ToString();
        }
    }
}
