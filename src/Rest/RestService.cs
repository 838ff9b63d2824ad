/*
 * Wraps the client's calls to the backend API. A singleton picks a base address from
 * Global.serverIndex and builds one shared RestClient. Each public method stamps the stored csrf
 * token into a request object, turns that object's public fields into a multipart POST form
 * carrying the stored cookies, and runs it through Run for failure logging. It then returns the
 * deserialized body. GetSession, Login and CheckLogin also write the session and csrf values they
 * get back into the application settings, which every later form call reads. DiagReportRequest is
 * the payload type for the diagnostic upload.
 */
using Ikev2VPN.Rest.request;
using Ikev2VPN.Rest.response;
using RestSharp;
using System;
using Ikev2VPN.Common;
using RestSharp.Deserializers;

namespace Ikev2VPN.Rest
{
    public sealed class RestService
    {
        #region Base URLs

        /// <summary>
        /// Lists the same five addresses as BASE_URL1 to BASE_URL5, in the order the constructor
        /// maps serverIndex 0 to 4.
        /// </summary>
        public static readonly string[] BaseUrls = new string[]
        {
            "https://api1.vpn-service.example",
            "https://api2.vpn-service.example",
            "https://api3.vpn-service.example",
            "https://api4.vpn-service.example",
            "https://api5.vpn-service.example",
        };

        private const string BASE_URL1 = "https://api1.vpn-service.example";
        private const string BASE_URL2 = "https://api2.vpn-service.example";
        private const string BASE_URL3 = "https://api3.vpn-service.example";
        private const string BASE_URL4 = "https://api4.vpn-service.example";
        private const string BASE_URL5 = "https://api5.vpn-service.example";



        #endregion

        #region Private fields
        /// <summary>
        /// Static, so every instance and Run share it. Each constructor call replaces it, so the
        /// most recently constructed RestService decides where all requests go.
        /// </summary>
        private static RestClient client;

        /// <summary>
        /// Lazy builds one RestService on the first Instance access, thread-safely in its default
        /// mode, and that construction runs the base-address selection below.
        /// </summary>
        private static readonly Lazy<RestService> lazy =
           new Lazy<RestService>(() => new RestService());

        public static RestService Instance { get { return lazy.Value; } }

        #endregion

        /// <summary>
        /// Static, so the registry override is consulted only by the first construction that sees
        /// serverIndex 0. Later constructions with index 0 fall back to BASE_URL1.
        /// </summary>
        private static bool IsFirstCall = true;

        #region Public Constructor
        /// <summary>
        /// Maps Global.serverIndex to a base address, records it in Global.USED_BASE_URL (which
        /// Run's log lines report) and creates the client for it. For example, index 3 gives
        /// BASE_URL4, and any value outside 0 to 4, such as -1 or 7, falls to BASE_URL1.
        /// </summary>
        public RestService()
        {
            switch (Global.serverIndex)
            {
                case 0:
                    if (IsFirstCall)
                    {
                        // The registry API_URL value matters only when it is non-empty. In test
                        // mode a non-empty value is replaced by the fixed test address, while an
                        // empty value gives BASE_URL1 whether or not test mode is on.
                        string apiUrl = (string)RegistryTools.GetSetting(Global.APP_NAME, "API_URL", "");
                        if (!string.IsNullOrEmpty(apiUrl))
                        {
                            if (Global.IS_TEST)
                            {
                                Global.USED_BASE_URL = "https://test.vpn-service.example";
                            }
                            else
                            {
                                Global.USED_BASE_URL = apiUrl;
                            }
                        }
                        else
                        {
                            Global.USED_BASE_URL = BASE_URL1;
                        }
                        IsFirstCall = false;
                    }
                    else
                    {
                        Global.USED_BASE_URL = BASE_URL1;
                    }
                    client = new RestClient(Global.USED_BASE_URL);
                    break;
                case 1:
                    Global.USED_BASE_URL = BASE_URL2;
                    client = new RestClient(Global.USED_BASE_URL);
                    break;
                case 2:
                    Global.USED_BASE_URL = BASE_URL3;
                    client = new RestClient(Global.USED_BASE_URL);
                    break;
                case 3:
                    Global.USED_BASE_URL = BASE_URL4;
                    client = new RestClient(Global.USED_BASE_URL);
                    break;
                case 4:
                    Global.USED_BASE_URL = BASE_URL5;
                    client = new RestClient(Global.USED_BASE_URL);
                    break;
                default:
                    Global.USED_BASE_URL = BASE_URL1;
                    client = new RestClient(Global.USED_BASE_URL);
                    break;
            }
        }
        #endregion

        #region Private Methods

