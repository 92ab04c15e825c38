/*
 * Serves JSON endpoints for SMS verification codes, login pre-checks and account lookups, all
 * through the Dao and helpers inherited from BaseController. A code is generated, stored as an
 * SmsAuth row, and queued as a text to the mobile stored on the target account. Its authno is
 * returned to the caller, who later posts the code and authno to ChkLakey, or to ExtendLakey.
 * CheckLoginIp answers a login attempt with numeric result codes, so the client can decide whether
 * SMS verification is needed. DisableAccount is the follow-up call for accounts that have failed
 * their logins.
 */
using GARVEDOR.Base.Auth;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Web.Mvc;
using GARVEDOR.Model;
using System.IO;
using System.Web.Caching;
using GARVEDOR.Base.Lib;
using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.Zip;

namespace GARVEDOR.Base.Controllers
{
    public class AOCommonController : BaseController
    {

        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
        }

        /// <summary>
        /// Replaces every unhandled exception with a redirect. AJAX callers go to
        /// /Account/NoPermit, and page requests go to /Account/Error, both with the Error code.
        /// </summary>
        protected override void OnException(ExceptionContext filterContext)
        {
            base.OnException(filterContext);

            if (Request.IsAjaxRequest())
            {
                filterContext.Result = new RedirectResult("/Account/NoPermit?_code=" + ENUM.JSONCode.Error.ToString() + "&_msg=알수없는오류");
            }
            else
            {
                filterContext.Result = new RedirectResult("/Account/Error?_code=" + ENUM.JSONCode.Error.ToString() + "&_msg=알수없는오류");
            }
        }

