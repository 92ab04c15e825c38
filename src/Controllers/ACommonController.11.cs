using System.Security.Cryptography;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using log4net;
using GARVEDOR.Model;
using GARVEDOR.Dao;
using GARVEDOR.Base.Auth;

namespace GARVEDOR.Base.Controllers
{
    public partial class ACommonController : BaseController
    {
    }
}
