using IxviRo;
using Xunit;

public class VivaTests
{
    /// <summary>
    /// The same cents go in the 4th and 7th fields, so either layout charges the same amount.
    /// </summary>
    static string ClearText(string cents) => $"UID1;0;20261213120000;{cents};1000;250;{cents}";

    static string RefundOf(string reference) => $"<InfoTransaccion><ExtData><IdRefund>{reference}</IdRefund></ExtData></InfoTransaccion>";

    // The cloud row reaches the stand-in through BaseUrl, the local one through its IpAddress:Port.
    static string Folder(string type, string secret = "ixviro-demo-secret")
    {
        var folder = Ui.TempFolder();
        Ui.WriteSettings(s =>
        {
            s.Provider = new Provider { ProviderId = "7", VivaProviderId = "999" };
            s.EftPosSettings.Add(type == "VivaCloud"
                ? new EftPosSettings { Type = type, TerminalId = "16000010", BaseUrl = "http://127.0.0.1:18084", VivaClientId = "ixviro-demo", VivaClientSecret = secret }
                : new EftPosSettings { Type = type, IpAddress = "127.0.0.1", Port = 18084 });
        });
        return folder;
    }

    // An amount of 1,000 or more goes in cents with no group separator.
    [Theory]
    [InlineData("VivaCloud", "12.50")]
    [InlineData("VivaLocal", "1234.56")]
    public void SaleWithTipAndThenItsRefundArePaidOnTheTerminal(string type, string importe)
    {
        var folder = Folder(type);
        // Assumes two decimals, e.g. "1234.56" becomes "123456".
        var cents = importe.Replace(".", "");
        using (var form = new frmMain(false))
        {
            var sale = Ui.Pay(folder, importe, ClearText(cents), form.HandleRequest,
                "<NetAmountGrecia>10.00</NetAmountGrecia><VatAmountGrecia>2.50</VatAmountGrecia><Propina>1.50</Propina>");
            Assert.Equal("T", sale.Element("Respuesta").Value);
            // "116" followed by exactly 18 digits.
            Assert.Matches("^116[0-9]{18}$", sale.Element("IdTransaccion").Value);
            // The 1.50 tip comes back as 150 cents.
            Assert.Equal("150", sale.Element("TipAmount").Value);
            Assert.StartsWith("VISA 411111******1111", sale.Element("InfoTique").Element("TiquetCliente").Value);

            var reference = sale.Element("InfoTransaccion").Element("ExtData").Element("IdRefund").Value;
            // A refund is the negated amount plus the sale's IdRefund reference.
            var refund = Ui.Pay(folder, "-" + importe, ClearText(cents), form.HandleRequest, RefundOf(reference));
            Assert.Equal("T", refund.Element("Respuesta").Value);
            Assert.NotEqual(sale.Element("IdTransaccion").Value, refund.Element("IdTransaccion").Value);
        }
    }

    // A decline carries Viva's message; wrong credentials and a refund of no known sale carry the HTTP error.
    [Theory]
    [InlineData("VivaCloud", "ixviro-demo-secret", "12.51", "", "Transaction declined by server")]
    [InlineData("VivaLocal", "", "12.51", "", "Transaction declined by server")]
    [InlineData("VivaCloud", "wrong", "12.50", "", "Viva: 401")]
    [InlineData("VivaLocal", "", "-12.50", "no-such-sale", "Viva: 404")]
    public void FailureIsAnsweredWithTheReason(string type, string secret, string importe, string reference, string reason)
    {
        var folder = Folder(type, secret);
        using (var form = new frmMain(false))
        {
            // Sign and point are removed, e.g. "-12.50" becomes "1250".
            var response = Ui.Pay(folder, importe, ClearText(importe.Replace("-", "").Replace(".", "")), form.HandleRequest, reference == "" ? "" : RefundOf(reference));
            Assert.Equal("F", response.Element("Respuesta").Value);
            Assert.StartsWith(reason, response.Element("Error").Element("DescError").Value);
        }
    }
}
