/*
 * Exercises the administrator's user, counselling, company and page-log actions, mostly as the
 * seeded administrator on the admin site. It checks both the JSON answers and the rows and log
 * entries the actions write. Each test makes its own users and companies from U(), whose numbers
 * sit in a per-run block, so reruns against the same database don't collide. The short helpers
 * post to /ACommon/<action> and read the answer's code, obj or obj as an int, and Rows counts
 * matching rows. NewUser's fixed id, password and name patterns let later steps log in as, or
 * search for, a created user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static Xunit.Assert;

namespace Tests;

/// <summary>Admin: users, counselling records, companies and page logs.</summary>
public class UserAdminTests
{
    /// <summary>
    /// Counts up across every test of the class and supplies the last two digits of U.
    /// </summary>
    static int seq;
    // 9 digits: no number of a run is part of another's
    static readonly long Run = 1000000 + DateTime.Now.Ticks / 10000 % 9000000;

    static Site Admin() => Site.AdminSession();
    /// <summary>
    /// For example, Run 1234567 and the third call give 123456703.
    /// </summary>
    static long U() => Run * 100 + ++seq;

    static Dictionary<string, string> F(params object[] kv) => Site.Form(kv);
    static long N(string sql, params object[] a) => Site.Long(sql, a);
    static void Rows(long n, string from, params object[] a) { Equal(n, N("SELECT COUNT(*) FROM " + from, a)); }
    /// <summary>
    /// Each helper posts once and picks one field: the code, obj, or obj cast to int, which throws
    /// if obj isn't a number.
    /// </summary>
    static int C(Site s, string a, params object[] kv) => (int)s.Json("/ACommon/" + a, F(kv))["code"];
    static JToken O(Site s, string a, params object[] kv) => s.Json("/ACommon/" + a, F(kv))["obj"];
    static int I(Site s, string a, params object[] kv) => (int)O(s, a, kv);
    static void Ok(Site s, string a, params object[] kv) { Equal(1000, C(s, a, kv)); }
    /// <summary>
    /// Uses a fresh Site so the login leaves every other session alone. The tests expect msg "OK"
    /// on success.
    /// </summary>
    static string Login(string id, string pw) => (string)new Site(Site.Admin).Login(id, pw)["msg"];

    static JToken Upload(Site s, string path, Dictionary<string, string> form, string file)
    {
        var c = Site.Multipart(form);
        // A two-byte body named a.png under the field name the action reads its file from.
        c.Add(new ByteArrayContent(new byte[] { 1, 2 }), file, "a.png");
        return s.Json("/ACommon/" + path, c)["obj"];
    }

    // by UserSave: id "ua<u>", password "Pw!<u>", name "m<u>"
    static int NewUser(Site s, int usertype, int status = 1)
    {
        var u = U();
        // The mobile number is a fixed prefix plus the last eight digits of u, zero-padded. obj is
        // the new userno.
        return I(s, "UserSave", "User.userid", "ua" + u, "User.username", "m" + u, "User.userpass", "Pw!" + u, "User.usertype", usertype,
            "User.status", status, "User.email", "ua" + u + "@example.com", "User.mobile", "019" + (u % 100000000).ToString("D8"));
    }

    static string Id(int userno) => (string)Site.Scalar("SELECT userid FROM users WHERE userno = @0", userno);
    static int Status(int userno) => (int)N("SELECT status FROM users WHERE userno = @0", userno);

    [Fact]
    public void UserFindKeepsEachFtypesUsers()
    {
        var s = Admin();
        var no = NewUser(s, 1);
        // ftype 1 filters by usertypes, so the type-1 user is found with 1,11 but not with 11
        // alone. ftype 2 finds exactly the new user by id but never user 2, while ftype 3 does
        // find user 2.
        List<int> Find(params object[] f) => O(s, "UserFind", f).Select(x => (int)x["userno"]).ToList();
        Contains(no, Find("ftype", 1, "usertypes", "1,11", "usernameid", Id(no)));
        Empty(Find("ftype", 1, "usertypes", "11", "usernameid", Id(no)));
        Equal(new[] { no }, Find("ftype", 2, "usernameid", Id(no)));
        DoesNotContain(2, Find("ftype", 2, "usernameid", "admin"));
        Contains(2, Find("ftype", 3, "usernameid", "admin"));
    }

    [Fact]
    public void UserSaveWritesNewUsersAndEditsWithTheirLogs()
    {
        var s = Admin();
        var id = "us" + U();
        // A new type-11 user with a picture: the file is linked through fgnoprofile, and an
        // authlog of type 2 records the new user type.
        var no = (int)Upload(s, "UserSave", F("User.userid", id, "User.username", "prof", "User.userpass", "Pw!1", "User.usertype", 11, "User.status", 1), "file");
        Rows(1, "file f JOIN users u ON u.fgnoprofile = f.fgno WHERE u.userno = @0", no);
        Rows(1, "authlog WHERE userno = @0 AND logtype = 2 AND usertypenew = 11", no);
        // Saving the same id without a userno is refused with -5. With the userno it edits
        // instead, writing an actlog 30 of name(id) and an authlog 1 from type 11 to 12.
        Equal(-5, I(s, "UserSave", "User.userid", id, "User.username", "x", "User.usertype", 1));
        Equal(1, I(s, "UserSave", "User.userno", no, "User.userid", id, "User.username", "prof2", "User.usertype", 12));
        Rows(1, "users WHERE userno = @0 AND username = 'prof2' AND usertype = 12", no);
        Rows(1, "actlog WHERE userno = @0 AND logtype = 30 AND logdata = @1", no, "prof2(" + id + ")");
        Rows(1, "authlog WHERE userno = @0 AND logtype = 1 AND usertypeorg = 11 AND usertypenew = 12", no);
        // Creating a user with status 8 also writes a userdormant row.
        var dormant = NewUser(s, 1, 8);
        Equal(8, Status(dormant));
        Rows(1, "userdormant WHERE userno = @0", dormant);
    }

    [Fact]
    public void UserEditAndPwChangeSetTheAccount()
    {
        var s = Admin();
        int no = NewUser(s, 11), other = NewUser(s, 11);
        var id = Id(no);
        // The edit sets a new password, which the login checks. An email already used by another
        // user is refused with -4.
        Equal(1, I(s, "UserEdit", "User.userno", no, "User.userid", id, "User.username", "name2", "User.usertype", 11, "User.email", id + "@example.com", "User.userpass", "Edit!1"));
        Equal("OK", Login(id, "Edit!1"));
        Rows(1, "actlog WHERE userno = @0 AND logtype = 30 AND logdata LIKE 'name2%'", no);
        Equal(-4, I(s, "UserEdit", "User.userno", no, "User.userid", id, "User.username", "x", "User.usertype", 11, "User.email", Id(other) + "@example.com"));
        Equal(1, I(s, "PwChange", "User.userno", no, "User.userpass", "Changed!1"));
        Equal("OK", Login(id, "Changed!1"));
        // PwChange with no password still answers 1.
        Equal(1, I(s, "PwChange", "User.userno", no));
    }

    [Fact]
    public void UserEEGivesTheEntryAddressOfLearnersAndInstructors()
    {
        var s = Admin();
        var learner = NewUser(s, 1);
        var url = (string)O(s, "UserEE", "userno", learner);
        // A learner's address is absolute on the front site, while an instructor's is only a path;
        // both carry the user number and an eek value. Substring(2) drops the ua prefix to rebuild
        // the name m<u> logged in actlog 31.
        StartsWith(Site.Front + "/Account/AdminEE?un=" + learner + "&eek=", url);
        Rows(1, "actlog WHERE logtype = 31 AND logdata = @0", "[사용자]m" + Id(learner).Substring(2) + " 권한입장");
        var prof = NewUser(s, 11);
        StartsWith("/Account/AdminEE?un=" + prof + "&eek=", (string)O(s, "UserEE", "userno", prof));
        // User 2 is refused.
        Equal(9995, C(s, "UserEE", "userno", 2));
    }

    [Fact]
    public void SendPWSetsANewPasswordAndQueuesTheSms()
    {
        var s = Admin();
        var no = NewUser(s, 11);
        var mno = "017" + (U() % 100000000).ToString("D8");
        Equal(1, I(s, "SendPW", "uno", no, "mno", mno));   // the password goes by SMS alone, not in the reply
        // The message lands in the mtsdb database on the same server, found by the fresh mobile
        // number.
        var sms = (string)Site.ScalarOn(Site.Db.Replace("Database=garvedor", "Database=mtsdb"), "SELECT tran_msg FROM mts_sms_msg WHERE tran_phone = @0", mno);
        Contains("임시비밀번호를 알려드립니다(확인 후 삭제 요망) [ ad", sms);
        // Splitting on both bracket characters makes index 3 the text inside the second bracketed
        // part, and that text, trimmed, logs in.
        Equal("OK", Login(Id(no), sms.Split('[', ']')[3].Trim()));
        // uno 0 is refused.
        Equal(9995, C(s, "SendPW", "uno", 0, "mno", mno));
    }

    [Fact]
    public void DormancyAndDeletion()
    {
        var s = Admin();
        int a = NewUser(s, 1), b = NewUser(s, 1);
        // a GET (a link from another site) changes no one
        ThrowsAny<Exception>(() => s.Get("/ACommon/UsersDormant?usernos=" + a));
        ThrowsAny<Exception>(() => s.Get("/ACommon/UsersDel?usernos=" + b));
        // Both GETs failed and left both users at status 1.
        Equal(1, Status(a)); Equal(1, Status(b));
        Ok(s, "UsersDormant", "usernos", a + "," + b);
        Equal(8, Status(a));
        // Dormancy sets status 8 and writes one userdormant row per user, here 2.
        Rows(2, "userdormant WHERE userno IN (@0, @1)", a, b);
        Ok(s, "DormantCancel", "userno", a);
        Equal(1, Status(a));
        // A second cancel answers code 1 rather than 1000.
        Equal(1, C(s, "DormantCancel", "userno", a));
        Ok(s, "UsersDel", "usernos", b);
        // Deleting sets status 9 and leaves no userdormant row.
        Equal(9, Status(b));
        Rows(0, "userdormant WHERE userno = @0", b);
    }

    [Fact]
    public void LeaveRequestsAreGrantedOrRefusedInOneTransaction()
    {
        var s = Admin();
        int a = NewUser(s, 1), b = NewUser(s, 1), c = NewUser(s, 1);
        // UserExitJoin sets status 7, and UserLeave writes a request with status 0.
        Ok(s, "UserExitJoin", "userno", a);
        Ok(s, "UserLeave", "usernos", b);
        Equal(7, Status(a));
        Rows(1, "userleave WHERE userno = @0 AND status = 0", b);
        // leaveStatus 1 grants the leave: user status 9 and request status 1. leaveStatus 2
        // refuses it: user back to 1 and request status 2.
        Ok(s, "UserLeaves", "usernos", a, "leaveStatus", 1);
        Equal(9, Status(a));
        Rows(1, "userleave WHERE userno = @0 AND status = 1", a);
        Ok(s, "UserLeaves", "usernos", b, "leaveStatus", 2);
        Equal(1, Status(b));
        Rows(1, "userleave WHERE userno = @0 AND status = 2", b);
        // no request: the leave is written, then rolled back
        C(s, "UsersDormant", "usernos", c);
        // c has no request, so the call answers 9995 and c keeps status 8 and its userdormant row.
        Equal(9995, C(s, "UserLeaves", "usernos", c, "leaveStatus", 1));
        Equal(8, Status(c));
        Rows(1, "userdormant WHERE userno = @0", c);
    }

    [Fact]
    public void CouncelRecordsAreWrittenEditedAndDeleted()
    {
        var s = Admin();
        // intval2 names the counselled user, 3 here. The first save answers the new bno, and an
        // edit with bno answers 1.
        var bno = I(s, "CouncelSave", "intval2", 3, "Councel.contents", "c1");
        Equal(1, I(s, "CouncelSave", "intval2", 3, "Councel.bno", bno, "Councel.contents", "c2"));
        Rows(1, "councel WHERE bno = @0 AND userno = 3 AND contents = 'c2' AND isdel = 0", bno);
        Ok(s, "CouncelDel", "bno", bno);
        Rows(1, "councel WHERE bno = @0 AND isdel = 1", bno);
        // Deletion only sets isdel, and a second delete is refused.
        Equal(9995, C(s, "CouncelDel", "bno", bno));
    }

    static int NewAssign(Site s, long u, string brno)
    {
        // The ascode is u, the name co<u>, and the registration number as given; obj is the new
        // asno.
        return (int)Upload(s, "AssignSave", F("Assign.ascode", u, "Assign.asname", "co" + u, "Assign.brno", brno), "fgnobno");
    }

    [Fact]
    public void AssignSaveRefusesTakenCodesAndFindsAndDeletes()
    {
        var s = Admin();
        long u = U(), v = U();
        var asno = NewAssign(s, u, "1-" + u);
        // The stored brno has the dash removed.
        Rows(1, "assign a JOIN file f ON f.fgno = a.fgnobno WHERE a.asno = @0 AND a.brno = @1", asno, "1" + u);
        // A taken ascode answers code 1 and a taken brno code 2. The edit then changes the code to
        // v.
        Equal(1, C(s, "AssignSave", "Assign.ascode", u, "Assign.asname", "x", "Assign.brno", "9" + u));
        Equal(2, C(s, "AssignSave", "Assign.ascode", v, "Assign.asname", "x", "Assign.brno", "1" + u));
        Equal(1, I(s, "AssignSave", "Assign.asno", asno, "Assign.ascode", v, "Assign.asname", "co" + u, "Assign.brno", "1" + u));
        Equal(v, N("SELECT ascode FROM assign WHERE asno = @0", asno));
        // Both finds see the company on page 1, and AssignFind2 has nothing on page 2. After
        // deletion, AssignFind no longer finds it.
        Equal(asno, (int)Single(O(s, "AssignFind", "asname", "co" + u, "pno", 1))["asno"]);
        Equal(asno, (int)Single(O(s, "AssignFind2", "asname", "co" + u, "pno", 1))["asno"]);
        Empty(O(s, "AssignFind2", "asname", "co" + u, "pno", 2));
        Ok(s, "AssignDel", "asno", asno);
        Empty(O(s, "AssignFind", "asname", "co" + u, "pno", 1));
    }

    [Fact]
    public void ACompanyStaffMemberCannotAddCompaniesNorChangeTheirCode()
    {
        var s = Admin();
        long u = U();
        var asno = NewAssign(s, u, "2" + u);
        var id = Id(NewUser(s, 11));
        var staff = new Site(Site.Admin);
        // Substring(2) rebuilds u, which the password pattern Pw!<u> needs.
        staff.Login(id, "Pw!" + id.Substring(2));
        // The staff member can neither add nor delete a company. The edit passes, but the stored
        // ascode stays u although a new one was sent.
        Equal(9995, C(staff, "AssignSave", "Assign.ascode", U(), "Assign.asname", "new"));
        Ok(staff, "AssignSave", "Assign.asno", asno, "Assign.ascode", U(), "Assign.asname", "co2", "Assign.brno", "2" + u);
        Rows(1, "assign WHERE asno = @0 AND ascode = @1 AND asname = 'co2'", asno, u);
        Equal(9995, C(staff, "AssignDel", "asno", asno));
    }

    [Fact]
    public void AssignMenAndFees()
    {
        var s = Admin();
        var asno = NewAssign(s, U(), "3" + U());
        Ok(s, "AssignManSave", "asno", asno, "mtype", 1, "jtype", 0, "mname", "kim");
        // A second person with the same mtype and jtype is refused with -1, while another jtype is
        // accepted.
        Equal(-1, I(s, "AssignManSave", "asno", asno, "mtype", 1, "jtype", 0, "mname", "lee"));
        Ok(s, "AssignManSave", "asno", asno, "mtype", 1, "jtype", 1, "mname", "lee");
        var asmno = (int)N("SELECT asmno FROM assignman WHERE asno = @0 AND jtype = 0", asno);
        Ok(s, "AssignManSave", "asmno", asmno, "asno", asno, "mtype", 1, "jtype", 0, "mname", "kim2");
        Ok(s, "AssignManDel", "asmno", asmno, "mname", "kim2");
        Equal("lee", Site.Scalar("SELECT GROUP_CONCAT(mname) FROM assignman WHERE asno = @0 AND isdel = 0", asno));
        // The edit and the deletion each write an actlog 33 whose userno holds the asmno, hence 2
        // rows.
        Rows(2, "actlog WHERE userno = @0 AND logtype = 33 AND logdata = 'kim2'", asmno);
        Ok(s, "AssignFeeSave", "asno", asno, "cmno", 5, "fee", 1000, "isin", true);
        Ok(s, "AssignFeeSave", "asno", asno, "cmno", 5, "fee", 2000, "isin", false);
        // A second fee for the same cmno replaces the first, leaving one row of 2000. isdel then
        // removes it.
        Rows(1, "assignfee WHERE asno = @0 AND cmno = 5 AND fee = 2000", asno);
        Ok(s, "AssignFeeSave", "asno", asno, "cmno", 5, "isin", false, "isdel", true);
        Rows(0, "assignfee WHERE asno = @0", asno);
    }

    [Fact]
    public void AssignSiteSaveGivesTheSiteItsDomainLogoAndBoards()
    {
        var s = Admin();
        long u = U();
        int a = NewAssign(s, u, "4" + u), b = NewAssign(s, U(), "5" + u);
        // Turning the site on stores the logo file and subdomain and creates a default notice
        // board named after the asno. A second company can't take the same subdomain (-1), and
        // turning the site off keeps the board.
        Equal(1, (int)Upload(s, "AssignSiteSave", F("asno", a, "issite", 1, "subdomain", "s" + u), "sitelogofile"));
        Rows(1, "assign a JOIN file f ON f.fgno = a.sitelogo WHERE a.asno = @0 AND issite = 1 AND subdomain = @1", a, "s" + u);
        Rows(1, "boardmaster WHERE asno = @0 AND isdefault = 3 AND bmcode = @1", a, "asnotice_" + a);
        Equal(-1, I(s, "AssignSiteSave", "asno", b, "issite", 1, "subdomain", "s" + u));
        Ok(s, "AssignSiteSave", "asno", a, "issite", 0, "subdomain", "s" + u);
        Rows(1, "assign WHERE asno = @0 AND issite = 0", a);
        Rows(1, "boardmaster WHERE asno = @0", a);
    }

    [Fact]
    public void LearnerSiteAddsAndFindsACompanyByItsNumber()
    {
        var s = new Site(Site.Front);
        s.Login("learner", "Learner!2345");
        var u = U();
        // The next code is read before the save, because the new company is expected to take
        // MAX(ascode) + 1 and uno 3.
        var next = N("SELECT MAX(ascode) + 1 FROM assign");
        var asno = (int)s.Json("/FOCommon/AssignSave", F("brno", "6-" + u, "asname", "lco", "ceoname", "ceo"))["obj"];
        Rows(1, "assign WHERE asno = @0 AND brno = @1 AND ascode = @2 AND uno = 3", asno, "6" + u, next);
        // Finding by the dashed brno also works.
        Equal(asno, (int)Single(s.Json("/FOCommon/AssignFind", F("brno", "6-" + u))["obj"])["asno"]);
    }

    [Fact]
    public void PageLogsListAUsersPagesOfASiteInTheDays()
    {
        var s = Admin();
        // User 2's seeded page log is found only when the range's end day covers it and logsite is
        // 0. The end date includes its whole day.
        Contains(O(s, "PageLogs", "userno", 2, "start", "2024-01-01", "end", "2024-01-02", "logsite", 0), l => (string)l["loginfo"] == "회원관리" && (string)l["cdt"] == "2024-01-02 10:00:00");
        Empty(O(s, "PageLogs", "userno", 2, "start", "2024-01-01", "end", "2024-01-01", "logsite", 0));
        Empty(O(s, "PageLogs", "userno", 2, "start", "2024-01-01", "end", "2024-01-02", "logsite", 1));
    }
}
