/*
 * Pays through a terminal reached over an HTTP API on a local port, with the request either served
 * by the folder watcher or handed to the form's handler, then checks token renewal and the choice
 * of a terminal from the account's list. Folder writes the settings before each form is created,
 * optionally with a saved login token.
 */
using System;
using System.Linq;
using IxviRo;
using IxviRo.EftPos;
using Xunit;

public class InssTests
{
    static string ClearText(string cents) => $"UID1;0;20261213120000;{cents};1000;250;{cents}";

    static string Folder(bool watch, INSSLoginResponse token = null)
    {
        var folder = Ui.TempFolder();
        Ui.WriteSettings(s =>
        {
            s.FrontRestEnabled = watch;
            s.FrontRestFolder = folder;
            s.IsDemo = true;
            s.Provider = new Provider { ProviderId = "7" };
            s.EftPosSettings.Add(new EftPosSettings { Type = "INSS", BaseUrl = "http://127.0.0.1:18083/api/", WebEcrAuthenticationCode = "123456789", INSSLoginResponse = token });
        });
        return folder;
    }

    [Fact]
    public void RequestInAWatchedFolderIsPaidThroughTheInssApi()
    {
        var folder = Folder(true);
        // The form is never used directly; with FrontRestEnabled set, it serves the request file
        // itself.
        using (new frmMain(false))
        {
            var response = Ui.Pay(folder, "12.50", ClearText("1250"));
            Assert.Equal("T", response.Element("Respuesta").Value);
            Assert.Matches("^8[0-9]{5}$", response.Element("CodAutorizacion").Value);
            Assert.StartsWith("2-1250-", response.Element("IdTransaccion").Value);
        }
    }

    // TransType 2 is a purchase, 10 a refund; a decline carries the service's error text; an amount
    // of 1,000 or more goes in cents with no group separator.
    [Theory]
    [InlineData("-12.50", "T", "10-1250-", null)]
    [InlineData("1234.56", "T", "2-123456-", null)]
    [InlineData("12.51", "F", null, "Declined by host")]
    public void ServicesReplyDecidesTheResponse(string importe, string answer, string transaction, string reason)
    {
        var folder = Folder(false);
        using (var form = new frmMain(false))
        {
            var response = Ui.Pay(folder, importe, ClearText(importe.Replace("-", "").Replace(".", "")), form.HandleRequest);
            Assert.Equal(answer, response.Element("Respuesta").Value);
            if (transaction != null) Assert.StartsWith(transaction, response.Element("IdTransaccion").Value);
            if (reason != null) Assert.Equal(reason, response.Element("Error").Element("DescError").Value);
        }
    }

    [Fact]
    public void ExpiredTokenIsRenewedBeforeThePayment()
    {
        // The token was issued two hours ago with a 3600-second lifetime, so it ran out an hour
        // earlier.
        var folder = Folder(false, new INSSLoginResponse { access_token = "stale", access_token_expires_in = 3600, LoginDateTime = DateTime.Now.AddHours(-2) });
        using (var form = new frmMain(false))
        {
            // The form starts with the stale token it read from the settings.
            Assert.Equal("stale", form.Settings.EftPosSettings[0].INSSLoginResponse.access_token);
            var response = Ui.Pay(folder, "12.50", ClearText("1250"), form.HandleRequest);
            Assert.Equal("T", response.Element("Respuesta").Value);
            // The renewed token is written back to the settings file, so a fresh load no longer
            // holds stale.
            Assert.NotEqual("stale", Settings.Load().EftPosSettings[0].INSSLoginResponse.access_token);
        }
    }

    [Fact]
    public void TerminalListOfTheAccountFillsTheRow()
    {
        Folder(false);
        using (var form = new frmMain(false))
        {
            var row = form.Settings.EftPosSettings.Single();
            // The selector picks the first terminal in the account's list; the returned message
            // names it, and the choice is saved as WebEcrTerminal.
            Assert.Equal("Επιλέχθηκε το τερματικό 23456789.", form.LoadTerminals(row, list => list[0]));
            Assert.Equal("23456789", Settings.Load().EftPosSettings[0].WebEcrTerminal.TerminalID);
        }
    }
}
