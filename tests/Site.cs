/*
 * Drives a slot's running test stack from outside. A Site instance posts forms or multipart bodies
 * to one site, keeps login cookies in its own container so later calls run in that session, and
 * parses answers as JSON. Json throws on any status other than 200, so a refused or redirected
 * call fails the test instead of yielding a body. The static members locate the slot's sites, run
 * folder and database. Scalar reads the database directly, opening a connection per call and
 * binding arguments positionally as @0, @1 and so on.
 */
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
        public static readonly int Slot = int.Parse(Environment.GetEnvironmentVariable("SLOT") ?? "0");
        /// <summary>The checkout, and the run folder of this slot (mail, logs, the talk record).</summary>
        public static readonly string Root = System.IO.Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "/../../../..");
        /// <summary>
        /// Slot 0 uses the bare run folder and slot 2 uses run2. Root is four folders above the
        /// test binaries.
        /// </summary>
        public static readonly string Run = Root + "/run" + (Slot == 0 ? "" : Slot.ToString());
        /// <summary>
        /// Each slot shifts both ports by 10: slot 0 serves admin on 8443 and front on 8444, slot 2
        /// on 8463 and 8464.
        /// </summary>
        public static readonly string Admin = "https://127.0.0.1:" + (8443 + 10 * Slot);
        public static readonly string Front = "https://127.0.0.1:" + (8444 + 10 * Slot);
        /// <summary>
        /// The database name takes the slot as a suffix the same way. Other databases on that
        /// server are reached by editing this string, as the SMS test does.
        /// </summary>
        public static readonly string Db = "Server=127.0.0.1;Port=3306;Database=garvedor" + (Slot == 0 ? "" : Slot.ToString()) + ";Uid=garvedor;Pwd=garvedor;SslMode=None;CharSet=utf8mb4;";

        public readonly string Url;
        public readonly CookieContainer Cookies = new CookieContainer();
        readonly HttpClient client;

        public Site(string url)
        {
            Url = url;
            // Sharing Cookies with the handler keeps the login session across calls. Redirects
            // aren't followed, so a redirect comes back as its own status with its Location
            // header, which Json reports. Every server certificate is accepted, so the local HTTPS
            // sites need no trusted certificate.
            client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (m, c, ch, e) => true }) { Timeout = TimeSpan.FromMinutes(2) };
        }

        public HttpResponseMessage Send(string path, IDictionary<string, string> form = null, bool ajax = true)
        {
            // A null form posts an empty body.
            return Send(path, new FormUrlEncodedContent(form ?? new Dictionary<string, string>()), ajax);
        }

        /// <summary>Posts a body (a multipart form, say); header/value: one more request header.</summary>
        public HttpResponseMessage Send(string path, HttpContent content, bool ajax = true, string header = null, string value = null)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, Url + path) { Content = content };
            if (ajax)
            {
                // Marks the post as a script request, the way a page's own scripts call these
                // actions.
                req.Headers.Add("X-Requested-With", "XMLHttpRequest");
            }
            if (header != null)
            {
                // TryAddWithoutValidation accepts a header name or value that the typed header
                // collection would reject.
                req.Headers.TryAddWithoutValidation(header, value);
            }
            // Blocks on the task, so every call in the tests is synchronous.
            return client.SendAsync(req).Result;
        }

        public JObject Json(string path, IDictionary<string, string> form = null)
        {
            return Json(path, new FormUrlEncodedContent(form ?? new Dictionary<string, string>()));
        }

        public JObject Json(string path, HttpContent content)
        {
            var res = Send(path, content);
            var body = res.Content.ReadAsStringAsync().Result;
            if (res.StatusCode != HttpStatusCode.OK)
            {
                // The body is read before the status check so the message can carry path, status,
                // redirect target and body together.
                throw new Exception(path + ": " + (int)res.StatusCode + " " + res.Headers.Location + " " + body);
            }
            return JObject.Parse(body);
        }

        public string Get(string path)
        {
            // GetStringAsync throws on a non-success status, which the dormancy test relies on to
            // show that a GET is refused.
            return client.GetStringAsync(Url + path).Result;
        }

        public byte[] GetBytes(string path)
        {
            return client.GetByteArrayAsync(Url + path).Result;
        }

        /// <summary>A form from name, value pairs.</summary>
        public static Dictionary<string, string> Form(params object[] kv)
        {
            var d = new Dictionary<string, string>();
            // Values go through Convert.ToString, so true becomes "True". A repeated name keeps
            // its last value, and an odd count throws on the missing value.
            for (int i = 0; i < kv.Length; i += 2) d[Convert.ToString(kv[i])] = Convert.ToString(kv[i + 1]);
            return d;
        }

        /// <summary>The form as multipart/form-data; the caller adds its files.</summary>
        public static MultipartFormDataContent Multipart(IDictionary<string, string> form)
        {
            var c = new MultipartFormDataContent();
            foreach (var f in form) c.Add(new StringContent(f.Value), f.Key);
            return c;
        }

        /// <summary>A site with a login of the seeded administrator.</summary>
        public static Site AdminSession()
        {
            var s = new Site(Admin);
            s.Login("admin", "Admin!2345");
            return s;
        }

        /// <summary>What the talk stand-in has received, one JSON line a message.</summary>
        public static string Talked()
        {
            // Port 8600 plus the slot, over plain HTTP. The whole received record comes back as
            // one string.
            using (var c = new HttpClient()) return c.GetStringAsync("http://127.0.0.1:" + (8600 + Slot) + "/").Result;
        }

        public static long Long(string sql, params object[] args)
        {
            // No row gives null, which Convert.ToInt64 turns into 0. A NULL value comes back as
            // DBNull, which throws.
            return Convert.ToInt64(Scalar(sql, args));
        }

        public JObject Login(string uid, string upw, int logincnt = 0)
        {
            // issaveid is always false and logincnt defaults to 0. The session cookie set by the
            // answer lands in Cookies.
            return Json("/FOCommon/Login", new Dictionary<string, string> { { "uid", uid }, { "upw", upw }, { "logincnt", logincnt.ToString() }, { "issaveid", "false" } });
        }

        public string Cookie(string name)
        {
            // Gives null when the site has set no cookie of that name.
            return Cookies.GetCookies(new Uri(Url))[name]?.Value;
        }

        public void SetCookie(string name, string value)
        {
            Cookies.Add(new Uri(Url), new Cookie(name, value));
        }

        public static object Scalar(string sql, params object[] args)
        {
            return ScalarOn(Db, sql, args);
        }

        /// <summary>Scalar on another database (the SMS agent's, say).</summary>
        public static object ScalarOn(string connection, string sql, params object[] args)
        {
            using (var con = new MySqlConnection(connection))
            {
                con.Open();
                var cmd = new MySqlCommand(sql, con);
                for (int i = 0; i < args.Length; i++)
                {
                    // Parameters are named by position, so @0 is the first argument.
                    cmd.Parameters.AddWithValue("@" + i, args[i]);
                }
                // Gives the first column of the first row, or null when the query returns no row,
                // as an INSERT does.
                return cmd.ExecuteScalar();
            }
        }
    }
}
