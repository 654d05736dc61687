// Stand-in for the EDPS terminal service (EftPosType.EDPS), SOAP 1.1 over http on port 18086, as
// the program's WCF client (basicHttpBinding, contract ITerminalOperations) calls it.
// Answers Initialize (PosStaticData without error), TestCommunication (true) and DoTransaction
// (TransactionData computed from the FinancialRequest: TransactionType Sale or Refund, Amount,
// ReceiptNumber).
// Rule: approved (ResponseCode "00") unless the amount's cents are 51, which is declined with
// "C2" (card declined). The Cryptogram sent back starts with the request's kind (S sale, R refund).
using System.Net;
using System.Text;
using System.Xml;

static class EdpsSoapStandIn
{
    const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    const string Service = "http://EDPS.ServiceModel.Terminals";
    const string Data = "http://schemas.datacontract.org/2004/07/EDPS.ServiceModel";
    static int _counter;

    public static void Start(string dataDir)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:18086/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Serve(context); }
                    catch (Exception ex) { Console.Error.WriteLine("18086: " + ex.Message); context.Response.Abort(); }
                });
            }
        }) { IsBackground = true }.Start();
    }

    static void Serve(HttpListenerContext context)
    {
        var request = new XmlDocument();
        request.Load(context.Request.InputStream);
        var ns = new XmlNamespaceManager(request.NameTable);
        ns.AddNamespace("s", Soap);
        var call = (XmlElement)request.SelectSingleNode("/s:Envelope/s:Body/*", ns);
        string Field(string name) => call.GetElementsByTagName(name, Data).Cast<XmlNode>().FirstOrDefault()?.InnerText ?? "";

        var fields = new List<(string, string)>();
        switch (call.LocalName)
        {
            case "Initialize":
                fields.Add(("IsError", "false"));
                break;
            case "TestCommunication":
                break;
            case "DoTransaction":
                var refund = Field("TransactionType") == "Refund";
                var cents = long.Parse(Field("Amount"));
                var code = cents % 100 == 51 ? "C2" : "00";
                var n = Interlocked.Increment(ref _counter);
                // Members in the data contract's order (alphabetical, ordinal).
                fields.Add(("AuthId", code == "00" ? n.ToString("D6") : ""));
                fields.Add(("BatchNumber", (n / 100 + 1).ToString()));
                fields.Add(("Cryptogram", $"{(refund ? "R" : "S")}{cents}-{n:D6}"));
                fields.Add(("IsError", code == "00" ? "false" : "true"));
                fields.Add(("ReceiptNumber", Field("ReceiptNumber")));
                fields.Add(("ResponseCode", code));
                fields.Add(("STANumber", n.ToString("D6")));
                fields.Add(("TransactionType", refund ? "50" : "49"));
                break;
            default:
                context.Response.StatusCode = 400;
                context.Response.Close();
                return;
        }

        var body = new MemoryStream();
        using (var w = XmlWriter.Create(body, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
        {
            w.WriteStartElement("s", "Envelope", Soap);
            w.WriteStartElement("s", "Body", Soap);
            w.WriteStartElement(call.LocalName + "Response", Service);
            w.WriteStartElement(call.LocalName + "Result", Service);
            if (call.LocalName == "TestCommunication") w.WriteString("true");
            foreach (var (name, value) in fields) w.WriteElementString("a", name, Data, value);
            w.WriteEndDocument();
        }
        context.Response.ContentType = "text/xml; charset=utf-8";
        context.Response.Close(body.ToArray(), false);
    }
}
