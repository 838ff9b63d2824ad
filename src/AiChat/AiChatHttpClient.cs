/*
 * Sends JSON requests for the AI repair session endpoints to a list of base origins, trying them
 * one after another until one answers with a JSON object. Each public method builds a path, an
 * optional body, a per-attempt timeout and a failover flag, then hands them to
 * SendWithFailoverAsync, which uses one shared HttpClient built lazily by GetClient. The index of
 * the origin that last returned JSON is stored, so the next call from any thread starts there.
 * Gateway errors, non-JSON bodies, transport exceptions and, unless disabled, per-attempt timeouts
 * move on to the next origin.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ikev2VPN.AiChat
{
    /// <summary>
    /// Multi-origin HTTPS client for the AI repair edge. Tries the configured
    /// origins in order. Remembers the last-good origin so the next request
    /// starts there.
    /// </summary>
    public sealed class AiChatHttpClient
    {
        private readonly IAiChatHost _host;
        private readonly string[] _origins;
        /// <summary>
        /// Index into _origins of the origin that last produced a parsed JSON reply. It starts at
        /// 0, the first configured origin, and is read with Volatile.Read and written with
        /// Interlocked.Exchange so concurrent requests always see a whole value.
        /// </summary>
        private int _preferredOriginIndex;       // Interlocked
        /// <summary>
        /// Created on first use by GetClient under _sync and reused by every later request.
        /// </summary>
        private HttpClient _http;
        private readonly object _sync = new object();

        public AiChatHttpClient(IAiChatHost host)
        {
            _host = host ?? throw new ArgumentNullException("host");
            // A null origin list becomes empty, which makes every request throw
            // InvalidOperationException instead of failing here. Null entries become empty
            // strings, which are skipped later. Each entry is trimmed and loses trailing slashes
            // so appending a sub-path that starts with '/' gives exactly one slash; for example, "
            // x/ " becomes "x".
            var raw = host.ApiBaseOrigins ?? new string[0];
            var list = new string[raw.Length];
            for (int i = 0; i < raw.Length; i++)
            {
                list[i] = (raw[i] ?? "").Trim().TrimEnd('/');
            }
            _origins = list;
        }

        private HttpClient GetClient()
        {
            lock (_sync)
            {
                if (_http != null) return _http;
                // Adds TLS 1.2 to the process-wide allowed protocols without removing others; any
                // failure is ignored.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                var handler = new HttpClientHandler
                {
                    UseProxy = false,       // skip system proxy discovery
                    Proxy = null,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                };
                // The client-wide 200-second timeout is above the largest per-attempt timeout (170
                // s for steps), so the linked token in SendWithFailoverAsync is what normally ends
                // an attempt.
                _http = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(200)
                };
                var ua = _host.UserAgent;
                if (!string.IsNullOrWhiteSpace(ua))
                    _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", ua.Trim());
                return _http;
            }
        }

        private async Task<JObject> SendWithFailoverAsync(
            HttpMethod method, string subPath, JObject jsonBody,
            int perAttemptTimeoutSec, CancellationToken ct,
            bool failoverOnTimeout = true, string sessionTokenHeader = null)
        {
            if (_origins.Length == 0)
                throw new InvalidOperationException("No API origins configured.");

            var client = GetClient();
            // Snapshot of the preferred index, so a concurrent success does not change this loop's
            // order. With three origins and startIdx 2, attempts go to 2, 0, 1.
            var startIdx = Volatile.Read(ref _preferredOriginIndex);
            Exception lastEx = null;

            for (var attempt = 0; attempt < _origins.Length; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                var idx = (startIdx + attempt) % _origins.Length;
                var origin = _origins[idx];
                // Empty entries are skipped without setting lastEx, so a list of only empty
                // entries ends with the generic unreachable exception.
                if (string.IsNullOrEmpty(origin)) continue;

                var url = origin + subPath;
                try
                {
                    using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // The per-attempt timeout has a floor of 5 seconds, so values of 0 or 3
                        // still give 5. Linking to ct lets the catch below tell caller
                        // cancellation apart from this timeout.
                        linkedCts.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, perAttemptTimeoutSec)));
                        using (var req = new HttpRequestMessage(method, url))
                        {
                            if (!string.IsNullOrEmpty(sessionTokenHeader))
                                req.Headers.TryAddWithoutValidation("X-AI-Session-Token", sessionTokenHeader);
                            if (jsonBody != null)
                            {
                                var jsonStr = jsonBody.ToString(Formatting.None);
                                req.Content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
                            }
                            using (var resp = await client.SendAsync(req, linkedCts.Token).ConfigureAwait(false))
                            {
                                // The body is read before the status is checked. Any non-gateway
                                // status with a JSON body, including 4xx and other 5xx codes, is
                                // returned to the caller and not retried.
                                var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                                var httpCode = (int)resp.StatusCode;
                                // 502/504: gateway error, try next origin
                                if (httpCode == 502 || httpCode == 504)
                                {
                                    lastEx = new HttpRequestException("Gateway HTTP " + httpCode);
                                    // The continue inside the using blocks disposes the response,
                                    // the request and the linked source before the next attempt.
                                    continue;
                                }
                                JObject parsed = null;
                                try
                                {
                                    // Only bodies starting with '{' are parsed. A parse error
                                    // leaves parsed null, so the body counts as non-JSON.
                                    if (!string.IsNullOrWhiteSpace(raw) && raw.TrimStart().StartsWith("{"))
                                        parsed = JObject.Parse(raw);
                                }
                                catch { }
                                if (parsed != null)
                                {
                                    // Any origin that returns JSON becomes the preferred one, even
                                    // when that JSON describes an error.
                                    Interlocked.Exchange(ref _preferredOriginIndex, idx);
                                    // The transport status is added as http_status unless the
                                    // server's JSON already has that key, so every returned object
                                    // carries a status.
                                    if (parsed["http_status"] == null)
                                        parsed["http_status"] = httpCode;
                                    return parsed;
                                }
                                // Non-JSON body — try next origin
                                lastEx = new InvalidOperationException("Non-JSON HTTP " + httpCode);
                                continue;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Caller cancellation propagates at once; only the per-attempt timeout is
                    // turned into a TimeoutException.
                    if (ct.IsCancellationRequested) throw;
                    lastEx = new TimeoutException("Request timed out on origin #" + idx);
                    // Say and step calls pass failoverOnTimeout false, so a timeout ends the loop
                    // and the TimeoutException is thrown without trying the remaining origins.
                    if (!failoverOnTimeout) break;
                    continue;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    continue;
                }
            }

            // Logs only the path without its query string, plus the exception type name. A failing
            // logger is ignored so the real error is still thrown.
            try { _host.LogInfo("ai-chat origins failed for " + (subPath ?? "").Split('?')[0] + ": " + (lastEx != null ? lastEx.GetType().Name : "unknown")); } catch { }
            throw lastEx ?? new HttpRequestException("AI server unreachable");
        }

        public Task<JObject> GetTermsAsync(string accountId, CancellationToken ct)
        {
            // A null language code falls back to "zh"; the account id is trimmed and escaped.
            var path = "/ai_repair/v1/terms?lang=" + Uri.EscapeDataString(_host.LangCode ?? "zh") +
                       "&vuser=" + Uri.EscapeDataString((accountId ?? "").Trim());
            return SendWithFailoverAsync(HttpMethod.Get, path, null, 10, ct);
        }

        public Task<JObject> StartSessionAsync(JObject body, CancellationToken ct)
        {
            return SendWithFailoverAsync(HttpMethod.Post, "/ai_repair/v1/session/start", body, 20, ct);
        }

        public Task<JObject> SendSayAsync(JObject body, CancellationToken ct)
        {
            return SendWithFailoverAsync(HttpMethod.Post, "/ai_repair/v1/session/say", body, 120, ct, failoverOnTimeout: false);
        }

        public Task<JObject> SendStepAsync(JObject body, CancellationToken ct)
        {
            return SendWithFailoverAsync(HttpMethod.Post, "/ai_repair/v1/session/step", body, 170, ct, failoverOnTimeout: false);
        }

        public Task<JObject> PollAsync(string sessionCode, string sessionToken, long stepId, int afterSeq, CancellationToken ct)
        {
            var path = "/ai_repair/v1/session/poll?session_code=" + Uri.EscapeDataString(sessionCode ?? "") +
                       "&step_id=" + stepId + "&after_seq=" + afterSeq +
                       "&lang=" + Uri.EscapeDataString(_host.LangCode ?? "zh");
            // The session token goes in the X-AI-Session-Token header instead of the query. A null
            // token becomes empty, and an empty value adds no header.
            return SendWithFailoverAsync(HttpMethod.Get, path, null, 10, ct, failoverOnTimeout: true, sessionTokenHeader: sessionToken ?? "");
        }

        public Task<JObject> StopSessionAsync(string sessionCode, string sessionToken, string reason)
        {
            var body = new JObject
            {
                ["session_code"] = sessionCode ?? "",
                ["session_token"] = sessionToken ?? "",
                ["reason"] = reason ?? "user_stop",
            };
            // Stop, feedback, withdraw and resume pass CancellationToken.None, so the caller
            // cannot cancel them. They end only on a JSON reply, after every origin fails, or
            // through per-attempt timeouts.
            return SendWithFailoverAsync(HttpMethod.Post, "/ai_repair/v1/session/stop", body, 8, CancellationToken.None);
        }

        public Task<JObject> SendFeedbackAsync(string sessionCode, string sessionToken, string resultValue, string comment)
        {
            var body = new JObject
            {
                ["session_code"] = sessionCode ?? "",
                ["session_token"] = sessionToken ?? "",
                ["result"] = resultValue ?? "solved",
                ["comment"] = comment ?? "",
            };
            return SendWithFailoverAsync(HttpMethod.Post, "/ai_repair/v1/session/feedback", body, 10, CancellationToken.None);
        }

        public Task<JObject> WithdrawConsentAsync(string sessionCode, string sessionToken)
        {
            var body = new JObject
            {
                ["session_code"] = sessionCode ?? "",
                ["session_token"] = sessionToken ?? "",
            };
            return SendWithFailoverAsync(HttpMethod.Post, "/ai_repair/v1/consent/withdraw", body, 10, CancellationToken.None);
        }

        public Task<JObject> ResumeSessionAsync(string sessionCode, string sessionToken)
        {
            var path = "/ai_repair/v1/session/resume?session_code=" + Uri.EscapeDataString(sessionCode ?? "");
            return SendWithFailoverAsync(HttpMethod.Get, path, null, 8, CancellationToken.None, failoverOnTimeout: true, sessionTokenHeader: sessionToken ?? "");
        }
    }
}
