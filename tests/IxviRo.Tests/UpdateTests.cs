using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using IxviRo.Updates;
using Xunit;

public class UpdateTests
{
    /// <summary>
    /// The updater's first pass over a manifest served from a folder (file:// stands in for the
    /// server; the site's VAT number comes from the FrontRest folder's IcgGrecia.json). The install
    /// window is empty, so a package that is accepted is only staged, never installed.
    /// </summary>
    [Theory]
    [InlineData("99.0.0.0", "", true, "Η έκδοση 99.0.0.0 είναι έτοιμη για εγκατάσταση")]
    [InlineData("99.0.0.0", "123456789", true, "Η έκδοση 99.0.0.0 είναι έτοιμη για εγκατάσταση")]
    [InlineData("99.0.0.0", "999999999", true, "Η έκδοση 99.0.0.0 δεν έχει διατεθεί ακόμα")]
    [InlineData("0.9", "", true, "Η εφαρμογή είναι ενημερωμένη")]
    [InlineData("x", "", true, "Μη έγκυρο αρχείο αναβάθμισης.")]
    [InlineData("99.0.0.0", "", false, "Το αρχείο της έκδοσης 99.0.0.0 δεν πέρασε τον έλεγχο SHA256.")]
    public void FirstCheckStagesOnlyANewerVerifiedPackageMeantForThisSite(string version, string vat, bool rightHash, string status)
    {
        var folder = Ui.TempFolder();
        Ui.WriteSettings(s => s.FrontRestFolder = folder);
        File.WriteAllText(Path.Combine(folder, "IcgGrecia.json"), "{\"IssuerVatNumber\":\"123456789\"}");
        var zip = Path.Combine(folder, "p.zip");
        File.WriteAllText(zip, "package");
        string sha;
        using (var sha256 = SHA256.Create()) sha = BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "");
        if (!rightHash) sha = new string('0', 64);
        File.WriteAllText(Path.Combine(folder, "update.json"), $"{{\"version\":\"{version}\",\"url\":\"p.zip\",\"sha256\":\"{sha}\"," +
            $"\"installWindowStart\":\"00:00\",\"installWindowEnd\":\"00:00\",\"vatNumbers\":[{(vat == "" ? "" : "\"" + vat + "\"")}]}}");

        AppUpdater.FirstCheckDelay = TimeSpan.Zero;
        var updater = new AppUpdater("file://" + folder + "/update.json");
        try
        {
            var initial = updater.StatusText;
            updater.Start();
            for (int i = 0; i < 100 && updater.StatusText == initial; i++) Thread.Sleep(100);
            Assert.StartsWith(status, updater.StatusText);
        }
        finally
        {
            updater.Dispose();
            AppUpdater.FirstCheckDelay = TimeSpan.FromMinutes(2);
        }
    }

    [Theory]
    [InlineData("03:00", "06:00", "04:00", true)]
    [InlineData("03:00", "06:00", "06:00", false)]
    [InlineData("23:00", "02:00", "01:59", true)]
    [InlineData("23:00", "02:00", "12:00", false)]
    [InlineData("3 π.μ.", "06:00", "04:00", false)]
    public void InstallWindowEndIsExclusiveAndMayCrossMidnight(string start, string end, string now, bool inside)
    {
        var manifest = new UpdateManifest { InstallWindowStart = start, InstallWindowEnd = end };
        Assert.Equal(inside, manifest.IsInsideInstallWindow(DateTime.Today + TimeSpan.Parse(now)));
    }

    /// <summary>
    /// The applier waits for the old program to exit, replaces its files except Settings.json, and
    /// puts the old files back when the new program exits at once (an assembly with no entry
    /// point, which mono refuses to run).
    /// </summary>
    [Fact]
    public void ApplierKeepsSettingsAndRollsBackAProgramThatExitsAtOnce()
    {
        var install = Ui.TempFolder();
        var oldExe = typeof(FactAttribute).Assembly.Location;
        File.Copy(oldExe, Path.Combine(install, "IxviRo.exe"));
        File.WriteAllText(Path.Combine(install, "Settings.json"), "site");
        var package = Ui.TempFolder();
        File.Copy(typeof(Newtonsoft.Json.JsonConvert).Assembly.Location, Path.Combine(package, "IxviRo.exe"));
        File.WriteAllText(Path.Combine(package, "Settings.json"), "package");
        Directory.CreateDirectory(Path.Combine(package, "sub"));
        File.WriteAllText(Path.Combine(package, "sub", "new.txt"), "new");
        var zip = Path.Combine(package, "IxviRo-9.0.0.0.zip");
        Process.Start(new ProcessStartInfo("python3", $"-m zipfile -c {zip} IxviRo.exe Settings.json sub") { WorkingDirectory = package, UseShellExecute = false }).WaitForExit();

        // The old program, as for the real applier, is not a child of the process that waits for it.
        var shell = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 2 >/dev/null & echo $!\"") { RedirectStandardOutput = true, UseShellExecute = false });
        Assert.Equal(4, UpdateApplier.Run(new[] { UpdateApplier.Switch, shell.StandardOutput.ReadLine(), zip, install, "1.0.0.0" }));
        Assert.Equal(File.ReadAllBytes(oldExe), File.ReadAllBytes(Path.Combine(install, "IxviRo.exe")));
        Assert.Equal("site", File.ReadAllText(Path.Combine(install, "Settings.json")));
        Assert.False(File.Exists(Path.Combine(install, "sub", "new.txt")));
        var backup = Directory.GetDirectories(Path.Combine(install, "UpdateBackup")).Single();
        Assert.True(File.Exists(Path.Combine(backup, "IxviRo.exe")));
        Assert.False(File.Exists(Path.Combine(backup, "Settings.json")));
        var log = File.ReadAllText(Path.Combine(install, "update.log"));
        Assert.Contains("Αντικαταστάθηκαν 2 αρχεία", log);
        Assert.Contains("Επαναφέρθηκε η προηγούμενη έκδοση.", log);
    }
}
