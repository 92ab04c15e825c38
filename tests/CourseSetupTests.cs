/*
 * Exercises the admin course-setup actions for seed course 8001 with a logged-in Site per test
 * instance, then asserts on the rows left in the database. Post builds a multipart form in which
 * '.x' keys become Model.x for the action, '@f' keys attach a small file and other keys are sent
 * as they are. Ok requires code 1000 and returns obj, Is compares that value, No expects 9995, and
 * Has matches a CONCAT_WS of chosen columns against an expected string. Inning, Schedule, Question
 * and Exam create fixtures through the same actions and read back the newest id with MAX, while
 * Enrol inserts lect rows directly for user 3.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    // Admin: sessions, schedules, tests, assignments, surveys, questions (seed course 8001).
    public class CourseSetupTests
    {
        const int Cm = 8001;
        readonly Site admin = new Site(Site.Admin);
        readonly string tag = DateTime.Now.Ticks.ToString();

        /// <summary>
        /// xUnit builds a new instance for each test, so every test logs in afresh and gets its own
        /// tag.
        /// </summary>
        public CourseSetupTests() { admin.Login("admin", "Admin!2345"); }

        // A multipart form: ".x" is the model's member x (CMEXSave: CMEX.x), "@f" a file in field f.
        JObject Post(string action, params object[] kv)
        {
            // Keys and values are read in pairs. For '@' keys the value is ignored, and two zero
            // bytes named a.txt are sent under the field name that follows '@'.
            var body = new MultipartFormDataContent();
            for (int i = 0; i < kv.Length; i += 2)
            {
                // '.' keys get the action name minus "Save" as prefix: '.cmno' on CMEXSave becomes
                // CMEX.cmno, and on QuestionSave it becomes Question.cmno.
                var k = (string)kv[i];
                if (k[0] == '@') body.Add(new ByteArrayContent(new byte[2]), k.Substring(1), "a.txt");
                else body.Add(new StringContent(Convert.ToString(kv[i + 1])), k[0] == '.' ? action.Replace("Save", "") + k : k);
            }
            return admin.Json("/ACommon/" + action, body);
        }

        /// <summary>
        /// A NULL result, such as MAX over no rows, reads as 0; the tests treat 0 as "none yet".
        /// </summary>
        static long N(string sql, params object[] a) { var v = Site.Scalar(sql, a); return v is DBNull ? 0 : Convert.ToInt64(v); }
        /// <summary>
        /// Fails the test unless code is 1000, then returns obj as a long.
        /// </summary>
        static long Obj(JObject j) { Assert.Equal(1000, (int)j["code"]); return (long)j["obj"]; }
        long Ok(string action, params object[] kv) { return Obj(Post(action, kv)); }
        void Is(long n, string action, params object[] kv) { Assert.Equal(n, Ok(action, kv)); }
        // The row tableKey = v has these columns (joined by spaces, "" for NULL).
        static void Has(string row, string cols, string tableKey, object v) { Assert.Equal(row, Convert.ToString(Site.Scalar("SELECT CONCAT_WS(' ', " + cols + ") FROM " + tableKey + " = @0", v))); }
        void No(string action, params object[] kv) { Assert.Equal(9995, (int)Post(action, kv)["code"]); }

        long Inning(string title, params object[] kv)
        {
            Is(1, "CMInningSave", kv.Concat(new object[] { "cmno", Cm, "ititle", title }).ToArray());
            // The highest cmino with this title is taken as the session just added.
            return N("SELECT MAX(cmino) FROM cminning WHERE ititle = @0", title);
        }

        long Schedule(long cmino, string day)
        {
            // A schedule runs from 09:00 to 18:00 on the given day; its id is read back as the
            // session's highest cmisno.
            Is(1, "CMInningScdSave", "cmino", cmino, "estart2", day + " 09:00", "eend2", day + " 18:00");
            return N("SELECT MAX(cmisno) FROM cminningscd WHERE cmino = @0", cmino);
        }
        static long Enrol(long cmisno)
        {
            // Written straight into lect to give a schedule an enrolment whose cmisno and edate
            // the tests then watch.
            Site.Scalar("INSERT INTO lect (userno, cmno, cmisno) VALUES (3, @0, @1)", Cm, cmisno);
            return N("SELECT MAX(lectno) FROM lect WHERE cmisno = @0", cmisno);
        }
        long Question(string text) { return Ok("QuestionSave", ".cmno", Cm, ".qtext", text, ".atype", 2); }

        /// <summary>
        /// savedata2 is a ';'-list of eqno:seq:qno:points entries, with eqno 0 for a new link.
        /// stringval18 to 20 give the start day, hour and minute, and stringval21 to 23 the end
        /// day, hour and minute.
        /// </summary>
        long Exam(int extype, string savedata2)
        {
            return Ok("CMEXSave", ".cmno", Cm, ".extype", extype, "savedata2", savedata2, "stringval18", "2027-05-01", "stringval19", 9, "stringval20", 0,
                "stringval21", "2027-05-31", "stringval22", 18, "stringval23", 0);
        }

        [Fact]
        public void SessionSaveWithFileGetEditAndDelete()
        {
            // A taste session. The next save with cmino edits it and attaches the @filetf part as
            // a file group whose tablename is cminning.
            var a = Inning("A" + tag, "istaste", 1);
            Is(1, "CMInningSave", "@filetf", 0, "cmino", a, "cmno", Cm, "ititle", "A2" + tag, "istaste", 1);
            var fg = N("SELECT fgnotf FROM cminning WHERE cmino = @0", a);
            Has("cminning", "tablename", "filegroup WHERE fgno", fg);
            var got = Post("CMInningGet", "cmino", a)["obj"];
            Assert.Equal("A2" + tag + " " + fg, got["ititle"] + " " + got["fgnotf"]);

            var b = Inning("B" + tag, "istaste", 1);
            // Saving B with istaste 1 cleared the flag on A.
            Has("0", "istaste", "cminning WHERE cmino", a);
            // With im 0, B is removed outright, so Has gets "".
            Is(1, "CMInningDel", "im", 0, "cmino", b);
            Has("", "cmino", "cminning WHERE cmino", b);
        }

        [Fact]
        public void SchedulesSaveGetAndCarryTheirEnrolments()
        {
            var i = Inning("S" + tag, "isscd", 1);
            long s1 = Schedule(i, "2027-03-02"), s2 = Schedule(i, "2027-03-09");
            long l1 = Enrol(s1), l2 = Enrol(s2);
            // Moving s1 to new times also moves its enrolment's edate to the new end.
            Is(1, "CMInningScdSave", "cmino", i, "cmisno", s1, "estart2", "2027-03-03 10:00", "eend2", "2027-03-04 17:00");
            Has("2027-03-04 17:00:00", "edate", "lect WHERE lectno", l1);
            var got = Post("CMInningScdGet", "cmino", i, "cmisno", s1)["obj"];
            Assert.Equal("2027-03-03 10:00 2027-03-04 17:00", got["estart2"] + " " + got["eend2"]);

            // With im 1 the delete returns 2 and clears l1's cmisno. With im 0 on s2 it returns 1,
            // and l2 still points at s2.
            Is(2, "CMInningScdDel", "im", 1, "cmisno", s1);
            Has("", "cmisno", "lect WHERE lectno", l1);
            Is(1, "CMInningScdDel", "im", 0, "cmisno", s2);
            Has(s2.ToString(), "cmisno", "lect WHERE lectno", l2);
        }

        [Fact]
        public void EvaluationSaveAndInningsLosingTheirSchedules()
        {
            var i = Inning("D" + tag, "isscd", 1);
            Schedule(i, "2027-04-01");
            // With no enrolments, im 0 returns 1. With an enrolled schedule, im 1 returns 2 and
            // the enrolment loses its cmisno.
            Is(1, "CMInningByScdDel", "im", 0, "cmino", i);
            var l = Enrol(Schedule(i, "2027-04-02"));
            Is(2, "CMInningByScdDel", "im", 1, "cmino", i);
            Has("", "cmisno", "lect WHERE lectno", l);

            // The weights 40 + 30 + 10 + 20 sum to 100, and the pass mark is 60.
            Assert.True(Ok("CMEVSave", "cmno", Cm, "rprogress", 40, "rexam", 30, "rsd", 10, "rattend", 20, "passpoint", 60) > 0);
            Has("40 30 10 20 60", "rprogress, rexam, rsd, rattend, passpoint", "cmev WHERE cmno", Cm);
            Schedule(i, "2027-04-03");
            // Resaving the session with scdtype 1 removes its schedules and sets the course's
            // rattend weight to 0.
            Is(1, "CMInningSave", "cmino", i, "cmno", Cm, "ititle", "D" + tag, "isscd", 1, "scdtype", 1);
            Has("", "cmisno", "cminningscd WHERE cmino", i);
            Has("0", "rattend", "cmev WHERE cmno", Cm);

            l = Enrol(Schedule(i, "2027-04-04"));
            // Deleting a session that still has a schedule and an enrolment returns 3 and clears
            // the enrolment's cmisno.
            Is(3, "CMInningDel", "im", 1, "cmino", i);
            Has("", "cmisno", "lect WHERE lectno", l);
        }

        [Fact]
        public void ContentFindPagesTheContentsInUse()
        {
            // ContentFind matches part of a content name and pages the result. Page 1 holds the
            // first match and page 2 is empty.
            var found = Post("ContentFind", "cmno", Cm, "ctname", "운영 콘텐", "pno", 1)["obj"][0];
            Has(found["ccode"] + " I8CT01", "ccode, 'I8CT01'", "ct WHERE ctno", (int)found["ctno"]);
            Assert.Empty((JArray)Post("ContentFind", "cmno", Cm, "ctname", "운영 콘텐", "pno", 2)["obj"]);
        }

        [Fact]
        public void ExamSaveKeepsItsQuestionsAndLayersAndDeletes()
        {
            long q1 = Question("Q1" + tag), q2 = Question("Q2" + tag), q3 = Question("Q3" + tag);
            // Two questions worth 10 and 20 give tpoint 30 and qcount 2.
            var ex = Exam(2, "0:1:" + q1 + ":10;0:2:" + q2 + ":20");
            Has("30 2 2027-05-01 09:00:00", "tpoint, qcount, testsdate", "cmex WHERE exno", ex);
            var eq2 = N("SELECT eqno FROM cmexq WHERE exno = @0 AND qno = @1", ex, q2);
            // eq2 is kept by its eqno and rescored to 30, q3 is added, and q1 is left out. The
            // query expects eq2 under its own id, a new row for q3 and no q1 link.
            Is(ex, "CMEXSave", ".exno", ex, ".cmno", Cm, ".extype", 2, "savedata2", eq2 + ":1:" + q2 + ":30;0:2:" + q3 + ":5");
            Has(eq2 + "/" + q2 + ":30,*/" + q3 + ":5", "GROUP_CONCAT(IF(eqno = " + eq2 + ", eqno, '*'), '/', qno, ':', rpoint ORDER BY qseq)", "cmexq WHERE exno", ex);

            // With eqtype 1 the test draws from layers in savedata, and the last two fields of
            // each entry are the count and the points. So tpoint is 3×5 + 2×10 = 35 and qcount is
            // 3 + 2 = 5.
            var ly = Ok("CMEXSave", ".cmno", Cm, ".extype", 2, ".eqtype", 1, "savedata", "1:0:0:0:0:0:3:5;2:0:0:0:0:0:2:10");
            Has("35 5 2", "tpoint, qcount, (SELECT COUNT(*) FROM cmexlayer l WHERE l.exno = cmex.exno)", "cmex WHERE exno", ly);

            Is(3, "ESTDel", "extype", 2, "no", ex); // the test and its two questions
        }

        [Fact]
        public void OneFinalExamPerCourseAndATakenExamIsLocked()
        {
            // Reuses the course's final test or makes one, so the second extype 1 save always
            // meets an existing one and gets code 1 with obj -1.
            var final = N("SELECT MIN(exno) FROM cmex WHERE cmno = @0 AND extype = 1", Cm);
            if (final == 0) final = Exam(1, "");
            var second = Post("CMEXSave", ".cmno", Cm, ".extype", 1);
            Assert.Equal("1 -1", second["code"] + " " + second["obj"]);

            long q1 = Question("L1" + tag), q2 = Question("L2" + tag);
            var ex = Exam(2, "0:1:" + q1 + ":10");
            // A lectex row marks the test as taken. After that, a save changes only testedate,
            // keeping tpoint 10 and q1, and ESTDel refuses with 9995.
            Site.Scalar("INSERT INTO lectex (lectno, exno) VALUES (0, @0)", ex);
            Is(1, "CMEXSave", ".exno", ex, ".cmno", Cm, ".extype", 2, "savedata2", "0:1:" + q2 + ":50", ".testedate", "2027-06-30 18:00");
            Has("10 2027-06-30 18:00:00 " + q1, "tpoint, testedate, (SELECT GROUP_CONCAT(qno) FROM cmexq q WHERE q.exno = cmex.exno)", "cmex WHERE exno", ex);
            No("ESTDel", "extype", 2, "no", ex);

            // The untaken final test deletes with 1.
            Is(1, "ESTDel", "extype", 1, "no", final);
        }

        [Fact]
        public void AssignmentSaveWithFileAndItsLock()
        {
            // The @file part becomes the assignment's file group, which holds a.txt.
            var sd = Ok("CMSDSave", "@file", 0, ".cmno", Cm, ".sdtype", 11, ".sdtitle", "R" + tag, ".tpoint", 20);
            var fg = N("SELECT fgno FROM cmsd WHERE sdno = @0", sd);
            Has("a.txt", "orgname", "file WHERE fgno", fg);
            Is(1, "CMSDSave", ".sdno", sd, ".fgno", fg, ".sdtype", 21, ".sdtitle", "R2", ".tpoint", 30);
            Has("21 R2 30", "sdtype, sdtitle, tpoint", "cmsd WHERE sdno", sd);

            // Once lectsd links the assignment, a save changes only sdtitle; sdtype, tpoint and
            // fgno stay, and the delete fails.
            Site.Scalar("INSERT INTO lectsd (lectno, sdno) VALUES (0, @0)", sd);
            Is(1, "CMSDSave", ".sdno", sd, ".fgno", fg, ".sdtype", 11, ".sdtitle", "R3", ".tpoint", 50);
            Has("21 R3 30 " + fg, "sdtype, sdtitle, tpoint, fgno", "cmsd WHERE sdno", sd);
            No("ESTDel", "extype", 21, "no", sd);

            var free = Ok("CMSDSave", ".cmno", Cm, ".sdtype", 11, ".sdtitle", "F" + tag);
            // An assignment with no lectsd row deletes with 1.
            Is(1, "ESTDel", "extype", 11, "no", free);
        }

        [Fact]
        public void SurveyFormsAndCourseSurveysWithTheirRules()
        {
            long q1 = Question("V1" + tag), q2 = Question("V2" + tag), q3 = Question("V3" + tag);
            // Form entries are rscqno:order:qno. The resave keeps q2 by its rscqno, adds q3 after
            // it and drops q1.
            var rsc = Ok("RSCSave", ".rscname", "F" + tag, "savedata2", "0:1:" + q1 + ";0:2:" + q2);
            const string form = "rscname, (SELECT GROUP_CONCAT(qno ORDER BY dseq) FROM rscq q WHERE q.rscno = rsc.rscno)";
            var r2 = N("SELECT rscqno FROM rscq WHERE rscno = @0 AND qno = @1", rsc, q2);
            Assert.True(Ok("RSCSave", ".rscno", rsc, ".rscname", "G" + tag, "savedata2", r2 + ":1:" + q2 + ";0:2:" + q3) > 0);
            Has("G" + tag + " " + q2 + "," + q3, form, "rsc WHERE rscno", rsc);
            var bare = Ok("RSCSave", ".rscname", "E" + tag, "savedata2", "");   // a form without questions, renamed
            Assert.True(Ok("RSCSave", ".rscno", bare, ".rscname", "E2" + tag, "savedata2", "") > 0);
            Has("E2" + tag, form, "rsc WHERE rscno", bare);

            var course = N("SELECT MIN(rsno) FROM cmrs WHERE cmno = @0 AND rstype = 2", Cm);
            if (course == 0) course = Ok("CMRSSave", ".cmno", Cm, ".rstype", 2, ".rscno", rsc, ".rscondition", 80);
            // The course already has an rstype 2 survey, so a second one gets 9995.
            No("CMRSSave", ".cmno", Cm, ".rstype", 2, ".rscno", rsc);
            // An rstype 1 survey stores rscondition 80 as 0 and keeps cmino. Another session's
            // survey gets a larger rsno.
            var rs = Ok("CMRSSave", ".cmno", Cm, ".rstype", 1, ".rscno", rsc, ".cmino", 5, ".rscondition", 80);
            Has("5 0", "cmino, rscondition", "cmrs WHERE rsno", rs);
            Assert.True(Ok("CMRSSave", ".cmno", Cm, ".rstype", 1, ".rscno", rsc, ".cmino", 6) > rs);

            Site.Scalar("INSERT INTO lectrs (lectno, rsno) VALUES (0, @0)", rs);
            // With rs taken, the save moves cmino to 7 but keeps rscno unchanged.
            Is(1, "CMRSSave", ".rsno", rs, ".rstype", 1, ".rscno", 999, ".cmino", 7);
            Has(rsc + " 7", "rscno, cmino", "cmrs WHERE rsno", rs);
            // The form used by the taken survey accepts the new name, but its question list stays
            // q2, q3.
            Is(1, "RSCSave", ".rscno", rsc, ".rscname", "H" + tag, "savedata2", "0:1:" + q1);
            Has("H" + tag + " " + q2 + "," + q3, form, "rsc WHERE rscno", rsc);
            // The taken survey can't be deleted, while the untaken course survey can.
            No("ESTDel", "extype", 31, "no", rs);
            Is(1, "ESTDel", "extype", 32, "no", course);
        }

        [Fact]
        public void ClassroomMenuSave()
        {
            // menugrade was not sent and reads 0; bmnos is stored as the text sent.
            Is(1, "CMMenuSave", ".cmno", Cm, ".menuplan", 0, ".menustudy", 1, ".menuexam", 0, ".menuresearch", 1, ".bmnos", "3,5");
            Has("0 1 0 1 0 3,5", "menuplan, menustudy, menuexam, menuresearch, menugrade, bmnos", "cm WHERE cmno", Cm);
            // CONCAT_WS skips NULL but not an empty string, so the result "1" shows that an empty
            // bmnos is stored as NULL.
            Ok("CMMenuSave", ".cmno", Cm, ".menuplan", 1, ".bmnos", "");
            Has("1", "menuplan, bmnos", "cm WHERE cmno", Cm);
        }

        [Fact]
        public void QuestionSaveWithItemsAndFiles()
        {
            // savedata lists item slots 1 to 3, with text in qitextN and chkqiN marking a right
            // answer. @file1 attaches a file to item 1, so rightcount is 1 and only item 1 has a
            // fgno.
            var q = Ok("QuestionSave", "@file1", 0, ".cmno", Cm, ".qtext", "<p>Q" + tag + "</p>", ".atype", 0,
                "savedata", "1,2,3", "qitext1", "A", "qitext2", "B", "qitext3", "C", "chkqi2", 1);
            Has("<p>Q" + tag + "</p> 1", "qtext, rightcount", "question WHERE qno", q);
            const string items = "GROUP_CONCAT(qino, ':', qitext, ':', isright, ':', IFNULL(fgno, 0) ORDER BY qiseq)";
            // Items are expected to hold consecutive qino values starting from the smallest.
            var qa = N("SELECT MIN(qino) FROM questionitem WHERE qno = @0", q);
            var fg = N("SELECT fgno FROM questionitem WHERE qino = @0", qa);
            Has(qa + ":A:0:" + fg + "," + (qa + 1) + ":B:1:0," + (qa + 2) + ":C:0:0", items, "questionitem WHERE qno", q);
            // The edit sends slots 1 and 3 with their qino. Item 1 keeps its file through qifile1,
            // item 3 becomes right, and item 2, being unlisted, is removed.
            Is(q, "QuestionSave", ".qno", q, ".qtext", "Q", ".atype", 0, "savedata", "1,3",
                "qino1", qa, "qifile1", fg, "qitext1", "A2", "qino3", qa + 2, "qitext3", "C2", "chkqi3", 1);
            Has(qa + ":A2:0:" + fg + "," + (qa + 2) + ":C2:1:0", items, "questionitem WHERE qno", q);

            // atype 1 reads qitext2N. The empty second answer leaves no row, and the one kept is
            // marked right.
            var s = Ok("QuestionSave", ".qtext", "S", ".atype", 1, "savedata", "1,2", "qitext21", "ans", "qitext22", "");
            Has("1 ans:1", "rightcount, (SELECT GROUP_CONCAT(qitext, ':', isright) FROM questionitem i WHERE i.qno = question.qno)", "question WHERE qno", s);
        }

        [Fact]
        public void QuestionUseFlagAndDeleteKeepsQuestionsInUse()
        {
            long used = Question("U" + tag), free = Question("F" + tag);
            Exam(2, "0:1:" + used + ":10");
            var nos = used + "," + free;
            var both = "question WHERE qno IN (" + free + ") OR qno";
            // flag 0 clears isuse on both questions; flag 8 sets both, giving a sum of 2.
            Ok("QuestionChangeUYN", "qnos", nos, "flag", 0);
            Has("0", "SUM(isuse)", both, used);
            Ok("QuestionChangeUYN", "qnos", nos, "flag", 8);
            Has("2", "SUM(isuse)", both, used);
            // QuestionDel returns 1 and removes only the free question; the one linked to a test
            // remains.
            Is(1, "QuestionDel", "qnos", nos);
            Has(used + "", "GROUP_CONCAT(qno)", both, used);
        }
    }
}
