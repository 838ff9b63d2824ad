/*
 * Account page that, once loaded, fetches the user's details on a background task and shows them,
 * or signs out on a 400 result. Page_Loaded shows the spinners and asks the shared RestService for
 * user info. When there is no response it retries up to four more times, each retry after
 * initRestService advances Global.serverIndex around 0 to 4. Results are applied on the UI thread
 * through the dispatcher. The auto-start checkbox reads and writes its setting through
 * MainWindow's static helpers.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Ikev2VPN.Common;
using Ikev2VPN.Rest;
using Ikev2VPN.Rest.request;
using Ikev2VPN.Rest.response;
using Ikev2VPN.Properties;
using System.Threading.Tasks;

namespace Ikev2VPN.Views
{

    public partial class UserInfoView : Page
    {
        MainWindow mainForm;
        private const int CSIDL_STARTUP = 0x0007; // Startup folder path

        [DllImport("shell32.dll", EntryPoint = "SHGetSpecialFolderPath")]
        private static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);

        RestService restClient = RestService.Instance;
        public UserInfoView(MainWindow mainWindow)
        {
            InitializeComponent();
            mainForm = mainWindow;
        }

        void initRestService()
        {
            // Cycles the index around 0..4: 4 wraps to 0 and anything else increments, so starting
            // from 2 the values go 3, 4, 0, 1.
            if (Global.serverIndex == 4) { 
                Global.serverIndex = 0;
            } else {
                Global.serverIndex++;
            }
            new RestService();
        }
        
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Failures reading the auto-start state are ignored and leave the checkbox as it was.
            try { cbAutoStart.IsChecked = MainWindow.IsAutoStartEnabledStatic(); } catch { }
            ShowLoading();
            
            // The request runs off the UI thread, so every control update below goes through
            // Application.Current.Dispatcher.Invoke.
            Task.Run(() =>
            {
                var infoResponse = restClient.GetUserInfo(new GetUserInfoRequest());
                
                // Retries once on each of the other servers; each retry advances
                // Global.serverIndex.
                int retryCnt = 0;
                while (infoResponse == null && retryCnt < 4) {
                    this.initRestService();
                    infoResponse = restClient.GetUserInfo(new GetUserInfoRequest());
                    retryCnt++;
                }
                
                // The base URL in use after any non-null answer is saved to the registry under
                // API_URL, whatever the answer's Result.
                if (infoResponse != null)
                    RegistryTools.SaveSetting(Global.APP_NAME, "API_URL", Global.USED_BASE_URL);
                // 200 fills the page and 400 signs out; no answer or any other result stops the
                // loading and tells the user.
                switch (infoResponse == null ? 0 : infoResponse.Result)
                {
                    case 200:
                        Application.Current.Dispatcher.Invoke(delegate
                        {
                            textEmail.Content = infoResponse.Email;
                            textName.Content = infoResponse.Username;
                            if (string.IsNullOrEmpty(infoResponse.ProductName))
                            {
                                // An empty product name or info value shows the text_empty
                                // resource instead of a blank label.
                                textItem.Content = (string)Application.Current.Resources["text_empty"];
                            }
                            else
                            {
                                textItem.Content = infoResponse.ProductName;
                            }
                            if (string.IsNullOrEmpty(infoResponse.InfoValue))
                            {
                                textExpired.Content = (string)Application.Current.Resources["text_empty"];
                            }
                            else
                            {
                                textExpired.Content = infoResponse.InfoValue;
                            }
                            textRefcode.Content = infoResponse.Rec;
                            HideLoading();
                        });
                        break;
                    case 400:
                        Application.Current.Dispatcher.Invoke(delegate
                        {
                            mainForm.HideSideMenu();
                            // Clears the stored session id and CSRF token and saves them before
                            // navigating to the intro page.
                            Settings.Default.sessionid = string.Empty;
                            Settings.Default.csrftoken = string.Empty;
                            Settings.Default.Save();
                            NavigationService.Navigate(new IntroView(mainForm));
                            NavigationService.RemoveBackEntry();
                        });
                        break;
                    default:
                        Application.Current.Dispatcher.Invoke(delegate
                        {
                            HideLoading();
                            MessageBox.Show(AiGlobals.L("无法获取账户信息，请稍后再试。", "계정 정보를 불러오지 못했습니다. 잠시 후 다시 시도해 주세요.", "The account details could not be loaded. Please try again later."),
                                (string)Application.Current.Resources["text_alert"]);
                        });
                        break;
                }
            });
        }

        /// <summary>
        /// ShowLoading and HideLoading toggle the same two pairs in opposite directions. The email
        /// label and the UserInfo element each swap visibility with an indeterminate progress bar.
        /// </summary>
        void ShowLoading() 
        {
            textEmail.Visibility = Visibility.Hidden;
            lodingEmail.Visibility = Visibility.Visible;
            lodingEmail.IsIndeterminate = true;
            UserInfo.Visibility = Visibility.Hidden;
            lodingInfo.Visibility = Visibility.Visible;
            lodingInfo.IsIndeterminate = true;
        }

        void HideLoading() 
        {
            textEmail.Visibility = Visibility.Visible;
            lodingEmail.Visibility = Visibility.Hidden;
            lodingEmail.IsIndeterminate = false;
            UserInfo.Visibility = Visibility.Visible;
            lodingInfo.Visibility = Visibility.Hidden;
            lodingInfo.IsIndeterminate = false;
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            // Copies whatever textRefcode currently shows to the clipboard, then confirms with the
            // text_copy_alert resource.
            Clipboard.SetText(textRefcode.Content.ToString());
            MessageBox.Show((string)Application.Current.Resources["text_copy_alert"], (string)Application.Current.Resources["text_alert"]);
        }

        private void StartApp(object sender, RoutedEventArgs e)
        {
            // A null IsChecked counts as off; errors from the helper are ignored.
            try { MainWindow.SetAutoStartStatic(((CheckBox)sender).IsChecked == true); } catch { }
        }
    }
}
