// Stand-in for an Epay terminal reached over TCP (EftPosType.EpayTcp), port 19001.
// Frames: 2-byte big-endian length, then "ERP" "03" "10" and a '/'-separated ASCII body.
// Echo "X/<text>" is answered with the same text. A sale ("A/...") or refund ("Z/...") is
// confirmed, then answered with its result computed from the request, then the ECR's ack is read.
// Rule: approved ("00") unless the amount's cents are 51, which is declined with "05".
// The transaction id sent back starts with the request's kind (A sale, Z refund).
using System.Net.Sockets;
using System.Text;

static class EpayTcpStandIn
{
    static int _counter;

    public static void Start(string dataDir) => Listen.Tcp(19001, Serve);

    static void Serve(TcpClient client)
    {
        var stream = client.GetStream();
        while (true)
        {
            var body = Read(stream);
            if (body == null) return;
            var parts = body.Split('/');
            if (parts[0] == "X")
            {
                Write(stream, body);
                continue;
            }
            if (parts[0] != "A" && parts[0] != "Z") continue;
            string Field(string tag) => parts.Skip(1).FirstOrDefault(p => p.StartsWith(tag))?.Substring(1) ?? "";
            var session = Field("S");
            var cents = Field("F").Split(':')[0];
            var tip = Field("W").Split(':').ElementAtOrDefault(3) ?? "0";
            Write(stream, $"{parts[0]}/S{session}/F{cents}/R{Field("R")}/T{Field("T")}");

            var n = Interlocked.Increment(ref _counter);
            var approved = long.Parse(cents) % 100 != 51;
            var auth = approved ? n.ToString("D6") : "";
            var total = long.Parse(cents) + long.Parse(tip);
            Write(stream, $"R/S{session}/C{(approved ? "00" : "05")}/D" +
                $"VISA:_:411111******1111:{cents}:{total}:{tip}:_:_:EPAY:19001001:{n % 1000:D3}:{n:D12}:{n:D6}:{auth}:{DateTime.Now:yyyyMMddHHmmss}" +
                $"/S{parts[0]}{cents}-{n:D6}");
            Read(stream);
        }
    }

    static string Read(NetworkStream stream)
    {
        var len = ReadExact(stream, 2);
        if (len == null) return null;
        var payload = ReadExact(stream, (len[0] << 8) | len[1]);
        return payload == null ? null : Encoding.ASCII.GetString(payload, 7, payload.Length - 7);
    }

    static byte[] ReadExact(NetworkStream stream, int count)
    {
        var buffer = new byte[count];
        for (int off = 0; off < count;)
        {
            int n = stream.Read(buffer, off, count - off);
            if (n <= 0) return null;
            off += n;
        }
        return buffer;
    }

    static void Write(NetworkStream stream, string body)
    {
        var payload = Encoding.ASCII.GetBytes("ERP0310" + body);
        stream.Write(new[] { (byte)(payload.Length >> 8), (byte)payload.Length });
        stream.Write(payload);
    }
}
