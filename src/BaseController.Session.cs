/*
 * Runs before every action of a BaseController. It sets no-cache and P3P headers, fills ViewBag
 * with anonymous defaults, then rebuilds SUserInfo from the encrypted session cookie that GoLogin
 * wrote. For a signed-in user outside the login and logout pages, it enforces an 8-hour idle limit
 * through the time cookie, renews that cookie, and checks the login key with a query chosen by
 * area (TopMenuNo) and by whether the call is Ajax. Any failed check clears the cookies through
 * CookieClear and sets a redirect result. The controller's own handler runs before attribute
 * filters, so CFilterAttribute sees the SUserInfo set here.
 */
using GARVEDOR.Base.ENUM;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.CSharp.RuntimeBinder;
using GARVEDOR.Dao;
using GARVEDOR.Frame;
using GARVEDOR.Model;
using QRCoder;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Mime;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace GARVEDOR.Base
{
    public partial class BaseController : Controller
    {
        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // Drops the Server header and forbids caching at every level.
            Response.Headers.Remove("Server");
            Response.AddHeader("P3P", "CP=\"ALL DSP COR MON LAW IVDi HIS IVAi DELi SAMi OUR LEG PHY UNI ONL DEM STA INT NAV PUR FIN OTC GOV\"");
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.Cache.SetNoStore();
            Response.Cache.SetRevalidation(HttpCacheRevalidation.AllCaches);
            ViewBag.IsHome = false;
            // Anonymous defaults; they stay when there is no valid cookie.
            ViewBag.SSUserNo = 0;
            ViewBag.SSUserName = "";
            ViewBag.SSUserType = 0;
            ViewBag.SSASNo = 0;
            ViewBag.SSUserInfo = "";
            ViewBag.SSLoginKey = 0;
            ViewBag.SSLoginTime = DateTime.Now.ToString("yyMMddHHmmss");
            ViewBag.SSUIP = GetUserIP();
            ViewBag.SiteTitle = "예시연수센터";
            ViewBag.AssignLogo = string.Empty;
            ViewBag.isPayTest = GetConfig("ispaytest");
            // Same area-based names that GoLogin writes.
            string sessionCookieName = (TopMenuNo == 1) ? SUI : SUIF;
            string timeCookieName = (TopMenuNo == 1) ? SUIT : SUIFT;
            if ("Y".Equals(GetConfig("isdebug")))
            {
                // Debug logging runs in the background and is not awaited.
                Task.Run(() => LogPageFullUrlAsync());
            }
            HttpCookie sessionCookie = filterContext.HttpContext.Request.Cookies[sessionCookieName];
            // On the front area, a missing session cookie falls back to SUIFCROOM.
            if (TopMenuNo == 2 && sessionCookie == null)
            {
                sessionCookie = filterContext.HttpContext.Request.Cookies[SUIFCROOM];
            }
            if (sessionCookie != null)
            {
                string[] fields = DecString(sessionCookie.Value).Split('$');
                // A valid cookie has at least the nine fields GoLogin writes, with SUIDATE first.
                // Anything else reaches the else branch below, which clears the cookies.
                if (fields.Length > 8 && fields[0] == SUIDATE)
                {
                    if ("Y".Equals(GetConfig("isdebug")))
                    {
                        Task.Run(() => LogPagePathAsync());
                    }
                    ViewBag.SSUserNo = (SUserInfo.UserNo = Convert.ToInt32(fields[1]));
                    ViewBag.SSUserName = (SUserInfo.UserName = fields[2]);
                    ViewBag.SSUserType = (SUserInfo.UserType = Convert.ToInt32(fields[3]));
                    ViewBag.SSASNo = (SUserInfo.ASNo = Convert.ToInt32(fields[4]));
                    ViewBag.SSUserInfo = (SUserInfo.UserInfo = fields[5]);
                    ViewBag.SSLoginKey = (SUserInfo.LoginKey = Convert.ToInt32(fields[6]));
                    ViewBag.SSLoginTime = fields[7];
                    ViewBag.SSPWC = false;
                    // Login and logout pages are exempt from the timeout and login-key checks, so
                    // a stale session can still reach them.
                    if (SUserInfo.UserNo > 0 && !(Request.Url.AbsolutePath.ToUpper().Equals("/ACCOUNT/INDEX")) && !(Request.Url.AbsolutePath.ToUpper().Equals("/ACCOUNT/LOGOUT")))
                    {
                        try
                        {
                            HttpCookie timeCookie = Request.Cookies.Get(timeCookieName);
                            if (TopMenuNo == 2 && timeCookie == null)
                            {
                                timeCookie = filterContext.HttpContext.Request.Cookies[SUIFTCROOM];
                            }
                            // A missing or empty time cookie, or a last activity more than 8 hours
                            // ago, ends the session. E.g. a time of 09:00 is expired for a request
                            // at 17:01.
                            if (timeCookie == null || string.IsNullOrEmpty(timeCookie.Value) || Convert.ToDateTime(DecString(timeCookie.Value)).AddHours(8.0) < DateTime.Now)
                            {
                                CookieClear(null, myHttpContext: true);
                                // Ajax calls go to the error page with the TimeOut code, and pages
                                // go to the login page. k in the query tells which check ended the
                                // session.
                                if (Request.IsAjaxRequest())
                                {
                                    filterContext.Result = new RedirectResult("/Account/Error?_code=" + (int)JSONCode.TimeOut);
                                }
                                else
                                {
                                    filterContext.Result = new RedirectResult("/Account/Index?istimeout=true&k=1");
                                }
                            }
                            else
                            {
                                // Otherwise the activity time is renewed to now.
                                timeCookie.Value = EncString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "ENCRYPTION_KEY_PLACEHOLDER")+ ";SameSite=None";

                                timeCookie.Secure = true;
                                timeCookie.HttpOnly = true;
                                Response.Cookies.Set(timeCookie);
                                // The front area also renews the SUIFTCROOM time cookie.
                                if (TopMenuNo == 2)
                                {
                                    HttpCookie croomTimeCookie = new HttpCookie(SUIFTCROOM, EncString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "ENCRYPTION_KEY_PLACEHOLDER"));
                                    croomTimeCookie.HttpOnly = true;
                                    Response.Cookies.Set(croomTimeCookie);
                                }
                                ViewBag.Main3MAlarmCount = (ViewBag.MainMemoNotCount = 0);
                                List<Data> rows = new List<Data>();

                                if (Request.IsAjaxRequest())
                                {
                                    // Ajax calls of any area check only the login key.
                                    rows = Dao.Get<Data>("common.check.loginkey", new Hashtable() { { "userno", SUserInfo.UserNo }, { "loginkey", SUserInfo.LoginKey }, { "IsDupCheck", IsDupCheck } }).ToList();
                                    if (rows.Count() < 1)
                                    {
                                        CookieClear(null, myHttpContext: true);
                                        filterContext.Result = new RedirectResult("/Account/Error?_code=" + (int)JSONCode.TimeOut);
                                    }
                                }
                                else if (TopMenuNo == 1)
                                {
                                    rows = Dao.Get<Data>("common.check.admin", new Hashtable() { { "userno", SUserInfo.UserNo }, { "loginkey", SUserInfo.LoginKey }, { "IsDupCheck", IsDupCheck } }).ToList();
                                    // User number 1 is exempt from both admin checks. For other
                                    // users, a missing row ends the session (k=2), and so does a
                                    // row with dtype 0 (k=3).
                                    if (rows.Count() < 1 && SUserInfo.UserNo > 1)
                                    {
                                        CookieClear(null, myHttpContext: true);
                                        filterContext.Result = new RedirectResult("/Account/Index?istimeout=true&k=2");
                                    }
                                    else if (rows.FirstOrDefault()?.dtype == 0 && SUserInfo.UserNo > 1)
                                    {
                                        CookieClear(null, myHttpContext: true);
                                        filterContext.Result = new RedirectResult("/Account/Index?istimeout=true&k=3");
                                    }
                                    else
                                    {
                                        ViewBag.MainMemoNotCount = rows.FirstOrDefault()?.intval ?? 0;
                                        if (SUserInfo.UserNo > 1)
                                        {
                                            // SSPWC asks the view for a password change when the
                                            // row's time is more than three months old.
                                            if (rows.FirstOrDefault().time.AddMonths(3) < DateTime.Now)
                                            {
                                                ViewBag.SSPWC = true;
                                            }
                                        }
                                        ViewBag.IsStaging = GetConfig("isstaging") == "1";
                                    }
                                }
                                else if (TopMenuNo == 2)
                                {
                                    string subdomain = Request.Url.Host.Split('.')[0].ToUpper();
                                    // Paths under /CROOM/ with a croomlectno above 0 get a
                                    // lecture-level check. Without one, they get only the croom
                                    // ViewBag values.
                                    if (Request.Url.AbsolutePath.ToUpper().StartsWith("/CROOM/"))
                                    {
                                        ViewBag.croomlectno = GetLong(Request["croomlectno"]);
                                        ViewBag.croomcmno = GetInt(Request["croomcmno"]);
                                        // croomusertype is 1 with a lecture number and 0
                                        // otherwise. croomparam is the matching query string, e.g.
                                        // croomlectno=15.
                                        ViewBag.croomusertype = ((ViewBag.croomlectno > 0) ? 1 : ((ViewBag.croomcmno > 0) ? 0 : 0));
                                        ViewBag.croomparam = ((ViewBag.croomlectno > 0) ? (string.Format("croomlectno={0}", ViewBag.croomlectno) ?? "") : ((ViewBag.croomcmno > 0) ? (string.Format("croomcmno={0}", ViewBag.croomcmno) ?? "") : ""));
                                        if (Request.Url.AbsolutePath.ToUpper().StartsWith("/CROOM/") && ViewBag.croomlectno > 0)
                                        {
                                            // Except under dev test, on the listed hosts, on the
                                            // main subdomain or on the subdomain 203, the lecture
                                            // is checked against the host's subdomain. That row
                                            // also supplies the site title and logo.
                                            if ((GetConfig("isdevtest") != "1") && !Request.Url.Host.Contains("203.0.113.") && Request.Url.Host != "203.0.113.91" && Request.Url.Host != "site1.example" && Request.Url.Host != "site2.example" && Request.Url.Host != "site3.example" && MainSubDomain.ToUpper() != subdomain && subdomain != "203" )
                                            {
                                                rows = Dao.Get<Data>("common.check.frontcroom.subdomain", new Hashtable
											{
												{ "userno", SUserInfo.UserNo },
												{ "loginkey", SUserInfo.LoginKey },
												{ "lectno", ViewBag.croomlectno },
												{ "IsDupCheck", IsDupCheck },
								{ "subdomain", subdomain }
											}).ToList();
                                                if (rows.Count() > 0)
                                                {
                                                    ViewBag.SiteTitle = rows.First().strval4;
                                                    ViewBag.AssignLogo = rows.First().fileurl;
                                                }
                                            }
                                            else
                                            {
                                                rows = Dao.Get<Data>("common.check.frontcroom", new Hashtable { { "userno", SUserInfo.UserNo }, { "loginkey", SUserInfo.LoginKey }, { "lectno", ViewBag.croomlectno }, { "IsDupCheck", IsDupCheck } }).ToList();
                                            }
                                            // No row ends the session (k=4). A row with intval3
                                            // below 1 sends the user to /My/Lecture, and otherwise
                                            // the row's values fill the course-room ViewBag.
                                            if (rows.Count() < 1)
                                            {
                                                CookieClear(null, myHttpContext: true);
                                                filterContext.Result = new RedirectResult("/Account/Index?istimeout=true&k=4");
                                            }
                                            else if (rows.First().intval3 < 1)
                                            {
                                                filterContext.Result = new RedirectResult("/My/Lecture");
                                            }
                                            else
                                            {
                                                ViewBag.croomcmno = rows.First().intval11;
                                                ViewBag.MainMemoNotCount = rows.First().intval;
                                                ViewBag.Main3MAlarmCount = rows.First().intval2;
                                                ViewBag.maintyear = rows.First().intval3;
                                                ViewBag.maintseq = rows.First().intval4;
                                                ViewBag.mainclassno = rows.First().intval5;
                                                ViewBag.mainmenuplan = rows.First().intval6;
                                                ViewBag.mainmenustudy = rows.First().intval7;
                                                ViewBag.mainmenuexam = rows.First().intval8;
                                                ViewBag.mainmenuresearch = rows.First().intval9;
                                                ViewBag.mainmenugrade = rows.First().intval10;
                                                ViewBag.maincshape = rows.First().intval12;
                                                ViewBag.maincgname = rows.First().strval;
                                                ViewBag.maincname = rows.First().strval2;
                                                ViewBag.mainboardmaster = rows.First().strval3;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Other front pages check the login key with
                                        // common.check.front, and a missing row ends the session
                                        // with k=5.
                                        rows = Dao.Get<Data>("common.check.front", new Hashtable() { { "userno", SUserInfo.UserNo }, { "loginkey", SUserInfo.LoginKey }, { "IsDupCheck", IsDupCheck } }).ToList();
                                        if (rows.Count() < 1)
                                        {
                                            CookieClear(null, myHttpContext: true);
                                            filterContext.Result = new RedirectResult("/Account/Index?istimeout=true&k=5");
                                        }
                                        else
                                        {
                                            ViewBag.MainMemoNotCount = rows.First().intval;
                                            ViewBag.Main3MAlarmCount = rows.First().intval2;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error in any check is stored through sys.error with the URL,
                            // message, stack and user number, and the session is ended. The login
                            // page itself is not redirected, so it can still load.
                            Dao.Save("sys.error", new Hashtable() { { "err", filterContext.RequestContext.HttpContext.Request.Url?.ToString() + ":" + ex.Message + ex.StackTrace }, { "userno", SUserInfo.UserNo } });
                            CookieClear(null, myHttpContext: true);
                            if (Request.IsAjaxRequest())
                            {
                                filterContext.Result = new RedirectResult("/Account/Error?_code=" + (int)JSONCode.TimeOut);
                            }
                            else
                            {
                                if (!(Request.Url.AbsolutePath.ToUpper().Equals("/ACCOUNT/INDEX")))
                                {
                                    filterContext.Result = new RedirectResult("/Account/Index?istimeout=true&k=6");
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The cookie cannot be read as a session, so the cookies are cleared. Pages
                    // other than the login page are sent to it without a timeout flag.
                    CookieClear(null, myHttpContext: true);
                    if (Request.IsAjaxRequest())
                    {
                        filterContext.Result = new RedirectResult("/Account/Error?_code=" + (int)JSONCode.TimeOut);
                    }
                    else
                    {
                        if (!(Request.Url.AbsolutePath.ToUpper().Equals("/ACCOUNT/INDEX")))
                        {
                            filterContext.Result = new RedirectResult("/Account/Index");
                        }
                    }
                }
            }
            // The base handler always runs, even after a redirect result has been set.
            base.OnActionExecuting(filterContext);
        }
    }

}
