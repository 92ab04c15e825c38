/*
 * Admin-side JSON actions for course schedules, completion and tax records, grade uploads, member
 * search and saving, and institution (assign) records. Each action binds the posted values, stamps
 * the acting admin's number and IP wherever it writes, and runs a named statement through Dao.Get,
 * Dao.Save or Dao.Insert. It then wraps the outcome with JsonOK, JsonBack or JsonError. Most
 * writes first run a duplicate or state check and return a small negative number or code instead
 * of saving. New records rely on Dao.Insert writing the generated key back into the model, which
 * later steps and the response then read.
 */
using GARVEDOR.Base.Auth;
using GARVEDOR.Base.ENUM;
using GARVEDOR.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace GARVEDOR.Base.Controllers
{
    /// <summary>
    ///  관리자 권한으로 접속해서 하는 것 들 모임
    /// </summary>
    public partial class ACommonController : BaseController
    {
        /// <summary>
        /// Returns two lists under the keys "cmi" and "cmis" for one course. The first is filtered
        /// to rows with isonline 0 and isscd 1; the second is every schedule row of the course.
        /// </summary>
        [HttpPost]
        public JsonResult GetCmiForMixEdu(int cmno)
        {
            Hashtable hash = new Hashtable();
            hash.Add("cmi", Dao.Get<CMInning>("cm.cminnings", new Hashtable() { { "cmno", cmno }, { "isonline", 0 }, { "isscd", 1 } }));
            hash.Add("cmis", Dao.Get<CMinningscd>("cm.cminningscds", new Hashtable() { { "cmno", cmno } }));

            return JsonBack(hash);
        }
        [HttpPost]
        public JsonResult LectScdChange(long lectno, long cmisno)
        {
            // The response carries the affected-row count from Dao.Save, so 0 means no lecture row
            // matched lectno.
            return JsonOK(Dao.Save("lect.cmisno.up", new Hashtable() { { "lectno", lectno }, { "cmisno", cmisno } }), false);
        }
        [HttpPost]
        public JsonResult PPlogTypeChange(long pplno, string typeman, string typejob, string typeedu, string typegrade, string typejobitem)
        {

            // A blank or whitespace typejobitem is stored as "0". The other type codes go through
            // as posted, null included.
            typejobitem = string.IsNullOrWhiteSpace(typejobitem) ? "0" : typejobitem;
            return JsonOK(Dao.Save("pay.pplogtype.up", new Hashtable() { { "pplno", pplno }, { "typeman", typeman }, { "typejob", typejob }
                , { "typeedu", typeedu }, { "typegrade", typegrade }, { "typejobitem", typejobitem } }), false);
        }

        [HttpPost]
        public JsonResult DocumnetsPast(long no)
        {
            // First() throws InvalidOperationException when no row matches, so an unknown number
            // fails instead of returning an empty object.
            return JsonBack(Dao.Get<Document>("cr.documnetspast", new Hashtable() { { "no", no } }).First());
        }
        [HttpPost]
        public JsonResult DocumnetsPastUpdate(Document document)
        {
            // Hyphens are stripped from userpno before saving; a null value stays null because of
            // the ?. operator.
            document.userpno = document.userpno?.Replace("-", "");
            document.uno = SUserInfo.UserNo;
            document.uip = GetUserIP();

            return JsonOK(Dao.Save("cr.documnetspast.up", document), false);
        }
        [HttpPost]
        public JsonResult Completion(long lectno)
        {
            // All of these code groups are loaded in one call together with the base groups, so
            // every name lookup below searches one merged list.
            var commcode = "typejob40,typejob41,typejob42,typejob43,typejob44,typejob45,typejob46,typejob47,typejob48,typejob49,typejob57";
            var comCodes = GetComCodes("typeman,typeedu,typegrade,typejob,studyplace," + commcode);

            // First() throws when the lecture has no completion row.
            var completion = Dao.Get<Completion>("cr.completions", new Hashtable() { { "lectno", lectno } }).First();
            // Each name is the first entry in the merged list whose ccode equals the stored code,
            // so a code shared by two groups resolves to whichever comes first. An unknown code
            // yields null.
            completion.typeeduName = comCodes.Where(w => w.ccode == completion.typeedu).FirstOrDefault()?.cname;
            completion.typegradeName = comCodes.Where(w => w.ccode == completion.typegrade).FirstOrDefault()?.cname;
            completion.typejobName = comCodes.Where(w => w.ccode == completion.typejob).FirstOrDefault()?.cname;
            completion.typemanName = comCodes.Where(w => w.ccode == completion.typeman).FirstOrDefault()?.cname;
            completion.studyplaceName = comCodes.Where(w => w.ccode == completion.studyplace).FirstOrDefault()?.cname;

            return JsonBack(completion);
        }
        [HttpPost]
        public JsonResult CompletionUpdate(Completion completion)
        {
            completion.uno = SUserInfo.UserNo;
            completion.uip = GetUserIP();
            completion.userpno = completion.userpno?.Replace("-", "");

            // Birthday is derived only from a 13-character userpno after hyphens are removed; any
            // other length leaves birthday as posted.
            if (completion.userpno != null && completion.userpno.Length == 13)
            {
                // The seventh character picks the century prefix: 1, 2, 5 or 6 give "19"; 3, 4, 7
                // or 8 give "20"; anything else gives "18".
                switch (completion.userpno.Substring(6, 1))
                {
                    case "1":
                    case "2":
                    case "5":
                    case "6":
                        completion.birthday = "19";
                        break;
                    case "3":
                    case "4":
                    case "7":
                    case "8":
                        completion.birthday = "20";
                        break;

                    default:
                        completion.birthday = "18";
                        break;


                }
                // The first six characters are split into yy-MM-dd after the prefix, e.g.
                // "9001011234567" has seventh character '1', so birthday becomes "19" + "90-01-01"
                // = "1990-01-01".
                completion.birthday += completion.userpno.Substring(0, 2) + "-" + completion.userpno.Substring(2, 2) + "-" + completion.userpno.Substring(4, 2);

            }

            //교육기간은 시간이 맞지않아서 밀림 그래서 대입
            if (completion.sdate.HasValue)
            {
                // The start date is cut to midnight of its day, so any time part from the client
                // is dropped.
                completion.sdate = new DateTime(completion.sdate.Value.Year, completion.sdate.Value.Month, completion.sdate.Value.Day
                    , 0, 0, 0);
            }
            if (completion.edate.HasValue)
            {
                // The end date is pushed to 23:59:59 of the same day, so the whole last day is
                // inside the period; 09:30 on a day becomes 23:59:59 on that day.
                completion.edate = new DateTime(completion.edate.Value.Year, completion.edate.Value.Month, completion.edate.Value.Day
                    , 23, 59, 59);
            }


            // The check excludes this user's own number and compares only the mobile number; a
            // result of 3 rejects the save with an error message. First() needs the statement to
            // return a row.
            if (Dao.Get<int>("users.checkuser", new Hashtable() { { "usernonot", completion.userno }, { "mobile", completion.mobile } }).First() == 3)
                return JsonError(GARVEDOR.Base.ENUM.JSONCode.Error, "이미 해당 휴대폰번호로 등록된 회원이 존재합니다.", false);
            return JsonOK(Dao.Save("cr.completion.up", completion), false);
        }

        /// <summary>
        /// 결제에서 세금 계산서 제외
        /// </summary>
        [HttpPost]
        public JsonResult UnTax(long payno)
        {
            // Records the acting admin and IP together with the payment number; the response is
            // the affected-row count.
            return JsonOK(Dao.Save("pay.untax", new Hashtable() { { "payno", payno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }), false);
        }

        [HttpPost]
        public JsonResult taxcheck(string taxnos, int ischeck, int? taxno)
        {
            // With neither a list nor a single number there is nothing to change, so the action
            // answers OK with obj -1 and writes nothing.
            if (string.IsNullOrEmpty(taxnos) && taxno == null)
            {
                return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, obj = -1 });
            }
            // Any positive count from the ischeck lookup stops the update and answers OK with obj
            // -2; the client tells the outcomes apart by obj.
            if (Dao.Get<int>("cr.paytax.byischeck", new Hashtable() { { "taxnos", taxnos }, { "taxno", taxno }, { "ischeck", ischeck } }).FirstOrDefault() > 0)
            {
                return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, obj = -2 });
            }

            // Both taxnos and taxno are sent, so the statement can work on a list, a single
            // number, or both.
            return JsonOK(Dao.Save("pay.taxcheck", new Hashtable() { { "taxnos", taxnos }, { "taxno", taxno }, { "ischeck", ischeck }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }), false);
        }

        [HttpPost]
        public JsonResult taxcancel(string taxnos, int? taxno)
        {
            // Same guard as taxcheck: no list and no number gives obj -1 without touching data.
            if (string.IsNullOrEmpty(taxnos) && taxno == null)
            {
                return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, obj = -1 });
            }
            // The count is taken against the ready state; any positive count blocks the cancel and
            // answers obj -2.
            if (Dao.Get<int>("cr.paytax.byisstate", new Hashtable() { { "taxnos", taxnos }, { "taxno", taxno }, { "state", (int)CTAX.State.ready } }).FirstOrDefault() > 0)
            {
                return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, obj = -2 });
            }


            return JsonOK(Dao.Save("pay.taxcancel", new Hashtable() { { "taxnos", taxnos }, { "taxno", taxno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }), false);
        }


        /// <summary>
        ///  수강자의 점수를 벌크로 등록하기
        ///  @LECTNO : 과정번호
        ///  @USERNO : 수강자 번호
        ///  @TPOINT : 점수
        /// </summary>
        [HttpPost]
        public JsonResult GradeUploadBatch(IList<LectEX> lectexs)
        {
            // Counts uploaded rows whose save changed at least one row; rows that are skipped or
            // change nothing add 0.
            int _iRtn = 0;
            // A null list throws here, since foreach needs an instance.
            foreach (var item in lectexs)
            {
                var _lectexs = Dao.Get<LectEX>("lect.lectex.forgradeupload", new Hashtable() { { "userno", item.userno }, { "lectno", item.lectno } });
                // A row is saved only when exactly one existing record matches the user and
                // lecture, and the stored tpoint is not lower than the uploaded one. For example,
                // stored 80 with upload 70 is saved, while upload 90 is skipped.
                if (_lectexs.Count == 1 && !(_lectexs.First().tpoint < item.tpoint))
                {
                    item.uno = SUserInfo.UserNo;
                    item.uip = GetUserIP();

                    // The admin stamp is set on the posted item itself, which is then passed whole
                    // to the update statement.
                    _iRtn += Dao.Save("lect.lectex.point.byadmin", item) > 0 ? 1 : 0;
                }
            }

            // Unlike the other actions here, this passes true as JsonOK's second argument.
            return JsonOK(_iRtn, true);
        }

        [HttpPost]
        public JsonResult UserFind(int ftype, int? asno, string username,string usertypes, string usernameid, int? usertype, string profandmainadmin)
        {
            // 해당기관의 회원 찾기
            if (ftype == 1)
            {
                // ftype 1 filters by usertypes and username and always sends profandmainadmin as
                // 1, whatever value was posted for it.
                return JsonBackList(Dao.Get<Users>("users.users", new Hashtable()
                { { "usertypes", usertypes }, { "username", username }, { "profandmainadmin", 1 }, { "status", (int)GARVEDOR.Base.ENUM.Users_Status.PASS }, { "usernameid", usernameid }, { "usertype", usertype }, { "asno", asno } }));
            }
            // 모든회원 찾기
            else if (ftype == 2)
            {
                // ftype 2 drops the username and usertypes filters and searches by usernameid,
                // usertype and asno only.
                return JsonBackList(Dao.Get<Users>("users.users", new Hashtable()
                { {  "status", (int)GARVEDOR.Base.ENUM.Users_Status.PASS }, { "usernameid", usernameid }, { "usertype", usertype }, { "asno", asno } }));
            }

            // 시스템관리자 포함 모든회원 찾기
            return JsonBackList(Dao.Get<Users>("users.users", new Hashtable()
            { { "includesysadmin", 1 },{ "username", username }, {  "status", (int)GARVEDOR.Base.ENUM.Users_Status.PASS }, { "usernameid", usernameid }, { "usertype", usertype }, { "asno", asno } }));


        }
        [HttpPost]
        public JsonResult AssignFind(string asname, int pno)
        {
            // Pages of 10 rows; pno is passed as the page number.
            return JsonBackList(Dao.Get<Assign>("users.assigns", new Hashtable() { { "asname", asname }, { "status", (int)GARVEDOR.Base.ENUM.ASSIGN_Status.PASS }
                , { "pagenum", pno }, { "pagerowsize", 10 } }));
        }
        [HttpPost]
        public JsonResult AssignFind2(string asname, int pno)
        {
            // Adds a fixed extra column list and a sort on asname on top of the same status filter
            // and page size.
            return JsonBackList(Dao.Get<Assign>("users.assigns2", new Hashtable() { { "asname", asname },{ "status", (int)GARVEDOR.Base.ENUM.ASSIGN_Status.PASS }
                ,{ "excel1" , ",a.post" },{ "orderby" , "a.asname" }
                , { "pagenum", pno }, { "pagerowsize", 10 }
            }));
        }

        [HttpPost]
        [ValidateInput(false)]
        public JsonResult UserSave(VMUser vm)
        {
            // The acting admin and IP are stamped before the checks, so they travel with both the
            // insert and the update.
            vm.User.uno = SUserInfo.UserNo;
            vm.User.uip = GetUserIP();
            // An empty password is left as posted rather than hashed; a given one is trimmed, then
            // hashed with SHA-256.
            if (!string.IsNullOrEmpty(vm.User.userpass))
            {
                vm.User.userpass = Lib.KISA_SHA256.SHA256Hash(vm.User.userpass.Trim());
            }
            // All spaces are removed from userid; a null userid throws here.
            vm.User.userid = vm.User.userid.Replace(" ", "");
            if (!string.IsNullOrEmpty(vm.User.email))
            {
                vm.User.email = vm.User.email.Trim();

            }

            // 기존의 아이디 || 이메일 || 핸드폰 있는거


            int iRC = Dao.Get<int>("users.checkuser", new Hashtable() { { "usernonot", vm.User.userno <= 0 ? (int?)null : vm.User.userno }, { "userid", vm.User.userno <= 0 ? vm.User.userid : null }, { "email", vm.User.email }, { "mobile", vm.User.mobile } }).First();
            // For a new user (userno <= 0) the check sends userid and no excluded number; for an
            // existing user it excludes that user and skips userid. Any result below 9 stops the
            // save and is returned negated, e.g. 2 becomes -2.
            if (iRC < 9)
            {
                return JsonOK(iRC * -1, false);
            }

            // Only uploaded parts with a file name count. SetFile receives the current file group
            // number, or 0 when there is none, and its result replaces fgnoprofile.
            if (Request.Files.GetMultiple("file").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                vm.User.fgnoprofile = SetFile(Request.Files.GetMultiple("file").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), vm.User.fgnoprofile.GetValueOrDefault(), "users", "fgnoprofile");

            }

            // Users whose type is above PROF are always placed in assign 1, whatever asno was
            // posted.
            if (vm.User.usertype > (int)GARVEDOR.Base.ENUM.Users_UserType.PROF) vm.User.asno = 1;

            // The stored mobile number is replaced by the model's MobileFormat value before any
            // save.
            vm.User.mobile = vm.User.MobileFormat;

            // A userno below 1 means a new user. Dao.Insert writes the generated key back into
            // vm.User.userno, which the dormant step, the role log and the response all read, so
            // the insert must come first.
            if (vm.User.userno < 1)
            {
                Dao.Insert("users.in", vm.User);

                // 비활성으로 변경 -------------------------------------------
                if(vm.User.usertype == (int)EMRole.Student && vm.User.status == (int)Users_Status.Dormant)
                {
                    // A new student posted as Dormant is moved to the dormant list right after
                    // creation.
                    Dao.Save("users.dormant", new Hashtable() { { "usernos", vm.User.userno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } });
                }
                // -----------------------------------------------------------
                // 회원 권한설정 -----------------------------------------------
                if (vm.User.usertype > 1)
                {
                    // For new users of type above 1 the role log records the same type as both old
                    // and new.
                    AuthSet(new AuthLog()
                    {
                        uno = SUserInfo.UserNo,
                        uip = GetUserIP(),
                        userno = vm.User.userno,
                        logtype = (int)AuthType.Admin,
                        usertypeorg = vm.User.usertype,
                        usertypenew = vm.User.usertype,
                    });
                }
                // -----------------------------------------------------------


                return JsonOK(vm.User.userno, false);
            }

            // The activity log is written before the update runs, so it is recorded even when the
            // update changes no rows.
            LogSet(new ActLog()
            {
                logtype = (int)GARVEDOR.Base.ENUM.ActLog_type.User,
                logtarget = (int)GARVEDOR.Base.ENUM.ActLog_logtarget.User_,
                logdata = $"{vm.User.username}({vm.User.userid})",
                userno = vm.User.userno,
                uno = SUserInfo.UserNo,
                uip = GetUserIP()
            });

            // 회원 권한설정 -----------------------------------------------
            if (vm.User.usertype > 1)
            {
                // On update only the new type is logged, with the Auth log type instead of Admin.
                AuthSet(new AuthLog()
                {
                    uno = SUserInfo.UserNo,
                    uip = GetUserIP(),
                    logtype = (int)AuthType.Auth,
                    usertypenew = vm.User.usertype,
                    userno = vm.User.userno,
                });
            }
            // -----------------------------------------------------------

            int _iRtn = Dao.Save("users.up", vm.User);

            // 비활성으로 변경 -------------------------------------------
            if (vm.User.usertype == (int)EMRole.Student && vm.User.status == (int)Users_Status.Dormant)
            {
                // The dormant move runs after users.up, so the saved status and the dormant list
                // agree.
                Dao.Save("users.dormant", new Hashtable() { { "usernos", vm.User.userno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } });
            }
            // -----------------------------------------------------------
            return JsonOK(_iRtn, false);
        }

        [HttpPost]
        public JsonResult UserExitJoin(int userno)
        {
            // The response is the affected-row count of the exitjoin statement.
            return JsonOK(Dao.Save("users.exitjoin", new Hashtable() { { "userno", userno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }), false);
        }
        /// <summary>
        /// 삭제는 탈퇴회원 전환
        /// </summary>
        [HttpPost]
        public JsonResult UsersDel(string usernos)
        {

            // The same Hashtable is cleared and refilled for each statement, so no key from the
            // first call leaks into the second.
            int _iRtn = 0;
            Hashtable _hashtable = new Hashtable();



            // 저장된 비활성,휴면 목록 삭제 후 넣기
            _hashtable.Clear();
            // usernos is passed through unchanged as one value, so the statements receive the
            // whole posted string.
            _hashtable.Add("usernos", usernos);
            // Stored dormant rows for these users are removed before they are marked as leaving;
            // this count is not part of the response.
            Dao.Save("users.dormant.delete", _hashtable);

            _hashtable.Clear();
            _hashtable.Add("usernos", usernos);
            _hashtable.Add("uno", SUserInfo.UserNo);
            _hashtable.Add("uip", GetUserIP());
            // Only the users.leave count is returned.
            _iRtn = Dao.Save("users.leave", _hashtable);

            return JsonOK(_iRtn, false);
        }

        /// <summary>
        /// 비활성으로 전환
        /// </summary>
        [HttpPost]
        public JsonResult UsersDormant(string usernos)
        {
            // Moves the posted users to the dormant list under the acting admin's stamp.
            return JsonOK(Dao.Save("users.dormant", new Hashtable() { { "usernos", usernos }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }), false);
        }

        [HttpPost]
        public JsonResult DormantCancel(int userno)
        {
            // When the user has no dormant row the action answers code 1 and changes nothing.
            if (Dao.Get<Users>("users.dormants", new Hashtable() { { "userno", userno } }).Count() < 1) return JsonBack(new JsonRtn() { code = 1 });

            // The single userno goes under the "usernos" key that the bulk dormant statements also
            // read.
            return JsonOK(Dao.Save("users.dormant.cancel", new Hashtable() { { "usernos", userno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }), false);
        }

        [HttpPost]
        public JsonResult UserEE(int userno)
        {
            // The parameter is a bare int, so Dao binds userno for every named value in the
            // statement.
            var _users = Dao.Get<Users>("users.ee", userno).FirstOrDefault();

            // Without a row or a non-null eastereggkey nothing is logged and the response is
            // JsonOK(0).
            if (_users != null && _users.eastereggkey != null)
            {
                // 사용자
                if (_users.usertype == (int)EMRole.Student)
                {
                    // The entry is logged before the link is returned, so the log exists even if
                    // the link is never followed.
                    LogSet(new ActLog()
                    {
                        logtype = (int)ActLog_type.EE,
                        logtarget = (int)ActLog_logtarget.EE_User,
                        logdata = "[사용자]" + _users.username + " 권한입장",
                        uno = SUserInfo.UserNo,
                        uip = GetUserIP()
                    });

                    // The host comes from the fronturl setting when the user has no subdomain.
                    // Otherwise it is built from the subdomain, and the isstaging setting "1"
                    // selects the staging host. The query string carries the user number, the key
                    // and the acting admin's type and number.
                    return JsonOKObj((string.IsNullOrEmpty(_users.subdomain) ? GetConfig("fronturl") : (GetConfig("isstaging") == "1" ? "https://"+ _users.subdomain + ".staging-portal.example" : "https://"+ _users.subdomain +".portal.example")) 
                        + "/Account/AdminEE?un=" + userno + "&eek=" + _users.eastereggkey + "&at=" + SUserInfo.UserType + "&an=" + SUserInfo.UserNo);

                }
                // 교강사
                else if (_users.usertype == 11)
                {
                    // usertype 11 gets its own log type and a path with no host; users of other
                    // types fall through to JsonOK(0).
                    LogSet(new ActLog()
                    {
                        logtype = (int)ActLog_type.EE_Prof,
                        logtarget = (int)ActLog_logtarget.EE_User,
                        logdata = "[교강사]" + _users.username + " 권한입장",
                        uno = SUserInfo.UserNo,
                        uip = GetUserIP()
                    });
                    // The relative path resolves against the current site rather than a per-user
                    // host.
                    return JsonOKObj("/Account/AdminEE?un=" + userno + "&eek=" + _users.eastereggkey + "&at="
                        + SUserInfo.UserType + "&an=" + SUserInfo.UserNo);
                }



            }

            return JsonOK(0, false);
        }



        [HttpPost]
        public JsonResult AssignSave(VMUser vm)
        {
            // Hyphens are stripped from brno and grno while nulls stay null, so the duplicate
            // check below compares the bare digits.
            vm.Assign.brno = vm.Assign.brno == null ? null : vm.Assign.brno.Replace("-", "");
            vm.Assign.grno = vm.Assign.grno == null ? null : vm.Assign.grno.Replace("-", "");


            // Only an admin may create an assign (asno < 1); anyone else gets 0 and nothing is
            // saved.
            if (SUserInfo.IsAdmin == false && vm.Assign.asno < 1)
            {
                return JsonOK(0, false);
            }
            // For a new assign the number is stored under "asnonotxxx" instead of "asnonot", so
            // Dao finds no "asnonot" entry (null and not present) and no record is excluded. A
            // duplicate ascode answers code 1.
            if (Dao.Get<Assign>("users.assign.check.ascode", new Hashtable() { { "asnonot" + (vm.Assign.asno < 1 ? "xxx" : ""), vm.Assign.asno }, { "ascode", vm.Assign.ascode } }).Count() > 0)
            {
                return JsonBack(new JsonRtn() { code = 1 });
            }

            // The brno duplicate check runs only when a brno was posted, with the same key
            // renaming; a duplicate answers code 2.
            if (!string.IsNullOrEmpty(vm.Assign.brno) && Dao.Get<Assign>("users.assign.check.brno", new Hashtable() { { "asnonot" + (vm.Assign.asno < 1 ? "xxx" : ""), vm.Assign.asno }, { "brno", vm.Assign.brno } }).Count() > 0)
            {
                return JsonBack(new JsonRtn() { code = 2 });
            }
            vm.Assign.uno = SUserInfo.UserNo;
            vm.Assign.uip = GetUserIP();

            // Each upload field replaces its file group number only when it carries a named file;
            // otherwise the posted number is kept.
            if (Request.Files.GetMultiple("fgnobno").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                vm.Assign.fgnobno = SetFile(Request.Files.GetMultiple("fgnobno").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), vm.Assign.fgnobno.GetValueOrDefault(), "assign", "fgnobno");
            }
            if (Request.Files.GetMultiple("fgnobank").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                vm.Assign.fgnobank = SetFile(Request.Files.GetMultiple("fgnobank").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), vm.Assign.fgnobank.GetValueOrDefault(), "assign", "fgnobank");
            }


            // For a new assign, Dao.Insert writes the generated key into vm.Assign.asno, which the
            // response returns.
            if (vm.Assign.asno < 1)
            {
                Dao.Insert("users.assign.in", vm.Assign);

                return JsonOK(vm.Assign.asno, false);
            }

            // Updates carry saveflag "1" for admins and null for anyone else, so the update
            // statement can tell the two apart.
            vm.Assign.saveflag = SUserInfo.IsAdmin ? "1" : null;
            return JsonOK(Dao.Save("users.assign.up", vm.Assign), false);
        }
        /// <summary>
        /// 기관 삭제 처리
        /// </summary>
        [HttpPost]
        public JsonResult AssignDel(int asno)
        {
            // Non-admins always get 0 and nothing is deleted.
            if (SUserInfo.IsAdmin == false)
            {
                return JsonOK(0, false);
            }
            return JsonOK(Dao.Save("users.assign.del", new Hashtable() { { "asno", asno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }), false);
        }

        /// 강사관리, 과정관리자 관리
        /// <summary>
        /// 강사관리, 과정관리 저장 및 수정
        /// </summary>
        [HttpPost]
        public JsonResult AssignManSave(AssignMan d)
        {
            d.uno = SUserInfo.UserNo;
            d.uip = GetUserIP();
            // When jtype is 0, only one record may exist per asno, mtype and jtype. Any other
            // record, meaning one with a different asmno, rejects the save with -1.
            if (d.jtype == 0)
            {
                if (Dao.Get<AssignMan>("users.assignmans", new Hashtable() { { "asno", d.asno }, { "mtype", d.mtype }, {"jtype", d.jtype}  })
                    .Where(w => w.asmno != d.asmno)
                    .Count() > 0)
                {
                    return JsonOK(-1, false);
                }
            }
            if (d.asmno > 0)
            {
                // The change is logged only for existing records (asmno > 0), with asmno in the
                // userno field.
                LogSet(new ActLog()
                {
                    logtype = (int)GARVEDOR.Base.ENUM.ActLog_type.Teacher,
                    logtarget = (int)GARVEDOR.Base.ENUM.ActLog_logtarget.Teacher_,
                    logdata = d.mname,
                    userno = d.asmno,
                    uno = SUserInfo.UserNo,
                    uip = GetUserIP()
                });
            }
            // The statement id ends in "in" when asmno is below 1 and "up" otherwise.
            return JsonOK(Dao.Save("users.assignman." + (d.asmno < 1 ? "in" : "up"), d), false);
        }

        /// <summary>
        /// 강사관리, 과정관리 삭제
        /// </summary>
        [HttpPost]
        public JsonResult AssignManDel(int asmno, string mname)
        {
            // The delete is logged before it runs, using the posted name.
            LogSet(new ActLog()
            {
                logtype = (int)GARVEDOR.Base.ENUM.ActLog_type.Teacher,
                logtarget = (int)GARVEDOR.Base.ENUM.ActLog_logtarget.Teacher_,
                logdata = mname,
                userno = asmno,
                uno = SUserInfo.UserNo,
                uip = GetUserIP()
            });
            return JsonOK(Dao.Save("users.assignman.del", new Hashtable() { { "asmno", asmno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }), false);
        }

        [HttpPost]
        public JsonResult AssignFeeSave(AssignFee d, bool isin, bool isdel = false)
        {
            d.uno = SUserInfo.UserNo;
            d.uip = GetUserIP();

            // isdel takes precedence, so isin is ignored when both are set.
            if (isdel)
            {
                return JsonOK(Dao.Save("users.assignfee.del", d), false);

            }
            // isin picks the insert statement, otherwise the update; the response is the
            // affected-row count.
            return JsonOK(Dao.Save("users.assignfee." + (isin ? "in" : "up"), d), false);
        }






    }
}
