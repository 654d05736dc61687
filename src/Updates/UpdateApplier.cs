using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace IxviRo.Updates
{
    /// <summary>
    /// Installs a prepared update from a separate process once the application has exited,
    /// then starts the new version; a failed or crashing update is rolled back.
    /// Runs only when started with the switch <see cref="Switch"/>.
    /// </summary>
    public static class UpdateApplier
    {
        public const string Switch = "--apply-update";

        /// <summary>How long a fresh build must keep running before it is accepted; exiting sooner triggers a rollback.</summary>
        private static readonly TimeSpan HealthCheck = TimeSpan.FromSeconds(60);

        /// <summary>Files the update never overwrites: the terminal's own settings.</summary>
        private static readonly HashSet<string> Preserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Settings.json" };

        private const string ExeName = "IxviRo.exe";

        public static string BuildArguments(int processId, string zip, string installFolder, string oldVersion)
        {
            // The install folder is trimmed of a trailing backslash because a quoted argument
            // ending in \" would escape the closing quote and merge the following arguments.
            return $"{Switch} {processId} \"{zip}\" \"{installFolder.TrimEnd('\\')}\" \"{oldVersion}\"";
        }

        /// <summary>
        /// Expects args as built by BuildArguments: switch, process id, zip, install folder, old
        /// version. Returns 0 on success, 1 on an unexpected error, 2 if the app never exited, 3 if
        /// file replacement failed and 4 if the new build exited during the health check.
        /// </summary>
        public static int Run(string[] args)
        {
            // Read before the try so the catch block can still restart the app and the log can sit
            // beside it; with fewer than four arguments the log goes to the temp folder.
            var install = args.Length > 3 ? args[3] : null;
            var log = install != null ? Path.Combine(install, "update.log") : Path.Combine(Path.GetTempPath(), "IxviRo-update.log");

            try
            {
                var pid = int.Parse(args[1]);
                var zip = args[2];
                // Only names the backup folder, so a missing version falls back to a fixed word.
                var oldVersion = args.Length > 4 ? args[4] : "old";
                Log(log, $"Έναρξη αναβάθμισης από {oldVersion} με {Path.GetFileName(zip)}");

                // Wait for the application to actually release its files
                if (!WaitForExit(pid, TimeSpan.FromMinutes(2)))
                {
                    Log(log, "Η εφαρμογή δεν έκλεισε. Η αναβάθμιση ακυρώθηκε.");
                    return 2;
                }
                Thread.Sleep(1000); // small safety margin after the process object has gone

                // The timestamp keeps repeated updates from the same old version in separate
                // backup folders.
                var backup = Path.Combine(install, "UpdateBackup", $"{oldVersion}_{DateTime.Now:yyyyMMddHHmmss}");
                // Lists only the files already replaced, so a rollback touches exactly those and
                // nothing left untouched by a partial extract.
                var written = new List<string>();

                try
                {
                    Extract(zip, install, backup, written);
                }
                catch (Exception ex)
                {
                    Log(log, $"Σφάλμα κατά την αντικατάσταση αρχείων: {ex.Message}. Επαναφορά.");
                    Restore(backup, install, written, log);
                    StartApp(install);
                    // The previous build is restarted even after a failed install, so the terminal
                    // keeps a running application.
                    return 3;
                }

                Log(log, $"Αντικαταστάθηκαν {written.Count} αρχεία. Εκκίνηση νέας έκδοσης.");
                var app = StartApp(install);

                // A build that crashes on startup, or exits at once, is worse than the one it
                // replaced: put the previous one back so the terminal is never left without a
                // working copy
                if (app != null && app.WaitForExit((int)HealthCheck.TotalMilliseconds))
                {
                    Log(log, $"Η νέα έκδοση τερμάτισε μέσα σε {HealthCheck.TotalSeconds} δευτ. (κωδικός {app.ExitCode}). Επαναφορά προηγούμενης.");
                    Restore(backup, install, written, log);
                    StartApp(install);
                    return 4;
                }

                Log(log, "Η αναβάθμιση ολοκληρώθηκε.");
                // Runs only after a successful update, so the backup just used for a rollback is
                // never deleted first.
                CleanOldBackups(Path.Combine(install, "UpdateBackup"), keep: 3);
                return 0;
            }
            catch (Exception ex)
            {
                Log(log, $"Απρόσμενο σφάλμα: {ex}");
                // Never leave the terminal with no running application
                if (install != null && !IsAppRunning(install)) StartApp(install);
                return 1;
            }
        }

        /// <summary>Unzips into the install folder, saving each replaced file to the backup folder.</summary>
        private static void Extract(string zip, string installFolder, string backup, List<string> written)
        {
            using (var archive = ZipFile.OpenRead(zip))
            {
                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name)) continue;          // folder entry
                    if (Preserved.Contains(entry.Name)) continue;            // the terminal's settings, never replaced by the package's copy

                    var relative = entry.FullName.Replace('/', '\\');
                    // GetFullPath resolves ".." segments, which lets the following prefix check
                    // see where an entry really lands.
                    var target = Path.GetFullPath(Path.Combine(installFolder, relative));

                    // zip-slip: refuse anything that lands outside the install folder
                    if (!target.StartsWith(Path.GetFullPath(installFolder), StringComparison.OrdinalIgnoreCase)) continue;

                    // A file is backed up only if it already existed; in Restore, a missing backup
                    // then means the file is new and is deleted.
                    if (File.Exists(target))
                    {
                        var saved = Path.Combine(backup, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(saved));
                        File.Copy(target, saved, overwrite: true);
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    var temp = target + ".new";
                    entry.ExtractToFile(temp, overwrite: true);
                    Retry(() => File.Copy(temp, target, overwrite: true));
                    File.Delete(temp);
                    // Recorded only after the copy succeeds, so a failed entry is never restored
                    // or deleted.
                    written.Add(relative);
                }
            }
        }

        /// <summary>
        /// Each file is restored on its own, so one failure is logged and the rest are still put
        /// back.
        /// </summary>
        private static void Restore(string backup, string installFolder, List<string> written, string log)
        {
            foreach (var relative in written)
            {
                try
                {
                    var saved = Path.Combine(backup, relative);
                    var target = Path.Combine(installFolder, relative);
                    if (File.Exists(saved))
                        Retry(() => File.Copy(saved, target, overwrite: true));
                    else if (File.Exists(target))
                        Retry(() => File.Delete(target));     // file that did not exist before the update
                }
                catch (Exception ex)
                {
                    Log(log, $"Αποτυχία επαναφοράς {relative}: {ex.Message}");
                }
            }
            Log(log, "Επαναφέρθηκε η προηγούμενη έκδοση.");
        }

        private static Process StartApp(string installFolder)
        {
            var exe = Path.Combine(installFolder, ExeName);
            if (!File.Exists(exe)) return null;
            return Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = installFolder, UseShellExecute = true });
        }

        private static bool IsAppRunning(string installFolder)
        {
            var exe = Path.Combine(installFolder, ExeName);
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)).Any(p =>
            {
                // MainModule can throw for processes owned by other users or of another bitness;
                // those count as not ours. Under Mono the main module is mono itself, so there the
                // process name (the assembly's) is all that identifies the program.
                try { return string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(p.MainModule.FileName).StartsWith("mono"); }
                catch { return false; }
            });
        }

        private static bool WaitForExit(int processId, TimeSpan timeout)
        {
            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    // Mono's WaitForExit returns false at once for a process that is not our child;
                    // HasExited works there, so it is polled.
                    var until = DateTime.Now + timeout;
                    while (!process.HasExited && DateTime.Now < until) Thread.Sleep(200);
                    return process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has that id, meaning the
                // app has already exited.
                return true;     // already gone
            }
        }

        private static void CleanOldBackups(string folder, int keep)
        {
            try
            {
                if (!Directory.Exists(folder)) return;
                // Keeps the three newest backups by creation time and deletes the rest.
                foreach (var dir in new DirectoryInfo(folder).GetDirectories().OrderByDescending(d => d.CreationTime).Skip(keep))
                    dir.Delete(recursive: true);
            }
            catch { /* not important enough to roll anything back for */ }
        }

        /// <summary>
        /// Up to 10 attempts one second apart for files that are locked briefly, about 9 seconds in
        /// all; the tenth failure is thrown to the caller.
        /// </summary>
        private static void Retry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try { action(); return; }
                catch (IOException) when (attempt < 10) { Thread.Sleep(1000); }
                catch (UnauthorizedAccessException) when (attempt < 10) { Thread.Sleep(1000); }
            }
        }

        private static void Log(string path, string message)
        {
            try { File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}"); }
            catch { /* the log must never be the reason an update fails */ }
        }
    }
}
