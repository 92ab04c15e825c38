/*
 * Drives the learner site and the admin site over HTTP through the Site helper, and checks each
 * outcome both in the JSON replies and directly in the database, which the tests also seed with
 * SQL. Each test makes its own accounts from the unique numbers U() returns, so no test depends on
 * another's data. The short helpers wrap the repeated calls: posting a form and taking its obj,
 * comparing values as text, and reading one column of a user row. Mail and talk messages the site
 * sends are read back from files under Site.Run and from Site.Talked. Anti-forgery tokens come
 * from a separate ASP.NET host that runs TokenMaker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

// Learner accounts, pages and the admin login's second step.
public class AccountTests
{
    /// <summary>
    /// Both values are read from Site once; Slot names the temp folder that AntiForgeryPair uses.
    /// </summary>
    static readonly string Slot = Site.Slot.ToString(), Root = Site.Root;
    static int seq;
    const string P = "Join!2345";
    /// <summary>
    /// Ticks / 10 counts microseconds, % 80000000 gives 0 to 79,999,999 and + 10000000 moves that
    /// to 10,000,000 to 89,999,999, so the result has eight digits. For example, 12,345,678 becomes
    /// 22,345,678 + seq, and the counter separates two calls made in the same microsecond. With
    /// "010" in front it makes an eleven-digit mobile.
    /// </summary>
    static string U() => (DateTime.Now.Ticks / 10 % 80000000 + 10000000 + ++seq).ToString();
    static Dictionary<string, string> F(params string[] kv) => Site.Form(kv);
    static object Q(string sql, params object[] a) => Site.Scalar(sql, a);
    static long L(string sql, params object[] a) => Site.Long(sql, a);
    static string User(string col, int no) => Q($"SELECT {col} FROM users WHERE userno = @0", no) + "";
    /// <summary>
    /// A path that starts with '/' is used as it is; any other path is taken to be under
    /// /FOCommon/. The form is built from the name/value pairs, and only the reply's obj is
    /// returned.
    /// </summary>
    static JToken O(Site s, string path, params string[] kv) => s.Json((path[0] == '/' ? "" : "/FOCommon/") + path, F(kv))["obj"];
    /// <summary>
    /// Both sides are compared as strings, so an int matches a JSON token: Eq(-5, token) compares
    /// "-5" with "-5", and Eq(true, …) expects "True".
    /// </summary>
    static void Eq(object expected, object actual) => Assert.Equal(expected + "", actual + "");
    /// <summary>
    /// Inserting at 7 first keeps position 3 valid: "01022345679" becomes "0102234-5679", then
    /// "010-2234-5679".
    /// </summary>
    static string Dash(string m) => m.Insert(7, "-").Insert(3, "-");
    /// <summary>
    /// Each call builds a new Site, which the tests use as a separate session; only when an id is
    /// given does it log in, always with password P.
    /// </summary>
    static Site Front(string id = null) { var s = new Site(Site.Front); if (id != null) s.Login(id, P); return s; }
    static Site Admin() => Site.AdminSession();
    static string[] Talked() => Site.Talked().Split('\n');

    /// <summary>
    /// A missing body is sent as an empty form, and the reply is read as plain text. This is used
    /// where the reply is not the usual JSON or where a header such as Referer or X-Forwarded-For
    /// must be set.
    /// </summary>
    static string Raw(Site s, string path, HttpContent body = null, string h = null, string v = null) =>
        s.Send(path, body ?? new FormUrlEncodedContent(F()), true, h, v).Content.ReadAsStringAsync().Result;

    /// <summary>
    /// Returns the new userno (the reply's obj), the id "j" + u and the undashed mobile, so other
    /// tests can log in and look the account up.
    /// </summary>
    static (int no, string id, string mobile) Join()
    {
        var u = U();
        return ((int)O(Front(), "Join", "userid", "j" + u, "userpass", P, "username", "가입", "email", "j" + u + "@t.kr", "mobile", "010" + u, "birthday", "19900102"), "j" + u, "010" + u);
    }

    // A user made by the admin's UserSave (with a profile file)
    static int UserSave(string id, int usertype, string mobile, string file = null)
    {
        // Every account made here has the password Staff!2345, which AdminJobsBeforeLogin relies
        // on; a null mobile is sent as an empty value.
        var body = Site.Multipart(F("User.userid", id, "User.username", id, "User.userpass", "Staff!2345", "User.usertype", usertype + "", "User.status", "1",
            "User.email", id + "@t.kr", "User.mobile", mobile ?? ""));
        // The given text becomes the content of the user's profile file, which
        // DownFileGivesAnAssignmentToItsOwner downloads again later.
        if (file != null) body.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(file)), "file", "profile.txt");
        return (int)JObject.Parse(Raw(Admin(), "/ACommon/UserSave", body))["obj"];
    }

    [Fact]
    public void JoinRefusesATakenIdEmailOrMobile()
    {
        var (no, id, mobile) = Join();
        // The comparison runs in SQL, so the third field is 1 only if the password column holds
        // the SHA-256 hash of P; the birthday sent as 19900102 must come back as a date.
        Eq("1990-01-02|1|1", User("CONCAT_WS('|', birthday, usertype, userpass = SHA2('Join!2345', 256))", no));
        int join(string i, string e, string m) => (int)O(Front(), "Join", "userid", i, "userpass", "x", "username", "x", "email", e + "@t.kr", "mobile", m);
        Eq(-5, join(id, "n" + U(), "010" + U()));
        // The new email is the first account's email, because its id plus "@t.kr" is that
        // account's address.
        Eq(-4, join("n" + U(), id, "010" + U()));
        // The taken mobile is sent in dashed form and must still be found, so the site has to
        // match mobiles with and without dashes.
        Eq(-2, join("n" + U(), "n" + U(), Dash(mobile)));
        Eq(-1, O(Front(), "idchk", "id", id));
        // A quote inside an id is still answered as free (1).
        Eq(1, O(Front(), "idchk", "id", "n'" + U()));
    }

    [Fact]
    public void JoinNewAndGetOkCert3RsltReadTheCheck()
    {
        var u = U();
        // The row is keyed by u and its result text carries the name, CI, DI, birthday and phone
        // that Join_new should copy onto the account.
        Q("INSERT INTO okcert3 (no, sn, rslt) VALUES (@0, 'S1', @1)", u, "{'RSLT_NAME':'인증','CI':'ci','DI':'di','RSLT_BIRTHDAY':'19851231','TEL_NO':'010" + u + "'}");
        var token = new GARVEDOR.Base.BaseController().EncString(u + ",S1,MOBI,0,B000");
        var no = (int)O(Front(), "Join_new", "zstring0", token, "userid", "c" + u, "userpass", P, "email", "c" + u + "@t.kr");
        Eq("인증|1985-12-31|010" + u + "|ci", User("CONCAT_WS('|', username, birthday, mobile, ci)", no));

        // Here the same token is sent URL-encoded, and the reply shows the mobile in dashed form.
        var cert = O(Front(), "GetOkCert3Rslt", "stringval", HttpUtility.UrlEncode(token));
        Eq("B000|MOBI|인증|" + Dash("010" + u), $"{cert["rsltCd"]}|{cert["gubn"]}|{cert["username"]}|{cert["mobile"]}");
    }

    [Fact]
    public void SnsLinkLoginAndCheck()
    {
        var (no, id, _) = Join();
        var sns = "kakao" + U();
        object link(Site s, string i, string t) => s.Json("/FOCommon/SnsLink", F("snsid", i, "jointype", t))["code"];
        object exists(Site s) => s.Json("/FOCommon/CheckExistSnsId", F("snsid", sns, "jointype", "2"))["code"];
        var me = Front(id);
        Eq(1, link(me, sns, "2"));
        Eq(sns + "|2", User("CONCAT_WS('|', snsid, jointype)", no));
        Eq(1, exists(me));

        var fresh = Front();
        // A session that never logged in gets the linked account's userno from the SNS id alone
        // and is authenticated afterwards.
        Eq(no, O(fresh, "SnsLogin", "uid", sns, "isSns", "true"));
        Eq(1, O(fresh, "IsAuth"));
        // An empty snsid with jointype 0 clears the link on the SNS-logged-in account, so the next
        // existence check answers -1.
        Eq(1, link(fresh, "", "0"));
        Eq(-1, exists(fresh));
    }

    [Fact]
    public void FindMeMailsALinkForFindMeFinal()
    {
        var (no, id, _) = Join();
        var front = Front();
        // The leading space shows that the email is matched after trimming.
        Eq(1, O(front, "FindMe", "email", " " + id + "@t.kr"));
        var pwcallno = User("pwcallno", no);
        // Outgoing mail is kept as files; Single requires exactly one message addressed to this
        // account.
        var mail = Directory.GetFiles(Site.Run + "/mail/front").Select(File.ReadAllText).Single(t => t.Contains("To: " + id + "@"));
        // The body after the first blank line is Base64, and once decoded it must contain the link
        // with the pwcallno just stored for the user.
        Assert.Contains($"/Account/FindMe?pwcallno={pwcallno}&userno={no}", Encoding.UTF8.GetString(Convert.FromBase64String(mail.Split(new[] { "\r\n\r\n" }, 2, 0)[1])));

        var form = F("userno", no + "", "pwcallno", pwcallno, "User.userid", id, "User.userpass", "Reset!2345");
        Eq(1, front.Json("/FOCommon/FindMeFinal", form)["obj"]);
        Eq(1, O(front, "IsAuth"));
    }

    [Fact]
    public void PwChangeRenewsOrSetsThePassword()
    {
        var (no, id, _) = Join();
        // Moving udt 100 days back makes a correct login answer -2 instead of logging in.
        Q("UPDATE users SET udt = NOW() - INTERVAL 100 DAY WHERE userno = @0", no);
        var front = Front();
        Eq(-2, front.Login(id, P)["msg"]);
        // An empty password renews the account without changing it, so logging in with P then
        // returns the userno.
        Eq(1, O(front, "PwChange", "userno", no + "", "User.userpass", ""));
        Eq(no, front.Login(id, P)["obj"]);

        Eq(0, O(Front(), "PwChange", "userno", no + "", "User.userid", id, "User.userpass", "New!23456"));   // not the session's account
        Eq(1, O(front, "PwChange", "userno", no + "", "User.userid", id, "User.userpass", "New!23456"));
        // After the change, the old password is refused with -4.
        Eq(-4, Front().Login(id, P)["msg"]);
    }

    [Fact]
    public void UserChangePasswordNeedsAntiForgery()
    {
        var (no, id, _) = Join();
        var front = Front();
        // Without the anti-forgery token the request is answered with a redirect (302) and never
        // reaches the password checks.
        Eq(302, (int)front.Send("/FOCommon/UserChangePassword", F("userid", id, "password", "Good!2345")).StatusCode);

        var pair = AntiForgeryPair();
        // The cookie half of the pair goes into the session, and the form half is posted with each
        // change.
        front.SetCookie("__RequestVerificationToken", pair[0]);
        JObject change(string pw) => front.Json("/FOCommon/UserChangePassword", F("__RequestVerificationToken", pair[1], "userid", id, "password", pw));
        Eq(-4, change("Good!2345")["code"]);   // no login: not the session's account
        front.Login(id, P);
        // A seven-character password is refused with -2 before any other rule.
        Eq(-2, change("short1!")["code"]);
        Eq(-3, change("Abbb!2345")["code"]);
        Eq(true, change("Good!2345")["success"]);
        Eq(1, User("userpass = SHA2('Good!2345', 256)", no));
    }

    [Fact]
    public void DormantCancelWakesAndLogsIn()
    {
        var (no, id, _) = Join();
        // 8 is Users_Status.Dormant, so a correct login now answers -5.
        Q("UPDATE users SET status = 8 WHERE userno = @0", no);
        var front = Front();
        Eq(-5, front.Login(id, P)["msg"]);
        Eq(1, O(front, "DormantCancel", "userno", no + ""));
        Eq(1, O(front, "IsAuth"));
        // Cancelling sets the status back to 1, Users_Status.PASS.
        Eq(1, User("status", no));
    }

    [Fact]
    public void PagesNoticesAndCookieChoices()
    {
        var pno = L("INSERT INTO menupage (uno) VALUES (2); SELECT LAST_INSERT_ID()");
        Eq(2, O(Front(), "Html", "pno", pno + "")["uno"]);

        // Dropping the first two digits of U() gives a six-digit board number that no other test
        // uses.
        string bm = U().Substring(2), word = "w" + U();
        // For a multi-row insert, MySQL's LAST_INSERT_ID gives the first row's id, so b is post
        // 'a', and b + 1 and b + 2 are 'b' and 'c' when the ids are consecutive.
        var b = L("INSERT INTO board (bmno, btitle, bcontents) VALUES (@0, 'a', @1), (@0, 'b', 'x'), (@0, 'c', 'y'); SELECT LAST_INSERT_ID()", bm, "공지 " + word);
        IEnumerable<long> list(string prc, string sc) => O(Front(), "GetBoards", "btype", bm, "pn", "1", "prc", prc, "sc", sc).Select(r => (long)r["bno"]);
        // prc 2 returns only the two newest posts, newest first.
        Assert.Equal(new[] { b + 2, b + 1 }, list("2", ""));
        // The search word, even with a leading space, matches only the post whose contents hold
        // it.
        Assert.Equal(new[] { b }, list("10", " " + word));

        var front = Front();
        O(front, "HidePop", "pno", "5");
        O(front, "HidePop", "pno", "7");
        O(front, "MyPageLeftMenu", "on", "Y");
        O(front, "CRoomPageLeftMenu", "on", "N");
        // The cookie joins hidden popup numbers with 'p', giving "5p7"; each menu toggle keeps its
        // own Y or N cookie.
        Eq("5p7|Y|N", front.Cookie("popup") + "|" + front.Cookie("mypageleftmenutoggle") + "|" + front.Cookie("croompageleftmenutoggle"));
    }

    [Fact]
    public void DownFileGivesAnAssignmentToItsOwner()
    {
        var owner = Join();
        var text = "assignment " + U();
        // fno is the profile file of a staff user made by UserSave, and its content is text.
        var fno = L("SELECT f.fileno FROM file f JOIN users u ON u.fgnoprofile = f.fgno WHERE u.userno = @0", UserSave("f" + U(), 1, null, text));
        // that file as a learner's assignment file (lectsd, saved by another area's jobs)
        var afno = L("INSERT INTO filegroup (tablename, columnname) VALUES ('lectsd', 'fgno'); INSERT INTO file (fgno, cno, orgname, fileurl, filesize) SELECT LAST_INSERT_ID(), @0, orgname, fileurl, filesize FROM file WHERE fileno = @1; SELECT LAST_INSERT_ID()", owner.no, fno);
        // getdel=1 is sent with every download, and Referer is set to the site's own address.
        string down(Site s, long f) => Raw(s, "/FOCommon/DownFile?getdel=1&fno=" + f, null, "Referer", s.Url + "/");

        var me = Front(owner.id);
        Eq(text + text, down(me, fno) + down(me, afno));
        // Another learner asking for the assignment gets a PNG image instead of the file.
        Assert.Contains("PNG", down(Front(Join().id), afno));
        Q("UPDATE file SET isdel = 1 WHERE fileno = @0", afno);
        // Even after the row is marked deleted, the admin still gets the content because getdel=1
        // is sent.
        Eq(text, down(Admin(), afno));
        // afno was requested three times (owner, other learner, admin), and the count is expected
        // to include all three.
        Eq(3, L("SELECT downcount FROM file WHERE fileno = @0", afno));
    }

    [Fact]
    public void AdminJobsBeforeLogin()
    {
        var admin = new Site(Site.Admin);
        // The reply's obj either holds a single result, which is returned as it is, or code,
        // userno and mobile, which are joined as "code|userno|mobile".
        string check(string id, string pw, string ip = null) => JObject.Parse(Raw(admin, "/AOCommon/CheckLoginIp", new FormUrlEncodedContent(F("loginid", id, "pw", pw)), "X-Forwarded-For", ip))["obj"] is var o && o["result"] != null ? o["result"] + "" : $"{o["code"]}|{o["userno"]}|{o["mobile"]}";
        Eq(-3, check("learner", "Learner!2345"));
        // partner1 is created only on the first run against a database; the check then answers 2
        // whatever password is given.
        if (L("SELECT COUNT(*) FROM users WHERE userid = 'partner1'") == 0) UserSave("partner1", 90, null);
        Eq(2, check("partner1", "x"));

        string id = "s" + U(), mobile = "010" + U(), nomobile = "t" + U();
        var no = UserSave(id, 90, mobile);
        UserSave(nomobile, 90, null);
        Eq(-1, check(id, "Wrong!2345"));
        // With an X-Forwarded-For header, the same wrong password gives 1, and this attempt is not
        // counted (see the next DisableAccount result).
        Eq(1, check(id, "Wrong!2345", "203.0.113.10"));
        Eq($"1000|{no}|{Dash(mobile)}", check(id, "Staff!2345"));
        Eq(-2, check(nomobile, "Staff!2345"));
        Eq(0, O(admin, "/AOCommon/DisableAccount", "loginid", id));   // one wrong password so far
        // One counted failure plus these four makes five, after which DisableAccount returns 1 and
        // even the right password gives -4.
        for (var i = 0; i < 4; i++) check(id, "Wrong!2345");
        Eq(1, O(admin, "/AOCommon/DisableAccount", "loginid", id));
        Eq(-4, check(id, "Staff!2345"));

        var (jno, jid, jmobile) = Join();
        // A mobile already used by a learner, sent in dashed form, is reported as taken (0).
        Eq(0, O(admin, "/AOCommon/CheckMobile", "mobile", Dash(jmobile)));
        Eq(1, O(admin, "/AOCommon/CheckMobile", "mobile", "010" + U()));
        var lectno = L("INSERT INTO lect (userno, cmno) VALUES (@0, 0); SELECT LAST_INSERT_ID()", jno);
        Q("INSERT INTO lectsd (lectno, sdno) VALUES (@0, 7)", lectno);
        var sd = O(admin, "/AOCommon/ViewCorrection", "sdno", "7", "lectno", lectno + "")["sd"];
        Eq($"{jid}|{jno}", $"{sd["userid"]}|{sd["userno"]}");
    }

    [Fact]
    public void SendLakeyTalksAndChkLakeyChecks()
    {
        var admin = new Site(Site.Admin);
        string mobile = "010" + U(), no = UserSave("k" + U(), 90, mobile) + "";
        var authno = O(admin, "/AOCommon/SendLakey", "mobile", "010" + U(), "no", no) + "";   // to the account's own mobile
        var code = Q("SELECT lakey FROM smsauth WHERE authno = @0 AND userno = @1", authno, no) + "";
        // Each talk message is one JSON line, and the one to send is found by the account's stored
        // mobile, not the number that was posted.
        var talk = JObject.Parse(Talked().Single(l => l.Contains(mobile)));
        Eq("alarm|localtalkkey|True", $"{talk["tmplId"]}|{talk["userid"]}|{talk["msg"].ToString().Contains("[" + code + "]")}");

        JObject chk(string k) => admin.Json("/AOCommon/ChkLakey", F("lakey", k, "authno", authno));
        // A space inside the code is ignored, and the stored code comes back as strval.
        Eq(code, chk(code.Insert(3, " "))["obj"]["strval"]);
        Eq(0, chk("000000")["obj"]);
        // With the send time four minutes back, the right code answers code 1 instead of success,
        // until ExtendLakey renews it and the same code gives 1000.
        Q("UPDATE smsauth SET atime = NOW() - INTERVAL 4 MINUTE WHERE authno = @0", authno);
        Eq(1, chk(code)["code"]);
        Eq(1, O(admin, "/AOCommon/ExtendLakey", "authno", authno));
        Eq(1000, chk(code)["code"]);
        // Together with the earlier "000000", these four make five wrong codes.
        for (var i = 0; i < 4; i++) chk("000000");
        Eq(0, chk(code)["obj"]);   // five wrong codes end it

        // SendLakey2 answers with the authno as plain text, which is used directly to find the new
        // code.
        var code2 = Q("SELECT lakey FROM smsauth WHERE authno = @0", admin.Send("/AOCommon/SendLakey2", F("mobile", "010" + U(), "no", no)).Content.ReadAsStringAsync().Result);
        Assert.Contains($"[{code2}]", Talked().Last(l => l.Contains(mobile)));
    }

    // An anti-forgery cookie/form token pair made with the site's machine key (in an ASP.NET domain on its Web.config)
    static string[] AntiForgeryPair()
    {
        // A folder per Slot keeps separate test slots from sharing this host's files.
        var app = Path.GetTempPath() + "garvedor-af-" + Slot;
        Directory.CreateDirectory(app + "/bin");
        foreach (var f in new[] { "Web.config", "bin/System.Web.WebPages.dll" }) File.Copy(Root + "/site/front/" + f, app + "/" + f, true);
        // The test assembly goes into the host's bin so that the new application domain can load
        // TokenMaker.
        File.Copy(typeof(TokenMaker).Assembly.Location, app + "/bin/Tests.dll", true);
        // CreateApplicationHost starts an ASP.NET domain rooted at the copied folder, so the
        // tokens are made with that folder's Web.config, and the object it returns is a proxy to a
        // TokenMaker there.
        return ((TokenMaker)System.Web.Hosting.ApplicationHost.CreateApplicationHost(typeof(TokenMaker), "/", app)).Make();
    }
}

/// <summary>
/// Deriving from MarshalByRefObject lets AntiForgeryPair call Make across the application-domain
/// boundary.
/// </summary>
public class TokenMaker : MarshalByRefObject
{
    public string[] Make()
    {
        // AntiForgery reads HttpContext.Current, so a context for a bare HTTPS request is set
        // first.
        HttpContext.Current = new HttpContext(new HttpRequest("", "https://127.0.0.1/", ""), new HttpResponse(TextWriter.Null));
        // These are GetTokens' three arguments: a null old cookie token, which asks for a new
        // pair, then the new cookie token and the form token as out values.
        var args = new object[3];
        // The type is looked up by name in the copied System.Web.WebPages.dll and called through
        // reflection, so the call runs in this domain with the copied Web.config.
        System.Reflection.Assembly.LoadFrom(AppDomain.CurrentDomain.BaseDirectory + "/bin/System.Web.WebPages.dll").GetType("System.Web.Helpers.AntiForgery").GetMethod("GetTokens").Invoke(null, args);
        return new[] { (string)args[1], (string)args[2] };
    }
}
