/*
 * Exercises the admin ACommon actions for terms, categories, courses, packages, books and NCS
 * codes, reading "obj" or "code" and verifying the stored rows with SQL through Q. Each test
 * builds its own data using random suffixes from U and Y, so it does not depend on seed rows. The
 * helpers Term, Cg, Course and Tree save through an action and then look up the new key by the
 * unique value they just wrote. Multi sends the form fields plus small text files as multipart,
 * for actions that take uploads.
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
    // Admin: terms, categories, courses, books and NCS codes.
    public class CourseTests
    {
        /// <summary>
        /// U gives six digits, 100000 to 999999, and Y gives 3000 to 8999, because the upper bound
        /// of Next is exclusive. Q turns a null scalar into 0, since that is what Convert.ToInt32
        /// does with null.
        /// </summary>
        static readonly Random R = new Random();
        static string U() => R.Next(100000, 999999) + "";
        static string Y() => R.Next(3000, 9000) + "";
        static int Q(string sql, params object[] a) => Convert.ToInt32(Site.Scalar(sql, a));

        // each test (an instance) logs in
        readonly Site a = new Site(Site.Admin);

        public CourseTests()
        {
            a.Login("admin", "Admin!2345");
        }

        static Dictionary<string, string> Form(object[] kv) => Site.Form(kv);

        JObject P(string path, params object[] kv) => a.Json("/ACommon/" + path, Form(kv));
        /// <summary>
        /// O casts "obj" to int and throws when "obj" is not numeric; C reads "code" instead.
        /// </summary>
        int O(string path, params object[] kv) => (int)P(path, kv)["obj"];
        int C(string path, params object[] kv) => (int)P(path, kv)["code"];
        /// <summary>
        /// Keeps the order of the reply, so assertions on Nos also check ordering.
        /// </summary>
        static int[] Nos(JObject j, string no = "cmno") => j["obj"].Select(x => (int)x[no]).ToArray();

        JObject Multi(string path, object[] kv, params string[] files)
        {
            // Each file name serves as its form field name, its content and, with ".txt" added,
            // its upload name. The CMSave test checks for orgname 'fgnocm.txt'.
            var c = new MultipartFormDataContent();
            foreach (var f in Form(kv)) c.Add(new StringContent(f.Value), "\"" + f.Key + "\"");
            foreach (var f in files) c.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(f)), "\"" + f + "\"", "\"" + f + ".txt\"");
            return a.Json("/ACommon/" + path, c);
        }

        int Term(string y, string s)
        {
            // The TermSave reply is ignored and tmno is looked up by year and sequence, so an
            // existing pair also yields its tmno.
            P("TermSave", "Term.tyear", y, "Term.tseq", s);
            return Q("SELECT tmno FROM term WHERE tyear = @0 AND tseq = @1", y, s);
        }

        int Cg(int pcgno = 0)
        {
            // A "T" plus six random digits serves as both the unique code and the name.
            var code = "T" + U();
            Assert.Equal(1, O("CGSave", "cgcode", code, "cgname", code, "isuse", 1, "pcgno", pcgno));
            return Q("SELECT cgno FROM cg WHERE cgcode = @0", code);
        }

        /// <summary>
        /// Caller pairs are appended after the defaults. The CMSave edit below shows that a
        /// repeated key takes the later value: a far-future retimeymd replaces the earlier one.
        /// </summary>
        int Course(params object[] kv) =>
            O("CMSave", new object[] { "CM.cname", "C" + U(), "CM.isuse", 1, "CM.retimeymd", "2099-12-31" }.Concat(kv).ToArray());

        // a code at each depth 0..4 under a new type: [t, m, b, d, u, ntype]
        int[] Tree()
        {
            // ntype is a random new root. p carries the previous depth's ncsno into the parent
            // field for the next depth: ntype at depth 0, then ntno, nmno, nbno and ndno.
            int ntype = R.Next(1000, 100000000), p = ntype;
            var no = new int[6];
            for (int d = 0; d < 5; d++)
            {
                var name = "N" + d + "_" + ntype;
                // Depths 0 to 3 get codes "1" to "4", and depth 4 gets "U" plus ntype, so the leaf
                // code is unique per tree.
                Assert.Equal(1, O("NCSSave", "ndepth", d, "ntype ntno nmno nbno ndno".Split()[d], p, "ncscode", d < 4 ? d + 1 + "" : "U" + ntype, "ncsname", name));
                p = no[d] = Q("SELECT ncsno FROM ncs WHERE ndepth = @0 AND ncsname = @1", d, name);
            }
            // ntype goes last, so Take(5) yields just the five ncsno values.
            no[5] = ntype;
            return no;
        }

        /// <summary>
        /// Counts how many of a tree's five rows still exist.
        /// </summary>
        static int Left(int[] t) => Q($"SELECT COUNT(*) FROM ncs WHERE ncsno IN ({string.Join(",", t.Take(5))})");

        [Fact]
        public void TermSaveRefusesATermTwice()
        {
            // s is text, so s + 1 appends a digit ("123456" becomes "1234561"), which is why the
            // check compares strings.
            string y = Y(), s = U();
            var tmno = Term(y, s);
            var dup = P("TermSave", "Term.tyear", y, "Term.tseq", s);
            // A repeat is refused with code 9995 and obj -1, both checked in one string.
            Assert.Equal("9995 -1", dup["code"] + " " + dup["obj"]);
            Assert.Equal(1, O("TermSave", "Term.tmno", tmno, "Term.tyear", y, "Term.tseq", s + 1));
            Assert.Equal(s + 1, Q("SELECT tseq FROM term WHERE tmno = @0", tmno) + "");
        }

        [Fact]
        public void CGSaveAddsEditsDeletesAndRefusesACodeTwice()
        {
            var cgno = Cg();
            var code = Site.Scalar("SELECT cgcode FROM cg WHERE cgno = @0", cgno);
            // Saving an existing code without a cgno is refused with -1.
            Assert.Equal(-1, O("CGSave", "cgcode", code, "cgname", "other"));
            Assert.Equal(1, O("CGSave", "cgno", cgno, "cgcode", code, "cgname", "renamed", "isuse", 1));
            // Sending only cgno and isdel marks the row deleted but keeps it and its new name.
            Assert.Equal(1, O("CGSave", "cgno", cgno, "isdel", 1));
            Assert.Equal(1, Q("SELECT COUNT(*) FROM cg WHERE cgno = @0 AND cgname = 'renamed' AND isdel = 1", cgno));
        }

        [Fact]
        public void CGGetReadsOneOrTheChildrenInUse()
        {
            // gone is deleted first, so listing by pcgno returns only child.
            int top = Cg(), child = Cg(top), gone = Cg(top);
            P("CGSave", "cgno", gone, "isdel", 1);
            Assert.Equal(top, (int)P("CGGet", "cgno", child)["obj"]["pcgno"]);
            Assert.Equal(new[] { child }, Nos(P("CGGet", "pcgno", top), "cgno"));
            // Sending neither cgno nor pcgno gives 9996.
            Assert.Equal(9996, C("CGGet"));
        }

        [Fact]
        public void CMSaveWritesTheCourseFileAndLists()
        {
            string y = Y(), bk = "B" + U();
            P("BookSave", "Book.bkname", bk);
            int tmno = Term(y, U()), bkno = Q("SELECT bkno FROM book WHERE bkname = @0", bk), pre = Course();
            // Two users, one book and one prerequisite, which the count below adds up.
            var f = new object[] { "CM.cname", "C", "CM.tmno", tmno, "CM.infee", 300, "CM.isuse", 1, "CM.retimeymd", "2030-12-31",
                "CM.setimeymd", "2031-01-31", "CM.getimeymd", "2031-02-28", "CM.bknos", bkno, "CM.cmnospre", pre, "CM.usernos", "2,3" };
            var cm = (int)Multi("CMSave", f, "fgnocm")["obj"];
            // The uploaded file is joined by its name, tyear is taken from the term, outfee equals
            // the infee of 300, and retime is set to the end of the given day.
            Assert.Equal(1, Q("SELECT COUNT(*) FROM cm c JOIN file f ON f.fgno = fgnocm AND orgname = 'fgnocm.txt' WHERE cmno = @0 AND tyear = @1 AND outfee = 300 AND retime = '2030-12-31 23:59:59'", cm, y));
            // Expected total is 2 cmpr rows (users 2 and 3), plus 1 cmbook, plus 1 prerequisite
            // relay, plus 1 joined cmev/cmmenu row, which makes 5.
            Assert.Equal(5, Q("SELECT (SELECT COUNT(*) FROM cmpr WHERE cmno = @0) + (SELECT COUNT(*) FROM cmbook WHERE cmno = @0) + (SELECT COUNT(*) FROM cmrelay WHERE cmno = @0 AND rcmno = @1 AND ispre = 1) + (SELECT COUNT(*) FROM cmev JOIN cmmenu USING (cmno) WHERE cmno = @0)", cm, pre));

            Site.Scalar("INSERT INTO cminning (cmno, userno) VALUES (@0, 2), (@0, 3)", cm);
            // Replaces the usernos value "2,3" with just user 3 for the edit.
            f[f.Length - 1] = 3;
            Assert.Equal(cm, O("CMSave", f.Concat(new object[] { "CM.cmno", cm, "CM.retimeymd", "2099-12-31" }).ToArray()));
            // Only user 3 remains in cmpr, and the cminning sum is 3 rather than 5, so user 2 no
            // longer counts there.
            Assert.Equal("3 3", Site.Scalar("SELECT CONCAT((SELECT GROUP_CONCAT(userno) FROM cmpr WHERE cmno = @0), ' ', (SELECT SUM(userno) FROM cminning WHERE cmno = @0))", cm));
            // After the edit, rstime is today, setime is null and retime comes from the later
            // retimeymd.
            Assert.Equal(1, Q("SELECT COUNT(*) FROM cm WHERE cmno = @0 AND rstime = CURDATE() AND setime IS NULL AND retime = '2099-12-31 23:59:59'", cm));
            // An unknown cmno gives obj 0.
            Assert.Equal(0, O("CMSave", "CM.cmno", 999999999, "CM.cname", "x", "CM.ismaster", 1));
        }

        [Fact]
        public void CMGetFiltersTheCourses()
        {
            int cg = Cg(), tmno = Term(Y(), U());
            int c1 = Course("CM.cgno", cg, "CM.cname", "Alpha"), c2 = Course("CM.cgno", cg, "CM.cname", "Beta", "CM.cshape", 1),
                off = Course("CM.cgno", cg, "CM.isuse", 0), master = Course("CM.cgno", cg, "CM.ismaster", 1),
                past = Course("CM.cgno", cg, "CM.tmno", tmno, "CM.retimeymd", "2020-01-01");
            // Every query is limited to the new category; the extra pairs are appended.
            int[] get(params object[] kv) => Nos(P("CMGet", new object[] { "cgno", cg }.Concat(kv).ToArray()));
            // The default list is newest first (highest cmno first), includes the master and past
            // courses, and leaves out the isuse 0 course.
            Assert.Equal(new[] { past, master, c2, c1 }, get());
            Assert.Equal(new[] { past, master, off, c2, c1 }, get("isall", 1));
            // ismaster 91 drops the master course, and iscurrent drops the course whose retime has
            // passed.
            Assert.Equal(new[] { past, c2, c1 }, get("ismaster", 91));
            Assert.Equal(new[] { c2, c1 }, get("ismaster", 0, "iscurrent", 1));
            Assert.Equal(new[] { past }, get("tmno", tmno));
            // The name filter matches part of the name: "et" finds Beta.
            Assert.Equal(new[] { c2 }, get("cname", "et", "cshape", 1));
            // Both the comma list and the single notcmno exclude courses.
            Assert.Equal(new[] { c1 }, get("notcmnos", master + "," + past, "notcmno", c2));
            Assert.Equal(new[] { c2 }, get("cshapes", "1,5"));
            // orderby replaces newest-first, and "a" matches both names.
            Assert.Equal(new[] { c1, c2 }, get("orderby", "a.cname", "cname", "a"));
            // The four default courses fit on page 1, and page 2 is empty.
            Assert.Equal(4, get("pno", 1).Length);
            Assert.Empty(get("pno", 2));
        }

        [Fact]
        public void CMPCSaveKeepsAPackagesCourses()
        {
            int c1 = Course(), c2 = Course(), c3 = Course();
            // Entries are separated by semicolons, with colon-separated fields. The second field
            // is the cmno, the third becomes dseq, and the seventh becomes infee:
            // "0:c1:2:100:50:20:80:40" stores dseq 2 and infee 80.
            var pc = O("CMPCSave", "CM.cname", "P", "savedata", $"1:{c1}:1:100:50:10:90:45;1:{c2}:2:0:0:0:0:0");
            P("CMPCSave", "CM.cmno", pc, "CM.cname", "P", "savedata", $"0:{c1}:2:100:50:20:80:40;1:{c3}:1:0:0:0:0:0");
            string rows() => (string)Site.Scalar("SELECT GROUP_CONCAT(cmno, ':', dseq, ':', infee ORDER BY cmno) FROM cmpccm WHERE pcno = @0", pc);
            // The stored rows follow the latest savedata, so c2, which was left out of the second
            // save, is gone.
            Assert.Equal($"{c1}:2:80,{c3}:1:0", rows());
            // A payitem now references the package and c1.
            Site.Scalar("INSERT INTO payitem (payno, ptype, itemno, pcno, userno) VALUES (0, 0, @1, @0, 3)", pc, c1);
            // With that payment present, c1 is updated to 3:70 and c3 is kept, but c2 is not added
            // back even though it is listed.
            Assert.Equal(pc, O("CMPCSave", "CM.cmno", pc, "CM.cname", "P", "savedata", $"0:{c1}:3:100:50:30:70:35;1:{c2}:2:0:0:0:0:0;0:{c3}:1:0:0:0:0:0"));
            Assert.Equal($"{c1}:3:70,{c3}:1:0", rows());
        }

        [Fact]
        public void CMDelHidesACourseButNotOnePaidFor()
        {
            int c = Course(), paid = Course();
            // A payitem on this course makes CMDel answer with code 1 and leave it undeleted, so
            // only one of the two gets isdel.
            Site.Scalar("INSERT INTO payitem (payno, ptype, itemno, userno) VALUES (0, 0, @0, 3)", paid);
            Assert.Equal(1, O("CMDel", "cmno", c));
            Assert.Equal(1, C("CMDel", "cmno", paid));
            Assert.Equal(1, Q("SELECT SUM(isdel) FROM cm WHERE cmno IN (@0, @1)", c, paid));
        }

        [Fact]
        public void CMSeqSaveSetsIsseq()
        {
            var c = Course();
            Assert.Equal(1, O("CMSeqSave", "cmno", c, "isseq", 1));
            Assert.Equal(1, Q("SELECT isseq FROM cm WHERE cmno = @0", c));
        }

        [Fact]
        public void CMCreateByCMMasterCopiesTheMasters()
        {
            var cg = Cg();
            var m = Course("CM.cgno", cg, "CM.ismaster", 1, "CM.fee", 70);
            // One master in the category yields exactly one new course.
            var made = Nos(P("CMCreateByCMMaster", "cgno", cg)).Single();
            // The copy has a larger cmno and ismaster 2, and keeps the fee and category.
            Assert.Equal(1, Q("SELECT COUNT(*) FROM cm WHERE cmno = @0 AND cmno > @1 AND ismaster = 2 AND fee = 70 AND cgno = @2", made, m, cg));
            // The front-end sub-course list of the master shows the copy.
            Assert.Equal(made, (int)new Site(Site.Front).Json("/FOCommon/GetSubCm", Form(new object[] { "cmno", m }))["obj"].Single()["cmno"]);
            Assert.Empty(Nos(P("CMCreateByCMMaster", "cgno", Cg())));
        }

        [Fact]
        public void CMPRPfeeSetsTheFees()
        {
            int c1 = Course("CM.usernos", 3), c2 = Course("CM.usernos", "2,3");
            // sd pairs cmno:fee, and obj counts the two rows updated for user 3. The total of 1200
            // = 500 + 700 shows that user 2's row in c2 adds nothing.
            Assert.Equal(2, O("CMPRPfee", "userno", 3, "sd", $"{c1}:500;{c2}:700"));
            Assert.Equal(1200, Q("SELECT SUM(pfee) FROM cmpr WHERE cmno IN (@0, @1)", c1, c2));
        }

        [Fact]
        public void CMForChangeListsTheOtherCourses()
        {
            var cg = Cg();
            int c = Course("CM.cgno", cg), other = Course("CM.cgno", cg);
            // A deleted course in the same category is left out, as is c itself.
            P("CMDel", "cmno", Course("CM.cgno", cg));
            Assert.Equal(new[] { other }, Nos(P("CMForChange", "cmno", c)));
        }

        [Fact]
        public void BooksAreSavedWithFilesFoundAndDeleted()
        {
            var n = "B" + U();
            // Both file fields get saved, so fgno and fgnothumb are above zero.
            Assert.Equal(1, (int)Multi("BookSave", new object[] { "Book.bkname", n + "a" }, "fgno", "fgnothumb")["obj"]);
            var bk = Q("SELECT bkno FROM book WHERE bkname = @0 AND fgno > 0 AND fgnothumb > 0", n + "a");
            P("BookSave", "Book.bkname", n + "c");
            Assert.Equal(1, O("BookSave", "Book.bkno", bk, "Book.bkname", n + "b"));
            // The search matches the shared prefix and lists the renamed "b" before "c".
            Assert.Equal(new[] { n + "b", n + "c" }, P("BookFind", "bkname", n)["obj"].Select(x => (string)x["bkname"]));
            Assert.Equal(1, O("BookDel", "bkno", bk));
            // Deleting the same book again gives 9995, and only the "c" book is still found.
            Assert.Equal(9995, C("BookDel", "bkno", bk));
            Assert.Single(P("BookFind", "bkname", n)["obj"]);
        }

        [Fact]
        public void NCSSaveWritesEachDepthAndRefusesACodeTwice()
        {
            var t = Tree();
            // Refused at depth 0 although written "01" instead of the "1" that Tree saved, and
            // refused at depth 4 for repeating the leaf code.
            Assert.Equal(-1, O("NCSSave", "ndepth", 0, "ntype", t[5], "ncscode", "01"));
            Assert.Equal(-1, O("NCSSave", "ndepth", 4, "ndno", t[3], "ncscode", "U" + t[5]));
            Assert.Equal(1, O("NCSSave", "ncsno", t[2], "ndepth", 2, "nmno", t[1], "ncscode", 7, "ncsname", "b"));
            // After the edit, the depth-2 acode is "010207", while its child keeps "01020304".
            // acode joins each level's two-digit code.
            Assert.Equal("010207 01020304", Site.Scalar("SELECT GROUP_CONCAT(acode ORDER BY ncsno SEPARATOR ' ') FROM ncs WHERE ncsno IN (@0, @1)", t[2], t[3]));
        }

        [Fact]
        public void NCSGetHierarchyAndFindReadTheCodes()
        {
            var t = Tree();
            // Looking up a depth-0 node lists its depth-1 child.
            Assert.Equal(new[] { t[1] }, Nos(P("NCSGet", "ndepth", 0, "ncsno", t[0]), "ncsno"));
            // The hierarchy gives the node under "ncs" and its four ancestors, top down, under
            // "ncss".
            var h = P("NCSGetHierarchy", "ndepth", 4, "ncsno", t[4])["obj"];
            Assert.Equal("U" + t[5], (string)h["ncs"]["acode"]);
            Assert.Equal(t.Take(4), h["ncss"].Select(x => (int)x["ncsno"]));
            Assert.Equal(t[5], (int)P("NCSGetHierarchy", "ndepth", 0, "ncsno", t[0])["obj"]["ncs"]["ntype"]);
            // Found by depth and the exact unique name Tree gave it.
            Assert.Equal(new[] { t[3] }, Nos(P("NcsFind", "ncsdepth", 3, "ncsname", "N3_" + t[5]), "ncsno"));
        }

        [Fact]
        public void NCSBatchAddsUnits()
        {
            var t = Tree();
            // Each entry is parent:name:code; the quote in the name is stored as written, and obj
            // counts the two added rows.
            Assert.Equal(2, O("NCSBatch", "datas", $"{t[3]}:Unit 'a':A1;{t[3]}:Unit b:B1"));
            // The expected 3 is the two new units plus the leaf Tree already saved.
            Assert.Equal(3, Q("SELECT COUNT(*) FROM ncs WHERE ndepth = 4 AND pno = @0 AND ncsname IN ('Unit ''a''', 'Unit b', @1)", t[3], "N4_" + t[5]));
        }

        [Fact]
        public void NCSDelDeletesCodesNotInUse()
        {
            int[] t = Tree(), free = Tree();
            // A course referencing t[3] puts that tree in use.
            Course("CM.isrefund", 1, "CM.ncsnos", t[3]);
            // Checking the used root gives -1; deleting at depth 1 answers with code 1. The
            // unreferenced leaf t[4] is deleted with obj 1.
            Assert.Equal(-1, O("NCSDelCheck", "ndepth", 0, "ncsno", t[0]));
            Assert.Equal(1, C("NCSDel", "ndepth", 1, "ncsno", t[1]));
            Assert.Equal(1, O("NCSDel", "ndepth", 4, "ncsno", t[4]));
            // On the free tree, the check at depth 1 reports 3, and deleting at depth 2 removes 3
            // rows. NCSDelNew at the root then reports 2, the root and depth-1 node that were
            // left.
            Assert.Equal(3, O("NCSDelCheck", "ndepth", 1, "ncsno", free[1]));
            Assert.Equal(3, O("NCSDel", "ndepth", 2, "ncsno", free[2]));
            Assert.Equal(2, O("NCSDelNew", "ndepth", 0, "ncsno", free[0]));
            // t keeps 4 rows (five minus the deleted leaf), and free keeps none.
            Assert.Equal("4 0", Left(t) + " " + Left(free));
        }
    }
}
