/*
 * Tests frmTransmissions over records of series SCR written straight into the store, waiting for
 * the screen to list them and reading which tab and status cell each record lands in. Row searches
 * the grid of every tab for the Doc cell SCR/n, and Shown strips the count from the tab's text.
 * Until pumps the message loop so the screen can refresh while the test waits. One test drives the
 * screen from frmMain's button through its exclude, copy and send-now actions. Others build the
 * screen directly, or check the automatic checkbox and the database error line.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IxviRo;
using IxviRo.Parochos;
using Xunit;

/// <summary>
/// The transmissions screen (frmTransmissions) over the records of the SQL Server stand-in: which
/// tab and status text each record gets, and its actions reaching the store.
/// </summary>
public class TransmissionsScreenTests
{
    /// <summary>A station reading the stand-in's database through Settings.json (no FrontRest config).</summary>
    static Settings Station() => Ui.WriteSettings(s =>
    {
        // The folder is new and empty, with no FrontRest config in it, so the connection comes
        // from these database fields.
        s.FrontRestFolder = Ui.TempFolder();
        s.DbServer = "127.0.0.1,14330";
        s.DbName = "DBFREST";
        s.DbUsername = "sa";
        s.DbPassword = "sa";
    });

    /// <summary>The station's store as frmMain builds it, holding none of this class's records (series SCR).</summary>
    static TransmissionStateStore Store(Settings settings)
    {
        var store = new TransmissionStateStore(() => FrontRestRepository.BuildConnectionString(IcgGreciaConfig.Load(), settings));
        store.Snapshot();
        // Earlier SCR records are removed, so the screen shows only the record the test creates.
        Ui.Sql("DELETE FROM SELVATRO_PAROCHOS_TRANSMISSIONS WHERE SERIE = 'SCR'");
        return store;
    }

    static DocumentKey Record(TransmissionStateStore store, int numero, Action<TransmissionRecord> change)
    {
        var key = new DocumentKey(1, "SCR", numero, "B");
        // Document n is dated n minutes back with a total of 12.40, then the test's change is
        // applied through Update.
        store.GetOrCreate(key, DateTime.Now.AddMinutes(-numero), 12.40m);
        store.Update(key, change);
        return key;
    }

    static void Until(Func<bool> done)
    {
        // Up to 200 checks 50 ms apart, about ten seconds, pumping window messages each time. The
        // assertion after the loop reports a timeout.
        for (int i = 0; i < 200 && !done(); i++) { Application.DoEvents(); Thread.Sleep(50); }
        Assert.True(done(), "timed out");
    }

    /// <summary>The tab page and grid row showing the document, or null.</summary>
    static Tuple<TabPage, DataGridViewRow> Row(Form screen, int numero) =>
        (from page in Ui.Find<TabControl>(screen, t => true).TabPages.Cast<TabPage>()
         from row in ((DataGridView)page.Controls[0]).Rows.Cast<DataGridViewRow>()
         where (string)row.Cells["Doc"].Value == "SCR/" + numero
         select Tuple.Create(page, row)).FirstOrDefault();

    /// <summary>The tab (without its count) and the status cell of the document's row, or null.</summary>
    static Tuple<string, string> Shown(Form screen, int numero)
    {
        var shown = Row(screen, numero);
        // A tab reads like "Εκκρεμούν (3)", and cutting at the last " (" leaves "Εκκρεμούν". A tab
        // text without " (" would make Substring throw.
        return shown == null ? null : Tuple.Create(shown.Item1.Text.Substring(0, shown.Item1.Text.LastIndexOf(" (")), (string)shown.Item2.Cells["Status"].Value);
    }

    static void Select(Form screen, int numero)
    {
        // The row must already be shown, or shown is null and the next line throws.
        var shown = Row(screen, numero);
        ((TabControl)shown.Item1.Parent).SelectedTab = shown.Item1;
        shown.Item2.Selected = true;
    }

    [Fact]
    public void ScreenOpenedFromTheMainFormExcludesAndRestoresAReceipt()
    {
        var settings = Station();
        var store = Store(settings);
        // LastRequest holds a small JSON, so the copy action has a known text to put on the
        // clipboard.
        var key = Record(store, 1, r => { r.Status = TransmissionStatus.Manual; r.LastRequest = "{\"externalSystemId\":\"SCR-1\"}"; });
        using (var main = new frmMain(false))
        {
            main.Show();
            var button = Ui.Find<Button>(main, b => b.Text == "Διαβιβάσεις");
            ((TabControl)button.Parent.Parent).SelectedTab = (TabPage)button.Parent;
            button.PerformClick();
            var screen = Application.OpenForms.OfType<frmTransmissions>().Single();
            // ShowTransmissions returns the already open screen rather than a second one.
            Assert.Same(screen, main.ShowTransmissions());
            Until(() => Shown(screen, 1) != null);
            Assert.Equal("Χρειάζονται παρέμβαση", Shown(screen, 1).Item1);

            Select(screen, 1);
            // This button toggles the exclusion: this click sets it, and the later click on the
            // same button clears it.
            Ui.Click(screen, "Εξαίρεση / επαναφορά");
            Assert.True(store.Find(key).Excluded);
            Until(() => Shown(screen, 1).Item1 == "Εξαιρέθηκαν");

            Select(screen, 1);
            // Selecting the row fills a text box with its LastRequest, which must appear before
            // the copy is clicked.
            Until(() => Ui.Find<TextBox>(screen, t => t.Text.Contains("SCR-1")) != null);
            Ui.Click(screen, "Αντιγραφή JSON");
            Assert.Equal("{\"externalSystemId\":\"SCR-1\"}", Clipboard.GetText());

            Ui.Click(screen, "Εξαίρεση / επαναφορά");
            Assert.False(store.Find(key).Excluded);
            Until(() => Shown(screen, 1).Item1 == "Χρειάζονται παρέμβαση");

            // The confirmation is answered Yes.
            var answer = new System.Windows.Forms.Timer { Interval = 300, Enabled = true };
            answer.Tick += (s, e) => { foreach (var f in Application.OpenForms.OfType<Form>().Where(f => f.Modal).ToList()) f.DialogResult = DialogResult.Yes; };
            Select(screen, 1);
            Ui.Click(screen, "Αποστολή τώρα");
            answer.Dispose();
            Assert.True(store.Find(key).ForceSend);
            // ForceSend only changes the status text, and the record stays under its Manual tab.
            Until(() => Shown(screen, 1).Item2 == "Αποστολή τώρα (σε αναμονή)");
            screen.Close();
        }
    }

    /// <summary>
    /// Exclusion decides the tab but leaves the status text of the record's state. ForceSend moves
    /// BeforeStart into the pending tab and leaves Manual in its own tab, and in both cases the
    /// status text becomes send-now waiting.
    /// </summary>
    [Theory]
    [InlineData(TransmissionStatus.Pending, false, false, "Εκκρεμούν", "Σε αναμονή")]
    [InlineData(TransmissionStatus.Retry, false, false, "Εκκρεμούν", "Νέα προσπάθεια")]
    [InlineData(TransmissionStatus.DryRun, false, false, "Εκκρεμούν", "Δοκιμή: έτοιμο για αποστολή")]
    [InlineData(TransmissionStatus.Manual, false, false, "Χρειάζονται παρέμβαση", "Χρειάζεται παρέμβαση")]
    [InlineData(TransmissionStatus.Manual, true, false, "Χρειάζονται παρέμβαση", "Αποστολή τώρα (σε αναμονή)")]
    [InlineData(TransmissionStatus.BeforeStart, false, false, "Πριν την έναρξη", "Πριν την έναρξη")]
    [InlineData(TransmissionStatus.BeforeStart, true, false, "Εκκρεμούν", "Αποστολή τώρα (σε αναμονή)")]
    [InlineData(TransmissionStatus.Done, true, false, "Ολοκληρώθηκαν", "Διαβιβάστηκε")]
    [InlineData(TransmissionStatus.Retry, false, true, "Εξαιρέθηκαν", "Νέα προσπάθεια")]
    public void EachRecordIsShownUnderTheTabAndStatusOfItsState(TransmissionStatus status, bool forceSend, bool excluded, string tab, string text)
    {
        var settings = Station();
        var store = Store(settings);
        Record(store, 1, r => { r.Status = status; r.ForceSend = forceSend; r.Excluded = excluded; });
        // The screen is built directly on a service over the test's own store, without frmMain.
        using (var screen = new frmTransmissions(new TransmissionService(settings, store), settings))
        {
            screen.Show();
            Until(() => Shown(screen, 1) != null);
            Assert.Equal(Tuple.Create(tab, text), Shown(screen, 1));
        }
    }

    [Fact]
    public void UntickedAutomaticTransmissionIsSavedAndStopsTheNextCycle()
    {
        var settings = Station();
        settings.ParochosAutoTransmit = true;
        settings.Save();
        var service = new TransmissionService(settings, Store(settings));
        using (var screen = new frmTransmissions(service, settings))
        {
            screen.Show();
            // Unticking saves the setting at once: a fresh Settings.Load already reads false.
            Ui.Find<CheckBox>(screen, c => c.Text == "Αυτόματη διαβίβαση").Checked = false;
            Assert.False(Settings.Load().ParochosAutoTransmit);
            // The service was built before the change, and its next cycle still reports automatic
            // transmission as off.
            service.RunSingleCycle();
            Assert.Equal("Η αυτόματη διαβίβαση είναι απενεργοποιημένη.", service.StatusText);
        }
    }

    [Fact]
    public void DatabaseThatCannotBeReadShowsItsErrorInTheStatusLine()
    {
        // A FrontRest config that can't be read leaves frmMain's store without a connection.
        System.IO.File.WriteAllText(System.IO.Path.Combine(Station().FrontRestFolder, IcgGreciaConfig.FileName), "{");
        using (var main = new frmMain(false))
        using (var screen = main.ShowTransmissions())
        {
            // The status label shows the read failure followed by the store's own message.
            Until(() => Ui.Find<Label>(screen, l => l.Text == "Δεν ήταν δυνατή η ανάγνωση από τη βάση: Δεν είναι διαθέσιμη η σύνδεση με τη βάση του FrontRest.") != null);
        }
    }
}
