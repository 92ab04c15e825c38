// Stand-in for the SmartBill tax-invoice status API (demoapi.smartbill.co.kr, sb-api/request/, signal DTI_STATUS): a small
// HTTP server on loopback, started by start.sh. The sites reach it as their HTTP proxy (Web.config defaultProxy), so the
// URL in the code stays. It answers from the data file it holds (data.json beside this file): per ConversationId a
// ResultCode, a ResultMessage and rows; an id not in the file gets the "default" entry. The rows go out as the one table
// of ResultDataSet, in the column order of the file. Any other request is answered 404 (a CONNECT 502).
// usage: mono SmartBill.exe PORT DATA_FILE
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

class SmartBill
{
    static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        var js = new JavaScriptSerializer();
        while (true)
        {
            using (var client = listener.AcceptTcpClient())
            {
                try
                {
                    Serve(client.GetStream(), js, args[1]);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }
    }

    static void Serve(Stream s, JavaScriptSerializer js, string dataFile)
    {
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n"))
        {
            int b = s.ReadByte();
            if (b < 0) return;
            head.Append((char)b);
        }
        var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        var first = lines[0].Split(' ');
        int length = 0;
        bool chunked = false;
        foreach (var l in lines)
        {
            if (l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(l.Substring(15).Trim());
            if (l.StartsWith("Transfer-Encoding:", StringComparison.OrdinalIgnoreCase) && l.ToLowerInvariant().Contains("chunked")) chunked = true;
        }
        var body = new MemoryStream();
        if (chunked)
        {
            // the body as chunks: "size in hex CRLF data CRLF", ended by a chunk of size 0
            while ((length = Convert.ToInt32(ReadLine(s).Split(';')[0].Trim(), 16)) > 0)
            {
                Read(s, body, length);
                ReadLine(s);
            }
        }
        else
        {
            Read(s, body, length);
        }
        if (first[0] == "CONNECT")
        {
            Reply(s, "502 Bad Gateway", "");
            return;
        }
        if (first[0] != "POST" || !first[1].EndsWith("/sb-api/request/"))
        {
            Reply(s, "404 Not Found", "");
            return;
        }
        var req = js.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body.ToArray()));
        var ids = req.ContainsKey("ConversationId") ? req["ConversationId"] as ArrayList : null;
        string id = ids != null && ids.Count > 0 ? Convert.ToString(ids[0]) : "";
        var data = js.Deserialize<Dictionary<string, Dictionary<string, object>>>(File.ReadAllText(dataFile, Encoding.UTF8));
        var entry = data.ContainsKey(id) ? data[id] : data["default"];
        var answer = new Dictionary<string, object>
        {
            { "ResultCode", entry["ResultCode"] },
            { "ResultMessage", entry["ResultMessage"] },
            { "ResultDataSet", new Dictionary<string, object> { { "Table", entry.ContainsKey("rows") ? entry["rows"] : new ArrayList() } } }
        };
        Reply(s, "200 OK", js.Serialize(answer));
    }

    static string ReadLine(Stream s)
    {
        var line = new StringBuilder();
        for (int b; (b = s.ReadByte()) >= 0 && b != '\n';)
        {
            if (b != '\r') line.Append((char)b);
        }
        return line.ToString();
    }

    static void Read(Stream s, MemoryStream to, int length)
    {
        var buffer = new byte[length];
        for (int n = 0; n < length;)
        {
            int r = s.Read(buffer, n, length - n);
            if (r <= 0) break;
            to.Write(buffer, n, r);
            n += r;
        }
    }

    static void Reply(Stream s, string status, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
        s.Write(head, 0, head.Length);
        s.Write(bytes, 0, bytes.Length);
        s.Flush();
    }
}
