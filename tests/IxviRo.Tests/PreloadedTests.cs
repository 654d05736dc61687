/*
 * Settles preloaded payments at day close. A payment is first made through a web terminal type,
 * then a Z_REQUEST file names it by uid and terminal. The Z_RESPONSE written back shows whether
 * the payment completed, along with its transaction and amount, while the ticket's PROPINA shows
 * the tip. Ui.Ticket inserts each ticket into the database first.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using IxviRo;
using IxviRo.ICG;
using Newtonsoft.Json;
using Xunit;

/// <summary>Day close of preloaded payments (Z_REQUEST*.JSON), with the Web ECR and SQL Server stand-ins.</summary>
public class PreloadedTests
{
    /// <summary>
    /// Reads PROPINA from the first row of the ticket with this GUIDVENTA.
    /// </summary>
    static decimal Tip(string guid) => Convert.ToDecimal(Ui.Sql("SELECT PROPINA FROM TIQUETSCAB WHERE GUIDVENTA = @p0", guid)[0][0]);

    /// <summary>Writes the day-close file naming one preloaded payment, lets handler (or the form's watcher) serve it, and reads the answer.</summary>
    static ICGPreloadedTransaction DayClose(string folder, string externalId, string uid, string terminal, Action<string> handler)
    {
        var request = Path.Combine(folder, "Z_REQUEST_1.JSON");
        var response = Path.Combine(folder, "Z_RESPONSE_1.JSON");
        File.WriteAllText(request, JsonConvert.SerializeObject(new[] { new ICGPreloadedTransaction { EXTERNALSYSTEMID = externalId, UIDREQPAYMENT = uid, IDTERMINAL = terminal } }));
        // A null handler leaves the request to the form's folder watcher.
        handler?.Invoke(request);
        // Waits up to 300 × 100 ms, thirty seconds, for the response file.
        for (int i = 0; i < 300 && !File.Exists(response); i++) Thread.Sleep(100);
        // A served request file is removed, so one left behind means it was not handled.
        Assert.False(File.Exists(request), "Z_REQUEST is still there");
        return JsonConvert.DeserializeObject<List<ICGPreloadedTransaction>>(File.ReadAllText(response)).Single();
    }

    [Fact]
    public void PreloadedSaleIsSettledAtDayCloseWithItsTipOnTheTicket()
    {
        var folder = Ui.TempFolder();
        var guid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        var uid = Guid.NewGuid().ToString("N");
        Ui.Ticket(guid);
        // FrontRestEnabled on the payment folder lets the watcher serve both the preload and the
        // day-close file.
        using (WebEcrTests.Ready("MellonWebEcr", "18082002", s => { s.FrontRestEnabled = true; s.FrontRestFolder = folder; s.DbServer = "127.0.0.1,14330"; }))
        {
            Ui.Preload(folder, uid, "12.50", "1250", null);
            var entry = DayClose(folder, guid, uid, "18082002", null);
            Assert.True(entry.COMPLETED);
            Assert.StartsWith("18082002-", entry.TRANSACTIONID);
            Assert.Equal(12.50m, entry.AMOUNT);
            Assert.Equal(2.00m, Tip(guid));
        }
    }

    [Theory]
    [InlineData("MellonWebEcr", "12.51", "1251", "18082002", true, false)]   // declined at the terminal: left open
    [InlineData("MellonWebEcr", "12.50", "1250", "99999999", true, false)]   // terminal not in the settings
    [InlineData("MellonWebEcr", "12.50", "1250", "18082002", false, true)]   // the terminal knows no such request (9999)
    [InlineData("EpayWebEcr", "1234.56", "123456", "18082002", true, true)]  // legacy ticket id
    [InlineData("EdpsWebEcr", "1234.56", "123456", "18082002", true, true)]  // Edps's own lookup and answer
    public void DayCloseCompletesWhatTheTerminalSettled(string type, string importe, string cents, string terminal, bool known, bool completed)
    {
        var folder = Ui.TempFolder();
        var guid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        var uid = Guid.NewGuid().ToString("N");
        var legacyId = Ui.Ticket(guid);
        using (var form = WebEcrTests.Ready(type, "18082002", s => s.DbServer = "127.0.0.1,14330"))
        {
            Ui.Preload(folder, uid, importe, cents, form.HandleRequest);
            // Epay tickets are named by the legacy id Ui.Ticket returns and the others by
            // GUIDVENTA; an unknown request gets its uid prefixed so the terminal cannot match it.
            var entry = DayClose(folder, type == "EpayWebEcr" ? legacyId : guid, known ? uid : "UNKNOWN" + uid, terminal, PreloadedHandler.HandlePreloaded);
            Assert.Equal(completed, entry.COMPLETED);
            // Amount and tip are set only when the request was both known and completed, so the
            // unknown case completes with AMOUNT 0 and PROPINA 0.
            var settled = completed && known;
            Assert.Equal(settled ? decimal.Parse(importe, System.Globalization.CultureInfo.InvariantCulture) : 0m, entry.AMOUNT);
            Assert.Equal(settled ? 2.00m : 0m, Tip(guid));
        }
    }

    [Fact]
    public void MalformedDayCloseFileIsLeftInPlace()
    {
        var request = Path.Combine(Ui.TempFolder(), "Z_REQUEST_1.JSON");
        // Malformed JSON must be neither removed nor answered.
        File.WriteAllText(request, "[{ not json");
        PreloadedHandler.HandlePreloaded(request);
        Assert.True(File.Exists(request));
        Assert.False(File.Exists(request.Replace("REQUEST", "RESPONSE")));
    }
}
