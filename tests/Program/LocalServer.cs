using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Tests.Program
{
    /// <summary>
    /// A web server on a free port of 127.0.0.1 that answers a number of requests below a path,
    /// each with the text that answer gives for the path asked for.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Task serving;

        /// <summary>The server's address of the path, ending in "/".</summary>
        public readonly string Url;

        /// <summary>The paths asked for.</summary>
        public readonly List<string> Requested = new List<string>();

        public LocalServer(string path, int requests, Func<string, string> answer)
        {
            Url = UrlOnFreePort(path);
            listener.Prefixes.Add(Url);
            listener.Start();
            serving = Task.Run(() =>
            {
                for (int i = 0; i < requests; i++)
                {
                    var context = listener.GetContext();
                    Requested.Add(context.Request.Url.AbsolutePath);
                    byte[] body = Encoding.UTF8.GetBytes(answer(context.Request.Url.AbsolutePath));
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        /// <summary>Whether every request was answered within 10 seconds.</summary>
        public bool Served => serving.Wait(TimeSpan.FromSeconds(10));

        /// <summary>An address of the path, ending in "/", on a port of 127.0.0.1 that nothing listens on.</summary>
        public static string UrlOnFreePort(string path)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return $"http://127.0.0.1:{port}/{path}/";
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
