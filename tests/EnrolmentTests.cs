/*
 * Drives the admin /ACommon enrolment, completion and attendance actions over HTTP through a
 * logged-in Site, then reads the database directly to check what each action wrote. Each test
 * makes its own learners with NewLearner, so runs never share rows, and enrols them through Enrol,
 * which goes through LECTReg. P turns alternating name/value arguments into a form post, and C and
 * O pick the reply's "code" and "obj". Steps inside a test depend on their order, because later
 * assertions read state that earlier calls left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    // Admin: enrolment, completion, offline attendance; seeded courses 901/902, sessions 9011/9012/9021.
    public class EnrolmentTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own Site and its own
        /// login.
        /// </summary>
        readonly Site admin = new Site(Site.Admin);

        /// <summary>
        /// Runs before every test, so every post made by the helpers below goes out under the admin
        /// session.
        /// </summary>
        public EnrolmentTests() => admin.Login("admin", "Admin!2345");

        static object Q(string sql, params object[] args) => Site.Scalar(sql, args);

        /// <summary>
        /// Inserts the user row straight into the database and returns its generated userno.
        /// </summary>
        static int NewLearner()
        {
            // Twelve hex characters of a GUID make the userid unique across tests and runs. The
            // same value also serves as the username.
            var id = "i9u" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // asno is set to 1 here, and the first test checks that enrolment leaves it at 1.
            Q("INSERT INTO users (userid, userpass, username, asno) VALUES (@0, 'x', @0, 1)", id);
            // The key is read back through the unique userid. Convert copes with whichever integer
            // type the driver returns.
            return Convert.ToInt32(Q("SELECT userno FROM users WHERE userid = @0", id));
        }

        /// <summary>
        /// Reads kv in pairs. For example, P("X", "lectno", 5, "status", 3) posts lectno=5 and
        /// status=3. A repeated name keeps its last value, and an odd count throws on kv[i + 1].
        /// </summary>
        JObject P(string action, params object[] kv)
        {
            var form = new Dictionary<string, string>();
            // ToString lets ints, longs and strings all post as text.
            for (int i = 0; i < kv.Length; i += 2) form[(string)kv[i]] = kv[i + 1].ToString();
            return admin.Json("/ACommon/" + action, form);
        }

        /// <summary>
        /// Across these tests, 1000 marks success, and -1 or 9995 mark refusals.
        /// </summary>
        int C(string action, params object[] kv) => (int)P(action, kv)["code"];
        /// <summary>
        /// Depending on the action, obj holds a number, a count or an object.
        /// </summary>
        JToken O(string action, params object[] kv) => P(action, kv)["obj"];

        // LECTReg; the new lectno.
        string Enrol(int userno, int cmno = 901, int ptype = 0)
        {
            // LECTReg puts the new payno in obj, and the lect row is then found through that
            // payno.
            var payno = (long)O("LECTReg", "ptype", ptype, "payamt", 45000, "pplog.cmno", cmno, "pplog.userno", userno);
            // Returned as a string because callers post it back as a form value and compare it
            // with JSON lectno strings.
            return Q("SELECT lectno FROM lect WHERE payno = @0", payno).ToString();
        }

        [Fact]
        public void LECTRegEnrolsAndRefusesAnEnrolledOrCompletedLearner()
        {
            var u = NewLearner();
            // The full form also names the branch, the session and the bank, and the assertions
            // below check each of them.
            var res = P("LECTReg", "ptype", 0, "payamt", 45000, "pplog.cmno", 901, "pplog.userno", u, "pplog.asno", 1, "pplog.cmisno", 9011, "pplog.rbankname", "KB");
            Assert.Equal(1000, (int)res["code"]);
            var payno = (long)res["obj"];
            // CONCAT_WS joins several columns with '|', so one scalar checks them all. A fresh
            // enrolment starts at status 1.
            Assert.Equal("901|9011|1", Q("SELECT CONCAT_WS('|', cmno, cmisno, status) FROM lect WHERE payno = @0 AND userno = @1", payno, u));
            // The form never posts 50000, so orgamt comes from the server side, while payamt keeps
            // the posted 45000 and rbank keeps "KB".
            Assert.Equal("50000|45000|KB", Q("SELECT CONCAT_WS('|', orgamt, payamt, rbank) FROM payitem WHERE payno = @0", payno));
            Assert.Equal("본사", Q("SELECT p.asname FROM pplog p JOIN pay y ON y.pplno = p.pplno WHERE y.payno = @0", payno));
            Assert.Equal(1, Q("SELECT asno FROM users WHERE userno = @0", u));

            // SavePay
            var lectno = Enrol(u, 902, 1);
            // The ptype of 1 passed through Enrol reaches pay.ptype.
            Assert.Equal(1, Q("SELECT y.ptype FROM pay y JOIN lect l ON l.payno = y.payno WHERE l.lectno = @0", lectno));
            // While the 902 enrolment is active, a second LECTReg is refused with -4 in obj.
            Assert.Equal(-4, (int)O("LECTReg", "ptype", 0, "payamt", 0, "pplog.cmno", 902, "pplog.userno", u));
            // Marking the enrolment complete with "abs" changes the next refusal from -4 to -5.
            P("LectComplete", "type", "abs", "lectnos", lectno);
            Assert.Equal(-5, (int)O("LECTReg", "ptype", 0, "payamt", 0, "pplog.cmno", 902, "pplog.userno", u));
            // Neither refused call added a lect row.
            Assert.Equal(1L, Q("SELECT COUNT(*) FROM lect WHERE userno = @0 AND cmno = 902", u));
        }

        [Fact]
        public void LectBatchEnrolsEachNewRowOnce()
        {
            int a = NewLearner(), b = NewLearner();
            // Rows are split by ';' and their fields by ':', starting with userno and cmno. The
            // third row repeats a's 901 row.
            var datas = a + ":901:KB:111:kim:담당:0;" + b + ":902:::::0;" + a + ":901:::::0";
            // obj counts the rows enrolled: 2 of the 3, because the repeat is skipped.
            Assert.Equal(2, (int)O("LectBatch", "datas", datas));
            // The sixth field of a row is stored as pay.person.
            Assert.Equal("담당", Q("SELECT y.person FROM pay y JOIN lect l ON l.payno = y.payno WHERE l.userno = @0", a));
            var res = P("LectBatch", "datas", datas);
            // Posting the same data again enrols nothing, so the reply is code 9995 with a count
            // of 0.
            Assert.Equal("9995|0", res["code"] + "|" + res["obj"]);
        }

        [Fact]
        public void LectStatusAndLectStatus3ChangeUnpaidEnrolments()
        {
            var l = Enrol(NewLearner());
            // With pstatus 1, both actions refuse with -1 and the status stays 1.
            Assert.Equal(-1, C("LectStatus", "lectno", l, "status", 3, "pstatus", 1));
            Assert.Equal(-1, C("LectStatus3", "lectno", l, "status", 3, "pstatus", 1));
            Assert.Equal(1, Q("SELECT status FROM lect WHERE lectno = @0", l));
            // With pstatus 2, the change is accepted.
            Assert.Equal(1000, C("LectStatus", "lectno", l, "status", 3, "pstatus", 2));
            Assert.Equal(3, Q("SELECT status FROM lect WHERE lectno = @0", l));
            Assert.Equal(1000, C("LectStatus3", "lectno", l, "status", 5, "pstatus", 2));
            // LectStatus3 also carries the status to the payitem row that lect.pino points at,
            // giving "5|5".
            Assert.Equal("5|5", Q("SELECT CONCAT_WS('|', l.status, pi.status) FROM lect l JOIN payitem pi ON pi.pino = l.pino WHERE l.lectno = @0", l));
        }

        [Fact]
        public void LectStatus2ApprovesAndMails()
        {
            // A fresh address lets the assertion pick this test's mail out of files left by
            // earlier runs.
            var email = "i9" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            string a = Enrol(NewLearner()), b = Enrol(NewLearner());
            // emailinfos holds comma-separated name:address pairs, and the second pair has an
            // empty address. obj counts the 2 enrolments moved to status 4.
            Assert.Equal(2, (int)O("LectStatus2", "lectnos", a + ", " + b, "status", 4, "cname", "안전교육", "emailinfos", "가나:" + email + ",다라:"));
            Assert.Equal(2L, Q("SELECT COUNT(*) FROM lect WHERE lectno IN (@0, @1) AND status = 4", a, b));
            var dir = Path.Combine(Site.Run, "mail/admin");
            // Single fails if no .eml file, or more than one, is addressed to this learner. The
            // file must carry the given log header.
            Assert.Contains("X-Log-Key: T:2", Directory.GetFiles(dir, "*.eml").Select(File.ReadAllText).Single(t => t.Contains("To: " + email)));
        }

        [Fact]
        public void LectDateCourseTimeAndScheduleChanges()
        {
            var l = Enrol(NewLearner());
            // With rstatus 1 the date change is refused, and with rstatus 0 it is accepted.
            Assert.Equal(-1, C("LectSEDateChange", "lectno", l, "sdate", "2026-01-05", "edate", "2026-02-05", "pstatus", 1, "rstatus", 1));
            Assert.Equal(1000, C("LectSEDateChange", "lectno", l, "sdate", "2026-01-05", "edate", "2026-02-05", "pstatus", 1, "rstatus", 0));
            Assert.Equal(1000, C("LectChange", "lectno", l, "cmno", 902));
            Assert.Equal(1000, C("LectTimeChange", "lectno", l, "completetime", "2026-03-01 10:00", "cshape", 1));
            Assert.Equal(1000, C("LectScdChange", "lectno", l, "cmisno", 9011));
            // The four changes add up on one row. sdate is stored at midnight and edate at
            // 23:59:59.
            Assert.Equal("2026-01-05 00:00:00|2026-02-05 23:59:59|902|2026-03-01 10:00:00|9011",
                Q("SELECT CONCAT_WS('|', sdate, edate, cmno, completetime, cmisno) FROM lect WHERE lectno = @0", l));
        }

        [Fact]
        public void SCDLectSaveAddsAndRewritesNoticeSchedules()
        {
            const string row = "SELECT CONCAT_WS('|', dday, dtime, istalk, isemail, isuse, issms) FROM scdlect WHERE scdno = @0";
            // The sd fields are scdno:dday:dtime:istalk:isemail:isuse:issms. A scdno of 0 adds a
            // new row.
            Assert.Equal(1000, C("SCDLectSave", "sd", "0:3:9:1:1:1:0"));
            // MAX(scdno) picks the row just added, assuming nothing else inserts at the same
            // moment.
            var scdno = Q("SELECT MAX(scdno) FROM scdlect");
            Assert.Equal("3|9|1|1|1|0", Q(row, scdno));
            // An existing scdno rewrites that row, and the negative dday is stored as sent.
            Assert.Equal(1000, C("SCDLectSave", "sd", scdno + ":-1:18:0:0:1:1"));
            Assert.Equal("-1|18|0|0|1|1", Q(row, scdno));
        }

        [Fact]
        public void GetCmiForMixEduListsOfflineSessionsAndSchedules()
        {
            var o = O("GetCmiForMixEdu", "cmno", 901);
            // Course 901's offline sessions come back in order under "cmi", and its schedules come
            // back under "cmis".
            Assert.Equal(new long[] { 9011, 9012 }, o["cmi"].Select(t => (long)t["cmino"]));
            Assert.Equal(9011L, (long)o["cmis"][0]["cmisno"]);
        }

        [Fact]
        public void LectCompleteEachTypeAndLectCompleteCancel()
        {
            var l = Enrol(NewLearner());
            // The lambda re-reads iscomplete on every call, so each assertion sees the current
            // value.
            Func<object> done = () => Q("SELECT iscomplete FROM lect WHERE lectno = @0", l);
            // Type "" completes nothing and only reports the state under "complete".
            Assert.Equal(0, (int)O("LectComplete", "type", "", "lectnos", l)["complete"]);
            // Type "all" completes the enrolment, with 2 in obj, and logs a lectinning row with
            // istatus 2 and a fixed reason.
            Assert.Equal(2, (int)O("LectComplete", "type", "all", "lectnos", l));
            Assert.Equal("관리자 일괄승인", Q("SELECT MAX(statusreason) FROM lectinning WHERE lectno = @0 AND istatus = 2", l));
            Assert.Equal(1, (int)O("LectComplete", "type", "", "lectnos", l)["complete"]);
            Assert.Equal(1, (int)O("LectCompleteCancel", "type", "", "lectnos", l)["cancel"]);
            Assert.Equal(0, done());
            // Type "batch" works by course through cmnos, so it completes every 901 enrolment,
            // including this one.
            P("LectComplete", "type", "batch", "cmnos", 901);
            Assert.Equal(1, done());
            P("LectCompleteCancel", "type", "", "lectnos", l);
            Assert.Equal(1, (int)O("LectComplete", "type", "abs", "lectnos", l));
            // For "abs", the reply's code and obj are both 1.
            Assert.Equal(1, C("LectComplete", "type", "abs", "lectnos", l));
        }

        [Fact]
        public void CompletionRecordAndTypesAreReadAndUpdated()
        {
            var u = NewLearner();
            var l = Enrol(u);
            var pplno = Q("SELECT y.pplno FROM pay y JOIN lect l ON l.payno = y.payno WHERE l.lectno = @0", l);
            // An empty typejobitem is stored as "0".
            Assert.Equal(1000, C("PPlogTypeChange", "pplno", pplno, "typeman", 2, "typejob", 902, "typeedu", 12, "typegrade", 901, "typejobitem", ""));
            Assert.Equal("0", Q("SELECT typejobitem FROM pplog WHERE pplno = @0", pplno));
            var c = O("Completion", "lectno", l);
            // Completion resolves each type code to its display name.
            Assert.Equal("교원|사무직|대졸|초급", string.Join("|", c["typemanName"], c["typejobName"], c["typeeduName"], c["typegradeName"]));

            // For example, u = 123 gives the mobile "01000000123". userpno is posted with its
            // hyphen.
            Assert.Equal(1000, C("CompletionUpdate", "lectno", l, "userno", u, "userpno", "010203-3234567", "mobile", "010" + (u % 100000000).ToString("D8"),
                "sdate", "2026-01-02", "edate", "2026-01-30", "typeman", 1, "typejob", 902, "typeedu", 11, "typegrade", 901, "studyplace", 903));
            c = O("Completion", "lectno", l);
            // The birthday 2001-02-03 is derived from userpno's first six digits and the digit
            // after the hyphen. userpno comes back without the hyphen.
            Assert.Equal("2001-02-03|0102033234567|일반|고졸|본사 교육장", string.Join("|", c["birthday"], c["userpno"], c["typemanName"], c["typeeduName"], c["studyplaceName"]));
            Assert.Equal("2026-01-02 00:00:00|2026-01-30 23:59:59", Q("SELECT CONCAT_WS('|', sdate, edate) FROM lect WHERE lectno = @0", l));
        }

        [Fact]
        public void DocumnetsPastIsReadAndUpdated()
        {
            // Ticks modulo 1000 vary kind between runs, so a stale value cannot pass the check.
            var kind = "수료증" + DateTime.Now.Ticks % 1000;
            Assert.Equal(1000, C("DocumnetsPastUpdate", "no", 901, "kind", kind));   // no personal number
            Assert.Equal(1000, C("DocumnetsPastUpdate", "no", 901, "userpno", "800101-1234567", "cg", "S02", "cgname", "심화", "kind", kind,
                "ssdate", "2015-04-01", "sedate", "2015-04-30"));
            var d = O("DocumnetsPast", "no", 901);
            // The dates are read back as the string fields ssdatestring and sedatestring.
            Assert.Equal("8001011234567|S02|" + kind + "|2015-04-01|2015-04-30", string.Join("|", d["userpno"], d["cg"], d["kind"], d["ssdatestring"], d["sedatestring"]));
        }

        [Fact]
        public void AttOffEntersAndLeavesAndAttABSRecordsAnAbsence()
        {
            var l = Enrol(NewLearner());
            // IS NULL yields 1 or 0. CONCAT_WS drops a NULL statusreason, which is why some
            // expected values have only three fields.
            const string row = "SELECT CONCAT_WS('|', istatus, attin IS NULL, attout IS NULL, statusreason) FROM lectinning WHERE lectno = @0 AND cmino = @1";
            // A leave before any entry is refused with -2.
            Assert.Equal(-2, (int)O("AttOff", "cmino", 9011, "isEnter", false, "lectno", l));
            Assert.Null(Q(row, l, 9011));   // the refused leave writes no row
            Assert.Equal(1000, C("AttOff", "cmino", 9011, "isEnter", true, "lectno", l));
            // After entry, istatus is 1, attin is set and attout is still empty.
            Assert.Equal("1|0|1", Q(row, l, 9011));
            Assert.Equal(1000, C("AttOff", "cmino", 9011, "isEnter", false, "lectno", l));
            Assert.Equal("2|0|0", Q(row, l, 9011));
            // Session 9021 belongs to course 902, so an entry by this 901 learner is refused with
            // -1.
            Assert.Equal(-1, (int)O("AttOff", "cmino", 9021, "isEnter", true, "lectno", l));

            Assert.Equal(1, (int)O("AttABS", "lectno", l, "cmino", 9012, "reason", "병가"));
            // An absence sets istatus 0, leaves both times empty and keeps the reason.
            Assert.Equal("0|1|1|병가", Q(row, l, 9012));
            // For another course's session, AttABS returns 0 and records nothing.
            Assert.Equal(0, (int)O("AttABS", "lectno", l, "cmino", 9021, "reason", "x"));

            var o = O("CMInningGetForOff", "cmino", 9011);
            Assert.Equal(9011L, (long)o["ci"]["cmino"]);
            // CMInningGetForOff lists this learner under "li" with the istatus 2 left by the
            // leave.
            Assert.Equal(2, (int)o["li"].Single(t => (string)t["lectno"] == l)["istatus"]);
        }

        [Fact]
        public void OffAttSaveMarksTheSessionAndKeepsItsFiles()
        {
            string a = Enrol(NewLearner()), b = Enrol(NewLearner());
            var name = "att" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt";
            // Each lis row is lectno:istatus. b's status is empty, so b gets no lectinning row.
            var form = new MultipartFormDataContent { { new StringContent("9012"), "cmino" }, { new StringContent(a + ":2;" + b + ":"), "lis" } };
            form.Add(new ByteArrayContent(new byte[] { 65, 66 }), "file", name);
            form.Add(new ByteArrayContent(new byte[] { 67 }), "file2", "off.pdf");
            Assert.Equal(1000, (int)admin.Json("/ACommon/OffAttSave", form)["code"]);
            // The "file" part is linked through cminning.fgno, and the "file2" part through
            // fgnooff.
            Assert.Equal(name, Q("SELECT f.orgname FROM cminning c JOIN file f ON f.fgno = c.fgno WHERE c.cmino = 9012"));
            Assert.Equal("off.pdf", Q("SELECT f.orgname FROM cminning c JOIN file f ON f.fgno = c.fgnooff WHERE c.cmino = 9012"));
            Func<string, object> mark = l => Q("SELECT IFNULL(istatus, 'n') FROM lectinning WHERE cmino = 9012 AND lectno = @0", l);
            Assert.Equal("2|n", mark(a) + "|" + mark(b));
        }

        [Fact]
        public void OffAttScdSaveMarksAndSetsTheAttribute()
        {
            string a = Enrol(NewLearner()), b = Enrol(NewLearner());
            Func<string, object> row = l => Q("SELECT CONCAT(IFNULL(istatus, 'n'), '|', IFNULL(attr, 'n')) FROM lectinning WHERE cmino = 9011 AND lectno = @0", l);
            // userinfos holds comma-separated cmino:lectno pairs, and both learners are marked 2.
            Assert.Equal(1000, C("offattscdsave", "istatus", 2, "userinfos", "9011:" + a + ",9011:" + b));
            Assert.Equal("2|n", row(b));
            // With istatus -1, attr decides the row, as the assertions show: 1 leaves istatus
            // empty, 0 sets it to 0, and 2 sets it to 2.
            P("offattscdsave", "istatus", -1, "userinfos", "9011:" + a, "attr", 1);
            P("offattscdsave", "istatus", -1, "userinfos", "9011:" + b, "attr", 0);
            Assert.Equal("n|1", row(a));
            Assert.Equal("0|0", row(b));
            P("offattscdsave", "istatus", -1, "userinfos", "9011:" + a, "attr", 2);
            Assert.Equal("2|2", row(a));
            // An attr of 7 changes nothing, and obj is 0.
            Assert.Equal(0, (int)O("offattscdsave", "istatus", -1, "userinfos", "9011:" + a, "attr", 7));
            // Empty userinfos is refused with -1.
            Assert.Equal(-1, (int)O("offattscdsave", "istatus", 1, "userinfos", ""));
        }
    }
}