        // Run: executes the request and logs failed HTTP calls to the connection monitor.
        private static IRestResponse<T> Run<T>(IRestRequest request) where T : new()
        {
            // Started before Execute so the logged milliseconds cover the whole request.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var r = client.Execute<T>(request);
            try
            {
                // A call counts as failed when there is no response, a transport status other than
                // Completed, any HTTP status of 400 or more, or a body that did not deserialize
                // into T. For example, a 404 is logged with http=404 even if a body came back.
                if (r == null || r.ResponseStatus != ResponseStatus.Completed ||
                    (int)r.StatusCode >= 400 || r.Data == null)
                {
                    string error = r != null ? (r.ErrorMessage ?? "") : "";
                    // Caps the logged error text at 100 characters to keep each log line short.
                    if (error.Length > 100) error = error.Substring(0, 100);
                    ConnectionMonitor.Log(string.Format(
                        "api fail {0} {1}/{2} status={3} http={4} {5}ms {6}",
                        request.Method, Global.USED_BASE_URL, request.Resource,
                        r == null ? "null" : r.ResponseStatus.ToString(),
                        r == null ? 0 : (int)r.StatusCode,
                        sw.ElapsedMilliseconds, error));
                }
            }
            catch { }
            // Any exception while logging is swallowed by the empty catch, so the caller always
            // gets the response, failed or not.
            return r;
        }
        /// <summary>
        /// Copies the sessionid and csrftoken cookies from a response into the user settings, where
        /// convertObjectToForm and the csrf stamping in each call read them. Settings are saved
        /// only when at least one of the two cookies was present, and a null response or cookie
        /// list leaves them untouched.
        /// </summary>
        private void SyncCookies(IRestResponse res)
        {
            if (res == null || res.Cookies == null) return;
            var dirty = false;
            foreach (var c in res.Cookies)
            {
                if (c.Name == "sessionid")
                {
                    Properties.Settings.Default.sessionid = c.Value;
                    dirty = true;
                }
                if (c.Name == "csrftoken")
                {
                    Properties.Settings.Default.csrftoken = c.Value;
                    dirty = true;
                }
            }
            if (dirty) Properties.Settings.Default.Save();
        }
        #endregion

        #region Public Methods
        public GetSessionResponse GetSession()
        {
            // Built with only a resource, so it goes out as a GET without the form fields or
            // stored cookies that the other calls carry.
            var request = new RestRequest("v1/app_init_session");
            var resp = Run<GetSessionResponse>(request);
            SyncCookies(resp);
            if (resp != null && resp.Data != null)
            {
                // The body's tokens are written after SyncCookies, so they override cookie values
                // from the same response. When nothing deserialized, the method returns null and
                // the settings stay as the cookie sync left them.
                Properties.Settings.Default.sessionid = resp.Data.Sessionid;
                Properties.Settings.Default.csrftoken = resp.Data.Csrftoken;
                Properties.Settings.Default.Save();
                return resp.Data;
            }

            return null;
        }

        public LoginResponse Login(LoginRequest data)
        {
            // Each form call stamps the currently stored csrf token into the request object,
            // because convertObjectToForm sends it as the csrfmiddlewaretoken form field.
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;

            var request = convertObjectToForm(data);
            request.Resource = "v1/app_session_key";
            request.Method = Method.POST;
            var resp = Run<LoginResponse>(request);
            SyncCookies(resp);
            // Returns null only when no response object exists; a failed call that has a response
            // still returns its possibly null Data.
            if (resp == null)
            {
                return null;
            }
            return resp.Data;
        }

        /// <summary>
        /// Same form pattern as Login but without copying cookies back, so the session values in
        /// settings stay as they were; the calls below follow this pattern unless noted.
        /// </summary>
        public StartVpnResponse StartVpn(StartVpnRequest data)
        {
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;

            var request = convertObjectToForm(data);
            request.Resource = "v1/app_start_vpn";

            var result = Run<StartVpnResponse>(request);
            return result.Data;
        }

        public GetUserInfoResponse GetUserInfo(GetUserInfoRequest data)
        {
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;

            var request = convertObjectToForm(data);
            request.Resource = "v1/app_get_userinfo";

            var result = Run<GetUserInfoResponse>(request);
            return result.Data;
        }

        public ChangePasswordResponse ChangePassword(ChangePasswordRequest data)
        {
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;

            var request = convertObjectToForm(data);
            request.Resource = "v1/app_change_password";

            var result = Run<ChangePasswordResponse>(request);
            return result.Data;
        }

        public LogoutResponse LogOut(LogOutRequest data)
        {
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;

            var request = convertObjectToForm(data);
            request.Resource = "v1/app_user_logout";

            var result = Run<LogoutResponse>(request);

            return result.Data;
        }
        public CheckVersionResponse CheckVersion(CheckVersionRequest data)
        {
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;

            var request = convertObjectToForm(data);
            request.Resource = "v1/app_windows_version";

            var result = Run<CheckVersionResponse>(request);

            return result.Data;
        }

