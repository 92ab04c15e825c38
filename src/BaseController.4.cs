using GARVEDOR.Dao;
using GARVEDOR.Model;
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using GARVEDOR.Base.Popbill;

namespace GARVEDOR.Base
{
    public partial class BaseController : Controller
    {
        /// <summary>
        /// Records the full URL plus every request parameter (query string, form fields, cookies
        /// and server variables), so the stored text can grow large.
        /// </summary>
        private async Task LogPageFullUrlAsync() { // 1. Pagelog 기록
            Console.WriteLine(await Dao.Log(  // 1. Pagelog 기록
                new PageLog
                {
                    uno = (long)SUserInfo.UserNo,  // 2. 사용자 정보
                    uip = GetUserIP(),   // 3. IP정보
                    logsite = 1,     // 4. 로그사이트 구분
                    loginfo = this.Request.Url.ToString() + this.Request.Params.ToString()
                }));
        }
        /// <summary>
        /// Records only the path and query string, unlike the full-URL variant that appends request
        /// parameters.
        /// </summary>
        private async Task LogPagePathAsync() { // 1. Pagelog 기록
            Console.WriteLine(await Dao.Log(  // 1. Pagelog 기록
                new PageLog
                {
                    uno = (long)SUserInfo.UserNo,  // 2. 사용자 정보
                    uip = GetUserIP(),   // 3. IP정보
                    logsite = 1,     // 4. 로그사이트 구분
                    loginfo = this.Request.Url.PathAndQuery
                }));
        }
    }    
}
