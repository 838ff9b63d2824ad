using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Ikev2VPN.Common;
using Ikev2VPN.Rest;
using Ikev2VPN.Rest.request;
using Ikev2VPN.Rest.response;

namespace Ikev2VPN.Views
{
    /// <summary>
    /// LoginView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class LoginView : Page
    {
        private MainWindow mainForm;
        private RestService restClient = RestService.Instance;

        public LoginView(MainWindow mainForm)
        {
            InitializeComponent();
            this.mainForm = mainForm;
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            // The email is trimmed but the password is not, so spaces in a password count.
            string email = tbEmail.Text.Trim();
            string password = pbPassword.Password;
            // An empty field is refused here, so nothing is sent.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                ShowAlert("text_empty_login_alert");
                return;
            }

            // Filled the way IntroView fills CheckLogin's request.
            LoginRequest request = new LoginRequest();
            request.login_email = email;
            request.login_password = password;
            request.app_version = Global.APP_VERSION;
            request.device_type = "Windows";
            request.device_os = Global.OS_VERSION;
            request.device_uuid = IntroView.GetUUIDCommand();
            request.titanappid = request.device_uuid;

            // The button is enabled again only on failure; a successful login navigates away.
            btnLogin.IsEnabled = false;
            // Login runs on a pool thread so the window stays responsive.
            LoginResponse response = await Task.Run(() => restClient.Login(request));
            if (response == null || response.Result != 200)
            {
                btnLogin.IsEnabled = true;
                ShowAlert("text_login_fail_alert");
                return;
            }

            // Auto-login is stored only after a 200 reply.
            Properties.Settings.Default.userid = email;
            Properties.Settings.Default.autoLogin = true;
            Properties.Settings.Default.Save();

            // The same steps IntroView takes after a good CheckLogin.
            DnsProtectionManager.ApplyServerPolicy(response.Dns_protect);
            IntroView.ApplyNotices(response.User_notice, response.Common_notice);
            // InitServer is awaited before navigating, so MainView opens only after it returns.
            await Task.Run(() => IntroView.InitServer());
            NavigationService.Navigate(new MainView(mainForm));
        }

        private void ShowAlert(string messageKey)
        {
            SimpleDialog dialog = new SimpleDialog(mainForm);
            dialog.Message = (string)Application.Current.Resources[messageKey];
            dialog.Type = SimpleDialog.AlertType.ERROR;
            dialog.BtnConfirmVisible = true;
            dialog.btnConfirm.Click += (s, a) =>
            {
                // The dialog is hidden, not closed.
                dialog.Hide();
            };
            dialog.Show();
        }
    }
}
