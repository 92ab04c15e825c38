using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Admin: users, leaving and dormancy, counselling records, companies and page logs.</summary>
    public class UserAdminTests
    {
        static int seq;
        static readonly long Run = 1000000 + DateTime.Now.Ticks / 10000 % 9000000;

        static Site Admin() { var s = new Site(Site.Admin); s.Login("admin", "Admin!2345"); return s; }
        static long U() { return Run * 100 + ++seq; }

        static Dictionary<string, string> F(params object[] kv)
        {
            var d = new Dictionary<string, string>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = Convert.ToString(kv[i + 1]);
            return d;
        }

        static long N(string sql, params object[] a) { return Convert.ToInt64(Site.Scalar(sql, a)); }
        static int Code(JObject j) { return (int)j["code"]; }

        // a multipart post with one file in input `file`
        static JObject Upload(Site s, string path, Dictionary<string, string> form, string file)
        {
            using (var client = new HttpClient(new HttpClientHandler { CookieContainer = s.Cookies, ServerCertificateCustomValidationCallback = (m, c, ch, e) => true }))
            {
                var content = new MultipartFormDataContent();
                foreach (var f in form) content.Add(new StringContent(f.Value), f.Key);
                content.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("file body")), file, "a.png");
                var req = new HttpRequestMessage(HttpMethod.Post, s.Url + path) { Content = content };
                req.Headers.Add("X-Requested-With", "XMLHttpRequest");
                return JObject.Parse(client.SendAsync(req).Result.Content.ReadAsStringAsync().Result);
            }
        }

        // a new user through UserSave; the login id is returned in id
        static int NewUser(Site s, int usertype, out string id, int status = 1)
        {
            var u = U();
            id = "ua" + u;
            return (int)s.Json("/ACommon/UserSave", F("User.userid", id, "User.username", "회원" + u, "User.userpass", "Pw!" + u, "User.usertype", usertype,
                "User.status", status, "User.email", id + "@example.com", "User.mobile", "019" + (u % 100000000).ToString("D8")))["obj"];
        }

        static int Status(int userno) { return (int)N("SELECT status FROM users WHERE userno = @0", userno); }

        [Fact]
        public void UserFindKeepsEachFtypesUsers()
        {
            var s = Admin();
            string id;
            var no = NewUser(s, 1, out id);
            Func<Dictionary<string, string>, List<int>> find = f => ((JArray)s.Json("/ACommon/UserFind", f)["obj"]).Select(x => (int)x["userno"]).ToList();
            Assert.Contains(no, find(F("ftype", 1, "usertypes", "1,11", "usernameid", id)));
            Assert.Empty(find(F("ftype", 1, "usertypes", "11", "usernameid", id)));
            Assert.Equal(new[] { no }, find(F("ftype", 2, "usernameid", id)));
            Assert.DoesNotContain(2, find(F("ftype", 2, "usernameid", "admin")));
            Assert.Contains(2, find(F("ftype", 3, "usernameid", "admin")));
        }

        [Fact]
        public void UserSaveWritesNewUsersAndEditsWithTheirLogs()
        {
            var s = Admin();
            var u = U();
            var res = Upload(s, "/ACommon/UserSave", F("User.userid", "us" + u, "User.username", "강사", "User.userpass", "Pw!" + u, "User.usertype", 11, "User.mobile", "018" + (u % 100000000).ToString("D8")), "file");
            var no = (int)res["obj"];
            Assert.Equal(1, N("SELECT COUNT(*) FROM file f JOIN users u ON u.fgnoprofile = f.fgno WHERE u.userno = @0", no));
            Assert.Equal(1, N("SELECT COUNT(*) FROM authlog WHERE userno = @0 AND logtype = 2 AND usertypenew = 11", no));
            Assert.Equal(-5, (int)s.Json("/ACommon/UserSave", F("User.userid", "us" + u, "User.username", "x", "User.usertype", 1))["obj"]);

            Assert.Equal(1, (int)s.Json("/ACommon/UserSave", F("User.userno", no, "User.userid", "us" + u, "User.username", "수정강사", "User.usertype", 12))["obj"]);
            Assert.Equal("수정강사", Site.Scalar("SELECT username FROM users WHERE userno = @0", no));
            Assert.Equal(1, N("SELECT COUNT(*) FROM actlog WHERE userno = @0 AND logtype = 30 AND logdata = @1", no, "수정강사(us" + u + ")"));
            Assert.Equal(1, N("SELECT COUNT(*) FROM authlog WHERE userno = @0 AND logtype = 1 AND usertypeorg = 11 AND usertypenew = 12", no));

            string id;
            var dormant = NewUser(s, 1, out id, 8);
            Assert.Equal(8, Status(dormant));
            Assert.Equal(1, N("SELECT COUNT(*) FROM userdormant WHERE userno = @0", dormant));
        }

        [Fact]
        public void UserEditAndPwChangeSetTheAccount()
        {
            var s = Admin();
            string id, other;
            var no = NewUser(s, 11, out id);
            NewUser(s, 11, out other);
            Assert.Equal(1, (int)s.Json("/ACommon/UserEdit", F("User.userno", no, "User.userid", id, "User.username", "새이름", "User.usertype", 11, "User.email", id + "@example.com", "User.userpass", "Edit!1"))["obj"]);
            Assert.Equal(1000, Code(new Site(Site.Admin).Login(id, "Edit!1")));
            Assert.Equal(1, N("SELECT COUNT(*) FROM actlog WHERE userno = @0 AND logtype = 30 AND logdata LIKE '새이름%'", no));
            Assert.Equal(-4, (int)s.Json("/ACommon/UserEdit", F("User.userno", no, "User.userid", id, "User.username", "x", "User.usertype", 11, "User.email", other + "@example.com"))["obj"]);

            Assert.Equal(1, (int)s.Json("/ACommon/PwChange", F("User.userno", no, "User.userpass", "Changed!1"))["obj"]);
            Assert.Equal(1000, Code(new Site(Site.Admin).Login(id, "Changed!1")));
            Assert.Equal(1, (int)s.Json("/ACommon/PwChange", F("User.userno", no))["obj"]);
            Assert.Equal("-4", (string)new Site(Site.Admin).Login(id, "Changed!1")["msg"]);
        }

        [Fact]
        public void UserEEGivesTheEntryAddressOfLearnersAndInstructors()
        {
            var s = Admin();
            string id;
            var learner = NewUser(s, 1, out id);
            var url = (string)s.Json("/ACommon/UserEE", F("userno", learner))["obj"];
            Assert.StartsWith("https://127.0.0.1:" + Site.Front.Split(':').Last() + "/Account/AdminEE?un=" + learner + "&eek=", url);
            Assert.EndsWith("&at=99&an=2", url);
            Assert.Equal(1, N("SELECT COUNT(*) FROM actlog WHERE logtype = 31 AND logdata = @0", "[사용자]회원" + id.Substring(2) + " 권한입장"));
            var prof = NewUser(s, 11, out id);
            Assert.StartsWith("/Account/AdminEE?un=" + prof + "&eek=", (string)s.Json("/ACommon/UserEE", F("userno", prof))["obj"]);
            Assert.Equal(9995, Code(s.Json("/ACommon/UserEE", F("userno", 2))));
        }

        [Fact]
        public void SendPWSetsANewPasswordAndQueuesTheSms()
        {
            var s = Admin();
            string id;
            var no = NewUser(s, 11, out id);
            var mno = "017" + (U() % 100000000).ToString("D8");
            var pw = ((string)s.Json("/ACommon/SendPW", F("uno", no, "mno", mno))["obj"]).Split(':');
            Assert.Equal(pw[1], Site.Scalar("SELECT userpass FROM users WHERE userno = @0", no));
            Assert.Equal(1000, Code(new Site(Site.Admin).Login(id, pw[0])));
            using (var con = new MySqlConnection(Site.Db.Replace("Database=garvedor", "Database=mtsdb")))
            {
                con.Open();
                var msg = (string)new MySqlCommand("SELECT tran_msg FROM mts_sms_msg WHERE tran_phone = '" + mno + "'", con).ExecuteScalar();
                Assert.Contains("임시비밀번호", msg);
            }
            Assert.Equal(9995, Code(s.Json("/ACommon/SendPW", F("uno", 0, "mno", mno))));
        }

        [Fact]
        public void DormancyAndDeletion()
        {
            var s = Admin();
            string id;
            int a = NewUser(s, 1, out id), b = NewUser(s, 1, out id);
            Assert.Equal(1000, Code(s.Json("/ACommon/UsersDormant", F("usernos", a + "," + b))));
            Assert.Equal(8, Status(a));
            Assert.Equal(2, N("SELECT COUNT(*) FROM userdormant WHERE userno IN (@0, @1)", a, b));

            Assert.Equal(1000, Code(s.Json("/ACommon/DormantCancel", F("userno", a))));
            Assert.Equal(1, Status(a));
            Assert.Equal(1, Code(s.Json("/ACommon/DormantCancel", F("userno", a))));

            Assert.Equal(1000, Code(s.Json("/ACommon/UsersDel", F("usernos", b))));
            Assert.Equal(9, Status(b));
            Assert.Equal(0, N("SELECT COUNT(*) FROM userdormant WHERE userno = @0", b));
        }

        [Fact]
        public void LeaveRequestsAreGrantedOrRefusedInOneTransaction()
        {
            var s = Admin();
            string id;
            int a = NewUser(s, 1, out id), b = NewUser(s, 1, out id), c = NewUser(s, 1, out id);
            Assert.Equal(1000, Code(s.Json("/ACommon/UserExitJoin", F("userno", a))));
            Assert.Equal(1000, Code(s.Json("/ACommon/UserLeave", F("usernos", b))));
            Assert.Equal(7, Status(a));
            Assert.Equal(0, N("SELECT status FROM userleave WHERE userno = @0", b));

            Assert.Equal(1000, Code(s.Json("/ACommon/UserLeaves", F("usernos", a, "leaveStatus", 1))));
            Assert.Equal(9, Status(a));
            Assert.Equal(1, N("SELECT status FROM userleave WHERE userno = @0", a));
            Assert.Equal(1000, Code(s.Json("/ACommon/UserLeaves", F("usernos", b, "leaveStatus", 2))));
            Assert.Equal(1, Status(b));
            Assert.Equal(2, N("SELECT status FROM userleave WHERE userno = @0", b));

            // no request: the leave is written, then rolled back
            s.Json("/ACommon/UsersDormant", F("usernos", c));
            Assert.Equal(9995, Code(s.Json("/ACommon/UserLeaves", F("usernos", c, "leaveStatus", 1))));
            Assert.Equal(8, Status(c));
            Assert.Equal(1, N("SELECT COUNT(*) FROM userdormant WHERE userno = @0", c));
        }

        [Fact]
        public void CouncelRecordsAreWrittenEditedAndDeleted()
        {
            var s = Admin();
            var bno = (int)s.Json("/ACommon/CouncelSave", F("intval2", 3, "Councel.contents", "첫 상담"))["obj"];
            Assert.Equal(3, N("SELECT userno FROM councel WHERE bno = @0", bno));
            Assert.Equal(1, (int)s.Json("/ACommon/CouncelSave", F("intval2", 3, "Councel.bno", bno, "Councel.contents", "고친 상담"))["obj"]);
            Assert.Equal("고친 상담", Site.Scalar("SELECT contents FROM councel WHERE bno = @0", bno));
            Assert.Equal(1000, Code(s.Json("/ACommon/CouncelDel", F("bno", bno))));
            Assert.Equal(1, N("SELECT isdel FROM councel WHERE bno = @0", bno));
            Assert.Equal(9995, Code(s.Json("/ACommon/CouncelDel", F("bno", bno))));
        }

        static int NewAssign(Site s, long u, string brno)
        {
            return (int)Upload(s, "/ACommon/AssignSave", F("Assign.ascode", u, "Assign.asname", "회사" + u + "호", "Assign.brno", brno, "Assign.ceoname", "대표"), "fgnobno")["obj"];
        }

        [Fact]
        public void AssignSaveRefusesTakenCodesAndFindsAndDeletes()
        {
            var s = Admin();
            long u = U(), v = U();
            var asno = NewAssign(s, u, "1-" + u);
            Assert.Equal(1, N("SELECT COUNT(*) FROM assign a JOIN file f ON f.fgno = a.fgnobno WHERE a.asno = @0 AND a.brno = @1", asno, "1" + u));
            Assert.Equal(1, Code(s.Json("/ACommon/AssignSave", F("Assign.ascode", u, "Assign.asname", "x", "Assign.brno", "9" + u))));
            Assert.Equal(2, Code(s.Json("/ACommon/AssignSave", F("Assign.ascode", v, "Assign.asname", "x", "Assign.brno", "1" + u))));
            Assert.Equal(1, (int)s.Json("/ACommon/AssignSave", F("Assign.asno", asno, "Assign.ascode", v, "Assign.asname", "회사" + u + "호", "Assign.brno", "1" + u))["obj"]);
            Assert.Equal(v, N("SELECT ascode FROM assign WHERE asno = @0", asno));

            Assert.Equal(asno, (int)s.Json("/ACommon/AssignFind", F("asname", "회사" + u + "호", "pno", 1))["obj"].Single()["asno"]);
            Assert.Equal(asno, (int)s.Json("/ACommon/AssignFind2", F("asname", "회사" + u + "호", "pno", 1))["obj"].Single()["asno"]);
            Assert.Empty(s.Json("/ACommon/AssignFind2", F("asname", "회사" + u + "호", "pno", 2))["obj"]);
            Assert.Equal(1000, Code(s.Json("/ACommon/AssignDel", F("asno", asno))));
            Assert.Empty(s.Json("/ACommon/AssignFind", F("asname", "회사" + u + "호", "pno", 1))["obj"]);
        }

        [Fact]
        public void ACompanyStaffMemberCannotAddCompaniesNorChangeTheirCode()
        {
            var s = Admin();
            long u = U();
            var asno = NewAssign(s, u, "2" + u);
            string id;
            NewUser(s, 11, out id);
            var staff = new Site(Site.Admin);
            staff.Login(id, "Pw!" + id.Substring(2));
            Assert.Equal(9995, Code(staff.Json("/ACommon/AssignSave", F("Assign.ascode", U(), "Assign.asname", "new"))));
            Assert.Equal(1000, Code(staff.Json("/ACommon/AssignSave", F("Assign.asno", asno, "Assign.ascode", U(), "Assign.asname", "바뀐회사" + u, "Assign.brno", "2" + u))));
            Assert.Equal(u, N("SELECT ascode FROM assign WHERE asno = @0", asno));
            Assert.Equal("바뀐회사" + u, Site.Scalar("SELECT asname FROM assign WHERE asno = @0", asno));
            Assert.Equal(9995, Code(staff.Json("/ACommon/AssignDel", F("asno", asno))));
        }

        [Fact]
        public void AssignMenAndFees()
        {
            var s = Admin();
            var asno = NewAssign(s, U(), "3" + U());
            Assert.Equal(1000, Code(s.Json("/ACommon/AssignManSave", F("asno", asno, "mtype", 1, "jtype", 0, "mname", "김강사"))));
            Assert.Equal(-1, (int)s.Json("/ACommon/AssignManSave", F("asno", asno, "mtype", 1, "jtype", 0, "mname", "이강사"))["obj"]);
            Assert.Equal(1000, Code(s.Json("/ACommon/AssignManSave", F("asno", asno, "mtype", 1, "jtype", 1, "mname", "이강사"))));
            var asmno = (int)N("SELECT asmno FROM assignman WHERE asno = @0 AND jtype = 0", asno);
            Assert.Equal(1000, Code(s.Json("/ACommon/AssignManSave", F("asmno", asmno, "asno", asno, "mtype", 1, "jtype", 0, "mname", "김강사2"))));
            Assert.Equal(1000, Code(s.Json("/ACommon/AssignManDel", F("asmno", asmno, "mname", "김강사2"))));
            Assert.Equal("이강사", Site.Scalar("SELECT GROUP_CONCAT(mname) FROM assignman WHERE asno = @0 AND isdel = 0", asno));
            Assert.Equal(2, N("SELECT COUNT(*) FROM actlog WHERE userno = @0 AND logtype = 33 AND logdata = '김강사2'", asmno));

            Assert.Equal(1000, Code(s.Json("/ACommon/AssignFeeSave", F("asno", asno, "cmno", 5, "fee", 1000, "isin", true))));
            Assert.Equal(1000, Code(s.Json("/ACommon/AssignFeeSave", F("asno", asno, "cmno", 5, "fee", 2000, "isin", false))));
            Assert.Equal(2000, N("SELECT fee FROM assignfee WHERE asno = @0 AND cmno = 5", asno));
            Assert.Equal(1000, Code(s.Json("/ACommon/AssignFeeSave", F("asno", asno, "cmno", 5, "isin", false, "isdel", true))));
            Assert.Equal(0, N("SELECT COUNT(*) FROM assignfee WHERE asno = @0", asno));
        }

        [Fact]
        public void AssignSiteSaveGivesTheSiteItsDomainLogoAndBoards()
        {
            var s = Admin();
            long u = U();
            int a = NewAssign(s, u, "4" + u), b = NewAssign(s, U(), "5" + u);
            Assert.Equal(1, (int)Upload(s, "/ACommon/AssignSiteSave", F("asno", a, "issite", 1, "subdomain", "s" + u), "sitelogofile")["obj"]);
            Assert.Equal(1, N("SELECT COUNT(*) FROM assign a JOIN file f ON f.fgno = a.sitelogo WHERE a.asno = @0 AND issite = 1 AND subdomain = @1", a, "s" + u));
            Assert.Equal(1, N("SELECT COUNT(*) FROM boardmaster WHERE asno = @0 AND isdefault = 3 AND bmcode = @1", a, "asnotice_" + a));
            Assert.Equal(-1, (int)s.Json("/ACommon/AssignSiteSave", F("asno", b, "issite", 1, "subdomain", "s" + u))["obj"]);
            Assert.Equal(1000, Code(s.Json("/ACommon/AssignSiteSave", F("asno", a, "issite", 0, "subdomain", "s" + u))));
            Assert.Equal(0, N("SELECT issite FROM assign WHERE asno = @0", a));
            Assert.Equal(1, N("SELECT COUNT(*) FROM boardmaster WHERE asno = @0", a));
        }

        [Fact]
        public void LearnerSiteAddsAndFindsACompanyByItsNumber()
        {
            var s = new Site(Site.Front);
            s.Login("learner", "Learner!2345");
            var u = U();
            var next = N("SELECT MAX(ascode) + 1 FROM assign");
            var asno = (int)s.Json("/FOCommon/AssignSave", F("brno", "6-" + u, "asname", "학습회사", "ceoname", "대표"))["obj"];
            Assert.Equal(next, N("SELECT ascode FROM assign WHERE asno = @0 AND brno = @1 AND uno = 3", asno, "6" + u));
            Assert.Equal(asno, (int)s.Json("/FOCommon/AssignFind", F("brno", "6-" + u))["obj"].Single()["asno"]);
            Assert.Empty(s.Json("/FOCommon/AssignFind", F("brno", "7-" + u))["obj"]);
        }

        [Fact]
        public void PageLogsListAUsersPagesOfASiteInTheDays()
        {
            var s = Admin();
            var logs = s.Json("/ACommon/PageLogs", F("userno", 2, "start", "2024-01-01", "end", "2024-01-02", "logsite", 0))["obj"];
            Assert.Contains(logs, l => (string)l["loginfo"] == "회원관리" && (string)l["cdt"] == "2024-01-02 10:00:00");
            Assert.Empty(s.Json("/ACommon/PageLogs", F("userno", 2, "start", "2024-01-01", "end", "2024-01-01", "logsite", 0))["obj"]);
            Assert.Empty(s.Json("/ACommon/PageLogs", F("userno", 2, "start", "2024-01-01", "end", "2024-01-02", "logsite", 1))["obj"]);
        }
    }
}
