using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Routing;

namespace GARVEDOR.Base.Lib
{
    /// <summary>
    /// Mono's System.Web leaves HttpFileCollectionWrapper.GetMultiple unimplemented (it throws
    /// NotImplementedException), and the controllers read every upload through Request.Files.GetMultiple.
    /// BaseController.Initialize hands MVC this context, whose Request.Files has it; all else is the real context.
    /// </summary>
    public class MonoFilesContext : HttpContextWrapper
    {
        readonly HttpRequestBase request;

        public MonoFilesContext(HttpContext context) : base(context)
        {
            request = new FilesRequest(context.Request);
        }

        public override HttpRequestBase Request => request;

        public static RequestContext Wrap(RequestContext rc)
        {
            return HttpContext.Current == null || rc.HttpContext is MonoFilesContext ? rc : new RequestContext(new MonoFilesContext(HttpContext.Current), rc.RouteData);
        }

        class FilesRequest : HttpRequestWrapper
        {
            readonly HttpFileCollectionBase files;

            public FilesRequest(HttpRequest request) : base(request)
            {
                files = new Files(request.Files);
            }

            public override HttpFileCollectionBase Files => files;
        }

        class Files : HttpFileCollectionWrapper
        {
            public Files(HttpFileCollection files) : base(files) { }

            /// <summary>All files posted under the field name, in their order.</summary>
            public override IList<HttpPostedFileBase> GetMultiple(string name)
            {
                var keys = AllKeys;
                return Enumerable.Range(0, Count).Where(i => string.Equals(keys[i], name, StringComparison.OrdinalIgnoreCase)).Select(i => this[i]).ToList();
            }
        }
    }
}
