/*
 * Sends the AI Repair calls to a fixed list of auth origins and returns each server reply as a
 * JObject. Each public method builds its path, plus a query string for GET or a JSON body for
 * POST, and passes it to SendWithFailoverAsync. That method tries the origins in a ring, starting
 * from the one that last returned JSON. It moves on after 502/504, a non-JSON body, an exception
 * or a per-attempt timeout. A single lazily created HttpClient and the preferred origin index are
 * shared by every call. When no origin yields JSON, the failure is logged and the last exception
 * is thrown.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ikev2VPN.Common
{
    /// IxsaTix AI Repair — Auth 서버(/ai_repair/v1) HTTP 클라이언트.
    internal static class AiRepairClient
    {
        /// AI Repair 요청을 보낼 Auth 서버 origin 목록(페일오버 순서).
        private static readonly string[] BaseOrigins = new[]
        {
            "https://auth1.example",
            "https://auth2.example",
            "https://auth3.example",
            "https://auth4.example",
            "https://auth5.example",
            "https://auth6.example",
            "https://auth7.example",
        };

        // 마지막으로 JSON 응답을 돌려준 origin 의 인덱스. 다음 요청은 이 origin 부터 시도한다.
        private static int _preferredOriginIndex = 0;

        /// <summary>
        /// Guards the lazy creation below so that callers arriving at the same time all receive the
        /// same HttpClient instance.
        /// </summary>
        private static readonly object _sync = new object();
        private static HttpClient _http;
        private static HttpClient GetClient()
        {
            lock (_sync)
            {
                if (_http != null) return _http;
                // Adds TLS 1.2 to the process-wide protocol flags without removing the ones
                // already set. Any exception from this setting is ignored.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                var handler = new HttpClientHandler
                {
                    UseProxy = false,   // 시스템 프록시를 사용하지 않는다
                    Proxy = null,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                };
                // The 200-second client timeout is longer than the largest per-attempt timeout
                // used here (170 seconds for step). The per-attempt cancel therefore normally
                // fires first.
                _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(200) };
                // The header value is built from Global.APP_VERSION and Global.BUILD_NUMBER.
                // TryAddWithoutValidation skips format checking of the value.
                _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent",
                    "IxsaTix-Win/" + Global.APP_VERSION + "." + Global.BUILD_NUMBER);
                return _http;
            }
        }

        /// <summary>
        /// Supplies the lang query parameter for GetTermsAsync and PollAsync.
        /// </summary>
        public static string CurrentLangCode() { return AiGlobals.LangCode(); }


        /// BaseOrigins 순회 POST/GET. 502/504 게이트웨이 응답이나 비-JSON 응답은 다음 origin 으로 자동 fallback.
        /// JSON 응답은 HTTP 코드와 관계없이 그대로 반환한다.
        ///
        /// failoverOnTimeout=true: 시도별 timeout 이 나면 다음 origin 으로 재시도한다.
        /// failoverOnTimeout=false(step POST 전용): timeout 에서는 다른 origin 으로 같은 요청을 다시 보내지 않는다.
        ///
        /// 호출자의 ct 가 취소되면 OperationCanceledException 을 그대로 던지고,
        /// 시도별 timeout 만 발동한 경우는 TimeoutException 으로 기록한다.
        private static async Task<JObject> SendWithFailoverAsync(HttpMethod method, string subPath,
                                                                  JObject jsonBody,
                                                                  int perAttemptTimeoutSec,
                                                                  CancellationToken ct,
                                                                  bool failoverOnTimeout = true)
        {
            var client = GetClient();
            // 첫 시도 origin 은 직전에 응답한 origin 을 우선한다.
            // 실패하면 남은 origin 으로 자동 이어간다.
            int startIdx = Volatile.Read(ref _preferredOriginIndex);
            // Holds the most recent failure so it can be thrown after the loop, and its type name
            // goes into the log.
            Exception lastEx = null;
            for (int attempt = 0; attempt < BaseOrigins.Length; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                // Each origin is tried at most once per call. For example, with startIdx 5 and
                // seven origins, the order is 5, 6, 0, 1, 2, 3, 4.
                int idx = (startIdx + attempt) % BaseOrigins.Length;
                string url = BaseOrigins[idx] + subPath;
                try
                {
                    using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // The timeout has a floor of 5 seconds, so 8 stays 8 and a value of 3
                        // would become 5. Because the source is linked to ct, a caller cancel also
                        // aborts the attempt.
                        linkedCts.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, perAttemptTimeoutSec)));
                        using (var req = new HttpRequestMessage(method, url))
                        {
                            if (jsonBody != null)
                            {
                                string bodyStr = jsonBody.ToString(Formatting.None);
                                req.Content = new StringContent(bodyStr, Encoding.UTF8, "application/json");
                            }
                            using (var resp = await client.SendAsync(req, linkedCts.Token).ConfigureAwait(false))
                            {
                                // The body is read for every status code, because a JSON error
                                // body is still returned to the caller as a result.
                                string txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                                int httpCode = (int)resp.StatusCode;
                                // 502/504 게이트웨이 → 다음 origin 으로
                                if (httpCode == 502 || httpCode == 504)
                                {
                                    lastEx = new HttpRequestException("Gateway HTTP " + httpCode);
                                    continue;
                                }
                                JObject parsed = null;
                                try
                                {
                                    // Only text that starts with '{' after leading whitespace is
                                    // parsed. Arrays, HTML and empty bodies leave parsed null, and
                                    // so does a parse exception.
                                    if (!string.IsNullOrWhiteSpace(txt) && txt.TrimStart().StartsWith("{"))
                                        parsed = JObject.Parse(txt);
                                }
                                catch { /* non-JSON */ }
                                if (parsed == null)
                                {
                                    lastEx = new InvalidOperationException("Non-JSON HTTP " + httpCode);
                                    continue;
                                }
                                // Only a JSON reply updates the preferred origin. With concurrent
                                // calls, the last one to finish sets it.
                                Interlocked.Exchange(ref _preferredOriginIndex, idx);
                                // 호출자/실패검증에서 HTTP 코드를 항상 신뢰성 있게 확인하기 위해
                                // 서버 body 에 http_status 가 없으면 래퍼에서 세팅한다(없을 때만).
                                if (parsed["http_status"] == null) parsed["http_status"] = httpCode;
                                return parsed;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // If the caller's token is cancelled, the exception propagates. Otherwise the
                    // cancel came from the per-attempt CancelAfter and is recorded as a timeout.
                    if (ct.IsCancellationRequested) throw;   // 호출자 취소는 상위로
                    lastEx = new TimeoutException("Request timed out on " + BaseOrigins[idx]);
                    // With failover disabled, no further origin is tried after a timeout. Origins
                    // tried earlier that answered 502/504 or non-JSON may already have received
                    // the same request.
                    if (!failoverOnTimeout) break;   // step POST 는 다음 origin 재전송 금지
                }
                catch (Exception ex)
                {
                    // Connection errors and other send failures are recorded, and the loop
                    // continues with the next origin.
                    lastEx = ex;
                }
            }
            try
            {
                // Drops everything after '?' so that session codes and tokens carried in the query
                // string never reach the log.
                string safePath = subPath.Split(new[] { '?' })[0];
                ConnectionMonitor.Log("ai-repair all origins failed for " + safePath + ": "
                    + (lastEx != null ? lastEx.GetType().Name : "unknown"));
            }
            catch { }
            // The fallback exception applies only when no attempt recorded a failure.
            throw lastEx ?? new HttpRequestException("AI Repair server unreachable");
        }

        /// <summary>
        /// The vuser value is trimmed, and null is sent as an empty string. The timeout is 10
        /// seconds per attempt, with failover on timeout.
        /// </summary>
        public static Task<JObject> GetTermsAsync(string vuser, CancellationToken ct)
        {
            // 앱에 현재 선택된 언어를 그대로 보낸다.
            string path = "/ai_repair/v1/terms?lang=" + Uri.EscapeDataString(AiRepairClient.CurrentLangCode())
                        + "&vuser=" + Uri.EscapeDataString((vuser ?? "").Trim());
            return SendWithFailoverAsync(HttpMethod.Get, path, null, 10, ct);
        }

        public static Task<JObject> StartSessionAsync(JObject body, CancellationToken ct)
        {
            // The body is sent exactly as the caller built it. The timeout is 20 seconds per
            // attempt, and the call fails over on timeout.
            return SendWithFailoverAsync(HttpMethod.Post, "/ai_repair/v1/session/start", body, 20, ct);
        }

        /// step 전용 POST — 시도별 timeout 170초, timeout 에서는 다른 origin 으로 failover 하지 않는다
        /// (SendWithFailoverAsync 참고).
        public static Task<JObject> SendStepAsync(JObject body, CancellationToken ct)
        {
            return SendWithFailoverAsync(HttpMethod.Post, "/ai_repair/v1/session/step", body, 170, ct, false);
        }

        public static Task<JObject> PollAsync(string sessionCode, string sessionToken, long stepId, CancellationToken ct)
        {
            // Null session values are sent as empty strings. stepId is appended as its decimal
            // text. The timeout is 10 seconds per attempt.
            string path = "/ai_repair/v1/session/poll?session_code=" + Uri.EscapeDataString(sessionCode ?? "")
                        + "&session_token=" + Uri.EscapeDataString(sessionToken ?? "")
                        + "&step_id=" + stepId.ToString()
                        + "&lang=" + Uri.EscapeDataString(AiRepairClient.CurrentLangCode());
            return SendWithFailoverAsync(HttpMethod.Get, path, null, 10, ct);
        }

        public static Task<JObject> StopSessionAsync(string sessionCode, string sessionToken, string reason)
        {
            // Passes CancellationToken.None, so the caller cannot cancel the stop. It can take up
            // to 8 seconds per origin, across every origin. The reason defaults to "user_stop".
            var body = new JObject
            {
                ["session_code"] = sessionCode ?? "",
                ["session_token"] = sessionToken ?? "",
                ["reason"] = reason ?? "user_stop",
            };
            return SendWithFailoverAsync(HttpMethod.Post, "/ai_repair/v1/session/stop", body, 8,
                CancellationToken.None);
        }

        public static Task<JObject> SendFeedbackAsync(string sessionCode, string sessionToken, string resultValue, string comment)
        {
            // Null result defaults to "solved" and null comment to an empty string. Like stop,
            // this call uses CancellationToken.None with a 10-second per-attempt timeout.
            var body = new JObject
            {
                ["session_code"] = sessionCode ?? "",
                ["session_token"] = sessionToken ?? "",
                ["result"] = resultValue ?? "solved",
                ["comment"] = comment ?? "",
            };
            return SendWithFailoverAsync(HttpMethod.Post, "/ai_repair/v1/session/feedback", body, 10,
                CancellationToken.None);
        }

        public static Task<JObject> WithdrawConsentAsync(string sessionCode, string sessionToken)
        {
            // Sends only the session code and token, with nulls as empty strings. It is not
            // cancellable by the caller.
            var body = new JObject { ["session_code"] = sessionCode ?? "", ["session_token"] = sessionToken ?? "" };
            return SendWithFailoverAsync(HttpMethod.Post, "/ai_repair/v1/consent/withdraw", body, 10,
                CancellationToken.None);
        }

        /// 재시작/재부팅/앱 재시작 후 서버 세션 복원.
        public static Task<JObject> ResumeSessionAsync(string sessionCode, string sessionToken)
        {
            // Credentials go in the query string. Each attempt has 8 seconds, and the call uses
            // CancellationToken.None, so it runs until an origin answers with JSON or all of them
            // fail.
            string path = "/ai_repair/v1/session/resume?session_code=" + Uri.EscapeDataString(sessionCode ?? "")
                        + "&session_token=" + Uri.EscapeDataString(sessionToken ?? "");
            return SendWithFailoverAsync(HttpMethod.Get, path, null, 8, CancellationToken.None);
        }
    }
}
