// Stand-in for every server the code talks to (cloud signing service, zyca API, seal admin of 004,
// SESeal user/log service, timestamp service, CRL): one HttpListener on 127.0.0.1.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace SignServer
{
    public partial class Server
    {
        public const int DefaultPort = 4337;
        readonly HttpListener listener = new HttpListener();
        readonly TextWriter log;
        public Pki Pki { get; private set; }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
            string[] accounts = args.Length > 1 ? args.Skip(1).ToArray() : new[] { "13800000000=123456" };
            Start(port, accounts, Console.Out);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts serving on 127.0.0.1:port; each account is "account=password[=sealCode,...]".</summary>
        public static Server Start(int port, string[] accounts, TextWriter log)
        {
            var s = new Server(log);
            foreach (string a in accounts)
            {
                string[] kv = a.Split(new[] { '=' }, 3);
                s.AddAccount(kv[0], kv[1]);
                // The codes of the account's USB-key seals, which this server did not make.
                foreach (string code in kv.Length > 2 ? kv[2].Split(',') : new string[0])
                    s.seals[code] = new Seal { Code = code, Owner = kv[0], Type = 1 };
            }
            s.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            // SESealOper names http://localhost:4337 itself.
            s.listener.Prefixes.Add("http://localhost:" + port + "/");
            s.listener.Start();
            s.Pki = new Pki(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestCA"));
            new Thread(s.Loop) { IsBackground = true }.Start();
            s.Log("SignServer listening on http://127.0.0.1:" + port + "/");
            return s;
        }

        Server(TextWriter log)
        {
            this.log = TextWriter.Synchronized(log);
        }

        public void Stop()
        {
            listener.Close();
        }

        public void Log(string line)
        {
            log.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + line);
            log.Flush();
        }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            try
            {
                byte[] body;
                using (var ms = new MemoryStream())
                {
                    ctx.Request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                Log(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery);
                string type = "application/json; charset=UTF-8";
                byte[] reply;
                if (path == "/tsa")
                {
                    reply = Pki.TimeStamp(body);
                    type = "application/timestamp-reply";
                }
                else if (path == "/crl/ca.crl")
                {
                    reply = Pki.Crl();
                    type = "application/pkix-crl";
                }
                else
                {
                    string text = Encoding.UTF8.GetString(body);
                    string answer;
                    if (path.Contains("!SOF_"))
                    {
                        answer = Cloud(path.Substring(path.IndexOf("!SOF_") + 1).Replace(".xml", ""), text);
                        type = "text/xml; charset=UTF-8";
                    }
                    else
                        answer = Json(path, text, ctx.Request);
                    if (answer == null)
                    {
                        ctx.Response.StatusCode = 404;
                        ctx.Response.Close();
                        return;
                    }
                    Log("  -> " + (answer.Length > 300 ? answer.Substring(0, 300) + "..." : answer));
                    reply = Encoding.UTF8.GetBytes(answer);
                }
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = reply.Length;
                ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                ctx.Response.Close();
            }
            catch (Exception ex)
            {
                Log("  error on " + path + ": " + ex.Message);
                try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch (Exception) { }
            }
        }

        /// <summary>A form body "a=1&amp;b=2&amp;" (or a query string) as name/value pairs.</summary>
        static NameValueCollection Form(string text)
        {
            return HttpUtility.ParseQueryString(text ?? "");
        }
    }
}
