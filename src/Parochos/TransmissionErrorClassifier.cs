using System;

namespace IxviRo.Parochos
{
    /// <summary>
    /// Ταξινόμηση σφάλματος: επαναδοκιμή ή ανθρώπινη παρέμβαση.
    ///
    /// Ο πάροχος επιστρέφει αποτέλεσμα της απόφασής του: μερικά σφάλματα
    /// επιδέχονται επαναδοκιμή, άλλα όχι (π.χ. παραστατικό που υπάρχει ήδη).
    /// </summary>
    public static class TransmissionErrorClassifier
    {
        public static TransmissionErrorKind Classify(string errorCode, string errorCategory, string errorMessage)
        {
            // Lower-casing is culture-invariant; the phrases are checked both with and without
            // Greek accents because the provider is not consistent.
            string message = (errorMessage ?? string.Empty).ToLowerInvariant();
            string code = (errorCode ?? string.Empty).Trim();
            string category = (errorCategory ?? string.Empty).Trim().ToUpperInvariant();

            // Rate limiting is checked first, so a rate-limit message that also mentions another
            // cause is still retried later.
            if (Contains(message, "όριο αποτυχημένων", "οριο αποτυχημενων"))
                return TransmissionErrorKind.RateLimited;

            // A duplicate is not retryable, since sending again gets the same answer; it needs a
            // person to match the existing provider record.
            if (Contains(message, "υπάρχει ήδη", "υπαρχει ηδη", "already exists", "already submitted")
                || code == "00010022")
                return TransmissionErrorKind.AlreadyExists;

            if (Contains(message, "σημείο εξυπηρέτησης", "σημειο εξυπηρετησης", "δελτίο παραγγελίας", "δελτιο παραγγελιας", "point of service"))
                return TransmissionErrorKind.PointOfService;

            // These provider codes are treated as technical and retryable whatever the message
            // text says.
            if (code == "00010030" || code == "00010040" || code == "00010037" || code == "00010003")
                return TransmissionErrorKind.Technical;

            // Κατηγορίες TTA/TED: τεχνικά σφάλματα αποστολής, επιδέχονται επαναδοκιμή.
            if (category == "TTA" || category == "TED")
                return TransmissionErrorKind.Technical;

            // Τεχνικά σφάλματα ακόμα και μέσα σε επιχειρησιακή απάντηση (π.χ. Bad Gateway,
            // timeout): πρόβλημα του παρόχου, όχι του πελάτη.
            if (Contains(message, "transmission failure", "απώλεια διασύνδεσης", "απωλεια διασυνδεσης", "badgateway", "bad gateway",
                "δεν είναι διαθέσιμη", "δεν ειναι διαθεσιμη", "timeout", "service unavailable"))
                return TransmissionErrorKind.Technical;

            // Anything not recognized is treated as a business error and waits for a person, not
            // retried forever.
            return TransmissionErrorKind.Business;
        }

        /// <summary>
        /// Αντιστοίχιση για Estado_2: τεχνικό / όριο -> 1 (επαναδοκιμή),
        /// όλα τα υπόλοιπα -> 2 (παρέμβαση στο EftPosCon).
        /// </summary>
        public static int ToEstado2(TransmissionErrorKind kind)
        {
            // Only technical and rate-limited errors return 1, for retry; AlreadyExists,
            // PointOfService and Business all return 2, for a person in EftPosCon.
            return kind == TransmissionErrorKind.Technical || kind == TransmissionErrorKind.RateLimited ? 1 : 2;
        }

        private static bool Contains(string text, params string[] values)
        {
            foreach (string value in values)
            {
                if (text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }
    }
}
