/*
 * Admin-side JSON endpoints for a course site: delivery text notices, attendance entry, exit and
 * absence, course completion and its cancellation, offline attendance, exam logs and scoring. Each
 * action turns its arguments into a Hashtable or model, adds the signed-in user's number and IP
 * from SUserInfo and GetUserIP, and passes it to a named Dao.Get or Dao.Save statement. JsonOK or
 * JsonBack then wraps the result. Several actions take delimited strings from the client (",", ";"
 * and ":"), split them into a Ds list of detail rows, and also rebuild a comma list of numbers for
 * the statement.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using GARVEDOR.Base.Auth;
using GARVEDOR.Base.ENUM;
using GARVEDOR.Frame;
using GARVEDOR.Model;
using ICSharpCode.SharpZipLib.Zip;

#endregion

namespace GARVEDOR.Base.Controllers
{
    public partial class ACommonController : BaseController
    {
        /// <summary>
        /// Builds one MemoUser per delivery row that the paydvrfortalk query returns for paynos,
        /// and sends the ready ones through Talk with the "delivery1" template. The book text
        /// becomes "bkname 외 N건" when dvrcount is above 1 (dvrcount 3 gives "외 2건"), and dvrcode is
        /// appended to the tracking link.
        /// </summary>
        [HttpPost]
        public JsonResult PayDVRTalk(string paynos)
        {
            Memo m = new Memo
            {
                uno = SUserInfo.UserNo,
                uip = GetUserIP(),
                Users = new List<MemoUser>()
            };
            var paydvrs = Dao.Get<PayDVR>("pay.paydvrfortalk", paynos);
            foreach(var p in paydvrs)
            {
                // Rows without a mobile number are still added, but isok -1 keeps them out of the
                // send. Hyphens are stripped, so "12-34" becomes "1234".
                m.Users.Add(new MemoUser
                {
                    userno = p.userno,
                    smstype = "A",
                    isok = string.IsNullOrEmpty(p.mobile) ? -1 : 1,
                    mobile = (p.mobile ?? "").Replace("-", ""),
                    mcontents = string.Format("샘플아카데미입니다.\n\n{0}님, [{1}] 교재가 배송시작되었습니다.\n\n☞배송확인: https://www.ilogen.com/web/personal/trace/{2}\n☞사이트: https://www.academy.example", p.username, p.dvrcount > 1 ? string.Format("{0} 외 {1}건", p.bkname, p.dvrcount - 1) : p.bkname, p.dvrcode)
                });
            }
            // Only recipients with a mobile number (isok 1) are sent a message; their count is
            // returned (0 when nobody had a mobile number).
            int sent = m.Users.Where(w=>w.isok==1).Count();
            if(m.Users.Where(w=>w.isok==1).Count() > 0)
            {
                Talk(m.Users.Where(w=>w.isok==1).ToList(), "delivery1");
                // The list is cleared only after Talk has received its own filtered copy from
                // ToList.
                m.Users.Clear();
            }
            return JsonOK(sent);
        }
        /// <summary>
        /// isEnter picks the entry statement or the exit statement. A save result of exactly 2
        /// counts as success and returns the server time to the minute. Any other result returns -1
        /// for entry and -2 for exit, so the caller can tell which step failed.
        /// </summary>
        [HttpPost]
        public JsonResult AttOff(long cmino, bool isEnter, long lectno)
        {
            if (isEnter)
            {
                if (Dao.Save("att.att.in", new Hashtable
                {
                    {"cmino", cmino},
                    {"lectno", lectno},
                    {"uno", SUserInfo.UserNo},
                    {"uip", GetUserIP()}
                })==2) return JsonBack(new JsonRtn { code = (long)JSONCode.OK, obj = DateTime.Now.ToString("yyyy-MM-dd HH:mm") });
                else return JsonOK(-1);
            }
            else
            {
                if (Dao.Save("att.att.out", new Hashtable
                {
                    {"cmino", cmino},
                    {"lectno", lectno},
                    {"uno", SUserInfo.UserNo},
                    {"uip", GetUserIP()}
                })==2) return JsonBack(new JsonRtn { code = (long)JSONCode.OK, obj = DateTime.Now.ToString("yyyy-MM-dd HH:mm") });
                else return JsonOK(-2);
            }
        }

        [HttpPost]
        public JsonResult EUserGet(int pstatus = 0, int exno = 0)
        {
            // Both filters must be positive. With the defaults of 0, or any non-positive value, no
            // query runs and an empty result is returned.
            if(pstatus > 0 && exno > 0)
            {
                return JsonBack(Dao.Get<ExamUser>("exam.examusers", new Hashtable
                {
                    {"exno", exno},
                    {"pstatus", pstatus}
                }));
            }
            else
            {
                return JsonNoData();
            }
        }
        /// <summary>
        /// Marks enrollments (lect rows) complete in one of three ways. "all" approves every number
        /// in lectnos with a fixed admin reason. "abs" completes only rows not yet complete. Any
        /// other type, including "batch", uses the pass check in the loop below to complete or
        /// un-complete rows.
        /// </summary>
        [HttpPost]
        public JsonResult LectComplete(string type, string cmnos = null, string lectnos = null, int? cmno = null)
        {
            if(type == "all")
            {
                return JsonOK(Dao.Save("att.attend.allin", new Hashtable
                {
                    {"lectnos", lectnos},
                    {"statusreason", "관리자 일괄승인"},
                    {"uno", SUserInfo.UserNo},
                    {"uip", GetUserIP()}
                }));
            }
            if(type == "abs")
            {
                // Keeps rows whose iscomplete is not 1 and whose number occurs in the lectnos
                // text. If none remain, code 1 is returned with a message that completed data
                // cannot be completed again.
                var abslects = Dao.Get<Lect>("grade.nocompletelect", lectnos)
                    .Where(w => w.iscomplete != 1 && lectnos.Contains(w.lectno.ToString())).ToList();
                if(abslects.Count() > 0)
                {
                    // lectnos is narrowed to the rows that survived the filter before the abs2
                    // save.
                    lectnos = string.Join(",", abslects.Select(s => s.lectno));
                    var m = new Lect
                    {
                        lectnos = lectnos,
                        uno=SUserInfo.UserNo,
                        uip=GetUserIP()
                    };
                    return JsonOK(Dao.Save<Lect>("grade.lectcomplete.abs2", m));
                }
                else
                {
                    return JsonBack(new JsonRtn { code = 1, msg = "이미 수료된 데이터는 다시 수료할 수 없습니다." });
                }
            }
            else
            {
                // For "batch", cmnos is first narrowed to courses not yet complete. An empty
                // result returns 0 with no save. Otherwise lectnos is replaced by every enrollment
                // under those courses.
                if(type=="batch")
                {
                    cmnos = string.Join(",", Dao.Get<CM>("grade.nocompletecm", cmnos).Select(s => s.cmno));
                    if(string.IsNullOrEmpty(cmnos))
                    {
                        return JsonOK(0);
                    }
                    lectnos = string.Join(",", Dao.Get<Lect>("grade.nocompletelectcm", cmnos).Select(s => s.lectno));
                }

                // Wrapping both sides in commas matches whole entries only. For lectnos "1,12",
                // the text ",1,12," contains ",12," but not ",2,".
                var lects = Dao.Get<Lect>("grade.nocompletelect", lectnos).Where(w => ("," + lectnos + ",").Contains("," + w.lectno.ToString() + ","));
                var completecount = 0;
                var completecancelcount = 0;

                // The ispass query decides each row. A passing row that is not yet complete is
                // completed, and a failing row that is complete is cancelled. Other rows are left
                // as they are. The counters add up Save's return values, not the number of rows.
                foreach(var o in lects)
                {
                    try
                    {
                        if(Dao.Get<Lect>("grade.ispass", new Hashtable
                        {
                            {"lectno", o.lectno}
                        }).FirstOrDefault().ispass == 1)
                        {
                            if (o.iscomplete == 0) completecount += Dao.Save("grade.lectcomplete2",
                                new Hashtable
                                {
                                    {"lectno", o.lectno},
                                    {"uno", SUserInfo.UserNo},
                                    {"uip", GetUserIP()}
                                });
                        }
                        else
                        {
                            if (o.iscomplete == 1) completecancelcount += Dao.Save("grade.lectcomplete.cancel", new Hashtable
                            {
                                {"lectno", o.lectno },
                                {"uno", SUserInfo.UserNo },
                                {"uip", GetUserIP() }
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception while checking or saving one enrollment skips only that
                        // row. The rest of the loop still runs, and the row is left out of both
                        // counts.
                        continue;
                    }
                }
                return JsonBack(new JsonRtn { code=(long)JSONCode.OK, msg="OK", obj = new { complete = completecount, cancel=completecancelcount} });
            }
            
        }
        /// <summary>
        /// Cancels completion for every returned row whose iscomplete is 1 and whose number occurs
        /// in the lectnos text. The returned cancel total is the sum of the save results.
        /// </summary>
        [HttpPost]
        public JsonResult LectCompleteCancel(string type, string lectnos)
        {
            var completecount = 0;
            var lects = Dao.Get<Lect>("grade.nocompletelect", lectnos).Where(w => lectnos.Contains(w.lectno.ToString()));
            foreach(var l in lects)
            {
                if (l.iscomplete == 1)
                    completecount += Dao.Save("grade.lectcomplete.cancel2", new Hashtable
                    {
                        {"lectno", l.lectno },
                        {"uno", SUserInfo.UserNo },
                        {"uip", GetUserIP() }
                    });
            }
            return JsonBack(new JsonRtn { code = (long)JSONCode.OK, msg = "OK", obj = new { cancel = completecount } });
        }
        [HttpPost]
        public JsonResult CMInningGetForOff(long? cmino, long? cmisno, long? lectno)
        {
            Hashtable ht = new Hashtable();
            // First throws if no inning row matches cmino and cmisno, so the action fails instead
            // of returning an empty "ci".
            ht.Add("ci", Dao.Get<CMInning>("cm.cminnings", new Hashtable
            {
                { "cmino", cmino},
                { "cmisno", cmisno}
            }).First());
            // "li" holds the per-enrollment inning rows for the same inning. It is narrowed by
            // lectno when one is given to the statement.
            ht.Add("li", Dao.Get<LectInning>("lect.lectinnings.bycmino", new Hashtable
            {
                { "cmino", cmino},
                { "cmisno", cmisno},
                { "lectno", lectno}
            }));
            return JsonBack(ht);
        }
        
        /// <summary>
        /// Saves offline attendance for one inning, with optional files. lis has the form
        /// "lectno:istatus;..." and an empty status becomes null. For example, "101:1;102:" gives
        /// lectnos "101,102" and Ds rows (101, 1) and (102, null).
        /// </summary>
        [HttpPost]
        public JsonResult OffAttSave(long cmino,string lis,long? fgno,long? fgnooff)
        {
            var m = new CMInning
            {
                cmino = cmino,
                Ds = new List<CMInning>(),
                fgno = fgno,
                fgnooff = fgnooff,
                uno = SUserInfo.UserNo,
                uip = GetUserIP()
            };
            // Only uploads with a non-empty file name count. SetFile receives the current group
            // number, or 0, and its result replaces fgno. The second input "file2" feeds fgnooff
            // in the same way.
            if (Request.Files.GetMultiple("file").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                m.fgno = SetFile(Request.Files.GetMultiple("file").Where(w=>!string.IsNullOrEmpty(w.FileName)).ToList(), m.fgno ?? 0, "cminning", "fgno");
            }
            if (Request.Files.GetMultiple("file2").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                m.fgnooff = SetFile(Request.Files.GetMultiple("file2").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), m.fgnooff ?? 0, "cminning", "fgnooff");
            }
            var lectnos = "";
            foreach(var o in lis.Split(new char[] { ';' }))
            {
                lectnos += "," + o.Split(new char[] { ':' })[0];
                m.Ds.Add(new CMInning
                {
                    cmino=cmino,
                    lectno=GetInt64(o.Split(new char[] { ':' })[0]),
                    istatus = o.Split(new char[] { ':' })[1] == "" ? default(int?) : GetInt(o.Split(new char[] { ':' })[1])
                });
            }
            // Substring(1) drops the leading comma that the loop adds before every entry. An empty
            // lis would still leave one empty entry here.
            m.lectnos = lectnos.Substring(1);
            // Each group number is saved when present, whether it came from the arguments or from
            // an upload. This runs before the attendance save.
            if(m.fgno  != null)
            {
                Dao.Save<CMInning>("cm.cminning.fgno", m);
            }
            if (m.fgnooff != null)
            {
                Dao.Save<CMInning>("cm.cminning.fgnooff", m);
            }
            return JsonOK(Dao.Save<CMInning>("att.off.save", m));
        }
        /// <summary>
        /// Sets attendance for many (cmino, lectno) pairs given as "cmino:lectno,...". A negative
        /// istatus becomes null on every detail row. An empty userinfos returns -1 before any
        /// parsing.
        /// </summary>
        [HttpPost]
        public JsonResult offattscdsave(int istatus, string userinfos, int attr = -999)
        {
            bool issuccess = false;
            string lectnos = "";
            var m = new CMInning { Ds = new List<CMInning>(), uno = SUserInfo.UserNo, uip = GetUserIP() };
            if (string.IsNullOrEmpty(userinfos))
            {
                return JsonOK(-1);
            }
            foreach (var o in userinfos.Split(new char[] { ',' }))
            {
                lectnos += "," + o.Split(new char[] { ':' })[1];
                m.Ds.Add(new CMInning
                {
                    cmino = GetInt64(o.Split(new char[] { ':' })[0]),
                    lectno = GetInt64(o.Split(new char[] { ':' })[1]),
                    istatus = istatus < 0 ? default(int?) : istatus
                });
            }
            m.lectnos = lectnos.Substring(1);
            // attr defaults to -999, which means a plain schedule save. Any other value sets an
            // attribute instead. The value is stored as text in zstring0, and m.istatus is set
            // from it: 0 and 2 keep their value, and 1 becomes null.
            if (attr > -999)
            {
                m.uno = SUserInfo.UserNo;
                m.uip = GetUserIP();
                m.zstring0 = attr.ToString();
                switch (attr)
                {
                    case 0:
                        m.istatus = attr;
                        issuccess = true;
                        break;
                    case 1:
                        m.istatus = default(int?);
                        issuccess = true;
                        break;
                    case 2:
                        m.istatus = attr;
                        issuccess = true;
                        break;
                    default:
                        issuccess = false;
                        break;
                }

                // attr 2 uses the setattr statement, while 0 and 1 share setattrnull. Any other
                // attr returns 0 without saving.
                if (issuccess)
                {
                    if (attr == 2)
                    {
                        return JsonOK(Dao.Save<CMInning>("att.scd.setattr", m));
                    }
                    else
                    {
                        return JsonOK(Dao.Save<CMInning>("att.scd.setattrnull", m));
                    }
                }
                else
                {
                    return JsonOK(0);
                }
            }
            else
            {
                return JsonOK(Dao.Save<CMInning>("att.scd.save", m));
            }
        }
        [HttpPost]
        public JsonResult AttABS(long lectno, long cmino, string reason)
        {
            // Records an absence with the given reason. A save result of exactly 2 maps to 1, and
            // anything else maps to 0.
            return JsonOK(Dao.Save("att.abs", new Hashtable
            {
                {"lectno", lectno },
                {"cmino", cmino },
                {"statusreason", reason },
                {"uno", SUserInfo.UserNo },
                {"uip", GetUserIP() }
            }) == 2 ? 1 : 0);
        }
        [HttpPost]
        public JsonResult PageLogs(int userno,string start,string end,int logsite)
        {
            // " 23:59:59" is appended to end, so a date-only end value covers that whole day.
            return JsonBack(Dao.Get<PageLog>("lect.pagelogs", new Hashtable
            {
                {"start", start },
                {"end", end + " 23:59:59" },
                {"userno", userno },
                {"logsite", logsite }
            }));
        }
        [HttpPost]
        public JsonResult LectEXes(int cmno, int exno, int? isrebate=null, int? estate=null)
        {
            // isrebate and estate stay null when omitted and are passed on as null filters.
            return JsonBack(Dao.Get<LectEX>("lect.lectexes", new Hashtable
            {
                {"cmno",cmno },
                {"exno",exno },
                {"isrebate",isrebate },
                {"estate",estate }
            }));
        }
        public JsonResult LectAllEXes(int pagenum, int pagerowcount, int extype, string edate, string cname, string cnamestr, string searchtype, string searchtext, string sdateall, string edateall, string asname, int? studyplace = null, int? iscomplete=null, int? cshape = null, int? sdstate = null)
        {
            // A page number below 1 becomes 1. A row count below 1 falls back to PageRowCount.
            // sdstate is sent under the key "estate" and the row count under "pagerowsize".
            pagenum = pagenum < 1 ? 1 : pagenum;
            pagerowcount = pagerowcount < 1 ? PageRowCount : pagerowcount;
            return JsonBack(Dao.Get<LectEX>("lect.lectexes.all", new Hashtable
            {
                {"extype",extype },
                {"estate",sdstate },
                {"pagenum",pagenum },
                {"pagerowsize",pagerowcount },
                {"edate",edate },
                {"sdateall",sdateall },
                {"edateall",edateall },
                {"cshape",cshape },
                {"cname",cname },
                {"cnamestr",cnamestr },
                {"iscomplete",iscomplete },
                {"studyplace",studyplace },
                {"searchtype",searchtype },
                {"searchtext",searchtext },
                {"asname",asname }
            }));
        }
        [HttpPost]
        public JsonResult ReExam(int exno, long lectno, int extype)
        {
            // The reexam save result is turned into a flag: 1 or less gives 0, and above 1 gives
            // 1.
            return JsonOK(Dao.Save("lect.reexam", new Hashtable
            {
                {"exno",exno },
                {"lectno",lectno },
                {"extype", extype },
                {"uno",SUserInfo.UserNo },
                {"uip",GetUserIP() }
            }) <= 1 ? 0 : 1);
        }
        [HttpPost]
        public JsonResult ReExamLog(int exno, long lectno)
        {
            // Returns the reexam history rows for one enrollment and exam.
            return JsonBack(Dao.Get<LectEX>("lect.reexam.log", new Hashtable
            {
                {"exno",exno },
                {"lectno",lectno }
            }));
        }
        [HttpPost]
        public JsonResult LectEX(long lectno,int exno)
        {
            // Collects everything needed to show one enrollment's exam. It gets the exam row,
            // where First throws if none exists, then its question rows, their answer items
            // through eqnos, and the question items for the listed qno values.
            var ht = new Hashtable();
            var args = new Hashtable {
                {"lectno", lectno },
                {"exno", exno },
                {"uno", SUserInfo.UserNo },
                {"uip", GetUserIP() }
            };
            ht.Add("lectex",Dao.Get<LectEX>("lect.lectex",args).First());
            var lectexqs = Dao.Get<LectEXQ>("lect.lectexq", args);
            ht.Add("lectexq",lectexqs);
            // eqnos is built from the question rows and added to args before the answer query runs.
            // That query therefore receives the list of questions for this exam.
            args.Add("eqnos",string.Join(",",lectexqs.Select(s=>s.eqno)));
            ht.Add("lectexqs",Dao.Get<QuestionItem>("lect.lectexqs", args));
            ht.Add("qis",Dao.Get<QuestionItem>("cm.questionitems", new Hashtable
            {
                {"qnos",string.Join(",",lectexqs.Select(s=>s.qno)) }
            }));
            return JsonBack(ht);
        }
        [HttpPost]
        public JsonResult LectEXQPoint(int exno, long lectno, int eqno, int cpoint, int extype=1)
        {
            // Gets the answer rows for this question. The first row's atype, isignorecase and
            // ispassspace decide how correctness is judged. If no rows come back, iscorrect stays
            // null.
            var qis = Dao.Get<QuestionItem>("lect.eqno.listforcheck", new Hashtable
            {
                { "lectno",lectno },
                {"eqno",eqno },
                {"exno", exno }
            });
            int? iscorrect = null;
            if (qis.Count() > 0)
            {
                var qi = qis.FirstOrDefault();
                // For atype 0 (choice), the chosen qino values are joined with commas and compared
                // with atext. Choices 3 and 5 give "3,5", which scores 1 only if atext is exactly
                // "3,5", in the same order.
                if(qi.atype == 0)
                {
                    iscorrect = string.Join(",", qis.Where(w=>w.eqno==eqno).ToList().Select(s => s.qino)) == qi.atext ? 1 : 0;
                }
                else if (qi.isignorecase == 0)
                {
                    // For text answers, a row counts as correct if its qitext equals atext once
                    // the placeholder tokens in atext are turned back into ";" and ":". When
                    // ispassspace is 1, spaces are removed from both sides first. Otherwise a
                    // fixed Korean literal is removed instead, so spaces still count.
                    iscorrect = qis.Where(w=>w.eqno == eqno)
                        .Where(w =>
                        (w.qitext ?? "").Replace(qi.ispassspace == 1 ? " " : "가나다라마바사", "")
                        ==
                        (qi.atext?.Replace("$$$PHDPHD$$$", ";").Replace("$$$PHD$$$", ":") ?? "").Replace(qi.ispassspace == 1 ? " " : "가나다라마바사", "")
                        ).Count() > 0 ? 1 : 0;
                }
                else
                {
                    // Same comparison as above, but both sides are lower-cased, so "ABC" matches
                    // "abc".
                    iscorrect = qis.Where(w=>w.eqno == eqno)
                        .Where(w =>
                        (w.qitext ?? "").Replace(qi.ispassspace == 1 ? " " : "가나다라마바사", "").ToLower()
                        ==
                        (qi.atext?.Replace("$$$PHDPHD$$$", ";").Replace("$$$PHD$$$", ":") ?? "").Replace(qi.ispassspace == 1 ? " " : "가나다라마바사", "").ToLower()
                        ).Count() > 0 ? 1 : 0;
                }
            }
            // When correctness could not be judged, the value goes under the key "iscorrectx"
            // instead of "iscorrect". The statement can then tell an unjudged answer apart from a
            // wrong one.
            return JsonOK(Dao.Save("lect.lectexq.point",new Hashtable
            {
                {"lectno",lectno },
                {"exno", exno },
                {"eqno",eqno },
                {"extype", extype },
                {"iscorrect" + (iscorrect == null ? "x" : ""), iscorrect },
                {"cpoint", cpoint },
                {"uno",SUserInfo.UserNo },
                {"uip",GetUserIP() }
            }), false);
        }
        [HttpPost]
        public JsonResult ExamUserBatch(int intval,string datas)
        {
            ExamUser m = new ExamUser
            {
                exno=intval,
                Ds = new List<ExamUser>(),
                uno = SUserInfo.UserNo,
                uip = GetUserIP()
            };
            foreach(var o in datas.Split(new char[] { ';' }))
            {
                var pts = o.Split(new char[] { ':' });
                // An empty score becomes 0 before conversion. A missing field or text that is not
                // a number still throws, and that stops the whole batch.
                if(string.IsNullOrEmpty(pts[2]))
                {
                    pts[2] = "0";
                }
                if(string.IsNullOrEmpty(pts[3]))
                {
                    pts[3] = "0";
                }
                if(string.IsNullOrEmpty(pts[4]))
                {
                    pts[4] = "0";
                }
                // avrg is the mean of the three scores rounded to one decimal. Scores 80, 90 and
                // 75 give 245 / 3 = 81.67, stored as 81.7. Only the text "1" sets ispass to 1.
                m.Ds.Add(new ExamUser
                {
                    userno = Convert.ToInt32(pts[1]),
                    epoint1 = (float)Convert.ToDouble(pts[2]),
                    epoint2 = (float)Convert.ToDouble(pts[3]),
                    epoint3 = (float)Convert.ToDouble(pts[4]),
                    avrg = (float)Math.Round((Convert.ToDouble(pts[2]) + Convert.ToDouble(pts[3]) + Convert.ToDouble(pts[4]))/3,1),
                    ispass = pts[5]=="1"?1:0
                });
            }
            return JsonOK(Dao.Save<ExamUser>("exam.examuserbatch", m));
        }
        [HttpPost]
        public JsonResult ExamOpen(int intval, int isresultopen)
        {
            // Sets whether exam intval's results are open, using the isresultopen value given.
            return JsonOK(Dao.Save("exam.examopen",new Hashtable
            {
                {"exno", intval },
                {"isresultopen", isresultopen },
                {"uno", SUserInfo.UserNo },
                {"uip", GetUserIP() }
            }));
        }
        
    }
}
