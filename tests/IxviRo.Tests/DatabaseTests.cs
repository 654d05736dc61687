/*
 * Runs DbService and TransmissionStateStore against a SQL Server database on a local port: a tip
 * written to a ticket and its payment lines, a transmission record created, changed, flagged,
 * notified and pruned, meta values and terminal status overwritten, and a lock held by one
 * TransmitterLock at a time. Rows stay in the shared database between tests, so each test uses its
 * own series, meta names are made unique, and counts are compared with a figure taken first.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using IxviRo;
using IxviRo.Parochos;
using IxviRo.Services;
using Xunit;

/// <summary>
/// The program's own database code against the SQL Server stand-in ("sql" in stubs/StandIns), which
/// tests/run.sh starts on a fresh database with the ICG tables and none of the program's.
/// </summary>
public class DatabaseTests
{
    /// <summary>
    /// Only the server is set, so database, user and password keep the Settings defaults and feed
    /// both DbService and ConnectionString.
    /// </summary>
    static readonly Settings Db = new Settings { DbServer = "127.0.0.1,14330" };

    /// <summary>The connection string FrontRestRepository.BuildConnectionString makes of these settings.</summary>
    static string ConnectionString => new SqlConnectionStringBuilder
    {
        DataSource = Db.DbServer,
        InitialCatalog = Db.DbName,
        UserID = Db.DbUsername,
        Password = Db.DbPassword,
        ConnectTimeout = 15,
        ApplicationName = "IxviRo.Parochos"
    }.ConnectionString;

    [Fact]
    public void TipIsWrittenToTheTicketAndEachOfItsPayments()
    {
        // Ticket TP 7 has a total of 20 split over payment lines of 15 and 5, while ticket TP 8
        // has one line of 9 and must stay untouched.
        Ui.Sql("INSERT INTO TIQUETSCAB (FO, SERIE, NUMERO, N, TOTALNETO, PROPINA) VALUES (1, 'TP', 7, 'B', 20, 0), (1, 'TP', 8, 'B', 9, 0)");
        Ui.Sql("INSERT INTO TIQUETSPAG (FO, SERIE, NUMERO, N, NUMLINEA, IMPORTE, PROPINA) VALUES (1, 'TP', 7, 'B', 1, 15, 0), (1, 'TP', 7, 'B', 2, 5, 0), (1, 'TP', 8, 'B', 1, 9, 0)");

        var db = new DbService(Db.DbServer, Db.DbName, Db.DbUsername, Db.DbPassword);

        // Three rows change: the header of TP 7 and both of its payment lines, each getting the
        // whole 1.50 rather than a share of it.
        Assert.Equal(3, db.UpdateFrontRestTips(1.50m, "TP", "7"));
        // The values are converted to double so the comparison does not depend on the column's
        // numeric type.
        Assert.Equal(new[] { 1.5, 0 }, Ui.Sql("SELECT PROPINA FROM TIQUETSCAB WHERE SERIE = 'TP' ORDER BY NUMERO").Select(r => Convert.ToDouble(r[0])));
        Assert.Equal(new[] { 1.5, 1.5, 0 }, Ui.Sql("SELECT PROPINA FROM TIQUETSPAG WHERE SERIE = 'TP' ORDER BY NUMERO, NUMLINEA").Select(r => Convert.ToDouble(r[0])));
    }

    [Fact]
    public void StateStoreCreatesItsTablesAndKeepsARecordThroughItsChanges()
    {
        var store = new TransmissionStateStore(() => ConnectionString);
        var key = new DocumentKey(3, "ST", 101, "B");
        // Milliseconds are included so the IssueDate assert checks that they survive the round
        // trip.
        var issued = new DateTime(2026, 3, 2, 13, 45, 10, 120);

        Assert.Null(store.Find(key));
        store.GetOrCreate(key, issued, 24.80m);
        var record = store.Find(key);
        Assert.Equal(TransmissionStatus.Pending, record.Status);
        Assert.Equal(issued, record.IssueDate);
        Assert.Equal(24.80m, record.Total);
        Assert.Equal(TransmissionStateStore.TerminalName, record.Terminal);
        Assert.NotEqual(default(DateTime), record.UpdatedAt);

        // A request of more than 5000 characters checks that LastRequest comes back whole.
        var request = "{\"externalSystemId\":\"" + new string('x', 5000) + "\"}";
        store.Update(key, r =>
        {
            r.Status = TransmissionStatus.Retry;
            r.Attempts = 2;
            r.ExternalSystemId = "{5B2E0C6A-0000-4000-8000-000000000001}";
            // Greek text checks that notes keep non-ASCII characters.
            r.Notes.Add("Σφάλμα σύνδεσης");
            r.RecentSends.Add(issued.AddMinutes(5));
            r.NextAttempt = issued.AddMinutes(20);
            r.LastRequest = request;
            r.AsTakeAway = true;
        });
        record = store.Find(key);
        Assert.Equal(TransmissionStatus.Retry, record.Status);
        Assert.Equal(2, record.Attempts);
        Assert.Equal("{5B2E0C6A-0000-4000-8000-000000000001}", record.ExternalSystemId);
        Assert.Equal(new[] { "Σφάλμα σύνδεσης" }, record.Notes);
        Assert.Equal(new[] { issued.AddMinutes(5) }, record.RecentSends);
        Assert.Equal(issued.AddMinutes(20), record.NextAttempt);
        Assert.Equal(request, record.LastRequest);
        Assert.True(record.AsTakeAway);
        Assert.False(record.ForceSend);

        // By the asserts below, the first argument sets ForceSend, a null second argument leaves
        // Excluded false, and a true third argument clears NextAttempt and LastRequest while
        // Status stays Retry.
        store.SetUserFlags(key, true, null, true);
        var listed = store.Snapshot().Single(r => r.Key.Equals(key));
        Assert.True(listed.ForceSend);
        Assert.False(listed.Excluded);
        Assert.Null(listed.NextAttempt);
        Assert.Equal(TransmissionStatus.Retry, listed.Status);
        Assert.Null(listed.LastRequest);
        Assert.True(store.HasForceSendRequests());

        store.SetUserFlags(key, false, true, false);
        record = store.Find(key);
        Assert.False(record.ForceSend);
        Assert.True(record.Excluded);
        Assert.False(store.HasForceSendRequests());
    }

    [Fact]
    public void ManualRecordsAreCountedAndReportedOnce()
    {
        var store = new TransmissionStateStore(() => ConnectionString);
        var key = new DocumentKey(3, "MN", 55, "B");
        // Other records may already be Manual from earlier runs, so the count is taken first and
        // then checked to grow by exactly one.
        int before = store.CountOpenManual();
        store.GetOrCreate(key, new DateTime(2026, 3, 3, 9, 0, 0), 10m);
        store.Update(key, r => r.Status = TransmissionStatus.Manual);

        Assert.Equal(before + 1, store.CountOpenManual());
        var unnotified = store.GetUnnotifiedManual();
        Assert.Contains(unnotified, r => r.Key.Equals(key));
        // Marking the listed records notified sets Notified and drops them from later
        // GetUnnotifiedManual results.
        store.MarkNotified(unnotified, DateTime.Now);
        Assert.DoesNotContain(store.GetUnnotifiedManual(), r => r.Key.Equals(key));
        Assert.NotNull(store.Find(key).Notified);

        store.Update(key, r => r.Status = TransmissionStatus.Done);
        // With an age of minus one day, even the record marked Done a moment ago falls past the
        // cutoff, so it is removed.
        store.Prune(TimeSpan.FromDays(-1));
        Assert.Null(store.Find(key));
    }

    [Fact]
    public void MetaValuesAndTerminalStatusAreInsertedThenUpdated()
    {
        var store = new TransmissionStateStore(() => ConnectionString);
        // A fresh name on each run means GetMeta starts with no value even in a reused database.
        var name = "LAST_CHECK_" + Guid.NewGuid().ToString("N");
        Assert.Null(store.GetMeta(name));
        store.SetMeta(name, "2026-03-02");
        // The second SetMeta replaces the value, since GetMeta then returns only the later one.
        store.SetMeta(name, "2026-03-03");
        Assert.Equal("2026-03-03", store.GetMeta(name));

        var cycle = new DateTime(2026, 3, 3, 10, 15, 0);
        store.WriteStatus(new TransmitterStatus { StatusText = "Έναρξη", IsActive = false });
        // ReadActiveStatus returns this second write, and StartDate stays null because neither
        // write set it.
        store.WriteStatus(new TransmitterStatus { StatusText = "Ολοκληρώθηκε", LastCycle = cycle, IsActive = true, DryRun = true });
        var status = store.ReadActiveStatus();
        Assert.Equal(TransmissionStateStore.TerminalName, status.Terminal);
        Assert.Equal("Ολοκληρώθηκε", status.StatusText);
        Assert.Equal(cycle, status.LastCycle);
        Assert.Null(status.StartDate);
        Assert.True(status.IsActive);
        Assert.True(status.DryRun);
    }

    [Fact]
    public void OnlyOneTransmitterHoldsTheLockUntilItLetsGo()
    {
        using (var first = new TransmitterLock(ConnectionString))
        using (var second = new TransmitterLock(ConnectionString))
        {
            Assert.True(first.TryAcquire());
            // A second TryAcquire by the holder still succeeds, while the other session is
            // refused.
            Assert.True(first.TryAcquire());
            Assert.False(second.TryAcquire());

            first.Release();
            // The server frees a session's lock when it sees the session's connection close.
            bool taken = false;
            // Polls up to 50 times at 100 ms intervals, about five seconds, until the second lock
            // takes over.
            for (int i = 0; i < 50 && !(taken = second.TryAcquire()); i++) Thread.Sleep(100);
            Assert.True(taken);
            // Once the second session holds the lock, the released one cannot take it back.
            Assert.False(first.TryAcquire());
        }
    }
}
