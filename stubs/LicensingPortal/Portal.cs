// A stand-in for the licensing portal's API, a server that cannot be had here. It checks the
// request's HashedData signature and always refuses the licence: it never answers "S".
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LicensingPortal
{
    public static class Portal
    {
        private const string HmacSHA256Key = "YOUR_HMAC_SECRET_KEY"; // the client's secret key

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: dotnet run --project stubs/LicensingPortal -- http://127.0.0.1:5080/");
                return;
            }
            Start(args[0]);
            Console.WriteLine("Licensing portal stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on the loopback prefix until the listener is stopped.
        /// </summary>
        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Answer(await listener.GetContextAsync());
                    }
                    catch (Exception ex)
                    {
                        if (listener.IsListening)
                        {
                            Console.WriteLine(ex.Message);
                        }
                    }
                }
            });
            return listener;
        }

        private static void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string machineName = "-", globalIp = "-", result = "";
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/api/licence/register")
            {
                response.StatusCode = 404;
            }
            else
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                byte[] signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(HmacSHA256Key), Encoding.UTF8.GetBytes(body));
                if (request.Headers["HashedData"] != Convert.ToHexStringLower(signature))
                {
                    response.StatusCode = 401;
                }
                else
                {
                    using (var json = JsonDocument.Parse(body))
                    {
                        machineName = json.RootElement.GetProperty("MachineName").GetString();
                        globalIp = json.RootElement.GetProperty("GlobalIp").GetString();
                    }
                    result = "{\"Result\":\"L\"}"; // Invalid and expired licence key: the stand-in refuses every licence
                }
            }
            Console.WriteLine(machineName + " " + globalIp + " " + request.Url.AbsolutePath + " -> " + response.StatusCode + " " + result);
            byte[] answer = Encoding.UTF8.GetBytes(result);
            response.OutputStream.Write(answer, 0, answer.Length);
            response.Close();
        }
    }
}
