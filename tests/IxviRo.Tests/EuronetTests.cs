/*
 * Pays a sale, a refund and a declined amount through the form's handler with a terminal type that
 * needs no address, then checks the refund answer that the parser builds directly from the device.
 */
using IxviRo;
using IxviRo.EftPos;
using Xunit;

public class EuronetTests
{
    // The library's reply: authorisation id led by the transaction type (1 sale, 9 refund online)
    // and ending in the amount's cents; a decline gives F with the Euronet text for its code.
    [Theory]
    [InlineData("12.50", "T", "1")]
    [InlineData("-12.50", "T", "9")]
    [InlineData("12.51", "F", null)]
    public void TerminalsReplyDecidesTheResponse(string importe, string answer, string kind)
    {
        var folder = Ui.TempFolder();
        Ui.WriteSettings(s => s.EftPosSettings.Add(new EftPosSettings { Type = "Euronet" }));
        using (var form = new frmMain(false))
        {
            // Cents come without sign or point, so both -12.50 and 12.50 give 1250.
            var cents = importe.Replace("-", "").Replace(".", "");
            var response = Ui.Pay(folder, importe, $"UID1;0;20261213120000;{cents};1000;250;{cents}", form.HandleRequest);
            Assert.Equal(answer, response.Element("Respuesta").Value);
            if (kind == null)
                Assert.Equal("DO NOT HONOR (Problem with the TID/MID of the bank - Call Euronet)", response.Element("Error").Element("DescError").Value);
            else
                Assert.Matches("^" + kind + "[0-9]+50$", response.Element("CodAutorizacion").Value);
        }
    }

    [Fact]
    public void RefundsAuthorisationAndBatchReachTheResponse()
    {
        // The refund amount is passed signed, as -1250, straight to the device rather than through
        // a request file.
        var device = EftPosFactory.CreateEftPosDevice(new EftPosSettings { Type = "Euronet" }, false);
        var icg = EFTPosParser.CreateICGResponse(device.Refund(new SaleRequest { amount = "-1250" }), EftPosType.Euronet);
        Assert.Equal("00", icg.RespCode);
        Assert.StartsWith("9", icg.CodAutorizacion);
        Assert.Equal("000001", icg.BatchNum);
    }
}
