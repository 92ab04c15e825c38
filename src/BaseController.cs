/*
 * Turns an unhandled controller exception into a saved error record and a redirect to the error
 * page. OnException builds a text of the URL, message and stack trace and passes it to SetError,
 * which saves it under "sys.error" with the current user number. If saving fails, the error is
 * logged instead. The text is then kept in TempData and the request is redirected with the NoLogin
 * code.
 */
using GARVEDOR.Base.ENUM;
using GARVEDOR.Dao;
using GARVEDOR.Frame;
using GARVEDOR.Model;
using System;
using System.Collections;
using System.Web;
using System.Web.Mvc;
using System.Diagnostics;

namespace GARVEDOR.Base
{
    public partial class BaseController : Controller
    {
        public static string _sip;
        public const string SUI     = "NPTECHSUI";
        public const string SUIT    = "NPTECHSUIT";
        public const string SUIF    = "NPTECHSUIF";
        public const string SUIFT   = "NPTECHSUIFT";
        public const string SUIFCROOM = "NPTECHSUIFCROOM";
        public const string SUIFTCROOM = "NPTECHSUIFTCROOM";
        private const string SUIDATE  = "190517";
        protected override void OnException(ExceptionContext filterContext)
        {
            if (filterContext == null)
            {
                return;
            }

            // A placeholder keeps the message concatenation working; its StackTrace is null
            // because it was never thrown, so that part adds nothing.
            Exception e = filterContext.Exception ?? new Exception("No further information exists.");

            try
            {
                // The posted form fields (without passwords, cookies or server variables) are appended
                // after the stack trace. If building or saving this text fails, the error is only
                // written to the log.
                SetError(filterContext.RequestContext.HttpContext.Request.Url?.ToString()+":"+e.Message+e.StackTrace + FormForLog());
            }
            catch(Exception ex)
            {
                // Both messages are joined so neither the original nor the saving failure is lost.
                Logger.Error(e.Message+ex.Message, e);
            }

            // TempData keeps this text, without the form fields, for the request that follows the
            // redirect.
            TempData["err"] = filterContext.RequestContext.HttpContext.Request.Url?.ToString() + ":" + e.Message + e.StackTrace;
            filterContext.Result = new RedirectResult("/Account/Error?_code=" + JSONCode.NoLogin.ToString() + "&_msg=인증없음");
            // Marking the exception handled stops default error processing so the redirect takes
            // effect.
            filterContext.ExceptionHandled = true;
        }
        protected void SetError(string err)
        {
            Dao.Save("sys.error", new Hashtable() { { "err", err } ,{ "userno",SUserInfo.UserNo }});
        }
    }

}
