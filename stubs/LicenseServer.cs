// Stand-in for the licence server: an HttpListener server on 127.0.0.1 that answers every request,
// whatever its path and method, with the same refusal. The reply is one line of eight
// comma-separated fields (options, expiry, update package, update time, token, expiry period,
// reserved, last update) whose expiry is the epoch, so the program's licence and every add-on's
// licence read as expired, no option is turned on and no update is offered. It keeps no state.
using System;
using System.Net;
using System.Text;

namespace StandIns
{
    public class LicenseServer : IDisposable
    {
        public const string Refusal = ",0,,0,refused,0,,0";
        readonly HttpListener listener = new HttpListener();

        public string Address { get; private set; }

        public void Start(int port)
        {
            Address = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Address);
            listener.Start();
            listener.BeginGetContext(Serve, null);
        }

        void Serve(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(ar);
                listener.BeginGetContext(Serve, null);
            }
            catch (Exception)
            {
                return;
            }
            byte[] body = Encoding.UTF8.GetBytes(Refusal);
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
