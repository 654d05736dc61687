/*
 * Finds preloaded payments still pending in the database, asks each one's EFT POS terminal for its
 * outcome, submits successful ones to the Parochos service and records the result. Run loads
 * settings, reads candidates through PreloadedRepository, then builds one ParochosClient with the
 * latest stored token and shares it across all candidates. ProcessCandidate then closes the row,
 * leaves it pending, or submits the payment and stores the terminal's data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxviRo.EftPos;
using IxviRo.Parochos;

namespace IxviRo
{
    public static class PreloadedPaymentsReconciler
    {
        public static void Run()
        {
            var settings = Settings.Load();

            List<PreloadedPaymentCandidate> candidates;
            try
            {
                candidates = PreloadedRepository.GetUnassociatedCandidates(settings);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // If the candidate query fails, the run stops before any terminal is contacted.
                return;
            }

            Logger.Debug($"Βρέθηκαν {candidates.Count} υποψήφιες preloaded πληρωμές προς επεξεργασία.");

            ParochosClient parochos;
            try
            {
                var grecia = IcgGreciaConfig.Load();
                parochos = new ParochosClient(grecia);
                var repo = new FrontRestRepository(ConnectionHelper.BuildConnectionString(settings));
                // The token is read once and reused for every submission in this run. A failure
                // while loading the config or the token also ends the run.
                parochos.UseToken(repo.ReadLatestToken(grecia.ApiUser));
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return;
            }

            foreach (var candidate in candidates)
            {
                try
                {
                    // Each candidate is isolated: an exception is logged and the loop moves on to
                    // the next one.
                    ProcessCandidate(settings, candidate, parochos);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            Logger.Debug("Ολοκληρώθηκε το reconciliation preloaded πληρωμών.");
        }

        private static void ProcessCandidate(Settings settings, PreloadedPaymentCandidate candidate, ParochosClient parochos)
        {
            // The candidate's terminal id is zero-padded to eight characters, so "1234" becomes
            // "00001234", and that padded form is compared with the settings.
            var settingsTerminal = settings.EftPosSettings
                .FirstOrDefault(x => x.TerminalId == candidate.TerminalIdPadded);
            if (settingsTerminal == null)
            {
                Logger.Debug($"Δεν βρέθηκαν ρυθμίσεις terminal για {candidate.TerminalIdPadded} (externalSystemId {candidate.ExternalSystemId}) — παραλείπεται.");
                return;
            }

            SaleResponse saleResponse = EftPosFactory
                .CreateEftPosDevice(settingsTerminal, settings.IsDemo)
                .GetPreloaded(candidate.UidReqPayment);

            // 9999 terminal null response, no transaction at the terminal for
            // this request. Mark as completed without submitting and
            // without a DB write.
            if (saleResponse.status == "9999")
            {
                PreloadedRepository.MarkCompleted(settings, candidate.ExternalSystemId, false);
                Logger.Debug($"Καμία preloaded συναλλαγή στο terminal για {candidate.ExternalSystemId} — μαρκαρίστηκε ως COMPLETED χωρίς SubmitPayment.");
                return;
            }

            // Any status other than "00" or "9999" leaves COMPLETED as NULL, so the candidate
            // query returns the row again on the next run.
            if (saleResponse.status != "00")
            {
                // Not successful — keep pending, retry next time
                Logger.Debug($"Terminal response status '{saleResponse.status}' για {candidate.ExternalSystemId} — παραμένει σε εκκρεμότητα, θα ξαναδοκιμαστεί επόμενη φορά.");
                return;
            }

            // Terminal reported success: submit to Parochos and record the outcome
            string raw = null;
            bool submitted;
            try
            {
                var response = parochos.SubmitPayment(new ParochosSubmitPaymentRequest
                {
                    ExternalSystemId = candidate.ExternalSystemId,
                    Mark = candidate.Mark,
                    PaymentInfo =
                    {
                        new ParochosSubmitPaymentInfo
                        {
                            Type = InvoicePayloadBuilder.AadePos,
                            Amount = candidate.Amount,
                            TipAmount = Convert.ToDecimal(saleResponse.tipAmount) / 100,
                            TransactionId = saleResponse.aadeTransactionId,
                            Signature = candidate.ProvidersSignature,
                            TerminalId = candidate.TerminalIdPadded
                        }
                    }
                });

                // Grecia SubmitPayment does not return a message/details field —
                // use RawResponse as the log payload.
                submitted = response.Status == 1;
                // Only a response Status of 1 counts as submitted; otherwise the raw response is
                // kept for the error log.
                if (!submitted)
                {
                    raw = response.RawResponse;
                }
            }
            catch (Exception ex)
            {
                // A thrown submission is treated like a rejected one, with the exception message
                // as the logged payload.
                submitted = false;
                raw = ex.Message;
            }

            if (!submitted)
            {
                Logger.Error(new Exception($"SubmitPayment απέτυχε για {candidate.ExternalSystemId} (mark {candidate.Mark}): {raw}"));
            }
            else
            {
                Logger.Debug($"SubmitPayment επιτυχές για {candidate.ExternalSystemId} (mark {candidate.Mark}).");
            }

            // The row is completed whether or not the submission succeeded, with ENVIADO recording
            // the result. As a result, a failed submission is not returned again by the candidate
            // query.
            PreloadedRepository.UpdateAfterTerminalResponse(settings, candidate.ExternalSystemId, saleResponse, submitted);
        }
    }
}
