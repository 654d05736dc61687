/*
 * Tests the payment request files that the point of sale drops into the FrontRest folder, the
 * responses written back, and which terminal row serves a request. Folder saves settings that turn
 * the folder watch on with one card terminal row. Ui.Pay writes a request with its amount and
 * signed clear text and returns the response XML, and the tests check its Respuesta, authorization
 * code and transaction id. The terminal and parser tests skip the folder and call
 * frmMain.ChooseTerminal and ICGXmlParser directly.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using IxviRo;
using IxviRo.ICG;
using Xunit;

public class RequestFileTests
{
    // The POS's signed clear text: uid;mark;timestamp;amount;net;vat;total (amounts in cents).
    static string ClearText(string cents) => $"UID1;0;20261213120000;{cents};1000;250;{cents}";

    /// <summary>
    /// Saves settings whose watched folder is a fresh temporary folder and whose only terminal row
    /// has the keyword CARD and type EpayTcp. Returns that folder, with the saved settings in the
    /// out parameter.
    /// </summary>
    static string Folder(out Settings settings)
    {
        var folder = Ui.TempFolder();
        settings = Ui.WriteSettings(s =>
        {
            s.FrontRestEnabled = true;
            s.FrontRestFolder = folder;
            s.Provider = new Provider { ProviderId = "7" };
            s.EftPosSettings.Add(new EftPosSettings { Keyword = "CARD", Type = "EpayTcp", IpAddress = "127.0.0.1", Port = 19001 });
        });
        return folder;
    }

    [Fact]
    public void RequestInAWatchedFolderIsAnsweredByTheTerminal()
    {
        var folder = Folder(out _);
        using (new frmMain(false))
        {
            // No handler is passed here, so the response comes from the form handling the file it
            // finds in its watched folder. The other tests pass form.HandleRequest.
            var response = Ui.Pay(folder, "12.50", ClearText("1250"));
            Assert.Equal("T", response.Element("Respuesta").Value);
            Assert.Matches("^[0-9]{6}$", response.Element("CodAutorizacion").Value);
            // The transaction id is A followed by the amount in cents, so 12.50 gives A1250-.
            Assert.StartsWith("A1250-", response.Element("IdTransaccion").Value);
        }
    }

    /// <summary>
    /// 1234.56 reaches the terminal as 123456 cents with no group separator. -12.50 is a refund
    /// whose id starts with Z and the positive cents 1250. 12.51 is answered F, and its id is not
    /// checked.
    /// </summary>
    [Theory]
    [InlineData("1234.56", "123456", "T", "A123456-")]
    [InlineData("-12.50", "1250", "T", "Z1250-")]
    [InlineData("12.51", "1251", "F", null)]
    public void AmountAndSignDecideWhatTheTerminalIsAsked(string importe, string cents, string answer, string transaction)
    {
        var folder = Folder(out _);
        using (var form = new frmMain(false))
        {
            var response = Ui.Pay(folder, importe, ClearText(cents), form.HandleRequest);
            Assert.Equal(answer, response.Element("Respuesta").Value);
            if (transaction != null) Assert.StartsWith(transaction, response.Element("IdTransaccion").Value);
        }
    }

    [Fact]
    public void RequestWithoutSignedClearTextGetsAFailureWithTheReason()
    {
        var folder = Folder(out _);
        using (var form = new frmMain(false))
        {
            // An empty clear text gets F, with the reason in Error/DescError instead of a
            // transaction id.
            var response = Ui.Pay(folder, "12.50", "", form.HandleRequest);
            Assert.Equal("F", response.Element("Respuesta").Value);
            Assert.Equal("SignatureClearText is empty", response.Element("Error").Element("DescError").Value);
        }
    }

    [Fact]
    public void TerminalIsChosenByTerminalIdThenKeywordThenDefaultThenFirst()
    {
        // UsernameKeyword makes the cashier name NomCajera match a row's Keyword. Row 3 matches by
        // TerminalID and row 1 by keyword ANNA, row 2 is the Default, and row 0 is simply first.
        Ui.WriteSettings(s =>
        {
            s.UsernameKeyword = true;
            s.EftPosSettings.Add(new EftPosSettings { Keyword = "FIRST" });
            s.EftPosSettings.Add(new EftPosSettings { Keyword = "ANNA" });
            s.EftPosSettings.Add(new EftPosSettings { Default = true });
            s.EftPosSettings.Add(new EftPosSettings { TerminalId = "12345678" });
        });
        using (var form = new frmMain(false))
        {
            var rows = form.Settings.EftPosSettings;
            // TerminalID wins even though the name ANNA would also match row 1.
            Assert.Same(rows[3], form.ChooseTerminal(new ICGRequest { TerminalID = "12345678", NomCajera = "ANNA" }));
            Assert.Same(rows[1], form.ChooseTerminal(new ICGRequest { TerminalID = "", NomCajera = "ANNA" }));
            Assert.Same(rows[2], form.ChooseTerminal(new ICGRequest { TerminalID = "", NomCajera = "NOBODY" }));
            // rows is the same list as form.Settings.EftPosSettings. Removing the Default row at
            // index 2 leaves FIRST at rows[0], the only row left for an unknown name.
            form.Settings.EftPosSettings.RemoveAt(2);
            Assert.Same(rows[0], form.ChooseTerminal(new ICGRequest { TerminalID = "", NomCajera = "NOBODY" }));
        }
    }

    // The file's amounts are written with a dot, and read so in a comma-decimal culture too.
    [Fact]
    public void AmountsAreReadWithTheirDotWhateverTheCulture()
    {
        var file = Path.Combine(Ui.TempFolder(), "REQUEST.TXT");
        File.WriteAllText(file, "<Request><Importe>12.50</Importe><TaxAmt>2.50</TaxAmt><SubTotal>10.00</SubTotal><CashBack>0.50</CashBack></Request>");
        var culture = Thread.CurrentThread.CurrentCulture;
        // el-GR writes decimals with a comma, so a culture-bound parse of 12.50 would fail or
        // misread it.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("el-GR");
        try
        {
            var request = ICGXmlParser.CreateICGRequest(file);
            Assert.Equal(new[] { 12.50m, 2.50m, 10.00m, 0.50m }, new[] { request.Importe, request.TaxAmt, request.SubTotal, request.CashBack });
        }
        finally
        {
            // Restored in finally so later tests on this thread keep their culture even if the
            // assertion fails.
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }
}
