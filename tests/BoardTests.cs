/*
 * Drives the admin site's /ACommon actions through an admin Site session, then checks both the
 * JSON replies and the database rows those actions leave behind. Small helpers wrap Site: F builds
 * form fields from alternating name and value arguments, Q and N run scalar SQL for the
 * assertions, Upload adds file parts to a multipart form, and NewBoard creates a board master that
 * most tests then fill with openings, posts or comments. Each test makes its own data with Uniq,
 * so repeated runs use distinct codes and titles. The content tests compare syserror counts before
 * and after an action to learn how many FrontMenu calls it recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Admin: boards, posts, comments and the learner site's content.</summary>
    public class BoardTests
    {
        /// <summary>
        /// Each call opens a fresh admin session from Site.AdminSession; a test takes one and
        /// reuses it for every request it makes.
        /// </summary>
        static Site Admin() { return Site.AdminSession(); }

        /// <summary>
        /// Appends the current tick count modulo 10^10, e.g. ticks ending in 0001234567 give p +
        /// "1234567"; the remainder is printed without leading zeros, so the suffix can be shorter
        /// than ten digits.
        /// </summary>
        static string Uniq(string p) { return p + DateTime.Now.Ticks % 10000000000; }

        /// <summary>
        /// Arguments alternate name, value; Site.Form turns them into the field dictionary that
        /// Json or Multipart sends.
        /// </summary>
        static Dictionary<string, string> F(params object[] kv) { return Site.Form(kv); }

        static object Q(string sql, params object[] a) { return Site.Scalar(sql, a); }
        static long N(string sql, params object[] a) { return Site.Long(sql, a); }

        // files: (input, file name, content) triples
        static JObject Upload(Site s, string path, Dictionary<string, string> form, params string[] files)
        {
            // The form fields go in first. Then every three strings in files become one part: the
            // input name, the file name sent with it, and UTF-8 text used as the file's bytes.
            // files must therefore hold whole triples.
            var content = Site.Multipart(form);
            // For example, files = {"fgno", "att.txt", "x"} adds one part named fgno that carries
            // att.txt with the content "x".
            for (int i = 0; i < files.Length; i += 3) content.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(files[i + 2])), files[i], files[i + 1]);
            return s.Json(path, content);
        }

        static string Get(Site s, string path) { return s.Get(path); }

        /// <summary>
        /// Saves without BM.bmno, so a new board is created, and returns its bmno from obj. An
        /// empty openings string turns BM.isuseopening off. Otherwise openings is sent as
        /// savedata2, a ';'-separated list of opno:name:order:isuse entries in which opno 0 adds a
        /// new opening.
        /// </summary>
        static int NewBoard(Site s, string code, int position, string openings = "", int isdefault = 0, string asno = "")
        {
            return (int)s.Json("/ACommon/BoardMasterSave", F("BM.bmcode", code, "BM.bmname", "board", "BM.bmposition", position, "BM.isdefault", isdefault, "BM.asno", asno,
                "BM.isuse", 1, "BM.isuseopening", openings == "" ? 0 : 1, "savedata2", openings))["obj"];
        }

        /// <summary>
        /// Posts the filter form to BoardMasterGet and keeps only the bmno of each returned board.
        /// </summary>
        static List<int> Boards(Site s, Dictionary<string, string> f) { return ((JArray)s.Json("/ACommon/BoardMasterGet", f)["obj"]).Select(b => (int)b["bmno"]).ToList(); }

        /// <summary>
        /// The tests rely on these coming back sorted by their order field and without soft-deleted
        /// rows.
        /// </summary>
        static JArray Openings(Site s, int bmno) { return (JArray)s.Json("/ACommon/BoardMasterOpeningGet", F("bmno", bmno))["obj"]; }

        /// <summary>
        /// Counts syserror rows whose err starts with the FrontMemnu(): prefix and contains
        /// /ACommon/ plus the action. Tests read the count before and after an action to see how
        /// many such errors it added.
        /// </summary>
        static long FrontMenuErrors(string action) { return N("SELECT COUNT(*) FROM syserror WHERE err LIKE @0", "FrontMemnu():%/ACommon/" + action + "%"); }

        [Fact]
        public void BoardMasterSaveKeepsAddsAndRemovesOpenings()
        {
            var s = Admin();
            var code = Uniq("bm");
            // Two new openings, both in use, with order 1 and 2; the second name carries a quote
            // to show it is stored exactly as given.
            var bmno = NewBoard(s, code, 2, "0:일반:1:1;0:긴급's:2:1");
            var ops = Openings(s, bmno);
            Assert.Equal(new[] { "일반", "긴급's" }, ops.Select(o => (string)o["opname"]));
            // keep is renamed by the next save, and drop is left out of the next savedata2.
            int keep = (int)ops[0]["opno"], drop = (int)ops[1]["opno"];

            // Saving with BM.bmno updates the same board and returns its bmno. savedata2 now
            // renames keep with order 3 and isuse 0, and adds a new opening with order 1.
            Assert.Equal(bmno, (int)s.Json("/ACommon/BoardMasterSave", F("BM.bmno", bmno, "BM.bmcode", code, "BM.bmname", "공지사항", "BM.bmposition", 2, "BM.isuseopening", 1,
                "savedata2", keep + ":일반2:3:0;0:새분류:1:1"))["obj"]);
            ops = Openings(s, bmno);
            // Order 1 sorts before order 3, so the new opening comes first and keep sits at index
            // 1 with its opno unchanged.
            Assert.Equal(new[] { "새분류", "일반2" }, ops.Select(o => (string)o["opname"]));
            Assert.Equal(keep, (int)ops[1]["opno"]);
            Assert.Equal(0, (int)ops[1]["isuse"]);
            // The omitted opening stays in the table, flagged isdel = 1 rather than removed.
            Assert.Equal(1, N("SELECT isdel FROM boardmasteropening WHERE opno = @0", drop));
            Assert.Equal("공지사항", Q("SELECT bmname FROM boardmaster WHERE bmno = @0", bmno));

            // Turning BM.isuseopening off and sending no savedata2 leaves the board with no listed
            // openings.
            s.Json("/ACommon/BoardMasterSave", F("BM.bmno", bmno, "BM.bmcode", code, "BM.bmposition", 2, "BM.isuseopening", 0));
            Assert.Empty(Openings(s, bmno));
        }

        [Fact]
        public void ABoardCodeTakenByAnotherBoardIsRefused()
        {
            var s = Admin();
            var code = Uniq("dup");
            var bmno = NewBoard(s, code, 1);
            // Same code plus a trailing space and no bmno: the reply keeps code 1 but obj is -1,
            // and the count below shows that no second row was created.
            var res = s.Json("/ACommon/BoardMasterSave", F("BM.bmcode", code + " ", "BM.bmposition", 1));
            Assert.Equal(1, (int)res["code"]);
            Assert.Equal(-1, (int)res["obj"]);
            Assert.Equal(1, N("SELECT COUNT(*) FROM boardmaster WHERE bmcode = @0", code));
            // Resaving the owning board with its own code succeeds, so the duplicate check passes
            // over the board being edited.
            Assert.Equal(bmno, (int)s.Json("/ACommon/BoardMasterSave", F("BM.bmno", bmno, "BM.bmcode", code, "BM.bmname", "renamed", "BM.bmposition", 1))["obj"]);
            Assert.Equal("renamed", Q("SELECT bmname FROM boardmaster WHERE bmno = @0", bmno));
        }

        [Fact]
        public void BoardMasterGetListsCompanyBoardsOnlyForACompany()
        {
            var s = Admin();
            var common = NewBoard(s, Uniq("common"), 3);
            // common has isdefault 0 and no asno; company has isdefault 3 and asno 1.
            var company = NewBoard(s, Uniq("company"), 3, "", 3, "1");
            // Without asno, the list for position 3 holds common boards only. With asno 1 it holds
            // that company's boards and drops the common one.
            var all = Boards(s, F("bmposition", 3));
            Assert.Contains(common, all);
            Assert.DoesNotContain(company, all);
            var mine = Boards(s, F("asno", 1, "bmposition", 3));
            Assert.Contains(company, mine);
            Assert.DoesNotContain(common, mine);
        }

        [Fact]
        public void BoardSaveStoresAPostWithItsAttachmentItsRepliesAndEdits()
        {
            var s = Admin();
            var bmno = NewBoard(s, Uniq("posts"), 2);
            // A new post with one file part under fgno; obj is the new bno, and the HTML body is
            // stored as sent.
            var res = Upload(s, "/ACommon/BoardSave", F("Board.bmno", bmno, "Board.btitle", "첫 글", "Board.bcontents", "<p>본문</p>"), "fgno", "att.txt", "첨부 내용");
            var bno = (int)res["obj"];
            Assert.Equal("<p>본문</p>", Q("SELECT bcontents FROM board WHERE bno = @0", bno));
            // The attachment is found through the post's file group by its original name, then
            // fetched under /Files to compare its text.
            var url = (string)Q("SELECT f.fileurl FROM board b JOIN file f ON f.fgno = b.fgno WHERE b.bno = @0 AND f.orgname = 'att.txt'", bno);
            Assert.Equal("첨부 내용", Get(s, "/Files" + url));
            // Editing the post with a .aspx attachment must add no file row with that name to its
            // group.
            Upload(s, "/ACommon/BoardSave", F("Board.bno", bno, "Board.btitle", "첫 글"), "fgno", "page.aspx", "<%= 6 * 7 %>");
            Assert.Equal(0, N("SELECT COUNT(*) FROM board b JOIN file f ON f.fgno = b.fgno WHERE b.bno = @0 AND f.orgname = 'page.aspx'", bno));

            // A reply sends only Board.pbno; the check below shows the server copies bmno from the
            // parent post.
            var reply = (int)s.Json("/ACommon/BoardSave", F("Board.pbno", bno, "Board.btitle", "reply", "Board.bcontents", "re"))["obj"];
            Assert.Equal(bmno, N("SELECT bmno FROM board WHERE bno = @0 AND pbno = @1", reply, bno));

            // An edit returns 1, not the bno. Sending no file part leaves the post's file group
            // returning the same url as before.
            Assert.Equal(1, (int)s.Json("/ACommon/BoardSave", F("Board.bno", bno, "Board.btitle", "edited", "Board.bcontents", "x"))["obj"]);
            Assert.Equal("edited", Q("SELECT btitle FROM board WHERE bno = @0", bno));
            Assert.Equal(url, Q("SELECT f.fileurl FROM board b JOIN file f ON f.fgno = b.fgno WHERE b.bno = @0", bno));
        }

        [Fact]
        public void BoardDelRemovesAPostOnce()
        {
            var s = Admin();
            var bno = (int)s.Json("/ACommon/BoardSave", F("Board.bmno", NewBoard(s, Uniq("del"), 2), "Board.btitle", "to delete"))["obj"];
            // The first BoardDel returns 1 and flags the row isdel = 1.
            Assert.Equal(1, (int)s.Json("/ACommon/BoardDel", F("bno", bno))["obj"]);
            Assert.Equal(1, N("SELECT isdel FROM board WHERE bno = @0", bno));
            // A second delete of the same bno answers with code 9995 instead of deleting again.
            Assert.Equal(9995, (int)s.Json("/ACommon/BoardDel", F("bno", bno))["code"]);
        }

        [Fact]
        public void BoardCMTSaveAddsEditsAndDeletesAComment()
        {
            var s = Admin();
            var bno = (int)s.Json("/ACommon/BoardSave", F("Board.bmno", NewBoard(s, Uniq("cmt"), 2), "Board.btitle", "post"))["obj"];
            // Without bcno the comment is added: code 1000 with the new bcno in obj, and the
            // post's cmtcnt rises to 1.
            var res = s.Json("/ACommon/BoardCMTSave", F("bno", bno, "bccontents", "댓글"));
            Assert.Equal(1000, (int)res["code"]);
            var bcno = (int)res["obj"];
            Assert.Equal(1, N("SELECT cmtcnt FROM board WHERE bno = @0", bno));

            // With bcno the same action edits the text. With isdel 1 it soft-deletes the comment
            // and lowers cmtcnt back to 0, and a repeated delete returns 9995.
            Assert.Equal(1, (int)s.Json("/ACommon/BoardCMTSave", F("bcno", bcno, "bccontents", "edited"))["obj"]);
            Assert.Equal("edited", Q("SELECT bccontents FROM boardcmt WHERE bcno = @0", bcno));

            Assert.Equal(1, (int)s.Json("/ACommon/BoardCMTSave", F("bcno", bcno, "isdel", 1))["obj"]);
            Assert.Equal(1, N("SELECT isdel FROM boardcmt WHERE bcno = @0", bcno));
            Assert.Equal(0, N("SELECT cmtcnt FROM board WHERE bno = @0", bno));
            Assert.Equal(9995, (int)s.Json("/ACommon/BoardCMTSave", F("bcno", bcno, "isdel", 1))["code"]);
        }

        [Fact]
        public void SavePopupAddsAndChangesAPopupThatPopupReads()
        {
            var s = Admin();
            // Taking the count first means only this test's FrontMenu errors are compared.
            var errors = FrontMenuErrors("SavePopup");
            var title = Uniq("팝업");
            var form = F("pno", 0, "ptitle", title, "leftpx", 10, "toppx", 20, "zindex", 5, "pwidth", 300, "pheight", 200, "isopen", 1, "purl", "/notice", "pcontents", "<p>팝업</p>");
            Assert.Equal(1, (int)s.Json("/ACommon/SavePopup", form)["obj"]);
            // The save returns 1, not the new id, so pno is looked up by the unique title and the
            // form is resent as an update.
            form["pno"] = Q("SELECT pno FROM popup WHERE ptitle = @0", title).ToString();
            form["leftpx"] = "11";
            Assert.Equal(1, (int)s.Json("/ACommon/SavePopup", form)["obj"]);
            var p = s.Json("/ACommon/Popup", F("pno", form["pno"]))["obj"];
            Assert.Equal(title, (string)p["ptitle"]);
            Assert.Equal(11, (int)p["leftpx"]);
            Assert.Equal("<p>팝업</p>", (string)p["pcontents"]);
            // FrontMenu posts the learner site's /Open/Popups, not served here: SetError records it.
            Assert.Equal(errors + 2, FrontMenuErrors("SavePopup"));

            // An unknown pno fails with 9995. Because the count stays at errors + 2, the failing
            // save recorded no FrontMenu error.
            form["pno"] = int.MaxValue.ToString();
            Assert.Equal(9995, (int)s.Json("/ACommon/SavePopup", form)["code"]);
            Assert.Equal(errors + 2, FrontMenuErrors("SavePopup"));
        }

        [Fact]
        public void SaveBannerStoresItsTwoImagesThatBannerReads()
        {
            var s = Admin();
            var errors = FrontMenuErrors("SaveBanner");
            var title = Uniq("배너");
            // The two image parts, fgnoimg and fgnoimg2, become two file groups, which Banner
            // reports as fgno and fgno2.
            Assert.Equal(1, (int)Upload(s, "/ACommon/SaveBanner", F("bno", 0, "btitle", title, "burl", "/event", "isopen", 1), "fgnoimg", "pc.png", "pc", "fgnoimg2", "mobile.png", "mobile")["obj"]);
            var bno = N("SELECT bno FROM banner WHERE btitle = @0", title);
            var b = s.Json("/ACommon/Banner", F("bno", bno))["obj"];
            long fgno = (long)b["fgno"], fgno2 = (long)b["fgno2"];
            Assert.Equal("pc.png", Q("SELECT orgname FROM file WHERE fgno = @0", fgno));
            Assert.Equal("mobile.png", Q("SELECT orgname FROM file WHERE fgno = @0", fgno2));

            // Only fgnoimg2 is sent on the update, so fgno must remain the same group while fgno2
            // now holds mobile2.png.
            Assert.Equal(1, (int)Upload(s, "/ACommon/SaveBanner", F("bno", bno, "btitle", title, "burl", "/event2", "isopen", 0), "fgnoimg2", "mobile2.png", "mobile2")["obj"]);
            b = s.Json("/ACommon/Banner", F("bno", bno))["obj"];
            Assert.Equal("/event2", (string)b["burl"]);
            Assert.Equal(fgno, (long)b["fgno"]);
            Assert.Equal("mobile2.png", Q("SELECT orgname FROM file WHERE fgno = @0", (long)b["fgno2"]));
            // Two saves record two FrontMenu errors.
            Assert.Equal(errors + 2, FrontMenuErrors("SaveBanner"));
        }

        [Fact]
        public void SaveMenuPageStoresThePageThatMenuPageReads()
        {
            var s = Admin();
            var errors = FrontMenuErrors("SaveMenuPage");
            var title = Uniq("소개");
            // pno 0 creates the page; the second save, with the looked-up pno, overwrites
            // pcontents, which MenuPage then returns.
            Assert.Equal(1, (int)s.Json("/ACommon/SaveMenuPage", F("pno", 0, "ptitle", title, "pcontents", "<h1>소개</h1>"))["obj"]);
            var pno = N("SELECT pno FROM menupage WHERE ptitle = @0", title);
            Assert.Equal(1, (int)s.Json("/ACommon/SaveMenuPage", F("pno", pno, "ptitle", title, "pcontents", "<h1>회사 소개</h1>"))["obj"]);
            var p = s.Json("/ACommon/MenuPage", F("pno", pno))["obj"];
            Assert.Equal("<h1>회사 소개</h1>", (string)p["pcontents"]);
            Assert.Equal(errors + 2, FrontMenuErrors("SaveMenuPage"));
        }

        [Fact]
        public void SaveCCodeRenamesACodeAndRewritesTheSearchMenu()
        {
            var s = Admin();
            var name = Uniq("입문");
            // cc selects comcode 9601, and cn, co and iu set its name, order and use flag. The
            // saved code is written into /Content/homeDepth2.htm as a schIpt('4', '9601', name)
            // link.
            Assert.Equal(1, (int)s.Json("/ACommon/SaveCCode", F("cc", 9601, "cn", name, "co", 7, "iu", 1))["obj"]);
            Assert.Equal(7, N("SELECT corder FROM comcode WHERE ccode = 9601 AND cname = @0 AND isuse = 1", name));
            Assert.Contains("schIpt('4', '9601', '" + name + "')", Get(s, "/Content/homeDepth2.htm"));
            var quoted = Uniq("Children's ");   // a quote stays inside the script string and the page text
            Assert.Equal(1, (int)s.Json("/ACommon/SaveCCode", F("cc", 9601, "cn", quoted, "iu", 1))["obj"]);
            Assert.Contains("schIpt('4', '9601', '" + quoted.Replace("'", "\\u0027") + "'); \">" + quoted.Replace("'", "&#39;") + "</a>", Get(s, "/Content/homeDepth2.htm"));

            // Without co the order stays; an unused code leaves the menu.
            Assert.Equal(1, (int)s.Json("/ACommon/SaveCCode", F("cc", 9601, "cn", name, "iu", 0))["obj"]);
            Assert.Equal(7, N("SELECT corder FROM comcode WHERE ccode = 9601 AND isuse = 0"));
            Assert.DoesNotContain(name, Get(s, "/Content/homeDepth2.htm"));
            // A code not in comcode returns 9995.
            Assert.Equal(9995, (int)s.Json("/ACommon/SaveCCode", F("cc", 999999, "cn", "x"))["code"]);
        }

        [Fact]
        public void SetFrontDepthHtmlWritesTheSearchMenuOfTheCodes()
        {
            var s = Admin();
            // Regenerates the file and answers 200. Splitting on msCont gives 6 pieces, which
            // means the text occurs five times.
            Assert.Equal(200, (int)s.Send("/ACommon/SetFrontDepthHtml").StatusCode);
            var html = Get(s, "/Content/homeDepth2.htm");
            Assert.Equal(6, html.Split(new[] { "msCont" }, StringSplitOptions.None).Length);
            // Code 9603 is written as a typejob list item, and item 40 under 9604 as a schIpt('6',
            // '9604', ...) link.
            Assert.Contains("<li id=\"lijob9603\" name=\"typejob\" data=\"건설\">", html);
            Assert.Contains("<li id=\"lijob40\"><a href=\"javascript: schIpt('6', '9604', '토목'); \">", html);
        }

        [Fact]
        public void LeftMenuToggleSetsAndClearsItsCookie()
        {
            var s = Admin();
            // b true sets the leftmenutoggle cookie to active; b false removes it, so Cookie
            // returns null.
            Assert.Equal(1, (int)s.Json("/ACommon/LeftMenuToggle", F("b", "true"))["obj"]);
            Assert.Equal("active", s.Cookie("leftmenutoggle"));
            Assert.Equal(1, (int)s.Json("/ACommon/LeftMenuToggle", F("b", "false"))["obj"]);
            Assert.Null(s.Cookie("leftmenutoggle"));
        }
    }
}
