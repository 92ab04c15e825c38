using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Learner accounts, pages and the admin login's second step (issue 3).</summary>
    public class AccountTests
    {
        static readonly string Slot = Environment.GetEnvironmentVariable("SLOT") ?? "0";
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        static readonly string Run = Path.Combine(Root, Slot == "0" ? "run" : "run" + Slot);
        static readonly string Talk = "http://127.0.0.1:" + (8600 + int.Parse(Slot)) + "/";
        static int seq;

        static string U() => (DateTime.Now.Ticks / 10 % 80000000 + 10000000 + ++seq).ToString();
        static Dictionary<string, string> F(params string[] kv)
        {
            var d = new Dictionary<string, string>();
            for (int i = 0; i < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }
        static object Q(string sql, params object[] a) => Site.Scalar(sql, a);
        static JToken Obj(Site s, string path, params string[] kv) => s.Json(path, F(kv))["obj"];

        static HttpResponseMessage Raw(Site s, string path, HttpContent body, string header = null, string value = null)
        {
            var c = new HttpClient(new HttpClientHandler { CookieContainer = s.Cookies, AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (m, x, ch, e) => true });
            var req = new HttpRequestMessage(HttpMethod.Post, s.Url + path) { Content = body ?? new FormUrlEncodedContent(F()) };
            req.Headers.Add("X-Requested-With", "XMLHttpRequest");
            if (header != null) req.Headers.Add(header, value);
            return c.SendAsync(req).Result;
        }

        /// <summary>A learner made by FOCommon/Join: (userno, userid).</summary>
        static (int no, string id) Join(string pw = "Join!2345", string email = null)
        {
            var u = U();
            var id = "j" + u;
            var no = (int)Obj(new Site(Site.Front), "/FOCommon/Join", "userid", id, "userpass", pw, "username", "가입자", "email", email ?? id + "@example.com", "mobile", "010" + u, "birthday", "19900102");
            return (no, id);
        }

        /// <summary>A user made by the admin's ACommon/UserSave (with a profile file when given).</summary>
        static int UserSave(string userid, int usertype, string mobile, string file = null)
        {
            var admin = new Site(Site.Admin);
            admin.Login("admin", "Admin!2345");
            var body = new MultipartFormDataContent();
            foreach (var kv in F("User.userid", userid, "User.username", userid, "User.userpass", "Staff!2345", "User.usertype", usertype.ToString(), "User.status", "1", "User.email", userid + "@example.com", "User.mobile", mobile ?? ""))
                body.Add(new StringContent(kv.Value), kv.Key);
            if (file != null) body.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(file)), "file", "프로필.txt");
            return (int)JObject.Parse(Raw(admin, "/ACommon/UserSave", body).Content.ReadAsStringAsync().Result)["obj"];
        }

        [Fact]
        public void JoinRefusesATakenIdEmailOrMobile()
        {
            var (no, id) = Join();
            Assert.Equal("1990-01-02", Q("SELECT birthday FROM users WHERE userno = @0 AND usertype = 1 AND status = 1 AND userpass = SHA2('Join!2345', 256)", no));
            var front = new Site(Site.Front);
            var mobile = (string)Q("SELECT mobile FROM users WHERE userno = @0", no);
            Assert.Equal(-5, (int)Obj(front, "/FOCommon/Join", "userid", id, "userpass", "x", "username", "x", "email", "n" + U() + "@example.com", "mobile", "010" + U()));
            Assert.Equal(-4, (int)Obj(front, "/FOCommon/Join", "userid", "n" + U(), "userpass", "x", "username", "x", "email", id + "@example.com", "mobile", "010" + U()));
            Assert.Equal(-2, (int)Obj(front, "/FOCommon/Join", "userid", "n" + U(), "userpass", "x", "username", "x", "email", "n" + U() + "@example.com", "mobile", mobile.Insert(7, "-").Insert(3, "-")));
            Assert.Equal(-1, (int)Obj(front, "/FOCommon/idchk", "id", id));
            Assert.Equal(1, (int)Obj(front, "/FOCommon/idchk", "id", "n'" + U()));
        }

        [Fact]
        public void JoinNewAndGetOkCert3RsltReadTheIdentityCheck()
        {
            var u = U();
            Q("INSERT INTO okcert3 (no, sn, rslt) VALUES (@0, 'S1', @1)", long.Parse(u), "{\"RSLT_NAME\":\"인증자\",\"CI\":\"ci" + u + "\",\"DI\":\"di\",\"RSLT_BIRTHDAY\":\"19851231\",\"TEL_NO\":\"010" + u + "\",\"VSSN\":\"1\"}");
            var token = new GARVEDOR.Base.BaseController().EncString(u + ",S1,MOBI,0,B000");
            var front = new Site(Site.Front);
            var no = (int)Obj(front, "/FOCommon/Join_new", "zstring0", token, "userid", "c" + u, "userpass", "Cert!2345", "email", "c" + u + "@example.com");
            Assert.Equal("인증자|1985-12-31|010" + u + "|ci" + u, Q("SELECT CONCAT_WS('|', username, birthday, mobile, ci) FROM users WHERE userno = @0", no));
            Assert.Equal(0, (int)Obj(front, "/FOCommon/Join_new", "userid", "c" + U()));

            var cert = Obj(front, "/FOCommon/GetOkCert3Rslt", "stringval", WebUtility.UrlEncode(token));
            Assert.Equal("B000|MOBI|인증자|010-" + u.Substring(0, 4) + "-" + u.Substring(4), $"{cert["rsltCd"]}|{cert["gubn"]}|{cert["username"]}|{cert["mobile"]}");
            Assert.Equal("NoCert", (string)Obj(front, "/FOCommon/GetOkCert3Rslt")["rsltCd"]);
        }

        [Fact]
        public void SnsLinkLoginAndCheck()
        {
            var (no, id) = Join();
            var me = new Site(Site.Front);
            me.Login(id, "Join!2345");
            var sns = "kakao" + U();
            Assert.Equal(1, (int)me.Json("/FOCommon/SnsLink", F("snsid", sns, "jointype", "2"))["code"]);
            Assert.Equal(sns, Q("SELECT snsid FROM users WHERE userno = @0 AND jointype = 2", no));
            Assert.Equal(1, (int)me.Json("/FOCommon/CheckExistSnsId", F("snsid", sns, "jointype", "2"))["code"]);
            var other = new Site(Site.Front);
            other.Login(Join().id, "Join!2345");
            Assert.Equal(-99, (int)other.Json("/FOCommon/SnsLink", F("snsid", sns, "jointype", "2"))["code"]);

            var fresh = new Site(Site.Front);
            Assert.Equal(no, (int)Obj(fresh, "/FOCommon/SnsLogin", "uid", sns, "isSns", "true"));
            Assert.Equal(1, (int)Obj(fresh, "/FOCommon/IsAuth"));

            Assert.Equal(1, (int)fresh.Json("/FOCommon/SnsLink", F("snsid", "", "jointype", "0"))["code"]);
            Assert.Equal(0L, Q("SELECT COUNT(*) FROM users WHERE userno = @0 AND snsid IS NOT NULL", no));
            Assert.Equal(-1, (int)fresh.Json("/FOCommon/CheckExistSnsId", F("snsid", sns, "jointype", "2"))["code"]);
        }

        [Fact]
        public void FindMeMailsTheLinkAndFindMeFinalUsesItOnce()
        {
            var (no, id) = Join();
            var front = new Site(Site.Front);
            Assert.Equal(1, (int)Obj(front, "/FOCommon/FindMe", "email", " " + id + "@example.com"));
            var pwcallno = Q("SELECT pwcallno FROM users WHERE userno = @0", no).ToString();
            var mail = Directory.GetFiles(Path.Combine(Run, "mail", "front"), "*.eml").Select(File.ReadAllText).Where(t => t.Contains("To: " + id + "@example.com")).ToList();
            Assert.Single(mail);
            Assert.Contains("dalvelia", mail[0]);
            Assert.Equal(-1, (int)Obj(front, "/FOCommon/FindMe", "email", "none" + U() + "@example.com"));

            var form = F("userno", no.ToString(), "pwcallno", pwcallno, "User.userid", id, "User.userpass", "Reset!2345");
            Assert.Equal(1, (int)front.Json("/FOCommon/FindMeFinal", form)["obj"]);
            Assert.Equal(1, (int)Obj(front, "/FOCommon/IsAuth"));
            Assert.Equal(0, (int)front.Json("/FOCommon/FindMeFinal", form)["obj"]);
        }

        [Fact]
        public void PwChangeRenewsAnExpiredPasswordOrSetsANewOne()
        {
            var (no, id) = Join();
            Q("UPDATE users SET udt = NOW() - INTERVAL 100 DAY WHERE userno = @0", no);
            var front = new Site(Site.Front);
            Assert.Equal("-2", (string)front.Login(id, "Join!2345")["msg"]);
            Assert.Equal(1, (int)Obj(front, "/FOCommon/PwChange", "userno", no.ToString(), "User.userpass", ""));
            Assert.Equal(no, (int)front.Login(id, "Join!2345")["obj"]);

            var other = new Site(Site.Front);
            Assert.Equal(1, (int)Obj(other, "/FOCommon/PwChange", "userno", no.ToString(), "User.userid", id, "User.userpass", "Changed!2345"));
            Assert.Equal(1, (int)Obj(other, "/FOCommon/IsAuth"));
            Assert.Equal("-4", (string)new Site(Site.Front).Login(id, "Join!2345")["msg"]);
        }

        [Fact]
        public void UserChangePasswordNeedsTheAntiForgeryPair()
        {
            var (no, id) = Join();
            var front = new Site(Site.Front);
            Assert.Equal(HttpStatusCode.Redirect, front.Send("/FOCommon/UserChangePassword", F("userid", id, "password", "Good!2345")).StatusCode);

            var pair = AntiForgeryPair();
            front.SetCookie("__RequestVerificationToken", pair[0]);
            Func<string, JObject> change = pw => front.Json("/FOCommon/UserChangePassword", F("__RequestVerificationToken", pair[1], "userid", id, "password", pw));
            Assert.Equal(-2, (int)change("short1!")["code"]);
            Assert.Equal(-3, (int)change("Abbb!2345")["code"]);
            Assert.True((bool)change("Good!2345")["success"]);
            Assert.Equal(1L, Q("SELECT COUNT(*) FROM users WHERE userno = @0 AND userpass = SHA2('Good!2345', 256)", no));
        }

        [Fact]
        public void DormantCancelWakesTheAccountAndLogsIn()
        {
            var (no, id) = Join();
            Q("UPDATE users SET status = 8 WHERE userno = @0", no);
            var front = new Site(Site.Front);
            Assert.Equal("-5", (string)front.Login(id, "Join!2345")["msg"]);
            Assert.Equal(1, (int)Obj(front, "/FOCommon/DormantCancel", "userno", no.ToString()));
            Assert.Equal(1, (int)Obj(front, "/FOCommon/IsAuth"));
            Assert.Equal(1L, Q("SELECT COUNT(*) FROM users WHERE userno = @0 AND status = 1", no));
            Assert.Equal(1, (int)front.Json("/FOCommon/DormantCancel", F("userno", no.ToString()))["code"]);
        }

        [Fact]
        public void HtmlAndGetBoardsReadTheSiteContent()
        {
            var front = new Site(Site.Front);
            var pno = Convert.ToInt32(Q("INSERT INTO menupage (uno) VALUES (2); SELECT LAST_INSERT_ID()"));
            Assert.Equal(2, (int)Obj(front, "/FOCommon/Html", "pno", pno.ToString())["uno"]);

            var bm = int.Parse(U().Substring(2));
            var word = "w" + U();
            var first = Convert.ToInt32(Q("INSERT INTO board (bmno, btitle, bcontents) VALUES (@0, 'a', @1), (@0, 'b', 'x'), (@0, 'c', 'y'); SELECT LAST_INSERT_ID()", bm, "공지 " + word));
            var list = Obj(front, "/FOCommon/GetBoards", "btype", bm.ToString(), "pn", "1", "prc", "2", "sc", "");
            Assert.Equal(new[] { first + 2, first + 1 }, list.Select(b => (int)b["bno"]));
            Assert.Equal(first, (int)Obj(front, "/FOCommon/GetBoards", "btype", bm.ToString(), "pn", "2", "prc", "2", "sc", "").Single()["bno"]);
            Assert.Equal(first, (int)Obj(front, "/FOCommon/GetBoards", "btype", bm.ToString(), "pn", "1", "prc", "10", "sc", " " + word).Single()["bno"]);
        }

        [Fact]
        public void CookieJobsKeepTheChoice()
        {
            var front = new Site(Site.Front);
            front.Json("/FOCommon/HidePop", F("pno", "5"));
            front.Json("/FOCommon/HidePop", F("pno", "7"));
            Assert.Equal("5p7", front.Cookie("popup"));
            front.Json("/FOCommon/MyPageLeftMenu", F("on", "Y"));
            front.Json("/FOCommon/CRoomPageLeftMenu", F("on", "N"));
            Assert.Equal("Y|N", front.Cookie("mypageleftmenutoggle") + "|" + front.Cookie("croompageleftmenutoggle"));
            Assert.Equal(0, (int)Obj(front, "/FOCommon/IsAuth"));
        }

        [Fact]
        public void DownFileGivesAnAssignmentFileToItsOwnerOnly()
        {
            var (owner, oid) = Join();
            var text = "assignment " + U();
            var up = UserSave("f" + U(), 1, null, text);
            var fno = Convert.ToInt64(Q("SELECT f.fileno FROM file f JOIN users u ON u.fgnoprofile = f.fgno WHERE u.userno = @0", up));
            // the assignment (lectsd) grouping of that stored file; assignments are saved by another area's jobs
            var afno = Convert.ToInt64(Q("INSERT INTO filegroup (tablename, columnname) VALUES ('lectsd', 'fgno'); INSERT INTO file (fgno, cno, orgname, fileurl, filesize) SELECT LAST_INSERT_ID(), @0, orgname, fileurl, filesize FROM file WHERE fileno = @1; SELECT LAST_INSERT_ID()", owner, fno));
            Func<Site, long, string, string> down = (s, f, q) => Raw(s, "/FOCommon/DownFile?fno=" + f + q, null, "Referer", s.Url + "/").Content.ReadAsStringAsync().Result;

            var me = new Site(Site.Front);
            me.Login(oid, "Join!2345");
            Assert.Equal(text, down(me, fno, ""));
            Assert.Equal(text, down(me, afno, ""));
            var other = new Site(Site.Front);
            other.Login(Join().id, "Join!2345");
            Assert.Contains("PNG", down(other, afno, ""));
            Assert.Contains("PNG", Raw(me, "/FOCommon/DownFile?fno=" + afno, null).Content.ReadAsStringAsync().Result);
            var admin = new Site(Site.Admin);
            admin.Login("admin", "Admin!2345");
            Q("UPDATE file SET isdel = 1 WHERE fileno = @0", afno);
            Assert.Equal(text, down(admin, afno, "&getdel=1"));
            Assert.Equal(4L, Convert.ToInt64(Q("SELECT downcount FROM file WHERE fileno = @0", afno)));
        }

        [Fact]
        public void CheckLoginIpAnswersEachCase()
        {
            var admin = new Site(Site.Admin);
            Func<string, string, string, int> check = (id, pw, ip) => (int)JObject.Parse(Raw(admin, "/AOCommon/CheckLoginIp", new FormUrlEncodedContent(F("loginid", id, "pw", pw)), ip == null ? null : "X-Forwarded-For", ip).Content.ReadAsStringAsync().Result)["obj"]["result"];
            Assert.Equal(-3, check("none" + U(), "x", null));
            Assert.Equal(-3, check("learner", "Learner!2345", null));
            if (Convert.ToInt64(Q("SELECT COUNT(*) FROM users WHERE userid = 'partner1'")) == 0) UserSave("partner1", 90, null);
            Assert.Equal(2, check("partner1", "x", null));

            var id = "s" + U();
            var mobile = "010" + U();
            var no = UserSave(id, 90, mobile);
            Assert.Equal(-1, check(id, "Wrong!2345", null));
            Assert.Equal(1, check(id, "Wrong!2345", "203.0.113.10"));
            var ok = JObject.Parse(Raw(admin, "/AOCommon/CheckLoginIp", new FormUrlEncodedContent(F("loginid", id, "pw", "Staff!2345"))).Content.ReadAsStringAsync().Result)["obj"];
            Assert.Equal($"1000|{no}|{mobile.Insert(7, "-").Insert(3, "-")}", $"{ok["code"]}|{ok["userno"]}|{ok["mobile"]}");
            var nomobile = "t" + U();
            UserSave(nomobile, 90, null);
            Assert.Equal(-2, check(nomobile, "Staff!2345", null));

            Assert.Equal(1, (int)Obj(admin, "/AOCommon/DisableAccount", "loginid", id));
            Assert.Equal(-4, check(id, "Staff!2345", null));
        }

        [Fact]
        public void SendLakeyTalksTheCodeAndChkLakeyChecksIt()
        {
            var admin = new Site(Site.Admin);
            var mobile = "010" + U();
            var authno = (int)Obj(admin, "/AOCommon/SendLakey", "mobile", mobile, "no", "2");
            var code = (string)Q("SELECT lakey FROM smsauth WHERE authno = @0 AND userno = 2", authno);
            var talk = new HttpClient().GetStringAsync(Talk).Result.Split('\n').Where(l => l.Contains(mobile)).Select(JObject.Parse).Single();
            Assert.Contains("[" + code + "]", (string)talk["msg"]);
            Assert.Equal("alarm|local-talk-key|local-profile", $"{talk["tmplId"]}|{talk["userid"]}|{talk["profile"]}");

            Func<string, JObject> chk = k => admin.Json("/AOCommon/ChkLakey", F("lakey", k, "authno", authno.ToString()));
            Assert.Equal(code, (string)chk(code.Insert(3, " "))["obj"]["strval"]);
            Assert.Equal(0, (int)chk("000000")["obj"]);
            Q("UPDATE smsauth SET atime = NOW() - INTERVAL 4 MINUTE WHERE authno = @0", authno);
            Assert.Equal(1, (int)chk(code)["code"]);
            Assert.Equal(1, (int)Obj(admin, "/AOCommon/ExtendLakey", "authno", authno.ToString()));
            Assert.Equal(1000, (int)chk(code)["code"]);

            var mobile2 = "010" + U();
            var authno2 = admin.Send("/AOCommon/SendLakey2", F("mobile", mobile2, "no", "2")).Content.ReadAsStringAsync().Result;
            var code2 = (string)Q("SELECT lakey FROM smsauth WHERE authno = @0", int.Parse(authno2));
            Assert.Contains(new HttpClient().GetStringAsync(Talk).Result.Split('\n'), l => l.Contains(mobile2) && l.Contains("[" + code2 + "]"));
        }

        [Fact]
        public void CheckMobileAndViewCorrection()
        {
            var (no, id) = Join();
            var admin = new Site(Site.Admin);
            var mobile = (string)Q("SELECT mobile FROM users WHERE userno = @0", no);
            Assert.Equal(0, (int)Obj(admin, "/AOCommon/CheckMobile", "mobile", mobile));
            Assert.Equal(1, (int)Obj(admin, "/AOCommon/CheckMobile", "mobile", "010" + U()));

            var lectno = Convert.ToInt64(Q("INSERT INTO lect (userno, cmno) VALUES (@0, 0); SELECT LAST_INSERT_ID()", no));
            Q("INSERT INTO lectsd (lectno, sdno) VALUES (@0, 7)", lectno);
            var sd = Obj(admin, "/AOCommon/ViewCorrection", "sdno", "7", "lectno", lectno.ToString())["sd"];
            Assert.Equal($"{id}|{no}", $"{sd["userid"]}|{sd["userno"]}");
        }

        /// <summary>An anti-forgery cookie/form token pair made with the learner site's machine key, in an
        /// ASP.NET application domain of this process whose Web.config is the site's.</summary>
        static string[] AntiForgeryPair()
        {
            var app = Path.Combine(Path.GetTempPath(), "garvedor-af-" + Slot);
            Directory.CreateDirectory(Path.Combine(app, "bin"));
            File.Copy(Path.Combine(Root, "site/front/Web.config"), Path.Combine(app, "Web.config"), true);
            File.Copy(Path.Combine(Root, "site/front/bin/System.Web.WebPages.dll"), Path.Combine(app, "bin/System.Web.WebPages.dll"), true);
            File.Copy(typeof(TokenMaker).Assembly.Location, Path.Combine(app, "bin/Tests.dll"), true);
            return ((TokenMaker)System.Web.Hosting.ApplicationHost.CreateApplicationHost(typeof(TokenMaker), "/", app)).Make();
        }
    }

    public class TokenMaker : MarshalByRefObject
    {
        public string[] Make()
        {
            System.Web.HttpContext.Current = new System.Web.HttpContext(new System.Web.HttpRequest("", "https://127.0.0.1/", ""), new System.Web.HttpResponse(TextWriter.Null));
            var args = new object[] { null, null, null };
            Assembly.Load("System.Web.WebPages, Version=3.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35").GetType("System.Web.Helpers.AntiForgery").GetMethod("GetTokens").Invoke(null, args);
            return new[] { (string)args[1], (string)args[2] };
        }
    }
}