        /// <summary>
        /// Like Login, copies returned cookies into settings and returns null only when there is no
        /// response at all.
        /// </summary>
        public CheckLoginResponse CheckLogin(CheckLoginRequest data)
        {
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;
            var request = convertObjectToForm(data);
            request.Resource = "v1/app_check_login";
            IRestResponse<CheckLoginResponse> resp = Run<CheckLoginResponse>(request);
            SyncCookies(resp);
            if (resp == null)
            {
                return null;
            }

            return resp.Data;
        }

        public GetServerListResponse GetServerList(GetServerListRequest data)
        {
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;

            var request = convertObjectToForm(data);
            request.Resource = "v1/app_new_server_list";
            var resp = Run<GetServerListResponse>(request);

            return resp.Data;
        }

        public GetCheckServerResponse GetCheckServer(GetCheckServerRequest data)
        {
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;

            var request = convertObjectToForm(data);
            request.Resource = "v1/app_new_check_server";
            var result = Run<GetCheckServerResponse>(request);

            return result.Data;
        }
        /// <summary>
        /// GetStableServer and GetReportFailedServer send the same request type and read the same
        /// server-list body, differing only in the resource path.
        /// </summary>
        public GetServerListResponse GetStableServer(GetStableServerRequest data)
        {
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;

            var request = convertObjectToForm(data);
            request.Resource = "v1/app_stable_server";
            var resp = Run<GetServerListResponse>(request);

            return resp.Data;
        }
        public GetServerListResponse GetReportFailedServer(GetStableServerRequest data)
        {
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;

            var request = convertObjectToForm(data);
            request.Resource = "v1/app_report_failed_server";
            var resp = Run<GetServerListResponse>(request);

            return resp.Data;
        }
        /// <summary>
        /// Reuses the logout request and response types, since both send only the csrf token and
        /// read a single result.
        /// </summary>
        public LogoutResponse DisconnectVPN(LogOutRequest data)
        {
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;

            var request = convertObjectToForm(data);
            request.Resource = "v1/app_disconnect";
            var result = Run<LogoutResponse>(request);

            return result.Data;
        }

        /// <summary>
        /// This call and the two connection calls after it cap the wait at 10 seconds. The other
        /// calls set no per-request timeout.
        /// </summary>
        public AddConnectionResponse AddV2rayLog(AddConnectionRequest data)
        {
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;

            var request = convertObjectToForm(data);
            request.Resource = "v1/app_add_connection";
            request.Timeout = 10000;//10000ms => 10 seconds

            var result = Run<AddConnectionResponse>(request);

            return result.Data;
        }
        public CheckConnectionResponse CheckV2rayLog(CheckConnectionRequest data)
        {
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;

            var request = convertObjectToForm(data);
            request.Resource = "v1/app_check_connection";
            request.Timeout = 10000;//10000ms => 10 seconds
            var result = Run<CheckConnectionResponse>(request);

            return result.Data;
        }

        public LogoutResponse DisconnectV2ray(DisconnectV2rayRequest data)
        {
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;

            var request = convertObjectToForm(data);
            request.Resource = "v1/app_disconnect_v2ray";
            request.Timeout = 10000;//10000ms => 10 seconds

            var result = Run<LogoutResponse>(request);

            return result.Data;
        }

        #endregion

        #region Private Methods       
        /// <summary>
        /// Turns each public field of the request object, found by reflection, into a multipart
        /// form parameter named after that field. Renaming a field therefore changes the key the
        /// server sees, and properties are never sent. Null values become empty strings and other
        /// values use ToString; for example, GetStableServerRequest's platform goes as
        /// platform=Windows. The stored csrftoken and sessionid are attached as cookies, and the
        /// method is POST.
        /// </summary>
        private RestRequest convertObjectToForm(Object requestData)
        {
            var fields = requestData.GetType().GetFields();
            var request = new RestRequest(Method.POST);
            request.AlwaysMultipartFormData = true;
            request.AddCookie("csrftoken", Properties.Settings.Default.csrftoken);
            request.AddCookie("sessionid", Properties.Settings.Default.sessionid);
            foreach (var field in fields)
            {
                object value = field.GetValue(requestData);
                var svalue = value == null ? string.Empty : value.ToString();
                request.AddParameter(field.Name, svalue, "multipart/form-data", ParameterType.GetOrPost);
            }
            return request;
        }

        #endregion       
        public GetServerListResponse UploadDiagReport(DiagReportRequest data)
        {
            data.csrfmiddlewaretoken = Properties.Settings.Default.csrftoken;
            var request = convertObjectToForm(data);
            request.Resource = "v1/app_diag_report";
            // The diagnostic upload allows 20 seconds, twice the limit of the connection calls.
            request.Timeout = 20000;
            var resp = Run<GetServerListResponse>(request);
            return resp.Data;
        }
    }

    /// <summary>
    /// Form payload for UploadDiagReport; as with the other request types, its public field names
    /// are the form keys sent.
    /// </summary>
    public class DiagReportRequest
    {
        public string csrfmiddlewaretoken;
        public string username;
        public string diag_code;
        public string platform;
        public string app_version;
        public string build;
        public string dns_protect_state;
        public string report;
    }
}
