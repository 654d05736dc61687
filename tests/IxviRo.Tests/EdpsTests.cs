using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxviRo;
using IxviRo.EftPos;
using Xunit;

// The EDPS device reaches the service through the client endpoint of the exe's config, which the
// test runner must carry too (tests/run.sh).
public class EdpsTests
{
    static string ClearText(string cents) => $"UID1;0;20261213120000;{cents};1000;250;{cents}";

    static string Folder(bool watch)
    {
        var folder = Ui.TempFolder();
        Ui.WriteSettings(s =>
        {
            s.FrontRestEnabled = watch;
            s.FrontRestFolder = folder;
            s.EftPosSettings.Add(new EftPosSettings { Type = "EDPS" });
        });
        return folder;
    }

    [Fact]
    public void TestButtonReportsTheTerminalReachableThenAPaymentIsAnsweredByIt()
    {
        var folder = Folder(true);
        using (var form = new frmMain(false))
        {
            form.Show();
            Ui.Click(form, "Έλεγχος");
            for (int i = 0; i < 200 && !form.StatusText.StartsWith("Έλεγχος: "); i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.Equal("Έλεγχος: Το τερματικό απαντά.", form.StatusText);

            var response = Ui.Pay(folder, "12.50", ClearText("1250"));
            Assert.Equal("T", response.Element("Respuesta").Value);
            Assert.Matches("^[0-9]{6}$", response.Element("CodAutorizacion").Value);
            Assert.StartsWith("S1250-", response.Element("IdTransaccion").Value);
        }
    }

    // Refunds go as the service's Refund type without the sign, an amount of 1,000 or more in
    // cents with no group separator; a decline gives F with the text of the service's response
    // code. The handler runs off the form's thread, as the watcher calls it: Mono's WCF client
    // waits for the form's thread to finish a call.
    [Theory]
    [InlineData("-12.50", "T", "R1250-", "OK")]
    [InlineData("1234.56", "T", "S123456-", "OK")]
    [InlineData("12.51", "F", null, "CARD_DECLINED")]
    public void ServicesReplyDecidesTheResponse(string importe, string answer, string transaction, string message)
    {
        var folder = Folder(false);
        using (var form = new frmMain(false))
        {
            var response = Ui.Pay(folder, importe, ClearText(importe.Replace("-", "").Replace(".", "")),
                (f, n) => Task.Run(() => form.HandleRequest(f, n)));
            Assert.Equal(answer, response.Element("Respuesta").Value);
            if (transaction == null)
            {
                Assert.Equal(message, response.Element("Error").Element("DescError").Value);
                return;
            }
            Assert.StartsWith(transaction, response.Element("IdTransaccion").Value);
            Assert.Equal(response.Element("CodAutorizacion").Value, response.Element("IdRTS").Value);
            Assert.Equal("7", response.Element("InfoTransaccion").Element("ExtData").Element("IdRefund").Value);
            Assert.Equal(message, response.Element("InfoTique").Element("RespMessage").Value);
        }
    }

    [Fact]
    public void TransactionsBatchReachesTheResponse()
    {
        var device = EftPosFactory.CreateEftPosDevice(new EftPosSettings { Type = "EDPS" }, false);
        device.Initialize();
        var icg = EFTPosParser.CreateICGResponse(device.Sale(new SaleRequest { amount = "1250", EcrReceiptNo = "7" }), EftPosType.EDPS);
        Assert.Equal(0, icg.CodError);
        Assert.Matches("^[1-9][0-9]*$", icg.BatchNum);
    }
}
