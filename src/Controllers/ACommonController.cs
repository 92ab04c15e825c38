/*
 * Admin-side JSON POST endpoints, behind the auth filter, that maintain board masters and their
 * opening entries, board posts and comments, course enrollments, course applications with their
 * payments, schedule settings, exams, exam takers and payment delivery codes. Most write actions
 * stamp the acting user number and client IP onto the model or a Hashtable, then hand it to a
 * named Dao statement and wrap the result with JsonOK or JsonBack. Several actions take compact
 * strings from the client, with entries split on ';' and fields on ':', and turn them into rows or
 * SQL fragments. LECTReg is the longest path: course, user and organisation data fill an
 * application log, then a pay with one item is built, checked for duplicates and saved through
 * either the standby statements or Dao.SavePay.
 */
using System;
using System.Web.Mvc;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using GARVEDOR.Model;
using GARVEDOR.Dao;
using GARVEDOR.Base.ENUM;
using ICSharpCode.SharpZipLib.Zip;
using System.Linq;
using Popbill;

namespace GARVEDOR.Base.Controllers
{
    [Auth.CFilter]
    public partial class ACommonController : BaseController
    {
        #region BoardMaster
        [HttpPost]
        public JsonResult BoardMasterSave(VMCC vm)
        {
            // Duplicate-code check: when editing (bmno 5) the key is "bmnonot" with 5, so the
            // master's own row is excluded; for a new master (bmno 0) the key becomes "bmnonotx".
            // Any other master with the same trimmed code stops the save with code 1 and obj -1.
            if (Dao.Get<BoardMaster>("board.check.bmcode", new Hashtable() { { "bmnonot" + (vm.BM.bmno > 0 ? "" : "x"), vm.BM.bmno }, { "bmcode", vm.BM.bmcode.Trim() } }).Count() > 0)
                return JsonBack(new JsonRtn() { code = 1, obj = -1 });
            // Taken before the insert so that the delete of old openings further down only runs
            // for a master that already existed.
            bool isNew = vm.BM.bmno < 1;

            vm.BM.uno = SUserInfo.UserNo;
            vm.BM.uip = GetUserIP();
            // Both fields start empty because the opening loop appends fragments to them and the
            // save statement reads them.
            vm.BM.inquery = vm.BM.upquery = "";

            if (vm.BM.bmno < 1)
            {
                Dao.Insert("board.bm.in", vm.BM);
            }
            else
            {
                Dao.Save("board.bm.up", vm.BM);
            }
            // Openings are handled only for masters whose bmposition is not 1; with openings
            // switched off, the else branch deletes all of the master's openings, and bmposition 1
            // leaves them untouched.
            if (vm.BM.bmposition != 1 && vm.BM.isuseopening == 1)
            {
                vm.BM.BMOs = new List<BoardMasterOpening>();
                // savedata2 holds entries split by ';' with fields opno:opname:dsort:isuse, e.g.
                // "0:Notice:2:1;7:FAQ:1:0" is one new row and existing row 7.
                foreach (string fi in vm.savedata2.Split(';'))
                {
                    string[] fs = fi.Split(':');
                    // opno "0" marks a new row, appended as a value tuple of bmno, name, isuse, 0,
                    // dsort, timestamps, user and IP. Backslashes and single quotes in the name
                    // and IP are doubled inside the quoted literals.
                    if (fs[0] == "0")
                    {
                        //insert
                        vm.BM.inquery += ",(" + vm.BM.bmno.ToString() + ",'" + fs[1].Replace("\\", "\\\\").Replace("'", "''") + "'," + GetInt(fs[3]).ToString() + ",0," + GetInt(fs[2]).ToString() +
                            ",now()," + SUserInfo.UserNo.ToString() + ",now()," + SUserInfo.UserNo.ToString() + ",'" + vm.BM.uip.Replace("\\", "\\\\").Replace("'", "''") + "')";
                    }
                    else
                    {
                        // Existing opnos gather as a comma-led list, e.g. rows 7 and 9 give
                        // ",7,9".
                        vm.BM.upquery += "," + GetInt(fs[0]).ToString();
                        // Existing rows also go into BMOs so the save statement receives their new
                        // name, sort and use values.
                        vm.BM.BMOs.Add(new BoardMasterOpening() { opno = GetInt(fs[0]), opname = fs[1], isuse = GetInt(fs[3]), dsort = GetInt(fs[2]) });
                    }
                }
                if (!isNew)
                {
                    // For an existing master, deletes its openings whose opno is not in the kept
                    // list; the leading comma is cut (",7,9" becomes "7,9"), and null is passed
                    // when no existing rows were sent.
                    Dao.Save("board.bmo.del", new Hashtable() { { "bmno", vm.BM.bmno }, { "opnosnot", (vm.BM.upquery == "" ? null : vm.BM.upquery.Substring(1)) } });
                }
                // The leading comma is removed so the tuples form a plain list; null when no new
                // rows were sent.
                vm.BM.inquery = vm.BM.inquery == "" ? null : vm.BM.inquery.Substring(1);
                // Unlike the delete step, upquery keeps its leading comma here and only becomes
                // null when empty.
                vm.BM.upquery = vm.BM.upquery == "" ? null : vm.BM.upquery;

                Dao.Save("board.bmo.save", vm.BM);
            }
            else if (vm.BM.bmposition != 1)
            {
                Dao.Save("board.bmo.del", new Hashtable() { { "bmno", vm.BM.bmno } });
            }
            return JsonOK(vm.BM.bmno);
        }

