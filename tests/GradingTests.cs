/*
 * Covers the admin grading actions (exam answers, assignment submissions, discussions and file
 * removal) and the certification exam actions, posting to /ACommon through an admin Site. Form
 * fills in the seed course, test, assignment, extype and user, so each call only names what it
 * changes. Results are checked both in the reply's code or obj and directly in the database
 * through Sd, Ex and N. Exam tests first create their own exam with NewExam, so they do not share
 * state with the seeded rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Admin grading (on the seed of issue 10: lectno 10001..10004) and certification exams.</summary>
    public class GradingTests
    {
        readonly Site s = new Site(Site.Admin);

        public GradingTests() { s.Login("admin", "Admin!2345"); }

        // a job's form; unless named: course, test, assignment 10001, extype 1, userno 10001
        static Dictionary<string, string> Form(object[] kv)
        {
            // These are the defaults every post carries, and a later pair with the same name
            // replaces one of them.
            var d = new Dictionary<string, string> { { "cmno", "10001" }, { "exno", "10001" }, { "sdno", "10001" }, { "extype", "1" }, { "userno", "10001" } };
            // Convert.ToString turns a null value into an empty string, so the field is still
            // posted.
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = Convert.ToString(kv[i + 1]);
            return d;
        }

        JObject P(string action, params object[] kv) { return s.Json("/ACommon/" + action, Form(kv)); }

        /// <summary>
        /// Returns the scalar as a long, which is why a single-value GROUP_CONCAT can be compared
        /// with 10002.
        /// </summary>
        static long N(string sql, params object[] a) { return Site.Long(sql, a); }

        // a column of lectno's submission to assignment 10001, of exam exno or of its taker userno
        static string Sd(long lectno, string col) { return Convert.ToString(Site.Scalar("SELECT " + col + " FROM lectsd WHERE sdno = 10001 AND lectno = @0", lectno)); }
        static string Ex(int exno, string col, int userno = 0) { return Convert.ToString(Site.Scalar("SELECT " + col + (userno > 0 ? " FROM examuser WHERE userno = @1 AND" : " FROM exam WHERE") + " exno = @0", exno, userno)); }

        static int Code(JObject r) { return (int)r["code"]; }

        // the form with a file in "fgno"
        JObject Upload(string action, string file, string text, params object[] kv)
        {
            var c = Site.Multipart(Form(kv));
            // Naming a file makes this part a file upload under "fgno", with text as its content.
            c.Add(new StringContent(text), "fgno", file);
            return s.Json("/ACommon/" + action, c);
        }

        int NewExam()
        {
            // estime and eetime are hours added to the dates, so the exam ends at 11:00 on its
            // start day. obj holds the new exno.
            return (int)Upload("ExamSave", "notice.txt", "공고", "intval", 0, "Exam.exname", "<b>정보처리</b>", "Exam.retime", "2025-04-20", "Exam.estime", "2025-05-01",
                "estime", 9, "eetime", 11, "Exam.certdate", "2025-06-01", "Exam.certindate", "2030-05-31")["obj"];
        }

        static long O(JObject r) { return (long)r["obj"]; }

        [Fact]
        public void LectEXesListsTheLearners()
        {
            var all = (JArray)P("LectEXes")["obj"];
            Assert.Equal(new long[] { 10001, 10002, 10003, 10004 }, all.Select(r => (long)r["lectno"]).OrderBy(x => x));
            // The estate filter returns only rows in that state.
            Assert.All((JArray)P("LectEXes", "estate", 3, "isrebate", 0)["obj"], r => Assert.Equal(3, (int)r["estate"]));
        }

        [Fact]
        public void LectAllEXesPages()
        {
            var page = (JArray)P("LectAllEXes", "pagenum", 0, "pagerowcount", 2, "cnamestr", "채점")["obj"];
            // rno numbers the rows within the page, and pagetotalcount gives the total across all
            // pages.
            Assert.Equal(new[] { 1, 2 }, page.Select(r => (int)r["rno"]));
            Assert.True((int)page[0]["pagetotalcount"] >= 4);
            var one = P("LectAllEXes", "pagenum", 1, "pagerowcount", 9, "searchtype", "userid", "searchtext", "grade1")["obj"].Single();
            Assert.Equal("grade1", (string)one["userid"]);
        }

        [Fact]
        public void LectEXGivesTheSheet()
        {
            var o = P("LectEX", "lectno", 10001)["obj"];
            Assert.Equal("grade1", (string)o["lectex"]["userid"]);
            Assert.Equal(new[] { 10001, 10002, 10003 }, o["lectexq"].Select(q => (int)q["eqno"]));
            // The taker's stored answer text is kept as typed.
            Assert.Equal("newyork", (string)o["lectexqs"][1]["atext"]);
            Assert.Equal(new[] { 10001, 10002, 10003, 10004 }, o["qis"].Select(q => (int)q["qino"]));
        }

        [Fact]
        public void LectEXQPointJudgesAndTotals()
        {
            // Each triple is "lectno eqno cpoint", and every call returns 2 in obj.
            foreach (var g in "10001 10001 40,10001 10002 30,10001 10003 20,10004 10001 0,10004 10002 0".Split(',').Select(x => x.Split(' ')))
                Assert.Equal(2, O(P("LectEXQPoint", "lectno", g[0], "eqno", g[1], "cpoint", g[2])));
            const string judged = "SELECT GROUP_CONCAT(IFNULL(iscorrect, '-') ORDER BY eqno) FROM lectexq WHERE lectno = @0";
            Assert.Equal("1,1,-", (string)Site.Scalar(judged, 10001));   // right choice; "newyork" = "New York" (spaces, case); essay unjudged
            Assert.Equal("0,0", (string)Site.Scalar(judged, 10004));
            // The 40, 30 and 20 points add to 90, and estate 3 marks the sheet graded, so 90 * 10
            // + 3 = 903.
            Assert.Equal(903, N("SELECT tpoint * 10 + estate FROM lectex WHERE lectno = 10001"));   // 90 points, graded
            // Giving a point to a question the learner did not answer is refused with 9995.
            Assert.Equal(9995, Code(P("LectEXQPoint", "lectno", 10003, "eqno", 10001, "cpoint", 5)));   // no answer
        }

        [Fact]
        public void ReExamAndReExamLog()
        {
            var logs = N("SELECT COUNT(*) FROM lectexlog WHERE lectno = 10002");
            Assert.Equal(1, O(P("ReExam", "lectno", 10002)));
            // A re-exam clears the answers and resets estate to 0, so the sum is 0. It also logs
            // one lectexlog row.
            Assert.Equal(0, N("SELECT COUNT(*) FROM lectexq WHERE lectno = 10002") + N("SELECT estate FROM lectex WHERE lectno = 10002"));
            Assert.Equal(logs + 1, ((JArray)P("ReExamLog", "lectno", 10002)["obj"]).Count);
            Assert.Equal(9995, Code(P("ReExam", "lectno", 99999)));
        }

        [Fact]
        public void GradeUploadBatchKeepsToTheTestPoints()
        {
            var rows = new[] { new[] { 10003, 10003, 70 }, new[] { 10004, 10004, 150 }, new[] { 10004, 10001, 50 } };   // 150: over; 10004 is not 10001's
            // Only the first row is applied, so obj is 1. The second row's 150 is over the limit,
            // and the third row's user does not own that lecture.
            Assert.Equal(1, O(P("GradeUploadBatch", rows.SelectMany((r, i) => new object[] { $"lectexs[{i}].lectno", r[0], $"lectexs[{i}].userno", r[1], $"lectexs[{i}].tpoint", r[2] }).ToArray())));
            Assert.Equal(70, N("SELECT tpoint FROM lectex WHERE lectno = 10003"));
            Assert.Equal(0, N("SELECT tpoint FROM lectex WHERE lectno = 10004"));
        }

        [Fact]
        public void LectSDsLectAllSDsAndLectSD()
        {
            Assert.Equal(4, ((JArray)P("LectSDs")["obj"]).Count);
            Assert.All((JArray)P("LectSDs", "sdstate", 0)["obj"], r => Assert.Equal(0, (int)r["sdstate"]));
            // sdtype and cname narrow the list to three learners.
            var all = P("LectAllSDs", "pagenum", 1, "pagerowcount", 50, "sdtype", 1, "cname", "채점 과정")["obj"];
            Assert.Equal(new long[] { 10001, 10002, 10003 }, all.Select(r => (long)r["lectno"]).OrderBy(x => x));
            Assert.Equal("grade2", (string)P("LectSD", "lectno", 10002)["obj"]["userid"]);
        }

        [Fact]
        public void LectSDSaveOneOrManyBothRounds()
        {
            Assert.Equal(1, O(Upload("LectSDSave", "answer.txt", "답안", "lectno", 10001, "spoint", 80)));
            // ccount 1 scores the second round into spoint2 and leaves ccount at 2.
            Assert.Equal(1, O(P("LectSDSave", "lectno", 10001, "ccount", 1, "spoint", 85)));
            Assert.Equal("80 85 2", Sd(10001, "CONCAT(spoint, ' ', spoint2, ' ', ccount)"));
            // lectnos scores several submissions at once, and obj counts them.
            Assert.Equal(2, O(P("LectSDSave", "lectnos", "10002,10003", "ccount", 0, "spoint", 70)));
            Assert.Equal(2, O(P("LectSDSave", "lectnos", "10002,10003", "ccount", 1, "spoint", 75)));
            Assert.Equal("75 2 2", Sd(10003, "CONCAT(spoint2, ' ', sdstate, ' ', ccount)"));
            // An enrolment with nothing submitted is refused with 9995.
            Assert.Equal(9995, Code(P("LectSDSave", "lectno", 10004, "spoint", 70)));   // nothing submitted
        }

        [Fact]
        public void LectSDSaveToAdminKeepsTheFile()
        {
            Assert.Equal(1, O(Upload("LectSDSaveToAdmin", "memo.txt", "첨삭", "lectno", 10002, "spoint", 72)));
            // The file is linked through fgnoadmin, and isadminfile becomes T.
            Assert.Equal("72 T memo.txt", Sd(10002, "CONCAT(spoint, ' ', isadminfile, ' ', (SELECT orgname FROM file WHERE fgno = fgnoadmin))"));
        }

        [Fact]
        public void LectSDZipSendsTheFiles()
        {
            Upload("LectSDSave", "a.txt", "zip me", "lectno", 10001, "spoint", 80);
            var url = "/ACommon/LectSDZip?cmno=10001&classno=1&sdno=";
            // The archive holds one entry per submission, named from the userid.
            using (var zip = new ZipFile(new MemoryStream(s.GetBytes(url + 10001))))
                Assert.Equal("zip me", new StreamReader(zip.GetInputStream(zip.GetEntry("grade1_채점일.txt"))).ReadToEnd());
            // Assignment 10002 has no files, so the reply is JSON with code 9995 instead of a zip.
            Assert.Equal(9995, Code(JObject.Parse(s.Get(url + 10002))));   // no files
        }

        [Fact]
        public void LectDiscussesAndLectDiscuss()
        {
            // dcount picks learners by how many posts they made.
            Func<object, string> lects = d => string.Join(",", P("LectDiscusses", "sdno", 10002, "dcount", d)["obj"].Select(r => (long)r["lectno"]).OrderBy(x => x));
            Assert.Equal("10003,10004", lects(0));
            Assert.Equal("10002", lects(1));
            Assert.Equal("10001", lects(3));   // 3: more than two
            var o = P("LectDiscuss", "lectno", 10001, "sdno", 10002)["obj"];
            Assert.Equal("grade1", (string)o["sd"]["userid"]);
            Assert.Equal(new[] { "첫 글", "둘째 글", "셋째 글" }, o["ds"].Select(b => (string)b["bcontent"]));
        }

        [Fact]
        public void DelfileOkDropsTheFiles()
        {
            Upload("LectSDSave", "b.txt", "drop me", "lectno", 10003, "spoint", 60);
            var fgno = Sd(10003, "fgno");
            // Removes the submission's files. obj is 2, and the file row is marked isdel rather
            // than deleted.
            Assert.Equal(2, O(P("delfileOk", "lectno", 10003)));
            Assert.Equal(1, N("SELECT isdel FROM file WHERE fgno = @0", fgno));
            // A second removal finds nothing and returns 9995.
            Assert.Equal(9995, Code(P("delfileOk", "lectno", 10003)));
        }

        [Fact]
        public void ExamSaveAndExamDel()
        {
            var exno = NewExam();
            Assert.Equal("<b>정보처리</b> 2025-05-01 11:00:00 1", Ex(exno, "CONCAT(exname, ' ', eetime, ' ', fgno > 0)"));
            P("ExamSave", "intval", exno, "Exam.exname", "변경", "Exam.retime", "2025-04-21", "Exam.estime", "2025-05-02", "estime", 10, "eetime", 12);
            // An edit replaces the name, and retime is stored at 23:59:59.
            Assert.Equal("변경 2025-04-21 23:59:59", Ex(exno, "CONCAT(exname, ' ', retime)"));
            Assert.Equal(1, O(P("ExamDel", "exno", exno)));
            Assert.Equal(9995, Code(P("ExamDel", "exno", exno)));
            // After deletion, even adding takers is refused.
            Assert.Equal(9995, Code(P("ExamUserSave", "exno", exno)));
        }

        [Fact]
        public void ExamUserSaveOnce()
        {
            var exno = NewExam();
            Assert.Equal(1, O(P("ExamUserSave", "exno", exno)));
            // A new taker gets status 1, pstatus 4 and the exam's certindate.
            Assert.Equal("1 4 2030-05-31 00:00:00", Ex(exno, "CONCAT(status, ' ', pstatus, ' ', certindate)", 10001));
            Assert.Equal(9995, Code(P("ExamUserSave", "exno", exno)));
        }

        [Fact]
        public void ExamUserDelAndEUserGet()
        {
            var exno = NewExam();
            foreach (var u in new[] { 10001, 10002, 3 }) P("ExamUserSave", "exno", exno, "userno", u);
            Assert.Equal(new[] { "grade1", "grade2", "learner" }, P("EUserGet", "exno", exno, "pstatus", 4)["obj"].Select(u => (string)u["userid"]).OrderBy(x => x));
            // Without pstatus, EUserGet replies 9996.
            Assert.Equal(9996, Code(P("EUserGet", "exno", exno)));
            // usernos is split on commas and the spaces are ignored, so two takers are removed.
            Assert.Equal(2, O(P("ExamUserDel", "exno", exno, "usernos", " 10001, 3 ")));
            Assert.Equal(10002, N("SELECT GROUP_CONCAT(userno) FROM examuser WHERE exno = @0", exno));
            Assert.Equal(9995, Code(P("ExamUserDel", "exno", exno, "usernos", "")));
        }

        [Fact]
        public void ExamUserPayOKAndPayCancel()
        {
            var exno = NewExam();
            P("ExamUserSave", "exno", exno);
            // obj is the new payno, which links the taker to the payitem for this exam.
            var payno = O(P("ExamUserPayOK", "exno", exno, "ptype", 2, "payoktime", "2025-04-10 10:00"));
            Assert.Equal("1 " + payno, Ex(exno, "CONCAT(pstatus, ' ', payno)", 10001));
            Assert.Equal(exno, N("SELECT itemno FROM payitem WHERE payno = @0", payno));
            Assert.Equal(9995, Code(P("ExamUserPayOK", "exno", exno, "ptype", 2, "payoktime", "2025-04-10")));   // paid already
            Assert.Equal(3, O(P("ExamUserPayCancel", "exno", exno)));
            // Cancelling sets the pay to 9 and returns the taker to pstatus 4, with 3 in obj.
            Assert.Equal("9 4", N("SELECT pstatus FROM pay WHERE payno = @0", payno) + " " + Ex(exno, "pstatus", 10001));
            Assert.Equal(9995, Code(P("ExamUserPayCancel", "exno", exno)));
        }

        [Fact]
        public void ExamUserChangeAndRenews()
        {
            var exno = NewExam();
            P("ExamUserSave", "exno", exno);
            // Each change updates the dates and logs a renewal with its reason. The log is listed
            // newest first.
            Assert.Equal(2, O(P("ExamUserChange", "exno", exno, "certdate", "2030-06-01", "certindate", "2035-05-31", "renewreason", "1차")));
            P("ExamUserChange", "exno", exno, "certdate", "2035-06-01", "certindate", "2040-05-31", "renewreason", "2차");
            Assert.Equal("2040-05-31 00:00:00", Ex(exno, "CONCAT(certindate)", 10001));
            Assert.Equal(new[] { "2차", "1차" }, P("ExamUserRenews", "exno", exno)["obj"].Select(r => (string)r["renewreason"]));
        }

        [Fact]
        public void ExamUserBatchScores()
        {
            var exno = NewExam();
            foreach (var u in new[] { 10001, 10002 }) P("ExamUserSave", "exno", exno, "userno", u);
            // Each ';' row is :userno:score1:score2:score3:ispass. For example, (80 + 70 + 91) / 3
            // = 80.3, while the second taker's empty scores count as 0, giving (0 + 0 + 50) / 3 =
            // 16.7.
            Assert.Equal(2, O(P("ExamUserBatch", "intval", exno, "datas", ":10001:80:70:91:1;:10002:::50:0")));
            Assert.Equal("80.3 1", Ex(exno, "CONCAT(avrg, ' ', ispass)", 10001));
            Assert.Equal("0 16.7 0", Ex(exno, "CONCAT(epoint1, ' ', avrg, ' ', ispass)", 10002));
            // The GET throws and the first taker's scores stay the same.
            Assert.ThrowsAny<Exception>(() => s.Get("/ACommon/ExamUserBatch?intval=" + exno + "&datas=:10001:0:0:0:0"));   // a GET changes nothing
            Assert.Equal("80.3 1", Ex(exno, "CONCAT(avrg, ' ', ispass)", 10001));
        }

        [Fact]
        public void ExamOpenAndLogSetExam()
        {
            var exno = NewExam();
            Assert.Equal(1, O(P("ExamOpen", "intval", exno, "isresultopen", 1)));
            Assert.Equal("1", Ex(exno, "isresultopen"));
            Assert.Equal(1, O(P("LogSetExam", "exno", exno)));
            // Each LogSetExam adds an actlog row of type 80 for the taker, with the exam number in
            // logdata.
            Assert.Equal(1, N("SELECT COUNT(*) FROM actlog WHERE logtype = 80 AND userno = 10001 AND logdata = @0", "시험번호: " + exno));
        }
    }
}
