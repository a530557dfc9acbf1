// Stand-in for the real estate site's transfer.php redirects, which tests cannot reach: a small
// HttpListener on 127.0.0.1 at a free port. /transfer.php?to=ADDRESS answers 302 to ADDRESS, any
// other path 200.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TELVENOR.Engine.Tests
{
    public sealed class TransferSite : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public string Root { get; }

        public TransferSite()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Root);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                var to = ctx.Request.QueryString["to"];
                if (ctx.Request.Url.AbsolutePath == "/transfer.php" && to != null)
                {
                    ctx.Response.StatusCode = 302;
                    ctx.Response.RedirectLocation = to;
                }
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