        [HttpPost]
        public JsonResult BoardMasterOpeningGet(int bmno)
        {
            return JsonBack(Dao.Get<BoardMasterOpening>("board.bmos", bmno));
        }
        [HttpPost]
        public JsonResult BoardMasterGet(int? asno, int bmposition)
        {
            // isdefaults is "3" when an asno is given and "0,2" when it is not.
            return JsonBack(Dao.Get<BoardMaster>("board.bms", new Hashtable() { { "asno", asno }, { "bmposition", bmposition }, { "isdefaults",asno.HasValue ? "3" : "0,2" } }));
        }
        #endregion
        #region Board

        /// <summary>
        /// ValidateInput(false) lets the post body carry HTML through MVC request validation.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public JsonResult BoardSave(VMCC vm)
        {
            vm.Board.uno = SUserInfo.UserNo;
            vm.Board.uip = GetUserIP();

            // Only file inputs with a non-empty file name count. SetFile gets the existing group
            // number (0 when none) and its result replaces the group on the board.
            if (Request.Files.GetMultiple("fgnothumb").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                vm.Board.fgnothumb = SetFile(Request.Files.GetMultiple("fgnothumb").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), vm.Board.fgnothumb.GetValueOrDefault(), "board", "fgnothumb", 1, "XX");
            }
            if (Request.Files.GetMultiple("fgno").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                vm.Board.fgno = SetFile(Request.Files.GetMultiple("fgno").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), vm.Board.fgno.GetValueOrDefault(), "board", "fgno", 1, "XX");
            }
            // bno below 1 means a new post; with a parent pbno the "board.inp" statement is used
            // instead of the plain insert, and the new bno is returned.
            if (vm.Board.bno < 1)
            {
                if (vm.Board.pbno == null)
                {
                    Dao.Insert("board.in", vm.Board);
                }
                else
                {
                    Dao.Insert("board.inp", vm.Board);
                }
                return JsonOK(vm.Board.bno);
            }
            else
            {
                // Updates return the Dao.Save result instead of the post number.
                return JsonOK(Dao.Save("board.up", vm.Board));
            }
        }
        [HttpPost]
        public JsonResult BoardDel(long bno)
        {
            return JsonOK(Dao.Save("board.del", new Hashtable() { { "bno", bno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }));
        }
        [HttpPost]
        public JsonResult BoardCMTSave(BoardCMT bc)
        {
            bc.uno = SUserInfo.UserNo;
            bc.uip = GetUserIP();

            if (bc.isdel == 1)
            {
                // A delete is reported as 1 only when the statement reports exactly 2, and as 0
                // otherwise.
                return JsonOK(Dao.Save("board.boardcmt.del", bc) == 2 ? 1 : 0);
            }
            else if (bc.bcno > 0)
            {
                return JsonOK(Dao.Save("board.boardcmt.up", bc));
            }
            else
            {
                Dao.Insert("board.boardcmt.in", bc);
                // The insert counts as OK only if it produced a bcno above 0, otherwise code 1;
                // msg carries the current time as "yyyy.MM.dd HH:mm" for display.
                return JsonBack(new JsonRtn() { code = bc.bcno > 0 ? (long)JSONCode.OK : 1, msg = DateTime.Now.ToString("yyyy.MM.dd HH:mm"), obj = bc.bcno });
            }
        }
        #endregion 

        [HttpPost]
        public JsonResult LogSetExam(int exno, int userno)
        {
            // userno is the exam taker the log entry concerns, while uno is the acting admin;
            // logdata is the label text followed by exam number.
            LogSet(new ActLog()
            {
                logtype = 80,
                logtarget = 21,
                logdata = "시험번호: " + exno.ToString(),
                userno = userno,
                uno = SUserInfo.UserNo,
                uip = GetUserIP(),
            });
            return JsonOK(1);
        }

        [HttpPost]
        public JsonResult LectSEDateChange(long lectno, string sdate, string edate, int pstatus, int rstatus)
        {
            // Dates can be moved only while pstatus is 1 and rstatus is 0; any other pair returns
            // code -1 without saving.
            if (pstatus != 1 || rstatus != 0)
            {
                return JsonBack(new JsonRtn() { code = -1 });
            }
            // edate is expected as a date-only string; " 23:59:59" makes the end date cover its
            // whole day.
            return JsonOK(Dao.Save("lect.sedate.change", new Hashtable() { { "lectno", lectno }, { "sdate", sdate }, { "edate", edate + " 23:59:59" }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }));
        }

        [HttpPost]
        public JsonResult LectStatus(long lectno, int status, int pstatus)
        {
            // The status change is refused with code -1 when pstatus is 1.
            if (pstatus == 1)
            {
                return JsonBack(new JsonRtn() { code = -1 });
            }
            return JsonOK(Dao.Save("lect.status", new Hashtable() { { "lectno", lectno }, { "status", status }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }));
        }
        [HttpPost]
        public JsonResult LectStatus3(long lectno, int status, int pstatus)
        {
            // Same guard as LectStatus, but a different status statement runs.
            if (pstatus == 1)
            {
                return JsonBack(new JsonRtn() { code = -1 });
            }
            return JsonOK(Dao.Save("lect.status3", new Hashtable() { { "lectno", lectno }, { "status", status }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }));
        }
        [HttpPost]
        public JsonResult LectStatus2(string lectnos, int status, string cname,string emailinfos)
        {
            // lectnos is normalised through ToIdList before it is used as an id list.
            int changed = Dao.Save("lect.status2", new Hashtable() { { "lectnos", ToIdList(lectnos) }, { "status", status }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } });
            // Mails go out only if at least one row changed, the new status is 4 and there are
            // recipients.
            if (changed > 0 && status == 4 && !string.IsNullOrEmpty(emailinfos))
            {
                // emailinfos is a comma list of name:email pairs.
                string[] emailinfo = emailinfos.Split(',');
                foreach (string info in emailinfo)
                {
                    string reportEmail = GetConfig("masteremail");
                    // The sender is the first ';'-separated address in the masteremail setting.
                    string sendEmail = reportEmail.Split(';')[0];

                    // Pairs with an empty email part are skipped; the template gets the name,
                    // cname and the current time.
                    if (!string.IsNullOrEmpty(info.Split(':')[1]))
                    {
                        string[] paramArray = new string[3] { info.Split(':')[0], cname, DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
                        SendMailTemplate("2", sendEmail, "한결아카데미", info.Split(':')[1], "[한결아카데미]대기중인 강좌의 수강승인 처리안내", paramArray);
                    }
                }
            }
            return JsonOK(changed);
        }

        [HttpPost]
        public JsonResult CMForChange(int cmno)
        {
            return JsonBack(Dao.Get<CM>("lect.cmforchange", cmno));
        }

        [HttpPost]
        public JsonResult LectChange(long lectno, int cmno)
        {
            return JsonOK(Dao.Save("lect.lectchange", new Hashtable() { { "lectno", lectno }, { "cmno", cmno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }));
        }
        #region 강좌신청
        [HttpPost]
        public JsonResult LECTReg(int ptype, int payamt, PPLog pplog)
        {
            // 대기신청유무
            CM cm = Dao.Get<CM>("cm.cms", new Hashtable() { { "cmno", pplog.cmno } }).First();
            // A quota of 0 means no limit; otherwise the course is full when quota minus lectcnt
            // is 0 or less, e.g. quota 30 with lectcnt 30 yields the waitlist value, while quota 0
            // always yields the normal one.
            cm.applicableCM = (cm.quota != 0 && (cm.quota - cm.lectcnt) <= 0 ? "대기접수" : "정상접수");

            pplog.uno = SUserInfo.UserNo;
            pplog.uip = GetUserIP();
            // isready is 1 for waitlist applications and 0 for normal ones.
            pplog.isready = cm.applicableCM == "정상접수" ? 0 : 1;
            // cgcode is "0" when the course's pcgcode is "1", and "1" otherwise; only in the
            // second case is cgno copied.
            pplog.cgcode = cm.pcgcode == "1" ? "0" : "1";
            if (pplog.cgcode == "1")
            {
                pplog.cgno = cm.cgno;
            }
            pplog.cshape = cm.cshape;
            // 우편정보
            Users user = Dao.Get<Users>("users.users", new Hashtable() { { "userno", pplog.userno } }).First();
            // Contact and postal details are copied from the user record onto the application log.
            pplog.userpno = user.userpno; pplog.mobile = user.mobile; pplog.email = user.email; pplog.upost = user.post;
            pplog.uaddress1 = user.address1; pplog.uaddress2 = user.address2;
            pplog.isassignuser = user.isassignuser; pplog.uduty = user.uduty; pplog.slevel = user.slevel;

            // With an organisation, its business, contact and tax details are copied; without one,
            // asname is set to an empty string.
            if (pplog.asno != null)
            {
                Assign assign = Dao.Get<Assign>("users.assigns2", new Hashtable() { { "asno", pplog.asno }, { "excel1", ",a.post" }, { "orderby", "a.asname" } }).First();

                pplog.asname = assign.asname;
                pplog.brno = assign.brno; pplog.ceoname = assign.ceoname; pplog.post = assign.post; pplog.address1 = assign.address1;
                pplog.address2 = assign.address2; pplog.btype = assign.btype; pplog.bkind = assign.bkind; pplog.fgnobno = assign.fgnobno;
                pplog.eino = assign.eino;
                pplog.mname = assign.mname; pplog.mphone = assign.mphone; pplog.taxemail = assign.taxemail;
            }
            else
            {
                pplog.asname = string.Empty;
            }

            // The application log is written before the duplicate checks below, so an application
            // refused with -5 or -4 still keeps this row and the asno update.
            Dao.Insert("cm.pplog.applyedu.in", pplog);
            Dao.Save("users.asno.save", new Hashtable() { { "asno", pplog.asno }, { "userno", pplog.userno } });

            // One pay item per application, for the requested course at the given amount.
            List<PayItem> PIs = new List<PayItem>();
            string ip = GetUserIP();

            PIs.Add(new PayItem()
            {
                ptype = 0,
                pcno = null,
                itemno = pplog.cmno,
                userno = pplog.userno,
                status = 1,
                ispc = 0,
                pstatus = 1,
                pcnt = 1,
                payamt = payamt,
                payamtcash = 0,
                payamtcard = 0,
                cmisno = pplog.cmisno,
                isrebate = pplog.isrebate.GetValueOrDefault(),
                rbank = pplog.rbankname,
                rbankaccnum = pplog.rbankacc,
                tbankuser = pplog.rbankowner,
                uno = SUserInfo.UserNo,
                uip = ip
            });
            IList<CM> iCM = Dao.Get<CM>("cm.cms.forpay", new Hashtable() { { "userno", pplog.userno }, { "cmno", PIs.First().itemno } });
            foreach (var pi in PIs)
            {
                // orgamt is the list fee of the matching course row; isjoin comes from the first
                // row.
                pi.orgamt = iCM.Where(w => w.cmno == pi.itemno).First().fee;
                pi.isjoin = iCM.First().isjoin;
            }

            // pay.orgamt sums the fees of the returned courses, and payamt sums the item amounts,
            // which equals the payamt argument for the single item; cmnos is the joined item
            // numbers, e.g. "12".
            Pay pay = new Pay()
            {
                ptype = ptype,
                userno = pplog.userno,
                username = user.username,
                pstatus = 1,
                rstatus = 0,
                refunding = 0,
                orgamt = iCM.Sum(s => s.fee),
                isinmoney = 1,
                payamt = PIs.Sum(s => s.payamt),
                PIs = PIs,
                cmno = Convert.ToInt32(PIs.First().itemno),
                cmnos = string.Join(",", PIs.Select(s => s.itemno)),
                iscashrct = 0,
                pplno = pplog.pplno,
                cmisno = pplog.cmisno,
                uno = SUserInfo.UserNo,
                uip = GetUserIP(),
            };
            // -5 is returned when "cm.lectcheckuser" reports a count above 0 for this user and
            // these courses.
            int lectcheckuser = Dao.Get<int>("cm.lectcheckuser", new Hashtable() { { "userno", pplog.userno }, { "cmnos", pay.cmnos } }).First();
            if (lectcheckuser > 0)
                return JsonOK(-5);
            // -4 is returned when the user already has enrollment rows for these courses.
            int lectcount = Dao.Get<Lect>("lect.checkuser", new Hashtable() { { "userno", pplog.userno }, { "cmnos", pay.cmnos } }).Count();
            if (lectcount > 0)
                return JsonOK(-4);

            // ptype 0 takes the standby statements; other ptype values go straight to Dao.SavePay.
            if (pay.ptype == 0)
            {//standby/transfer
                Dao.Insert("pay.standbypay.admin", pay);
                int itemCount = 0;
                // Items get the new payno only when the insert returned one; itemCount then counts
                // them, otherwise it stays 0.
                if (pay.payno > 0)
                {
                    foreach (PayItem PI in pay.PIs)
                    {
                        itemCount++;
                        PI.payno = pay.payno;
                    }
                }
                // The item save must return itemCount + 1, e.g. 2 for one item with a payno; any
                // other result falls through to Dao.SavePay with the same pay.
                if (Dao.Save("pay.standbypayitem.admin", pay) == itemCount + 1)
                {
                    return JsonOK(pay.payno);
                }
            }

            return JsonOK(Dao.SavePay(pay));
        }
        [HttpPost]
        public JsonResult LectBatch(string datas)
        {
            // inquery collects normalised entries, each led by ';', in the same seven-field
            // layout.
            string inquery = "";
            if (datas != "")
            {
                foreach (string ds in datas.Split(';'))
                {
                    string[] s = ds.Split(':');
                    // s[0] : userno
                    // s[1] : cmno
                    // s[2] : rbank
                    // s[3] : rbankaccnum
                    // s[4] : tbankuser
                    // s[5] : person
                    // s[6] : ptype
                    if (!string.IsNullOrEmpty(s[0]) && s[1] == "0")
                    {
                        // An entry whose cmno field is "0" is expanded: its first field goes
                        // through ToIdList as pcnos, and each returned course adds one entry with
                        // that course's cmno, so three courses give three entries.
                        IList<CM> cmpcs = Dao.Get<CM>("cm.cmpcsbycmnos", new Hashtable() { { "pcnos", ToIdList(s[0]) } });
                        for (int i = 0; i < cmpcs.Count(); i++)
                        {
                            inquery += ";" + s[0] + ":" + cmpcs[i].cmno.ToString() + ":" + s[2] + ":" + s[3] + ":" + s[4] + ":" + s[5] + ":" + s[6];
                        }
                    }
                    else
                    {
                        // Other entries are copied through with only their first seven fields,
                        // e.g. "5:12:bank:acc:owner:p:0" stays as it is.
                        inquery += ";" + s[0] + ":" + s[1] + ":" + s[2] + ":" + s[3] + ":" + s[4] + ":" + s[5] + ":" + s[6];
                    }
                }
            }

            // An empty datas, or entries that expand to no course, leave inquery empty: nothing is saved.
            return JsonOK(Dao.SavePayBatch(inquery.TrimStart(';'), SUserInfo.UserNo, GetUserIP()));
        }
        #endregion

        #region SCDLect
        [HttpPost]
        public JsonResult SCDLectSave(string sd)
        {
            // SCD carries only the acting user and IP; the rows to save go into its Ds list.
            SCDLect SCD = new SCDLect();
            SCD.uno = SUserInfo.UserNo;
            SCD.uip = GetUserIP();
            SCD.Ds = new List<SCDLect>();
            // sd holds ';'-separated entries of scdno:dday:dtime:istalk:isemail:isuse:issms, each
            // field read through GetInt.
            foreach (string d in sd.Split(';'))
            {
                string[] ds = d.Split(':');
                SCD.Ds.Add(new SCDLect()
                {
                    scdno = GetInt(ds[0]),
                    dday = GetInt(ds[1]),
                    dtime = GetInt(ds[2]),
                    istalk = GetInt(ds[3]),
                    isemail = GetInt(ds[4]),
                    isuse = GetInt(ds[5]),
                    issms = GetInt(ds[6]),
                });
            }
            return JsonOK(Dao.Save("lect.scdlect.save", SCD));
        }
        #endregion
        #region Exam
        [HttpPost]
        [ValidateInput(false)]
        public JsonResult ExamSave(VMCM vm)
        {
            vm.Exam.uno = SUserInfo.UserNo;
            vm.Exam.uip = GetUserIP();
            if (Request.Files.GetMultiple("fgno").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                vm.Exam.fgno = SetFile(Request.Files.GetMultiple("fgno").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), vm.Exam.fgno.GetValueOrDefault(), "exam", "fgno", 1, "XX");
            }
            // The result time is moved to the end of its day.
            vm.Exam.retime = Convert.ToDateTime(vm.Exam.retime.ToString("yyyy-MM-dd") + " 23:59:59");
            // The start keeps its date and takes the hour from vm.estime, padded to two digits,
            // e.g. 9 becomes "09:00".
            vm.Exam.estime = Convert.ToDateTime(vm.Exam.estime.ToString("yyyy-MM-dd") + " " + vm.estime.ToString("00") + ":00");
            // The end uses the already updated start date plus the vm.eetime hour, so an exam
            // starts and ends on the same day.
            vm.Exam.eetime = Convert.ToDateTime(vm.Exam.estime.ToString("yyyy-MM-dd") + " " + vm.eetime.ToString("00") + ":00");

            // intval of 0 or below inserts a new exam; otherwise it is the exam number to update.
            if (vm.intval <= 0)
            {
                Dao.Insert("exam.exam.in", vm.Exam);
            }
            else
            {
                vm.Exam.exno = vm.intval;
                Dao.Save("exam.exam.up", vm.Exam);
            }
            return JsonOK(vm.Exam.exno);
        }
        [HttpPost]
        public JsonResult ExamDel(int exno)
        {
            return JsonOK(Dao.Save("exam.del", new Hashtable() { { "exno", exno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }));
        }
        #endregion
        #region ExamUser
        [HttpPost]
        public JsonResult ExamUserSave(ExamUser examuser)
        {
            examuser.uno = SUserInfo.UserNo;
            examuser.uip = GetUserIP();
            // Every saved exam taker gets status 1, pstatus 4 and a zero average, whatever the
            // client sent.
            examuser.status = 1;
            examuser.pstatus = 4;
            examuser.avrg = 0;
            return JsonOK(Dao.Save("exam.examuser.save", examuser));
        }
        [HttpPost]
        public JsonResult ExamUserDel(string usernos, int exno)
        {
            // usernos is normalised through ToIdList first.
            return JsonOK(Dao.Save("exam.examuser.del", new Hashtable() { { "exno", exno }, { "usernos", ToIdList(usernos) } }));
        }
        #endregion

        [HttpPost]
        public JsonResult PayDVRSave(long payno, string dvrcode)
        {
            return JsonOK(Dao.Save("pay.paydvr.dvrcode", new Hashtable() { { "payno", payno }, { "dvrcode", dvrcode }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }));
        }

        /// <summary>
        /// Turns a loose comma list into digits and commas: " 3, 5,,7 " becomes "3,5,7". Null stays
        /// null, an empty string gives "", and a part that is not a number makes long.Parse throw a
        /// FormatException.
        /// </summary>
        private static string ToIdList(string ids)
        {
            if (ids == null) return null;
            return string.Join(",", ids.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => long.Parse(s)));
        }
    }
}
