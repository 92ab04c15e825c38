using System.Security.Cryptography;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using log4net;
using GARVEDOR.Model;
using GARVEDOR.Base.Bill;
using GARVEDOR.Dao;
using GARVEDOR.Base.Auth;
using GARVEDOR.Base.Alarm;
using GARVEDOR.Base.Models;

namespace GARVEDOR.Base.Controllers
{
    public partial class ACommonController : BaseController
    {
    }
}
