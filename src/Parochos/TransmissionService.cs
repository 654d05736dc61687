/*
 * Runs a background loop that finds unsent FrontRest documents, decides for each whether it is
 * due, sends it through the provider client, and records every outcome in the shared
 * TransmissionStateStore. Start launches one thread that alternates RunCycle with
 * WaitForNextCycle, which ends early on stop, on RunNow or RequestSend, or when the store reports
 * force-send requests. A cycle loads the config, takes a TransmitterLock so only one terminal
 * transmits, reconciles the store with the database, then sends each due document through
 * ProcessDocument. Each outcome ends in MarkDone, MarkManual, ScheduleRetry or HandleFailure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace IxviRo.Parochos
{
    /// <summary>
    /// Η υπηρεσία που παρακολουθεί τα παραστατικά του FrontRest και τα διαβιβάζει μέσω του παρόχου.
    ///
    /// Βρόχος:
    ///   - όσο περιμένει τον επόμενο κύκλο, ξυπνά κάθε λίγα δευτερόλεπτα για να ελέγξει «άμεσα» αιτήματα αποστολής.
    ///
    /// Ασφάλειες:
    ///   - δεν διαβιβάζει παραστατικό που εκδόθηκε πριν από την αρχική ημερομηνία
    ///   - αν ο πάροχος πει ότι το παραστατικό υπάρχει ήδη, παίρνει το αποτέλεσμα χωρίς δεύτερη αποστολή
    ///   - ανακτήσιμο σφάλμα: έως 10 προσπάθειες· μετά σημειώνεται «χρειάζεται έλεγχο» και ειδοποιείται ο τεχνικός
    ///   - λογικό σφάλμα: χωρίς επανάληψη· σημειώνεται ότι χρειάζεται παρέμβαση
    ///   - τραπέζι που δεν είναι ανοιχτό στον πάροχο: το παραστατικό στέλνεται ως take away
    /// </summary>
    public sealed class TransmissionService : IDisposable
    {
        /// <summary>Μέγιστες συνεχόμενες αποτυχίες πριν από χειροκίνητη παρέμβαση.</summary>
        private const int MaxTechnicalAttempts = 10;

        /// <summary>Βήματα επανάληψης μετά από ανακτήσιμο σφάλμα: 5′, 15′, 30′, 1ω, 2ω, 4ω, 6ω.</summary>
        private static readonly int[] RetryMinutes = new[] { 5, 15, 30, 60, 120, 240, 360 };

        /// <summary>Το ανώτατο σύνολο προσπαθειών ανά παραστατικό την ώρα.</summary>
        private const int MaxSendsPerHour = 3;

        /// <summary>
        /// Settings are read again on every cycle and every wait, so interval, grace, dry-run and
        /// auto-transmit changes take effect without a restart.
        /// </summary>
        private readonly Settings _settings;
        /// <summary>
        /// Every per-document change goes through _store.Update. Callers outside the service read
        /// the same store through the Store property.
        /// </summary>
        private readonly TransmissionStateStore _store;

        /// <summary>
        /// RunNow and Dispose set this event. An AutoResetEvent stays set until one wait consumes
        /// it, so several RunNow calls made during a cycle add up to a single early wake-up.
        /// </summary>
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        /// <summary>
        /// Cancelled only by Dispose. All sleeps wait on its WaitHandle, so shutdown cuts short the
        /// startup delay, waits between documents and the EFT wait.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        /// <summary>
        /// Non-null once Start has run. It makes a second Start do nothing and makes RunSingleCycle
        /// refuse to run.
        /// </summary>
        private Thread _thread;

        /// <summary>
        /// Rebuilt by RunCycle whenever the connection string changes, together with
        /// _lockConnectionString.
        /// </summary>
        private TransmitterLock _lock;
        private string _lockConnectionString;
        /// <summary>
        /// Reused across cycles while _clientSignature matches the current credentials (see
        /// GetClient).
        /// </summary>
        private ParochosClient _client;
        private string _clientSignature;
        /// <summary>Το τραπέζι της παραγγελίας δεν είναι ανοιχτό στον πάροχο.</summary>
        private const string TableNotOpen = "__table_not_open__";

        /// <summary>
        /// Set through SetStatus. PublishStatus adds an in-progress prefix while a cycle is
        /// running.
        /// </summary>
        public string StatusText { get; private set; } = "Δεν έχει ξεκινήσει.";
        public TransmissionStateStore Store { get { return _store; } }
        public DateTime? LastCycle { get; private set; }
        /// <summary>
        /// The start date used by the last cycle: the configured date or the first MARK date. It is
        /// null when neither exists.
        /// </summary>
        public DateTime? StartDate { get; private set; }
        /// <summary>
        /// Result of the last TryAcquire. WaitForNextCycle polls the store for force-send requests
        /// only while this is true.
        /// </summary>
        public bool IsActiveTransmitter { get; private set; }
        public bool IsRunningCycle { get; private set; }

        /// <summary>
        /// Raised on the worker thread during the loop, or on the caller's thread for
        /// RunSingleCycle. Exceptions thrown by handlers are logged and swallowed in RaiseStatus.
        /// </summary>
        public event EventHandler StatusChanged;

        public TransmissionService(Settings settings, TransmissionStateStore store)
        {
            _settings = settings;
            _store = store;
        }

        public void Start()
        {
            if (_thread != null) return;
            // A background thread does not keep the process alive when the application exits.
            // Below-normal priority keeps transmission from competing with the till.
            _thread = new Thread(Run) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ParochosTransmission" };
            _thread.Start();
        }

        /// <summary>Για τη ρύθμιση: ένας έλεγχος τώρα, χωρίς να περιμένει ο βρόχος.</summary>
        public void RunSingleCycle()
        {
            // Refuses while the loop thread exists, so a manual cycle never overlaps a loop cycle.
            // Unlike Run, this method does not catch exceptions from RunCycle, so they reach the
            // caller and LastCycle is not updated.
            if (_thread != null) throw new InvalidOperationException("Η υπηρεσία διαβίβασης τρέχει ήδη.");
            RunCycle();
            LastCycle = DateTime.Now;
            PublishStatus(true);
        }

        public void RunNow()
        {
            // Only shortens the wait between cycles. If a cycle is running, the event stays set
            // and the next wait returns at once.
            _wake.Set();
        }

        public void RequestSend(DocumentKey key)
        {
            // Stores the user's flags first, so that the record is already flagged when the woken
            // loop reads it.
            _store.SetUserFlags(key, true, false, true);
            RunNow();
        }

        public void Exclude(DocumentKey key, bool excluded)
        {
            // Does not wake the loop. ShouldProcess checks Excluded before anything else, so an
            // excluded record is skipped even if ForceSend is set.
            _store.SetUserFlags(key, false, excluded, false);
        }

        public void Dispose()
        {
            // Cancel comes before Set so that the woken thread sees the stop request. The lock is
            // disposed after the join, whether or not the thread ended within the 5 seconds.
            _stop.Cancel();
            _wake.Set();
            if (_thread != null && !_thread.Join(5000))
                Logger.Info("Parochos: το thread διαβίβασης δεν τερμάτισε εγκαίρως.");
            if (_lock != null) _lock.Dispose();
        }

        // ----------------------------------------------------------------------------------------

        private void Run()
        {
            // Αφήνει την εφαρμογή να ολοκληρώσει την εκκίνησή της.
            _stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(30));

            // Each pass runs one cycle and then waits. A cancellation thrown inside the cycle
            // leaves the loop through the break below.
            while (!_stop.IsCancellationRequested)
            {
                // Errors other than cancellation end only the current cycle. They are logged,
                // shown in the status, and the loop carries on after the normal wait.
                try
                {
                    IsRunningCycle = true;
                    RaiseStatus();
                    RunCycle();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    SetStatus("Σφάλμα: " + ex.Message);
                    Logger.Error(ex);
                }
                finally
                {
                    // Runs even when the loop breaks on cancellation, so the final state is always
                    // written with force.
                    IsRunningCycle = false;
                    LastCycle = DateTime.Now;
                    RaiseStatus();
                    PublishStatus(true);
                }

                WaitForNextCycle();
            }
        }

        private void WaitForNextCycle()
        {
            // The interval has a floor of 1 minute: a setting of 0 or a negative value waits 1
            // minute.
            var until = DateTime.Now.AddMinutes(Math.Max(1, _settings.ParochosIntervalMinutes));

            while (DateTime.Now < until)
            {
                // Waits in slices of 1 to 30 seconds. With 75 seconds left, it waits 30, then 30,
                // then 15.
                var wait = TimeSpan.FromSeconds(Math.Min(30, Math.Max(1, (until - DateTime.Now).TotalSeconds)));
                // Index 0 means stop and index 1 means wake. Both end the wait so the loop can
                // either exit or start a cycle.
                var index = WaitHandle.WaitAny(new WaitHandle[] { _stop.Token.WaitHandle, _wake }, wait);
                if (index != WaitHandle.WaitTimeout) return;

                // Only the terminal holding the lock polls for force-send requests. A failed poll
                // is logged at debug level and the wait continues.
                if (IsActiveTransmitter)
                {
                    try { if (_store.HasForceSendRequests()) return; }
                    catch (Exception ex) { Logger.Debug("Parochos: αποτυχία ελέγχου αιτημάτων αποστολής: " + ex.Message); }
                }
            }
        }

        private void RunCycle()
        {
            // With auto-transmit off, the cycle returns before taking the lock or contacting the
            // provider.
            if (!_settings.ParochosAutoTransmit)
            {
                SetStatus("Η αυτόματη διαβίβαση είναι απενεργοποιημένη.");
                return;
            }

            // Loading the config on every cycle lets credential and series-mapping changes in
            // FrontRest take effect.
            var config = IcgGreciaConfig.Load();
            if (!config.HasCredentials)
            {
                SetStatus("Δεν βρέθηκαν στοιχεία παρόχου στις ρυθμίσεις του FrontRest.");
                return;
            }

            var connectionString = FrontRestRepository.BuildConnectionString(config, _settings);
            var repository = new FrontRestRepository(connectionString);

            // A new TransmitterLock is created only when the connection string changes. The old
            // one is disposed first.
            if (_lock == null || _lockConnectionString != connectionString)
            {
                if (_lock != null) _lock.Dispose();
                _lock = new TransmitterLock(connectionString);
                _lockConnectionString = connectionString;
            }

            // TryAcquire runs every cycle. When another terminal holds the lock, this cycle does
            // nothing further.
            IsActiveTransmitter = _lock.TryAcquire();
            if (!IsActiveTransmitter)
            {
                SetStatus("Η διαβίβαση γίνεται από άλλο τερματικό.");
                return;
            }

            var client = GetClient(config);
            // The token is read from the database each cycle and handed to the client.
            client.UseToken(repository.ReadLatestToken(config.ApiUser));

            // A start date in the settings overrides the first MARK date found in the database.
            var startDate = _settings.ParochosStartDateLocal() ?? repository.GetFirstMarkDate();
            StartDate = startDate;
            if (!startDate.HasValue)
            {
                SetStatus("Δεν βρέθηκε παραστατικό με MARK. Η αυτόματη διαβίβαση δεν ξεκινά.");
                return;
            }

            // The cutoff is now minus the grace minutes, with negative values treated as 0. With a
            // grace of 5 at 12:00, the cutoff is 11:55. Only documents whose series is mapped in
            // the config are kept.
            var cutoff = DateTime.Now.AddMinutes(-Math.Max(0, _settings.ParochosGraceMinutes));
            var pending = repository.GetPendingDocuments(startDate.Value, cutoff)
                .Where(p => config.GetSeries(p.Key.Serie)?.IsMapped == true)
                .ToList();

            // These are the documents dated before the start date. They are reconciled and marked
            // BeforeStart while still Pending, and they reach ShouldProcess only so that a
            // forced send can push one through.
            var prestart = repository.GetPendingDocuments(new DateTime(2000, 1, 1), startDate.Value)
                .Where(p => config.GetSeries(p.Key.Serie)?.IsMapped == true)
                .ToList();

            // Both lists are passed, so pre-start documents are not closed as Done by
            // ReconcileStore.
            ReconcileStore(pending.Concat(prestart).Select(p => p.Key));

            foreach (var p in prestart)
            {
                // Είναι πριν από την αρχική ημερομηνία και πρέπει να παραμείνει τέτοιο.
                var record = _store.GetOrCreate(p.Key, p.IssueDate, p.TotalNeto);
                // Only Pending records become BeforeStart. Records already in Retry, Manual or
                // Done keep their status.
                if (record.Status == TransmissionStatus.Pending)
                    _store.Update(p.Key, r => r.Status = TransmissionStatus.BeforeStart);
            }

            var builder = new InvoicePayloadBuilder(config);
            var processed = 0;

            // Pre-start documents come after the pending ones. ShouldProcess rejects BeforeStart
            // unless ForceSend is set.
            foreach (var item in pending.Concat(prestart))
            {
                _stop.Token.ThrowIfCancellationRequested();

                var record = _store.GetOrCreate(item.Key, item.IssueDate, item.TotalNeto);
                if (!ShouldProcess(record)) continue;

                // Every provider call for this document waits until the EFT is idle.
                WaitWhileEftBusy();

                SetStatus(String.Format("Επεξεργασία {0} ({1} από {2}).", item.Key, ++processed, pending.Count));

                try
                {
                    ProcessDocument(item.Key, record, repository, client, builder, config);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so that Run leaves its loop.
                    throw;
                }
                catch (ParochosTransportException ex)
                {
                    // Πρόβλημα σύνδεσης· ο κύκλος σταματά και θα ξαναδοκιμάσει αργότερα.
                    ScheduleRetry(item.Key, ex.Message);
                    SetStatus("Δεν υπάρχει σύνδεση με τον πάροχο: " + ex.Message);
                    // A transport failure ends the whole cycle. Documents after this one wait for
                    // the next cycle, and this one gets a backoff retry.
                    return;
                }
                catch (Exception ex)
                {
                    // Any other exception affects only this document. It is scheduled for retry
                    // and the loop moves on.
                    Logger.Error(ex);
                    ScheduleRetry(item.Key, ex.Message);
                }

                // ForceSend is cleared after any attempt, whether it succeeded or failed. The
                // transport-error path returns before reaching this line.
                _store.Update(item.Key, r => r.ForceSend = false);

                // Pauses 500 ms between documents. A stop request during the pause throws the
                // cancellation.
                if (_stop.Token.WaitHandle.WaitOne(500)) _stop.Token.ThrowIfCancellationRequested();
            }

            _store.Prune(TimeSpan.FromDays(30));

            // In dry run the technician is never notified. Notifier failures are logged and do not
            // fail the cycle.
            if (!_settings.ParochosDryRun)
            {
                try
                {
                    var notifyFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ParochosNotify.json");
                    new TechnicianNotifier(_store, () => config, () => NotificationSettings.Load(notifyFile)).NotifyIfNeeded();
                }
                catch (Exception ex) { Logger.Error(ex); }
            }

            // The reported count covers Retry, Manual and Pending records among those returned by
            // Snapshot(30).
            var left = _store.Snapshot(30).Count(r => r.Status == TransmissionStatus.Retry || r.Status == TransmissionStatus.Manual || r.Status == TransmissionStatus.Pending);
            SetStatus(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Ολοκληρώθηκε ο έλεγχος. Εκκρεμότητες: {0}.{1}", left, _settings.ParochosDryRun ? " (Λειτουργία δοκιμής)" : String.Empty));
        }

        private bool ShouldProcess(TransmissionRecord record)
        {
            if (record.Excluded) return false;
            if (record.ForceSend) return true; // αποστολή εν θερμώ· αγνοεί quota και αναμονή

            if (record.Status == TransmissionStatus.Manual) return false;
            if (record.Status == TransmissionStatus.BeforeStart) return false;
            if (record.Status == TransmissionStatus.Done) return false;
            if (record.NextAttempt != null && record.NextAttempt.Value > DateTime.Now) return false;

            // Δοκιμή: ένας έλεγχος την ώρα ανά παραστατικό.
            if (record.Status == TransmissionStatus.DryRun && record.LastAttempt != null
                && record.LastAttempt.Value > DateTime.Now.AddHours(-1)) return false;

            // This quota check has side effects. It prunes RecentSends and can set NextAttempt.
            // With sends at 10:00, 10:20 and 10:40, a check at 10:50 finds 3, sets NextAttempt to
            // 11:01 and skips the document.
            var limited = false;
            _store.Update(record.Key, r =>
            {
                // Only sends from the last hour count towards MaxSendsPerHour.
                r.RecentSends.RemoveAll(t => t < DateTime.Now.AddHours(-1));
                if (r.RecentSends.Count >= MaxSendsPerHour)
                {
                    r.NextAttempt = r.RecentSends.Min().AddHours(1).AddMinutes(1);
                    limited = true;
                }
            });
            return !limited;
        }

        /// <summary>
        /// Αν ένα παραστατικό δεν εκκρεμεί πλέον στη βάση (διαβιβάστηκε από το ίδιο το FrontRest,
        /// χειροκίνητα ή διαγράφηκε), το θεωρούμε ολοκληρωμένο.
        /// Έτσι δεν ειδοποιείται ο τεχνικός για κατάσταση που έχει ήδη λυθεί.
        /// </summary>
        private void ReconcileStore(IEnumerable<DocumentKey> stillPending)
        {
            // Keys are compared through KeyOf strings, so records are matched by key value, not by
            // object identity.
            var pending = new HashSet<string>(stillPending.Select(TransmissionRecord.KeyOf));

            // Any record in the snapshot that is not Done and no longer pending becomes Done,
            // including Retry and Manual ones. It therefore drops out of the open count.
            foreach (var record in _store.Snapshot(30))
            {
                if (record.Status == TransmissionStatus.Done) continue;
                if (pending.Contains(TransmissionRecord.KeyOf(record.Key))) continue;

                _store.Update(record.Key, r =>
                {
                    r.Status = TransmissionStatus.Done;
                    r.NextAttempt = null;
                    r.Notes.Add("Δεν εκκρεμεί πλέον στη βάση (διαβιβάστηκε από το FrontRest ή χειροκίνητα).");
                });
            }
        }

        private void ProcessDocument(DocumentKey key, TransmissionRecord record, FrontRestRepository repository,
            ParochosClient client, InvoicePayloadBuilder builder, IcgGreciaConfig config)
        {
            var dryRun = _settings.ParochosDryRun;
            // When the document cannot be loaded, the record is left unchanged. The caller still
            // clears ForceSend.
            var document = repository.LoadDocument(key);
            if (document == null) return;

            // A MARK already in the database closes the record without any provider call.
            if (!String.IsNullOrWhiteSpace(document.State.Mark))
            {
                MarkDone(key, document.State.Mark, "Βρέθηκε ήδη MARK στη βάση.");
                return;
            }

            // Το παλαιότερο αίτημα πρέπει να βρεθεί, αν υπάρχει, πριν δημιουργηθεί νέο ExternalSystemId.
            var externalSystemId = document.GuidVenta;
            if (String.IsNullOrWhiteSpace(externalSystemId))
            {
                foreach (var candidate in document.LegacyExternalSystemIds())
                {
                    if (IsNotFound(client.Get(candidate))) continue;
                    externalSystemId = candidate;
                    break;
                }
            }

            // A fresh id is a braced, upper-case GUID. In dry run it is not saved, so a later live
            // run generates another. In live mode the value returned by AssignGuidVenta is the one
            // used.
            if (String.IsNullOrWhiteSpace(externalSystemId))
            {
                // Δεν βρέθηκε ούτε στο FrontRest ούτε στον πάροχο.
                var newId = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
                externalSystemId = dryRun ? newId : repository.AssignGuidVenta(key, newId);
                if (!dryRun) document.GuidVenta = externalSystemId;
            }

            _store.Update(key, r => r.ExternalSystemId = externalSystemId);

            // The provider state is read before anything is built, so a document that was already
            // sent or is still being processed is not sent twice.
            var current = client.Get(externalSystemId);
            // The stop token is passed so that shutdown can cut this wait short.
            if (current.IsInProgress)
                current = client.WaitForCompletion(current, externalSystemId, _stop.Token, 30000, 500);

            if (current.IsCompleted)
            {
                CompleteSuccess(key, repository, current, dryRun, "Βρέθηκε ήδη διαβιβασμένο στον πάροχο.");
                return;
            }
            // If the provider is still processing after the wait, a later retry reads the state
            // again rather than sending.
            if (current.IsInProgress)
            {
                ScheduleRetry(key, "Ο πάροχος επεξεργάζεται ακόμα το παραστατικό.");
                return;
            }

            var payments = CollectProviderPayments(document, externalSystemId, repository, client, config);

            // AsTakeAway comes from the record. HandleFailure sets it after a PointOfService
            // error, so the retry goes out as take away.
            var options = new InvoiceBuildOptions { AsTakeAway = record.AsTakeAway };
            var notes = new List<string>();

            // Παραστατικό με δελτία παραγγελίας σε τραπέζι: αν το τραπέζι δεν είναι ανοιχτό στον πάροχο,
            // στέλνεται ως take away· αν λείπουν δελτία από το τραπέζι, χρειάζεται παρέμβαση.
            if (!options.AsTakeAway && document.OrderForms.Count > 0 && !String.IsNullOrWhiteSpace(document.PointOfService))
            {
                // Only orders with order forms and a point of service, not already marked take
                // away, are checked against the open tables.
                var tableProblem = CheckTable(document, client, config);
                if (tableProblem == TableNotOpen)
                {
                    options.AsTakeAway = true;
                    notes.Add("Το τραπέζι '" + document.PointOfService + "' δεν είναι ανοιχτό στον πάροχο.");
                }
                else if (tableProblem != null)
                {
                    // Missing order forms end in Manual with no request attached. The document is
                    // not sent.
                    MarkManual(key, tableProblem, null);
                    return;
                }
            }

            var built = builder.Build(document, externalSystemId, payments, options);
            notes.AddRange(built.Notes);

            // A payload that cannot be sent goes to Manual with its errors joined line by line,
            // plus the request JSON if one was built.
            if (!built.CanSend)
            {
                MarkManual(key, String.Join(Environment.NewLine, built.Errors),
                    built.Request == null ? null : built.Request.ToString(Newtonsoft.Json.Formatting.Indented));
                return;
            }

            var requestJson = built.Request.ToString(Newtonsoft.Json.Formatting.Indented);
            // Notes are added only if the same text is not already on the record, so repeated
            // cycles do not duplicate them.
            _store.Update(key, r =>
            {
                r.LastRequest = requestJson;
                foreach (var n in notes.Where(n => !r.Notes.Contains(n))) r.Notes.Add(n);
            });

            // Dry run stops before Attempts and RecentSends change. The DryRun status then limits
            // this document to one check per hour in ShouldProcess.
            if (dryRun)
            {
                _store.Update(key, r =>
                {
                    r.Status = TransmissionStatus.DryRun;
                    r.LastError = null;
                    r.LastAttempt = DateTime.Now;
                });
                return;
            }

            // The attempt counters are updated before the send, so an exception thrown during the
            // send still counts towards the hourly quota and the retry backoff.
            _store.Update(key, r => { r.Attempts++; r.RecentSends.Add(DateTime.Now); r.LastAttempt = DateTime.Now; });
            Logger.Info("Parochos: αποστολή " + key + " (" + externalSystemId + ")" + (options.AsTakeAway ? " ως take away" : ""));

            var response = client.SendAndWait(built.Request, externalSystemId, _stop.Token);
            _store.Update(key, r => r.LastResponse = response.RawResponse);

            if (response.IsCompleted)
            {
                CompleteSuccess(key, repository, response, false, options.AsTakeAway ? "Διαβιβάστηκε ως take away." : "Διαβιβάστηκε.");
                return;
            }

            // A send the provider has not finished is retried later. At that point the Get at the
            // top of this method can find it completed.
            if (response.IsInProgress)
            {
                ScheduleRetry(key, "Ο πάροχος δεν ολοκλήρωσε την επεξεργασία εγκαίρως. Θα ελεγχθεί ξανά.");
                return;
            }

            HandleFailure(key, record, repository, client, response, options.AsTakeAway, externalSystemId);
        }

        private void HandleFailure(DocumentKey key, TransmissionRecord record, FrontRestRepository repository,
            ParochosClient client, ParochosTransmissionResponse response, bool wasTakeAway, string externalSystemId)
        {
            // record is the object loaded before this send's Attempts increment, so
            // record.Attempts is one lower than the stored count.
            var error = response.FormatError();
            var kind = TransmissionErrorClassifier.Classify(response.ErrorCode, response.ErrorCategory, response.ErrorMessage);

            Logger.Info("Parochos: αποτυχία " + key + " [" + kind + "] " + error);

            switch (kind)
            {
                case TransmissionErrorKind.AlreadyExists:
                    // Δεν ξαναστέλνεται: παίρνει το αποτέλεσμα από τον πάροχο.
                    var existing = client.Get(externalSystemId);
                    if (existing.IsCompleted)
                        CompleteSuccess(key, repository, existing, false, "Υπήρχε ήδη στον πάροχο.");
                    else
                    {
                        // Code 1 is written on the paths that retry (RateLimited and Technical).
                        // Code 2 is written on the paths that end in Manual and on PointOfService.
                        repository.WriteFailure(key, 2, error);
                        MarkManual(key, error + Environment.NewLine + "Το παραστατικό υπάρχει στον πάροχο με άλλο αναγνωριστικό.", null);
                    }
                    break;

                case TransmissionErrorKind.RateLimited:
                    // Επανάληψη μετά από 65′.
                    repository.WriteFailure(key, 1, error);
                    // Uses a fixed 65-minute delay instead of the Attempts-based backoff of
                    // ScheduleRetry.
                    _store.Update(key, r =>
                    {
                        r.Status = TransmissionStatus.Retry;
                        r.LastError = error;
                        r.NextAttempt = DateTime.Now.AddMinutes(65);
                    });
                    break;

                case TransmissionErrorKind.PointOfService:
                    repository.WriteFailure(key, 2, error);
                    // The first PointOfService failure switches the document to take away and
                    // makes it due immediately. RunNow makes the wait after this cycle end at
                    // once. A failure that was already sent as take away goes to Manual.
                    if (!wasTakeAway)
                    {
                        // Νέα προσπάθεια αμέσως, ως take away.
                        _store.Update(key, r =>
                        {
                            r.AsTakeAway = true;
                            r.Status = TransmissionStatus.Retry;
                            r.LastError = error;
                            r.NextAttempt = DateTime.Now;
                        });
                        RunNow();
                    }
                    else
                    {
                        MarkManual(key, error, null);
                    }
                    break;

                case TransmissionErrorKind.Technical:
                    repository.WriteFailure(key, 1, error);
                    // record.Attempts is the value from before this send's increment, so this send
                    // is attempt Attempts + 1: manual handling begins on the tenth failed one.
                    if (record.Attempts + 1 >= MaxTechnicalAttempts)
                    {
                        // Γίνεται χειροκίνητος έλεγχος.
                        MarkManual(key, error + Environment.NewLine + "Το σφάλμα επιμένει μετά από " + (record.Attempts + 1) + " προσπάθειες.", null);
                    }
                    else
                    {
                        // ScheduleRetry reads the stored Attempts, which already includes this
                        // send. After the third failed send the delay is 30 minutes.
                        ScheduleRetry(key, error);
                    }
                    break;

                default:
                    // Any other error kind is treated as one that needs intervention and is not
                    // retried.
                    repository.WriteFailure(key, 2, error);
                    MarkManual(key, error, null);
                    break;
            }
        }

        /// <summary>
        /// Ελέγχει ότι το τραπέζι της παραγγελίας είναι ανοιχτό στον πάροχο και ότι περιέχει τα
        /// δελτία παραγγελίας της. Επιστρέφει null όταν όλα είναι εντάξει,
        /// <see cref="TableNotOpen"/> όταν το ίδιο το τραπέζι δεν είναι ανοιχτό (οπότε το παραστατικό
        /// στέλνεται ως take away), και αλλιώς το σφάλμα που εμποδίζει την ανάθεση.
        /// </summary>
        private static string CheckTable(FrontRestDocument document, ParochosClient client, IcgGreciaConfig config)
        {
            // Asks the provider for the open details of this point of service in the configured
            // branch.
            var response = client.ListDetails(new ParochosListDetailsRequest
            {
                CompanyBranchCode = config.Branch.ToString(System.Globalization.CultureInfo.InvariantCulture),
                RefNumber = 0,
                PointOfService = document.PointOfService,
                Filter = 0
            });

            // Throwing the transport exception makes RunCycle end the cycle and schedule a retry,
            // instead of sending without the table check.
            if (!response.Success)
                throw new ParochosTransportException("Αποτυχία ελέγχου τραπεζιού: " + response.FormatError());

            // The provider's point-of-service name is trimmed and compared case-insensitively with
            // the document's.
            var table = (response.Data ?? new List<ParochosPointOfService>())
                .FirstOrDefault(d => String.Equals((d.PointOfService ?? String.Empty).Trim(),
                    document.PointOfService, StringComparison.OrdinalIgnoreCase));

            // No matching table means the table is not open, and the caller sends the document as
            // take away.
            if (table == null) return TableNotOpen;

            // The set holds the ExternalSystemIds of everything open on the table, trimmed and
            // compared case-insensitively.
            var openIds = new HashSet<string>(
                table.Details.Select(d => (d.ExternalSystemId ?? String.Empty).Trim()),
                StringComparer.OrdinalIgnoreCase);

            // If the order forms are A and B and only A is open on the table, the message lists B.
            var missing = document.OrderFormIds.Where(id => !openIds.Contains(id)).ToList();
            if (missing.Count > 0)
                return "Το τραπέζι '" + document.PointOfService + "' είναι ανοιχτό στον πάροχο, αλλά δεν βρέθηκαν σε αυτό τα δελτία παραγγελίας: " + String.Join(", ", missing) + ".";

            return null;
        }

        /// <summary>
        /// Συλλέγει τις πληρωμές που έχει στον πάροχο το παραστατικό, μόνο όταν αφορά πληρωμή με κάρτα.
        /// Ψάχνει με το ExternalSystemId του παραστατικού, με τα παλαιότερα αναγνωριστικά του
        /// και με κάθε προφορτωμένο αίτημα. Διπλές εγγραφές παραλείπονται με βάση το signature.
        /// </summary>
        private List<ParochosPayment> CollectProviderPayments(FrontRestDocument document, string externalSystemId,
            FrontRestRepository repository, ParochosClient client, IcgGreciaConfig config)
        {
            // Card relevance comes from a card attempt on the document, card evidence on any
            // payment, or a payment mapped to the POS or IRIS type.
            var cardRelevant = document.HasCardAttempt
                || document.Payments.Any(p =>
                {
                    if (p.HasCardEvidence) return true;
                    var mapping = config.GetPayment(p.CodFormaPago);
                    return mapping != null && (mapping.AadeType == InvoicePayloadBuilder.AadePos || mapping.AadeType == InvoicePayloadBuilder.AadeIris);
                });

            var collected = new List<ParochosPayment>();
            // Documents without card relevance make no payment calls and get an empty list.
            if (!cardRelevant) return collected;

            // Blank ids are dropped and duplicates removed case-insensitively before each
            // remaining id is queried once.
            var ids = new List<string> { externalSystemId };
            ids.AddRange(document.LegacyExternalSystemIds());
            ids.AddRange(document.PreloadedRequests.Select(p => p.ExternalSystemId));

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in ids.Where(i => !String.IsNullOrWhiteSpace(i)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Payments with no signature are skipped. For duplicate signatures, compared
                // case-insensitively, only the first one seen is kept.
                foreach (var p in client.GetPayments(id).Payments ?? new List<ParochosPayment>())
                    if (!String.IsNullOrWhiteSpace(p.Signature) && seen.Add(p.Signature)) collected.Add(p);
            }

            return collected;
        }

        private void CompleteSuccess(DocumentKey key, FrontRestRepository repository, ParochosTransmissionResponse response,
            bool dryRun, string note)
        {
            var mark = response.Signing.Mark.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // In dry run the database is not written, but the store record still becomes Done with
            // the provider's MARK.
            if (!dryRun)
                repository.WriteSuccess(key, response.Signing);

            Logger.Info("Parochos: " + key + " MARK " + mark + ". " + note);
            MarkDone(key, mark, note);
        }

        private void MarkDone(DocumentKey key, string mark, string note)
        {
            // Clearing LastError and NextAttempt makes ShouldProcess skip the record on status
            // alone.
            _store.Update(key, r =>
            {
                r.Status = TransmissionStatus.Done;
                r.Mark = mark;
                r.LastError = null;
                r.NextAttempt = null;
                r.LastAttempt = DateTime.Now;
                if (!String.IsNullOrWhiteSpace(note)) r.Notes.Add(note);
            });
        }

        private void MarkManual(DocumentKey key, string reason, string request)
        {
            Logger.Info("Parochos: " + key + " χρειάζεται παρέμβαση: " + reason);
            _store.Update(key, r =>
            {
                // Notified is reset only when the record first becomes Manual or its reason
                // changes, so a repeated identical problem keeps its existing Notified value.
                if (r.Status != TransmissionStatus.Manual || r.LastError != reason) r.Notified = null;
                r.Status = TransmissionStatus.Manual;
                r.LastError = reason;
                r.NextAttempt = null;
                r.LastAttempt = DateTime.Now;
                // A null request keeps the LastRequest already stored.
                if (request != null) r.LastRequest = request;
            });
        }

        private void ScheduleRetry(DocumentKey key, string reason)
        {
            _store.Update(key, r =>
            {
                // The index is Attempts minus 1, clamped to the array. Attempts of 0 or 1 give 5
                // minutes, 3 gives 30, and 7 or more give 360.
                var delay = RetryMinutes[Math.Min(Math.Max(r.Attempts - 1, 0), RetryMinutes.Length - 1)];
                r.Status = TransmissionStatus.Retry;
                r.LastError = reason;
                r.LastAttempt = DateTime.Now;
                r.NextAttempt = DateTime.Now.AddMinutes(delay);
            });
        }

        private static bool IsNotFound(ParochosTransmissionResponse response)
        {
            // A null response counts as not found, as does the provider's status 2 with this error
            // code.
            return response == null || (response.Status == 2 && response.ErrorCode == "00080003");
        }

        /// <summary>Περιμένει όσο το EFT είναι απασχολημένο· ο έλεγχος συνεχίζει αμέσως μετά.</summary>
        private void WaitWhileEftBusy()
        {
            // Polls once a second. A stop request during the wait throws the cancellation.
            while (EftActivity.IsBusy)
            {
                if (_stop.Token.WaitHandle.WaitOne(1000)) _stop.Token.ThrowIfCancellationRequested();
            }
        }

        private ParochosClient GetClient(IcgGreciaConfig config)
        {
            // Αλλαγή στοιχείων πρόσβασης = νέα σύνδεση.
            var signature = config.AccountUrl + "|" + config.ApiUser + "|" + config.ApiPassword + "|" + config.SubscriptionKey;
            // The signature covers the URL, user, password and subscription key, so changing any
            // one of them creates a new client.
            if (_client == null || _clientSignature != signature)
            {
                _client = new ParochosClient(config);
                _clientSignature = signature;
            }
            return _client;
        }

        private void SetStatus(string text)
        {
            // Every status change also raises StatusChanged and, during a cycle, a throttled store
            // write.
            StatusText = text;
            RaiseStatus();
        }

        private DateTime _lastStatusWrite = DateTime.MinValue;

        /// <summary>
        /// Γράφει την κατάσταση στο αποθετήριο. Εκτός αν ζητηθεί ρητά, δεν γράφει συχνότερα
        /// από μία φορά κάθε 3 δευτερόλεπτα, για να μη φορτώνει ο δίσκος με περιττά writes.
        /// </summary>
        private void PublishStatus(bool force)
        {
            // Unless forced, writes are spaced at least 3 seconds apart. After a write at
            // 10:00:00, one at 10:00:02 is skipped and one at 10:00:03 goes through.
            if (!force && (DateTime.Now - _lastStatusWrite).TotalSeconds < 3) return;
            _lastStatusWrite = DateTime.Now;

            try
            {
                // A failed status write is logged at debug level and never interrupts
                // transmission.
                _store.WriteStatus(new TransmitterStatus
                {
                    StatusText = (IsRunningCycle ? "Σε εξέλιξη: " : String.Empty) + StatusText,
                    LastCycle = LastCycle,
                    StartDate = StartDate,
                    IsActive = IsActiveTransmitter,
                    DryRun = _settings.ParochosDryRun
                });
            }
            catch (Exception ex)
            {
                Logger.Debug("Parochos: αποτυχία εγγραφής κατάστασης: " + ex.Message);
            }
        }

        private void RaiseStatus()
        {
            // Outside a cycle nothing is written here. Run and RunSingleCycle write the final
            // status with force.
            if (IsRunningCycle) PublishStatus(false);

            try
            {
                // The handler is copied to a local first, so a subscriber removed between the null
                // check and the call does not cause a null call.
                var handler = StatusChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
            catch (Exception ex) { Logger.Error(ex); }
        }
    }
}
