// Stand-in for the licence server that AntiPiracyMgr posts to. It checks app_key and the MD5 sign
// of each post and always refuses: it never answers code 0, so no licence check can pass here.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace LicenceServer
{
    static class Program
    {
        /// <summary>
        /// Arguments: PORT APPKEY APPSECRET. Listens on http://127.0.0.1:PORT/ and prints one line a
        /// request: its path and the code answered.
        /// </summary>
        static void Main(string[] args)
        {
            var prefix = "http://127.0.0.1:" + int.Parse(args[0], CultureInfo.InvariantCulture) + "/";
            var appKey = args[1];
            var appSecret = args[2];

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("listening on " + prefix);

            while (true)
            {
                var context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var form = HttpUtility.ParseQueryString(body);

                // The client signs crypt_text, app_key and timestamp with the app secret, in that order.
                var sign = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(
                    form["crypt_text"] + form["app_key"] + form["timestamp"] + appSecret)));
                int code;
                string message;
                if (form["app_key"] != appKey)
                {
                    code = 30002;
                    message = "app_key is not known";
                }
                else if (form["sign"] != sign)
                {
                    code = 30002;
                    message = "sign does not match";
                }
                else
                {
                    code = 40001;
                    message = "licence refused";
                }

                var reply = JsonSerializer.SerializeToUtf8Bytes(new { code, message });
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
                Console.WriteLine(context.Request.Url.AbsolutePath + " " + code);
            }
        }
    }
}
