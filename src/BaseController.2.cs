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
            base.Response.Headers.Remove("Server");
            base.Response.AddHeader("P3P", "CP=\"ALL DSP COR MON LAW IVDi HIS IVAi DELi SAMi OUR LEG PHY UNI ONL DEM STA INT NAV PUR FIN OTC GOV\"");
            base.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            base.Response.Cache.SetNoStore();
            base.Response.Cache.SetRevalidation(HttpCacheRevalidation.AllCaches);
            ((dynamic)base.ViewBag).IsHome = false;
            ((dynamic)base.ViewBag).SSUserNo = 0;
            ((dynamic)base.ViewBag).SSUserName = "";
            ((dynamic)base.ViewBag).SSUserType = 0;
            ((dynamic)base.ViewBag).SSASNo = 0;
            ((dynamic)base.ViewBag).SSUserInfo = "";
            ((dynamic)base.ViewBag).SSLoginKey = 0;
            ((dynamic)base.ViewBag).SSLoginTime = DateTime.Now.ToString("yyMMddHHmmss");
            ((dynamic)base.ViewBag).SSUIP = GetUserIP();
            ((dynamic)base.ViewBag).SiteTitle = "예시연수센터";
            ((dynamic)base.ViewBag).AssignLogo = string.Empty;
            ((dynamic)base.ViewBag).isPayTest = GetConfig("ispaytest");
            string text2 = (TopMenuNo == 1) ? SUI : SUIF;
            string str = (TopMenuNo == 1) ? SUIT : SUIFT;
            if ("Y".Equals(GetConfig("isdebug")))
            {
                Task t = Task.Run(() => LogRequestAsync());
            }
            HttpCookie httpCookie = filterContext.HttpContext.Request.Cookies[text2];
            if (TopMenuNo == 2 && httpCookie == null)
            {
                httpCookie = filterContext.HttpContext.Request.Cookies[SUIFCROOM];
            }
            if (httpCookie != null)
            {
                string[] array = DecString(httpCookie.Value).Split('$');
                if (array.Length > 8 && array[0] == SUIDATE)
                {
                    if ("Y".Equals(GetConfig("isdebug")))
                    {
                        Task t3 = Task.Run(() => LogSessionAsync());
                    }
                    base.ViewBag.SSUserNo = (SUserInfo.UserNo = Convert.ToInt32(array[1]));
                    base.ViewBag.SSUserName = (SUserInfo.UserName = array[2]);
                    base.ViewBag.SSUserType = (SUserInfo.UserType = Convert.ToInt32(array[3]));
                    base.ViewBag.SSASNo = (SUserInfo.ASNo = Convert.ToInt32(array[4]));
                    base.ViewBag.SSUserInfo = (SUserInfo.UserInfo = array[5]);
                    base.ViewBag.SSLoginKey = (SUserInfo.LoginKey = Convert.ToInt32(array[6]));
                    base.ViewBag.SSLoginTime = array[7];
                    base.ViewBag.SSPWC = false;
                    if (SUserInfo.UserNo > 0 && !(base.Request.Url.AbsolutePath.ToUpper().Equals("/ACCOUNT/INDEX")) && !(base.Request.Url.AbsolutePath.ToUpper().Equals("/ACCOUNT/LOGOUT")))
                    {
                        try
                        {
                            HttpCookie httpCookie2 = base.Request.Cookies.Get(str);
                            if (TopMenuNo == 2 && httpCookie2 == null)
                            {
                                httpCookie2 = filterContext.HttpContext.Request.Cookies[SUIFTCROOM];
                            }
                            if (httpCookie2 == null || string.IsNullOrEmpty(httpCookie2.Value) || Convert.ToDateTime(DecString(httpCookie2.Value)).AddHours(8.0) < DateTime.Now)
                            {
                                CookieClear(null, myHttpContext: true);
                                if (base.Request.IsAjaxRequest())
                                {
                                    filterContext.Result = new RedirectResult("/Account/Error?_code=9991");
                                }
                                else
                                {
                                    filterContext.Result = new RedirectResult("/Account/Index?istimeout=true&k=1");
                                }
                            }
                            else
                            {
                                httpCookie2.Value = EncString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "ENCRYPTION_KEY_PLACEHOLDER")+ ";SameSite=None";

                                httpCookie2.Secure = true;
                                httpCookie2.HttpOnly = true;
                                base.Response.Cookies.Set(httpCookie2);
                                if (TopMenuNo == 2)
                                {
                                    HttpCookie httpCookie3 = new HttpCookie(SUIFTCROOM, EncString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "ENCRYPTION_KEY_PLACEHOLDER"));
                                    httpCookie3.HttpOnly = true;
                                    base.Response.Cookies.Set(httpCookie3);
                                }
                                ((dynamic)base.ViewBag).Main3MAlarmCount = (((dynamic)base.ViewBag).MainMemoNotCount = 0);
                                List<Data> list2 = new List<Data>();

                                if (base.Request.IsAjaxRequest())
                                {
                                    list2 = Dao.Get<Data>("common.check.loginkey", new Hashtable() { { "userno", SUserInfo.UserNo }, { "loginkey", SUserInfo.LoginKey }, { "IsDupCheck", IsDupCheck } }).ToList();
                                    if (list2.Count() < 1)
                                    {
                                        CookieClear(null, myHttpContext: true);
                                        filterContext.Result = new RedirectResult("/Account/Error?_code=9991");
                                    }
                                }
                                else if (TopMenuNo == 1)
                                {
                                    list2 = Dao.Get<Data>("common.check.admin", new Hashtable() { { "userno", SUserInfo.UserNo }, { "loginkey", SUserInfo.LoginKey }, { "IsDupCheck", IsDupCheck } }).ToList();
                                    if (list2.Count() < 1 && SUserInfo.UserNo > 1)
                                    {
                                        CookieClear(null, myHttpContext: true);
                                        filterContext.Result = new RedirectResult("/Account/Index?istimeout=true&k=2");
                                    }
                                    else if (list2.FirstOrDefault()?.dtype == 0 && SUserInfo.UserNo > 1)
                                    {
                                        CookieClear(null, myHttpContext: true);
                                        filterContext.Result = new RedirectResult("/Account/Index?istimeout=true&k=3");
                                    }
                                    else
                                    {
                                        ((dynamic)base.ViewBag).MainMemoNotCount = list2.FirstOrDefault()?.intval ?? 0;
                                        if (SUserInfo.UserNo > 1)
                                        {
                                            if (list2.FirstOrDefault().time.AddMonths(3) < DateTime.Now)
                                            {
                                                base.ViewBag.SSPWC = true;
                                            }
                                        }
                                        ((dynamic)base.ViewBag).IsStaging = GetConfig("isstaging") == "1";
                                    }
                                }
                                else if (TopMenuNo == 2)
                                {
                                    string text3 = base.Request.Url.Host.Split('.')[0].ToUpper();
                                    if (base.Request.Url.AbsolutePath.ToUpper().StartsWith("/CROOM/"))
                                    {
                                        ((dynamic)base.ViewBag).croomlectno = GetLong(base.Request["croomlectno"]);
                                        ((dynamic)base.ViewBag).croomcmno = GetInt(base.Request["croomcmno"]);
                                        ((dynamic)base.ViewBag).croomusertype = ((((dynamic)base.ViewBag).croomlectno > 0) ? 1 : ((((dynamic)base.ViewBag).croomcmno > 0) ? 0 : 0));
                                        ((dynamic)base.ViewBag).croomparam = ((((dynamic)base.ViewBag).croomlectno > 0) ? (string.Format("croomlectno={0}", ((dynamic)base.ViewBag).croomlectno) ?? "") : ((((dynamic)base.ViewBag).croomcmno > 0) ? (string.Format("croomcmno={0}", ((dynamic)base.ViewBag).croomcmno) ?? "") : ""));
                                        if (base.Request.Url.AbsolutePath.ToUpper().StartsWith("/CROOM/") && ((dynamic)base.ViewBag).croomlectno > 0)
                                        {
                                            if ((GetConfig("isdevtest") != "1") && !base.Request.Url.Host.Contains("203.0.113.") && base.Request.Url.Host != "203.0.113.91" && base.Request.Url.Host != "site1.example" && base.Request.Url.Host != "site2.example" && base.Request.Url.Host != "site3.example" && MainSubDomain.ToUpper() != text3 && text3 != "203" )
                                            {
                                                list2 = Dao.Get<Data>("common.check.frontcroom.subdomain", new Hashtable
											{
												{ "userno", SUserInfo.UserNo },
												{ "loginkey", SUserInfo.LoginKey },
												{ "lectno", ((dynamic)base.ViewBag).croomlectno },
												{ "IsDupCheck", IsDupCheck },
								{ "subdomain", text3 }
											}).ToList();
                                                if (list2.Count() > 0)
                                                {
                                                    base.ViewBag.SiteTitle = list2.First().strval4;
                                                    ((dynamic)base.ViewBag).AssignLogo = list2.First().fileurl;
                                                }
                                            }
                                            else
                                            {
                                                list2 = Dao.Get<Data>("common.check.frontcroom", new Hashtable { { "userno", SUserInfo.UserNo }, { "loginkey", SUserInfo.LoginKey }, { "lectno", ((dynamic)base.ViewBag).croomlectno }, { "IsDupCheck", IsDupCheck } }).ToList();
                                            }
                                            if (list2.Count() < 1)
                                            {
                                                CookieClear(null, myHttpContext: true);
                                                filterContext.Result = new RedirectResult("/Account/Index?istimeout=true&k=4");
                                            }
                                            else if (list2.First().intval3 < 1)
                                            {
                                                filterContext.Result = new RedirectResult("/My/Lecture");
                                            }
                                            else
                                            {
                                                ((dynamic)base.ViewBag).croomcmno = list2.First().intval11;
                                                ((dynamic)base.ViewBag).MainMemoNotCount = list2.First().intval;
                                                ((dynamic)base.ViewBag).Main3MAlarmCount = list2.First().intval2;
                                                ((dynamic)base.ViewBag).maintyear = list2.First().intval3;
                                                ((dynamic)base.ViewBag).maintseq = list2.First().intval4;
                                                ((dynamic)base.ViewBag).mainclassno = list2.First().intval5;
                                                ((dynamic)base.ViewBag).mainmenuplan = list2.First().intval6;
                                                ((dynamic)base.ViewBag).mainmenustudy = list2.First().intval7;
                                                ((dynamic)base.ViewBag).mainmenuexam = list2.First().intval8;
                                                ((dynamic)base.ViewBag).mainmenuresearch = list2.First().intval9;
                                                ((dynamic)base.ViewBag).mainmenugrade = list2.First().intval10;
                                                ((dynamic)base.ViewBag).maincshape = list2.First().intval12;
                                                ((dynamic)base.ViewBag).maincgname = list2.First().strval;
                                                ((dynamic)base.ViewBag).maincname = list2.First().strval2;
                                                ((dynamic)base.ViewBag).mainboardmaster = list2.First().strval3;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        list2 = Dao.Get<Data>("common.check.front", new Hashtable() { { "userno", SUserInfo.UserNo }, { "loginkey", SUserInfo.LoginKey }, { "IsDupCheck", IsDupCheck } }).ToList();
                                        if (list2.Count() < 1)
                                        {
                                            CookieClear(null, myHttpContext: true);
                                            filterContext.Result = new RedirectResult("/Account/Index?istimeout=true&k=5");
                                        }
                                        else
                                        {
                                            base.ViewBag.MainMemoNotCount = list2.First().intval;
                                            base.ViewBag.Main3MAlarmCount = list2.First().intval2;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Dao.Save("sys.error", new Hashtable() { { "err", filterContext.RequestContext.HttpContext.Request.Url?.ToString() + ":" + ex.Message + ex.StackTrace }, { "userno", SUserInfo.UserNo } });
                            CookieClear(null, myHttpContext: true);
                            if (base.Request.IsAjaxRequest())
                            {
                                filterContext.Result = new RedirectResult("/Account/Error?_code=9991");
                            }
                            else
                            {
                                if (!(base.Request.Url.AbsolutePath.ToUpper().Equals("/ACCOUNT/INDEX")))
                                {
                                    filterContext.Result = new RedirectResult("/Account/Index?istimeout=true&k=6");
                                }
                            }
                        }
                    }
                }
                else
                {
                    CookieClear(null, myHttpContext: true);
                    if (base.Request.IsAjaxRequest())
                    {
                        filterContext.Result = new RedirectResult("/Account/Error?_code=9991");
                    }
                    else
                    {
                        if (!(base.Request.Url.AbsolutePath.ToUpper().Equals("/ACCOUNT/INDEX")))
                        {
                            filterContext.Result = new RedirectResult("/Account/Index");
                        }
                    }
                }
            }
            base.OnActionExecuting(filterContext);
        }
    }

}
