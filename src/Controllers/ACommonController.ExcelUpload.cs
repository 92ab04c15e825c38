/*
 * Reads an uploaded Excel sheet into typed rows and runs one of several batch imports chosen by
 * uploadjob, such as exam enrolments, exam results, lecture enrolments, NCS units, users, course
 * sessions, questions, contents, documents and grades. Each branch reads rows with ExcelToEntity,
 * checks them against the sheet itself and against lookups made through Dao, then either saves a
 * batch or returns every row with a status string in value for the client to review. Some branches
 * stop at the first bad row with code 1. Others mark each row and keep going. The branches share
 * only the reply slot o, the reused counters index and total, and the session user in SUserInfo.
 * Every sheet value that goes into a comma-joined IN list passes through ToSqlLiteral first.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using ICSharpCode.SharpZipLib.Zip;
using GARVEDOR.Base.Lib;
using GARVEDOR.Base.ENUM;
using GARVEDOR.Model;

#endregion

namespace GARVEDOR.Base.Controllers
{
    public partial class ACommonController : BaseController
    {
        /// <summary>
        /// Dispatches on uploadjob to one Excel import. Every branch leaves its result in o. A
        /// missing file, an unknown job, or a branch that never sets o falls through to the generic
        /// "check the Excel file" reply at the end. Exceptions are caught and returned as code 1
        /// with the exception message.
        /// </summary>
        [HttpPost]
        public JsonResult UploadExcel(string uploadjob, string p, HttpPostedFileBase uploadfile, int intval = -1, int intval2 = -1)
        {
            // o is the single reply slot for every branch. It starts null, and the check after the
            // catch turns any path that leaves it null into the generic "check the Excel file"
            // reply. A branch must therefore assign o before its break, or the client sees that
            // generic message instead of the branch's own result.
            JsonResult o = null;

            // One try spans all branches. Any exception thrown while reading the sheet, converting
            // a cell, calling Dao or taking First() of an empty result ends the request as a code
            // 1 reply carrying the exception's message.
            try
            {
                // Without a file no branch runs, o stays null, and the generic reply is returned.
                if (uploadfile != null)
                {
                    // uploadjob is matched exactly, case included, and an unrecognised job leaves
                    // o null. All case sections share one scope, so index (declared under
                    // examuserbatch) and total (declared under lectbatch) are reassigned, not
                    // redeclared, by the sections that follow them.
                    switch (uploadjob)
                    {
                        // Enrols the sheet's users in exam intval. Validation stops at the first
                        // blank id, in-sheet duplicate, existing enrolment or unknown id and names
                        // that row with code 1. The batch is saved only when every row has passed.
                        case "examuserregbatch":
                            // Each sheet row becomes an ExamUser. rno and value are filled in by
                            // the loop below, not taken from the sheet. ToList lets the rows be
                            // counted and scanned many times without reading the file again.
                            var uploadUsers = new ExcelToEntity(uploadfile).Read<ExamUser>(2, 1).ToList();
                            // The current enrolments of exam intval are fetched once and searched
                            // per row, so users who are already registered can be rejected.
                            var registeredUsers = Dao.Get<ExamUser>("exam.examusers", new Hashtable { { "exno", intval } });

                            // An empty sheet is refused before any further query runs.
                            if (uploadUsers.Count() < 1)
                            {
                                o = JsonBack(new JsonRtn { code = 1, msg = "데이터가 없습니다." });
                                break;
                            }

                            // idx is incremented as it is assigned to rno, so inside the loop the
                            // current row's 1-based number is idx - 1, which is the figure the
                            // messages report. For the third row, rno is 3, idx has become 4, and
                            // the message says 3.
                            var idx = 1;

                            foreach (var item in uploadUsers)
                            {
                                item.rno = idx++;
                                // Every row is stamped with the normal status string. Nothing else
                                // in this branch assigns another status, because a bad row returns
                                // at once. The later filters on that string therefore keep all
                                // rows.
                                item.value = "정상";

                                // A userid made only of spaces counts as blank, because it is
                                // trimmed before the test.
                                if (String.IsNullOrEmpty(item.userid.Trim()))
                                {
                                    // The reply names the 1-based sheet row whose id is blank and
                                    // ends the request at once.
                                    o = JsonBack(new JsonRtn { code = 1, msg = (idx - 1) + "번째 데이터의 id가 공란입니다." });
                                    return o;
                                }

                                // This compares untrimmed userids, so " a" and "a" are not treated
                                // as duplicates. It is O(n²) over the sheet.
                                if (uploadUsers.Where(w => w.userid == item.userid).Count() > 1)
                                {

                                    o = JsonBack(new JsonRtn { code = 1, msg = (idx - 1) + "번째 데이터의 대상자가 중복됩니다." });
                                    return o;
                                }

                                // Each row is matched by exact userid against the enrolments
                                // loaded above. A single user who is already enrolled rejects the
                                // whole sheet.
                                if (registeredUsers.Where(w => w.userid == item.userid).Count() > 0)
                                {

                                    o = JsonBack(new JsonRtn { code = 1, msg = (idx - 1) + "번째 데이터의 회원이 이미 등록되어 있습니다." });
                                    return o;
                                }
                            }

                            // Every userid is quoted by ToSqlLiteral and comma-joined into one
                            // IN-list value. For example, ids a1 and b'2 give 'a1','b''2'.
                            // usertype 1 is passed with the list to the user lookup.
                            var userids = string.Join(",", uploadUsers.Where(w => w.value == "정상").Select(s => ToSqlLiteral(s.userid)));
                            var users = Dao.Get<Users>("users.usersbyuserids",
                                           new Hashtable { { "usertype", 1 }, { "userids", userids } });

                            // ToList takes a snapshot of the rows before the loop writes username
                            // and userno onto them.
                            foreach (var item in uploadUsers.Where(w => w.value == "정상").ToList())
                            {
                                // Lookup results are matched back to rows by exact, case-sensitive
                                // string equality on userid, and the first match wins.
                                var user = users.Where(w => w.userid == item.userid).FirstOrDefault();
                                // A site admin may only enrol users from their own asno. Otherwise
                                // the row is reported as an unregistered id.
                                if (user == null || (SUserInfo.IsSiteAdmin && SUserInfo.ASNo != user.asno))
                                {
                                    // rno was set in the first loop, so this message reports the
                                    // same 1-based row number as the earlier checks.
                                    o = JsonBack(new JsonRtn { code = 1, msg = item.rno + "번째 데이터의 id가 시스템에 등록된 id가 아닙니다." });
                                    return o;
                                }
                                else
                                {
                                    // Copying userno onto the row is what lets it into the saved
                                    // batch below. username is copied alongside it.
                                    item.username = user.username;
                                    item.userno = user.userno;
                                }
                            }

                            // First() throws if the exam does not exist, and the catch reports it.
                            var oExam = Dao.Get<Exam>("exam.exams", new Hashtable { { "exno", intval } }).First();
                            // The batch header carries the exam number, client IP, uploader and
                            // the exam's certdate and certindate. Ds collects one child per
                            // resolved user and goes to the save together with the header.
                            var examUserBatch = new ExamUser
                            {
                                exno = intval,
                                uip = GetUserIP(),
                                certdate = oExam.certdate,
                                certindate = oExam.certindate,
                                uno = SUserInfo.UserNo,
                                Ds = new List<ExamUser>()
                            };

                            foreach (var item in uploadUsers.Where(w => w.value == "정상"))
                            {
                                // Rows without a resolved userno are silently left out of the
                                // saved batch.
                                if (item.userno > 0)
                                {
                                    // Each child holds only the userno and the fixed starting
                                    // values status 1, pstatus 4 and avrg 0. The exam and audit
                                    // fields sit on the parent object.
                                    examUserBatch.Ds.Add(new ExamUser
                                    {
                                        userno = item.userno,
                                        status = 1,
                                        pstatus = 4,
                                        avrg = 0
                                    });
                                }
                            }

                            // The value returned by the regbatch save is wrapped by JsonOK and
                            // becomes the reply.
                            o = JsonOK(Dao.Save<ExamUser>("exam.examuser.regbatch", examUserBatch), false);

                            break;
                        // Checks an exam-result sheet against the enrolments of exam intval. No
                        // single bad row stops the branch. Each row gets a status in value, valid
                        // rows get a converted pass flag and converted scores, and the whole list
                        // goes back with code OK. Nothing is saved here.
                        case "examuserbatch":

                            var listExamUser = new ExcelToEntity(uploadfile).Read<ExamUser>(2, 1).ToList();

                            // An empty sheet is refused with code 1.
                            if (listExamUser.Count() < 1)
                            {
                                o = JsonBack(new JsonRtn { code = 1, msg = "데이터가 없습니다." });
                                break;
                            }

                            // More than 1000 rows are refused. Exactly 1000 rows are accepted.
                            if (listExamUser.Count() > 1000)
                            {
                                o = JsonBack(new JsonRtn { code = 1, msg = "1000개 이하의 데이터만 업로드해주세요.", obj = "" });
                                break;
                            }

                            // Only enrolments of exam intval with pstatus 1 count as targets. A
                            // row whose user is enrolled under another pstatus is marked as not a
                            // target.
                            var listAppendExam = Dao.Get<ExamUser>("exam.examusers",
                                new Hashtable
                                {
                                    { "exno", intval },
                                    { "pstatus", 1 }
                                });

                            // index numbers the rows from 1 for rno. It is declared here and
                            // reused by the sections that follow.
                            var index = 1;


                            foreach (ExamUser item in listExamUser)
                            {
                                item.rno = index++;
                                item.value = "정상";

                                // The raw sheet columns end in 2. Copying them into username and
                                // userid first means the lookups below, and the rows returned to
                                // the client, use the plain field names.
                                item.username = item.username2;
                                item.userid= item.userid2;
                                // The row's userid comes from userid2, so the target-list and
                                // duplicate checks run before the blank-field check. A blank
                                // userid reports "not a target" first.
                                if (listAppendExam.Where(w => w.userid == item.userid).Count() < 1)
                                {
                                    // continue keeps this status and skips every later check and
                                    // conversion, so a failed row keeps ispass and the epoint
                                    // fields exactly as they were read.
                                    item.value = "대상자 아님";
                                    continue;
                                }

                                // This counts the sheet's userid2 values, so the same person
                                // appearing twice marks every copy as a duplicate.
                                if (listExamUser.Where(w => w.userid2 == item.userid).Count() > 1)
                                {
                                    item.value = "대상자 중복";
                                    continue;
                                }

                                // Empty text fails this test, but text made only of whitespace
                                // passes it.
                                if (string.IsNullOrEmpty(item.username2) || string.IsNullOrEmpty(item.userid2))
                                {
                                    item.value = "이름/ID 불량";
                                    continue;
                                }
                                // ispass2 must be exactly one of the two accepted words for pass
                                // and fail, with no trimming. A cell with a trailing space is
                                // therefore marked bad.
                                if (string.IsNullOrEmpty(item.ispass2) || (!"합격".Equals(item.ispass2) && !"불합격".Equals(item.ispass2)) )
                                {
                                    item.value = "합격여부 불량";
                                    continue;
                                }
                                // All three score texts must be present. Only their presence is
                                // checked here, not whether they are numeric.
                                if (string.IsNullOrEmpty(item.epoint21) || string.IsNullOrEmpty(item.epoint22)
                                    || string.IsNullOrEmpty(item.epoint23))
                                {
                                    item.value = "점수 불량";
                                    continue;
                                }
                                // Requires the name to match too. A matching id with a different
                                // name leaves userno 0 and is marked as a bad name/id.
                                item.userno = listAppendExam.Where(w => w.userid == item.userid)
                                    .ToList().Where(w => w.username == item.username)
                                    .Select(s => s.userno).FirstOrDefault();
                                // userno stays 0 when the id and name pair is not among the
                                // targets, and that is the case this name/id status covers.
                                if (item.userno == 0)
                                {
                                    item.value = "이름/ID 불량";
                                    continue;
                                }
                                // The pass word maps to 1 and the fail word to 0. The check above
                                // ensures no other value gets this far.
                                item.ispass = item.ispass2 == "합격" ? 1 : 0;
                                // Each score text goes through GetDouble and is narrowed to
                                // float?. The ?? "" hands GetDouble an empty string instead of
                                // null.
                                item.epoint1 = (float?)GetDouble(item.epoint21 ?? "");
                                item.epoint2 = (float?)GetDouble(item.epoint22 ?? "");
                                item.epoint3 = (float?)GetDouble(item.epoint23 ?? "");
                            }

                            // Only validates and converts the rows. Code 1000 returns them with
                            // per-row status and nothing is saved.
                            o = JsonBack(new JsonRtn { code = (long)JSONCode.OK, obj = listExamUser });
                            break;
                        // Validates a lecture-enrolment sheet in stages and returns every row with
                        // its status. Nothing is saved here. Each stage works only on rows still
                        // marked normal, and after each stage the list is returned early once none
                        // remain.
                        case "lectbatch":

                            var listLect = new ExcelToEntity(uploadfile).Read<Lect>(2, 1).ToList();

                            if (listLect.Count() < 1)
                            {
                                o = JsonBack(new JsonRtn { code = 1, msg = "데이터가 없습니다." });
                                break;
                            }

                            // index is reset after its use in the previous section. total gives
                            // every row the sheet's row count in pagetotalcount.
                            index = 1;
                            var total = listLect.Count();

                            foreach (var item in listLect)
                            {
                                item.rno = index++;
                                item.pagetotalcount = total;
                                item.value = "정상";
                                // All spaces are removed, inner ones included, so "ab cd" becomes
                                // "abcd". The duplicate check and the user lookup both use this
                                // cleaned id.
                                item.userid = item.userid.Replace(" ", "");

                                // Thousands separators are stripped before parsing, so "12,000"
                                // gives 12000. A null cell is treated as empty text.
                                item.payamt = GetInt((item.payamt2 ?? "").Replace(",", ""));
                                item.payamtcash = GetInt((item.payamtcash2 ?? "").Replace(",", ""));
                                item.payamtcard = GetInt((item.payamtcard2 ?? "").Replace(",", ""));
                                // A package id below 1 or unparseable means no package (null).
                                // cmno 0 means no course, and a row needs at least one of the two.
                                item.pcno = GetInt(item.pcno2 ?? "") >= 1 ? GetInt(item.pcno2 ?? "") : (int?)null;
                                item.cmno = string.IsNullOrEmpty(item.cmno2) ? 0 : GetInt(item.cmno2);

                                // The checks form one else-if chain, so each row records only the
                                // first rule it breaks, in the order written.
                                if (item.cmno < 1 && item.pcno == null)
                                {
                                    // Reached when the course number is below 1 and no package
                                    // number could be taken from pcno2.
                                    item.value = "강좌ID, 패키지ID 공란";
                                }
                                else if (string.IsNullOrEmpty(item.userid) || item.userid.Trim() == "")
                                {
                                    // A userid that is empty after space removal is marked as a
                                    // bad id.
                                    item.value = "ID 불량";
                                }
                                else if (listLect.Count(w =>
                                    w.value == "정상" &&
                                    w.pcno2 == item.pcno2 &&
                                    w.cmno2 == item.cmno2 &&
                                    w.userid == item.userid
                                    ) > 1)
                                {
                                    // Reached when more than one normal row shares the same raw
                                    // pcno2 and cmno2 cells and the same cleaned userid. Earlier
                                    // rows are compared with their final status and cleaned id.
                                    // Later rows are compared as the sheet gave them, because the
                                    // loop has not reached them yet.
                                    item.value = "업로드 중복";
                                }
                                else if (!string.IsNullOrEmpty(item.ptypename) && SUserInfo.IsSiteAdmin)
                                {
                                    // A site administrator's sheet must leave the payment-method
                                    // column blank. A filled cell marks the row as using the wrong
                                    // upload form.
                                    item.value = "업로드양식 불량";
                                }
                                else if (!SUserInfo.IsSiteAdmin && (string.IsNullOrEmpty(item.ptypename) || item.ptypename.Trim() == ""))
                                {
                                    // Other users must name a payment method, and a blank or
                                    // whitespace-only cell is rejected.
                                    item.value = "결제방법 불량";
                                }
                                else if (
                                    item.ptypename == "현금+카드"
                                    && item.payamt != item.payamtcash + item.payamtcard || item.ptypename == "무료" && item.payamt > 0
                                   )
                                {
                                    // && binds tighter than ||, so this fires when a
                                    // cash-plus-card row's amounts do not add up, or when a free
                                    // row has a positive amount. For example, payamt 10000 with
                                    // cash 6000 and card 3000 gives 9000, which does not equal
                                    // 10000, so the row fails.
                                    item.value = "결제금액 불량";
                                }

                                // ptype is set even on rows that already failed. An unknown
                                // payment name becomes 0.
                                if (SUserInfo.IsSiteAdmin)
                                {
                                    // Site administrators always get ptype 9 and the fixed
                                    // contract payment name, whatever the row held.
                                    item.ptype = 9;
                                    item.ptypename = "위탁계약";
                                }
                                else
                                {
                                    // Maps each accepted payment name to its code: card 1,
                                    // transfer 2, virtual account 3, cash 4, cash plus card 5,
                                    // free 6 and contract 9.
                                    item.ptype =
                                        item.ptypename == "신용카드" ? 1 :
                                        item.ptypename == "계좌이체" ? 2 :
                                        item.ptypename == "가상계좌" ? 3 :
                                        item.ptypename == "현금" ? 4 :
                                        item.ptypename == "현금+카드" ? 5 :
                                        item.ptypename == "무료" ? 6 :
                                        item.ptypename == "위탁계약" ? 9 :
                                        0;

                                }

                            }

                            // Each of these early exits returns the per-row status list with code
                            // 1000 as soon as no valid row remains. This skips lookups that would
                            // get an empty IN list.
                            if (listLect.Count(x => x.value == "정상") < 1)
                            {
                                // The reply is the full list with per-row statuses under code OK,
                                // the same shape as the final reply.
                                o = JsonBack(new JsonRtn
                                {
                                    code = (long)JSONCode.OK,
                                    obj = listLect
                                });
                                break;
                            }

                            // Only rows still marked normal contribute ids, each quoted by
                            // ToSqlLiteral.
                            var userIds = string.Join(",", listLect
                                .Where(w => w.value == "정상")
                                .Select(s => ToSqlLiteral(s.userid)));

                            // Resolves the listed ids to users of usertype 1 in one query.
                            var savedUsers = Dao.Get<Users>("users.usersbyuserids",
                                           new Hashtable { { "usertype", 1 }, { "userids", userIds } });

                            foreach (var item in listLect
                                .Where(w => w.value == "정상"))
                            {
                                // The first user whose userid exactly matches the cleaned row id
                                // is used.
                                var user = savedUsers
                                    .Where(w => w.userid == item.userid)
                                    .FirstOrDefault();
                                // As in examuserregbatch, a site administrator may only use users
                                // from their own asno. Any other user counts as unregistered.
                                if (user == null || (SUserInfo.IsSiteAdmin && SUserInfo.ASNo != user.asno))
                                {
                                    // Here the row is marked and processing continues, instead of
                                    // the request ending.
                                    item.value = "등록된 ID 없음";

                                }
                                else
                                {
                                    // userno resolved here is what the enrolment duplicate checks
                                    // below compare against.
                                    item.username = user.username;
                                    item.userno = user.userno;
                                }
                            }

                            if (listLect.Count(x => x.value == "정상") < 1)
                            {
                                o = JsonBack(new JsonRtn
                                {
                                    code = (long)JSONCode.OK,
                                    obj = listLect
                                });
                                break;
                            }

                            // Fetches the course memberships of every package named by a remaining
                            // row. Each returned CM pairs a pcno with one cmno and carries pcname
                            // and cname. When every remaining row is a plain course, the joined
                            // pcnos string is empty.
                            var cms = Dao.Get<CM>("cm.cmpcsbycmnos",
                                    new Hashtable
                                    {
                                         { "pcnos", String.Join(",",  listLect.Where(w=>w.value=="정상"&&w.pcno!=null).Select(s=>s.pcno.Value ))  }
                                    });

                            // Only rows with a package take part in the package stage.
                            foreach (var item in listLect
                                .Where(w => w.value == "정상"
                                            && w.pcno != null))
                            {
                                // Any course row of the package serves to confirm that the package
                                // exists and to supply its name.
                                var cm = cms.Where(w => w.pcno == item.pcno.Value).FirstOrDefault();
                                if (cm == null)
                                {
                                    // A package id with no course rows is marked as an unknown
                                    // package code.
                                    item.value = "패키지코드 없음";
                                }
                                else
                                {
                                    // pcname is copied for display in the returned list.
                                    item.pcname = cm.pcname;
                                    // A package row without a course code is checked for enrolment
                                    // in any course of the package (a blank cell reads as "").
                                    if (string.IsNullOrEmpty(item.cmno2.Trim()))
                                    {

                                        // One query per package row, listing every course of the
                                        // package, returns existing enrolments across them.
                                        var duplicateCheck = Dao.Get<Lect>(
                                       "lect.checkuser3"
                                       , new Hashtable
                                       {
                                            { "cmnos", String.Join(",",  cms
                                                .Where(w=>w.pcno == item.pcno).Select(s=>s.cmno )) }
                                       });

                                        // The row is marked if its user appears in any returned
                                        // enrolment. The pcno and blank-cmno2 conditions already
                                        // hold at this point.
                                        for (var i = 0; i < duplicateCheck.Count(); i++)
                                        {
                                            if (item.userno == duplicateCheck[i].userno
                                                && item.pcno == cm.pcno && string.IsNullOrEmpty(item.cmno2.Trim()))
                                            {
                                                // The row is marked but still takes part in the
                                                // checks below.
                                                item.value = "이미 등록된 수강생입니다.";
                                            }
                                        }
                                    }
                                }
                                // A row with both codes must name a course that belongs to that
                                // package. Its enrolment is checked for that course alone.
                                if (!string.IsNullOrEmpty(item.cmno2.Trim()))
                                {
                                    // cm is reassigned to the exact package-and-course pair. This
                                    // block also runs after an unknown-package status, and a
                                    // failed pair then replaces that earlier status.
                                    cm = cms.Where(w => w.pcno == item.pcno.Value && w.cmno == item.cmno).FirstOrDefault();
                                    if (cm == null)
                                    {
                                        // The named course is not one of the package's courses.
                                        item.value = "패키지강좌코드 없음";
                                        continue;
                                    }
                                    else
                                    {
                                        // cname is copied for display in the returned list.
                                        item.cname = cm.cname;
                                        // Enrolments are fetched for this one course, one query
                                        // per row.
                                        var duplicateCheck = Dao.Get<Lect>(
                                           "lect.checkuser2"
                                           , new Hashtable
                                           {
                                                { "cmnos", cm.cmno}
                                           });

                                        for (var i = 0; i < duplicateCheck.Count(); i++)
                                        {
                                            // A match needs the same user, the same course and the
                                            // same package.
                                            if (item.userno == duplicateCheck[i].userno
                                                && item.cmno == duplicateCheck[i].cmno
                                                && item.pcno == cm.pcno)
                                            {
                                                item.value = "이미 등록된 수강생입니다.";
                                            }
                                        }

                                    }
                                }


                            }
                            if (listLect.Count(x => x.value == "정상") < 1)
                            {
                                o = JsonBack(new JsonRtn
                                {
                                    code = (long)JSONCode.OK,
                                    obj = listLect
                                });
                                break;
                            }

                            // cmsCheck is lazy, so it is re-evaluated against the current values
                            // each time it is enumerated.
                            var cmsCheck = listLect.Where(w => w.value == "정상" && w.pcno == null);

                            // The plain-course stage runs only if some normal row has no package.
                            if (cmsCheck.Count() > 0)
                            {
                                // Looks up non-master courses (ismaster 0) for the remaining
                                // plain-course rows' cmno values.
                                cms = Dao.Get<CM>("cm.cmsbycmnos",
                                   new Hashtable
                                   {
                                    {"ismaster" , 0},
                                       { "cmnos", String.Join(",",  cmsCheck.Select(s=>s.cmno )) }
                                   });
                                foreach (var item
                                    in cmsCheck)
                                {
                                    // A course number with no matching non-master course marks the
                                    // row.
                                    var cm = cms.Where(w => w.cmno == item.cmno).FirstOrDefault();
                                    if (cm == null)
                                    {
                                        item.value = "일반강좌코드 없음";
                                        continue;
                                    }
                                    else
                                    {
                                        // cname is copied for display in the returned list.
                                        item.cname = cm.cname;
                                    }
                                }

                            }
                            if (listLect.Count(x => x.value == "정상") < 1)
                            {
                                o = JsonBack(new JsonRtn
                                {
                                    code = (long)JSONCode.OK,
                                    obj = listLect
                                });
                                break;
                            }
                            // This runs even when no plain-course rows remain, which then passes
                            // an empty cmnos string to the query.
                            var duplicatecheck2 = Dao.Get<Lect>(
                                    "lect.checkuser2"
                                    , new Hashtable
                                    {
                                         { "cmnos", String.Join(",", cmsCheck.Select(s=>s.cmno) )}
                                    });

                            // Without any existing enrolment there is nothing to mark.
                            if (duplicatecheck2.Count > 0)
                            {
                                // Only rows still normal and without a package are checked, so
                                // rows marked unknown just above are excluded.
                                foreach (var item in listLect
                                .Where(w => w.value == "정상" && w.pcno == null))
                                {
                                    // A match needs the same userno and cmno among the existing
                                    // enrolments.
                                    if (duplicatecheck2.Count(w => w.userno == item.userno && w.cmno == item.cmno) > 0)
                                    {
                                        item.value = "이미 등록된 수강생 입니다.";
                                        continue;
                                    }
                                }
                            }

                            if (listLect.Count(x => x.value == "정상") < 1)
                            {
                                o = JsonBack(new JsonRtn
                                {
                                    code = (long)JSONCode.OK,
                                    obj = listLect
                                });
                                break;
                            }

                            // The final reply has the same shape as the early exits. Those exits
                            // only skip the remaining queries.
                            o = JsonBack(new JsonRtn { code = (long)JSONCode.OK, obj = listLect });
                            break;
                        // Validates NCS unit rows against parent classifications of type intval
                        // and returns every row with a status. Nothing is saved here.
                        case "ncs4batch":
                            var lstNCS4 = new ExcelToEntity(uploadfile).Read<NCS>(2, 1).ToList();

                            if (lstNCS4.Count() < 1)
                            {
                                o = JsonBack(new JsonRtn { code = 1, msg = "데이터가 없습니다." });
                                break;
                            }

                            index = 1;
                            // total is reassigned from the lectbatch section and stored on every
                            // row.
                            total = lstNCS4.Count();

                            foreach (var item in lstNCS4)
                            {
                                item.rno = index++;
                                item.pagetotalcount = total;
                                item.value = "정상";

                                // The parent classification code must be exactly 8 characters
                                // after trimming. The duplicate test compares untrimmed values.
                                if (string.IsNullOrEmpty(item.dacode) || item.dacode.Trim().Length != 8)
                                {
                                    // For example, a 7-character code, or an 8-character code
                                    // padded with spaces inside, fails this test.
                                    item.value = "상위분류코드 불량";
                                    continue;
                                }

                                if (string.IsNullOrEmpty(item.ncscode) || item.ncscode.Trim() == "")
                                {
                                    // A unit code that is blank after trimming is rejected.
                                    item.value = "능력단위코드 불량";
                                    continue;
                                }
                                if (string.IsNullOrEmpty(item.ncsname) || item.ncsname.Trim() == "")
                                {
                                    // A unit name that is blank after trimming is rejected.
                                    item.value = "능력단위명 불량";
                                    continue;
                                }
                                // Counts normal rows with the same parent code and unit code.
                                // Earlier rows carry their final status, and later rows their
                                // status as read.
                                if (lstNCS4.Count(w => w.value == "정상" && w.dacode == item.dacode && w.ncscode == item.ncscode) > 1)
                                {
                                    item.value = "업로드 중복";
                                    continue;
                                }
                            }

                            // The list is returned early if no row survived the field checks.
                            if (lstNCS4.Count(w => w.value == "정상") < 1)
                            {
                                o = JsonBack(new JsonRtn { code = (long)JSONCode.OK, obj = lstNCS4 });
                                break;
                            }

                            // Parent classifications of type intval are fetched for the quoted
                            // parent codes of the remaining rows.
                            var lstNCS3 = Dao.Get<NCS>("cm.ncs3.check",
                                new Hashtable
                                {
                                    { "ntype", intval },
                                    { "dacodes", string.Join(",", lstNCS4.Where(w => w.value == "정상").Select(s => ToSqlLiteral(s.dacode))) }
                                });

                            foreach (var item in lstNCS4.Where(w => w.value == "정상"))
                            {
                                // Parent codes are matched by exact string equality, untrimmed.
                                var ncs3 = lstNCS3.Where(w => w.dacode == item.dacode).FirstOrDefault();

                                if (ncs3 == null)
                                {
                                    item.value = "상위분류코드 없음";
                                    continue;
                                }
                                else
                                {
                                    // ndno is the parent key that the existing-unit check below
                                    // groups by.
                                    item.ndno = ncs3.ndno;
                                    item.dname = ncs3.dname;

                                }
                            }

                            // The list is returned early if no row found its parent.
                            if (lstNCS4.Count(w => w.value == "정상") < 1)
                            {
                                o = JsonBack(new JsonRtn { code = (long)JSONCode.OK, obj = lstNCS4 });
                                break;
                            }

                            // One ndno is kept for each distinct parent among the remaining rows.
                            var ndnos = lstNCS4.Where(w => w.value == "정상")
                                                    .Select(s => s.ndno)
                                                    .Distinct();

                            // Queries once per distinct parent ndno. Existing unit codes are
                            // matched as ",code," to avoid partial hits, such as 12 within 123.
                            foreach (var ndno in ndnos)
                            {
                                // The query receives the parent ndno and the quoted unit codes of
                                // every row under it.
                                var lstNCS4Exist = Dao.Get<NCS>("cm.ncs4.check",
                                                new Hashtable
                                                {
                                            { "ndno", ndno },
                                            { "ucodes", string.Join(",", lstNCS4.Where(w => w.ndno== ndno).Select(s => ToSqlLiteral(s.ncscode))) }
                                                });

                                if (lstNCS4Exist.Count() > 0)
                                {
                                    // Wrapping in commas gives exact matching. With existing codes
                                    // 12 and 34 the string is ",12,34,", and a row code 123 looks
                                    // for ",123," and does not match.
                                    var strUcodes = "," + string.Join(",", lstNCS4Exist.Select(s => s.ucode)) + ",";
                                    foreach (var row in lstNCS4.Where(w => w.ndno == ndno && strUcodes.Contains("," + w.ncscode + ",")))
                                    {
                                        // Every row under this parent whose unit code already
                                        // exists is marked, whatever status it had before.
                                        row.value = "중복";
                                    }
                                }
                            }

                            // The full list with statuses is returned under code OK.
                            o = JsonBack(new JsonRtn { code = (long)JSONCode.OK, obj = lstNCS4 });
                            break;
                        // Creates new user accounts from the sheet. Any bad row rejects the whole
                        // upload with code 1 before anything is saved, so the save runs only when
                        // every row has passed.
                        case "userbatch":

                            var lstUser = new ExcelToEntity(uploadfile).Read<Users>(2, 1).ToList();

                            // The required-field message does not name asno2, although a blank
                            // asno2 also triggers it.
                            if (lstUser.Where(w => string.IsNullOrEmpty(w.username) || string.IsNullOrEmpty(w.userid) || string.IsNullOrEmpty(w.email) || string.IsNullOrEmpty(w.mobile) || String.IsNullOrEmpty(w.asno2)).Count() > 0)
                            {
                                // A single row missing a required field rejects the whole sheet.
                                o = JsonBack(new JsonRtn { code = 1, msg = "이름/ID/이메일/핸드폰은 필수입력입니다. 확인 후 다시 업로드해주세요. ", obj = "" });
                                break;
                            }

                            foreach (Users item in lstUser)
                            {
                                string userid = item.userid;
                                string handphone = item.mobile;
                                string telno = item.telno;
                                // number only receives the TryParse output, and its value is not
                                // used.
                                int number = 0;

                                // The length is counted after trimming, so " abc " counts as 3
                                // characters and is rejected.
                                if (userid.Trim().Length < 4)
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = "ID의 길이는 4자이상이여야 합니다. 확인 후 다시 업로드해주세요. ", obj = "" });
                                    return o;
                                }

                                // The digits must fit Int32. An 11-digit mobile with a leading 0,
                                // such as 010 followed by 8 digits, is at most about 1.1e9, which
                                // fits. A longer number fails and is reported as non-numeric.
                                if (!string.IsNullOrEmpty(item.mobile.Trim()) && !Int32.TryParse((handphone.Trim() ?? "").Replace("-", ""), out number))
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = "핸드폰 번호는 - 를 제외한 숫자만 입력하여야 합니다. 확인 후 다시 업로드해주세요. ", obj = "" });
                                    return o;
                                }

                                // A blank telno reads as "" (ExcelToEntity) and is not checked.
                                if (!String.IsNullOrEmpty(item.telno.Trim()) && !Int32.TryParse((telno.Trim() ?? "").Replace("-", ""), out number))
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = "연락처는 - 를 제외한 숫자만 입력하여야 합니다. 확인 후 다시 업로드해주세요. ", obj = "" });
                                    return o;
                                }
                            }

                            // This first query's result is replaced immediately by the next
                            // assignment.
                            var existingUsers = Dao.Get<Users>("users.usersall", new Hashtable { });

                            // Distinct is applied after quoting, so ids that differ only in case
                            // stay separate.
                            var sheetUserids = string.Join(",", lstUser.Select(s => ToSqlLiteral(s.userid)).Distinct());
                            existingUsers = Dao.Get<Users>("users.batchcheck", new Hashtable {
                                    { "userids",sheetUserids }
                                });

                            // Any existing userid rejects the whole batch and lists the clashes.
                            // Duplicates inside the sheet itself are not checked here.
                            if (existingUsers.Count() > 0)
                            {
                                // The message lists every clashing id, joined by commas after a
                                // line break.
                                o = JsonBack(new JsonRtn { code = 1, msg = "이미 등록된 아이디가 있습니다.<br />" + string.Join(",", existingUsers.Select(s => s.userid)), obj = "" });
                                break;
                            }

                            // Emails are checked the same way, after the ids.
                            var sheetEmails = string.Join(",", lstUser.Select(s => ToSqlLiteral(s.email)).Distinct());
                            existingUsers = Dao.Get<Users>("users.batchcheck", new Hashtable {
                                    { "emails",sheetEmails }
                                });

                            if (existingUsers.Count() > 0)
                            {
                                // The message lists every clashing email address.
                                o = JsonBack(new JsonRtn { code = 1, msg = "이미 등록된 이메일주소가 있습니다.<br />" + string.Join(",", existingUsers.Select(s => s.email)), obj = "" });
                                break;
                            }

                            foreach (Users item in lstUser)
                            {
                                // The initial password is the SHA-256 hash of the mobile digits,
                                // computed before the mobile is reformatted with dashes.
                                item.userpass = KISA_SHA256.SHA256Hash(item.mobile.Trim().Replace("-", ""));
                                // userid and email are trimmed before saving.
                                item.userid = item.userid.Trim();
                                item.email = item.email.Trim();
                                item.telno = item.telno;
                                // Ten digits are split 3-3-4 and eleven digits 3-4-4. For example,
                                // 01012345678 becomes 010-1234-5678. Any other length is kept as
                                // typed.
                                item.mobile = (item.mobile.Trim() ?? "").Replace("-", "").Length == 10 ? string.Format("{0}-{1}-{2}", (item.mobile ?? "").Replace("-", "").Substring(0, 3), (item.mobile ?? "").Replace("-", "").Substring(3, 3), (item.mobile ?? "").Replace("-", "").Substring(6)) :
                                            (item.mobile ?? "").Replace("-", "").Length == 11 ? string.Format("{0}-{1}-{2}", (item.mobile ?? "").Replace("-", "").Substring(0, 3), (item.mobile ?? "").Replace("-", "").Substring(3, 4), (item.mobile ?? "").Replace("-", "").Substring(7)) :
                                            item.mobile;
                                // Convert.ToInt32 throws on non-numeric asno2, which is caught as
                                // an error reply.
                                item.asno = String.IsNullOrEmpty(item.asno2) ? (int?)null: Convert.ToInt32(item.asno2);
                                // A null or empty department becomes an empty string, and uduty
                                // below gets the same treatment.
                                item.depart =String.IsNullOrEmpty(item.depart) ? "" : item.depart;
                                item.uduty = String.IsNullOrEmpty(item.uduty) ? "" : item.uduty;
                            }

                            // The batch carries all rows in Us, together with the uploader and IP.
                            var userBatch = new Users { Us = lstUser, uno = SUserInfo.UserNo, uip = GetUserIP() };

                            // The value returned by the users.batch save is wrapped by JsonOK.
                            o = JsonOK(Dao.Save<Users>("users.batch", userBatch), false);
                            break;
                        // Registers sessions for course intval. Validation stops at the first bad
                        // row with code 1, and the batch is saved only if every row passes.
                        // intval2 selects the mode: 0 and 1 require a learning point and date on
                        // offline rows.
                        case "cminningbatch":
                            // When intval2 is 0, the batch is refused if the course already has
                            // enrolments. The same mode also normalises offline dates below.
                            if (intval2 == 0)
                            {
                                // First() throws if the count query returns no row, and the catch
                                // reports that.
                                var lectCount = Dao.Get<int>("lect.check.count", new Hashtable { { "cmno", intval } }).First();
                                if (lectCount > 0)
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = "수강신청인원이 있을 경우 사용이 불가능합니다. 개별회차 등록/수정기능을 이용해주세요.", obj = "" });
                                    break;
                                }
                            }
                            // This branch reads with (3, 1) where the other branches use (2, 1).
                            var lstUpload = new ExcelToEntity(uploadfile).Read<ExcelUpload>(3, 1).ToList();
                            // More than 1000 rows are refused.
                            if (lstUpload.Count() > 1000)
                            {
                                o = JsonBack(new JsonRtn { code = 1, msg = "1000개 이하의 데이터만 업로드해주세요.", obj = "" });
                                break;
                            }

                            // Session rows collect in Ds under a header that holds the course
                            // number, uploader and IP.
                            var oCMInning = new CMInning
                            {
                                cmno = intval,
                                uno = SUserInfo.UserNo,
                                uip = GetUserIP(),
                                Ds = new List<CMInning>()
                            };

                            // cnt is the 1-based row number used in every message.
                            var cnt = 0;
                            // If no row has a content id, a fixed placeholder literal is passed
                            // instead, so the query never receives an empty IN list. listData
                            // holds instructors (dtype 1) and contents (dtype 2), matched by
                            // strval.
                            var listData = Dao.Get<Data>("cm.datafor.cminningcheck", new Hashtable
                            {
                                {"cmno" , intval },
                                {"ccode", string.IsNullOrEmpty(string.Join(",",lstUpload.Where(w=>!string.IsNullOrEmpty(w.col11))
                                                                                        .Select(s=>ToSqlLiteral(s.col11))))
                                                                                        ? "'홍길동'"
                                                                                        : string.Join(",", lstUpload.Where(w => !string.IsNullOrEmpty(w.col11))
                                                                                        .Select(s => ToSqlLiteral(s.col11)))
                                },
                                { "isuse", 1 }
                            });
                            // scheduleExists holds the query result list. FirstOrDefault gives 0
                            // when it is empty.
                            var scheduleExists = Dao.Get<int>("cm.cminnigscd.exists", new Hashtable { { "cmno", intval } });
                            // cmseq holds the current row's col1 text for the duplicate test.
                            var cmseq = "";
                            // cshape is the course's shape, which decides whether offline rows are
                            // allowed.
                            var cshape = Dao.Get<CM>("cm.cmcshape", new Hashtable { { "cmno", intval } }).FirstOrDefault();

                            foreach (var item in lstUpload)
                            {
                                cnt += 1;

                                cmseq = item.col1;

                                if (intval2 == 0)
                                {
                                    if (item.col2 == "오프라인")
                                    {
                                        // Offline dates are reformatted as yyyy-MM-dd. An
                                        // unparseable date becomes "", which the learning-point
                                        // check rejects when intval2 is 0 or 1.
                                        if (DateTime.TryParse(item.col16, out DateTime offlineDate))
                                        {
                                            // A parsed date is rewritten as yyyy-MM-dd, for
                                            // example 2024-3-5 becomes 2024-03-05.
                                            item.col16 = offlineDate.ToString("yyyy-MM-dd");
                                        }
                                        else
                                        {
                                            item.col16 = "";
                                        }
                                    }
                                }
                                // The schedule-exists check runs inside the loop but ends the
                                // request on the first row. An empty upload skips it and saves an
                                // empty batch.
                                if (scheduleExists.FirstOrDefault() > 0)
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = "교육일정이 등록되어 있어 회차 일괄등록이 불가합니다." });
                                    return o;
                                }
                                // cshape may be null if the course lookup returned nothing, and
                                // then this throws into the catch.
                                if (item.col2 == "오프라인" && cshape.cshape == 2)
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = cnt + "번째 데이터의 학습방식을 확인해주세요. 혼합(온라인 + 오프라인)교육시 오프라인 회차는 등록 할 수 없습니다." });
                                    return o;
                                }

                                // Compares col1 as text, so "1" and "01" are not treated as the
                                // same session even though both parse to 1.
                                if (lstUpload.Count(w => w.col1 == cmseq) > 1)
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = cnt + "번째 회차가 중복됩니다." });
                                    return o;
                                }

                                // The session number in col1 must parse to at least 1.
                                if (GetInt(item.col1) < 1)
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = cnt + "번째 데이터의 회차를 확인해주세요." });
                                    return o;
                                }

                                // The learning mode in col2 must be exactly the online word or the
                                // offline word.
                                if (item.col2 != "온라인" && item.col2 != "오프라인")
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = cnt + "번째 데이터의 학습방식을 확인해주세요." });
                                    return o;
                                }

                                // A topic in col3 is required for every row.
                                if (string.IsNullOrEmpty(item.col3))
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = cnt + "번째 데이터의 강의주제를 확인해주세요." });
                                    return o;
                                }

                                // col4 must match the strval of an instructor entry (dtype 1) in
                                // listData.
                                if (listData.Count(w => w.dtype == 1 && w.strval == item.col4) < 1)
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = cnt + "번째 데이터의 강사ID를 확인해주세요. 등록되지 않은 강사입니다." });
                                    return o;
                                }
                                // Offline rows also need lecture content in col5.
                                if (item.col2 == "오프라인" && string.IsNullOrEmpty(item.col5))
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = cnt + "번째 데이터의 강의내용을 확인해주세요." });
                                    return o;
                                }

                                // In modes 0 and 1, an offline row's learning point col6 must
                                // parse to at least 1.
                                if ((intval2 == 1 || intval2 == 0) && item.col2 == "오프라인" && GetInt(item.col6) < 1)
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = cnt + "번째 데이터의 학습시점을 확인해주세요." });
                                    return o;
                                }

                                // In modes 0 and 1, an offline row needs a date in col16. Mode 0
                                // has already emptied any date it could not parse.
                                if ((intval2 == 1 || intval2 == 0) && item.col2 == "오프라인" && item.col16 == "")
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = cnt + "번째 데이터의 학습시점을 확인해주세요." });
                                    return o;
                                }

                                // Online rows must name a content id in col11 that matches a
                                // content entry (dtype 2).
                                if (item.col2 == "온라인" && listData.Count(w => w.dtype == 2 && w.strval == item.col11) < 1)
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = cnt + "번째 데이터의 콘텐츠ID를 확인해주세요." });
                                    return o;
                                }

                                // For online rows, col13 must not exceed col12 and col14 must be
                                // strictly less than col12.
                                if (item.col2 == "온라인" && (GetInt(item.col13) > GetInt(item.col12)
                                    || GetInt(item.col14) >= GetInt(item.col12)))
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = cnt + "번째 데이터의 중간팝업시간을 확인해주세요." });
                                    return o;
                                }

                                // Online rows map col1 to iseq, col3 to ititle, the instructor's
                                // intval to userno, the content's intval to ctno, and col12 to
                                // col15 to the four times. Offline rows instead take col5, col6
                                // and the col16 date. Their start and end are HHmm text: col7 9
                                // and col8 5 give ist "0905", and col9 and col10 build iet the
                                // same way. week is always 1.
                                if ("온라인".Equals(item.col2))
                                {
                                    // The First calls cannot throw here, because the instructor
                                    // and content checks above already proved that a match exists.
                                    oCMInning.Ds.Add(new CMInning
                                    {
                                        week = 1,
                                        iseq = GetInt(item.col1),
                                        isonline = 1,
                                        ititle = item.col3,
                                        userno = listData.First(w => w.dtype == 1 && w.strval == item.col4).intval,
                                        ctno = listData.First(w => w.dtype == 2 && w.strval == item.col11).intval,
                                        sttime = GetInt(item.col12),
                                        atime = GetInt(item.col13),
                                        mstime = GetInt(item.col14),
                                        metime = GetInt(item.col15),
                                    });
                                }
                                else
                                {
                                    // When intval2 is neither 0 nor 1, col16 is not checked, so an
                                    // empty or invalid date makes DateTime.Parse throw, which is
                                    // caught as an error reply.
                                    oCMInning.Ds.Add(new CMInning
                                    {
                                        week = 1,
                                        iseq = GetInt(item.col1),
                                        ititle = item.col3,
                                        userno = listData.First(w => w.dtype == 1 && w.strval == item.col4).intval,
                                        icontent = item.col5,
                                        iday = GetInt(item.col6),
                                        idate = DateTime.Parse(item.col16),
                                        ist = String.Format("{0}{1}", GetInt(item.col7).ToString("00"), GetInt(item.col8).ToString("00")),
                                        iet = String.Format("{0}{1}", GetInt(item.col9).ToString("00"), GetInt(item.col10).ToString("00"))
                                    });
                                }
                            }
                            // Every session is saved in one call, and the result is wrapped by
                            // JsonOK.
                            o = JsonOK(Dao.Save<CMInning>("cm.cminning.batch", oCMInning), false);
                            break;
                        // Imports exam questions. Validation stops at the first bad question,
                        // unknown classification names come back as a code 123 list, and the batch
                        // is saved only when everything matches.
                        case "questionbatch":
                            var questions = new ExcelToEntity(uploadfile).Read<Question>(2, 1).ToList();
                            var rno = 1;


                            // More than 1000 questions are refused.
                            if (questions.Count() > 1000)
                            {
                                o = JsonBack(new JsonRtn { code = 1, msg = "1000개 이하의 데이터만 업로드해주세요.", obj = "" });
                                break;
                            }


                            // All master courses are loaded, ordered by name, as the set of valid
                            // course codes.
                            var masterCourses = Dao.Get<CM>("cm.cms", new Hashtable { { "ismaster", 1 }, { "orderby", "a.cname" } });


                            // Each cmno is wrapped in its own commas. For courses 3 and 12 this
                            // gives ",3,,12,", and the check below wraps that again to
                            // ",,3,,12,,".
                            var strCmnos = String.Join("", masterCourses.Select(s => "," + s.cmno + ",")) ?? "";

                            // Each cmno2 must appear as ",n," in the comma-wrapped course list. A
                            // blank cmno2 looks for ",," and only passes if adjacent entries
                            // happen to create it.
                            if (strCmnos != ""
                                && questions.Count(w => !("," + strCmnos + ",").Contains(("," + w.cmno2 + ","))) > 0)
                            {

                                // The message lists every cmno2 that was not found, joined by ",
                                // ".
                                o = JsonBack(new JsonRtn { code = 1, msg = "존재하지 않는 과정코드입니다." + String.Join(", ", questions.Where(w => !("," + strCmnos + ",").Contains(("," + w.cmno2 + ","))).Select(s => s.cmno2)), obj = "" });
                                break;
                            }

                            // rno starts at 1 and is raised only after a question passes, so it is
                            // the current question's position.
                            foreach (var question in questions.ToList())
                            {


                                if (String.IsNullOrEmpty(question.qtext))
                                {
                                    // qtext is tested untrimmed, so a question made only of spaces
                                    // passes.
                                    o = JsonBack(new JsonRtn { code = 1, msg = "문제는 필수값입니다. " + rno + "번째 문제를 확인해주세요" });
                                    return o;
                                }

                                // Multiple choice (atype 0) needs option 1, option 2 and an
                                // answer, ignoring spaces (a blank cell reads as "").
                                if (question.atype == 0 && (String.IsNullOrEmpty(question.qitext1.Replace(" ", "")) || String.IsNullOrEmpty(question.qitext2.Replace(" ", "")) || String.IsNullOrEmpty(question.isrights.Replace(" ", ""))))
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = "객관식은 최소한 보기 2개와 답을 입력해야합니다. " + rno + "번째 문제를 확인해주세요" });
                                    return o;
                                }

                                // Short-answer questions (atype 1) need qitext1, which holds the
                                // answer.
                                if (question.atype == 1 && String.IsNullOrEmpty(question.qitext1.Replace(" ", "")))
                                {
                                    o = JsonBack(new JsonRtn { code = 1, msg = "주관식과 단답형은 답을 입력해야합니다. " + rno + "번째 문제를 확인해주세요" });
                                    return o;
                                }

                                rno++;
                            }

                            // All common codes are loaded once. Their cgroup separates difficulty
                            // (ccdiff) from classifications cc1 to cc5.
                            var comCodes = Dao.Get<ComCode>("sys.comcode.list", new Hashtable { { "all", 1 } });

                            // Each column yields its distinct non-blank names. A whitespace-only
                            // name is skipped because it is trimmed before the test.
                            var diffs = questions.Where(w => !string.IsNullOrEmpty(w.qdiffname.Trim())).ToList().Select(s => s.qdiffname).Distinct();
                            var classcodes11 = questions.Where(w => !string.IsNullOrEmpty(w.ccname1.Trim())).ToList().Select(s => s.ccname1).Distinct();
                            var classcodes12 = questions.Where(w => !string.IsNullOrEmpty(w.ccname2.Trim())).ToList().Select(s => s.ccname2).Distinct();
                            var classcodes13 = questions.Where(w => !string.IsNullOrEmpty(w.ccname3.Trim())).ToList().Select(s => s.ccname3).Distinct();
                            var classcodes14 = questions.Where(w => !string.IsNullOrEmpty(w.ccname4.Trim())).ToList().Select(s => s.ccname4).Distinct();
                            var classcodes15 = questions.Where(w => !string.IsNullOrEmpty(w.ccname5.Trim())).ToList().Select(s => s.ccname5).Distinct();

                            // These strings collect unknown names as ", name" pieces.
                            var strDiff = "";
                            var strClass1="";
                            var strClass2 = "";
                            var strClass3 = "";
                            var strClass4 = "";
                            var strClass5 = "";
                            foreach (var qd in diffs)
                            {
                                // Names are trimmed here and when codes are assigned below.
                                if (comCodes.Where(w => w.cgroup == "ccdiff" && w.cname == qd.Trim()).Count() < 1)
                                {
                                    // The name is added as typed, untrimmed, so the client sees it
                                    // as it appeared in the sheet.
                                    strDiff += ", " + qd;
                                }
                            }
                            foreach (var qp in classcodes11)
                            {
                                if (comCodes.Where(w => w.cgroup == "cc1" && w.cname == qp.Trim()).Count() < 1)
                                {
                                    strClass1 += ", " + qp;
                                }
                            }
                            foreach (var qp in classcodes12)
                            {
                                if (comCodes.Where(w => w.cgroup == "cc2" && w.cname == qp.Trim()).Count() < 1)
                                {
                                    strClass2 += ", " + qp;
                                }
                            }
                            foreach (var qp in classcodes13)
                            {
                                if (comCodes.Where(w => w.cgroup == "cc3" && w.cname == qp.Trim()).Count() < 1)
                                {
                                    strClass3 += ", " + qp;
                                }
                            }
                            foreach (var qp in classcodes14)
                            {
                                if (comCodes.Where(w => w.cgroup == "cc4" && w.cname == qp.Trim()).Count() < 1)
                                {
                                    strClass4 += ", " + qp;
                                }
                            }
                            foreach (var qp in classcodes15)
                            {
                                if (comCodes.Where(w => w.cgroup == "cc5" && w.cname == qp.Trim()).Count() < 1)
                                {
                                    strClass5 += ", " + qp;
                                }
                            }

                            // Substring(2) drops the leading ", ", so ", X, Y" becomes "X, Y".
                            strDiff = strDiff != "" ? strDiff.Substring(2) : strDiff;
                            strClass1 = strClass1 != "" ? strClass1.Substring(2) : strClass1;
                            strClass2 = strClass2 != "" ? strClass2.Substring(2) : strClass2;
                            strClass3 = strClass3 != "" ? strClass3.Substring(2) : strClass3;
                            strClass4 = strClass4 != "" ? strClass4.Substring(2) : strClass4;
                            strClass5 = strClass5 != "" ? strClass5.Substring(2) : strClass5;

                            // Code 123 returns the unknown names as six ';'-separated groups:
                            // difficulty, then cc1 to cc5. A client splitting on ';' relies on
                            // this order.
                            if (
                                    strDiff != "" ||
                                    strClass1 != "" ||
                                    strClass2 != "" ||
                                    strClass3 != "" ||
                                    strClass4 != "" ||
                                    strClass5 != "")
                            {
                                o = JsonBack(new JsonRtn
                                {
                                    code = 123,
                                    msg = strDiff + ";" + strClass1 + ";" + strClass2 + ";" + strClass3 + ";" + strClass4 + ";" + strClass5
                                });
                                break;
                            }

                            // By now every row has passed validation, and its stored fields are
                            // built here.
                            foreach (var item in questions.ToList())
                            {
                                // A blank course code becomes null, and any other text is parsed
                                // with GetInt.
                                item.cmno = String.IsNullOrEmpty(item.cmno2) ? (int?)null : GetInt(item.cmno2);

                                // "\r\n" is replaced before "\n". The escaped literal forms "\\r\\n"
                                // and "\\n" are written as backslash text in the cell.
                                item.qtext = item.qtext.Replace("\r\n", "<br />")
                                                        .Replace("\n", "<br />")
                                                        .Replace("\\r\\n", "<br />")
                                                        .Replace("\\n", "<br />");
                                // qtextstring is the plain-text form: qtext already has <br />
                                // tags, and StripHtml removes markup from it.
                                item.qtextstring = BaseController.StripHtml(item.qtext.Replace("\n", "<br />")
                                                       .Replace("\\n", "<br />")
                                                       .Replace("\r\n", "<br />")
                                                       .Replace("\\r\\n", "<br />")
                                                       );

                                // An unmatched or blank name falls back to a new ComCode, so the
                                // code gets that object's default ccode rather than throwing.
                                item.qdiff = (comCodes.FirstOrDefault(w => w.cgroup == "ccdiff" && w.cname == item.qdiffname.Trim()) ?? new ComCode()).ccode;
                                item.cc1 = (comCodes.FirstOrDefault(w => w.cgroup == "cc1" && w.cname == item.ccname1.Trim()) ?? new ComCode()).ccode;
                                item.cc2 = (comCodes.FirstOrDefault(w => w.cgroup == "cc2" && w.cname == item.ccname2.Trim()) ?? new ComCode()).ccode;
                                item.cc3 = (comCodes.FirstOrDefault(w => w.cgroup == "cc3" && w.cname == item.ccname3.Trim()) ?? new ComCode()).ccode;
                                item.cc4 = (comCodes.FirstOrDefault(w => w.cgroup == "cc4" && w.cname == item.ccname4.Trim()) ?? new ComCode()).ccode;
                                item.cc5 = (comCodes.FirstOrDefault(w => w.cgroup == "cc5" && w.cname == item.ccname5.Trim()) ?? new ComCode()).ccode;


                                // Every imported question has ispassspace and isignorecase set to
                                // 1.
                                item.ispassspace = 1;
                                item.isignorecase = 1;
                                item.uno = SUserInfo.UserNo;
                                item.uip = GetUserIP();


                                // The options are rebuilt from qitext1 to qitext10. An option is
                                // added only when its text is non-empty, and each keeps the
                                // question's qno.
                                item.QIs = new List<QuestionItem>();
                                if (!string.IsNullOrEmpty(item.qitext1))
                                {
                                    // With atype 1 every added option is right. Otherwise option n
                                    // is right when ",n," occurs in isrights wrapped with commas:
                                    // "1,3" becomes ",1,3," and marks options 1 and 3, while "1,
                                    // 3" becomes ",1, 3," and marks only 1. A null isrights
                                    // becomes "xxx", which matches no option.
                                    item.QIs.Add(new QuestionItem
                                    {
                                        qno = item.qno,
                                        isright = item.atype == 1 ? 1 : ("," + (item.isrights ?? "xxx").Trim() + ",").Contains(",1,") ? 1 : 0,
                                        qitext = item.qitext1
                                    });
                                }
                                if (!string.IsNullOrEmpty(item.qitext2))
                                {
                                    item.QIs.Add(new QuestionItem
                                    {
                                        qno = item.qno,
                                        isright = item.atype == 1 ? 1 : ("," + (item.isrights ?? "xxx").Trim() + ",").Contains(",2,") ? 1 : 0,
                                        qitext = item.qitext2
                                    });
                                }
                                if (!string.IsNullOrEmpty(item.qitext3))
                                {
                                    item.QIs.Add(new QuestionItem
                                    {
                                        qno = item.qno,
                                        isright = item.atype == 1 ? 1 : ("," + (item.isrights ?? "xxx").Trim() + ",").Contains(",3,") ? 1 : 0,
                                        qitext = item.qitext3
                                    });
                                }
                                if (!string.IsNullOrEmpty(item.qitext4))
                                {
                                    item.QIs.Add(new QuestionItem
                                    {
                                        qno = item.qno,
                                        isright = item.atype == 1 ? 1 : ("," + (item.isrights ?? "xxx").Trim() + ",").Contains(",4,") ? 1 : 0,
                                        qitext = item.qitext4
                                    });
                                }
                                if (!string.IsNullOrEmpty(item.qitext5))
                                {
                                    item.QIs.Add(new QuestionItem
                                    {
                                        qno = item.qno,
                                        isright = item.atype == 1 ? 1 : ("," + (item.isrights ?? "xxx").Trim() + ",").Contains(",5,") ? 1 : 0,
                                        qitext = item.qitext5
                                    });
                                }
                                if (!string.IsNullOrEmpty(item.qitext6))
                                {
                                    item.QIs.Add(new QuestionItem
                                    {
                                        qno = item.qno,
                                        isright = item.atype == 1 ? 1 : ("," + (item.isrights ?? "xxx").Trim() + ",").Contains(",6,") ? 1 : 0,
                                        qitext = item.qitext6
                                    });
                                }
                                if (!string.IsNullOrEmpty(item.qitext7))
                                {
                                    item.QIs.Add(new QuestionItem
                                    {
                                        qno = item.qno,
                                        isright = item.atype == 1 ? 1 : ("," + (item.isrights ?? "xxx").Trim() + ",").Contains(",7,") ? 1 : 0,
                                        qitext = item.qitext7
                                    });
                                }
                                if (!string.IsNullOrEmpty(item.qitext8))
                                {
                                    item.QIs.Add(new QuestionItem
                                    {
                                        qno = item.qno,
                                        isright = item.atype == 1 ? 1 : ("," + (item.isrights ?? "xxx").Trim() + ",").Contains(",8,") ? 1 : 0,
                                        qitext = item.qitext8
                                    });
                                }
                                if (!string.IsNullOrEmpty(item.qitext9))
                                {
                                    item.QIs.Add(new QuestionItem
                                    {
                                        qno = item.qno,
                                        isright = item.atype == 1 ? 1 : ("," + (item.isrights ?? "xxx").Trim() + ",").Contains(",9,") ? 1 : 0,
                                        qitext = item.qitext9
                                    });
                                }
                                if (!string.IsNullOrEmpty(item.qitext10))
                                {
                                    // Because of the commas, ",10," is not confused with ",1,", so
                                    // marking option 10 does not mark option 1.
                                    item.QIs.Add(new QuestionItem
                                    {
                                        qno = item.qno,
                                        isright = item.atype == 1 ? 1 : ("," + (item.isrights ?? "xxx").Trim() + ",").Contains(",10,") ? 1 : 0,
                                        qitext = item.qitext10
                                    });
                                }
                                // The number of options marked right, after options with an empty
                                // text are skipped.
                                item.rightcount = item.QIs.Count(w => w.isright == 1);
                            }

                            // The questions go to SaveQuestionBatch together with the uploader and
                            // IP, and its result is wrapped by JsonOK.
                            o = JsonOK(Dao.SaveQuestionBatch(questions, SUserInfo.UserNo, GetUserIP()), false);
                            break;
                        // Imports content items, each with one or more pages. Sheet-wide checks
                        // run first, then classification names and content codes, and pages are
                        // validated while the items are being assembled.
                        case "contentsbatch":
                            var contentRows = new ExcelToEntity(uploadfile).Read<CT>(2, 1).ToList();

                            // More than 1000 rows are refused.
                            if (contentRows.Count() > 1000)
                            {
                                o = JsonBack(new JsonRtn { code = 1, msg = "1000개 이하의 데이터만 업로드해주세요.", obj = "" });
                                break;
                            }


                            // Only master courses whose cshape is 0 or 2 count as valid course
                            // codes here.
                            var masterCourses21 = Dao.Get<CM>("cm.cms", new Hashtable
                            {
                                {"ismaster" ,1},
                                { "orderby", "a.cname" },
                                {"cshapes", "0,2" }
                            });

                            // This is the same comma wrapping as in questionbatch.
                            var strCmnos21 = String.Join("", masterCourses21.Select(s => "," + s.cmno + ",")) ?? "";

                            // An empty course list disables this check entirely. When it applies,
                            // each cmno2 must appear as ",n," in the joined list. For example,
                            // with courses 3 and 12, strCmnos is ",3,,12," and ",1," does not
                            // match inside it.
                            if (strCmnos21 != ""
                                && contentRows.Count(w => !("," + strCmnos21 + ",").Contains(("," + w.cmno2 + ","))) > 0)
                            {

                                // The message lists the cmno2 values that were not found.
                                o = JsonBack(new JsonRtn { code = 1, msg = "존재하지 않는 과정코드입니다." + String.Join(", ", contentRows.Where(w => !("," + strCmnos21 + ",").Contains(("," + w.cmno2 + ","))).Select(s => s.cmno2)), obj = "" });
                                break;
                            }

                            // This and the next three checks each refuse the whole sheet if any
                            // single row lacks the field.
                            if (contentRows.Count(w => string.IsNullOrEmpty(w.cpname)) > 0)
                            {
                                o = JsonBack(new JsonRtn { code = 1, msg = "페이지제목이 비어있는 행이 있습니다." });
                                break;
                            }
                            if (contentRows.Count(w => string.IsNullOrEmpty(w.srcp)) > 0)
                            {
                                o = JsonBack(new JsonRtn { code = 1, msg = "PC URL이 비어있는 행이 있습니다." });
                                break;
                            }
                            if (contentRows.Count(w => string.IsNullOrEmpty(w.srcm)) > 0)
                            {
                                o = JsonBack(new JsonRtn { code = 1, msg = "Mobile URL이 비어있는 행이 있습니다." });
                                break;
                            }
                            // A row that starts a content item (non-empty ctindex) must state
                            // isuse. Page-only rows may leave it blank.
                            if (contentRows.Count(w => !string.IsNullOrEmpty(w.ctindex) && string.IsNullOrEmpty(w.isuse2)) > 0)
                            {
                                o = JsonBack(new JsonRtn { code = 1, msg = "콘텐츠 사용여부가 비어있는 행이 있습니다." });
                                break;
                            }

                            // All common codes are loaded once for classification lookups.
                            var comCodes21 = Dao.Get<ComCode>("sys.comcode.list", new Hashtable { { "all", 1 } });

                            // Names here are compared untrimmed, both in this check and in the
                            // First lookups below. Every name that passes this check is therefore
                            // found again when items are built.
                            var diffs21 = contentRows.Where(w => !string.IsNullOrEmpty(w.qdiffname)).Select(s => s.qdiffname).Distinct();
                            var classcodes211 = contentRows.Where(w => !string.IsNullOrEmpty(w.ccname1)).Select(s => s.ccname1).Distinct();
                            var classcodes212 = contentRows.Where(w => !string.IsNullOrEmpty(w.ccname2)).Select(s => s.ccname2).Distinct();
                            var classcodes213 = contentRows.Where(w => !string.IsNullOrEmpty(w.ccname3)).Select(s => s.ccname3).Distinct();
                            var classcodes214 = contentRows.Where(w => !string.IsNullOrEmpty(w.ccname4)).Select(s => s.ccname4).Distinct();
                            var classcodes215 = contentRows.Where(w => !string.IsNullOrEmpty(w.ccname5)).Select(s => s.ccname5).Distinct();

                            // These strings collect unknown names as ", name" pieces, and the
                            // leading separator is cut below.
                            var strDiff4 = "";
                            var strClass1_4 = "";
                            var strClass2_4 = "";
                            var strClass3_4 = "";
                            var strClass4_4 = "";
                            var strClass5_4 = "";
                            foreach (var qd in diffs21)
                            {
                                if (comCodes21.Where(w => w.cgroup == "ccdiff" && w.cname == qd).Count() < 1)
                                {
                                    strDiff4 += ", " + qd;
                                }
                            }
                            foreach (var qp in classcodes211)
                            {
                                if (comCodes21.Where(w => w.cgroup == "cc1" && w.cname == qp).Count() < 1)
                                {
                                    strClass1_4 += ", " + qp;
                                }
                            }
                            foreach (var qp in classcodes212)
                            {
                                if (comCodes21.Where(w => w.cgroup == "cc2" && w.cname == qp).Count() < 1)
                                {
                                    strClass2_4 += ", " + qp;
                                }
                            }
                            foreach (var qp in classcodes213)
                            {
                                if (comCodes21.Where(w => w.cgroup == "cc3" && w.cname == qp).Count() < 1)
                                {
                                    strClass3_4 += ", " + qp;
                                }
                            }
                            foreach (var qp in classcodes214)
                            {
                                if (comCodes21.Where(w => w.cgroup == "cc4" && w.cname == qp).Count() < 1)
                                {
                                    strClass4_4 += ", " + qp;
                                }
                            }
                            foreach (var qp in classcodes215)
                            {
                                if (comCodes21.Where(w => w.cgroup == "cc5" && w.cname == qp).Count() < 1)
                                {
                                    strClass5_4 += ", " + qp;
                                }
                            }

                            // Substring(2) drops the leading ", ".
                            strDiff4 = strDiff4 != "" ? strDiff4.Substring(2) : strDiff4;
                            strClass1_4 = strClass1_4 != "" ? strClass1_4.Substring(2) : strClass1_4;
                            strClass2_4 = strClass2_4 != "" ? strClass2_4.Substring(2) : strClass2_4;
                            strClass3_4 = strClass3_4 != "" ? strClass3_4.Substring(2) : strClass3_4;
                            strClass4_4 = strClass4_4 != "" ? strClass4_4.Substring(2) : strClass4_4;
                            strClass5_4 = strClass5_4 != "" ? strClass5_4.Substring(2) : strClass5_4;

                            // Code 123 returns the unknown names as six ';'-separated groups in
                            // fixed order: difficulty, then cc1 to cc5. An empty group means that
                            // column was valid.
                            if (
                                    strDiff4 != "" ||
                                    strClass1_4 != "" ||
                                    strClass2_4 != "" ||
                                    strClass3_4 != "" ||
                                    strClass4_4 != "" ||
                                    strClass5_4 != "")
                            {
                                o = JsonBack(new JsonRtn
                                {
                                    code = 123,
                                    msg = strDiff4 + ";" + strClass1_4 + ";" + strClass2_4 + ";" + strClass3_4 + ";" + strClass4_4 + ";" + strClass5_4
                                });
                                break;
                            }

                            // ccode must be unique within the upload, among rows that have a
                            // course code. It is checked before the database lookup below.
                            if (contentRows.Where(w => !string.IsNullOrEmpty(w.cmno2) && !string.IsNullOrEmpty(w.ccode)).GroupBy(g => g.ccode).Where(w => w.Count() > 1).Count() > 0)
                            {
                                // The message lists each duplicated content code once.
                                o = JsonBack(new JsonRtn { code = 1, msg = "콘텐츠코드가 중복입니다." + String.Join(", ", contentRows.Where(w => !string.IsNullOrEmpty(w.cmno2) && w.ccode != null).GroupBy(g => g.ccode).Where(w => w.Count() > 1).Select(s => s.Key)) });
                                break;
                            }

                            // validCheck stays empty when no row has a content code, so the check
                            // below then finds nothing.
                            IList<Data> validCheck = new List<Data>();
                            // The query runs when any row has a ccode. Its list keeps only rows
                            // that also have a course code, quoted and de-duplicated.
                            if (contentRows.Count(w => !string.IsNullOrEmpty(w.ccode)) > 0)
                            {
                                validCheck = Dao.Get<Data>("cm.check.ctccode", new Hashtable
                                {
                                    {"ccodes", string.Join(",", contentRows.Where(w=>!string.IsNullOrEmpty(w.cmno2)&& !string.IsNullOrEmpty(w.ccode))
                                        .Select(s=>ToSqlLiteral(s.ccode)).Distinct()) }
                                });
                            }
                            if (validCheck.Count() > 0)
                            {
                                // The message lists the codes that already exist, taken from
                                // strval.
                                o = JsonBack(new JsonRtn { code = 1, msg = "이미 등록된 콘텐츠코드입니다." + String.Join(", ", validCheck.Select(s => s.strval)) });
                                break;
                            }

                            // The items to save collect here, each with its own page list.
                            var listAddContents = new List<CT>();
                            // -1 serves as the "no content yet" marker. GetInt results are
                            // compared to it, so an index that parses to -1 would not start a new
                            // item.
                            var currentIndex = -1;
                            // The IP is read once and stamped on every item.
                            var userIP = GetUserIP();
                            // Consecutive rows that share a ctindex form one content item with
                            // several pages. A row with a new non-empty ctindex starts a new item.
                            // A blank ctindex appends a page to the previous item. If the first
                            // row has a blank ctindex, indexing listAddContents[-1] throws, which
                            // is caught as an error reply.
                            foreach (var item in contentRows.ToList())
                            {
                                // Example: ctindex values 1, blank, 1, 2 put rows one to three in
                                // one item and start a second item at row four.
                                if (!String.IsNullOrEmpty(item.ctindex)
                                    && GetInt(item.ctindex) != currentIndex)
                                {
                                    // currentIndex now identifies the item that later rows join.
                                    currentIndex = GetInt(item.ctindex);

                                    // An item takes the course, classification codes, code, name,
                                    // flags and audit fields from its first row. ctype is always
                                    // 3. A blank classification name becomes null, and a blank
                                    // ccode is stored as null.
                                    listAddContents.Add(new CT
                                    {
                                        cmno = GetInt(item.cmno2),
                                        qdiff = String.IsNullOrEmpty(item.qdiffname) ?
                                            (int?)null : comCodes21.First(w => w.cgroup == "ccdiff" && w.cname == item.qdiffname).ccode,
                                        cc1 = String.IsNullOrEmpty(item.ccname1) ? (int?)null : comCodes21.First(w => w.cgroup == "cc1" && w.cname == item.ccname1).ccode,
                                        cc2 = String.IsNullOrEmpty(item.ccname2) ? (int?)null : comCodes21.First(w => w.cgroup == "cc2" && w.cname == item.ccname2).ccode,
                                        cc3 = String.IsNullOrEmpty(item.ccname3) ? (int?)null : comCodes21.First(w => w.cgroup == "cc3" && w.cname == item.ccname3).ccode,
                                        cc4 = String.IsNullOrEmpty(item.ccname4) ? (int?)null : comCodes21.First(w => w.cgroup == "cc4" && w.cname == item.ccname4).ccode,
                                        cc5 = String.IsNullOrEmpty(item.ccname5) ? (int?)null : comCodes21.First(w => w.cgroup == "cc5" && w.cname == item.ccname5).ccode,
                                        ctype = 3,
                                        ccode = String.IsNullOrEmpty(item.ccode) ? null : item.ccode,
                                        ctname = item.ctname,
                                        tfurl = item.tfurl,
                                        ismenu = GetInt(item.ismenu2),
                                        isuse = GetInt(item.isuse2),
                                        uno = SUserInfo.UserNo,
                                        uip = userIP
                                    });

                                    // The page list is created when the item is created, before
                                    // any page is added.
                                    listAddContents[listAddContents.Count - 1].Ds = new List<CTPage>();
                                }

                                // Every row, including the one that started the item, adds one
                                // page to the newest item.
                                listAddContents[listAddContents.Count - 1].Ds.Add(new CTPage
                                {
                                    pseq = item.pseq,
                                    cpname = item.cpname,
                                    srcp = item.srcp,
                                    srcm = item.srcm
                                });

                                // Revalidates the pages of the current item after every row. The
                                // pseq values must be exactly 1, 2, 3… in sheet order. For
                                // example, 1,2,2 fails as a duplicate and 1,3 fails as
                                // non-sequential.
                                var pattern = ",";
                                // pageNo is the page's 1-based position within the current item.
                                var pageNo = 0;
                                foreach (var page in listAddContents[listAddContents.Count - 1].Ds)
                                {
                                    pageNo++;
                                    // pattern still equals "," only on the first page, so this
                                    // enforces that the first page is 1.
                                    if (pattern == "," && page.pseq != 1)
                                    {
                                        o = JsonBack(new JsonRtn { code = 1, msg = "페이지순서는 1부터 시작해야합니다." });
                                        return o;
                                    }
                                    // pattern holds the pseq values seen so far, for example
                                    // ",1,2,", so a repeated value is found.
                                    if (pattern.Contains("," + page.pseq + ","))
                                    {
                                        o = JsonBack(new JsonRtn { code = 1, msg = "페이지순서가 중복되었습니다." });
                                        return o;
                                    }
                                    // A page's position must equal its pseq, so a gap such as 1
                                    // then 3 fails at the second page.
                                    if (pageNo != page.pseq)
                                    {
                                        o = JsonBack(new JsonRtn { code = 1, msg = "페이지순서는 순차값이어야합니다." });
                                        return o;
                                    }

                                    // The accepted pseq is appended, ready for the next page.
                                    pattern += page.pseq + ",";
                                }


                            }

                            // All items go to SaveContentsBatch together, and its result is
                            // wrapped by JsonOK.
                            o = JsonOK(Dao.SaveContentsBatch(listAddContents), false);
                            break;
                        // Imports past document records in chunks. The required-field checks stop
                        // at the first bad row, and earlier rows are not saved if a later row
                        // fails.
                        case "documentbatch":
                            var documents = new ExcelToEntity(uploadfile).Read<Document>(2, 1).ToList();
                            // An empty sheet is refused with code 1.
                            if (documents.Count() < 1)
                            {
                                o = JsonBack(new JsonRtn { code = 1, msg = "데이터가 없습니다." });
                                break;
                            }
                            // rnnum is the row number used in the required-field messages.
                            var rnnum = 1;

                            foreach (var item in documents)
                            {
                                // Dashes are removed from the resident number and from both date
                                // strings, for every row.
                                item.userpno = item.userpno.Replace("-", "");
                                item.ssdatestring = item.ssdatestring.Replace("-", "").Trim();
                                item.sedatestring = item.sedatestring.Replace("-", "").Trim();
                                // Dates are accepted only as 8 digits after dashes are removed.
                                // For example, 2020-03-05 becomes 20200305 and then "2020-03-05".
                                // Other lengths leave ssdate unset, but the string is still
                                // non-empty for the blank check.
                                if (!String.IsNullOrEmpty(item.ssdatestring) && item.ssdatestring.Length == 8)
                                {
                                    // The eight digits are split 4-2-2 into yyyy-MM-dd.
                                    item.ssdatestring = string.Format("{0}-{1}-{2}", item.ssdatestring.Substring(0, 4), item.ssdatestring.Substring(4, 2), item.ssdatestring.Substring(6, 2));
                                    // Convert.ToDateTime throws for an impossible date such as
                                    // 20201340, and the catch reports it.
                                    item.ssdate = Convert.ToDateTime(item.ssdatestring);
                                }

                                if (!String.IsNullOrEmpty(item.sedatestring) && item.sedatestring.Length == 8)
                                {
                                    item.sedatestring = string.Format("{0}-{1}-{2}", item.sedatestring.Substring(0, 4), item.sedatestring.Substring(4, 2), item.sedatestring.Substring(6, 2));
                                    item.sedate = Convert.ToDateTime(item.sedatestring);
                                }

                                // Required-field checks and stamping with the uploader and IP
                                // apply only to rows that have both kind and cg. Other rows are
                                // still saved without those fields set.
                                if (!String.IsNullOrWhiteSpace(item.kind) && !String.IsNullOrWhiteSpace(item.cg))
                                {
                                    // The resident number must not be blank after its dashes are
                                    // removed.
                                    if (string.IsNullOrEmpty(item.userpno.Trim()))
                                    {
                                        o = JsonBack(new JsonRtn { code = 1, msg = rnnum + "번째 데이터의 주민번호가 공란입니다." });
                                        return o;
                                    }
                                    if (string.IsNullOrEmpty(item.cgname.Trim()))
                                    {
                                        o = JsonBack(new JsonRtn { code = 1, msg = rnnum + "번째 데이터의 과정명이 공란입니다." });
                                        return o;
                                    }
                                    // This test catches only an empty date string. A string of the
                                    // wrong length passes it, but ssdate stays unset.
                                    if (string.IsNullOrEmpty(item.ssdatestring.Trim()))
                                    {
                                        o = JsonBack(new JsonRtn { code = 1, msg = rnnum + "번째 데이터의 교육시작일이 공란입니다." });
                                        return o;
                                    }
                                    if (string.IsNullOrEmpty(item.sedatestring.Trim()))
                                    {
                                        o = JsonBack(new JsonRtn { code = 1, msg = rnnum + "번째 데이터의 교육종료일이 공란입니다." });
                                        return o;
                                    }

                                    // Only rows that pass the gate are stamped with the uploader
                                    // and IP.
                                    item.uno = SUserInfo.UserNo;
                                    item.uip = GetUserIP();
                                    // The row number in error messages counts only rows that
                                    // passed the kind/cg gate, so it can differ from the sheet
                                    // row.
                                    rnnum++;
                                }
                            }

                            // savedCount adds up the values returned by each chunk save, and that
                            // total is the reply.
                            var savedCount = 0;
                            var chunkCount = 0;
                            var chunkMax = 5;
                            var chunk = new List<Document>();

                            // Saves in chunks. chunkCount reaches chunkMax + 1 before a flush, so each
                            // full chunk holds 6 rows, and 13 rows are saved as 6 + 6 + 1. The
                            // trailing block saves the remainder.
                            foreach (var document in documents)
                            {
                                chunkCount += 1;
                                chunk.Add(document);
                                if (chunkCount > chunkMax)
                                {
                                    // The chunk is passed under the key Ds, and a fresh list
                                    // replaces it after the flush.
                                    savedCount += Dao.Save("cr.documnetspast.batch", new Hashtable { { "Ds", chunk } });
                                    chunkCount = 0;
                                    chunk = new List<Document>();
                                }
                            }
                            // Saves any leftover rows that did not fill a whole chunk. Nothing is
                            // saved twice, because the list is replaced after each flush.
                            if (chunk.Count() > 0)
                            {
                                // The leftover rows go through the same save.
                                savedCount += Dao.Save("cr.documnetspast.batch", new Hashtable { { "Ds", chunk } });
                            }
                            // The reply carries the summed save result.
                            o = JsonOK(savedCount, false);
                            break;
                        // Matches grade rows to users by resident number and to courses by end
                        // date. Every row comes back with "정상" or a list of problems ending in the
                        // error suffix, and nothing is saved here.
                        case "gradeuploadbatch":
                            var lstGradeUpload = new ExcelToEntity(uploadfile).Read<Lect>(2, 1).ToList();
                            // An empty sheet is refused with code 1.
                            if (lstGradeUpload.Count() < 1)
                            {
                                o = JsonBack(new JsonRtn { code = 1, msg = "데이터가 없습니다." });
                                break;
                            }
                            index = 1;
                            // totalCnt is stored on every row as pagetotalcount.
                            int totalCnt = lstGradeUpload.Count();

                            foreach (var item in lstGradeUpload)
                            {
                                item.rno = index++;
                                item.pagetotalcount = totalCnt;
                                // The leading comma is deliberate. Later flags append ",x", and
                                // the Substring(1) below strips exactly one comma.
                                item.value = ",정상";
                                // cname starts empty, so rows without a matched course return a
                                // blank course name.
                                item.cname = string.Empty;

                                // A blank cell, or a cell holding only "-", is treated as a wrong
                                // resident number.
                                if (string.IsNullOrEmpty(item.userpno) || (item.userpno == "-"))
                                {
                                    item.value += ",주민번호오입력";
                                }
                                else
                                {
                                    // One query per row looks up usertype 1 users by the resident
                                    // number without dashes.
                                    var tmpUserInfo = Dao.Get<Users>("users.users", new Hashtable { { "usertype", 1 }, { "userpno", item.userpno.Replace("-", "") } });
                                    // Only an exact single match is accepted. Zero or several
                                    // users with the same resident number both count as a
                                    // mismatch.
                                    if (tmpUserInfo.Count == 1)
                                    {
                                        // The matched user's number, id and name are copied onto
                                        // the row.
                                        Users tmpUser = tmpUserInfo.First();
                                        item.userno = tmpUser.userno;
                                        item.userid = tmpUser.userid;
                                        item.username = tmpUser.username;
                                    }
                                    else
                                    {
                                        item.value += ",교육생불일치";
                                    }
                                }

                                // A missing end date is flagged. Otherwise, a row whose user was
                                // not matched keeps userno 0 and gets the course-mismatch flag
                                // without a query.
                                if (item.stime == null)
                                {
                                    item.value += ",교육종료일오입력";
                                }
                                else if(item.userno==0)
                                {
                                    item.value += ",강좌불일치";
                                }
                                else
                                {
                                    // One query per row fetches this user's courses that end on
                                    // stime.
                                    var tmpUserEduInfo = Dao.Get<LectEX>("lect.lectex.forgradeupload", new Hashtable { { "userno", item.userno }, { "stime", item.stime } });

                                    // A zero or multi-row result for this user and end date is
                                    // treated as no matching course.
                                    if (tmpUserEduInfo.Count == 1)
                                    {
                                        LectEX tmpUserEdu = tmpUserEduInfo.First();

                                        // The course, lecture, session, completion and exam fields
                                        // are copied from the single match.
                                        item.cmno = tmpUserEdu.cmno;
                                        item.cname = tmpUserEdu.cname;
                                        item.lectno = tmpUserEdu.lectno;
                                        item.cmino = tmpUserEdu.cmino;
                                        item.iscomplete = tmpUserEdu.iscomplete;
                                        item.exno = tmpUserEdu.exno;
                                        item.exname = tmpUserEdu.exname;

                                        // The uploaded score may not exceed the course's own
                                        // tpoint. The 0–100 range check below is applied
                                        // independently, so a row can carry both flags.
                                        if (tmpUserEdu.tpoint < item.tpoint)
                                        {
                                            // This flag stacks with the range flag below.
                                            item.value += ",평가점수오입력(초과)";
                                        }
                                        
                                    }
                                    else
                                    {
                                        item.value += ",강좌불일치";
                                    }
                                }

                                // The score must lie between 0 and 100 inclusive.
                                if(item.tpoint<0 || item.tpoint > 100)
                                {
                                    item.value += ",평가점수오입력";
                                }                               

                                // Every flag is appended with a leading comma and value starts as
                                // ",정상", so dropping the first character leaves a clean list. For
                                // example, ",정상,강좌불일치" becomes "정상,강좌불일치", then "강좌불일치 오류".
                                item.value = item.value.Substring(1);
                                // A row with no flags keeps exactly "정상".
                                if (!item.value.Equals("정상"))
                                {
                                    if (item.value.Contains("정상"))
                                    {
                                        // The normal word and its comma are removed, leaving only
                                        // the problem flags. For example, "정상,교육생불일치,강좌불일치"
                                        // becomes "교육생불일치,강좌불일치".
                                        item.value = item.value.Replace("정상,", "");
                                    }
                                    // The error suffix is appended once, after all flags.
                                    item.value += " 오류";
                                }
                            }
                           
                            // The full list is returned under code OK for the client to display.
                            o = JsonBack(new JsonRtn { code = (long)JSONCode.OK, obj = lstGradeUpload });
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is returned to the client unchanged, with code 1 and an
                // empty obj.
                o = JsonBack(new JsonRtn { code = 1, msg = ex.Message, obj = "" });
            }

            if (o == null)
            {
                // This is reached with no file, an unknown uploadjob, or a branch that never
                // assigned o.
                o = JsonBack(new JsonRtn { code = 1, msg = "엑셀파일을 확인하세요.", obj = "" });
            }

            return o;
        }

        /// <summary>
        /// Quotes a value as a single-quoted SQL string literal for the comma-joined id lists. A
        /// null becomes ''. Backslashes are doubled first and single quotes are doubled after, so a
        /// doubled quote is never split again. For example, O'Neil becomes 'O''Neil'.
        /// </summary>
        private static string ToSqlLiteral(string value)
        {
            // Backslashes are doubled as well, so a\b becomes 'a\\b'.
            return "'" + (value ?? "").Replace("\\", "\\\\").Replace("'", "''") + "'";
        }
    }
}
