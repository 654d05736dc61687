/*
 * Holds the per-document transmission state that TransmissionStateStore maps to and from its
 * table, plus the per-terminal status row. A record is identified by four fields, Fo, Serie,
 * Numero and N. Key rebuilds a DocumentKey from them and is left out of JSON. KeyOf flattens a key
 * into one string. Clone gives a copy whose lists can change without touching the original.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxviRo.Parochos
{
    /// <summary>Η κατάσταση διαβίβασης ενός παραστατικού.</summary>
    public class TransmissionRecord
    {
        public string Serie { get; set; }
        public int Numero { get; set; }
        public short Fo { get; set; }
        public string N { get; set; }
        public DateTime IssueDate { get; set; }
        public decimal Total { get; set; }
        public string ExternalSystemId { get; set; }
        public TransmissionStatus Status { get; set; }
        public int Attempts { get; set; }
        public DateTime? LastAttempt { get; set; }
        public DateTime? NextAttempt { get; set; }
        public string LastError { get; set; }
        public string LastRequest { get; set; }
        public string LastResponse { get; set; }
        public string Mark { get; set; }
        public bool AsTakeAway { get; set; }
        public bool ForceSend { get; set; }
        public bool Excluded { get; set; }
        public DateTime? Notified { get; set; }
        public string Terminal { get; set; }
        public DateTime UpdatedAt { get; set; }

        [JsonIgnore]
        public DocumentKey Key
        {
            // A new DocumentKey is built on every get, so changing Fo, Serie, Numero or N changes
            // which row the store targets.
            get { return new DocumentKey(Fo, Serie, Numero, N); }
        }

        public static string KeyOf(DocumentKey key)
        {
            // Joins the four parts with '|'. For example, Fo 1, Serie "A", Numero 42 and N "X"
            // give "1|A|42|X".
            return key.Fo.ToString() + "|" + key.Serie + "|" + key.Numero.ToString() + "|" + key.N;
        }

        public TransmissionRecord Clone()
        {
            // MemberwiseClone shares the list instances, so both lists are replaced with copies.
            // Without this, a change made after cloning would also show up in the "before" copy
            // that the store compares against.
            var copy = (TransmissionRecord)MemberwiseClone();
            copy.RecentSends = new List<DateTime>(RecentSends);
            copy.Notes = new List<string>(Notes);
            return copy;
        }

        /// <summary>
        /// Starts non-null so Clone and the store's JSON serialization never receive a null list.
        /// </summary>
        public List<DateTime> RecentSends { get; set; } = new List<DateTime>();
        public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>Η κατάσταση λειτουργίας του μηχανισμού σε έναν τερματικό.</summary>
    public class TransmitterStatus
    {
        public string Terminal { get; set; }
        public string StatusText { get; set; }
        public DateTime? LastCycle { get; set; }
        public DateTime? StartDate { get; set; }
        public bool IsActive { get; set; }
        public bool DryRun { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