        /// <summary>
        /// Draws four random bytes as an unsigned integer and maps them into 100000..999998, so the
        /// code always has six digits. For example, 900000 % 899999 = 1 gives 100001.
        /// </summary>
        private static int NewAuthNo()
        {
            byte[] buf = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buf);
            }
            return 100000 + (int)(BitConverter.ToUInt32(buf, 0) % 899999);
        }

        /// <summary>
        /// The mobile argument is discarded and replaced by the mobile of the account numbered no.
        /// long.Parse throws if no is not numeric.
        /// </summary>
        public JsonResult SendLakey(string mobile,string no)
        {            
            int authNo = NewAuthNo();

            SmsAuth sa = new SmsAuth();
            sa.lakey = authNo.ToString();
            sa.userno = long.Parse(no);
            mobile = Dao.Get<Users>("users.findmes", new Hashtable() { { "userno", sa.userno } }).FirstOrDefault()?.mobile; // 그 계정의 휴대폰으로만
            string mcontents = "[예시아카데미]\n\n예시아카데미 인증번호 [" + authNo.ToString() + "] 입니다.";

            // The row is inserted before the message is queued. The caller receives sa.authno,
            // which identifies the row for ChkLakey and ExtendLakey.
            Dao.Insert<SmsAuth>("common.smsauth2", sa);

            IList<MemoUser> msgs = new List<MemoUser>();
            msgs.Add(new MemoUser() { userno = SUserInfo.UserNo, mobile = mobile, title = "인증번호", mcontents = mcontents, smstype = "A", isok = 1 });

            SaveTalk(msgs,"alarm");
            
            return JsonOK(sa.authno);
        }

        /// <summary>
        /// Same flow as SendLakey, but any failure is logged through SetError. The return value is
        /// then the string "0" instead of an authno.
        /// </summary>
        public string SendLakey2(string mobile, string no)
        {
            string returnMsg = "";

            try
            {

            int authNo = NewAuthNo();

            SmsAuth sa = new SmsAuth();
            sa.lakey = authNo.ToString();
            sa.userno = long.Parse(no);
            mobile = Dao.Get<Users>("users.findmes", new Hashtable() { { "userno", sa.userno } }).FirstOrDefault()?.mobile; // 그 계정의 휴대폰으로만
            string mcontents = "[예시아카데미]\n\n예시아카데미 인증번호 [" + authNo.ToString() + "] 입니다.";

            Dao.Insert<SmsAuth>("common.smsauth2", sa);
                returnMsg = sa.authno.ToString();

                IList<MemoUser> msgs = new List<MemoUser>();
            msgs.Add(new MemoUser() { userno = SUserInfo.UserNo, mobile = mobile, title = "인증번호", mcontents = mcontents, smstype = "A", isok = 1 });

            SaveTalk(msgs, "alarm");

            }
            catch (Exception ex)
            {
                SetError("SendLakey2: " + ex.Message);
                returnMsg = "0";
            }

            return returnMsg;
        }

        /// <summary>
        /// Returns JsonOK(0) for an unknown authno. A code matching once spaces are removed from
        /// both sides returns code 1 if the record's time plus three minutes is already past.
        /// Otherwise it returns OK with the first record. A mismatch records a failure through
        /// common.sms.fail and returns JsonOK(0).
        /// </summary>
        [HttpPost]
        public JsonResult ChkLakey(string lakey,int authno)
        {
            IList<Data> auths = Dao.Get<Data>("common.sms.chk", new Hashtable() { { "authno", authno }});
            if(auths.Count()<1 )
            {
                return JsonOK(0);
            }
            else if ( auths.Where(w=>w.strval.Replace(" ","").Equals(lakey.Replace(" ","")) && w.time.AddMinutes(3)<DateTime.Now).Count()>0 )
            {                
                return JsonBack(new JsonRtn() { code = 1 });
            }
            else if ( auths.Where(w => w.strval.Replace(" ", "").Equals(lakey.Replace(" ", "")) && w.time.AddMinutes(3) >= DateTime.Now).Count() > 0 )
            {
                return JsonBack(new JsonRtn() { code = (long)ENUM.JSONCode.OK,obj=auths.First() });
            }
            Dao.Save("common.sms.fail", new Hashtable() { { "authno", authno }, { "lakey", lakey } });

            return JsonOK(0);

        }

        [HttpPost]
        public JsonResult ExtendLakey(int authno)
        {
            
            return JsonOK(Dao.Save("common.sms.extend", new Hashtable() { { "authno", authno }}));

        }




        /// <summary>
        /// Returns the first discussion record for the lecture and sdno under the key "sd", or null
        /// if there is none.
        /// </summary>
        [HttpPost]
        public JsonResult ViewCorrection(int sdno,int lectno)
        {
            Hashtable result = new Hashtable();
                                  
            result.Add("sd", Dao.Get<LectSD>("lect.lectdiscuss", new Hashtable() { { "lectno", lectno },{ "sdno", sdno } }).FirstOrDefault());

            return JsonBack(result);
        }

        [HttpPost]
        public JsonResult CheckMobile(string mobile)
        {

            // Counts users by mobile only, with userid and email passed as null.
            int count = Dao.Get<int>("users.checkuser", new Hashtable() { { "mobile", mobile }, { "userid", null }, { "email",null} }).First() ;

            // Counts under 9 report 0, and 9 or more report 1.
            if(count<9)
            {
                return JsonOK(0);
            }

            return JsonOK(1);
        }

        /// <summary>
        /// Returns one result code per outcome, checked in this order: -3 when no user matches the
        /// id and hashed password; 2 for the listed ids; 1 when Helpers.IsSkipIPorHost matches the
        /// caller's IP or host; -4 for status 9; -1 after recording a failed login; -2 when no
        /// mobile is stored. Otherwise it returns an OK code with the IP, mobile and userno.
        /// Because of this order, the listed ids and skipped hosts get their codes before the
        /// status check.
        /// </summary>
        [HttpPost]
        public JsonResult CheckLoginIp(string loginid,string pw)
        {
            
            string userip = GetUserIP();

            Hashtable ht = new Hashtable()
            {
                {"userid",loginid},
                { "password",KISA_SHA256.SHA256Hash(pw)}
            };


           
            IList<Users> users = Dao.Get<Users>("users.adminlogin", ht);
            if (users.Count()<1)
            {           
                return JsonBack(new { result = -3 });
            }

            Users user = users.FirstOrDefault();

            List<String> cepik = new List<String>() { "partner1", "partner2", "partner3" };
            if (cepik.Contains(loginid))
            {
                return JsonBack(new { result = 2 });
            }

            if (Helpers.IsSkipIPorHost(ENUM.IpHostSkipGb.SmsAuth, userip, Request.ServerVariables["HTTP_HOST"]))
            {
                return JsonBack(new { result = 1 });
            }

            if (user.status == 9)
            {
                return JsonBack(new { result = -4 });
            }

            if (user.userpass != KISA_SHA256.SHA256Hash(pw))
            {            
                Dao.Save("users.loginfail", new Hashtable() { { "userno", user.userno } });
                return JsonBack(new { result = -1 });
            }

            if (user != null && !string.IsNullOrEmpty(user.mobile))
            {
                return JsonBack(new { code = (int)ENUM.JSONCode.OK, ip = userip, mobile = user.mobile, userno = user.userno });
            }
            else
            {
                return JsonBack(new { result = -2 });
            }
            

        }

        [HttpPost]
        public JsonResult DisableAccount(string loginid)
        {
            return JsonOK(Dao.Save("users.disable", new Hashtable() { { "userid", loginid }, { "loginfail", 5 } })); // 5회 비밀번호 실패한 계정만
        }

     


    }
}
