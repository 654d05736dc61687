// Stand-in for Viva's two terminal interfaces (EftPosType.VivaCloud and VivaLocal), http on port 18084.
// Cloud Terminal API: POST /connect/token (grant_type=client_credentials, client id and secret in HTTP
// Basic) issues a bearer token; with a token it has issued, POST /ecr/v1/transactions:sale and
// transactions:refund record a session, and GET /ecr/v1/sessions/{sessionId} answers its result
// (404 for an unknown session). The one client it knows is "ixviro-demo" / "ixviro-demo-secret";
// other credentials get 401 invalid_client, requests without a token it issued get 401.
// Local Terminal API (the terminal's own address, no auth): POST /pos/v1/sale and /pos/v1/refund record
// a session and answer PROCESSING; GET /pos/v1/sessions/{sessionId} answers SUCCESS or FAILURE with the
// result in payloadData.saleResponse.
// Rule: approved unless the amount's cents are 51, which is declined with event 1006 "Transaction
// declined by server". Without the AADE provider id, signature or signed text the session fails with
// 1083; when the signed text's amount (its fourth field) differs from the amount, with 1077.
// A refund must name an approved session (parentSessionId on the cloud, transactionId locally), else 404.
// The AADE transaction id is 116 + RRN + authorisation code.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

static class VivaStandIn
{
    static readonly ConcurrentDictionary<string, bool> Tokens = new();
    static readonly ConcurrentDictionary<string, JsonObject> Sessions = new();
    static int _counter;

    public static void Start(string dataDir)
    {
        Listen.Http("http://127.0.0.1:18084/", Serve);
    }

    static void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var body = new StreamReader(request.InputStream).ReadToEnd();
            var (status, answer) = Answer(request.HttpMethod, request.Url.AbsolutePath, request.Headers["Authorization"] ?? "", body);
            response.StatusCode = status;
            if (answer != null)
            {
                var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
                response.ContentType = "application/json";
                response.OutputStream.Write(bytes);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("18084: " + ex.Message);
            response.StatusCode = 500;
        }
        response.Close();
    }

    static (int, JsonNode) Answer(string method, string path, string auth, string body)
    {
        if (method == "POST" && path == "/connect/token")
        {
            var basic = auth.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))) : "";
            if (basic != "ixviro-demo:ixviro-demo-secret" || !body.Contains("grant_type=client_credentials"))
                return (401, new JsonObject { ["error"] = "invalid_client" });
            var token = Guid.NewGuid().ToString("N");
            Tokens[token] = true;
            return (200, new JsonObject { ["access_token"] = token, ["expires_in"] = 3600, ["token_type"] = "Bearer" });
        }
        if (path.StartsWith("/ecr/") && !(auth.StartsWith("Bearer ") && Tokens.ContainsKey(auth.Substring(7))))
            return (401, null);
        if (method == "POST" && path is "/ecr/v1/transactions:sale" or "/ecr/v1/transactions:refund" or "/pos/v1/sale" or "/pos/v1/refund")
        {
            var sent = JsonNode.Parse(body).AsObject();
            var refund = path.EndsWith("refund");
            var parent = (string)(sent["parentSessionId"] ?? sent["transactionId"]);
            if (refund && !Sessions.Values.Any(s => (bool)s["success"] && ((string)s["sessionId"] == parent || (string)s["transactionId"] == parent)))
                return (404, new JsonObject { ["message"] = "Parent transaction not found" });
            var session = Result(sent, refund);
            Sessions[(string)session["sessionId"]] = session;
            if (path.StartsWith("/ecr/")) return (200, null);
            return (200, new JsonObject { ["state"] = "PROCESSING", ["sessionId"] = (string)session["sessionId"], ["sessionType"] = refund ? "CANCEL" : "SALE" });
        }
        if (method == "GET" && path.StartsWith("/ecr/v1/sessions/"))
            return Sessions.TryGetValue(path.Substring(17), out var s) ? (200, s.DeepClone()) : (404, new JsonObject { ["message"] = "Session not found" });
        if (method == "GET" && path.StartsWith("/pos/v1/sessions/"))
        {
            if (!Sessions.TryGetValue(path.Substring(17), out var s))
                return (200, new JsonObject { ["state"] = "SESSION_NOT_FOUND_ERROR" });
            return (200, new JsonObject
            {
                ["state"] = (bool)s["success"] ? "SUCCESS" : "FAILURE",
                ["sessionId"] = (string)s["sessionId"],
                ["sessionType"] = (int)s["transactionTypeId"] == 4 ? "CANCEL" : "SALE",
                ["payloadData"] = new JsonObject { ["saleResponse"] = s.DeepClone() }
            });
        }
        return (404, null);
    }

    /// <summary>The session's result, computed from what the register sent.</summary>
    static JsonObject Result(JsonObject sent, bool refund)
    {
        var n = Interlocked.Increment(ref _counter);
        var amount = (long)sent["amount"];
        var tip = (int?)sent["tipAmount"] ?? 0;
        var signed = ((string)sent["aadeProviderSignatureData"] ?? "").Split(';');
        var (eventId, message) =
            sent["aadeProviderId"] == null || string.IsNullOrEmpty((string)sent["aadeProviderSignature"]) || signed.Length < 4
                ? (1083, "Not all required AADE request parameters")
            : signed[3] != amount.ToString() ? (1077, "AADE details mismatch")
            : amount % 100 == 51 ? (1006, "Transaction declined by server")
            : (0, "Transaction successful");
        var ok = eventId == 0;
        var rrn = n.ToString("D12");
        var auth = ok ? n.ToString("D6") : "";
        return new JsonObject
        {
            ["sessionId"] = (string)sent["sessionId"],
            ["terminalId"] = (string)sent["terminalId"],
            ["tid"] = (string)sent["terminalId"] ?? "16018084",
            ["success"] = ok,
            ["isSuccess"] = ok,
            ["eventId"] = eventId,
            ["message"] = message,
            ["transactionTypeId"] = refund ? 4 : 5,
            ["amount"] = amount + tip,
            ["tipAmount"] = tip,
            ["transactionId"] = Guid.NewGuid().ToString(),
            ["retrievalReferenceNumber"] = rrn,
            ["referenceNumber"] = n % 1000000,
            ["authorizationId"] = auth,
            ["applicationLabel"] = "VISA",
            ["primaryAccountNumberMasked"] = "411111******1111",
            ["aadeTransactionId"] = ok ? $"116{rrn}{auth}" : null
        };
    }
}
