/*
 * Runs parts of the sites in-process instead of over HTTP. A PageController with a hand-built
 * request and context lets AFilter run directly, and the test checks the ViewData it fills, the
 * redirect it returns and the pagelog rows it writes. The HtmlHelper extensions are rendered
 * against an empty view context and compared as exact markup. The class also unzips a built
 * archive through Helpers.UnZipFiles and points the admin site's log4net section at a temporary
 * file. The static constructor sets the SQL map folder before any Dao is used.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Xml;
using GARVEDOR.Base;
using GARVEDOR.Base.Auth;
using GARVEDOR.Dao;
using GARVEDOR.Model;
using GARVEDOR.Model.ENUM;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using File = System.IO.File;

namespace Tests
{
    /// <summary>In-process: AFilter on a site's page action, the view helpers and the log4net loggers.</summary>
    public class PagesTests
    {
        /// <summary>A site's page controller as the admin site (topmenuno 1) writes one.</summary>
        public class PageController : BaseController
        {
            /// <summary>
            /// TopMenuNo 1 and a CommonDao on the test database make the filter look up the admin
            /// site's menus in that database.
            /// </summary>
            public PageController()
            {
                TopMenuNo = 1;
                Dao = new CommonDao { ConnectionString = Site.Db };
            }

            [AFilter]
            public ActionResult Index() { return Content("page"); }

            [AFilter(IsFront = true)]
            public ActionResult Mine() { return Content("mine"); }
        }

        /// <summary>
        /// Overrides only the members the filter is expected to read; every other HttpRequestBase
        /// member throws NotImplementedException, so a filter that reads more fails here.
        /// </summary>
        class Request : HttpRequestBase
        {
            readonly Uri url;
            readonly string ip;
            /// <summary>
            /// The host is fixed, so pathAndQuery must start with '/'.
            /// </summary>
            public Request(string pathAndQuery, string ip) { url = new Uri("https://127.0.0.1" + pathAndQuery); this.ip = ip; }
            public override Uri Url => url;
            public override string Path => url.AbsolutePath;
            public override NameValueCollection QueryString => HttpUtility.ParseQueryString(url.Query);
            /// <summary>
            /// REMOTE_ADDR is the address that ends up in pagelog.uip, which the tests use to find
            /// their rows.
            /// </summary>
            public override NameValueCollection ServerVariables => new NameValueCollection { { "REMOTE_ADDR", ip } };
        }

        class Context : HttpContextBase
        {
            readonly HttpRequestBase request;
            public Context(HttpRequestBase request) { this.request = request; }
            public override HttpRequestBase Request => request;
        }

        /// <summary>
        /// Gives HtmlHelper an empty ViewData to render against.
        /// </summary>
        class Views : IViewDataContainer
        {
            public ViewDataDictionary ViewData { get; set; } = new ViewDataDictionary();
        }

        static PagesTests()
        {
            // The SQL map beside the test assembly (the sites read bin/Sql).
            GARVEDOR.Frame.Dao.MapFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sql");
        }

        /// <summary>Runs the action's [AFilter] for a user (userno 0: no login) on a URL; returns the controller and the filter's result.</summary>
        static Tuple<PageController, ActionResult> Open(string action, string url, int userno, int usertype, string ip = "127.0.0.1")
        {
            // Builds the controller with the session user already set, so the filter sees it as
            // logged in, or as not logged in when userno is 0.
            var c = new PageController();
            c.SUserInfo = new SessionUser { UserNo = userno, UserType = usertype };
            c.ControllerContext = new ControllerContext(new Context(new Request(url, ip)), new RouteData(), c);
            // The descriptor is built by reflection so that GetFilterAttributes returns the
            // AFilter declared on that action.
            var ad = new ReflectedActionDescriptor(typeof(PageController).GetMethod(action), action, new ReflectedControllerDescriptor(typeof(PageController)));
            var ctx = new ActionExecutingContext(c.ControllerContext, ad, new Dictionary<string, object>());
            foreach (var f in ad.GetFilterAttributes(true).OfType<AFilter>())
            {
                // Only OnActionExecuting runs; a null Result afterwards means the filter let the
                // request through.
                f.OnActionExecuting(ctx);
            }
            return Tuple.Create(c, ctx.Result);
        }

        /// <summary>
        /// Polls up to 50 times, 200 ms apart (about ten seconds), until a matching pagelog row
        /// with loginfo appears, since the row can appear after the filter has returned.
        /// </summary>
        static long PageLogs(string ip, string menuno)
        {
            long n = 0;
            for (int i = 0; i < 50 && n == 0; i++)
            {
                Thread.Sleep(i == 0 ? 0 : 200);
                // The MySQL operator <=> compares NULL as equal, so a null menuno counts the rows
                // logged without a menu.
                n = Convert.ToInt64(Site.Scalar("SELECT COUNT(*) FROM pagelog WHERE uip = @0 AND menuno <=> @1 AND loginfo IS NOT NULL", ip, menuno));
            }
            return n;
        }

        [Fact]
        public void AFilterLetsAMenuOfTheUserTypeThroughAndWritesAPageLog()
        {
            // A unique address per run keys this test's pagelog rows.
            var ip = "t14-" + DateTime.Now.Ticks;
            // User 2 of type 99 opens /User/Index; the filter fills the title, the current menu
            // 110, its parent 100 and the menu path "100,110".
            var r = Open("Index", "/User/Index", 2, 99, ip);
            Assert.Null(r.Item2);
            var vb = r.Item1.ViewData;
            Assert.Equal("회원관리", vb["Title"]);
            Assert.Equal(110, vb["CMenuNo"]);
            Assert.Equal(100, vb["pmenuno"]);
            Assert.Equal("100,110", vb["pmenunos"]);

            // /home… is open to any logged-in user: titled Home, logged without a menu. Opened at once,
            // each page log keeps its own user and page.
            r = Open("Index", "/Home/Index", 3, 1, ip);
            Assert.Null(r.Item2);
            Assert.Equal("Home", r.Item1.ViewData["Title"]);
            Assert.Equal(1, PageLogs(ip, "110"));
            Assert.Equal(1, PageLogs(ip, null));
            // Rows are listed by uno, showing that each log kept its own user and its own page
            // title.
            Assert.Equal("2 회원관리,3 Home", Site.Scalar("SELECT GROUP_CONCAT(uno, ' ', loginfo ORDER BY uno) FROM pagelog WHERE uip = @0", ip));
        }

        [Fact]
        public void AFilterRedirectsWhenTheUserTypeHasNoSuchMenu()
        {
            // A user type without the menu is sent to the login page, with the full path and query
            // as returnUrl.
            var r = Open("Index", "/User/Index?s=1&t=2", 3, 1);
            Assert.Equal("/User/Index?s=1&t=2", ReturnUrl(Assert.IsType<RedirectResult>(r.Item2).Url));
            r = Open("Index", "/", 0, 0);
            Assert.Equal("/", ReturnUrl(Assert.IsType<RedirectResult>(r.Item2).Url));
        }

        /// <summary>The returnUrl parameter of a redirect to /Account/Index, as the login page reads it.</summary>
        static string ReturnUrl(string location)
        {
            // The Location is relative, so a host is prepended before parsing; returnUrl must be
            // the only query key.
            var u = new Uri("https://127.0.0.1" + location);
            Assert.Equal("/Account/Index", u.AbsolutePath);
            var q = HttpUtility.ParseQueryString(u.Query);
            Assert.Single(q.AllKeys);
            return q["returnUrl"];
        }

        [Fact]
        public void CFilterSendsAPageRequestWithoutASessionToTheLoginWithItsUrl()
        {
            // Over HTTP, a page request without a session is redirected to the login with its full
            // URL, query included.
            var res = new Site(Site.Admin).Send("/ACommon/BoardMasterGet?bmposition=1&asno=2", ajax: false);
            Assert.Equal(System.Net.HttpStatusCode.Redirect, res.StatusCode);
            Assert.Equal("/ACommon/BoardMasterGet?bmposition=1&asno=2", ReturnUrl(res.Headers.Location.OriginalString));
        }

        [Fact]
        public void AFilterIsFrontOnlyAsksForALogin()
        {
            // IsFront needs only a logged-in user, whatever the menu, and without a login it
            // redirects like the other cases.
            Assert.Null(Open("Mine", "/My/Page", 3, 1).Item2);
            Assert.Equal("/My/Page?a=b", ReturnUrl(Assert.IsType<RedirectResult>(Open("Mine", "/My/Page?a=b", 0, 0).Item2).Url));
        }

        /// <summary>
        /// Shared by all the helper tests; the helpers read nothing from the empty view context.
        /// </summary>
        static readonly HtmlHelper Html = new HtmlHelper(new ViewContext(), new Views());

        [Fact]
        public void SelectAndRadioWriteTheirOptions()
        {
            // ComCodes comes from "value:text;" pairs, the id replaces '.' with '_', and
            // DefaultText adds a first option with an empty value.
            var codes = Html.Select(new Select { Name = "s.type", ComCodes = Helpers.ValueText("1:일반;2:교원"), Selected = "2", DefaultText = "전체" });
            Assert.Equal("<select id='s_type' name='s.type'  style=''><option value=''>전체</option><option value='1' >일반</option><option value='2' selected>교원</option></select>", codes.ToString());

            // ListData takes the same pairs as a string, and OnChange becomes the onchange
            // attribute.
            var list = Html.Select(new Select { Name = "year", ListData = "2023:2023년;2024:2024년", Selected = "2024", OnChange = "go()" });
            Assert.Equal("<select id='year' name='year' onchange='go()' style=''><option value='2023' >2023년</option><option value='2024' selected>2024년</option></select>", list.ToString());

            // Each radio's id is the name followed by the value; only the selected value is
            // checked.
            var radio = Html.Radio(new InputRadio { Name = "gb", Special = Special.Custom, ListData = "A:가;B:나", Selected = "B" });
            Assert.Equal("<span><input type=\"radio\" id=\"gbA\"  name=\"gb\" value=\"A\" onchange=\"javascript:radioed(this);\" data-rname=\"\"  />&nbsp;<label for=\"gbA\">가&nbsp;&nbsp;</label></span>"
                + "<span><input type=\"radio\" id=\"gbB\"  name=\"gb\" value=\"B\" onchange=\"javascript:radioed(this);\" data-rname=\"\" checked />&nbsp;<label for=\"gbB\">나&nbsp;&nbsp;</label></span>", radio.ToString());
        }

        [Fact]
        public void DateTimeBoxWithoutAValueWritesEmptyInputs()
        {
            // The hidden input keeps the bound name, while the visible date input's id is Id plus
            // "Date"; without a value both are empty.
            var box = Html.DateTimeBox(new DateTimeBox { Id = "s", Name = "m.sdate" }).ToString();
            Assert.StartsWith("<input type=\"hidden\" id=\"m_sdate\" name=\"m.sdate\" value=\"\" class=\"datetime\" />"
                + "<input type=\"text\" class=\"datepicker datetime datetimedate\" value=\"\" data-groupname=\"m.sdate\" id=\"sDate\" />", box);
            Assert.DoesNotContain("selected>", box);
        }

        [Fact]
        public void PagersLinkThePageRangeOrOnlyKeepThePageNumber()
        {
            // 250 rows by 10, 10 links a range: page 12 shows 11..20, back to 1, on to 21, last 25.
            var p = Html.Pager(12, 10, 10, 250).ToString();
            Assert.Contains("250 개의 데이터", p);
            Assert.Contains("<li class='active'><a href='#' style='cursor: default;' /><strong>12</strong></a></li>", p);
            Assert.Contains("gopage(11, this);'>11</a>", p);
            Assert.Contains("gopage(20, this);'>20</a>", p);
            Assert.DoesNotContain("gopage(21, this);'>21</a>", p);
            Assert.Contains("gopage(1, this);'><i class='fa fa-chevron-left'></i></a>", p);
            Assert.Contains("gopage(21, this);'><i class='fa fa-chevron-right'></i></a>", p);
            Assert.Contains("gopage(25, this);'><i class='fa fa-chevron-right'></i><i", p);
            // Seven rows fit on one page, so the pager keeps only the hidden pagenum and the row
            // count, with no links.
            Assert.Equal("<footer class='panel-footer'><input type='hidden' id='pagenum' name='pagenum' value='1' /><div class='row'><div class='col-sm-6 text-left'>"
                + "<small class='text-muted inline m-t-sm m-b-sm'>7 개의 데이터 </small></div></div></footer>", Html.Pager(1, 10, 10, 7).ToString());

            // 42 rows in pages of ten make five pages; page 3 is marked "on", and both next and
            // last lead to page 5 because that is the final page.
            var p2 = Html.Pager2(3, 5, 10, 42, "go", "f", "p").ToString();
            Assert.Contains("<li class=\"on\"><a href=\"#\">3</a></li>", p2);
            Assert.Contains("go('f','p',2, this);\">2</a>", p2);
            Assert.Contains("go('f','p',5, this);\">5</a>", p2);
            Assert.Contains("class=\"next\" onclick=\"javascript:go('f','p',5, this);\"", p2);
            Assert.Contains("class=\"last\" onclick=\"javascript:go('f','p',5, this);\"", p2);
            // With exactly ten rows there is a single page, so only the hidden pagenum is written.
            Assert.Equal("<div class='paging'><input type='hidden' id='pagenum' name='pagenum' value='1' /></div>", Html.Pager2(1, 5, 10, 10).ToString());
        }

        [Fact]
        public void UnZipFilesWritesTheEntriesOrAnswersFalse()
        {
            // A unique temporary folder keeps parallel runs from sharing the archive.
            var dir = Path.Combine(Path.GetTempPath(), "t14zip" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var zip = Path.Combine(dir, "a.zip");
            // Disposing the stream finishes the archive before it is read; the second entry is in
            // a subfolder.
            using (var z = new ZipOutputStream(File.Create(zip)))
            {
                foreach (var name in new[] { "a.txt", "sub/b.txt" })
                {
                    z.PutNextEntry(new ZipEntry(name));
                    var b = Encoding.UTF8.GetBytes("text of " + name);
                    z.Write(b, 0, b.Length);
                }
            }
            var to = Path.Combine(dir, "out");
            Directory.CreateDirectory(to);
            // The entries are written with their folders; with true as the fourth argument the
            // archive is deleted afterwards, as checked below.
            Assert.True(Helpers.UnZipFiles(zip, to, null, true));
            Assert.Equal("text of a.txt", File.ReadAllText(Path.Combine(to, "a.txt")));
            Assert.Equal("text of sub/b.txt", File.ReadAllText(Path.Combine(to, "sub", "b.txt")));
            Assert.False(File.Exists(zip));
            // A missing archive answers false.
            Assert.False(Helpers.UnZipFiles(zip, to));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LoggerErrorReachesTheLogFile()
        {
            // The admin site's log4net section, its file pointed at a file of this test.
            var log = Path.Combine(Path.GetTempPath(), "garvedor-pagestests.log");
            var doc = new XmlDocument();
            // The admin site's Web.config is found four folders up from the test binaries.
            doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../site/admin/Web.config"));
            var section = (XmlElement)doc.SelectSingleNode("/configuration/log4net");
            ((XmlElement)section.SelectSingleNode("appender/file")).SetAttribute("value", log);
            log4net.Config.XmlConfigurator.Configure(section);

            var msg = "page error " + Guid.NewGuid();
            Logger.Error(msg);
            Logger.Error(msg + " with cause", new InvalidOperationException("the cause"));
            var text = File.ReadAllText(log);
            Assert.Contains("ERROR Error [Error] - " + msg, text);
            // An exception is written on the line after its message, with its type and text.
            Assert.Contains(msg + " with cause" + Environment.NewLine + "System.InvalidOperationException: the cause", text);
        }
    }
}
