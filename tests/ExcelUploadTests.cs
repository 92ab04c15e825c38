/*
 * Builds a minimal one-sheet .xlsx in memory and posts it to /ACommon/UploadExcel together with an
 * uploadjob name and two integers, intval and intval2. Some jobs write rows and reply with code
 * 1000 and a row count. Others only check each row and return one verdict per row in obj[].value,
 * which Values joins with '/'. Each test checks both the reply and the rows written, against seed
 * rows numbered 13xxx.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    // ACommon/UploadExcel, a test per uploadjob; the sheets name the seed's 13xxx rows.
    public class ExcelUploadTests
    {
        /// <summary>
        /// Every test posts as the admin session that the constructor logs in.
        /// </summary>
        readonly Site admin = new Site(Site.Admin);

        public ExcelUploadTests() => admin.Login("admin", "Admin!2345");

        static object Q(string sql, params object[] a) => Site.Scalar(sql, a);
        /// <summary>
        /// Appends ten GUID hex characters to the prefix, so ids, tags and codes differ from run to
        /// run.
        /// </summary>
        static string U(string p) => p + Guid.NewGuid().ToString("N").Substring(0, 10);

        // A one-sheet .xlsx; each row a '|'-separated line of text cells.
        static byte[] Xlsx(string[] rows)
        {
            // These are the Office Open XML namespace roots, and r and m are built from them.
            const string x = "http://schemas.openxmlformats.org/", r = x + "officeDocument/2006/relationships", m = x + "spreadsheetml/2006/main";
            // Each row becomes a <row> element and each non-empty cell an inline-string cell. For
            // example, the third cell of the second row gets the reference "C2". An empty field
            // adds no cell, and ('A' + j) only yields letters for the first 26 columns.
            var sheet = string.Concat(rows.Select((row, i) => "<row>" + string.Concat(row.Split('|').Select((c, j) => c == "" ? "" :
                "<c r=\"" + (char)('A' + j) + (i + 1) + "\" t=\"inlineStr\"><is><t>" + SecurityElement.Escape(c) + "</t></is></c>")) + "</row>"));
            // Disposing the zip stream finishes the archive and closes ms, but ToArray still works
            // on a closed MemoryStream.
            var ms = new MemoryStream();
            using (var zip = new ZipOutputStream(ms))
                foreach (var part in new[] { "xl/workbook.xml|<workbook xmlns=\"" + m + "\" xmlns:r=\"" + r + "\"><sheets><sheet name=\"S\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
                    "xl/_rels/workbook.xml.rels|<Relationships xmlns=\"" + x + "package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + r + "/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
                    "xl/worksheets/sheet1.xml|<worksheet xmlns=\"" + m + "\"><sheetData>" + sheet + "</sheetData></worksheet>" })
                {
                    // Each part is "path|xml". The path ends at the first '|', and the rest is the
                    // part's content.
                    zip.PutNextEntry(new ZipEntry(part.Split('|')[0]));
                    var b = Encoding.UTF8.GetBytes(part.Substring(part.IndexOf('|') + 1));
                    zip.Write(b, 0, b.Length);
                }
            return ms.ToArray();
        }

        // Posts the sheet (none: rows null) as a browser's form.
        JObject Up(string job, int intval, int intval2, params string[] rows)
        {
            // intval and intval2 post as text, and -1 is used where a job needs neither.
            var content = new MultipartFormDataContent { { new StringContent(job), "uploadjob" }, { new StringContent(intval + ""), "intval" }, { new StringContent(intval2 + ""), "intval2" } };
            // When rows is null, no file part is sent, which is the case the first test checks.
            if (rows != null) content.Add(new ByteArrayContent(Xlsx(rows)), "uploadfile", "upload.xlsx");
            return admin.Json("/ACommon/UploadExcel", content);
        }

        /// <summary>
        /// Up("userbatch", null) binds null to rows and so posts no file.
        /// </summary>
        JObject Up(string job, params string[] rows) => Up(job, -1, -1, rows);
        string Msg(string job, params string[] rows) => Msg(Up(job, rows));
        static string Msg(JObject r) => (int)r["code"] + ":" + r["msg"];
        static string Ok(JObject r) => (int)r["code"] + ":" + r["obj"];
        static string Values(JObject r) => string.Join("/", r["obj"].Select(o => (string)o["value"]));
        /// <summary>
        /// Reads the named fields of the first verdict only.
        /// </summary>
        static string Row(JObject r, string keys) => string.Join("|", keys.Split(',').Select(k => (string)r["obj"][0][k]));

        [Fact]
        public void NoFileAndAnUnknownJobGiveTheGenericReply()
        {
            // A missing file and an unknown job get the same code-1 reply.
            Assert.Equal("1:엑셀파일을 확인하세요.", Msg(Up("userbatch", null)));
            Assert.Equal("1:엑셀파일을 확인하세요.", Msg("nosuchbatch", "userid", "learner"));
        }

        const string UserHead = "username|userid|email|mobile|telno|asno2|depart";

        // Two learners made by userbatch.
        string[] NewLearners()
        {
            var ids = new[] { U("i13u"), U("i13u") };
            // Both learners share one mobile number. Only ids and emails are checked for
            // duplicates here.
            Assert.Equal("1000:2", Ok(Up("userbatch", new[] { UserHead }.Concat(ids.Select(id => "신규|" + id + "|" + id + "@example.com|01013001300||1|")).ToArray())));
            return ids;
        }

        string Usr(string row) => Msg("userbatch", UserHead, row);

        [Fact]
        public void UserBatchAddsLearnersWhoLogInWithTheirMobile()
        {
            // e holds "|email|", so it fits between the id and the mobile.
            string a = U("i13u"), b = U("i13u"), e = "|" + a + "@example.com|";
            // b's mobile has ten digits and is still accepted.
            Assert.Equal("1000:2", Ok(Up("userbatch", UserHead, "가|" + a + e + "01012345678|02-123-4567|1|영업", "라마|" + b + "|" + b + "@example.com|0101234567||1|")));
            // The mobile is stored with hyphens, and usertype and status are both 1.
            Assert.Equal("가|010-1234-5678|02-123-4567|1|1|1|영업", Q("SELECT CONCAT_WS('|', username, mobile, telno, asno, usertype, status, depart) FROM users WHERE userid = @0", a));
            // On the front site, the new learner logs in with the mobile digits as the password.
            Assert.Equal(1000, (int)new Site(Site.Front).Login(a, "01012345678")["code"]);
            var c = U("i13u");   // a sheet without the telno column
            Assert.Equal("1000:1", Ok(Up("userbatch", "username|userid|email|mobile|asno2|depart", "다|" + c + "|" + c + "@example.com|01012345679|1|")));
            // A sheet without a telno column stores an empty string, not NULL.
            Assert.Equal("", Q("SELECT telno FROM users WHERE userid = @0", c));

            // Each duplicate is refused with the offending value appended after a <br />.
            Assert.Equal("1:이미 등록된 아이디가 있습니다.<br />" + a, Usr("가|" + a + "|x@example.com|01012345678||1|"));
            Assert.Equal("1:이미 등록된 이메일주소가 있습니다.<br />" + a + "@example.com", Usr("가|x" + a + e + "01012345678||1|"));
            Assert.StartsWith("1:이름/ID/이메일/핸드폰은 필수입력입니다.", Usr("가|x" + a + "||01012345678||1|"));
        }

        /// <summary>
        /// For this job, intval carries the exam number 13001.
        /// </summary>
        string Reg(params string[] rows) => Msg(Up("examuserregbatch", 13001, -1, rows));

        [Fact]
        public void ExamUserRegBatchRegistersLearnersOnce()
        {
            var ids = NewLearners();
            Assert.Equal("1000:2", Ok(Up("examuserregbatch", 13001, -1, "userid", ids[0], ids[1])));
            // Registration sets pstatus 4, a fixed certindate and uno 2 on each examuser row.
            Assert.Equal(2L, Q("SELECT COUNT(*) FROM examuser e JOIN users u USING (userno) WHERE exno = 13001 AND userid IN (@0, @1) AND pstatus = 4 AND certindate = '2026-12-31' AND e.uno = 2", ids[0], ids[1]));

            // Row numbers in these messages are 1-based, counting the data rows below the header.
            Assert.Equal("1:2번째 데이터의 회원이 이미 등록되어 있습니다.", Reg("userid", "i13taker1", ids[1]));
            Assert.Equal("1:1번째 데이터의 대상자가 중복됩니다.", Reg("userid", "i13taker1", "i13taker1"));
            Assert.Equal("1:2번째 데이터의 id가 공란입니다.", Reg("userid|username", "i13taker1|", "|이름"));
            Assert.Equal("1:2번째 데이터의 id가 시스템에 등록된 id가 아닙니다.", Reg("userid", "i13taker1", "admin"));
        }

        [Fact]
        public void ExamUserBatchChecksTheScoreSheet()
        {
            const string head = "userid2|username2|ispass2|epoint21|epoint22|epoint23";
            // examuserbatch only checks rows. The second row's pass field is rejected, and the
            // third row's user is not a taker of exam 13002.
            var r = Up("examuserbatch", 13002, -1, head, "i13taker1|응시자일|합격|90|80|70", "i13taker2|응시자이|보류|50|50|50", "learner|학습자|합격|1|1|1");
            Assert.Equal("정상/합격여부 불량/대상자 아님", Values(r));
            // The first verdict row carries the resolved userno and the parsed pass flag and
            // scores.
            Assert.Equal("13003|1|90|70", Row(r, "userno,ispass,epoint1,epoint3"));
            // A repeated userid flags both of its rows, and an empty score flags its row.
            Assert.Equal("대상자 중복/대상자 중복/점수 불량", Values(Up("examuserbatch", 13002, -1, head, "i13taker1|응시자일|합격|1|1|1", "i13taker1|x|합격|1|1|1", "i13taker2|응시자이|합격|1||1")));
        }

        [Fact]
        public void LectBatchChecksEachEnrolmentRow()
        {
            const string head = "userid|cmno2|pcno2|ptypename|payamt2|payamtcash2|payamtcard2";
            // "10,000" is parsed to 10000, and the first row resolves to ptype 4.
            var r = Up("lectbatch", head, "learner|13002||현금|10,000", "learner|13005||무료|0");
            Assert.Equal("정상/정상", Values(r));
            Assert.Equal("3|13002|4|10000", Row(r, "userno,cmno,ptype,payamt"));

            // A row names either a course (cmno2) or a package (pcno2). The third row repeats the
            // first and is flagged as an upload duplicate.
            r = Up("lectbatch", head, "learner||13003|신용카드|30000", "learner|13004|13003|현금+카드|30000|20000|5000", "learner||13003|신용카드|30000",
                "nobody13|13002||현금|1", "i13enrolled|13002||현금|1", "i13enrolled||13003|현금|1", "learner|||현금|1", "learner|13001||현금|1");
            Assert.Equal("정상/결제금액 불량/업로드 중복/등록된 ID 없음/이미 등록된 수강생 입니다./이미 등록된 수강생입니다./강좌ID, 패키지ID 공란/일반강좌코드 없음", Values(r));
        }

        [Fact]
        public void Ncs4BatchMarksEachUnitRow()
        {
            // intval 13 is sent with the ncs4batch job. The fifth row repeats the first.
            var r = Up("ncs4batch", 13, -1, "dacode|ncscode|ncsname", "13010203|U13101|새단위", "13010203|U13001|기존단위", "1301|U13102|짧은코드",
                "13019999|U13103|없는분류", "13010203|U13101|새단위", "13010203||이름만");
            Assert.Equal("정상/중복/상위분류코드 불량/상위분류코드 없음/업로드 중복/능력단위코드 불량", Values(r));
            Assert.Equal("13004|건축마감", Row(r, "ndno,dname"));
        }

        // From the third row: session, way, title, instructor, content, day, hours/minutes, content code, times, date.
        const string On = "1|온라인|온라인|i13prof|||||||I13-CT1|30|25|10|12|";

        /// <summary>
        /// Two title rows are added in front because the data starts on the third row. intval is
        /// the course, and intval2 is the mode.
        /// </summary>
        string Inn(int cmno, int mode, params string[] rows) => Msg(Up("cminningbatch", cmno, mode, new[] { "회차 일괄등록", "회차|방식" }.Concat(rows).ToArray()));

        [Fact]
        public void CMInningBatchReplacesTheSessionsOfACourse()
        {
            Assert.StartsWith("1000:", Inn(13006, 0, On, "2|오프라인|집합|i13prof|실습|1|9|0|18|0||||||2024-06-01"));
            // ist and iet are stored as HHMM. The online session keeps its content and times, and
            // the offline one keeps only its date and hours.
            Assert.Equal("1:13001:13001:30:25,2:13001:0:0:0:0900:1800:2024-06-01", Q("SELECT GROUP_CONCAT(CONCAT_WS(':', iseq, userno, ctno, sttime, atime, ist, iet, DATE(idate)) ORDER BY iseq) FROM cminning WHERE cmno = 13006"));
            Assert.StartsWith("1:", Inn(13006, 0));   // title rows only: the failed insert keeps the sessions
            Assert.Equal(2L, Q("SELECT COUNT(*) FROM cminning WHERE cmno = 13006"));

            // Courses that already have enrolments or schedules refuse to replace their sessions.
            Assert.StartsWith("1:수강신청인원이 있을 경우 사용이 불가능합니다.", Inn(13008, 0, On));
            Assert.Equal("1:교육일정이 등록되어 있어 회차 일괄등록이 불가합니다.", Inn(13009, 1, On));
            // A sheet that repeats a session number is refused before anything is written.
            Assert.Equal("1:1번째 회차가 중복됩니다.", Inn(13006, 0, On, On));
            Assert.StartsWith("1:1번째 데이터의 강사ID를 확인해주세요.", Inn(13006, 0, On.Replace("i13prof", "learner")));
        }

        [Fact]
        public void QuestionBatchAddsQuestionsWithTheirItems()
        {
            const string head = "cmno2|qtext|atype|qdiffname|ccname1|ccname2|ccname3|ccname4|ccname5|qitext1|qitext2|qitext3|isrights";
            var tag = U("Q");
            // An objective question lists items qitext1..3 and marks the right one with isrights.
            // A subjective one stores its answer as a single right item.
            Assert.Equal("1000:2", Ok(Up("questionbatch", head, "13001|객관식 " + tag + "|0|상|건축일반|법규||||가|나|다|2", "13001|주관식 " + tag + "|1|하||||||정답|||")));
            const string sql = "SELECT CONCAT_WS('|', q.cmno, q.qdiff, q.cc1, q.cc2, q.rightcount, GROUP_CONCAT(i.qitext, i.isright ORDER BY i.qiseq)) FROM question q JOIN questionitem i USING (qno) WHERE q.qtext = @0";
            // The difficulty and category names resolve to seed codes, and the item marks
            // concatenate as "가0,나1,다0".
            Assert.Equal("13001|13001|13011|13021|1|가0,나1,다0", Q(sql, "객관식 " + tag));
            Assert.Equal("13001|13002|0|0|1|정답1", Q(sql, "주관식 " + tag));

            Assert.Equal("1:존재하지 않는 과정코드입니다.13002", Msg("questionbatch", head, "13002|문제|0|||||||가|나||1"));
            Assert.Equal("123:중;;;;;", Msg("questionbatch", head, "13001|문제|0|중||||||가|나||1"));
            // An empty question text is refused, and the message names the 1-based position of the
            // question.
            Assert.Equal("1:문제는 필수값입니다. 2번째 문제를 확인해주세요", Msg("questionbatch", head, "13001|문제|1|||||||답|||", "13001||1|||||||답|||"));
        }

        [Fact]
        public void ContentsBatchAddsContentsWithTheirPages()
        {
            const string head = "cmno2|ctindex|ccode|ctname|qdiffname|ccname1|ismenu2|isuse2|pseq|cpname|srcp|srcm";
            var code = U("CT");
            // A second row with empty content fields continues the previous content as its page 2,
            // so one content is written with two pages.
            Assert.Equal("1000:1", Ok(Up("contentsbatch", head, "13001|1|" + code + "|콘텐츠|상|건축일반|1|1|1|1쪽|/p1|/m1", "13001||||||||2|2쪽|/p2|/m2")));
            Assert.Equal("13001|3|13001|13011|1|1|1쪽,2쪽", Q("SELECT CONCAT_WS('|', c.cmno, c.ctype, c.qdiff, c.cc1, c.ismenu, c.isuse, GROUP_CONCAT(p.cpname ORDER BY p.pseq)) FROM ct c JOIN ctpage p USING (ctno) WHERE c.ccode = @0", code));

            Assert.Equal("1:이미 등록된 콘텐츠코드입니다.I13-CT1", Msg("contentsbatch", head, "13001|1|I13-CT1|c|||1|1|1|1쪽|/p|/m"));
            // Page order must start at 1, so a first page numbered 2 is refused.
            Assert.Equal("1:페이지순서는 1부터 시작해야합니다.", Msg("contentsbatch", head, "13001|1||c|||1|1|2|1쪽|/p|/m"));
        }

        [Fact]
        public void DocumentBatchAddsPastDocuments()
        {
            const string head = "kind|cg|cgname|userpno|ssdatestring|sedatestring";
            string cg = U("D"), d = "수료증|" + cg + "|", t = "|2019-03-02|2019-03-31";
            // Dates may be written as 20190401, and userpno may have a hyphen. Both are stored in
            // one form.
            Assert.Equal("1000:2", Ok(Up("documentbatch", head, d + "안전교육|800101-1234567" + t, d + "심화교육|8001011234568|20190401|20190430")));
            Assert.Equal("8001011234567|2019-03-02|2019-03-31|2,8001011234568|2019-04-01|2019-04-30|2", Q("SELECT GROUP_CONCAT(userpno, '|', DATE(ssdate), '|', DATE(sedate), '|', uno ORDER BY no) FROM document WHERE cg = @0", cg));

            Assert.Equal("1:1번째 데이터의 주민번호가 공란입니다.", Msg("documentbatch", head, d + "안전교육|" + t));
            // Errors name the 1-based data row and the blank field.
            Assert.Equal("1:2번째 데이터의 과정명이 공란입니다.", Msg("documentbatch", head, d + "안전교육|1" + t, d + "|1" + t));
        }

        [Fact]
        public void GradeUploadBatchMatchesLearnersAndCourses()
        {
            // Each row is matched by personal number and end date to a learner and a course.
            // Several faults in one row are joined with ','.
            var r = Up("gradeuploadbatch", "userpno|stime|tpoint", "130101-1300001|2024-05-31|70", "1301011300001|2024-05-31|90", "9999999999999|2024-05-31|50",
                "1301011300001|2024-06-01|50", "-|2024-05-31|50", "1301011300001||150");
            Assert.Equal("정상/평가점수오입력(초과) 오류/교육생불일치,강좌불일치 오류/강좌불일치 오류/주민번호오입력,강좌불일치 오류/교육종료일오입력,평가점수오입력 오류", Values(r));
            // The first row resolves to the seed's learner, course, lecture and exam.
            Assert.Equal("13002|13010|13003|13001|i13grader", Row(r, "userno,cmno,lectno,exno,userid"));
        }
    }
}
