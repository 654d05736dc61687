using System;
using System.IO;
using System.Linq;
using System.Net;
using IxviRo;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Preloaded card payments of transmitted tickets settled with the provider
/// (PreloadedPaymentsReconciler.Run), with the SQL Server, Web ECR and provider stand-ins.
/// </summary>
public class ReconcilerTests
{
    /// <summary>A station on the provider stand-in (TransmissionTests.Station) with a Web ECR terminal 18082002.</summary>
    static frmMain Terminal(Settings station) =>
        WebEcrTests.Ready("MellonWebEcr", "18082002", s => { s.FrontRestFolder = station.FrontRestFolder; s.DbServer = station.DbServer; });

    /// <summary>The open preloaded payment row of a ticket, as ICG FrontRest writes it; earlier tests' open rows are closed.</summary>
    static void Row(string guid, string uid, string terminal)
    {
        Ui.Sql("UPDATE TIQUETSPRELOADED_GRECIA SET COMPLETED = 0 WHERE COMPLETED IS NULL");
        Ui.Sql("INSERT INTO TIQUETSPRELOADED_GRECIA (EXTERNALSYSTEMID, PROVIDERSSIGNATURE, UIDREQPAYMENT, IDTERMINAL, TIMESTAMPREQPAYMENT) VALUES (@p0, @p1, @p2, @p3, @p4)",
            guid, "SIG-" + uid, uid, terminal, DateTime.Now);
    }

    /// <summary>COMPLETED, ENVIADO, TRANSACTIONID, AMOUNT, TIPAMOUNT of the ticket's row.</summary>
    static object[] State(string guid) =>
        Ui.Sql("SELECT COMPLETED, ENVIADO, TRANSACTIONID, AMOUNT, TIPAMOUNT FROM TIQUETSPRELOADED_GRECIA WHERE EXTERNALSYSTEMID = @p0", guid).Single();

    [Fact]
    public void ApprovedPreloadOfATransmittedTicketIsSubmittedToTheProviderAndClosed()
    {
        var station = TransmissionTests.Station();
        TransmissionTests.Receipt("TA", 1);
        TransmissionTests.Cycle(station).Dispose();
        var guid = (string)Ui.Sql("SELECT GUIDVENTA FROM TIQUETSCAB WHERE SERIE = 'TA' AND NUMERO = 1")[0][0];
        var uid = Guid.NewGuid().ToString("N");
        using (var form = Terminal(station))
        {
            Ui.Preload(Ui.TempFolder(), uid, "12.40", "1240", form.HandleRequest);
            Row(guid, uid, "18082002");
            PreloadedPaymentsReconciler.Run();
        }

        var row = State(guid);
        Assert.Equal(new object[] { true, true, 12.40m, 2.00m }, new[] { row[0], row[1], row[3], row[4] });
        Assert.StartsWith("18082002-", (string)row[2]);
        JToken paid;
        using (var web = new WebClient())
        {
            web.Headers[HttpRequestHeader.ContentType] = "application/json";
            var login = JObject.Parse(web.UploadString("http://127.0.0.1:18080/api/account/loginToSubscription", "{\"subscriptionKey\":\"k\",\"email\":\"e\",\"password\":\"p\"}"));
            web.Headers[HttpRequestHeader.Authorization] = "Bearer " + login["jwt"];
            paid = JObject.Parse(web.DownloadString("http://127.0.0.1:18080/api/GetPayments/" + Uri.EscapeDataString(guid)))["payments"].Single();
        }
        // The ticket's total, the terminal's tip and transaction, the POS's signature, the terminal id.
        Assert.Equal(new object[] { 7, 12.40m, 2.00m, row[2], "SIG-" + uid, "18082002" },
            new object[] { (int)paid["type"], (decimal)paid["amount"], (decimal)paid["tipAmount"], (string)paid["transactionId"], (string)paid["signature"], (string)paid["terminalId"] });
    }

    // Tickets marked with a MARK the provider never gave, so a submit is refused.
    [Theory]
    [InlineData("approved", "18082002", 1, true, false)]   // refused by the provider: logged, closed unsubmitted with the terminal's data
    [InlineData("none", "18082002", 1, true, false)]       // unknown at the terminal (9999): closed unsubmitted, nothing sent
    [InlineData("pending", "18082002", 1, null, null)]     // not paid at the terminal yet: left for the next run
    [InlineData("approved", "99999999", 1, null, null)]    // terminal not in the settings: left open
    [InlineData("approved", "18082002", -5, null, null)]   // ticket not transmitted: not picked
    public void TerminalAndProviderAnswersDecideHowTheRowIsClosed(string intent, string terminal, int estado1, bool? completed, bool? submitted)
    {
        var station = TransmissionTests.Station();
        var guid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        var uid = Guid.NewGuid().ToString("N");
        var numero = int.Parse(Ui.Ticket(guid).Split('_')[1]);
        Ui.Sql("INSERT INTO TIQUETSFIRMA (FO, SERIE, NUMERO, N, ESTADO1, CLAVEPRIVADA) VALUES (1, 'PL', @p0, 'B', @p1, '1')", numero, estado1);
        using (var form = Terminal(station))
        {
            if (intent != "none") Ui.Preload(Ui.TempFolder(), uid, "12.50", "1250", form.HandleRequest, intent == "approved");
            Row(guid, uid, terminal);
            PreloadedPaymentsReconciler.Run();
        }

        var row = State(guid);
        Assert.Equal(new[] { completed, submitted }, new[] { row[0] as bool?, row[1] as bool? });
        var refused = intent == "approved" && completed == true;
        Assert.Equal(refused, row[2] is string);
        if (refused)
        {
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains($"SubmitPayment απέτυχε για {guid} (mark 1): {{\"status\":2,\"errorCode\":\"00080003\"", reader.ReadToEnd());
        }
    }
}
