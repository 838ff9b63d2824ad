using System.Linq;
using Ikev2VPN.Common;
using Ikev2VPN.Models;
using Ikev2VPN.Rest;
using Ikev2VPN.Rest.request;
using Xunit;

namespace Ikev2VPN.Tests
{
    /// <summary>
    /// The account jobs through RestService, Properties.Settings and the response classes against
    /// the API stand-in.
    /// </summary>
    public class AccountJobsTests : System.IDisposable
    {
        private readonly ApiTestServer _api = new ApiTestServer();
        /// <summary>
        /// The RestService is a single shared instance, so its cookies carry over from one call to
        /// the next.
        /// </summary>
        private readonly RestService _rest = RestService.Instance;

        public void Dispose() { _api.Dispose(); }

        private static LoginRequest Login(string password)
        {
            return new LoginRequest { login_email = "demo@example.com", login_password = password, app_version = Global.APP_VERSION, device_type = "Windows" };
        }

        /// <summary>
        /// A session is taken first so that the login goes out with its cookies; every signed-in
        /// test relies on this helper.
        /// </summary>
        private void SignIn()
        {
            _rest.GetSession();
            Assert.Equal(200, _rest.Login(Login("Demo1234!")).Result);
        }

        [Fact]
        public void Session_then_login_keeps_the_cookies_in_settings()
        {
            var session = _rest.GetSession();
            Assert.False(string.IsNullOrEmpty(session.Sessionid));
            Assert.Equal(session.Sessionid, Properties.Settings.Default.sessionid);
            Assert.Equal(session.Csrftoken, Properties.Settings.Default.csrftoken);

            // Neither a wrong password nor a check before any login gives 200.
            Assert.NotEqual(200, _rest.Login(Login("wrong")).Result);
            Assert.NotEqual(200, _rest.CheckLogin(new CheckLoginRequest()).Result);

            var login = _rest.Login(Login("Demo1234!"));
            Assert.Equal(200, login.Result);
            Assert.Equal("user", login.Dns_protect);
            Assert.Equal(3, login.User_notice.Single().Id);
            Assert.Equal("The Tokyo servers were upgraded.", login.Common_notice.Single().Content_en);
            // The login moved the session to a new id, which the reply's cookie brought into the
            // settings; the next call is signed in with it.
            Assert.NotEqual(session.Sessionid, Properties.Settings.Default.sessionid);
            Assert.Equal(200, _rest.CheckLogin(new CheckLoginRequest()).Result);
        }

        [Fact]
        public void User_info_fields_then_log_out()
        {
            SignIn();
            var info = _rest.GetUserInfo(new GetUserInfoRequest());
            Assert.Equal(200, info.Result);
            Assert.Equal("demo@example.com", info.Email);
            Assert.Equal("Demo", info.Username);
            Assert.Equal("Premium 30 days", info.ProductName);
            Assert.Equal("2027-01-31", info.InfoValue);
            Assert.Equal("DEMO2025", info.Rec);

            Assert.Equal(200, _rest.LogOut(new LogOutRequest()).Result);
            // After logging out, the old session no longer reaches the user info and gets 400.
            Assert.Equal(400, _rest.GetUserInfo(new GetUserInfoRequest()).Result);
        }

        [Fact]
        public void Change_password_checks_the_previous_one()
        {
            SignIn();
            // An empty previous password gives 404 and a wrong one gives 600; only the right one
            // changes the password.
            Assert.Equal(404, _rest.ChangePassword(new ChangePasswordRequest { user_privious_password = "", user_new_password = "x" }).Result);
            Assert.Equal(600, _rest.ChangePassword(new ChangePasswordRequest { user_privious_password = "nope", user_new_password = "New1234!x" }).Result);
            Assert.Equal(200, _rest.ChangePassword(new ChangePasswordRequest { user_privious_password = "Demo1234!", user_new_password = "New1234!x" }).Result);

            // A fresh session, so that the next two logins test the passwords alone.
            _rest.GetSession();
            Assert.NotEqual(200, _rest.Login(Login("Demo1234!")).Result);
            Assert.Equal(200, _rest.Login(Login("New1234!x")).Result);
        }

        [Fact]
        public void Server_list_maps_into_server_models()
        {
            SignIn();
            var list = _rest.GetServerList(new GetServerListRequest()).Data;
            Assert.Equal(3, list.Count);
            ServerModel tokyo = list.Single(s => s.Id == 2);
            Assert.Equal("Tokyo 01", tokyo.Name);
            Assert.Equal("jp1.vpn-service.example", tokyo.Hostdomain);
            Assert.Contains("V2RAY", tokyo.Protocol);
            Assert.Equal(443, tokyo.V2Port);
            Assert.Contains("vless", tokyo.V2Config);
            ServerModel hongKong = list.Single(s => s.Id == 3);
            // The model holds these states as ints, so the enum values are cast to compare.
            Assert.Equal((int)Server_IS_ACTIVE.TYPE.NORMAL, hongKong.Is_active);
            Assert.Equal((int)Server_IS_STATUS.TYPE.OFF, hongKong.Is_status);
            Assert.Contains("remote hk1.vpn-service.example 443", hongKong.Config);
        }
    }
}
