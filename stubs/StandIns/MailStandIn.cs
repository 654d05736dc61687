// Stand-in for the mail provider's HTTP API (SendGrid v3 "mail/send", used by TechnicianNotifier),
// http on port 18081: POST http://127.0.0.1:18081/v3/mail/send (ParochosNotify.json "SendGridUrl").
// The accepted key is the fixed test key "SG.standin-key" ("Authorization: Bearer SG.standin-key");
// any other key is refused with 401 and the API's error body. A message without recipients, sender,
// subject or content gets 400. Each accepted message is answered 202 and written as one JSON file
// {to, from, subject, text, html} into <data folder>/mail/ (the data folder of the command line).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

static class MailStandIn
{
    const string Key = "SG.standin-key";
    static int _counter;

    public static void Start(string dataDir)
    {
        var folder = Directory.CreateDirectory(Path.Combine(dataDir, "mail")).FullName;
        Listen.Http("http://127.0.0.1:18081/v3/", context => Serve(context, folder));
    }

    static void Serve(HttpListenerContext context, string folder)
    {
        var response = context.Response;
        string error = null;
        if (context.Request.Headers["Authorization"] != "Bearer " + Key)
        {
            response.StatusCode = 401;
            error = "The provided authorization grant is invalid, expired, or revoked";
        }
        else
        {
            try
            {
                var mail = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                var to = mail["personalizations"]?[0]?["to"]?.AsArray().Select(t => (string)t["email"]).ToArray() ?? new string[0];
                string Part(string type) => (string)mail["content"]?.AsArray().FirstOrDefault(c => (string)c["type"] == type)?["value"];
                var message = new JsonObject
                {
                    ["to"] = new JsonArray(to.Select(t => (JsonNode)t).ToArray()),
                    ["from"] = (string)mail["from"]?["email"],
                    ["subject"] = (string)mail["subject"],
                    ["text"] = Part("text/plain"),
                    ["html"] = Part("text/html")
                };
                if (to.Length == 0 || message["from"] == null || message["subject"] == null || (message["text"] ?? message["html"]) == null)
                    throw new InvalidDataException("The message needs recipients, from, subject and content.");
                var name = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref _counter):D4}.json";
                File.WriteAllText(Path.Combine(folder, name), message.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                response.StatusCode = 202;
            }
            catch (Exception ex)
            {
                response.StatusCode = 400;
                error = ex.Message;
            }
        }
        try
        {
            if (error != null)
            {
                var body = Encoding.UTF8.GetBytes(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = error, ["field"] = null, ["help"] = null }) }.ToJsonString());
                response.ContentType = "application/json";
                response.OutputStream.Write(body);
            }
            response.Close();
        }
        catch (Exception ex) { Console.Error.WriteLine("18081: " + ex.Message); }
    }
}
