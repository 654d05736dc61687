// Stand-in for the banks' Web ECR cloud API (the 15 *WebEcr terminal types), plain http on port
// 18082; a terminal row's BaseUrl points at it, e.g. http://127.0.0.1:18082/api/. Routes are matched
// by their end, with or without the "v2.2/" segment and the trailing "/", so every bank's variant
// reaches the same handlers.
// POST token {username, password} issues a Bearer token (any credentials); every other call needs it
// (else 401). POST authorization/redeem {Type, Code} turns the code into an API key; terminal list,
// txninit and transactionintent need that key in X-Api-Key (else 403).
// GET terminal lists the account's two terminals. POST terminal/{id}/txninit answers with the
// result of the transaction received (amount, tip, reference); a refund must name an approved sale
// of the account in InitialTransaction. A preload (PreloadTransaction) is accepted as pending
// (Status 1, Result 5); the customer pays it at the terminal one second later.
// GET transactionintent?CustomerReference=R returns the account's intents with that reference,
// newest first, the Transaction an id with a TransactionList; ?OriginalCustomerReference=R (the
// Edps variant) the same with the Transaction embedded as an object.
// Rule: approved (Status 3, Result 1) unless the amount's cents are 51, which is declined (Result 2).
// Keys and intents are kept in <dataDir>/webecr.json, so they outlive a restart; tokens do not.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static class WebEcrStandIn
{
    class Intent
    {
        public string Id { get; set; }
        public string Key { get; set; }
        public string Terminal { get; set; }
        public int TxnType { get; set; }
        public int Amount { get; set; }
        public int TipAmount { get; set; }
        public string CustomerReference { get; set; }
        public string InitialTransaction { get; set; }
        public bool Preload { get; set; }
        public int Status { get; set; }
        public int Result { get; set; }
        public DateTime Created { get; set; }
        public string TransactionId { get; set; }
    }

    class State
    {
        public Dictionary<string, string> Keys { get; set; } = new();
        public List<Intent> Intents { get; set; } = new();
    }

    static readonly object _lock = new();
    static readonly HashSet<string> _tokens = new();
    static State _state = new();
    static string _file;

    public static void Start(string dataDir)
    {
        _file = Path.Combine(dataDir, "webecr.json");
        if (File.Exists(_file)) _state = JsonSerializer.Deserialize<State>(File.ReadAllText(_file));
        Listen.Http("http://127.0.0.1:18082/", Serve);
    }

    static void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            var request = body == "" ? null : JsonNode.Parse(body);
            var path = context.Request.Url.AbsolutePath.Trim('/').Split('/').Where(p => p != "v2.2").ToArray();
            string End(int back) => path.Length >= back ? path[^back] : "";
            var key = context.Request.Headers["X-Api-Key"] ?? "";
            int status = 200;
            JsonNode reply;
            lock (_lock)
            {
                if (End(1) == "token")
                {
                    var token = Guid.NewGuid().ToString("N");
                    _tokens.Add(token);
                    reply = new JsonObject { ["access"] = token, ["refresh"] = Guid.NewGuid().ToString("N") };
                }
                else if (!_tokens.Contains((context.Request.Headers["Authorization"] ?? "").Replace("Bearer ", "")))
                    (status, reply) = (401, new JsonObject { ["detail"] = "invalid token" });
                else if (End(2) == "authorization" && End(1) == "redeem")
                {
                    var code = (string)request?["Code"];
                    if (string.IsNullOrEmpty(code))
                        (status, reply) = (400, new JsonObject { ["detail"] = "missing code" });
                    else
                    {
                        var apiKey = Guid.NewGuid().ToString("N");
                        _state.Keys[apiKey] = code;
                        Save();
                        reply = new JsonObject { ["Id"] = apiKey, ["Type"] = (string)request["Type"] };
                    }
                }
                else if (!_state.Keys.ContainsKey(key))
                    (status, reply) = (403, new JsonObject { ["detail"] = "invalid api key" });
                else if (End(1) == "terminal")
                    reply = new JsonObject
                    {
                        ["count"] = 2, ["next"] = null, ["previous"] = null,
                        ["results"] = new JsonArray(Terminal(key, "1"), Terminal(key, "2"))
                    };
                else if (End(3) == "terminal" && End(1) == "txninit")
                {
                    if (End(2) != "1" && End(2) != "2")
                        (status, reply) = (404, new JsonObject { ["detail"] = "unknown terminal" });
                    else
                        reply = TxnInit(key, End(2), request);
                }
                else if (End(1) == "transactionintent")
                {
                    var edps = context.Request.QueryString["OriginalCustomerReference"] != null;
                    var reference = context.Request.QueryString[edps ? "OriginalCustomerReference" : "CustomerReference"];
                    var found = _state.Intents.Where(i => i.Key == key && i.CustomerReference == reference).Reverse().ToList();
                    found.ForEach(Settle);
                    reply = new JsonObject
                    {
                        ["count"] = found.Count, ["next"] = null, ["previous"] = null,
                        ["results"] = new JsonArray(found.Select(i => (JsonNode)IntentJson(i, edps)).ToArray())
                    };
                }
                else
                    (status, reply) = (404, new JsonObject { ["detail"] = "not found" });
            }
            response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("18082: " + ex.Message);
            response.StatusCode = 500;
        }
        finally
        {
            response.Close();
        }
    }

    static JsonObject Terminal(string key, string id) => new()
    {
        ["Id"] = id, ["TerminalID"] = "1808200" + id, ["Merchant"] = _state.Keys[key], ["Acquirer"] = "WEBECR",
        ["FriendlyName"] = $"{_state.Keys[key]} #{id}", ["TerminalType"] = 1, ["Locked"] = false, ["IsEnabled"] = true
    };

    static JsonObject TxnInit(string key, string terminal, JsonNode request)
    {
        var intent = new Intent
        {
            Id = (_state.Intents.Count + 1).ToString(), Key = key, Terminal = terminal, Created = DateTime.Now,
            TxnType = (int)request["TxnType"], Amount = (int)request["Amount"], TipAmount = (int?)request["TipAmount"] ?? 0,
            CustomerReference = (string)request["CustomerReference"], InitialTransaction = (string)request["InitialTransaction"],
            Preload = (bool?)request["PreloadTransaction"] ?? false, Status = 1, Result = 5
        };
        _state.Intents.Add(intent);
        if (!intent.Preload) Settle(intent);
        Save();
        var json = IntentJson(intent, true);
        json.Remove("Terminal");
        if (json["Transaction"] is JsonObject t) t["Acquirer"] = "WEBECR";
        return json;
    }

    /// <summary>Completes an intent at the terminal: at once, or for a preload a second after it was made.</summary>
    static void Settle(Intent intent)
    {
        if (intent.Status == 3 || (intent.Preload && DateTime.Now - intent.Created < TimeSpan.FromSeconds(1))) return;
        var refundOf = intent.TxnType == 1 && intent.InitialTransaction != null
            ? _state.Intents.FirstOrDefault(i => i.Key == intent.Key && "TX" + i.Id == intent.InitialTransaction && i.TxnType == 0 && i.Result == 1)
            : null;
        var approved = intent.Amount % 100 != 51 && (intent.TxnType == 0 || refundOf != null);
        intent.Status = 3;
        intent.Result = approved ? 1 : 2;
        intent.TransactionId = $"1808200{intent.Terminal}-{intent.Id.PadLeft(6, '0')}";
        Save();
    }

    static JsonObject IntentJson(Intent i, bool embedded)
    {
        JsonObject transaction = i.Status != 3 ? null : new JsonObject
        {
            ["Id"] = "TX" + i.Id, ["TxnType"] = i.TxnType, ["Timestamp"] = i.Created.ToString("yyyy-MM-ddTHH:mm:ss"),
            ["CardPAN"] = "411111******1111", ["Approved"] = i.Result == 1, ["Voided"] = false,
            ["STAN"] = int.Parse(i.Id), ["BatchNumber"] = 1, ["Acquirer"] = 1, ["TID"] = "1808200" + i.Terminal,
            ["MID"] = "18082", ["Amount"] = i.Amount, ["TipAmount"] = i.TipAmount, ["PosEntryMode"] = 7,
            ["RRN"] = i.Id.PadLeft(12, '0'), ["AuthCode"] = i.Result == 1 ? i.Id.PadLeft(6, '0') : "",
            ["CurrencyCode"] = 978, ["CustomerReference"] = i.CustomerReference, ["ExactTransactionId"] = i.TransactionId,
            ["PaymentType"] = 0
        };
        var json = new JsonObject
        {
            ["Id"] = i.Id, ["Status"] = i.Status, ["Result"] = i.Result, ["TxnType"] = i.TxnType, ["Void"] = false,
            ["Amount"] = i.Amount, ["TipAmount"] = i.TipAmount, ["CurrencyCode"] = 978, ["Instalments"] = 0,
            ["CustomerReference"] = i.CustomerReference, ["Terminal"] = i.Terminal, ["TransactionId"] = i.TransactionId,
            ["Timestamp"] = i.Created.ToString("yyyy-MM-ddTHH:mm:ss")
        };
        if (embedded)
            json["Transaction"] = transaction;
        else
        {
            json["Transaction"] = transaction == null ? null : "TX" + i.Id;
            json["TransactionList"] = transaction == null ? null
                : new JsonObject { ["TransactionCount"] = 1, ["Transaction"] = new JsonArray(transaction) };
        }
        return json;
    }

    static void Save() => File.WriteAllText(_file, JsonSerializer.Serialize(_state));
}
