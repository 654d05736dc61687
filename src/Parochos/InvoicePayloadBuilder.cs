/*
 * Turns a stored sales document and the payment provider's completed card payments into a JSON
 * invoice request, collecting errors and notes in a result object instead of throwing. Build
 * checks the series mapping, sign and issue date, builds the invoice lines and the payment
 * methods, assembles header, issuer and summary, then cross-checks line and payment sums against
 * the document total; once any error is recorded the request is not set. Line amounts are spread
 * so that each VAT-rate group matches the stored per-rate totals, through AllocateAround and
 * Allocate. Within one build, a used set keeps any provider payment from being matched twice, and
 * negative cash lines are offset against other non-card methods. Money is rounded to two decimals,
 * away from zero, before it is compared or emitted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IxviRo.Parochos
{
    /// <summary>
    /// Μετατρέπει παραστατικό FrontRest και πληρωμές παρόχου σε JSON αίτημα ICG.
    /// Δεν εκτελεί καμία κλήση.
    /// </summary>
    public class InvoicePayloadBuilder
    {
        // myDATA paymentMethodType.
        public const int AadeCash = 3;
        /// <summary>
        /// The POS type and the type after it are the two treated as card payments: a payment
        /// mapped to either needs a matched provider payment before it is sent as a card method.
        /// </summary>
        public const int AadePos = 7;
        public const int AadeIris = 8;

        /// <summary>
        /// Used for the issue date and for amounts in messages, so output does not depend on the
        /// machine's culture.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Supplies the series mapping, the payment-method mapping and the issuer data used
        /// throughout a build.
        /// </summary>
        private readonly IcgGreciaConfig _config;

        public InvoicePayloadBuilder(IcgGreciaConfig config)
        {
            this._config = config;
        }

        /// <summary>
        /// Request is assigned only at the very end, so a caller can treat a non-empty Errors list
        /// as meaning no request was produced; Notes only record adjustments that were made
        /// silently.
        /// </summary>
        public InvoiceBuildResult Build(
            FrontRestDocument document,
            string externalSystemId,
            IList<ParochosPayment> providerPayments,
            InvoiceBuildOptions options)
        {
            InvoiceBuildResult result = new InvoiceBuildResult();
            // Null payment lists and options become empty defaults, so the later code reads them
            // without null checks.
            providerPayments = providerPayments ?? new List<ParochosPayment>();
            options = options ?? new InvoiceBuildOptions();

            IcgSeriesMapping series = this._config.GetSeries(document.Key.Serie);
            if (series == null || !series.IsMapped)
            {
                result.Errors.Add("Η σειρά " + document.Key.Serie + " δεν έχει αντιστοίχιση τύπου παραστατικού στις ρυθμίσεις του FrontRest.");
                return result;
            }

            // Only a series whose type is exactly "11.4" is handled as a credit note; a zero total
            // passes both sign checks below.
            bool creditNote = series.InvoiceType == "11.4";
            if (!creditNote && document.TotalNeto < 0m)
            {
                result.Errors.Add(
                    "Αρνητικό σύνολο (" + FormatMoney(document.TotalNeto) + ") σε σειρά τύπου " + series.InvoiceType +
                    ". Πρόκειται για επιστροφή που έπρεπε να εκδοθεί ως πιστωτικό.");
                return result;
            }
            if (creditNote && document.TotalNeto > 0m)
            {
                result.Errors.Add("Θετικό σύνολο (" + FormatMoney(document.TotalNeto) + ") σε σειρά πιστωτικού (11.4).");
                return result;
            }
            // DateTime.MinValue stands for a missing issue date, so the request never carries a
            // default date.
            if (document.IssueDate == DateTime.MinValue)
            {
                result.Errors.Add("Το παραστατικό δεν έχει ημερομηνία έκδοσης (FECHAREAL).");
                return result;
            }

            // Για πιστωτικό αντιστρέφεται το πρόσημο όλων των ποσών.
            int sign = creditNote ? -1 : 1;
            // For a credit note the stored total is negative and the sign flips it: a TotalNeto of
            // -12.40 gives a totalValue of 12.40, and lines and payments are flipped the same way.
            decimal totalValue = Round(document.TotalNeto * sign);

            // Lines and payments are both built before errors are checked, so problems in either
            // part are reported together in one pass.
            JArray details = this.BuildDetails(document, series, sign, result);
            JArray payments = this.BuildPayments(document, sign, totalValue, providerPayments, options, result);
            if (result.Errors.Count > 0)
            {
                return result;
            }

            JObject header = new JObject
            {
                ["series"] = document.Key.Serie,
                ["aa"] = document.Key.Numero,
                ["issueDate"] = document.IssueDate.ToString("yyyy-MM-dd'T'HH:mm:ss", Invariant),
                ["invoiceType"] = series.InvoiceType,
                ["invoiceTypeUbl"] = creditNote ? "381" : "380",
                ["currency"] = "EUR"
            };

            JObject invoice = new JObject
            {
                ["issuer"] = this.BuildIssuer(),
                ["counterpart"] = new JObject { ["streetNumber"] = "0" },
                ["invoiceHeader"] = header,
                ["invoiceDetails"] = details,
                ["paymentMethods"] = payments
            };

            // Με δελτία παραγγελίας και σημείο εξυπηρέτησης στέλνονται και τα δύο, εκτός αν ζητήθηκε take away.
            bool hasOrders = document.OrderForms.Count > 0 && !string.IsNullOrWhiteSpace(document.PointOfService);
            bool sendPoS = hasOrders && !options.AsTakeAway;
            // A point of service and correlated order forms are sent only when the document has
            // order forms and a non-blank point of service and take away was not requested; in the
            // take-away case a note records what was left out.
            if (sendPoS)
            {
                header["PointOfService"] = document.PointOfService;
                // One correlated entry is produced for each order-form id, each holding just that
                // id.
                invoice["correlatedInvoices"] = new JArray(document.OrderFormIds.Select(id => new JObject { ["externalSystemId"] = id }));
            }
            else if (hasOrders && options.AsTakeAway)
            {
                result.Notes.Add("Στάλθηκε ως take away (χωρίς το σημείο εξυπηρέτησης '" + document.PointOfService + "' και τα δελτία παραγγελίας).");
            }
            invoice["invoiceSummary"] = new JObject { ["totalValue"] = totalValue };
            invoice["delayedProcessCode"] = externalSystemId;

            // The check reads the values already placed in the JSON, so it verifies exactly what
            // will be sent.
            ValidateTotals(details, payments, totalValue, document, sign, result);
            if (result.Errors.Count > 0)
            {
                return result;
            }

            result.Request = new JObject
            {
                // Το externalSystemId και σε ρίζα και μέσα στο source/invoice ως delayedProcessCode.
                ["externalSystemId"] = externalSystemId,
                ["transmissionType"] = 5,
                ["identifier"] = "Parochos",
                ["source"] = new JObject { ["invoice"] = invoice }
            };

            return result;
        }

        /// <summary>
        /// Tax number, branch and country are always present; address fields appear only when the
        /// configured value is not blank.
        /// </summary>
        private JObject BuildIssuer()
        {
            JObject issuer = new JObject
            {
                ["vatNumber"] = this._config.IssuerVatNumber,
                ["branch"] = this._config.Branch,
                ["country"] = "GR"
            };
            AddIfNotEmpty(issuer, "street", this._config.IssuerStreet);
            AddIfNotEmpty(issuer, "streetNumber", this._config.IssuerStreetNumber);
            AddIfNotEmpty(issuer, "postalCode", this._config.IssuerPostalCode);
            AddIfNotEmpty(issuer, "city", this._config.IssuerCity);
            return issuer;
        }

        /// <summary>
        /// Stops at the first error and returns whatever has been built so far; the caller discards
        /// that partial array because an error is now recorded.
        /// </summary>
        private JArray BuildDetails(FrontRestDocument document, IcgSeriesMapping series, int sign, InvoiceBuildResult result)
        {
            JArray details = new JArray();
            // A blank classification category in the series falls back to "category1_1".
            string classificationCategory = string.IsNullOrWhiteSpace(series.ClassificationCategory)
                ? "category1_1"
                : series.ClassificationCategory;

            // Παραλείπονται γραμμές με μηδενική ποσότητα και μηδενικό ποσό.
            List<FrontRestLine> lines = document.Lines
                .Where(l => l.Unidades != 0m || l.Total != 0m).ToList();
            // Empty here means no line survived the filter; a document whose lines all have zero
            // quantity and zero amount counts as having none.
            if (lines.Count == 0)
            {
                result.Errors.Add("Το παραστατικό δεν έχει γραμμές.");
                return details;
            }

            // Καμία γραμμή δεν έχει πρόσημο αντίθετο από το σύνολο του παραστατικού.
            foreach (FrontRestLine line in lines)
            {
                // With sign 1 any negative line total is rejected, with sign -1 any positive one;
                // zero totals pass because Math.Sign gives 0.
                if (Math.Sign(line.Total) == -sign)
                {
                    result.Errors.Add(string.Format("Η γραμμή {0} '{1}' έχει ποσό {2} με αντίθετο πρόσημο από το σύνολο του παραστατικού.",
                        line.NumLinea, line.Descripcion, FormatMoney(line.Total)));
                    return details;
                }
            }

            // Κατανομή των συνόλων ανά ΦΠΑ (TIQUETSTOT) στις γραμμές, ώστε σε κάθε ομάδα το άθροισμα
            // των γραμμών να ισούται με την καθαρή βάση και το ΦΠΑ της βάσης.
            Dictionary<FrontRestLine, Tuple<decimal, decimal>> allocated = new Dictionary<FrontRestLine, Tuple<decimal, decimal>>();
            // Lines are grouped by VAT rate, and each group is matched to every stored VAT total
            // with the same rate, summed, with the document sign applied.
            foreach (IGrouping<decimal, FrontRestLine> group in lines.GroupBy(l => l.Iva))
            {
                decimal rate = group.Key;
                List<FrontRestVatTotal> totals = document.VatTotals.Where(t => t.Iva == rate).ToList();
                if (totals.Count == 0)
                {
                    result.Errors.Add("Δεν βρέθηκαν σύνολα (TIQUETSTOT) για ΦΠΑ " + FormatMoney(rate) + "% (πιθανώς ημιτελές παραστατικό στη βάση).");
                    return details;
                }
                // Example: two stored rows for 24% with bases 8.00 and 5.50 give a netTarget of
                // 13.50.
                decimal netTarget = Round(totals.Sum(t => t.BaseImponible) * sign);
                decimal vatTarget = Round(totals.Sum(t => t.TotIva) * sign);

                List<FrontRestLine> groupLines = group.ToList();
                // Absolute line totals act as weights, so credit-note lines weigh the same as
                // invoice lines; their rounded values are the starting net amounts.
                decimal[] weights = groupLines.Select(l => Math.Abs(l.Total)).ToArray();
                // Πρώτα ο επιμερισμός του καθαρού ποσού ανά γραμμή, μετά επαναλαμβάνεται η ίδια
                // διαδικασία στο ΦΠΑ με βάρη τα καθαρά ποσά.
                decimal[] netAllocated = AllocateAround(weights.Select(Round).ToArray(), netTarget, weights);
                // Example at 24%: net lines of 9.00 and 4.50 give starting VAT 2.16 and 1.08,
                // summing 3.24; if vatTarget is 3.25, the extra 0.01 goes to the line with the
                // larger net, giving 2.17.
                decimal[] vatAllocated = netAllocated == null
                    ? null
                    : AllocateAround(netAllocated.Select(n => Round(n * rate / 100m)).ToArray(), vatTarget, netAllocated);
                if (netAllocated == null || vatAllocated == null)
                {
                    result.Errors.Add("Δεν είναι δυνατή η κατανομή των ποσών ΦΠΑ " + FormatMoney(rate) + "% στις γραμμές (μηδενικές αξίες γραμμών με μη μηδενικό σύνολο).");
                    return details;
                }
                // A discount bigger than a line's own share can push that line below zero, which
                // is rejected instead of sent.
                if (netAllocated.Any(n => n < 0m) || vatAllocated.Any(v => v < 0m))
                {
                    result.Errors.Add("Η κατανομή της έκπτωσης στις γραμμές ΦΠΑ " + FormatMoney(rate) + "% δίνει αρνητικό ποσό γραμμής.");
                    return details;
                }
                for (int i = 0; i < groupLines.Count; i++)
                {
                    // Keyed by the line object itself, so each line later finds its own net and
                    // VAT pair.
                    allocated[groupLines[i]] = Tuple.Create(netAllocated[i], vatAllocated[i]);
                }
            }

            // Σύνολα ΦΠΑ χωρίς καμία αντίστοιχη γραμμή.
            foreach (FrontRestVatTotal total in document.VatTotals)
            {
                // Stored VAT totals that are all zero are ignored; a non-zero total whose rate has
                // no kept line means amounts with nowhere to go.
                if ((total.BaseImponible != 0m || total.TotIva != 0m)
                    && !lines.Any(l => l.Iva == total.Iva))
                {
                    result.Errors.Add("Υπάρχουν σύνολα για ΦΠΑ " + FormatMoney(total.Iva) + "% χωρίς αντίστοιχες γραμμές.");
                    return details;
                }
            }

            // Numbering runs from 1 over the kept lines in document order, so skipped zero lines
            // leave no gaps.
            int lineNumber = 1;
            foreach (FrontRestLine line in lines)
            {
                int vatCategory;
                // Only the rates listed in TryGetVatCategory are accepted; any other rate stops
                // the build.
                if (!TryGetVatCategory(line.Iva, out vatCategory))
                {
                    result.Errors.Add(string.Format("Μη υποστηριζόμενος συντελεστής ΦΠΑ {0}% στη γραμμή '{1}'.",
                        FormatMoney(line.Iva), line.Descripcion));
                    return details;
                }

                // Every kept line has an entry, because each rate group either filled its lines or
                // already returned with an error.
                Tuple<decimal, decimal> alloc = allocated[line];
                decimal netValue = alloc.Item1;
                decimal vatAmount = alloc.Item2;

                // A 0% line may carry only a zero net value; as the message says, a non-zero
                // amount would need an exemption category.
                if (vatCategory == 7 && netValue != 0m)
                {
                    result.Errors.Add(string.Format("Η γραμμή '{0}' έχει ΦΠΑ 0% και απαιτεί κατηγορία εξαίρεσης ΦΠΑ.", line.Descripcion));
                    return details;
                }

                JObject detail = new JObject
                {
                    ["lineNumber"] = lineNumber++,
                    // Η ποσότητα στέλνεται πάντα θετική.
                    ["quantity"] = Math.Abs(line.Unidades),
                    ["entityName"] = line.Descripcion,
                    ["netValue"] = netValue,
                    ["vatCategory"] = vatCategory,
                    ["vatCategoryUbl"] = "S",
                    ["vatAmount"] = vatAmount,
                    ["vatPercent"] = line.Iva,
                    ["measurementUnit"] = 1,
                    ["measurementUnitUbl"] = "H87",
                    ["classificationCategory"] = classificationCategory,
                    ["classificationType"] = series.ClassificationType,
                    ["taxInfo"] = new JObject()
                };

                details.Add(detail);
            }

            return details;
        }

        /// <summary>
        /// Returns the payment methods built so far and stops at the first error; refunds are
        /// gathered in a first pass and offset in a second, then zero-amount methods are dropped.
        /// </summary>
        private JArray BuildPayments(
            FrontRestDocument document,
            int sign,
            decimal totalValue,
            IList<ParochosPayment> providerPayments,
            InvoiceBuildOptions options,
            InvoiceBuildResult result)
        {
            JArray methods = new JArray();
            // Provider payments already assigned in this build, passed to the matcher so one
            // provider payment never covers two document payments.
            HashSet<ParochosPayment> used = new HashSet<ParochosPayment>();
            // Each refund keeps its target payment type and its amount made positive, ready for
            // offsetting.
            List<Tuple<int, decimal>> refunds = new List<Tuple<int, decimal>>();

            if (document.Payments.Count == 0)
            {
                result.Errors.Add("Το παραστατικό δεν έχει πληρωμές (πιθανώς ημιτελές στη βάση).");
                return methods;
            }

            // Example: paid 20.00 with change 5.50 gives an amount of 14.50; for a credit note the
            // same values give -14.50 before the sign flip.
            foreach (FrontRestPayment payment in document.Payments)
            {
                // Ποσό πληρωμής μείον ρέστα, με το πρόσημο του παραστατικού.
                decimal amount = Round((payment.Importe - payment.Cambio) * sign);
                // Payments fully cancelled by their change contribute nothing and are skipped.
                if (amount == 0m)
                {
                    continue;
                }

                IcgPaymentMapping mapping = this._config.GetPayment(payment.CodFormaPago);
                // Card-like depends only on the mapped type; card evidence on the payment itself
                // is checked separately below.
                bool isCardLike = mapping != null &&
                                  (mapping.AadeType == AadePos || mapping.AadeType == AadeIris);

                // After the sign flip, a negative amount is money handed back against the
                // document's direction.
                if (amount < 0m)
                {
                    // Επιστροφή σε χρήμα από σειρά τιμολογίου: αρνητική γραμμή μετρητών.
                    if (payment.HasCardEvidence)
                    {
                        result.Errors.Add(string.Format("Η πληρωμή κάρτας {0} έχει αρνητικό ποσό {1}.", payment.NumLinea, FormatMoney(amount)));
                        return methods;
                    }
                    // A refund goes to cash when the method is unmapped, mapped to type 0 or
                    // card-like; otherwise it keeps its mapped type.
                    int refundType = mapping == null || mapping.AadeType == 0 || isCardLike ? AadeCash : mapping.AadeType;
                    refunds.Add(Tuple.Create(refundType, -amount));
                    continue;
                }

                // Either card evidence or a card-like mapping sends the payment through provider
                // matching.
                if (payment.HasCardEvidence || isCardLike)
                {
                    ParochosPayment providerPayment = MatchProviderPayment(payment, amount, providerPayments, used);
                    if (providerPayment == null)
                    {
                        bool cardSuspected = payment.HasCardEvidence || document.HasCardAttempt;
                        // Without a match, an amount is sent as cash only when no card attempt is
                        // suspected and it does not exceed the configured limit; otherwise the
                        // build stops.
                        if (!cardSuspected && amount <= options.UnknownPaymentAsCashLimit)
                        {
                            result.Notes.Add(string.Format(
                                "Η πληρωμή {0} ({1}) δεν έχει υπογραφή ΥΠΑΗΕΣ ούτε στη βάση ούτε στον πάροχο. Στάλθηκε ως μετρητά.",
                                FormatMoney(amount), mapping?.Description ?? "τρόπος " + payment.CodFormaPago));
                            methods.Add(new JObject { ["type"] = AadeCash, ["amount"] = amount });
                        }
                        else
                        {
                            result.Errors.Add(cardSuspected
                                ? string.Format("Η πληρωμή κάρτας {0} ({1}) έχει αίτημα/υπογραφή πληρωμής στη βάση, αλλά δεν βρέθηκε ολοκληρωμένη πληρωμή στον πάροχο.",
                                    FormatMoney(amount), mapping?.Description ?? "τρόπος " + payment.CodFormaPago)
                                : string.Format("Δεν βρέθηκε πληρωμή κάρτας στον πάροχο για την πληρωμή {0} ({1}) και το ποσό υπερβαίνει το όριο μετρητών.",
                                    FormatMoney(amount), mapping?.Description ?? "τρόπος " + payment.CodFormaPago));
                            return methods;
                        }
                        continue;
                    }

                    // Recorded before the next payment is matched, so later payments cannot claim
                    // the same provider record.
                    used.Add(providerPayment);
                    // The type comes from the payment's own IsIris flag, not from the mapping; a
                    // missing tip is sent as 0.
                    methods.Add(new JObject
                    {
                        ["type"] = payment.IsIris ? AadeIris : AadePos,
                        ["amount"] = amount,
                        ["signature"] = providerPayment.Signature,
                        ["transactionId"] = providerPayment.TransactionId,
                        ["tipAmount"] = Round(providerPayment.TipAmount.GetValueOrDefault())
                    });
                    continue;
                }

                // A payment with no mapping, or one mapped to type 0, that is not card-like
                // follows the same cash-up-to-the-limit rule as an unmatched card.
                if (mapping == null || mapping.AadeType == 0)
                {
                    // Άγνωστος τρόπος πληρωμής χωρίς κάρτα: μετρητά μόνο μέχρι το όριο,
                    // διαφορετικά το παραστατικό πρέπει να δει ο χειριστής.
                    if (amount > options.UnknownPaymentAsCashLimit)
                    {
                        result.Errors.Add(string.Format("Ο τρόπος πληρωμής {0} δεν έχει αντιστοίχιση στις ρυθμίσεις και το ποσό {1} υπερβαίνει το όριο μετρητών.",
                            payment.CodFormaPago, FormatMoney(amount)));
                        return methods;
                    }
                    result.Notes.Add(string.Format("Ο τρόπος πληρωμής {0} δεν έχει αντιστοίχιση. Το ποσό {1} στάλθηκε ως μετρητά.",
                        payment.CodFormaPago, FormatMoney(amount)));
                    methods.Add(new JObject { ["type"] = AadeCash, ["amount"] = amount });
                    continue;
                }

                // A mapped non-card payment is sent with its mapped type unchanged.
                methods.Add(new JObject { ["type"] = mapping.AadeType, ["amount"] = amount });
            }

            // Αρνητικές γραμμές πληρωμής συμψηφίζονται με τις θετικές πληρωμές χωρίς κάρτα,
            // πρώτα με όσες είναι του ίδιου τύπου και μετά κατά φθίνον ποσό.
            foreach (Tuple<int, decimal> refund in refunds)
            {
                decimal remaining = refund.Item2;
                // Signed card methods are never reduced; methods of the refund's own type come
                // first (true sorts above false), then the larger amounts.
                foreach (JObject method in methods.OfType<JObject>().Where(p => p["signature"] == null).OrderByDescending(p => (int)p["type"] == refund.Item1).ThenByDescending(p => (decimal)p["amount"]).ToList())
                {
                    decimal current = (decimal)method["amount"];
                    // Example: a 2.00 cash refund against cash 10.00 and another method 5.00 takes
                    // all of it from cash, leaving 8.00 and 5.00.
                    decimal deduction = Math.Min(current, remaining);
                    method["amount"] = Round(current - deduction);
                    remaining = Round(remaining - deduction);
                    if (remaining == 0m)
                    {
                        break;
                    }
                }
                // Anything left after exhausting the non-card methods cannot be offset, so the
                // build stops.
                if (remaining != 0m)
                {
                    result.Errors.Add(string.Format("Αρνητική πληρωμή {0} που δεν μπορεί να συμψηφιστεί με πληρωμή χωρίς κάρτα.", FormatMoney(refund.Item2)));
                    return methods;
                }
                result.Notes.Add(string.Format("Αρνητική γραμμή πληρωμής {0} (ρέστα) συμψηφίστηκε με τις υπόλοιπες πληρωμές.", FormatMoney(refund.Item2)));
            }

            // Μηδενικές γραμμές πληρωμής δεν στέλνονται.
            foreach (JObject method in methods.OfType<JObject>().Where(p => (decimal)p["amount"] == 0m).ToList())
            {
                // The matches are copied to a list first, so removal does not change the sequence
                // being walked; a method offset down to zero is dropped here too.
                method.Remove();
            }

            return methods;
        }

        /// <summary>
        /// Tries the document signature, then the transaction id, then the amount, and returns null
        /// when none gives a single match.
        /// </summary>
        private static ParochosPayment MatchProviderPayment(
            FrontRestPayment payment,
            decimal amount,
            IList<ParochosPayment> providerPayments,
            HashSet<ParochosPayment> used)
        {
            // Only completed, unused provider payments with a non-blank signature qualify, so
            // every candidate has a signature to send and to compare.
            List<ParochosPayment> candidates = providerPayments
                .Where(p => p.IsCompleted && !used.Contains(p) && !string.IsNullOrWhiteSpace(p.Signature))
                .ToList();

            string signature = payment.Signature;
            if (!string.IsNullOrWhiteSpace(signature))
            {
                // Comparison trims both sides and ignores case; the first match in provider list
                // order wins.
                ParochosPayment bySignature = candidates.FirstOrDefault(p =>
                    string.Equals(p.Signature.Trim(), signature.Trim(), StringComparison.OrdinalIgnoreCase));
                if (bySignature != null)
                {
                    return bySignature;
                }
            }

            // A missing provider transaction id compares as an empty string, so it never equals a
            // non-blank document id.
            if (!string.IsNullOrWhiteSpace(payment.DataTransactionId))
            {
                ParochosPayment byTransactionId = candidates.FirstOrDefault(p =>
                    string.Equals((p.TransactionId ?? string.Empty).Trim(), payment.DataTransactionId.Trim(), StringComparison.OrdinalIgnoreCase));
                if (byTransactionId != null)
                {
                    return byTransactionId;
                }
            }

            // Τελευταίο fallback· ασφαλές μόνο όταν δεν υπάρχει διπλή αντιστοίχιση στο ίδιο ποσό.
            var byAmount = candidates.Where(p => Round(p.Amount) == amount).ToList();
            // Matching by amount alone is accepted only when exactly one candidate has that
            // rounded amount; two equal amounts give null.
            return byAmount.Count == 1 ? byAmount[0] : null;
        }

        /// <summary>
        /// Runs all three checks without returning early, so several mismatches can be reported at
        /// once.
        /// </summary>
        private static void ValidateTotals(
            JArray details,
            JArray payments,
            decimal totalValue,
            FrontRestDocument document,
            int sign,
            InvoiceBuildResult result)
        {
            decimal lineNetSum = details.Sum(d => (decimal)d["netValue"]);
            decimal lineVatSum = details.Sum(d => (decimal)d["vatAmount"]);
            // Example: net 13.50 plus VAT 3.24 must equal a totalValue of 16.74.
            if (Round(lineNetSum + lineVatSum) != totalValue)
            {
                result.Errors.Add(string.Format(
                    "Το άθροισμα των γραμμών ({0} + ΦΠΑ {1} = {2}) δεν ισούται με το σύνολο του παραστατικού ({3}).",
                    FormatMoney(lineNetSum), FormatMoney(lineVatSum), FormatMoney(lineNetSum + lineVatSum), FormatMoney(totalValue)));
            }

            // Το άθροισμα των γραμμών ισούται με τα σύνολα ανά ΦΠΑ της βάσης.
            decimal netExpected = Round(document.VatTotals.Sum(t => t.BaseImponible) * sign);
            decimal vatExpected = Round(document.VatTotals.Sum(t => t.TotIva) * sign);
            // Uses every stored VAT total, including rates whose totals are zero, with the
            // document sign applied as in BuildDetails.
            if (lineNetSum != netExpected || lineVatSum != vatExpected)
            {
                result.Errors.Add(string.Format(
                    "Τα σύνολα των γραμμών (καθαρή {0}, ΦΠΑ {1}) δεν ισούνται με τα σύνολα ανά ΦΠΑ της βάσης (καθαρή {2}, ΦΠΑ {3}).",
                    FormatMoney(lineNetSum), FormatMoney(lineVatSum), FormatMoney(netExpected), FormatMoney(vatExpected)));
            }

            // Sums the methods left after offsetting and zero removal, the same ones that will be
            // sent.
            decimal paymentsSum = payments.Sum(p => (decimal)p["amount"]);
            if (paymentsSum != totalValue)
            {
                result.Errors.Add(string.Format("Το άθροισμα των πληρωμών ({0}) δεν ισούται με το σύνολο του παραστατικού ({1}).",
                    FormatMoney(paymentsSum), FormatMoney(totalValue)));
            }
        }

        /// <summary>
        /// Προσαρμόζει τις αρχικές τιμές ώστε το άθροισμά τους να ισούται με το target,
        /// κατανέμοντας τη διαφορά αναλογικά στα βάρη.
        /// </summary>
        public static decimal[] AllocateAround(decimal[] initial, decimal target, decimal[] weights)
        {
            // Example: starting values 10.00 and 5.00 with weights of the same size and a target
            // of 13.50 give a difference of -1.50, split as -1.00 and -0.50, so the result is 9.00
            // and 4.50. Returns null when Allocate does.
            decimal[] adjustment = Allocate(target - initial.Sum(), weights);
            if (adjustment == null)
            {
                return null;
            }
            decimal[] result = new decimal[initial.Length];
            for (int i = 0; i < initial.Length; i++)
            {
                result[i] = initial[i] + adjustment[i];
            }
            return result;
        }

        /// <summary>Κατανέμει ποσό (2 δεκαδικά) αναλογικά στα βάρη· η διαφορά στρογγυλοποίησης στο μεγαλύτερο βάρος.</summary>
        public static decimal[] Allocate(decimal target, decimal[] weights)
        {
            decimal[] result = new decimal[weights.Length];
            decimal weightSum = weights.Sum();
            // All weights zero can only carry a zero target, which returns all zeros; any other
            // target returns null, which callers report as an error.
            if (weightSum == 0m)
            {
                return target == 0m ? result : null;
            }

            for (int i = 0; i < weights.Length; i++)
            {
                // Each share is rounded on its own, so the sum can miss the target by a few cents.
                result[i] = Round(target * weights[i] / weightSum);
            }

            // Example: 0.10 over three equal weights gives 0.03 each, leaving a residual of 0.01.
            decimal residual = target - result.Sum();
            if (residual != 0m)
            {
                int index = 0;
                for (int i = 1; i < weights.Length; i++)
                {
                    // A strict comparison keeps the first index on ties, so the example's 0.01
                    // goes to the first weight, giving 0.04, 0.03 and 0.03.
                    if (weights[i] > weights[index])
                    {
                        index = i;
                    }
                }
                result[index] += residual;
            }

            return result;
        }

        /// <summary>
        /// The percent is scaled by 100 and rounded to an integer, so 24.00 and 24 both give 2400
        /// and category 1, while a rate such as 5.5 gives 550 and is rejected.
        /// </summary>
        public static bool TryGetVatCategory(decimal percent, out int category)
        {
            switch ((int)Math.Round(percent * 100m))
            {
                case 2400: category = 1; return true;
                case 1300: category = 2; return true;
                case 600: category = 3; return true;
                case 1700: category = 4; return true;
                case 900: category = 5; return true;
                case 400: category = 6; return true;
                case 0: category = 7; return true;
                case 300: category = 9; return true;
                default:
                    category = 0;
                    return false;
            }
        }

        /// <summary>
        /// Every amount that is stored or compared passes through here, so equality checks work on
        /// exact cents.
        /// </summary>
        private static decimal Round(decimal value)
        {
            // AwayFromZero: 0,505 -> 0,51.
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Always two decimals with a dot separator, used only in error and note messages.
        /// </summary>
        private static string FormatMoney(decimal value)
        {
            return value.ToString("0.00", Invariant);
        }

        /// <summary>
        /// A null or whitespace-only value leaves the key out entirely instead of sending a blank
        /// string.
        /// </summary>
        private static void AddIfNotEmpty(JObject target, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                target[name] = value;
            }
        }
    }
}
