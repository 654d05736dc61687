using System;
using System.IO;
using Newtonsoft.Json;

namespace IxviRo.Parochos
{
    /// <summary>
    /// Ρυθμίσεις αυτόματων ειδοποιήσεων προς τους τεχνικούς.
    ///
    /// Μία ειδοποίηση την ημέρα, ΜΟΝΟ όταν υπάρχουν νέα παραστατικά που
    /// χρειάζονται ανθρώπινη παρέμβαση.
    /// </summary>
    public class NotificationSettings
    {
        public string SendGridApiKey { get; set; }
        /// <summary>
        /// Split on both ';' and ',' when sending; empty entries are dropped, so a trailing
        /// separator adds no recipient.
        /// </summary>
        public string Recipients { get; set; }    // διαχωρισμένα με κόμμα ή ερωτηματικό
        public string From { get; set; } = "noreply@mailer.example";
        public string FromName { get; set; } = "Selvatro EftPosCon";
        /// <summary>The mail API's send address; the file may point it elsewhere.</summary>
        public string SendGridUrl { get; set; } = "https://api.sendgrid.com/v3/mail/send";

        public bool IsComplete
        {
            get
            {
                return !string.IsNullOrWhiteSpace(SendGridApiKey)
                    && !string.IsNullOrWhiteSpace(From)
                    && !string.IsNullOrWhiteSpace(Recipients);
            }
        }

        /// <summary>
        /// A missing file, an empty or "null" JSON file, or any read or parse error all give
        /// default settings, whose key and recipients are empty, so IsComplete is false and no
        /// e-mail is sent.
        /// </summary>
        public static NotificationSettings Load(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return new NotificationSettings();
                return JsonConvert.DeserializeObject<NotificationSettings>(File.ReadAllText(path)) ?? new NotificationSettings();
            }
            catch (Exception ex)
            {
                // The error is only logged; loading never throws to the caller.
                Logger.Error(ex);
                return new NotificationSettings();
            }
        }
    }
}
