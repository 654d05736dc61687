using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IxviRo;
using Xunit;

public class WebEcrTests
{
    // The signed clear text, the amount in the 4th and 7th fields, where the two layouts read it.
    public static string ClearText(string uid, string cents) => $"{uid};0;20261213120000;{cents};1000;250;{cents}";

    /// <summary>
    /// Opens the form on one Web ECR row pointed at the stand-in, redeems its API key with the
    /// row's button and picks the account's second terminal.
    /// </summary>
    public static frmMain Ready(string type, string terminalId = null, Action<Settings> more = null)
    {
        Ui.WriteSettings(s =>
        {
            more?.Invoke(s);
            s.Provider = new Provider { ProviderId = "7" };
            s.EftPosSettings.Add(new EftPosSettings { Type = type, TerminalId = terminalId, WebEcrAuthenticationCode = "SHOP1", BaseUrl = "http://127.0.0.1:18082/api/" });
        });
        var form = new frmMain(false);
        form.Show();
        Ui.Click(form, "Κλειδί API");
        for (int i = 0; i < 200 && !form.StatusText.StartsWith("Κλειδί API: "); i++) { Application.DoEvents(); Thread.Sleep(50); }
        Assert.Equal("Κλειδί API: Το κλειδί αποθηκεύτηκε.", form.StatusText);
        Assert.Equal("Επιλέχθηκε το τερματικό 18082002.", form.LoadTerminals(form.Settings.EftPosSettings[0], list => list[1]));
        return form;
    }

    [Fact]
    public void TerminalSetUpStoresTheRedeemedKeyAndTheChosenTerminal()
    {
        using (Ready("MellonWebEcr")) { }
        var row = Settings.Load().EftPosSettings.Single();
        Assert.Matches("^[0-9a-f]{32}$", row.WebEcrApiKey);
        Assert.Equal("2", row.WebEcrTerminal.Id);
    }

    [Fact]
    public void SaleRefundAndDeclineThroughRequestFileGetTheCloudsAnswer()
    {
        using (var form = Ready("MellonWebEcr"))
        {
            var folder = Ui.TempFolder();
            var sale = Ui.Pay(folder, "12.50", ClearText("UID-SALE", "1250"), form.HandleRequest);
            Assert.Equal("T", sale.Element("Respuesta").Value);
            Assert.StartsWith("18082002-", sale.Element("IdTransaccion").Value);
            Assert.NotEmpty(sale.Element("CodAutorizacion").Value);

            var refundOf = $"<InfoTransaccion><ExtData><IdRefund>{sale.Descendants("IdRefund").Single().Value}</IdRefund></ExtData></InfoTransaccion>";
            var refund = Ui.Pay(folder, "-12.50", ClearText("UID-REFUND", "1250"), form.HandleRequest, refundOf);
            Assert.Equal("T", refund.Element("Respuesta").Value);

            var declined = Ui.Pay(folder, "12.51", ClearText("UID-DECLINE", "1251"), form.HandleRequest);
            Assert.Equal("F", declined.Element("Respuesta").Value);
            Assert.Equal("2", declined.Element("Error").Element("CodError").Value);
        }
    }

    // The clear text's 4th field has declining cents (51), its 7th approving ones: Edps charges the
    // 4th (uid;mark;timestamp;amount;net;vat;total), every other bank the 7th.
    [Theory]
    [InlineData("MellonWebEcr", "T")]
    [InlineData("EpayWebEcr", "T")]
    [InlineData("NexiAndroidWebEcr", "T")]
    [InlineData("ProCreditWebEcr", "T")]
    [InlineData("EdpsWebEcr", "F")]
    public void EachBankChargesTheAmountFromItsOwnClearTextLayout(string type, string answer)
    {
        using (var form = Ready(type))
        {
            var response = Ui.Pay(Ui.TempFolder(), "12.50", "UID-LAYOUT;0;20261213120000;1251;1000;250;1250", form.HandleRequest);
            Assert.Equal(answer, response.Element("Respuesta").Value);
        }
    }
}
