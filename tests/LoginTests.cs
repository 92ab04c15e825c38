/*
 * Drives the running sites over HTTP, where each new Site is a separate browser with its own
 * cookies, and checks database state through Site.Scalar. The tests cover logging in to each site,
 * locking an account after repeated wrong passwords, the admin filter, ending a session by an old
 * login time or a second login, and recording errors. Several tests log in as the same seeded
 * accounts, so the order in which they run can matter for session checks.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Xunit;

namespace Tests
{
    public class LoginTests
    {
        /// <summary>
        /// The form posted to LeftMenuToggle; only the returned code is checked, not what the
        /// toggle changes.
        /// </summary>
        static readonly Dictionary<string, string> On = new Dictionary<string, string> { { "b", "true" } };

        /// <summary>
        /// Inserts a user whose password is hashed in SQL with SHA2-256 and whose userid doubles as
        /// username, then reads the new userno back by userid, so the userid must not already
        /// exist.
        /// </summary>
        static int NewUser(string userid, string password)
        {
            Site.Scalar("INSERT INTO users (userid, userpass, username, usertype, asno, status) VALUES (@0, SHA2(@1, 256), @0, 1, 1, 1)", userid, password);
            return Convert.ToInt32(Site.Scalar("SELECT userno FROM users WHERE userid = @0", userid));
        }

        [Theory]
        [InlineData(true, "admin", "Admin!2345", 2)]
        [InlineData(false, "learner", "Learner!2345", 3)]
        public void LoginSetsTheSessionOfEachSite(bool admin, string uid, string upw, int userno)
        {
            var url = admin ? Site.Admin : Site.Front;
            var browser = new Site(url);
            var res = browser.Login(uid, upw);
            Assert.Equal(1000, (int)res["code"]);
            Assert.Equal(userno, (int)res["obj"]);
            // The session belongs to this browser only: a fresh Site on the same URL still answers
            // 0.
            Assert.Equal(1, (int)browser.Json("/FOCommon/IsAuth")["obj"]);
            Assert.Equal(0, (int)new Site(url).Json("/FOCommon/IsAuth")["obj"]);
        }

        [Fact]
        public void WrongPasswordsDisableTheAccountAtTheFifthTry()
        {
            // Ticks modulo 10^8 gives each run its own userid, so the lockout count starts from
            // zero.
            var userno = NewUser("wrongpw" + DateTime.Now.Ticks % 100000000, "Right!2345");
            var userid = (string)Site.Scalar("SELECT userid FROM users WHERE userno = @0", userno);
            var browser = new Site(Site.Front);
            int status() => Convert.ToInt32(Site.Scalar("SELECT status FROM users WHERE userno = @0", userno));
            // The third Login argument is the count the page sends; each of the four wrong tries
            // answers "-4" while the account stays usable.
            for (var i = 0; i < 4; i++) Assert.Equal("-4", (string)browser.Login(userid, "Wrong!2345", 0)["msg"]);
            // A separate browser is used so that the counting browser stays logged out.
            Assert.Equal(userno, (int)new Site(Site.Front).Login(userid, "Right!2345")["obj"]);   // a login starts the count again
            for (var i = 0; i < 4; i++) browser.Login(userid, "Wrong!2345", 0);
            // Four wrong tries after the reset still leave the status at 1.
            Assert.Equal(1, status());
            Assert.Equal("-4", (string)browser.Login(userid, "Wrong!2345", 0)["msg"]);   // the fifth, whatever count the page sends
            // The fifth wrong try since the reset sets the status to 9, after which even the right
            // password answers "-4" and gives no session.
            Assert.Equal(9, status());
            Assert.Equal("-4", (string)browser.Login(userid, "Right!2345")["msg"]);
            Assert.Equal(0, (int)browser.Json("/FOCommon/IsAuth")["obj"]);
        }

        [Fact]
        public void AdminCallsPassCFilterOnlyWithAnAdminSession()
        {
            var admin = new Site(Site.Admin);
            admin.Login("admin", "Admin!2345");
            Assert.Equal(1000, (int)admin.Json("/ACommon/LeftMenuToggle", On)["code"]);

            // Without a login the admin action answers 9997, and a learner logged in on the admin
            // site gets the same 9997.
            Assert.Equal(9997, (int)new Site(Site.Admin).Json("/ACommon/LeftMenuToggle", On)["code"]);
            var learner = new Site(Site.Admin);
            learner.Login("learner", "Learner!2345");
            Assert.Equal(9997, (int)learner.Json("/ACommon/LeftMenuToggle", On)["code"]);
        }

        [Fact]
        public void AnOldLoginTimeOrAnotherLoginEndsTheSession()
        {
            var old = new Site(Site.Admin);
            old.Login("admin", "Admin!2345");
            // Replaces the NPTECHSUIT cookie with the encrypted text of a time nine hours back,
            // made by EncString; a page request then redirects with k=1.
            old.SetCookie("NPTECHSUIT", new GARVEDOR.Base.BaseController().EncString(DateTime.Now.AddHours(-9).ToString("yyyy-MM-dd HH:mm:ss")));
            var res = old.Send("/FOCommon/IsAuth", ajax: false);
            Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
            Assert.EndsWith("k=1", res.Headers.Location.ToString());

            var first = new Site(Site.Admin);
            first.Login("admin", "Admin!2345");
            // Logging the same account in from a second browser ends the first browser's session,
            // whose next page request redirects with k=2.
            new Site(Site.Admin).Login("admin", "Admin!2345");
            res = first.Send("/FOCommon/IsAuth", ajax: false);
            Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
            Assert.EndsWith("k=2", res.Headers.Location.ToString());
        }

        [Fact]
        public void AnExceptionRedirectsAndIsRecorded()
        {
            // The syserror count before the call, so exactly one new row can be checked.
            var before = Convert.ToInt64(Site.Scalar("SELECT COUNT(*) FROM syserror"));
            // The third argument false sends a plain page request, which gets the error redirect
            // instead of a JSON answer.
            var res = new Site(Site.Front).Send("/FOCommon/Html", new Dictionary<string, string> { { "pno", "987654" } }, false);
            Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
            Assert.StartsWith("/Account/Error?_code=Error", res.Headers.Location.ToString());
            Assert.Equal(before + 1, Convert.ToInt64(Site.Scalar("SELECT COUNT(*) FROM syserror")));
            Assert.Contains("/FOCommon/Html", (string)Site.Scalar("SELECT err FROM syserror ORDER BY errno DESC LIMIT 1"));

            // A login post without logincnt also fails and is recorded; the recorded text keeps
            // the uid field but must not contain the password.
            new Site(Site.Front).Send("/FOCommon/Login", new Dictionary<string, string> { { "uid", "learner" }, { "upw", "Learner!2345" } }, false);   // no logincnt
            var err = (string)Site.Scalar("SELECT err FROM syserror ORDER BY errno DESC LIMIT 1");
            Assert.Contains("uid=learner", err);
            Assert.DoesNotContain("Learner!2345", err);
        }
    }
}
