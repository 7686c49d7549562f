// Stand-in for the HTTP SMS gateway, a server that cannot be had here: it answers each request
// for /sms/sms.aspx with 200 and prints one line per message, never the password.
// The service reaches it as its proxy: start the service with http_proxy=http://127.0.0.1:8025.
using System;
using System.Net;

namespace SmsGateway
{
    static class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://*:8025/");
            listener.Start();
            Console.WriteLine("SMS gateway stand-in listening on " + string.Join(" ", listener.Prefixes));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                if (request.Url.AbsolutePath == "/sms/sms.aspx")
                {
                    Console.WriteLine("provider={0} phone={1} uid={2} msg={3}", request.QueryString["provider"],
                        request.QueryString["phone"], request.QueryString["uid"], request.QueryString["msg"]);
                    context.Response.StatusCode = 200;
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }
    }
}
