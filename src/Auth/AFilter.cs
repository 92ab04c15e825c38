/*
 * Gates MVC actions on the signed-in user found in the controller's SUserInfo, and prepares menu
 * data for the views. For back-office requests it matches the request path against the
 * controller's GetMENUS list for the user's type. If a match is found, it fills ViewBag with the
 * title, menu numbers and parent menu, and starts a page-view log write. Front requests only need
 * a positive user number. Any request that fails its check is redirected to /Account/Index, with
 * the current path and query carried in returnUrl.
 */
using GARVEDOR.Base.ENUM;
using GARVEDOR.Frame;
using GARVEDOR.Model;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using System.Data;

namespace GARVEDOR.Base.Auth
{
    public class AFilter : ActionFilterAttribute
    {
        public EMRole[] Roles { get; set; }

        public bool IsFront { get; set; }

       

        /// <summary>
        /// Casts the controller to BaseController without a null check, so the filter is only meant
        /// for BaseController subclasses.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            BaseController controller = context.Controller as BaseController;

            if (!IsFront)
            {
                // The path match is an exact, case-sensitive Equals on AbsolutePath. When several
                // menus share the URL, the one with the highest menulevel wins.
                Menu cm = controller.GetMENUS.Where(w => w.usertype == controller.SUserInfo.UserType && w.menuurl.Equals(context.HttpContext.Request.Url.AbsolutePath)).OrderByDescending(od=>od.menulevel).FirstOrDefault();
                
                string path = context.HttpContext.Request.Url.AbsolutePath.ToLower();

                // Because && binds tighter than ||, a matched menu always passes. Without one, a
                // signed-in user may still reach "/" or any path starting with "/home", compared
                // in lower case. An example is UserNo 5 on "/Home/Index".
                if(cm!=null || controller.SUserInfo.UserNo>0 && (path=="/" || path.StartsWith("/home"))) 
                {
                    // With no matched menu, an empty Menu stands in, so its null menuname falls
                    // back to "Home".
                    controller.ViewBag.Title = (cm == null ? new Menu() : cm).menuname??"Home";

                    controller.ViewBag.CMenu = cm;

                    controller.ViewBag.CMenuNo = (cm == null ? new Menu() : cm).menuno;

                    controller.ViewBag.CHidden = (cm == null ? new Menu() : cm).ishid ;

                    var refMenu = controller.GetMENUS.Where(w => w.menuno == (cm == null ? new Menu() : cm).pmenuno).FirstOrDefault() ?? new Menu();

                    // If the parent menu is hidden (ishid 1), the grandparent's number is exposed
                    // as pmenuno instead.
                    controller.ViewBag.pmenuno = refMenu.ishid == 1? refMenu.pmenuno : refMenu.menuno;

                    controller.ViewBag.pmenunos = (cm == null ? new Menu() : cm).menurout;


                    // The log write is started and not awaited, so the action runs without waiting
                    // for it. Its outcome is never observed here.
                    Task.Run(async () =>
                    {
                        // A CMenuNo below 1, as on the home fallback, is logged as a null menuno.
                        return await controller.Dao.Log(new PageLog() { uno = controller.SUserInfo.UserNo, uip = controller.GetUserIP(), logsite = 0, menuno = controller.ViewBag.CMenuNo < 1 ? (int?)null : controller.ViewBag.CMenuNo, loginfo = controller.ViewBag.Title });
                    }
                    );
                    base.OnActionExecuting(context);  

                }
                else
                {                
                   context.Result = new RedirectResult("/Account/Index?returnUrl=" + HttpUtility.UrlEncode(context.HttpContext.Request.Url.PathAndQuery));
                }
            }
            else
            {
                if (controller.SUserInfo.UserNo>0)
                {
                    base.OnActionExecuting(context);
                }
                else
                {
                    context.Result = new RedirectResult("/Account/Index?returnUrl=" + HttpUtility.UrlEncode(context.HttpContext.Request.Url.PathAndQuery));
                }

            }           

        }


        /// <summary>
        /// Values matching neither Admin nor Student map to Anonymous.
        /// </summary>
        public static EMRole GetEMRole(int userType)
        {
            switch (userType)
            {
                case (int)EMRole.Admin:
                    return EMRole.Admin;
               case (int)EMRole.Student:
                    return EMRole.Student;
                default:
                    return EMRole.Anonymous;
            }

        }
    }

}
