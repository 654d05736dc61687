/*
 * Exercises card payments through a terminal type on a local port: a sale, a refund and a declined
 * amount answered through the form's request handler, a preloaded sale later settled by the
 * day-close handler, and the parser's mapping of terminal codes to errors. Each payment test
 * writes fresh settings through Folder before creating the form, so the form starts from that
 * single terminal row.
 */
using System;
using System.IO;
using IxviRo.ICG;
using Newtonsoft.Json;
using IxviRo;
using IxviRo.EftPos;
using Xunit;

public class CardlinkTests
{
    // uid;mark;timestamp;net;VAT;total;payable, as the Cardlink device reads the signed clear text.
    static string ClearText(string uid) => $"{uid};0;20261213120000;1000;250;1250;1250";

    static string Folder()
    {
        var folder = Ui.TempFolder();
        Ui.WriteSettings(s =>
        {
            s.Provider = new Provider { ProviderId = "7" };
            s.EftPosSettings.Add(new EftPosSettings { Type = "Cardlink", IpAddress = "127.0.0.1", Port = 19010 });
        });
        return folder;
    }

    [Theory]
    [InlineData("12.50", "T", "^[0-9]{6}$", "^tr2;007[0-9]{21}$", null)]
    [InlineData("-12.50", "T", null, "^007[0-9]{21}$", null)]
    [InlineData("12.51", "F", null, null, "Declined By Host")]
    public void SaleAndRefundAreAnsweredByTheTerminalThroughTheLibrary(string importe, string answer, string auth, string transaction, string error)
    {
        var folder = Folder();
        using (var form = new frmMain(false))
        {
            // Ui.Pay returns the answer as XML; only the fields named in each case are checked,
            // and a null in the case data leaves that field unchecked.
            var response = Ui.Pay(folder, importe, ClearText("UID1"), form.HandleRequest);
            Assert.Equal(answer, response.Element("Respuesta").Value);
            if (auth != null) Assert.Matches(auth, response.Element("CodAutorizacion").Value);
            if (transaction != null) Assert.Matches(transaction, response.Element("IdTransaccion").Value);
            if (error != null) Assert.Equal(error, response.Element("Error").Element("DescError").Value);
        }
    }

    [Fact]
    public void PreloadedSaleIsRegisteredThenFoundAtDayClose()
    {
        var folder = Folder();
        var uid = Guid.NewGuid().ToString("N");
        using (var form = new frmMain(false))
        {
            // The extra IsPreloaded element makes this a preloaded sale, which the day close below
            // then finds by its uid.
            var response = Ui.Pay(folder, "12.50", ClearText(uid), form.HandleRequest, "<IsPreloaded>true</IsPreloaded>");
            Assert.Equal("T", response.Element("Respuesta").Value);
        }
        var settings = Settings.Load();
        // The terminal id is set to match the IDTERMINAL of both day-close entries, and it is
        // saved because HandlePreloaded receives only the request path.
        settings.EftPosSettings[0].TerminalId = "12345678";
        settings.Save();
        var request = Path.Combine(folder, "Z_REQUEST_1.JSON");
        File.WriteAllText(request, JsonConvert.SerializeObject(new[]
        {
            new ICGPreloadedTransaction { EXTERNALSYSTEMID = "A_1_20261213", UIDREQPAYMENT = uid, IDTERMINAL = "12345678" },
            new ICGPreloadedTransaction { EXTERNALSYSTEMID = "A_2_20261213", UIDREQPAYMENT = Guid.NewGuid().ToString("N"), IDTERMINAL = "12345678" }
        }));
        PreloadedHandler.HandlePreloaded(request);
        var entries = JsonConvert.DeserializeObject<ICGPreloadedTransaction[]>(File.ReadAllText(Path.Combine(folder, "Z_RESPONSE_1.JSON")));
        Assert.True(entries[0].COMPLETED);
        // A uid in N format is 32 hex digits, so Substring(11) keeps its last 21, which are
        // expected right after 007.
        Assert.Equal("007" + uid.Substring(uid.Length - 21), entries[0].TRANSACTIONID);
        Assert.Equal(12.50m, entries[0].AMOUNT);
        // The second entry carries a uid that no payment used, so it stays incomplete.
        Assert.False(entries[1].COMPLETED);
    }

    [Theory]
    [InlineData("10", "Eft Pos connection failed")]
    [InlineData("UC", "User Cancelled")]
    public void AnyTerminalCodeButApprovedIsAFailureWithItsText(string procCode, string text)
    {
        // Status 000 with any procCode other than approved gives CodError 10, and the description
        // follows the code, as the two cases show.
        var response = EFTPosParser.CreateICGResponse(new SaleResponse { status = "000", procCode = procCode }, EftPosType.Cardlink);
        Assert.Equal(10, response.CodError);
        Assert.Equal(text, response.DescError);
    }
}
