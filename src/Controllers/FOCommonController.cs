/*
 * Serves the public site's AJAX endpoints and file downloads: login and account recovery, sign-up
 * with or without identity certification, SNS linking, course schedules and enrolment rules,
 * study-progress logging and SMS key checks. Every action reads or writes through Dao, using named
 * queries with Hashtable parameters, and takes the signed-in user from SUserInfo. A UserNo above
 * zero means a session exists. Most replies go out through JsonOK or JsonBack, where a negative
 * number or code carries the reason for a refusal. Any exception that an action does not catch
 * reaches OnException, which redirects to an error page. Several flows depend on call order:
 * FindMe stores a pwcallno that FindMeFinal must present, SendLakey stores a key that ChkLakey or
 * ChkLakeyForLectinning accept for three minutes, and password changes end in GoLogin to refresh
 * the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Mvc;
using Newtonsoft.Json;
using GARVEDOR.Base.ENUM;
using GARVEDOR.Base.Lib;
using GARVEDOR.Frame;
using GARVEDOR.Model;

namespace GARVEDOR.Base.Controllers
{
    /// <summary>
    /// 앞단(홈페이지) 공통 클래스
    /// </summary>
    public class FOCommonController : BaseController
    {
        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // Adds nothing to the base pipeline, so every action here gets exactly the base
            // controller's pre-processing.
            base.OnActionExecuting(filterContext);
        }
        protected override void OnException(ExceptionContext filterContext)
        {
            // The base handler runs first, and its result is then replaced, so the redirect chosen
            // below is what the client receives.
            base.OnException(filterContext);

            // AJAX callers are sent to NoPermit and full page requests to Error. Both carry the
            // Error code and the same fixed message in the query string.
            if (Request.IsAjaxRequest())
            {
                filterContext.Result = new RedirectResult("/Account/NoPermit?_code=" + JSONCode.Error.ToString() + "&_msg=알수없는오류");
            }
            else
            {
                filterContext.Result = new RedirectResult("/Account/Error?_code=" + JSONCode.Error.ToString() + "&_msg=알수없는오류");
            }
        }

        /// <summary>
        /// 메뉴의 페이지정보를 가져오기
        /// </summary>
        /// <param name="pno"></param>
        /// <returns></returns>
        public JsonResult Html(int pno)
        {
            // First() throws when the page number matches no row, and OnException turns that into
            // a redirect instead of an empty JSON reply.
            return JsonBack(Dao.Get<MenuPage>("mm.pages", new Hashtable() { { "pno", pno } }).First());
        }

        /// <summary>
        /// Keeps a running list of hidden popup numbers in one cookie for seven days, joined with
        /// "p". For example, an existing value "3" plus pno 7 becomes "3p7". An empty cookie starts
        /// the list with the bare number.
        /// </summary>
        public JsonResult HidePop(int pno)
        {
            string origin_popup = CookieGet("popup", "");
            if (origin_popup == "") CookieSet("popup", pno.ToString(), 7);
            else CookieSet("popup", origin_popup + "p" + pno.ToString(), 7);
            return JsonOK(1);
        }

        /// <summary>
        /// 첨부파일 다운로드
        /// </summary>
        /// <param name="fno"></param>
        /// <param name="getdel">0이면 삭제파일 가져오지 않음</param>
        /// <param name="loginfo"></param>
        public void DownFile(long fno, int getdel = 0, string loginfo = "", int issubject = 0)
        {
            // A getdel above zero switches the query to "sys.file.getall", so deleted files can
            // also be fetched. Otherwise only the plain "sys.file.get" query is used.
            var file = Dao.Get<Model.File>("sys.file.get" + (getdel > 0 ? "all" : ""), fno).FirstOrDefault();
            // The download is counted whenever the file row exists, before the permission test
            // below decides which file is actually sent.
            if (file != null) Dao.Save("sys.file.down", fno);
            // Serves a fixed placeholder image instead of the file when the row is missing, when
            // the request has no referrer, or when a non-admin asks for a file attached to table
            // "lectsd", column "fgno", that belongs to another user (cno).
            if (file == null || Request.UrlReferrer == null || (!SUserInfo.IsAdmin && file.tablename == "lectsd" && file.columnname == "fgno" && SUserInfo.UserNo != file.cno))
            {
                Response.Clear();
                Response.ClearHeaders();
                Response.ClearContent();
                // The placeholder is sent as a generic octet-stream attachment, with its name
                // URL-encoded so the Korean file name survives in the header.
                Response.ContentType = "Application/octet-stream";
                Response.AppendHeader("Content-Disposition", "attachment;filename=" + Server.UrlEncode("권한없음.png"));
                Response.TransmitFile($"{Server.MapPath("/img/repute_tail.png")}");
                Response.Flush();
                // Response.End stops the request here, so nothing after this branch writes to the
                // response.
                Response.End();
            }
            else
            {
				// An issubject of 1 selects fullurl2 instead of fullurl as the virtual path, which
				// MapPath turns into a physical path on disk.
				string filepath = Server.MapPath(issubject == 1 ? file.fullurl2 : file.fullurl);
                Response.Clear();
                Response.ClearHeaders();
                Response.ClearContent();
                Response.ContentType = "text/plain";
                Response.AppendHeader("Content-Disposition", "attachment;filename=" + Server.UrlEncode(file.orgname));
                // Content-Length comes from the stored filesize, not from the file on disk, so
                // both must agree for the client to receive the whole file.
                Response.AppendHeader("Content-Length", file.filesize.ToString());
                Response.TransmitFile($"{filepath}");
                Response.Flush();
                Response.End();
            }
        }

        /// <summary>
        /// Reply codes are OK with msg "-4" (wrong password, failure counted), "-5" (dormant), "-2"
        /// (password older than 90 days) or "-6" (withdrawn), or obj -1 with the subdomain of the
        /// site that holds the account. Plain JsonOK returns the user number on success and 0 when
        /// no user matched.
        /// </summary>
        [HttpPost]
        public JsonResult Login(VMUser vm, string uid, string upw, int logincnt, bool issaveid)
        {
            // The remember-id cookie is set or cleared before any credential check, so it follows
            // the checkbox even when the login fails.
            if (issaveid)
            {
                CookieSet("savedid", uid, 1);
            }
            else
            {
                CookieClear("savedid", false);
            }
            if (!string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(upw))
            {
                Model.Users u = GoLogin(uid, upw);
                if (u != null)
                {
                    // 로그인 실패
                    if (u.intv1 == 1)
                    {
                        // The client's logincnt is discarded and rebuilt from the server count.
                        // For example, a stored loginfail of 4 gives 5, which passes the limit
                        // below and disables the account.
                        logincnt = u.loginfail + 1; // 서버에 기록된 실패 횟수
                        Dao.Save("users.loginfail", new Hashtable() { { "userno", u.userno } });
                        if (logincnt > 4) // 5회 로그인 실패시 로그인 비활성화됨.
                        {
                            //userno가 필요한 시점
                            Dao.Save("users.disable", new Hashtable() { { "userno", u.userno } });
                        }
                        return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, msg = "-4", obj = u.userno });
                    }
                    // Dormancy is checked before the negative-userno case, so a dormant account
                    // answers -5 even when it would also belong to another site.
                    if (u.intv1 == 2 || u.status == 8) // 휴면상태면 return -5 // intv1==2는 휴면정보 파기 후 휴면고객
                    {
                        return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, msg = "-5", obj = u.userno });
                    }
                    if (u.userno < 0) // 다른 사이트에 존재하면 -1 return
                    {
                        return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, obj = -1, msg = u.subdomain });
                    }
                    // The password expires once its change time (udt) plus 90 days lies in the
                    // past. For example, a password changed 91 days ago gets "-2".
                    if (u.udt.AddDays(90) < DateTime.Now)
                    {
                        return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, msg = "-2", obj = u.userno }); // 비밀번호 만료
                    }
                    // 탈퇴회원 로그인 안됨.
                    if (u.status == 98)
                    {
                        // The session cookies are cleared as well, because GoLogin may already
                        // have signed the withdrawn user in.
                        u = null;
                        CookieClear();
                        return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, msg = "-6", obj = null }); // 탈퇴회원.
                    }
                    return JsonOK(u.userno);
                }
            }
            return JsonOK(0);
        }

        /// <summary>
        /// Works only for the signed-in user. A blank password resets it through
        /// "users.resetuserpass" with the user number alone. A typed password is hashed with
        /// KISA_SHA256, saved, and then used with GoLogin to refresh the session. Returns 1 on
        /// success and 0 otherwise.
        /// </summary>
        public JsonResult PwChange(VMUser vm)
        {
            if (vm.userno != SUserInfo.UserNo) // 로그인한 본인만
            {
                return JsonOK(0);
            }
            if (string.IsNullOrEmpty(vm.User.userpass) || vm.User.userpass.Trim() == "") // 사용자가 입력한 비밀번호가 없으면 자동생성
            {
                Dao.Save("users.resetuserpass", new Hashtable() { { "userno", vm.userno } });
                return JsonOK(1);
            }
            else // 사용자가 newpass1입력을 했으면
            {
                if (vm.userno > 0 && !string.IsNullOrEmpty(vm.User.userpass) && vm.User.userpass.Trim() != "") // 비밀번호 입력했으면
                {
                    // The SHA-256 hash is stored, and the next line logs in with the raw password,
                    // so GoLogin must hash the same way or this step returns 0 even though the
                    // update succeeded.
                    if (Dao.Save("users.resetuserpass", new Hashtable() { { "userpass", KISA_SHA256.SHA256Hash(vm.User.userpass) }, { "userno", vm.userno } }) > 0) // 업데이트 되었으면
                    {
                        if (GoLogin(vm.User.userid, vm.User.userpass) != null) // 로그인 성공했으면
                        {
                            return JsonOK(1);
                        }
                    }
                }
            }

            return JsonOK(0);
        }

        /// <summary>
        /// Returns code 1 when the user is not in the dormant list. Otherwise it lifts dormancy,
        /// reloads the account and signs in with MasterPass to refresh the session. The result is
        /// the number of rows changed, code 2 when that login fails, or 0 when the account cannot
        /// be reloaded.
        /// </summary>
        public JsonResult DormantCancel(int userno)
        {
            if (Dao.Get<Users>("users.dormants", new Hashtable() { { "userno", userno } }).Count() < 1)
            {
                return JsonBack(new JsonRtn() { code = 1 });
            }
            // The query takes a "usernos" key that here holds a single user number, with the
            // acting session user and IP recorded as uno and uip.
            int result = Dao.Save("users.dormant.cancel", new Hashtable()
            {
                { "usernos", userno },
                { "uno", SUserInfo.UserNo },
                { "uip", GetUserIP() }
            });


            Model.Users u = Dao.Get<Users>("users.findmes", new Hashtable() { { "userno", userno } }).FirstOrDefault();
            if (u != null)
            {
                if (GoLogin(u.userid, MasterPass) != null) // 로그인 세션 갱신
                {
                    return JsonOK(result);
                }
                else
                {
                    return JsonBack(new JsonRtn() { code = 2 });
                }
            }

            return JsonOK(0);
        }

        /// <summary>
        /// 공지사항
        /// </summary>
        /// <param name="btype"></param>
        /// <param name="pn"></param>
        /// <param name="prc"></param>
        /// <param name="sc"></param>
        /// <returns></returns>
        [HttpPost]
        public JsonResult GetBoards(int btype, int pn, int prc, string sc)
        {
            // A blank or whitespace search term is passed as null so the query skips the subject
            // and content filter. Otherwise it is trimmed first. PAGENUM and PAGEROWSIZE come
            // straight from the client.
            return JsonBackList(Dao.Get<Model.Board>("board.list", new Hashtable()
            {
                { "BType", btype },
                { "SubjectContents", (string.IsNullOrWhiteSpace(sc) ? null : sc.Trim()) },
                { "PAGENUM", pn },
                { "PAGEROWSIZE", prc }
            }));
        }

        [HttpPost]
        public JsonResult CMInnings(int cmno)
        {
            // Returns every inning row of the course as stored, with no per-user filtering.
            return JsonBack(Dao.Get<CMInning>("cm.cminnings", new Hashtable() { { "cmno", cmno } }));
        }

        [HttpPost]
        public JsonResult CMRelays(int cmno)
        {
            // Rows are split in memory by ispre: 1 goes to "pre" and 0 to "after". A row with any
            // other value appears in neither list.
            var cms = Dao.Get<CM>("cm.cmrelays", new Hashtable() { { "cmno", cmno }, { "userno", SUserInfo.UserNo } });
            return JsonBack(new Hashtable()
            {
                { "pre", cms.Where(w=>w.ispre==1).ToList() },
                { "after", cms.Where(w=>w.ispre==0).ToList() }
            });
        }

        [HttpPost]
        public JsonResult AssignFind(string brno, int? pno)
        {
            // Null becomes an empty string and hyphens are removed, so "123-45-67890" searches as
            // "1234567890". The page size is fixed at 10.
            brno = (brno ?? "").Replace("-", "");
            return JsonBack(Dao.Get<Assign>("users.assigns", new Hashtable()
            {
                { "brno", brno },
                { "pagenum", pno },
                { "pagerowsize", 10 },
            }));
        }

        [HttpPost]
        public JsonResult AssignSave(string brno, string asname, string ceoname)
        {
            // Inserts a new assign record with a freshly generated ascode and zero counts. A null
            // brno throws here and is handled by OnException.
            Hashtable h = new Hashtable()
            {
                { "asno", 0 },
                { "isjoin", 0 },
                { "ascode", Dao.Get<int>("users.assign.newascode", 1).First() },
                { "joinprice", 0 },
                { "asname", asname },
                { "brno", brno.Replace("-", "") },
                { "ceoname", ceoname },
                { "salesamount", 0 },
                { "mcount", 0 },
                { "status",1 },
                { "isdel",0 },
                { "uno", SUserInfo.UserNo },
                { "uip", GetUserIP() }
            };
            Dao.Insert("users.assign.in", h);

            // Returns whatever h["asno"] holds once the insert has run. It goes in as 0.
            return JsonOK(GetInt(h["asno"]));
        }

        #region 로그인
        /// <summary>
        /// Sign-up without certification. "users.checkuser" must return 9 before anything is
        /// written.
        /// </summary>
        [HttpPost]
        public JsonResult Join(Model.Users u)
        {
            u.uip = GetUserIP();
            int chkrtn = Dao.Get<int>("users.checkuser", new Hashtable() { { "userid", u.userid }, { "email", u.email }, { "mobile", u.mobile } }).First();
            if (chkrtn != 9) // (가입실패) 세개 값이 이미 있는지 검증.
            {
                // Any result other than 9 is sent back negated, so a check result of 2 reaches the
                // client as -2.
                return JsonOK(chkrtn * -1);
            }
            else
            {
                // Trimming before hashing means that passwords differing only in outer spaces hash
                // the same. A null password throws.
                u.userpass = KISA_SHA256.SHA256Hash(u.userpass.Trim());
                // Only an eight-character birthday is reformatted. For example, "19900101" becomes
                // "1990-01-01", and any other length is stored as null.
                u.birthday = u.birthday != null && u.birthday.Length == 8 ? $"{u.birthday ?? ""}".Substring(0, 4) + "-" + $"{u.birthday ?? ""}".Substring(4, 2) + "-" + $"{u.birthday ?? ""}".Substring(6, 2) : null;
                // Both usertype and status start at 1 for every new account.
                u.usertype = u.status = 1;
                Dao.Insert("users.in", u);

                return JsonOK(u.userno);
            }
        }

        /// <summary>
        /// Sign-up driven by a certification token. zstring0 is decrypted with DecString into
        /// comma-separated fields: record number, serial, certification type, reason and result
        /// code. The stored certification JSON then overrides the submitted name, CI, DI, birthday
        /// and VSSN. With no token the method returns 0 and writes nothing.
        /// </summary>
        public JsonResult Join_new(Model.Users u)
        {
            if (!string.IsNullOrWhiteSpace(u.zstring0))
            {
                var cert = DecString(u.zstring0);
                var certArr = cert.Split(',');
                var certType = certArr[2];

                ViewBag.reason = certArr[3];
                ViewBag.rsltCd = certArr[4];

                // The record number and serial pick the stored certification result. A missing row
                // gives null, which the JSON parse on the next line cannot handle.
                var okcert3Info = Dao.Get<string>("sys.okcert3.get", new Hashtable { { "no", certArr[0] }, { "sn", certArr[1] } }).FirstOrDefault();
                var certRslt = Newtonsoft.Json.Linq.JObject.FromObject(Newtonsoft.Json.JsonConvert.DeserializeObject(okcert3Info));

                u.username = certRslt["RSLT_NAME"].ToString();
                u.ci = certRslt["CI"].ToString();
                u.di = certRslt["DI"].ToString();
                u.birthday = certRslt["RSLT_BIRTHDAY"].ToString();
                // The mobile number is taken from the certification only for type "MOBI". Other
                // types keep the number the client submitted.
                if (certType == "MOBI")
                {
                    u.mobile = certRslt["TEL_NO"] == null ? "" : certRslt["TEL_NO"].ToString();
                }
                u.vssn = certRslt["VSSN"] == null ? "" : certRslt["VSSN"].ToString();
                u.uip = GetUserIP();

                // From here on the steps match Join: the duplicate check must return 9, then the
                // password is hashed, the birthday is formatted and the row is inserted.
                int chkrtn = Dao.Get<int>("users.checkuser", new Hashtable() { { "userid", u.userid }, { "email", u.email }, { "mobile", u.mobile } }).First();
                if (chkrtn != 9) // (가입실패) 세개 값중 이미 있는것이 있는지 검증.
                {
                    return JsonOK(chkrtn * -1);
                }
                else
                {
                    u.userpass = KISA_SHA256.SHA256Hash(u.userpass.Trim());
                    u.birthday = u.birthday != null && u.birthday.Length == 8 ? $"{u.birthday ?? ""}".Substring(0, 4) + "-" + $"{u.birthday ?? ""}".Substring(4, 2) + "-" + $"{u.birthday ?? ""}".Substring(6, 2) : null;
                    u.usertype = u.status = 1;
                    Dao.Insert("users.in", u);

                    return JsonOK(u.userno);
                }
            }
            else
            {
                return JsonOK(0); // 실패 : 인증정보 없음
            }
        }

        /// <summary>
        /// Sends a password-reset link by email. The input must contain "@" and match exactly one
        /// account, or the reply is -1. Otherwise the reply is SendEmail's result.
        /// </summary>
        [HttpPost]
        public JsonResult FindMe(string email)
        {
            if (string.IsNullOrEmpty(email)) return JsonOK(-1);
            // Spaces and tabs are removed so that pasted addresses with stray whitespace still
            // match.
            email = email.Replace(" ", "").Replace("\t", "");
            List<Model.Users> u = new List<Users>();
            bool isemail = false;

            if (email.Contains("@")) // @가 포함되어 있으면
            {
                isemail = true;
                u = Dao.Get<Users>("users.findme", new Hashtable() { { "email", email } }).ToList();
                // When "users.findme" finds nothing by email, the broader "users.findmes" query is
                // tried before giving up.
                if (u.Count() < 1) // email검색결과 없으면
                {
                    u = Dao.Get<Users>("users.findmes", new Hashtable() { { "email", email } }).ToList();
                }
            }

            if (u.Count() != 1) // 0 또는 2 이상이면
            {
                return JsonOK(-1);
            }
            Model.Users user = u.First();

            // The random pwcallno is saved with the user. FindMeFinal only changes the password
            // when the same number comes back from the emailed link.
            int pwcallno = SecureRandomNext(1, int.MaxValue);
            Dao.Save("users.pwcalltime", new Hashtable() {
                { "userno", user.userno },
                { "pwcallno", pwcallno }
            });

            string configMail = GetConfig("masteremail");
            string configUrl = GetConfig("fronturl");

            if (isemail && u.Count == 1) // 이메일 확인되면 이메일 전송
            {
                // 이메일송신
                string body = $"안녕하세요, {user.username}님,<br />" +
                    $"당신의 dalvelia 비밀번호를 재설정하기 위한 링크를 전달합니다.<br />" +
                    $"아래 링크를 클릭하셔서 비밀번호를 재설정해주세요.<br /><br />" +
                    $"<a href=\"{configUrl}/Account/FindMe?pwcallno={pwcallno}&userno={user.userno}\" target=\"_blank\" style=\"color: #0094ff;\">비밀번호 재설정</a><br /><br />" +
                    $"이 링크는 24시간 뒤 만료됩니다.";

                // masteremail must hold at least five ';'-separated fields. Fields 1 to 4 are
                // passed positionally to SendEmail, with field 2 read as an int, and field 0 is
                // passed as the sender address.
                int res = SendEmail(configMail.Split(';')[1],
                           GetInt(configMail.Split(';')[2]),
                           configMail.Split(';')[3],
                           configMail.Split(';')[4],
                           999,
                           user.email,
                           configMail.Split(';')[0],
                           "dalvelia 운영자",
                           "[dalvelia] 비밀번호 찾기 안내",
                           body,
                           "",
                           "0:0"
                       );

                return JsonOK(res);
            }

            return JsonOK(0);
        }

        /// <summary>
        /// Completes the emailed reset. The update must change exactly one row for the given userno
        /// and pwcallno, and then GoLogin with the new password must succeed. Either failure
        /// returns 0.
        /// </summary>
        [HttpPost]
        public JsonResult FindMeFinal(VMUser vm)
        {
            if (vm.userno > 0 && vm.pwcallno > 0 && !string.IsNullOrEmpty(vm.User.userpass) && vm.User.userpass.Trim() != "") // 비밀번호 입력했으면
            {
                if (Dao.Save("users.resetuser", new Hashtable() { { "userpass", KISA_SHA256.SHA256Hash(vm.User.userpass) }, { "userno", vm.userno }, { "pwcallno", vm.pwcallno } }) == 1) // 업데이트 되었으면
                {
                    if (GoLogin(vm.User.userid, vm.User.userpass) != null) // 로그인 성공했으면
                    {
                        return JsonOK(1);
                    }
                }
            }

            return JsonOK(0);
        }
        #endregion

        /// <summary>
        /// Stores the client's open or closed state of the my-page side menu in a one-day cookie.
        /// The value is kept exactly as sent.
        /// </summary>
        [HttpPost]
        public JsonResult MyPageLeftMenu(string on)
        {
            CookieSet("mypageleftmenutoggle", on, 1);
            return JsonOK(1);
        }

        /// <summary>
        /// Same as MyPageLeftMenu, but for the classroom side menu's cookie.
        /// </summary>
        [HttpPost]
        public JsonResult CRoomPageLeftMenu(string on)
        {
            CookieSet("croompageleftmenutoggle", on, 1);
            return JsonOK(1);
        }

        /// <summary>
        /// Returns 1 for a signed-in session and 0 otherwise, with no database access.
        /// </summary>
        [HttpPost]
        public JsonResult IsAuth()
        {
            if (SUserInfo.UserNo > 0)
            {
                return JsonOK(1);
            }
            else
            {
                return JsonOK(0);
            }
        }

        /// <summary>
        /// Returns the signed-in user's progress value for the inning. Any failure, including a
        /// query that returns no row, is logged and answered with -1.
        /// </summary>
        [HttpPost]
        public JsonResult PRGRS(long /*uint*/ lectno, long/*uint*/ cmino)
        {
            try
            {
                return Json(Dao.Get<int>("cr.getprogress", new Hashtable() {
                    { "lectno",lectno },
                    { "cmino",cmino },
                    { "userno",SUserInfo.UserNo }
                }).First());
            }
            catch (Exception ex) { Logger.Error("PRGRS: " + ex.Message); }

            return Json(-1);
        }

        /// <summary>
        /// With issample above zero an anonymous visitor may call this, but nothing is written: the
        /// log and page inserts are skipped and only the next page's iframe markup is returned.
        /// </summary>
        [HttpPost]
        public JsonResult StudyLog(long logno, long lectno, long cmino, int cpno, int studysec, int ispc, int nextcpno, int getiframe, int issample = 0, int psec = 0)
        {
            if (SUserInfo.UserNo > 0 || issample > 0)
            {
                int result = 0;
                if (issample < 1)
                {
                    // The time spent on the current content page is saved under the given logno
                    // before a new page is opened.
                    result = Dao.Save("cr.studylog", new Hashtable() {
                    { "logno", logno },
                    { "lectno", lectno },
                    { "cmino", cmino },
                    { "userno", SUserInfo.UserNo },
                    { "psec", psec }, // 플레이어상 next로 넘겨지는 시간 psec 에 저장
                    { "cpno", cpno }, // 현재 컨텐츠페이지번호
                    { "studysec", studysec }, // 해당 컨텐츠페이지에서 머무른 시간 studysec 에 저장
                    { "ispc", ispc },
                    { "uno", SUserInfo.UserNo },
                    { "uip", GetUserIP() }
                });
                }

                // A positive nextcpno means the learner has moved to another content page, so a
                // new page log row is opened and its logno goes back to the client for the next
                // call.
                if (nextcpno > 0) // 새 컨텐츠페이지로 진입하면
                {
                    // --- webkit info
                    string webkitinfo = "";
                    try
                    {
                        // The lower-cased user agent is kept with the page log. A failure to read
                        // it is logged and an empty string is stored.
                        webkitinfo = (Request.UserAgent ?? "").ToLower();
                    }
                    catch (Exception ex) { Logger.Error("ExamStart Get UserAgent Info Error" + ex.StackTrace); }

                    LectInningPage lip = new LectInningPage()
                    {
                        lectno = lectno,
                        cmino = cmino,
                        cpno = nextcpno,
                        userno = SUserInfo.UserNo,
                        uno = SUserInfo.UserNo,
                        uip = GetUserIP(),
                        ispc = ispc,
                        webkitinfo = webkitinfo
                    };

                    if (issample < 1)
                    {
                        Dao.Insert("cr.lectinningpage.in", lip);
                        // When the insert produced no logno, or the client did not ask for the
                        // iframe (getiframe 0), only the logno is returned.
                        if (lip.logno < 1 || getiframe == 0)
                        {
                            return JsonOK(lip.logno);
                        }
                    }
                    // The iframe source column depends on ispc: values above 1 read "srcp" and
                    // anything else reads "srcm". The query's first row becomes msg and the new
                    // logno becomes obj.
                    return JsonBack(new JsonRtn()
                    {
                        code = (long)JSONCode.OK,
                        msg = Dao.Get<string>("cr.ctpage.iframe", new Hashtable() {
                        { "cpno",nextcpno },
                        { "src", ispc > 1 ? "srcp" : "srcm" }
                    }).First(),
                        obj = lip.logno
                    });
                }

                return JsonOK(result);
            }
            else return JsonOK(0);
        }

        /// <summary>
        /// Closes the page log given by logno for a signed-in user. A sample caller gets 0 and
        /// nothing is written.
        /// </summary>
        [HttpPost]
        public JsonResult StudyClose(long logno, int issample = 0) // intval2에 너무 긴 시간을 머물지 않도록 함.
        {
            if (SUserInfo.UserNo > 0 || issample > 0)
            {
                int result = 0;
                if (issample < 1)
                {
                    result = Dao.Save("cr.studyclose", new Hashtable() {
                        { "logno", logno },
                        { "uno", SUserInfo.UserNo },
                        { "uip", GetUserIP() }
                    });
                }

                return JsonOK(result);
            }
            else return JsonOK(0);
        }

        [HttpPost]
        public JsonResult checklectdate(long lectno)
        {
            // First() throws when the lecture does not exist, which ends in the OnException
            // redirect.
            Model.Lect lect = Dao.Get<Lect>("cr.checklectdate", new Hashtable() {
                    { "lectno", lectno }
            }).First();
            // The end date is inclusive: a check at exactly edate still returns 1.
            if (DateTime.Now <= lect.edate) return Json(new { result = 1 });
            else return Json(new { result = -1 });
        }

        /// <summary>
        /// Returns the row count from "cr.studymid" for a signed-in user. The query receives only
        /// the lecture and inning, not the user.
        /// </summary>
        [HttpPost]
        public JsonResult StudyLogMid(long lectno, long cmino)
        {
            if (SUserInfo.UserNo > 0)
            {
                return JsonOK(Dao.Save("cr.studymid", new Hashtable() {
                    { "lectno", lectno },
                    { "cmino", cmino }
                }));
            }
            else return JsonOK(0);
        }

        /// <summary>
        /// 강의실 header 페이지에 차수 셀렉터 에서 temlate #27에 페이지로 이동하기 전 다음 차수로 이동 가능 여부 체크
        /// </summary>
        /// <param name="lectno"></param>
        /// <param name="cmino"></param>
        /// <param name="ispre"></param>
        /// <returns></returns>
        [HttpPost]
        public JsonResult CheckInningChange(long lectno, long cmino, bool ispre)
        {
            // Returns the target inning's cmino, or obj -1 when no earlier or later inning exists,
            // -2 when the previous inning must be finished first, or -3 when the daily limit is
            // reached. Callers that are not signed in get 0.
            if (SUserInfo.UserNo > 0)
            {
                ///cr.inningchange.pre || cr.inningchange.next
                LectInning li = Dao.Get<LectInning>("cr.inningchange." + (ispre ? "pre" : "next"), new Hashtable()
                {
                    { "lectno",lectno},
                    { "cmino",cmino},
                }).FirstOrDefault();

                if (li == null)
                {
                    return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, obj = -1 }); // 다음차수가 없습니다.
                }
                // The order rule applies only to sequential courses (isseq 1), from the second
                // inning on, when a previous inning exists and its status is not 2.
                if (li.iseq > 1 && li.precmino > 0 && li.isseq == 1 && li.preistatus != 2) // 차수 순서가 두번째 이상이며 이전 교육의 진도가 완료되지 않은 경우
                {
                    return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, obj = -2 });  // 이전차수 교육과정 이수 미완료냐
                }

                // Counts the user's innings that ended today. It is compared with the
                // "inninglimit" setting below.
                int finishedToday = Dao.Get<LectInning>("cr.lectinnings", new Hashtable() {
                    { "userno",SUserInfo.UserNo },
                    { "isfinishtoday",1 } // 오늘 종료된 차수 반환
                }).Count();

                // 1차 2차 장난 방지
                if (finishedToday > Convert.ToInt32(GetConfig("inninglimit") ?? "10") && li.istatus < 2) //10개 초과 수강하는 사람 1차 2차 장난 방지
                {
                    // The limit defaults to 10 when the setting is missing. For example, with 11
                    // innings finished today the move is refused unless the target's istatus is
                    // already 2 or more. A non-numeric setting throws.
                    return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, obj = -3 });
                }

                return JsonOK(li.cmino);
            }
            else return JsonOK(0);
        }

        [HttpPost]
        public JsonResult idchk(string id)
        {
            // The id is wrapped in single quotes for the "userids" list parameter, with
            // backslashes doubled and single quotes doubled. For example, O'Neil becomes
            // 'O''Neil'. Only Student accounts are searched, so an id held by another user type is
            // reported as free.
            var u = Dao.Get<Users>("users.usersbyuserids", new Hashtable() { { "userids", "'" + (id ?? "").Replace("\\", "\\\\").Replace("'", "''") + "'" }, {"usertype", (int)EMRole.Student} });
            if (u.Count() > 0)
            {
                return JsonOK(-1);
            }
            return JsonOK(1);
        }

        [HttpPost]
        public JsonResult GetSubCm(int cmno, int? studyplace = null)
        {
            Hashtable h = new Hashtable();
            h.Add("cmno", cmno);
            h.Add("studyplace", studyplace);
            // Sub-courses are filtered in memory to those with isuse equal to 1.
            return JsonBack(Dao.Get<CM>("cm.subcms", h).Where(w => w.isuse == 1).ToList());
        }

        [HttpPost]
        public JsonResult GetCmUser(int cmno)
        {
            // All four code groups are loaded once and looked up in memory for every course below.
            var codes = GetComCodes("typeman,typeedu,typegrade,typejob");
            var cms = Dao.Get<CM>("cm.cmuser",
                new Hashtable() {
                    { "cmno", cmno },
                });
            // Each comma-separated code list on a course is turned into a comma-separated list of
            // names. For example, a typeman of "1,3" becomes the cname of code 1, a comma, then
            // the cname of code 3. Every entry must be a number that exists in its group.
            // Otherwise the lookup throws and OnException takes over.
            foreach (var item in cms)
            {
                var typemanArr = item.typeman.Split(new char[] { ',' });
                for (int i = 0; i < typemanArr.Length; i++)
                {
                    item.typemans += codes.Where(x => x.cgroup == "typeman" && x.ccode == Convert.ToInt32(typemanArr[i])).FirstOrDefault().cname;
                    if (i < typemanArr.Length - 1) item.typemans += ",";
                }

                var typeeduArr = item.typeedu.Split(new char[] { ',' });
                for (int i = 0; i < typeeduArr.Length; i++)
                {
                    item.typeedus += codes.Where(x => x.cgroup == "typeedu" && x.ccode == Convert.ToInt32(typeeduArr[i])).FirstOrDefault().cname;
                    if (i < typeeduArr.Length - 1) item.typeedus += ",";
                }

                var typegradeArr = item.typegrade.Split(new char[] { ',' });
                for (int i = 0; i < typegradeArr.Length; i++)
                {
                    item.typegrades += codes.Where(x => x.cgroup == "typegrade" && x.ccode == Convert.ToInt32(typegradeArr[i])).FirstOrDefault().cname;
                    if (i < typegradeArr.Length - 1) item.typegrades += ",";
                }

                var typejobArr = item.typejob.Split(new char[] { ',' });
                for (int i = 0; i < typejobArr.Length; i++)
                {
                    item.typejobs += codes.Where(x => x.cgroup == "typejob" && x.ccode == Convert.ToInt32(typejobArr[i])).FirstOrDefault().cname;
                    if (i < typejobArr.Length - 1) item.typejobs += ",";
                }
            }

            return JsonBack(cms);
        }

        [HttpPost]
        public JsonResult GetScdForMixEdu(int cmno, int? lectno, int? month, int? studyPlace)
        {
            Hashtable h = new Hashtable();
            h.Add("cmno", cmno);
            h.Add("lectno", lectno);
            h.Add("month", month);
            h.Add("studyplace", studyPlace);

            // When a lecture number is given, the query name gains the ".lectno" suffix and a
            // lecture-specific schedule query runs.
            var cmins = Dao.Get<CMinningscd>("cm.cminningscds.applyedu" + (lectno.HasValue ? ".lectno" : ""), h);
            var attr2Cnt = new List<CMinningscd>();
            if (cmins.Count() > 0)
            {
                // The extra attr2 counts are loaded once, using the cmino of the first schedule
                // row, and are matched per row below.
                var cmino = cmins.First().cmino;

                attr2Cnt = Dao.Get<CMinningscd>("cm.cminningscds.attr2Check",
                new Hashtable() {
                    { "cmno", cmno },
                    { "cmino", cmino }
                });
            }

            h.Clear();
            h.Add("cmno", cmno);
            var cm = Dao.Get<CM>("cm.cms", h).FirstOrDefault();

            DateTime dt = DateTime.Now;
            // Keeps only schedules starting more than two days from now and less than a year
            // ahead. For example, called Monday at 10:00, a Wednesday 09:00 start is dropped and a
            // Wednesday 11:00 start is kept.
            cmins = cmins.Where(c => c.estart > dt.AddYears(-1) && c.estart < dt.AddYears(1) && c.estart > dt.AddDays(2)).ToList();
            foreach (var item in cmins)
            {
                // Courses with cshape 1 show a start-to-end range. Every other shape shows only
                // the start date.
                if (cm.cshape == 1)
                {
                    item.scdInfoSummary = $"{item.estart.ToString("yyyy년 MM월 dd일")} ~ {item.eend.ToString("MM월 dd일")}";
                }
                else
                {
                    item.scdInfoSummary = $"{item.estart.ToString("yyyy년 MM월 dd일")}";
                }
                
                // isEnd is set when the start lies before today's midnight, which is built by
                // formatting today's date and appending a zero time.
                if (item.estart < Convert.ToDateTime (DateTime.Now.ToString("yyyy-MM-dd") + " 00:00:00")) item.isEnd = true;

                if (attr2Cnt.Count > 0)
                {
                    // intv1 is reused as the number of attr2 rows for this cmino and cmisno whose
                    // own intv1 is 2, and that count is added to remainPeople. For example,
                    // remainPeople 3 with 2 such rows becomes 5.
                    item.intv1 = attr2Cnt.Where(c => c.cmino == item.cmino && c.cmisno == item.cmisno && c.intv1 == 2).Count();
                    item.remainPeople += item.intv1;
                }
            }

            return JsonBack(cmins);
        }

        [HttpPost]
        public JsonResult GetMyScdForMixEdu(int cmno, int? lectno, int? month, int? studyPlace)
        {
            Hashtable h = new Hashtable();
            h.Add("cmno", cmno);
            h.Add("lectno", lectno);
            h.Add("month", month);
            h.Add("studyplace", studyPlace);
            h.Add("my", "my");

            // Same steps as GetScdForMixEdu, but with the "my" flag and the ".my" query, and with
            // no date window, so past schedules stay in the list and can be flagged isEnd.
            var cmins = Dao.Get<CMinningscd>("cm.cminningscds.applyedu.my", h);
            var attr2Cnt = new List<CMinningscd>();
            if (cmins.Count() > 0)
            {
                var cmino = cmins.First().cmino;

                attr2Cnt = Dao.Get<CMinningscd>("cm.cminningscds.attr2Check",
                new Hashtable() {
                    { "cmno", cmno },
                    { "cmino", cmino }
                });
            }

            h.Clear();
            h.Add("cmno", cmno);
            var cm = Dao.Get<CM>("cm.cms", h).FirstOrDefault();
            foreach (var item in cmins)
            {
                if (cm.cshape == 1)
                {
                    item.scdInfoSummary = $"{item.estart.ToString("yyyy년 MM월 dd일")} ~ {item.eend.ToString("MM월 dd일")}";
                }
                else
                {
                    item.scdInfoSummary = $"{item.estart.ToString("yyyy년 MM월 dd일")}";
                }
                if (item.estart < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " 00:00:00")) item.isEnd = true;
                if (attr2Cnt.Count > 0)
                {
                    item.intv1 = attr2Cnt.Where(c => c.cmino == item.cmino && c.cmisno == item.cmisno && c.intv1 == 2).Count();
                    item.remainPeople += item.intv1;
                }
            }

            return JsonBack(cmins);
        }

        [HttpPost]
        public JsonResult GetCheckLectIsComplete(int cmno)
        {
            // Returns the single integer from "cm.lectcheckuser" for the signed-in user and
            // course. First() throws if the query returns no row.
            return JsonBack(Dao.Get<int>("cm.lectcheckuser",
                new Hashtable() {
                    { "userno", SUserInfo.UserNo },
                    { "cmno", cmno },
                }).First());
        }

        [HttpPost]
        public JsonResult GetCheckLectIs(string man, string cgcode, string edu, string grade, int cmno, int pcmno, string job1 = "")
        {
            // Runs CheckUserLectInfo for the signed-in user and returns only its numeric code: 0
            // allows the enrolment and a negative value names the rule that blocked it.
            return JsonBack(CheckUserLectInfo(cmno, pcmno, SUserInfo.UserNo, man, cgcode, edu, grade, job1).Key);
        }
        
        public KeyValuePair<int, string> CheckUserLectInfo(int cmno, int pcmno, long userno,  string man, string cgcode, string edu, string grade, string job1 = "")
        {
            // The rules run in order and the first one that matches returns. When none match, the
            // default 0 stays and enrolment is allowed.
            var result = new KeyValuePair<int, string>(0, "수강신청 가능");
            try
            {
                // This combination is refused before any enrolments are loaded, so it applies even
                // to users with no enrolment history.
                if (edu == "31" && man == "28" && (grade == "36" || grade == "37") && (cgcode == "103" || cgcode == "104"))
                {
                    return new KeyValuePair<int, string>(-30, "계속교육 제약"); // 계속교육 제약
                }

                var parm1 = new Hashtable();
                parm1.Add("uno", userno);
                var lectEnroll = Dao.Get<LectEnroll>("lect.enroll.get", parm1);

                if (lectEnroll != null && lectEnroll.Any())
                {
                    // Any existing enrolment in the same course returns -2, whatever its other
                    // codes are.
                    if (lectEnroll.Any(l => l.cmno == cmno))
                    {
                        return new KeyValuePair<int, string>(-2, "동일강좌 중복제약"); // 같은 강좌 수강신청한 경우
                    }

                    // 기본교육 제약
                    if (edu == "29")
                    {
                        if (lectEnroll.Any(l => l.TYPEEDU == 29))
                        {
                            return new KeyValuePair<int, string>(-30, "기본교육 제약");
                        }
                    }

                    // 최초교육 제약
                    if (edu == "30" && (man == "25" || man == "27" || man == "28") && (cgcode == "103" || cgcode == "104"))
                    {
                        if (lectEnroll.Any(l => l.TYPEEDU == 30 && ((l.TYPEMAN == 25 || l.TYPEMAN == 27 || l.TYPEMAN == 28) && (l.CGCODE == "103" || l.CGCODE == "104"))))
                        {
                            return new KeyValuePair<int, string>(-10, "최초교육 제약"); // (건설업) 최초교육 제약
                        }
                    }

                    // 승급교육 제약
                    if (edu == "35" && (grade == "38" || grade == "39")) // 선택 : 승급(특급), 승급(고급)
                    {
                        // (시공) 승급(특급) : 시공 승급(특급)은 계약담당자도, 공무담당자도, 시공 승급(특급)도 2개의 타입을 로그인 하면 복수 수강신청이 되지 않아야 한다.
                        if ((man == "25" || man == "28") && (cgcode == "103" || cgcode == "104" || cgcode == "105"))
                        {
                            // For example, a request with man "28", cgcode "104", grade "38" is
                            // refused when the user already holds a promotion enrolment (TYPEEDU
                            // 35) with the same grade and job and TYPEMAN 25 under cgcode 103, 104
                            // or 105. The line after this one does the same for TYPEMAN 28.
                            if (lectEnroll.Any(l => l.TYPEEDU == 35 && l.TYPEGRADE.ToString() == grade && l.TYPEJOB.ToString() == job1 && l.TYPEMAN.ToString() == "25" && (l.CGCODE == "103" || l.CGCODE == "104" || l.CGCODE == "105")))
                            {
                                return new KeyValuePair<int, string>(-20, "승급교육 제약A"); // 다른 강좌, 분류의 승급교육도 제약시킨다.
                            }
                            if (lectEnroll.Any(l => l.TYPEEDU == 35 && l.TYPEGRADE.ToString() == grade && l.TYPEJOB.ToString() == job1 && l.TYPEMAN.ToString() == "28" && (l.CGCODE == "103" || l.CGCODE == "104" || l.CGCODE == "105")))
                            {
                                return new KeyValuePair<int, string>(-20, "승급교육 제약A");// 같은 강좌의 승급교육이면 20번 아니라도 제약시킨다.
                            }
                        }

                        // (공무) 승급(특급) : 공무 승급(특급)은 공무 승급(특급)과 시공 승급(특급)은 신청되지 않으나, 계약담당자 승급(특급)은 신청 가능하도록 한다.
                        if ((man == "25" || man == "28") && cgcode == "105")
                        {
                            if (lectEnroll.Any(l => l.TYPEEDU == 35 && l.TYPEGRADE.ToString() == grade && l.TYPEJOB.ToString() == job1 && ((l.TYPEMAN.ToString() == "25" || l.TYPEMAN.ToString() == "28") && l.CGCODE == "105")))
                            {
                                return new KeyValuePair<int, string>(-20, "승급교육 제약A"); // 다른 강좌, 분류의 승급교육도 제약시킨다.
                            }
                        }

                        // (계약) 승급(특급) : 계약 승급(특급)은 계약 승급(특급) 이거나 공무 승급(특급)과 시공 승급(특급)은 신청되지 않아야 한다.
                        if (man == "28" && cgcode == "105")
                        {
                            // Because the block above already covers man "28" with cgcode "105",
                            // this "B" test only runs when that block found no match.
                            if (lectEnroll.Any(l => l.TYPEEDU == 35 && l.TYPEGRADE.ToString() == grade && l.TYPEJOB.ToString() == job1 && l.TYPEMAN.ToString() == "28" && l.CGCODE == "105"))
                            {
                                return new KeyValuePair<int, string>(-20, "승급교육 제약B"); // 계약 승급(특급)은 계약 승급(특급) 이거나 -> 다른 강좌, 분류의 승급교육도 제약시킨다. 
                            }
                        }

                        if (man == "28" && (cgcode == "103" || cgcode == "104"))
                        {
                            if (lectEnroll.Any(l => l.TYPEEDU == 35 && l.TYPEGRADE.ToString() == grade && l.TYPEJOB.ToString() == job1 && l.TYPEMAN.ToString() == "28" && (l.CGCODE == "103" || l.CGCODE == "104")))
                            {
                                return new KeyValuePair<int, string>(-20, "승급교육 제약C"); // 계약 승급(특급)은 계약 승급(특급) 이거나 -> 다른 강좌, 분류의 승급교육도 제약시킨다. 
                            }
                        }

                        if (man == "28" && cgcode == "102")
                        {
                            if (lectEnroll.Any(l => l.TYPEEDU == 35 && l.TYPEGRADE.ToString() == grade && l.TYPEJOB.ToString() == job1 && l.TYPEMAN.ToString() == "28" && l.CGCODE == "102"))
                            {
                                return new KeyValuePair<int, string>(-20, "승급교육 제약D"); // 계약 승급(특급)은 계약 승급(특급) 이거나 (계약, 공무)건축승급(특급)과 시공 승급(특급)은 신청되지 않아야 한다.
                            }
                        }
                    }


                }
                else
                {
                    // An empty history is also allowed, but with its own message, so callers can
                    // tell it apart from a passed rule check.
                    result = new KeyValuePair<int, string>(0, "이전에 아무것도 수강신청한 내역이 없음");
                }
            }
            catch (Exception ex)
            {
                SetError("CheckUserLectInfo: " + ex.Message);
                // Any exception becomes code -100, with the exception message as its text, so a
                // failed lookup blocks enrolment.
                result = new KeyValuePair<int, string>(-100, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Returns -1, 0 or 1. The value r is either fixed by a rule or taken from a count query,
        /// and only its sign is kept. Only man "28", with cgcode 103, 104 or 105 and an accepted
        /// education code, reaches any rule. Every other input returns 0.
        /// </summary>
        public int CheckUserLect(string man, string cgcode, string edu, string grade, int cmno, int pcmno, long userno)
        {
            int r = 0;
            int result = 0;

            string[] cgcode1 = new string[0]; // 계약또는시공
            string[] edu1 = new string[0]; // 계속교육
            // The first branch applies only once the clock passes the fixed cutoff parsed here.
            // Until then the second branch runs.
            if (DateTime.Now > DateTime.Parse("2099-01-02 00:00"))
            // 2022.08 이후로 서비스화 된 건설업종 전체 공개 교육과정 (2024.07.?)
            {
                cgcode1 = "103,104,105".Split(','); // 계약 또는 시공 또는 유관
                // This branch also accepts education codes 107 and 108, and treats them like 31 in
                // the continuing-education rules below.
                edu1 = "30,31,35,107,108".Split(','); // 최초교육, 계속교육, 승급교육
                if (man == "28" && cgcode1.Contains(cgcode) && edu1.Contains(edu)) // 계약 (시.유.계)
                {
                    #region [제한조건 1~6]
                    if (((edu == "31" || edu == "107" || edu == "108") && (cgcode == "103" || cgcode == "104" || cgcode == "105")) && (grade == "36" || grade == "37")) // (그외 경력 계약, 시공, 유관) 계속
                    {
                        r = 1; // 제한 X // 수강신청 가능영역
                    }
                    else if (((edu == "31" || edu == "107" || edu == "108") && (cgcode == "103" || cgcode == "104" || cgcode == "105")) && (grade == "38" || grade == "39")) // (특 고급 경력 계약, 시공, 유관) 계속
                    {
                        r = 0; // 제한없음
                    }
                    else if (edu == "30" && cgcode == "105") // (유관) 최초
                    {
                        r = 1; // 제한 X // 수강신청 가능영역
                    }
                    else if (edu == "35" && cgcode == "105" && (grade == "36" || grade == "37")) // (일반 유관) 승급
                    {
                        r = 1; // 제한 X // 수강신청 가능영역
                    }
                    else if (edu == "35" && ((cgcode == "103" || cgcode == "104") && (grade == "36" || grade == "37"))) // (일반 시.계) 승급
                    {
                        r = 0; // 제한없음
                    }
                    else
                    {
                        if (edu == "30" && (cgcode == "103" || cgcode == "104")) // 계약또는시공, 최초
                        {
                            // r is taken from a count query, so any positive count maps to 1 and
                            // any negative count maps to -1 at the end.
                            r = Dao.Get<int>("lect.count.user3", new Hashtable() { { "userno", userno }, { "cgcode", cgcode }, { "edu", edu }, { "grade", grade }, { "cmno", cmno }, { "pcmno", pcmno } }).First();
                        }
                        else if (edu == "35" && (grade == "38" || grade == "39")) // (건설계약 특.고)
                        {
                            r = Dao.Get<int>("lect.count.user2", new Hashtable() { { "userno", userno }, { "cmno", cmno }, { "pcmno", pcmno } }).First();
                        }
                    }
                    #endregion
                }
            }
            else // [제한조건 7~] 몇몇 건설분류만 계속, 승급. // 레거시
            {
                cgcode1 = "103,104,105".Split(','); // 계약 또는 시공 또는 유관
                edu1 = "30,31,35".Split(','); // 최초교육, 계속교육, 승급교육
                if (man == "28" && cgcode1.Contains(cgcode) && edu1.Contains(edu)) // 계약 (시.유.계)
                {
                    #region [제한조건 1~6] 레거시
                    if (edu == "31" && (cgcode == "103" || cgcode == "104") && (grade == "36" || grade == "37")) // (그외 경력 계약, 시공) 계속
                    {
                        r = 1; // 제한 X // 수강신청 가능영역
                    }
                    else if (edu == "30" && cgcode == "105") // (유관) 최초
                    {
                        r = 0; // 제한 X // 
                    }
                    else if (edu == "31" && cgcode == "105" && (grade == "36" || grade == "37")) // (일반 유관) 승급
                    {
                        r = 0; // 제한 X // 
                    }
                    else if (edu == "35" && (cgcode == "103" || cgcode == "104" || cgcode == "105") && (grade == "36" || grade == "37")) // (일반 시.계) 승급
                    {
                        r = 0; // 제한없음
                    }
                    else
                    {
                        if ((edu == "31" || edu == "35") && (grade == "38" || grade == "39")) 
                        {// 계약 특,고 경력 : 승급, 계속
                            // "lect.count.user2" receives cgcode, edu and grade here, unlike the
                            // call in the first branch, which passes only user and course numbers.
                            r = Dao.Get<int>("lect.count.user2", new Hashtable() { { "userno", userno }, { "cgcode", cgcode }, { "edu", edu }, { "grade", grade }, { "cmno", cmno }, { "pcmno", pcmno } }).First();
                        }
                        else if ((cgcode == "103" || cgcode == "104") && edu == "30") // 계약또는시공, 최초
                        {
                            r = Dao.Get<int>("lect.count.user3", new Hashtable() { { "userno", userno }, { "cmno", cmno }, { "pcmno", pcmno } }).First();
                        }
                        else
                        {
                            r = Dao.Get<int>("lect.count.user", new Hashtable() { { "userno", userno }, { "cgcode", cgcode }, { "edu", edu }, { "cmno", cmno }, { "pcmno", pcmno } }).First();
                        }
                    }
                    #endregion
                }
            }

            // result is still 0 at this point in every path, so the sign of r decides. For
            // example, a count of 3 gives 1, and 0 stays 0.
            if (result == 0)
            {
                result = r == 0 ? 0 : r > 0 ? 1 : -1;
            }

            return result;
        }

        /// <summary>
        /// Follows the same rule shape as the second branch of CheckUserLect. The difference is
        /// that the first case sets result to 1 directly, which skips the sign mapping at the end.
        /// </summary>
        public int CheckUserLectOld_backukp241007(string man, string cgcode, string edu, string grade, int cmno, int pcmno, long userno)
        {
            int r = 0;
            int result = 0;

            string[] cgcode1 = new string[0]; // 계약또는시공
            string[] edu1 = new string[0]; // 계속교육
            cgcode1 = "103,104,105".Split(','); // 계약 또는 시공 또는 유관
            edu1 = "30,31,35".Split(','); // 최초교육, 계속교육, 승급교육
            if (man == "28" && cgcode1.Contains(cgcode) && edu1.Contains(edu)) // 계약 (시.유.계)
            {
                #region [제한조건 1~6]
                if (edu == "31" && (cgcode == "103" || cgcode == "104") && (grade == "36" || grade == "37")) // (그외 경력 계약, 시공) 계속
                {
                    result = 1; // 제한 X // 수강신청 가능영역
                }
                else if (edu == "30" && cgcode == "105") // (유관) 최초
                {
                    r = 0; // 제한 X // 
                }
                else if (edu == "31" && cgcode == "105" && (grade == "36" || grade == "37")) // (일반 유관) 승급
                {
                    r = 0; // 제한 X // 
                }
                else if (edu == "35" && (cgcode == "103" || cgcode == "104" || cgcode == "105") && (grade == "36" || grade == "37")) // (일반 시.계) 승급
                {
                    r = 0; // 제한없음
                }
                else
                {

                    // 모든것 가능 -> ,edu=='31'); (계약.시공 특, 고급 경력) 계속교육, 승급교육 제한 없음 --- edu=='30' (계약.시공 최초) 제한없음
                    if ((edu == "31" ||
                        edu == "35") &&
                        (grade == "38" || grade == "39")) // 계약 특,고 경력 : 승급, 계속
                    {
                        r = Dao.Get<int>("lect.count.user2", new Hashtable() { { "userno", userno }, { "cgcode", cgcode }, { "edu", edu }, { "grade", grade }, { "cmno", cmno }, { "pcmno", pcmno } }).First();
                    }
                    else if ((cgcode == "103" || cgcode == "104") && edu == "30") // 계약또는시공, 최초
                    {
                        r = Dao.Get<int>("lect.count.user3", new Hashtable() { { "userno", userno }, { "cmno", cmno }, { "pcmno", pcmno } }).First();
                    }
                    else
                    {
                        r = Dao.Get<int>("lect.count.user", new Hashtable() { { "userno", userno }, { "cgcode", cgcode }, { "edu", edu }, { "cmno", cmno }, { "pcmno", pcmno } }).First();
                    }
                }
                #endregion
            }

            if (result == 0)
            {
                result = r == 0 ? 0 : r > 0 ? 1 : -1;
            }

            return result;
        }

        /// <summary>
        /// 2022.06월 유지됨
        /// 계약담당자 계속교육 리미트,
        /// 계약담당자 승급교육(특급|고급)리미트
        /// </summary>
        /// <param name="man"></param>
        /// <param name="cgcode"></param>
        /// <param name="edu"></param>
        /// <param name="grade"></param>
        /// <param name="cmno"></param>
        /// <param name="pcmno"></param>
        /// <returns></returns>
        public JsonResult GetCheckLectIs_stay(string man, string cgcode, string edu, string grade, int cmno, int pcmno)
        {
            // Returns 0 for every input without touching the database.
            return JsonBack(0);
        }

        [HttpPost]
        public JsonResult CheckQtyScd(int cmno, int cmino, int cmisno)
        {
            // remain is the number of free places from "cm.cminningscdcheck". Places held by attr2
            // rows whose intv1 is 2 are added back to it.
            var remain = Dao.Get<int>("cm.cminningscdcheck", new Hashtable() { { "cmisno", cmisno } }).First();

            var cmins = Dao.Get<CMinningscd>("cm.cminningscds.attr2Check",
                new Hashtable() {
                    { "cmno", cmno },
                    { "cmino", cmino },
                    { "cmisno", cmisno }
                });
            if (cmins.Count() > 0)
            {
                remain += cmins.Where(c => c.intv1 == 2).Count();
            }

            // remain 0 means full and returns code 0, and any positive value returns OK. A
            // negative value can only reach the final -1 reply. For example, a count of -1 plus
            // one attr2 row gives 0, which reports the schedule as full.
            if (remain == 0) return JsonBack(new JsonRtn() { code = 0, msg = "해당 일정은 모집 인원이 마감되었습니다." });
            else if (remain > 0) return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, msg = "" });

            return JsonBack(new JsonRtn() { code = -1, msg = "개발자에게 문의하세요." });
        }

        [HttpPost]
        public JsonResult UpdateScd(int cmno, int cmino, int cmisno, int lectno)
        {
            // Unlike CheckQtyScd, the attr2 rows here are fetched for the whole inning and then
            // filtered in memory by cmino and cmisno.
            var remain = Dao.Get<int>("cm.cminningscdcheck", new Hashtable() { { "cmisno", cmisno } }).First();

            var cmins = Dao.Get<CMinningscd>("cm.cminningscds.attr2Check",
                new Hashtable() {
                    { "cmno", cmno },
                    { "cmino", cmino }
                });
            if (cmins.Count() > 0)
            {
                remain += cmins.Where(c => c.cmino == cmino && c.cmisno == cmisno && c.intv1 == 2).Count();
            }

            if (remain == 0) return JsonBack(new JsonRtn() { code = 0, msg = "해당 일정은 모집 인원이 마감되었습니다." });
            else if (remain > 0)
            {
                // The lecture is moved to the new schedule only when a place is free. Success is
                // reported with the literal code 1.
                Dao.Save("cm.lectcmisno.up", new Hashtable() {
                    { "cmisno",cmisno },
                    { "lectno",lectno },
                    { "uno", SUserInfo.UserNo },
                    { "uip", GetUserIP() }
                });

                return JsonBack(new JsonRtn() { code = 1, msg = "일정을 변경하였습니다." });
            }

            return JsonBack(new JsonRtn() { code = -1, msg = "개발자에게 문의하세요." });

        }

        [HttpPost]
        public JsonResult CheckExistSnsId(string snsid, int jointype)
        {
            // Returns code 1 when an account already uses this SNS id for the same join type, and
            // -1 otherwise.
            var cnt = Dao.Get<Users>("users.check.snsid", new Hashtable() { { "snsid", snsid }, { "jointype", jointype } }).Count();
            if (cnt > 0)
            {
                return JsonBack(new JsonRtn() { code = 1 });
            }
            else
            {
                return JsonBack(new JsonRtn() { code = -1 });
            }
        }

        [HttpPost]
        public JsonResult SnsLogin(string uid, bool isSns=false)
        {
            if (!string.IsNullOrEmpty(uid))
            {
                // GoLogin receives an empty password, so the isSns flag decides whether it can
                // sign in at all. A negative user number means the account belongs to the site
                // named in subdomain.
                Model.Users u = GoLogin(uid, "", isSns);
                if (u != null)
                {
                    if (u.userno < 0)
                    {
                        return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, obj = -1, msg = u.subdomain });
                    }
                    return JsonOK(u.userno);
                }
            }
            return JsonOK(0);
        }

        [HttpPost]
        public JsonResult SnsLink(string snsid, int jointype=0)
        {
            try
            {
                // An empty snsid with jointype 0 unlinks the account. It is saved without the
                // duplicate check, because an empty id would match other unlinked accounts.
                if(string.IsNullOrEmpty(snsid) && jointype == 0)
                {
                    Dao.Save("users.snslink.up", new Hashtable()
                    {
                        { "userno", SUserInfo.UserNo },
                        { "snsid", snsid },
                        { "jointype", jointype },
                        { "uno", SUserInfo.UserNo },
                        { "uip", GetUserIP() }
                    });
                    return JsonBack(new JsonRtn() { code = 1 });
                }
                // snsid 중복 체크 먼저 
                var cnt = Dao.Get<Users>("users.check.snsid", new Hashtable() { { "snsid", snsid }, { "jointype", jointype } }).Count();
                // An SNS id already linked to any account returns -99, and the link is not saved.
                if(cnt > 0)
                {
                    return JsonBack(new JsonRtn() { code = -99 });
                }

                Dao.Save("users.snslink.up", new Hashtable() 
                {
                    { "userno", SUserInfo.UserNo }, 
                    { "snsid", snsid },
                    { "jointype", jointype },
                    { "uno", SUserInfo.UserNo },
                    { "uip", GetUserIP() }
                });
                return JsonBack(new JsonRtn() { code = 1});
                
            }
            catch (Exception) {
                return JsonBack(new JsonRtn() { code = -1});
            }
        }

        [HttpPost]
        public JsonResult SendLakey(long lectno, string mobile)
        {
            // Gives a six-digit key from 100000 to 999998, because SecureRandomNext excludes its
            // upper bound.
            int authNo = SecureRandomNext(100000, 999999);
            SmsAuth sa = new SmsAuth() { lakey = authNo.ToString(), lectno = lectno };

            string sms = $"[dalvelia]\n\ndalvelia 인증번호 [{authNo.ToString()}] 입니다.";

            var u = Dao.Get<Users>("users.findme", new Hashtable() { { "mobile", mobile } }).ToList();
            // The phone number must match exactly one account: none returns code -2 and several
            // return -1. In both cases nothing is stored or sent.
            if (u.Count() == 0)
            {
                return JsonBack(new JsonRtn() { code = -2 });
            }

            if (u.Count() != 1) // 0 또는 2 이상이면
            {
                return JsonBack(new JsonRtn() { code = -1 });
            }

            // The key is stored before the message is sent, so the check methods can find it
            // through the authno that comes back to the client.
            Dao.Insert("common.smsauth", sa);

            List<MemoUser> mul = new List<MemoUser>();
            mul.Add(new MemoUser()
            {
                userno = SUserInfo.UserNo,
                mobile = mobile,
                title = "인증번호",
                mcontents = sms,
                smstype = "A",
                isok=1
            });

            // The message is queued under the current session's user number, not under the account
            // found by the phone number.
            SaveTalk(mul, "alarm");

            // Returns the authno held by sa once the insert has run. The client must send it back
            // with the key.
            return JsonOK(sa.authno);
        }

        [HttpPost]
        public JsonResult ExtendLakey(int authno)
        {
            // Returns the number of rows updated by "common.sms.extend" for the given authno. 0
            // means nothing matched.
            return JsonOK(
                Dao.Save("common.sms.extend", new Hashtable() { {"authno",authno } })
                );
        }

        [HttpPost]
        public JsonResult ChkLakey(string lakey, int authno)
        {
            var lakeys = Dao.Get<Data>("common.sms.chk", new Hashtable() {
                { "authno", authno },
            });

            if (lakeys.Count() < 1)
            {
                return JsonOK(0);
            }

            // Keys are compared with all spaces removed. A matching key older than three minutes
            // returns code 1 and records no attendance. For example, a key sent at 10:00 and
            // entered at 10:04 lands here. A null lakey throws.
            if (lakeys.Where(w => w.strval.Replace(" ", "").Equals(lakey.Replace(" ", "")) && w.time.AddMinutes(3)<DateTime.Now).Count() > 0)
            {
                return JsonBack(new JsonRtn() { code = 1 });
            }
            else if (lakeys.Where(w => w.strval.Replace(" ", "").Equals(lakey.Replace(" ", "")) && w.time.AddMinutes(3) >= DateTime.Now).Count() > 0)
            {
                // Attendance is recorded with the lecture number and key taken from the first
                // returned row.
                Dao.Save("lect.isatt.in", new Hashtable() {
                    { "lectno", lakeys.FirstOrDefault().intval2 },
                    { "lakey", lakeys.FirstOrDefault().strval }
                });

                return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, obj = lakeys.First() });
            }

            // Every other outcome is logged as a failed attempt with the submitted key, and the
            // reply is 0.
            Dao.Save("common.sms.fail", new Hashtable() { { "authno", authno }, { "lakey", lakey } });
            return JsonOK(0);
        }

        /// <summary>
        /// Like ChkLakey, but it records attendance for one inning. The inning must belong to the
        /// signed-in user's lecture. Otherwise the attempt is logged as a failure and the reply is
        /// 0.
        /// </summary>
        [HttpPost]
        public JsonResult ChkLakeyForLectinning(string lakey, int authno , long cmino)
        {
            var lakeys = Dao.Get<Data>("common.sms.chk", new Hashtable() {
                { "authno", authno },
            });

            if (lakeys.Count() < 1)
            {
                return JsonOK(0);
            }

            if (lakeys.Where(w => w.strval.Replace(" ", "").Equals(lakey.Replace(" ", "")) && w.time.AddMinutes(3) < DateTime.Now).Count() > 0)
            {
                return JsonBack(new JsonRtn() { code = 1 });
            }
            else if (lakeys.Where(w => w.strval.Replace(" ", "").Equals(lakey.Replace(" ", "")) && w.time.AddMinutes(3) >= DateTime.Now).Count() > 0)
            {
                // The lecture number comes from the stored key row, not from the client, so only
                // innings of the lecture the key was sent for can be marked.
                int lectno = lakeys.FirstOrDefault().intval2;

                var innings = Dao.Get<LectInning>("cr.cminnings", new Hashtable() {
                    { "lectno",lectno},
                    { "userno", SUserInfo.UserNo }
                });

                if (innings.Where(w=>w.cmino == cmino).Count() > 0)
                {
                    Hashtable h = new Hashtable()
                    {
                        { "lectno", lectno },
                        { "cmino", cmino },
                        { "isattcheck", 1 },
                        { "userno", SUserInfo.UserNo },
                        { "uno", SUserInfo.UserNo },
                        { "uip", GetUserIP() }
                    };
                    Dao.Save("lect.lectinning.isatt.in", h);

                    return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, obj = lakeys.First()} );
                }
                

            }

            Dao.Save("common.sms.fail", new Hashtable() { { "authno", authno }, { "lakey", lakey } });
            return JsonOK(0);
        }

        [HttpPost]
        public JsonResult PageLearningTotalTime(long lectno, long cmino, int cpno)
        {
            // Returns the total study time of one content page for a signed-in user, and 0 for
            // anyone else.
            if (SUserInfo.UserNo > 0)
            {
                return JsonOK(Dao.Get<int>("cr.lectinningpage.totstudy", new Hashtable() {
                    { "lectno", lectno },
                    { "cmino", cmino },
                    { "cpno", cpno }
                }).First(), true); // int로 가끔 못받음.
            }
            else return JsonOK(0);
        }


        /// <summary>
        /// 모바일본인인증_성공후
        /// </summary>
        /// <param name="stringval"></param>
        /// <returns></returns>
        public JsonResult GetOkCert3Rslt(string stringval)
        {
            // With no input the reply is an empty result whose rsltCd is "NoCert", and no field is
            // parsed.
            stringval = string.IsNullOrWhiteSpace(stringval) ? "" : stringval.Trim();
            var certInfo = new OkCert3Result();
            certInfo.rsltCd = "NoCert";

            if (!string.IsNullOrWhiteSpace(stringval))
            {
                // The value is URL-decoded before DecString and then split on commas in the same
                // field order that Join_new uses. A non-numeric reason or record number makes
                // int.Parse or long.Parse throw.
                stringval = HttpUtility.UrlDecode(stringval);
                var cert = DecString(stringval);
                var mobile = "";
                var certArr = cert.Split(',');
                var certType = certArr[2];
                certInfo.reasonNo = int.Parse(certArr[3].ToString());
                certInfo.rsltCd = certArr[4];

                var okcert3Info = Dao.Get<string>("sys.okcert3.get", new Hashtable { { "no", certArr[0] }, { "sn", certArr[1] } }).FirstOrDefault();
                var certRslt = Newtonsoft.Json.Linq.JObject.FromObject(Newtonsoft.Json.JsonConvert.DeserializeObject(okcert3Info));

                certInfo.no = long.Parse(certArr[0]);
                certInfo.sn = certArr[1];
                certInfo.gubn = certType;

                certInfo.ci = certRslt["CI"].ToString();
                certInfo.di = certRslt["DI"].ToString();
                certInfo.username = certRslt["RSLT_NAME"].ToString();
                certInfo.birthday = certRslt["RSLT_BIRTHDAY"].ToString();
                // TEL_NO and VSSN may be missing from the stored JSON and default to empty
                // strings. CI, DI, name and birthday must be present.
                certInfo.mobile = certRslt["TEL_NO"] == null ? "" : certRslt["TEL_NO"].ToString();
                certInfo.vssn = certRslt["VSSN"] == null ? "" : certRslt["VSSN"].ToString();

                if (!string.IsNullOrWhiteSpace(certInfo.mobile))
                {
                    mobile = certInfo.mobile.Trim();
                    // Ten-digit numbers split 3-3-4 and eleven-digit ones split 3-4-4, so
                    // "01012345678" becomes "010-1234-5678". Other lengths are returned as stored.
                    if (mobile.Length == 10)
                    {
                        certInfo.mobile = mobile.Substring(0, 3) + "-" + mobile.Substring(3, 3) + "-" + mobile.Substring(6, 4);
                    }
                    else if (mobile.Length == 11)
                    {
                        certInfo.mobile = mobile.Substring(0, 3) + "-" + mobile.Substring(3, 4) + "-" + mobile.Substring(7, 4);
                    }
                }
            }

            return JsonOKObj(certInfo);
        }

        /// <summary>
        /// Requires a valid anti-forgery token. Replies carry success, a message and a code: -1
        /// empty input, -2 weak password, -3 repeated characters, -4 wrong id, 0 success and -10 on
        /// error.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult UserChangePassword(string userid, string password)
        {
            try
            {
                if (string.IsNullOrEmpty(userid) || string.IsNullOrEmpty(password))
                {
                    return Json(new { success = false, message = "아이디 또는 비밀번호를 입력해주세요.", code = -1 });
                }

                // Requires at least eight characters, with a letter, a digit and a non-word
                // character or underscore. For example, "abc12345" fails and "abc1234!" passes.
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"^(?=.*[a-zA-Z])(?=.*\d)(?=.*[\W_]).{8,}$");
                if (!regex.IsMatch(password))
                {
                    return Json(
                        new {
                            success = false,
                             message = "비밀번호는 8자 이상이며, 영문, 숫자, 특수문자를 포함해야 합니다.", code = -2 });
                }

                // Any character repeated three times in a row is refused, so "ab111cd!" fails even
                // though it passed the check above.
                System.Text.RegularExpressions.Regex continousChars = new System.Text.RegularExpressions.Regex(@"(.)\1\1");
                if (continousChars.IsMatch(password))
                {
                    return Json(
                        new {
                            success = false,
                            message = "연속으로 3번 이상 반복되는 문자를 사용할 수 없습니다.", code = -3 });
                }

                Hashtable parm = new Hashtable();
                long userno = -1;

                parm.Clear();
                parm.Add("userid", userid);
                // A missing account becomes an empty Users object, so the ownership test below
                // refuses it instead of throwing.
                Users user = Dao.Get<Users>("users.findme", parm).FirstOrDefault() ?? new Users();
                userno = user.userno;

                // The id must belong to the signed-in user, so this cannot change another
                // account's password.
                if (userno < 1L || userno != SUserInfo.UserNo) // 로그인한 본인의 아이디만
                {
                    return Json(new { success = false, message = "아이디를 확인해주세요.", code = -4 });
                }

                if (userno > 0L)
                {
                    parm.Clear();
                    parm.Add("userid", userid);
                    parm.Add("userpass", KISA_SHA256.SHA256Hash(password));
                    parm.Add("userno", userno);
                    parm.Add("uip", GetUserIP());

                    Dao.Save("users.change.password", parm);
                }

                return Json(
                    new {
                        success = true,
                        message = "비밀번호가 성공적으로 변경되었습니다.",
                        code = 0 });
            }
            catch (Exception ex)
            {
                SetError("UserChangePassword: " + ex.Message);
                return Json(
                    new {
                        success = false,
                        message = "처리 중 오류가 발생했습니다. 다시 시도해주세요.",
                        code = -10 });
            }
        }

        private static int SecureRandomNext(int minValue, int maxValue)
        {
            byte[] buf = new byte[4];
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                rng.GetBytes(buf);
            }
            // The result lies in [minValue, maxValue), taken as minValue plus four random bytes
            // modulo the range. For example, (100000, 999999) gives a range of 899999 and results
            // from 100000 to 999998. The callers' ranges stay below int.MaxValue, so the
            // subtraction does not overflow.
            uint range = (uint)(maxValue - minValue);
            return minValue + (int)(BitConverter.ToUInt32(buf, 0) % range);
        }
    }
}
