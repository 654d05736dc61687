// Stand-in for an EDPS terminal speaking unframed JSON over TCP (EftPosType.EDPSJson), port 19002.
// One JSON message in, one JSON reply out on the same connection, in two segments a quarter second
// apart, as a terminal's network stack may send it.
// "PairingRequest" {isProvider} is answered with {tid}: "19002" + the provider code, which is kept
// as the eid of later replies.
// "TransactionRequest" {ecrRefNo, txnType, amount, tipAmount} is answered with {ecrRefNo, eid,
// txn:{rc, receipt, authId, ...}, emv:{aid, app, tc}}; only txnType "Sale" and "Refund" are known,
// others get rc "57" (TXN_NOT_PERMITTED).
// Rule: approved (rc "00") unless the amount's cents are 51, which is declined with rc "C2"
// (CARD_DECLINED). The tc sent back starts with the request's txnType and amount.
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static class EdpsJsonStandIn
{
    static int _counter;
    static string _tid = "19002000";

    public static void Start(string dataDir) => Listen.Tcp(19002, Serve);

    static void Serve(TcpClient client)
    {
        var stream = client.GetStream();
        var buffer = new byte[4096];
        var text = new StringBuilder();
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            text.Append(Encoding.UTF8.GetString(buffer, 0, read));
            JsonNode request;
            try { request = JsonNode.Parse(text.ToString()); }
            catch (JsonException) { continue; }
            text.Clear();
            var reply = Encoding.ASCII.GetBytes(Answer(request).ToJsonString());
            stream.Write(reply, 0, reply.Length / 2);
            Thread.Sleep(250);
            stream.Write(reply, reply.Length / 2, reply.Length - reply.Length / 2);
        }
    }

    static JsonObject Answer(JsonNode request)
    {
        if ((string)request["msgType"] == "PairingRequest")
        {
            _tid = "19002" + (string)request["isProvider"];
            return new JsonObject { ["msgType"] = "PairingResponse", ["tid"] = _tid };
        }

        var n = Interlocked.Increment(ref _counter);
        var kind = (string)request["txnType"];
        var amount = (int)request["amount"];
        var tip = (int?)request["tipAmount"] ?? 0;
        var rc = kind != "Sale" && kind != "Refund" ? "57" : amount % 100 == 51 ? "C2" : "00";
        return new JsonObject
        {
            ["ecrRefNo"] = (string)request["ecrRefNo"],
            ["eid"] = _tid,
            ["txn"] = new JsonObject
            {
                ["rc"] = rc,
                ["receipt"] = n.ToString("D6"),
                ["batchNo"] = "001",
                ["ts"] = DateTime.Now.ToString("yyyyMMddHHmmss"),
                ["originalAmount"] = amount,
                ["tipAmount"] = tip,
                ["finalAmount"] = amount + tip,
                ["rrno"] = n.ToString("D12"),
                ["authId"] = rc == "00" ? (900000 + n).ToString() : "",
                ["bid"] = "EDPS",
                ["cardNo"] = "411111******1111",
                ["cardType"] = "VISA",
            },
            ["emv"] = new JsonObject { ["aid"] = "A0000000031010", ["app"] = "VISA", ["tc"] = $"{kind}{amount}-{n:D6}" },
        };
    }
}
