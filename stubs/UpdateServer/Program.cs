// Stand-in for the SipLine update server: serves GET /api/updates/latest for the
// release it is started with, and that release's files under /files/NAME.
// Usage: UpdateServer.exe http://127.0.0.1:PORT/ VERSION FILE...
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace UpdateServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: UpdateServer.exe http://127.0.0.1:PORT/ VERSION FILE...");
                return 2;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Serving SipLine " + args[1] + " on " + args[0]);

            while (true)
            {
                var ctx = listener.GetContext();
                using (var resp = ctx.Response)
                {
                    string path = ctx.Request.Url.AbsolutePath;
                    byte[] body = null;
                    if (path == "/api/updates/latest")
                        body = Encoding.UTF8.GetBytes(LatestJson(args));
                    for (int i = 2; i < args.Length && body == null; i++)
                    {
                        if (path == "/files/" + Path.GetFileName(args[i]))
                            body = File.ReadAllBytes(args[i]);
                    }
                    Console.WriteLine(ctx.Request.HttpMethod + " " + path + (body == null ? " 404" : " 200"));
                    if (body == null)
                    {
                        resp.StatusCode = 404;
                        continue;
                    }
                    resp.ContentLength64 = body.Length;
                    resp.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        static string LatestJson(string[] args)
        {
            var json = new StringBuilder("{\"version\": \"" + args[1] + "\"");
            for (int i = 2; i < args.Length; i++)
            {
                byte[] bytes = File.ReadAllBytes(args[i]);
                string hash;
                using (var sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                bool exe = args[i].EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                json.Append(exe ? ", \"exeUrl\": \"" : ", \"msiUrl\": \"").Append("/files/" + Path.GetFileName(args[i]) + "\"");
                json.Append(exe ? ", \"exeSha256\": \"" : ", \"sha256\": \"").Append(hash + "\"");
                json.Append(exe ? ", \"exeSize\": " : ", \"msiSize\": ").Append(bytes.Length);
            }
            return json.Append("}").ToString();
        }
    }
}
