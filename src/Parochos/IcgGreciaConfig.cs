using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace IxviRo.Parochos
{
    /// <summary>
    /// Οι ρυθμίσεις του FrontRest για τη σύνδεση με τον πάροχο: βάση, λογαριασμός παρόχου, στοιχεία
    /// εκδότη και αντιστοιχίσεις σειρών/τρόπων πληρωμής. Διαβάζονται από το αρχείο
    /// <see cref="FileName"/> στον φάκελο του FrontRest (Settings.FrontRestFolder), όπου ο κωδικός
    /// και το κλειδί συνδρομής είναι κρυπτογραφημένα όπως τα αποθηκεύει το ICG (<see cref="IcgCipher"/>).
    /// </summary>
    public class IcgGreciaConfig
    {
        public const string FileName = "IcgGrecia.json";

        public string DbServer { get; set; }
        public string DbName { get; set; }
        public string DbUser { get; set; }

        public string ApiUser { get; set; }
        public string ApiPassword { get; set; }
        public string SubscriptionKey { get; set; }
        public string AccountUrl { get; set; } = "https://account.parochos.gr/";

        public int Branch { get; set; }
        public string IssuerVatNumber { get; set; }
        public string IssuerName { get; set; }
        public string IssuerStreet { get; set; }
        public string IssuerStreetNumber { get; set; }
        public string IssuerPostalCode { get; set; }
        public string IssuerCity { get; set; }

        public List<IcgSeriesMapping> Series { get; set; } = new List<IcgSeriesMapping>();
        public List<IcgPaymentMapping> Payments { get; set; } = new List<IcgPaymentMapping>();

        public bool HasCredentials
        {
            get
            {
                return !string.IsNullOrWhiteSpace(ApiUser) && !string.IsNullOrWhiteSpace(ApiPassword)
                    && !string.IsNullOrWhiteSpace(SubscriptionKey);
            }
        }

        public IcgSeriesMapping GetSeries(string serie)
        {
            return Series.FirstOrDefault(s => string.Equals((s.Serie ?? string.Empty).Trim(), (serie ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public IcgPaymentMapping GetPayment(int codFormaPago)
        {
            return Payments.FirstOrDefault(p => p.CodFormaPago == codFormaPago);
        }

        /// <summary>
        /// Χωρίς αρχείο επιστρέφει κενές ρυθμίσεις (HasCredentials false)· αρχείο που δεν διαβάζεται
        /// δίνει εξαίρεση.
        /// </summary>
        public static IcgGreciaConfig Load()
        {
            var path = Path.Combine(Settings.Load().FrontRestFolder ?? string.Empty, FileName);
            if (!File.Exists(path)) return new IcgGreciaConfig();
            var config = JsonConvert.DeserializeObject<IcgGreciaConfig>(File.ReadAllText(path)) ?? new IcgGreciaConfig();
            config.ApiPassword = IcgCipher.Decrypt(config.ApiPassword);
            config.SubscriptionKey = IcgCipher.Decrypt(config.SubscriptionKey);
            return config;
        }
    }
}
