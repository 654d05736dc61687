/*
 * Checks a TCP terminal on local ports: an echo from the test button, an approved sale and refund,
 * a declined amount, a port that does not answer, and how the parser ranks the response status
 * over the card result. Port 19003 answers, and 19004 gives a connection failure.
 */
using System.Threading;
using System.Windows.Forms;
using IxviRo;
using IxviRo.EftPos;
using Xunit;

public class MellonTests
{
    static string ClearText(string cents) => $"UID1;0;20261213120000;{cents};1000;250;{cents}";

    static string Folder(int port)
    {
        var folder = Ui.TempFolder();
        Ui.WriteSettings(s =>
        {
            s.Provider = new Provider { ProviderId = "7" };
            s.EftPosSettings.Add(new EftPosSettings { Type = "Mellon", IpAddress = "127.0.0.1", Port = port });
        });
        return folder;
    }

    [Fact]
    public void TestButtonEchoesThenAPaymentIsApprovedByTheTerminal()
    {
        var folder = Folder(19003);
        using (var form = new frmMain(false))
        {
            form.Show();
            Ui.Click(form, "Έλεγχος");
            // Waits up to 100 × 50 ms, five seconds, for the test result to appear in the status
            // text.
            for (int i = 0; i < 100 && !form.StatusText.StartsWith("Έλεγχος: "); i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.Equal("Έλεγχος: Το τερματικό απαντά.", form.StatusText);

            var response = Ui.Pay(folder, "12.50", ClearText("1250"), form.HandleRequest);
            Assert.Equal("T", response.Element("Respuesta").Value);
            Assert.Matches("^[0-9]{6}$", response.Element("CodAutorizacion").Value);
            // Sale ids start with A7- here, and refund ids with Z7- in the theory below.
            Assert.StartsWith("A7-", response.Element("IdTransaccion").Value);
        }
    }

    [Theory]
    [InlineData("-12.50", 19003, "T", "Z7-")]
    [InlineData("12.51", 19003, "F", "Transaction declined or interrupted for any reason (terminal/host rejection, communication problems etc)")]
    [InlineData("12.50", 19004, "F", "Eft Pos connection failed")]
    public void RefundDeclineAndWrongPortAreAnsweredAsTheTerminalSays(string importe, int port, string answer, string detail)
    {
        var folder = Folder(port);
        using (var form = new frmMain(false))
        {
            var response = Ui.Pay(folder, importe, ClearText("1250"), form.HandleRequest);
            Assert.Equal(answer, response.Element("Respuesta").Value);
            // Approved answers are checked by their transaction id prefix, and failures by their
            // exact error text.
            if (answer == "T") Assert.StartsWith(detail, response.Element("IdTransaccion").Value);
            else Assert.Equal(detail, response.Element("Error").Element("DescError").Value);
        }
    }

    [Theory]
    [InlineData("000", "66", 66, "Transaction failed due to internal error in POS")]
    [InlineData("330", "00", 330, "Missing field")]
    public void StatusThenCardResultDecideTheAnswer(string status, string procCode, int codError, string text)
    {
        // A nonzero status wins: 330 with card result 00 gives CodError 330, while status 000
        // passes the card result 66 through as CodError 66.
        var response = EFTPosParser.CreateICGResponse(new SaleResponse { status = status, procCode = procCode }, EftPosType.Mellon);
        Assert.Equal(codError, response.CodError);
        Assert.Equal(text, response.DescError);
    }
}
