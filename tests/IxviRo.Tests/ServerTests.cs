using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IxviRo;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// The servers bind their ports for the life of the process, so one form serves every test here.
/// </summary>
public class ServerFixture : IDisposable
{
    public readonly frmMain Form;

    public ServerFixture()
    {
        Ui.WriteSettings(s =>
        {
            s.IsTcpServerEnabled = true;
            s.ServerPort = 19900;
            s.Provider = new Provider { ProviderId = "7" };
            s.EftPosSettings.Add(new EftPosSettings { Keyword = "CARD", Type = "EpayTcp", IpAddress = "127.0.0.1", Port = 19001 });
            s.EftPosSettings.Add(new EftPosSettings { Keyword = "SERIAL", Type = "Euronet", Default = true });
            s.EftPosSettings.Add(new EftPosSettings { Keyword = "MELLON", Type = "Mellon", IpAddress = "127.0.0.1", Port = 19003 });
            s.EftPosSettings.Add(new EftPosSettings { Keyword = "EDPS", Type = "EDPS" });
        });
        Form = new frmMain(false);
    }

    public void Dispose() => Form.Dispose();
}

public class ServerTests : IClassFixture<ServerFixture>
{
    const string ClearText = "UID1;0;20261213120000;1250;1000;250;1250;12345678";

    public ServerTests(ServerFixture fixture) { }

    static string Ask(int port, string message)
    {
        using (var client = new TcpClient("127.0.0.1", port))
        {
            client.ReceiveTimeout = 30000;
            client.Client.Send(Encoding.UTF8.GetBytes(message));
            var buffer = new byte[4096];
            return Encoding.UTF8.GetString(buffer, 0, client.Client.Receive(buffer));
        }
    }

    [Fact]
    public void PaymentMessageIsChargedAtTheTerminalAndAnswered()
    {
        var reply = JObject.Parse(Ask(19900, $"1|CARD|12.50|{ClearText}|SIG|"));
        Assert.True((bool)reply["Success"]);
        Assert.StartsWith("A1250-", (string)reply["TransactionID"]);
    }

    [Fact]
    public void SettingsServerAnswersTheSavedTerminalRows()
    {
        var rows = JArray.Parse(Ask(9099, "GetSettings"));
        Assert.Equal(new[] { "CARD", "SERIAL" }, new[] { (string)rows[0]["Keyword"], (string)rows[1]["Keyword"] });
    }

    [Theory]
    // A refund without the trailing refund field is still a refund at the terminal.
    [InlineData("2|CARD|12.50|" + ClearText + "|SIG", true, "Z1250-")]
    // An unknown keyword goes to the Default row (the serial terminal, which gives no id).
    [InlineData("1|NONE|12.50|" + ClearText + "|SIG|", true, null)]
    // The amount is read with its dot whatever the culture: 12.51 ends in 51 cents and is declined.
    [InlineData("1|SERIAL|12.51|" + ClearText + "|SIG|", false, null)]
    // An amount of 1,000 or more reaches the terminal in cents with no group separator.
    [InlineData("1|MELLON|1234.51|" + ClearText + "|SIG|", false, null)]
    [InlineData("1|EDPS|1234.56|" + ClearText + "|SIG|", true, "S123456-")]
    public void MessageRules(string message, bool success, string transaction)
    {
        var reply = JObject.Parse(Ask(19900, message));
        Assert.Equal(success, (bool)reply["Success"]);
        if (transaction != null) Assert.StartsWith(transaction, (string)reply["TransactionID"]);
        else Assert.True(string.IsNullOrEmpty((string)reply["TransactionID"]));
    }

    [Fact]
    public void PaymentServerTakesClientsOfThisMachineOnly()
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        foreach (var address in addresses)
        {
            using (var client = new TcpClient())
                Assert.Throws<SocketException>(() => client.Connect(address, 19900));
        }
    }

    // A client that resets its connection at once leaves both servers accepting the next one.
    [Theory]
    [InlineData(19900, "1|CARD|12.50|" + ClearText + "|SIG|", "\"Success\":true")]
    [InlineData(9099, "GetSettings", "\"Keyword\":\"CARD\"")]
    public void ServersGoOnAcceptingAfterAResetConnection(int port, string message, string answer)
    {
        using (var client = new TcpClient("127.0.0.1", port))
        {
            client.LingerState = new LingerOption(true, 0);
        }
        Thread.Sleep(300);
        Assert.Contains(answer, Ask(port, message));
    }
}
