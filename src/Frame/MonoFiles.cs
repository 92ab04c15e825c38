using System;
using System.Collections.Generic;
using System.Web;

namespace GARVEDOR.Frame
{
    /// <summary>
    /// The request context the controllers get: Mono's HttpFileCollectionWrapper leaves
    /// HttpFileCollectionBase.GetMultiple unimplemented (NotImplementedException), which every upload
    /// action calls (Request.Files.GetMultiple("file")); here Request.Files has it.
    /// </summary>
    public class FilesHttpContext : HttpContextWrapper
    {
        readonly HttpRequestBase request;

        public FilesHttpContext(HttpContext context) : base(context)
        {
            request = new FilesHttpRequest(context.Request);
        }

        public override HttpRequestBase Request => request;

        class FilesHttpRequest : HttpRequestWrapper
        {
            readonly HttpRequest request;
            HttpFileCollectionBase files;

            public FilesHttpRequest(HttpRequest request) : base(request)
            {
                this.request = request;
            }

            public override HttpFileCollectionBase Files => files ?? (files = new Files(request.Files));
        }

        class Files : HttpFileCollectionWrapper
        {
            readonly HttpFileCollection files;

            public Files(HttpFileCollection files) : base(files)
            {
                this.files = files;
            }

            public override IList<HttpPostedFileBase> GetMultiple(string name)
            {
                var list = new List<HttpPostedFileBase>();
                for (int i = 0; i < files.Count; i++)
                {
                    if (string.Equals(files.GetKey(i), name, StringComparison.OrdinalIgnoreCase))
                    {
                        list.Add(new HttpPostedFileWrapper(files[i]));
                    }
                }
                return list;
            }
        }
    }
}
