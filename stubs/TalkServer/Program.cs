// Stand-in for the Alimtalk (Kakao talk notice) API: a small HTTP server on loopback, started by start.sh.
// The appSetting "talk" (URL,x,x,x,key,profile) points the sites at it. A POST carries a JSON array of
// messages {message_type, phn, profile, reserveDt, msg, tmplId, smsKind} with the key in header "userid";
// each message is appended to the record file as one JSON line (with the key and the time) and answered
// {code: "success", data: {phn, msgid}, message: "K000"}. A GET answers the record file, so a test can read
// what was received.
// usage: mono TalkServer.exe http://127.0.0.1:8600/ RECORD_FILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

class TalkServer
{
    static void Main(string[] args)
    {
        var record = args[1];
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(record)));
        var listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        var js = new JavaScriptSerializer();
        long seq = DateTime.Now.Ticks;
        while (true)
        {
            var ctx = listener.GetContext();
            string answer;
            try
            {
                if (ctx.Request.HttpMethod == "POST")
                {
                    string body;
                    using (var rd = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = rd.ReadToEnd();
                    var replies = new List<object>();
                    var lines = new StringBuilder();
                    foreach (Dictionary<string, object> m in js.Deserialize<object[]>(body.TrimStart().StartsWith("[") ? body : "[" + body + "]"))
                    {
                        var msgid = "T" + (++seq);
                        m["msgid"] = msgid;
                        m["userid"] = ctx.Request.Headers["userid"];
                        m["received"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        lines.Append(js.Serialize(m)).Append('\n');
                        replies.Add(new { code = "success", data = new { phn = m["phn"], msgid }, message = "K000" });
                    }
                    File.AppendAllText(record, lines.ToString());
                    answer = js.Serialize(replies);
                }
                else
                {
                    answer = File.Exists(record) ? File.ReadAllText(record) : "";
                }
            }
            catch (Exception e)
            {
                ctx.Response.StatusCode = 400;
                answer = js.Serialize(new { code = "fail", message = e.Message });
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
