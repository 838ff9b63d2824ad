// Stand-in for the program's API server (the v1/app_* resources of RestService and the diag
// report of DiagUploader), whose real hosts are placeholders that can't be reached. It keeps an
// in-memory store seeded from data.json: accounts, servers, notices, the current Windows
// version code and the DNS protection policy. Sessions are real: app_init_session hands out a
// session id and a CSRF token (body and cookies), and every other call finds its session by the
// sessionid cookie and checks the form's csrfmiddlewaretoken against it. The same listener
// stands in for the AI repair server under /ai_repair/v1/ (AiChat.cs).
//
//   dotnet run --project stubs/ApiServer -- 8000 [data.json]
//
// listens on http://127.0.0.1:8000/ until stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace ApiServer
{
    public sealed class ApiServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ApiStore _store;

        public ApiServer(int port, string dataFile)
        {
            _store = new ApiStore(JsonNode.Parse(File.ReadAllText(dataFile)).AsObject());
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public string BaseUrl { get; }

        public void Start()
        {
            _listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8000;
            string data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json");
            using (var server = new ApiServer(port, data))
            {
                server.Start();
                Console.WriteLine("API stand-in listening on " + server.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            try
            {
                var req = ctx.Request;
                string resource = req.Url.AbsolutePath.Trim('/');
                Reply reply;
                if (resource.StartsWith("ai_repair/", StringComparison.Ordinal))
                {
                    string json;
                    using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) json = reader.ReadToEnd();
                    var request = json.Trim().Length > 0 ? JsonNode.Parse(json).AsObject() : new JsonObject();
                    reply = _store.HandleAi(resource, req.QueryString, req.Headers["X-AI-Session-Token"], request);
                }
                else
                {
                    var form = req.HasEntityBody ? Form.Read(req.ContentType, req.InputStream) : new Dictionary<string, string>();
                    string sessionId = req.Cookies["sessionid"]?.Value;
                    reply = _store.Handle(resource, req.HttpMethod, sessionId, req.Cookies["csrftoken"]?.Value, form);
                }
                var res = ctx.Response;
                res.StatusCode = reply.Status;
                foreach (var cookie in reply.Cookies)
                    res.AppendHeader("Set-Cookie", cookie.Key + "=" + cookie.Value + "; Path=/");
                byte[] body = Encoding.UTF8.GetBytes(reply.Body.ToJsonString());
                res.ContentType = "application/json";
                res.ContentLength64 = body.Length;
                res.OutputStream.Write(body, 0, body.Length);
                res.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("request failed: " + ex.Message);
                try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
            }
        }
    }

    /// <summary>Reads a multipart/form-data or url-encoded body into field values.</summary>
    internal static class Form
    {
        public static Dictionary<string, string> Read(string contentType, Stream body)
        {
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            string text;
            using (var reader = new StreamReader(body, Encoding.UTF8)) text = reader.ReadToEnd();
            contentType = contentType ?? "";
            int b = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (b < 0)
            {
                foreach (var pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split('=', 2);
                    fields[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "";
                }
                return fields;
            }
            string boundary = "--" + contentType.Substring(b + 9).Trim('"');
            foreach (string part in text.Split(boundary))
            {
                int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (split < 0) continue;
                string head = part.Substring(0, split);
                int n = head.IndexOf("name=", StringComparison.OrdinalIgnoreCase);
                if (n < 0) continue;
                string name = head.Substring(n + 5).Split(';', '\r', '\n')[0].Trim().Trim('"');
                string value = part.Substring(split + 4);
                if (value.EndsWith("\r\n")) value = value.Substring(0, value.Length - 2);
                fields[name] = value;
            }
            return fields;
        }
    }

    internal sealed class Reply
    {
        public int Status = 200;
        public JsonObject Body = new JsonObject();
        public readonly Dictionary<string, string> Cookies = new Dictionary<string, string>();

        public static Reply Result(int result) { return new Reply { Body = new JsonObject { ["result"] = result } }; }
    }
}
