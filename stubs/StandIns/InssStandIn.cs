// Stand-in for the INSS payment API (EftPosType.INSS), http on port 18083, base address
// http://127.0.0.1:18083/api/ (the terminal row's BaseUrl).
// POST login {username, password, vatNumber} issues an access token valid for an hour; every other
// call must carry it, as the device sends it, in "Authorization: <token>" (no "Bearer"); an
// unknown or expired token gets 401.
// GET getAllTerminals lists the account's one terminal, its tid the last 8 digits of the VAT number.
// POST process {SessionID, Amount (cents), PurchaseAmount, TipAmount, TransType, TID} answers
// {TransStatus, ResponseCode, ApprovalCode, transactionId, ...}. TransType 2 (purchase),
// 3 (purchase with tip) and 10 (refund) are known, others get "012".
// Rule: approved ("000") unless the amount's cents are 51, which is declined with "005".
// The transactionId sent back starts with the request's TransType and amount.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static class InssStandIn
{
    static int _counter;
    static readonly ConcurrentDictionary<string, (string Vat, DateTime Expires)> _tokens = new();

    public static void Start(string dataDir)
    {
        Listen.Http("http://127.0.0.1:18083/api/", Serve);
    }

    static void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            var request = body == "" ? null : JsonNode.Parse(body);
            var path = context.Request.Url.AbsolutePath;
            JsonObject reply;
            if (path == "/api/login")
            {
                var token = Guid.NewGuid().ToString("N");
                _tokens[token] = ((string)request["vatNumber"] ?? "", DateTime.Now.AddHours(1));
                reply = new JsonObject { ["access_token"] = token, ["access_token_expires_in"] = 3600, ["refresh_token"] = Guid.NewGuid().ToString("N"), ["refresh_token_expires_in"] = 86400 };
            }
            else if (!_tokens.TryGetValue(context.Request.Headers["Authorization"] ?? "", out var login) || login.Expires < DateTime.Now)
            {
                response.StatusCode = 401;
                reply = new JsonObject { ["message"] = "invalid or expired token" };
            }
            else if (path == "/api/getAllTerminals")
            {
                var tid = login.Vat.PadLeft(8, '0')[^8..];
                reply = new JsonObject { ["vatNumber"] = login.Vat, ["totalTerminals"] = 1, ["terminals"] = new JsonArray(new JsonObject { ["bank"] = "INSS", ["tid"] = tid, ["mid"] = "M" + tid }) };
            }
            else if (path == "/api/process")
            {
                reply = Process(request);
            }
            else
            {
                response.StatusCode = 404;
                reply = new JsonObject();
            }
            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("18083: " + ex.Message);
            response.StatusCode = 500;
        }
        response.Close();
    }

    static JsonObject Process(JsonNode request)
    {
        var n = Interlocked.Increment(ref _counter);
        var type = (int)request["TransType"];
        var amount = (string)request["Amount"];
        var code = type != 2 && type != 3 && type != 10 ? "012" : long.Parse(amount) % 100 == 51 ? "005" : "000";
        var approved = code == "000";
        return new JsonObject
        {
            ["TransStatus"] = approved,
            ["ResponseCode"] = code,
            ["SessionID"] = (string)request["SessionID"],
            ["Amount"] = amount,
            ["PurchaseAmount"] = (string)request["PurchaseAmount"],
            ["TransType"] = type,
            ["CardNo"] = "411111******1111",
            ["MerchantId"] = "INSS",
            ["TerminalId"] = (string)request["TID"],
            ["BatchNumber"] = "001",
            ["SequenceNumber"] = n.ToString("D6"),
            ["ReferenceNumber"] = n.ToString("D12"),
            ["ApprovalCode"] = approved ? (800000 + n).ToString() : "",
            ["transactionId"] = $"{type}-{amount}-{n:D6}",
            ["Msg"] = approved ? "APPROVED" : "",
            ["ErrorMsg"] = approved ? "" : code == "005" ? "Declined by host" : "Invalid transaction type",
        };
    }
}
