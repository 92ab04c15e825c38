/*
 * Exercises the admin site's messaging actions over HTTP and checks each effect where it lands.
 * The main database is read through N, the agent database mtsdb through Mts, talk requests through
 * talk.log under Site.Run, and mail through the .eml files the admin site drops in mail/admin.
 * Message texts are made unique with Uniq, so each test finds its own rows by content even when
 * earlier runs left rows behind. Mails and Upload wrap an action so that only the files written
 * during that action are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Admin: talk, SMS, mail and notes to users, mass mail, auth keys. Seeded users 12001-12004 (tests/fixtures.sql).</summary>
    public class MessageTests
    {
        static readonly string Run = Site.Run;
        /// <summary>
        /// Shared across tests in the class; used only to vary the phone numbers of TalkTest runs.
        /// </summary>
        static readonly Random Rnd = new Random();

        static Site Admin() { return Site.AdminSession(); }

        /// <summary>
        /// Appends the current ticks modulo 10^10, so a message text can later be looked up by its
        /// content alone.
        /// </summary>
        static string Uniq(string p) { return p + DateTime.Now.Ticks % 10000000000; }

        static Dictionary<string, string> F(params object[] kv) { return Site.Form(kv); }

        static long N(string sql, params object[] a) { return Site.Long(sql, a); }

        /// <summary>
        /// Reuses the main connection string with the database switched to mtsdb; this relies on
        /// Site.Db containing exactly "Database=garvedor", otherwise Replace changes nothing and
        /// the query runs against the main database.
        /// </summary>
        static long Mts(string sql, params object[] a) { return Convert.ToInt64(Site.ScalarOn(Site.Db.Replace("Database=garvedor", "Database=mtsdb"), sql, a)); }

        /// <summary>
        /// Returns the talk.log lines whose "phn" field equals the phone, matching the exact
        /// spacing `"phn": "..."` the log uses; a missing log gives an empty list.
        /// </summary>
        static List<string> TalkLog(string phone)
        {
            var f = Path.Combine(Run, "talk.log");
            return File.Exists(f) ? File.ReadAllLines(f, Encoding.UTF8).Where(l => l.Contains("\"phn\": \"" + phone + "\"")).ToList() : new List<string>();
        }

        // the .eml files the action writes into the admin site's pickup folder
        static List<string> Mails(Action act)
        {
            var dir = Path.Combine(Run, "mail/admin");
            // Snapshots the pickup folder before the action; any file that appears during it
            // counts, including one written by another concurrent send.
            var before = new HashSet<string>(Directory.GetFiles(dir));
            act();
            return Directory.GetFiles(dir).Where(f => !before.Contains(f)).Select(File.ReadAllText).ToList();
        }

        /// <summary>
        /// Posts a multipart form, with an optional file under the field "file2"; when a file name
        /// is given, content must not be null because it is encoded to bytes.
        /// </summary>
        static JObject Upload(Site s, string path, Dictionary<string, string> form, string file = null, string content = null)
        {
            var body = Site.Multipart(form);
            if (file != null) body.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(content)), "file2", file);
            return s.Json(path, body);
        }

        [Fact]
        public void SemTalkGoesThroughTheStandInAndGetSmsReadsEachResult()
        {
            var s = Admin();
            var msg = Uniq("talk ");
            // The "x" in usernos is not a user; GetSms later lists only the four real users.
            var res = s.Json("/ACommon/SEM", F("type", 0, "usernos", "12001,12002,x,12003,12004", "msg", msg));
            Assert.Equal(2, (int)res["obj"]);   // 12003 has no mobile, the stand-in refuses 12004's number
            // The unique text finds the sms row that the send created.
            var mno = N("SELECT mno FROM sms WHERE mcontents = @0", msg);
            Assert.Contains(TalkLog("01012000001"), l => l.Contains(msg) && l.Contains("\"tmplId\": \"alimtalktest_001\"") && l.Contains("\"userid\": \"localtalkkey\""));

            var rows = (JArray)s.Json("/ACommon/GetSms", F("mno", mno))["obj"];
            Assert.Equal(new[] { 12001, 12002, 12003, 12004 }, rows.Select(r => (int)r["userno"]));
            // Results come back in userno order: two sent (1), 12003 without a mobile (-1) and
            // 12004 refused (0) with the message NoSendAvailable.
            Assert.Equal(new[] { 1, 1, -1, 0 }, rows.Select(r => (int)r["isok"]));
            Assert.False(string.IsNullOrEmpty((string)rows[0]["msgid"]));
            Assert.Equal("NoSendAvailable", (string)rows[3]["message"]);
            Assert.Equal(msg, (string)rows[0]["mcontents"]);

            // a line break and a quote reach the API as they are, and the recipients are marked sent
            msg = Uniq("say \"hi\"\nline2 ");
            Assert.Equal(2, (int)s.Json("/ACommon/SEM", F("type", 0, "usernos", "12001,12002", "msg", msg))["obj"]);
            // Each log line is parsed as JSON so that the escaped newline and quotes compare equal
            // to the original text.
            Assert.Contains(TalkLog("01012000001"), l => (string)JObject.Parse(l)["msg"] == msg);
            Assert.Equal(2, N("SELECT COUNT(*) FROM smsuser su JOIN sms m ON m.mno = su.mno WHERE m.mcontents = @0 AND su.isok = 1", msg));
        }

        [Fact]
        public void SemSmsQueuesShortAndLongMessagesInTheAgentDatabase()
        {
            var s = Admin();
            var msg = Uniq("sms ");
            // Type 3 sends SMS; of the three users only 12001 and 12002 get one.
            var res = s.Json("/ACommon/SEM", F("type", 3, "usernos", "12001,12002,12003", "msg", msg));
            Assert.Equal(2, (int)res["obj"]);
            var mno = N("SELECT mno FROM sms WHERE mcontents = @0", msg);
            // The agent row carries the callback number, tran_etc1 set to the sms row's mno and
            // tran_etc2 set to the userno.
            Assert.Equal(1, Mts("SELECT COUNT(*) FROM mts_sms_msg WHERE tran_msg = @0 AND tran_phone = '01012000001' AND tran_callback = '0212345678' AND tran_type = 0 AND tran_etc1 = @1 AND tran_etc2 = '12001'", msg, mno.ToString()));
            Assert.Equal(2, Mts("SELECT COUNT(*) FROM mts_sms_msg WHERE tran_msg = @0", msg));
            Assert.Equal(-1, N("SELECT isok FROM smsuser WHERE mno = @0 AND userno = 12003", mno));
            // Each sent recipient is marked isok 1 with smstype 'S'.
            Assert.Equal(2, N("SELECT COUNT(*) FROM smsuser WHERE mno = @0 AND isok = 1 AND smstype = 'S'", mno));

            // A text longer than a short message is queued in mts_mms_msg with tran_type 4 and
            // leaves no row in mts_sms_msg.
            msg = Uniq("장문 문자 메시지입니다. 구십 바이트를 넘는 글은 장문으로 나갑니다. 이 글은 그보다 훨씬 길어서 장문이 됩니다 ");
            Assert.Equal(1, (int)s.Json("/ACommon/SEM", F("type", 3, "usernos", "12002", "msg", msg))["obj"]);
            Assert.Equal(1, Mts("SELECT COUNT(*) FROM mts_mms_msg WHERE tran_msg = @0 AND tran_phone = '01012000002' AND tran_type = 4", msg));
            Assert.Equal(0, Mts("SELECT COUNT(*) FROM mts_sms_msg WHERE tran_msg = @0", msg));
        }

        [Fact]
        public void SemMailSkipsDeclinedAndBadAddressesAndSemMemoWritesNotes()
        {
            var s = Admin();
            var msg = Uniq("mail ");
            JObject res = null;
            // Type 1 sends mail; the newline in the text is stored as <br> in ehtml, which is how
            // the row is found below.
            var mails = Mails(() => res = s.Json("/ACommon/SEM", F("type", 1, "usernos", "12001,12002,12003,12004", "title", "공지", "msg", msg + "\nline2")));
            Assert.Equal(1, (int)res["obj"]);   // 12002 declines mail, 12003's address is on the ban list, 12004's is no address
            var sendno = N("SELECT sendno FROM emailsend WHERE ehtml = @0", msg + "<br>line2");
            // The title is saved in brackets; rcvcount counts all four listed users, while sendeds
            // holds only the address actually mailed.
            Assert.Equal("[공지]|4|1|msg1@example.com", Site.Scalar("SELECT CONCAT_WS('|', etitle, rcvcount, readcount, sendeds) FROM emailsend WHERE sendno = @0", sendno));
            var mail = Assert.Single(mails);
            Assert.Contains("To: msg1@example.com", mail);
            // The mail carries an X-Log-Key header of 0: followed by the sendno.
            Assert.Contains("X-Log-Key: 0:" + sendno, mail);

            msg = Uniq("memo ");
            // Type 2 writes notes: 12004 gets one even though it had no usable mail address, and
            // both notes start unread.
            Assert.Equal(2, (int)s.Json("/ACommon/SEM", F("type", 2, "usernos", "12001,12004", "title", "쪽지", "msg", msg))["obj"]);
            var mno = N("SELECT mno FROM memo WHERE mcontents = @0 AND mtitle = '[쪽지]' AND uno = 2", msg);
            Assert.Equal(2, N("SELECT COUNT(*) FROM memouser WHERE mno = @0 AND userno IN (12001, 12004) AND isread = 0", mno));
        }

        [Fact]
        public void TalkTestSendsTalkSmsAndMailForEachScdno()
        {
            var s = Admin();
            // A random four-digit part keeps the phone numbers of this run apart from earlier ones
            // in talk.log and mtsdb.
            var r = Rnd.Next(1000, 9999);
            foreach (var t in new[] { Tuple.Create(3, "encourage1", "진행평가에"), Tuple.Create(8, "encourage7", "시작됩니다"), Tuple.Create(9, "encourage8", "자격검정") })
            {
                // The phone ends with 1000 plus the scdno; for example r = 1234 and scdno 3 give
                // 01012341003.
                var phone = "010" + r + (1000 + t.Item1);
                var email = Uniq("tt" + t.Item1 + "x") + "@example.com";
                // Each listed scdno sends one talk with its template and wording, one MMS with a
                // fixed subject and one mail.
                var mails = Mails(() => Assert.Equal(1, (int)s.Json("/ACommon/TalkTest", F("scdno", t.Item1, "mobile", phone, "email", email))["obj"]));
                var talk = Assert.Single(TalkLog(phone));
                Assert.Contains("\"tmplId\": \"" + t.Item2 + "\"", talk);
                Assert.Contains(t.Item3, talk);
                Assert.Equal(1, Mts("SELECT COUNT(*) FROM mts_mms_msg WHERE tran_phone = @0 AND tran_subject = '[푸른솔아카데미] 진행평가 참여 알림'", phone));
                Assert.Contains("To: " + email, Assert.Single(mails));
            }

            // another scdno sends nothing; a refused talk goes again by SMS (SaveTalk), then the SMS of its own
            var other = "010" + r + "1010";
            Assert.Empty(Mails(() => s.Json("/ACommon/TalkTest", F("scdno", 10, "mobile", other, "email", "nobody@example.com"))));
            Assert.Empty(TalkLog(other));
            Assert.Equal(0, Mts("SELECT COUNT(*) FROM mts_mms_msg WHERE tran_phone = @0", other));
            // The test expects the talk to this number to be refused, which is checked by the two
            // extra MMS rows below.
            var refused = "010" + r + "0000";
            var before = Mts("SELECT COUNT(*) FROM mts_mms_msg WHERE tran_phone = @0", refused);
            Assert.Empty(Mails(() => s.Json("/ACommon/TalkTest", F("scdno", 5, "mobile", refused, "email", "not-an-address"))));
            Assert.Equal(before + 2, Mts("SELECT COUNT(*) FROM mts_mms_msg WHERE tran_phone = @0", refused));
        }

        [Fact]
        public void EmailSendMailsACourseWithTheAttachmentAndRespectsTheBanList()
        {
            var s = Admin();
            var title = Uniq("course mail ");
            var text = Uniq("attached ");
            JObject res = null;
            // Sending to course 12001 attaches the uploaded text file and mails the HTML body with
            // its relative image path.
            var mails = Mails(() => res = Upload(s, "/ACommon/EmailSend", F("EmailSend.cmno", 12001, "EmailSend.etitle", title, "EmailSend.ehtml", "<p>hello <img src=\"../img/mail/a.png\"></p>"), "a.txt", text));
            Assert.Equal(1, (int)res["obj"]);
            var row = Site.Scalar("SELECT CONCAT_WS('|', rcvcount, readcount, sendeds, bans, fgno IS NOT NULL) FROM emailsend WHERE etitle = @0 AND cmno = 12001", title);
            // bans lists every skipped address, each prefixed with ';', and the last field shows
            // that a file group was saved.
            Assert.Equal("4|1|msg1@example.com|;msg2@example.com;declined@example.com;not-an-address|1", row);
            var mail = Assert.Single(mails);
            Assert.Contains("To: msg1@example.com", mail);
            // The attachment's text appears Base64-encoded in the mail body.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)), mail);   // the attachment
            Assert.Contains("content-disposition: attachment", mail);

            // a course without learners: -1; the form's user list instead of a course
            Assert.Equal(-1, (int)Upload(s, "/ACommon/EmailSend", F("EmailSend.cmno", 12999, "EmailSend.etitle", title, "EmailSend.ehtml", "x"))["obj"]);
            title = Uniq("list mail ");
            // savedata lists userno values directly instead of a course; of 12001 and 12003 only
            // 12003's banned address is recorded.
            mails = Mails(() => res = Upload(s, "/ACommon/EmailSend", F("savedata", "12001,12003", "EmailSend.etitle", title, "EmailSend.ehtml", "<b>list</b>")));
            Assert.Equal(1, (int)res["obj"]);
            Assert.Contains("To: msg1@example.com", Assert.Single(mails));
            Assert.Equal(";declined@example.com", Site.Scalar("SELECT bans FROM emailsend WHERE etitle = @0", title));
        }

        [Fact]
        public void EmailSendForEncourageRecordsTheSkippedAddressesAndGetEmailReadsTheSend()
        {
            var s = Admin();
            var title = Uniq("encourage ");
            JObject res = null;
            // stringval15 carries the recipients; the two skipped addresses become emailban rows
            // tied to the send and to the admin (uno 2).
            var mails = Mails(() => res = Upload(s, "/ACommon/EmailSendForEncourage", F("stringval15", "12001,12002,12004", "EmailSend.etitle", title, "EmailSend.ehtml", "<b>study</b>")));
            Assert.Equal(1, (int)res["obj"]);
            Assert.Contains("To: msg1@example.com", Assert.Single(mails));
            var sendno = N("SELECT sendno FROM emailsend WHERE etitle = @0", title);
            Assert.Equal("msg2@example.com,not-an-address", Site.Scalar("SELECT GROUP_CONCAT(semail ORDER BY ebno) FROM emailban WHERE sendno = @0 AND uno = 2", sendno));

            // GetEmail returns the saved send by its sendno, with three receivers and one address
            // mailed.
            var e = (JObject)s.Json("/ACommon/GetEmail", F("no", sendno))["obj"];
            Assert.Equal(title, (string)e["etitle"]);
            Assert.Equal(3, (int)e["rcvcount"]);
            Assert.Equal(1, (int)e["readcount"]);
            Assert.Equal("msg1@example.com", (string)e["sendeds"]);
        }

        [Fact]
        public void AuthKeysAreKeptPerJobAndDayTermCountsDays()
        {
            var s = Admin();
            var job = Uniq("job");
            // AuthKey gives an eight-digit key for the logged-in admin (userno 2) and the job key.
            var k1 = (int)s.Json("/ACommon/AuthKey", F("authtype", 3, "jobkey", job))["obj"];
            Assert.InRange(k1, 10000000, 99999999);
            Assert.Equal(k1, N("SELECT randkey FROM authkey WHERE authtype = 3 AND userno = 2 AND jobkey = @0", job));
            // A second call replaces the key in the same row instead of adding one, so the job
            // still has a single row.
            var k2 = (int)s.Json("/ACommon/AuthKey", F("authtype", 3, "jobkey", job))["obj"];
            Assert.Equal(k2, N("SELECT randkey FROM authkey WHERE authtype = 3 AND userno = 2 AND jobkey = @0", job));
            Assert.Equal(1, N("SELECT COUNT(*) FROM authkey WHERE jobkey = @0", job));

            // SetAuthKey takes the authtype in intval, the userno in intval2 and the job key in
            // strval, and gives a six-digit key.
            var k3 = (int)s.Json("/ACommon/SetAuthKey", F("intval", 4, "intval2", 12001, "strval", job))["obj"];
            Assert.InRange(k3, 100000, 999999);
            Assert.Equal(k3, N("SELECT randkey FROM authkey WHERE authtype = 4 AND userno = 12001 AND jobkey = @0", job));

            // DayTerm answers fractional days from s to e: ten days apart gives 10.0, and an end
            // 18 hours before the start gives -18/24 = -0.75.
            Assert.Equal(10.0, (double)s.Json("/ACommon/DayTerm", F("s", "2024-03-01", "e", "2024-03-11"))["obj"]);
            Assert.Equal(-0.75, (double)s.Json("/ACommon/DayTerm", F("s", "2024-03-02", "e", "2024-03-01 06:00"))["obj"]);
        }
    }
}
