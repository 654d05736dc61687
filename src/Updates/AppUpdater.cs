/*
 * Checks an update manifest on a background thread, downloads and verifies the newer package, and
 * hands installation to a separate process. Run drives the cycle: after an initial delay it calls
 * Check at most once per CheckInterval and, between checks, polls TryInstall every
 * InstallPollInterval. Check and TryInstall share _pending and _pendingZip, and both run only on
 * the updater thread. Once TryInstall launches the applier and raises ExitRequested, the loop ends
 * and the host is expected to close.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;

namespace IxviRo.Updates
{
    /// <summary>
    /// Αυτόματες αναβαθμίσεις από ένα σταθερό URL. Το πρόγραμμα ελέγχει κάθε 3 ώρες το manifest·
    /// αν υπάρχει νεότερη έκδοση, κατεβάζει το zip (με έλεγχο SHA256) και την εγκαθιστά μέσα στο
    /// διάστημα εγκατάστασης του manifest. Η εγκατάσταση γίνεται από ξεχωριστή διεργασία
    /// (IxviRo.UpdateApplier.exe), ενώ η εφαρμογή καλείται να τερματιστεί.
    /// </summary>
    public sealed class AppUpdater : IDisposable
    {
        /// <summary>
        /// Reports the version of the assembly containing this class, which is what manifest
        /// versions are compared against.
        /// </summary>
        public static Version CurrentVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        /// <summary>Σταθερό σημείο ανάγνωσης — το αρχείο αρχείων αναβάθμισης.</summary>
        public const string ManifestUrl = "https://updates.example/eftposcon/update.json";

        public static TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(3);
        private static readonly TimeSpan InstallPollInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Download folder. It falls back to the temp folder when the shared data folder cannot be
        /// created.
        /// </summary>
        private readonly string _workFolder;
        private readonly string _manifestUrl;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private Thread _thread;

        /// <summary>Τελευταίο μήνυμα κατάστασης για την οθόνη Βοήθεια.</summary>
        public string StatusText { get; private set; } = "Δεν έχει γίνει έλεγχος.";

        /// <summary>Ξεκίνησε η εγκατάσταση· η εφαρμογή πρέπει να τερματιστεί.</summary>
        public event EventHandler ExitRequested;

        /// <summary>
        /// The verified manifest and zip waiting for installation. A null manifest means nothing is
        /// waiting.
        /// </summary>
        private UpdateManifest _pending;
        private string _pendingZip;

        /// <param name="manifestUrl">Settings.UpdateManifestUrl; empty keeps <see cref="ManifestUrl"/>.</param>
        public AppUpdater(string manifestUrl = null)
        {
            _manifestUrl = string.IsNullOrEmpty(manifestUrl) ? ManifestUrl : manifestUrl;
            _workFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Selvatro", "EftPosConUpdates");
            // Under Mono CommonApplicationData is /usr/share, writable only by root.
            try { Directory.CreateDirectory(_workFolder); }
            catch (UnauthorizedAccessException) { _workFolder = Path.Combine(Path.GetTempPath(), "EftPosConUpdates"); }
        }

        public void Start()
        {
            // A second Start call is ignored, so only one updater thread ever exists per instance.
            if (_thread != null) { return; }
            _thread = new Thread(Run) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "AppUpdater" };
            _thread.Start();
        }

        public void Dispose()
        {
            // Cancelling signals the wait handle that Run blocks on, so the thread exits at its
            // next wait rather than mid-download.
            _stop.Cancel();
        }

        private void Run()
        {
            // WaitOne returns true when cancellation fires, so a Dispose during the first delay
            // ends the thread before any check.
            if (_stop.Token.WaitHandle.WaitOne(FirstCheckDelay)) { return; }
            // MinValue makes the first pass run Check immediately.
            DateTime nextCheck = DateTime.MinValue;
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    if (DateTime.Now >= nextCheck)
                    {
                        Check();
                        nextCheck = DateTime.Now + CheckInterval;
                    }
                    // A true result means the applier was started, so the loop stops for good.
                    if (_pending != null && TryInstall()) { break; }
                }
                catch (Exception ex)
                {
                    StatusText = "Σφάλμα ελέγχου αναβάθμισης: " + ex.Message;
                    Logger.Error(ex);
                    // A failed check is retried only after a full interval, not on every
                    // five-minute poll.
                    nextCheck = DateTime.Now + CheckInterval;
                }
                if (_stop.Token.WaitHandle.WaitOne(InstallPollInterval)) { break; }
            }
        }

        private void Check()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            UpdateManifest manifest;
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                // The tick-count query string and the no-cache header keep proxies from returning
                // a stale manifest.
                string json = client.DownloadString(_manifestUrl + "?t=" + DateTime.UtcNow.Ticks);
                manifest = JsonConvert.DeserializeObject<UpdateManifest>(json);
            }
            Version remote = manifest?.ParsedVersion;
            if (remote == null || string.IsNullOrWhiteSpace(manifest.Url) || string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                StatusText = "Μη έγκυρο αρχείο αναβάθμισης.";
                return;
            }
            if (remote <= CurrentVersion)
            {
                _pending = null;
                StatusText = "Η εφαρμογή είναι ενημερωμένη (" + CurrentVersion + ").";
                return;
            }
            // An update not yet offered to this customer's VAT number also clears anything
            // pending.
            if (!manifest.AppliesTo(ReadVatNumber()))
            {
                _pending = null;
                StatusText = "Η έκδοση " + remote + " δεν έχει διατεθεί ακόμα σε αυτόν τον πελάτη.";
                return;
            }

            string zipPath = Path.Combine(_workFolder, "IxviRo-" + remote + ".zip");
            // An already-downloaded zip whose hash still matches is reused, so a new download
            // happens only when the file is missing or differs.
            if (!File.Exists(zipPath) || !HashMatches(zipPath, manifest.Sha256))
            {
                // The folder is created again in case it was removed after construction.
                Directory.CreateDirectory(_workFolder);
                string tempPath = zipPath + ".download";
                using (var client = new WebClient())
                {
                    // A relative Url is resolved against the manifest location, so "pkg.zip" lands
                    // beside update.json, while an absolute Url is used unchanged.
                    client.DownloadFile(new Uri(new Uri(_manifestUrl), manifest.Url), tempPath);
                }
                if (!HashMatches(tempPath, manifest.Sha256))
                {
                    File.Delete(tempPath);
                    StatusText = "Το αρχείο της έκδοσης " + remote + " δεν πέρασε τον έλεγχο SHA256.";
                    Logger.Info("Updater: " + StatusText);
                    return;
                }
                // File.Move refuses an existing destination, so the stale zip is removed first.
                if (File.Exists(zipPath)) { File.Delete(zipPath); }
                File.Move(tempPath, zipPath);
            }

            _pending = manifest;
            _pendingZip = zipPath;
            StatusText = "Η έκδοση " + remote + " είναι έτοιμη για εγκατάσταση ("
                + manifest.InstallWindowStart + "-" + manifest.InstallWindowEnd + ").";
            Logger.Info("Updater: " + StatusText);
        }

        private bool TryInstall()
        {
            // Without the immediate flag, installation waits for the manifest's time window;
            // polling retries every five minutes.
            if (!_pending.InstallImmediately && !_pending.IsInsideInstallWindow(DateTime.Now)) { return false; }
            // Ποτέ δεν κλείνουμε το πρόγραμμα ανάμεσα σε μια πληρωμή και την απόδειξή της.
            if (IxviRo.Parochos.EftActivity.IsBusy) { return false; }
            // The zip is rehashed before use. If it no longer matches, the pending update is
            // dropped until the next scheduled Check downloads it again.
            if (!File.Exists(_pendingZip) || !HashMatches(_pendingZip, _pending.Sha256))
            {
                _pending = null;
                return false;
            }

            // Το τρέχον εκτελέσιμο αντιγράφεται στον φάκελο εργασίας και τρέχει ως installer.
            string selfPath = Assembly.GetExecutingAssembly().Location;
            string installedFolder = Path.GetDirectoryName(selfPath);
            string applierPath = Path.Combine(_workFolder, "IxviRo.UpdateApplier.exe");
            // The running executable doubles as the applier, so it is copied, together with its
            // config, outside the installed folder, which the applier will overwrite.
            File.Copy(selfPath, applierPath, true);
            string baseConfig = selfPath + ".config";
            if (File.Exists(baseConfig)) { File.Copy(baseConfig, applierPath + ".config", true); }

            Logger.Info("Updater: εγκατάσταση έκδοσης " + _pending.Version + ".");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = applierPath,
                Arguments = UpdateApplier.BuildArguments(
                    System.Diagnostics.Process.GetCurrentProcess().Id,
                    _pendingZip,
                    installedFolder,
                    CurrentVersion.ToString()),
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = _workFolder
            });
            // Handlers must shut the application down; the applier receives this process id.
            ExitRequested?.Invoke(this, EventArgs.Empty);
            return true;
        }

        private static string ReadVatNumber()
        {
            // Any failure reading the configuration yields null instead of aborting the check.
            try { return IxviRo.Parochos.IcgGreciaConfig.Load().IssuerVatNumber; }
            catch { return null; }
        }

        private static bool HashMatches(string file, string expected)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                // BitConverter yields dash-separated pairs, for example bytes AB 01 give "AB-01",
                // so the dashes are stripped to get "AB01", which is compared case-insensitively
                // with the trimmed expected hash; a null expected becomes empty and never matches.
                string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
                return string.Equals(actual, (expected ?? string.Empty).Trim(),
                    StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
