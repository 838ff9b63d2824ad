/*
 * Sends a diagnostic report to the app's server as a multipart POST to /v1/app_diag_report, trying
 * each base URL from Hosts in turn. Upload builds the body once and runs TryOnce per host within a
 * per-try limit and an overall time limit. When the system proxy was in the way and no HTTP reply
 * came back, it retries that host once without the proxy. Each try is logged and kept in
 * Result.Tries. The loop ends at the first success, on cancellation, near the time limit, or when
 * the server answers 400 or 429.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using Ikev2VPN.Rest;
using Ikev2VPN.Properties;

namespace Ikev2VPN.Common
{
    public static class DiagUploader
    {
        /// <summary>
        /// PerAttemptMs caps one request, TotalMs caps the whole upload across hosts and direct
        /// retries, and MaxReplyChars bounds how much of a reply is read.
        /// </summary>
        const int PerAttemptMs = 60000;
        const int TotalMs      = 180000;
        const int MaxReplyChars = 65536;

        // 보낼 주소 목록 — 1순위는 지금 쓰는 주소, 그 뒤는 RestService.BaseUrls(테스트에서는 제외).
        public static List<string> Hosts()
        {
            // URLs are trimmed, lose a trailing slash, must start with "http", and are
            // de-duplicated ignoring case, so the current URL is not tried twice when it also
            // appears in the list.
            var list = new List<string>();
            Action<string> add = u =>
            {
                if (string.IsNullOrEmpty(u)) return;
                u = u.Trim().TrimEnd('/');
                if (!u.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
                if (!list.Exists(x => string.Equals(x, u, StringComparison.OrdinalIgnoreCase)))
                    list.Add(u);
            };
            add(Global.USED_BASE_URL);
            if (!Global.IS_TEST)
                foreach (var u in RestService.BaseUrls) add(u);
            return list;
        }

        public sealed class Result
        {
            public bool   Ok;
            public int    Attempts;        // 실제로 호출을 건 주소 수
            public int    ServerResult;
            public string Host      = "";  // 올라간 주소
            public string LastError = "";
            public readonly List<string> Tries = new List<string>();
        }

        /// <summary>
        /// Returns a Result instead of throwing. Before each try, progress gets the 1-based try
        /// number and the host count, and any exception it throws is ignored.
        /// </summary>
        public static Result Upload(string username, string diagCode, string report, string dnsState,
                                    Action<int, int> progress, CancellationToken cancel)
        {
            var res = new Result();
            var hosts = Hosts();
            var clock = Stopwatch.StartNew();

            var fields = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("csrfmiddlewaretoken", Safe(() => Settings.Default.csrftoken)),
                new KeyValuePair<string, string>("username",            username ?? ""),
                new KeyValuePair<string, string>("diag_code",           diagCode ?? ""),
                new KeyValuePair<string, string>("platform",            "Windows"),
                new KeyValuePair<string, string>("app_version",         Global.APP_VERSION),
                new KeyValuePair<string, string>("build",               Global.BUILD_NUMBER),
                new KeyValuePair<string, string>("dns_protect_state",   dnsState ?? ""),
                new KeyValuePair<string, string>("report",              report ?? ""),
            };
            // The boundary uses a fresh GUID, and the same body bytes are reused for every host
            // and retry.
            string boundary = "----TitanDiag" + Guid.NewGuid().ToString("N");
            byte[] body = Multipart(boundary, fields);

            for (int i = 0; i < hosts.Count; i++)
            {
                if (cancel.IsCancellationRequested) { res.LastError = "cancelled"; res.Tries.Add("cancelled before try " + (i + 1)); break; }
                // Tries stop once fewer than 5 seconds remain; otherwise a try gets at most 60
                // seconds. Example: after 150 seconds, 30000 ms remain and the budget is 30000.
                long remaining = TotalMs - clock.ElapsedMilliseconds;
                if (remaining < 5000) { res.LastError = "time limit"; res.Tries.Add("stopped: 3-minute limit before try " + (i + 1)); break; }
                int budget = (int)Math.Min(PerAttemptMs, remaining);
                try { if (progress != null) progress(i + 1, hosts.Count); } catch { }

                res.Attempts = i + 1;
                long t0 = clock.ElapsedMilliseconds;
                int http, result; string err;
                bool ok = TryOnce(hosts[i], boundary, body, budget, cancel, out http, out result, out err, false);
                // An http value of 0 means no HTTP status came back (connection failure, timeout
                // or abort). Only then, and only when the system proxy would handle this host with
                // more than 5 seconds left, is a direct retry made. If that retry also fails, both
                // errors are kept.
                if (!ok && http == 0 && !cancel.IsCancellationRequested && SystemProxyUsedFor(hosts[i]))
                {
                    long rem2 = TotalMs - clock.ElapsedMilliseconds;
                    if (rem2 > 5000)
                    {
                        string proxErr = err;
                        ok = TryOnce(hosts[i], boundary, body, (int)Math.Min(PerAttemptMs, rem2),
                                     cancel, out http, out result, out err, true);
                        if (!ok) err = proxErr + " | direct: " + err; else err = "";
                        ConnectionMonitor.Log("diag upload " + diagCode + " try " + (i + 1)
                            + " direct(no proxy) " + (ok ? "ok" : err));
                    }
                }
                string tryLine = string.Format("diag upload {0} try {1}/{2} {3}/v1/app_diag_report http={4} result={5} {6}ms {7} bytes={8}",
                    diagCode, i + 1, hosts.Count, hosts[i], http, result,
                    clock.ElapsedMilliseconds - t0, ok ? "ok" : err, body.Length);
                ConnectionMonitor.Log(tryLine);
                res.Tries.Add(DateTime.Now.ToString("MM-dd HH:mm:ss") + " " + tryLine);
                // ServerResult and LastError reflect the latest try only.
                res.ServerResult = result;

                if (ok)
                {
                    res.Ok = true;
                    res.Host = hosts[i];
                    return res;
                }
                res.LastError = err;
                // A 400 or 429, whether as the HTTP status or as the reply's result field, ends
                // the loop so that no further host is tried; other failures move on to the next
                // host.
                if (http == 400 || http == 429 || result == 400 || result == 429)
                    break;
            }
            return res;
        }

        /// <summary>
        /// True when the system proxy would route this URL elsewhere, since GetProxy returns the
        /// URL itself for a direct connection. Any exception counts as no proxy.
        /// </summary>
        static bool SystemProxyUsedFor(string baseUrl)
        {
            try
            {
                var u = new Uri(baseUrl + "/v1/app_diag_report");
                var p = WebRequest.GetSystemWebProxy();
                return p != null && !p.IsBypassed(u) && p.GetProxy(u) != u;
            }
            catch { return false; }
        }

        /// <summary>
        /// Makes one POST and reports success only for HTTP 200 with a "result" of 200 in the
        /// reply. A cancellation registration and a one-shot watchdog timer can both abort the
        /// request; abortedByTimeout tells the two apart, so a watchdog abort is reported as a
        /// timeout.
        /// </summary>
        static bool TryOnce(string baseUrl, string boundary, byte[] body, int timeoutMs,
                            CancellationToken cancel, out int http, out int result, out string err, bool direct)
        {
            http = 0; result = 0; err = "";
            HttpWebRequest req = null;
            try
            {
                var uri = new Uri(baseUrl + "/v1/app_diag_report");
                req = (HttpWebRequest)WebRequest.Create(uri);
                req.Method = "POST";
                // Turning KeepAlive off and using a unique connection group keep each try on its
                // own new connection rather than a pooled one.
                req.KeepAlive = false;
                req.ConnectionGroupName = "titan-diag-" + Guid.NewGuid().ToString("N");
                // A null Proxy sends the request directly; Upload uses this for its retry.
                if (direct) req.Proxy = null;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.AllowWriteStreamBuffering = true;
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                req.ContentLength = body.Length;
                req.UserAgent = "IxsaTix/" + Global.APP_VERSION + " (Build " + Global.BUILD_NUMBER + ") diag";
                // With Expect: 100-continue off, the body is sent with the headers instead of
                // waiting for a server go-ahead.
                try { req.ServicePoint.Expect100Continue = false; } catch { }

                // The stored csrf token and session id are sent as cookies, and AddCookie leaves
                // out empty values.
                var jar = new CookieContainer();
                AddCookie(jar, uri, "csrftoken", Safe(() => Settings.Default.csrftoken));
                AddCookie(jar, uri, "sessionid", Safe(() => Settings.Default.sessionid));
                req.CookieContainer = jar;

                var creq = req;
                bool abortedByTimeout = false;
                using (var reg = cancel.Register(() => { try { creq.Abort(); } catch { } }))
                using (var watchdog = new Timer(_ => { abortedByTimeout = true; try { creq.Abort(); } catch { } }, null, timeoutMs, Timeout.Infinite))
                {
                    try
                    {
                        using (var s = req.GetRequestStream())
                            s.Write(body, 0, body.Length);

                        using (var resp = (HttpWebResponse)req.GetResponse())
                        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        {
                            http = (int)resp.StatusCode;
                            var sb = new StringBuilder();
                            char[] buf = new char[4096]; int n;
                            // Reading stops once at least MaxReplyChars are buffered, so up to one
                            // extra 4096-char chunk may be kept.
                            while (sb.Length < MaxReplyChars && (n = sr.Read(buf, 0, buf.Length)) > 0)
                                sb.Append(buf, 0, n);
                            string txt = sb.ToString();
                            // The result code is found by regex rather than a JSON parser, and a
                            // missing field leaves result at 0. Example: HTTP 200 with {"result":
                            // 429} fails as "unexpected reply", and Upload then stops.
                            var m = Regex.Match(txt, @"""result""\s*:\s*(\d+)");
                            if (m.Success) int.TryParse(m.Groups[1].Value, out result);
                            if (http == 200 && result == 200) return true;
                            err = "unexpected reply " + Cut(txt, 60);
                            return false;
                        }
                    }
                    catch (WebException) when (abortedByTimeout && !cancel.IsCancellationRequested)
                    {
                        err = "Timeout attempt limit " + timeoutMs + "ms";
                        return false;
                    }
                    catch (IOException) when (abortedByTimeout && !cancel.IsCancellationRequested)
                    {
                        err = "Timeout attempt limit " + timeoutMs + "ms (reading reply)";
                        return false;
                    }
                }
            }
            catch (WebException ex)
            {
                // On an HTTP error status the response travels inside the exception. Its code is
                // kept so that Upload can react to 400 or 429, and the response is then closed.
                var wr = ex.Response as HttpWebResponse;
                if (wr != null) { try { http = (int)wr.StatusCode; wr.Close(); } catch { } }
                err = (cancel.IsCancellationRequested ? "cancelled " : "") + ex.Status + " " + Cut(ex.Message, 100);
                return false;
            }
            catch (Exception ex)
            {
                err = ex.GetType().Name + " " + Cut(ex.Message, 100);
                return false;
            }
        }

        // 필드만 보낸다 — 멀티파트 바이트를 직접 만든다.
        static byte[] Multipart(string boundary, IList<KeyValuePair<string, string>> fields)
        {
            // Each field becomes one part: a boundary line, Content-Disposition with the field
            // name, a blank line, the UTF-8 value without BOM, then CRLF. The closing boundary
            // ends with "--", and values are not escaped or encoded further.
            var utf8 = new UTF8Encoding(false);
            using (var ms = new MemoryStream())
            {
                foreach (var f in fields)
                {
                    byte[] head = utf8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\""
                                                + f.Key + "\"\r\n\r\n");
                    byte[] val = utf8.GetBytes(f.Value ?? "");
                    byte[] crlf = utf8.GetBytes("\r\n");
                    ms.Write(head, 0, head.Length);
                    ms.Write(val, 0, val.Length);
                    ms.Write(crlf, 0, crlf.Length);
                }
                byte[] tail = utf8.GetBytes("--" + boundary + "--\r\n");
                ms.Write(tail, 0, tail.Length);
                return ms.ToArray();
            }
        }

        static void AddCookie(CookieContainer jar, Uri uri, string name, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            try { jar.Add(uri, new Cookie(name, value)); } catch { }
        }
        /// <summary>
        /// Turns a null or throwing getter into an empty string, so a failed settings read does not
        /// stop the upload.
        /// </summary>
        static string Safe(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
        /// <summary>
        /// Flattens line breaks to spaces, trims, and keeps at most n characters for log and error
        /// lines.
        /// </summary>
        static string Cut(string s, int n)
        {
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= n ? s : s.Substring(0, n);
        }
    }
}
