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

       

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            Controller conized = context.Controller as Controller;

            BaseController _base = conized as BaseController;

            if (!IsFront)
            {
                Menu cm = _base.GetMENUS.Where(w => w.usertype == _base.SUserInfo.UserType && w.menuurl.Equals(context.HttpContext.Request.Url.AbsolutePath)).OrderByDescending(od=>od.menulevel).FirstOrDefault();
                
                string url1 = context.HttpContext.Request.Url.AbsolutePath.ToLower();

                if(cm!=null || _base.SUserInfo.UserNo>0 && (url1=="/" || url1.StartsWith("/home"))) 
                {
                    _base.ViewBag.Title = (cm == null ? new Menu() : cm).menuname??"Home";

                    _base.ViewBag.CMenu = cm;

                    _base.ViewBag.CMenuNo = (cm == null ? new Menu() : cm).menuno;

                    _base.ViewBag.CHidden = (cm == null ? new Menu() : cm).ishid ;

                    var refMenu = _base.GetMENUS.Where(w => w.menuno == (cm == null ? new Menu() : cm).pmenuno).FirstOrDefault() ?? new Menu();

                    _base.ViewBag.pmenuno = refMenu.ishid == 1? refMenu.pmenuno : refMenu.menuno;

                    _base.ViewBag.pmenunos = (cm == null ? new Menu() : cm).menurout;


                    Task<int> rtn = Task.Run(async () =>
                    {
                        return await _base.Dao.Log(new PageLog() { uno = _base.SUserInfo.UserNo, uip = _base.GetUserIP(), logsite = 0, menuno = _base.ViewBag.CMenuNo < 1 ? (int?)null : _base.ViewBag.CMenuNo, loginfo = _base.ViewBag.Title });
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
                if (_base.SUserInfo.UserNo>0)
                {
                    base.OnActionExecuting(context);
                }
                else
                {
                    context.Result = new RedirectResult("/Account/Index?returnUrl=" + HttpUtility.UrlEncode(context.HttpContext.Request.Url.PathAndQuery));
                }

            }           

        }


        public static EMRole GetEMRole(int userType)
        {
            switch (userType)
            {
                case 99:
                    return EMRole.Admin;
               case 1:
                    return EMRole.Student;
                default:
                    return EMRole.Anonymous;
            }

        }
    }

}
