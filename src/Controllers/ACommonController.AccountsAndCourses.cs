/*
 * Serves the admin JSON endpoints for site assignments, member accounts, counsel memos, terms,
 * course groups, books and courses. Almost every action first stamps the acting user number and
 * client IP onto its payload. It then stores any uploaded files through SetFile and passes an
 * entity or a Hashtable to a named Dao statement. The result goes back through JsonOK, usually as
 * the affected row count. Duplicate checks run before any write and report conflicts as negative
 * numbers, so the client can tell a conflict from a count of zero. An id below 1 marks a new
 * record, chosen either directly or through GetIU.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using GARVEDOR.Dao;
using GARVEDOR.Frame;
using GARVEDOR.Model;
using GARVEDOR.Base.Lib;
using GARVEDOR.Base.Auth;
using GARVEDOR.Base.ENUM;

namespace GARVEDOR.Base.Controllers
{


    public partial class ACommonController : BaseController
    {

        #region 관리::: assign site save

        /// <summary>
        /// For a site record (issite == 1), the subdomain must not appear on any other assignment.
        /// asnonot excludes the record being edited, and it is null for a new record (asno &lt;=
        /// 0), so then every row is compared. A clash returns -1 before anything is written.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public JsonResult AssignSiteSave(Assign d)
        {
            d.uno = SUserInfo.UserNo;
            d.uip = GetUserIP();

            if (d.issite == 1)
            {

                if(Dao.Get<Assign>("users.assignsite", new System.Collections.Hashtable()
                {
                     { "asnonot", d.asno <= 0 ? null : (int?)d.asno }
                    ,{ "subdomain", d.subdomain }
                }).Count() > 0)
                {
                    return JsonOK(-1); //중복
                }
            
            }

            // Only file inputs with a non-empty file name count, so an empty file field keeps the
            // stored logo. SetFile receives the current sitelogo (0 when null), and its return
            // value replaces it.
            if (Request.Files.GetMultiple("sitelogofile").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                d.sitelogo = SetFile(Request.Files.GetMultiple("sitelogofile").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), d.sitelogo ?? 0, "assign", "sitelogo");
            }

            // Both branches write the board assignment before users.assignsite.save. Only the row
            // count of that last statement is returned to the client.
            if (d.issite == 1)
            {
                Dao.Save("board.bmassign.save", d);
            }
            else //[S] 해당 사이트 관리자인 경우에도 기본 게시판은 등록 해주어야 한다. 2021.01.18
            {
                Dao.Save("board.bmassign.save2", d);
            }

            return JsonOK(Dao.Save("users.assignsite.save", d));            
        }

        #endregion


        #region 회원탈퇴 처리

        [HttpPost]
        public JsonResult UserLeave(string usernos)
        {
            // usernos is passed through unchanged, so its list format is whatever users.exitjoin
            // expects. The reply is the affected row count.
            return JsonOK(Dao.Save("users.exitjoin", new System.Collections.Hashtable() { { "usernos", usernos }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }));
        }

        #endregion


        #region 상담메모 저장

        [HttpPost]
        public JsonResult CouncelSave(VMUser vm)
        {
            vm.Councel.uno = SUserInfo.UserNo;
            vm.Councel.uip = GetUserIP();

            // The member the memo belongs to comes from vm.intval2, not from the posted Councel
            // object.
            vm.Councel.userno = vm.intval2;

            // A new memo returns the bno that Insert fills in. An update returns a row count
            // instead, so the client must read the value by case.
            if (vm.Councel.bno < 1)
            {
                Dao.Insert<Councel>("councel.in", vm.Councel);
                return JsonOK(vm.Councel.bno);
            }
            else
            {
                return JsonOK(Dao.Save<Councel>("councel.up", vm.Councel));
            }

        }

        #endregion

          

        #region 상담메모 삭제

        [HttpPost]
        public JsonResult CouncelDel(int bno)
        {
            return JsonOK(Dao.Save("councel.del", new System.Collections.Hashtable() 
            { 
                 { "bno", bno }
                ,{ "uno", SUserInfo.UserNo }
                ,{ "uip", GetUserIP() }
            }));

        }

        #endregion



        #region 비밀번호 변경

        [HttpPost]
        public JsonResult PwChange(VMUser vm)
        {
            // A blank or whitespace-only password calls users.resetuserpass with only userno, so
            // the statement gets no new hash. This branch does not require userno > 0.
            if (string.IsNullOrEmpty(vm.User.userpass) || vm.User.userpass.Trim() == "") //[s] 프로필 변경메일 받고 새로운 비밀번호 생성
            {
                if (Dao.Save("users.resetuserpass", new System.Collections.Hashtable()
                {
                     { "userno", vm.User.userno }
                }) > 0)
                { return JsonOK(1); }
                else
                { return JsonOK(0); }
            }
            // Past the first branch the password is already non-blank, so only userno > 0 matters
            // here. userno 0 falls through and returns 0.
            if (vm.User.userno > 0 && !string.IsNullOrEmpty(vm.User.userpass) && vm.User.userpass.Trim() != "")
            {
                // Only the SHA-256 hash is stored. The reply is 1 when any row changed and 0
                // otherwise.
                if (Dao.Save("users.resetuserpass", new System.Collections.Hashtable()
                {
                     { "userpass", KISA_SHA256.SHA256Hash(vm.User.userpass) }
                    ,{ "userno", vm.User.userno }
                }) > 0)
                { return JsonOK(1); }
                else
                { return JsonOK(0); }
            }
            return JsonOK(0);
        }

        #endregion


        #region 회원(강사) : 저장

        [HttpPost]
        [ValidateInput(false)]
        public JsonResult UserEdit(VMUser vm)
        {
            vm.User.uno = SUserInfo.UserNo;
            vm.User.uip = GetUserIP();

            // The password is hashed only when one was sent. An empty value is passed on
            // unchanged.
            if (!string.IsNullOrEmpty(vm.User.userpass))
            {
                vm.User.userpass = KISA_SHA256.SHA256Hash(vm.User.userpass);
            }

            vm.User.userid = vm.User.userid.Trim();

            if (!string.IsNullOrEmpty(vm.User.email))
            {
                vm.User.email = vm.User.email.Trim();
            }

            // The formatted mobile is the value the duplicate check compares, and an empty one is
            // sent as null so it is skipped. On edits (userno > 0) the member's own row is
            // excluded and userid is sent as null, so only new members are checked for id clashes.
            vm.User.mobile = vm.User.MobileFormat;

            //[S] E-MAIL, 아이디 체크 2020.03.27

            int r = (from w in Dao.Get<int>("users.checkuser", new Hashtable() {
                                         {"usernonot", vm.User.userno <= 0 ? null : (int?)vm.User.userno }
                                        ,{"userid", vm.User.userno > 0 ? null : vm.User.userid } //수정은 아이디 체크 제외
                                        ,{"email", vm.User.email }
                                        ,{"mobile", string.IsNullOrEmpty(vm.User.mobile) ? null : vm.User.mobile }
                                    }) select w).First();

//            r = 1 : 아이디 E-Mail 모두 중복인 경우
//            r = 2 : 핸드폰 번호 중복
//            r = 3 : 핸드폰 번호 중복이지만, INUSE = '0'            E-Mail중복
//            r = 4 : E-Mail 중복
//            r = 5 : 아이디 중복
//            r = 6 : 핸드폰 + 아이디 중복
//            r = 7 : E-Mail + 아이디 중복
//            r = 8 : 핸드폰 + 아이디 + E-Mail 중복
//            r = 9 : 중복 없음

            if (r < 9)
            {
                // Students are rejected on any code below 9. Other user types pass only on code 3
                // and are rejected otherwise. The code is returned negated, so r = 4 becomes -4,
                // and code 3 for an instructor continues to the save.
                if (vm.User.usertype == (int)EMRole.Student || r != 3) //강사회원인 경우
                {
                    return JsonOK(r * -1);
                }
            }

            //[E] E-MAIL, 아이디 체크

            if (Request.Files.GetMultiple("file").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                // A new profile image replaces fgnoprofile only when a file was actually chosen.
                vm.User.fgnoprofile = SetFile(Request.Files.GetMultiple("file").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), vm.User.fgnoprofile ?? 0, "users", "fgnoprofile");
            }

            // Any user type above PROF is forced to asno 1.
            if (vm.User.usertype > (int)Users_UserType.PROF)
            {
                vm.User.asno = 1;
            }

            // The activity log is written before users.edit. It is therefore recorded even if the
            // save changes no rows.
            LogSet(new ActLog()
            {
                logtype = (int)ActLog_type.User
                , logtarget = (int)ActLog_logtarget.User_
                , logdata = vm.User.username + "(" + vm.User.userid + ")"
                , userno = vm.User.userno
                , uno = SUserInfo.UserNo
                , uip = GetUserIP()
            });

            // Types above 1 also get an auth log that carries the new usertype.
            if (vm.User.usertype > 1) //인증이력추가
            {
                AuthSet(new AuthLog()
                {
                    uno = SUserInfo.UserNo,
                    uip = GetUserIP(),
                    logtype = (int)AuthType.Auth,
                    usertypenew = vm.User.usertype,
                    userno = vm.User.userno
                }); 
            }

            return JsonOK(Dao.Save<Users>("users.edit", vm.User));
        }

        #endregion

        #region 회원탈퇴

        /// <summary>
        /// Both status paths run inside one iBATIS transaction. leaveStatus 1 removes dormant
        /// records, then marks the leave. leaveStatus 2 sets status 1. Each path then records the
        /// leave status through users.leave.update, but only when the previous step affected rows.
        /// Any other leaveStatus changes nothing and returns 0.
        /// </summary>
        [HttpPost]
        public JsonResult UserLeaves(string usernos, int leaveStatus)
        {
            Hashtable ht = new Hashtable();

            try
            {
                int result = 0;

                using (IBatisNet.Common.Transaction.TransactionScope scope = new IBatisNet.Common.Transaction.TransactionScope())
                {
                    if (leaveStatus == 1)
                    {
                        ht.Clear();
                        ht.Add("usernos", usernos);
                        // This count is overwritten by users.leave on the next statement. Zero
                        // dormant rows therefore do not stop the flow.
                        result = Dao.Save("users.dormant.delete", ht);
                        ht.Clear();
                        ht.Add("usernos", usernos);
                        ht.Add("uno", SUserInfo.UserNo);
                        ht.Add("uip", GetUserIP());
                        result = Dao.Save("users.leave", ht);
                        if (result > 0)
                        {
                            ht.Clear();
                            ht.Add("status", leaveStatus);
                            ht.Add("usernos", usernos);
                            ht.Add("uno", SUserInfo.UserNo);
                            ht.Add("uip", GetUserIP());
                            result = Dao.Save("users.leave.update", ht);
                        }
                    }
                    else if (leaveStatus == 2)
                    {
                        ht.Clear();
                        ht.Add("usernos", usernos);
                        ht.Add("status", 1);
                        ht.Add("uno", SUserInfo.UserNo);
                        ht.Add("uip", GetUserIP());
                        result = Dao.Save("users.status.update", ht);

                        if (result > 0)
                        {
                            ht.Clear();
                            ht.Add("status", leaveStatus);
                            ht.Add("usernos", usernos);
                            ht.Add("uno", SUserInfo.UserNo);
                            ht.Add("uip", GetUserIP());
                            result = Dao.Save("users.leave.update", ht);
                        }

                    }
                    
                    // The scope commits only on Complete. When the last result is 0, disposing the
                    // scope drops every statement run inside it.
                    if (result > 0)
                    {
                        scope.Complete();
                    }
                }
                return JsonOK(result);

            }
            catch (Exception ex)
            {
                // Any exception is logged through SetError, and the client receives code 1 instead
                // of a row count.
                SetError("회원 탈퇴처리 실패: " + ex.Message);
                return JsonBack(new JsonRtn() { code = 1 });
            }
        }

        #endregion


        #region 기수관리: 저장

        [HttpPost]
        public JsonResult TermSave(VMCM vm)
        {
            //기수 중볼 체크
            if (Dao.Get<Term>("cm.terms", new System.Collections.Hashtable() { { "tmnonot", vm.Term.tmno }, { "tyear", vm.Term.tyear }, { "tseq", vm.Term.tseq } }).Count() > 0)
            {
                return JsonOK(-1);
            }


            vm.Term.uno = SUserInfo.UserNo;
            vm.Term.uip = GetUserIP();

            // GetIU picks the statement suffix from tmno, so one endpoint handles both insert and
            // update.
            return JsonOK(Dao.Save<Term>("cm.term." + GetIU(vm.Term.tmno), vm.Term));
        }

        #endregion



        #region 대가족마스터: 저장,삭제, 위치변경

        [HttpPost]
        public JsonResult CGSave(CG cg)
        {
            cg.uno = SUserInfo.UserNo;
            cg.uip = GetUserIP();

            // Deletion skips the cgcode duplicate check and only sets saveflag "del" for the cm.cg
            // statement.
            if (cg.isdel == 1)
            {
                cg.saveflag = "del";
            }
            else
            {
                // cgcode must be unique among groups other than this cgno. A clash returns -1.
                if (Dao.Get<CG>("cm.cgs", new System.Collections.Hashtable() { { "cgnonot", cg.cgno }, { "cgcode", cg.cgcode } }).Count() > 0)
                {
                    return JsonOK(-1); //중복
                }
            }

            return JsonOK(Dao.Save<CG>("cm.cg." + GetIU(cg.cgno), cg));
        }

        #endregion

        #region 대가족마스터: 조회

        [HttpPost]
        public JsonResult CGGet(int cgno = 0, int pcgno = 0)
        {
            // cgno takes priority and returns a single group. pcgno returns the active,
            // non-deleted children. If neither is given, the reply is JsonNoData.
            if (cgno > 0)
            {
                return this.JsonBack(Dao.Get<CG>("cm.cgs", new System.Collections.Hashtable() { { "cgno", cgno } }).First());
            }
            else if (pcgno > 0)
            {
                return this.JsonBackList(Dao.Get<CG>("cm.cgs", new System.Collections.Hashtable() { { "pcgno", pcgno }, { "isuse", 1 }, { "isdel", 0 } }));
            }

            return JsonNoData();
        }

        #endregion


        #region 공통강좌 : 공통강좌 마스터로부터 강좌생성

        [HttpPost]
        public JsonResult CMCreateByCMMaster(int cgno)
        {
            // cgno is passed as the bare parameter, and the statement returns the created courses
            // as a list.
            return this.JsonBackList(Dao.Get<CM>("cm.datacreatecmbycmmaster", cgno));
        }

        #endregion

        #region 강좌찾기

        [HttpPost]
        public JsonResult CMGet(int? ismaster, int? iscurrent, string orderby, int? cgno, string cname, string notcmnos, int? notcmno, int? pno, int? cshape, int? tmno, string cshapes, int? isall)
        {
            // Some filter keys change name with the inputs. isall == 1 sends "isusex" instead of
            // "isuse", and ismaster 91 sends "ismaster02". An empty notcmnos and a notcmno below 1
            // become null. Pages are fixed at 10 rows.
            return this.JsonBackList(Dao.Get<CM>("cm.cms", new System.Collections.Hashtable() {
                 {"tmno", tmno }
                ,{"cshape", cshape }
                ,{"cgno", cgno}
                ,{"isuse"+(isall == 1 ? "x" : ""), 1}
                ,{"ismaster"+(ismaster == 91 ? "02" : ""), ismaster}
                ,{"listcolumn", 1}
                ,{"cname", cname}
                ,{"notcmnos", notcmnos == "" ? null : notcmnos}
                ,{"notcmno", notcmno >= 1 ? notcmno : null}
                ,{"pagenum", pno}
                ,{"pagerowsize", 10}
                ,{"cshapes", cshapes}
                ,{"iscurrent", iscurrent}
                ,{"orderby", orderby} //2014.11.20 정렬쿼리스트링 추가
            }));
        }

        [HttpPost]
        public JsonResult BookFind(string bkname)
        {
            return this.JsonBackList(Dao.Get<Book>("cm.books", new System.Collections.Hashtable() { { "isuse", 1 }, { "bknamelike", bkname } }));
        }

        [HttpPost]
        public JsonResult NcsFind(int ncsdepth, string ncsname)
        {
            // The statement name ends in the depth, so ncsdepth 2 queries "cm.ncses2".
            return this.JsonBackList(Dao.Get<NCS>("cm.ncses" + ncsdepth, new System.Collections.Hashtable() { { "ncsname", ncsname } }));
        }
        #endregion
        #region 강좌별 수강료 변경

        //2015.10.28
        [HttpPost]
        public JsonResult CMPRPfee(int userno, string sd)
        {
            CMPR cmpr = new CMPR()
            {
                 userno = userno
                ,uno = SUserInfo.UserNo
                ,uip = GetUserIP()
                , CMPRs = new List<CMPR>()
            };
            // sd holds "cmno:fee" pairs separated by ';'. For example, "12:30000;15:0" adds two
            // entries: course 12 at 30000 and course 15 at 0. Every pair needs a colon.
            foreach (string d in sd.Split(';')) { cmpr.CMPRs.Add(new CMPR() { cmno = GetInt(d.Split(':')[0]), pfee = GetInt(d.Split(':')[1]) }); }


            return JsonOK(Dao.Save<CMPR>("cm.cmprpfee", cmpr));
        }

        #endregion



        #region 도서 : 저장

        [HttpPost]
        [ValidateInput(false)]
        public JsonResult BookSave(VMCM vm)
        {
            vm.Book.uno = SUserInfo.UserNo;
            vm.Book.uip = GetUserIP();

            // The thumbnail and the main file are separate uploads, and each one replaces only its
            // own field.
            if (Request.Files.GetMultiple("fgnothumb").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                vm.Book.fgnothumb = SetFile(Request.Files.GetMultiple("fgnothumb").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), vm.Book.fgnothumb ?? 0, "book", "fgnothumb");
            }

            if (Request.Files.GetMultiple("fgno").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                vm.Book.fgno = SetFile(Request.Files.GetMultiple("fgno").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), vm.Book.fgno ?? 0, "book", "fgno");
            }

            // New books (bkno < 1) use cm.bookin and existing ones use cm.bookup. Both return a
            // row count.
            if (vm.Book.bkno < 1)
            {
                return JsonOK(Dao.Save<Book>("cm.bookin", vm.Book));
            }
            else
            {
                return JsonOK(Dao.Save<Book>("cm.bookup", vm.Book));
            }
        }

        #endregion


        #region 삭제 : 강좌도서

        [HttpPost]
        [ValidateInput(false)]
        public JsonResult BookDel(long bkno)
        {
            return JsonOK(Dao.Save("cm.bookdel", new System.Collections.Hashtable() { { "bkno", bkno } }));
        }

        #endregion


        #region 강좌 : 저장

        [HttpPost]
        [ValidateInput(false)]
        public JsonResult CMSave(VMCM vm)
        {
            //2017.11.02 실강사료와 부강사료 같은 금액으로 처리
            vm.CM.outfee = vm.CM.infee; //실강사료
            // Non-master courses get their end dates set to 23:59:59 of the posted day. The
            // open-ended registration end value then clears the session and grade windows and
            // starts registration at today's midnight.
            if (vm.CM.ismaster == 0)
            {
                vm.CM.retime = Convert.ToDateTime(vm.CM.retimeymd + " 23:59:59");
                vm.CM.setime = Convert.ToDateTime(vm.CM.setimeymd + " 23:59:59");
                vm.CM.getime = Convert.ToDateTime(vm.CM.getimeymd + " 23:59:59");

                if (vm.CM.retimeymd == "2099-12-31")
                {
                    vm.CM.sstime = null;
                    vm.CM.setime = null;
                    vm.CM.gstime = null;
                    vm.CM.getime = null;
                    vm.CM.rstime = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
                }
            }

            //2016.04.07 추가
            if (vm.CM.isrefund == 0) { vm.CM.ncsnos = null; } //환급강좌가 아닌 경우, NCS분류 저장 초기화

            // cmnoOld records whether this was an edit, because Insert overwrites cmno on a new
            // course.
            int cmnoOld = vm.CM.cmno; //2014.11.20 회원추가 oc

            vm.CM.uno = SUserInfo.UserNo;
            vm.CM.uip = GetUserIP();
            if (Request.Files.GetMultiple("fgnocm").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                vm.CM.fgnocm = SetFile(Request.Files.GetMultiple("fgnocm").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), vm.CM.fgnocm ?? 0, "cm", "fgnocm");
            }
            if (vm.CM.cmno < 1)
            {
                // If Insert did not fill cmno, the reply is 0. A new course then gets its cmev row
                // and its classroom menu row.
                Dao.Insert<CM>("cm.cmin", vm.CM);
                if (vm.CM.cmno < 1) { return JsonOK(0); } //error
                Dao.Save("cm.cmev.in", new System.Collections.Hashtable() { { "cmno", vm.CM.cmno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } });
                Dao.Save("cm.cmmenu.in", new System.Collections.Hashtable() { { "cmno", vm.CM.cmno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }); //2016.05.10 강의실 메뉴 생성
            }
            else //2014.11.20 회원추가 oc
            {
                if (Dao.Save<CM>("cm.cmup", vm.CM) < 1) { return JsonOK(0); } //error
            }

            // On edits, cm.data.delete receives the same lists before cm.data.save runs.
            if (cmnoOld > 0)
            {
                Dao.Save("cm.data.delete", new System.Collections.Hashtable() {
                     { "cmno", vm.CM.cmno }
                    , { "usernos", vm.CM.usernos }
                    , { "bknos", vm.CM.bknos }
                    , { "rcmnospre", vm.CM.cmnospre}
                    ,{ "rcmnosnext", vm.CM.cmnosnext }
                    ,{ "ndnos", vm.CM.ncsnos }
                });
            }
            // Missing lists are sent as "0" rather than null.
            Dao.Save("cm.data.save", new System.Collections.Hashtable() {
                 { "cmno", vm.CM.cmno }
                , { "usernos", vm.CM.usernos ?? "0" }
                , { "bknos", vm.CM.bknos ?? "0" }
                ,{ "rcmnospre", vm.CM.cmnospre ?? "0"}
                ,{ "rcmnosnext", vm.CM.cmnosnext ?? "0" }
                ,{ "ndnos", vm.CM.ncsnos ?? "0" } //2016.04.07 추가
                , { "uno", SUserInfo.UserNo }
                , { "uip", GetUserIP() }
            }); //2014.11.20 oc -> 2015.01.16 update로 변경

            // The profclear statement runs only for courses that already existed.
            if (cmnoOld > 0)
            {
                Dao.Save<int>("cm.cminning.profclear", vm.CM.cmno);
            }

            return JsonOK(vm.CM.cmno); //[S] 강사이력은 DB TRIGGER로 처리

        }

        #endregion



    }
}
