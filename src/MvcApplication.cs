using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace GARVEDOR.Base
{
    /// <summary>
    /// The HttpApplication of both sites' Global.asax: default route, log4net from Web.config, Popbill set-up.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Home", action = "Index", id = UrlParameter.Optional });
            log4net.Config.XmlConfigurator.Configure();
            GARVEDOR.Base.Popbill.PopbillConfig.StartTaxinvoiceService();
        }
    }
}
