/*
 * Action filter that lets an action run only when the BaseController's SUserInfo has a user number
 * of at least 1 and a user type above 1. A result set earlier is left untouched.
 */
using GARVEDOR.Base.ENUM;
using GARVEDOR.Model;
using System.Web.Mvc;

namespace GARVEDOR.Base.Auth
{
    /// <summary>Lets through the admin site's common calls only with an administrator's session.</summary>
    public class CFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var controller = context.Controller as BaseController;
            if (context.Result == null && (controller == null || controller.SUserInfo.UserNo < 1 || controller.SUserInfo.UserType <= 1))
            {
                // Ajax calls get a NoLogin JSON reply; pages go to /Account/Index with the
                // URL-encoded path and query as returnUrl.
                context.Result = context.HttpContext.Request.IsAjaxRequest()
                    ? (ActionResult)controller.JsonBack(new JsonRtn { code = (long)JSONCode.NoLogin, msg = "인증없음" })
                    : new RedirectResult("/Account/Index?returnUrl=" + System.Web.HttpUtility.UrlEncode(context.HttpContext.Request.Url.PathAndQuery));
            }
            base.OnActionExecuting(context);
        }
    }
}
