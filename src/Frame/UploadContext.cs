using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace GARVEDOR.Frame
{
    /// <summary>
    /// The request context the controllers get (BaseController.Initialize): as HttpContextWrapper, but its
    /// Request.Files answers GetMultiple, which Mono's HttpFileCollectionWrapper leaves unimplemented
    /// (NotImplementedException) while every upload job calls it.
    /// </summary>
    public class UploadContext : HttpContextWrapper
    {
        readonly HttpRequestBase request;
        public UploadContext(HttpContext context) : base(context) { request = new UploadRequest(context.Request); }
        public override HttpRequestBase Request => request;

        class UploadRequest : HttpRequestWrapper
        {
            readonly HttpFileCollectionBase files;
            public UploadRequest(HttpRequest r) : base(r) { files = new UploadFiles(r.Files); }
            public override HttpFileCollectionBase Files => files;
        }

        class UploadFiles : HttpFileCollectionWrapper
        {
            readonly HttpFileCollection all;
            public UploadFiles(HttpFileCollection f) : base(f) { all = f; }
            public override IList<HttpPostedFileBase> GetMultiple(string name)
            {
                return Enumerable.Range(0, all.Count).Where(i => string.Equals(all.GetKey(i), name, StringComparison.OrdinalIgnoreCase))
                    .Select(i => (HttpPostedFileBase)new HttpPostedFileWrapper(all[i])).ToList();
            }
        }
    }
}
