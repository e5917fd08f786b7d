// Stand-in for the service's servers (Almevo): one HttpListener on 127.0.0.1 that hands each request
// to the first route that takes it; requests no route takes go to the model storage (S3Storage).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace AlmevoServer
{
    public static class Server
    {
        // Routes tried in order before the storage; a route returns true when it answered the request.
        public static readonly List<Func<HttpListenerContext, bool>> Routes = new List<Func<HttpListenerContext, bool>>();

        public static HttpListener Start(int port, string storageFolder)
        {
            var storage = new S3Storage(storageFolder);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx, storage));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Handle(HttpListenerContext ctx, S3Storage storage)
        {
            try
            {
                bool done = false;
                foreach (var route in Routes.ToArray())
                    if (done = route(ctx)) break;
                if (!done) storage.Handle(ctx);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.RawUrl + ": " + e);
                try { Reply(ctx, 500, e.Message); } catch { }
            }
            finally
            {
                Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.RawUrl + " " + ctx.Response.StatusCode);
                try { ctx.Response.Close(); } catch { }
            }
        }

        public static void Reply(HttpListenerContext ctx, int status, string body = null, string contentType = "application/xml")
        {
            ctx.Response.StatusCode = status;
            if (body == null) return;
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
