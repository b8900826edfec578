using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Shared.Client.Resources;
using Shared.Http.Server;

namespace Shared.Communication.Rest.Server.Factory
{
    public static class RestServerFactory
    {
        /// <summary>
        /// Creates a server on 127.0.0.1:port that hands each form-encoded POST to service's Post,
        /// as its parameter type, after answering the browser.
        /// </summary>
        public static HttpServer CreateWwwFormRestServer(int port, object service)
        {
            var post = service.GetType().GetMethod("Post");
            return new HttpServer(port, context =>
            {
                // Anything other than a form POST gets 405, and the service is not called.
                if (context.Request.HttpMethod != "POST" || context.Request.ContentType?.StartsWith("application/x-www-form-urlencoded") != true)
                {
                    context.Response.StatusCode = 405;
                    return;
                }

                var form = new JObject();
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    // A field without '=' maps to an empty string. A repeated name keeps its last
                    // value.
                    foreach (var field in reader.ReadToEnd().Split('&', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var pair = field.Split('=', 2);
                        form[WebUtility.UrlDecode(pair[0])] = WebUtility.UrlDecode(pair.Length > 1 ? pair[1] : "");
                    }
                }

                // The browser is answered and the response closed before Post runs, so Post's
                // duration or failure does not affect the page.
                var page = Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><body><p>{I18NHelper.Localize("Login.BrowserDone")}</p></body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
                // Form keys bind to the JSON property names of Post's first parameter type.
                post.Invoke(service, new[] { form.ToObject(post.GetParameters()[0].ParameterType) });
            });
        }
    }
}
