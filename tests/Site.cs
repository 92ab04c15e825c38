using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>A browser on one of the two sites: keeps its cookies, posts forms, reads the JSON.</summary>
    public class Site
    {
        // SLOT=N: the stack that `SLOT=N ./start.sh` started.
        static readonly int Slot = int.Parse(Environment.GetEnvironmentVariable("SLOT") ?? "0");
        public static readonly string Admin = "https://127.0.0.1:" + (8443 + 10 * Slot);
        public static readonly string Front = "https://127.0.0.1:" + (8444 + 10 * Slot);
        public static readonly string Db = "Server=127.0.0.1;Port=3306;Database=garvedor" + (Slot == 0 ? "" : Slot.ToString()) + ";Uid=garvedor;Pwd=garvedor;SslMode=None;CharSet=utf8mb4;";

        public readonly string Url;
        public readonly CookieContainer Cookies = new CookieContainer();
        readonly HttpClient client;

        public Site(string url)
        {
            Url = url;
            client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (m, c, ch, e) => true }) { Timeout = TimeSpan.FromMinutes(2) };
        }

        public HttpResponseMessage Send(string path, IDictionary<string, string> form = null, bool ajax = true)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, Url + path) { Content = new FormUrlEncodedContent(form ?? new Dictionary<string, string>()) };
            if (ajax)
            {
                req.Headers.Add("X-Requested-With", "XMLHttpRequest");
            }
            return client.SendAsync(req).Result;
        }

        public JObject Json(string path, IDictionary<string, string> form = null)
        {
            var res = Send(path, form);
            var body = res.Content.ReadAsStringAsync().Result;
            if (res.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(path + ": " + (int)res.StatusCode + " " + res.Headers.Location + " " + body);
            }
            return JObject.Parse(body);
        }

        public JObject Login(string uid, string upw, int logincnt = 0)
        {
            return Json("/FOCommon/Login", new Dictionary<string, string> { { "uid", uid }, { "upw", upw }, { "logincnt", logincnt.ToString() }, { "issaveid", "false" } });
        }

        public string Cookie(string name)
        {
            return Cookies.GetCookies(new Uri(Url))[name]?.Value;
        }

        public void SetCookie(string name, string value)
        {
            Cookies.Add(new Uri(Url), new Cookie(name, value));
        }

        public static object Scalar(string sql, params object[] args)
        {
            using (var con = new MySqlConnection(Db))
            {
                con.Open();
                var cmd = new MySqlCommand(sql, con);
                for (int i = 0; i < args.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@" + i, args[i]);
                }
                return cmd.ExecuteScalar();
            }
        }
    }
}
