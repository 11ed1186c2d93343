// Stand-in for the subscription licence server, which cannot be had here. It is not the real
// server: it grants nothing. Every request, whatever its path, gets HTTP 401 with the envelope
// {code: 1002, message: ...}, so the program's licence check always refuses.
// Start: dotnet run --project stubs/LicenseServer [--port 5080]
using System;
using System.Net;
using System.Text;

namespace LicenseServer
{
    public static class Program
    {
        private const int Unauthorized = 1002;

        public static int Main(string[] args)
        {
            int port = 5080;
            int i = Array.IndexOf(args, "--port");
            if (i >= 0 && (i + 1 >= args.Length || !int.TryParse(args[i + 1], out port)))
            {
                Console.Error.WriteLine("usage: LicenseServer [--port N]");
                return 2;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("licence server stand-in on http://localhost:" + port + "/ (refuses every request)");

            byte[] body = Encoding.UTF8.GetBytes(
                "{\"code\":" + Unauthorized + ",\"message\":\"授权服务器替身：不签发任何授权\",\"data\":null}");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " -> 401");
                context.Response.StatusCode = 401;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
