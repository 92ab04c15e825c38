/*
 * Drives the learner-facing FOCommon actions through a logged-in or anonymous Site and checks the
 * JSON "code" and "obj" fields, or raw reply text, against the seeded 4xxx rows. Stored state is
 * cross-checked with direct SQL through Site.Long and Site.Scalar. The small helpers form a chain:
 * T packs five comma-separated values into a form string, F splits a form string into a
 * dictionary, P places bare action names under /FOCommon/, and J or Raw send the request. Several
 * tests write to the shared seed rows (schedule seats, study logs, SMS codes), and "learner" and
 * "studier" keep the two data sets apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    // Learner site courses, eligibility, schedules, study and SMS attendance codes on the seed's 4xxx data.
    public class CourseStudyTests
    {
        /// <summary>
        /// Splits on '&amp;' and then on '=' without URL-decoding. A value that holds '=' or
        /// '&amp;' is cut, and a pair with no '=' throws on p[1]. A repeated key makes ToDictionary
        /// throw. For example, "cmno=4002&amp;lectno=4001" gives {cmno: 4002, lectno: 4001}.
        /// </summary>
        static Dictionary<string, string> F(string f) { return f.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]); }

        // "man,cgcode,edu,grade,cmno" as form fields
        static string T(string v)
        {
            // Needs at least five parts: fewer throws, and extra parts are ignored. For example,
            // "28,105,31,38,4003" becomes "man=28&cgcode=105&edu=31&grade=38&cmno=4003".
            var a = v.Split(',');
            return "man=" + a[0] + "&cgcode=" + a[1] + "&edu=" + a[2] + "&grade=" + a[3] + "&cmno=" + a[4];
        }

        /// <summary>
        /// Absolute paths such as "/ACommon/GetScdForMixEdu" pass through unchanged, which lets the
        /// admin test reuse J.
        /// </summary>
        static string P(string path) { return path.StartsWith("/") ? path : "/FOCommon/" + path; }

        static JObject J(Site s, string path, string form) { return s.Json(P(path), F(form)); }

        /// <summary>
        /// Blocks on .Result and returns the body unparsed, for actions whose reply is compared as
        /// plain text like "100" or "[-20, ...]".
        /// </summary>
        static string Raw(Site s, string path, string form) { return s.Send(P(path), F(form)).Content.ReadAsStringAsync().Result; }

        static long Db(string sql, params object[] args) { return Site.Long(sql, args); }

        /// <summary>
        /// Code 1000 is the success code asserted throughout. Every learner account shares this
        /// password, so uid alone picks the seed account.
        /// </summary>
        static Site Learner(string uid = "learner")
        {
            var s = new Site(Site.Front);
            Assert.Equal(1000, (int)s.Login(uid, "Learner!2345")["code"]);
            return s;
        }

        /// <summary>
        /// Enrolment 4001 together with its first session 4001, the pair most study tests reuse.
        /// </summary>
        const string L1 = "lectno=4001&cmino=4001";

        // Enters page cpno of a session from no page.
        static JObject Enter(Site s, string lect, int cpno, string more = "&ispc=2")
        {
            // logno=0 with cpno=0 opens a new log with no page to leave. nextcpno picks the page
            // to open, and getiframe=1 asks for its address in "msg". The trailing fields default
            // to ispc=2; the sample case overrides them.
            return J(s, "StudyLog", "logno=0&" + lect + "&cpno=0&studysec=0&nextcpno=" + cpno + "&getiframe=1" + more);
        }

        // Both pages of session 4001 and the progress saved: the learner's session 4001 is done.
        static void StudySession4001(Site s)
        {
            // Both pages must be visited before StudyLogMid saves, so that the session counts as
            // done; CheckInningChange later relies on this.
            Enter(s, L1, 4001);
            Enter(s, L1, 4002);
            Assert.Equal(1000, (int)J(s, "StudyLogMid", L1)["code"]);
        }

        [Fact]
        public void CourseInformationListsSessionsRelaysSubCoursesAndTypes()
        {
            var s = Learner();
            var inn = (JArray)J(s, "CMInnings", "cmno=4002")["obj"];
            Assert.Equal(new[] { 4001, 4002, 4003 }, inn.Select(i => (int)i["cmino"]));
            // In the seed, only the middle session carries isscd 1.
            Assert.Equal(1, (int)inn[1]["isscd"]);

            var rel = J(s, "CMRelays", "cmno=4002")["obj"];
            // Related courses come back split into "pre" and "after" lists, and the single
            // prerequisite also reports its lectcnt.
            Assert.Equal(4005, (int)rel["pre"].Single()["cmno"]);
            Assert.Equal(1, (int)rel["pre"][0]["lectcnt"]);
            Assert.Equal(4003, (int)rel["after"].Single()["cmno"]);

            Assert.Equal(new[] { 4002, 4003 }, J(s, "GetSubCm", "cmno=4001")["obj"].Select(c => (int)c["cmno"]));
            // Adding studyplace narrows the two sub-courses of 4001 to the one offered at place
            // 4051.
            Assert.Equal(4002, (int)J(s, "GetSubCm", "cmno=4001&studyplace=4051")["obj"].Single()["cmno"]);

            var u = J(s, "GetCmUser", "cmno=4002")["obj"].Single();
            // Target types and jobs come back as comma-joined name strings, not as arrays.
            Assert.Equal("시공담당자,계약담당자", (string)u["typemans"]);
            Assert.Equal("건축직", (string)u["typejobs"]);
        }

        [Fact]
        public void EligibilityRefusesEachRuleAndAllowsTheRest()
        {
            var s = Learner();
            // Every case gets the same pcmno and job1, so only the five T fields vary between
            // cases.
            Func<string, int> check = f => (int)J(s, "GetCheckLectIs", f + "&pcmno=4001&job1=4041")["obj"];
            // This is the passing baseline. Each later case changes some T fields and expects the
            // specific negative code noted beside it.
            Assert.Equal(0, check(T("28,105,31,38,4003")));
            Assert.Equal(-30, check(T("28,103,31,36,4003")));   // continuing training
            Assert.Equal(-2, check(T("28,105,31,38,4002")));    // same course
            Assert.Equal(-30, check(T("28,105,29,38,4003")));   // basic training
            Assert.Equal(-10, check(T("27,104,30,36,4003")));   // first training
            Assert.Equal(-20, check(T("25,103,35,38,4003")));   // promotion
            // Same rule as above, but for an explicit userno; the reply is the raw text "[code,
            // reason]".
            Assert.Equal("[-20, 승급교육 제약D]", Raw(s, "CheckUserLectInfo", "userno=3&" + T("28,102,35,38,4003") + "&pcmno=4001&job1=4041"));
            Assert.Equal("[0, 이전에 아무것도 수강신청한 내역이 없음]", Raw(s, "CheckUserLectInfo", "userno=2&" + T("28,102,35,38,4003") + "&pcmno=4001"));
            // The _stay variant accepts the exact input that GetCheckLectIs refused with -30.
            Assert.Equal(0, (int)J(s, "GetCheckLectIs_stay", T("28,103,31,36,4003") + "&pcmno=4001")["obj"]);

            Assert.Equal(0, (int)J(s, "GetCheckLectIsComplete", "cmno=4002")["obj"]);
            Assert.Equal(1, (int)J(s, "GetCheckLectIsComplete", "cmno=4007")["obj"]);
        }

        [Fact]
        public void CheckUserLectCountsConflictingEnrolments()
        {
            // No login is made here: the user is passed as userno=3 in the form, and run fixes
            // pcmno and userno for every call.
            var s = new Site(Site.Front);
            Func<string, string, string> run = (action, f) => Raw(s, action, f + "&pcmno=4001&userno=3");
            // The reply is raw text, "0", "1" or "-1", so the cases are compared as strings.
            Assert.Equal("0", run("CheckUserLect", T("27,103,31,36,4003")));
            Assert.Equal("1", run("CheckUserLect", T("28,103,31,36,4003")));
            Assert.Equal("-1", run("CheckUserLect", T("28,104,35,38,4003")));  // lect.count.user2
            Assert.Equal("-1", run("CheckUserLect", T("28,103,30,36,4003")));  // lect.count.user3
            Assert.Equal("1", run("CheckUserLect", T("28,103,30,36,4002")));
            Assert.Equal("1", run("CheckUserLect", T("28,105,31,40,4003")));   // lect.count.user
            // The second action is checked to agree with CheckUserLect on one 1 case and one -1
            // case.
            Assert.Equal("1", run("CheckUserLectOld_backukp241007", T("28,103,31,36,4003")));
            Assert.Equal("-1", run("CheckUserLectOld_backukp241007", T("28,104,35,38,4003")));
        }

        [Fact]
        public void LearnerSchedulesShowSeatsAndFilters()
        {
            // Anonymous: learner schedules are readable without logging in.
            var s = new Site(Site.Front);
            var all = (JArray)J(s, "GetScdForMixEdu", "cmno=4002")["obj"];
            Assert.Equal(new[] { 4001, 4002 }, all.Select(c => (int)c["cmisno"]));   // not 4003 (in two days), 4004 (past)
            // Schedule 4001 has no seats left, which is why CheckQtyScd refuses it in the next
            // test.
            Assert.Equal(0, (int)all[0]["remainPeople"]);
            Assert.Equal(1, (int)all[1]["intv1"]);   // the applicant's seat is free
            Assert.Equal(1, (int)all[1]["remainPeople"]);
            Assert.Equal("부산교육장", (string)all[1]["studyplacename"]);
            Assert.Equal(4002, (int)J(s, "GetScdForMixEdu", "cmno=4002&lectno=4001")["obj"].Single()["cmisno"]);
            Assert.Equal(4001, (int)J(s, "GetScdForMixEdu", "cmno=4002&studyPlace=4051")["obj"].Single()["cmisno"]);
            // The month is read from the stored start date, so the month filter is tested whatever
            // month the seed date falls in.
            var month = Db("SELECT MONTH(estart) FROM cminningscd WHERE cmisno = 4002");
            Assert.Contains(4002, J(s, "GetScdForMixEdu", "cmno=4002&month=" + month)["obj"].Select(c => (int)c["cmisno"]));

            // Lists only the schedule that enrolment 4001 holds, which has not ended.
            var my = J(s, "GetMyScdForMixEdu", "cmno=4002&lectno=4001")["obj"].Single();
            Assert.Equal(4001, (int)my["cmisno"]);
            Assert.False((bool)my["isEnd"]);
        }

        [Fact]
        public void AFullScheduleIsRefusedAndAnOpenOneIsTaken()
        {
            var s = Learner();
            // Fixed course and session prefix; each call appends the cmisno.
            const string S = "cmno=4002&cmino=4002&cmisno=";
            // Code 0 refuses the full schedule 4001, and 1000 accepts 4002.
            Assert.Equal(0, (int)J(s, "CheckQtyScd", S + "4001")["code"]);
            Assert.Equal(1000, (int)J(s, "CheckQtyScd", S + "4002")["code"]);

            // Moving enrolment 4005 into full schedule 4001 fails and leaves it on 4002. Enrolment
            // 4001 then moves out to 4002 and back into 4001 with obj 1 both times, because
            // leaving freed its own seat.
            Assert.Equal(0, (int)J(s, "UpdateScd", S + "4001&lectno=4005")["code"]);
            Assert.Equal(4002, Db("SELECT cmisno FROM lect WHERE lectno = 4005"));
            Assert.Equal(1, (int)J(s, "UpdateScd", S + "4002&lectno=4001")["code"]);
            Assert.Equal(4002, Db("SELECT cmisno FROM lect WHERE lectno = 4001"));
            Assert.Equal(1, (int)J(s, "UpdateScd", S + "4001&lectno=4001")["code"]);
            Assert.Equal(4001, Db("SELECT cmisno FROM lect WHERE lectno = 4001"));
            // The moved row still belongs to user 3.
            Assert.Equal(3, Db("SELECT uno FROM lect WHERE lectno = 4001"));
        }

        [Fact]
        public void AdminSchedulesAreUpcomingOrAll()
        {
            var a = new Site(Site.Admin);
            a.Login("admin", "Admin!2345");
            var upcoming = (JArray)J(a, "/ACommon/GetScdForMixEdu", "cmno=4002")["obj"];
            // Unlike the learner list, the admin list puts 4002 first and includes 4003. Past
            // schedule 4004 appears only with scdallCheck=1.
            Assert.Equal(new[] { 4002, 4001, 4003 }, upcoming.Select(c => (int)c["cmisno"]));
            // The summary starts with the place name in brackets.
            Assert.StartsWith("[부산교육장] ", (string)upcoming[0]["scdInfoSummary"]);
            var all = (JArray)J(a, "/ACommon/GetScdForMixEdu", "cmno=4002&scdallCheck=1")["obj"];
            Assert.Equal(4, all.Count);
            Assert.True((bool)all.Single(c => (int)c["cmisno"] == 4004)["isEnd"]);
        }

        [Fact]
        public void StudyLogsPagesAndProgress()
        {
            var s = Learner();
            var first = Enter(s, L1, 4001);
            // The first entry returns the page address in "msg" and the new log number in "obj".
            Assert.Equal("/contents/4001/p1.html", (string)first["msg"]);
            var logno = (long)first["obj"];
            Assert.Equal(4001, Db("SELECT cpno FROM lectinningpage WHERE logno = @0 AND userno = 3", logno));
            // Visiting one of the two pages already gives progress of at least 50.
            Assert.True(int.Parse(Raw(s, "PRGRS", L1)) >= 50);

            // Leaving page 4001 stores the studysec of 40 on the old log, opens page 4002, and
            // returns a larger logno.
            var next = (long)J(s, "StudyLog", "logno=" + logno + "&" + L1 + "&cpno=4001&studysec=40&psec=35&ispc=2&nextcpno=4002&getiframe=0")["obj"];
            Assert.True(next > logno);
            Assert.Equal(40, Db("SELECT studysec FROM lectinningpage WHERE logno = @0", logno));
            // nextcpno=0 updates the current log without opening another page.
            Assert.Equal(1, (int)J(s, "StudyLog", "logno=" + next + "&" + L1 + "&cpno=4002&studysec=5000&ispc=2&nextcpno=0&getiframe=0")["obj"]);
            Assert.Equal(1, (int)J(s, "StudyClose", "logno=" + next)["obj"]);
            // Although 5000 seconds were sent, the stored time for this log stays under 60 after
            // closing.
            Assert.True(Db("SELECT studysec FROM lectinningpage WHERE logno = @0", next) < 60);
            // The total equals the SQL sum over every log of page 4001, including logs left by
            // earlier runs.
            Assert.Equal(Db("SELECT SUM(studysec) FROM lectinningpage WHERE lectno = 4001 AND cmino = 4001 AND cpno = 4001"),
                (long)J(s, "PageLearningTotalTime", L1 + "&cpno=4001")["obj"]);

            // With both pages visited, progress reads exactly "100".
            Assert.Equal("100", Raw(s, "PRGRS", L1));
            Assert.Equal(1, (int)J(s, "StudyLogMid", L1)["obj"]);
            // Status 2 is the value the ten-session test counts as done.
            Assert.Equal(2, Db("SELECT istatus FROM lectinning WHERE lectno = 4001 AND cmino = 4001"));

            Assert.Equal(9995, (int)J(s, "StudyLogMid", "lectno=4001&cmino=4003")["code"]);   // never entered
            // An unknown session gives raw "-1" rather than an error code.
            Assert.Equal("-1", Raw(s, "PRGRS", "lectno=4001&cmino=987654"));
            var guest = new Site(Site.Front);
            Assert.Equal(9995, (int)Enter(guest, L1, 4001)["code"]);
            // Sample mode needs neither a login nor real ids. It returns the m1 page and obj 0,
            // meaning no log was created.
            var sample = Enter(guest, "lectno=0&cmino=0", 4001, "&ispc=1&issample=1");
            Assert.Equal("/contents/4001/m1.html", (string)sample["msg"]);
            Assert.Equal(0, (int)sample["obj"]);
            // With issample=1, closing reports 0 even for a real logno.
            Assert.Equal(0, (int)J(guest, "StudyClose", "logno=" + next + "&issample=1")["obj"]);
        }

        [Fact]
        public void CheckLectDateTellsWhetherTheEnrolmentRuns()
        {
            var s = new Site(Site.Front);
            // This action answers in a "result" field rather than in "obj".
            Assert.Equal(1, (int)J(s, "checklectdate", "lectno=4001")["result"]);
            Assert.Equal(-1, (int)J(s, "checklectdate", "lectno=4004")["result"]);
        }

        [Fact]
        public void InningChangeGoesToTheNextOrPreviousSession()
        {
            var s = Learner();
            StudySession4001(s);
            Func<string, int> change = f => (int)J(s, "CheckInningChange", "lectno=4001&" + f)["obj"];
            // Going forward from the finished session 4001 gives 4002.
            Assert.Equal(4002, change("cmino=4001&ispre=false"));
            Assert.Equal(-2, change("cmino=4002&ispre=false"));   // session 4002 not done, sessions go in order
            // There is no session after the last one (4003) or before the first one, so both
            // directions give -1.
            Assert.Equal(-1, change("cmino=4003&ispre=false"));
            Assert.Equal(-1, change("cmino=4001&ispre=true"));
            // Going back needs no finished session: 4003 returns 4002 although 4002 was never
            // done.
            Assert.Equal(4002, change("cmino=4003&ispre=true"));
            // Anonymous callers are refused with 9995.
            Assert.Equal(9995, (int)J(new Site(Site.Front), "CheckInningChange", "lectno=4001&cmino=4001&ispre=false")["code"]);
        }

        [Fact]
        public void MoreThanTenSessionsDoneTodayStopTheNextOne()
        {
            // Uses the second account, so these completions on enrolment 4006 do not touch the
            // learner's enrolment 4001.
            var s = Learner("studier");
            // The range 4011 to 4021 inclusive is eleven sessions, each opened on page 4003 and
            // saved as done.
            for (int m = 4011; m <= 4021; m++)
            {
                Enter(s, "lectno=4006&cmino=" + m, 4003);
                J(s, "StudyLogMid", "lectno=4006&cmino=" + m);
            }
            // Confirms that all eleven count as done today, which is the limit checked next.
            Assert.Equal(11, Db("SELECT COUNT(*) FROM lectinning WHERE lectno = 4006 AND istatus = 2 AND edate >= CURDATE()"));
            // Going forward after eleven sessions done today gives -3, while going back is still
            // allowed.
            Assert.Equal(-3, (int)J(s, "CheckInningChange", "lectno=4006&cmino=4021&ispre=false")["obj"]);
            Assert.Equal(4011, (int)J(s, "CheckInningChange", "lectno=4006&cmino=4012&ispre=true")["obj"]);
        }

        [Fact]
        public void AttendanceCodeIsSentCheckedAndExtended()
        {
            var s = Learner("studier");
            // The first number is refused with code -2. The dashed number succeeds and returns the
            // new authno in "obj".
            Assert.Equal(-2, (int)J(s, "SendLakey", "lectno=4006&mobile=01099990000")["code"]);
            var authno = (long)J(s, "SendLakey", "lectno=4006&mobile=010-4001-0001")["obj"];
            // The code is read from smsauth, because Site.Talked is the only other place it
            // appears, in brackets within the sent text.
            var key = (string)Site.Scalar("SELECT lakey FROM smsauth WHERE authno = @0 AND lectno = 4006", authno);
            Assert.Matches("^[0-9]{6}$", key);
            Assert.Contains("[" + key + "]", Site.Talked());

            // chk sends the real code with the authno plus extra fields, and returns the reply's
            // code.
            Func<string, string, int> chk = (action, f) => (int)J(s, action, "authno=" + authno + "&lakey=" + key + f)["code"];
            Assert.Equal(9995, (int)J(s, "ChkLakey", "lakey=x&authno=" + authno)["code"]);
            var ok = J(s, "ChkLakey", "authno=" + authno + "&lakey=" + key);
            Assert.Equal(1000, (int)ok["code"]);
            // On success, "obj.intval2" carries the lectno, and the code is also stored on the
            // lect row with isatt 1.
            Assert.Equal(4006, (int)ok["obj"]["intval2"]);
            Assert.Equal(key, (string)Site.Scalar("SELECT lakey FROM lect WHERE lectno = 4006 AND isatt = 1"));

            Assert.Equal(9995, chk("ChkLakeyForLectinning", "&cmino=4001"));   // not a session of the course
            Assert.Equal(1000, chk("ChkLakeyForLectinning", "&cmino=4013"));
            // A passing session check also sets isattcheck on that session row.
            Assert.Equal(1, Db("SELECT isattcheck FROM lectinning WHERE lectno = 4006 AND cmino = 4013"));

            // Backdating atime by four minutes expires the code: both checks then return 1 instead
            // of 1000, until ExtendLakey renews it.
            Site.Scalar("UPDATE smsauth SET atime = NOW() - INTERVAL 4 MINUTE WHERE authno = @0", authno);
            Assert.Equal(1, chk("ChkLakey", ""));   // older than three minutes
            Assert.Equal(1, chk("ChkLakeyForLectinning", "&cmino=4013"));
            Assert.Equal(1, (int)J(s, "ExtendLakey", "authno=" + authno)["obj"]);
            Assert.Equal(1000, chk("ChkLakey", ""));
            Assert.Equal(9995, (int)J(s, "ExtendLakey", "authno=987654")["code"]);
        }
    }
}
