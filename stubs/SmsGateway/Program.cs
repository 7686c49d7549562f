// Stand-in for the HTTPS SMS gateway, a server that cannot be had here. The service reaches it as its
// proxy (start the service with http_proxy=http://127.0.0.1:8025): the stand-in takes the CONNECT, speaks
// TLS as the gateway with the certificate (a PKCS#12 file without password) named by its first argument,
// answers /sms/sms.aspx with 200, or with 400 when the phone number is not all digits, and prints one
// line per message sent, never the password.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;

namespace SmsGateway
{
    static class Program
    {
        static void Main(string[] args)
        {
            X509Certificate2 certificate = new X509Certificate2(args[0], "");
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 8025);
            listener.Start();
            Console.WriteLine("SMS gateway stand-in listening on " + listener.LocalEndpoint);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        NetworkStream network = client.GetStream();
                        ReadHead(network);
                        Write(network, "200 Connection established");
                        using (SslStream tls = new SslStream(network))
                        {
                            tls.AuthenticateAsServer(certificate);
                            Write(tls, Answer(ReadHead(tls).Split(' ')[1]) + "\r\nContent-Length: 0\r\nConnection: close");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("error: " + ex.Message);
                    }
                }
            }
        }

        static string Answer(string target)
        {
            if (!target.StartsWith("/sms/sms.aspx?"))
            {
                return "404 Not Found";
            }
            NameValueCollection query = HttpUtility.ParseQueryString(target.Substring(target.IndexOf('?') + 1));
            string phone = query["phone"];
            if (string.IsNullOrEmpty(phone) || !phone.All(char.IsDigit))
            {
                return "400 Bad Request";
            }
            Console.WriteLine("provider={0} phone={1} uid={2} msg={3}", query["provider"], phone, query["uid"], query["msg"]);
            return "200 OK";
        }

        static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            int b;
            while (!head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0)
            {
                head.Append((char)b);
            }
            return head.ToString();
        }

        static void Write(Stream stream, string status)
        {
            byte[] bytes = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
