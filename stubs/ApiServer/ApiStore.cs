// Part of the API stand-in (see ApiServer.cs): the in-memory store and the v1/app_* resources.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace ApiServer
{
    internal sealed partial class ApiStore
    {
        private sealed class Session
        {
            public string Id;
            public JsonObject Account;
            public readonly List<DateTime> Reports = new List<DateTime>();
        }

        private readonly object _gate = new object();
        private readonly JsonObject _data;
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        // Open V2Ray connections by acctuniqueid, with the account and server ip they were logged for.
        private readonly Dictionary<string, string> _connections = new Dictionary<string, string>();
        private readonly List<JsonObject> _failedReports = new List<JsonObject>();
        private readonly List<JsonObject> _diagReports = new List<JsonObject>();

        public ApiStore(JsonObject data) { _data = data; }

        private IEnumerable<JsonObject> Accounts => _data["accounts"].AsArray().Select(a => a.AsObject());
        private IEnumerable<JsonObject> Servers => _data["servers"].AsArray().Select(s => s.AsObject());

        /// <summary>
        /// The CSRF check is the double-submit one: the form's token must equal the csrftoken
        /// cookie. A session id the store does not know gets a new signed-out session.
        /// </summary>
        public Reply Handle(string resource, string method, string sessionId, string csrfCookie, Dictionary<string, string> form)
        {
            lock (_gate)
            {
                if (resource == "v1/app_init_session") return InitSession();
                string csrf = Field(form, "csrfmiddlewaretoken");
                if (method != "POST" || csrf.Length == 0 || csrf != csrfCookie)
                    return new Reply { Status = 403, Body = new JsonObject { ["result"] = 403, ["error"] = "csrf" } };
                Session s;
                if (sessionId == null || !_sessions.TryGetValue(sessionId, out s))
                {
                    s = new Session { Id = NewToken() };
                    _sessions[s.Id] = s;
                }
                Reply reply = Route(resource, s, form);
                if (s.Id != sessionId && !reply.Cookies.ContainsKey("sessionid")) reply.Cookies["sessionid"] = s.Id;
                return reply;
            }
        }

        private Reply Route(string resource, Session s, Dictionary<string, string> form)
        {
            switch (resource)
            {
                case "v1/app_session_key": return Login(s, form);
                case "v1/app_windows_version": return WindowsVersion(form);
                case "v1/app_diag_report": return DiagReport(s, form);
            }
            if (s.Account == null) return Reply.Result(400);
            switch (resource)
            {
                case "v1/app_check_login": return LoginReply(s.Account, s.Account["email"].GetValue<string>());
                case "v1/app_get_userinfo": return UserInfo(s.Account);
                case "v1/app_change_password": return ChangePassword(s.Account, form);
                case "v1/app_user_logout": s.Account = null; return Reply.Result(200);
                case "v1/app_new_server_list": return ServerList(Servers);
                case "v1/app_new_check_server": return CheckServer(s.Account, form);
                case "v1/app_stable_server": return ServerList(Usable(Field(form, "protocol")));
                case "v1/app_report_failed_server": return ReportFailed(s.Account, form);
                case "v1/app_start_vpn": return StartVpn(s.Account);
                case "v1/app_disconnect": return Reply.Result(200);
                case "v1/app_add_connection": return AddConnection(s.Account, form);
                case "v1/app_check_connection": return Reply.Result(_connections.ContainsKey(Field(form, "acctuniqueid")) ? 200 : 404);
                case "v1/app_disconnect_v2ray": return Reply.Result(_connections.Remove(Field(form, "acctuniqueid")) ? 200 : 404);
            }
            return new Reply { Status = 404, Body = new JsonObject { ["result"] = 404, ["error"] = "unknown resource" } };
        }

        private static string Field(Dictionary<string, string> form, string name)
        {
            string v;
            return form.TryGetValue(name, out v) ? v ?? "" : "";
        }

        private static string NewToken() { return Guid.NewGuid().ToString("N"); }

        private Reply InitSession()
        {
            var s = new Session { Id = NewToken() };
            _sessions[s.Id] = s;
            string csrf = NewToken();
            var r = new Reply { Body = new JsonObject { ["sessionid"] = s.Id, ["csrftoken"] = csrf } };
            r.Cookies["sessionid"] = s.Id;
            r.Cookies["csrftoken"] = csrf;
            return r;
        }

        private Reply Login(Session s, Dictionary<string, string> form)
        {
            string email = Field(form, "login_email").Trim();
            var account = Accounts.FirstOrDefault(a => string.Equals(a["email"].GetValue<string>(), email, StringComparison.OrdinalIgnoreCase));
            if (account == null) return Reply.Result(404);
            if (account["password"].GetValue<string>() != Field(form, "login_password")) return Reply.Result(300);
            // A login moves the session to a new id, so an id handed out before it can't be reused.
            _sessions.Remove(s.Id);
            s.Id = NewToken();
            s.Account = account;
            _sessions[s.Id] = s;
            var r = LoginReply(account, email);
            r.Cookies["sessionid"] = s.Id;
            return r;
        }

        private Reply LoginReply(JsonObject account, string id)
        {
            var notices = _data["notices"].AsObject();
            return new Reply
            {
                Body = new JsonObject
                {
                    ["result"] = 200,
                    ["id"] = id,
                    ["dns_protect"] = _data["dns_protect"]?.GetValue<string>() ?? "",
                    ["user_notice"] = notices["user"].DeepClone(),
                    ["common_notice"] = notices["common"].DeepClone()
                }
            };
        }

        private Reply WindowsVersion(Dictionary<string, string> form)
        {
            string current = _data["windows_version_code"].GetValue<string>();
            Version client, latest = Version.Parse(current);
            bool older = !Version.TryParse(Field(form, "version_code"), out client) || Normal(client) < Normal(latest);
            return new Reply { Body = new JsonObject { ["result"] = older ? 300 : 200, ["version_code"] = current } };
        }

        // Missing parts count as 0, so 2.5 and 2.5.0.0 are the same version.
        private static Version Normal(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }

        private Reply UserInfo(JsonObject a)
        {
            return new Reply
            {
                Body = new JsonObject
                {
                    ["result"] = 200,
                    ["id"] = a["email"].GetValue<string>(),
                    ["email"] = a["email"].GetValue<string>(),
                    ["username"] = a["username"].GetValue<string>(),
                    ["productName"] = a["product_name"].GetValue<string>(),
                    ["infoValue"] = a["expiry_text"].GetValue<string>(),
                    ["isExpiration"] = a["is_expired"]?.GetValue<bool>() ?? false,
                    ["rec"] = a["referral_code"].GetValue<string>(),
                    ["registRec"] = a["registered_referral"]?.GetValue<string>() ?? ""
                }
            };
        }

        private Reply ChangePassword(JsonObject a, Dictionary<string, string> form)
        {
            string previous = Field(form, "user_privious_password"), next = Field(form, "user_new_password");
            if (previous.Length == 0 || next.Length == 0) return Reply.Result(404);
            if (previous != a["password"].GetValue<string>()) return Reply.Result(600);
            a["password"] = next;
            return Reply.Result(200);
        }

        private static bool IsUsable(JsonObject s)
        {
            return s["is_active"].GetValue<int>() == 1 && s["is_status"].GetValue<int>() == 1;
        }

        private static bool HasProtocol(JsonObject s, string protocol)
        {
            return s["protocol"].GetValue<string>().Split(',').Any(p => string.Equals(p.Trim(), protocol, StringComparison.OrdinalIgnoreCase));
        }

        private IEnumerable<JsonObject> Usable(string protocol)
        {
            return Servers.Where(s => IsUsable(s) && HasProtocol(s, protocol));
        }

        private static bool Names(JsonObject s, string name)
        {
            return name.Length > 0 && (string.Equals(s["name"].GetValue<string>(), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(s["host"].GetValue<string>(), name, StringComparison.OrdinalIgnoreCase));
        }

        private static JsonObject ServerModel(JsonObject s)
        {
            return new JsonObject
            {
                ["id"] = s["id"].GetValue<int>(),
                ["name"] = s["name"].GetValue<string>(),
                ["hostdomain"] = s["host"].GetValue<string>(),
                ["hostip"] = s["ip"].GetValue<string>(),
                ["country"] = s["country"].GetValue<string>(),
                ["protocol"] = s["protocol"].GetValue<string>(),
                ["is_active"] = s["is_active"].GetValue<int>(),
                ["is_status"] = s["is_status"].GetValue<int>(),
                ["config"] = s["config"]?.GetValue<string>() ?? "",
                ["v2_config"] = s["v2_config"]?.GetValue<string>() ?? "",
                ["v2_port"] = s["v2_port"]?.GetValue<int>() ?? 0
            };
        }

        private static Reply ServerList(IEnumerable<JsonObject> servers)
        {
            return new Reply { Body = new JsonObject { ["result"] = 200, ["data"] = new JsonArray(servers.Select(s => (JsonNode)ServerModel(s)).ToArray()) } };
        }

        /// <summary>
        /// The asked server when it is usable for the protocol, else the first usable server of the
        /// protocol other than the one reported as failed; the account's VPN login comes with it.
        /// </summary>
        private Reply CheckServer(JsonObject a, Dictionary<string, string> form)
        {
            string protocol = Field(form, "server_protocol");
            string asked = Field(form, "server_name").Length > 0 ? Field(form, "server_name") : Field(form, "name");
            string failed = Field(form, "failed_server_name");
            var usable = Usable(protocol).ToList();
            var pick = usable.FirstOrDefault(s => Names(s, asked) && !Names(s, failed))
                ?? usable.FirstOrDefault(s => !Names(s, failed));
            if (pick == null) return Reply.Result(404);
            return new Reply
            {
                Body = new JsonObject
                {
                    ["result"] = 200,
                    ["vpn_smart_match_id"] = pick["id"].GetValue<int>(),
                    ["vpn_smart_match_hostname"] = pick["host"].GetValue<string>(),
                    ["vpn_smart_match_ip"] = pick["ip"].GetValue<string>(),
                    ["vpn_smart_match_name"] = pick["name"].GetValue<string>(),
                    ["vpn_smart_match_config"] = pick["config"]?.GetValue<string>() ?? "",
                    ["vpn_smart_match_v2config"] = pick["v2_config"]?.GetValue<string>() ?? "",
                    ["vpn_smart_match_v2port"] = pick["v2_port"]?.GetValue<int>() ?? 0,
                    ["vpn_smart_match_v2dns"] = pick["v2_dns"]?.GetValue<string>() ?? "",
                    ["vpn_smart_match_protocol"] = protocol.ToUpperInvariant(),
                    ["vpn_username"] = a["vpn_username"].GetValue<string>(),
                    ["vpn_password"] = a["vpn_password"].GetValue<string>()
                }
            };
        }

        /// <summary>
        /// Keeps the report and answers with the other usable servers of the protocol.
        /// </summary>
        private Reply ReportFailed(JsonObject a, Dictionary<string, string> form)
        {
            var report = new JsonObject { ["account"] = a["email"].GetValue<string>() };
            foreach (var f in form) report[f.Key] = f.Value;
            _failedReports.Add(report);
            string failed = Field(form, "server_name");
            return ServerList(Usable(Field(form, "protocol")).Where(s => !Names(s, failed)));
        }

        private Reply StartVpn(JsonObject a)
        {
            var first = Usable("IKEV2").FirstOrDefault();
            if (first == null) return Reply.Result(404);
            return new Reply
            {
                Body = new JsonObject
                {
                    ["result"] = 200,
                    ["vpn_hostname"] = first["host"].GetValue<string>(),
                    ["vpn_username"] = a["vpn_username"].GetValue<string>(),
                    ["vpn_password"] = a["vpn_password"].GetValue<string>()
                }
            };
        }

        private Reply AddConnection(JsonObject a, Dictionary<string, string> form)
        {
            string ip = Field(form, "server_ip");
            if (!Servers.Any(s => s["ip"].GetValue<string>() == ip || s["host"].GetValue<string>() == ip)) return Reply.Result(404);
            string id = NewToken();
            _connections[id] = a["email"].GetValue<string>() + " " + ip + " " + Field(form, "request_id");
            return new Reply { Body = new JsonObject { ["result"] = 200, ["acctuniqueid"] = id } };
        }

        /// <summary>
        /// Keeps the report; more than five from one session within a minute are refused with 429.
        /// </summary>
        private Reply DiagReport(Session s, Dictionary<string, string> form)
        {
            DateTime now = DateTime.UtcNow;
            s.Reports.RemoveAll(t => now - t > TimeSpan.FromMinutes(1));
            if (s.Reports.Count >= 5) return new Reply { Status = 429, Body = new JsonObject { ["result"] = 429 } };
            if (Field(form, "diag_code").Length == 0) return new Reply { Status = 400, Body = new JsonObject { ["result"] = 400 } };
            s.Reports.Add(now);
            var report = new JsonObject();
            foreach (var f in form) report[f.Key] = f.Value;
            _diagReports.Add(report);
            return Reply.Result(200);
        }
    }
}
