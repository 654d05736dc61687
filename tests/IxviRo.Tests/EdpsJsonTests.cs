/*
 * Pairs with a JSON terminal on a local port and pays through it, either through the folder
 * watcher the form runs when FrontRestEnabled is set or by calling the form's handler directly.
 * The port picks the case: 19002 answers, and port 1 refuses the connection.
 */
using System.Threading;
using System.Windows.Forms;
using IxviRo;
using Xunit;

public class EdpsJsonTests
{
    static string ClearText(string cents) => $"UID1;0;20261213120000;{cents};1000;250;{cents}";

    static string Folder(int port, bool watch)
    {
        var folder = Ui.TempFolder();
        Ui.WriteSettings(s =>
        {
            // With watch true, the request file in FrontRestFolder is served without a handler,
            // which the pairing test relies on.
            s.FrontRestEnabled = watch;
            s.FrontRestFolder = folder;
            s.Provider = new Provider { Id = 1, ProviderId = "7" };
            s.EftPosSettings.Add(new EftPosSettings { Type = "EDPSJson", IpAddress = "127.0.0.1", Port = port });
        });
        return folder;
    }

    [Fact]
    public void PairButtonShowsTheTerminalsIdThenAPaymentIsAnsweredByThatTerminal()
    {
        var folder = Folder(19002, true);
        using (var form = new frmMain(false))
        {
            form.Show();
            Ui.Click(form, "Σύζευξη");
            // Pumps form messages for up to 200 × 50 ms, ten seconds, until the pairing result
            // reaches the status text.
            for (int i = 0; i < 200 && !form.StatusText.StartsWith("Σύζευξη: "); i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.Equal("Σύζευξη: Terminal Id 19002019", form.StatusText);

            var response = Ui.Pay(folder, "12.50", ClearText("1250"));
            Assert.Equal("T", response.Element("Respuesta").Value);
            Assert.Matches("^9[0-9]{5}$", response.Element("CodAutorizacion").Value);
            Assert.StartsWith("Sale1250-", response.Element("IdTransaccion").Value);
        }
    }

    // Approved replies carry the terminal's authId and tc; a decline or a refused connection
    // gives F with the terminal's reason or the connection error.
    [Theory]
    [InlineData(19002, "1234.56", "T", "Sale123456-", null)]
    [InlineData(19002, "-12.50", "T", "Refund1250-", null)]
    [InlineData(19002, "12.51", "F", null, "CARD_DECLINED")]
    [InlineData(1, "12.50", "F", null, "")]
    public void TerminalsReplyDecidesTheResponse(int port, string importe, string answer, string transaction, string reason)
    {
        var folder = Folder(port, false);
        using (var form = new frmMain(false))
        {
            // The clear text carries the amount unsigned and in cents: 1234.56 gives 123456, and
            // -12.50 gives 1250.
            var response = Ui.Pay(folder, importe, ClearText(importe.Replace("-", "").Replace(".", "")), form.HandleRequest);
            Assert.Equal(answer, response.Element("Respuesta").Value);
            if (transaction != null)
            {
                Assert.StartsWith(transaction, response.Element("IdTransaccion").Value);
                Assert.Matches("^9[0-9]{5}$", response.Element("CodAutorizacion").Value);
            }
            // For the refused connection, the empty reason only requires a DescError to be
            // present.
            if (reason != null) Assert.StartsWith(reason, response.Element("Error").Element("DescError").Value);
        }
    }
}
