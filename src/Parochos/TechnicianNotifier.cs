/*
 * Sends technicians at most one digest email per calendar day, covering the records the store
 * returns as unnotified and needing manual work. NotifyIfNeeded first checks the settings and the
 * last-sent timestamp kept as store metadata. It then loads the fresh records and builds a subject
 * plus HTML and plain-text bodies from them. It posts these as JSON to the SendGrid v3 mail
 * endpoint, and only after Send returns does it mark the records and write the timestamp. Category
 * turns error text into a heading, and both bodies use it to group their rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxviRo.Parochos
{
    /// <summary>
    /// Στέλνει ΕΝΑ email ανά ημέρα το πολύ, μόνο όταν υπάρχουν νέα παραστατικά
    /// που απαιτούν ανθρώπινη παρέμβαση.
    ///
    /// Λειτουργίες:
    ///   • Daily digest - ομαδοποιημένο ανά κατηγορία λάθους, μετρητές και
    ///                    λίστα νέων.
    ///   • Χωρίς επανάληψη - κάθε παραστατικό σημειώνεται ως ειδοποιημένο.
    /// </summary>
    public class TechnicianNotifier
    {
        /// <summary>
        /// Metadata key that holds the local time of the last successful email, in round-trip ("o")
        /// format; NotifyIfNeeded reads it to enforce the once-per-day limit.
        /// </summary>
        private const string LastEmailMeta = "LAST_TECHNICIAN_EMAIL";

        private readonly TransmissionStateStore _store;
        /// <summary>
        /// Both delegates are invoked on each NotifyIfNeeded call rather than once here, so each
        /// call uses whatever they return at that moment.
        /// </summary>
        private readonly Func<IcgGreciaConfig> _config;
        private readonly Func<NotificationSettings> _settings;

        public TechnicianNotifier(TransmissionStateStore store, Func<IcgGreciaConfig> config, Func<NotificationSettings> settings)
        {
            _store = store;
            _config = config;
            _settings = settings;
        }

        /// <summary>
        /// Καλείται μετά από κάθε ολοκληρωμένο κύκλο διαβίβασης.
        /// Είναι ασφαλές να καλείται συχνά: όταν δεν υπάρχει νέο επείγον,
        /// δεν αγγίζει δίκτυο.
        /// </summary>
        public void NotifyIfNeeded()
        {
            // Settings are checked before the store is touched: if they are null or lack the API
            // key, sender or recipients, the call returns without doing anything.
            NotificationSettings settings = _settings();
            if (settings == null || !settings.IsComplete)
                return;

            // Only the date part is compared. A send at 23:50 yesterday lets today's call
            // continue, while one earlier today stops it. A missing or unparsable value gives null
            // and is treated as never sent.
            DateTime? last = ParseDate(_store.GetMeta(LastEmailMeta));
            if (last.HasValue && last.Value.Date >= DateTime.Today)
                return;

            // An empty list returns before config is read or any network call is made.
            List<TransmissionRecord> fresh = _store.GetUnnotifiedManual();
            if (fresh.Count == 0)
                return;

            IcgGreciaConfig config = _config();
            // Counts every open manual record, including ones already reported, so it can exceed
            // fresh.Count and appears as a separate figure in both bodies.
            int totalOpen = _store.CountOpenManual();
            // Picks Greek singular or plural endings. For a count of 1 the subject reads
            // "παραστατικό χρειάζεται"; for 3 it reads "[Name - ΑΦΜ n] 3 παραστατικά χρειάζονται
            // προσοχή".
            string subject = string.Format(
                "[{0}] {1} παραστατικ{2} χρειάζ{3} προσοχή",
                Customer(config), fresh.Count,
                fresh.Count == 1 ? "ό" : "ά",
                fresh.Count == 1 ? "εται" : "ονται");

            // Send throws on any failure, which skips the marking and timestamp below. The same
            // records therefore stay unnotified and are sent again on the next call.
            Send(settings, subject, BuildHtml(config, fresh, totalOpen),
                 BuildText(config, fresh, totalOpen));

            // One timestamp is taken and used for both the record marks and the metadata, so the
            // two agree.
            DateTime notifiedAt = DateTime.Now;
            _store.MarkNotified(fresh, notifiedAt);
            _store.SetMeta(LastEmailMeta, notifiedAt.ToString("o", CultureInfo.InvariantCulture));
            Logger.Info("Parochos: στάλθηκε email στους τεχνικούς για " + fresh.Count + " παραστατικά.");
        }

        // --- Αποστολή (SendGrid v3) ------------------------------------

        private static void Send(NotificationSettings settings, string subject, string html, string text)
        {
            // Builds a single personalization that addresses every recipient. Recipients is split
            // on ';' and ',', empty entries are dropped and each address is trimmed, so "a@x;
            // b@y," yields two addresses. Both a plain-text and an HTML part are included.
            JObject payload = new JObject
            {
                ["personalizations"] = new JArray(new JObject
                {
                    ["to"] = new JArray(settings.Recipients.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(r => new JObject { ["email"] = r.Trim() }))
                }),
                ["from"] = new JObject { ["email"] = settings.From, ["name"] = settings.FromName },
                ["subject"] = subject,
                ["content"] = new JArray(
                    new JObject { ["type"] = "text/plain", ["value"] = text },
                    new JObject { ["type"] = "text/html", ["value"] = html })
            };

            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(settings.SendGridUrl);
            http.Method = "POST";
            http.ContentType = "application/json";
            // The 30-second limit covers both opening the request stream and waiting for the
            // response.
            http.Timeout = 30000;
            // The key is trimmed so stray whitespace from the settings file does not end up in the
            // bearer header.
            http.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + settings.SendGridApiKey.Trim());
            byte[] body = Encoding.UTF8.GetBytes(payload.ToString(Formatting.None));
            // The body is written outside the try below, so a failure while connecting surfaces as
            // a WebException without the wrapping message.
            using (Stream stream = http.GetRequestStream())
                stream.Write(body, 0, body.Length);

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
                {
                    // Any status of 300 or more that arrives as a normal response is also turned
                    // into an exception, so only 2xx counts as sent.
                    if ((int)response.StatusCode >= 300)
                        throw new InvalidOperationException("SendGrid: HTTP " + (int)response.StatusCode);
                }
            }
            catch (WebException ex)
            {
                // If the failure carries a response, its body replaces the exception message, so
                // the provider's error text ends up in the thrown message.
                string detail = ex.Message;
                if (ex.Response != null)
                {
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                        detail = reader.ReadToEnd();
                }
                throw new InvalidOperationException("Αποτυχία αποστολής email: " + detail, ex);
            }
        }

        // --- Κατηγοριοποίηση λαθών -------------------------------------

        public static string Category(string error)
        {
            // Null becomes empty and falls through to the generic provider/authority heading.
            // Checks run in order and the first match wins, so text containing both "ΦΠΑ" and
            // "υπάρχει" is grouped under amounts/VAT. The leading check applies only to text that
            // starts with "Αρνητικό σύνολο".
            string e = error ?? string.Empty;
            if (e.StartsWith("Αρνητικό σύνολο"))
                return "Επιστροφή σε σειρά απόδειξης (έπρεπε να είναι πιστωτικό)";
            if (e.Contains("πληρωμή κάρτας") || e.Contains("πληρωμής κάρτας") || e.Contains("ΥΠΑΗΕΣ") || e.Contains("όριο μετρητών"))
                return "Πληρωμή κάρτας χωρίς ολοκληρωμένη πληρωμή στον πάροχο";
            if (e.Contains("ημιτελές"))
                return "Ημιτελές παραστατικό στη βάση";
            if (e.Contains("τραπέζι") || e.Contains("σημείο εξυπηρέτησης") || e.Contains("δελτία παραγγελίας"))
                return "Τραπέζι / δελτία παραγγελίας";
            if (e.Contains("ΦΠΑ") || e.Contains("άθροισμα") || e.Contains("σύνολα"))
                return "Ποσά / ΦΠΑ";
            if (e.Contains("υπάρχει") || e.Contains("Υπάρχει"))
                return "Υπάρχει ήδη στον πάροχο με άλλο αναγνωριστικό";
            return "Σφάλμα παρόχου / ΑΑΔΕ";
        }

        // --- Κείμενο --------------------------------------------------

        private static string Customer(IcgGreciaConfig config)
        {
            // A blank issuer name is replaced by "Πελάτης", and the VAT number is appended as
            // stored. This string is the bracketed prefix of the subject and the second line of
            // the text body.
            return (string.IsNullOrWhiteSpace(config.IssuerName) ? "Πελάτης" : config.IssuerName)
                   + " - ΑΦΜ " + config.IssuerVatNumber;
        }

        /// <summary>
        /// Builds a table-based layout with inline styles only, with a header, three summary cells,
        /// one table per error category and a footer. Record and config text is passed through H
        /// before it is inserted.
        /// </summary>
        public static string BuildHtml(IcgGreciaConfig config, List<TransmissionRecord> records, int totalOpen)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html lang=\"el\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"></head>");
            sb.Append("<body style=\"margin:0;padding:0;background:#f3f4f6;font-family:Segoe UI,Arial,sans-serif;color:#1f2937;\">");
            sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"background:#f3f4f6;padding:24px 12px;\"><tr><td align=\"center\">");
            sb.Append("<table role=\"presentation\" width=\"680\" cellpadding=\"0\" cellspacing=\"0\" style=\"max-width:680px;width:100%;background:#ffffff;border-radius:10px;overflow:hidden;border:1px solid #e5e7eb;\">");

            // Επικεφαλίδα
            sb.Append("<tr><td style=\"background:#b45309;padding:20px 24px;color:#ffffff;\">");
            sb.Append("<div style=\"font-size:13px;opacity:.9;letter-spacing:.3px;\">ΔΙΑΒΙΒΑΣΗ ΠΑΡΑΣΤΑΤΙΚΩΝ · ΧΡΕΙΑΖΕΤΑΙ ΠΑΡΕΜΒΑΣΗ</div>");
            sb.AppendFormat("<div style=\"font-size:22px;font-weight:600;margin-top:6px;\">{0}</div>", H(string.IsNullOrWhiteSpace(config.IssuerName) ? "Πελάτης" : config.IssuerName));
            sb.AppendFormat("<div style=\"font-size:14px;margin-top:4px;opacity:.95;\">ΑΦΜ {0} · Υποκατάστημα {1}{2}</div>",
                H(config.IssuerVatNumber), config.Branch, string.IsNullOrWhiteSpace(config.IssuerCity) ? string.Empty : " · " + H(config.IssuerStreet + " " + config.IssuerStreetNumber + ", " + config.IssuerCity));
            sb.Append("</td></tr>");

            // Περιγραφή
            sb.Append("<tr><td style=\"padding:20px 24px 8px 24px;\">");
            sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\"><tr>");
            SummaryCell(sb, records.Count.ToString(CultureInfo.InvariantCulture), "νέα παραστατικά");
            SummaryCell(sb, totalOpen.ToString(CultureInfo.InvariantCulture), "ανοιχτά συνολικά");
            // Sums absolute values so that negative totals add to the figure rather than cancel
            // it: totals of 50 and -20 show as "70,00 €".
            SummaryCell(sb, Money(records.Sum(r => Math.Abs(r.Total))) + " €", "αξία νέων");
            sb.Append("</tr></table>");
            sb.AppendFormat("<p style=\"font-size:14px;line-height:1.5;margin:16px 0 0 0;color:#374151;\">Τα παρακάτω παραστατικά δεν μπορούν να διαβιβαστούν αυτόματα στον πάροχο. Ανοίξτε το EftPosCon στο τερματικό <b>{0}</b> → <b>Διαβιβάσεις</b> → καρτέλα <b>Χρειάζονται παρέμβαση</b>, διορθώστε την αιτία και πατήστε <b>Αποστολή τώρα</b>.</p>", H(TransmissionStateStore.TerminalName));
            sb.Append("</td></tr>");

            // Ομαδοποίηση ανά αιτία
            foreach (IGrouping<string, TransmissionRecord> group in records.GroupBy(r => Category(r.LastError)).OrderByDescending(g => g.Count()))
            {
                sb.Append("<tr><td style=\"padding:16px 24px 0 24px;\">");
                sb.AppendFormat("<div style=\"font-size:15px;font-weight:600;color:#92400e;border-left:4px solid #d97706;padding-left:10px;\">{0} <span style=\"color:#6b7280;font-weight:400;\">({1})</span></div>", H(group.Key), group.Count());
                sb.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"margin-top:8px;border-collapse:collapse;font-size:13px;\">");
                sb.Append("<tr style=\"background:#f9fafb;color:#6b7280;text-align:left;\">");
                sb.Append("<th style=\"padding:8px;border-bottom:1px solid #e5e7eb;font-weight:600;\">Παραστατικό</th>");
                sb.Append("<th style=\"padding:8px;border-bottom:1px solid #e5e7eb;font-weight:600;\">Έκδοση</th>");
                sb.Append("<th style=\"padding:8px;border-bottom:1px solid #e5e7eb;font-weight:600;text-align:right;\">Ποσό</th>");
                sb.Append("<th style=\"padding:8px;border-bottom:1px solid #e5e7eb;font-weight:600;\">Αιτία</th></tr>");
                // Within a category, rows run from the oldest to the newest issue date.
                foreach (TransmissionRecord r in group.OrderBy(x => x.IssueDate))
                {
                    sb.Append("<tr style=\"vertical-align:top;\">");
                    sb.AppendFormat("<td style=\"padding:8px;border-bottom:1px solid #f3f4f6;white-space:nowrap;font-weight:600;\">{0}/{1}</td>", H(r.Serie), r.Numero);
                    sb.AppendFormat("<td style=\"padding:8px;border-bottom:1px solid #f3f4f6;white-space:nowrap;\">{0:dd/MM/yyyy HH:mm}</td>", r.IssueDate);
                    sb.AppendFormat("<td style=\"padding:8px;border-bottom:1px solid #f3f4f6;white-space:nowrap;text-align:right;\">{0} €</td>", Money(r.Total));
                    // Only the first line of the stored error is shown, via FirstLine.
                    sb.AppendFormat("<td style=\"padding:8px;border-bottom:1px solid #f3f4f6;color:#374151;\">{0}</td>", H(FirstLine(r.LastError)));
                    sb.Append("</tr>");
                }
                sb.Append("</table></td></tr>");
            }

            // Υποσέλιδο
            sb.Append("<tr><td style=\"padding:24px;font-size:12px;color:#9ca3af;line-height:1.5;\">");
            // The footer identifies the database, the terminal, the running assembly's version and
            // the time the body was built.
            sb.AppendFormat("Βάση: {0} · Τερματικό: {1} · EftPosCon {2} · {3:dd/MM/yyyy HH:mm}<br>",
                H(config.DbServer + "/" + config.DbName), H(TransmissionStateStore.TerminalName),
                Assembly.GetExecutingAssembly().GetName().Version, DateTime.Now);
            sb.Append("Κάθε παραστατικό αναφέρεται μία φορά. Όσα παραμένουν ανοιχτά φαίνονται πάντα στην οθόνη «Διαβιβάσεις» του EftPosCon.");
            sb.Append("</td></tr>");
            sb.Append("</table></td></tr></table></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Plain-text part of the same email: the same categories and row fields as the HTML,
        /// without the summed value or the footer.
        /// </summary>
        public static string BuildText(IcgGreciaConfig config, List<TransmissionRecord> records, int totalOpen)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ΔΙΑΒΙΒΑΣΗ ΠΑΡΑΣΤΑΤΙΚΩΝ - ΧΡΕΙΑΖΕΤΑΙ ΠΑΡΕΜΒΑΣΗ");
            sb.AppendLine(Customer(config) + " - Υποκατάστημα " + config.Branch);
            // Record and open counts are formatted with the current culture here, unlike the
            // invariant formatting used in the HTML summary cells.
            sb.AppendLine(string.Format("Νέα: {0} - Ανοιχτά συνολικά: {1} - Τερματικό: {2}", records.Count, totalOpen, TransmissionStateStore.TerminalName));
            sb.AppendLine();
            foreach (IGrouping<string, TransmissionRecord> group in records.GroupBy(r => Category(r.LastError)))
            {
                sb.AppendLine(group.Key + " (" + group.Count() + ")");
                foreach (TransmissionRecord r in group.OrderBy(x => x.IssueDate))
                    sb.AppendLine(string.Format("  {0}/{1}  {2:dd/MM/yyyy HH:mm}  {3} €  {4}", r.Serie, r.Numero, r.IssueDate, Money(r.Total), FirstLine(r.LastError)));
                sb.AppendLine();
            }
            sb.AppendLine("EftPosCon -> Διαβιβάσεις -> Χρειάζονται παρέμβαση -> διόρθωση -> Αποστολή τώρα.");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one of the three summary boxes; the 33% width assumes exactly three calls per
        /// row.
        /// </summary>
        private static void SummaryCell(StringBuilder sb, string value, string label)
        {
            sb.Append("<td width=\"33%\" style=\"padding:0 4px;\"><div style=\"background:#fffbeb;border:1px solid #fde68a;border-radius:8px;padding:12px;text-align:center;\">");
            sb.AppendFormat("<div style=\"font-size:22px;font-weight:700;color:#92400e;\">{0}</div><div style=\"font-size:12px;color:#6b7280;margin-top:2px;\">{1}</div>", H(value), H(label));
            sb.Append("</div></td>");
        }

        private static string Money(decimal value)
        {
            // The el-GR culture groups thousands with '.' and uses ',' for decimals, so 1234.5
            // becomes "1.234,50".
            return value.ToString("#,0.00", CultureInfo.GetCultureInfo("el-GR"));
        }

        private static string H(string value)
        {
            // Null is encoded as an empty string, so callers can pass nullable record and config
            // fields directly.
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }

        private static string FirstLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;
            // Cuts at the first CR or LF, so "Line1\r\nLine2" becomes "Line1"; blank or null input
            // returns empty.
            int i = text.IndexOfAny(new[] { '\r', '\n' });
            return i >= 0 ? text.Substring(0, i) : text;
        }

        private static DateTime? ParseDate(string value)
        {
            DateTime result;
            // RoundtripKind keeps the Kind written by the "o" format. Null or malformed input
            // makes TryParse fail and returns null.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result) ? result : (DateTime?)null;
        }
    }
}
